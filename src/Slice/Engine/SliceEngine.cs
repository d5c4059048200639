/*
 * Turns typed request fields into JSON and passes them to the native core through slice_ffi, and
 * turns the core's JSON callbacks back into typed events raised on the WinUI dispatcher. OnUpdate
 * receives each callback on a core thread, finds the owning SliceEngine through the GCHandle given
 * as context, parses the payload and hands it to Dispatch, which builds records with ViewParser
 * and enqueues the event on the UI thread. Viewport updates are coalesced so only the newest is
 * raised. Settings load and save through static calls that need no session, and Dispose closes the
 * session before freeing the handle.
 */
using Microsoft.UI.Dispatching;
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Slice.Engine;

/// <summary>
/// Owns the Rust core's lifetime and bridges it to WinUI.
///
/// The core is headless and transport-agnostic: it accepts JSON requests and
/// emits JSON updates through a callback on its own threads. Everything here
/// is the Windows half of that contract — marshalling requests in, and
/// hopping updates onto WinUI's dispatcher before any UI is touched. Nothing
/// above this class knows the FFI exists.
/// </summary>
public sealed class SliceEngine : IDisposable
{
    // Must stay in lockstep with core/src/ffi.rs.
    private const uint UpdateTabs = 1, UpdateStatus = 2, UpdateViewport = 3,
                       UpdateInvestigation = 4, UpdateCopyText = 5, UpdateSaveRequest = 6,
                       UpdateQuit = 7, UpdateTree = 8;

    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Handle to this instance; its pointer is the context the core passes back to OnUpdate, which
    /// resolves it with GCHandle.FromIntPtr.
    /// </summary>
    private GCHandle _self;
    private nint _session;
    /// <summary>
    /// Latest viewport waiting for the UI thread; written from core threads and taken (set to null)
    /// on the UI thread.
    /// </summary>
    private ViewportInfo? _pendingViewport;
    /// <summary>
    /// 0 or 1 flag, changed only through Volatile and Interlocked, that is 1 while a viewport paint
    /// is already enqueued.
    /// </summary>
    private int _viewportQueued;

    [DllImport("slice_ffi")]
    private static extern unsafe nint slice_session_open(
        delegate* unmanaged[Cdecl]<nint, uint, byte*, nuint, void> callback, nint context);
    [DllImport("slice_ffi")]
    private static extern unsafe uint slice_session_send(nint session, byte* json, nuint len);
    [DllImport("slice_ffi")]
    private static extern void slice_session_close(nint session);
    [DllImport("slice_ffi")]
    private static extern unsafe nuint slice_language_choices(byte* output, nuint capacity);
    /// <summary>
    /// Follows a size-query convention: with a null buffer and zero capacity it returns the byte
    /// count needed, as LoadSettingsJson relies on.
    /// </summary>
    [DllImport("slice_ffi")]
    private static extern unsafe nuint slice_settings_load(
        [MarshalAs(UnmanagedType.U1)] bool systemPrefersDark, byte* output, nuint capacity);
    [DllImport("slice_ffi")]
    private static extern unsafe uint slice_settings_save(byte* json, nuint len);

    /// <summary>
    /// Every event below is raised from a lambda enqueued on _ui, so handlers run on the UI thread,
    /// never on a core thread.
    /// </summary>
    public event Action<TabInfo[]>? TabsChanged;
    public event Action<StatusInfo>? StatusChanged;
    public event Action<ViewportInfo>? ViewportChanged;
    public event Action<string>? ClipboardRequested;
    public event Action<string, bool>? SaveDialogRequested;
    public event Action? QuitRequested;
    public event Action<TreeInfo>? TreeChanged;
    public event Action<InvestigationInfo?>? InvestigationChanged;

    public unsafe SliceEngine(DispatcherQueue ui)
    {
        _ui = ui;
        _self = GCHandle.Alloc(this);
        _session = slice_session_open(&OnUpdate, GCHandle.ToIntPtr(_self));
    }

    /// <summary>
    /// Send a request by type and fields; nothing is sent without an open session.
    /// Encoding happens here; callers never deal with JSON.
    /// </summary>
    public unsafe void Send(string type, params (string Name, object? Value)[] fields)
    {
        // With no session the request is dropped silently rather than failing.
        if (_session == default) return;

        var buffer = new ArrayBufferWriter<byte>(128);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", type);
            foreach (var (name, value) in fields)
            {
                switch (value)
                {
                    case null: writer.WriteNull(name); break;
                    case string s: writer.WriteString(name, s); break;
                    case bool b: writer.WriteBoolean(name, b); break;
                    // Negative ints are clamped, so -5 is sent as 0; long, double and other types
                    // fall to the default case and throw to the caller.
                    case int n: writer.WriteNumber(name, Math.Max(0, n)); break;
                    default: throw new ArgumentException($"Unsupported value for {name}: {value.GetType()}");
                }
            }
            writer.WriteEndObject();
        }

        var span = buffer.WrittenSpan;
        fixed (byte* p = &span.GetPinnableReference())
        {
            // A nonzero return from the core does not throw; the rejected JSON is decoded and
            // written to the crash log instead.
            if (slice_session_send(_session, p, (nuint)buffer.WrittenCount) != 0)
            {
                var text = Encoding.UTF8.GetString(span);
                CrashLog.Write(new InvalidOperationException("Engine rejected request: " + text));
            }
        }
    }

    /// <summary>
    /// Shared persistent settings JSON. The Rust core owns schema, version
    /// compatibility, defaults, and old-value migration; this FFI keeps the
    /// Windows shell from duplicating settings rules.
    /// </summary>
    public static unsafe string LoadSettingsJson(bool systemPrefersDark)
    {
        // The first call asks for the size and the second fills the buffer; if the two counts
        // differ the whole pair is retried, and after three mismatches the empty object "{}" is
        // returned.
        for (var attempts = 0; attempts < 3; attempts++)
        {
            var required = (int)slice_settings_load(systemPrefersDark, null, 0);
            var output = new byte[required];
            nuint written;
            fixed (byte* p = output) { written = slice_settings_load(systemPrefersDark, p, (nuint)required); }
            // For example, if the first call reports 300 bytes but the filling call writes 310,
            // the counts disagree and the next attempt starts with a fresh size query.
            if ((int)written == required) return Encoding.UTF8.GetString(output);
        }
        return "{}";
    }

    /// <summary>The languages the status-bar menu offers, read with the same size query.</summary>
    public static unsafe string[] LanguageChoices()
    {
        var required = (int)slice_language_choices(null, 0);
        var output = new byte[required];
        fixed (byte* p = output) { slice_language_choices(p, (nuint)required); }
        return JsonSerializer.Deserialize<string[]>(output) ?? [];
    }

    public static unsafe bool SaveSettingsJson(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // True only when the core returns 0.
        fixed (byte* p = bytes) { return slice_settings_save(p, (nuint)bytes.Length) == 0; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnUpdate(nint context, uint kind, byte* json, nuint len)
    {
        try
        {
            // A freed or mismatched handle target ends the update without raising anything.
            if (GCHandle.FromIntPtr(context).Target is not SliceEngine engine) return;

            // checked makes a length above int.MaxValue throw OverflowException, which the catch
            // below logs along with any parse or ViewParser failure, so no exception escapes into
            // the native caller.
            var span = new ReadOnlySpan<byte>(json, checked((int)len));
            using var doc = JsonDocument.Parse(span.ToArray());
            engine.Dispatch(kind, doc.RootElement);
        }
        catch (Exception ex)
        {
            CrashLog.Write(new Exception($"Engine update of kind {kind} failed", ex));
        }
    }

    private void Dispatch(uint kind, JsonElement root)
    {
        // The callback runs on a core thread. Parse here — nothing borrowed
        // from the payload may outlive this call — then hop to the UI thread.
        switch (kind)
        {
            // Unknown kinds match no case and are ignored.
            case UpdateTabs:
                {
                    var tabs = ViewParser.Tabs(root);
                    _ui.TryEnqueue(() => TabsChanged?.Invoke(tabs));
                    break;
                }
            case UpdateStatus:
                {
                    var status = ViewParser.Status(root);
                    _ui.TryEnqueue(() => StatusChanged?.Invoke(status));
                    break;
                }
            case UpdateViewport:
                // High volume while scrolling or replaying. Keep only the
                // newest snapshot and let the UI thread paint it at its own
                // cadence instead of queueing every intermediate frame.
                Volatile.Write(ref _pendingViewport, ViewParser.Viewport(root));
                // Only the update that flips the flag from 0 to 1 enqueues a paint; if three
                // viewports arrive before the UI runs, each overwrites the pending one, one
                // callback is queued, and only the third is raised.
                if (Interlocked.Exchange(ref _viewportQueued, 1) == 0)
                    _ui.TryEnqueue(() =>
                    {
                        // The flag is cleared before the snapshot is taken, so a viewport stored
                        // after the exchange below enqueues a fresh paint instead of being
                        // stranded.
                        Volatile.Write(ref _viewportQueued, 0);
                        var viewport = Interlocked.Exchange(ref _pendingViewport, null);
                        if (viewport is not null) ViewportChanged?.Invoke(viewport);
                    });
                break;
            // GetProperty throws when a field is absent, and OnUpdate logs that instead of raising
            // the event.
            case UpdateCopyText:
                {
                    var text = root.GetProperty("text").GetString() ?? "";
                    _ui.TryEnqueue(() => ClipboardRequested?.Invoke(text));
                    break;
                }
            case UpdateSaveRequest:
                {
                    var suggested = root.GetProperty("suggested").GetString() ?? "Untitled.txt";
                    var thenQuit = root.GetProperty("then_quit").GetBoolean();
                    _ui.TryEnqueue(() => SaveDialogRequested?.Invoke(suggested, thenQuit));
                    break;
                }
            case UpdateQuit:
                _ui.TryEnqueue(() => QuitRequested?.Invoke());
                break;
            case UpdateTree:
                {
                    var tree = ViewParser.Tree(root);
                    _ui.TryEnqueue(() => TreeChanged?.Invoke(tree));
                    break;
                }
            case UpdateInvestigation:
                {
                    var investigation = ViewParser.Investigation(root);
                    _ui.TryEnqueue(() => InvestigationChanged?.Invoke(investigation));
                    break;
                }
        }
    }

    /// <summary>
    /// Resetting _session makes later Send calls no-ops, and the IsAllocated check means a second
    /// Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_session != default)
        {
            slice_session_close(_session);
            _session = default;
        }
        if (_self.IsAllocated) _self.Free();
    }
}

/// <summary>Plain data surfaced from the engine's latest view of the world.</summary>
public sealed record TabInfo(string Label, string Path, bool Modified, bool Active);

public sealed record StatusInfo(
    string File,
    string Size,
    string Status,
    string LinesLabel,
    double Fraction,
    bool Indexing,
    bool Modified,
    bool AnyModified,
    bool HasPath,
    int TotalLines,
    string SearchStatus,
    string ActiveLanguage,
    bool Following,
    int BookmarkCount,
    bool CurrentBookmarked,
    bool InvestigationOpen,
    int EvidenceContext,
    bool CanExportEvidence)
{
    /// <summary>
    /// All-default status shown as "Ready" with zero counts and every flag false.
    /// </summary>
    public static readonly StatusInfo Empty = new(
        "", "", "Ready", "0", 0, false, false, false, false, 0, "", "", false, 0, false, false, 0, false);
}

/// <summary>One flattened file-tree row.</summary>
public sealed record FileRowInfo(
    string Name,
    int Depth,
    bool IsDir,
    bool Expanded,
    bool Selected,
    bool Enabled);
