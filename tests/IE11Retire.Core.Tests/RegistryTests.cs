/*
 * Tests that use the real registry: each test writes Edge policy values under the current-user and
 * local-machine hives, then checks what NativeWrapper and SiteListService read back from them. The
 * constructor and Dispose run the same cleanup, so every test starts and ends with those values
 * removed. Tests therefore depend on each other only through shared registry state, which is why
 * they are grouped into one collection.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace IE11Retire.Core.Tests
{
    /// <summary>
    /// xUnit does not run tests of one named collection in parallel, so two tests never write the
    /// same registry values at once.
    /// </summary>
    [Collection("Registry")]
    public class RegistryTests : IDisposable
    {
        private const string EdgeKey = @"SOFTWARE\Policies\Microsoft\Edge";
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private readonly NativeWrapper nativeWrapper = new NativeWrapper();

        public RegistryTests()
        {
            // Cleaning up first removes values left by an earlier run that stopped before Dispose.
            Dispose();
        }

        public void Dispose()
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                // OpenSubKey returns null when the key is absent, hence the null-conditional calls
                // below.
                using (var key = hive.OpenSubKey(EdgeKey, true))
                {
                    // Passing false makes DeleteValue a no-op instead of throwing when the value
                    // does not exist.
                    key?.DeleteValue("InternetExplorerIntegrationLevel", false);
                    key?.DeleteValue("InternetExplorerIntegrationSiteList", false);
                    key?.DeleteValue("InternetExplorerIntegrationCloudSiteList", false);
                    key?.DeleteValue("SendIntranetToInternetExplorer", false);
                }
            }
            using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey, true))
            {
                // Removes the value written by the GetOSWithEdition test.
                key?.DeleteValue("ProductName", false);
            }
        }

        private static void Set(RegistryKey hive, string name, object value)
        {
            // CreateSubKey opens the key or creates it, so Set works on a clean hive; an int value
            // is stored as a DWORD and a string as a string value.
            using (var key = hive.CreateSubKey(EdgeKey))
            {
                key.SetValue(name, value);
            }
        }

        [Fact]
        public void GetIEModeConfig_PrefersMachineWideValues()
        {
            // Both hives set level and site list with different values, so the asserts show the
            // machine value wins; the send-intranet value exists only for the user and is still
            // read.
            Set(Registry.CurrentUser, "InternetExplorerIntegrationLevel", 2);
            Set(Registry.LocalMachine, "InternetExplorerIntegrationLevel", 1);
            Set(Registry.CurrentUser, "InternetExplorerIntegrationSiteList", "http://user.example/list.xml");
            Set(Registry.LocalMachine, "InternetExplorerIntegrationSiteList", "http://machine.example/list.xml");
            Set(Registry.CurrentUser, "SendIntranetToInternetExplorer", 1);

            var config = nativeWrapper.GetIEModeConfig();

            Assert.Equal(1, config.InternetExplorerIntegrationLevel);
            Assert.Equal("http://machine.example/list.xml", config.InternetExplorerIntegrationSiteList);
            Assert.Equal(1, config.SendIntranetToInternetExplorer);
            Assert.True(nativeWrapper.IsIEModeConfigured());
        }

        [Fact]
        public void IsIEModeConfigured_FalseWithoutTheThreeValues()
        {
            // A string where a number is expected reads back as a null level, and with no site
            // list set the configuration counts as incomplete.
            Set(Registry.LocalMachine, "InternetExplorerIntegrationLevel", "abc");
            Set(Registry.CurrentUser, "SendIntranetToInternetExplorer", 1);

            Assert.Null(nativeWrapper.GetIEModeConfig().InternetExplorerIntegrationLevel);
            Assert.False(nativeWrapper.IsIEModeConfigured());
        }

        [Fact]
        public void ConfigureIEMode_MakesCommonMergedListConfigured()
        {
            var service = new SiteListService();

            // After this call the level must be InternetExplorerMode and the site list must match
            // the shared list address.
            nativeWrapper.ConfigureIEMode();

            Assert.Equal(InternetExplorerIntegrationLevel.InternetExplorerMode, nativeWrapper.GetIEModeConfig().InternetExplorerIntegrationLevel);
            Assert.True(service.IsCommonMergedListConfigured());
            // Upper case plus a trailing slash still matches, so the address comparison ignores
            // case and a final slash.
            Set(Registry.LocalMachine, "InternetExplorerIntegrationSiteList", Constants.CommonMergedList.ToUpperInvariant() + "/");
            Assert.True(service.IsCommonMergedListConfigured());
            // A different address must no longer count as the shared list.
            Set(Registry.LocalMachine, "InternetExplorerIntegrationSiteList", "http://other.example/sitelist.xml");
            Assert.False(service.IsCommonMergedListConfigured());
        }

        [Fact]
        public void GetOSWithEdition_ReadsProductNameWhenWmiFails()
        {
            // Only the registry value is provided, and the assertion expects that value back.
            using (var key = Registry.LocalMachine.CreateSubKey(CurrentVersionKey))
            {
                key.SetValue("ProductName", "Test Edition");
            }

            Assert.Equal("Test Edition", nativeWrapper.GetOSWithEdition());
        }
    }
}
