using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Gameplay {
/// <summary>One module offer at a station.</summary>
public class StoreCatalogEntry {
    public int DefinitionId { get; set; }

    /// <summary>
    /// Defaults to one unit per offer.
    /// </summary>
    public int Units { get; set; } = 1;

    public int PriceCredits { get; set; }
}
}
