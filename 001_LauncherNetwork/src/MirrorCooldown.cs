/*
 * Tracks per mirror, keyed by scheme, host and port ignoring case, when it may be used again;
 * Pause sets or extends that time, and Remaining reports the wait, zero if expired or never
 * paused.
 */
namespace Launcher.Network;

using System.Collections.Concurrent;

public sealed class MirrorCooldown
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _retryAt = new(StringComparer.OrdinalIgnoreCase);

    internal TimeSpan Remaining(Uri address)
    {
        if (!_retryAt.TryGetValue(address.GetLeftPart(UriPartial.Authority), out var until))
        {
            return TimeSpan.Zero;
        }

        var remaining = until - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    internal void Pause(Uri address, DateTimeOffset? retryAt = null)
    {
        // Default wait is about 3.25 to 4.25 seconds; jitter spreads retries.
        var defaultUntil = DateTimeOffset.UtcNow.AddSeconds(3)
            .AddMilliseconds(Random.Shared.Next(250, 1250));
        var until = retryAt is { } requested && requested > defaultUntil
            ? requested
            : defaultUntil;

        _retryAt.AddOrUpdate(
            address.GetLeftPart(UriPartial.Authority),
            until,
            (_, existing) => existing > until ? existing : until);
    }
}
