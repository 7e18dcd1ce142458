using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Sell ONE instance row of multi-instance storage back to its provider for a fixed credit price.
/// The row is removed (no reusable post-refund gap).
/// </summary>
[MessagePackObject]
public class SellStoreItemPacket
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;

    /// <summary>Row id that contains <see cref="StackInstanceId"/> as an instance_ids member.</summary>
    [Key(1)] public string SourceStorageId { get; set; } = string.Empty;

    /// <summary>Single instance id (UUID string) in that row.</summary>
    [Key(2)] public string StackInstanceId { get; set; } = string.Empty;

    /// <summary>
    /// Units defaults to 1, matching the single instance row that this packet sells.
    /// </summary>
    [Key(3)] public int Units { get; set; } = 1;

    /// <summary>Idempotency token (charge + intake + row removal). Default empty string on legacy clients.</summary>
    [Key(4)] public string RequestId { get; set; } = string.Empty;
}

[MessagePackObject]
public class SellStoreItemResult
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string? Error { get; set; }
    /// <summary>
    /// RequestId is a string on sell packets but a Guid on PurchaseStoreItemPacket. The two token
    /// types are not interchangeable.
    /// </summary>
    [Key(2)] public string RequestId { get; set; } = string.Empty;

    [Key(3)] public int DefinitionId { get; set; }

    [Key(4)] public int Units { get; set; }

    [Key(5)] public int CreditsGranted { get; set; }
}

[MessagePackObject]
public class SellStoreItemLineDto
{
    /// <summary>
    /// Each line names one row and instance, like a SellStoreItemPacket. The provider and token are
    /// carried once on the batch instead of per line.
    /// </summary>
    [Key(0)] public string SourceStorageId { get; set; } = string.Empty;

    [Key(1)] public string StackInstanceId { get; set; } = string.Empty;

    [Key(2)] public int Units { get; set; } = 1;
}

/// <summary>Sell one or more storage rows to the same provider in one request and one credit payment.</summary>
[MessagePackObject]
public class SellStoreItemsBatchPacket
{
    [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;

    [Key(1)] public string RequestId { get; set; } = string.Empty;

    /// <summary>Client-estimated total; server rejects a mismatch.</summary>
    [Key(3)] public int ExpectedCredits { get; set; }

    /// <summary>
    /// Items is declared after ExpectedCredits but keyed 2. The wire order follows the Key numbers,
    /// not source order, so keep the numbers as they are.
    /// </summary>
    [Key(2)] public System.Collections.Generic.List<SellStoreItemLineDto> Items { get; set; } =
        new System.Collections.Generic.List<SellStoreItemLineDto>();
}

[MessagePackObject]
public class SellStoreItemsBatchResult
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string? Error { get; set; }
    [Key(2)] public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// This is one credit total for the whole batch, paid as a single payment.
    /// </summary>
    [Key(3)] public int CreditsGranted { get; set; }
    [Key(4)] public int StacksSold { get; set; }
}
