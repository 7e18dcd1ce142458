// Stands in for the achievements panel the game server reports unlocks to (AchievementReporter:
// HTTP POST {ACHIEVEMENTS_URL}/api/achievements/unlock with {token, apiName, serverId, serverName} and,
// when set, the X-BradaZo-Achievement-Key header). Point ACHIEVEMENTS_URL at BaseUrl.
using System.Collections.Concurrent;
using System.Net;

namespace VelteDor.Stubs;

/// <summary>Accepts achievement unlocks and keeps them.</summary>
public sealed class AchievementsPanelStandIn : LoopbackHttpService
{
    private readonly ConcurrentQueue<Unlock> _unlocks = new();

    /// <summary>One unlock as the panel received it.</summary>
    public sealed record Unlock(string Token, string ApiName, string ServerId, string ServerName, string? OfficialKey);

    private AchievementsPanelStandIn(int port) : base(port) { }

    /// <summary>Starts on the given loopback port, or on a free one when 0.</summary>
    public static AchievementsPanelStandIn Start(int port = 0) => new(port);

    /// <summary>Every unlock received, oldest first.</summary>
    public IReadOnlyList<Unlock> Unlocks => _unlocks.ToArray();

    protected override (HttpStatusCode Status, object? Reply) Answer(ReceivedRequest request, HttpListenerRequest raw)
    {
        if (request.Method != "POST" || request.Path != "/api/achievements/unlock")
            return (HttpStatusCode.NotFound, null);

        string? apiName = Text(request.Body, "apiName");
        if (string.IsNullOrWhiteSpace(apiName))
            return (HttpStatusCode.BadRequest, new { error = "apiName is required" });

        _unlocks.Enqueue(new Unlock(
            Text(request.Body, "token") ?? string.Empty,
            apiName,
            Text(request.Body, "serverId") ?? string.Empty,
            Text(request.Body, "serverName") ?? string.Empty,
            raw.Headers["X-BradaZo-Achievement-Key"]));
        return (HttpStatusCode.OK, new { unlocked = apiName });
    }
}
