/*
 * Holds the address of the shared merged site list and the integer levels written to the
 * integration-level policy. The address is read once, when the class is first used, from the
 * CommonMergedList app setting, and the built-in address is used only when that setting is absent.
 */
using System.Configuration;

namespace IE11Retire.Core
{
    public static class Constants
    {
        /// <summary>
        /// 共通マージドリスト
        /// </summary>
        public static readonly string CommonMergedList = ConfigurationManager.AppSettings["CommonMergedList"] ?? "https://sitelist.example/sitelist/honban/autoDownload/sitelist.xml";
    }
    

    public static class InternetExplorerIntegrationLevel
    {
        /// <summary>
        /// InternetExplorerIntegration を無効にします。
        /// </summary>
        public const int None = 0;

        /// <summary>
        /// InternetExplorerMode の見出しに紐づく機能を提供します。
        /// </summary>
        public const int InternetExplorerMode = 1;

        /// <summary>
        /// InternetExplorer11 の見出しに紐づくレガシ機能を提供します。
        /// </summary>
        public const int InternetExplorer11 = 2;
    }
}
