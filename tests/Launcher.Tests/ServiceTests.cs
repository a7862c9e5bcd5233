/*
 * End-to-end tests of the launcher services against a local server that serves a temporary folder.
 * Release lays out a complete release on that server: ordinary files, a PCK archive packed with
 * the server profile, per-entry payload files, an internal manifest, a PCK index, a client
 * manifest and a version text. CoordinatorTests then prepare different client folders (empty,
 * damaged, packed with the source-client profile, unreadable, with guild icons) and check the
 * status messages and the resulting archive. InstallerAndUpdateTests cover the full installer and
 * its resume, manifest refusals, the self-update client, runtime configuration loading, and the
 * operation gate that allows only one run at a time.
 */
using System.IO.Compression;
using System.Text;
using Launcher.Core;
using Launcher.Security;
using Launcher.SelfUpdate;
using Launcher.UI.Services;
using PckCore;

namespace Launcher.Tests;

/// <summary>A release laid out on the stand-in server, and a client folder to update.</summary>
internal sealed class Release : IAsyncDisposable
{
    /// <summary>
    /// The archive's entries, keyed by backslash paths as entry paths appear inside the archive.
    /// </summary>
    public static readonly Dictionary<string, byte[]> Contents = new()
    {
        ["textures\\a.dds"] = Data.Bytes(20_000, 1),
        ["textures\\b.dds"] = Data.Bytes(15_000, 2),
        ["models\\c.ski"] = Data.Bytes(8_000, 3)
    };

    /// <summary>
    /// Plain client files, keyed by forward-slash paths relative to the client root; they are
    /// listed directly in the client manifest.
    /// </summary>
    public static readonly Dictionary<string, byte[]> Ordinary = new()
    {
        ["element/client.exe"] = Data.Bytes(3_000, 4),
        ["data/readme.txt"] = Data.Bytes(500, 5)
    };

    public TempDir Server { get; } = new();
    public TempDir Client { get; } = new();
    /// <summary>
    /// Assigned only in CreateAsync, so Url and Config are usable only on an instance that
    /// CreateAsync returned.
    /// </summary>
    public Served Served { get; private set; } = null!;
    public string Url => Served.Url;

    /// <summary>
    /// Builds the server folder step by step, then starts serving it. versionText lets version.txt
    /// disagree with the manifest's "1.0", and bundles is written into the index's PayloadBundles
    /// list.
    /// </summary>
    public static async Task<Release> CreateAsync(string? versionText = null, object[]? bundles = null)
    {
        var release = new Release();
        var server = release.Server;
        foreach (var (path, data) in Ordinary)
            server.Write(path, data);
        string archive = PackInto(server, "element/surfaces.pck", LauncherPckPrivateProfile.Server, Contents);
        // For each archive entry: its size, its SHA-256, and a forward-slash download path under
        // pck-payload/surfaces/. Those files are written next, so single-entry downloads can be
        // served.
        var internalFiles = Contents.Select(file => new
        {
            Path = file.Key,
            Size = file.Value.Length,
            Sha256 = Data.Sha(file.Value),
            DownloadPath = "pck-payload/surfaces/" + file.Key.Replace('\\', '/')
        }).ToArray();
        foreach (var file in internalFiles)
            server.Write(file.DownloadPath, Contents[file.Path]);
        // The bytes are kept so that the index can carry the internal manifest's exact size and
        // hash.
        byte[] internalJson = Encoding.UTF8.GetBytes(Data.Json(new { ArchiveName = "surfaces", Files = internalFiles }));
        server.Write("pck/surfaces.json", internalJson);
        // Describes the whole archive file; the same object goes into both the index and the
        // client manifest, so the archive is also an ordinary client file.
        var part = new { Path = "element/surfaces.pck", Size = new FileInfo(archive).Length, Sha256 = Data.Sha(archive) };
        server.Write("pck/index.json", Data.Json(new
        {
            Archives = new[]
            {
                new
                {
                    // The relative name refers to surfaces.json, which is written beside
                    // index.json in the pck folder.
                    Name = "surfaces", Files = new[] { part }, InternalManifestPath = "surfaces.json",
                    InternalManifestSize = internalJson.Length, InternalManifestSha256 = Data.Sha(internalJson),
                    InternalFileCount = internalFiles.Length, PayloadBundles = bundles ?? []
                }
            }
        }));
        // Size is cast to long so these anonymous objects have the same type as part, whose Size
        // comes from FileInfo.Length; Append needs that match.
        var files = Ordinary.Select(file => new { Path = file.Key, Size = (long)file.Value.Length, Sha256 = Data.Sha(file.Value) }).Append(part);
        server.Write("client/manifest.json", Data.Json(new { Version = "1.0", Files = files }));
        // Defaults to "1.0" to agree with the manifest; a different value is used to test the
        // refusal of a disagreeing release.
        server.Write("client/version.txt", versionText ?? "1.0");
        release.Served = await Served.StartAsync(server.Path);
        return release;
    }

    /// <summary>
    /// Writes the contents into a fresh temporary folder outside dir, packs it as V3 with the given
    /// profile into dir[relative] (creating parent folders first), then deletes the source folder.
    /// </summary>
    public static string PackInto(TempDir dir, string relative, PckKeyProfile profile, IReadOnlyDictionary<string, byte[]> contents)
    {
        string source = Directory.CreateTempSubdirectory("pck-src-").FullName;
        foreach (var (path, data) in contents)
        {
            string full = Path.Combine(source, path.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, data);
        }

        string output = dir[relative];
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        PckPacker.PackV3(source, output, profile);
        Directory.Delete(source, true);
        return output;
    }

    /// <summary>
    /// The client and game roots are both the client folder, and every URL points into the served
    /// layout. Passing mirrors: false leaves the mirror list empty, which a run must refuse.
    /// </summary>
    public LauncherConfig Config(string gameExecutable = "element/client.exe", bool mirrors = true, string guildIcons = "") => new()
    {
        ClientRoot = Client.Path,
        GameClientRoot = Client.Path,
        GameExecutable = gameExecutable,
        VersionUrl = Url + "client/version.txt",
        ManifestUrl = Url + "client/manifest.json",
        PckManifestUrl = Url + "pck/index.json",
        Mirrors = mirrors ? [Url] : [],
        GuildIconsManifestUrl = guildIcons
    };

    /// <summary>Lays the ordinary files into the client, as a client that only needs its archive.</summary>
    public void WriteOrdinaryFiles()
    {
        foreach (var (path, data) in Ordinary)
            Client.Write(path, data);
    }

    /// <summary>
    /// Same relative path as the server's archive, so the two files can be compared byte for byte.
    /// </summary>
    public string ClientArchive => Client["element/surfaces.pck"];

    /// <summary>
    /// Reads with the given profile, so a successful call also proves which keys the archive now
    /// uses.
    /// </summary>
    public Dictionary<string, string> ClientArchiveHashes(PckKeyProfile profile) =>
        PckEntryHasher.ComputeAll(ClientArchive, PckEntryReader.ReadEntries(ClientArchive, profile))
            .ToDictionary(hash => hash.Path, hash => hash.Sha256);

    public static Dictionary<string, string> Expected(IReadOnlyDictionary<string, byte[]> contents) =>
        contents.ToDictionary(file => file.Key, file => Data.Sha(file.Value));

    /// <summary>
    /// Stops serving before deleting the folders it serves from.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Served.DisposeAsync();
        Server.Dispose();
        Client.Dispose();
    }
}

public sealed class CoordinatorTests
{
    /// <summary>
    /// Each report is added under a lock, so callbacks arriving from different threads do not
    /// corrupt the list. The security pipeline holds only the client integrity check.
    /// </summary>
    private static async Task<List<LauncherStatus>> RunAsync(LauncherConfig config, bool force = false)
    {
        var statuses = new List<LauncherStatus>();
        var coordinator = new LauncherCoordinator(
            config, status => { lock (statuses) statuses.Add(status); },
            new LauncherSecurityPipeline([new ClientIntegritySecurityCheck()]));
        await coordinator.RunAsync(force);
        return statuses;
    }

    /// <summary>
    /// Compared with Release.Contents: a.dds differs (replace), b.dds is identical (kept),
    /// old\x.bin is extra (delete) and models\c.ski is missing (add). The property builds a new
    /// dictionary on each read.
    /// </summary>
    private static Dictionary<string, byte[]> Damaged => new()
    {
        ["textures\\a.dds"] = Data.Bytes(20_000, 9),
        ["textures\\b.dds"] = Release.Contents["textures\\b.dds"],
        ["old\\x.bin"] = Data.Bytes(100, 6)
    };

    [Fact]
    public async Task EmptyClientIsRepairedThenShortcutThenForcedCheckRepairsDamage()
    {
        await using var release = await Release.CreateAsync();
        var config = release.Config();

        var first = await RunAsync(config);
        // The empty client is expected to finish Ready, with a repair-finished message.
        Assert.Equal(LauncherState.Ready, first[^1].State);
        Assert.StartsWith("Repair завершён", first[^1].Message);
        // After a repair, the client archive matches the server's archive byte for byte.
        Assert.Equal(File.ReadAllBytes(release.Server["element/surfaces.pck"]), File.ReadAllBytes(release.ClientArchive));
        // The run records the installed version under userdata in the client folder.
        Assert.Equal("1.0", File.ReadAllText(release.Client["element/userdata/welrirel/client-version"]).Trim());
        // Pairs each status with the next one: progress may never go down during a run.
        Assert.True(first.Zip(first.Skip(1)).All(pair => pair.Second.Progress >= pair.First.Progress));

        // With nothing changed, a second run reports the client up to date without a repair.
        var shortcut = await RunAsync(config);
        Assert.Equal("Клиент актуален. Версия: 1.0", shortcut[^1].Message);

        // One file is damaged and another deleted; the forced run must detect both and restore
        // them.
        release.Client.Write("data/readme.txt", "damaged");
        File.Delete(release.Client["element/client.exe"]);
        var forced = await RunAsync(config, force: true);
        Assert.StartsWith("Repair завершён", forced[^1].Message);
        Assert.Equal(Release.Ordinary["data/readme.txt"], File.ReadAllBytes(release.Client["data/readme.txt"]));
    }

    [Fact]
    public async Task ServerProfileArchiveGetsADelta()
    {
        await using var release = await Release.CreateAsync();
        release.WriteOrdinaryFiles();
        // The client archive uses the same keys as the server's but holds Damaged, so the expected
        // plan is one add, one replace and one delete.
        Release.PackInto(release.Client, "element/surfaces.pck", LauncherPckPrivateProfile.Server, Damaged);
        long before = new FileInfo(release.ClientArchive).Length;

        var statuses = await RunAsync(release.Config());

        Assert.Equal(LauncherState.Ready, statuses[^1].State);
        Assert.Contains(statuses, status => status.Message.Contains("Add=1, Replace=1, Delete=1"));
        Assert.Equal(Release.Expected(Release.Contents), release.ClientArchiveHashes(LauncherPckPrivateProfile.Server));
        // The archive ends larger than the damaged one, even though one entry was deleted.
        Assert.True(new FileInfo(release.ClientArchive).Length > before);
        // The staging folder used for the delta must be gone after the run.
        Assert.False(Directory.Exists(release.Client[".welrirel-pck-stage"]));
    }

    [Fact]
    public async Task SourceClientSinglePartArchiveIsRepacked()
    {
        await using var release = await Release.CreateAsync();
        release.WriteOrdinaryFiles();
        // Damaged content under the source-client keys: the result must be readable with the
        // server keys only, and identical to the server's archive.
        Release.PackInto(release.Client, "element/surfaces.pck", LauncherPckPrivateProfile.SourceClient, Damaged);

        var statuses = await RunAsync(release.Config());

        Assert.Equal(LauncherState.Ready, statuses[^1].State);
        Assert.Equal(Release.Expected(Release.Contents), release.ClientArchiveHashes(LauncherPckPrivateProfile.Server));
        Assert.Throws<InvalidDataException>(() => PckEntryReader.ReadEntries(release.ClientArchive, LauncherPckPrivateProfile.SourceClient));
        // A repack, unlike a delta, leaves exactly the archive the packer makes from the contents.
        Assert.Equal(File.ReadAllBytes(release.Server["element/surfaces.pck"]), File.ReadAllBytes(release.ClientArchive));
    }

    [Fact]
    public async Task MatchingPayloadBundleIsUsedInsteadOfSinglePayloads()
    {
        // The plan for Damaged: Add models\c.ski and Replace textures\a.dds.
        string[] planned = ["models\\c.ski", "textures\\a.dds"];
        var lines = planned
            .Select(path => ("pck-payload/surfaces/" + path.Replace('\\', '/'), Release.Contents[path]))
            .OrderBy(item => item.Item1, StringComparer.Ordinal)
            .Select(item => $"{item.Item1}\0{item.Item2.Length}\0{Data.Sha(item.Item2)}\n");
        string planSha = Data.Sha(Encoding.UTF8.GetBytes(string.Concat(lines)));
        using var zipDir = new TempDir();
        // Zip entries are named by the same download paths that the single-entry payloads use.
        using (var zip = ZipFile.Open(zipDir["bundle.zip"], ZipArchiveMode.Create))
            foreach (string path in planned)
                using (var entry = zip.CreateEntry("pck-payload/surfaces/" + path.Replace('\\', '/')).Open())
                    entry.Write(Release.Contents[path]);
        byte[] bundle = File.ReadAllBytes(zipDir["bundle.zip"]);

        await using var release = await Release.CreateAsync(bundles:
            [new { PlanSha256 = planSha, Path = "pck-bundles/surfaces-1.zip", Size = bundle.Length, Sha256 = Data.Sha(bundle) }]);
        release.Server.Write("pck-bundles/surfaces-1.zip", bundle);
        // With the single payloads removed from the server, the run can only succeed by using the
        // bundle.
        Directory.Delete(release.Server["pck-payload"], true);
        release.WriteOrdinaryFiles();
        Release.PackInto(release.Client, "element/surfaces.pck", LauncherPckPrivateProfile.Server, Damaged);

        var statuses = await RunAsync(release.Config());

        Assert.Equal(LauncherState.Ready, statuses[^1].State);
        // The status messages must include one announcing the download of a change package.
        Assert.Contains(statuses, status => status.Message.StartsWith("Скачивание пакета изменений"));
        Assert.Equal(Release.Expected(Release.Contents), release.ClientArchiveHashes(LauncherPckPrivateProfile.Server));
    }

    [Fact]
    public async Task UnreadableArchiveFallsBackToTheFullArchive()
    {
        await using var release = await Release.CreateAsync();
        release.WriteOrdinaryFiles();
        // Random bytes are not a readable archive, so the run must fall back to downloading the
        // whole archive rather than a delta.
        release.Client.Write("element/surfaces.pck", Data.Random(5_000, 1));

        var statuses = await RunAsync(release.Config());

        Assert.Equal(LauncherState.Ready, statuses[^1].State);
        Assert.Equal(File.ReadAllBytes(release.Server["element/surfaces.pck"]), File.ReadAllBytes(release.ClientArchive));
    }

    [Fact]
    public async Task ValidSourceClientArchiveIsMigratedToTheServerKeys()
    {
        await using var release = await Release.CreateAsync();
        release.WriteOrdinaryFiles();
        // Correct contents under the source-client keys: the run must report a legacy migration
        // and end with the server's exact archive.
        Release.PackInto(release.Client, "element/surfaces.pck", LauncherPckPrivateProfile.SourceClient, Release.Contents);

        var statuses = await RunAsync(release.Config());

        Assert.Equal(LauncherState.Ready, statuses[^1].State);
        Assert.Contains(statuses, status => status.Message.Contains("legacy archive мигрирован и компактирован"));
        Assert.Equal(File.ReadAllBytes(release.Server["element/surfaces.pck"]), File.ReadAllBytes(release.ClientArchive));
        Assert.Equal(Release.Expected(Release.Contents), release.ClientArchiveHashes(LauncherPckPrivateProfile.Server));
    }

    [Fact]
    public async Task RunRefusesDisagreeingReleaseMissingMirrorsAndABlockingCheck()
    {
        // version.txt says 2.0 while the manifest says 1.0, and the run must refuse that release.
        await using (var release = await Release.CreateAsync(versionText: "2.0"))
            await Assert.ThrowsAsync<InvalidDataException>(() => RunAsync(release.Config()));

        await using (var release = await Release.CreateAsync())
        {
            // With no mirrors configured, the run fails before the client is changed.
            await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(release.Config(mirrors: false)));
            release.WriteOrdinaryFiles();
            // With every file in place, only the game executable differs: element/other.exe is not
            // in the manifest, and the integrity check blocks launch with a launch-blocked
            // message.
            File.Copy(release.Server["element/surfaces.pck"], release.ClientArchive);
            var blocked = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(release.Config(gameExecutable: "element/other.exe")));
            Assert.StartsWith("Запуск заблокирован", blocked.Message);
        }
    }

    [Fact]
    public async Task GuildIconsAreWrittenIntoTheArchiveOnceThenLeftAlone()
    {
        await using var release = await Release.CreateAsync();
        byte[] first = Data.Bytes(900, 11), second = Data.Bytes(700, 12);
        release.Server.Write("guild-icons/1.dds", first);
        release.Server.Write("guild-icons/2.dds", second);
        release.Server.Write("guild-icons/manifest.json", Data.Json(new
        {
            Revision = "r1",
            Files = new[] { new { Path = "1.dds", Size = first.Length, Sha256 = Data.Sha(first) }, new { Path = "2.dds", Size = second.Length, Sha256 = Data.Sha(second) } }
        }));
        release.WriteOrdinaryFiles();
        // The client archive starts with an icon that the revision does not list; it must be gone
        // after the update.
        var withOldIcon = new Dictionary<string, byte[]>(Release.Contents) { ["guildicons\\old.dds"] = Data.Bytes(50, 13) };
        Release.PackInto(release.Client, "element/surfaces.pck", LauncherPckPrivateProfile.Server, withOldIcon);
        var statuses = new List<LauncherStatus>();
        // statuses.Add is passed directly, without a lock; this coordinator is used only for
        // UpdateGuildIconsAsync.
        var coordinator = new LauncherCoordinator(
            release.Config(guildIcons: release.Url + "guild-icons/manifest.json"), statuses.Add,
            new LauncherSecurityPipeline([new ClientIntegritySecurityCheck()]));

        await coordinator.UpdateGuildIconsAsync();
        // statuses[^2] is the state reported just before the last status: DownloadingPck when
        // icons were written.
        Assert.Equal(LauncherState.DownloadingPck, statuses[^2].State);
        var expected = new Dictionary<string, byte[]>(Release.Contents) { ["guildicons\\1.dds"] = first, ["guildicons\\2.dds"] = second };
        Assert.Equal(Release.Expected(expected), release.ClientArchiveHashes(LauncherPckPrivateProfile.Server));
        // The revision file records "r1", which lets a later call skip the work.
        Assert.Equal("r1", File.ReadAllText(release.Client["element/userdata/welrirel/guild-icons-revision"]));

        byte[] after = File.ReadAllBytes(release.ClientArchive);
        await coordinator.UpdateGuildIconsAsync();
        // On the second call the same revision is already recorded, so the state stays Checking
        // and the archive bytes do not change.
        Assert.Equal(LauncherState.Checking, statuses[^2].State);
        Assert.Equal(after, File.ReadAllBytes(release.ClientArchive));
    }
}

public sealed class InstallerAndUpdateTests
{
    /// <summary>
    /// Writes each ordinary file, plus 10 bytes for each extra path, under install-files/1.0/.
    /// Select is lazy, so these writes happen when Data.Json enumerates files while the manifest is
    /// written.
    /// </summary>
    private static async Task<(TempDir Server, Served Served)> InstallServerAsync(params string[] extra)
    {
        var server = new TempDir();
        var files = Release.Ordinary.Keys.Concat(extra).Select(path =>
        {
            byte[] data = Release.Ordinary.GetValueOrDefault(path) ?? Data.Bytes(10, 1);
            server.Write("install-files/1.0/" + path, data);
            return new { Path = path, Size = data.Length, Sha256 = Data.Sha(data) };
        });
        server.Write("install/manifest.json", Data.Json(new { Version = "1.0", Files = files }));
        return (server, await Served.StartAsync(server.Path));
    }

    /// <summary>
    /// The single mirror root points at install-files/; the test expects the manifest version "1.0"
    /// to pick the subfolder under it.
    /// </summary>
    private static LauncherConfig InstallConfig(string client, string url) => new()
    {
        ClientRoot = client,
        InstallManifestUrl = url + "install/manifest.json",
        InstallMirrorRoots = [url + "install-files/"]
    };

    [Fact]
    public async Task InstallFillsAnEmptyFolderAndResumes()
    {
        var (server, served) = await InstallServerAsync();
        await using var _ = served;
        using var __ = server;
        using var client = new TempDir();
        var statuses = new List<LauncherStatus>();

        // The first install goes into an empty folder and must leave no pending marker behind.
        await FullClientInstaller.InstallConfiguredAsync(InstallConfig(client.Path, served.Url), statuses.Add, CancellationToken.None);
        Assert.Equal(LauncherState.Ready, statuses[^1].State);
        foreach (var (path, data) in Release.Ordinary)
            Assert.Equal(data, File.ReadAllBytes(client[path]));
        Assert.False(File.Exists(client[FullClientInstaller.PendingFile]));

        using var resumed = new TempDir();
        // A pending marker plus a .part file holding the first 1000 bytes of client.exe simulates
        // an interrupted install. The run must still produce the complete file and clear the
        // marker.
        resumed.Write(FullClientInstaller.PendingFile, "pending");
        resumed.Write("element/client.exe.part", Release.Ordinary["element/client.exe"][..1_000]);
        await FullClientInstaller.InstallConfiguredAsync(InstallConfig(resumed.Path, served.Url), _ => { }, CancellationToken.None);
        Assert.Equal(Release.Ordinary["element/client.exe"], File.ReadAllBytes(resumed["element/client.exe"]));
        Assert.False(File.Exists(resumed[FullClientInstaller.PendingFile]));
    }

    [Fact]
    public async Task InstallRefusesAManifestThatReplacesTheLauncherOrHasAnotherHash()
    {
        // The extra path is the launcher's own executable, so the manifest must be refused before
        // any client file is written.
        var (server, served) = await InstallServerAsync("Welrirel.exe");
        await using var _ = served;
        using var __ = server;
        using var client = new TempDir();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            FullClientInstaller.InstallConfiguredAsync(InstallConfig(client.Path, served.Url), _ => { }, CancellationToken.None));
        Assert.False(File.Exists(client["element/client.exe"]));

        // A manifest whose hash differs from the configured one is not used at all.
        var pinned = new LauncherConfig
        {
            ClientRoot = client.Path,
            InstallManifestUrl = served.Url + "install/manifest.json",
            InstallManifestSha256 = new string('0', 64),
            InstallMirrorRoots = [served.Url + "install-files/"]
        };
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            FullClientInstaller.InstallConfiguredAsync(pinned, _ => { }, CancellationToken.None));
    }

    [Fact]
    public async Task UpdateClientChecksAndDownloadsThePackage()
    {
        using var server = new TempDir();
        byte[] package = Data.Random(50_000, 3);
        server.Write("pkg/1.2.0/Welrirel.exe", package);
        await using var served = await Served.StartAsync(server.Path);
        // Both manifests point at the same package and differ only in version.
        object Manifest(string version) => new
        {
            Version = version, EntryExecutable = "Welrirel.exe", PackageUrl = served.Url + "pkg/1.2.0/Welrirel.exe",
            Size = package.Length, Sha256 = Data.Sha(package)
        };
        server.Write("launcher/update.json", Data.Json(Manifest("1.2.0")));
        server.Write("launcher/current.json", Data.Json(Manifest("1.0.0")));
        using var target = new TempDir();

        // The package is fetched through the mirror root pkg/1.2.0/, and the reported source must
        // be the package's own URL.
        var check = await LauncherUpdateClient.CheckAsync("1.0.0", served.Url + "launcher/update.json");
        Assert.True(check.IsUpdateAvailable);
        var result = await LauncherUpdateClient.DownloadPackageAsync(check.Decision.Manifest, target.Path, [served.Url + "pkg/1.2.0/"], null);
        Assert.Equal(package, File.ReadAllBytes(result.PackagePath));
        Assert.Equal(new Uri(served.Url + "pkg/1.2.0/Welrirel.exe"), result.Source);

        var config = new LauncherConfig { LauncherVersion = "1.0.0", LauncherUpdateManifestUrl = served.Url + "launcher/current.json" };
        // The current manifest's version equals LauncherVersion, so no self-update is started.
        Assert.False(await LauncherSelfUpdateService.TryStartAsync(config, _ => { }));
    }

    [Fact]
    public void RuntimeConfigurationTakesTheLauncherVersionAndDefaults()
    {
        // A relative ClientRoot is resolved against the base folder, missing fields take defaults,
        // and the given guild-icons address is expected to come back with the guild-icons path
        // instead of guild-icons-test.
        var config = LauncherConfigurationSource.LoadRuntimeJson(
            """{"ClientRoot":"client","GuildIconsManifestUrl":"https://lk.game-host.example/guild-icons-test/guild-icons-manifest.json"}""",
            "/opt/launcher");

        Assert.Equal("1.0.0", config.LauncherVersion);
        Assert.Equal(Path.GetFullPath("/opt/launcher/client"), config.ClientRoot);
        Assert.Equal("https://patch.game-host.example/launcher/update.json", config.LauncherUpdateManifestUrl);
        Assert.Equal("https://lk.game-host.example/guild-icons/guild-icons-manifest.json", config.GuildIconsManifestUrl);
        // JSON null is refused rather than treated as an empty configuration.
        Assert.Throws<InvalidDataException>(() => LauncherConfigurationSource.LoadRuntimeJson("null", "/opt"));
    }

    [Fact]
    public async Task GateRefusesASecondRunAndCancelsTheFirst()
    {
        var gate = new LauncherOperationGate();
        var running = new List<bool>();
        gate.RunningChanged += running.Add;
        var reports = new List<LauncherStatus>();
        // Completed inside the first body, so the second call is made only once the first run is
        // in progress.
        var started = new TaskCompletionSource();
        // Captures the first run's report delegate so it can be called again after the run has
        // ended.
        Action<LauncherStatus>? late = null;

        var first = gate.RunAsync(async (report, token) =>
        {
            late = report;
            report(new LauncherStatus(LauncherState.Checking, "идёт"));
            started.SetResult();
            await Task.Delay(Timeout.Infinite, token);
        }, reports.Add);
        await started.Task;

        // A second RunAsync while one is active throws at once; the discard keeps the lambda a
        // statement.
        Assert.Throws<InvalidOperationException>(() => { _ = gate.RunAsync((_, _) => Task.CompletedTask, reports.Add); });
        gate.Cancel();
        // Cancel reaches the token of the first run, which ends with a cancellation exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        // A report made after the run has ended must not reach the list: only the first message is
        // recorded.
        late!(new LauncherStatus(LauncherState.Checking, "поздно"));

        // RunningChanged fires exactly twice: true at start and false at the end.
        Assert.Equal([true, false], running);
        Assert.Equal("идёт", Assert.Single(reports).Message);
        Assert.False(gate.IsRunning);
    }
}
