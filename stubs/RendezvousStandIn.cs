// Stands in for the rendezvous (matchmaking) service the game server lists itself with
// (RendezvousRegistrar: HTTP /api/register, /api/listing, /api/heartbeat, /api/unregister) and binds its
// game socket to (GameUdpSocket: UDP "BIND <serverId> <secret> [<ip:port>]", answered "OK" or "ERR ...").
// Point BRADAZO_RENDEZVOUS_URL at BaseUrl and BRADAZO_RENDEZVOUS_UDP_PORT at UdpPort.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VelteDor.Stubs;

/// <summary>Hands out server ids, secrets and join codes, keeps listings, and records every call and BIND.</summary>
public sealed class RendezvousStandIn : LoopbackHttpService
{
    private readonly ConcurrentDictionary<string, Listing> _servers = new();
    private readonly ConcurrentQueue<string> _binds = new();
    private readonly UdpClient _udp;
    private int _nextCode = 1000;

    /// <summary>What the rendezvous knows about one registered server.</summary>
    public sealed class Listing
    {
        public string ServerId { get; init; } = string.Empty;
        public string Secret { get; init; } = string.Empty;
        public string JoinCode { get; init; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool Published { get; set; }
        public int? Players { get; set; }
        public int? Capacity { get; set; }
        public int Heartbeats { get; set; }
    }

    private RendezvousStandIn(int httpPort, int udpPort) : base(httpPort)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        _ = Task.Run(AnswerBindsAsync);
    }

    /// <summary>Starts on the given loopback ports, or on free ones when 0.</summary>
    public static RendezvousStandIn Start(int httpPort = 0, int udpPort = 0) => new(httpPort, udpPort);

    public int UdpPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>The servers currently registered, by server id.</summary>
    public IReadOnlyDictionary<string, Listing> Servers => _servers;

    /// <summary>Every BIND text received on the UDP port, oldest first.</summary>
    public IReadOnlyList<string> Binds => _binds.ToArray();

    protected override (HttpStatusCode Status, object? Reply) Answer(ReceivedRequest request, HttpListenerRequest raw)
    {
        if (request.Method != "POST") return (HttpStatusCode.MethodNotAllowed, null);
        string? serverId = Text(request.Body, "ServerId");
        string? secret = Text(request.Body, "Secret");
        Listing? known = serverId != null && _servers.TryGetValue(serverId, out Listing? l) && l.Secret == secret ? l : null;

        switch (request.Path)
        {
            case "/api/register":
            {
                // A server that reboots names its previous identity and keeps its code.
                string? previous = Text(request.Body, "PreviousServerId");
                Listing listing = previous != null && _servers.TryGetValue(previous, out Listing? old)
                    ? old
                    : new Listing
                    {
                        ServerId = Guid.NewGuid().ToString("N"),
                        Secret = Convert.ToHexString(Guid.NewGuid().ToByteArray()),
                        JoinCode = "VD-" + Interlocked.Increment(ref _nextCode),
                    };
                listing.Name = Text(request.Body, "Name") ?? string.Empty;
                _servers[listing.ServerId] = listing;
                return (HttpStatusCode.OK, new { serverId = listing.ServerId, secret = listing.Secret, displayCode = listing.JoinCode, method = "relay" });
            }
            case "/api/listing":
                if (known == null) return (HttpStatusCode.NotFound, null);
                known.Name = Text(request.Body, "Name") ?? known.Name;
                known.Published = string.Equals(Text(request.Body, "Published"), "true", StringComparison.OrdinalIgnoreCase);
                return (HttpStatusCode.OK, new { ok = true });
            case "/api/heartbeat":
                if (known == null) return (HttpStatusCode.NotFound, null);
                known.Heartbeats++;
                known.Players = int.TryParse(Text(request.Body, "Players"), out int players) ? players : null;
                known.Capacity = int.TryParse(Text(request.Body, "Capacity"), out int capacity) ? capacity : null;
                return (HttpStatusCode.OK, new { ok = true });
            case "/api/unregister":
                if (known == null) return (HttpStatusCode.NotFound, null);
                _servers.TryRemove(known.ServerId, out _);
                return (HttpStatusCode.OK, new { ok = true });
            default:
                return (HttpStatusCode.NotFound, null);
        }
    }

    private async Task AnswerBindsAsync()
    {
        while (true)
        {
            UdpReceiveResult datagram;
            try { datagram = await _udp.ReceiveAsync(); }
            catch (Exception) { return; }

            string text = Encoding.ASCII.GetString(datagram.Buffer).Trim();
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || parts[0] != "BIND") continue;
            _binds.Enqueue(text);
            bool ok = _servers.TryGetValue(parts[1], out Listing? listing) && listing.Secret == parts[2];
            byte[] reply = Encoding.ASCII.GetBytes(ok ? "OK" : "ERR unknown server");
            try { await _udp.SendAsync(reply, reply.Length, datagram.RemoteEndPoint); } catch { }
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        _udp.Dispose();
    }
}
