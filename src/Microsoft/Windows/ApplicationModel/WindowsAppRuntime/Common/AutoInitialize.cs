/*
 * Loads the Windows App SDK runtime as soon as this module is loaded.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    using global::System.Runtime.CompilerServices;

    internal class AutoInitialize
    {
        /// <summary>
        /// Runs before any other code in this module.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
