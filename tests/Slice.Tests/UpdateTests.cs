/*
 * The core's real updates as the shell receives them: a SliceEngine opens a session on the core,
 * a new document and a viewport are requested through Send, and the Tabs, Status and Viewport
 * updates arrive through OnUpdate, Dispatch and ViewParser as typed events.
 */
using Microsoft.UI.Dispatching;
using Slice.Engine;
using Xunit;

namespace Slice.Tests;

public class UpdateTests
{
    [Fact]
    public void NewDocumentUpdatesArriveAsTypedEvents()
    {
        TabInfo[]? tabs = null;
        StatusInfo? status = null;
        ViewportInfo? view = null;
        using (var engine = new SliceEngine(new DispatcherQueue()))
        {
            engine.TabsChanged += t => tabs = t;
            engine.StatusChanged += s => status = s;
            engine.ViewportChanged += v => view = v;
            engine.Send("NewDocument");
            engine.Send("Viewport", ("first_line", 0), ("rows", 10));
            SpinWait.SpinUntil(() => tabs is { Length: 1 } && status is not null && view is { Rows.Length: 1 }, 5000);
        }

        var tab = Assert.Single(tabs!);
        Assert.Equal(("Untitled", "", true), (tab.Label, tab.Path, tab.Active));
        Assert.False(status!.HasPath);
        Assert.Equal((0, 0, 0, ""), (view!.FirstLine, view.CursorLine, view.CursorColumn, view.Rows[0].Text));
    }
}
