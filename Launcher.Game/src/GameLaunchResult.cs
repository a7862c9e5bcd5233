/*
 * Identifies one started client process, its executable and working directory.
 */
using System.Text.Json.Serialization;

namespace Launcher.Game;

public sealed record GameLaunchResult(
    int ProcessId,
    string ExecutablePath,
    string WorkingDirectory
);
