/*
 * Maps a relative path from a manifest to a full path under a root folder, refusing any path that
 * is rooted or resolves outside that folder.
 */
namespace Launcher.Network;

public static class LocalPathGuard
{
    public static string ResolveWithinRoot(string root, string relativePath)
    {
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string relative = relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
        {
            throw new InvalidDataException("Некорректный путь файла: " + relativePath);
        }

        string fullPath = Path.GetFullPath(Path.Combine(fullRoot + Path.DirectorySeparatorChar, relative));
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Путь выходит за пределы папки: " + relativePath);
        }

        return fullPath;
    }
}
