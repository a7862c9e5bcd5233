/*
 * Checks the launcher's UI services against real per-user stores: account slots and launch
 * options, the activity log, and the game client's settings file. The account tests share the
 * LocalAppData collection, so they run one at a time against the temporary XDG_DATA_HOME set at
 * module start. The settings tests each use their own throwaway folder.
 */
using Launcher.Core;
using Launcher.Game;
using Launcher.UI.Services;

namespace Launcher.Tests;

[Collection("LocalAppData")]
public sealed class AccountServiceTests
{
    [Fact]
    public void SlotsAreSavedAndLoadedBackPaddedAndNormalized()
    {
        var profiles = Enumerable.Range(1, 5)
            .Select(index => new GameAccountProfile { Name = "a" + index, UserName = "u" + index, Password = "p" + index, Enabled = true })
            .ToArray();
        LauncherAccountService.Save(profiles, 4, true);

        var slots = LauncherAccountService.LoadSlots(out int delay, out bool renderNoFocus);

        Assert.Equal((4, true), (delay, renderNoFocus));
        Assert.Equal(AccountCapacityPolicy.SupportedMaximum, slots.Count);
        // Only the first five slots carry user names; loading pads the list with empty slots up to
        // SupportedMaximum.
        Assert.Equal(["u1", "u2", "u3", "u4", "u5"], slots.Take(5).Select(slot => slot.UserName));
        // All five were saved as Enabled, yet only ActiveLimit of them come back enabled.
        Assert.Equal(AccountCapacityPolicy.ActiveLimit, slots.Count(slot => slot.Enabled));
        Assert.All(slots.Skip(5), slot => Assert.False(slot.HasCredentials || slot.Enabled));
    }

    [Fact]
    public void ActivityLogWritesEachNewStatusOnce()
    {
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welrirel", "Launcher", "launcher.log");
        // Clearing the log first means the assertion sees only these three writes.
        File.Delete(log);
        LauncherActivityLog.Write(new LauncherStatus(LauncherState.Downloading, "Загрузка", 10));
        LauncherActivityLog.Write(new LauncherStatus(LauncherState.Downloading, "Загрузка", 20));
        LauncherActivityLog.Write(new LauncherStatus(LauncherState.Ready, "Готово", 100));

        // The text up to the first space is dropped, leaving state and message. The second
        // Downloading status differs only in percentage, so it adds no line.
        Assert.Equal(["Downloading Загрузка", "Ready Готово"], File.ReadAllLines(log).Select(line => line[(line.IndexOf(' ') + 1)..]));
    }

    [Fact]
    public void LaunchOptionsFromMoreThanThreeEnabledSlotsAreRefused()
    {
        var profiles = Enumerable.Range(1, 4)
            .Select(index => new GameAccountProfile { UserName = "u" + index, Password = "p" })
            .Append(new GameAccountProfile { UserName = "off", Password = "p", Enabled = false })
            .ToArray();

        // The disabled profile is left out, so four enabled accounts reach the options.
        var options = LauncherAccountService.CreateLaunchOptions(profiles, 2, false);

        Assert.Equal(4, options.Accounts.Count);
        Assert.Throws<InvalidOperationException>(options.Validate);
        LauncherAccountService.CreateLaunchOptions(profiles[..3], 2, false).Validate();
    }
}

public sealed class GameClientSettingsStoreTests
{
    [Fact]
    public void SettingsAreLoadedAndSavedWithABackupKeepingUnknownLines()
    {
        using var dir = new TempDir();
        // The file uses CRLF endings, holds an unknown CustomKey and has no RenderHei.
        string ini = dir.Write("element/userdata/systemsettings.ini", "[Video]\r\nlevel=1\r\nRenderWid=1280\r\nCustomKey=abc\r\n[Audio]\r\nSoundVol=40\r\n");

        var settings = GameClientSettingsStore.Load(dir.Path);
        // RenderHei is missing from the file, so it loads as 1080.
        Assert.Equal((1, 1280, 40, 1080), (settings.Level, settings.RenderWid, settings.SoundVol, settings.RenderHei));

        string backup = GameClientSettingsStore.Save(dir.Path, settings with { Level = 3, SoundVol = 70 });

        // The backup holds the original text. Stripping CR makes the comparison ignore line
        // endings.
        Assert.Equal("[Video]\nlevel=1\nRenderWid=1280\nCustomKey=abc\n[Audio]\nSoundVol=40\n", File.ReadAllText(backup).Replace("\r", ""));
        string[] lines = File.ReadAllLines(ini);
        Assert.Equal(["[Video]", "level=3", "RenderWid=1280", "CustomKey=abc", "[Audio]", "SoundVol=70"], lines[..6]);
        // Existing lines keep their place, and the missing key is written elsewhere in the file.
        Assert.Contains("RenderHei=1080", lines);
        Assert.Equal(settings with { Level = 3, SoundVol = 70 }, GameClientSettingsStore.Load(dir.Path));
    }

    [Fact]
    public void MissingSettingsFileIsRefused()
    {
        using var dir = new TempDir();
        Assert.Throws<FileNotFoundException>(() => GameClientSettingsStore.Load(dir.Path));
    }
}
