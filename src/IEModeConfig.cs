/*
 * Holds one snapshot of the legacy-mode policy values, read from both the per-user and the
 * machine-wide policy keys. The constructor takes the raw registry objects. It turns the level and
 * intranet values into nullable integers and the list values into strings, and keeps each value
 * per hive. Each public property then resolves its pair, and the machine-wide value wins whenever
 * it exists. ToString shows all eight raw values so both hives can be compared side by side.
 */

namespace IE11Retire.Core
{
    public class IEModeConfig
    {  
        public IEModeConfig(
            object hkcuLevel,
            object hklmLevel,
            object hkcuList,
            object hklmList,
            object hkcuCloudList,
            object hklmCloudList,
            object hkcuSend,
            object hklmSend)
        {
            // A DWORD arrives as a boxed int and a string value as a string, so parsing the text
            // form accepts both. A missing value, or one that does not parse such as "abc", leaves
            // the property null rather than zero.
            if (hkcuLevel != null)
            {
                if (int.TryParse(hkcuLevel.ToString(), out var hkcuLevelInt))
                {
                    this.InternetExplorerIntegrationLevelHkcu = hkcuLevelInt;
                }
            }
            if (hklmLevel != null)
            {
                if (int.TryParse(hklmLevel.ToString(), out var hklmLevelInt))
                {
                    this.InternetExplorerIntegrationLevelHklm = hklmLevelInt;
                }
            }

            // Strings are kept as they are, so an empty registry string stays empty and is not
            // treated as missing.
            this.InternetExplorerIntegrationSiteListHkcu = hkcuList?.ToString();
            this.InternetExplorerIntegrationSiteListHklm = hklmList?.ToString();
            this.InternetExplorerIntegrationCloudSiteListHkcu = hkcuCloudList?.ToString();
            this.InternetExplorerIntegrationCloudSiteListHklm = hklmCloudList?.ToString();

            if (hkcuSend != null)
            {
                if (int.TryParse(hkcuSend.ToString(), out var hkcuSendInt))
                {
                    this.SendIntranetToInternetExplorerHkcu = hkcuSendInt;
                }
            }
            if (hklmSend != null)
            {
                if (int.TryParse(hklmSend.ToString(), out var hklmSendInt))
                {
                    this.SendIntranetToInternetExplorerHklm = hklmSendInt;
                }
            }
        }
        /// <summary>
        /// Machine-wide wins over per-user: with HKCU 2 and HKLM 1 the result is 1, with HKLM
        /// absent it is 2, and with both absent it is null.
        /// </summary>
        public int? InternetExplorerIntegrationLevel
        {
            get
            {
                if (!this.InternetExplorerIntegrationLevelHklm.HasValue)
                {
                    return this.InternetExplorerIntegrationLevelHkcu;
                }

                return this.InternetExplorerIntegrationLevelHklm;
            }
        }

        private int? InternetExplorerIntegrationLevelHkcu { get; set; }
        private int? InternetExplorerIntegrationLevelHklm { get; set; }
        
        public string InternetExplorerIntegrationSiteList
        {
            get
            {
                // Only null counts as unset here, so an empty machine-wide string still hides a
                // per-user list.
                if (this.InternetExplorerIntegrationSiteListHklm == null)
                {
                    return this.InternetExplorerIntegrationSiteListHkcu;
                }

                return this.InternetExplorerIntegrationSiteListHklm;
            }
        }

        private string InternetExplorerIntegrationSiteListHkcu { get; set; }
        private string InternetExplorerIntegrationSiteListHklm { get; set; }
        
        public string InternetExplorerIntegrationCloudSiteList
        {
            get
            {
                if (this.InternetExplorerIntegrationCloudSiteListHklm == null)
                {
                    return this.InternetExplorerIntegrationCloudSiteListHkcu;
                }
                
                return this.InternetExplorerIntegrationCloudSiteListHklm;
            }
        }
        
        private string InternetExplorerIntegrationCloudSiteListHkcu { get; set; }
        private string InternetExplorerIntegrationCloudSiteListHklm { get; set; }

        /// <summary>
        /// Resolved the same way as the level: the machine-wide value if it parsed, otherwise the
        /// per-user one.
        /// </summary>
        public int? SendIntranetToInternetExplorer
        {
            get
            {
                if (!this.SendIntranetToInternetExplorerHklm.HasValue)
                {
                    return this.SendIntranetToInternetExplorerHkcu;
                }
                else
                {
                    return this.SendIntranetToInternetExplorerHklm;
                }
            }
        }
        private int? SendIntranetToInternetExplorerHkcu { get; set; }
        private int? SendIntranetToInternetExplorerHklm { get; set; }

        public override string ToString()
        {
            // Null values print as empty text after the colon.
            return $"InternetExplorerIntegrationLevel (HKCU): {InternetExplorerIntegrationLevelHkcu}\n" +
                   $"InternetExplorerIntegrationLevel (HKLM): {InternetExplorerIntegrationLevelHklm}\n" +
                   $"InternetExplorerIntegrationSiteList (HKCU): {InternetExplorerIntegrationSiteListHkcu}\n" +
                   $"InternetExplorerIntegrationSiteList (HKLM): {InternetExplorerIntegrationSiteListHklm}\n" +
                   $"InternetExplorerIntegrationCloudSiteList (HKCU): {InternetExplorerIntegrationCloudSiteListHkcu}\n" +
                   $"InternetExplorerIntegrationCloudSiteList (HKLM): {InternetExplorerIntegrationCloudSiteListHklm}\n" +
                   $"SendIntranetToInternetExplorer (HKCU): {SendIntranetToInternetExplorerHkcu}\n" +
                   $"SendIntranetToInternetExplorer (HKLM): {SendIntranetToInternetExplorerHklm}";
        }
    }
}
