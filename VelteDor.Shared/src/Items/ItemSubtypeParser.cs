/*
 * Turns one subtype string into an array of distinct subtypes, kept in first-seen order, that
 * drops blanks, unknown names, None and repeats.
 */
namespace VelteDor.Shared.Items;

/// <summary>Reads a definition's Subtype column: names or numbers separated by commas, semicolons or '|'.</summary>
public static class ItemSubtypeParser
{
    public static ItemSubtype[] ParseAll(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<ItemSubtype>();
        var result = new List<ItemSubtype>();
        foreach (string part in text.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Enum.TryParse also accepts any number, so IsDefined drops numbers outside the enum;
            // names match case-insensitively, so "engine|Engine" yields one entry.
            if (Enum.TryParse(part, true, out ItemSubtype subtype) && Enum.IsDefined(subtype) && subtype != ItemSubtype.None
                && !result.Contains(subtype))
                result.Add(subtype);
        }
        return result.ToArray();
    }
}
