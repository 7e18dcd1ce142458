/*
 * Maps a generated planet's real size, mass and kind onto a small gameplay body and answers flight
 * questions about it. From derives every radius from one log-scaled gameplay radius, so the well
 * and mass-lock zones are fixed multiples of the solid surface. It also picks a clamped surface
 * pull. PullAt, AltitudeAt, DensityAtAltitude and Depth01 then read only those stored fields,
 * which GravityField.Sample uses for pull, altitude and air density.
 */
using System;
using System.Globalization;

namespace VelteDor.Shared.World
{
    // The gameplay-scale planet. Gravity, atmosphere and the well are all functions of one
    // gameplay radius, so they cannot disagree: the surface, the sky and the well all read SolidRadiusM.
    public readonly struct PlanetGameplay
    {
        public static class Tuning
        {
            public const float MinRealRadiusKm = 300f;
            public const float MaxRealRadiusKm = 90000f;
            public const float MinGameplayRadiusM = 1000f;
            public const float MaxGameplayRadiusM = 10000f;

            /// <summary>
            /// Relief lifts the solid surface above the gameplay radius: 3.2% for rocky worlds and
            /// 0.5% for giants.
            /// </summary>
            public const float ReliefFraction = 0.032f;
            public const float GiantReliefFraction = 0.005f;

            // Sea-level g, in m/s². Earth is 9.8.
            public const float MinSurfacePullMps2 = 3.0f;
            public const float MaxSurfacePullMps2 = 18.0f;

            // Solid bodies: an Earth-gravity world pulls 3.5 m/s², scaled by the square root of the real ratio.
            public const float SolidReferencePullMps2 = 3.5f;
            public const float SolidSoftenExponent = 0.5f;
            public const float MinSolidPullMps2 = 1.0f;
            public const float MaxSolidPullMps2 = 8.0f;

            public const double EarthSurfaceGravityMps2 = 9.80665;

            // The windows of the shared environment curve (see PullAt).
            public const float WellRadiusFactor = 8f;
            /// <summary>
            /// These multiples of the solid radius put the lock zone (12×) past the edge of the
            /// pull zone (8×).
            /// </summary>
            public const float MassLockRadiusFactor = 12f;
            public const float WellTaperFraction = 0.2f;
            public const float ScaleHeightsInAtmosphere = 4f;
            public const float SafeBandFractionOfDepth = 0.5f;

            // Skim height above an airless surface, as a fraction of the body radius.
            public const float AirlessSkimFractionOfRadius = 0.1f;

            // Physics constants for the surfaceGravityMps2 derivation.
            public const double EarthMassKg = 5.972e24;
            public const double GravitationalConstant = 6.674e-11;
        }

        public static float GameplayRadiusFor(int radiusKm)
        {
            // Real radius maps logarithmically from 300–90,000 km onto 1,000–10,000 m and clamps
            // at both ends; Earth's 6,371 km gives t ≈ 0.536, or about 5,822 m.
            double km = Math.Max(1.0, radiusKm);
            double logLow = Math.Log10(Tuning.MinRealRadiusKm);
            double logHigh = Math.Log10(Tuning.MaxRealRadiusKm);
            double t = (Math.Log10(km) - logLow) / (logHigh - logLow);
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            return (float)(Tuning.MinGameplayRadiusM + (Tuning.MaxGameplayRadiusM - Tuning.MinGameplayRadiusM) * t);
        }

        public static float AtmosphereFractionFor(BodyKind kind) => kind switch
        {
            BodyKind.Ocean => 0.07f,
            BodyKind.Desert => 0.05f,
            BodyKind.Ice => 0.045f,
            BodyKind.GasGiant => 0.06f,
            BodyKind.IceGiant => 0.06f,
            _ => 0f,
        };

        private static float SurfaceDensityFor(BodyKind kind) => kind switch
        {
            BodyKind.Ocean => 1.0f,
            BodyKind.Desert => 0.5f,
            BodyKind.Ice => 0.35f,
            BodyKind.GasGiant => 1.6f,
            BodyKind.IceGiant => 1.3f,
            _ => 0f,
        };

        public static PlanetGameplay From(PlanetRecord planet)
        {
            float gameplayRadiusM = GameplayRadiusFor(planet.RadiusKm);

            bool isGas = planet.Kind == BodyKind.GasGiant || planet.Kind == BodyKind.IceGiant;
            float relief = isGas ? Tuning.GiantReliefFraction : Tuning.ReliefFraction;
            float solidRadiusM = gameplayRadiusM * (1f + relief);

            float airFraction = AtmosphereFractionFor(planet.Kind);
            float shellRadiusM = gameplayRadiusM * (1f + airFraction);
            // Air depth is the shell above the solid radius, and it clamps to zero if the air
            // fraction were below the relief. An Earth-sized Ocean world gives solid ≈ 6,008 m,
            // shell ≈ 6,229 m, depth ≈ 221 m and scale height ≈ 55 m.
            float depthM = airFraction > 0f ? Math.Max(0f, shellRadiusM - solidRadiusM) : 0f;
            float scaleHeightM = depthM > 0f ? depthM / Tuning.ScaleHeightsInAtmosphere : 0f;

            // Mass floors at one hundredth of an Earth and real radius at 1 m, so the real gravity
            // never divides by zero; 100 hundredths at 6,371 km give about 9.82 m/s².
            double massKg = Math.Max(1, planet.MassHundredthsEarth) / 100.0 * Tuning.EarthMassKg;
            double solidMeters = Math.Max(1.0, planet.RadiusKm * 1000.0);
            double realGravity = Tuning.GravitationalConstant * massKg / (solidMeters * solidMeters);

            float surfacePull;
            if (isGas)
            {
                // Giants keep their real surface gravity, clamped to 3–18 m/s².
                surfacePull = (float)Math.Min(Tuning.MaxSurfacePullMps2, Math.Max(Tuning.MinSurfacePullMps2, realGravity));
            }
            else
            {
                // Solid worlds scale 3.5 m/s² by the square root of their gravity relative to
                // Earth's, then clamp to 1–8; an Earth-like 9.82 gives about 3.50.
                double soften = Tuning.SolidReferencePullMps2 *
                    Math.Pow(Math.Max(realGravity, 0.000001) / Tuning.EarthSurfaceGravityMps2, Tuning.SolidSoftenExponent);
                surfacePull = (float)Math.Min(Tuning.MaxSolidPullMps2, Math.Max(Tuning.MinSolidPullMps2, soften));
            }

            bool isSolidBody = planet.Kind != BodyKind.Asteroid;
            // An asteroid keeps its radii but pulls nothing, because PullAt returns zero for it.
            if (!isSolidBody) surfacePull = 0f;

            return new PlanetGameplay(
                gameplayRadiusM,
                solidRadiusM,
                depthM,
                scaleHeightM,
                SurfaceDensityFor(planet.Kind),
                surfacePull,
                solidRadiusM * Tuning.WellRadiusFactor,
                solidRadiusM * Tuning.MassLockRadiusFactor,
                isSolidBody);
        }

        public readonly float GameplayRadiusM;
        public readonly float SolidRadiusM;
        public readonly float AtmosphereDepthM;
        public readonly float ScaleHeightM;
        public readonly float SurfaceDensity;
        public readonly float SurfacePullMps2;
        public readonly float WellRadiusM;
        public readonly float MassLockRadiusM;
        public readonly bool IsSolidBody;

        /// <summary>
        /// Ocean, Desert, Ice and both giant kinds qualify. A nonzero depth also keeps ScaleHeightM
        /// positive, which DensityAtAltitude divides by.
        /// </summary>
        public bool HasAtmosphere => AtmosphereDepthM > 0f && SurfaceDensity > 0f;

        private PlanetGameplay(
            float gameplayRadiusM,
            float solidRadiusM,
            float atmosphereDepthM,
            float scaleHeightM,
            float surfaceDensity,
            float surfacePullMps2,
            float wellRadiusM,
            float massLockRadiusM,
            bool isSolidBody)
        {
            GameplayRadiusM = gameplayRadiusM;
            SolidRadiusM = solidRadiusM;
            AtmosphereDepthM = atmosphereDepthM;
            ScaleHeightM = scaleHeightM;
            SurfaceDensity = surfaceDensity;
            SurfacePullMps2 = surfacePullMps2;
            WellRadiusM = wellRadiusM;
            MassLockRadiusM = massLockRadiusM;
            IsSolidBody = isSolidBody;
        }

        /// <summary>
        /// The result is negative inside the solid radius and is measured from the top of the
        /// relief, not from the gameplay radius.
        /// </summary>
        public float AltitudeAt(float distanceFromCentreM) => distanceFromCentreM - SolidRadiusM;

        // Tapers smoothly to zero over the outer WellTaperFraction of WellRadiusM.
        public float PullAt(float distanceFromCentreM)
        {
            if (!IsSolidBody || SurfacePullMps2 <= 0f || distanceFromCentreM >= WellRadiusM) return 0f;
            // Pull falls off with the inverse square from the solid surface. The distance is
            // floored at a quarter of the solid radius, so pull near the centre tops out at 16
            // times the surface pull.
            float r = Math.Max(distanceFromCentreM, SolidRadiusM * 0.25f);
            float ratio = SolidRadiusM / r;
            float pull = SurfacePullMps2 * ratio * ratio;

            float taperStart = WellRadiusM * (1f - Tuning.WellTaperFraction);
            // Past 80% of the well radius, a smoothstep fades the pull to zero at the edge; at
            // 90%, fade is 0.5 and so is the multiplier.
            if (distanceFromCentreM > taperStart)
            {
                float fade = (WellRadiusM - distanceFromCentreM) / (WellRadiusM - taperStart);
                if (fade < 0f) fade = 0f;
                if (fade > 1f) fade = 1f;
                float smooth = fade * fade * (3f - 2f * fade);
                pull *= smooth;
            }
            return pull;
        }

        public float DensityAtAltitude(float altitudeM)
        {
            if (!HasAtmosphere || altitudeM >= AtmosphereDepthM) return 0f;
            float clamped = altitudeM < 0f ? 0f : altitudeM;
            // Subtracting the top-of-air value and rescaling makes density exactly SurfaceDensity
            // at the ground and zero at the top; with four scale heights of air, atTop is e⁻⁴ ≈
            // 0.018.
            float atTop = (float)Math.Exp(-AtmosphereDepthM / ScaleHeightM);
            float relative = ((float)Math.Exp(-clamped / ScaleHeightM) - atTop) / (1f - atTop);
            return SurfaceDensity * (relative < 0f ? 0f : relative);
        }

        /// <summary>
        /// The band is half the air depth for worlds with air, and otherwise a tenth of the solid
        /// radius above the surface.
        /// </summary>
        public float SafeBandM => AtmosphereDepthM > 0f ? AtmosphereDepthM * Tuning.SafeBandFractionOfDepth : SolidRadiusM * Tuning.AirlessSkimFractionOfRadius;

        /// <summary>
        /// Returns 1 at or below the ground and 0 at or above the top of the air plus the safe
        /// band, linear in between; with 221 m of air the band is about 332 m, so 166 m gives 0.5.
        /// </summary>
        public float Depth01(float minAltitudeM)
        {
            float band = (AtmosphereDepthM > 0f ? AtmosphereDepthM : 0f) + SafeBandM;
            if (band <= 0f) return 0f;
            float d = 1f - minAltitudeM / band;
            return d < 0f ? 0f : (d > 1f ? 1f : d);
        }

        public string ToProbeText()
        {
            // Invariant culture keeps the decimal point fixed whatever the machine's locale.
            var c = CultureInfo.InvariantCulture;
            return "gr=" + GameplayRadiusM.ToString("F1", c)
                 + " solid=" + SolidRadiusM.ToString("F1", c)
                 + " air=" + AtmosphereDepthM.ToString("F1", c)
                 + " H=" + ScaleHeightM.ToString("F1", c)
                 + " rho=" + SurfaceDensity.ToString("F2", c)
                 + " g=" + SurfacePullMps2.ToString("F2", c)
                 + " well=" + WellRadiusM.ToString("F0", c)
                 + " lock=" + MassLockRadiusM.ToString("F0", c);
        }
    }
}
