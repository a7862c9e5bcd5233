/*
 * Tracks per mirror, keyed by scheme, host and port ignoring case, when it may be used again;
 * Pause sets or extends that time, and Remaining reports the wait, zero if expired or never
 * paused. RecordFailure pauses a mirror (until a server's Retry-After where one was given) and
 * RecordSuccess lifts the pause. CurrentTick and RemainingUntil give millisecond ticks for callers
 * that keep their own due times.
 */
namespace Launcher.Network;

using System.Collections.Concurrent;

public sealed class MirrorCooldown
{
    /// <summary>Shared by downloads that are not handed a cooldown of their own.</summary>
    public static MirrorCooldown Shared { get; } = new();

    /// <summary>How long a source that failed completely is put back.</summary>
    public static TimeSpan FullFailureCooldown { get; } = TimeSpan.FromSeconds(30);

    public static long CurrentTick => Environment.TickCount64;

    /// <summary>The tick at which a wait of the given length, started now, ends.</summary>
    public static long RemainingUntil(TimeSpan delay) => CurrentTick + (long)delay.TotalMilliseconds;

    private readonly ConcurrentDictionary<string, DateTimeOffset> _retryAt = new(StringComparer.OrdinalIgnoreCase);

    public void RecordSuccess(Uri address) => _retryAt.TryRemove(address.GetLeftPart(UriPartial.Authority), out _);

    /// <summary>
    /// Pauses the mirror and returns the wait now in force. A temporary server error waits until
    /// its Retry-After time, or FullFailureCooldown without one.
    /// </summary>
    public TimeSpan RecordFailure(Uri address, Exception? error = null)
    {
        DateTimeOffset? retryAt = error is VerifiedFileDownloader.TemporaryServerException server
            ? server.RetryAt ?? DateTimeOffset.UtcNow + FullFailureCooldown
            : null;
        Pause(address, retryAt);
        return Remaining(address);
    }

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
