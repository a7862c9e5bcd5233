/*
 * Exercises the game and security pieces of the launcher against temporary directories. The areas
 * covered are file checking and repair plans, argument building, executable validation and start,
 * multi-client option checks, the admission countdown, the account capacity rules and the security
 * pipeline. A separate class checks the FPS and settings preference stores.
 */
using Launcher.Core;
using Launcher.Game;
using Launcher.Security;
using Welrirel.Admission;

namespace Launcher.Tests;

public sealed class GameTests
{
    /// <summary>
    /// Each manifest entry takes its size and hash from the given bytes, so the checker compares
    /// disk contents against exactly that data.
    /// </summary>
    private static ClientManifest Manifest(params (string Path, byte[] Data)[] files) => new()
    {
        Version = "1.0",
        Files = files.Select(file => new ClientManifestFile { Path = file.Path, Size = file.Data.Length, Sha256 = Data.Sha(file.Data) }).ToArray()
    };

    [Fact]
    public async Task FileCheckSortsFilesAndRepairPlanListsTheBadOnes()
    {
        using var dir = new TempDir();
        // ok is written intact, sized is cut to 10 of its 50 bytes, and hashed keeps 60 bytes but
        // gets different content. missing is never written, giving one file per category.
        byte[] ok = Data.Bytes(100, 1), sized = Data.Bytes(50, 2), hashed = Data.Bytes(60, 3), missing = Data.Bytes(70, 4);
        dir.Write("a/ok.bin", ok);
        dir.Write("a/sized.bin", sized[..10]);
        dir.Write("a/hashed.bin", Data.Bytes(60, 9));
        var manifest = Manifest(("a/ok.bin", ok), ("a/sized.bin", sized), ("a/hashed.bin", hashed), ("a/missing.bin", missing));

        var summary = await ClientFileChecker.CheckAsync(dir.Path, manifest);
        // Four files give one Ok and one each of Missing, SizeMismatch and HashMismatch, so the
        // summary is not valid.
        Assert.Equal((4, 1, 1, 1, 1, false), (summary.Total, summary.Ok, summary.Missing, summary.SizeMismatch, summary.HashMismatch, summary.IsValid));

        var plan = RepairPlanBuilder.Build(manifest, summary);
        // The plan keeps manifest order and leaves out the good file. TotalBytes uses manifest
        // sizes: 50 + 60 + 70 = 180, even though 10 bytes of sized are already on disk.
        Assert.Equal(["a/sized.bin", "a/hashed.bin", "a/missing.bin"], plan.Files.Select(file => file.RelativePath));
        Assert.Equal(sized.Length + hashed.Length + missing.Length, plan.TotalBytes);

        var escaping = Manifest(("../outside.bin", ok));
        // A manifest path leaving the root throws instead of being counted as missing.
        await Assert.ThrowsAsync<InvalidDataException>(() => ClientFileChecker.CheckAsync(dir.Path, escaping));
    }

    [Fact]
    public void ArgumentsCarryAccountAndRenderFlag()
    {
        var account = new GameAccountProfile { UserName = "bob", Password = "x1" };
        // The base arguments " -w " are trimmed, the credentials follow as user: and pwd:, and
        // rendernofocus is added when the flag is true.
        Assert.Equal("-w user:bob pwd:x1 rendernofocus", ElementArgumentsBuilder.Build(" -w ", account, true));
        // An empty account adds nothing. A user name without a password, or one containing a
        // space, throws.
        Assert.Equal("", ElementArgumentsBuilder.Build("", new GameAccountProfile(), false));
        Assert.Throws<InvalidOperationException>(() => ElementArgumentsBuilder.Build("", new GameAccountProfile { UserName = "bob" }, false));
        Assert.Throws<InvalidOperationException>(() => ElementArgumentsBuilder.Build("", new GameAccountProfile { UserName = "b b", Password = "x" }, false));
    }

    [Fact]
    public void ClientValidatorRefusesMissingAndEscapingExecutables()
    {
        using var dir = new TempDir();
        dir.Write("element/client.exe", "exe");
        Assert.True(ClientValidator.Validate(new LauncherConfig { ClientRoot = dir.Path, GameExecutable = "element/client.exe" }).IsValid);

        var missing = ClientValidator.Validate(new LauncherConfig { ClientRoot = dir.Path, GameExecutable = "element/none.exe" });
        Assert.False(missing.IsValid);
        // A missing executable is not valid but carries no ErrorMessage. An escaping path, an
        // absolute path or an empty config does set one.
        Assert.Null(missing.ErrorMessage);
        Assert.NotNull(ClientValidator.Validate(new LauncherConfig { ClientRoot = dir.Path, GameExecutable = "../x.exe" }).ErrorMessage);
        Assert.NotNull(ClientValidator.Validate(new LauncherConfig { ClientRoot = dir.Path, GameExecutable = "/bin/sh" }).ErrorMessage);
        Assert.NotNull(ClientValidator.Validate(new LauncherConfig()).ErrorMessage);
    }

    [Fact]
    public async Task GameLauncherStartsTheExecutableWithItsArguments()
    {
        using var dir = new TempDir();
        string output = dir["args.txt"];
        // The script writes its own arguments to args.txt, so the test can see exactly what the
        // launcher passed.
        string script = dir.Write("game/run.sh", $"#!/bin/sh\necho \"$@\" > '{output}'\n");
        // File.SetUnixFileMode is not supported on Windows, so this test needs a Unix host.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var config = new LauncherConfig { ClientRoot = dir.Path, GameExecutable = "game/run.sh", GameArguments = "-w" };

        var result = GameLauncher.Start(config, new GameAccountProfile { UserName = "bob", Password = "pw" }, true);

        // The working directory is the executable's own folder, not the client root.
        Assert.Equal(dir["game"], result.WorkingDirectory);
        // The process runs on its own, so this polls up to 100 × 50 ms = 5 s until echo's trailing
        // newline shows the line is complete.
        for (int wait = 0; wait < 100 && !(File.Exists(output) && File.ReadAllText(output).EndsWith('\n')); wait++)
            await Task.Delay(50);
        Assert.Equal("-w user:bob pwd:pw rendernofocus", File.ReadAllText(output).Trim());
        Assert.Throws<InvalidOperationException>(() => GameLauncher.Start(new LauncherConfig { ClientRoot = dir.Path, GameExecutable = "game/none.sh" }));
    }

    [Fact]
    public async Task MultiClientLauncherRefusesBadOptionsBeforeAdmission()
    {
        var config = new LauncherConfig { GameExecutable = "element/client.exe" };
        GameAccountProfile Account(string name) => new() { Name = name, UserName = name, Password = "pw" };

        // Each case throws at once: 9 seconds is out of range, four accounts are too many, and an
        // account with a user name but no password is refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            MultiClientLauncher.StartAsync(config, new MultiLaunchOptions { DelaySeconds = 9 }));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            MultiClientLauncher.StartAsync(config, new MultiLaunchOptions { Accounts = [Account("a"), Account("b"), Account("c"), Account("d")] }));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            MultiClientLauncher.StartAsync(config, new MultiLaunchOptions { Accounts = [new GameAccountProfile { Name = "half", UserName = "x" }] }));
    }

    [Fact]
    public void AdmissionCountdownFollowsTheServerDeadline()
    {
        // The clock reads the local variable now, so assigning to now moves the countdown's time.
        double now = 5;
        var countdown = new AdmissionCountdown(() => now);
        // Remaining time is deadline minus server time, 130 − 100 = 30, shown as 00:30.
        countdown.Apply(new AdmissionReply(false, "login_cooldown", 2, 100, 130));
        Assert.Equal(30, countdown.RemainingSeconds);
        Assert.False(countdown.CanRequestLogin);
        Assert.Contains("00:30", countdown.Message);

        now = 10;
        // A fresh reply restarts from server time: 130 − 106 = 24, whatever the local clock says.
        // At local 40, 30 s have passed since the reply at 10, beyond the 24 left, so login is
        // allowed.
        countdown.Apply(new AdmissionReply(false, "login_cooldown", 2, 106, 130));
        Assert.Equal(24, countdown.RemainingSeconds);
        now = 40;
        Assert.True(countdown.CanRequestLogin);

        // An active count of 11 is refused with ArgumentException, while 3 is accepted and shown
        // as 3/10.
        Assert.Throws<ArgumentException>(() => countdown.Apply(new AdmissionReply(true, "", 11, 0, null)));
        countdown.Apply(new AdmissionReply(true, "", 3, 200, null));
        Assert.Equal("Доступен вход. Активно окон: 3/10.", countdown.Message);
    }

    [Fact]
    public void CapacityPolicyKeepsThreeCredentialedAccountsEnabled()
    {
        // Five profiles share a password, and the second has an empty user name.
        var profiles = Enumerable.Range(1, 5)
            .Select(index => new GameAccountProfile { Name = "a" + index, UserName = index == 2 ? "" : "u" + index, Password = "p" })
            .ToArray();

        var normalized = AccountCapacityPolicy.NormalizeSelection(profiles);
        // The second profile lacks credentials and is disabled. The first three credentialed
        // profiles (1, 3, 4) stay enabled, and the fifth is disabled. ValidateCount refuses 4 as
        // too many and −1 as out of range.
        Assert.Equal([true, false, true, true, false], normalized.Select(profile => profile.Enabled));
        Assert.Throws<InvalidOperationException>(() => AccountCapacityPolicy.ValidateCount(4));
        Assert.Throws<ArgumentOutOfRangeException>(() => AccountCapacityPolicy.ValidateCount(-1));
    }

    [Fact]
    public async Task SecurityPipelineStopsAtTheClientIntegrityBlock()
    {
        using var dir = new TempDir();
        // With two identical integrity checks, the first blocks when the executable is absent and
        // the run stops with one result. Once the file exists, both run.
        var pipeline = new LauncherSecurityPipeline([new ClientIntegritySecurityCheck(), new ClientIntegritySecurityCheck()]);
        var missing = new LauncherConfig { ClientRoot = dir.Path, GameExecutable = "element/client.exe" };

        var blocked = await pipeline.RunAsync(new SecurityCheckContext(missing, dir.Path));
        Assert.True(blocked.ShouldBlockLaunch);
        Assert.Single(blocked.Results);
        Assert.Equal(SecurityCheckCategory.ClientIntegrity, Assert.Single(blocked.Findings).Category);

        dir.Write("element/client.exe", "exe");
        var passed = await pipeline.RunAsync(new SecurityCheckContext(missing, dir.Path));
        Assert.False(passed.ShouldBlockLaunch);
        Assert.Equal(2, passed.Results.Count);
    }
}

[Collection("LocalAppData")]
public sealed class PreferenceStoreTests
{
    [Fact]
    public void StoresKeepSupportedValuesAndRefuseOthers()
    {
        ActiveFpsPreferenceStore.Save(144);
        BackgroundFpsPreferenceStore.Save(15);
        GameSettingsApplyPreferenceStore.Save(true);
        Assert.Equal((144, 15, true), (ActiveFpsPreferenceStore.Load(), BackgroundFpsPreferenceStore.Load(), GameSettingsApplyPreferenceStore.Load()));
        // With 144 and 15 saved the patcher reports applied. After both are reset to 0 it returns
        // false, and 50 and 10 are refused as unsupported.
        Assert.True(BackgroundFpsRuntimePatcher.TryApplyConfigured(1234, renderNoFocus: false));

        Assert.Throws<ArgumentOutOfRangeException>(() => ActiveFpsPreferenceStore.Save(50));
        Assert.Throws<ArgumentOutOfRangeException>(() => BackgroundFpsPreferenceStore.Save(10));
        ActiveFpsPreferenceStore.Save(0);
        BackgroundFpsPreferenceStore.Save(0);
        GameSettingsApplyPreferenceStore.Save(false);
        Assert.Equal((0, 0, false), (ActiveFpsPreferenceStore.Load(), BackgroundFpsPreferenceStore.Load(), GameSettingsApplyPreferenceStore.Load()));
        Assert.False(BackgroundFpsRuntimePatcher.TryApplyConfigured(1234, renderNoFocus: false));
    }
}
