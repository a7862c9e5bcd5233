/*
 * Maps progress of successive update steps into slices of one 0–100 bar and never lets the shown
 * value go down.
 */
using Launcher.Core;

namespace Launcher.UI.Services;

internal sealed class UpdateProgress
{
    private readonly object _gate = new();
    private Action<LauncherStatus> _report;
    private double _displayed;
    private double _activeStart;

    public UpdateProgress(Action<LauncherStatus> report) => _report = report;

    /// <summary>
    /// Range(40, 60) turns a status of 50 into 50 overall. Once a later start has reported,
    /// callbacks from ranges that start earlier are ignored.
    /// </summary>
    public Action<LauncherStatus> Range(double start, double end) => status =>
    {
        lock (_gate)
        {
            if (start < _activeStart)
                return;
            _activeStart = start;
            var absolute = start + (end - start) * Math.Clamp(status.Progress, 0d, 100d) / 100d;
            _displayed = Math.Max(_displayed, absolute);
            _report(status with { Progress = _displayed });
        }
    };
}
