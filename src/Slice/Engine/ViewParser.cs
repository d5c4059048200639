/*
 * Converts the engine's JSON view messages into typed records for display, with one static reader
 * for each section: tabs, status bar, file tree, investigation panel and viewport. Each reader
 * looks up required properties by exact name, so a missing key throws KeyNotFoundException and a
 * value of the wrong JSON kind throws InvalidOperationException, while a JSON null string becomes
 * empty. Every sequence is copied out with ToArray, so results stay usable after the owning
 * JsonDocument is disposed.
 */
using System.Linq;
using System.Text.Json;

namespace Slice.Engine;

/// Readers over the engine's view wire format.
public static class ViewParser
{
    /// <summary>
    /// Expects e itself to be a JSON array and yields one TabInfo per element in wire order, so an
    /// empty array gives an empty result.
    /// </summary>
    public static TabInfo[] Tabs(JsonElement e) =>
        e.EnumerateArray().Select(t => new TabInfo(
            t.GetProperty("label").GetString() ?? "",
            t.GetProperty("path").GetString() ?? "",
            t.GetProperty("modified").GetBoolean(),
            t.GetProperty("active").GetBoolean())).ToArray();


    /// <summary>
    /// Arguments are positional, so their order must match the StatusInfo constructor exactly; the
    /// integer fields throw if a number does not fit in Int32.
    /// </summary>
    public static StatusInfo Status(JsonElement e) =>
        new(e.GetProperty("file").GetString() ?? "",
            e.GetProperty("size").GetString() ?? "",
            e.GetProperty("status").GetString() ?? "",
            e.GetProperty("lines_label").GetString() ?? "",
            e.GetProperty("fraction").GetDouble(),
            e.GetProperty("indexing").GetBoolean(),
            e.GetProperty("modified").GetBoolean(),
            e.GetProperty("any_modified").GetBoolean(),
            e.GetProperty("has_path").GetBoolean(),
            e.GetProperty("total_lines").GetInt32(),
            e.GetProperty("search_status").GetString() ?? "",
            e.GetProperty("active_language").GetString() ?? "",
            e.GetProperty("following").GetBoolean(),
            e.GetProperty("bookmark_count").GetInt32(),
            e.GetProperty("current_bookmarked").GetBoolean(),
            e.GetProperty("investigation_open").GetBoolean(),
            e.GetProperty("evidence_context").GetInt32(),
            e.GetProperty("can_export_evidence").GetBoolean());

    /// <summary>
    /// The rows array and the folder fields are read from the same object, and the rows keep the
    /// engine's order.
    /// </summary>
    public static TreeInfo Tree(JsonElement e) =>
        new(e.GetProperty("rows").EnumerateArray().Select(r => new FileRowInfo(
                r.GetProperty("name").GetString() ?? "",
                r.GetProperty("depth").GetInt32(),
                r.GetProperty("is_dir").GetBoolean(),
                r.GetProperty("expanded").GetBoolean(),
                r.GetProperty("selected").GetBoolean(),
                r.GetProperty("enabled").GetBoolean())).ToArray(),
            e.GetProperty("folder_name").GetString() ?? "",
            e.GetProperty("folder_path").GetString() ?? "",
            e.GetProperty("folder_open").GetBoolean());

    /// <summary>
    /// Evidence rows keep the order the engine sends.
    /// </summary>
    public static InvestigationInfo Investigation(JsonElement e) =>
        new(e.GetProperty("label").GetString() ?? "",
            e.GetProperty("rows").EnumerateArray().Select(r => new EvidenceRowInfo(
                r.GetProperty("line").GetInt32(),
                r.GetProperty("text").GetString() ?? "",
                r.GetProperty("focused").GetBoolean(),
                r.GetProperty("bookmarked").GetBoolean())).ToArray());

    public static ViewportInfo Viewport(JsonElement e)
    {
        var rows = e.GetProperty("rows").EnumerateArray().Select(r =>
        {
            // Selection is read by index from the first two elements, so an array with fewer
            // elements throws and any extra elements are ignored.
            var sel = r.GetProperty("selection");
            // Each run is a two-element array, so ["kw", 3] becomes Run("kw", 3).
            var runs = r.GetProperty("runs").EnumerateArray()
                .Select(run => new Run(run[0].GetString() ?? "", run[1].GetInt32())).ToArray();
            return new RowInfo(r.GetProperty("text").GetString() ?? "",
                sel[0].GetInt32(), sel[1].GetInt32(), runs);
        }).ToArray();
        // Each match is an array of at least three integers, passed to MatchInfo in wire order.
        var matches = e.GetProperty("matches").EnumerateArray()
            .Select(m => new MatchInfo(m[0].GetInt32(), m[1].GetInt32(), m[2].GetInt32()))
            .ToArray();
        return new ViewportInfo(e.GetProperty("first_line").GetInt32(), rows,
            e.GetProperty("cursor_line").GetInt32(), e.GetProperty("cursor_column").GetInt32(),
            e.GetProperty("longest_line").GetInt32(), matches);
    }
}
