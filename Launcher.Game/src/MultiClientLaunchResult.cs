/*
 * Carries the started clients and the delay that separated their starts.
 */
namespace Launcher.Game;

public sealed record MultiClientLaunchResult(
    IReadOnlyList<GameLaunchResult> Processes,
    int DelaySeconds)
{
    public int ProcessCount => Processes.Count;
}
