using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Items;

/// <summary>
/// Stock layouts of blueprint items that are granted already filled (store, loot): such a grant
/// registers its template DNA so the stack can be built from.
/// </summary>
public static class BlueprintTemplates
{
    /// <summary>The template DNA of a definition, or null when it has none (the empty blueprint has none).</summary>
    public static string? GetTemplateDna(int definitionId) =>
        definitionId == BlueprintRegistryKeys.FilledBlueprintDefinitionId
            ? ShipVisualDNA.DefaultPlayerStartingDna
            : null;
}
