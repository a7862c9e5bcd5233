/*
 * Uses the same load and save scheme as the active-window store, but in its own file, for the
 * background frame-rate target. Only 0, 15, 30 and 60 are accepted.
 */
using System.Text;

namespace Launcher.Game;

/// <summary>
/// Stores the requested background frame-rate target. Zero means uncapped.
/// </summary>
public static class BackgroundFpsPreferenceStore
{
    private const int DefaultValue = 0;

    /// <summary>
    /// Any failure, such as an I/O or permission error, is caught and turned into the default, so
    /// callers always get a value that IsSupported accepts.
    /// </summary>
    public static int Load()
    {
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return DefaultValue;
            }

            return int.TryParse(File.ReadAllText(path, Encoding.UTF8).Trim(), out var value) && IsSupported(value)
                ? value
                : DefaultValue;
        }
        catch
        {
            return DefaultValue;
        }
    }

    public static void Save(int value)
    {
        if (!IsSupported(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Фоновый FPS должен быть: без ограничения, 60, 30 или 15.");
        }

        var path = GetSettingsPath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits next to the target in the directory created just above, and
        // File.Move with overwrite set replaces any earlier setting.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, value.ToString(), new UTF8Encoding(false));
        File.Move(temporary, path, true);
    }

    public static bool IsSupported(int value)
        => value is 0 or 15 or 30 or 60;

    private static string GetSettingsPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welrirel",
            "Launcher",
            "background-fps.txt");
}
