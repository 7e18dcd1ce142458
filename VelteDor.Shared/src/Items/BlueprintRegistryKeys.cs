using System.Globalization;
using System.Text.Json;

namespace VelteDor.Shared.Items;

/// <summary>
/// How a blueprint stack names its registered DNA: the "BlueprintId" key of the stack's CustomData
/// (a JSON object of string values), mirrored into the stack's MetaTag so stacks of one blueprint
/// group together.
/// </summary>
public static class BlueprintRegistryKeys
{
    /// <summary>An empty blueprint, to be filled with a ship layout.</summary>
    public const int EmptyBlueprintDefinitionId = 467;

    /// <summary>A filled blueprint carrying a registered layout.</summary>
    public const int FilledBlueprintDefinitionId = 468;

    public const string BlueprintIdKey = "BlueprintId";
    public const string ShipDnaKey = "ShipDna";

    public static bool IsBlueprintDefinitionId(int definitionId) =>
        definitionId == EmptyBlueprintDefinitionId || definitionId == FilledBlueprintDefinitionId;

    /// <summary>The MetaTag of a stack holding this registry id: the id in invariant digits.</summary>
    public static string BuildBlueprintMetaTag(int blueprintId) => blueprintId.ToString(CultureInfo.InvariantCulture);

    /// <summary>CustomData JSON for a filled blueprint; the DNA is left out when blank.</summary>
    public static string BuildCustomDataJson(int blueprintId, string? shipDna)
    {
        var data = new Dictionary<string, string> { [BlueprintIdKey] = BuildBlueprintMetaTag(blueprintId) };
        if (!string.IsNullOrWhiteSpace(shipDna))
            data[ShipDnaKey] = shipDna;
        return JsonSerializer.Serialize(data);
    }

    /// <summary>Reads a positive registry id from parsed CustomData.</summary>
    public static bool TryGetBlueprintId(IReadOnlyDictionary<string, string>? data, out int blueprintId)
    {
        blueprintId = 0;
        return data != null
            && data.TryGetValue(BlueprintIdKey, out var text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out blueprintId)
            && blueprintId > 0;
    }

    /// <summary>Reads a positive registry id from CustomData JSON; false for blank or malformed JSON.</summary>
    public static bool TryGetBlueprintIdFromJson(string? customDataJson, out int blueprintId)
    {
        blueprintId = 0;
        if (string.IsNullOrWhiteSpace(customDataJson)) return false;
        try
        {
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(customDataJson);
            return TryGetBlueprintId(data, out blueprintId);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
