/*
 * Identifies one started client process, its executable and working directory.
 */
namespace Launcher.Game;

public sealed record GameLaunchResult(
    int ProcessId,
    string ExecutablePath,
    string WorkingDirectory
);
