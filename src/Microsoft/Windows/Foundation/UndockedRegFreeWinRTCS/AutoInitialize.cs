/*
 * Records the app's base directory and process ID in environment variables, then asks the native
 * runtime to make sure it is loaded.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System;
    using global::System.Diagnostics;
    using global::System.Runtime.CompilerServices;

    using global::Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
            // The process ID is formatted with the invariant culture, so the text does not depend
            // on the user's culture settings.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", global::System.Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));

            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
