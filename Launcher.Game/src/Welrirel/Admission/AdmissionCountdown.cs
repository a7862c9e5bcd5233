/*
 * Turns the server's login admission reply into a wait countdown and a status message. Apply
 * checks each reply and stores it as the latest one. For a cooldown reply with retry_at, it also
 * turns the server's retry time into a deadline on a local monotonic clock. RemainingSeconds,
 * CanRequestLogin and Message are read from that stored state, so they change as time passes even
 * when no new reply arrives.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace Welrirel.Admission;

public sealed record AdmissionReply(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("active_windows")] int ActiveWindows,
    [property: JsonPropertyName("server_time")] double ServerTime,
    [property: JsonPropertyName("retry_at")] double? RetryAt);

public sealed class AdmissionCountdown
{
    private readonly Func<double> clock;
    private double? deadline;
    private double? serverDeadline;
    private AdmissionReply? latest;

    /// <summary>
    /// The default clock divides Stopwatch ticks by ticks per second, which gives monotonic seconds
    /// that ignore wall-clock changes.
    /// </summary>
    public AdmissionCountdown(Func<double>? monotonic = null)
        => clock = monotonic ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);

    public int ActiveWindows => latest?.ActiveWindows ?? 0;
    /// <summary>
    /// The value is rounded up, so a deadline 0.2 s away still shows 1 second, and the count
    /// reaches 0 only once the deadline has passed.
    /// </summary>
    public int RemainingSeconds => deadline is { } value
        ? Math.Max(0, (int)Math.Ceiling(value - clock()))
        : 0;
    /// <summary>
    /// A cooldown reply with no retry_at sets no deadline, so it counts as ready at once.
    /// </summary>
    public bool CanRequestLogin => latest is not null && (latest.Allowed || (latest.Reason == "login_cooldown" && RemainingSeconds == 0));

    public string Message => latest?.Reason switch
    {
        "login_cooldown" when RemainingSeconds > 0 => $"Следующий вход через {TimeSpan.FromSeconds(RemainingSeconds):mm\\:ss}. Повторная попытка не увеличит ожидание.",
        "active_window_limit" => "Уже открыто 10 окон. Закройте одно из них для нового входа.",
        "session_state_stale" => "Проверяем активные подключения. Дождитесь ответа сервера.",
        "event_window_limit" => "Достигнут лимит окон для этого события. Остальные персонажи продолжают играть.",
        _ when CanRequestLogin => $"Доступен вход. Активно окон: {ActiveWindows}/10.",
        _ => "Проверяем возможность входа.",
    };

    public void Apply(AdmissionReply reply)
    {
        // The checks run before anything is stored, so a rejected reply leaves the earlier reply
        // and countdown unchanged.
        if (!double.IsFinite(reply.ServerTime)
            || reply.ActiveWindows is < 0 or > 10
            || (reply.RetryAt is { } retryAt
                && !double.IsFinite(retryAt)))
        {
            throw new ArgumentException("Invalid server admission response");
        }

        latest = reply;
        if (reply.Reason == "login_cooldown" && reply.RetryAt is { } retry)
        {
            var local = clock() + Math.Max(0, retry - reply.ServerTime);
            // When a reply repeats the same retry_at, the earlier local deadline is kept, so a
            // repeat never pushes the wait later. For example, server_time 100 and retry_at 130 at
            // local 5 give 35; the same retry_at at local 10 with server_time 106 gives 34, and 34
            // is kept.
            deadline = serverDeadline == retry && deadline is { } current ? Math.Min(current, local) : local;
            serverDeadline = retry;
        }
        else
        {
            deadline = null;
            serverDeadline = null;
        }
    }
}
