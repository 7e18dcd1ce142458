using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteDor.Auth.Configuration;

namespace VelteDor.Server.Services;

/// <summary>
/// Keeps this server listed with the rendezvous server.
///
/// Registering is what makes the server joinable by code and visible to
/// strangers who do not know its address - and the rendezvous server stores
/// its UDP address, so it has to be dialled from the server's own socket.
///
/// Everything it needs is configured in the administrator's side of the game:
/// whether to list at all, the name shown publicly, and whether the listing
/// is published.
/// </summary>
public sealed class RendezvousRegistrar : IDisposable
{
  private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
  private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(15);

  private static readonly JsonSerializerOptions Json = new()
  {
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
  };

  private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
  private readonly RendezvousRegistrarOptions _options;
  private readonly Action<string, int, string, string> _onRegistered;
  private readonly ServerIdentitySettings _settings;
  private readonly RendezvousState _state;

  private Task? _loop;
  private string? _serverId;
  private string? _secret;
  private bool _listingPushed;
  private readonly CancellationTokenSource _stopping = new();

  /// <summary>Signalled to make the loop publish or register now, rather than
  /// waiting out its interval.</summary>
  private readonly SemaphoreSlim _wake = new(0, 1);

  public RendezvousRegistrar(
    RendezvousRegistrarOptions options,
    ServerIdentitySettings settings,
    RendezvousState state,
    Action<string, int, string, string> onRegistered)
  {
    _options = options;
    _settings = settings;
    _state = state;
    _onRegistered = onRegistered;
  }

  /// <summary>
  /// The code another player types to find this server. Null until the first
  /// registration succeeds.
  /// </summary>
  public string? JoinCode { get; private set; }

  /// <summary>How many people are on this server right now, as a (players,
  /// capacity) pair. Reported with heartbeats, so the count is at most one
  /// interval stale.</summary>
  public Func<(int Players, int Capacity)>? PlayerCountProvider { get; set; }

  public void Start()
  {
    if (_loop != null) return;

    // The saved identity is reused only when it was issued by the same rendezvous address,
    // compared without regard to case; an identity from another deployment is ignored and a fresh
    // registration follows.
    if (_state.HasIdentity && string.Equals(_state.BaseUrl, _options.BaseUrl, StringComparison.OrdinalIgnoreCase))
    {
      // A restart must not register again: that would hand the server a second
      // code, which is exactly the increment being avoided.
      _serverId = _state.ServerId;
      _secret = _state.Secret;
      JoinCode = _state.JoinCode;
      Console.WriteLine(
        $"[Registrar] Resuming the previous registration - join code {JoinCode ?? "(unknown)"}.");
      // Reports the resumed identity to the UDP side before the loop starts, so the socket can log
      // in with it without waiting for the first heartbeat.
      _onRegistered(_options.Host, _options.UdpPort, _serverId!, _secret!);
    }

    Console.WriteLine(_settings.Register
      ? $"[Registrar] Listing this server with {_options.BaseUrl} as \"{CurrentName}\"."
      : "[Registrar] Not registered with the rendezvous. Players reach this server by its address; " +
        "an administrator can turn listing on from inside the game.");

    // Runs on its own so Start returns at once; a second Start returns early because _loop is
    // already set.
    _loop = Task.Run(() => RunAsync(_stopping.Token));
  }

  private async Task RunAsync(CancellationToken token)
  {
    while (!token.IsCancellationRequested)
    {
      try
      {
        // Checked on every pass, so turning listing off or on takes effect at the next wake or
        // interval.
        if (!_settings.Register)
        {
          // An administrator switched listing off. Withdraw so the code stops
          // resolving, then wait; switching it back on registers a fresh
          // identity and code rather than reanimating one other players were
          // told would never come back.
          if (_serverId != null)
          {
            Console.WriteLine("[Registrar] Registration turned off; withdrawing from the rendezvous.");
            // Passed CancellationToken.None so that cancelling the loop's token cannot stop the
            // withdrawal once it has begun.
            await UnregisterAsync(CancellationToken.None);
            _serverId = null;
            _secret = null;
            _listingPushed = false;
            _state.Clear();
          }
          await SleepOrWakeAsync(HeartbeatInterval, token);
          continue;
        }

        if (_serverId == null)
        {
          if (!await RegisterAsync(token))
          {
            await SleepOrWakeAsync(RetryInterval, token);
            continue;
          }
          // A freshly registered server has published nothing, so the listing
          // is pushed straight away rather than waiting for the next heartbeat
          // - otherwise a new server is invisible until then even when its
          // administrator did turn publishing on.
          await PublishAsync(token);
        }
        else if (!await HeartbeatAsync(token))
        {
          Console.WriteLine("[Registrar] The rendezvous no longer knows this server; registering again.");
          _serverId = null;
          _secret = null;
          _listingPushed = false;
          // Skips the sleep so the next pass registers straight away.
          continue;      // the next pass registers afresh
        }
        else if (!_listingPushed)
        {
          await PublishAsync(token);
        }

        await SleepOrWakeAsync(HeartbeatInterval, token);
      }
      catch (OperationCanceledException) when (token.IsCancellationRequested)
      {
        break;
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Registrar] Not listed right now ({ex.GetBaseException().Message}); retrying.");
        // Drops the identity after any unexpected failure, so the next pass registers again,
        // sending the saved identity as the previous one so the rendezvous can recognise a reboot.
        _serverId = null;
        _secret = null;
        // A fixed 15 s wait that Wake does not cut short, which keeps an unreachable rendezvous
        // from being called in a tight loop.
        try { await Task.Delay(RetryInterval, token); }
        catch (OperationCanceledException) { break; }
      }
    }
  }

  private async Task<bool> RegisterAsync(CancellationToken token)
  {
    var name = CurrentName;
    var request = new
    {
      Name = name,
      GatewayPort = _settings.GatewayPort > 0 ? _settings.GatewayPort : _options.GatewayPort,
      GamePort = _options.GamePort,
      NatIsPunchable = _options.NatIsPunchable,
      // The rendezvous treats a differing address as a reboot, which is what
      // prevents a bouncing server racking up one code per boot.
      PreviousServerId = _state.BaseUrlMatches(_options.BaseUrl) ? _state.ServerId : null,
      PreviousDisplayCode = _state.BaseUrlMatches(_options.BaseUrl) ? _state.JoinCode : null,
      PublicUrl = string.IsNullOrWhiteSpace(_settings.PublicUrl) ? null : _settings.PublicUrl,
      Players = PlayerCountProvider?.Invoke().Players,
      Capacity = PlayerCountProvider?.Invoke().Capacity
    };

    using var response = await _http.PostAsJsonAsync(_options.BaseUrl.TrimEnd('/') + "/api/register", request, token);
    if (!response.IsSuccessStatusCode)
    {
      Console.WriteLine($"[Registrar] Registration refused (HTTP {(int)response.StatusCode}).");
      return false;
    }

    var reply = await response.Content.ReadFromJsonAsync<RegisterResult>(Json, token);
    // A success reply without an id or a secret is treated as failure, so the loop retries instead
    // of holding a half identity.
    if (reply?.ServerId == null || reply.Secret == null)
    {
      Console.WriteLine("[Registrar] Registration reply could not be read.");
      return false;
    }

    _serverId = reply.ServerId;
    _secret = reply.Secret;
    JoinCode = reply.DisplayCode;
    _listingPushed = false;
    _state.ServerId = _serverId;
    _state.Secret = _secret;
    _state.JoinCode = JoinCode;
    _state.BaseUrl = _options.BaseUrl;
    // Saved before _onRegistered runs, so after a restart the server resumes this identity and
    // keeps its code.
    _state.Save();

    Console.WriteLine($"[Registrar] Listed as \"{name}\" - join code {reply.DisplayCode} ({reply.Method}).");
    _onRegistered(_options.Host, _options.UdpPort, _serverId, _secret);
    return true;
  }

  private async Task PublishAsync(CancellationToken token)
  {
    var listing = new
    {
      ServerId = _serverId!,
      Secret = _secret!,
      Published = _settings.Published,
      Name = CurrentName,
      Tags = _settings.Tags
    };

    using var response = await _http.PostAsJsonAsync(_options.BaseUrl.TrimEnd('/') + "/api/listing", listing, token);
    if (response.IsSuccessStatusCode)
    {
      // Only a successful reply marks the listing as sent; a refusal leaves it unset, so the next
      // heartbeat pass tries again.
      _listingPushed = true;
      Console.WriteLine(
        _settings.Published
          ? $"[Registrar] Listed publicly as \"{CurrentName}\"."
          : "[Registrar] Not listed publicly - the join code still works.");
    }
    else
    {
      Console.WriteLine(
        $"[Registrar] Could not update the listing (HTTP {(int)response.StatusCode}); " +
        "the join code still works.");
    }
  }

  private string CurrentName
    => string.IsNullOrWhiteSpace(_settings.Name) ? "A player's server" : _settings.Name.Trim();

  /// <summary>Re-sends the listing immediately and reports what happened. Used
  /// by the administration server after a change, so its answer means
  /// something rather than "accepted, check back later".</summary>
  public async Task<bool> ApplySettingsAsync(CancellationToken token = default)
  {
    if (_serverId == null || _secret == null) return false;
    _listingPushed = false;
    await PublishAsync(token);
    // Returns whether this push got through; after a failed push it is false
    // until the loop or a later call succeeds.
    return _listingPushed;
  }

  /// <summary>
  /// Whether this server currently holds a registration with the rendezvous.
  /// </summary>
  public bool IsRegistered => _serverId != null && _secret != null;

  /// <summary>
  /// Re-runs the checks that decide how players reach this server, and
  /// reports what the rendezvous answered.
  /// </summary>
  public async Task<(bool Ok, string Message)> RecheckAsync(CancellationToken token = default)
  {
    if (!IsRegistered)
      return (false, "This server is not registered with the rendezvous, so there is nothing to check.");

    try
    {
      // force: the point of this button is to re-run the test rather than
      // accept the standing result the rendezvous server would otherwise
      // answer with from cache.
      var request = new { ServerId = _serverId!, Secret = _secret!, Force = true };
      using var response = await _http.PostAsJsonAsync(_options.BaseUrl.TrimEnd('/') + "/api/heartbeat", request, token);
      if (response.IsSuccessStatusCode)
        return (true, "The rendezvous answered and is re-testing how players reach this server.");

      return (false, response.StatusCode == HttpStatusCode.NotFound
        ? "The rendezvous no longer knows this server. It will register again shortly."
        : $"The rendezvous refused the check (HTTP {(int)response.StatusCode}).");
    }
    catch (Exception ex)
    {
      return (false, $"Could not reach the rendezvous ({ex.GetBaseException().Message}).");
    }
  }

  private async Task<bool> HeartbeatAsync(CancellationToken token)
  {
    var counts = PlayerCountProvider?.Invoke();
    var request = new
    {
      ServerId = _serverId!,
      Secret = _secret!,
      Force = false,
      Players = counts?.Players,
      Capacity = counts?.Capacity
    };

    using var response = await _http.PostAsJsonAsync(_options.BaseUrl.TrimEnd('/') + "/api/heartbeat", request, token);
    return response.IsSuccessStatusCode;
  }

  private async Task SleepOrWakeAsync(TimeSpan duration, CancellationToken token)
  {
    try
    {
      // Returns early when Wake releases the semaphore; a release that came while the loop was
      // busy stays counted, so the next wait ends at once.
      await _wake.WaitAsync(duration, token);
    }
    catch (OperationCanceledException)
    {
      throw;
    }
  }

  /// <summary>Makes the loop publish or register now rather than waiting for
  /// its next interval. A second wake while one is already pending is
  /// redundant - the pending one will do.</summary>
  public void Wake()
  {
    // The semaphore's maximum count is 1, so further releases throw and are ignored; wakes are
    // collapsed into a single one.
    try { _wake.Release(); } catch (SemaphoreFullException) { }
  }

  private async Task UnregisterAsync(CancellationToken token)
  {
    if (_serverId == null || _secret == null) return;
    try
    {
      var request = new { ServerId = _serverId, Secret = _secret };
      using var response = await _http.PostAsJsonAsync(_options.BaseUrl.TrimEnd('/') + "/api/unregister", request, token);
    }
    catch
    {
      // Nothing to do about it on the way out.
    }
  }

  public void Dispose()
  {
    // Stopping the loop first keeps it from registering again while the withdrawal below is in
    // flight.
    try { _stopping.Cancel(); } catch { }
    // Best-effort: remove yourself immediately on shutdown so the code stops
    // resolving instead of waiting for the stale-listing expiry.
    if (_serverId != null && _secret != null)
    {
      try
      {
        var request = new { ServerId = _serverId, Secret = _secret };
        // Waits at most 3 s so shutdown is never held up for long; a call still in flight after
        // that is given up on.
        _http.PostAsJsonAsync(_options.BaseUrl.TrimEnd('/') + "/api/unregister", request).Wait(TimeSpan.FromSeconds(3));
      }
      catch
      {
        // Shutting down regardless.
      }
    }
    try { _stopping.Dispose(); }
    catch { }
    try { _http.Dispose(); }
    catch { }
  }

  private sealed class RegisterResult
  {
    public string? DisplayCode { get; set; }
    public string? Method { get; set; }
    public string? Secret { get; set; }
    public string? ServerId { get; set; }
  }
}

/// <summary>
/// Where the rendezvous server is and which UDP port this server's socket uses.
///
/// The port is the whole point of configuring it properly: the rendezvous
/// server records whatever source address a registration arrives from, so the
/// socket that registers must be the one players reach.
/// </summary>
public sealed class RendezvousRegistrarOptions
{
  /// <summary>
  /// BaseUrl and Host must refer to the same rendezvous; FromEnvironment derives Host from the URL.
  /// </summary>
  public string BaseUrl { get; set; } = "https://rendezvous.game-lobby.example";
  public string Host { get; set; } = "rendezvous.game-lobby.example";
  public int UdpPort { get; set; } = 25010;
  public int GatewayPort { get; set; } = 8081;

  /// <summary>The UDP game port players connect to.</summary>
  public int GamePort { get; set; } = 25312;

  /// <summary>
  /// Whether traffic to this server can be expected to reach it at all.
  ///
  /// A bare box with this address configured in its firewall can; a machine
  /// behind a home router usually cannot, until the administrator opens the
  /// port.
  /// </summary>
  public bool NatIsPunchable { get; set; }

  public static RendezvousRegistrarOptions FromEnvironment(int gamePort, ServerIdentitySettings settings)
  {
    // The UDP port keeps its default unless the environment gives a positive whole number.
    var baseUrl = DeploymentConfig.Get("BRADAZO_RENDEZVOUS_URL")
                  ?? "https://rendezvous.game-lobby.example";

    var options = new RendezvousRegistrarOptions
    {
      BaseUrl = baseUrl.Trim(),
      Host = HostFrom(baseUrl),
      GatewayPort = settings.GatewayPort > 0 ? settings.GatewayPort : 8081,
      GamePort = gamePort
    };

    if (int.TryParse(DeploymentConfig.Get("BRADAZO_RENDEZVOUS_UDP_PORT"), out var udpPort) && udpPort > 0)
      options.UdpPort = udpPort;

    return options;
  }

  private static string HostFrom(string baseUrl)
    => Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Host : baseUrl;
}

/// <summary>
/// Remembers which listing this server box holds, across restarts.
///
/// Without this every start registers afresh and the rendezvous server hands
/// over a new display code, which breaks anyone who reads the old one off the
/// screen. With it the server logs back in and keeps its code.
///
/// The secret is half of what authenticates a heartbeat, so this file is
/// sensitive. It lives in the server's data directory.
/// </summary>
public sealed class RendezvousState
{
  private static readonly JsonSerializerOptions Json = new()
  {
    PropertyNameCaseInsensitive = true,
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
  };

  private static readonly object Gate = new();

  public string? ServerId { get; set; }
  public string? Secret { get; set; }
  public string? JoinCode { get; set; }

  /// <summary>The rendezvous address the identity was issued by. A different
  /// address is a different deployment and its identity means nothing here.</summary>
  public string? BaseUrl { get; set; }

  public DateTime UpdatedAtUtc { get; set; }

  [JsonIgnore]
  public bool HasIdentity => !string.IsNullOrWhiteSpace(ServerId) && !string.IsNullOrWhiteSpace(Secret);

  /// <summary>
  /// Used to decide whether the saved identity may be offered as the previous one; it is false when
  /// no identity or no address is saved.
  /// </summary>
  public bool BaseUrlMatches(string baseUrl)
    => HasIdentity && !string.IsNullOrWhiteSpace(BaseUrl)
       && string.Equals(BaseUrl, baseUrl, StringComparison.OrdinalIgnoreCase);

  [JsonIgnore]
  public string Path { get; private set; } = string.Empty;

  public static RendezvousState Load(string dataDirectory)
  {
    var path = System.IO.Path.Combine(dataDirectory, "rendezvous.json");

    // Load and Save share one static lock, so a save from one instance cannot overlap a read of
    // the file by another.
    lock (Gate)
    {
      if (File.Exists(path))
      {
        try
        {
          var loaded = JsonSerializer.Deserialize<RendezvousState>(File.ReadAllText(path), Json);
          if (loaded != null)
          {
            loaded.Path = path;
            return loaded;
          }
        }
        catch (Exception ex)
        {
          // A file that cannot be read is treated as absent: the server starts with no identity
          // and registers afresh rather than failing to start.
          Console.WriteLine($"[Registrar] {path} could not be read ({ex.GetBaseException().Message}); registering fresh.");
        }
      }

      return new RendezvousState { Path = path };
    }
  }

  public void Save()
  {
    lock (Gate)
    {
      // An instance that Load did not create has no path and is never written.
      if (string.IsNullOrEmpty(Path)) return;
      try
      {
        var directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory))
          Directory.CreateDirectory(directory);

        UpdatedAtUtc = DateTime.UtcNow;
        // Written to a temporary file and moved over the real one, so a crash mid-write leaves the
        // previous identity intact rather than a truncated file.
        var temp = Path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        // Permissions are narrowed before the move, so the secret never sits at the real path
        // readable by others.
        Restrict(temp);
        File.Move(temp, Path, overwrite: true);
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[Registrar] Could not write {Path} ({ex.GetBaseException().Message}).");
      }
    }
  }

  /// <summary>
  /// Forgets the identity, so the next registration gets a fresh one and a
  /// new display code. Used when an administrator turns registration off.
  /// </summary>
  public void Clear()
  {
    ServerId = null;
    Secret = null;
    JoinCode = null;
    Save();
  }

  private static void Restrict(string path)
  {
    // Skipped on Windows, where Unix file modes do not apply; a failure elsewhere is logged and
    // the file is still saved.
    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      return;
    try
    {
      File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    catch (Exception ex)
    {
      Console.WriteLine(
        $"[Registrar] Could not restrict permissions on {path} " +
        $"({ex.GetBaseException().Message}).");
    }
  }
}
