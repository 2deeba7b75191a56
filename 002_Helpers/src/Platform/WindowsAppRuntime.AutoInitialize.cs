using WinRT;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>
    /// Holds a module initializer that makes sure the Windows App SDK runtime is loaded
    /// before the application entry point runs.
    /// </summary>
    class AutoInitialize
    {
        /// <summary>
        /// Runs once, before the application entry point, and loads the Windows App SDK runtime.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// Publishes the runtime base directory and process id, then loads the Windows App SDK runtime.
    /// </summary>
    class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // Child processes inherit these variables; the process id lets an inherited copy be
            // told apart from one set here. Invariant culture keeps the id as plain digits.
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Called only after both variables are set, so they are already visible while the
            // runtime loads.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
