/*
 * Reports the outcome of a ship module edit, echoing the request's RequestId. ReadyAtUtcTicks is a
 * long tick count and TotalCreditCost a whole credit amount.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class ApplyShipModuleEditResponsePacket
    {
        [Key(0)] public string RequestId         { get; set; } = string.Empty;
        [Key(1)] public bool   Success           { get; set; }
        [Key(2)] public string ErrorMessage      { get; set; } = string.Empty;
        [Key(3)] public long   ReadyAtUtcTicks   { get; set; }
        [Key(4)] public int    TotalCreditCost   { get; set; }
        [Key(5)] public int    MovedToShipSlotId { get; set; }
    }
}
