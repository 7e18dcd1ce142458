// Shared plumbing of the HTTP stand-ins in this folder (RendezvousStandIn, AchievementsPanelStandIn,
// UpdateServiceStandIn): an HttpListener on 127.0.0.1 that hands each request to the stand-in and keeps
// a record of what arrived. It stands in for nothing by itself.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VelteDor.Stubs;

/// <summary>One request a stand-in received: method, path and the JSON body (Undefined when none).</summary>
public sealed record ReceivedRequest(string Method, string Path, JsonElement Body, DateTime AtUtc);

/// <summary>An HTTP service on a loopback port that records every request it answers.</summary>
public abstract class LoopbackHttpService : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<ReceivedRequest> _received = new();

    protected LoopbackHttpService(int port)
    {
        Port = port == 0 ? FreeTcpPort() : port;
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    /// <summary>The address to put in the setting that points the server at this stand-in.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>Every request answered so far, oldest first.</summary>
    public IReadOnlyList<ReceivedRequest> Received => _received.ToArray();

    /// <summary>Waits until a request to <paramref name="path"/> has arrived, and returns the newest one.</summary>
    public async Task<ReceivedRequest> WaitForAsync(string path, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ReceivedRequest? match = _received.LastOrDefault(r => r.Path == path);
            if (match != null) return match;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Nothing reached {path} within {timeout}.");
            await Task.Delay(20);
        }
    }

    /// <summary>Answers one request: the status code and the JSON to send back (null for no body).</summary>
    protected abstract (HttpStatusCode Status, object? Reply) Answer(ReceivedRequest request, HttpListenerRequest raw);

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            try
            {
                string text = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                JsonElement body = string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
                var request = new ReceivedRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body, DateTime.UtcNow);
                (HttpStatusCode status, object? reply) = Answer(request, context.Request);
                _received.Enqueue(request);

                context.Response.StatusCode = (int)status;
                if (reply != null)
                {
                    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    /// <summary>Reads a string member of a JSON body whatever the case of its name; null when absent.</summary>
    protected static string? Text(JsonElement body, string name)
    {
        if (body.ValueKind != JsonValueKind.Object) return null;
        foreach (JsonProperty property in body.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.ToString();
        }
        return null;
    }

    internal static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public virtual void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); } catch { }
        _listener.Close();
    }
}
