/*
 * Lets only one file operation run at a time. RunAsync marks the gate busy, runs the operation
 * with a cancellation source linked to the caller's token and forwards its status reports. A
 * finally block then clears the state. The generation counter is bumped when a run starts and
 * again when it ends, so a report callback captured by a finished run stops forwarding. StopAsync
 * cancels the current run and waits for it, swallowing whatever it throws.
 */
using Launcher.Core;

namespace Launcher.UI.Services;

public sealed class LauncherOperationGate
{
    private CancellationTokenSource? _cancellation;
    private Task? _current;
    private long _generation;

    public bool IsRunning { get; private set; }
    public event Action<bool>? RunningChanged;

    public Task RunAsync(
        Func<Action<LauncherStatus>, CancellationToken, Task> operation,
        Action<LauncherStatus> report,
        CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("Операция с файлами уже выполняется.");
        }

        CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        long generation = ++_generation;
        _cancellation = cancellation;
        IsRunning = true;
        RunningChanged?.Invoke(true);
        _current = ExecuteAsync();
        return _current;

        async Task ExecuteAsync()
        {
            // Yield hands control back at once, so RunAsync stores and returns the task before the
            // operation's first synchronous part runs.
            await Task.Yield();
            try
            {
                await operation(
                    status =>
                    {
                        if (generation == _generation && IsRunning && !cancellation.IsCancellationRequested)
                        {
                            report(status);
                        }
                    },
                    cancellation.Token);
            }
            finally
            {
                // After this bump the captured generation no longer equals _generation, so any
                // late report from this run is dropped.
                _generation++;
                _cancellation = null;
                IsRunning = false;
                cancellation.Dispose();
                RunningChanged?.Invoke(false);
            }
        }
    }

    public void Cancel() => _cancellation?.Cancel();

    public async Task StopAsync()
    {
        Task? current = _current;
        Cancel();
        if (current is null)
        {
            return;
        }
        try
        {
            await current;
        }
        catch (Exception)
        {
        }
    }
}
