// Stands in for the outside mail server (SMTP relay) that Auth's TransactionalEmailService sends the
// registration-code and verification emails through. It accepts mail on loopback only and keeps
// every message it got, so a test or the example can read the code a user would find in the inbox.
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MimeKit;
using SmtpServer;
using SmtpServer.Storage;
using SmtpResponse = SmtpServer.Protocol.SmtpResponse;

namespace VelteDor.Stubs;

/// <summary>An SMTP server on 127.0.0.1 that keeps the messages it receives.</summary>
public sealed class SmtpReceiver : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _running;
    private readonly Inbox _inbox = new();

    public string Host => "127.0.0.1";
    public int Port { get; }

    /// <summary>Every message received so far, oldest first.</summary>
    public IReadOnlyList<MimeMessage> Messages => _inbox.Received.ToArray();

    private SmtpReceiver(int port)
    {
        Port = port;
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(_inbox);
        _running = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
    }

    /// <summary>Starts listening on the given loopback port, or on a free one when it is 0.</summary>
    public static SmtpReceiver Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new SmtpReceiver(port);
    }

    /// <summary>The newest message to this address that arrives after <paramref name="alreadySeen"/> messages, waiting up to the timeout.</summary>
    public async Task<MimeMessage> WaitForMessageAsync(string to, TimeSpan timeout, int alreadySeen = 0)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var match = _inbox.Received.Skip(alreadySeen)
                .LastOrDefault(m => m.To.Mailboxes.Any(a => string.Equals(a.Address, to, StringComparison.OrdinalIgnoreCase)));
            if (match != null) return match;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"No mail to {to} within {timeout}.");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { await _running; } catch (OperationCanceledException) { }
        _stop.Dispose();
    }

    private sealed class Inbox : MessageStore
    {
        public readonly ConcurrentQueue<MimeMessage> Received = new();

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            using var stream = new MemoryStream(buffer.ToArray());
            Received.Enqueue(await MimeMessage.LoadAsync(stream, cancellationToken));
            return SmtpResponse.Ok;
        }
    }
}
