namespace VelteDor.Shared.Combat;

/// <summary>
/// Outcome of one damage application against a player, GM structure or GM spawn, with the
/// target's vitals after the hit. The default value means nothing was hit.
/// </summary>
public struct CombatHitReport
{
    public int TargetEntityId { get; set; }
    public float DamageDealt { get; set; }
    public float TargetStructureCurrent { get; set; }
    public float TargetStructureMax { get; set; }
    public float TargetShieldCurrent { get; set; }
    public float TargetShieldMax { get; set; }
    public bool TargetDestroyed { get; set; }
    public string? TargetName { get; set; }

    /// <summary>True when a target took damage.</summary>
    public readonly bool HasHit => TargetEntityId != 0 && DamageDealt > 0f;
}
