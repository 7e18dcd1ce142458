namespace VelteDor.Data;

/// <summary>
/// Entity-id and account rules shared by the data layer and the game server. Ids
/// <c>0</c>–<see cref="ReservedMax"/> are never assigned to a player. New players
/// start at <see cref="FirstAssignable"/> and increment by one.
/// </summary>
public static class PlayerIdConstants
{
    /// <summary>
    /// Inclusive upper bound of ids that must never be handed out as a new
    /// player id. <c>0</c> is explicitly invalid; <c>1</c>–<c>100</c> are
    /// reserved for system objects and tutorial NPCs.
    /// </summary>
    public const int ReservedMax = 100;

    /// <summary>
    /// First id ever handed out to a brand-new account via the PostgreSQL
    /// identity column seed. Must be <c>&gt; <see cref="ReservedMax"/></c>.
    /// </summary>
    public const int FirstAssignable = ReservedMax + 1;

    /// <summary>
    /// In-memory-only assignment start. Unauthenticated WebSocket install probes may receive temporary
    /// large ids that should not be persisted; account-backed sessions still resume from the database.
    /// </summary>
    public const int UnauthenticatedEphemeralStart = 100000;
}
