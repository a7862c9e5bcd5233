/*
 * Keeps the account slots and launch settings in %LOCALAPPDATA%/Welrirel/Launcher/accounts.json.
 * LoadSlots always gives AccountCapacityPolicy.SupportedMaximum slots: the stored ones through
 * NormalizeSelection and empty ones after them, with a delay of 2 seconds and render-no-focus off
 * when nothing is stored. CreateLaunchOptions passes the enabled profiles on unchanged, so that
 * MultiLaunchOptions and MultiClientLauncher make their own refusals.
 */
using System.Text.Json;
using Launcher.Game;

namespace Launcher.UI.Services;

public static class LauncherAccountService
{
    /// <summary>
    /// Case-insensitive property names let the file's keys match StoredAccounts whatever their
    /// casing, and indented output keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private sealed class StoredAccounts
    {
        /// <summary>
        /// These initializers supply the defaults when accounts.json is missing, holds the JSON
        /// literal null, or lacks a key: a delay of 2 and an empty account list.
        /// </summary>
        public int DelaySeconds { get; init; } = 2;
        public bool RenderNoFocus { get; init; }
        public IReadOnlyList<GameAccountProfile> Accounts { get; init; } = Array.Empty<GameAccountProfile>();
    }

    public static IReadOnlyList<GameAccountProfile> LoadSlots(out int delaySeconds, out bool renderNoFocus)
    {
        var path = GetAccountsPath();
        var stored = File.Exists(path)
            ? JsonSerializer.Deserialize<StoredAccounts>(File.ReadAllText(path), Options) ?? new StoredAccounts()
            : new StoredAccounts();
        delaySeconds = stored.DelaySeconds;
        renderNoFocus = stored.RenderNoFocus;
        // Only the first SupportedMaximum stored profiles reach NormalizeSelection. The loop then
        // pads its result with disabled profiles up to SupportedMaximum.
        var slots = AccountCapacityPolicy.NormalizeSelection(stored.Accounts.Take(AccountCapacityPolicy.SupportedMaximum)).ToList();
        while (slots.Count < AccountCapacityPolicy.SupportedMaximum)
            slots.Add(new GameAccountProfile { Enabled = false });
        return slots;
    }

    public static void Save(IReadOnlyList<GameAccountProfile> profiles, int delaySeconds, bool renderNoFocus)
    {
        var path = GetAccountsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JSON is written to a .tmp file and then moved over accounts.json, so a failed write
        // leaves the previous file in place.
        var temporary = path + ".tmp";
        // The anonymous object uses the property names of StoredAccounts so LoadSlots reads it
        // back. Each profile keeps only Name, UserName, Password and Enabled.
        File.WriteAllText(temporary, JsonSerializer.Serialize(
            new
            {
                DelaySeconds = delaySeconds,
                RenderNoFocus = renderNoFocus,
                Accounts = profiles.Select(profile => new { profile.Name, profile.UserName, profile.Password, profile.Enabled })
            },
            Options));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Disabled slots are dropped and the enabled ones keep their order. With none enabled,
    /// Accounts is empty.
    /// </summary>
    public static MultiLaunchOptions CreateLaunchOptions(
        IReadOnlyList<GameAccountProfile> profiles, int delaySeconds, bool renderNoFocus) =>
        new()
        {
            Accounts = profiles.Where(profile => profile.Enabled).ToArray(),
            DelaySeconds = delaySeconds,
            RenderNoFocus = renderNoFocus
        };

    private static string GetAccountsPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welrirel", "Launcher", "accounts.json");
}
