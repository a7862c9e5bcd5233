/*
 * Starts the game executable once ClientValidator approves the configuration, passing arguments
 * from ElementArgumentsBuilder and using the executable's folder as the working directory. Any
 * validation failure, missing file or failed start is thrown as an exception rather than returned.
 * After the process starts, its id and the renderNoFocus flag are passed to
 * BackgroundFpsRuntimePatcher.TryApplyConfigured before the result is returned.
 */
using Launcher.Core;
using System.Diagnostics;

namespace Launcher.Game;

public static class GameLauncher
{
    public static GameLaunchResult Start(LauncherConfig config)
    {
        // Starts without account login and without rendernofocus.
        return Start(config, null, false);
    }

    public static GameLaunchResult Start(
        LauncherConfig config,
        GameAccountProfile? account,
        bool renderNoFocus)
    {
        ArgumentNullException.ThrowIfNull(config);

        var validation = ClientValidator.Validate(config);

        if (!validation.IsValid)
        {
            throw new InvalidOperationException(
                validation.ErrorMessage ?? "Игровой клиент не прошёл проверку перед запуском.");
        }

        var executablePath = validation.GameExecutablePath;

        // Re-checks the file just before starting, since it may have changed after validation.
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            throw new FileNotFoundException(
                "Игровой EXE не найден.",
                executablePath);
        }

        var workingDirectory = Path.GetDirectoryName(executablePath)
            ?? throw new InvalidOperationException(
                "Не удалось определить рабочую папку игры.");

        // A null GameArguments becomes empty; credential errors from the builder are thrown here,
        // before any process starts.
        var argumentsValue = ElementArgumentsBuilder.Build(
            config.GameArguments ?? string.Empty,
            account,
            renderNoFocus);

        var processInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = workingDirectory,
            Arguments = argumentsValue,
            UseShellExecute = false
        };

        // With UseShellExecute false the file is run directly as a process, not through the shell.
        using var process = Process.Start(processInfo);

        if (process is null)
        {
            throw new InvalidOperationException(
                "Windows не удалось запустить игровой процесс.");
        }

        BackgroundFpsRuntimePatcher.TryApplyConfigured(process.Id, renderNoFocus);
        return new GameLaunchResult(process.Id, executablePath, workingDirectory);
    }
}
