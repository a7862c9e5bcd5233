/*
 * Brings an installed game client up to date and checks that it is intact before launch. RunAsync
 * compares the stored version with the server's and returns early when they match. Otherwise it
 * fetches the manifest and an optional PCK index and splits them into ordinary files and packed
 * archive parts. It checks and repairs the ordinary files, then repairs each mismatched archive by
 * delta or by full download. Finally it saves the version, syncs clan icons and runs the security
 * pipeline. All progress goes through one UpdateProgress, split into sub-ranges so each phase
 * fills its own slice of 0–100.
 */
using System.Diagnostics;
using Launcher.Core;
using Launcher.Game;
using Launcher.Network;
using Launcher.Security;

namespace Launcher.UI.Services;

public sealed class LauncherCoordinator
{
    /// <summary>
    /// Shared by every phase: supplies the client root, metadata and download mirrors, and the
    /// metadata URLs.
    /// </summary>
    private readonly LauncherConfig _config;
    /// <summary>
    /// Status sink. Most phases report through sub-ranges from UpdateProgress, but
    /// UpdateGuildIconsAsync and SyncGuildIconsAsync fall back to this callback directly.
    /// </summary>
    private readonly Action<LauncherStatus> _report;
    /// <summary>
    /// Its report can block launch. It runs only after all file checks and repairs have passed.
    /// </summary>
    private readonly LauncherSecurityPipeline _securityPipeline;

    public LauncherCoordinator(
        LauncherConfig config,
        Action<LauncherStatus> report,
        LauncherSecurityPipeline securityPipeline)
    {
        // All three dependencies are required; a null fails at construction rather than partway
        // through an update.
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(securityPipeline);

        _config = config;
        _report = report;
        _securityPipeline = securityPipeline;
    }

    /// <summary>
    /// Overall range layout: 0–3 preparation, 3–17 ordinary check, 17–40 repair, 40–48 re-check,
    /// 48–58 PCK external SHA check, 58–96 per-archive PCK work, 96–98 clan icons, 98–99 security
    /// checks, 100 Ready. The optional cache lets a caller share verification results across
    /// several runs in one operation.
    /// </summary>
    public async Task RunAsync(
        bool forceFullCheck = false,
        CancellationToken cancellationToken = default,
        ClientFileVerificationCache? verifiedInOperation = null)
    {
        var progress = new UpdateProgress(_report);
        // Everything before the first file check reports inside 0–3.
        var preparationReport = progress.Range(0, 3);

        // Checked before the version shortcut, so a missing ManifestUrl fails even when the client
        // is already current.
        if (string.IsNullOrWhiteSpace(_config.ManifestUrl))
        {
            throw new InvalidOperationException("ManifestUrl не задан в launcher.json.");
        }

        string? remoteVersion = null;

        // Skipped when forceFullCheck is set or no VersionUrl is configured. In that case
        // remoteVersion stays null and the manifest/version consistency check below is also
        // skipped.
        if (!forceFullCheck && !string.IsNullOrWhiteSpace(_config.VersionUrl))
        {
            preparationReport(new LauncherStatus(LauncherState.Checking, "Проверка версии клиента..."));

            remoteVersion = await ReleaseMetadataFallback.FetchAsync(
                _config.VersionUrl,
                _config.ReleaseMetadataMirrors,
                "client/version.txt",
                RemoteClientVersionClient.FetchAsync,
                cancellationToken);

            var currentVersion = ClientVersionStore.Load(_config.ClientRoot);

            // Ordinal, exact comparison. When the versions match, no file is checked at all; only
            // the icon revision is checked before reporting Ready.
            if (string.Equals(currentVersion, remoteVersion, StringComparison.Ordinal))
            {
                // Passing false asks only for a revision check of the icons, not a full
                // verification, since nothing else changed.
                await SyncGuildIconsAsync(false, cancellationToken, progress.Range(98, 99));

                progress.Range(100, 100)(new LauncherStatus(
                    LauncherState.Ready,
                    "Клиент актуален. Версия: " + remoteVersion,
                    100));

                return;
            }

            preparationReport(new LauncherStatus(
                LauncherState.Checking,
                string.IsNullOrWhiteSpace(currentVersion)
                    ? "Установка версии " + remoteVersion + "..."
                    : $"Обновление {currentVersion} → {remoteVersion}..."));
        }

        preparationReport(new LauncherStatus(
            LauncherState.Checking,
            "Загрузка manifest..."));

        // Like the version, the manifest is fetched through the mirror fallback, using its
        // mirror-relative path.
        var manifest = (await ReleaseMetadataFallback.FetchAsync(
            _config.ManifestUrl,
            _config.ReleaseMetadataMirrors,
            "client/manifest.json",
            RemoteManifestClient.FetchAsync,
            cancellationToken)).Manifest;

        // Guards against a version file and manifest taken from different releases. Only runs when
        // a remote version was actually fetched.
        if (remoteVersion is not null &&
            !string.Equals(remoteVersion, manifest.Version, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Manifest.Version не совпадает с серверной версией. " +
                "Version=" + remoteVersion + ", " +
                "Manifest=" + manifest.Version);
        }

        PckPatchManifest? pckIndex = null;
        // Stays the full manifest when no PCK index is configured. In that case every file,
        // archive parts included, goes through the ordinary check and repair.
        var ordinaryManifest = manifest;

        if (!string.IsNullOrWhiteSpace(_config.PckManifestUrl))
        {
            preparationReport(new LauncherStatus(LauncherState.Checking, "Загрузка PCK index..."));

            pckIndex = await ReleaseMetadataFallback.FetchAsync(
                _config.PckManifestUrl,
                _config.ReleaseMetadataMirrors,
                "pck/index.json",
                RemotePckManifestClient.FetchAsync,
                cancellationToken);

            // Removes archive part paths from the ordinary manifest, so those parts are checked
            // and repaired only by the PCK path below.
            ordinaryManifest = BuildOrdinaryManifest(manifest, pckIndex);
        }

        // One cache is shared by the first check, the repair downloads, the re-check and the PCK
        // external check.
        var verified = verifiedInOperation ?? new ClientFileVerificationCache();

        var check = await CheckClientAsync(
            ordinaryManifest,
            cancellationToken,
            "Проверка обычных файлов клиента...",
            progress.Range(3, 17),
            verified);

        var finalCheck = check;
        var repaired = false;

        if (!check.IsValid)
        {
            // An invalid check that still yields an empty plan is treated as an inconsistency and
            // stops the run, not silently accepted.
            var repairPlan = RepairPlanBuilder.Build(ordinaryManifest, check);

            if (repairPlan.IsEmpty)
            {
                throw new InvalidOperationException(
                    "Проверка обнаружила ошибку, но RepairPlan пуст.");
            }

            // Checked only once repair is needed, so a valid client runs without any mirrors
            // configured.
            if (_config.Mirrors.Count == 0)
            {
                throw new InvalidOperationException(
                    "Repair требуется, но зеркала загрузки не заданы.");
            }

            await RepairAsync(
                repairPlan,
                cancellationToken,
                progress.Range(17, 40),
                verified);

            // The re-check reuses range 40–48; this status is shown before CheckClientAsync posts
            // its own title.
            progress.Range(40, 48)(new LauncherStatus(
                LauncherState.Checking,
                "Повторная проверка после Repair..."));

            finalCheck = await CheckClientAsync(
                ordinaryManifest,
                cancellationToken,
                "Повторная проверка обычных файлов...",
                progress.Range(40, 48),
                verified);

            // A second failure is fatal; repair is attempted only once per run.
            if (!finalCheck.IsValid)
            {
                throw new InvalidDataException(
                    "После Repair клиент всё ещё содержит повреждённые файлы. " +
                    $"Missing={finalCheck.Missing}, " +
                    $"Size={finalCheck.SizeMismatch}, " +
                    $"Hash={finalCheck.HashMismatch}");
            }

            repaired = true;
        }

        ClientCheckSummary? pckCheck = null;

        // PCK work happens only after ordinary files are valid, whether they were valid at once or
        // after repair.
        if (pckIndex is not null)
        {
            var pckPhysicalManifest = BuildPckPhysicalManifest(
                manifest.Version,
                pckIndex);

            // An index listing no part files has nothing to check, and pckCheck stays null.
            if (pckPhysicalManifest.Files.Count > 0)
            {
                pckCheck = await CheckClientAsync(
                    pckPhysicalManifest,
                    cancellationToken,
                    "Проверка внешних SHA PCK...",
                    progress.Range(48, 58),
                    verified);

                if (!pckCheck.IsValid)
                {
                    var internalChecks = new List<PckInternalCheckSummary>();
                    // Paths are normalized on both sides so that separator style and a leading
                    // slash do not hide a match. The set ignores case.
                    var mismatched = pckCheck.Files
                        .Where(result => !result.IsValid)
                        .Select(result => NormalizePath(result.RelativePath))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // An archive is selected when any of its parts mismatched. Its weight is its
                    // total part size, with a floor of 1 so that an empty archive still gets a
                    // slice and totalWeight cannot be zero. Example: weights 300 and 100 give
                    // slices of 28.5 and 9.5 points of the 58–96 band.
                    var selectedArchives = pckIndex.Archives
                        .Where(archive => archive.Files.Any(file =>
                            mismatched.Contains(NormalizePath(file.Path))))
                        .Select(archive => (
                            Archive: archive,
                            Weight: Math.Max(
                                1L,
                                archive.Files.Sum(file => file.Size))))
                        .ToArray();

                    var totalWeight = selectedArchives.Sum(item => (double)item.Weight);
                    var completedWeight = 0.0;

                    foreach (var selected in selectedArchives)
                    {
                        var archive = selected.Archive;
                        // start is taken before completedWeight grows. With weights 300 and 100
                        // the first archive starts at 58 and the second at 58 + 38·300/400 = 86.5.
                        var start = 58 + 38 * completedWeight / totalWeight;
                        var span = 38L * selected.Weight / totalWeight;

                        completedWeight += selected.Weight;

                        // Each slice splits as 5% fetch, 55% scan, 27% download, 7% apply and 6%
                        // verify. The fallback path later reuses only the last 6%.
                        var fetchReport = progress.Range(
                            start,
                            start + span * 0.05);

                        var scanReport = progress.Range(
                            start + span * 0.05,
                            start + span * 0.60);

                        var downloadReport = progress.Range(
                            start + span * 0.60,
                            start + span * 0.87);

                        var applyReport = progress.Range(
                            start + span * 0.87,
                            start + span * 0.94);

                        var verifyReport = progress.Range(
                            start + span * 0.94,
                            start + span);

                        fetchReport(new LauncherStatus(
                            LauncherState.Checking,
                            "PCK " + archive.Name + ": загрузка внутреннего manifest..."));

                        // Fetched per archive through the same mirror fallback as the index. The
                        // archive is captured so the client can locate that archive's internal
                        // manifest.
                        var internalManifest = await ReleaseMetadataFallback.FetchAsync(
                            _config.PckManifestUrl!,
                            _config.ReleaseMetadataMirrors,
                            "pck/index.json",
                            (url, token) => RemotePckInternalManifestClient.FetchAsync(
                                url,
                                archive,
                                token),
                            cancellationToken);

                        scanReport(new LauncherStatus(
                            LauncherState.Checking,
                            "PCK " + archive.Name + ": проверка внутренних файлов..."));

                        // A read failure while scanning the local archive is caught and turned
                        // into an all-missing summary with no snapshot, which routes the archive
                        // to a full download. Cancellation is rethrown unchanged.
                        Exception? preDeltaCheckError = null;
                        PckInternalCheckSummary internalCheck;
                        try
                        {
                            // captureSnapshot is true only on this first scan, because the delta
                            // executor and VerifyDelta need the archive state from before repair.
                            internalCheck = await CheckPckAsync(
                                archive,
                                internalManifest,
                                scanReport,
                                cancellationToken,
                                captureSnapshot: true);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception error) when (
                            error is IOException or InvalidDataException or NotSupportedException)
                        {
                            preDeltaCheckError = error;
                            internalCheck = new PckInternalCheckSummary(
                                archive.Name,
                                internalManifest.Files.Count,
                                0,
                                0,
                                internalManifest.Files.ToArray(),
                                Array.Empty<PckInternalFile>(),
                                Array.Empty<string>(),
                                Snapshot: null);
                        }

                        // No snapshot, whether from a caught error or from the checker returning
                        // none, means a delta cannot be applied. The plan is built only when a
                        // delta is both possible and needed.
                        var needsFullArchive = internalCheck.Snapshot is null;
                        var repairPlan = needsFullArchive || internalCheck.IsValid
                            ? null
                            : PckInternalRepairPlanBuilder.Build(internalCheck);

                        if (needsFullArchive)
                        {
                            // The message names only the exception type, not its text.
                            var reason = preDeltaCheckError is null
                                ? "локальный PCK отсутствует или не читается"
                                : "PCK не удалось прочитать: " + preDeltaCheckError.GetType().Name;

                            downloadReport(new LauncherStatus(
                                LauncherState.DownloadingPck,
                                $"PCK {archive.Name}: {reason}. Загрузка полного архива..."));

                            // Download and assembly report into separate sub-ranges: network
                            // progress into download, phase strings into apply.
                            await PckPhysicalFallbackRepair.RepairAsync(
                                _config.ClientRoot,
                                archive,
                                _config.Mirrors,
                                CreatePckDownloadProgress(
                                    archive,
                                    "полный архив",
                                    downloadReport),
                                cancellationToken,
                                CreatePckPhysicalPhaseProgress(
                                    archive,
                                    applyReport));

                            // The full-download stage for this archive is removed right after a
                            // successful fetch, before the internal check. The check below reads
                            // the installed archive.
                            CleanupSuccessfulPckFullStage(archive.Name);

                            verifyReport(new LauncherStatus(
                                LauncherState.Checking,
                                "PCK " + archive.Name + ": полный архив загружен. " +
                                "Контроль внутреннего состояния..."));

                            internalCheck = await CheckPckAsync(
                                archive,
                                internalManifest,
                                verifyReport,
                                cancellationToken,
                                captureSnapshot: false);

                            // The earlier read error, if any, is kept as the inner exception for
                            // diagnosis.
                            if (!internalCheck.IsValid)
                            {
                                throw new InvalidDataException(
                                    $"PCK {archive.Name} после загрузки полного архива " +
                                    "не совпадает с internal manifest. " +
                                    $"Missing={internalCheck.Missing}, " +
                                    $"Changed={internalCheck.Changed}, " +
                                    $"Extra={internalCheck.Extra}",
                                    preDeltaCheckError);
                            }

                            repaired = true;

                            verifyReport(new LauncherStatus(
                                LauncherState.DownloadingPck,
                                "PCK " + archive.Name + ": полный архив установлен и проверен.",
                                100));
                        }
                        else if (internalCheck.IsValid)
                        {
                            // An archive whose contents already match may still be in a legacy
                            // layout. Migration runs off the calling thread, and a migrated
                            // archive is scanned again in full.
                            var migration = await Task.Run(
                                () => PckLegacyMigration.MigrateIfNeeded(
                                    _config.ClientRoot,
                                    archive),
                                cancellationToken);

                            // When nothing was migrated the archive counts as fine and repaired is
                            // left unchanged.
                            if (migration.Migrated)
                            {
                                applyReport(new LauncherStatus(
                                    LauncherState.Checking,
                                    migration.Compacted
                                        ? "PCK " + archive.Name + ": legacy archive мигрирован и компактирован."
                                        : "PCK " + archive.Name + ": legacy archive мигрирован в server profile."));

                                internalCheck = await CheckPckAsync(
                                    archive,
                                    internalManifest,
                                    verifyReport,
                                    cancellationToken,
                                    captureSnapshot: false);

                                if (!internalCheck.IsValid)
                                {
                                    throw new InvalidDataException(
                                        $"PCK {archive.Name} после legacy no-delta migration отличается. " +
                                        $"Missing={internalCheck.Missing}, " +
                                        $"Changed={internalCheck.Changed}, " +
                                        $"Extra={internalCheck.Extra}");
                                }

                                repaired = true;
                            }
                        }
                        else if (repairPlan is not null)
                        {
                            downloadReport(new LauncherStatus(
                                LauncherState.DownloadingPck,
                                $"PCK {archive.Name}: Repair. " +
                                $"Add={repairPlan.AddCount}, " +
                                $"Replace={repairPlan.ReplaceCount}, " +
                                $"Delete={repairPlan.DeleteCount}, " +
                                $"Download={repairPlan.DownloadBytes} bytes"));

                            try
                            {
                                // An optional prebuilt bundle can hold the plan's payload. When
                                // one is found it gets its own reporter so its single transfer
                                // shows as a package download.
                                var bundle = PckBundleStager.Find(
                                    archive,
                                    repairPlan);

                                var bundleProgress = bundle is null
                                    ? null
                                    : CreatePckDownloadProgressCore(
                                        archive.Name,
                                        "пакет",
                                        [(
                                            bundle.Path,
                                            bundle.Size)],
                                        downloadReport,
                                        requireVerifiedCompletion: true);

                                // Delta payloads are staged under the client root from the mirrors
                                // before anything in the archive is touched.
                                var stage = await PckInternalPayloadStager.StageAsync(
                                    _config.ClientRoot,
                                    repairPlan,
                                    _config.Mirrors,
                                    CreatePckDownloadProgress(
                                        repairPlan,
                                        "delta",
                                        downloadReport),
                                    cancellationToken,
                                    bundle: bundle,
                                    packageProgress: bundleProgress);

                                applyReport(new LauncherStatus(
                                    LauncherState.DownloadingPck,
                                    "Сборка архива " + archive.Name + ".pck..."));

                                // Cannot be null here, since this branch runs only when a snapshot
                                // exists. The throw keeps the compiler's null analysis satisfied.
                                var snapshot = internalCheck.Snapshot ??
                                    throw new InvalidDataException(
                                        "Отсутствует результат проверки PCK.");

                                // Apply's result chooses the verification mode: true forces a full
                                // rescan, false allows checking only the entries the plan changed
                                // against the snapshot.
                                var useStrictVerification = await Task.Run(
                                    () => PckInternalRepairExecutor.Apply(
                                        _config.ClientRoot,
                                        archive,
                                        repairPlan,
                                        stage,
                                        snapshot),
                                    cancellationToken);

                                verifyReport(new LauncherStatus(
                                    LauncherState.Checking,
                                    useStrictVerification
                                        ? "Проверка архива " + archive.Name + ".pck после сборки..."
                                        : "Проверка изменённых записей " + archive.Name + ".pck..."));

                                internalCheck = useStrictVerification
                                    ? await CheckPckAsync(
                                        archive,
                                        internalManifest,
                                        verifyReport,
                                        cancellationToken,
                                        captureSnapshot: false)
                                    : await Task.Run(
                                        () => PckInternalChecker.VerifyDelta(
                                            archive.Name,
                                            snapshot,
                                            internalManifest,
                                            repairPlan),
                                        cancellationToken);

                                // A mismatch after the delta throws InvalidDataException, which
                                // the catch below turns into a full-archive fallback.
                                if (!internalCheck.IsValid)
                                {
                                    throw new InvalidDataException(
                                        $"PCK {archive.Name} после delta всё ещё отличается. " +
                                        $"Missing={internalCheck.Missing}, " +
                                        $"Changed={internalCheck.Changed}, " +
                                        $"Extra={internalCheck.Extra}");
                                }

                                repaired = true;
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception deltaError) when (
                                deltaError is IOException or InvalidDataException or NotSupportedException)
                            {
                                // The download and apply slices are already used, so the fallback
                                // squeezes into the last 6%: 94–98% for download and assembly,
                                // 98–100% for the check.
                                var fallbackApply = progress.Range(
                                    start + span * 0.94,
                                    start + span * 0.98);
                                var fallbackVerify = progress.Range(
                                    start + span * 0.98,
                                    start + span);

                                fallbackApply(new LauncherStatus(
                                    LauncherState.DownloadingPck,
                                    $"PCK {archive.Name}: delta недоступна " +
                                    $"({deltaError.GetType().Name}). " +
                                    "Загрузка полного архива..."));

                                // Both the download reporter and the phase reporter post into
                                // fallbackApply.
                                var fallback = await PckPhysicalFallbackRepair.RepairAsync(
                                    _config.ClientRoot,
                                    archive,
                                    _config.Mirrors,
                                    CreatePckDownloadProgress(
                                        archive,
                                        "полный архив",
                                        fallbackApply),
                                    cancellationToken,
                                    CreatePckPhysicalPhaseProgress(
                                        archive,
                                        fallbackApply));

                                CleanupSuccessfulPckFullStage(archive.Name);

                                fallbackVerify(new LauncherStatus(
                                    LauncherState.Checking,
                                    $"PCK {archive.Name}: полный архив загружен. " +
                                    $"{fallback.FileCount} частей, {fallback.TotalBytes} bytes. " +
                                    "Контроль внутреннего состояния..."));

                                internalCheck = await CheckPckAsync(
                                    archive,
                                    internalManifest,
                                    fallbackVerify,
                                    cancellationToken,
                                    captureSnapshot: false);

                                if (!internalCheck.IsValid)
                                {
                                    // The delta error is attached as the inner exception, so both
                                    // failures are visible.
                                    throw new InvalidDataException(
                                        $"PCK {archive.Name} после full fallback не совпадает " +
                                        $"с internal manifest. " +
                                        $"Missing={internalCheck.Missing}, " +
                                        $"Changed={internalCheck.Changed}, " +
                                        $"Extra={internalCheck.Extra}",
                                        deltaError);
                                }

                                repaired = true;
                                fallbackVerify(new LauncherStatus(
                                    LauncherState.DownloadingPck,
                                    "PCK " + archive.Name + ": full fallback успешно завершён.",
                                    100));
                            }
                            finally
                            {
                                // Staged delta payloads are removed only when the archive ended
                                // valid, and left in place otherwise. It runs for both the delta
                                // and the fallback path, and also when an exception propagates.
                                if (internalCheck.IsValid)
                                {
                                    PckInternalPayloadStager.Cleanup(
                                        _config.ClientRoot,
                                        archive.Name);
                                    PruneEmptyPckStageParent(".welrirel-pck-stage");
                                }
                            }
                        }

                        // The snapshot is dropped before storing, so the summaries kept for the
                        // final message hold no pre-repair archive state.
                        internalChecks.Add(internalCheck with
                        {
                            Snapshot = null
                        });
                    }

                    // Reached when no index archive contains any of the mismatched part paths.
                    if (internalChecks.Count == 0)
                    {
                        throw new InvalidDataException(
                            "PCK отличается по внешнему SHA, но соответствующий архив в PCK index не найден.");
                    }

                    // Example entry: "main: OK=10/12, Missing=1, Changed=1, Extra=0", with entries
                    // joined by "; ".
                    var message = string.Join("; ", internalChecks.Select(result =>
                        $"{result.ArchiveName}: " +
                        $"OK={result.Ok}/{result.Expected}, " +
                        $"Missing={result.Missing}, " +
                        $"Changed={result.Changed}, " +
                        $"Extra={result.Extra}"));

                    progress.Range(96, 96)(new LauncherStatus(
                        LauncherState.DownloadingPck,
                        "Внутренняя проверка PCK завершена. " + message,
                        100));

                    if (internalChecks.Any(result => !result.IsValid))
                    {
                        throw new InvalidDataException(
                            "PCK Repair завершился с ошибками. " + message);
                    }
                }
            }
        }

        // Both staging directories are removed before the version is saved. A later block from the
        // security checks does not undo the saved version.
        CleanupCompletedPckStaging();
        ClientVersionStore.Save(_config.ClientRoot, manifest.Version);

        // true forces full icon verification after an install or repair, unlike the revision-only
        // check in the up-to-date shortcut.
        await SyncGuildIconsAsync(
            true,
            cancellationToken,
            progress.Range(96, 98));

        await RunSecurityChecksAsync(
            cancellationToken,
            progress.Range(98, 99));

        var successMessage = repaired
            ? $"Repair завершён. {finalCheck.Ok}/{finalCheck.Total} обычных файлов OK."
            : $"Проверка завершена: {finalCheck.Ok}/{finalCheck.Total} обычных файлов OK.";

        // pckCheck stays null when no index was configured or it listed no parts. When the
        // external check failed but the archives were repaired, only the internal state is
        // reported.
        if (pckCheck is not null)
        {
            if (pckCheck.IsValid)
            {
                successMessage += $" PCK: {pckCheck.Ok}/{pckCheck.Total} физических частей OK.";
            }
            else
            {
                successMessage += " PCK: внутреннее состояние проверено по manifest.";
            }
        }

        ShowReady(
            finalCheck,
            successMessage,
            progress.Range(100, 100));
    }

    /// <summary>
    /// Drops every path that appears as a part of any PCK archive. Paths are compared after
    /// normalization and ignoring case, so the same file listed as "a/b.pck" and "A\b.pck" counts
    /// as one.
    /// </summary>
    private static ClientManifest BuildOrdinaryManifest(
        ClientManifest manifest,
        PckPatchManifest pckIndex)
    {
        var pckManagedPaths = pckIndex.Archives
            .SelectMany(archive => archive.Files)
            .Select(file => NormalizePath(file.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var files = manifest.Files
            .Where(file => !pckManagedPaths.Contains(NormalizePath(file.Path)))
            .ToArray();

        return new ClientManifest
        {
            Version = manifest.Version,
            Files = files
        };
    }

    /// <summary>
    /// Flattens every archive's part files into an ordinary manifest, so that the same size and
    /// SHA-256 checker can validate them. Archives themselves are not represented.
    /// </summary>
    private static ClientManifest BuildPckPhysicalManifest(
        string version,
        PckPatchManifest pckIndex)
    {
        var files = pckIndex.Archives
            .SelectMany(archive => archive.Files)
            .Select(file => new ClientManifestFile
            {
                Path = file.Path,
                Size = file.Size,
                Sha256 = file.Sha256
            })
            .ToArray();

        return new ClientManifest
        {
            Version = version,
            Files = files
        };
    }

    /// <summary>
    /// Unifies both separator characters to the platform one and strips leading separators. Example
    /// on Windows: "/data\x/y.pck" becomes "data\x\y.pck".
    /// </summary>
    private static string NormalizePath(string path)
    {
        return path
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Progress&lt;T&gt; captures the synchronization context of the thread that constructs it, so
    /// updates from the checker running under Task.Run are posted back to the caller's context.
    /// </summary>
    private async Task<ClientCheckSummary> CheckClientAsync(
        ClientManifest manifest,
        CancellationToken cancellationToken,
        string title,
        Action<LauncherStatus> report,
        ClientFileVerificationCache verified)
    {
        report(new LauncherStatus(LauncherState.Checking, title));

        var progress = new Progress<ClientFileCheckProgress>(item =>
        {
            // A zero or negative total reports 0% instead of dividing by zero.
            var rawProgress = item.Total <= 0
                ? 0
                : 100.0 * item.Completed / item.Total;

            report(new LauncherStatus(
                LauncherState.Checking,
                $"Проверка {item.Completed}/{item.Total}: {item.RelativePath}",
                rawProgress));
        });

        // The 100 ms interval is passed on to the checker along with the shared verification
        // cache.
        return await Task.Run(
            () => ClientFileChecker.CheckAsync(
                _config.ClientRoot,
                manifest,
                progress,
                cancellationToken,
                verified,
                TimeSpan.FromMilliseconds(100)),
            cancellationToken);
    }

    /// <summary>
    /// Phase strings from the full-archive repair are shown with the bar held at 100% of the given
    /// sub-range.
    /// </summary>
    private Progress<string> CreatePckPhysicalPhaseProgress(
        PckArchiveManifest archive,
        Action<LauncherStatus> report)
    {
        return new Progress<string>(phase =>
        {
            report(new LauncherStatus(
                LauncherState.DownloadingPck,
                "PCK " + archive.Name + ": " + phase,
                100));
        });
    }

    /// <summary>
    /// Every part file of the archive is listed with its expected size, so that byte totals are
    /// known before any transfer starts.
    /// </summary>
    private BatchTransferReporter CreatePckDownloadProgress(
        PckArchiveManifest archive,
        string phase,
        Action<LauncherStatus> report)
    {
        var files = new List<(string Path, long Size)>(archive.Files.Count);
        foreach (var file in archive.Files)
        {
            files.Add((file.Path, file.Size));
        }

        return CreatePckDownloadProgressCore(
            archive.Name,
            phase,
            files,
            report,
            requireVerifiedCompletion: true);
    }

    /// <summary>
    /// Only operations that download something count: deletes and operations without a download
    /// path are skipped.
    /// </summary>
    private BatchTransferReporter CreatePckDownloadProgress(
        PckInternalRepairPlan plan,
        string phase,
        Action<LauncherStatus> report)
    {
        var files = new List<(string Path, long Size)>();
        foreach (var operation in plan.Operations)
        {
            if (operation.Kind != PckInternalRepairOperationKind.Delete &&
                !string.IsNullOrWhiteSpace(operation.DownloadPath))
            {
                files.Add((operation.DownloadPath!, operation.Size));
            }
        }

        return CreatePckDownloadProgressCore(
            plan.ArchiveName,
            phase,
            files,
            report,
            requireVerifiedCompletion: true);
    }

    /// <summary>
    /// The two closure variables persist across updates. mirror keeps the last real mirror name,
    /// because updates marked "verified" carry none. previousMirror is shown only in the update
    /// that reported a mirror switch.
    /// </summary>
    private BatchTransferReporter CreatePckDownloadProgressCore(
        string archiveName,
        string phase,
        IReadOnlyList<(string Path, long Size)> files,
        Action<LauncherStatus> report,
        bool requireVerifiedCompletion = false)
    {
        var mirror = string.Empty;
        string? previousMirror = null;

        var progress = new Progress<BatchTransferUpdate>(update =>
        {
            var snapshot = update.Snapshot;
            var file = update.File;
            // Clamped to 0–100, and 0 when the total is not positive.
            var networkPercent = snapshot.TotalBytes <= 0
                ? 0
                : Math.Clamp(
                    100.0 * snapshot.DownloadedBytes / snapshot.TotalBytes,
                    0,
                    100);

            if (file.Mirror != "verified")
            {
                mirror = file.Mirror;
            }

            if (file.PreviousMirror is not null)
            {
                previousMirror = file.PreviousMirror;
            }

            // With requireVerifiedCompletion set, a structured PCK status carries file counts and
            // mirrors. Without it the title falls back to a per-file text line.
            var pckStatus = requireVerifiedCompletion
                ? new PckTransferStatus(
                    archiveName,
                    snapshot.CompletedFiles,
                    snapshot.TotalFiles,
                    mirror,
                    previousMirror)
                : null;

            // When every byte has arrived but not every file is complete, the remaining work is
            // verification, so the title switches to say so.
            var title = phase == "пакет"
                ? "Скачивание пакета изменений " + archiveName + ".pck"
                : pckStatus is null
                    ? $"PCK {archiveName}: {phase} {snapshot.CompletedFiles}/{snapshot.TotalFiles}: {file.RelativePath}"
                    : snapshot.DownloadedBytes == snapshot.TotalBytes &&
                      snapshot.CompletedFiles < snapshot.TotalFiles
                        ? "Проверка скачанных файлов " + archiveName + ".pck"
                        : "Скачивание " + archiveName + ".pck";

            // Sizes shown as whole MiB by integer division. Example: 157286400 written bytes shows
            // as 150.
            string? local = file.Assembly is { } assembly
                ? assembly.Waiting
                    ? "Ожидает сборки " + archiveName + ".pck"
                    : $"Сборка {archiveName}.pck · {assembly.WrittenBytes / 1048576L} / {file.TotalBytes / 1048576L} МиБ"
                : null;

            report(new LauncherStatus(
                LauncherState.Downloading,
                title,
                networkPercent,
                snapshot.DownloadedBytes,
                snapshot.TotalBytes,
                pckStatus)
            {
                NetworkBytes = snapshot.NetworkBytes,
                LocalOperation = local
            });

            // Reset after each report, so a mirror-switch notice is not repeated on later updates.
            previousMirror = null;
        });

        // The reporter receives the expected file list up front; requireVerifiedCompletion is
        // passed through unchanged.
        return new BatchTransferReporter(
            files,
            progress,
            requireVerifiedCompletion);
    }

    /// <summary>
    /// The Progress target is created on the calling thread. PckScanProgress wraps it to throttle
    /// reports and to watch for cancellation during the scan.
    /// </summary>
    private Task<PckInternalCheckSummary> CheckPckAsync(
        PckArchiveManifest archive,
        PckInternalManifest manifest,
        Action<LauncherStatus> report,
        CancellationToken cancellationToken,
        bool captureSnapshot = false)
    {
        var target = new Progress<PckCore.PckHashProgress>(value =>
            report(new LauncherStatus(
                LauncherState.Checking,
                $"Проверка {value.Completed}/{value.Total}: архив {archive.Name}",
                value.Total == 0 ? 0 : 100.0 * value.Completed / value.Total)));

        var progress = new PckScanProgress(target, cancellationToken);
        return Task.Run(
            () => PckInternalChecker.Check(
                _config.ClientRoot,
                archive,
                manifest,
                progress,
                captureSnapshot),
            cancellationToken);
    }

    /// <summary>
    /// Passes the first report, every final report (Completed equal to Total) and otherwise at most
    /// one report per 100 ms. It throws on cancellation at every call, so the scan on the worker
    /// thread stops at its next progress point.
    /// </summary>
    private sealed class PckScanProgress(
        IProgress<PckCore.PckHashProgress> target,
        CancellationToken cancellationToken) : IProgress<PckCore.PckHashProgress>
    {
        private long _lastReport;

        public void Report(PckCore.PckHashProgress value)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var now = Stopwatch.GetTimestamp();
            if (_lastReport != 0 &&
                value.Completed != value.Total &&
                Stopwatch.GetElapsedTime(_lastReport, now) < TimeSpan.FromMilliseconds(100))
            {
                return;
            }

            _lastReport = now;
            target.Report(value);
        }
    }

    private static string NormalizePckProgressPath(string path)
    {
        return (path ?? string.Empty).Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// Deletes only the archive's own folder under the full-download stage root. The prefix check
    /// skips any name that would resolve outside that root: "..\x" resolves beside it, and "."
    /// resolves to the root itself, which lacks the trailing separator.
    /// </summary>
    private void CleanupSuccessfulPckFullStage(string archiveName)
    {
        if (string.IsNullOrWhiteSpace(archiveName))
        {
            return;
        }

        var clientRoot = Path.GetFullPath(_config.ClientRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var stageRoot = Path.GetFullPath(Path.Combine(
            clientRoot + Path.DirectorySeparatorChar,
            ".welrirel-pck-full-stage"));
        var expectedDirectory = Path.GetFullPath(Path.Combine(
            stageRoot,
            archiveName));
        var expectedPrefix = stageRoot.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        if (!expectedDirectory.StartsWith(
            expectedPrefix,
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        TryDeletePckDirectory(expectedDirectory);
        PruneEmptyPckStageParent(".welrirel-pck-full-stage");
    }

    /// <summary>
    /// Only the two known stage directory names are accepted. The root is deleted only when no file
    /// remains anywhere beneath it, and any failure is ignored.
    /// </summary>
    private void PruneEmptyPckStageParent(string stageName)
    {
        if (!string.Equals(
            stageName,
            ".welrirel-pck-full-stage",
            StringComparison.Ordinal) &&
            !string.Equals(
                stageName,
                ".welrirel-pck-stage",
                StringComparison.Ordinal))
        {
            return;
        }

        var clientRoot = Path.GetFullPath(_config.ClientRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var stageRoot = Path.GetFullPath(Path.Combine(
            clientRoot + Path.DirectorySeparatorChar,
            stageName));

        if (!Directory.Exists(stageRoot))
        {
            return;
        }

        try
        {
            if (!Directory
                .EnumerateFiles(stageRoot, "*", SearchOption.AllDirectories)
                .Any())
            {
                Directory.Delete(stageRoot, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Up to three attempts, 150 ms apart, on IO or access errors. The third failure, or any other
    /// exception, ends the attempts silently.
    /// </summary>
    private static void TryDeletePckDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                Directory.Delete(path, recursive: true);
                break;
            }
            catch (IOException) when (attempt < 3)
            {
                Thread.Sleep(150);
            }
            catch (UnauthorizedAccessException) when (attempt < 3)
            {
                Thread.Sleep(150);
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Removes both stage directories entirely. The prefix check keeps deletion inside the client
    /// root.
    /// </summary>
    private void CleanupCompletedPckStaging()
    {
        var clientRoot = Path.GetFullPath(_config.ClientRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = clientRoot + Path.DirectorySeparatorChar;

        foreach (var stageName in new[]
        {
            ".welrirel-pck-stage",
            ".welrirel-pck-full-stage"
        })
        {
            var path = Path.GetFullPath(Path.Combine(prefix, stageName));
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                TryDeletePckDirectory(path);
            }
        }
    }

    /// <summary>
    /// Downloads every planned file, four at a time. Each file's mirror order comes from its index:
    /// the initial release mirrors first, then the retained ones. Every download is recorded in the
    /// shared verification cache.
    /// </summary>
    private async Task RepairAsync(
        RepairPlan repairPlan,
        CancellationToken cancellationToken,
        Action<LauncherStatus> report,
        ClientFileVerificationCache verified)
    {
        var cooldown = new MirrorCooldown();
        var (initialMirrors, retainedMirrors) = DownloadMirrorOrder.SplitReleaseMirrors(_config.Mirrors);
        var clientDrive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_config.ClientRoot))!);
        // Up to four files of at least 64 MiB, largest first.
        var largestRanges = repairPlan.Files.Where(file => file.Size >= 64L * 1024 * 1024).OrderByDescending(file => file.Size).Take(4).ToArray();
        // Ranged downloads are allowed only on more than four cores, with at least 6 GiB of
        // available memory, and when free space minus the whole repair size still covers these
        // large files combined.
        var useRanges = largestRanges.Length > 0
            && Environment.ProcessorCount > 4
            && GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >= 6L * 1024 * 1024 * 1024
            && clientDrive.AvailableFreeSpace - repairPlan.TotalBytes >= largestRanges.Sum(file => file.Size);
        var transferRate = new TransferRateTracker();

        var progress = new Progress<BatchTransferUpdate>(update =>
        {
            var snapshot = update.Snapshot;
            var file = update.File;
            // remainingLocalBytes counts what is still to be received. The rate tracker gets the
            // bytes sent over the network plus that remainder, so bytes counted as done without a
            // transfer are left out. Example: total 1000, downloaded 600, network 400 gives 400
            // remaining and an estimate against 800.
            var remainingLocalBytes = Math.Max(0, snapshot.TotalBytes - snapshot.DownloadedBytes);
            var rate = FormatTransferInfo(transferRate.Update(
                snapshot.NetworkBytes,
                snapshot.NetworkBytes + remainingLocalBytes,
                snapshot.CompletedFiles,
                snapshot.TotalFiles));
            var title = $"Repair {snapshot.CompletedFiles}/{snapshot.TotalFiles}: {file.RelativePath}";
            if (!string.IsNullOrWhiteSpace(rate))
            {
                title += " • " + rate;
            }
            var local = file.Assembly is { } assembly
                ? assembly.Waiting ? "Ожидает сборки" : "Сборка " + Path.GetFileName(file.RelativePath)
                : null;
            var percent = snapshot.TotalBytes <= 0
                ? 0
                : 100.0 * snapshot.DownloadedBytes / snapshot.TotalBytes;
            report(new LauncherStatus(
                LauncherState.Downloading,
                title,
                percent,
                snapshot.DownloadedBytes,
                snapshot.TotalBytes)
            {
                NetworkBytes = snapshot.NetworkBytes,
                LocalOperation = local
            });
        });
        // The reporter is shared by all parallel downloads, so its callback sees totals for the
        // whole batch.
        var batch = new BatchTransferReporter(
            repairPlan.Files.Select(file => (file.RelativePath, file.Size)),
            progress,
            true);

        report(new LauncherStatus(
            LauncherState.Downloading,
            $"Repair 0/{repairPlan.FileCount}: подготовка скачивания...",
            0,
            0,
            repairPlan.TotalBytes)
        {
            NetworkBytes = 0
        });

        await Parallel.ForEachAsync(
            Enumerable.Range(0, repairPlan.FileCount),
            new ParallelOptions
            {
                MaxDegreeOfParallelism = 4,
                CancellationToken = cancellationToken
            },
            async (index, token) =>
            {
                var file = repairPlan.Files[index];
                var initialOrder = DownloadMirrorOrder.ForFile(initialMirrors, index);
                var downloadMirrors = initialOrder.Concat(DownloadMirrorOrder.ForFile(retainedMirrors, index)).ToArray();
                var destination = Path.GetFullPath(Path.Combine(_config.ClientRoot, file.RelativePath));

                // Per file, ranged mode also needs half the free space to cover the file and no
                // existing ".download" file. Other files go through the single-stream verified
                // download with the shared cooldown.
                if (useRanges && file.Size >= 64L * 1024 * 1024 &&
                    clientDrive.AvailableFreeSpace / 2 >= file.Size &&
                    !File.Exists(destination + ".download"))
                {
                    // Chunks are 32 MiB, and the initial mirror order is passed separately from
                    // the full list.
                    await ParallelRangeDownloader.DownloadAsync(
                        _config.ClientRoot,
                        file.RelativePath,
                        file.Size,
                        file.Sha256,
                        initialOrder,
                        batch,
                        token,
                        32 * 1024 * 1024,
                        downloadMirrors,
                        false);
                }
                else
                {
                    await VerifiedFileDownloader.DownloadAndReplaceAsync(
                        _config.ClientRoot,
                        file.RelativePath,
                        file.Size,
                        file.Sha256,
                        downloadMirrors,
                        batch,
                        token,
                        cooldown);
                }

                // Runs only after the download call returned without throwing.
                verified.RecordVerifiedDownload(destination, file.Size, file.Sha256);
                batch.CompleteFile(file.RelativePath, file.Size);
            });

        report(new LauncherStatus(
            LauncherState.Downloading,
            "Все файлы Repair загружены и проверены.",
            100,
            repairPlan.TotalBytes,
            repairPlan.TotalBytes));
    }

    /// <summary>
    /// Unlike the internal sync, a missing icon manifest URL is an error here, because the caller
    /// explicitly asked for icons.
    /// </summary>
    public async Task UpdateGuildIconsAsync(
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_config.GuildIconsManifestUrl))
        {
            throw new InvalidOperationException(
                "GuildIconsManifestUrl не задан в launcher.json.");
        }

        await SyncGuildIconsAsync(true, cancellationToken);
        _report(new LauncherStatus(
            LauncherState.Ready,
            "Проверка иконок кланов завершена.",
            100));
    }

    private async Task SyncGuildIconsAsync(
        bool forceVerify,
        CancellationToken cancellationToken,
        Action<LauncherStatus>? report = null)
    {
        // Falls back to the coordinator's own report callback when no sub-range is given.
        report ??= _report;

        // With no manifest URL configured, icon sync is silently skipped.
        if (string.IsNullOrWhiteSpace(_config.GuildIconsManifestUrl))
        {
            return;
        }

        report(new LauncherStatus(
            LauncherState.Checking,
            forceVerify
                ? "Проверка иконок кланов..."
                : "Проверка ревизии иконок кланов...",
            100));

        var result = await GuildIconsUpdater.SyncAsync(
            _config,
            forceVerify,
            cancellationToken);

        // The state becomes DownloadingPck only when files were actually replaced.
        report(new LauncherStatus(
            result.ReplacedFiles > 0 ? LauncherState.DownloadingPck : LauncherState.Checking,
            result.Message,
            100));
    }

    private async Task RunSecurityChecksAsync(
        CancellationToken cancellationToken,
        Action<LauncherStatus> reportStatus)
    {
        reportStatus(new LauncherStatus(
            LauncherState.Checking,
            "Дополнительная проверка клиента и системы...",
            100));

        var context = new SecurityCheckContext(
            _config,
            _config.ClientRoot);

        var report = await _securityPipeline.RunAsync(
            context,
            cancellationToken);

        // Only findings of Block severity are listed, at most three, joined by "; ". Warnings do
        // not stop the launch; they only change the final message.
        if (report.ShouldBlockLaunch)
        {
            var messages = string.Join("; ", report.Findings
                .Where(finding => finding.Severity == SecurityFindingSeverity.Block)
                .Select(finding => finding.Message)
                .Take(3));

            throw new InvalidOperationException(string.IsNullOrWhiteSpace(messages)
                ? "Запуск заблокирован дополнительной проверкой."
                : "Запуск заблокирован: " + messages);
        }

        reportStatus(new LauncherStatus(
            LauncherState.Checking,
            report.HasWarnings
                ? "Дополнительная проверка завершена с предупреждениями."
                : "Дополнительная проверка клиента и системы: OK.",
            100));
    }

    /// <summary>
    /// When no message is passed, a default built from the check counts is used.
    /// </summary>
    private void ShowReady(
        ClientCheckSummary check,
        string? message,
        Action<LauncherStatus> report)
    {
        report(new LauncherStatus(
            LauncherState.Ready,
            message ?? $"Проверка завершена: {check.Ok}/{check.Total} файлов OK.",
            100));
    }

    /// <summary>
    /// Returns an empty string when there is neither a speed nor an estimate, and the caller then
    /// leaves the title without a suffix.
    /// </summary>
    private static string FormatTransferInfo(TransferRateSnapshot snapshot)
    {
        var parts = new List<string>();
        if (snapshot.HasSpeed)
        {
            parts.Add(FormatSpeed(snapshot.BytesPerSecond));
        }
        if (snapshot.EstimatedRemaining is { } eta)
        {
            parts.Add("осталось " + FormatEta(eta));
        }
        return string.Join(" • ", parts);
    }

    /// <summary>
    /// Uses 1024-based units with one decimal place. Example: 1572864 B/s gives "1.5 MB/s", and 900
    /// gives "900 B/s".
    /// </summary>
    private static string FormatSpeed(double bytesPerSecond)
    {
        if (bytesPerSecond >= 1024.0 * 1024.0 * 1024.0)
        {
            return $"{bytesPerSecond / (1024.0 * 1024.0 * 1024.0):0.0} GB/s";
        }
        if (bytesPerSecond >= 1024.0 * 1024.0)
        {
            return $"{bytesPerSecond / (1024.0 * 1024.0):0.0} MB/s";
        }
        if (bytesPerSecond >= 1024.0)
        {
            return $"{bytesPerSecond / 1024.0:0.0} KB/s";
        }
        return $"{bytesPerSecond:0} B/s";
    }

    /// <summary>
    /// A negative estimate is shown as zero. Hours are floored from TotalHours, so days are folded
    /// in: 3725 s gives "01:02:05" and 26 h gives "26:00:00".
    /// </summary>
    private static string FormatEta(TimeSpan eta)
    {
        if (eta < TimeSpan.Zero)
        {
            eta = TimeSpan.Zero;
        }
        if (eta.TotalHours >= 1)
        {
            var hours = (int)Math.Floor(eta.TotalHours);
            return $"{hours:00}:{eta.Minutes:00}:{eta.Seconds:00}";
        }
        return $"{eta.Minutes:00}:{eta.Seconds:00}";
    }
}
