/*
 * Predicts free flight from the ship's start point by calling FlightCore.StepLinear with an
 * identity frame rotation and summing velocity × dt into an offset. With a path list it records
 * about 240 samples. With a target moving at constant velocity it tracks the closest approach, the
 * time spent in weapon range with the nose inside the cone, and whether the ship overshoots.
 */
namespace VelteDor.Shared.Flight;

public static class TrajectoryPredictor
{
    public static PredictionSummary RunFree(
        FlightState start,
        in FlightShip ship,
        in FlightControls controls,
        in FlightEnvironment env,
        float stepSeconds,
        float maxSeconds,
        System.Collections.Generic.List<FVec3>? path,
        bool hasTarget,
        FVec3 targetOffset,
        FVec3 targetVelocity,
        float weaponRangeM,
        float weaponConeHalfAngleDeg)
    {
        PredictionSummary result = default;
        // −1 stays as the answer when there is no target.
        result.ClosestApproachSeconds = -1f;
        result.ClosestApproachM = float.MaxValue;
        var state = start;
        FVec3 offset = FVec3.Zero;
        float elapsed = 0f;
        float dt = stepSeconds;
        // Truncates, so fewer steps run than maxSeconds allows; a maxSeconds below one step runs
        // none.
        int maxSteps = (int)(maxSeconds / dt);
        int sampleEvery = System.Math.Max(1, maxSteps / 240);
        if (path is not null)
        {
            path.Clear();
            path.Add(offset);
        }

        float lastDist = float.MaxValue;
        bool wasClosing = true;
        bool receding = false;
        for (int n = 0; n < maxSteps; n++)
        {
            FQuat frameRotation = FQuat.Identity;
            FlightCore.StepLinear(ref state, in controls, in ship, in env, in frameRotation, dt, out FlightFrame _);
            // Position advances with the post-step velocity.
            offset += state.Velocity * dt;
            elapsed += dt;

            if (hasTarget)
            {
                FVec3 toTarget = (targetOffset + (targetVelocity * elapsed)) - offset;
                float dist = toTarget.Magnitude;
                if (dist < result.ClosestApproachM)
                {
                    result.ClosestApproachM = dist;
                    result.ClosestApproachSeconds = elapsed;
                }

                // lastDist starts at MaxValue, so the first step counts as closing. Receding
                // latches at the first rise after closing.
                if (dist > lastDist && wasClosing)
                {
                    receding = true;
                }

                wasClosing = dist <= lastDist;
                lastDist = dist;
                if (dist <= weaponRangeM)
                {
                    // The nose direction is the orientation applied to +Z.
                    if (FVec3.AngleDegrees(state.Orientation.Rotate(FVec3.Forward), toTarget) <= weaponConeHalfAngleDeg)
                    {
                        result.FiringWindowSeconds += dt;
                    }
                }
            }

            if (path is not null && n % sampleEvery == 0)
            {
                path.Add(offset);
            }
        }

        if (path is not null)
        {
            path.Add(offset);
        }

        result.DurationSeconds = elapsed;
        result.EndOffset = offset;
        result.EndVelocity = state.Velocity;
        result.EndSpeedMps = state.Velocity.Magnitude;
        // Example: with a closest approach of 100 m and a 50 m range, an end distance above 150 m
        // after receding counts as an overshoot.
        result.Overshoot = hasTarget && receding && lastDist > result.ClosestApproachM * 1.5f
            && result.ClosestApproachM > weaponRangeM;
        return result;
    }
}
