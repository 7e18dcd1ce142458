using MessagePack;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>One-way weapon shot packet. Sent when a player's client fires
/// a weapon; the server (authorative) validates and broadcasts the FX to
/// every other client in the world via its own one-way overload.
///
/// DNA is intentionally NOT in this packet — every connected client already
/// holds the shooter's DNA in WorldObjectCache (delivered with the world-entry
/// snapshot and updated by UpdateShipVisualsPacket on install/uninstall), so
/// repeating it per shot would just bloat the wire without adding information.
/// Clients look it up by AttackerPlayerId when rendering.</summary>
[MessagePackObject]
public class WeaponShotBroadcast
{
    /// <summary>
    /// Clients also use AttackerPlayerId as the key to look up the shooter's DNA in
    /// WorldObjectCache.
    /// </summary>
    [Key(0)] public int      AttackerPlayerId { get; set; }   // server-authoritative
    [Key(1)] public int      TargetEntityId { get; set; }     // 0 = no lock, otherwise the locked entity id
    [Key(2)] public int      AmmoDefinitionId { get; set; }   // selected ammo item definition (visual + damage)
    [Key(3)] public WorldPos Origin { get; set; }             // global, integer u64 per coord — anchor projectile visual
    /// <summary>
    /// Origins is nullable, so readers must handle a missing array. Origin is a separate key and is
    /// present either way.
    /// </summary>
    [Key(4)] public WorldPos[]? Origins { get; set; }         // global per-emitter muzzle anchors for ammo-tagged slots in the same fire pulse
    [Key(5)] public WorldPos TargetPosition { get; set; }     // authoritative target position for cosmetic projectile travel
}
