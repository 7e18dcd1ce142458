using MessagePack;

namespace VelteDor.Shared.Items;

/// <summary>
/// The stats of a module, parsed from an item definition's ModuleStatsJson. The JSON keys are the
/// property names; a key that is absent leaves the default.
/// </summary>
[MessagePackObject]
public class ModuleStats
{
    [Key(0)] public ItemSubtype[] Subtypes { get; set; } = System.Array.Empty<ItemSubtype>();
    /// <summary>"Engine", "Energy", "General" or "Computing"; empty when the module needs no slot.</summary>
    [Key(1)] public string ShipSlot { get; set; } = string.Empty;
    [Key(2)] public int ResearchSamples { get; set; }

    [Key(3)] public float Mass { get; set; }
    [Key(4)] public float Thrust { get; set; }
    [Key(5)] public float MaxSpeedContribution { get; set; }
    [Key(6)] public float StructureValue { get; set; }
    [Key(7)] public float ShieldValue { get; set; }

    [Key(8)] public float EnergyCapacity { get; set; }
    [Key(9)] public float EnergyProduction { get; set; }
    /// <summary>MJ per second while powered, or MJ per use when <see cref="EnergyDrainKind"/> is Active.</summary>
    [Key(10)] public float EnergyDrain { get; set; }
    [Key(11)] public ModuleEnergyDrainKind EnergyDrainKind { get; set; }
    [Key(12)] public PowerOffEffect PowerOffEffect { get; set; }
    [Key(13)] public bool IsActiveSkill { get; set; }

    [Key(14)] public float Thermal_Capacity { get; set; }
    [Key(15)] public float Heat_Generation_Passive { get; set; }
    [Key(16)] public float Heat_Generation_Active { get; set; }
    [Key(17)] public float Cooling_Capacity_Rate { get; set; }
    [Key(18)] public float RadiationCapacity { get; set; }

    [Key(19)] public float ResistancePem { get; set; }
    [Key(20)] public float ResistanceKinetic { get; set; }
    [Key(21)] public float ResistanceHeat { get; set; }

    [Key(22)] public float StorageCapacity { get; set; }
    [Key(23)] public float HarvestSpeed { get; set; }

    [Key(24)] public float FireRate { get; set; }
    [Key(25)] public float BaseDamage { get; set; }
    [Key(26)] public float EffectRadius { get; set; }
    [Key(27)] public float ProjectileSpeed { get; set; }
    [Key(28)] public float ProjectileLifetime { get; set; }
    /// <summary>Rounds one launcher holds; 0 means the weapon has no magazine.</summary>
    [Key(29)] public int MagazineSize { get; set; }
    /// <summary>Seconds to refill an empty magazine.</summary>
    [Key(30)] public float ReloadSeconds { get; set; }
    /// <summary>Ammunition names this weapon fires, separated by commas; empty means any.</summary>
    [Key(31)] public string AmmunitionNames { get; set; } = string.Empty;
    /// <summary>For an engine part: "Feed" or "Thrust"; empty for every other module.</summary>
    [Key(32)] public string EnginePartRole { get; set; } = string.Empty;
    /// <summary>For an engine part: the family a feed and a thrust part must share to work together.</summary>
    [Key(33)] public string EngineFamily { get; set; } = string.Empty;
}
