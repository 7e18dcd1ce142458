/*
 * Simulates a city's power and water grid in hourly cycles and turns the result into saved state
 * and reports. Settle syncs a CityGridState to its water and power layouts, then runs Step once
 * per whole elapsed hour, up to a two-week cap. Step reads tank, bank, fuel and waste levels from
 * the state's text fields and runs generators and burners toward each power network's demand. It
 * then feeds the anchor and consumers in priority order, refills banks and writes everything back.
 * Running counts per device live in the Status string, written by FormatStatus and read by
 * ParseStatus for Describe and RunningUnits, and rest notes appended to Status carry a network's
 * idle state from one Step to the next.
 */
using System.Globalization;

namespace VelteDor.Shared.World
{
    public static class CityEconomy
    {
        /// <summary>
        /// One simulation cycle is an hour, and every per-hour rate below is applied once per
        /// cycle.
        /// </summary>
        public const long CycleMs = 60 * 60 * 1000;
        /// <summary>
        /// Each unit drawn from banks delivers two units of energy: Step counts stored energy
        /// doubled when spending it and halves the draw when writing banks back.
        /// </summary>
        public const double StoredEnergyYield = 2.0;
        const string RestPrefix = "rest=";
        /// <summary>
        /// 336 cycles, so at most two weeks of catch-up are simulated in one Settle; any longer gap
        /// is skipped.
        /// </summary>
        public const int MaxCatchUpCycles = 24 * 14;
        /// <summary>
        /// A resting network resumes charging once its banks drop below 30% of capacity.
        /// </summary>
        public const double RestartLevel = 0.3;
        /// <summary>
        /// Anchor draw grows with the square of the clamped radius: 50 m gives 2500 / 50 = 50 per
        /// hour, 500 m gives 5000, and a NaN or infinite radius falls back to 50 m.
        /// </summary>
        public static float AnchorDemandPerHour(float radiusM)
        {
            float r = CityGravity.ClampRadius(radiusM);
            return r * r / 50f;
        }

        /// <summary>
        /// A new city starts with empty stores, the anchor counted online and the first cycle
        /// starting now.
        /// </summary>
        public static CityGridState Founded(long nowMs)
        {
            return new CityGridState
            {
                Energy = 0,
                Water = 0,
                AnchorOnline = true,
                CycleStartMs = nowMs,
                Status = string.Empty,
            };
        }

        /// <summary>
        /// Energy consumers only, served by Step in this order; ties on Priority fall back to
        /// ordinal name so the order does not depend on the order of CityDevices.All.
        /// </summary>
        static readonly CityDeviceDef[] ByPriority = BuildPriorityOrder();

        static CityDeviceDef[] BuildPriorityOrder()
        {
            var list = new System.Collections.Generic.List<CityDeviceDef>();
            foreach (var d in CityDevices.All)
            {
                if (d.EnergyDemandPerHour > 0f)
                {
                    list.Add(d);
                }
            }

            list.Sort((a, b) =>
            {
                int byPriority = a.Priority.CompareTo(b.Priority);
                return byPriority != 0 ? byPriority : string.CompareOrdinal(a.Name, b.Name);
            });
            return list.ToArray();
        }

        /// <summary>
        /// A burner produces energy but needs water or a fuel source to do so; other producers run
        /// without inputs.
        /// </summary>
        public static bool IsBurner(CityDeviceDef def)
        {
            return def.EnergyProductionPerHour > 0f
                && (def.WaterDemandPerHour > 0f || CityFuel.For(def.Name) != null);
        }

        /// <summary>
        /// Returns how many units, possibly fractional, the inputs can sustain for an hour: it
        /// starts from units and is capped by water over water demand, fuel over fuel rate, and
        /// free waste room over waste rate. For example 3 units with 5 water and a demand of 2 give
        /// 2.5. Results below 1e-9 become 0 so float residue does not count as running.
        /// </summary>
        public static double FedAmount(CityDeviceDef def, int units, double water, double fuel, double waste, double wasteCapacity)
        {
            double amount = units;
            if (def.WaterDemandPerHour > 0f)
            {
                amount = System.Math.Min(amount, water / def.WaterDemandPerHour);
            }

            var source = CityFuel.For(def.Name);
            if (source != null)
            {
                if (source.PerHour > 0)
                {
                    amount = System.Math.Min(amount, fuel / source.PerHour);
                }
                if (source.WastePerHour > 0)
                {
                    amount = System.Math.Min(amount, System.Math.Max(0, wasteCapacity - waste) / source.WastePerHour);
                }
            }

            return amount < 1e-9 ? 0 : amount;
        }

        /// <summary>
        /// Rounds up, so a partly fed unit counts as a whole one: 2.5 becomes 3, while the epsilon
        /// keeps 2.0000000001 at 2.
        /// </summary>
        public static int FedUnits(CityDeviceDef def, int units, double water, double fuel, double waste, double wasteCapacity)
        {
            return (int)System.Math.Ceiling(FedAmount(def, units, water, fuel, waste, wasteCapacity) - 1e-9);
        }

        /// <summary>
        /// Metered devices take their running count from the Status string instead of counting
        /// every built unit.
        /// </summary>
        public static bool IsMetered(CityDeviceDef def)
        {
            return def.EnergyDemandPerHour > 0f || IsBurner(def);
        }

        /// <summary>
        /// All burners in ordinal name order, whether they need water, fuel or both.
        /// </summary>
        static readonly CityDeviceDef[] WaterFed = BuildWaterFedOrder();

        static CityDeviceDef[] BuildWaterFedOrder()
        {
            var list = new System.Collections.Generic.List<CityDeviceDef>();
            foreach (var d in CityDevices.All)
            {
                if (IsBurner(d)) list.Add(d);
            }
            list.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return list.ToArray();
        }

        /// <summary>
        /// Status lists burners first, then consumers by priority, each device once.
        /// </summary>
        static readonly CityDeviceDef[] StatusOrder = BuildStatusOrder();

        static CityDeviceDef[] BuildStatusOrder()
        {
            var list = new System.Collections.Generic.List<CityDeviceDef>(WaterFed);
            foreach (var d in ByPriority)
            {
                if (!list.Contains(d)) list.Add(d);
            }
            return list.ToArray();
        }

        /// <summary>
        /// A null dictionary, a missing name, or a zero or negative count all read as 0; name
        /// matching follows the dictionary's own comparer.
        /// </summary>
        static int Count(System.Collections.Generic.IReadOnlyDictionary<string, int> counts, CityDeviceDef def)
        {
            int c;
            return counts != null && counts.TryGetValue(def.Name, out c) && c > 0 ? c : 0;
        }

        /// <summary>
        /// Sums per-device capacity times built count; the water capacity and energy production
        /// totals below follow the same pattern.
        /// </summary>
        public static float EnergyCapacity(System.Collections.Generic.IReadOnlyDictionary<string, int> counts)
        {
            float total = 0f;
            foreach (var def in CityDevices.All)
            {
                total += def.EnergyCapacity * Count(counts, def);
            }
            return total;
        }

        public static float WaterCapacity(System.Collections.Generic.IReadOnlyDictionary<string, int> counts)
        {
            float total = 0f;
            foreach (var def in CityDevices.All)
            {
                total += def.WaterCapacity * Count(counts, def);
            }
            return total;
        }

        public static float EnergyProduction(System.Collections.Generic.IReadOnlyDictionary<string, int> counts)
        {
            float total = 0f;
            foreach (var def in CityDevices.All)
            {
                total += def.EnergyProductionPerHour * Count(counts, def);
            }
            return total;
        }

        /// <summary>
        /// Under an hour since CycleStartMs, or with a clock that went backwards, this returns the
        /// state only normalized and synced to the layouts. Otherwise it steps min(cycles, 336)
        /// times but advances CycleStartMs by all whole cycles, keeping the partial hour: 2.5 hours
        /// elapsed run 2 steps and leave 0.5 hours toward the next one.
        /// </summary>
        public static CityGridState Settle(
            CityGridState state,
            System.Collections.Generic.IReadOnlyDictionary<string, int> counts,
            float radiusM,
            long nowMs,
            CityWaterLayout layout = null,
            CityPowerLayout power = null)
        {
            if (state.Status == null)
            {
                state.Status = string.Empty;
            }

            // Missing layouts are built from the counts alone, and the same layouts serve every
            // step of the catch-up.
            layout = layout ?? CityWater.Together(counts);
            power = power ?? CityPower.Together(counts);
            CityWater.Sync(ref state, layout);
            CityPower.Sync(ref state, power);
            long elapsed = nowMs - state.CycleStartMs;
            if (elapsed < CycleMs)
            {
                return state;
            }

            long cycles = elapsed / CycleMs;
            long steps = System.Math.Min(cycles, MaxCatchUpCycles);
            for (long i = 0; i < steps; i++)
            {
                Step(ref state, counts, radiusM, layout, power);
            }

            state.CycleStartMs += cycles * CycleMs;
            return state;
        }

        /// <summary>
        /// One hourly cycle, in a fixed order: each network's demand is settled first so producers
        /// know how much to make, production comes before consumption, and banks are refilled from
        /// what is left. Tank, fuel and waste dictionaries change in place as units draw from them,
        /// so later units see the lowered levels.
        /// </summary>
        static void Step(
            ref CityGridState state,
            System.Collections.Generic.IReadOnlyDictionary<string, int> counts,
            float radiusM,
            CityWaterLayout layout,
            CityPowerLayout power)
        {
            var tanks = CityWater.Parse(state.Tanks);
            var banks = CityWater.Parse(state.Banks);
            var online = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            var totalCounts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            // generated and stored are per-network totals, indexed like power.Networks.
            int networkCount = power.Networks.Count;
            var generated = new double[networkCount];
            var stored = new double[networkCount];
            // Banks outside any network (NetworkOf below 0) add to no network's stored energy.
            foreach (var bank in power.Banks)
            {
                int net = power.NetworkOf(bank.Key);
                double amount;
                if (net >= 0 && banks.TryGetValue(bank.Key, out amount))
                {
                    stored[net] += amount;
                }
            }

            // Networks that rested last cycle left a rest note naming one of their banks.
            var parked = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var note in (state.Status ?? string.Empty).Split(';'))
            {
                if (note.StartsWith(RestPrefix, System.StringComparison.Ordinal))
                {
                    parked.Add(note.Substring(RestPrefix.Length));
                }
            }

            var demand = new double[networkCount];
            var restNotes = new System.Collections.Generic.List<string>();
            for (int net = 0; net < networkCount; net++)
            {
                double capacity = 0;
                bool resting = false;
                string rePark = null;
                // A network rests if any of its banks was parked; rePark is the ordinal-smallest
                // bank key, so the note stays the same from cycle to cycle.
                foreach (var unit in power.Networks[net].Banks)
                {
                    capacity += unit.Capacity;
                    resting |= parked.Contains(unit.Key);
                    if (rePark == null || string.CompareOrdinal(unit.Key, rePark) < 0)
                    {
                        rePark = unit.Key;
                    }
                }

                // With no bank capacity there is nothing to rest or fill, so demand is unbounded
                // and every generator on the network runs at full rate.
                if (capacity <= 0)
                {
                    demand[net] = double.PositiveInfinity;
                    continue;
                }

                // need is one hour of anchor draw, when the anchor is on this network, plus each
                // consumer unit's demand; units of unknown devices add nothing.
                double need = power.Networks[net].HasAnchor ? AnchorDemandPerHour(radiusM) : 0;
                foreach (var unit in power.Networks[net].Consumers)
                {
                    CityDeviceDef def;
                    if (CityDevices.TryGet(unit.Name, out def))
                    {
                        need += def.EnergyDemandPerHour;
                    }
                }

                // Hysteresis: a full network starts resting, and a resting one keeps resting until
                // stored drops below 30% of capacity or below half of need, since stored counts
                // double when spent. Example: with capacity 100 and need 20 it keeps resting at
                // stored 60 and resumes at 25.
                if (stored[net] >= capacity - 1e-6)
                {
                    resting = true;
                }
                if (stored[net] < capacity * RestartLevel - 1e-6 || stored[net] * 2 < need - 1e-6)
                {
                    resting = false;
                }

                // A resting network keeps demand 0, so its generators and burners produce nothing
                // this cycle and its consumers live off the banks.
                if (resting)
                {
                    restNotes.Add(RestPrefix + rePark);
                    continue;
                }

                // Demand is this hour's need plus the room left in the banks.
                demand[net] = need + System.Math.Max(0, capacity - stored[net]);
            }

            // Input-free generators add their full rate whenever their network has any demand,
            // even beyond it; flow beyond bank room is dropped when banks are refilled.
            foreach (var def in CityDevices.All)
            {
                if (def.EnergyProductionPerHour <= 0f || IsBurner(def)) continue;
                foreach (var unit in power.GeneratorsOf(def.Name))
                {
                    int net = power.NetworkOf(unit.Key);
                    if (net >= 0 && demand[net] > 0)
                    {
                        generated[net] += def.EnergyProductionPerHour;
                    }
                }
            }

            var fuel = CityFuel.Parse(state.Fuel);
            var waste = CityFuel.Parse(state.Waste);
            // Burners are fed unit by unit: unit g uses the g-th generator entry of that device,
            // and units without an entry are skipped.
            foreach (var def in WaterFed)
            {
                int total = Count(counts, def);
                if (total == 0)
                {
                    continue;
                }

                double fuelStored;
                fuel.TryGetValue(def.Name, out fuelStored);
                double wasteStored;
                waste.TryGetValue(def.Name, out wasteStored);
                double wasteCapacity = CityFuel.WasteCapacity(counts, def.Name);
                var source = CityFuel.For(def.Name);
                var backers = power.GeneratorsOf(def.Name);
                double fedTotal = 0;
                for (int g = 0; g < total; g++)
                {
                    int net = g < backers.Count ? power.NetworkOf(backers[g].Key) : -1;
                    if (net < 0)
                    {
                        continue;
                    }

                    // Water comes only from tanks in range of the water consumer that shares this
                    // generator's key; without such a consumer, available stays 0.
                    CityWaterConsumer nearby = null;
                    if (def.WaterDemandPerHour > 0f)
                    {
                        foreach (var candidate in layout.ConsumersOf(def.Name))
                        {
                            if (candidate.Key == backers[g].Key)
                            {
                                nearby = candidate;
                                break;
                            }
                        }
                    }

                    var tankCandidates = nearby != null ? CityWater.InRange(layout, nearby) : new System.Collections.Generic.List<CityWaterTank>();
                    double available = 0;
                    for (int i = 0; i < tankCandidates.Count; i++)
                    {
                        double level;
                        if (tanks.TryGetValue(tankCandidates[i].Key, out level))
                        {
                            available += level;
                        }
                    }

                    // fed is what one unit could burn, and it counts toward the online total even
                    // when the network has no headroom left for it.
                    double fed = FedAmount(def, 1, available, fuelStored, wasteStored, wasteCapacity);
                    if (fed <= 0)
                    {
                        continue;
                    }

                    fedTotal += fed;
                    // Burners only fill the gap left by earlier production, so run is capped by
                    // headroom over the unit's rate. Example: demand 30, generated 20 and rate 4
                    // give run = min(fed, 2.5).
                    double headroom = System.Math.Max(0, demand[net] - generated[net]);
                    double run = System.Math.Min(fed, headroom / def.EnergyProductionPerHour);
                    if (run <= 1e-9)
                    {
                        continue;
                    }

                    // Water is drawn from the tanks in the order InRange returns them until the
                    // run's need is met.
                    double water = run * def.WaterDemandPerHour;
                    for (int i = 0; i < tankCandidates.Count && water > 1e-12; i++)
                    {
                        double level;
                        if (!tanks.TryGetValue(tankCandidates[i].Key, out level) || level <= 0) continue;
                        double draw = System.Math.Min(water, level);
                        tanks[tankCandidates[i].Key] = level - draw;
                        water -= draw;
                    }

                    // Fuel is clamped at 0; run never exceeds fed, so waste stays within the room
                    // FedAmount allowed.
                    if (source != null)
                    {
                        fuelStored = System.Math.Max(0, fuelStored - run * source.PerHour);
                        wasteStored += run * source.WastePerHour;
                    }
                    generated[net] += run * def.EnergyProductionPerHour;
                }

                if (source != null)
                {
                    fuel[def.Name] = fuelStored;
                    waste[def.Name] = wasteStored;
                }
                // Online burner units are the fed total rounded up, as in FedUnits.
                online[def.Name] = (int)System.Math.Ceiling(fedTotal - 1e-9);
                totalCounts[def.Name] = total;
            }

            // AnchorOnline ends true if the anchor is served on any network that carries it.
            float anchorDemand = AnchorDemandPerHour(radiusM);
            state.AnchorOnline = false;
            var flow = new double[networkCount];
            for (int net = 0; net < networkCount; net++)
            {
                // Energy to spend is this hour's generation plus stored energy at double yield;
                // the anchor is served first, in full or not at all.
                double remaining = generated[net] + stored[net] * StoredEnergyYield;
                if (power.Networks[net].HasAnchor && remaining >= anchorDemand)
                {
                    remaining -= anchorDemand;
                    state.AnchorOnline = true;
                }
                // Consumers are served in priority order, each device getting as many whole units
                // as the remaining energy covers; runs add up across networks in online.
                foreach (var def in ByPriority)
                {
                    int heldUnits = 0;
                    foreach (var unit in power.Networks[net].Consumers)
                    {
                        if (string.Equals(unit.Name, def.Name, System.StringComparison.OrdinalIgnoreCase))
                        {
                            heldUnits++;
                        }
                    }
                    if (heldUnits == 0) continue;
                    int runs = (int)System.Math.Min(heldUnits, System.Math.Floor(remaining / def.EnergyDemandPerHour));
                    runs = System.Math.Max(0, runs);
                    remaining -= runs * (double)def.EnergyDemandPerHour;
                    int held;
                    online.TryGetValue(def.Name, out held);
                    online[def.Name] = held + runs;
                }

                // surplus here is the energy actually spent. If generation covers it, the unspent
                // generation goes to the banks; otherwise the overdraw comes out of the banks at
                // half rate. Example: generated 10, stored 20 and spent 30 give 20 - 20 / 2 = 10;
                // spent 4 gives 20 + 6 = 26.
                double surplus = generated[net] + stored[net] * StoredEnergyYield - remaining;
                flow[net] = surplus <= generated[net]
                    ? stored[net] + (generated[net] - surplus)
                    : stored[net] - (surplus - generated[net]) / StoredEnergyYield;
            }

            // Every built consumer appears in Status, with 0 online when no network ran it.
            foreach (var def in ByPriority)
            {
                int total = Count(counts, def);
                if (total == 0)
                {
                    continue;
                }
                totalCounts[def.Name] = total;
                if (!online.ContainsKey(def.Name))
                {
                    online[def.Name] = 0;
                }
            }

            // Banks are refilled in ordinal key order, each up to its capacity, so charge fills
            // the first banks first. Flow beyond total capacity is lost, and banks left empty are
            // removed from the dictionary.
            for (int net = 0; net < networkCount; net++)
            {
                var ordered = new System.Collections.Generic.List<CityPowerBank>(power.Networks[net].Banks);
                ordered.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                double left = System.Math.Max(0, flow[net]);
                foreach (var unit in ordered)
                {
                    double charge = System.Math.Min(left, unit.Capacity);
                    left -= charge;
                    if (charge > 0)
                    {
                        banks[unit.Key] = charge;
                    }
                    else
                    {
                        banks.Remove(unit.Key);
                    }
                }
            }

            // Energy sums every bank in the dictionary, including banks outside any network, which
            // the refill loop leaves untouched.
            double energy = 0;
            foreach (var value in banks.Values)
            {
                energy += value;
            }
            state.Banks = CityWater.Format(banks);
            state.Energy = energy;
            CityPower.Sync(ref state, power);

            double water2 = 0;
            foreach (var value in tanks.Values)
            {
                water2 += value;
            }
            state.Tanks = CityWater.Format(tanks);
            state.Water = water2;
            CityWater.Sync(ref state, layout);
            state.Fuel = CityFuel.Format(fuel);
            state.Waste = CityFuel.Format(waste);
            // Rest notes go after the device counts so the next Step can find them.
            state.Status = FormatStatus(online, totalCounts);
            foreach (var note in restNotes)
            {
                state.Status = state.Status.Length == 0 ? note : state.Status + ";" + note;
            }
        }

        /// <summary>
        /// Tries to bring an offline anchor back at once by simulating exactly one cycle that ends
        /// now. If the anchor comes online, that cycle is committed, including its consumption and
        /// CycleStartMs set to nowMs. Otherwise state is unchanged and false is returned; an anchor
        /// already online also returns false.
        /// </summary>
        public static bool TryRestartAnchor(
            ref CityGridState state,
            System.Collections.Generic.IReadOnlyDictionary<string, int> counts,
            float radiusM,
            long nowMs,
            CityWaterLayout layout = null,
            CityPowerLayout power = null)
        {
            if (state.AnchorOnline)
            {
                return false;
            }

            var probe = state;
            probe.CycleStartMs = nowMs - CycleMs;
            var settled = Settle(probe, counts, radiusM, nowMs, layout, power);
            if (!settled.AnchorOnline)
            {
                return false;
            }

            state = settled;
            return true;
        }

        /// <summary>
        /// Builds a report from saved state without simulating: demand and capacity come from built
        /// counts, production and housing from the units counted as running.
        /// </summary>
        public static CityGridReport Describe(
            CityGridState state,
            System.Collections.Generic.IReadOnlyDictionary<string, int> counts,
            float radiusM)
        {
            var online = ParseStatus(state.Status);
            var report = new CityGridReport
            {
                EnergyCapacity = EnergyCapacity(counts),
                WaterCapacity = WaterCapacity(counts),
                AnchorDemand = AnchorDemandPerHour(radiusM),
                NextCycleMs = state.CycleStartMs + CycleMs,
            };
            foreach (var def in CityDevices.All)
            {
                int c = Count(counts, def);
                if (c == 0)
                {
                    continue;
                }

                report.EnergyDemand += def.EnergyDemandPerHour * c;
                report.WaterDemand += def.WaterDemandPerHour * c;
                report.HousingCapacity += def.Housing * c;
                // Non-metered devices count every built unit. Metered ones use the Status count
                // capped at built units, burners missing from Status are estimated from total
                // stored water and their own fuel and waste, and other metered devices count 0.
                int heldUnits = c;
                if (IsMetered(def))
                {
                    int held;
                    if (online.TryGetValue(def.Name, out held))
                    {
                        heldUnits = System.Math.Min(held, c);
                    }
                    else if (IsBurner(def))
                    {
                        heldUnits = FedUnits(def, c, state.Water, CityFuel.Stored(state.Fuel, def.Name), CityFuel.Stored(state.Waste, def.Name), CityFuel.WasteCapacity(counts, def.Name));
                    }
                    else
                    {
                        heldUnits = 0;
                    }
                }
                report.EnergyProduction += def.EnergyProductionPerHour * heldUnits;
                report.WaterProduction += def.WaterProductionPerHour * heldUnits;
                report.Housing += def.Housing * heldUnits;
            }

            // Anchor demand is counted only while the anchor is online.
            report.EnergyDemand += state.AnchorOnline ? report.AnchorDemand : 0;
            return report;
        }

        /// <summary>
        /// Unlike Describe, a metered device missing from Status counts 0 running with no burner
        /// estimate; non-metered devices count every built unit.
        /// </summary>
        public static int RunningUnits(CityGridState state, System.Collections.Generic.IReadOnlyDictionary<string, int> counts, CityDeviceDef def)
        {
            int c = Count(counts, def);
            if (c == 0 || !IsMetered(def))
            {
                return c;
            }
            int held;
            if (!ParseStatus(state.Status).TryGetValue(def.Name, out held))
            {
                return 0;
            }
            return System.Math.Min(held, c);
        }

        /// <summary>
        /// Writes Name:held/total entries separated by ';', in StatusOrder, for devices present in
        /// total; a missing online count is written as 0, as in Name:0/3.
        /// </summary>
        public static string FormatStatus(
            System.Collections.Generic.IReadOnlyDictionary<string, int> online,
            System.Collections.Generic.IReadOnlyDictionary<string, int> total)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var def in StatusOrder)
            {
                int count;
                if (total == null || !total.TryGetValue(def.Name, out count))
                {
                    continue;
                }
                int held;
                if (online == null || !online.TryGetValue(def.Name, out held))
                {
                    held = 0;
                }

                if (builder.Length > 0) builder.Append(';');
                builder.Append(def.Name).Append(':')
                    .Append(held.ToString(CultureInfo.InvariantCulture))
                    .Append('/')
                    .Append(count.ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads the held count from each Name:held/total part; using the last colon and slash lets
        /// names contain those characters. Parts without a colon, a later slash and an integer
        /// between them are skipped, later duplicates overwrite earlier ones, and lookups ignore
        /// case.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, int> ParseStatus(string status)
        {
            var result = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(status))
            {
                return result;
            }

            foreach (var part in status.Split(';'))
            {
                int colon = part.LastIndexOf(':');
                int slash = part.LastIndexOf('/');
                int held;
                if (colon > 0 && slash > colon
                    && int.TryParse(part.Substring(colon + 1, slash - colon - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out held))
                {
                    result[part.Substring(0, colon)] = held;
                }
            }
            return result;
        }
    }
}
