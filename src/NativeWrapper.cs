/*
 * Wraps every direct operating-system call the tool needs behind INativeWrapper. These cover the
 * OS name, administrator checks, relaunching with elevation, reading and writing the legacy-mode
 * policy values, and detecting domain or cloud domain join. Policy reads go through
 * GetIEModeConfig, which IsIEModeConfigured also uses. ConfigureIEMode writes the machine-wide
 * values that SiteListService.IsCommonMergedListConfigured later compares against. Writing needs
 * an elevated process, which is why the elevation checks and LaunchElevatedProcess sit beside it.
 * No state is held between calls; each method reads the system afresh.
 */
using System.Linq;
using System.Management;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using Microsoft.Win32;
using System.Security.Principal;
using System;
using System.Text;
using System.Net;
using System.Security.Authentication;
using System.DirectoryServices.ActiveDirectory;

namespace IE11Retire.Core
{
    /// <summary>
    /// OS への依存を分離する
    /// </summary>
    public class NativeWrapper : INativeWrapper
    {
        /// <summary>
        /// OS バージョンと Edition の文字列を取得する
        /// </summary>
        /// <returns>OS バージョンの文字列</returns>
        public string GetOSWithEdition()
        {
            // Fallback source for the name. It throws when the value is absent, and because it is
            // also called from the catch block, that exception leaves GetOSWithEdition.
            string GetProductNameFromRegistry()
            {
                var productName = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "ProductName",
                    null);
                if (productName == null)
                {
                    throw new System.InvalidOperationException(@"Failed to get HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProductName");
                }
                return productName.ToString();
            }

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    // Only the first WMI instance is used. If the query yields none, the registry
                    // is read instead, and any WMI failure, including a null Caption, lands in the
                    // catch below.
                    foreach (ManagementObject os in searcher.Get())
                    {
                        return os.Properties["Caption"].Value.ToString();
                    }
                    // 取得できなかった場合、レジストリから取得する
                    return GetProductNameFromRegistry();
                }
            }
            catch (System.Exception)
            {
                // 取得できなかった場合、レジストリから取得する
                return GetProductNameFromRegistry();
            }
        }

        /// <summary>
        /// 管理者権限の有無を確認する
        /// </summary>
        /// <returns>true/false(チェックできなかった場合 null)</returns>
        public bool? HasAdminPrivilege()
        {
            try
            {
                // Checks membership in the local Administrators group, which holds even when the
                // current process is not elevated. Any lookup failure, such as a missing group or
                // a current user that cannot be resolved, gives null.
                using (var context = new PrincipalContext(ContextType.Machine))
                {
                    var administratorGroup = GroupPrincipal.FindByIdentity(context, "Administrators");
                    return UserPrincipal.Current.IsMemberOf(administratorGroup);
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 管理者権限でアプリケーションを起動する
        /// 同名のアプリケーションがすでに起動していた場合の動作は未確認
        /// </summary>
        /// <param name="assembly">起動するアプリケーションのアセンブリ</param>
        /// <returns>起動できたか否か</returns>
        public bool LaunchElevatedProcess(Assembly assembly)
        {
            using (var process = new Process())
            {
                process.StartInfo.FileName = assembly.Location;
                // The runas verb only works through the shell, so UseShellExecute must be true.
                // Declining the elevation prompt surfaces as a Win32Exception and gives false.
                process.StartInfo.Verb = "runas";
                process.StartInfo.UseShellExecute = true;
                try
                {
                    // Returns as soon as the new process starts, without waiting for it; disposing
                    // only releases this handle.
                    process.Start();
                    return true;
                }
                catch (Win32Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// IE11 リタイアで必須となる設定が行われているか否かを返す
        /// </summary>
        /// <returns></returns>
        public bool IsIEModeConfigured()
        {
            var config = this.GetIEModeConfig();

            // Any one of the three values in either hive counts as configured;
            // SendIntranetToInternetExplorer is read but not considered here.
            return config.InternetExplorerIntegrationLevel.HasValue ||
                   config.InternetExplorerIntegrationSiteList != null ||
                   config.InternetExplorerIntegrationCloudSiteList != null;
        }

        /// <summary>
        /// IE モード関連の設定を取得する
        /// </summary>
        /// <returns></returns>
        public IEModeConfig GetIEModeConfig()
        {
            var keyCurrentUser = @"HKEY_CURRENT_USER\SOFTWARE\Policies\Microsoft\Edge";
            var keyLocalMachine = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge";

            // Registry.GetValue gives null both when the key is missing and, because null is
            // passed as the default, when the value is missing.
            var resultHkcu = Registry.GetValue(keyCurrentUser, "InternetExplorerIntegrationLevel", null);
            var resultHklm = Registry.GetValue(keyLocalMachine, "InternetExplorerIntegrationLevel", null);

            var resultSiteListHkcu = Registry.GetValue(keyCurrentUser, "InternetExplorerIntegrationSiteList", null);

            var resultSiteListHklm = Registry.GetValue(keyLocalMachine, "InternetExplorerIntegrationSiteList", null);

            var resultCloudSiteListHkcu = Registry.GetValue(keyCurrentUser, "InternetExplorerIntegrationCloudSiteList", null);
            var resultCloudSiteListHklm = Registry.GetValue(keyLocalMachine, "InternetExplorerIntegrationCloudSiteList", null);

            var resultSendIntranetToInternetExplorerHkcu = Registry.GetValue(keyCurrentUser, "SendIntranetToInternetExplorer", null);
            var resultSendIntranetToInternetExplorerHklm = Registry.GetValue(keyLocalMachine, "SendIntranetToInternetExplorer", null);

            return new IEModeConfig(
                resultHkcu,
                resultHklm,
                resultSiteListHkcu,
                resultSiteListHklm,
                resultCloudSiteListHkcu,
                resultCloudSiteListHklm,
                resultSendIntranetToInternetExplorerHkcu,
                resultSendIntranetToInternetExplorerHklm
            );
        }

        /// <summary>
        /// IE11 リタイアで必須となる設定を適用する
        /// </summary>
        public void ConfigureIEMode()
        {
            // Both values go under the machine-wide key, so this needs write access to HKLM, and
            // Registry.SetValue throws without it. The key is created if it does not exist.
            Registry.SetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge",
                "InternetExplorerIntegrationLevel",
                InternetExplorerIntegrationLevel.InternetExplorerMode,
                RegistryValueKind.DWord
            );

            // The address written here is the one IsCommonMergedListConfigured later compares
            // against.
            Registry.SetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge",
                "InternetExplorerIntegrationSiteList",
                Constants.CommonMergedList,
                RegistryValueKind.String
            );
        }
        
        /// <inheritdoc/>
        public bool IsManagedDevice()
        {
            return IsManagedDeviceOrNot();
        }

        /// <inheritdoc/>
        public bool IsManagedDevice(StringBuilder log)
        {
            return IsManagedDeviceOrNot(log);
        }

        /// <summary>
        /// 端末が AD/AAD ドメイン参加しているか否かを確認する
        /// AAD の端末かどうかを最低限確認するため、HKLM\SYSTEM\CurrentControlSet\Control\CloudDomainJoin 配下のキーを確認する
        /// </summary>
        /// <returns>AD or AAD ドメイン参加している場合は true</returns>
        private bool IsManagedDeviceOrNot(StringBuilder log = null)
        {
            // Domain join is checked first; only when that returns false is the cloud domain join
            // key inspected.
            if (this.IsDomainUser(log))
            {
                return true;
            }

            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin"))
            {
                if (key == null)
                {
                    return false;
                }
                // A TenantInfo subkey under CloudDomainJoin is taken as cloud join; a missing
                // CloudDomainJoin key means neither kind of join.
                return key.GetSubKeyNames().Contains("TenantInfo");
            }
        }
        
        /// <summary>
        /// ドメインユーザーであるか否かを確認する
        /// </summary>
        /// <returns></returns>
        private bool IsDomainUser(StringBuilder log = null)
        {
            try
            {
                // GetComputerDomain throws instead of returning null when the machine is not
                // domain-joined, so the handlers below decide most outcomes.
                var domain = Domain.GetComputerDomain();
                return (domain != null);
            }
            catch (ActiveDirectoryObjectNotFoundException e)
            {
                log?.AppendLine("ドメイン確認時にエラーが発生しました。Azure AD Join している可能性があります。\r\n" + e.Message + "\r\n" + e.StackTrace);
                return false;
            }
            catch (AuthenticationException e)
            {
                log?.AppendLine("ドメイン確認時にエラーが発生しました。ドメイン参加 PC にローカルアカウントでサインインしている可能性があります。\r\n" + e.Message + "\r\n" + e.StackTrace);
                // An authentication failure or an unreachable domain controller is counted as
                // joined. Other exception types are not caught and propagate to the caller.
                return true;
            }
            catch (ActiveDirectoryServerDownException e)
            {
                log?.AppendLine("Active Directory サーバーに接続できません。\r\n" + e.Message + "\r\n" + e.StackTrace);
                return true;
            }
        }

        /// <inheritdoc/>
        public string GetHostName()
        {
            return Dns.GetHostName();
        }
        
        /// <inheritdoc/>
        public string GetUserName()
        {
            return System.Environment.UserName;
        }

        /// <inheritdoc/>
        public bool? IsElevated()
        {
            // True when the current token's owner is the built-in Administrators group; null when
            // the token has no owner SID.
            return WindowsIdentity.GetCurrent().Owner?.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
        }
        
        /// <inheritdoc/>
        public void Exit()
        {
            // Ends the whole process with exit code 0.
            System.Environment.Exit(0);
        }
    }
}
