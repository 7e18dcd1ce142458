namespace VelteDor.Shared.Combat;

/// <summary>
/// Plain metre vector for combat maths, kept apart from the wire types so gate and flight rules
/// work on offsets relative to a ship or rocket.
/// </summary>
public struct CombatVec3
{
    public float X;
    public float Y;
    public float Z;

    public CombatVec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static CombatVec3 Zero => default;

    public float Magnitude => MathF.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Unit vector in the same direction; a near-zero vector stays zero.</summary>
    public CombatVec3 Normalized()
    {
        float m = Magnitude;
        return m > 1e-6f ? new CombatVec3(X / m, Y / m, Z / m) : Zero;
    }

    public static CombatVec3 operator +(CombatVec3 a, CombatVec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static CombatVec3 operator -(CombatVec3 a, CombatVec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static CombatVec3 operator *(CombatVec3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);

    public static float Dot(CombatVec3 a, CombatVec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}
