using MessagePack;
using System;
using System.Collections.Generic;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>One row in a provider catalog — already scaled by the server for the player's loyalty.</summary>
[MessagePackObject]
public class StoreListingDto
{
    [Key(0)] public int DefinitionId { get; set; }
    [Key(1)] public int PriceCredits { get; set; }
    /// <summary>
    /// Units defaults to 1, so a listing built without setting it describes a single unit.
    /// </summary>
    [Key(2)] public int Units { get; set; } = 1;
}

[MessagePackObject]
public class StoreCatalogRequest
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
}

/// <summary>Full listing snapshot, canonically ordered by definition id on the server.</summary>
[MessagePackObject]
public class StoreCatalogResponse
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(1)] public List<StoreListingDto> Listings { get; set; } = new();
    /// <summary>
    /// Error is nullable and stays null unless set. Listings may be empty whether or not an error
    /// is present.
    /// </summary>
    [Key(2)] public string? Error { get; set; }
}

[MessagePackObject]
public class PurchaseStoreItemPacket
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(1)] public int DefinitionId { get; set; }
    /// <summary>
    /// Units defaults to 1. A retry must reuse the same RequestId for the idempotency token below
    /// to take effect.
    /// </summary>
    [Key(2)] public int Units { get; set; } = 1;
    /// <summary>Idempotency token (charge + intake). Default empty struct on legacy clients.</summary>
    [Key(3)] public Guid RequestId { get; set; }
}

[MessagePackObject]
public class PurchaseStoreItemResult
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string? Error { get; set; }
    /// <summary>
    /// RequestId comes back on the result so a client that retried can tell which purchase the
    /// result answers.
    /// </summary>
    [Key(2)] public Guid RequestId { get; set; }
    [Key(3)] public int DefinitionId { get; set; }
    [Key(4)] public int Units { get; set; }

    // No Key = local-only, never sent over the wire.
    [IgnoreMember] public int CreditsSpent { get; set; }
}
