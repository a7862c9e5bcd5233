/*
 * Decides whether an update is needed by validating the manifest and comparing the installed
 * version with the offered one.
 */
namespace Launcher.SelfUpdate;

public static class LauncherUpdatePlanner
{
    public static LauncherUpdateDecision Evaluate(
        string currentVersion,
        LauncherUpdateManifest manifest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentVersion);
        ArgumentNullException.ThrowIfNull(manifest);

        LauncherUpdateManifestLoader.Validate(manifest);

        if (!Version.TryParse(currentVersion, out Version? current) || current is null)
        {
            throw new InvalidDataException("Текущая версия Launcher имеет некорректный формат.");
        }

        Version target = Version.Parse(manifest.Version);
        // Only a strictly newer target flags an update: current 1.4.0 and target 1.4.0 give false,
        // while target 1.5.0 gives true.
        return new LauncherUpdateDecision(target > current, current, target, manifest);
    }
}
