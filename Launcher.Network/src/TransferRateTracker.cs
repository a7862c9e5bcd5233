/*
 * Measures transfer speed over the last few seconds and estimates the time left from the bytes
 * that remain. Each Update adds a sample; a byte count that goes backwards starts a new
 * measurement. Reset forgets every sample.
 */
using System.Diagnostics;

namespace Launcher.Network;

public sealed record TransferRateSnapshot(bool HasSpeed, double BytesPerSecond, TimeSpan? EstimatedRemaining);

public sealed class TransferRateTracker
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MinimumSpan = TimeSpan.FromMilliseconds(500);
    private readonly object _gate = new();
    private readonly Queue<(long Timestamp, long Bytes)> _samples = new();

    public TransferRateSnapshot Update(long transferredBytes, long totalBytes, int completedFiles, int totalFiles)
    {
        lock (_gate)
        {
            long now = Stopwatch.GetTimestamp();
            if (_samples.Count > 0 && transferredBytes < _samples.Last().Bytes)
                _samples.Clear();
            _samples.Enqueue((now, transferredBytes));
            // The oldest sample inside the window stays as the baseline of the measurement.
            while (_samples.Count > 2 && Stopwatch.GetElapsedTime(_samples.ElementAt(1).Timestamp, now) >= Window)
                _samples.Dequeue();

            var (startTime, startBytes) = _samples.Peek();
            TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime, now);
            double speed = elapsed >= MinimumSpan ? (transferredBytes - startBytes) / elapsed.TotalSeconds : 0;
            if (speed <= 0)
                return new TransferRateSnapshot(false, 0, null);

            long remaining = Math.Max(0, totalBytes - transferredBytes);
            return new TransferRateSnapshot(true, speed, TimeSpan.FromSeconds(remaining / speed));
        }
    }

    public void Reset()
    {
        lock (_gate)
            _samples.Clear();
    }
}
