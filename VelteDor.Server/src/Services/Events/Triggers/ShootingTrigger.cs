namespace VelteDor.Server.Services.Events.Triggers;

/// <summary>
/// Client-reported trigger: a client's weapon module is actively firing with
/// ammunition loaded. The server trusts this claim from the client.
/// </summary>
public sealed class ShootingTrigger : IGameEventTrigger
{
    public string TriggerId => "Shooting";

    public string DisplayName => "Shooting";

    public string Description => "Any active weapon module is firing with ammunition loaded.";

    /// <summary>
    /// Having no EvaluateAsync, this trigger is never polled and fires only when a client reports
    /// it.
    /// </summary>
    public GameEventTriggerSource Source => GameEventTriggerSource.ClientReported;
}
