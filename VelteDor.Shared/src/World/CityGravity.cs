/*
 * Geometry helpers for a city's gravity bubble: radius limits, the up direction, whether a point
 * is inside, and how strongly it is pulled into alignment near the edge. The bubble is a sphere
 * around the city centre, cut by the plane through the centre with a small tolerance below it
 * unless the whole sphere is used. AlignWeight, ShortestArc and Blend supply the weights, rotation
 * and mixed direction needed to turn something toward the city's up.
 */
using System;
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.World
{
    public static class CityGravity
    {
        public const float MinRadiusM = 10f;
        public const float MaxRadiusM = 500f;
        public const float BasePullMps2 = 1f;
        public const float DefaultRadiusM = 50f;
        public const float PlaneToleranceM = 2f;
        public const float EdgeEaseM = 3f;
        public const float UnpoweredMaxRadiusM = 50f;

        public static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// Non-finite input gives the default 50 m, and anything else is clamped to 10 to 500 m.
        /// </summary>
        public static float ClampRadius(float radiusM)
        {
            if (!IsFinite(radiusM))
            {
                return DefaultRadiusM;
            }
            return radiusM < MinRadiusM ? MinRadiusM : (radiusM > MaxRadiusM ? MaxRadiusM : radiusM);
        }

        /// <summary>
        /// Without a power supply the radius may not exceed 50 m.
        /// </summary>
        public static float MaxRadiusFor(bool hasPowerSupply)
        {
            return hasPowerSupply ? MaxRadiusM : UnpoweredMaxRadiusM;
        }

        public static float ClampRadiusFor(float radiusM, bool hasPowerSupply)
        {
            float r = ClampRadius(radiusM);
            float max = MaxRadiusFor(hasPowerSupply);
            return r > max ? max : r;
        }

        public static bool IsValidRadius(float radiusM)
        {
            return IsFinite(radiusM) && radiusM >= MinRadiusM && radiusM <= MaxRadiusM;
        }

        /// <summary>
        /// Rejects non-finite vectors and those shorter than 0.5 (squared length below 0.25),
        /// leaving up at FVec3.Up.
        /// </summary>
        public static bool TryNormalizeUp(float x, float y, float z, out FVec3 up)
        {
            up = FVec3.Up;
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z))
            {
                return false;
            }
            float sqr = x * x + y * y + z * z;
            if (sqr < 0.25f)
            {
                return false;
            }
            float inverse = 1f / MathF.Sqrt(sqr);
            up = new FVec3(x * inverse, y * inverse, z * inverse);
            return true;
        }

        public static FVec3 UpOrDefault(float x, float y, float z)
        {
            FVec3 up;
            return TryNormalizeUp(x, y, z, out up) ? up : FVec3.Up;
        }

        public static FVec3 UpFromRotation(float qx, float qy, float qz, float qw)
        {
            var q = new FQuat(qx, qy, qz, qw).Normalized();
            return q.Rotate(FVec3.Up).Normalized(FVec3.Up);
        }

        /// <summary>
        /// Inside means within radiusM of center and, unless wholeSphere, no more than 2 m below
        /// the plane through center normal to up.
        /// </summary>
        public static bool Contains(FVec3 center, FVec3 up, float radiusM, FVec3 point, bool wholeSphere = false)
        {
            FVec3 offset = point - center;
            if (offset.SqrMagnitude > radiusM * radiusM)
            {
                return false;
            }
            return wholeSphere || FVec3.Dot(offset, up) >= -PlaneToleranceM;
        }

        /// <summary>
        /// Weight is 1 deeper than 3 m inside the edge and eases to 0 at the edge with smoothstep x
        /// * x * (3 - 2x): 1.5 m from the edge gives x = 0.5 and weight 0.5.
        /// </summary>
        public static float AlignWeight(FVec3 center, FVec3 up, float radiusM, FVec3 point, bool wholeSphere = false)
        {
            if (!Contains(center, up, radiusM, point, wholeSphere))
            {
                return 0f;
            }
            float margin = radiusM - (point - center).Magnitude;
            if (margin <= 0f)
            {
                return 0f;
            }
            if (margin >= EdgeEaseM)
            {
                return 1f;
            }
            float x = margin / EdgeEaseM;
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Builds the rotation between two directions from the half-angle form (cross, 1 + dot),
        /// normalized. For opposite directions that form collapses to near zero, so a 180° turn is
        /// used about an axis perpendicular to a, taken from Right, or from Forward when a lies
        /// along Right.
        /// </summary>
        public static FQuat ShortestArc(FVec3 from, FVec3 to)
        {
            FVec3 a = from.Normalized(FVec3.Up);
            FVec3 b = to.Normalized(FVec3.Up);
            float dot = FVec3.Dot(a, b);
            FVec3 cross = FVec3.Cross(a, b);
            if (dot < 0f && cross.SqrMagnitude < 1e-12f)
            {
                FVec3 axis = FVec3.Cross(a, FVec3.Right);
                if (axis.SqrMagnitude < 1e-6f)
                {
                    axis = FVec3.Cross(a, FVec3.Forward);
                }
                return FQuat.AngleAxis(180f, axis.Normalized(FVec3.Right));
            }
            return new FQuat(cross.X, cross.Y, cross.Z, 1f + dot).Normalized();
        }

        /// <summary>
        /// Weighted sum of two directions, normalized; fallback is returned when the sum nearly
        /// cancels.
        /// </summary>
        public static FVec3 Blend(FVec3 a, float wa, FVec3 b, float wb, FVec3 fallback)
        {
            FVec3 mixed = a * wa + b * wb;
            return mixed.SqrMagnitude < 1e-8f ? fallback : mixed.Normalized(fallback);
        }
    }
}
