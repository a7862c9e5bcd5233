/*
 * Appends each new status line to %LOCALAPPDATA%/Welrirel/Launcher/launcher.log. A status with the
 * same state and message as the one before it (a progress tick) is not written again, and a
 * failure to write never reaches the caller.
 */
using Launcher.Core;

namespace Launcher.UI.Services;

public static class LauncherActivityLog
{
    private static readonly object Gate = new();
    private static (LauncherState, string)? _last;

    public static void Write(LauncherStatus status)
    {
        lock (Gate)
        {
            if (_last == (status.State, status.Message))
                return;
            _last = (status.State, status.Message);
            try
            {
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welrirel", "Launcher", "launcher.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:O} {status.State} {status.Message}{Environment.NewLine}");
            }
            catch
            {
                // Журнал не должен мешать работе лаунчера.
            }
        }
    }
}
