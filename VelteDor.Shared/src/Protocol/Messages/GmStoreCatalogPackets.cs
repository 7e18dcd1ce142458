using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>GM → Server: read a provider's stored catalog, without the default fallback players see.</summary>
[MessagePackObject]
public class GmStoreCatalogGetRequest
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
}

[MessagePackObject]
public class GmStoreCatalogGetResponse
{
    [Key(0)] public bool Denied { get; set; }
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(3)] public List<StoreListingDto> Listings { get; set; } = new();
}

/// <summary>GM → Server: add a listing, or replace the price and units of an existing one.</summary>
[MessagePackObject]
public class GmStoreCatalogAddRequest
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(1)] public int DefinitionId { get; set; }
    [Key(2)] public int PriceCredits { get; set; }
    [Key(3)] public int Units { get; set; } = 1;
}

[MessagePackObject]
public class GmStoreCatalogRemoveRequest
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(1)] public int DefinitionId { get; set; }
}

/// <summary>Reply to an add or remove; on success it carries the provider's whole updated catalog.</summary>
[MessagePackObject]
public class GmStoreCatalogMutateResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public bool Denied { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    [Key(3)] public string ServiceProviderId { get; set; } = string.Empty;
    [Key(4)] public List<StoreListingDto> Listings { get; set; } = new();
}
