// Stands in for the update service the game server asks which release is current
// (ServerUpdateStatusService: HTTP GET {BRADAZO_UPDATE_URL}/{server-windows|server-linux}/manifest.json,
// answered {"version": ...}). Point BRADAZO_UPDATE_URL at BaseUrl.
using System.Net;

namespace VelteDor.Stubs;

/// <summary>Serves a release manifest for each channel, naming <see cref="Version"/>.</summary>
public sealed class UpdateServiceStandIn : LoopbackHttpService
{
    private UpdateServiceStandIn(int port) : base(port) { }

    /// <summary>Starts on the given loopback port, or on a free one when 0.</summary>
    public static UpdateServiceStandIn Start(int port = 0) => new(port);

    /// <summary>The version every manifest names.</summary>
    public string Version { get; set; } = "1.0.0";

    protected override (HttpStatusCode Status, object? Reply) Answer(ReceivedRequest request, HttpListenerRequest raw)
    {
        string[] parts = request.Path.Trim('/').Split('/');
        if (request.Method != "GET" || parts.Length != 2 || parts[1] != "manifest.json")
            return (HttpStatusCode.NotFound, null);
        return (HttpStatusCode.OK, new { version = Version, channel = parts[0] });
    }
}
