/*
 * Drives a real game server process over loopback UDP for tests. UdpTestClient binds its own
 * ephemeral port and runs a background loop that decodes each datagram and appends it to a list
 * shared under a lock; WaitForAsync polls that list until a message matches or the time runs out.
 * Messages are never removed, so a wait also finds messages that arrived before it began.
 * TestServer copies the test build output once per process, starts it with dotnet on a free port,
 * gathers its output lines, and counts as started only when the listening line appears.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Tests;

/// <summary>A game client on loopback that speaks <see cref="PacketCodec"/> and keeps every message it receives.</summary>
public sealed class UdpTestClient : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, on loopback only.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint _server;
    /// <summary>
    /// Shared by the receive loop and WaitForAsync, each locking the list itself; entries are never
    /// cleared.
    /// </summary>
    private readonly List<(NetMsgId Id, object Message)> _received = new();
    private readonly CancellationTokenSource _stop = new();

    public UdpTestClient(int serverPort)
    {
        _server = new IPEndPoint(IPAddress.Loopback, serverPort);
        // The loop handles its own exceptions, so its task is not awaited.
        _ = Task.Run(ReceiveLoopAsync);
    }

    public void Send<T>(NetMsgId id, T message)
    {
        byte[] bytes = PacketCodec.Encode(id, message);
        _udp.Send(bytes, bytes.Length, _server);
    }

    /// <summary>Sends a ConnectHello and returns the first ConnectAccept or DisconnectNotify that answers it.</summary>
    public async Task<object> ConnectAsync(string? accessToken, string name = "pilot", int protocolVersion = 3)
    {
        Send(NetMsgId.ConnectHello, new ConnectHello
        {
            ProtocolVersion = protocolVersion,
            ClientId = Guid.NewGuid().ToString("N"),
            PlayerName = name,
            AccessToken = accessToken,
            ClientTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        // WaitForAsync over object checks every message type, and the predicate keeps only the two
        // answers to a hello.
        return await WaitForAsync<object>(m => m is ConnectAccept or DisconnectNotify);
    }

    /// <summary>The first received message of type <typeparamref name="T"/> that matches, waiting up to the timeout.</summary>
    public async Task<T> WaitForAsync<T>(Func<T, bool>? match = null, TimeSpan? timeout = null)
    {
        // Without a timeout the wait lasts 15 seconds.
        DateTime deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(15));
        while (true)
        {
            lock (_received)
            {
                // The scan runs from the oldest entry, so repeated calls can return the same
                // earlier message.
                foreach (var (_, message) in _received)
                {
                    if (message is T typed && (match == null || match(typed)))
                        return typed;
                }
            }
            // The deadline is checked after each scan, so a message that arrived just in time is
            // still returned.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"No {typeof(T).Name} arrived within the timeout.");
            await Task.Delay(20);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult result = await _udp.ReceiveAsync(_stop.Token);
                // Datagrams that do not decode are dropped without a trace.
                if (PacketCodec.TryDecode(result.Buffer, out NetMsgId id, out object message))
                {
                    lock (_received) _received.Add((id, message));
                }
            }
            catch (Exception)
            {
                // Errors while running are ignored and the loop keeps receiving; once Dispose has
                // cancelled, the loop ends.
                if (_stop.IsCancellationRequested) return;
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the loop see the stop and return instead of retrying on the
        // disposed socket.
        _stop.Cancel();
        _udp.Dispose();
    }
}

/// <summary>
/// The game server started as its own process through the program's start (<c>dotnet VelteDor.Server.dll</c>),
/// from a copy of the build output so its data folder (settings, rendezvous identity) belongs to the tests.
/// </summary>
public sealed class TestServer : IDisposable
{
    /// <summary>
    /// Lazy makes the copy happen once per test process, shared by every server started.
    /// </summary>
    private static readonly Lazy<string> InstallRoot = new(CopyServerBinaries);
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _output = new();

    public int Port { get; }

    /// <summary>The data folder the server keeps its settings and rendezvous identity in.</summary>
    public static string DataDirectory => Path.Combine(InstallRoot.Value, "data");

    private TestServer(int port, IDictionary<string, string> environment, string[] args)
    {
        Port = port;
        // The host named in DOTNET_HOST_PATH is used when set, else dotnet from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(InstallRoot.Value, "bin", "VelteDor.Server.dll"));
        // The bind address and port come first, then the caller's extra arguments.
        foreach (string arg in new[] { "--bind", "127.0.0.1", "--port", port.ToString() }.Concat(args))
            start.ArgumentList.Add(arg);
        foreach (var (key, value) in environment)
            start.Environment[key] = value;

        _process = Process.Start(start)!;
        // The handlers are attached before reading begins so no line is lost; the events arrive on
        // other threads, hence the concurrent queue.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _output.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _output.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Starts the server and waits until its socket is bound.</summary>
    public static async Task<TestServer> StartAsync(IDictionary<string, string> environment, params string[] args)
    {
        // The probe frees its port before the server binds it.
        var server = new TestServer(FreeUdpPort(), environment, args);
        await server.WaitForOutputAsync("Listening UDP on", TimeSpan.FromSeconds(60));
        return server;
    }

    public string Output => string.Join('\n', _output);

    public async Task WaitForOutputAsync(string text, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (!_output.Any(line => line.Contains(text, StringComparison.Ordinal)))
        {
            // A process that exits early fails the wait at once, with its output in the message.
            if (_process.HasExited || DateTime.UtcNow > deadline)
                throw new TimeoutException($"The server did not print '{text}'. Output:\n{Output}");
            await Task.Delay(50);
        }
    }

    /// <summary>Asks the server to stop as a service manager does (SIGTERM) and returns its exit code.</summary>
    public int Stop()
    {
        // Signal 15 is SIGTERM, sent through libc kill, which returns 0 on success.
        if (SendSignal(_process.Id, 15) != 0)
            throw new InvalidOperationException("SIGTERM could not be sent to the server.");
        // The server gets up to 30 seconds to exit after the signal.
        if (!_process.WaitForExit(30_000))
            throw new TimeoutException("The server did not stop after SIGTERM.");
        return _process.ExitCode;
    }

    /// <summary>Ends the process at once, as a crash would.</summary>
    public void Kill()
    {
        _process.Kill();
        _process.WaitForExit();
    }

    public void Dispose()
    {
        // Only a process still running is killed, so a server already stopped is simply released.
        if (!_process.HasExited) Kill();
        _process.Dispose();
    }

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int SendSignal(int pid, int signal);

    private static int FreeUdpPort()
    {
        // The probe is bound to port 0 and closed on return, leaving the chosen port free.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    private static string CopyServerBinaries()
    {
        // Each process gets its own temp root, with the binaries under bin and the data folder
        // beside it.
        string root = Path.Combine(Path.GetTempPath(), "veltedor-server-" + Guid.NewGuid().ToString("N"));
        string bin = Path.Combine(root, "bin");
        Directory.CreateDirectory(bin);
        // The copy is removed when the test process exits; a failed delete is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch { } };
        // Top-level files are copied first, then every subfolder recursively, keeping paths
        // relative to the build output.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        foreach (string directory in Directory.GetDirectories(AppContext.BaseDirectory))
        {
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(bin, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
        }
        return root;
    }
}
