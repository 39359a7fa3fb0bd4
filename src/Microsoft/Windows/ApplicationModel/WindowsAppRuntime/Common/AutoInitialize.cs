using System.Runtime.CompilerServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>
    /// This module initializer starts the Windows App SDK autoinitialization mechanism.
    /// 
    /// This makes it so that by the time the Main method is called, Windows App SDK is already initialized.
    /// </summary>
    internal class AutoInitialize
    {
        /// <summary>
        /// Runs when the module loads, before Main, so the Windows App SDK is ready before any of
        /// its types are used.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK() => Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
    }
}
