/*
 * The main launcher window, bound to MainViewModel. It loads the configuration, the UI preset and
 * the view model, then on load checks for a launcher update and checks the client unless it still
 * has to be installed. Every file operation, the game start included, runs through one
 * LauncherOperationGate, whose running state drives the view model and which the cancel button
 * and closing stop. Each client check creates its LauncherCoordinator with the gate's report and
 * a security pipeline holding the client integrity check. Errors become an Error status and a
 * WelrirelMessageBox.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Launcher.Core;
using Launcher.Game;
using Launcher.Security;
using Launcher.UI.Services;
using Launcher.UI.ViewModels;

namespace Launcher.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor and passed unchanged to every operation, coordinator and
    /// settings dialog.
    /// </summary>
    private readonly LauncherConfig _config;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// The single gate that every file operation and the game start pass through; its
    /// RunningChanged event and IsRunning value drive the busy state and the closing prompt.
    /// </summary>
    private readonly LauncherOperationGate _gate = new();
    /// <summary>
    /// Started in the constructor; each one-second tick on the dispatcher asks the view model to
    /// refresh its transfer estimate.
    /// </summary>
    private readonly DispatcherTimer _transferTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private LauncherUiPreset _preset;
    /// <summary>
    /// Set when closing must not be questioned again: after a launcher update has started, or after
    /// the user agreed to stop a running operation.
    /// </summary>
    private bool _closeConfirmed;

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowCornerHelper.Apply(this);
        _config = LauncherConfigurationSource.Load();
        _preset = LauncherUiSettingsStore.LoadOrDetect();
        ApplyPreset(_preset);
        _viewModel = new MainViewModel(_config);
        DataContext = _viewModel;
        // The gate's event is applied through Dispatcher.Invoke, so the busy flag changes on the
        // UI thread and the raising thread waits until it has.
        _gate.RunningChanged += running => Dispatcher.Invoke(() => _viewModel.SetFileOperationRunning(running));
        _transferTimer.Tick += (_, _) => _viewModel.RefreshTransferEstimate();
        _transferTimer.Start();
        Loaded += Window_Loaded;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Written inside the delegate the gate runs. If the update check throws, it stays false,
        // the error is shown and the client check below still runs.
        var updateStarted = false;
        await RunOperationAsync(async (report, token) =>
            updateStarted = await LauncherSelfUpdateService.TryStartAsync(_config, report, token));
        if (updateStarted)
        {
            // Marking the close as confirmed keeps Window_Closing from questioning the shutdown.
            _closeConfirmed = true;
            Application.Current.Shutdown();
            return;
        }

        // A client that still needs installing is not checked here, because the primary button
        // installs it. This automatic check passes false, unlike the forced check in
        // CheckFilesButton_Click.
        if (!_viewModel.IsInstallRequired)
            await RunOperationAsync((report, token) => CreateCoordinator(report).RunAsync(false, token));
    }

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsInstallRequired)
        {
            await RunOperationAsync((report, token) => FullClientInstaller.InstallConfiguredAsync(_config, report, token));
            return;
        }

        await RunOperationAsync(async (report, token) =>
        {
            // Account settings are saved before the options are built, so the stored file matches
            // what is launched even if the start then fails.
            _viewModel.SaveAccountSettings();
            var options = _viewModel.CreateLaunchOptions();
            // This Progress<string> is created on the UI thread, so it posts each admission
            // message back there as a Launching status.
            var admission = new Progress<string>(message => report(new LauncherStatus(LauncherState.Launching, message)));
            var result = await MultiClientLauncher.StartAsync(_config, options, token, admission);
            LauncherGuardStarter.Start(result);
            report(new LauncherStatus(LauncherState.Launching, $"Запущено клиентов: {result.ProcessCount}.", 100));
        });
    }

    private async void CheckFilesButton_Click(object sender, RoutedEventArgs e) =>
        await RunOperationAsync((report, token) => CreateCoordinator(report).RunAsync(forceFullCheck: true, token));

    private async void GuildIconsButton_Click(object sender, RoutedEventArgs e) =>
        await RunOperationAsync((report, token) => CreateCoordinator(report).UpdateGuildIconsAsync(token));

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow(_viewModel.DelaySeconds, _viewModel.RenderNoFocus, _preset, _config.GameClientRoot)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        // Account settings are saved before the preset, so a failure while saving them leaves the
        // old preset in place and shows the error.
        try
        {
            _viewModel.DelaySeconds = dialog.DelaySeconds;
            _viewModel.RenderNoFocus = dialog.RenderNoFocus;
            _viewModel.SaveAccountSettings();
            _preset = dialog.UiPreset;
            LauncherUiSettingsStore.Save(_preset);
            ApplyPreset(_preset);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => _gate.Cancel();

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is down, since WPF throws otherwise.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeConfirmed || !_gate.IsRunning)
            return;

        // Cancel has to be set before the first await, because WPF reads it when the handler
        // returns. The window then closes itself later by calling Close again.
        e.Cancel = true;
        if (WelrirelMessageBox.Show(
                this,
                "Операция ещё выполняется. Остановить её и закрыть лаунчер?",
                "Выход",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Once the gate has stopped, _closeConfirmed lets the second Close pass the first check of
        // this handler.
        await _gate.StopAsync();
        _closeConfirmed = true;
        Close();
    }

    private LauncherCoordinator CreateCoordinator(Action<LauncherStatus> report) =>
        new(_config, report, new LauncherSecurityPipeline([new ClientIntegritySecurityCheck()]));

    private async Task RunOperationAsync(Func<Action<LauncherStatus>, CancellationToken, Task> operation)
    {
        try
        {
            // Report is handed to the gate as the status sink. Cancellation becomes an Idle status
            // without a dialog, while any other exception goes to ShowError.
            await _gate.RunAsync(operation, Report);
        }
        catch (OperationCanceledException)
        {
            _viewModel.ApplyStatus(new LauncherStatus(LauncherState.Idle, "Операция отменена."));
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    private void Report(LauncherStatus status)
    {
        // Statuses may arrive from any thread. Off the UI thread they are posted with BeginInvoke,
        // so the reporting thread does not wait for the view model.
        if (Dispatcher.CheckAccess())
            _viewModel.ApplyStatus(status);
        else
            Dispatcher.BeginInvoke(() => _viewModel.ApplyStatus(status));
    }

    private void ShowError(Exception exception)
    {
        // Only a LauncherOperationException with an empty message is mapped from its Error value.
        // For example, UpdateCanceled gives its fixed text and an unlisted value shows its enum
        // name, while any other exception shows its own Message.
        var message = exception is LauncherOperationException { Message.Length: 0 } operation
            ? operation.Error switch
            {
                LauncherError.UpdateCheckFailed => "Не удалось проверить или загрузить обновление лаунчера.",
                LauncherError.UpdateCanceled => "Обновление лаунчера отменено.",
                _ => operation.Error.ToString()
            }
            : exception.Message;
        _viewModel.ApplyStatus(new LauncherStatus(LauncherState.Error, message));
        WelrirelMessageBox.Show(this, message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>The window sizes that LauncherUiSettingsStore.CanFit names for each preset.</summary>
    private void ApplyPreset(LauncherUiPreset preset)
    {
        (Width, Height) = preset switch
        {
            LauncherUiPreset.P1440 => (1100d, 773d),
            LauncherUiPreset.P1080 => (960d, 696d),
            _ => (800d, 576d)
        };
    }
}
