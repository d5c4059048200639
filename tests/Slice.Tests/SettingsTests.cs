/*
 * The settings job (job 2) through AppSettings.Load and Save as MainWindow calls them, on the real
 * core, and the rules it rests on: a damaged or missing file, and the theme default for each system
 * preference. The config folder is a fresh temporary one, set before the first call.
 */
using System.Runtime.InteropServices;
using Slice.Engine;
using Xunit;

namespace Slice.Tests;

public class SettingsTests
{
    static readonly string File = UseTempConfig();

    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetNativeEnvironment(string name, string value, int overwrite);

    /// <summary>Points the core at a temporary folder; setenv too, since .NET's copy of the
    /// environment is not the one native code reads off Windows.</summary>
    static string UseTempConfig()
    {
        var folder = Directory.CreateTempSubdirectory("slice-tests").FullName;
        foreach (var name in new[] { "XDG_CONFIG_HOME", "APPDATA" })
        {
            Environment.SetEnvironmentVariable(name, folder);
            if (!OperatingSystem.IsWindows())
                SetNativeEnvironment(name, folder, 1);
        }
        return Path.Combine(Directory.CreateDirectory(Path.Combine(folder, OperatingSystem.IsWindows() ? "Slice" : "slice")).FullName, "settings.json");
    }

    [Fact]
    public void SavedValuesAreReadBackAtTheNextLoad()
    {
        var settings = AppSettings.Load(false);
        settings.Theme = "dark";
        settings.FontSize = 17;
        settings.AutosaveSeconds = 60;
        Assert.True(settings.Save());

        var loaded = AppSettings.Load(false);
        Assert.Equal(("dark", 17f, 60), (loaded.Theme, loaded.FontSize, loaded.AutosaveSeconds));
    }

    [Fact]
    public void DamagedFileLoadsAsDefaultsWithTheSystemTheme()
    {
        System.IO.File.WriteAllText(File, "{ not json");

        var settings = AppSettings.Load(false);
        Assert.Equal(("light", 14f, 0), (settings.Theme, settings.FontSize, settings.AutosaveSeconds));
    }

    [Theory]
    [InlineData(true, "dark")]
    [InlineData(false, "light")]
    public void MissingFileTakesTheThemeFromTheSystemPreference(bool systemPrefersDark, string theme)
    {
        System.IO.File.Delete(File);
        Assert.Equal(theme, AppSettings.Load(systemPrefersDark).Theme);
    }
}
