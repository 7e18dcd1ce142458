/*
 * Pairs the player's control intent, meaning move axes, yaw, pitch and buttons, with the client's
 * own reported position, rotation and velocity, each under a fixed MessagePack key.
 */
using MessagePack;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages;

// Client -> Server: per-tick input.
[MessagePackObject]
public class InputCmd
{
    [Key(0)] public int PlayerId { get; set; }

    [Key(1)] public int CmdId { get; set; }

    [Key(2)] public int ClientTick { get; set; }

    [Key(3)] public float MoveX { get; set; }

    [Key(4)] public float MoveY { get; set; }

    [Key(5)] public float Yaw { get; set; }

    [Key(6)] public float Pitch { get; set; }

    [Key(7)] public InputButtons Buttons { get; set; }

    [Key(8)] public WorldPos Position { get; set; }

    [Key(9)] public Quatf Rotation { get; set; }

    [Key(10)] public Vec3f Velocity { get; set; }
}
