/*
 * Tries the primary URL and then each mirror root joined with the release path, returning the
 * first successful fetch and throwing once all fail. URLs that failed recently are moved to the
 * end, using cooldown ticks kept in a process-wide dictionary keyed by exact URL.
 */
using Launcher.Network;

namespace Launcher.UI.Services;

internal static class ReleaseMetadataFallback
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> RetryAfter =
        new(StringComparer.Ordinal);

    public static async Task<T> FetchAsync<T>(
        string primaryUrl,
        IReadOnlyList<string> mirrorRoots,
        string releasePath,
        Func<string, CancellationToken, Task<T>> fetch,
        CancellationToken token)
    {
        var roots = (mirrorRoots ?? Array.Empty<string>())
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .ToArray();
        var urls = new List<string> { primaryUrl };
        urls.AddRange(roots.Select(root => root.Trim().TrimEnd('/') + "/" + releasePath));
        var now = MirrorCooldown.CurrentTick;
        // OrderBy on a bool is stable, so URLs not cooling down keep their order and come first; a
        // duplicate URL keeps its first position.
        var ordered = urls
            .OrderBy(url => RetryAfter.TryGetValue(url, out var due) && due > now)
            .Distinct(StringComparer.Ordinal);
        foreach (var url in ordered)
        {
            try { return await fetch(url, token); }
            catch when (token.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                RetryAfter[url] = MirrorCooldown.RemainingUntil(MirrorCooldown.FullFailureCooldown);
            }
        }
        throw new InvalidOperationException("Manifest: no sources");
    }
}
