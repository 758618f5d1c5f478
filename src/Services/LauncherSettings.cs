/*
 * Remembers the radio volume across restarts in settings.json, in the launcher's own folder under
 * the local application data folder, beside launcher.log. Every read goes to the file; a missing or
 * unreadable file gives the default volume of 40.
 */
using System.IO;
using System.Text.Json;

namespace L2Launcher.Services;

public static class LauncherSettings
{
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelleNo", "settings.json");

    public static int RadioVolume
    {
        get
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                return doc.RootElement.GetProperty("RadioVolume").GetInt32();
            }
            catch
            {
                return 40;
            }
        }
        set
        {
            // The setter creates the folder, like RadioLog does for the log.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new { RadioVolume = value }));
        }
    }
}
