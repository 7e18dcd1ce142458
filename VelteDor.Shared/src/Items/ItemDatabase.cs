namespace VelteDor.Shared.Items;

/// <summary>
/// The process-wide item catalogue, by id and by name. The server fills it at start from its
/// item definitions (<see cref="Initialize"/>); until then <see cref="IsInitialized"/> is false.
/// </summary>
public static class ItemDatabase
{
    private static Dictionary<int, ItemDefinition> _byId = new();
    private static Dictionary<string, ItemDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsInitialized { get; private set; }

    /// <summary>Replaces the whole catalogue.</summary>
    public static void Initialize(IEnumerable<ItemDefinition> items)
    {
        var byId = new Dictionary<int, ItemDefinition>();
        var byName = new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (ItemDefinition item in items)
        {
            byId[item.Id] = item;
            if (!string.IsNullOrEmpty(item.Name)) byName[item.Name] = item;
        }
        _byId = byId;
        _byName = byName;
        IsInitialized = true;
    }

    public static ItemDefinition? GetItem(int id) => _byId.GetValueOrDefault(id);

    public static ItemDefinition? GetItemByName(string name) =>
        string.IsNullOrEmpty(name) ? null : _byName.GetValueOrDefault(ResolveLegacyModuleName(name));

    public static IEnumerable<ItemDefinition> GetAll() => _byId.Values;

    public static bool IsAmmoDefinition(int id) =>
        GetItem(id) is { } item && (item.Type == ItemType.Ammunition || item.HasSubtype(ItemSubtype.Ammunition));

    /// <summary>Old module names map to today's; no module has been renamed in this version, so names pass through.</summary>
    public static string ResolveLegacyModuleName(string name) => name;
}
