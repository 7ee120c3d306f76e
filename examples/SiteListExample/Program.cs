/*
 * Example: shows this machine's legacy-mode policy, then merges a personal site list with the
 * shared one and writes it with a new version.
 * Usage: SiteListExample.exe PERSONAL VERSION OUTPUT
 */
using System;
using System.IO;
using IE11Retire.Core;

namespace SiteListExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            INativeWrapper nativeWrapper = new NativeWrapper();
            ISiteListService siteListService = new SiteListService();

            Console.WriteLine($"Host: {nativeWrapper.GetHostName()}");
            Console.WriteLine($"User: {nativeWrapper.GetUserName()}");
            Console.WriteLine(nativeWrapper.GetIEModeConfig());
            Console.WriteLine($"IsIEModeConfigured: {nativeWrapper.IsIEModeConfigured()}");
            Console.WriteLine($"IsCommonMergedListConfigured: {siteListService.IsCommonMergedListConfigured()}");

            var common = siteListService.ReadCommonMergedList();
            if (common == null)
            {
                Console.WriteLine($"Could not read the shared list from {Constants.CommonMergedList}");
                return 1;
            }

            var merged = siteListService.Merge(File.ReadAllText(args[0]), common, Console.WriteLine);
            File.WriteAllText(args[2], siteListService.UpdateVersion(merged, args[1]));
            Console.WriteLine($"Wrote {args[2]} with version {args[1]}");
            return 0;
        }
    }
}
