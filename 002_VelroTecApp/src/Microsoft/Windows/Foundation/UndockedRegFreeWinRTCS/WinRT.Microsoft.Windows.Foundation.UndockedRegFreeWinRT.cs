/*
 * Loads the Windows App SDK runtime when this assembly loads, before any app code runs: it records
 * the app's base directory in an environment variable, then calls the native load check.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }

    internal class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
            // Force module initializer.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
            // The variable is set first, so it is already in the process environment when the
            // runtime loads; the returned int is ignored.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
