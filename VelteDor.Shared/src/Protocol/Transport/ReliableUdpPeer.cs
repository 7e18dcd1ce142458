namespace VelteDor.Shared.Protocol.Transport;

using System;
using System.Collections.Generic;

/// <summary>
/// Both channels of a <see cref="UdpChannel"/> frame, for one remote peer. Datagram framing on the wire:
///   magic:1 (0xA5)  kind:1  ...
/// kind 0 = unreliable:  payload follows directly
/// kind 1 = reliable:    msg_seq:u32, payload follows        (held for ack, resent, delivered once, in order)
/// kind 2 = ack:         msg_seq:u32                          (acknowledges a reliable datagram)
///
/// The magic byte rides in byte 0, and no kind is 0xA5 (165), so an inbound datagram's first byte decides
/// which path it is: anything else is a raw pre-channel datagram (the login round trip) and is never framed by
/// the peer at all. Framing an unreliable datagram costs two bytes and one copy of the payload; the bytes
/// are what guarantee the receive loop cannot mistake a login reply for a game frame just because
/// a frame happens to start with kind 0.
///
/// Pure logic: no sockets, no clock of its own beyond DateTime.UtcNow, no threads. The transport feeds it
/// datagrams and reads back what to send; tick pacing is the caller's.
/// </summary>
public sealed class ReliableUdpPeer
{
    public const byte Magic = 0xA5;

    private const byte KindUnreliable = 0;
    private const byte KindReliable = 1;
    private const byte KindAck = 2;
    /// <summary>
    /// Unreliable and reliable frames both begin with the magic and kind bytes; TryUnframe rejects
    /// anything shorter than 2 bytes.
    /// </summary>
    private const int UnreliableHeader = 2; // magic + kind
    private const int ReliableHeader = 6; // magic + kind + msg_seq

    /// <summary>How long before an unacknowledged reliable datagram is sent again.</summary>
    public TimeSpan ResendInterval { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>After this long without an ack the peer is declared gone and everything pending is dropped.</summary>
    public TimeSpan GiveUpAfter { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Reorder buffer bound: a sequence further ahead than this is not held.</summary>
    public int ReorderWindow { get; set; } = 256;

    /// <summary>
    /// Both sequences start at 1, and Reset puts them back there; the two ends must agree on this
    /// for the first reliable frame to be delivered rather than parked.
    /// </summary>
    private uint _nextOutgoingSeq = 1;
    private uint _nextExpectedSeq = 1;

    private readonly Dictionary<uint, Pending> _awaitingAck = new();      // reliable only — unreliable frames are never held
    /// <summary>
    /// Parked payloads are copies, so the caller can reuse its receive buffer.
    /// </summary>
    private readonly Dictionary<uint, byte[]> _heldForOrder = new();      // received reliable payload parked until its predecessors arrive

    /// <summary>Reliable datagrams sent and not yet acknowledged. For diagnostics and the give-up path, not control flow.</summary>
    public int UnacknowledgedCount => _awaitingAck.Count;

    public int HeldForOrderCount => _heldForOrder.Count;

    /// <summary>True once any pending reliable datagram has waited past GiveUpAfter. Sticky until Reset.</summary>
    public bool PeerIsGone { get; private set; }

    /// <summary>Wrap an outgoing frame. Reliable frames are retained and keep coming back from <see cref="CollectRetransmissions"/> until acknowledged.
    /// The unreliable path still gets the magic+kind header — see the class summary for why a raw payload is never put on the wire.</summary>
    public byte[] Frame(byte[] payload, UdpChannel channel)
    {
        if (channel == UdpChannel.Unreliable)
        {
            byte[] datagram = new byte[UnreliableHeader + payload.Length];
            datagram[0] = Magic;
            datagram[1] = KindUnreliable;
            Buffer.BlockCopy(payload, 0, datagram, UnreliableHeader, payload.Length);
            return datagram;
        }

        // The sequence wraps after 2^32 frames; SequenceIsOlderThan compares with wrap so ordering
        // holds across the wrap.
        uint seq = _nextOutgoingSeq++;
        byte[] reliableDatagram = new byte[ReliableHeader + payload.Length];
        reliableDatagram[0] = Magic;
        reliableDatagram[1] = KindReliable;
        WriteUInt32(reliableDatagram, 2, seq);
        Buffer.BlockCopy(payload, 0, reliableDatagram, ReliableHeader, payload.Length);

        DateTime now = DateTime.UtcNow;
        // The stored datagram is the exact byte array returned, and the same array is resent
        // later; the caller must not change it.
        _awaitingAck[seq] = new Pending { Datagram = reliableDatagram, FirstSent = now, LastSent = now };
        return reliableDatagram;
    }

    /// <summary>
    /// Take one inbound datagram. Appends zero or more deliverable payloads, in order, to <paramref name="delivered"/>
    /// and zero or one ack datagram to <paramref name="toSend"/>. Returns false only for a datagram this peer cannot
    /// frame at all (wrong magic, unknown kind, too short) — the caller decides what to do with that, which on a
    /// known remote endpoint should at minimum be worth counting, since it means a framing bug or a bad actor.
    /// Kind 0 (unreliable) hands its payload back as-is.
    /// </summary>
    public bool TryUnframe(byte[] datagram, int length, out List<byte[]> delivered, out List<byte[]> toSend)
    {
        delivered = new List<byte[]>();
        toSend = new List<byte[]>();

        // Too short or wrong magic is rejected before reading the kind; an unreliable frame may
        // have an empty payload.
        if (length < UnreliableHeader || datagram[0] != Magic)
        {
            return false;
        }

        byte kind = datagram[1];
        if (kind == KindUnreliable)
        {
            delivered.Add(Slice(datagram, UnreliableHeader, length - UnreliableHeader));
            return true;
        }

        // Ack and reliable frames both need the 4-byte sequence number; a kind byte above 2 is
        // only rejected after this check.
        if (length < ReliableHeader)
        {
            return false;
        }

        uint seq = ReadUInt32(datagram, 2);

        if (kind == KindAck)
        {
            // Idempotent: a duplicate or late ack for an already-settled id is a no-op by construction.
            _awaitingAck.Remove(seq);
            return true;
        }

        if (kind != KindReliable)
        {
            return false;
        }

        // Ack even a duplicate — the sender resends until it hears one, and an old duplicate is the usual way it learns of a lost ack.
        toSend.Add(BuildAck(seq));

        // Uses a modular compare, so a duplicate from just before a wrap still counts as old.
        if (SequenceIsOlderThan(seq, _nextExpectedSeq))
        {
            return true; // already delivered; the ack above is all that is owed
        }

        if (seq == _nextExpectedSeq)
        {
            delivered.Add(Slice(datagram, ReliableHeader, length - ReliableHeader));
            _nextExpectedSeq++;

            // Flush anything this arrival unblocked, in order.
            while (_heldForOrder.TryGetValue(_nextExpectedSeq, out byte[]? held))
            {
                delivered.Add(held);
                _heldForOrder.Remove(_nextExpectedSeq);
                _nextExpectedSeq++;
            }
            return true;
        }

        // Ahead of expectation: park it unless that would run past the window — holding every out-of-window frame would be its own leak.
        uint gap = seq - _nextExpectedSeq;
        // A duplicate of a parked frame is dropped and acked again; a frame beyond the window is
        // dropped unacked, so the sender keeps resending it until the window reaches it.
        if (gap > ReorderWindow)
        {
            toSend.Clear();
        }
        else if (!_heldForOrder.ContainsKey(seq))
        {
            _heldForOrder[seq] = Slice(datagram, ReliableHeader, length - ReliableHeader);
        }
        return true;
    }

    /// <summary>The reliable datagrams whose resend interval has elapsed; pending datagrams older than GiveUpAfter are dropped and mark the peer as gone.
    /// Unreliable datagrams never appear here.</summary>
    public List<byte[]> CollectRetransmissions()
    {
        List<byte[]> resend = new();
        DateTime now = DateTime.UtcNow;
        List<uint>? gone = null;

        foreach (KeyValuePair<uint, Pending> pending in _awaitingAck)
        {
            // Give-up is measured from the first send, not the last, so regular resends never
            // extend a dead peer's lifetime.
            if (now - pending.Value.FirstSent > GiveUpAfter)
            {
                PeerIsGone = true;
                (gone ??= new List<uint>()).Add(pending.Key);
                continue;
            }

            if (now - pending.Value.LastSent >= ResendInterval)
            {
                // Pending is a class, so changing LastSent through the enumerated value updates
                // the stored entry.
                pending.Value.LastSent = now;
                resend.Add(pending.Value.Datagram);
            }
        }

        if (gone != null)
        {
            foreach (uint dropped in gone)
            {
                _awaitingAck.Remove(dropped);
            }
        }
        return resend;
    }

    /// <summary>Drop everything pending and start the sequences over, so an old session's pending datagrams do not leak into a new one.</summary>
    public void Reset()
    {
        // This does not notify the remote; it must reset at the same moment, or its expected
        // sequence will reject or park our new frames.
        _nextOutgoingSeq = 1;
        _nextExpectedSeq = 1;
        _awaitingAck.Clear();
        _heldForOrder.Clear();
        PeerIsGone = false;
    }

    /// <summary>True for a datagram this peer frames, false for anything else (notably the raw login round trip, which never
    /// passes through a peer). Cheap enough for a receive loop to call on every datagram it gets, framed or not.</summary>
    public static bool IsFramed(byte[] datagram, int length) => length >= UnreliableHeader && datagram[0] == Magic;

    /// <summary>Per-tick state and latency probes go unreliable — a lost one is superseded by the next; every other message is reliable and ordered.</summary>
    public static UdpChannel ChannelFor(NetMsgId msgId) => msgId switch
    {
        NetMsgId.InputCmd or NetMsgId.WorldSnapshot or NetMsgId.Ping or NetMsgId.Pong => UdpChannel.Unreliable,
        _ => UdpChannel.ReliableOrdered,
    };

    private byte[] BuildAck(uint seq)
    {
        byte[] ack = new byte[ReliableHeader];
        ack[0] = Magic;
        ack[1] = KindAck;
        WriteUInt32(ack, 2, seq);
        return ack;
    }

    /// <summary>Modular comparison: the id is wire-sized, so "older" must wrap rather than compare raw.</summary>
    private static bool SequenceIsOlderThan(uint a, uint b) => (int)(a - b) < 0;

    private static byte[] Slice(byte[] source, int offset, int count)
    {
        byte[] result = new byte[count];
        Buffer.BlockCopy(source, offset, result, 0, count);
        return result;
    }

    // Little-endian explicit — wire bytes never depend on the host.
    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value & 0xFF);
        buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
        buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
        buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    private static uint ReadUInt32(byte[] buffer, int offset)
    {
        // The int shift of byte 3 may set the sign bit; the cast to uint restores the original
        // value.
        return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
    }

    private sealed class Pending
    {
        public byte[] Datagram = Array.Empty<byte>();
        public DateTime FirstSent;
        public DateTime LastSent;
    }
}
