using System;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Flight;

/// <summary>
/// The deterministic flyby model: a pure function of the body record, driven by the body's
/// own pull and density curves, with drag and heat scaled from calibrated coefficients.
/// </summary>
public static class FlybyModel
{
    /// The mass the calibrated coefficients assume.
    public const float ReferenceMassKg = 2100f;

    /// Drag coefficient (s⁻¹) at unit density and the reference mass.
    public const float DragBase = 0.0003f;

    /// Heat coefficient per unit density at the reference mass.
    public const float HeatBase = 0.00006f;

    /// Slingshot gain cap, as a fraction of the entry speed.
    public const float BoostMax = 0.60f;

    /// Exponent applied to the pass depth in the gain law.
    public const float BoostDepthExponent = 1.5f;

    /// Reference surface pull (1 g).
    public const float ReferencePullMps2 = 9.8f;

    /// <summary>
    /// Environment at a point: the given gravity plus drag and heat scaled by density and by
    /// the ship's mass ratio to the reference (drag with ratio^-1/3, heat with ratio^2/3).
    /// A mass of 1 kg or less uses the reference mass.
    /// </summary>
    public static FlightEnvironment EnvironmentFor(FVec3 gravity, float density01, float massKg)
    {
        var env = new FlightEnvironment { Gravity = gravity };
        if (density01 > 0f)
        {
            // A mass of 1 kg or less counts as unknown and uses ratio 1, so that Pow never gets
            // zero or a negative number.
            float ratio = massKg > 1f ? massKg / ReferenceMassKg : 1f;

            // Drag ∝ ratio^-1/3 and heat ∝ ratio^2/3: at 8× the reference mass, drag is halved and
            // heat is 4×.
            env.DragK = DragBase * density01 * MathF.Pow(ratio, -1f / 3f);
            env.HeatK = HeatBase * density01 * MathF.Pow(ratio, 2f / 3f);
        }

        return env;
    }

    /// <summary>
    /// The risk band a pass was flown at, by its minimum altitude.
    /// </summary>
    public static RiskBand BandFor(in PlanetGameplay planet, float minAltitudeM)
    {
        // Bodies with no atmosphere fall back to SafeBandM as the safe ceiling.
        float safe = planet.AtmosphereDepthM > 0f ? planet.AtmosphereDepthM : planet.SafeBandM;
        if (minAltitudeM >= safe)
        {
            return RiskBand.Safe;
        }

        // Aggressive covers [0.4·safe, safe) and Extreme anything below it; the same 0.4 is used
        // by FindOptimumPass.
        return minAltitudeM >= safe * 0.4f ? RiskBand.Aggressive : RiskBand.Extreme;
    }

    /// <summary>
    /// Fly-by slingshot gain:
    /// <c>entry × BoostMax × depth ^ BoostDepthExponent × sqrt(surfacePull / referencePull)</c>,
    /// 0 when the pass never entered the body's depth or the body has no pull.
    /// </summary>
    public static float SlingshotBonusMps(in PlanetGameplay planet, float minAltitudeM, float entrySpeedMps)
    {
        float depth = planet.Depth01(minAltitudeM);
        if (depth <= 0f || planet.SurfacePullMps2 <= 0f)
        {
            return 0f;
        }

        // Example: entry 1000 m/s, depth 0.5, pull 9.8 gives 1000·0.6·0.354·1 ≈ 212 m/s.
        float depthT = MathF.Pow(depth, BoostDepthExponent);
        float pull = MathF.Sqrt(planet.SurfacePullMps2 / ReferencePullMps2);
        return entrySpeedMps * BoostMax * depthT * pull;
    }

    /// <summary>
    /// Minimum speed at a radius for the ship to climb out of the well with drag off:
    /// <c>sqrt(2 * ∫ pull dr)</c> from the radius to the well edge, by quadrature over the
    /// body's own pull curve. 0 at or past the well edge, or for bodies that aren't solid.
    /// </summary>
    public static float EscapeSpeedMps(in PlanetGameplay planet, float distanceFromCentreM)
    {
        if (!planet.IsSolidBody || distanceFromCentreM >= planet.WellRadiusM)
        {
            return 0f;
        }

        const int Slices = 96;
        // Integration starts no lower than the surface, so a point inside the body is treated as
        // being on it.
        float r0 = System.Math.Max(distanceFromCentreM, planet.SolidRadiusM);
        double step = (planet.WellRadiusM - r0) / Slices;
        double integral = 0d;
        for (int i = 0; i < Slices; i++)
        {
            double a = r0 + (step * i);
            double b = a + step;
            double mid = 0.5d * (a + b);

            // Simpson per slice.
            integral += ((planet.PullAt((float)a) + (4d * planet.PullAt((float)mid)) + planet.PullAt((float)b)) * step) / 6d;
        }

        return (float)System.Math.Sqrt(2d * integral);
    }

    /// <summary>
    /// The altitude below which the body's pull exceeds the given acceleration, found by
    /// bisection against the body's pull curve. 0 when the pull at the surface is below it.
    /// </summary>
    public static float PointOfNoReturnAltitudeM(in PlanetGameplay planet, float accelMps2)
    {
        // If even the surface pull is below the threshold, the pull never exceeds it anywhere, so
        // there is no such altitude.
        if (!planet.IsSolidBody || planet.PullAt(planet.SolidRadiusM) < accelMps2)
        {
            return 0f;
        }

        float lo = planet.SolidRadiusM;
        float hi = planet.WellRadiusM;
        // 40 halvings shrink the bracket by about 10^12, which is below float resolution at any
        // planetary radius.
        for (int i = 0; i < 40; i++)
        {
            float mid = 0.5f * (lo + hi);
            // This assumes pull falls with radius; lo stays where pull is above the threshold and
            // hi where it is not.
            if (planet.PullAt(mid) > accelMps2)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return System.Math.Max(0f, hi - planet.SolidRadiusM);
    }

    /// <summary>
    /// Integrate one flyby until impact, exit, miss or timeout, over the linear state only.
    /// Gravity is the body's own pull at the ship's distance, directed at the centre; drag and
    /// heat come from <see cref="EnvironmentFor"/>.
    /// <para>
    /// <paramref name="path"/> (optional, cleared first) receives position samples, about 400
    /// over <paramref name="maxSeconds"/>.
    /// </para>
    /// </summary>
    public static PassResult SimulatePass(in PlanetGameplay planet, FVec3 relPosition, FlightState start, in FlightShip ship, in FlightControls controls, float stepSeconds, float maxSeconds, System.Collections.Generic.List<FVec3>? path)
    {
        PassResult result = default;
        FVec3 rel = relPosition;
        var state = start;
        FVec3 entryVelocity = state.Velocity;
        result.EntrySpeedMps = entryVelocity.Magnitude;

        result.MinAltitudeM = float.MaxValue;
        float elapsed = 0f;
        float step = stepSeconds;
        int sampleEvery = 1;
        if (path is not null)
        {
            path.Clear();
            path.Add(rel);
            // Thins the path to about 400 samples. For example, 4000 steps gives one sample every
            // 10 steps.
            int steps = (int)(maxSeconds / step);
            sampleEvery = System.Math.Max(1, steps / 400);
        }

        int n = 0;
        bool insideWell = false;
        while (elapsed < maxSeconds)
        {
            float dist = rel.Magnitude;
            float altitude = planet.AltitudeAt(dist);
            if (altitude < result.MinAltitudeM)
            {
                result.MinAltitudeM = altitude;
            }

            // The altitude is checked before stepping, so the impact step is still counted in
            // MinAltitudeM.
            if (altitude <= 0f)
            {
                result.Impacted = true;
                break;
            }

            if (dist < planet.WellRadiusM)
            {
                insideWell = true;
            }
            else if (FVec3.Dot(state.Velocity, rel) > 0f)
            {
                if (insideWell)
                {
                    result.Exited = true;
                    break;
                }

                result.Missed = true;
                break;
            }

            // The body's own pull at the radius, toward the centre.
            float accel = planet.PullAt(dist);
            // The dist > 0 test stops a divide by zero at the exact centre.
            FVec3 gravity = accel > 0f && dist > 0f ? rel * (-accel / dist) : FVec3.Zero;
            float density = planet.DensityAtAltitude(altitude);
            var env = EnvironmentFor(gravity, density, ship.MassKg);

            FQuat frameRotation = FQuat.Identity;
            // The identity frame keeps the integration in the body-relative frame with no extra
            // rotation.
            FlightCore.StepLinear(ref state, in controls, in ship, in env, in frameRotation, step, out FlightFrame frame);
            rel += state.Velocity * step;
            elapsed += step;
            n++;

            if (frame.HeatInputBtuPerSec > result.PeakHeatBtuPerSec)
            {
                result.PeakHeatBtuPerSec = frame.HeatInputBtuPerSec;
            }

            result.HeatAddedBtu += frame.HeatInputBtuPerSec * step;

            if (frame.StressG > result.PeakStressG)
            {
                result.PeakStressG = frame.StressG;
            }

            if (path is not null && n % sampleEvery == 0)
            {
                path.Add(rel);
            }
        }

        // None of the stop conditions fired before maxSeconds ran out.
        if (!result.Impacted && !result.Exited && !result.Missed)
        {
            result.TimedOut = true;
        }

        result.DurationSeconds = elapsed;
        result.ExitSpeedMps = state.Velocity.Magnitude;
        result.SpeedLossMps = result.EntrySpeedMps - result.ExitSpeedMps;
        result.BendDegrees = FVec3.AngleDegrees(entryVelocity, state.Velocity);
        result.Band = BandFor(in planet, result.MinAltitudeM);
        // Only passes that leave the well earn the slingshot bonus. Impacts, misses and timeouts
        // count just the speed lost.
        if (result.Exited)
        {
            result.SlingshotBonusMps = SlingshotBonusMps(in planet, result.MinAltitudeM, result.EntrySpeedMps);
            result.NetGainMps = result.SlingshotBonusMps - result.SpeedLossMps;
        }
        else
        {
            result.NetGainMps = -result.SpeedLossMps;
        }

        if (path is not null)
        {
            path.Add(rel);
        }

        return result;
    }

    /// <summary>
    /// Fly a pass with a fresh ship entering along +Z just outside the well, offset sideways by
    /// <paramref name="impactParameterM"/>, with no brake or throttle input.
    /// </summary>
    public static PassResult FlyPass(in PlanetGameplay planet, in FlightShip ship, float entrySpeedMps, float impactParameterM, float stepSeconds)
    {
        // The pass starts 2% outside the well edge, so the first step is not already inside it.
        float entryDist = planet.WellRadiusM * 1.02f;
        // The 10 m/s floor only bounds maxSeconds; the velocity below still uses the raw entry
        // speed.
        float entrySpeed = System.Math.Max(entrySpeedMps, 10f);
        // This allows time to cross the well about 1.5 times at entry speed (3·radius / speed),
        // plus 60 s of slack.
        float maxSeconds = (entryDist * 3f / entrySpeed) + 60f;
        FlightControls controls = default;
        controls.LimiterMps = float.PositiveInfinity;
        FlightState start = default;
        start.Orientation = FQuat.Identity;
        start.Velocity = new FVec3(0f, 0f, entrySpeedMps);
        float offset = impactParameterM;
        // z = -sqrt(R² - b²) puts the start on the entry sphere at lateral offset b. Any b ≥ R
        // clamps z to 0.
        FVec3 rel = new FVec3(offset, 0f, -MathF.Sqrt(System.Math.Max(0f, entryDist * entryDist - offset * offset)));
        return SimulatePass(in planet, rel, start, in ship, in controls, stepSeconds, maxSeconds, null);
    }

    /// <summary>
    /// Bisect the impact parameter for one entry speed to the pass whose minimum altitude lands
    /// at <paramref name="targetMinAltitudeM"/>.
    /// <para>
    /// Returns false when the resulting pass doesn't exit the well.
    /// </para>
    /// </summary>
    public static bool TryFindPassAtAltitude(in PlanetGameplay planet, in FlightShip ship, float entrySpeedMps, float targetMinAltitudeM, float stepSeconds, out PassResult result)
    {
        float lo = 0f;
        float hi = planet.WellRadiusM * 1.5f;
        // 18 halvings of 1.5·WellRadius leave a bracket about 1.5R/262144 wide.
        const int Bisections = 18;
        for (int i = 0; i < Bisections; i++)
        {
            float mid = 0.5f * (lo + hi);
            PassResult p = FlyPass(in planet, in ship, entrySpeedMps, mid, stepSeconds);
            // Mapping impact to -1 and miss to MaxValue keeps the test monotone, so the bisection
            // always moves toward the target.
            float min = p.Impacted ? -1f : (p.Missed ? float.MaxValue : p.MinAltitudeM);

            // Impacts count as too low, misses as too high.
            if (min < targetMinAltitudeM)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        // hi is the side at or above the target altitude, so the chosen pass errs toward clearing
        // the body.
        result = FlyPass(in planet, in ship, entrySpeedMps, hi, stepSeconds);
        return result.Exited && !result.Impacted;
    }

    /// <summary>
    /// Scan target altitudes in geometric steps, from the top of the safe band down toward the
    /// surface, for the pass with the best net gain.
    /// </summary>
    public static OptimumPass FindOptimumPass(in PlanetGameplay planet, in FlightShip ship, float entrySpeedMps, float stepSeconds)
    {
        OptimumPass best = default;
        best.NetGainMps = float.MinValue;

        float atmoTop = planet.AtmosphereDepthM > 0f ? planet.AtmosphereDepthM : planet.SafeBandM;
        best.AggressiveBandTopM = atmoTop;
        best.ExtremeBandTopM = atmoTop * 0.4f;
        if (!planet.IsSolidBody || entrySpeedMps <= 1f)
        {
            return best;
        }

        float top = atmoTop + planet.SafeBandM;
        // The floor is 0.4% of top and never less than 2 m, so the geometric ratio floor/top stays
        // positive.
        float floor = System.Math.Max(2f, top * 0.004f);
        const int Steps = 36;
        for (int i = 0; i < Steps; i++)
        {
            float u = i / (float)(Steps - 1);
            // Steps are geometric from top to floor. u = 0 gives top and u = 1 gives floor, so low
            // altitudes get more samples.
            float target = top * MathF.Pow(floor / top, u);
            if (TryFindPassAtAltitude(in planet, in ship, entrySpeedMps, target, stepSeconds, out var p))
            {
                float net = p.NetGainMps;

                if (net > best.NetGainMps)
                {
                    best.Found = true;
                    best.MinAltitudeM = p.MinAltitudeM;
                    best.NetGainMps = net;
                    best.SlingshotBonusMps = p.SlingshotBonusMps;
                    best.SpeedLossMps = p.SpeedLossMps;
                    best.BendDegrees = p.BendDegrees;
                    best.PeakHeatBtuPerSec = p.PeakHeatBtuPerSec;
                    best.Band = p.Band;
                }
            }
        }

        return best;
    }
}
