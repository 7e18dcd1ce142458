using VelteDor.Auth.Configuration;

namespace VelteDor.Server;

/// <summary>
/// Stops the server every day at a configured local time, so the update check
/// and reboot can run afterwards.
///
/// The server only asks to be stopped, through the callback it is given; it
/// does not reboot the machine itself.
/// </summary>
public static class ScheduledRestart
{
    /// <summary>How often the wall clock is checked. Wake-up latency stays
    /// comfortably inside a minute, cheaply.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    /// <summary>Runs until <paramref name="ct"/> is cancelled, firing
    /// <paramref name="stop"/> once the daily time passes.</summary>
    public static async Task WatchAsync(
        ServerIdentitySettings settings,
        Action stop,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The delay is capped at the poll interval because nothing guarantees
            // the box's clock has not been stepped, or its time zone changed,
            // since the last iteration. A longer sleep could then miss the
            // crossing entirely; waking again and recomputing cannot.
            var delay = PollInterval;
            try
            {
                // The next time is recomputed from the current clock on every pass, so a stepped
                // clock or a changed zone is picked up within one poll.
                if (TryGetNextUtc(settings, DateTime.UtcNow, out var nextUtc))
                {
                    var wait = nextUtc - DateTime.UtcNow;
                    // Only a crossing due within the next poll is waited out exactly; anything
                    // later goes back round the loop, so the sleep never exceeds one interval.
                    if (wait <= PollInterval)
                    {
                        // A crossing already passed by the time it is measured fires at once
                        // rather than passing a negative delay.
                        if (wait > TimeSpan.Zero)
                            await Task.Delay(wait, ct);

                        Console.WriteLine("[Restart] Scheduled restart time reached - " +
                            "shutting down so the update check and reboot can run.");
                        // Fires once and returns; the watcher does not re-arm for the following
                        // day.
                        stop();
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                Console.WriteLine("[Restart] Scheduler error: " + e.Message);
            }

            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// The next UTC moment the configured local time occurs, strictly after
    /// <paramref name="nowUtc"/>, or false when no valid restart time is set.
    ///
    /// "Strictly after" is what stops a restart from firing twice for the same
    /// scheduled time.
    /// </summary>
    internal static bool TryGetNextUtc(
        ServerIdentitySettings settings, DateTime nowUtc, out DateTime nextUtc)
    {
        nextUtc = default;
        if (string.IsNullOrWhiteSpace(settings.RestartTimeLocal)) return false;
        // Accepts any TimeSpan text, so a value such as "1.02:00" parses but is then rejected by
        // the range check below.
        if (!TimeSpan.TryParse(settings.RestartTimeLocal, out var localTime)) return false;
        // Only a time of day in [00:00, 24:00) is accepted; for example "24:00" is refused.
        if (localTime < TimeSpan.Zero || localTime >= TimeSpan.FromDays(1)) return false;

        TimeZoneInfo zone;
        try
        {
            zone = string.IsNullOrWhiteSpace(settings.RestartTimeZoneId)
                ? TimeZoneInfo.Utc
                : TimeZoneInfo.FindSystemTimeZoneById(settings.RestartTimeZoneId);
        }
        catch (Exception)
        {
            // An unknown or malformed zone id must not stop the scheduler. Say so
            // and fall back to UTC - only the restart time of day is at stake.
            Console.WriteLine($"[Restart] Unknown time zone '{settings.RestartTimeZoneId}' - using UTC.");
            zone = TimeZoneInfo.Utc;
        }

        // Today's date is taken in the target zone, not the server's, so the day boundary matches
        // the configured local time.
        var nowLocal = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone);
        var candidateLocal = nowLocal.Date + localTime;

        // Strictly after "now": if today's time has already passed (or is
        // exactly now), the next one is tomorrow's.
        if (candidateLocal <= nowLocal)
            candidateLocal = candidateLocal.AddDays(1);

        // The local time is passed with no kind so it is read in the chosen
        // zone; a kind that does not match the zone throws.
        nextUtc = TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(candidateLocal, DateTimeKind.Unspecified), zone);
        return true;
    }
}
