/*
 * Describes asteroids for clients: a field snapshot listing each rock's id, position, rotation,
 * scale and type, a spin start message giving axis and rate, and a freeze message giving a fixed
 * rotation.
 */
using MessagePack;
using System.Collections.Generic;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class AsteroidField
    {
        [Key(0)] public List<AsteroidData> Asteroids { get; set; } = new();
        /// <summary>Server clock at field send; client converts spin StartUtcMs to its clock.</summary>
        [Key(1)] public long ServerTimeMsUtc { get; set; }
    }

    /// <summary>
    /// A struct, so each element read out of Asteroids is a copy.
    /// </summary>
    [MessagePackObject]
    public struct AsteroidData
    {
        [Key(0)] public int Id { get; set; }
        [Key(1)] public WorldPos Position { get; set; }
        [Key(2)] public Quatf Rotation { get; set; }
        [Key(3)] public float Scale { get; set; }
        [Key(4)] public int TypeId { get; set; }
    }

    /// <summary>Asteroid spin parameters, fixed at start.</summary>
    [MessagePackObject]
    public class AsteroidSpinStarted
    {
        [Key(0)] public int AsteroidId { get; set; }
        [Key(1)] public long StartUtcMs { get; set; }
        [Key(2)] public float AxisX { get; set; }
        [Key(3)] public float AxisY { get; set; }
        [Key(4)] public float AxisZ { get; set; }
        /// <summary>
        /// At this fixed rate, 30 degrees per second over 2000 ms past StartUtcMs gives 60 degrees
        /// about the axis.
        /// </summary>
        [Key(5)] public float DegreesPerSecond { get; set; }
    }

    [MessagePackObject]
    public class RockFrozen
    {
        [Key(0)] public int AsteroidId { get; set; }
        /// <summary>
        /// RotX, RotY, RotZ and RotW form the frozen rotation quaternion as loose floats rather
        /// than a Quatf.
        /// </summary>
        [Key(1)] public float RotX { get; set; }
        [Key(2)] public float RotY { get; set; }
        [Key(3)] public float RotZ { get; set; }
        [Key(4)] public float RotW { get; set; }
    }
}
