/*
 * Two delivery channel kinds, where Unreliable is 0 and so is the default.
 */
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Transport
{
    public enum UdpChannel
    {
        Unreliable      = 0,
        ReliableOrdered = 1,
    }
}
