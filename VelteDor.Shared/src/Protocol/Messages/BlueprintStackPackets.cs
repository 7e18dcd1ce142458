/*
 * Defines the blueprint request and reply pairs: saving a ship stack's DNA string as a blueprint
 * registry entry, building a ship from a blueprint stack through a service provider, fetching a
 * blueprint's DNA by registry id, and querying the manufacture session. Each request that carries
 * a RequestId gets it echoed in its reply, which lets callers match answers to requests. Replies
 * report Success with an Error string, and build and session replies add a ReadyAtUtcTicks time.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>Client → Server: pack a complete local ship stack into its blueprint.</summary>
    [MessagePackObject]
    public class SaveBlueprintRequestPacket
    {
        [Key(0)] public string StackInstanceId { get; set; } = string.Empty;
        [Key(1)] public string RequestId       { get; set; } = string.Empty;
        /// <summary>
        /// The reply's BlueprintRegistryId is the id BlueprintDnaRequestPacket takes to fetch this
        /// DNA back.
        /// </summary>
        [Key(2)] public string DnaString       { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class SaveBlueprintResponsePacket
    {
        /// <summary>
        /// Reply key order differs from the request: Success leads at key 0 and RequestId sits at
        /// key 3.
        /// </summary>
        [Key(0)] public bool   Success               { get; set; }
        [Key(1)] public string Error                 { get; set; } = string.Empty;
        [Key(2)] public int    BlueprintRegistryId   { get; set; }
        [Key(3)] public string RequestId             { get; set; } = string.Empty;
        /// <summary>
        /// Fresh source stack for the immediately-equivalent reconstruction.
        /// Empty for rename/edit updates, where the source stack ID remains valid.
        /// Older clients safely ignore this future-compatible field.
        /// </summary>
        [Key(4)] public string NewStackInstanceId    { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class BuildShipFromBlueprintRequestPacket
    {
        [Key(0)] public string StackInstanceId    { get; set; } = string.Empty;
        [Key(1)] public string RequestId          { get; set; } = string.Empty;
        [Key(2)] public string ServiceProviderId  { get; set; } = string.Empty;
        /// <summary>
        /// ShipName is echoed back at key 4 of BuildShipFromBlueprintResponsePacket.
        /// </summary>
        [Key(3)] public string ShipName           { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class BuildShipFromBlueprintResponsePacket
    {
        [Key(0)] public bool   Success     { get; set; }
        [Key(1)] public string Error       { get; set; } = string.Empty;
        [Key(2)] public string RequestId   { get; set; } = string.Empty;
        [Key(3)] public long   ReadyAtUtcTicks { get; set; }
        [Key(4)] public string ShipName    { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class BlueprintDnaRequestPacket
    {
        /// <summary>
        /// No RequestId here; the response echoes BlueprintRegistryId, its only link to this
        /// request.
        /// </summary>
        [Key(0)] public int BlueprintRegistryId { get; set; }
    }

    [MessagePackObject]
    public class BlueprintDnaResponsePacket
    {
        [Key(0)] public bool   Success             { get; set; }
        [Key(1)] public string Error               { get; set; } = string.Empty;
        [Key(2)] public int    BlueprintRegistryId { get; set; }
        [Key(3)] public string DnaString           { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class GetManufactureSessionRequestPacket
    {
        [Key(0)] public string RequestId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class GetManufactureSessionResponsePacket
    {
        [Key(0)] public bool   Success       { get; set; }
        [Key(1)] public string Error         { get; set; } = string.Empty;
        [Key(2)] public string RequestId     { get; set; } = string.Empty;
        [Key(3)] public string ShipName      { get; set; } = string.Empty;
        [Key(4)] public long   ReadyAtUtcTicks { get; set; }
        /// <summary>
        /// Phase is a string defaulting to "None" rather than empty, so a reply built without
        /// setting it still carries "None".
        /// </summary>
        [Key(5)] public string Phase         { get; set; } = "None";
        [Key(6)] public string FailureMessage { get; set; } = string.Empty;
    }
}
