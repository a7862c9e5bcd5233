/*
 * Runs the Launcher.Network downloaders against local HTTP servers over temporary folders. The
 * tests cover resuming from partial files, mirror fallback, refusing a wrong hash, chunked range
 * assembly, batch totals and the transfer rate tracker. Recorder captures every progress report so
 * totals can be summed afterwards.
 */
using Launcher.Network;

namespace Launcher.Tests;

public sealed class NetworkTests
{
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Reports { get; } = [];
        /// <summary>
        /// Locks the list so concurrent Report calls cannot corrupt it.
        /// </summary>
        public void Report(T value) { lock (Reports) Reports.Add(value); }
    }

    [Fact]
    public async Task VerifiedDownloadResumesAPartAndFallsOverFromBadMirrors()
    {
        using var good = new TempDir();
        using var wrong = new TempDir();
        using var client = new TempDir();
        byte[] data = Data.Random(200_000, 1);
        good.Write("files/data.bin", data);
        good.Write("files/copy/data.bin", data);
        wrong.Write("files/copy/data.bin", Data.Random(200_000, 2));
        // A 50,000-byte .part prefix already exists, so only 150,000 bytes should cross the
        // network, and the .part file is gone afterwards.
        client.Write("data.bin.part", data[..50_000]);
        await using var served = await Served.StartAsync(good.Path);
        await using var wrongServed = await Served.StartAsync(wrong.Path);
        var progress = new Recorder<FileDownloadProgress>();

        await VerifiedFileDownloader.DownloadAndReplaceAsync(
            client.Path, "data.bin", data.Length, Data.Sha(data), [served.Url + "files/"], progress, cooldown: new MirrorCooldown());
        Assert.Equal(data, File.ReadAllBytes(client["data.bin"]));
        Assert.False(File.Exists(client["data.bin.part"]));
        Assert.Equal(150_000, progress.Reports.Sum(report => report.NetworkBytesRead));

        // Mirrors are tried in order: wrong content, then a missing path, then the good folder,
        // which result.Mirror names.
        var result = await VerifiedFileDownloader.DownloadAndReplaceAsync(
            client.Path, "copy/data.bin", data.Length, Data.Sha(data),
            [wrongServed.Url + "files/", served.Url + "missing/", served.Url + "files/"], cooldown: new MirrorCooldown());
        Assert.Equal(served.Url + "files/", result.Mirror);
        Assert.Equal(data, File.ReadAllBytes(client["copy/data.bin"]));

        // A wrong expected hash surfaces as one InvalidDataException inside an AggregateException,
        // and the existing data.bin is left unchanged.
        var refused = await Assert.ThrowsAsync<AggregateException>(() => VerifiedFileDownloader.DownloadAndReplaceAsync(
            client.Path, "data.bin", data.Length, Data.Sha(Data.Random(200_000, 3)), [served.Url + "files/"], cooldown: new MirrorCooldown()));
        Assert.IsType<InvalidDataException>(Assert.Single(refused.InnerExceptions));
        Assert.Equal(data, File.ReadAllBytes(client["data.bin"]));

        await using var busy = await Served.StartBusyAsync();
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The 30-second token bounds the test. The single busy mirror yields three failures in the
        // aggregate.
        var exhausted = await Assert.ThrowsAsync<AggregateException>(() => VerifiedFileDownloader.DownloadAndReplaceAsync(
            client.Path, "busy.bin", data.Length, Data.Sha(data), [busy.Url], null, limit.Token, new MirrorCooldown()));
        Assert.Equal(3, exhausted.InnerExceptions.Count);
    }

    [Fact]
    public async Task RangedDownloadJoinsChunksResumesAndFallsBack()
    {
        using var server = new TempDir();
        using var client = new TempDir();
        byte[] data = Data.Random(100_000, 4);
        server.Write("files/big.bin", data);
        await using var served = await Served.StartAsync(server.Path);
        string sha = Data.Sha(data);
        string cache = ParallelRangeDownloader.CacheDirectory(client.Path, "big.bin", sha);
        // Seeds the chunk cache with chunk 0 complete (16,384 bytes) and chunk 1 partial (20,000 −
        // 16,384 = 3,616 bytes).
        client.Write(Path.GetRelativePath(client.Path, cache) + "/000000.part", data[..16_384]);
        client.Write(Path.GetRelativePath(client.Path, cache) + "/000001.part", data[16_384..20_000]);
        var progress = new Recorder<FileDownloadProgress>();

        // The first mirror list points at a missing folder, so the data has to come from the
        // second list.
        await ParallelRangeDownloader.DownloadAsync(
            client.Path, "big.bin", data.Length, sha, [served.Url + "gone/"], progress, CancellationToken.None,
            16_384, [served.Url + "files/"], true);

        Assert.Equal(data, File.ReadAllBytes(client["big.bin"]));
        Assert.False(Directory.Exists(cache));
        // Only 100,000 − 20,000 = 80,000 bytes are fetched, so both seeded chunks are reused.
        // Assembly ends with all 100,000 bytes written, and the cache folder is removed.
        Assert.Equal(data.Length - 20_000, progress.Reports.Sum(report => report.NetworkBytesRead));
        Assert.Equal(data.Length, progress.Reports.Last(report => report.Assembly is not null).Assembly!.WrittenBytes);
    }

    [Fact]
    public async Task RangedDownloadRefusesAWrongHashAndKeepsNothing()
    {
        using var server = new TempDir();
        using var client = new TempDir();
        byte[] data = Data.Random(40_000, 5);
        server.Write("big.bin", data);
        await using var served = await Served.StartAsync(server.Path);
        string wrongSha = Data.Sha(Data.Random(40_000, 6));

        // After a hash refusal, no final file, .download file or cache folder may remain.
        await Assert.ThrowsAsync<InvalidDataException>(() => ParallelRangeDownloader.DownloadAsync(
            client.Path, "big.bin", data.Length, wrongSha, [served.Url], null, CancellationToken.None, 16_384));

        Assert.False(File.Exists(client["big.bin"]));
        Assert.False(File.Exists(client["big.bin.download"]));
        Assert.False(Directory.Exists(ParallelRangeDownloader.CacheDirectory(client.Path, "big.bin", wrongSha)));
    }

    [Fact]
    public async Task BatchReporterTotalsMatchTheBytesServed()
    {
        using var server = new TempDir();
        using var client = new TempDir();
        byte[] first = Data.Random(70_000, 7), second = Data.Random(30_000, 8);
        server.Write("a.bin", first);
        server.Write("b.bin", second);
        await using var served = await Served.StartAsync(server.Path);
        var updates = new Recorder<BatchTransferUpdate>();
        var batch = new BatchTransferReporter([("a.bin", first.Length), ("b.bin", second.Length)], updates, requireVerifiedCompletion: true);

        await VerifiedFileDownloader.DownloadAndReplaceAsync(client.Path, "a.bin", first.Length, Data.Sha(first), [served.Url], batch);
        await ParallelRangeDownloader.DownloadAsync(client.Path, "b.bin", second.Length, Data.Sha(second), [served.Url], batch, CancellationToken.None, 8_192);
        // With requireVerifiedCompletion set, finished downloads do not count as completed until
        // CompleteFile is called.
        Assert.Equal(0, updates.Reports.Last().Snapshot.CompletedFiles);
        batch.CompleteFile("a.bin", first.Length);
        batch.CompleteFile("b.bin", second.Length);

        var last = updates.Reports.Last().Snapshot;
        // Downloaded, total and network bytes all equal 70,000 + 30,000 = 100,000. Names differing
        // only by case are refused.
        Assert.Equal((100_000L, 100_000L, 100_000L, 2, 2), (last.DownloadedBytes, last.TotalBytes, last.NetworkBytes, last.CompletedFiles, last.TotalFiles));
        Assert.Throws<ArgumentException>(() => new BatchTransferReporter([("a.bin", 1), ("A.BIN", 1)], updates));
    }

    [Fact]
    public async Task RateTrackerGivesSpeedAndEstimateOnceBytesMove()
    {
        var tracker = new TransferRateTracker();
        // A first reading with no bytes gives no speed.
        Assert.False(tracker.Update(0, 10_000, 0, 1).HasSpeed);
        await Task.Delay(600);
        var moving = tracker.Update(3_000, 10_000, 0, 1);

        Assert.True(moving.HasSpeed);
        // 3,000 bytes in about 0.6 s is about 5,000 B/s, leaving roughly 7,000 / 5,000 = 1.4 s.
        // The ranges are wide to allow for timer jitter. Reset clears the history, so the same
        // reading again has no speed.
        Assert.InRange(moving.BytesPerSecond, 100, 6_000);
        Assert.InRange(moving.EstimatedRemaining!.Value.TotalSeconds, 1, 70);
        tracker.Reset();
        Assert.False(tracker.Update(3_000, 10_000, 0, 1).HasSpeed);
    }
}
