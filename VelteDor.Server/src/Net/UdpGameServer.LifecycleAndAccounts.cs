/*
 * Runs part of the game server's per-player logic and its lifecycle. It integrates each session's
 * ship movement from its input axes, works out the activity level (Low, Moderate, High) a player
 * may run at from nearby players and recent player-versus-player fire, and answers the client's
 * request with an approval packet. It also handles account work at connect time: token validation,
 * creating a local account row, promoting a first or configured Admin, and granting a starter
 * package. Persistence goes through a world-change store, flushed on a periodic call and on stop,
 * and through SavePlayerStateAsync, which shutdown also uses. Stop runs once behind a flag: it
 * notifies and saves players, cancels the token source and flushes, while Dispose only releases
 * the reporter, token source and socket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using System.Numerics;
using VelteDor.Server.World;
using VelteDor.Shared;
using VelteDor.Shared.World;
using VelteDor.Server.Services;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Auth.Security;
using Npgsql;
using VelteDor.Data.Entities;
using VelteDor.Auth.Security;
using VelteDor.Data.Entities;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using VelteDor.Data;
using VelteDor.Shared.Tutorial;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Server.Net
{
    public partial class UdpGameServer : IDisposable
    {
        /// <summary>
        /// Advances one session by dt seconds in stages: rotation from yaw and pitch, an input
        /// direction in that frame, acceleration, damping, a speed cap, then a position step of
        /// velocity times dt. Velocity is read back from the session after each stage, so each
        /// stage works on the previous one's result.
        /// </summary>
        private void SimulateMovement(PlayerSession session, float dt)
        {
            // Roll is fixed at zero, so the stored rotation carries only yaw and pitch.
            System.Numerics.Quaternion orientation =
                System.Numerics.Quaternion.CreateFromYawPitchRoll(session.Yaw, session.Pitch, 0f);
            session.Rotation = new Quatf(orientation.X, orientation.Y, orientation.Z, orientation.W);

            float cosPitch = MathF.Cos(session.Pitch);
            float sinPitch = MathF.Sin(session.Pitch);
            float cosYaw = MathF.Cos(session.Yaw);
            float sinYaw = MathF.Sin(session.Yaw);
            // Forward is computed directly from the angles, and positive pitch tilts it toward
            // negative Y. For example, yaw 0 and pitch 0 give (0, 0, 1).
            var forward = new Vec3f(sinYaw * cosPitch, -sinPitch, cosYaw * cosPitch);

            // The right axis is the unit X axis rotated by the same quaternion, so it follows the
            // player's current facing.
            System.Numerics.Vector3 rightAxis =
                System.Numerics.Vector3.Transform(new System.Numerics.Vector3(1f, 0f, 0f), orientation);
            var right = new Vec3f(rightAxis.X, rightAxis.Y, rightAxis.Z);

            // Both axes are clamped to [-1, 1], so out-of-range input cannot scale up the push.
            float strafe = Math.Clamp(session.MoveX, -1f, 1f);
            float thrust = Math.Clamp(session.MoveY, -1f, 1f);
            var direction = new Vec3f(
                forward.X * thrust + right.X * strafe,
                forward.Y * thrust + right.Y * strafe,
                forward.Z * thrust + right.Z * strafe);

            float directionLength = MathF.Sqrt(
                direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
            // Only lengths above 1 are normalised, so partial input keeps its smaller magnitude
            // while diagonal input is held to full thrust. For example, strafe 1 and thrust 1 give
            // a length of about 1.414, which is scaled back to 1.
            if (directionLength > 1f)
            {
                float inverseLength = 1f / directionLength;
                direction = new Vec3f(
                    direction.X * inverseLength,
                    direction.Y * inverseLength,
                    direction.Z * inverseLength);
            }

            float boostFactor = 1f;
            if (session.Buttons.HasFlag(InputButtons.Boost))
            {
                boostFactor = 2f;
            }

            // Boost doubles the acceleration from 20 to 40 units per second squared.
            float acceleration = 20f * boostFactor;
            Vec3f velocity = session.Velocity;
            session.Velocity = new Vec3f(
                velocity.X + direction.X * acceleration * dt,
                velocity.Y + direction.Y * acceleration * dt,
                velocity.Z + direction.Z * acceleration * dt);

            // Linear damping: at dt 0.016 the factor is 0.976 for that step. Above about 0.667 s
            // the factor would go negative, so it is clamped to 0, which stops the ship instead of
            // reversing it.
            float damping = 1f - 1.5f * dt;
            if (damping < 0f)
            {
                damping = 0f;
            }

            velocity = session.Velocity;
            session.Velocity = new Vec3f(velocity.X * damping, velocity.Y * damping, velocity.Z * damping);

            velocity = session.Velocity;
            float speed = MathF.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y + velocity.Z * velocity.Z);
            // The speed cap is 50, or 100 while Boost is held. Velocity above the cap is scaled
            // down along its own direction, so heading is kept.
            float maxSpeed = 50f * (session.Buttons.HasFlag(InputButtons.Boost) ? 2f : 1f);
            if (speed > maxSpeed)
            {
                float scale = maxSpeed / speed;
                session.Velocity = new Vec3f(velocity.X * scale, velocity.Y * scale, velocity.Z * scale);
            }

            velocity = session.Velocity;
            WorldPos position = session.WorldPosition;
            // The offset is built in doubles for WorldPos.Offset, while velocity stays in floats.
            var offset = new Vec3d(velocity.X * dt, velocity.Y * dt, velocity.Z * dt);
            session.WorldPosition = position.Offset(in offset);
        }

        /// <summary>
        /// Builds a yaw-only quaternion about the Y axis in half-angle form, (0, sin(yaw/2), 0,
        /// cos(yaw/2)). Yaw 0 yields the identity (0, 0, 0, 1).
        /// </summary>
        private static Quatf QuatFromYaw(float yaw)
        {
            float halfYaw = yaw * 0.5f;
            return new Quatf(0f, MathF.Sin(halfYaw), 0f, MathF.Cos(halfYaw));
        }

        /// <summary>
        /// Answers a client's activity-state request; an endpoint without a session gets no reply.
        /// The state in the reply always comes from the server's own resolution, not from the
        /// request. The session's stored state and change time are updated only after the packet is
        /// sent.
        /// </summary>
        private void HandleActivityStateRequest(ActivityStateRequest request, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null)
            {
                if (_verbose)
                {
                    Console.WriteLine($"[ActivityState] Request from unknown session: {remoteEndPoint}");
                }
                return;
            }

            // A mismatched PlayerId is only logged; everything below uses the session's own id, so
            // a request cannot act for another player.
            if (request.PlayerId != session.PlayerId && _verbose)
            {
                Console.WriteLine($"[ActivityState] PlayerId mismatch: expected {session.PlayerId}, got {request.PlayerId} — using session id");
            }

            byte requestedState = request.RequestedState;
            var (approved, approvedState, reason) = ValidateActivityStateRequest(session, requestedState);

            var approval = new ActivityStateApproval
            {
                PlayerId = session.PlayerId,
                ApprovedState = approvedState,
                ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Approved = approved,
                Reason = approved ? null : reason
            };

            byte[] packet = PacketCodec.Encode(NetMsgId.ActivityStateApproval, approval);
            _udpClient.Send(packet, packet.Length, remoteEndPoint);

            if (_verbose)
            {
                // Names are indexed by byte value 0 to 2, and any other value prints as Unknown so
                // the array is never indexed past its end.
                string[] stateNames = { "Low", "Moderate", "High" };
                string requestedName = requestedState < 3 ? stateNames[requestedState] : "Unknown";
                string approvedName = approvedState < 3 ? stateNames[approvedState] : "Unknown";
                string outcome = approved ? "APPROVED" : "DENIED (" + reason + ")";
                Console.WriteLine($"[ActivityState] PlayerId={session.PlayerId} requested {requestedName} → {outcome} as {approvedName}");
            }

            // The change timestamp moves only when the approved state actually differs, so
            // repeated identical requests keep the original time.
            if (session.ApprovedActivityState != approvedState)
            {
                session.ActivityStateChangedAt = DateTime.UtcNow;
            }
            session.ApprovedActivityState = approvedState;
        }

        /// <summary>
        /// Approves only an exact match with the authoritative state. On a mismatch it still
        /// returns the authoritative state, with a reason naming both: requesting High while the
        /// authoritative state is Low gives "Requested High, authoritative Low".
        /// </summary>
        private (bool approved, byte approvedState, string reason) ValidateActivityStateRequest(
            PlayerSession session,
            byte requestedState)
        {
            byte authoritativeState = ResolveAuthoritativeActivityState(session);
            if (requestedState == authoritativeState)
            {
                return (true, authoritativeState, null);
            }

            string requestedName = requestedState switch
            {
                0 => "Low",
                1 => "Moderate",
                2 => "High",
                _ => "?"
            };
            string authoritativeName = authoritativeState switch
            {
                0 => "Low",
                1 => "Moderate",
                2 => "High",
                _ => "?"
            };

            return (false, authoritativeState, "Requested " + requestedName + ", authoritative " + authoritativeName);
        }

        /// <summary>
        /// Checks in priority order: active player-versus-player combat gives 2 (High); otherwise a
        /// ready player in the same sector within 5000 metres gives 1 (Moderate); otherwise 0
        /// (Low).
        /// </summary>
        private byte ResolveAuthoritativeActivityState(PlayerSession session)
        {
            if (IsActivePlayerVsPlayerCombat(session))
            {
                return 2;
            }

            if (HasNearbyPlayer(session, 5000f))
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Scans every session, skipping the player itself, players in other sectors and players
        /// that are not ready. It returns on the first one within the radius, inclusive, so the
        /// cost grows with the session count on each call.
        /// </summary>
        private bool HasNearbyPlayer(PlayerSession session, float radiusMeters)
        {
            foreach (var (_, other) in _sessions.GetAll())
            {
                if (other.PlayerId == session.PlayerId
                    || other.CurrentSectorId != session.CurrentSectorId
                    || !other.IsReady)
                {
                    continue;
                }

                WorldPos ownPosition = session.WorldPosition;
                WorldPos otherPosition = other.WorldPosition;
                if (ownPosition.DistanceTo(in otherPosition) <= radiusMeters)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Combat counts as active only when all of these hold, and any failing check returns
        /// false: the last fire target id is positive, it resolves to a ready session in the same
        /// sector, the last weapon fire is within PvpCombatWindowSeconds, and the target is within
        /// 5000 metres.
        /// </summary>
        private bool IsActivePlayerVsPlayerCombat(PlayerSession session)
        {
            if (session.LastFireTargetEntityId <= 0)
            {
                return false;
            }

            PlayerSession target = _sessions.GetSessionByPlayerId(session.LastFireTargetEntityId);
            if (target == null || !target.IsReady)
            {
                return false;
            }

            if (target.CurrentSectorId != session.CurrentSectorId)
            {
                return false;
            }

            if ((DateTime.UtcNow - session.LastWeaponFireUtc).TotalSeconds > PvpCombatWindowSeconds)
            {
                return false;
            }

            WorldPos ownPosition = session.WorldPosition;
            WorldPos targetPosition = target.WorldPosition;
            return ownPosition.DistanceTo(in targetPosition) <= 5000d;
        }

        /// <summary>
        /// Euclidean distance between two float vectors; for example, (0,0,0) and (3,4,0) give 5.
        /// </summary>
        private static float CalculateDistance(Vec3f a, Vec3f b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            float dz = a.Z - b.Z;
            return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>The achievement reporter used by this server.</summary>
        public VelteDor.Server.Services.AchievementReporter Achievements => _achievementReporter;

        /// <summary>
        /// Have the server register with a rendezvous over the SAME socket the game runs on.
        /// </summary>
        public void EnableDirectRendezvous(string host, int port, string serverId, string secret)
        {
            // The server id is stored on the server as well as passed on to the socket's
            // rendezvous support.
            _rendezvousServerId = serverId;
            _udpClient.EnableRendezvous(host, port, serverId, secret);
            Console.WriteLine($"[Server] Announcing this socket to the rendezvous at {host}:{port}");
        }



        /// <summary>How many players this host may take.</summary>
        public VelteDor.Server.Services.ServerCapacity Capacity { get; set; }

        /// <summary>How many players currently have a session on this server.</summary>
        public int CurrentPlayerCount => _sessions.PlayerCount;

        /// <summary>
        /// This server's identity settings, once server administration has been attached.
        /// </summary>
        internal VelteDor.Auth.Configuration.ServerIdentitySettings AdminSettings { get; private set; }

        /// <summary>
        /// The identity settings of this server.
        /// </summary>
        internal VelteDor.Auth.Configuration.ServerIdentitySettings IdentitySettings { get; set; }

        /// <summary>
        /// The rendezvous state handed over with server administration.
        /// </summary>
        internal VelteDor.Server.Services.RendezvousState AdminRendezvousState { get; private set; }

        /// <summary>
        /// The rendezvous registration client handed over with server administration.
        /// </summary>
        internal VelteDor.Server.Services.RendezvousRegistrar AdminRegistrar { get; private set; }

        /// <summary>
        /// Whether server administration has been attached.
        /// </summary>
        internal bool ServerAdministrationAvailable => AdminSettings != null;

        /// <summary>
        /// Adopt the Access Pass of an Admin player for this host, when the host has none yet.
        /// The pass is verified by the token service instead of trusting what the client says.
        /// </summary>
        private void TryAdoptHostAccessPass(string accessToken, UserRole role, string username)
        {
            // Each guard returns silently. The guards are: no administration attached, no token
            // service, a role below Admin, no capacity object or one that already holds a pass,
            // and a blank token.
            if (!ServerAdministrationAvailable) return;
            if (_tokenService == null) return;

            if (role < VelteDor.Shared.Protocol.UserRole.Admin) return;
            if (Capacity == null || Capacity.HasAccessPass) return;

            if (string.IsNullOrWhiteSpace(accessToken)) return;

            // Only the token service's verdict counts. The username written into the capacity is
            // the verified one, while the log line prefers the supplied name.
            var verified = _tokenService.ValidateAccessPass(accessToken);
            if (verified == null || !verified.Value.HasAccessPass)
            {
                // Refused rather than believed. The host's own pass is untouched either way.
                return;
            }

            Capacity.GrantAccessPass(verified.Value.Username);
            System.Console.WriteLine(
                $"[Capacity] Access Pass adopted from {username ?? verified.Value.Username} " +
                $"(Admin on this server). {Capacity.Describe()}.");
        }

        /// <summary>
        /// Everything server administration needs, handed over once the server is
        /// fully assembled.
        /// </summary>
        internal void AttachServerAdministration(
            VelteDor.Auth.Configuration.ServerIdentitySettings settings,
            VelteDor.Server.Services.RendezvousState state,
            VelteDor.Server.Services.RendezvousRegistrar registrar)
        {
            // All three values are set together, but ServerAdministrationAvailable checks only
            // that the settings are non-null.
            AdminSettings = settings;
            AdminRendezvousState = state;
            AdminRegistrar = registrar;
        }

        /// <summary>
        /// Make sure every base site the generators lay in the given system is recorded
        /// in the world-change store, so changes to it persist across runs.
        /// Sites that are already recorded are left alone.
        /// </summary>
        private void RecordBaseSitesAsPlaced(VelteDor.Shared.World.SystemAddress system)
        {
            // With no store, nothing is recorded. With a store that has not loaded yet, the method
            // logs and skips recording for this run.
            if (_worldChangeStore == null)
            {
                return;
            }

            if (!_worldChangeStore.IsLoaded)
            {
                Console.WriteLine(
                    "[BaseSites] Change store not loaded - base sites NOT recorded as Placed this run. " +
                    "They still generate; changes to them would not persist.");
                return;
            }

            try
            {
                // Sites come from the generator, seeded with the universe seed derived from the
                // sector seed, so the same seed and system yield the same list on each call.
                var sites = new System.Collections.Generic.List<VelteDor.Shared.World.BaseSiteRecord>();
                VelteDor.Shared.World.BaseSiteGenerator.ListForSystem(
                    VelteDor.Shared.World.RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed),
                    in system, sites);

                int recorded = 0;
                foreach (var site in sites)
                {
                    // Each site is keyed by its world cell and its address key. The Has check on
                    // that pair and kind makes repeated calls idempotent: a second call on the
                    // same system records 0.
                    string cell = VelteDor.Shared.World.WorldCellKey.For(in site.Position);
                    string stableId = site.Address.ToKey();
                    if (_worldChangeStore.Has(cell, stableId,
                            VelteDor.Shared.World.WorldChangeKind.Destroyed))
                    {
                        continue; // already on the books - leave its stamp alone
                    }

                    // The payload is hand-built JSON formatted with invariant culture, so a scale
                    // of 1.5 is written as 1.5 and not with a comma decimal separator.
                    string payload =
                        "{\"scale\":" + site.VisualScale.ToString(CultureInfo.InvariantCulture) +
                        ",\"mesh\":" + site.AsteroidPrefabIndex.ToString(CultureInfo.InvariantCulture) +
                        ",\"citySeed\":" + site.CitySeed.ToString(CultureInfo.InvariantCulture) + "}";

                    _worldChangeStore.Apply(cell, stableId,
                        VelteDor.Shared.World.WorldChangeKind.Destroyed, payload);
                    recorded++;
                }

                // The log reports the count of all generated sites alongside the count of newly
                // recorded ones.
                Console.WriteLine(
                    $"[BaseSites] {sites.Count} site(s) in system {system.ToKey()}; " +
                    $"{recorded} newly recorded as Placed.");
            }
            catch (Exception ex)
            {
                // Failing to record base sites is recoverable; the server keeps running.
                Console.WriteLine($"[BaseSites] Could not record base sites as Placed: {ex.Message}");
            }
        }

        /// <summary>
        /// Write world-change rows to the database without waiting for
        /// the next shutdown. A call made while a previous flush is still
        /// running is skipped.
        /// </summary>
        private async Task FlushWorldChangesPeriodicAsync()
        {
            // CompareExchange moves the in-flight flag from 0 to 1. If it was already 1, a flush
            // is running and this call returns at once rather than queueing.
            if (Interlocked.CompareExchange(ref _worldChangeFlushInFlight, 1, 0) != 0)
            {
                return;
            }

            try
            {
                if (_worldChangeStore != null)
                {
                    // The store is given five seconds for this flush.
                    await _worldChangeStore.FlushAsync(TimeSpan.FromSeconds(5), false);
                }
            }
            catch (Exception ex)
            {
                // Failures never propagate to the caller and are printed only in verbose mode.
                if (_verbose)
                {
                    Console.WriteLine("[WorldChangeStore] Periodic flush failed: " + ex.Message);
                }
            }
            finally
            {
                // The flag is reset in finally, so an exception cannot leave it set and block
                // every later flush.
                Interlocked.Exchange(ref _worldChangeFlushInFlight, 0);
            }
        }

        public void Stop()
        {
            // Exchange makes Stop run once: the first caller sees 0 and proceeds, and every later
            // call returns here.
            if (Interlocked.Exchange(ref _stopRequested, 1) != 0)
            {
                return;
            }

            // Clients are notified and their saves waited on before the running flag clears and
            // the token is cancelled.
            DisconnectAllForShutdown();
            _isRunning = false;
            _cts.Cancel();
            if (_worldChangeStore != null)
            {
                try
                {
                    // Blocks on the final flush, with a five-second bound passed to the store; a
                    // failure is logged and Stop still completes.
                    _worldChangeStore.FlushAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[WorldChangeStore] Flush on shutdown failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Tell every connected client the server is going away, so it can return to its login screen
        /// instead of sitting on a dead connection. Uses DisconnectNotify with player id 0 and the
        /// <see cref="ServerRestartingReason"/> reason.
        ///
        /// Best effort: one datagram per client, then authenticated players are saved with a bounded
        /// wait of five seconds so that shutdown is never held up for long.
        /// </summary>
        private void DisconnectAllForShutdown()
        {
            // Sessions are copied into a list first, so the loop works on a snapshot of the
            // sessions present now.
            var players = new System.Collections.Generic.List<(System.Net.IPEndPoint endpoint, PlayerSession session)>(_sessions.GetAll());
            if (players.Count == 0)
            {
                return;
            }

            // A single packet with PlayerId 0 is encoded once and sent to every endpoint.
            byte[] packet = VelteDor.Shared.Protocol.Serialization.PacketCodec.Encode(
                VelteDor.Shared.Protocol.NetMsgId.DisconnectNotify,
                new VelteDor.Shared.Protocol.Messages.DisconnectNotify
                {
                    PlayerId = 0,
                    Reason = ServerRestartingReason,
                });

            // Saves start concurrently, one task per eligible session, and are waited on together
            // below.
            var saves = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
            foreach (var player in players)
            {
                var endpoint = player.endpoint;
                var session = player.session;

                try
                {
                    // A transport fault here must not abort the rest.
                    _udpClient.Send(packet, packet.Length, endpoint);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Server] Could not tell " + session.PlayerName
                        + " about the restart: " + ex.Message);
                }

                // Only save someone who actually has a character here.
                if (_dbFactory == null)
                {
                    continue;
                }
                // Only authenticated sessions are queued. SavePlayerStateAsync adds its own checks
                // on account id and readiness, so some queued saves may do nothing.
                if (!session.IsAuthenticated)
                {
                    continue;
                }

                saves.Add(SavePlayerStateAsync(session));
            }

            Console.WriteLine(
                $"[Server] Shutting down: told {players.Count} player(s) " +
                $"\"{ServerRestartingReason}\", saving {saves.Count}.");

            if (saves.Count == 0)
            {
                return;
            }

            try
            {
                // WaitAll returns false on timeout. Unfinished saves are not cancelled, but
                // shutdown carries on without them.
                if (!System.Threading.Tasks.Task.WaitAll(saves.ToArray(),
                        System.TimeSpan.FromSeconds(5)))
                {
                    Console.WriteLine(
                        "[Server] Player saves did not finish within 5 s; shutting down anyway.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Server] A player save failed during shutdown: " + ex.Message);
            }
        }


       /// <summary>
       /// Releases the reporter, token source and socket without calling Stop, so clients are
       /// notified and data flushed only if Stop ran first.
       /// </summary>
       public void Dispose()
        {
            _achievementReporter?.Dispose();
            _cts.Dispose();
            _udpClient.Dispose();
        }

        /// <summary>
        /// Places the session at a random tutorial spawn drawn from the shared spawn RNG, in sector
        /// 1, with identity rotation and zero velocity.
        /// </summary>
        private void ApplyTutorialSpawn(PlayerSession session)
        {
            var spawnPos = TutorialSpawnHelper.PickRandomSpawnPosition(_tutorialSpawnRng);

            session.WorldPosition = WorldPosConvert.ToWorld(spawnPos);

            session.CurrentSectorId = 1;
            session.Rotation = new Quatf(0f, 0f, 0f, 1f);
            session.Velocity = new Vec3f(0f, 0f, 0f);

            if (_verbose)
            {
                Console.WriteLine($"[Tutorial] Spawned {session.PlayerName} at {session.WorldPosition}");
            }
        }

        /// <summary>
        /// Role is not taken from the token. On success userRole always stays Player, and the
        /// outputs hold their defaults when validation fails.
        /// </summary>
        private bool TryValidateConnectAccessToken(
            string accessToken,
            out Guid accountId,
            out UserRole userRole,
            out string tokenUsername)
        {
            accountId = Guid.Empty;
            userRole = VelteDor.Shared.Protocol.UserRole.Player;
            tokenUsername = string.Empty;

            if (_tokenService == null)
            {
                return false;
            }

            // A null principal means the token was rejected, so the outputs keep the defaults set
            // above.
            var principal = _tokenService.ValidateAccessToken(accessToken);
            if (principal == null)
            {
                return false;
            }

            accountId = principal.Value.AccountId;
            tokenUsername = principal.Value.Username;

            return true;
        }

        /// <summary>
        /// Creates the Account row for a token-authenticated player. The player id comes from the
        /// allocator, and the name is the trimmed token username, or Pilot-&lt;id&gt; when blank.
        /// If another account already owns the lowercased name, "#&lt;id&gt;" is appended, so
        /// "Nova" with id 42 becomes "Nova#42". Any exception, including one from SaveChangesAsync,
        /// is logged and yields null.
        /// </summary>
        private async Task<VelteDor.Data.Entities.Account> CreateLocalAccountFromTokenAsync(
            GameAuthDbContext db,
            Guid accountId,
            string tokenUsername)
        {
            try
            {
                int playerId = await PlayerIdAllocator.AllocateNextAsync(db);
                string username = string.IsNullOrWhiteSpace(tokenUsername)
                    ? $"Pilot-{playerId}"
                    : tokenUsername.Trim();

                string normalized = username.ToLowerInvariant();
                if (await db.Accounts.AnyAsync(a => a.NormalizedUsername == normalized && a.AccountId != accountId))
                {
                    username = $"{username}#{playerId}";
                    normalized = username.ToLowerInvariant();
                    Console.WriteLine($"[Connect] '{tokenUsername}' is already taken on this server by " +
                        $"another account; this player is recorded as '{username}'.");
                }

                // The row has no password, since hash and algorithm are empty. Its email is a
                // placeholder built from the account id under the .invalid domain, marked
                // verified, and its role is always Player.
                var row = new VelteDor.Data.Entities.Account
                {
                    AccountId = accountId,
                    PlayerId = playerId,
                    Username = username,
                    NormalizedUsername = normalized,
                    Email = LocalAccountEmail(accountId),
                    NormalizedEmail = LocalAccountEmail(accountId),
                    EmailVerified = true,
                    PasswordHash = string.Empty,
                    PasswordAlgo = string.Empty,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    Status = VelteDor.Data.Entities.AccountStatus.Active,
                    Role = VelteDor.Shared.Protocol.UserRole.Player
                };

                db.Accounts.Add(row);
                await db.SaveChangesAsync();
                return row;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Connect] Failed to create a local account for {accountId}: " +
                    ex.GetBaseException().Message);
                return null;
            }
        }

        private static string LocalAccountEmail(Guid accountId)
        {
            return $"{accountId:D}@local.invalid";
        }

        /// <summary>
        /// Returns true only when it has just promoted the account to Admin and saved it. Accounts
        /// already at Admin or above are left unchanged.
        /// </summary>
        private async Task<bool> ApplyServerAdminBootstrapAsync(
            GameAuthDbContext db,
            VelteDor.Data.Entities.Account account,
            string tokenUsername)
        {
            // An Admin or higher never needs the bootstrap.
            if (account.Role >= VelteDor.Shared.Protocol.UserRole.Admin)
            {
                return false;
            }

            // Configuration can name the owner by account id or by username. A configured name
            // matches either the stored username or the token username, trimmed and
            // case-insensitive.
            var configuredId = VelteDor.Auth.Configuration.DeploymentConfig.Get("SERVER_ADMIN_ACCOUNT_ID");
            var configuredName = VelteDor.Auth.Configuration.DeploymentConfig.Get("SERVER_ADMIN_USERNAME");

            // Named as admin in configuration - that is deliberate and is honoured.
            bool namedById = !string.IsNullOrWhiteSpace(configuredId)
                && Guid.TryParse(configuredId, out var idGuid)
                && idGuid == account.AccountId;
            bool namedByName = !string.IsNullOrWhiteSpace(configuredName)
                && (string.Equals(configuredName.Trim(), account.Username?.Trim(), StringComparison.OrdinalIgnoreCase)
                 || string.Equals(configuredName.Trim(), tokenUsername?.Trim(), StringComparison.OrdinalIgnoreCase));
            // When neither matches, auto-claim applies only if all of these hold: no owner is
            // configured at all, SERVER_AUTO_CLAIM is not false, attached settings still allow it,
            // and no account holds Admin or higher.
            if (!namedById && !namedByName)
            {
                // Nobody named: the first player to connect to a server without an Admin
                // claims it, a single time, unless auto-claim is switched off.
                if (!string.IsNullOrWhiteSpace(configuredId) || !string.IsNullOrWhiteSpace(configuredName)
                    || !VelteDor.Auth.Configuration.DeploymentConfig.GetBoolOrDefault("SERVER_AUTO_CLAIM", true))
                {
                    return false;
                }

                var settings = AdminSettings;
                if (settings != null && !settings.AutoClaimAdmin)
                {
                    return false;
                }

                if (await db.Accounts.AnyAsync(a => a.Role >= VelteDor.Shared.Protocol.UserRole.Admin))
                {
                    return false;
                }

                Console.WriteLine("========================================================================");
                Console.WriteLine("[Connect] " + account.Username + " is the first account to connect to this");
                Console.WriteLine("          server and nobody was named as its owner, so they are now");
                Console.WriteLine("          its Admin. This happens once and never again.");
                Console.WriteLine("          If that is not you, change it from inside the game.");
                Console.WriteLine("========================================================================");

                // Promotion clears any role expiry. AutoClaimAdmin is then switched off and saved,
                // so the settings check above refuses later claims even if the Admin is demoted.
                account.Role = VelteDor.Shared.Protocol.UserRole.Admin;
                account.RoleExpiresAt = null;
                account.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();

                if (AdminSettings != null)
                {
                    AdminSettings.AutoClaimAdmin = false;
                    AdminSettings.Save();
                }
                return true;
            }

            // A match by name alone is refused when another Admin already has that normalised name
            // or that name followed by "#", which covers a suffixed duplicate such as "owner#7". A
            // match by id skips this check.
            if (!namedById)
            {
                var wanted = configuredName.Trim().ToLowerInvariant();
                bool someoneElse = await db.Accounts.AnyAsync(a =>
                    a.Role == VelteDor.Shared.Protocol.UserRole.Admin &&
                    a.AccountId != account.AccountId &&
                    (a.NormalizedUsername == wanted ||
                     a.NormalizedUsername.StartsWith(wanted + "#")));
                if (someoneElse)
                {
                    Console.WriteLine($"[Connect] '{configuredName}' already made another account Admin here, " +
                        $"so {account.Username} was not promoted. Change ranks from the launcher.");
                    return false;
                }
            }
            account.Role = VelteDor.Shared.Protocol.UserRole.Admin;
            account.RoleExpiresAt = null;
            account.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Database path for the starter package: 100 of item 1 go into the given station storage,
        /// then the default ship's cargo storage is ensured and 1000 of item 3 go into it. Each add
        /// gets a fresh Guid. The method does nothing when there is no inventory service.
        /// </summary>
        private async Task AwardStarterPackageDbAsync(Guid accountId, Guid stationStorageId, string reason)
        {
            if (_inventoryService == null) return;
            await _inventoryService.AddItemAsync(accountId, stationStorageId, 1, 100, Guid.NewGuid(), reason);
            Guid defaultShipId = await _inventoryService.EnsureShipCargoAsync(accountId, 1, "Shuttle One", 40);
            await _inventoryService.AddItemAsync(accountId, defaultShipId, 3, 1000, Guid.NewGuid(), reason);
        }

        /// <summary>
        /// Legacy path with the same amounts, 100 of definition 1 and 1000 of definition 3, but
        /// both go into the one storage passed in.
        /// </summary>
        private void AwardStarterPackageLegacy(string defaultStorage)
        {
            _storageRepository.AddItem(defaultStorage, new VelteDor.Shared.Items.ItemInstance
            {
                InstanceId = Guid.NewGuid().ToString(),
                DefinitionId = 1,
                Quantity = 100,
                StorageId = defaultStorage
            });

            _storageRepository.AddItem(defaultStorage, new VelteDor.Shared.Items.ItemInstance
            {
                InstanceId = Guid.NewGuid().ToString(),
                DefinitionId = 3,
                Quantity = 1000,
                StorageId = defaultStorage
            });
        }

        /// <summary>
        /// Saves in order: vitals, position state, rocket magazines, then inventory. An exception
        /// stops the remaining steps and is only logged, so a save can end half-written.
        /// </summary>
        private async Task SavePlayerStateAsync(PlayerSession session, bool immediate = false)
        {
            // Nothing is saved for guest sessions (empty AccountId), sessions that are not ready
            // (unless the save is immediate, as during the load), or when no database is configured.
            if (_dbFactory == null || session.AccountId == Guid.Empty || (!session.IsReady && !immediate))
            {
                return;
            }

            try
            {
                if (_shipStatsService != null)
                {
                    await _shipStatsService.SaveCurrentVitalsAsync(
                        session.AccountId,
                        session.CurrentEnergy,
                        session.CurrentStructure,
                        session.CurrentShield,
                        session.Current_Heat,
                        null);
                }

                // A repository is created from the factory on each call.
                var repo = new PlayerStateRepository(_dbFactory);

                await repo.SaveAsync(
                    session.AccountId,
                    session.CurrentSectorId,
                    session.WorldPosition,
                    session.Rotation,
                    session.Velocity,
                    session.HomeServiceProviderId);

                // Persist the live magazine state.
                await repo.SaveRocketMagazinesAsync(
                    session.AccountId,
                    VelteDor.Server.Services.RocketMagazinePersistence.Serialize(
                        session, _serverTick, TickRateHz));

                // Inventory is keyed by the account id as a string, and a missing active storage
                // is saved as an empty string.
                string accountKey = session.AccountId.ToString();
                var items = _storageRepository.GetItemsForOwner(accountKey);
                _storageRepository.PlayerActiveStorage.TryGetValue(accountKey, out var activeStorage);

                // Only ship mappings containing at least one storage the session knows about, and
                // only names of known storages, are saved, which leaves other players' storages
                // out.
                var shipStorage = _storageRepository.ShipStorageMap
                    .Where(kvp => kvp.Value.Any(session.KnownStorageIds.Contains))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value); 
                
                var storageNames = _storageRepository.StorageNames
                    .Where(kvp => session.KnownStorageIds.Contains(kvp.Key))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                await repo.SaveInventoryAsync(session.AccountId, items, activeStorage ?? "", shipStorage, storageNames, session.StarterPackageClaimed);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DB] Error saving state for {session.PlayerName}: {ex.Message}");
            }
        }
    }
}
