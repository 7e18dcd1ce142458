/*
 * Token bucket that limits inventory moves per session, holding up to 20 tokens and refilling 5
 * per second by elapsed time.
 */
namespace VelteDor.Server.Net;

public static class InventoryMoveLimits
{
    public const double BucketCapacity = 20.0;
    public const double RefillPerSecond = 5.0;

    public static bool TryConsume(PlayerSession session)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - session.MoveTokensRefilledAt).TotalSeconds;
        if (elapsed > 0)
        {
            session.MoveTokens = Math.Min(BucketCapacity, session.MoveTokens + elapsed * RefillPerSecond);
            session.MoveTokensRefilledAt = now;
        }
        // For example, an empty bucket checked 0.4 s later holds 2 tokens, so the move is accepted
        // and 1 token is left.
        if (session.MoveTokens < 1.0) return false;
        session.MoveTokens -= 1.0;
        return true;
    }
}
