/*
 * Reads and writes <GameClientRoot>/element/userdata/systemsettings.ini. Key=Value lines whose key
 * names a GameClientSettings property (ignoring case) fill or take that property; sections and
 * every other line are kept as they are. Save copies the file to a backup first, returns the
 * backup's path and appends keys the file did not have. A missing file fails Load.
 */
using System.Globalization;
using System.Reflection;

namespace Launcher.UI.Services;

public static class GameClientSettingsStore
{
    private static readonly PropertyInfo[] Properties = typeof(GameClientSettings)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.PropertyType == typeof(int) && property.CanWrite)
        .ToArray();

    public static GameClientSettings Load(string gameClientRoot)
    {
        var path = GetSettingsPath(gameClientRoot);
        if (!File.Exists(path))
            throw new FileNotFoundException("Файл настроек игры не найден.", path);
        var settings = new GameClientSettings();
        foreach (var line in File.ReadAllLines(path))
        {
            if (Match(line) is { } property &&
                int.TryParse(line[(line.IndexOf('=') + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                property.SetValue(settings, value);
        }

        return settings;
    }

    public static string Save(string gameClientRoot, GameClientSettings settings)
    {
        var path = GetSettingsPath(gameClientRoot);
        var backup = $"{path}.{DateTime.Now:yyyyMMdd-HHmmss}.bak";
        File.Copy(path, backup, true);
        var written = new HashSet<PropertyInfo>();
        var lines = File.ReadAllLines(path).Select(line =>
        {
            if (Match(line) is not { } property)
                return line;
            written.Add(property);
            return line[..(line.IndexOf('=') + 1)] + Format(property, settings);
        }).ToList();
        lines.AddRange(Properties.Where(property => !written.Contains(property))
            .Select(property => property.Name + "=" + Format(property, settings)));
        File.WriteAllLines(path, lines);
        return backup;
    }

    private static PropertyInfo? Match(string line)
    {
        var separator = line.IndexOf('=');
        if (separator <= 0 || line.TrimStart().StartsWith('['))
            return null;
        var key = line[..separator].Trim();
        return Properties.FirstOrDefault(property => string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase));
    }

    private static string Format(PropertyInfo property, GameClientSettings settings) =>
        ((int)property.GetValue(settings)!).ToString(CultureInfo.InvariantCulture);

    private static string GetSettingsPath(string gameClientRoot) =>
        Path.Combine(gameClientRoot, "element", "userdata", "systemsettings.ini");
}
