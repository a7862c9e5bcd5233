/*
 * Drives the main launcher window, turning each LauncherStatus passed to ApplyStatus into
 * headline, progress, file counts, byte counts, speed and time left. Version numbers parsed from
 * status messages are kept between calls, so later states can still show them. Download state is
 * kept across calls in a transfer snapshot and a rate tracker that is reset whenever an archive
 * changes or a download starts or stops. RefreshTransferEstimate recomputes speed and ETA from
 * that snapshot. Account slots and launch settings are loaded at construction and written back
 * through LauncherAccountService.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Launcher.Core;
using Launcher.Game;
using Launcher.Network;
using Launcher.UI.Services;

namespace Launcher.UI.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private LauncherState _state;
    /// <summary>
    /// Filled only by CaptureKnownVersions and kept until a later message matches one of its
    /// patterns, so states whose messages carry no version still show the last one seen.
    /// </summary>
    private string? _knownLocalVersion;
    private string? _knownRemoteVersion;

    public LauncherConfig Config { get; }

    public string ClientRoot => Config.ClientRoot;

    public string LauncherVersion => Config.LauncherVersion;

    public string ClientVersionText => GetInstalledClientVersionLabel();
    public string GameExecutable => Config.GameExecutable;

    public ObservableCollection<AccountSlotViewModel> AccountSlots { get; }

    public LauncherState State
    {
        get => _state;
        // IsBusy, CanPlay and PrimaryActionText are computed, so they are re-announced on a real
        // state change. CanCheckFiles is announced on every assignment.
        private set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanPlay));
                OnPropertyChanged(nameof(PrimaryActionText));
            }
            OnPropertyChanged(nameof(CanCheckFiles));
        }
    }

    private string _statusText = "";
    private string _statusHeadline = "Подготовка к проверке...";
    private string _statusLine1 = "Игровой клиент найден";
    private string _statusLine2 = "Ожидаем проверку обновлений";
    private string _statusIndicatorGlyph = "•";
    private Brush _statusAccentBrush = new SolidColorBrush(Color.FromRgb(166, 111, 48));

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string StatusHeadline
    {
        get => _statusHeadline;
        private set => SetProperty(ref _statusHeadline, value);
    }

    public string StatusLine1
    {
        get => _statusLine1;
        private set => SetProperty(ref _statusLine1, value);
    }

    public string StatusLine2
    {
        get => _statusLine2;
        private set => SetProperty(ref _statusLine2, value);
    }

    public string StatusIndicatorGlyph
    {
        get => _statusIndicatorGlyph;
        private set => SetProperty(ref _statusIndicatorGlyph, value);
    }

    public Brush StatusAccentBrush
    {
        get => _statusAccentBrush;
        private set => SetProperty(ref _statusAccentBrush, value);
    }

    private double _progress;
    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    /// <summary>
    /// Indeterminate only while a file operation runs with no progress and no known byte total for
    /// the phase.
    /// </summary>
    public bool IsProgressIndeterminate => IsBusy && Progress <= 0 && _phaseTotalBytes == 0;
    public string ProgressLabel => IsProgressIndeterminate ? "Работа..." : $"{Progress:F0}%";

    /// <summary>
    /// The archive whose transfer the rate tracker is measuring; null when the status has no PCK
    /// transfer.
    /// </summary>
    private string? _transferArchive;
    /// <summary>
    /// Label of the last mirror switch. It stays shown until the archive changes, even after later
    /// statuses stop reporting a previous mirror.
    /// </summary>
    private string? _mirrorSwitch;
    /// <summary>
    /// Last download snapshot for RefreshTransferEstimate, or null when nothing is downloading.
    /// </summary>
    private (long Bytes, long Total, int Verified, int Files)? _currentTransfer;
    /// <summary>
    /// Download flag from the previous status, used to spot when a download starts or stops.
    /// </summary>
    private bool _wasDownloading;

    private string _transferBytesText = "Загружено: —";
    public string TransferBytesText { get => _transferBytesText; private set => SetProperty(ref _transferBytesText, value); }
    private string _transferSpeedText = "—";
    public string TransferSpeedText { get => _transferSpeedText; private set => SetProperty(ref _transferSpeedText, value); }
    private string _transferEtaText = "—";
    public string TransferEtaText { get => _transferEtaText; private set => SetProperty(ref _transferEtaText, value); }
    private string _transferDetailsText = "";
    public string TransferDetailsText { get => _transferDetailsText; private set => SetProperty(ref _transferDetailsText, value); }
    private string _fileProgressText = "—";
    public string FileProgressText { get => _fileProgressText; private set => SetProperty(ref _fileProgressText, value); }
    private string _remainingFilesText = "—";
    public string RemainingFilesText { get => _remainingFilesText; private set => SetProperty(ref _remainingFilesText, value); }
    private int _delaySeconds;

    public int DelaySeconds
    {
        get => _delaySeconds;
        set
        {
            // Only 1 to 5 is accepted. The constructor writes the field directly, so a loaded
            // value bypasses this check.
            if (value is < 1 or > 5)
                throw new ArgumentOutOfRangeException(nameof(value), "Задержка запуска должна быть от 1 до 5 секунд.");
            SetProperty(ref _delaySeconds, value);
        }
    }

    private bool _renderNoFocus;
    public bool RenderNoFocus { get => _renderNoFocus; set => SetProperty(ref _renderNoFocus, value); }
    /// <summary>
    /// Busy comes only from SetFileOperationRunning, not from State.
    /// </summary>
    public bool IsBusy => _fileOperationRunning;
    private readonly TransferRateTracker _displayRateTracker = new();
    private long _phaseTotalBytes;
    private bool _fileOperationRunning;

    /// <summary>
    /// Every property computed from the running flag is re-announced here, because none of them has
    /// its own setter.
    /// </summary>
    public void SetFileOperationRunning(bool running)
    {
        _fileOperationRunning = running;
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(CanCheckFiles));
        OnPropertyChanged(nameof(IsProgressIndeterminate));
        OnPropertyChanged(nameof(ProgressLabel));
    }
    public bool HasGameExecutable => ClientValidator.Validate(Config).IsValid;
    /// <summary>
    /// Install is required when the game executable is missing under GameClientRoot or a
    /// pending-install marker exists under ClientRoot. With the marker present, the button reads
    /// "ПРОДОЛЖИТЬ" instead of "УСТАНОВИТЬ".
    /// </summary>
    public bool IsInstallRequired =>
        !File.Exists(Path.Combine(Config.GameClientRoot, Config.GameExecutable)) ||
        File.Exists(Path.Combine(Config.ClientRoot, FullClientInstaller.PendingFile));
    public string PrimaryActionText => IsBusy ? "ПОДОЖДИТЕ" : IsInstallRequired
        ? (File.Exists(Path.Combine(Config.ClientRoot, FullClientInstaller.PendingFile)) ? "ПРОДОЛЖИТЬ" : "УСТАНОВИТЬ")
        : "ИГРАТЬ";
    public bool CanPlay => !IsBusy;
    public bool CanCheckFiles => !IsBusy;

    public MainViewModel(LauncherConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        Config = config;
        // Delay and no-focus setting come from the same load as the profiles and are written
        // straight to the fields, without raising change notices.
        var profiles = LauncherAccountService.LoadSlots(out var delay, out var noFocus);
        _delaySeconds = delay;
        _renderNoFocus = noFocus;

        AccountSlots = new ObservableCollection<AccountSlotViewModel>(
            profiles.Select((profile, index) => new AccountSlotViewModel(index + 1, profile)));
    }

    /// <summary>
    /// Applies one status update. State and the phase byte total are stored before
    /// IsProgressIndeterminate and ProgressLabel are announced, so both read the new values. File
    /// counts come from PckTransfer or are parsed from the message. The download flag then decides
    /// whether the transfer snapshot is updated or cleared, and the detail line is chosen by
    /// priority.
    /// </summary>
    public void ApplyStatus(LauncherStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        State = status.State;
        StatusText = status.Message ?? "";
        _phaseTotalBytes = status.TotalBytes;
        UpdateStatusPresentation(status);
        LauncherActivityLog.Write(status);
        OnPropertyChanged(nameof(ClientVersionText));

        // Progress outside 0 to 100 is clamped, so 130 shows as 100%.
        Progress = Math.Clamp(status.Progress, 0d, 100d);
        OnPropertyChanged(nameof(IsProgressIndeterminate));
        OnPropertyChanged(nameof(ProgressLabel));

        var message = status.Message ?? "";
        // Picks "done/total" counts out of messages. For example, "Проверка 3/10: ..." gives
        // verified 3 and total 10, so 7 files remain.
        var match = Regex.Match(
            message,
            @"(?:\b(?:Repair|Проверка|Check|Download|Загружено)\s+|PCK [^:]+: [^ ]+ )(\d+)/(\d+):",
            RegexOptions.IgnoreCase);
        var verified = 0;
        var totalFiles = 0;
        // Counts from PckTransfer win over the message. Only the parsed branch fills verified and
        // totalFiles, which fileDownload relies on below.
        if (status.PckTransfer is { } pckTransfer)
        {
            FileProgressText = $"{pckTransfer.VerifiedFiles} / {pckTransfer.TotalFiles}";
            RemainingFilesText = (pckTransfer.TotalFiles - pckTransfer.VerifiedFiles).ToString();
        }
        else if (match.Success)
        {
            verified = int.Parse(match.Groups[1].Value);
            totalFiles = int.Parse(match.Groups[2].Value);
            FileProgressText = verified + " / " + totalFiles;
            RemainingFilesText = Math.Max(totalFiles - verified, 0).ToString();
        }
        else
        {
            FileProgressText = "—";
            RemainingFilesText = "—";
        }

        string? currentArchive = status.PckTransfer?.Archive;
        // A new archive, or leaving PCK mode, restarts speed measurement and drops the old mirror
        // switch label, so rates from one archive are not mixed into the next.
        if (_transferArchive != currentArchive)
        {
            _displayRateTracker.Reset();
            _mirrorSwitch = null;
            _transferArchive = currentArchive;
        }

        // A whole-client file download is recognised by the "Загружено " prefix together with a
        // successful count match.
        var fileDownload = match.Success && message.StartsWith("Загружено ", StringComparison.Ordinal);
        // Counts as downloading only while Downloading or updating the launcher, and only while bytes or
        // files remain. For example, 1000 of 1000 bytes with 5 of 5 files is not downloading.
        var isDownloading = (status.State is LauncherState.Downloading or LauncherState.Updating or LauncherState.Applying) &&
            (status.TotalBytes > status.CompletedBytes || (fileDownload && totalFiles > verified));

        if (isDownloading)
        {
            // The tracker is reset when a download starts and again when it stops, so idle time
            // never lowers the measured speed.
            if (!_wasDownloading)
                _displayRateTracker.Reset();

            // Network bytes (or completed bytes if none) plus the bytes still missing. For
            // example, network 600, completed 500 and total 1000 give a total of 600 + 500 = 1100.
            var network = status.NetworkBytes ?? status.CompletedBytes;
            var total = network + Math.Max(0L, status.TotalBytes - status.CompletedBytes);
            _currentTransfer = (network, total, fileDownload ? verified : 0, fileDownload ? totalFiles : 0);
            TransferBytesText = "Загружено: " + FormatBytes(status.CompletedBytes) + " / " + FormatBytes(status.TotalBytes);
            RefreshTransferEstimate();
        }
        else
        {
            _currentTransfer = null;
            TransferBytesText = "Загружено: —";
            TransferSpeedText = "—";
            TransferEtaText = "—";
            if (_wasDownloading)
                _displayRateTracker.Reset();
        }

        // The detail line is chosen in this order: local operation text, PCK size with mirror,
        // file download size with counts, then the plain status text.
        var localOperation = status.LocalOperation;
        if (localOperation is not null)
        {
            TransferDetailsText = localOperation;
        }
        else if (status.PckTransfer is { } pack)
        {
            var current = MirrorLabel(pack.Mirror);
            // A switch is recorded only when the status reports a previous mirror, and it keeps
            // showing until the archive changes.
            if (pack.PreviousMirror is not null)
                _mirrorSwitch = MirrorLabel(pack.PreviousMirror) + " → " + current;
            var details = _mirrorSwitch ?? current;
            var size = FormatBytes(status.CompletedBytes) + " / " + FormatBytes(status.TotalBytes);
            TransferDetailsText = string.IsNullOrEmpty(details)
                ? size
                : size + " · " + details;
        }
        else if (fileDownload && status.State == LauncherState.Downloading)
        {
            TransferDetailsText = $"{FormatBytes(status.CompletedBytes)} / {FormatBytes(status.TotalBytes)} · {verified} / {totalFiles} файлов";
        }
        else
        {
            TransferDetailsText = StatusText;
        }

        // Stored last, so the start and stop checks above compare against the previous call.
        _wasDownloading = isDownloading;
    }

    /// <summary>
    /// Reads only the stored snapshot and does nothing when no download is active. The rate tracker
    /// is updated on every call, even without a new status.
    /// </summary>
    internal void RefreshTransferEstimate()
    {
        // The snapshot is deconstructed into byte and file counts for the rate tracker.
        if (_currentTransfer is not var (bytes, total, verified, totalFiles))
            return;

        var snapshot = _displayRateTracker.Update(bytes, total, verified, totalFiles);
        TransferSpeedText = snapshot.HasSpeed ? FormatSpeed(snapshot.BytesPerSecond) : "—";
        TransferEtaText = snapshot.EstimatedRemaining is { } eta ? FormatEta(eta) : "—";
    }

    /// <summary>
    /// Returns an empty label for a null or non-absolute address. Two known hosts get short names,
    /// and any other host is shown as it is.
    /// </summary>
    private static string MirrorLabel(string? address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
            return "";
        return uri.Host switch
        {
            var host when host.EndsWith(".beget.cloud", StringComparison.OrdinalIgnoreCase) => "Beget",
            "s3.regru.cloud" => "SpaceWeb",
            _ => uri.Host
        };
    }

    /// <summary>
    /// Reads the version file directly, at the same path that ClientVersionStore.Save writes. A
    /// missing or blank file gives "not installed", and any read error gives "not determined".
    /// </summary>
    private string GetInstalledClientVersionLabel()
    {
        try
        {
            var versionPath = Path.Combine(Config.ClientRoot, "element", "userdata", "welrirel", "client-version");

            if (!File.Exists(versionPath))
                return "Клиент: версия не установлена";

            var version = File.ReadAllText(versionPath).Trim();

            if (string.IsNullOrWhiteSpace(version))
                return "Клиент: версия не установлена";

            // The prefix is stripped without regard to case, so "welrirel-1.2" is shown as "Клиент
            // v1.2".
            if (version.StartsWith("welrirel-", StringComparison.OrdinalIgnoreCase))
                version = version["welrirel-".Length..];

            return $"Клиент v{version}";
        }
        catch
        {
            return "Клиент: версия не определена";
        }
    }

    private void UpdateStatusPresentation(LauncherStatus status)
    {
        var message = status.Message ?? "";
        // Versions are captured first, so a message that carries a version shows it in the same
        // update.
        CaptureKnownVersions(message);

        switch (status.State)
        {
            case LauncherState.Ready:
                SetStatusPresentation(
                    "Сервис обновлений доступен",
                    string.IsNullOrWhiteSpace(_knownRemoteVersion)
                        ? "Актуальная версия клиента подтверждена"
                        : $"Актуальная версия клиента: {_knownRemoteVersion}",
                    GetInstalledClientVersionLabel(),
                    "✓", 45, 151, 61);
                break;

            case LauncherState.Checking:
            case LauncherState.DownloadingPck:
                // Message prefixes are checked in order. Anything unmatched falls back to the
                // generic "checking for updates" text, with the second line picked by whether
                // "manifest" appears in the message.
                if (message.StartsWith("PCK ", StringComparison.OrdinalIgnoreCase))
                {
                    SetStatusPresentation(
                        "Обрабатываем PCK...",
                        message,
                        "Проверка и установка архива",
                        "↻", 201, 126, 28);
                }
                else if (message.StartsWith("Обновление ", StringComparison.OrdinalIgnoreCase))
                {
                    SetStatusPresentation(
                        "Доступно обновление",
                        string.IsNullOrWhiteSpace(_knownRemoteVersion)
                            ? "Обнаружена новая версия клиента"
                            : $"Новая версия клиента: {_knownRemoteVersion}",
                        "Подготовка к обновлению...",
                        "↑", 207, 132, 25);
                }
                else if (message.StartsWith("Установка версии ", StringComparison.OrdinalIgnoreCase))
                {
                    SetStatusPresentation(
                        "Требуется установка клиента",
                        string.IsNullOrWhiteSpace(_knownRemoteVersion)
                            ? "Получена актуальная версия"
                            : $"Актуальная версия: {_knownRemoteVersion}",
                        "Подготовка файлов клиента...",
                        "↑", 207, 132, 25);
                }
                else
                {
                    SetStatusPresentation(
                        "Проверяем обновления...",
                        message.Contains("manifest", StringComparison.OrdinalIgnoreCase)
                            ? "Получаем manifest обновления"
                            : "Получаем актуальную версию",
                        "Проверяем состояние клиента",
                        "↻", 201, 126, 28);
                }
                break;

            case LauncherState.Downloading:
                // The headline depends first on whether a local operation runs, then on the
                // whole-client download prefix, and otherwise shows an update download.
                SetStatusPresentation(
                    status.LocalOperation is not null ? "Собираем архивы..." : message.StartsWith("Загружено ", StringComparison.Ordinal) ? "Скачиваем полный клиент..." : "Загружаем обновление...",
                    string.IsNullOrWhiteSpace(_knownRemoteVersion)
                        ? "Получаем новую версию клиента"
                        : $"Версия клиента: {_knownRemoteVersion}",
                    "Загрузка файлов клиента",
                    "↓", 205, 122, 24);
                break;

            case LauncherState.CheckingFiles:
                SetStatusPresentation(
                    "Проверяем файлы клиента...",
                    "Сверяем содержимое с manifest",
                    "Исправляем обнаруженные отличия",
                    "↻", 190, 124, 32);
                break;

            case LauncherState.Updating:
            case LauncherState.Applying:
                SetStatusPresentation(
                    "Обновляем Launcher...",
                    "Получаем новую версию Launcher",
                    "Не закрывайте программу",
                    "↓", 198, 125, 28);
                break;

            case LauncherState.Launching:
                SetStatusPresentation(
                    "Вход в игру",
                    message,
                    "Запуск игрового клиента",
                    "✓", 66, 143, 64);
                break;

            case LauncherState.Error:
                SetStatusPresentation(
                    "Не удалось выполнить проверку",
                    "Проверка завершилась ошибкой",
                    "Подробности указаны ниже",
                    "!", 197, 55, 46);
                break;

            default:
                SetStatusPresentation(
                    "Готов к проверке",
                    "Игровой клиент найден",
                    "Ожидаем проверку обновлений",
                    "•", 166, 111, 48);
                break;
        }
    }

    /// <summary>
    /// A new brush is built on every call, so StatusAccentBrush always changes reference and always
    /// raises a notice, even for the same color.
    /// </summary>
    private void SetStatusPresentation(
        string headline,
        string line1,
        string line2,
        string glyph,
        byte red,
        byte green,
        byte blue)
    {
        StatusHeadline = headline;
        StatusLine1 = line1;
        StatusLine2 = line2;
        StatusIndicatorGlyph = glyph;
        StatusAccentBrush = new SolidColorBrush(Color.FromRgb(red, green, blue));
    }

    /// <summary>
    /// Tries three anchored patterns in order and leaves both fields untouched if none matches. For
    /// example, "Обновление 1.0 → 1.1..." sets local to 1.0 and remote to 1.1. An install message
    /// clears the local version, and an up-to-date message sets both to the same value.
    /// </summary>
    private void CaptureKnownVersions(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        var uptodate = Regex.Match(
            message,
            @"^Клиент актуален\.\s*Версия:\s*(.+)$",
            RegexOptions.IgnoreCase);

        if (uptodate.Success)
        {
            var version = uptodate.Groups[1].Value.Trim();
            _knownLocalVersion = version;
            _knownRemoteVersion = version;
            return;
        }

        var update = Regex.Match(
            message,
            @"^Обновление\s+(.+?)\s+→\s+(.+?)\.\.\.$",
            RegexOptions.IgnoreCase);

        if (update.Success)
        {
            _knownLocalVersion = update.Groups[1].Value.Trim();
            _knownRemoteVersion = update.Groups[2].Value.Trim();
            return;
        }

        var install = Regex.Match(
            message,
            @"^Установка версии\s+(.+?)\.\.\.$",
            RegexOptions.IgnoreCase);

        if (install.Success)
        {
            _knownLocalVersion = null;
            _knownRemoteVersion = install.Groups[1].Value.Trim();
        }
    }

    /// <summary>
    /// Uses binary units. For example, 1,572,864 bytes is 1,572,864 / 1,048,576 = 1.5, shown as
    /// "1.5 MB". Anything under 1024 is shown as whole bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824.0)
            return $"{bytes / 1_073_741_824.0:0.00} GB";
        if (bytes >= 1_048_576.0)
            return $"{bytes / 1_048_576.0:0.0} MB";
        if (bytes >= 1024.0)
            return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Uses the same binary thresholds as FormatBytes, with one decimal place above bytes.
    /// </summary>
    private static string FormatSpeed(double value)
    {
        if (value >= 1_073_741_824.0)
            return $"{value / 1_073_741_824.0:0.0} GB/s";
        if (value >= 1_048_576.0)
            return $"{value / 1_048_576.0:0.0} МБ/с";
        if (value >= 1024.0)
            return $"{value / 1024.0:0.0} КБ/с";
        return $"{value:0} Б/с";
    }

    /// <summary>
    /// Negative ETAs count as zero. For example, 3725 seconds is "1 ч 2 мин", 75 seconds is "1 мин
    /// 15 сек", and under one second is "&lt; 1 сек".
    /// </summary>
    private static string FormatEta(TimeSpan eta)
    {
        if (eta < TimeSpan.Zero)
            eta = TimeSpan.Zero;
        if (eta < TimeSpan.FromSeconds(1))
            return "< 1 сек";

        if (eta.TotalHours >= 1)
            return $"{(int)eta.TotalHours} ч {eta.Minutes} мин";

        if (eta.TotalMinutes >= 1)
            return $"{eta.Minutes} мин {eta.Seconds} сек";

        return $"{Math.Max(0, eta.Seconds)} сек";
    }

    public void SaveAccountSettings()
    {
        // Every slot is saved, including empty and disabled ones, with trimming applied by
        // ToProfile.
        LauncherAccountService.Save(AccountSlots.Select(slot => slot.ToProfile()).ToArray(), DelaySeconds, RenderNoFocus);
    }

    public MultiLaunchOptions CreateLaunchOptions()
    {
        // Uses the current slot values and settings without saving them first.
        return LauncherAccountService.CreateLaunchOptions(
            AccountSlots.Select(slot => slot.ToProfile()).ToArray(),
            DelaySeconds,
            RenderNoFocus);
    }
}
