/*
 * Pairs a player's request for a byte-coded activity state, stamped in client UTC milliseconds,
 * with a reply giving the approved state, server time and approval flag.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class ActivityStateRequest
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public byte RequestedState { get; set; }
        [Key(2)] public long ClientTimeMsUtc { get; set; }
    }

    [MessagePackObject]
    public class ActivityStateApproval
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public byte ApprovedState { get; set; }
        [Key(2)] public long ServerTimeMsUtc { get; set; }
        [Key(3)] public bool Approved { get; set; }
        /// <summary>
        /// Reason has no initializer, so it stays null unless set.
        /// </summary>
        [Key(4)] public string Reason { get; set; }
    }
}
