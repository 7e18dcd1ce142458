namespace VelteDor.Shared.Protocol;

using MessagePack;
using VelteDor.Shared.World;

/// <summary>Single-precision structural Vec3, 12 bytes on the wire.</summary>
[MessagePackObject(false)]
public readonly struct Vec3f
{
    /// <summary>
    /// Keys are integer indices, so the wire form is an array; reordering or reusing a key breaks
    /// compatibility.
    /// </summary>
    [Key(0)]
    public float X { get; init; }

    [Key(1)]
    public float Y { get; init; }

    [Key(2)]
    public float Z { get; init; }

    public Vec3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vec3f Zero => default;
}

/// <summary>Single-precision structural quaternion, 16 bytes on the wire.</summary>
[MessagePackObject(false)]
public readonly struct Quatf
{
    [Key(0)]
    public float X { get; init; }

    [Key(1)]
    public float Y { get; init; }

    [Key(2)]
    public float Z { get; init; }

    [Key(3)]
    public float W { get; init; }

    public Quatf(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}

/// <summary>Protocol-side convenience conversions between <see cref="Vec3f"/> and <see cref="World.WorldPos"/>. A sender can narrow an already-computed delta through <see cref="ToVec3f(in Vec3d)"/> instead of float-widening an absolute coordinate across the whole map.</summary>
public static class WorldPosConvert
{
    /// <summary>
    /// FromMeters takes float metres from the wire, with the same precision limit as ToVec3f.
    /// </summary>
    public static WorldPos ToWorld(Vec3f v) => WorldPos.FromMeters(v.X, v.Y, v.Z);

    public static WorldPos? ToWorld(Vec3f? v) => v == null ? null : ToWorld(v.Value);

    public static Vec3f ToVec3f(in WorldPos p)
    {
        // Converting to absolute metres loses precision far from the origin. The f32 mantissa is
        // 24 bits, so at about 16.7 million metres the step is already 1 m or more.
        const double cellMeters = 4096.0; // edge length of one world cell
        return new Vec3f(
            (float)(p.Cx * cellMeters + p.Ox),
            (float)(p.Cy * cellMeters + p.Oy),
            (float)(p.Cz * cellMeters + p.Oz));
    }

    public static Vec3f? ToVec3f(WorldPos? p) => p == null ? null : ToVec3f(p.Value);

    /// <summary>Float-narrowing of an f64 delta from <see cref="WorldPos.DeltaTo"/>.</summary>
    public static Vec3f ToVec3f(in Vec3d delta) => new((float)delta.X, (float)delta.Y, (float)delta.Z);
}
