/*
 * MessagePack messages for reading the spawn-trigger catalog: a request with no fields, and a
 * response carrying entries, error text and a denial flag.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Catalog metadata for one qualified spawn trigger.</summary>
[MessagePackObject]
public class SpawnTriggerCatalogEntryDto
{
    [Key(0)] public string TriggerId      { get; set; } = string.Empty;
    [Key(1)] public string DisplayName    { get; set; } = string.Empty;
    [Key(2)] public string Description    { get; set; } = string.Empty;
}

/// <summary>
/// Has no keyed members, so it serializes as an empty array.
/// </summary>
[MessagePackObject]
public class SpawnTriggerCatalogGetRequest
{
}

[MessagePackObject]
public class SpawnTriggerCatalogGetResponse
{
    [Key(0)] public List<SpawnTriggerCatalogEntryDto> Triggers { get; set; } = new();
    [Key(1)] public string Error { get; set; } = string.Empty;
    [Key(2)] public bool Denied { get; set; }
}
