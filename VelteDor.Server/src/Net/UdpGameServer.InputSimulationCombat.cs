/*
 * Handles per-player UDP messages for input, sector jumps, ship visuals, disconnects, ship
 * actions, loot boxes and barrel-exit uploads, and runs the per-tick energy, heat and vitals-save
 * steps on the shared session objects. Input commands write movement, buttons and pose onto the
 * caller's PlayerSession and feed burn into MovementDirector. SampleIntervalBurn turns that burn
 * into IntervalBurn, which SimulateAllEnergy and SimulateAllThermodynamics then read, so sampling
 * must run before those two steps in a tick. Heat past the critical bands damages structure or
 * destroys the ship through the destruction handler. Stat recalculation copies fresh totals onto
 * the session before any snapshot is sent to the client.
 */
using System.Net;
using VelteDor.Auth.Services;
using VelteDor.Data;
using VelteDor.Server.Services;
using VelteDor.Server.World;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.Flight;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.World;
using Microsoft.EntityFrameworkCore;

namespace VelteDor.Server.Net
{
    public partial class UdpGameServer : IDisposable
    {
        /// <summary>
        /// Applies one client InputCmd to the session bound to the sender's endpoint. The session's
        /// PlayerId is always used, even when the packet carries a different one. Commands that
        /// arrive late or twice are dropped by CmdId, and a trade lock freezes the ship in place.
        /// </summary>
        private void HandleInputCmd(InputCmd input, IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null)
            {
                // Both rejection logs are throttled by the shared _lastInputLog timestamp, so at
                // most one of these lines is printed per NpcDnaRefreshSeconds interval.
                if (_verbose && (DateTime.UtcNow - _lastInputLog).TotalSeconds >= NpcDnaRefreshSeconds)
                {
                    Console.WriteLine($"[Input] Rejected from {remoteEndPoint}: no session");
                    _lastInputLog = DateTime.UtcNow;
                }
                return;
            }

            // Safety: ensure PlayerId matches session
            if (input.PlayerId != session.PlayerId)
            {
                if (_verbose && (DateTime.UtcNow - _lastInputLog).TotalSeconds >= NpcDnaRefreshSeconds)
                {
                    Console.WriteLine($"[Input] PlayerId mismatch from {remoteEndPoint}: expected {session.PlayerId}, got {input.PlayerId} — using session id");
                    _lastInputLog = DateTime.UtcNow;
                }
            }

            // CmdId must rise strictly. A duplicate or reordered UDP datagram with an equal or
            // older id is ignored, so stale input never overwrites newer state.
            if (input.CmdId <= session.LastCmdId)
            {
                return;
            }

            // During a trade the command still counts (LastCmdId and timeouts advance), but
            // movement input, buttons and velocity are zeroed and the pose is pinned to the lock
            // position the trade service supplies.
            if (_tradeService != null && _tradeService.TryGetTradeMovementLock(session.PlayerId, out var tradeLockPos, out var tradeLockRot))
            {
                session.LastCmdId = input.CmdId;
                session.ClientTick = input.ClientTick;
                session.LastInputTime = DateTime.UtcNow;
                session.MoveX = 0f;
                session.MoveY = 0f;
                session.Buttons = InputButtons.None;
                session.Velocity = new Vec3f(0f, 0f, 0f);
                session.WorldPosition = tradeLockPos;
                session.Rotation = tradeLockRot;
                // Refreshing last-heard here keeps a trade-locked player from timing out, because
                // this branch returns before the call at the end of the method.
                _sessions.UpdateLastHeard(remoteEndPoint);
                return;
            }

            // Buttons from the previous command are captured before they are overwritten, because
            // ProcessCombatInput needs the old and new masks to detect fire presses.
            var previousButtons = session.Buttons;

            // Apply the pilot's intended thrust + drive mode. The flight model
            // classifies it (manoeuvre by default; boost/cruise only with the
            // right cell's cores and a clear wake) and enforces damping/fuel.
            session.MoveX = input.MoveX;
            session.MoveY = input.MoveY;
            session.Yaw = input.Yaw;
            session.Pitch = input.Pitch;
            session.Buttons = input.Buttons;
            session.LastCmdId = input.CmdId;
            session.ClientTick = input.ClientTick;

            // Burn is accumulated per command and later averaged by SampleIntervalBurn into
            // IntervalBurn, which drives the engine energy drain and active heat generation.
            MovementDirector.AccumulateBurn(session, input.MoveX, input.MoveY, DateTime.UtcNow);

            if (input.Buttons.HasFlag(InputButtons.DriveActive))
            {
                // Records when the client last reported the drive as active. The flight model can
                // compare this timestamp with server-side drive state.
                session.DriveClientActiveSeenUtc = DateTime.UtcNow;
            }

            // Update last input time for timeout tracking
            session.LastInputTime = DateTime.UtcNow;

            // Handle combat and ship actions
            ProcessCombatInput(session, previousButtons, input.Buttons);

            // Update player position from InputCmd (Position field added to InputCmd)
            if (input.CmdId % 30 == 0 && _verbose) // Log every second
            {
                Console.WriteLine($"[HandleInput] PlayerId={session.PlayerId} ReceivedPos={input.Position} " +
                    $"AtWorldOrigin={input.Position.Equals(default(WorldPos))} " +
                    $"HasTransform={!input.Rotation.Equals(default(Quatf))}");
            }
            
            // A default (all-zero) rotation marks a command with no transform. Position, rotation
            // and velocity are taken from the client only when a non-default rotation is present,
            // so the last known pose survives commands that lack one.
            if (!input.Rotation.Equals(default(Quatf)))
            {
                if (input.CmdId % 30 == 0 && _verbose) // Log every second
                {
                    Console.WriteLine($"[PosUpdate] PlayerId={session.PlayerId} OldPos={session.WorldPosition} " +
                        $"NewPos={input.Position}");
                }
                
                session.WorldPosition = input.Position;
                session.Rotation = input.Rotation;
                session.Velocity = input.Velocity;
                // HasKnownPosition is set only here, from a client pose. ValidateMovementSpeed
                // runs after the new position is stored, so its check sees the updated
                // WorldPosition.
                session.HasKnownPosition = true;

                // Validate movement speed (anti-cheat)
                ValidateMovementSpeed(session, remoteEndPoint);
            }
            else if (_verbose && input.CmdId % 30 == 0)
            {
                Console.WriteLine($"[PosUpdate] PlayerId={session.PlayerId} WARNING: Position not included in InputCmd!");
            }
            
            _sessions.UpdateLastHeard(remoteEndPoint);
        }

        /// <summary>
        /// Moves a player to another sector after four checks: the session exists, the PlayerId
        /// matches, the target lies in 1..1000, and the target is not the current sector. It then
        /// repositions the ship, acknowledges the jump and exchanges ship visuals with the players
        /// already there.
        /// </summary>
        private void HandleSectorJumpRequest(SectorJumpRequest request, IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null)
            {
                if (_verbose) Console.WriteLine($"[SectorJump] Rejected from {remoteEndPoint}: no session");
                return;
            }
            if (request.PlayerId != session.PlayerId)
            {
                if (_verbose) Console.WriteLine($"[SectorJump] Rejected from {remoteEndPoint}: PlayerId mismatch");
                return;
            }
            if (request.TargetSectorId < 1 || request.TargetSectorId > 1000)
            {
                if (_verbose) Console.WriteLine($"[SectorJump] Rejected from {remoteEndPoint}: invalid target sector {request.TargetSectorId}");
                return;
            }
            if (request.TargetSectorId == session.CurrentSectorId)
            {
                if (_verbose) Console.WriteLine($"[SectorJump] Rejected from {remoteEndPoint}: already in sector {request.TargetSectorId}");
                return;
            }

            int previousSectorId = session.CurrentSectorId;
            session.CurrentSectorId = request.TargetSectorId;
            // The seed written to the session and sent in the ack is always the server's single
            // _sectorSeed, whatever the target id is.
            session.SectorSeed = _sectorSeed;

            // Spawn somewhere with nothing on top of us; see SpawnPointService.
            if (!_spawnPoints.TryFindSpawn(out var spawnPos))
            {
                Console.WriteLine($"[SectorJump] No clear spawn for {session.PlayerName}; using the last candidate.");
            }
            session.WorldPosition = spawnPos; // jump destination
            // The identity quaternion (w = 1) and zero velocity give the jumper a neutral pose.
            // The drive mode drops back to manoeuvre, and the movement baseline is reset so the
            // teleport is not judged as travel at ValidateMovementSpeed.
            session.Rotation = new Quatf(0, 0, 0, 1);
            session.Velocity = new Vec3f(0, 0, 0);
            _movement.ResetToManoeuvre(session);
            ResetMovementBaseline(session);

            if (_verbose)
                Console.WriteLine($"[SectorJump] PlayerId={session.PlayerId} {previousSectorId} -> {session.CurrentSectorId}");

            // Send SectorJumpAck to requester with sector info and spawn position
            var ack = new SectorJumpAck
            {
                PlayerId = session.PlayerId,
                NewSectorId = session.CurrentSectorId,
                NewSectorSeed = _sectorSeed,
                SpawnPosition = session.WorldPosition,
                SpawnRotation = session.Rotation,
                ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ServerTick = _serverTick
            };

            var ackData = PacketCodec.Encode(NetMsgId.SectorJumpAck, ack);
            // The ack goes out before the visuals sync so the client already knows its new sector
            // when the other ships' UpdateShipVisuals packets arrive.
            _udpClient.Send(ackData, ackData.Length, remoteEndPoint);

            // Send visuals of other players in the new sector to the jumping player
            SyncShipVisualsInSector(session, remoteEndPoint);

            _sessions.UpdateLastHeard(remoteEndPoint);
        }

        /// <summary>
        /// Exchanges ship DNA both ways between a session and the others in its current sector. The
        /// jumper first receives each other ship's DNA, then its own DNA is sent to each of them.
        /// Sessions with empty DNA are skipped on either side, and no display name is attached.
        /// </summary>
        private void SyncShipVisualsInSector(PlayerSession session, IPEndPoint endpoint)
        {
            // The sector filter is taken once as a list so both loops see the same set of peers.
            // Readiness is not checked here, unlike BroadcastShipVisualsInSector.
            var otherPlayersInSector = _sessions.GetAll().Where(s => s.Item2.PlayerId != session.PlayerId && s.Item2.CurrentSectorId == session.CurrentSectorId).ToList();
            foreach (var (otherEndPoint, otherSession) in otherPlayersInSector)
            {
                if (string.IsNullOrEmpty(otherSession.ShipVisualDNA)) continue;
                var dnaPacket = new UpdateShipVisualsPacket
                {
                    EntityId = otherSession.PlayerId,
                    DnaString = otherSession.ShipVisualDNA,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                var dnaData = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, dnaPacket);
                _udpClient.Send(dnaData, dnaData.Length, endpoint);
            }

            // Send this session's current ship visuals to everyone else in the sector
            if (string.IsNullOrEmpty(session.ShipVisualDNA)) return;

            var selfPacket = new UpdateShipVisualsPacket
            {
                EntityId = session.PlayerId,
                DnaString = session.ShipVisualDNA,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // The self packet is encoded once and the same byte array is sent to each peer.
            var selfData = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, selfPacket);
            foreach (var (otherEndPoint, _) in otherPlayersInSector)
            {
                _udpClient.Send(selfData, selfData.Length, otherEndPoint);
            }
        }

        private void SendPlayerVisualsTo(IPEndPoint recipient, PlayerSession subject)
        {
            if (string.IsNullOrEmpty(subject.ShipVisualDNA)) return;
            SendShipVisualsTo(recipient, subject.PlayerId, subject.ShipVisualDNA, subject.PlayerName);
        }

        /// <summary>
        /// Sends one UpdateShipVisuals packet to one endpoint. A blank display name is filled in
        /// from the live session whose PlayerId equals entityId. If no such session exists, as for
        /// a non-player entity, an empty string is sent.
        /// </summary>
        private void SendShipVisualsTo(IPEndPoint recipient, int entityId, string dna, string? playerDisplayName = null)
        {
            if (string.IsNullOrEmpty(dna)) return;
            if (string.IsNullOrWhiteSpace(playerDisplayName))
            {
                playerDisplayName = _sessions.GetSessionByPlayerId(entityId)?.PlayerName;
            }

            var packet = new UpdateShipVisualsPacket
            {
                EntityId = entityId,
                DnaString = dna,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                PlayerDisplayName = playerDisplayName ?? string.Empty
            };
            var data = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, packet);
            _udpClient.Send(data, data.Length, recipient);
        }

        /// <summary>
        /// Encodes the DNA once and sends it to every ready session in the given sector, including
        /// the entity's own session if it is ready and there. Nothing is sent for empty DNA.
        /// </summary>
        private void BroadcastShipVisualsInSector(int sectorId, int entityId, string dna)
        {
            if (string.IsNullOrEmpty(dna)) return;

            var displayName = _sessions.GetSessionByPlayerId(entityId)?.PlayerName ?? string.Empty;
            var packet = new UpdateShipVisualsPacket
            {
                EntityId = entityId,
                DnaString = dna,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                PlayerDisplayName = displayName
            };
            var data = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, packet);

            foreach (var (endpoint, session) in _sessions.GetAll())
            {
                if (session.IsReady && session.CurrentSectorId == sectorId)
                {
                    _udpClient.Send(data, data.Length, endpoint);
                }
            }
        }

        /// <summary>
        /// Handles an explicit client disconnect. Only the endpoint whose session already owns the
        /// PlayerId may end it, so one client cannot remove another player's session by sending
        /// that player's id.
        /// </summary>
        private void HandleDisconnectNotify(DisconnectNotify notify, IPEndPoint remoteEndPoint)
        {
            // The notice must come from the endpoint that owns this PlayerId's session
            var sender = _sessions.GetSession(remoteEndPoint);
            if (sender == null || sender.PlayerId != notify.PlayerId)
            {
                if (_verbose)
                    Console.WriteLine($"[Disconnect] Rejected from {remoteEndPoint}: PlayerId={notify.PlayerId} does not match sender session");
                return;
            }

            // Look up session by PlayerId (not just remote endpoint)
            var removed = _sessions.RemoveByPlayerId(notify.PlayerId);
            if (removed != null)
            {
                if (_verbose)
                    Console.WriteLine($"[Disconnect] PlayerId={notify.PlayerId} from {removed.Value.Item1} (explicit)");
                // Any open trade is told about the departure before the state save starts, and
                // only when a session was actually removed.
                _tradeService?.OnPlayerDisconnected(notify.PlayerId);

                if (_dbFactory != null && removed.Value.Item2.IsAuthenticated)
                {
                    // The save runs as a fire-and-forget background task on the removed session
                    // object. Authenticated sessions are saved only when a database factory is
                    // configured.
                    _ = Task.Run(() => SavePlayerStateAsync(removed.Value.Item2));
                }
            }
            else if (_verbose)
            {
                Console.WriteLine($"[Disconnect] PlayerId={notify.PlayerId} not found (already removed or never existed)");
            }
        }

        private void SimulateAllMovement()
        {
        }

        /// <summary>Move interval-averaged burn into IntervalBurn, the input the manoeuvre drain consumes.</summary>
        private void SampleIntervalBurn()
        {
            // Runs over every session, ready or not, so each accumulator is drained every sample
            // and burn from one interval does not leak into the next.
            foreach (var (_, session) in _sessions.GetAll())
            {
                session.IntervalBurn = MovementDirector.TakeAverageBurn(session);
            }
        }

        /// <summary>
        /// Drain/charge every ready authenticated ship's fuel from the flow balance:
        /// the manoeuvre drain on its own, the engine drain only while it burns, and
        /// the generation supporting everything.
        /// </summary>
        private void SimulateAllEnergy()
        {
            // Each pass is treated as one second of simulation: the net flow in MJ/s is multiplied
            // by 1. A positive result drains and a negative one charges. For example, drain 2 plus
            // engine 4 × burn 0.5 plus drive 0 minus generation 5 gives −1, so energy rises by 1
            // MJ.
            foreach (var (_, session) in _sessions.GetAll())
            {
                if (!session.IsReady || !session.IsAuthenticated) continue;

                float burn = session.IntervalBurn;
                float drainMjPerSec = session.EnergyDrain
                    + session.EngineEnergyDrain * burn
                    + DriveProfile.EnergyMjPerSec(session.MoveMode)
                    - session.EnergyGen;
                session.CurrentEnergy -= drainMjPerSec * 1f;
                // Clamping keeps energy within 0..EnergyCapacity, so an empty tank does not go
                // negative and surplus generation is lost once the tank is full.
                session.CurrentEnergy = Math.Clamp(session.CurrentEnergy, 0f, session.EnergyCapacity);
            }
        }

        /// <summary>
        /// Heat accumulates continuously: passive generation, active generation
        /// scaled by burn and drive emissions push, the cooling bleeds it off, and the
        /// state escalates warm → hot → critical, damaging structure at critical
        /// until either the pilot backs off or the hull tears itself apart.
        /// </summary>
        private void SimulateAllThermodynamics()
        {
            // One timestamp is shared by every session in the pass, so the grace and malfunction
            // timers all compare against the same instant.
            var now = DateTime.UtcNow;
            foreach (var (_, session) in _sessions.GetAll())
            {
                if (!session.IsReady || !session.IsAuthenticated) continue;
                // Wrecks are skipped, so a destroyed ship gathers no more heat and cannot trigger
                // a second death through this path.
                if (session.CurrentStructure <= 0f) continue; // already destroyed

                float burn = session.IntervalBurn;
                float heatGenPerSec = session.Heat_Generation_Passive
                    + session.Active_Heat_Generation_Rate * burn
                    + DriveProfile.HeatBtuPerSec(session.MoveMode);
                // Net_Heat_Rate is stored for reporting. Current_Heat itself is advanced by
                // UpdateCurrent_Heat from the gross generation and cooling with a one-second step.
                session.Net_Heat_Rate = ThermalSimulation.CalculateNet_Heat_Rate(heatGenPerSec, session.Cooling_Capacity_Rate);
                session.Current_Heat = ThermalSimulation.UpdateCurrent_Heat(
                    session.Current_Heat,
                    session.Thermal_Capacity,
                    heatGenPerSec,
                    session.Cooling_Capacity_Rate,
                    Delta_Time: 1f);
                session.ThermalState = ThermalSimulation.GetState(session.Current_Heat, session.Thermal_Capacity);

                // Supercritical starts a five-second countdown on its first tick. If the ship is
                // still supercritical when the deadline passes, containment fails; falling back
                // below supercritical clears the deadline.
                if (session.ThermalState == ThermalState.Supercritical)
                {
                    if (session.SupercriticalFailureAtUtc == DateTime.MinValue)
                        session.SupercriticalFailureAtUtc = now.AddSeconds(5);
                    if (now >= session.SupercriticalFailureAtUtc)
                        TriggerSupercriticalFailure(session);
                }
                else
                {
                    session.SupercriticalFailureAtUtc = DateTime.MinValue;
                    // The comparison relies on the enum's order: every state below Warning clears
                    // any malfunction in progress and its schedule, and every state from Warning
                    // upward runs the malfunction cycle.
                    if (session.ThermalState < ThermalState.Warning)
                    {
                        session.ThermalDisabledModuleName = string.Empty;
                        session.ThermalModuleDisabledUntilUtc = DateTime.MinValue;
                        session.NextThermalMalfunctionUtc = DateTime.MinValue;
                    }
                    else
                    {
                        SimulateThermalMalfunction(session, now);
                    }
                    if (session.ThermalState == ThermalState.Critical)
                    {
                        // Only Critical applies the per-second hull damage. Supercritical does no
                        // gradual damage and relies on its deadline instead.
                        ApplyThermalOverheatDamage(session, 1f);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys the ship outright. Heat is forced to 1.5× capacity, shield and structure go to
        /// zero, and malfunction state is cleared. The destruction handler is preferred, with the
        /// destruction service used only when no handler is set.
        /// </summary>
        private void TriggerSupercriticalFailure(PlayerSession session)
        {
            session.Current_Heat = session.Thermal_Capacity * 1.5f;
            session.ThermalState = ThermalState.Supercritical;
            session.CurrentShield = 0f;
            session.CurrentStructure = 0f;
            session.ThermalDisabledModuleName = string.Empty;
            session.ThermalModuleDisabledUntilUtc = DateTime.MinValue;
            session.NextThermalMalfunctionUtc = DateTime.MinValue;

            Console.WriteLine(
                $"[Thermal] SUPERCRITICAL containment failure for {session.PlayerName} ({session.AccountId}) " +
                $"at {session.Current_Heat:F0}/{session.Thermal_Capacity:F0} BTU.");

            if (_destructionHandler != null)
            {
                _destructionHandler.OnPlayerDeath(session, null);
            }
            else
            {
                _playerDestructionService?.TryHandleDestruction(session);
            }
        }

        /// <summary>
        /// Runs a repeating fault cycle while the ship is hot. After a first wait of 4–8 whole
        /// seconds, one random non-essential module is disabled for 2–4 seconds. The next fault is
        /// then set 4–8 seconds after that window ends (Random.Next upper bounds are exclusive).
        /// </summary>
        private static void SimulateThermalMalfunction(PlayerSession session, DateTime now)
        {
            // While a module is still disabled nothing changes, so only one module is ever
            // disabled at a time.
            if (session.ThermalModuleDisabledUntilUtc > now)
            {
                return;
            }

            // Reached once the disable window has expired, so the module comes back online before
            // the next fault is considered.
            if (!string.IsNullOrEmpty(session.ThermalDisabledModuleName))
            {
                session.ThermalDisabledModuleName = string.Empty;
            }

            if (session.NextThermalMalfunctionUtc == DateTime.MinValue)
            {
                session.NextThermalMalfunctionUtc = now.AddSeconds(Random.Shared.Next(4, 9));
            }

            // With no non-essential modules the schedule stays set but no module is ever disabled.
            if (now < session.NextThermalMalfunctionUtc || session.ThermalNonEssentialModuleNames.Count == 0)
            {
                return;
            }

            var index = Random.Shared.Next(session.ThermalNonEssentialModuleNames.Count);
            session.ThermalDisabledModuleName = session.ThermalNonEssentialModuleNames.ElementAt(index);
            session.ThermalModuleDisabledUntilUtc = now.AddSeconds(Random.Shared.Next(2, 5));
            session.NextThermalMalfunctionUtc = session.ThermalModuleDisabledUntilUtc.AddSeconds(Random.Shared.Next(4, 9));
        }

        /// <summary>
        /// Applies overheat damage to structure. The rate is 2% of max structure per second, never
        /// below 1, times the heat fill ratio clamped to 1..1.5. For example, MaxStructure 1000 at
        /// fill 1.2 gives 20 × 1.2 = 24 per second; a ratio below 1 still counts as 1.
        /// </summary>
        private void ApplyThermalOverheatDamage(PlayerSession session, float dt)
        {
            // Going critical burns the hull itself.
            if (SessionHasIndestructible(session)) return;

            float fill = ThermalSimulation.FillRatio(session.Current_Heat, session.Thermal_Capacity);
            // 2%/s of max structure at the band edge, scaling harder the deeper
            // into the supercritical zone the ship runs.
            float damagePerSec = Math.Max(1f, session.MaxStructure * 0.02f) * Math.Clamp(fill, 1f, 1.5f);

            // Structure is floored at zero, and reaching zero hands the ship to the same death
            // path as a supercritical failure.
            session.CurrentStructure = Math.Max(0f, session.CurrentStructure - damagePerSec * dt);

            if (session.CurrentStructure <= 0f)
            {
                if (_destructionHandler != null)
                {
                    _destructionHandler.OnPlayerDeath(session, null);
                }
                else
                {
                    _playerDestructionService?.TryHandleDestruction(session);
                }
            }
        }
        
        /// <summary>
        /// Every EnergySaveIntervalTicks ticks, snapshots the ready authenticated sessions on the
        /// calling thread. It then saves their vitals one after another on a fire-and-forget
        /// background task, so the tick loop never waits on the database.
        /// </summary>
        private void TryPeriodicEnergySave()
        {
            if (_serverTick % EnergySaveIntervalTicks != 0) return;
            if (_shipStatsService == null) return;

            var sessions = _sessions.GetAll()
                .Select(s => s.Item2)
                .Where(s => s.IsAuthenticated && s.IsReady)
                .ToList();

            if (sessions.Count == 0) return;

            _ = Task.Run(async () =>
            {
                foreach (var session in sessions)
                {
                    // Saves are awaited in sequence. A failure in one is caught inside
                    // PersistSessionVitalsAsync, so the remaining sessions are still saved.
                    await PersistSessionVitalsAsync(session, "autosave");
                }
            });
        }

        /// <summary>
        /// Writes energy, structure, shield and heat for one account. An empty AccountId or a
        /// session that is not ready is skipped. Exceptions are logged with the reason tag rather
        /// than thrown, because callers run this unawaited.
        /// </summary>
        private async Task PersistSessionVitalsAsync(PlayerSession session, string reason)
        {
            if (_shipStatsService == null || session.AccountId == Guid.Empty || !session.IsReady)
            {
                return;
            }

            try
            {
                await _shipStatsService.SaveCurrentVitalsAsync(
                    session.AccountId,
                    session.CurrentEnergy,
                    session.CurrentStructure,
                    session.CurrentShield,
                    session.Current_Heat);

                if (_verbose)
                {
                    Console.WriteLine($"[ShipStats] Saved vitals E={session.CurrentEnergy:F1}MJ S={session.CurrentStructure:F0}/{session.MaxStructure:F0} Sh={session.CurrentShield:F0}/{session.MaxShield:F0} Heat={session.Current_Heat:F0}/{session.Thermal_Capacity:F0} BTU for {session.AccountId} ({reason})");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ShipStats] Failed to save vitals ({reason}) for {session.AccountId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Fires weapons on press edges only. Holding a fire button across commands fires once
        /// through this path. Any repeat while held is left to the ship action service.
        /// </summary>
        private void ProcessCombatInput(PlayerSession session, InputButtons previousButtons, InputButtons currentButtons)
        {
            if (!session.IsReady || _shipActionService == null)
            {
                return;
            }

            var firePrimaryPressed = WasButtonPressed(previousButtons, currentButtons, InputButtons.FirePrimary);
            if (firePrimaryPressed)
            {
                _shipActionService.TryPrimaryFireFromInput(session, _serverTick, TickRateHz);
            }

            var fireSecondaryPressed = WasButtonPressed(previousButtons, currentButtons, InputButtons.FireSecondary);
            if (fireSecondaryPressed)
            {
                _shipActionService.TrySecondaryFireFromInput(session, _serverTick, TickRateHz);
            }

            // When the session is not ready or there is no action service, the method returns
            // early, so PreviousButtons keeps its older value.
            session.PreviousButtons = currentButtons;
        }

        /// <summary>
        /// True only on the not-held-to-held transition for the given flag.
        /// </summary>
        private static bool WasButtonPressed(InputButtons previous, InputButtons current, InputButtons button)
        {
            return !previous.HasFlag(button) && current.HasFlag(button);
        }

        /// <summary>
        /// Maps a vital to per-mille (0..1000) for compact transport. For example, 750/1000 gives
        /// 750 and 1200/1000 is clamped to 1000. A max of zero or less yields 0 instead of dividing
        /// by it.
        /// </summary>
        private static ushort ScaleVitalToUshort(float current, float max)
        {
            if (max <= 0f)
            {
                return 0;
            }

            var normalized = current / max;
            return (ushort)Math.Clamp(
                (int)Math.Round(normalized * 1000f),
                0,
                1000);
        }

        /// <summary>
        /// Builds the entity flags from live session state: boosting comes from the held Boost
        /// button, dead from structure at or below zero, and drive from the current move mode.
        /// </summary>
        private static EntityFlags BuildEntityFlags(PlayerSession session)
        {
            var flags = EntityFlags.None;

            if (session.Buttons.HasFlag(InputButtons.Boost))
            {
                flags |= EntityFlags.IsBoosting;
            }

            if (session.CurrentStructure <= 0f)
            {
                flags |= EntityFlags.IsDead;
            }

            if (DriveProfile.IsDrive(session.MoveMode))
            {
                flags |= EntityFlags.InDrive;
            }

            return flags;
        }

        /// <summary>
        /// Asks the action service per session whether a tutorial asteroid has expired. For each
        /// one that has, the owner is sent the expiry notice encoded as a ShipActionResult packet.
        /// </summary>
        private void TickTutorialAsteroidExpiries()
        {
            if (_shipActionService == null)
                return;

            foreach (var (endpoint, session) in _sessions.GetAll())
            {
                if (!_shipActionService.TryExpireTutorialAsteroid(session))
                    continue;

                var notice = _shipActionService.BuildTutorialAsteroidExpiredNotice(session);
                var data = PacketCodec.Encode(NetMsgId.ShipActionResult, notice);
                _udpClient.Send(data, data.Length, endpoint);
            }
        }

        /// <summary>
        /// The Indestructible cheat only counts for sessions at game-master rank or above. The flag
        /// alone on a lower rank has no effect.
        /// </summary>
        private static bool SessionHasIndestructible(PlayerSession session)
        {
            return IsGameMasterOrAbove(session)
                && session.GmCheats.HasFlag(GmCheatFlags.Indestructible);
        }

        /// <summary>
        /// Routes a ship action from the sender's session. Dock and undock go to their own handlers
        /// and get no ShipActionResult here. Every other action gets a result packet, and a
        /// successful harvest that hit also pushes an inventory refresh.
        /// </summary>
        private void HandleShipActionRequest(ShipActionRequest request, IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null || _shipActionService == null)
            {
                return;
            }

            if (request.PlayerId != session.PlayerId)
            {
                if (_verbose)
                {
                    Console.WriteLine($"[ShipAction] PlayerId mismatch: expected {session.PlayerId}, got {request.PlayerId} — using session id");
                }
            }

            if (request.Action == ShipActionType.Dock
                || request.Action == ShipActionType.Undock)
            {
                if (request.Action == ShipActionType.Dock)
                    HandleDock(session, request.TargetEntityId);
                else
                    HandleUndock(session, "client");
                return;
            }

            var result = _shipActionService.ProcessRequest(session, request, _serverTick, TickRateHz);
            var resultData = PacketCodec.Encode(NetMsgId.ShipActionResult, result);
            _udpClient.Send(resultData, resultData.Length, remoteEndPoint);

            if (!result.Success || _inventoryService == null)
            {
                return;
            }

            if (request.Action == ShipActionType.Harvest && result.HasHarvestHit)
            {
                // The inventory refresh is started without being awaited so this synchronous
                // handler returns at once.
                _ = SendInventoryUpdateNew(session, remoteEndPoint);
            }
        }

        /// <summary>
        /// Forwards a reconstruct request only when the sender's session owns the PlayerId and a
        /// destruction service exists. Otherwise the request is dropped without a reply.
        /// </summary>
        private void HandlePlayerReconstructRequest(
            PlayerReconstructRequest request,
            IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null
                || request.PlayerId != session.PlayerId
                || _playerDestructionService == null)
            {
                return;
            }

            _playerDestructionService.TryCompleteReconstruction(session, request);
        }

        /// <summary>
        /// Awaits the loot attempt, always replies with its response, and pushes an inventory
        /// update only when at least one stack was actually looted.
        /// </summary>
        private async Task HandleLootBoxInteractRequest(
            LootBoxInteractRequest request,
            IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null || _lootBoxInteractionService == null)
                return;

            var response = await _lootBoxInteractionService.TryLootAsync(session, request);
            var data = PacketCodec.Encode(NetMsgId.LootBoxInteractResponse, response);
            _udpClient.Send(data, data.Length, remoteEndPoint);

            if (response.Success && response.LootedStacks.Length > 0 && _inventoryService != null)
                await SendInventoryUpdateNew(session, remoteEndPoint);
        }

        /// <summary>
        /// Replies with the contents of the requested loot box for the sender's session. The
        /// request is dropped when there is no session or no loot service.
        /// </summary>
        private void HandleLootBoxContentsGetRequest(LootBoxContentsGetRequest request, IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null || _lootBoxInteractionService == null)
                return;

            var response = _lootBoxInteractionService.GetContents(session, request);
            var data = PacketCodec.Encode(NetMsgId.LootBoxContentsGetResponse, response);
            _udpClient.Send(data, data.Length, remoteEndPoint);
        }

        /// <summary>Stores the sender's barrel exit offsets; the service broadcasts them to the zone.</summary>
        private void HandleBarrelExitSyncRequest(BarrelExitSync request, IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null || _barrelExitSyncService == null)
                return;

            _barrelExitSyncService.TryHandleClientUpload(session, request);
        }

        /// <summary>
        /// Recomputes the ship totals from <paramref name="dna"/> and copies them onto the live
        /// session. Null when there is no stats service or the recalculation failed.
        /// </summary>
        private async Task<VelteDor.Data.Entities.ShipStats?> RecalcSessionStatsAsync(PlayerSession session, string dna, bool healToFull)
        {
            if (_shipStatsService == null || session.AccountId == Guid.Empty)
                return null;

            var stats = await _shipStatsService.UpdateStatsAsync(session.AccountId, dna, healToFull);
            if (stats != null)
                ShipStatsService.ApplyToSession(session, stats);
            return stats;
        }

        /// <summary>
        /// The snapshot combines the stored stats with the session's live values.
        /// </summary>
        private void SendShipStatsUpdate(IPEndPoint remoteEndPoint, VelteDor.Data.Entities.ShipStats stats, PlayerSession session)
        {
            var data = PacketCodec.Encode(NetMsgId.ShipStatsUpdate, ShipStatsService.ToSnapshot(stats, session));
            _udpClient.Send(data, data.Length, remoteEndPoint);
        }

        /// <summary>
        /// Recalculates after a fitting change; <paramref name="push"/> sends the new stats and
        /// <paramref name="sendInventoryUpdate"/> the inventory the change touched.
        /// </summary>
        private async Task RecalcAndPushShipStatsAsync(PlayerSession session, string dna, IPEndPoint remoteEndPoint,
            bool push = true, bool sendInventoryUpdate = true)
        {
            // Fitting changes never heal (healToFull is false). The stats push is skipped when
            // recalculation returned null, but the inventory update is still sent if requested.
            var stats = await RecalcSessionStatsAsync(session, dna, healToFull: false);
            if (push && stats != null)
                SendShipStatsUpdate(remoteEndPoint, stats, session);
            if (sendInventoryUpdate && _inventoryService != null)
                await SendInventoryUpdateNew(session, remoteEndPoint);
        }
    }
}
