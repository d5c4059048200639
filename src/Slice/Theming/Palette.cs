/*
 * Builds six fixed editor color schemes as static instances of one sealed class, with every color
 * parsed from a hex string by Hex when the type is first used. Callers pick a scheme from All or
 * through FromKey. ForStyle maps a highlighting style number to one of the scheme's colors.
 * Counterpart switches between a scheme and its light or dark partner, and WithAlpha derives a
 * translucent copy of any color.
 */
using WindowsColor = global::Windows.UI.Color;

namespace Slice.Theming;

/// One color scheme: chrome, syntax and semantic colors. We keep them as
/// discrete fields rather than a dictionary so code can reach for a
/// strongly-typed color without a lookup.
public sealed class Palette
{
    private readonly bool _isHighContrast;

    /// <summary>
    /// Because these are required init properties, every object initializer must set all of them,
    /// so a new palette that leaves out any color fails to compile rather than showing a default
    /// black.
    /// </summary>
    public required string Name { get; init; }
    public required string Key { get; init; }
    public required bool IsDark { get; init; }
    public bool IsHighContrast { init => _isHighContrast = value; }

    // Chrome / structural
    public required WindowsColor Background { get; init; }
    public required WindowsColor Surface { get; init; }
    public required WindowsColor Sidebar { get; init; }
    public required WindowsColor Text { get; init; }
    public required WindowsColor LineNumber { get; init; }
    public required WindowsColor Accent { get; init; }
    public required WindowsColor Divider { get; init; }
    public required WindowsColor CurrentLine { get; init; }
    public required WindowsColor Caret { get; init; }
    public required WindowsColor Selection { get; init; }
    public required WindowsColor Match { get; init; }

    // Syntax
    public required WindowsColor Keyword { get; init; }
    public required WindowsColor String { get; init; }
    public required WindowsColor Function { get; init; }
    public required WindowsColor Type { get; init; }
    public required WindowsColor Number { get; init; }
    public required WindowsColor Operator { get; init; }
    public required WindowsColor Comment { get; init; }

    // Semantic marks (error/warn squiggles)
    public required WindowsColor Error { get; init; }
    public required WindowsColor Warn { get; init; }

    /// <summary>
    /// Style numbers 1 through 10 pick a syntax or mark color, and both 5 and 9 give Number. Zero,
    /// negatives and anything above 10 fall back to Text, so an unknown style still draws in the
    /// normal text color.
    /// </summary>
    public WindowsColor ForStyle(int style) => style switch
    {
        1 => Keyword,
        2 => String,
        3 => Function,
        4 => Comment,
        5 => Number,
        6 => Error,
        7 => Warn,
        8 => Type,
        9 => Number,
        10 => Operator,
        _ => Text,
    };

    /// <summary>
    /// Compares the argument case-insensitively against both Key and Name. For example,
    /// "high-contrast-dark" and "High Contrast Dark" both return HighContrastDark. The first match
    /// in All order wins, and FirstOrDefault yields null when nothing matches.
    /// </summary>
    public static Palette FromKey(string key) =>
        All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));

    /// The palette paired with this one, light against dark.
    public Palette Counterpart => Key switch
    {
        "dark" => Light,
        "light" => Dark,
        "graphite" => Paper,
        "paper" => Graphite,
        "high-contrast-dark" => HighContrastLight,
        _ => HighContrastDark,
    };

    // MARK: - Palettes

    public static readonly Palette Dark = new()
    {
        Name = "Dark", Key = "dark", IsDark = true,
        Background = Hex("#1F1F22"), Surface = Hex("#2A2A2D"), Sidebar = Hex("#252528"),
        Text = Hex("#E4E4E7"), LineNumber = Hex("#6E6E76"), Accent = Hex("#0A84FF"),
        Divider = Hex("#FFFFFF1A"), CurrentLine = Hex("#28282C"), Caret = Hex("#E4E4E7"),
        Selection = Hex("#3F638B"), Match = Hex("#FFD60A"),
        Keyword = Hex("#FF7AB2"), String = Hex("#FF8C7A"), Function = Hex("#6BC5B5"),
        Type = Hex("#5DD8FF"), Number = Hex("#D9C97C"), Operator = Hex("#E4E4E7"),
        Comment = Hex("#7F8C98"),
        Error = Hex("#FF6961"), Warn = Hex("#FFD60A"),
    };

    public static readonly Palette Light = new()
    {
        Name = "Light", Key = "light", IsDark = false,
        Background = Hex("#FFFFFF"), Surface = Hex("#F4F4F6"), Sidebar = Hex("#EDEDF0"),
        Text = Hex("#1D1D1F"), LineNumber = Hex("#A1A1A8"), Accent = Hex("#007AFF"),
        Divider = Hex("#0000001A"), CurrentLine = Hex("#F2F6FC"), Caret = Hex("#1D1D1F"),
        Selection = Hex("#B4D8FD"), Match = Hex("#E8A400"),
        Keyword = Hex("#AD3DA4"), String = Hex("#C8321E"), Function = Hex("#3E8087"),
        Type = Hex("#0B4F79"), Number = Hex("#272AD8"), Operator = Hex("#1D1D1F"),
        Comment = Hex("#6E7C88"),
        Error = Hex("#D70015"), Warn = Hex("#B25000"),
    };

    public static readonly Palette Graphite = new()
    {
        Name = "Graphite", Key = "graphite", IsDark = true,
        Background = Hex("#27282C"), Surface = Hex("#303135"), Sidebar = Hex("#2C2D31"),
        Text = Hex("#D2D3D8"), LineNumber = Hex("#686A72"), Accent = Hex("#6E9BEA"),
        Divider = Hex("#FFFFFF17"), CurrentLine = Hex("#2E2F34"), Caret = Hex("#D2D3D8"),
        Selection = Hex("#3D4B60"), Match = Hex("#E0B680"),
        Keyword = Hex("#C49BDB"), String = Hex("#A9C99A"), Function = Hex("#86AEDB"),
        Type = Hex("#7FC8C2"), Number = Hex("#E0B680"), Operator = Hex("#C2C3C9"),
        Comment = Hex("#7E818A"),
        Error = Hex("#E8787A"), Warn = Hex("#E0B680"),
    };

    public static readonly Palette Paper = new()
    {
        Name = "Paper", Key = "paper", IsDark = false,
        Background = Hex("#F8F6F1"), Surface = Hex("#EFECE5"), Sidebar = Hex("#EAE7DF"),
        Text = Hex("#3A3934"), LineNumber = Hex("#A8A499"), Accent = Hex("#3A7BD5"),
        Divider = Hex("#0000001A"), CurrentLine = Hex("#F0EDE5"), Caret = Hex("#3A3934"),
        Selection = Hex("#D6E0EB"), Match = Hex("#C08A00"),
        Keyword = Hex("#94508F"), String = Hex("#B0532F"), Function = Hex("#2F6F8A"),
        Type = Hex("#1F6B5C"), Number = Hex("#3C5CB8"), Operator = Hex("#3A3934"),
        Comment = Hex("#8A8677"),
        Error = Hex("#C0392B"), Warn = Hex("#A86A00"),
    };

    /// <summary>
    /// Counterpart compares Key exactly and lists no case for "high-contrast-light", so that key
    /// reaches the default arm and gets this palette. Any palette added without its own case there
    /// also pairs with High Contrast Dark.
    /// </summary>
    public static readonly Palette HighContrastDark = new()
    {
        Name = "High Contrast Dark", Key = "high-contrast-dark", IsDark = true, IsHighContrast = true,
        Background = Hex("#000000"), Surface = Hex("#000000"), Sidebar = Hex("#000000"),
        Text = Hex("#FFFFFF"), LineNumber = Hex("#C0C0C0"), Accent = Hex("#00FFFF"),
        Divider = Hex("#C0C0C0"), CurrentLine = Hex("#1A1A1A"), Caret = Hex("#FFFF00"),
        Selection = Hex("#0060C0"), Match = Hex("#FFFF00"),
        Keyword = Hex("#FFFF00"), String = Hex("#00FFFF"), Function = Hex("#00FFFF"),
        Type = Hex("#00FF00"), Number = Hex("#FFA500"), Operator = Hex("#FFFFFF"),
        Comment = Hex("#C0C0C0"),
        Error = Hex("#FF5555"), Warn = Hex("#FFFF00"),
    };

    public static readonly Palette HighContrastLight = new()
    {
        Name = "High Contrast Light", Key = "high-contrast-light", IsDark = false, IsHighContrast = true,
        Background = Hex("#FFFFFF"), Surface = Hex("#FFFFFF"), Sidebar = Hex("#FFFFFF"),
        Text = Hex("#000000"), LineNumber = Hex("#404040"), Accent = Hex("#0000CC"),
        Divider = Hex("#404040"), CurrentLine = Hex("#E8E8E8"), Caret = Hex("#0000CC"),
        Selection = Hex("#99C2FF"), Match = Hex("#0000CC"),
        Keyword = Hex("#5500BB"), String = Hex("#006400"), Function = Hex("#0000CC"),
        Type = Hex("#806000"), Number = Hex("#B34700"), Operator = Hex("#000000"),
        Comment = Hex("#404040"),
        Error = Hex("#B30000"), Warn = Hex("#806000"),
    };

    /// <summary>
    /// Static field initializers run in textual order, so this array must stay below the six
    /// palettes it lists, or it would capture nulls. Its order is also the order FromKey searches.
    /// </summary>
    public static readonly Palette[] All =
    [
        Dark, Graphite, Light, Paper, HighContrastDark, HighContrastLight,
    ];

    /// <summary>
    /// Accepts RRGGBB or RRGGBBAA, with alpha last, and always returns a color with alpha first, as
    /// FromArgb expects.
    /// </summary>
    public static WindowsColor Hex(string hex)
    {
        // TrimStart drops every leading '#', so "##112233" parses the same as "112233".
        string s = hex.TrimStart('#');
        // Each channel is two hex digits starting at offset i. A non-hex character makes
        // Convert.ToByte throw a FormatException, and fewer than six digits makes Substring throw
        // ArgumentOutOfRangeException.
        byte At(int i) => Convert.ToByte(s.Substring(i, 2), 16);
        // With eight digits the last pair becomes alpha: "#11223344" gives A=0x44, R=0x11, G=0x22,
        // B=0x33. Any other length from six up is read as opaque RGB, and digits past the sixth
        // are ignored.
        return s.Length == 8
            ? WindowsColor.FromArgb(At(6), At(0), At(2), At(4))
            : WindowsColor.FromArgb(255, At(0), At(2), At(4));
    }

    /// <summary>
    /// Keeps the color's RGB and replaces its alpha with a 0 to 1 fraction scaled to a byte, so
    /// alpha should stay in that range. Math.Round rounds halves to even: 0.5 gives 127.5, which
    /// becomes 128.
    /// </summary>
    public static WindowsColor WithAlpha(WindowsColor c, double alpha)
        => WindowsColor.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B);
}
