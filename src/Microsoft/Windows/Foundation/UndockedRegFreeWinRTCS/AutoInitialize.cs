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
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
            // The invariant culture keeps the process ID free of locale formatting.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", global::System.Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));

            // Both variables are set before the runtime is loaded.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
