/*
 * A stand-in for WinUI's DispatcherQueue, the one WinUI type that the linked engine sources name:
 * it runs each enqueued callback at once, on the calling thread.
 */
namespace Microsoft.UI.Dispatching;

public sealed class DispatcherQueue
{
    public bool TryEnqueue(Action callback)
    {
        callback();
        return true;
    }
}
