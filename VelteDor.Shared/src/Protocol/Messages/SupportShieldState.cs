/*
 * Shield-projector snapshot for one actor, encoded by MessagePack under keys 0 to 12. It holds
 * caster and target ids, hit points against a maximum, a radius, timers, and a phase index with
 * its own seconds counter.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Allied shield-projector state for one allied actor. Encounter-scoped.</summary>
[MessagePackObject]
public class SupportShieldState
{
    [Key(0)]  public int    Kind { get; set; }
    [Key(1)]  public int    LayerId { get; set; }
    [Key(2)]  public int    CasterId { get; set; }
    [Key(3)]  public int    TargetId { get; set; }
    [Key(4)]  public bool   Active { get; set; }
    [Key(5)]  public float  Hp { get; set; }
    [Key(6)]  public float  HpMax { get; set; }
    [Key(7)]  public float  Radius { get; set; }
    /// <summary>
    /// ModuleName defaults to empty, so an unset name never goes out as null.
    /// </summary>
    [Key(8)]  public string ModuleName { get; set; } = string.Empty;
    [Key(9)]  public float  RemainingSeconds { get; set; }
    [Key(10)] public float  CooldownSeconds { get; set; }
    [Key(11)] public int    Phase { get; set; }
    [Key(12)] public float  PhaseSeconds { get; set; }
}
