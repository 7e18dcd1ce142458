/*
 * Covers crafting and research: a client can request the current CraftingStatePacket, start
 * research from an item stack, or craft a module, and each request is tagged with a RequestId.
 * ResearchStartResponse embeds a full state snapshot, so the result of starting research and the
 * new research state arrive together.
 */
namespace VelteDor.Shared.Protocol.Messages;

using System.Collections.Generic;
using MessagePack;

[MessagePackObject]
public class CraftingStateRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
}

[MessagePackObject]
public class CraftingStatePacket
{
    [Key(0)] public long ServerTimeMsUtc { get; set; }
    [Key(1)] public List<int> UnlockedModuleDefinitionIds { get; set; } = new();
    [Key(2)] public int ActiveResearchModuleDefinitionId { get; set; }
    /// <summary>
    /// ActiveResearchCompletionMsUtc is a UTC millisecond time on the same clock as
    /// ServerTimeMsUtc, so the remaining time is their difference; for example, 125000 minus 65000
    /// gives 60000 ms.
    /// </summary>
    [Key(3)] public long ActiveResearchCompletionMsUtc { get; set; }
    [Key(4)] public string ErrorMessage { get; set; } = string.Empty;
}

[MessagePackObject]
public class ResearchStartRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public string StackInstanceId { get; set; } = string.Empty;
    [Key(2)] public string ServiceProviderId { get; set; } = string.Empty;
}

[MessagePackObject]
public class ResearchStartResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string RequestId { get; set; } = string.Empty;
    [Key(2)] public string ErrorMessage { get; set; } = string.Empty;
    [Key(3)] public CraftingStatePacket State { get; set; } = new();
}

[MessagePackObject]
public class CraftModuleRequest
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public int ModuleDefinitionId { get; set; }
    [Key(2)] public string ServiceProviderId { get; set; } = string.Empty;
    /// <summary>
    /// ScaleIndex defaults to 1, not 0.
    /// </summary>
    [Key(3)] public int ScaleIndex { get; set; } = 1;
    [Key(4)] public string BenchKey { get; set; } = string.Empty;
}

[MessagePackObject]
public class CraftModuleResponse
{
    [Key(0)] public bool Success { get; set; }
    [Key(1)] public string RequestId { get; set; } = string.Empty;
    [Key(2)] public string ErrorMessage { get; set; } = string.Empty;
}
