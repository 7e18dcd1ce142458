using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Items.Extensions;

namespace VelteDor.Shared.Crafting;

/// <summary>One material line of a craft: a definition and the units it takes.</summary>
public sealed class CraftMaterial
{
    public int DefinitionId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Quantity { get; init; }
}

/// <summary>
/// The materials a module craft consumes: the module recipe at step 1, scaled to the chosen size
/// step with <see cref="ModuleSizeSteps.BuildUnits"/> (weapons cost the same at every size).
/// </summary>
public static class CraftRecipeUtility
{
    /// <summary>Materials of a module at step 1, by item name.</summary>
    public static readonly KeyValuePair<string, int>[] ModuleRecipeAtStep1 =
    {
        new("Iron", 10),
        new("Aluminum", 4),
        new("Silicon", 1),
    };

    /// <summary>Empty for a non-module, or when the catalogue knows none of the materials.</summary>
    public static List<CraftMaterial> GetScaledMaterials(ItemDefinition? module, int scaleIndex)
    {
        var materials = new List<CraftMaterial>();
        if (module == null || module.Type != ItemType.Module) return materials;

        bool isWeapon = module.ModuleStats?.IsWeapon() ?? false;
        foreach (var line in ModuleRecipeAtStep1)
        {
            var material = ItemDatabase.GetItemByName(line.Key);
            if (material == null) continue;
            var units = ModuleSizeSteps.BuildUnits(line.Value, scaleIndex, isWeapon);
            if (units <= 0) continue;
            materials.Add(new CraftMaterial { DefinitionId = material.Id, Name = material.Name, Quantity = (int)units });
        }
        return materials;
    }
}
