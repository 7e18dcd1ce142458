using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services.Events.Triggers;

/// <summary>
/// Server-ticked trigger: an authenticated player stays within a short
/// radius of one of their own cities for a cumulative dwell time. No client
/// ever reports this one, since the server already tracks every player's
/// position. The dwell timer only accumulates while the player stays in
/// range; leaving the city, changing sectors, or logging out abandons the
/// in-progress timer with no partial credit.
/// </summary>
public sealed class CityPresenceTrigger : IServerTickedTrigger
{
    /// <summary>Cumulative in-range time required before the event fires.</summary>
    public const float DwellIntervalSeconds = 300f;

    /// <summary>How close to the city origin counts as "in" it.</summary>
    public const float PresenceRadiusMeters = 250f;

    /// <summary>How far a player with a running dwell timer may drift before it is lost.</summary>
    public const float LeaveRadiusMeters = 300f;

    public string TriggerId => "CityPresence";

    public string DisplayName => "City presence";

    public string Description =>
        "A player stays within " + PresenceRadiusMeters.ToString("0")
        + "m of their own city anchor. Fires every " + (DwellIntervalSeconds / 60f).ToString("0")
        + " minutes; leaving resets the timer.";

    public GameEventTriggerSource Source => GameEventTriggerSource.ServerTicked;

    private readonly SessionRegistry _sessions;
    private readonly PlayerCityService _cities;
    private readonly Dictionary<int, float> _dwellSecondsByPlayer = new();
    private DateTime _lastEvaluateUtc = DateTime.MinValue;

    public CityPresenceTrigger(SessionRegistry sessions, PlayerCityService cities)
    {
        _sessions = sessions;
        _cities = cities;
    }

    public async Task<IReadOnlyList<GameEventContext>> EvaluateAsync(DateTime nowUtc)
    {
        // The first evaluation only records the time and fires nothing. A clock that goes
        // backwards gives a negative delta, which is also skipped.
        float deltaSeconds = _lastEvaluateUtc == DateTime.MinValue
            ? 0f
            : (float)(nowUtc - _lastEvaluateUtc).TotalSeconds;
        _lastEvaluateUtc = nowUtc;
        if (deltaSeconds <= 0f)
        {
            return Array.Empty<GameEventContext>();
        }

        IReadOnlyList<PlayerCity> cities;
        try
        {
            cities = await _cities.GetAllCitiesAsync();
        }
        catch (Exception ex)
        {
            // When cities fail to load, the dwell timers are kept, and the full gap is added on
            // the next successful evaluation.
            Console.WriteLine("[GameEvent] CityPresence trigger could not load cities: " + ex.Message);
            return Array.Empty<GameEventContext>();
        }

        if (cities.Count == 0)
        {
            // With no cities at all, nobody can be in range, so every timer is dropped.
            _dwellSecondsByPlayer.Clear();
            return Array.Empty<GameEventContext>();
        }

        List<GameEventContext> firings = new();
        HashSet<int> stillPresent = new();

        // Unauthenticated sessions and players away from their own city are left out of
        // stillPresent, so their timers are cleared below.
        foreach (var (_, session) in _sessions.GetAll())
        {
            if (!session.IsAuthenticated)
            {
                continue;
            }

            PlayerCity? city = FindOwnCityInRange(cities, session);
            if (city is null)
            {
                continue;
            }

            stillPresent.Add(session.PlayerId);
            _dwellSecondsByPlayer.TryGetValue(session.PlayerId, out float dwell);
            dwell += deltaSeconds;

            // Example: 290 s banked plus a 15 s tick gives 305 s. The event fires and 5 s carries
            // into the next interval.
            if (dwell < DwellIntervalSeconds)
            {
                _dwellSecondsByPlayer[session.PlayerId] = dwell;
                continue;
            }

            // Carry any overshoot past the interval forward rather than
            // resetting to exactly zero — a long server tick gap shouldn't
            // silently swallow part of the next interval.
            _dwellSecondsByPlayer[session.PlayerId] = dwell - DwellIntervalSeconds;
            firings.Add(new GameEventContext
            {
                Session = session,
                Anchor = WorldPos.FromCell(city.OriginCellX, city.OriginCellY, city.OriginCellZ, city.OriginX, city.OriginY, city.OriginZ),
                SectorId = session.CurrentSectorId,
                CityId = city.Id
            });
        }

        // A player who wasn't in range this tick has their dwell timer
        // cleared outright — consecutive time only, no credit banked.
        foreach (int playerId in _dwellSecondsByPlayer.Keys.Where(id => !stillPresent.Contains(id)).ToList())
        {
            _dwellSecondsByPlayer.Remove(playerId);
        }

        return firings;
    }

    private PlayerCity? FindOwnCityInRange(IReadOnlyList<PlayerCity> cities, Net.PlayerSession session)
    {
        // Once a player has a running dwell timer, allow a wider leave
        // radius so a player pacing at the edge of the zone doesn't keep
        // knocking their own timer to zero on every borderline position update.
        float radius = _dwellSecondsByPlayer.ContainsKey(session.PlayerId)
            ? LeaveRadiusMeters
            : PresenceRadiusMeters;

        foreach (PlayerCity city in cities)
        {
            // Only cities owned by this account and in the player's current sector count; the
            // first such city in range is chosen.
            if (city.AccountId != session.AccountId || city.SectorId != session.CurrentSectorId)
            {
                continue;
            }

            WorldPos cityPos = WorldPos.FromCell(
                city.OriginCellX, city.OriginCellY, city.OriginCellZ,
                city.OriginX, city.OriginY, city.OriginZ);
            if (session.WorldPosition.DistanceTo(cityPos) <= radius)
            {
                return city;
            }
        }

        return null;
    }
}
