using VelteDor.Server.Net;

namespace VelteDor.Server.Services.Events.Triggers;

/// <summary>
/// Server-ticked trigger: a spawned entity whose template matches this
/// trigger's configured template id is destroyed. Deaths are drained from
/// the death feed subscription and matched against that template at
/// evaluation time.
/// <para>
/// Player attribution: the killing player must be online when the trigger
/// is evaluated — the event fires against their session. A death with no
/// killer, or a kill by an offline player, produces no fire.
/// </para>
/// </summary>
public sealed class EntityDeathTrigger : IServerTickedTrigger
{
    private readonly EntityDeathSubscription _deaths;
    private readonly SessionRegistry _sessions;
    private readonly string _watchedTemplateId;

    public string TriggerId => "EntityDeath";

    public string DisplayName => "Entity death";

    public string Description =>
        "A spawned entity of template " + _watchedTemplateId + " is destroyed.";

    public GameEventTriggerSource Source => GameEventTriggerSource.ServerTicked;

    public EntityDeathTrigger(EntityDeathFeed deaths, SessionRegistry sessions, string watchedTemplateId)
    {
        // The subscription is taken once in the constructor, so deaths before this trigger existed
        // are never seen.
        _deaths = deaths.Subscribe();
        _sessions = sessions;
        // A null template id becomes an empty string, which only matches reports whose TemplateId
        // is empty.
        _watchedTemplateId = watchedTemplateId?.Trim() ?? string.Empty;
    }

    public Task<IReadOnlyList<GameEventContext>> EvaluateAsync(DateTime nowUtc)
    {
        // Drained reports are consumed whether or not they match, so a death skipped here is never
        // evaluated again.
        List<EntityDeathReport> reports = _deaths.Drain();
        if (reports.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<GameEventContext>>(Array.Empty<GameEventContext>());
        }

        List<GameEventContext> firings = new();
        foreach (EntityDeathReport report in reports)
        {
            if (!string.Equals(report.TemplateId, _watchedTemplateId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Killer ids of zero or less count as no killer. The session is looked up at
            // evaluation time, so a killer who logged off after the kill gets nothing.
            PlayerSession? killer = report.KillerPlayerId > 0
                ? _sessions.GetSessionByPlayerId(report.KillerPlayerId)
                : null;
            if (killer is null)
            {
                Console.WriteLine(
                    $"[GameEvent] EntityDeath {report.TemplateId} id={report.EntityId} had no live killer session — not fired.");
                continue;
            }

            firings.Add(new GameEventContext
            {
                Session = killer,
                Anchor = report.Position,
                SectorId = report.SectorId
            });
        }

        return Task.FromResult<IReadOnlyList<GameEventContext>>(firings);
    }
}
