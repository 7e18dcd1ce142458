/*
 * Holds per-NPC AI state and weapon-group bookkeeping, plus two static helpers for sector
 * scheduling. GetActiveSectors gathers the sector of every registered session. GetWorkerId maps
 * any sector id onto one of WorkerCount workers.
 */
using System;
using System.Collections.Generic;
using VelteDor.Server.Net;
using VelteDor.Shared.Items;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services
{
    public sealed class NpcAiRuntimeState
    {
        public NpcBehaviorType Behavior;
        public NpcCombatStyle CombatStyle;

        public NpcAiState State;
        public int? TargetPlayerId;
        public int? LastAttackerPlayerId;
        public DateTime LastAttackedUtc;
        public int? EngagerPlayerId;
        public DateTime NextDecisionUtc;

        public List<NpcWeaponGroup> WeaponGroups;
        public float? MaxSpeed;
        public float? Acceleration;
    }

    public sealed class NpcWeaponGroup
    {
        public string Name = string.Empty;
        public List<int> ModuleIndices = new List<int>();
        public ModuleStats Stats;
        public int Count;
        public DateTime NextFireReadyUtc;
        public int BurstShotsFired;
        public int BurstIndex;
    }

    public static class NpcHibernation
    {
        public static HashSet<int> GetActiveSectors(SessionRegistry sessions)
        {
            var active = new HashSet<int>();
            var all = sessions.GetAll();
            // Each registry entry carries its session in Item2. The set collapses sessions that
            // share a sector, and an empty registry yields an empty set.
            foreach (var entry in all)
            {
                var s = entry.Item2;
                active.Add(s.CurrentSectorId);
            }
            return active;
        }
    }

    public static class NpcPartitioning
    {
        /// <summary>
        /// Processor count is clamped to 1..8, so 16 cores give 8 workers and the value is never
        /// zero.
        /// </summary>
        public static int WorkerCount => Math.Clamp(Environment.ProcessorCount, 1, 8);

        public static int GetWorkerId(int sectorId, int workerCount)
        {
            // The second modulo keeps negative ids in range: sector -3 with 4 workers gives ((-3 %
            // 4) + 4) % 4 = 1.
            return ((sectorId % workerCount) + workerCount) % workerCount;
        }
    }
}
