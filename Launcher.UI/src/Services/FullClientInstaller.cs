/*
 * Installs a full client into a folder by fetching the manifest (falling back to metadata
 * mirrors), checking the files already present and building a repair plan of what is missing or
 * damaged. If anything must be fetched, it checks free disk space and then downloads in parallel:
 * large files go in ranged parts and small ones whole, with a rotating mirror order and a shared
 * cooldown. One verification cache is shared by both checks and every download, so verified work
 * is not repeated. The version is saved and the pending marker is deleted only after the final
 * check passes.
 */
using System.Collections.Concurrent;
using Launcher.Core;
using Launcher.Game;
using Launcher.Network;

namespace Launcher.UI.Services;

internal static class FullClientInstaller
{
	/// <summary>
	/// Written at the start of every install and deleted only on success, so finding it means an
	/// install was interrupted or failed.
	/// </summary>
	public const string PendingFile = ".welrirel-install.pending";
	private static readonly string[] DefaultMirrorRoots =
		["https://patch.welrirel.example/install-files/", "https://patch.welrirel.example/files/install-files/"];
	private const string DefaultManifestUrl = "https://patch.welrirel.example/install/manifest.json";
	/// <summary>
	/// 64 MiB. Files of this size or larger go through the ranged downloader in 32 MiB parts, and
	/// smaller files are fetched whole.
	/// </summary>
	private const long RangeDownloadThreshold = 64L * 1024 * 1024;
	private const int DownloadWorkers = 8;
	/// <summary>
	/// When both queues have work, this many workers start on small files, and the other 8 - 4 = 4
	/// start on large ones.
	/// </summary>
	private const int InitialSmallWorkers = 4;

	/// <summary>
	/// Takes mirrors, the manifest hash and metadata mirrors from config, and uses the default
	/// manifest URL when the configured one is blank.
	/// </summary>
	public static Task InstallConfiguredAsync(
		LauncherConfig config,
		Action<LauncherStatus> report,
		CancellationToken cancellationToken,
		ClientFileVerificationCache? verifiedInOperation = null) =>
		InstallCoreAsync(
			config.ClientRoot,
			report,
			cancellationToken,
			string.IsNullOrWhiteSpace(config.InstallManifestUrl) ? DefaultManifestUrl : config.InstallManifestUrl,
			config.InstallManifestSha256,
			config.ReleaseMetadataMirrors,
			config.InstallMirrorRoots,
			null,
			verifiedInOperation);

	/// <summary>
	/// Applies no manifest hash and no metadata or configured mirrors. When testMirrors is given,
	/// it is used as is, without the version subfolder.
	/// </summary>
	public static Task InstallAsync(
		string clientRoot,
		Action<LauncherStatus> report,
		CancellationToken cancellationToken = default,
		string manifestUrl = DefaultManifestUrl,
		IReadOnlyList<string>? testMirrors = null) =>
		InstallCoreAsync(
			clientRoot,
			report,
			cancellationToken,
			manifestUrl, null, [], [], testMirrors, null);

	private static async Task InstallCoreAsync(
		string clientRoot,
		Action<LauncherStatus> report,
		CancellationToken cancellationToken,
		string manifestUrl,
		string? manifestSha256,
		IReadOnlyList<string> metadataMirrors,
		IReadOnlyList<string> mirrorRoots,
		IReadOnlyList<string>? testMirrors,
		ClientFileVerificationCache? verifiedInOperation)
	{
		var root = Path.GetFullPath(clientRoot);
		Directory.CreateDirectory(root);
		// Created before any network work, so a failure at any later step leaves the marker
		// behind.
		File.WriteAllText(Path.Combine(root, PendingFile), "Full client installation pending\n");
		var updateProgress = new UpdateProgress(report);
		// Progress spans are 0–5 for the first check, 5–95 for downloading, 95–99 for the final
		// check and 100 for ready.
		var checkReport = updateProgress.Range(0, 5);
		var downloadReport = updateProgress.Range(5, 95);
		var verificationReport = updateProgress.Range(95, 99);
		var readyReport = updateProgress.Range(100, 100);
		checkReport(new LauncherStatus(LauncherState.CheckingFiles, "Получаем список файлов полного клиента...", 0));
		var manifest = (await ReleaseMetadataFallback.FetchAsync(
			manifestUrl,
			metadataMirrors,
			"install/manifest.json",
			(url, token) => RemoteManifestClient.FetchAsync(url, manifestSha256, token),
			cancellationToken)).Manifest;
		// Rejects the whole manifest before any download if it lists the launcher executable,
		// matched case-insensitively with backslashes normalized.
		if (manifest.Files.Any(x => string.Equals(x.Path.Replace('\\', '/'), "Welrirel.exe", StringComparison.OrdinalIgnoreCase)))
			throw new InvalidDataException("Полный клиент не должен заменять запущенный лаунчер.");
		// The version is URL-escaped and appended as a subfolder to each mirror root.
		var versionDirectory = Uri.EscapeDataString(manifest.Version) + "/";
		var mirrors = testMirrors ?? (mirrorRoots.Count == 0 ? DefaultMirrorRoots : mirrorRoots)
			.Select(mirror => mirror.TrimEnd('/') + "/" + versionDirectory).ToArray();
		// The caller may pass a cache, so files already verified earlier in the same operation are
		// not hashed again.
		var verified = verifiedInOperation ?? new ClientFileVerificationCache();

		async Task<ClientCheckSummary> CheckAsync(Action<LauncherStatus> phaseReport)
		{
			// A Total of zero reports 0 percent instead of dividing by zero.
			var fileProgress = new Progress<ClientFileCheckProgress>(value => phaseReport(new LauncherStatus(
				LauncherState.CheckingFiles,
				$"Проверка {value.Completed}/{value.Total}: {value.RelativePath}",
				value.Total == 0 ? 0 : 100.0 * value.Completed / value.Total)));
			return await Task.Run(() => ClientFileChecker.CheckAsync(
				root,
				manifest,
				fileProgress,
				cancellationToken,
				verified,
				TimeSpan.FromMilliseconds(100)), cancellationToken);
		}

		var check = await CheckAsync(checkReport);
		var repair = RepairPlanBuilder.Build(manifest, check);
		// When nothing needs repair, it records the version and clears the marker, skipping the
		// space check and the download entirely.
		if (repair.Files.Count == 0)
		{
			ClientVersionStore.Save(root, manifest.Version);
			File.Delete(Path.Combine(root, PendingFile));
			readyReport(new LauncherStatus(LauncherState.Ready, "Клиент установлен и проверен. Можно играть.", 100));
			return;
		}

		// The estimate is plan bytes, plus the two largest ranged files counted a second time,
		// plus a 256 MiB margin. For example, a 10 GiB plan whose largest files are 3 GiB and 2
		// GiB needs 15.25 GiB.
		var requiredBytes = repair.TotalBytes +
			repair.Files.Where(x => x.Size >= RangeDownloadThreshold).OrderByDescending(x => x.Size).Take(2).Sum(x => x.Size) +
			256L * 1024 * 1024;
		var drive = new DriveInfo(Path.GetPathRoot(root)!);
		// Bytes left by earlier attempts are subtracted from the requirement. These come from the
		// .download partial file and any .part pieces in the range cache, capped at each file's
		// size.
		var alreadyPresent = repair.Files.Sum(file =>
		{
			var partial = Path.Combine(root, file.RelativePath) + ".download";
			var bytes = File.Exists(partial) ? Math.Min(new FileInfo(partial).Length, file.Size) : 0L;
			var workDirectory = ParallelRangeDownloader.CacheDirectory(root, file.RelativePath, file.Sha256);
			if (Directory.Exists(workDirectory))
				bytes += Directory.EnumerateFiles(workDirectory, "*.part").Sum(p => new FileInfo(p).Length);
			return Math.Min(bytes, file.Size);
		});
		if (drive.AvailableFreeSpace < requiredBytes - alreadyPresent)
		{
			// The message shows the missing amount in GiB to one decimal place.
			throw new IOException(
				$"Недостаточно места. Нужно ещё {(requiredBytes - alreadyPresent) / 1024 / 1024 / 1024.0:F1} ГБ.");
		}

		var batchProgress = new Progress<BatchTransferUpdate>(update =>
		{
			var snapshot = update.Snapshot;
			// The status shows "waiting for assembly", assembly progress in MiB, or just the path.
			// LocalOperation is set only while an assembly state exists.
			var localOperation = update.File.Assembly is { Waiting: true }
				? "Ожидает сборки " + Path.GetFileName(update.File.RelativePath)
				: update.File.Assembly is { } assembly
					? $"Сборка {Path.GetFileName(update.File.RelativePath)} · {assembly.WrittenBytes / 1048576} / {update.File.TotalBytes / 1048576} МиБ"
					: update.File.RelativePath;
			downloadReport(new LauncherStatus(
				LauncherState.Downloading,
				$"Загружено {check.Ok + snapshot.CompletedFiles}/{check.Total}: {localOperation}",
				DownloadPercent(snapshot),
				snapshot.DownloadedBytes,
				snapshot.TotalBytes)
			{
				NetworkBytes = snapshot.NetworkBytes,
				LocalOperation = update.File.Assembly is null ? null : localOperation
			});
		});
		var progress = new BatchTransferReporter(
			repair.Files.Select(x => (x.RelativePath, x.Size)),
			batchProgress,
			requireVerifiedCompletion: true);
		downloadReport(new LauncherStatus(
			LauncherState.Downloading,
			$"Загружено {check.Ok}/{check.Total}: подготовка скачивания...",
			0,
			0,
			repair.TotalBytes)
		{ NetworkBytes = 0 });

		// Largest files come first, so the longest transfers start earliest.
		var large = new ConcurrentQueue<RepairPlanItem>(repair.Files
			.Where(file => file.Size >= RangeDownloadThreshold)
			.OrderByDescending(file => file.Size));
		var small = new ConcurrentQueue<RepairPlanItem>(repair
			.Files.Where(file => file.Size < RangeDownloadThreshold));
		// Incremented atomically so each small file gets a distinct index, starting at 0, for
		// DownloadMirrorOrder.ForFile.
		var nextSmallFile = -1;
		var mirrorCooldown = new MirrorCooldown();

		async Task RunQueueAsync(ConcurrentQueue<RepairPlanItem> files, bool useRanges, CancellationToken token)
		{
			while (files.TryDequeue(out var file))
			{
				token.ThrowIfCancellationRequested();
				if (useRanges)
				{
					await ParallelRangeDownloader.DownloadAsync(root, file.RelativePath, file.Size, file.Sha256,
						mirrors, progress, token, 32 * 1024 * 1024);
				}
				else
				{
					var mirrorOrder = DownloadMirrorOrder.ForFile(
						mirrors,
						Interlocked.Increment(ref nextSmallFile));
					await VerifiedFileDownloader.DownloadAndReplaceAsync(root, file.RelativePath, file.Size,
						file.Sha256, mirrorOrder, progress, token, mirrorCooldown);
				}

				// Recording each download here lets the final check skip rehashing it.
				verified.RecordVerifiedDownload(
					Path.Combine(root, file.RelativePath),
					file.Size,
					file.Sha256);
				progress.CompleteFile(file.RelativePath, file.Size);
			}
		}

		// Both worker groups share this source, so a failure in one group cancels the other.
		using var downloadCancellation =
			CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		async Task DownloadWorkerAsync(int workers, bool startWithLargeFiles)
		{
			try
			{
				await Parallel.ForEachAsync(
					Enumerable.Range(0, workers),
					new ParallelOptions
					{
						MaxDegreeOfParallelism = workers,
						CancellationToken = downloadCancellation.Token
					},
					async (_, token) =>
					{
						// Large-first workers move on to small files once the large queue is
						// empty, so no worker idles while small files remain.
						if (startWithLargeFiles)
							await RunQueueAsync(large, true, token);
						await RunQueueAsync(small, false, token);
					});
			}
			catch
			{
				// Any failure, including cancellation, cancels every worker before the error is
				// rethrown.
				await downloadCancellation.CancelAsync();
				throw;
			}
		}

		// When one queue is empty, all 8 workers form one group, and that group starts with large
		// files only if there are any. Otherwise the workers split 4 and 4.
		if (small.IsEmpty || large.IsEmpty)
		{
			await DownloadWorkerAsync(DownloadWorkers, !large.IsEmpty);
		}
		else
		{
			await Task.WhenAll(
				DownloadWorkerAsync(InitialSmallWorkers, false),
				DownloadWorkerAsync(DownloadWorkers - InitialSmallWorkers, true));
		}

		downloadReport(new LauncherStatus(
			LauncherState.Downloading,
			$"Загружено {check.Total}/{check.Total}: все файлы получены",
			100,
			repair.TotalBytes,
			repair.TotalBytes));
		verificationReport(new LauncherStatus(LauncherState.CheckingFiles,
			"Проверяем целостность установленного клиента...", 0));
		var finalCheck = await CheckAsync(verificationReport);
		// If any file fails here, the method throws and leaves the pending marker and the old
		// version record in place.
		if (!finalCheck.IsValid)
		{
			throw new InvalidDataException(
				"Установка не завершена: часть файлов не прошла проверку. Повторите проверку для докачки.");
		}

		ClientVersionStore.Save(root, manifest.Version);
		File.Delete(Path.Combine(root, PendingFile));
		readyReport(new LauncherStatus(LauncherState.Ready,
			"Клиент установлен и проверен. Можно играть.", 100));
	}

	/// <summary>
	/// Blends 80% byte progress with 20% file progress, and a zero total counts as complete. For
	/// example, 3 of 10 files and 500 of 1000 bytes give 80*0.5 + 20*0.3 = 46.
	/// </summary>
	internal static double DownloadPercent(BatchTransferSnapshot snapshot)
	{
		var files = snapshot.TotalFiles == 0
			? 1
			: Math.Clamp((double)snapshot.CompletedFiles / snapshot.TotalFiles, 0.0, 1.0);
		var bytes = snapshot.TotalBytes == 0
			? files
			: Math.Clamp((double)snapshot.DownloadedBytes / snapshot.TotalBytes, 0.0, 1.0);

		return 80 * bytes + 20 * files;
	}
}
