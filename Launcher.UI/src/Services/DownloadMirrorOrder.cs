/*
 * Orders download mirror URLs. SplitReleaseMirrors keeps the mirrors that share the first mirror's
 * release directory apart from the stale ones, and ForFile rotates a list so that different files
 * start on different mirrors.
 */
namespace Launcher.UI.Services;

internal static class DownloadMirrorOrder
{
    public static (IReadOnlyList<string> Active, IReadOnlyList<string> Stale) SplitReleaseMirrors(
        IReadOnlyList<string> mirrors)
    {
        // If the list is empty or the first mirror has no release directory, every mirror is
        // treated as active.
        var active = mirrors.Count == 0 ? null : ReleaseDirectory(mirrors[0]);
        if (active is null)
            return (mirrors, Array.Empty<string>());

        var activeMirrors = new List<string>();
        var staleMirrors = new List<string>();
        foreach (var mirror in mirrors)
            (ReleaseDirectory(mirror) == active ? activeMirrors : staleMirrors).Add(mirror);
        return (activeMirrors, staleMirrors);
    }

    private static string? ReleaseDirectory(string mirror)
    {
        if (!Uri.TryCreate(mirror, UriKind.Absolute, out var uri))
            return null;

        var parts = uri.AbsolutePath.Trim('/').Split('/');
        var index = Array.IndexOf(parts, "releases");
        return index < 0 || index + 1 >= parts.Length ? null : parts[index + 1];
    }

    public static IReadOnlyList<string> ForFile(IReadOnlyList<string> mirrors, int index)
    {
        if (mirrors.Count < 2)
            return mirrors;

        // Rotates by the file index. With three mirrors and index 4, first is 1, so the order is
        // m1, m2, m0. Lists with fewer than two mirrors come back unchanged.
        var first = index % mirrors.Count;
        return first == 0 ? mirrors
            : [.. mirrors.Skip(first).Concat(mirrors.Take(first))];
    }
}
