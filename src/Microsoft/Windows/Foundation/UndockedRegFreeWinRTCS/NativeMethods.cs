using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static partial class NativeMethods
    {
        /// <summary>
        /// Loads the Windows App Runtime from the application's own folder (the self-contained build).
        /// </summary>
        [LibraryImport("Microsoft.WindowsAppRuntime.dll")]
        internal static partial int WindowsAppRuntime_EnsureIsLoaded();
    }
}
