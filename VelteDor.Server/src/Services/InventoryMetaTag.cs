namespace VelteDor.Server.Services;

/// <summary>
/// The MetaTag of an inventory stack: part of the stack's unique key (storage, definition, tag), so
/// two stacks of one definition merge only when their tags agree.
/// </summary>
public static class InventoryMetaTag
{
    /// <summary>Null and blank become empty; other tags are trimmed.</summary>
    public static string Normalize(string? metaTag) => metaTag?.Trim() ?? string.Empty;

    /// <summary>True when two tags are equal once normalized (ordinal).</summary>
    public static bool CanStack(string? a, string? b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
}
