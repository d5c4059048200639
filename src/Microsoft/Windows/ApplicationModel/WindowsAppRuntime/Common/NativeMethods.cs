/*
 * Declares the Windows App Runtime's own export that AutoInitialize calls to make sure the runtime
 * is loaded before any WinRT type of the Windows App SDK is used.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    using global::System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        /// <summary>
        /// Returns an HRESULT, which the auto-initializer ignores.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
