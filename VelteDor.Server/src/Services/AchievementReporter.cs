using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Threading.Channels;
using VelteDor.Auth.Configuration;
using VelteDor.Server.Net;

namespace VelteDor.Server.Services;

/// <summary>
/// Reports achievements to the achievements panel.
///
/// When an official key is configured it is sent with every report, so the panel can tell
/// an official server from a player-hosted one.
///
/// Every report is queued and a background task delivers it with retries. Reporting never
/// blocks the game and never throws: a panel outage, a restart mid-request or a brief network
/// failure must not lose an achievement. It arrives late instead.
/// </summary>
public sealed class AchievementReporter : IDisposable
{
    private const int QueueCapacity = 5000;
    private const int MaxAttempts = 12;

    private readonly bool _enabled;
    private readonly string _endpoint;
    private readonly string? _officialKey;
    private readonly Func<string> _serverName;
    private readonly Func<string> _serverId;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// SingleReader holds because only RunAsync reads. Retries write back into the same bounded
    /// queue.
    /// </summary>
    private readonly Channel<Pending> _queue = Channel.CreateBounded<Pending>(new BoundedChannelOptions(QueueCapacity)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
        SingleReader = true,
    });
    private readonly CancellationTokenSource _cts = new();
    /// <summary>Achievements already queued this session, so repeated calls do not queue the
    /// same thing over and over.</summary>
    private readonly ConcurrentDictionary<string, byte> _seen = new();

    private AchievementReporter(bool enabled, string baseUrl, string? officialKey, Func<string> serverName, Func<string> serverId)
    {
        _enabled = enabled;
        _endpoint = baseUrl.TrimEnd('/') + "/api/achievements/unlock";
        // Blank or whitespace-only keys count as no key, so no header is sent.
        _officialKey = string.IsNullOrWhiteSpace(officialKey) ? null : officialKey.Trim();
        _serverName = serverName;
        _serverId = serverId;
        if (_officialKey != null)
        {
            // Set once on the shared client, so every report carries the key without per-request
            // headers.
            _http.DefaultRequestHeaders.Add("X-BradaZo-Achievement-Key", _officialKey);
        }

        if (_enabled)
        {
            // The loop runs until Dispose cancels _cts. When disabled, nothing is started and
            // Report returns early.
            _ = Task.Run(RunAsync);
        }
    }

    public static AchievementReporter FromEnvironment(Func<string> serverName, Func<string> serverId)
    {
        bool enabled = DeploymentConfig.GetBoolOrDefault("ACHIEVEMENTS_ENABLED", true);
        string url = DeploymentConfig.GetOrDefault("ACHIEVEMENTS_URL", "https://panel.example");
        string? officialKey = DeploymentConfig.Get("ACHIEVEMENTS_OFFICIAL_KEY");

        Console.WriteLine(enabled
            ? $"[Achievements] Reporting to {url} as a {(string.IsNullOrWhiteSpace(officialKey) ? "player-hosted" : "OFFICIAL")} server."
            : "[Achievements] Reporting is off (ACHIEVEMENTS_ENABLED=false).");

        return new AchievementReporter(enabled, url, officialKey, serverName, serverId);
    }

    /// <summary>Record that a player earned an achievement. Safe to call freely.</summary>
    public void Report(PlayerSession session, string apiName)
    {
        if (!_enabled || session is null || string.IsNullOrWhiteSpace(apiName))
        {
            return;
        }

        if (!session.IsAuthenticated || string.IsNullOrEmpty(session.AccessToken))
        {
            return; // nothing to report against
        }

        string api = apiName.Trim().ToUpperInvariant();
        // The key pairs the account with the normalized name, so "win_1" and " WIN_1 " count as
        // one. Trimming and upper-casing have to happen before this check.
        if (!_seen.TryAdd($"{session.AccountId:N}|{api}", 0))
        {
            return; // already reported this session
        }

        // With DropWrite a full queue makes TryWrite return false rather than wait, so the game
        // thread never blocks. The key is then removed so a later call can try again.
        if (!_queue.Writer.TryWrite(new Pending(session.AccountId, session.PlayerName, session.AccessToken, api, 0)))
        {
            _seen.TryRemove($"{session.AccountId:N}|{api}", out _);
            Console.WriteLine($"[Achievements] Queue full - dropped {api} for {session.PlayerName}.");
        }
    }

    private async Task RunAsync()
    {
        CancellationToken token = _cts.Token;
        try
        {
            await foreach (Pending item in _queue.Reader.ReadAllAsync(token))
            {
                (bool retry, bool forget, string? why) = await SendAsync(item, token);
                if (forget)
                {
                    // The player's token was refused. Stop remembering it so it can be
                    // reported again once they reconnect.
                    _seen.TryRemove($"{item.AccountId:N}|{item.ApiName}", out _);
                }

                if (!retry)
                {
                    if (why is not null)
                    {
                        Console.WriteLine($"[Achievements] {item.ApiName} for {item.PlayerName}: {why}");
                    }
                }
                else
                {
                    // Transient - the panel is down, restarting, or slow. Try again in a few
                    // minutes, without holding up reports behind it.
                    int attempt = item.Attempt + 1;
                    // After MaxAttempts the dedupe key is released so a later Report call can
                    // queue the achievement again.
                    if (attempt >= MaxAttempts)
                    {
                        _seen.TryRemove($"{item.AccountId:N}|{item.ApiName}", out _);
                        Console.WriteLine($"[Achievements] Gave up on {item.ApiName} for {item.PlayerName} after {attempt} attempts: {why}");
                        continue;
                    }

                    // Backoff doubles from 5 seconds and is capped at 300: attempt 1 waits 5s, 2
                    // waits 10s, 3 waits 20s, and from attempt 7 onward every wait is 300s.
                    TimeSpan wait = TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, attempt - 1)));
                    // The delay runs detached so the loop keeps sending other items meanwhile. If
                    // cancelled, the continuation is skipped and the item is dropped. If the queue
                    // is full when it fires, TryWrite fails and the key stays in _seen for the
                    // session.
                    _ = Task.Delay(wait, token).ContinueWith(
                        _ => _queue.Writer.TryWrite(item with { Attempt = attempt }),
                        TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Achievements] Reporter loop stopped unexpectedly: {ex}");
        }
    }

    /// <summary>Deliver one achievement. <c>retry</c> = try it again later; <c>forget</c> = let it
    /// be reported again this session.</summary>
    private async Task<(bool retry, bool forget, string? detail)> SendAsync(Pending item, CancellationToken token)
    {
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(_endpoint, new
            {
                token = item.Token,
                apiName = item.ApiName,
                serverId = _serverId(),
                serverName = _serverName(),
            }, token);

            if (response.IsSuccessStatusCode)
            {
                return (false, false, null);
            }

            string body = await response.Content.ReadAsStringAsync(token);
            // Only the refusal message uses the body, and it is cut to 200 characters to keep the
            // log line short.
            if (body.Length > 200) body = body[..200];

            return response.StatusCode switch
            {
                // Transient - try again later.
                >= System.Net.HttpStatusCode.InternalServerError => (true, false, $"HTTP {(int)response.StatusCode}"),
                System.Net.HttpStatusCode.TooManyRequests => (true, false, "rate limited"),

                // The player's token is no longer accepted. There is no new token until they
                // log in again, so report it again after they reconnect.
                System.Net.HttpStatusCode.Unauthorized => (false, true, "player token too old - will report again after they reconnect"),

                // Everything else is a real answer the panel does not want. Not worth retrying.
                _ => (false, false, $"refused (HTTP {(int)response.StatusCode}) {body}"),
            };
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Shutdown cancellation is rethrown to stop the loop. Any other exception, including
            // an HttpClient timeout, falls through to the catch below as a transient failure.
            throw;
        }
        catch (Exception ex)
        {
            return (true, false, ex.GetBaseException().Message);
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the reader and pending retry delays before the queue is completed
        // and the client disposed.
        _cts.Cancel();
        _queue.Writer.TryComplete();
        _http.Dispose();
        _cts.Dispose();
    }

    private readonly record struct Pending(Guid AccountId, string PlayerName, string Token, string ApiName, int Attempt);
}
