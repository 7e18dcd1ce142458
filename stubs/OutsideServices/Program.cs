// Runs the stand-ins for the rendezvous service, the achievements panel and the update service on
// loopback, prints the settings that point a game server at them, and logs what they receive until
// Ctrl+C. Ports: --rendezvous <http port>, --rendezvous-udp <udp port>, --panel <port>, --updates <port>
// (0 or absent picks a free one).
using VelteDor.Stubs;

int Port(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int p) ? p : 0;

using var rendezvous = RendezvousStandIn.Start(Port("--rendezvous"), Port("--rendezvous-udp"));
using var panel = AchievementsPanelStandIn.Start(Port("--panel"));
using var updates = UpdateServiceStandIn.Start(Port("--updates"));

Console.WriteLine("Point the game server at the stand-ins with:");
Console.WriteLine($"  BRADAZO_RENDEZVOUS_URL={rendezvous.BaseUrl}");
Console.WriteLine($"  BRADAZO_RENDEZVOUS_UDP_PORT={rendezvous.UdpPort}");
Console.WriteLine($"  ACHIEVEMENTS_URL={panel.BaseUrl}");
Console.WriteLine($"  BRADAZO_UPDATE_URL={updates.BaseUrl}");
Console.WriteLine("Ctrl+C stops them.");

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
var seen = new Dictionary<LoopbackHttpService, int>();
int binds = 0;
while (!stop.IsCancellationRequested)
{
    foreach (LoopbackHttpService service in new LoopbackHttpService[] { rendezvous, panel, updates })
    {
        var received = service.Received;
        for (int i = seen.GetValueOrDefault(service); i < received.Count; i++)
            Console.WriteLine($"[{service.GetType().Name}] {received[i].Method} {received[i].Path} {received[i].Body}");
        seen[service] = received.Count;
    }
    var bindTexts = rendezvous.Binds;
    for (; binds < bindTexts.Count; binds++)
        Console.WriteLine($"[RendezvousStandIn] UDP {bindTexts[binds].Split(' ')[0]} {bindTexts[binds].Split(' ')[1]}");
    try { await Task.Delay(200, stop.Token); } catch (OperationCanceledException) { }
}
