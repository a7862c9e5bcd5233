/*
 * Starts the guard executable from the launcher's own folder and returns the guard's process ID.
 * Each distinct game client process ID is passed to it as its own "--pid" argument pair, with no
 * shell and no window.
 */
using System.Diagnostics;

namespace Launcher.UI.Services;

public static class LauncherGuardStarter
{
    public static int Start(Launcher.Game.MultiClientLaunchResult launchResult)
    {
        ArgumentNullException.ThrowIfNull(launchResult);
        // Distinct drops repeated IDs, so two clients that report the same process produce only
        // one --pid pair.
        int[] pids = launchResult.Processes
            .Select(static process => process.ProcessId)
            .Distinct()
            .ToArray();
        if (pids.Length == 0)
        {
            throw new InvalidOperationException("Guard не получил PID игровых клиентов.");
        }

        string guardPath = Path.Combine(AppContext.BaseDirectory, "Launcher.Guard.exe");
        if (!File.Exists(guardPath))
        {
            throw new FileNotFoundException("Launcher.Guard.exe не найден.", guardPath);
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = guardPath,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (int pid in pids)
        {
            startInfo.ArgumentList.Add("--pid");
            startInfo.ArgumentList.Add(pid.ToString());
        }

        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить Launcher.Guard.");
        // Disposing the Process object only releases this handle, so the guard keeps running after
        // the method returns.
        return process.Id;
    }
}
