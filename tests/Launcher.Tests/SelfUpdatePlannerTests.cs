/*
 * Tests the self-update planner's version comparison and the manifest validator, using a helper
 * whose defaults form a valid manifest so that each case changes exactly one field.
 */
using Launcher.SelfUpdate;

namespace Launcher.Tests;

public sealed class SelfUpdatePlannerTests
{
    /// <summary>
    /// The default hash is 64 hex characters, the shape a SHA-256 string has; sha "abc" below
    /// breaks that shape.
    /// </summary>
    private static LauncherUpdateManifest Manifest(string version = "1.5.0", string entry = "Welrirel.exe", string url = "https://example.invalid/Welrirel.exe", long size = 10, string? sha = null) =>
        new() { Version = version, EntryExecutable = entry, PackageUrl = url, Size = size, Sha256 = sha ?? new string('a', 64) };

    [Fact]
    public void PlannerOffersOnlyANewerVersion()
    {
        var decision = LauncherUpdatePlanner.Evaluate("1.4.0", Manifest());
        Assert.True(decision.IsUpdateAvailable);
        Assert.Equal(new Version(1, 5, 0), decision.LatestVersion);
        // An equal version is not offered, so an update needs a strictly newer version.
        Assert.False(LauncherUpdatePlanner.Evaluate("1.5.0", Manifest()).IsUpdateAvailable);
        // A current version that cannot be parsed is an error, not a "no update" answer.
        Assert.Throws<InvalidDataException>(() => LauncherUpdatePlanner.Evaluate("x", Manifest()));
    }

    [Fact]
    public void ManifestValidationRefusesEachBadField()
    {
        Assert.Throws<InvalidDataException>(() => LauncherUpdateManifestLoader.Validate(Manifest(version: "new")));
        // The entry executable may not contain a parent-folder segment.
        Assert.Throws<InvalidDataException>(() => LauncherUpdateManifestLoader.Validate(Manifest(entry: "../Welrirel.exe")));
        // A non-HTTP scheme for the package address is refused.
        Assert.Throws<InvalidDataException>(() => LauncherUpdateManifestLoader.Validate(Manifest(url: "ftp://example.invalid/x")));
        Assert.Throws<InvalidDataException>(() => LauncherUpdateManifestLoader.Validate(Manifest(size: 0)));
        Assert.Throws<InvalidDataException>(() => LauncherUpdateManifestLoader.Validate(Manifest(sha: "abc")));
    }
}
