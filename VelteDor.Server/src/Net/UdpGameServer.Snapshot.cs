/*
 * Builds and sends one UDP world snapshot per ready player each tick, choosing which players, GM
 * structures and spawned NPCs that recipient sees. BroadcastSnapshotCore refreshes congestion
 * state and builds the shared fire-event cache once. Then, for each recipient, it filters
 * same-sector peers by distance and visibility, appends structures and NPCs, encodes through
 * EncodeWorldSnapshot and trims the farthest NPCs to fit a byte budget. Per-recipient NPC send
 * state and peer-visual counters live on each PlayerSession and change only after a successful
 * send. DrainSnapshotTickState must run after every recipient of a tick is served, because it
 * clears the fire events and immediate-snapshot flags the snapshots just read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using VelteDor.Server.Services;
using VelteDor.Server.Zone;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Net;

/// <summary>
/// Snapshot replication part of <see cref="UdpGameServer"/>: interest-managed per-recipient
/// world snapshots, the tiered NPC send decisions, and the throttled logging that shares
/// this file's state.
/// </summary>
public partial class UdpGameServer
{
    /// <summary>
    /// Runs once per tick over every session, building and sending a separate datagram for each
    /// ready recipient; per-recipient failures skip only that recipient, and the shared tick state
    /// is cleared elsewhere afterwards.
    /// </summary>
    private void BroadcastSnapshotCore(List<(IPEndPoint endpoint, PlayerSession session)> allSessions)
    {
        // Refreshed before the loop so every recipient's lite-projectile decision in this tick
        // reads the same congestion state.
        _projectileCongestionTracker?.Refresh(allSessions.Select(s => s.session));
        // Built once per tick and keyed by entity id; both player entries (by PlayerId) and NPC
        // entries (by EntityId) are looked up in it below.
        Dictionary<int, (int[], int[])> fireEventArrays = BuildFireEventArrayCache(allSessions);
        foreach ((IPEndPoint endpoint, PlayerSession recipientSession) in allSessions)
        {
            // Includes the recipient itself when it is ready, so the list is empty only when the
            // recipient is not ready.
            List<(IPEndPoint, PlayerSession)> sessionsInSameSector = allSessions
                .Where(s => s.session.CurrentSectorId == recipientSession.CurrentSectorId)
                .Where(s => s.session.IsReady)
                .ToList();
            if (!recipientSession.IsReady || sessionsInSameSector.Count == 0)
            {
                // Not ready yet: skip this recipient this tick.
                continue;
            }

            // The spatial hash is a shared field reused for every recipient, so it must be cleared
            // and refilled with this recipient's sector before querying.
            _spatialHash.Clear();
            foreach ((IPEndPoint _, PlayerSession s) in sessionsInSameSector)
            {
                _spatialHash.Insert(s.PlayerId, s.WorldPosition);
            }

            // The radius query yields candidate ids; the exact distance check in the loop below
            // still drops any candidate farther than the interest radius.
            HashSet<int> nearbyIds = _spatialHash.QueryRadius(
                recipientSession.WorldPosition,
                _interestRadius);

            List<(PlayerSession session, float dist)> selected =
                new List<(PlayerSession session, float dist)>();
            foreach ((IPEndPoint _, PlayerSession s) in sessionsInSameSector)
            {
                if (!nearbyIds.Contains(s.PlayerId))
                {
                    continue;
                }

                // Distance is kept with each selection so the list can be sorted and truncated
                // nearest-first.
                float dist = (float)(recipientSession.WorldPosition.DistanceTo(s.WorldPosition));
                if (s.PlayerId != recipientSession.PlayerId && dist > _interestRadius)
                {
                    continue;
                }

                // Other players who are destroyed (structure at or below zero), waiting to be
                // rebuilt or flagged invisible are hidden, but the recipient always keeps its own
                // entry.
                if (s.PlayerId != recipientSession.PlayerId &&
                    (s.CurrentStructure <= 0f || s.AwaitingReconstruction ||
                     s.GmCheats.HasFlag(GmCheatFlags.WorldRegenInvisible)))
                {
                    continue;
                }

                selected.Add((s, dist));
            }

            // The recipient's own entry sorts first and the rest by distance, so the budget
            // truncation below never drops the recipient's own state.
            selected.Sort((a, b) =>
            {
                if (a.session.PlayerId == recipientSession.PlayerId)
                {
                    return -1;
                }

                if (b.session.PlayerId == recipientSession.PlayerId)
                {
                    return 1;
                }

                return a.dist.CompareTo(b.dist);
            });

            List<GmStructureRecord> nearbyStructures =
                _gmStructureRegistry.GetActiveInSector(recipientSession.CurrentSectorId);

            // Spawned NPCs in this client's sector.
            List<GmSpawnedEntityRecord> nearbySpawns =
                _gmSpawnedEntityRegistry.GetActiveInSector(recipientSession.CurrentSectorId);
            int structureCount = nearbyStructures.Count;
            int spawnCount = nearbySpawns.Count;
            // Structures and NPCs take their slots first and players get the remainder, with a
            // floor of 1 so the recipient's own entry survives. Example: a cap of 64 with 20
            // structures and 50 spawns gives max(1, -6) = 1 player slot.
            int playerBudget = Math.Max(
                1,
                _maxEntitiesPerSnapshot - structureCount - spawnCount);
            if (selected.Count > playerBudget)
            {
                selected = selected.Take(playerBudget).ToList();
                // Counts recipients whose player list was cut by the entity cap.
                _snapshotCapHits++;
            }

            // Send full visuals a few times for each peer in the interest slice.
            HashSet<int> currentPeerIds = new HashSet<int>();
            foreach ((PlayerSession sess, float _) in selected)
            {
                if (sess.PlayerId != recipientSession.PlayerId)
                {
                    currentPeerIds.Add(sess.PlayerId);
                }
            }

            // Each peer's full visuals go to this recipient at most 5 times while the peer stays
            // selected; the count is kept per recipient on its session.
            foreach (int peerId in currentPeerIds)
            {
                int sent = recipientSession.PeerVisualSendCounts.TryGetValue(peerId, out int n)
                    ? n
                    : 0;
                if (sent >= 5)
                {
                    continue;
                }

                // Looked up in the same-sector list because the selection tuples carry no
                // endpoint; a peer missing there gets no visuals and its count is not raised.
                PlayerSession peerSession = null;
                foreach ((IPEndPoint _, PlayerSession s) in sessionsInSameSector)
                {
                    if (s.PlayerId == peerId)
                    {
                        peerSession = s;
                        break;
                    }
                }

                if (peerSession != null)
                {
                    SendPlayerVisualsTo(endpoint, peerSession);
                    recipientSession.PeerVisualSendCounts[peerId] = sent + 1;
                }
            }

            // Drop counters for peers that left the interest slice.
            List<int> staleCountIds = recipientSession.PeerVisualSendCounts.Keys
                .Where(peerId => !currentPeerIds.Contains(peerId))
                .ToList();
            // Because counters are removed once a peer leaves the slice, a peer that comes back
            // starts again at zero and gets another 5 visual sends.
            foreach (int staleId in staleCountIds)
            {
                recipientSession.PeerVisualSendCounts.Remove(staleId);
            }

            // Player entries; the three PendingFireEvents arrays are built in the same event order
            // so their indices line up, and stay null when there are no events.
            List<EntityState> fixedEntities = selected.Select(c =>
            {
                (int[] idxCounts, int[] idxFlat) = fireEventArrays.TryGetValue(c.session.PlayerId, out var tuple)
                    ? tuple
                    : (null, null);
                // Hp and Shields carry the ushort-scaled vitals while the raw current and max
                // values travel alongside them.
                return new EntityState
                {
                    EntityId = c.session.PlayerId,
                    EntityType = EntityTypes.Player,
                    Position = c.session.WorldPosition,
                    Rotation = c.session.Rotation,
                    Velocity = c.session.Velocity,
                    Hp = ScaleVitalToUshort(c.session.CurrentStructure, c.session.MaxStructure),
                    Shields = ScaleVitalToUshort(c.session.CurrentShield, c.session.MaxShield),
                    Flags = BuildEntityFlags(c.session),
                    EnergyCurrentMj = c.session.CurrentEnergy,
                    EnergyCapacityMj = c.session.EnergyCapacity,
                    StructureCurrent = c.session.CurrentStructure,
                    StructureMax = c.session.MaxStructure,
                    ShieldCurrent = c.session.CurrentShield,
                    ShieldMax = c.session.MaxShield,
                    WeaponFireSeq = c.session.WeaponFireSeq,
                    FireTargetEntityId = c.session.LastFireTargetEntityId,
                    FireAmmoDefId = c.session.LastFireAmmoDefId,
                    FireHitMask = c.session.LastFireHitMask,
                    FireShotCount = c.session.LastFireShotCount,
                    FireEventTargetIds = c.session.PendingFireEvents.Count > 0
                        ? c.session.PendingFireEvents.Select(e => e.TargetEntityId).ToArray()
                        : null,
                    FireEventAmmoIds = c.session.PendingFireEvents.Count > 0
                        ? c.session.PendingFireEvents.Select(e => e.AmmoDefId).ToArray()
                        : null,
                    FireEventHitMasks = c.session.PendingFireEvents.Count > 0
                        ? c.session.PendingFireEvents.Select(e => e.HitMask).ToArray()
                        : null,
                    FireEventModuleIndexCounts = idxCounts,
                    FireEventModuleIndicesFlat = idxFlat,
                    Current_Heat = c.session.Current_Heat,
                    Thermal_Capacity = c.session.Thermal_Capacity,
                    ThermalState = c.session.ThermalState,
                    Net_Heat_Rate = c.session.Net_Heat_Rate,
                    CurrentRadiation = c.session.CurrentRadiation,
                    RadiationCapacity = c.session.RadiationCapacity,
                    PlayerDisplayName = c.session.PlayerName ?? string.Empty,
                    PlayerAccountId = c.session.AccountId == System.Guid.Empty
                        ? string.Empty
                        : c.session.AccountId.ToString("N"),
                };
            }).ToList();

            // Millisecond wall-clock time passed to the loot-box access check for every structure
            // of this recipient.
            long nowServerMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (GmStructureRecord gm in nearbyStructures)
            {
                var stateEntity = new EntityState
                {
                    EntityId = gm.EntityId,
                    EntityType = EntityTypes.GmStructure,
                    Position = gm.Position,
                    Rotation = gm.Rotation,
                    Velocity = default,
                    Hp = ScaleVitalToUshort(gm.StructureCurrent, gm.StructureMax),
                    Shields = ScaleVitalToUshort(gm.ShieldCurrent, gm.ShieldMax),
                    StructureCurrent = gm.StructureCurrent,
                    StructureMax = gm.StructureMax,
                    ShieldCurrent = gm.ShieldCurrent,
                    ShieldMax = gm.ShieldMax,
                    StructurePrefabName = gm.PrefabName,
                    StructureOwnerName = gm.OwnerName
                };
                // Loot-box fields are left at their defaults when there is no destruction handler
                // or the structure has no loot box.
                if (_destructionHandler != null)
                {
                    // Carry loot-box ownership and this recipient's access state.
                    var ownership = _destructionHandler.LootBoxes.TryGetByStructureEntityId(gm.EntityId);
                    if (ownership != null)
                    {
                        // A box with no current owner is sent with owner id 0.
                        stateEntity.LootBoxOwnerPlayerId = ownership.CurrentOwnerPlayerId ?? 0;
                        stateEntity.LootBoxAccessState = (byte)
                            _destructionHandler.LootBoxes.ResolveAccessState(ownership, recipientSession.PlayerId, nowServerMs);
                    }
                }

                fixedEntities.Add(stateEntity);
            }

            // ── Spawned NPCs: tiered per-recipient send decision ──
            List<NpcSnapshotPick> npcPicks = new List<NpcSnapshotPick>();
            HashSet<int> inRangeNpcIds = new HashSet<int>();
            DateTime now = DateTime.UtcNow;
            int npcCulled = 0;
            foreach (GmSpawnedEntityRecord spawned in nearbySpawns)
            {
                // NPCs beyond the interest radius are counted as culled and never added to
                // inRangeNpcIds, so their send state is removed below and they count as new when
                // they return.
                double distToClient = recipientSession.WorldPosition.DistanceTo(spawned.Position);
                if (distToClient > NpcInterestRadiusMeters)
                {
                    npcCulled++;
                    continue;
                }

                inRangeNpcIds.Add(spawned.EntityId);
                // existing stays null for an NPC never sent to this recipient, or one whose state
                // was dropped.
                recipientSession.NpcSendStates.TryGetValue(spawned.EntityId, out NpcSendState existing);
                (int? targetId, int? creditedId, DateTime damageUtc) =
                    _npcAiService?.GetEngagementInfo(spawned.EntityId)
                    ?? (new int?(), new int?(), default(DateTime));

                // Exempt NPCs bypass the 0.4 s throttle and carry full fire events: those within
                // the full-fidelity radius, those targeting the recipient, or those damaged by or
                // tagged by the recipient within the last 30 seconds.
                bool concentrationExempt = distToClient <= NpcFullFidelityRadiusMeters
                    || targetId == recipientSession.PlayerId
                    || (creditedId == recipientSession.PlayerId
                        && (DateTime.UtcNow - damageUtc).TotalSeconds <= 30)
                    || (recipientSession.TaggedNpcUtcByEntityId.TryGetValue(
                            spawned.EntityId, out DateTime taggedUtc)
                        && (DateTime.UtcNow - taggedUtc).TotalSeconds <= 30);

                (int[] fireTargetIds, int[] fireAmmoIds, uint[] fireHitMasks, int[] fireIndexCounts, int[] fireIndicesFlat) =
                    concentrationExempt
                        ? (spawned.PendingFireEvents.Count > 0
                            ? spawned.PendingFireEvents.Select(e => e.TargetEntityId).ToArray() : null,
                           spawned.PendingFireEvents.Count > 0
                            ? spawned.PendingFireEvents.Select(e => e.AmmoDefId).ToArray() : null,
                           spawned.PendingFireEvents.Count > 0
                            ? spawned.PendingFireEvents.Select(e => e.HitMask).ToArray() : null,
                           (fireEventArrays.TryGetValue(spawned.EntityId, out var fireTup) ? fireTup.Item1 : null),
                           (fireEventArrays.TryGetValue(spawned.EntityId, out var fireTup2) ? fireTup2.Item2 : null))
                        : BuildSpectatorFireEventData(spawned.PendingFireEvents);

                // Any spectator fire data forces a send even inside the throttle window, so the
                // visible shots are not lost before the events are drained.
                bool hasSpectatorOnlyFireEvent = !concentrationExempt
                    && fireTargetIds != null;

                // Throttle: a non-exempt NPC with no forced send, no fire data and a send less
                // than 0.4 s ago is skipped. It stays in inRangeNpcIds, so its send state is kept.
                if (!concentrationExempt
                    && !spawned.ForceImmediateSnapshot
                    && !hasSpectatorOnlyFireEvent
                    && existing != null
                    && (now - existing.LastSentUtc).TotalSeconds
                        < 0.4f)
                {
                    continue;
                }

                // Never sent, or no send for more than 1 s, means the client may have lost the
                // NPC, so its DNA send count restarts after the send.
                bool reappeared = existing == null
                    || (now - existing.LastSentUtc).TotalSeconds > 1;
                // DNA is sent only within NpcDnaRangeMeters, and then only for new or reappearing
                // NPCs, until NpcDnaSendCount sends are reached, or when the NPC's DNA slot has
                // moved on since the last DNA send.
                bool sendDna = distToClient <= NpcDnaRangeMeters
                    && (existing == null || reappeared || existing.DnaSends < NpcDnaSendCount
                        || existing.LastDnaSlot != DnaSlotFor(now, spawned.EntityId));

                EntityState entityState = new EntityState
                {
                    EntityId = spawned.EntityId,
                    EntityType = EntityTypes.Npc,
                    Position = ProjectNpcBroadcastPosition(spawned),
                    Rotation = spawned.Rotation,
                    Velocity = spawned.Velocity,
                    Hp = ScaleVitalToUshort(spawned.StructureCurrent, spawned.StructureMax),
                    Shields = ScaleVitalToUshort(spawned.ShieldCurrent, spawned.ShieldMax),
                    StructureCurrent = spawned.StructureCurrent,
                    StructureMax = spawned.StructureMax,
                    ShieldCurrent = spawned.ShieldCurrent,
                    ShieldMax = spawned.ShieldMax,
                    GmEntityTemplateId = spawned.TemplateId,
                    GmEntityShipDna = sendDna ? (spawned.ShipDna ?? string.Empty) : string.Empty,
                    GmEntityDisplayName = spawned.DisplayName ?? string.Empty,
                    FactionDisplayName = "Lars Piracy Org",
                    WeaponFireSeq = spawned.WeaponFireSeq,
                    FireTargetEntityId = spawned.LastFireTargetEntityId,
                    FireAmmoDefId = spawned.LastFireAmmoDefId,
                    FireHitMask = spawned.LastFireHitMask,
                    FireEventTargetIds = fireTargetIds,
                    FireEventAmmoIds = fireAmmoIds,
                    FireEventHitMasks = fireHitMasks,
                    FireEventModuleIndexCounts = fireIndexCounts,
                    FireEventModuleIndicesFlat = fireIndicesFlat,
                };
                // The existing send state is carried with the pick so it can be updated after the
                // datagram is sent.
                npcPicks.Add(new NpcSnapshotPick(
                    spawned.EntityId, entityState, distToClient, sendDna, reappeared, existing));
            }

            // Despawned since last tick (or culled out of range): drop their send state.
            if (recipientSession.NpcSendStates.Count > 0)
            {
                // Ids are gathered first because the dictionary cannot be modified while its keys
                // are enumerated.
                List<int> gone = null;
                foreach (int trackedEntityId in recipientSession.NpcSendStates.Keys)
                {
                    if (!inRangeNpcIds.Contains(trackedEntityId))
                    {
                        (gone ?? (gone = new List<int>())).Add(trackedEntityId);
                    }
                }

                if (gone != null)
                {
                    foreach (int trackedEntityId in gone)
                    {
                        recipientSession.NpcSendStates.Remove(trackedEntityId);
                    }
                }
            }

            // Nearest NPCs get the slots when the budget is tight.
            npcPicks.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            WorldSnapshot snapshot = new WorldSnapshot
            {
                ServerTick = _serverTick,
                ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SequenceNumber = Interlocked.Increment(ref _nextSequenceNumber),
                LiteProjectiles = _projectileCongestionTracker?.IsLiteActive(recipientSession.CurrentSectorId) ?? false,
                LiteMaxShots = (byte)Math.Clamp(
                    _projectileCongestionTracker?.LiteMaxShots ?? 1,
                    1,
                    255),
                VisibleBoltCap = (ushort)Math.Clamp(
                    _projectileCongestionTracker?.VisibleBoltCap ?? 200,
                    1,
                    65535),
            };

            // Encode with the spatially-nearest NPCs first; trim the far tail when the
            // datagram would exceed the snapshot byte budget.
            int fixedCount = fixedEntities.Count;
            // npcPicks is sorted nearest-first, so encoding the first npcCount entries keeps the
            // nearest NPCs.
            int npcCount = npcPicks.Count;
            byte[] payload = EncodeWorldSnapshot(snapshot, fixedEntities, npcPicks, npcCount);
            bool trimmed = false;
            // Each attempt scales the NPC count by budget over size with a 10% margin. Example:
            // 1500 bytes against a 1200-byte budget with 100 NPCs gives 100 × 0.8 × 0.9 = 72.
            // Fixed entities are never trimmed, and after 8 attempts, or once the count reaches 0,
            // the payload is sent at whatever size it has.
            for (int attempt = 0; payload.Length > SnapshotByteBudget
                                  && npcCount > 0 && attempt < 8; attempt++)
            {
                npcCount = (int)(npcCount * (SnapshotByteBudget / (double)payload.Length) * 0.9);
                payload = EncodeWorldSnapshot(snapshot, fixedEntities, npcPicks, npcCount);
                trimmed = true;
            }

            int sentEntityCount = fixedCount + npcCount;
            try
            {
                // A failed send records a failure and skips this recipient's send-state and
                // statistics updates entirely.
                _udpClient.Send(payload, payload.Length, endpoint);
            }
            catch (System.Exception sendEx)
            {
                _snapshotSendFailuresThisInterval++;
                LogSnapshotProblem(
                    $"send to player {recipientSession.PlayerId} failed: {sendEx.Message} " +
                    $"(bytes={payload.Length}, entities={sentEntityCount}, npcs={npcCount} of {npcPicks.Count})");
                continue;
            }

            if (trimmed)
            {
                _snapshotTrimsThisInterval++;
                LogSnapshotProblem(
                    $"snapshot for player {recipientSession.PlayerId} trimmed to {npcCount} of {npcPicks.Count} NPCs " +
                    $"(over {SnapshotByteBudget} bytes, sent {payload.Length})");
            }

            // Only mutate per-recipient send state after the datagram is on the wire
            // (a failed send retries next tick); record exactly what went out — the
            // spatially nearest NPCs — not the selection-time prediction.
            for (int i = 0; i < npcCount; i++)
            {
                NpcSnapshotPick pick = npcPicks[i];
                NpcSendState sendState = pick.SendState;
                if (sendState == null)
                {
                    // A new NPC's last-send time is backdated by up to 0.4 s using its stagger
                    // fraction, so NPCs first seen together fall out of step. Example: a fraction
                    // of 0.5 backdates it 0.2 s, so it becomes eligible again 0.2 s later.
                    sendState = new NpcSendState
                    {
                        LastSentUtc = now.AddSeconds(-0.4f * StaggerFraction(pick.EntityId)),
                    };
                    recipientSession.NpcSendStates[pick.EntityId] = sendState;
                }
                else
                {
                    sendState.LastSentUtc = now;
                    if (pick.Reappeared)
                    {
                        // Reset before the increment below, so a reappeared NPC that got DNA this
                        // tick ends with a count of 1.
                        sendState.DnaSends = 0;
                    }
                }

                if (pick.SendDna)
                {
                    sendState.DnaSends++;
                    sendState.LastDnaSlot = DnaSlotFor(now, pick.EntityId);
                }
            }

            // These counters are updated per successful recipient send.
            _totalSnapshotEntities += sentEntityCount;
            _totalEntitiesSentThisInterval += sentEntityCount;
            _snapshotsThisInterval++;
            _snapshotBytesThisInterval += payload.Length;
            _npcCulledThisInterval += npcCulled;
            if (payload.Length > _snapshotMaxBytesThisInterval)
            {
                _snapshotMaxBytesThisInterval = payload.Length;
            }

            // The minimum is tracked as well as the maximum entity count for each interval.
            if (sentEntityCount < _minEntitiesThisInterval)
            {
                _minEntitiesThisInterval = sentEntityCount;
            }

            if (sentEntityCount > _maxEntitiesThisInterval)
            {
                _maxEntitiesThisInterval = sentEntityCount;
            }
        }

        // Incremented once per call, that is once per tick, not once per recipient.
        _snapshotsSent++;
    }

    /// <summary>
    /// Encodes a snapshot from the fixed entities plus the nearest
    /// <paramref name="npcCount"/> of the given NPC picks.
    /// </summary>
    private static byte[] EncodeWorldSnapshot(
        WorldSnapshot snapshot,
        List<EntityState> fixedEntities,
        List<NpcSnapshotPick> npcPicks,
        int npcCount)
    {
        // npcCount must not exceed npcPicks.Count; the array is rebuilt on each trim attempt, and
        // the same snapshot object is given new Entities every time.
        EntityState[] entities = new EntityState[fixedEntities.Count + npcCount];
        fixedEntities.CopyTo(entities, 0);
        for (int i = 0; i < npcCount; i++)
        {
            entities[fixedEntities.Count + i] = npcPicks[i].State;
        }

        snapshot.Entities = entities;
        return PacketCodec.Encode(NetMsgId.WorldSnapshot, snapshot);
    }

    /// <summary>
    /// Deterministic [0,1) spread per entity, shared by the initial cadence stagger
    /// and the DNA slot phases. Multiplicative (golden-ratio) hash so consecutive
    /// ids don't cluster.
    /// </summary>
    private static double StaggerFraction(int entityId)
    {
        // Multiplies the id with wrap-around, keeps the top 24 bits of the 32-bit product through
        // the unsigned shift, and divides by 2^24 to land in [0,1).
        return (uint)((unchecked(entityId * unchecked((int)2654435761u))) >>> 8) / 16777216.0;
    }

    /// <summary>Current 10-second DNA broadcast slot for an entity (per-entity phase offset).</summary>
    private static long DnaSlotFor(DateTime nowUtc, int entityId)
    {
        // Converts ticks to seconds, shifts them by a per-entity fraction of the refresh period,
        // and floors the result divided by the period. Example with a 10 s period and a fraction
        // of 0.25: the offset is 2.5 s, so the slot changes whenever wall-clock seconds plus 2.5
        // crosses a multiple of 10.
        return (long)System.Math.Floor(
            (nowUtc.Ticks / 1e7 + NpcDnaRefreshSeconds * StaggerFraction(entityId)) / NpcDnaRefreshSeconds);
    }

    /// <summary>
    /// Writes at most one snapshot-problem line per 5 s window, so send failures and
    /// budget trims don't flood the console from the snapshot thread.
    /// </summary>
    private void LogSnapshotProblem(string message)
    {
        DateTime now = DateTime.UtcNow;
        // Messages that arrive inside the window are dropped, not queued; the first message is
        // always written while the timestamp still holds its default value.
        if ((now - _lastSnapshotFailureLogUtc).TotalSeconds < 5)
        {
            return;
        }

        _lastSnapshotFailureLogUtc = now;
        System.Console.WriteLine("[Snapshot] " + message);
    }

    /// <summary>
    /// Empties every player's and spawned NPC's pending fire events after all
    /// per-recipient snapshots of the tick are built, so each is delivered in exactly
    /// one tick's datagram, and clears the NPCs' immediate-snapshot requests.
    /// </summary>
    private void DrainSnapshotTickState(List<(IPEndPoint endpoint, PlayerSession session)> allSessions)
    {
        // Must run only after every recipient's snapshot for the tick is built; clearing earlier
        // would hide events from later recipients, and not clearing would resend them next tick.
        foreach ((IPEndPoint _, PlayerSession s) in allSessions)
        {
            if (s.PendingFireEvents.Count > 0)
            {
                s.PendingFireEvents.Clear();
            }
        }

        // Only NPCs that GetAllActive returns are drained here.
        foreach (GmSpawnedEntityRecord spawned in _gmSpawnedEntityRegistry.GetAllActive())
        {
            if (spawned.PendingFireEvents.Count > 0)
            {
                spawned.PendingFireEvents.Clear();
            }

            if (spawned.ForceImmediateSnapshot)
            {
                spawned.ForceImmediateSnapshot = false;
            }
        }
    }

    /// <summary>
    /// Dead-reckons an NPC's position forward by its velocity since its last movement
    /// update, capped at 1.5 broadcast windows. Used for the broadcast state only.
    /// </summary>
    private static WorldPos ProjectNpcBroadcastPosition(GmSpawnedEntityRecord spawned)
    {
        Vec3f velocity = spawned.Velocity;
        // A stationary NPC is returned unchanged, with no time check.
        if (velocity.X == 0f && velocity.Y == 0f && velocity.Z == 0f)
        {
            return spawned.Position;
        }

        const float BroadcastWindowSec = 0.4f;
        float ageSec = (float)(DateTime.UtcNow - spawned.LastMovementUtc).TotalSeconds;
        // A last-movement time at or after now adds no projection.
        if (ageSec <= 0f)
        {
            return spawned.Position;
        }

        // Capped at 1.5 windows, which is 0.6 s. Example: 10 m/s with a 1 s age projects only 6 m.
        if (ageSec > BroadcastWindowSec * 1.5f)
        {
            ageSec = BroadcastWindowSec * 1.5f;
        }

        return spawned.Position.Offset(
            new Vec3d(velocity.X * ageSec, velocity.Y * ageSec, velocity.Z * ageSec));
    }

    /// <summary>
    /// Rate-limited warning for unrecognized inbound messages: one line per 10 s window.
    /// </summary>
    private void LogUnknownMessage(string message)
    {
        DateTime now = DateTime.UtcNow;
        // Logs when at least NpcDnaRefreshSeconds have passed, reusing that constant as the
        // window, and only then moves the window start.
        if ((now - _lastUnknownMessageLog).TotalSeconds >= NpcDnaRefreshSeconds)
        {
            System.Console.WriteLine("[Warning] " + message);
            _lastUnknownMessageLog = now;
        }
    }
}
