/*
 * This user's preferences for the app on this computer, kept as JSON under local app data: start
 * with Windows, and whether the installed access is on, which an installation keeps as it was.
 */
using System.Text.Json;

namespace GalleLio.Windows;

internal sealed record HostPreferences(bool WindowsStartup = false, bool AutomaticAccess = false)
{
    private static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalleLio", "preferencias.json");

    public static HostPreferences Load() =>
        File.Exists(PathName) ? JsonSerializer.Deserialize<HostPreferences>(File.ReadAllText(PathName)) ?? new() : new();

    public HostPreferences PreserveAutomaticAccess() => this with { AutomaticAccess = MachineAccess.Enabled };
    public HostPreferences WithWindowsStartup(bool enabled) => this with { WindowsStartup = enabled };

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        File.WriteAllText(PathName, JsonSerializer.Serialize(this));
    }
}
