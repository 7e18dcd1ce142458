/*
 * Wraps one UdpClient so that traffic with a peer switches to framed, reliable delivery once that
 * peer sends a framed datagram, while short printable ASCII datagrams are handled as hole-punch
 * and rendezvous control text. ReceiveAsync reads raw datagrams and records each sender in a
 * shared peer table. It unframes framed datagrams through that peer's ReliableUdpPeer under its
 * lock and queues the payloads, but returns unframed game datagrams as they are. Send and
 * SendAsync frame outgoing data only for peers marked direct. A 100 ms timer resends
 * unacknowledged frames and drops quiet peers, and an optional rendezvous link announces this
 * server every 20 seconds.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Transport;

namespace VelteDor.Server.Net;

public sealed class GameUdpSocket : IDisposable
{
    /// <summary>
    /// Sent as the knock and matched exactly on arrival; being short printable ASCII, it is routed
    /// by IsAsciiControl to HandleControl.
    /// </summary>
    private const string PunchKnock = "ZGPUNCH";
    private readonly UdpClient _inner;
    private readonly Timer _pump;
    /// <summary>
    /// Keyed by remote endpoint and shared by the receive path, the send path and the pump timer,
    /// so each peer's reliability state is touched only under its Gate.
    /// </summary>
    private readonly ConcurrentDictionary<IPEndPoint, PeerState> _peers = new();
    /// <summary>
    /// One framed datagram can unframe into several payloads; the ones not yet returned wait here
    /// for later ReceiveAsync calls.
    /// </summary>
    private readonly ConcurrentQueue<UdpReceiveResult> _readyToDeliver = new();
    private RendezvousLink? _rendezvous;

    public bool Verbose { get; set; }

    public GameUdpSocket(IPEndPoint bindTo)
    {
        _inner = new UdpClient(bindTo);
        // First fires 100 ms after construction and then every 100 ms on a thread-pool thread, at
        // the same time as receives and sends.
        _pump = new Timer(_ => Pump(), null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
    }

    public int LocalPort => ((IPEndPoint)_inner.Client.LocalEndPoint!).Port;

    public int DirectPeerCount => _peers.Values.Count(p => p.IsDirect);

    public async Task<UdpReceiveResult> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Queued payloads are drained before the socket is read again, so they come back in
            // the order they were unframed.
            if (_readyToDeliver.TryDequeue(out var ready)) return ready;

            // Loop until a datagram we're willing to hand to the game protocol arrives.
            while (true)
            {
                var result = await _inner.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                var buffer = result.Buffer;
                var from = result.RemoteEndPoint;
                if (buffer.Length == 0) continue;

                // Every non-empty datagram, control text included, creates or refreshes the
                // sender's entry, which keeps Pump from dropping it.
                var peer = _peers.GetOrAdd(from, _ => new PeerState());
                peer.LastHeard = DateTime.UtcNow;

                if (IsAsciiControl(buffer))
                {
                    HandleControl(Encoding.ASCII.GetString(buffer).Trim(), from);
                    continue;
                }

                // A datagram that is neither control text nor framed goes straight to the caller
                // with no reliability step.
                if (!ReliableUdpPeer.IsFramed(buffer, buffer.Length))
                    return result;

                // From here on, Wrap frames what is sent to this endpoint.
                peer.IsDirect = true;

                List<byte[]> delivered;
                List<byte[]> protocolAck;
                lock (peer.Gate)
                {
                    // If the reliability layer rejects the datagram, nothing is delivered and the
                    // inner loop reads the next one.
                    if (!peer.Reliability.TryUnframe(buffer, buffer.Length, out delivered, out protocolAck))
                        continue;
                }

                // Protocol ACKs go out unwrapped before the payloads are queued.
                foreach (var ack in protocolAck)
                    await SendRawAsync(ack, from).ConfigureAwait(false);

                foreach (var payload in delivered)
                    _readyToDeliver.Enqueue(new UdpReceiveResult(payload, from));

                // Leaves the inner loop so the outer loop returns the first queued payload; if the
                // frame yielded none, the outer loop reads the socket again.
                break;
            }
        }
    }

    public async Task<int> SendAsync(byte[] data, int length, IPEndPoint to)
    {
        var framed = Wrap(data, length, to);
        return await _inner.SendAsync(framed, framed.Length, to);
    }

    public int Send(byte[] data, int length, IPEndPoint to)
    {
        var framed = Wrap(data, length, to);
        return _inner.Send(framed, framed.Length, to);
    }

    /// <summary>
    /// Outbound game datagrams stay as plain UDP until the peer has sent us a framed datagram;
    /// from then on they are framed on the channel their message id calls for.
    /// </summary>
    private byte[] Wrap(byte[] data, int length, IPEndPoint to)
    {
        // Unknown or not-yet-direct peers get plain bytes, copied down to length only when length
        // is shorter than the buffer.
        if (!_peers.TryGetValue(to, out var peer) || !peer.IsDirect)
            return length == data.Length ? data : data.AsSpan(0, length).ToArray();

        var payload = length == data.Length ? data : data.AsSpan(0, length).ToArray();
        var channel = ChannelForPacket(payload);

        lock (peer.Gate)
            return peer.Reliability.Frame(payload, channel);
    }

    /// <summary>
    /// The message id is read little-endian from bytes 1 and 2: bytes [x, 0x34, 0x12] give id
    /// 0x1234. Packets under three bytes carry no id and go reliable-ordered.
    /// </summary>
    private static UdpChannel ChannelForPacket(byte[] packet)
    {
        if (packet.Length < 3)
            return UdpChannel.ReliableOrdered;

        return ReliableUdpPeer.ChannelFor((NetMsgId)((ushort)(packet[1] | (packet[2] << 8))));
    }

    /// <summary>Protocol ACKs go out as they are, not wrapped.</summary>
    private Task SendRawAsync(byte[] data, IPEndPoint to)
        => _inner.SendAsync(data, data.Length, to);

    private sealed class PeerState
    {
        public bool IsDirect;
        public readonly ReliableUdpPeer Reliability = new();
        public readonly object Gate = new();
        public DateTime LastHeard = DateTime.UtcNow;
    }

    // --- rendezvous ---------------------------------------------------------

    public void EnableRendezvous(string host, int port, string serverId, string secret)
    {
        // Disposing the old link first stops its announce timer, so only one link keeps sending
        // BIND.
        _rendezvous?.Dispose();
        _rendezvous = new RendezvousLink(host, port, serverId, secret, this);
    }

    /// <summary>Knock on a peer's address repeatedly, so our firewall lets it reach us.</summary>
    public void PunchTo(IPEndPoint peer)
    {
        if (Verbose) Console.WriteLine($"[DirectUdp] Knocking on {peer} so it can reach us");
        var knock = Encoding.ASCII.GetBytes(PunchKnock);
        _ = Task.Run(async () =>
        {
            // Eight knocks 150 ms apart, about 1.2 s in all, run in the background while PunchTo
            // returns at once; send errors are swallowed so one failure doesn't end the run.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                try { await _inner.SendAsync(knock, knock.Length, peer); } catch { }
                await Task.Delay(150);
            }
        });
    }

    private sealed class RendezvousLink : IDisposable
    {
        private readonly Timer _timer;
        private readonly GameUdpSocket _socket;
        private readonly IPEndPoint? _endpoint;
        private readonly byte[] _bind;

        public RendezvousLink(string host, int port, string serverId, string secret, GameUdpSocket socket)
        {
            _socket = socket;
            try
            {
                // A literal IP is used as is; otherwise the first IPv4 address from DNS is used.
                // If the lookup fails or finds no IPv4 address, _endpoint stays null, Announce
                // sends nothing and IsRendezvousService rejects every PUNCH.
                var address = IPAddress.TryParse(host, out var literal)
                    ? literal
                    : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                _endpoint = new IPEndPoint(address, port);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DirectUdp] Could not look up the rendezvous service: {ex.Message}");
            }
            // Our own local endpoint goes along with the bind when we can tell it.
            var localHint = TryDescribeLocalEndpoint(_endpoint, socket.LocalPort);
            _bind = localHint is null
                ? Encoding.ASCII.GetBytes($"BIND {serverId} {secret}")
                : Encoding.ASCII.GetBytes($"BIND {serverId} {secret} {localHint}");
            // The first BIND goes out at once and then every 20 seconds, sent from the game socket
            // itself so it carries the game port as its source port.
            _timer = new Timer(_ => Announce(), null, TimeSpan.Zero, TimeSpan.FromSeconds(20));
        }

        /// <summary>
        /// The address this machine uses on its route to the rendezvous service. Opening a UDP
        /// socket and connecting it sends nothing; it only makes the OS pick the outgoing interface.
        /// </summary>
        public IPEndPoint? Endpoint => _endpoint;

        private static string? TryDescribeLocalEndpoint(IPEndPoint? service, int gamePort)
        {
            if (service is null) return null;
            try
            {
                // A separate throwaway socket is used; only the local address the OS picks is
                // kept.
                using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                probe.Connect(service);
                if (probe.LocalEndPoint is not IPEndPoint local) return null;
                return $"{local.Address}:{gamePort}";
            }
            catch { return null; }
        }

        private void Announce()
        {
            if (_endpoint is null) return;
            try { _socket._inner.Send(_bind, _bind.Length, _endpoint); } catch { }
        }

        public void Dispose() => _timer.Dispose();
    }

    private void HandleControl(string text, IPEndPoint from)
    {
        // "PUNCH ip:port" — the rendezvous service telling us where a joiner is.
        if (text.StartsWith("PUNCH ", StringComparison.Ordinal))
        {
            if (!IsRendezvousService(from))
            {
                if (Verbose) Console.WriteLine($"[DirectUdp] Ignoring PUNCH from {from}");
                return;
            }
            // text[6..] drops the "PUNCH " prefix, and the rest must parse as ip:port.
            if (IPEndPoint.TryParse(text[6..].Trim(), out var peer)) PunchTo(peer);
            else if (Verbose) Console.WriteLine($"[DirectUdp] Could not read the address in '{text}'");
            return;
        }

        // A knock from a joiner — reply so it opens its firewall too.
        if (text == PunchKnock)
        {
            var bytes = Encoding.ASCII.GetBytes(PunchKnock);
            // Answers the knock on the same socket so the joiner's side sees traffic coming back
            // from our game port.
            try { _inner.Send(bytes, bytes.Length, from); } catch { }
            return;
        }

        // Any other control text is dropped without a trace.
        if (Verbose && (text.StartsWith("ERR", StringComparison.Ordinal) || text == "OK"))
            Console.WriteLine($"[DirectUdp] Rendezvous said '{text}'");
    }

    private bool IsRendezvousService(IPEndPoint from)
    {
        if (_rendezvous?.Endpoint is not { } service) return false;
        // IPv4-mapped IPv6 addresses are turned back into IPv4, so the same host compares equal
        // however the socket reported it.
        var a = from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address;
        var b = service.Address.IsIPv4MappedToIPv6 ? service.Address.MapToIPv4() : service.Address;
        return from.Port == service.Port && a.Equals(b);
    }

    /// <summary>Resend anything unacknowledged and forget peers that have gone quiet.</summary>
    private void Pump()
    {
        var now = DateTime.UtcNow;
        // Removing entries while enumerating a ConcurrentDictionary is allowed, so quiet peers can
        // be dropped during this loop.
        foreach (var pair in _peers)
        {
            var peer = pair.Value;
            // Only framed peers have anything to resend; plain ones are still dropped when idle.
            if (peer.IsDirect)
            {
                List<byte[]> resend;
                // Retransmissions are collected under the lock but sent outside it, so network
                // sends never hold the peer's Gate.
                lock (peer.Gate) resend = peer.Reliability.CollectRetransmissions();
                foreach (var b in resend)
                    try { _inner.Send(b, b.Length, pair.Key); } catch { }
            }

            // Removal discards the peer's reliability state, so the next datagram from that
            // endpoint starts a fresh, unframed entry.
            if (now - peer.LastHeard > TimeSpan.FromMinutes(2))
                _peers.TryRemove(pair.Key, out _);
        }
    }

    /// <summary>
    /// True when the datagram is short printable ASCII — our text control messages
    /// (hole-punch knocks, rendezvous replies) — false for binary game packets.
    /// </summary>
    private static bool IsAsciiControl(byte[] buffer)
    {
        var n = buffer.Length;
        // Anything over 64 bytes, or empty, is never treated as control.
        if (n > 64 || n == 0) return false;
        foreach (var b in buffer)
        {
            // Any byte outside space through tilde marks the datagram as binary.
            if (b < 32 || b > 126) return false;
        }
        return true;
    }

    public void Dispose()
    {
        // The pump is disposed before the client, so a tick cannot resend on a disposed socket;
        // each step swallows errors so the later ones still run.
        try { _pump.Dispose(); } catch { /* ignore */ }
        try { _rendezvous?.Dispose(); } catch { /* ignore */ }
        try { _inner.Dispose(); } catch { /* ignore */ }
    }
}
