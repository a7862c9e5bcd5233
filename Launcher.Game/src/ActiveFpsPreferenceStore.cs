/*
 * Stores the active window's frame-rate target as one number in a text file under local
 * application data. Load never throws: a missing, unreadable or unlisted value gives 0. Save only
 * accepts values from the supported list.
 */
using System.Text;

namespace Launcher.Game;

/// <summary>
/// Persists the currently active client's frame-rate target.
/// </summary>
public static class ActiveFpsPreferenceStore
{
    /// <summary>
    /// IsSupported looks values up with Array.IndexOf, so only membership counts and the order here
    /// does not matter.
    /// </summary>
    private static readonly int[] SupportedValues =
    {
        0,
        30,
        60,
        75,
        90,
        100,
        120,
        144,
        165,
        180,
        200,
        240,
        280
    };
    private const int DefaultValue = 0;

    public static int Load()
    {
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return DefaultValue;
            }

            // Trim drops whitespace such as a trailing newline, so "144\n" loads as 144. "50"
            // parses but is not in the list, so it loads as 0.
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
            throw new ArgumentOutOfRangeException(nameof(value), "FPS активного окна имеет неподдерживаемое значение.");
        }
        var path = GetSettingsPath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // The value is written to a temporary file and then moved over the target. If the write is
        // cut short, the old settings file stays whole rather than half-written.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, value.ToString(), new UTF8Encoding(false));
        File.Move(temporary, path, true);
    }

    public static bool IsSupported(int value)
        => Array.IndexOf(SupportedValues, value) >= 0;

    private static string GetSettingsPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welrirel",
            "Launcher",
            "active-fps.txt");
}
