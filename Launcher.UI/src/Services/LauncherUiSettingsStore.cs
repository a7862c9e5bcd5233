/*
 * Chooses the interface size preset and stores it as JSON under the user's local application data.
 * A saved preset is used when its name parses, ignoring case, and it still fits the screen's work
 * area. A missing, unreadable or unparsable file, or any read error, falls back to the largest
 * preset that fits. A preset fits when each of its required sides is at most the matching
 * work-area side minus 20.
 */
using System.Text.Json;
using System.Windows;

namespace Launcher.UI.Services;

// Восстановить последний выбор пресета без пиксельного детекта на старте.
internal sealed class LauncherUiSettingsData
{
    /// <summary>
    /// Holds the enum name, which LoadOrDetect parses back by name; an empty string fails to parse
    /// and leads to detection.
    /// </summary>
    public string Preset { get; set; } = "";
}

public static class LauncherUiSettingsStore
{
    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welrirel", "Launcher");

    private static string SettingsPath => Path.Combine(SettingsDirectory, "ui-settings.json");

    public static LauncherUiPreset LoadOrDetect()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                LauncherUiSettingsData? value = JsonSerializer.Deserialize<LauncherUiSettingsData>(File.ReadAllText(SettingsPath));
                if (value is not null && Enum.TryParse(value.Preset, true, out LauncherUiPreset preset))
                {
                    return ResolveSupported(preset);
                }
            }
        }
        catch
        {
            // Повреждённый файл настроек лаунчер просто пересоздаст выбором.
        }

        return DetectForCurrentScreen();
    }

    public static void Save(LauncherUiPreset preset)
    {
        Directory.CreateDirectory(SettingsDirectory);
        // Unlike loading, errors while creating the folder or writing the file are not caught and
        // reach the caller.
        string json = JsonSerializer.Serialize(new LauncherUiSettingsData { Preset = preset.ToString() }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }

    // 720p на 900p-мониторе (типичный ноутбук) не помещал заголовок вместе с макетом: крупнейший помещающийся пресет.
    public static LauncherUiPreset DetectForCurrentScreen()
    {
        Rect area = SystemParameters.WorkArea;
        if (CanFit(LauncherUiPreset.P1440, area))
        {
            return LauncherUiPreset.P1440;
        }
        return CanFit(LauncherUiPreset.P1080, area) ? LauncherUiPreset.P1080 : LauncherUiPreset.P720;
    }

    public static LauncherUiPreset ResolveSupported(LauncherUiPreset requested)
    {
        Rect area = SystemParameters.WorkArea;
        return CanFit(requested, area) ? requested : DetectForCurrentScreen();
    }

    public static bool CanFit(LauncherUiPreset preset) => CanFit(preset, SystemParameters.WorkArea);

    /// <summary>
    /// A 1920 by 1080 work area allows up to 1900 by 1060, so the 1440 preset (1100 by 773) fits. A
    /// 1366 by 728 area allows 1346 by 708, which rules out 1440 but fits 1080 (960 by 696). Any
    /// other enum value needs 1200 by 900.
    /// </summary>
    private static bool CanFit(LauncherUiPreset preset, Rect workArea)
    {
        (double Width, double Height) required = preset switch
        {
            LauncherUiPreset.P720 => (800, 576),
            LauncherUiPreset.P1080 => (960, 696),
            LauncherUiPreset.P1440 => (1100, 773),
            _ => (1200, 900)
        };
        return required.Width <= workArea.Width - 20 && required.Height <= workArea.Height - 20;
    }
}
