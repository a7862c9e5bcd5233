/*
 * Gates a single game launch. It first reads or restores a per-user device marker in the registry.
 * If a status URL is configured, it asks that endpoint over HTTPS whether the device may start. It
 * then holds a named mutex while it loads a JSON state file, drops expired launch times and closed
 * windows, and calls the supplied start delegate only when fewer than 10 windows are occupied and
 * fewer than 3 launches fall within the last 120 seconds. Because the state file is read and
 * written only while the mutex is held, launcher processes in one session share one queue. Every
 * refusal is reported through progress and retried after one second until cancellation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Launcher.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Welrirel.Admission;

namespace Launcher.Game;

/// <summary>
/// Client-visible block and anti-burst control. It accelerates honest launchers; the server is final.
/// </summary>
public static class LaunchAdmission
{
    /// <summary>
    /// Shared client with a 5 second timeout, so a slow admission endpoint makes the post throw
    /// instead of stalling the loop.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Read by Load and replaced by Save through a temporary file.
    /// </summary>
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELRIREL",
        "admission-launches.json");

    /// <summary>
    /// Storing the start ticks alongside the pid means a pid later reused by another process does
    /// not count as the same client.
    /// </summary>
    public sealed record Window(int Pid, long StartedUtcTicks);
    public sealed class State
    {
        /// <summary>
        /// Highest Unix time in seconds seen so far; it keeps the computed now from going
        /// backwards.
        /// </summary>
        public double LastTime { get; set; }
        /// <summary>
        /// Unix seconds of past launches in append order, pruned to the last 120 seconds.
        /// </summary>
        public List<double> Launches { get; set; } = [];
        public List<Window> Windows { get; set; } = [];
    }

    /// <summary>
    /// Raw read so the Win32 status code is visible: 0 means read, 2 means the value is missing,
    /// and size returns the byte count written.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int QueryRaw(
        SafeRegistryHandle key, string name, nint reserved, out uint type, byte[] data, ref uint size);

    // HKCU is documented as per-user registry data that is not protected from modification.
    [SupportedOSPlatform("windows")]
    private static string Device()
    {
        // Opens or creates both keys, so the first run works with no prior registry data.
        using var readableMarker = Registry.CurrentUser.CreateSubKey(@"Software\PWCPW162");
        byte[] marker = new byte[8];
        uint markerType = 0, markerSize = 8;
        int status = QueryRaw(readableMarker.Handle, "VALUE162", 0, out markerType, marker, ref markerSize);
        using var control = Registry.CurrentUser.CreateSubKey(@"Software\WELRIREL\DeviceIdentity");
        // Missing marker: take the launcher's saved copy, or fresh random bytes, and write it back
        // as the marker.
        if (status == 2)
        {
            // The launcher-owned HKCU value is the durable device identifier;
            // a missing marker is restored from it or created anew.
            byte[]? preserved = control.GetValue("GameHwid") as byte[];
            // The saved copy is used only if it is exactly 8 bytes and not all zero.
            marker = preserved is { Length: 8 } && BitConverter.ToUInt64(preserved) != 0
                ? preserved
                : RandomNumberGenerator.GetBytes(8);
            readableMarker.SetValue("VALUE162", marker, RegistryValueKind.Binary);
        }
        else if (status != 0 || markerSize != 8 || BitConverter.ToUInt64(marker) == 0)
            throw new InvalidDataException("Не удалось прочитать игровой идентификатор устройства. Существующий HWID сохранён.");
        // Reached on both the read and restored paths, so the launcher copy always matches the
        // marker in use.
        control.SetValue("GameHwid", marker, RegistryValueKind.Binary);
        // Formats as 16 zero-padded lowercase hex digits, for example 255 becomes
        // "00000000000000ff".
        return BitConverter.ToUInt64(marker).ToString("x16");
    }

    /// <summary>
    /// A missing file gives an empty state, and a file holding the JSON literal null throws.
    /// </summary>
    private static State Load()
    {
        if (!File.Exists(StatePath)) return new State();
        return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ??
               throw new InvalidDataException("Не удалось прочитать очередь запусков.");
    }

    private static void Save(State state)
    {
        // The full JSON is written to ".new" and then moved over the old file, so a write that
        // stops midway leaves the previous file in place.
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        string temporaryPath = StatePath + ".new";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state));
        File.Move(temporaryPath, StatePath, overwrite: true);
    }

    /// <summary>
    /// Win32Exception is deliberate; a protected signed-in process may not expose its start time.
    /// Treat that uncertainty as still occupied, never as "closed".
    /// </summary>
    private static bool Alive(Window window)
    {
        try
        {
            using var process = Process.GetProcessById(window.Pid);
            // The start time must match the recorded ticks exactly; a different process on the
            // same pid returns false and is pruned.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == window.StartedUtcTicks;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (Win32Exception) { return true; }
    }

    /// <summary>Observed executable instances.  An exited entry vanishes automatically.</summary>
    private static int RunningClients(LauncherConfig config)
    {
        // Counts every process whose name matches the configured executable without extension,
        // including clients started outside this launcher.
        Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(config.GameExecutable));
        try { return processes.Count(p => !p.HasExited); }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    public static async Task<GameLaunchResult> StartAsync(
        LauncherConfig config, Func<GameLaunchResult> start, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Device and the mutex rely on the Windows registry and named objects.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        string hwid = Device();
        // Created once outside the loop, so each Apply sees it after earlier replies.
        var countdown = new AdmissionCountdown();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With no URL configured, only the local window and rate limits apply.
            if (!string.IsNullOrWhiteSpace(config.AdmissionStatusUrl))
            {
                var remote = new Uri(config.AdmissionStatusUrl);
                if (remote.Scheme != Uri.UriSchemeHttps &&
                    !(remote.Scheme == Uri.UriSchemeHttp && remote.IsLoopback))
                    throw new InvalidOperationException("Адрес проверки входа должен использовать HTTPS.");
                // The body is {"hwid":"<16 hex digits>"}.
                using var body = new StringContent(JsonSerializer.Serialize(new { hwid }), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(remote, body, cancellationToken);
                // A non-success status throws out of StartAsync instead of being retried.
                response.EnsureSuccessStatusCode();
                var decision = await response.Content.ReadFromJsonAsync<AdmissionReply>(cancellationToken) ??
                               throw new InvalidDataException("Нет ответа проверки входа.");
                countdown.Apply(decision);
                // A refusal waits one second and asks again without touching the local queue.
                if (!decision.Allowed)
                {
                    progress?.Report(countdown.Message);
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    continue;
                }
            }

            string? message;
            GameLaunchResult? result;
            // A Local\ name is shared by processes in the same session; Load and Save run only
            // while the mutex is owned.
            using (var mutex = new Mutex(false, @"Local\WELRIREL.AdmissionLaunchQueue.v1"))
            {
                bool owned = false;
                try
                {
                    // Waits up to 3 seconds. An abandoned mutex still grants ownership, so the
                    // state is read anyway.
                    try { owned = mutex.WaitOne(3000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new InvalidOperationException("Очередь запуска занята. Повторите попытку.");
                    State state = Load();
                    // Monotone in one state file.  A backwards wall clock leaves timing closed, not opened.
                    double now = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d, state.LastTime);
                    state.LastTime = now;
                    // With now at 1000, a launch at 880 is dropped because 880 <= 880, while one
                    // at 881 stays.
                    state.Launches.RemoveAll(t => t <= now - 120);
                    state.Windows.RemoveAll(w => !Alive(w));
                    // The larger of tracked windows and name-matched processes is used, so clients
                    // from other sources fill slots too.
                    int occupied = Math.Max(state.Windows.Count, RunningClients(config));

                    if (occupied >= 10)
                    {
                        message = "Уже открыто 10 окон. Закройте одно для нового входа.";
                        result = null;
                    }
                    else if (state.Launches.Count >= 3)
                    {
                        // [^3] is the oldest of the three most recent launches, and a slot frees
                        // when it turns 120 seconds old. Example: launches at 900, 950 and 990
                        // with now at 1000 give ceil(900 + 120 - 1000) = 20, shown as 00:20.
                        // Retries add nothing to Launches, so the target stays fixed.
                        int wait = (int)Math.Ceiling(state.Launches[^3] + 120 - now);
                        message = $"Следующий запуск через {TimeSpan.FromSeconds(Math.Max(0, wait)):mm\\:ss}. Повторные попытки не продлевают ожидание.";
                        result = null;
                    }
                    else
                    {
                        // Start runs inside the mutex, so no other launcher can pass the checks
                        // between this check and the record. If start throws, the mutex is
                        // released and nothing is saved.
                        GameLaunchResult launch = start();
                        try
                        {
                            using var process = Process.GetProcessById(launch.ProcessId);
                            // These ticks are what Alive compares on later calls.
                            state.Windows.Add(new Window(launch.ProcessId, process.StartTime.ToUniversalTime().Ticks));
                        }
                        // A client that has already exited holds no window, but its launch still
                        // counts toward the rate limit.
                        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { }
                        state.Launches.Add(now);
                        Save(state);
                        // occupied + 1 includes the client just started.
                        progress?.Report($"Клиент запущен. Окон: {occupied + 1}/10.");
                        result = launch;
                        message = null;
                    }
                    // Refusals also save, which persists the pruned lists and the advanced
                    // LastTime.
                    if (message is not null) Save(state);
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
            // Whenever message is null, the launch branch has set result.
            if (message is null) return result!;
            progress?.Report(message);
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }
}
