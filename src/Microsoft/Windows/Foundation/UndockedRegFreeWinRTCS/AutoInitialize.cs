namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        /// <summary>
        /// Points the Windows App Runtime at this application's base directory
        /// for the current process and makes sure the runtime is loaded.
        /// </summary>
        internal static void AccessWindowsAppSDK()
        {
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", System.AppContext.BaseDirectory);
            // The invariant culture keeps the process ID free of locale formatting.
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", System.Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Both variables are set before the runtime is loaded.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
