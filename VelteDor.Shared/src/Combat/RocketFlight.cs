namespace VelteDor.Shared.Combat;

/// <summary>
/// Rocket flight: a straight boost phase along the launch direction, then homing at cruise speed.
/// Positions are metres in a frame the caller chooses; the target is given as an offset in it.
/// </summary>
public static class RocketFlight
{
    /// <summary>How fast a homing rocket turns toward its target.</summary>
    public const float HomingTurnRateDegPerSec = 180f;

    /// <summary>Speed change toward cruise speed after boost, m/s².</summary>
    public const float CruiseAccelerationMps2 = 200f;

    public static bool IsBoosting(float boostRemainingSeconds) => boostRemainingSeconds > 0f;

    /// <summary>Advances the rocket by one step; never flies past its target.</summary>
    public static void Step(
        ref CombatVec3 position,
        ref CombatVec3 direction,
        ref float boostRemainingSeconds,
        ref float currentSpeed,
        CombatVec3 target,
        float cruiseSpeed,
        float boostSpeed,
        float deltaSeconds)
    {
        if (deltaSeconds <= 0f)
            return;

        CombatVec3 toTarget = target - position;
        float distance = toTarget.Magnitude;

        if (IsBoosting(boostRemainingSeconds))
        {
            boostRemainingSeconds = Math.Max(0f, boostRemainingSeconds - deltaSeconds);
            currentSpeed = boostSpeed;
        }
        else
        {
            if (distance > 1e-4f)
                direction = TurnToward(direction, toTarget * (1f / distance), HomingTurnRateDegPerSec * deltaSeconds);
            float maxDelta = CruiseAccelerationMps2 * deltaSeconds;
            currentSpeed += Math.Clamp(cruiseSpeed - currentSpeed, -maxDelta, maxDelta);
        }

        float step = Math.Max(0f, currentSpeed) * deltaSeconds;
        // A step that would carry the rocket through the target ends on it instead.
        if (distance > 1e-4f && step >= distance &&
            CombatVec3.Dot(direction.Normalized(), toTarget * (1f / distance)) > 0.5f)
        {
            position = target;
            return;
        }

        position = position + direction.Normalized() * step;
    }

    private static CombatVec3 TurnToward(CombatVec3 current, CombatVec3 desired, float maxDegrees)
    {
        CombatVec3 cur = current.Normalized();
        if (cur.Magnitude < 0.5f)
            return desired;
        float dot = Math.Clamp(CombatVec3.Dot(cur, desired), -1f, 1f);
        float angle = MathF.Acos(dot);
        float maxRad = maxDegrees * MathF.PI / 180f;
        if (angle <= maxRad || angle < 1e-5f)
            return desired;
        float t = maxRad / angle;
        // Linear blend then renormalise: a close enough stand-in for slerp at these step sizes.
        CombatVec3 blended = cur * (1f - t) + desired * t;
        return blended.Magnitude > 1e-5f ? blended.Normalized() : desired;
    }
}
