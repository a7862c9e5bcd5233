/*
 * Load picks the JSON text, preferring a launcher.json beside the executable over the copy
 * embedded in the assembly, then hands it to LoadRuntimeJson, which rewrites a few keys in the
 * parsed tree and passes the re-serialized text to LauncherConfigLoader.LoadJson.
 */
using System.Text;
using System.Text.Json.Nodes;
using Launcher.Core;

namespace Launcher.UI.Services;

public static class LauncherConfigurationSource
{
    private const string EmbeddedResourceName = "Welrirel.launcher.json";

    public static LauncherConfig Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        if (File.Exists(path))
        {
            return LoadRuntimeJson(File.ReadAllText(path), AppContext.BaseDirectory);
        }

        using Stream stream = typeof(LauncherConfigurationSource).Assembly
                                  .GetManifestResourceStream(EmbeddedResourceName)
                              ?? throw new InvalidDataException("Встроенная конфигурация Welrirel не найдена.");
        using StreamReader reader = new(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return LoadRuntimeJson(reader.ReadToEnd(), AppContext.BaseDirectory);
    }

    internal static LauncherConfig LoadRuntimeJson(string json, string baseDirectory)
    {
        // A literal null makes Parse return null and throw here, while a top-level array makes
        // AsObject throw.
        JsonObject root = JsonNode.Parse(json)?.AsObject()
                          ?? throw new InvalidDataException("Конфигурация лаунчера пуста.");
        root["LauncherVersion"] = typeof(LauncherConfigurationSource).Assembly.GetName().Version?.ToString(3)
                                  ?? throw new InvalidDataException("Версия лаунчера не определена.");
        if (string.IsNullOrWhiteSpace(root["LauncherUpdateManifestUrl"]?.GetValue<string>()))
        {
            root["LauncherUpdateManifestUrl"] = "https://patch.game-host.example/launcher/update.json";
        }

        string? guildIconsManifestUrl = root["GuildIconsManifestUrl"]?.GetValue<string>();
        // Only an empty value or the test address, compared ignoring case, is replaced, and any
        // other address is kept.
        if (string.IsNullOrWhiteSpace(guildIconsManifestUrl) ||
            string.Equals(
                guildIconsManifestUrl,
                "https://lk.game-host.example/guild-icons-test/guild-icons-manifest.json",
                StringComparison.OrdinalIgnoreCase))
        {
            root["GuildIconsManifestUrl"] = "https://lk.game-host.example/guild-icons/guild-icons-manifest.json";
        }

        // The edited tree goes back to text because LoadJson takes a JSON string.
        return LauncherConfigLoader.LoadJson(root.ToJsonString(), baseDirectory);
    }
}
