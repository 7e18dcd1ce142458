/*
 * Reply packet that MessagePack encodes by integer key: a success flag, an error string that
 * defaults to empty rather than null, and the location fields below. Each field is pinned to its
 * key number, so both ends must agree on the numbering.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Reply to an <c>ActivateDriveRequest</c>.</summary>
[MessagePackObject]
public class ActivateDriveResponse
{
    [Key(0)] public bool   Success { get; set; }
    [Key(1)] public string Error   { get; set; } = string.Empty;

    // ---- Location payload — populated only on success. Zero on failure ----
    [Key(2)]  public int    EntityId { get; set; }
    /// <summary>
    /// Drive and Dest each pair three long values with three float values.
    /// </summary>
    [Key(3)]  public long   DriveCx  { get; set; }
    [Key(4)]  public long   DriveCy  { get; set; }
    [Key(5)]  public long   DriveCz  { get; set; }
    [Key(6)]  public float  DriveOx  { get; set; }
    [Key(7)]  public float  DriveOy  { get; set; }
    [Key(8)]  public float  DriveOz  { get; set; }
    [Key(9)]  public long   DestCx   { get; set; }
    [Key(10)] public long   DestCy   { get; set; }
    [Key(11)] public long   DestCz   { get; set; }
    [Key(12)] public float  DestOx   { get; set; }
    [Key(13)] public float  DestOy   { get; set; }
    [Key(14)] public float  DestOz   { get; set; }
    [Key(15)] public float  RunSeconds { get; set; }
}
