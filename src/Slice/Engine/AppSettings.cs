/*
 * Holds the options as a JsonObject and exposes typed properties over it. Every getter falls back
 * to a default when a key is missing or has the wrong type, so a damaged or empty file still gives
 * usable values. Load gets the JSON text from the engine, and Save writes the whole object back
 * through the engine and returns the engine's result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Slice.Engine;

/// <summary>The options-file document, read and written through the engine with
/// a JsonNode underneath.</summary>
public sealed class AppSettings
{
    private readonly JsonObject _json;

    private AppSettings(JsonObject json) => _json = json;

    /// <param name="systemPrefersDark">The fallback theme when the file has none,
    /// which arrives pre-resolved so the engine needs no platform call.</param>
    public static AppSettings Load(bool systemPrefersDark)
    {
        try
        {
            // Valid JSON that is not an object, such as an array, skips this return and gets the
            // empty object below.
            if (JsonNode.Parse(SliceEngine.LoadSettingsJson(systemPrefersDark)) is JsonObject json)
                return new AppSettings(json);
        }
        catch (JsonException ex)
        {
            CrashLog.Write(ex);
        }
        // An empty object makes every property return its default: dark theme, size 14, auto-save
        // off, sidebar open, no session and no folder.
        return new AppSettings(new JsonObject());
    }

    public bool Save() => SliceEngine.SaveSettingsJson(_json.ToJsonString());

    /// <summary>The stored theme name, for matching against <see cref="Theming.Palette.All"/>.</summary>
    public string Theme { get => GetString("theme") ?? "dark"; set => _json["theme"] = value; }

    /// <summary>
    /// Stored as a double and read as any JSON number; a missing or non-numeric value reads as 14.
    /// </summary>
    public float FontSize { get => _json["font_size"] is JsonValue v && v.TryGetValue<double>(out var d) ? (float)d : 14f; set => _json["font_size"] = (double)value; }

    /// <summary>
    /// A missing or non-integer value reads as 0, which the settings panel treats as Off.
    /// </summary>
    public int AutosaveSeconds { get => GetInt("autosave_secs"); set => _json["autosave_secs"] = value; }

    /// <summary>Every choice the settings dropdown offers.</summary>
    public static readonly int[] AutosaveChoices = [0, 30, 60, 300, 600];

    /// <summary>Whether the folder sidebar was open when last closed. Defaults to
    /// open.</summary>
    public bool SidebarOpen { get => _json["sidebar_open"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : true; set => _json["sidebar_open"] = value; }

    // ----- session restore -----

    /// <summary>The paths of every saved document that was open at last exit.</summary>
    public string[] Session
    {
        get => _json["session"] is JsonArray arr
            ? arr.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>().ToArray()
            : [];
        set
        {
            var arr = new JsonArray();
            foreach (var path in value)
                arr.Add(JsonValue.Create(path));
            _json["session"] = arr;
        }
    }

    /// <summary>Which of those was active, as an index into <see cref="Session"/>.</summary>
    public int ActiveTab { get => GetInt("active_tab"); set => _json["active_tab"] = Math.Max(0, value); }

    // ----- folder tree -----

    /// <summary>The folder the sidebar shows, or null when none was open.</summary>
    public string? Folder { get => GetString("folder"); set => _json["folder"] = value; }

    private string? GetString(string key) => _json[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Shared by AutosaveSeconds and ActiveTab, so both read 0 for a missing key, a null, or a
    /// value that is not an integer.
    /// </summary>
    private int GetInt(string key) => _json[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
}
