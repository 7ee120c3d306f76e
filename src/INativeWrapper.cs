/*
 * Lists the operating-system operations NativeWrapper performs, so other code can be given a
 * substitute; IsManagedDevice has a second form that appends diagnostic text to a StringBuilder.
 */
using System.Reflection;
using System.Text;

namespace IE11Retire.Core
{
    /// <summary>
    /// OS への依存を分離するインターフェース
    /// </summary>
    public interface INativeWrapper
    {
        string GetOSWithEdition();
        bool? HasAdminPrivilege();
        bool LaunchElevatedProcess(Assembly assembly);
        bool IsIEModeConfigured();
        IEModeConfig GetIEModeConfig();

        void ConfigureIEMode();

        bool IsManagedDevice();

        bool IsManagedDevice(StringBuilder log);

        string GetHostName();

        string GetUserName();

        bool? IsElevated();

        void Exit();
    }
}
