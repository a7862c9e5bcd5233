/*
 * Reads and writes the installed client version in a file under element/userdata/welrirel, and
 * moves a version from the older root-level file into it. Load prefers the new file and falls back
 * to the older one, re-saving its value in the new place. Save writes through a temporary file and
 * then removes the older file and its temporary copy.
 */
using System.Text;

namespace Launcher.UI.Services;

internal static class ClientVersionStore
{
    private const string StateDirectoryName = "welrirel";
    private const string FileName = "client-version";
    private const string LegacyFileName = ".welrirel-version";

    public static string? Load(string clientRoot)
    {
        var primaryPath = GetPath(clientRoot);
        // If the new file exists but is blank, Load returns null and never falls back to the older
        // file.
        if (File.Exists(primaryPath))
        {
            var version = ReadValue(primaryPath);
            if (version is not null)
                TryDeleteLegacyArtifacts(clientRoot);
            return version;
        }

        var legacyPath = GetLegacyPath(clientRoot);
        if (!File.Exists(legacyPath))
            return null;

        var value = ReadValue(legacyPath);
        if (value is null)
            return null;

        // Moving the value is best effort. A failed save still returns the value read from the
        // older file, and that file is kept for the next Load.
        try
        {
            Save(clientRoot, value);
        }
        catch
        {
        }

        return value;
    }

    public static void Save(string clientRoot, string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        var path = GetPath(clientRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        // Writing to a temporary file without a BOM and then moving it over the target means a
        // reader never sees a half-written version.
        File.WriteAllText(tempPath, version.Trim(), new UTF8Encoding(false));
        File.Move(tempPath, path, overwrite: true);
        TryDeleteLegacyArtifacts(clientRoot);
    }

    private static string? ReadValue(string path)
    {
        // A leading BOM is removed after trimming whitespace, and a blank result becomes null.
        var value = File.ReadAllText(path, Encoding.UTF8).Trim().TrimStart('\uFEFF');
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string GetPath(string clientRoot)
    {
        // A blank client root throws here, before any path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        return Path.Combine(GetStateDirectory(clientRoot), FileName);
    }

    private static string GetStateDirectory(string clientRoot) =>
        Path.Combine(Path.GetFullPath(clientRoot), "element", "userdata", StateDirectoryName);

    private static string GetLegacyPath(string clientRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        return Path.Combine(Path.GetFullPath(clientRoot), LegacyFileName);
    }

    /// <summary>
    /// Deletion errors are ignored, so a locked older file is simply tried again on the next Load
    /// or Save.
    /// </summary>
    private static void TryDeleteLegacyArtifacts(string clientRoot)
    {
        var legacyPath = GetLegacyPath(clientRoot);
        foreach (var path in new[] { legacyPath, legacyPath + ".tmp" })
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
