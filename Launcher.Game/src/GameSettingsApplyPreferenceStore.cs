/*
 * Stores whether the launcher writes the game settings file, with the same load and save scheme
 * as the two FPS stores, in its own file. Load never throws and gives false when nothing is
 * stored.
 */
using System.Text;

namespace Launcher.Game;

public static class GameSettingsApplyPreferenceStore
{
    public static bool Load()
    {
        try
        {
            var path = GetSettingsPath();
            return File.Exists(path)
                && bool.TryParse(File.ReadAllText(path, Encoding.UTF8).Trim(), out var value)
                && value;
        }
        catch
        {
            return false;
        }
    }

    public static void Save(bool value)
    {
        var path = GetSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, value.ToString(), new UTF8Encoding(false));
        File.Move(temporary, path, true);
    }

    private static string GetSettingsPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welrirel",
            "Launcher",
            "apply-game-settings.txt");
}
