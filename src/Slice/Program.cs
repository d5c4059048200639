/*
 * The program's entry point (App.g.cs has none): sets up the WinRT COM wrappers, then starts the
 * WinUI application on this thread with a dispatcher-backed synchronization context and creates
 * App, whose OnLaunched opens the main window.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Slice;

public static class Program
{
    [STAThread]
    static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
