using System;
using System.Collections.Generic;
using VelteDor.Server.Net;
using VelteDor.Server.World;
using VelteDor.Shared.Flight;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services
{
    /// <summary>
    /// Server-side runtime of the three-gear movement model.
    /// Owns the per-player gear state machine (DRIVE is server-requested, MANOEUVRE is the
    /// implicit fallback), the heat/energy/mass-lock drive gates, spatial gravity sampling, planet
    /// impact, heat and structural stress, server-driven drops, the burn-instability meter, and the
    /// envelope-checking flight validation.
    ///
    /// Gear authority is deliberately NOT client-declared: the client only requests an engage or
    /// drop via a DataAction, the server grants or denies it, and the client reacts to the
    /// resulting ActionGranted. A client that never asks therefore stays in MANOEUVRE and is
    /// judged at MANOEUVRE speeds. Drop is favourable, so it is honoured when sent.
    /// </summary>
    public sealed class MovementDirector
    {
        /// <summary>A movement sample longer apart than this is treated as dropped/late
        /// input and judged leniently (MANOEUVRE) or re-baselined (DRIVE).</summary>
        private const double LongGapSeconds = 2.0;

        /// <summary>How recent an activity-state change must be for a movement sample to be
        /// treated as a transition rather than judged strictly.</summary>
        private const double ActivityGraceSeconds = 3.0;

        /// <summary>Consecutive illegal samples before the session is dropped (3-strikes
        /// policy).</summary>
        private const int StrikesBeforeKick = 3;

        /// <summary>Strikes taken outside this window no longer carry over: one odd sample
        /// must not stack onto a strike from much earlier in the session.</summary>
        public const double LegalityStrikeWindowSeconds = 120.0;

        /// <summary>Perpendicular distance from the plotted route within which an illegal-looking
        /// DRIVE displacement still counts as travel along that route.</summary>
        private const double RouteCorridorMeters = 10000.0;
        /// <summary>Slack before the route origin and past the destination.</summary>
        private const double RouteEndSlackMeters = 2000.0;

        /// <summary>Measured-vs-cap ratio at which an illegal DRIVE move is treated as a
        /// teleport and kicked at once.</summary>
        private const double TeleportFactor = 3.0;

        /// <summary>Fraction of full energy needed to engage DRIVE.</summary>
        private const float MinEnergyFractionToEngage = 0.05f;
        /// <summary>How long a DRIVE gear survives without a client flight-state frame. Active
        /// sessions must stay current; idle ones get a longer grace.</summary>
        private const double StaleDriveSeconds = 3.0;
        /// <summary>
        /// Idle sessions (activity state 0) get this longer grace before a DRIVE gear with no
        /// client flight-state frame is dropped as stale.
        /// </summary>
        private const double StaleDriveSecondsLowActivity = 15.0;

        /// <summary>
        /// Any nonzero approved activity state counts as active and gets the 3 s limit.
        /// </summary>
        private static double StaleDriveSecondsFor(PlayerSession s)
            => s.ApprovedActivityState != 0
                ? StaleDriveSeconds
                : StaleDriveSecondsLowActivity;

        /// <summary>Planetfall: surface impact speed (m/s) above which contact with a solid body is
        /// lethal. Fiat-tuned.</summary>
        public const float SafeImpactSpeedMps = 25f;

        /// <summary>Planetfall: structural g-load (drag deceleration / 9.80665) above which
        /// atmospheric flight damages structure. Fiat-tuned.</summary>
        public const float StressLimitG = 0.9f;

        /// <summary>Planetfall: structure lost per second per g of load beyond <see cref="StressLimitG"/>,
        /// as a fraction of MaxStructure. Fiat-tuned.</summary>
        public const float StressDamageFractionPerSecondPerG = 0.12f;

        private readonly Func<ulong> _universeSeed;
        private readonly Func<PlayerSession, bool> _isStaff;
        private readonly Action<PlayerSession, VelteDor.Shared.Protocol.Messages.ActionGranted> _send;
        private readonly Action<PlayerSession, float> _applyDamage;
        private readonly Action<PlayerSession> _destroy;
        private readonly Func<string, bool> _isModEnabled;
        private readonly bool _verbose;

        public MovementDirector(
            Func<ulong> universeSeed,
            Func<PlayerSession, bool> isStaff,
            Action<PlayerSession, VelteDor.Shared.Protocol.Messages.ActionGranted> send,
            Action<PlayerSession, float> applyDamage,
            Action<PlayerSession> destroy,
            Func<string, bool> isModEnabled,
            bool verbose)
        {
            _universeSeed = universeSeed; _isStaff = isStaff; _send = send; _applyDamage = applyDamage;
            _destroy = destroy; _isModEnabled = isModEnabled; _verbose = verbose;
        }

        /// <summary>
        /// Null means no gravity bodies are known: the session has no current system, or the
        /// universe seed is still 0. Callers then treat gravity as zero and skip mass lock and
        /// planet effects.
        /// </summary>
        private IReadOnlyList<GravityBody>? BodiesFor(PlayerSession s)
        {
            if (s.CurrentSystem is null) return null;
            ulong seed = _universeSeed();
            if (seed == 0) return null;
            return PlanetFieldCache.BodiesFor(seed, s.CurrentSystem.Value);
        }

        /// <summary>
        /// The gear currently in force: the committed mode, or, inside the short grace window after a
        /// downshift, the higher gear being honoured.
        /// </summary>
        public static MovementMode EffectiveMode(PlayerSession s, DateTime nowUtc)
        {
            var mode = s.MoveMode;
            // Grace only ever raises the effective gear. An equal or lower grace mode, or an
            // expired window, leaves the committed mode in force.
            return nowUtc < s.GraceUntilUtc && Rank(s.GraceMode) > Rank(mode) ? s.GraceMode : mode;
        }

        /// <summary>Relative gear height: higher ranks engage only, lower ranks are favourable drops.</summary>
        private static int Rank(MovementMode mode) => mode switch
        {
            MovementMode.Transit => 2,
            _ => 0
        };

        /// <summary>Commit a gear, opening a grace window when the change is a downshift, and reset
        /// the validation baseline: the first sample after a gear change has no trustworthy delta.</summary>
        private void SetMode(PlayerSession s, MovementMode mode, DateTime nowUtc)
        {
            var previous = s.MoveMode;
            // A repeat of the current gear does nothing, so a redundant request keeps its grace
            // window and baseline.
            if (previous == mode) return;

            // Only a downshift opens grace. An upshift is judged at the new, higher cap straight
            // away and needs none.
            if (Rank(mode) < Rank(previous))
            {
                s.GraceMode = previous;
                // For example, a drop from Transit at time t is still judged as Transit
                // until t + 2.5 s.
                s.GraceUntilUtc = nowUtc.AddSeconds(2.5);
            }

            s.MoveMode = mode;
            s.MoveModeSinceUtc = nowUtc;
            // Refreshing this stamp stops the stale-drive check in Tick from firing right after an
            // engage.
            s.DriveClientActiveSeenUtc = nowUtc;
            // A route has meaning only in a DRIVE gear. Leaving one behind would let IsRouteJump
            // exempt later moves.
            if (!DriveProfile.IsDrive(mode))
            {
                s.DriveRouteStart = null;
                s.DriveRouteDestination = null;
            }
            ResetBaseline(s, nowUtc);
        }

        /// <summary>Drop to MANOEUVRE immediately, with no grace window.</summary>
        public void ResetToManoeuvre(PlayerSession s)
        {
            // Unlike SetMode, this leaves the baseline, strikes and legality state untouched.
            s.MoveMode = MovementMode.Manoeuvre;
            s.GraceMode = MovementMode.Manoeuvre;
            s.GraceUntilUtc = DateTime.MinValue;
            s.DriveRouteStart = null;
            s.DriveRouteDestination = null;
        }

        /// <summary>
        /// Reset the validation baseline to "first sample after a gear change": the next movement
        /// packet establishes the track again instead of being judged as a teleport against a
        /// position the gear change invalidated. Also clears the DRIVE strikes and the stateful
        /// legality model.
        /// </summary>
        private static void ResetBaseline(PlayerSession s, DateTime nowUtc)
        {
            // Moving the baseline onto the current position means the next sample's delta starts
            // here.
            s.LastWorldPosition = s.WorldPosition;
            s.LastMoveTime = nowUtc;
            s.LastSampleVelocity = s.Velocity;
            // Only the DRIVE strikes are cleared here. LegalityStrikes run on their own window and
            // survive a reset.
            s.SpeedViolationStrikes = 0;
            SpeedLegality.Reset(ref s.Legality);
        }

        /// <summary>
        /// Advance the baseline past an accepted sample without touching strikes or the
        /// stateful legality model.
        /// </summary>
        private static void AdvanceBaseline(PlayerSession s, DateTime nowUtc)
        {
            s.LastWorldPosition = s.WorldPosition;
            s.LastMoveTime = nowUtc;
            s.LastSampleVelocity = s.Velocity;
        }

        /// <summary>
        /// Times are seconds from a fixed epoch, so the same instant always gives the same double.
        /// The equality checks against Legality.LastTimeSec depend on this.
        /// </summary>
        private static double Seconds(DateTime t) => (t - Epoch).TotalSeconds;
        private static FVec3 ToF(VelteDor.Shared.Protocol.Vec3f v) => new(v.X, v.Y, v.Z);

        /// <summary>
        /// Judge one movement sample against the model for the gear in force. MANOEUVRE uses the
        /// stateful SpeedLegality model (thrust, sampled gravity and speed multiplier); DRIVE uses
        /// the sample-to-sample SpeedEnvelope for the cap regimes.
        /// </summary>
        public FlightDecision EvaluateFlight(PlayerSession s, DateTime nowUtc)
        {
            // A legality state whose last sample is not the current baseline is stale and
            // would poison the stateful model, so it is dropped first.
            if (s.Legality.Started && s.Legality.LastTimeSec != Seconds(s.LastMoveTime))
                SpeedLegality.Reset(ref s.Legality);

            // Nothing ever sets LastWorldPosition to null here, so this branch runs only for a
            // session that has never been baselined.
            if (!s.LastWorldPosition.HasValue)
            {
                // First movement sample since the gear last changed: establish transform tracking.
                ResetBaseline(s, nowUtc);
                return new FlightDecision(FlightVerdict.Ok, string.Empty);
            }

            // Validate against the gear in force, including a downshift's grace window, so the
            // deceleration sample after a drop is not policed at MANOEUVRE speeds.
            if (DriveProfile.IsDrive(EffectiveMode(s, nowUtc)))
            {
                // DRIVE does not feed the stateful model. Clearing it stops a later MANOEUVRE
                // sample from being judged against a DRIVE-era history.
                SpeedLegality.Reset(ref s.Legality);
                return EvaluateDrive(s, nowUtc, s.LastWorldPosition.Value);
            }

            return EvaluateManoeuvre(s, nowUtc);
        }

        /// <summary>MANOEUVRE: the stateful SpeedLegality check of this sample. Teleports are
        /// kicked at once, other illegal samples cost a strike and restart the check, suspicious
        /// ones are only counted and logged.</summary>
        private FlightDecision EvaluateManoeuvre(PlayerSession s, DateTime nowUtc)
        {
            // A fresh activity-state change makes this sample a transition, judged leniently.
            bool wriggleFresh = s.ActivityStateChangedAt is not null
                             && (nowUtc - s.ActivityStateChangedAt.Value).TotalSeconds < ActivityGraceSeconds;

            // At the 0.05 s floor, a sample 30 ms after the last returns Ok without advancing the
            // baseline. The next sample at 80 ms is then judged over the full 80 ms.
            double dt = (nowUtc - s.LastMoveTime).TotalSeconds;
            // Samples closer together than this carry no usable delta; the baseline is kept
            // so the next real sample is judged over the whole gap.
            if (s.Legality.Started && dt < 0.05) return new FlightDecision(FlightVerdict.Ok, string.Empty);

            var bodies = BodiesFor(s);
            var position = s.WorldPosition;
            float gravity = bodies is null ? 0f
                : GravityField.Sample(ref position, bodies).Gravity.Magnitude;

            var sample = new LegalitySample
            {
                TimeSec = Seconds(nowUtc),
                Position = s.WorldPosition,
                Velocity = ToF(s.Velocity),
                // Zero when mass or thrust is unknown.
                ThrustAccelMps2 = s.Mass > 0f && s.Thrust > 0f ? s.Thrust / s.Mass : 0f,
                GravityMps2 = gravity,
                SpeedMultiplier = s.SpeedMultiplier
            };

            // Catch-up replay after a long gap, or a transition sample, is judged leniently.
            bool catchup = wriggleFresh || dt > LongGapSeconds;
            // The legality model is passed by ref, so Step both judges this sample and advances
            // its own state.
            var r = SpeedLegality.Step(ref s.Legality, ref sample, catchup);
            // MeasuredSpeedMps is updated only when Step actually measured something. Planet
            // effects read it as a speed floor.
            if (r.Evaluated) s.MeasuredSpeedMps = (float)r.MeasuredMps;

            if (r.Verdict == LegalityVerdict.Violation)
            {
                // A teleport kicks even on the first offence, with no strike counted.
                if (r.Teleport)
                    return new FlightDecision(FlightVerdict.Kick, "Illegal teleport detected");

                // A gap of more than LegalityStrikeWindowSeconds since the last strike starts the
                // count anew.
                if (s.LegalityStrikes > 0 && (nowUtc - s.LastLegalityStrikeUtc).TotalSeconds > LegalityStrikeWindowSeconds)
                    s.LegalityStrikes = 0;

                s.LegalityStrikes++;
                s.LastLegalityStrikeUtc = nowUtc;
                // With StrikesBeforeKick = 3, the first and second strikes in the window reset the
                // baseline, and the third kicks.
                if (s.LegalityStrikes < StrikesBeforeKick)
                {
                    Console.WriteLine($"[Validation] Player {s.PlayerId} ({s.PlayerName}) " +
                        $"illegal movement: {r.Reason} - strike {s.LegalityStrikes}/{StrikesBeforeKick}, check restarted");
                    // The restart clears the legality model, so the next sample starts a fresh
                    // track and is not compared with the illegal one.
                    ResetBaseline(s, nowUtc);
                    return new FlightDecision(FlightVerdict.Strike, r.Reason ?? string.Empty);
                }
                Console.WriteLine($"[Validation] Player {s.PlayerId} ({s.PlayerName}) " +
                    $"illegal movement: {r.Reason} - strike {s.LegalityStrikes}/{StrikesBeforeKick}, kicked");
                return new FlightDecision(FlightVerdict.Kick, "Illegal movement detected");
            }

            if (r.Verdict == LegalityVerdict.Suspicious)
                LogSuspicious(s, nowUtc, r.Reason);

            // The baseline also advances when Step only seeded its state at this sample's time.
            // That keeps the stale-state check at the top of EvaluateFlight satisfied on the next
            // call.
            if (r.Evaluated || (s.Legality.Started && s.Legality.LastTimeSec == sample.TimeSec))
                AdvanceBaseline(s, nowUtc);
            return new FlightDecision(FlightVerdict.Ok, string.Empty);
        }

        /// <summary>Log a count-only (non-striking) suspicion, throttled to one line per 5 s
        /// per session so a pathological input cannot flood the console; the counter still
        /// ticks every time.</summary>
        private void LogSuspicious(PlayerSession s, DateTime nowUtc, string? reason)
        {
            s.SuspiciousFindings++;
            // LastSuspiciousLogUtc starts at its default, so the first suspicion in a session is
            // always logged.
            if ((nowUtc - s.LastSuspiciousLogUtc).TotalSeconds >= 5.0)
            {
                s.LastSuspiciousLogUtc = nowUtc;
                Console.WriteLine($"[Validation] Player {s.PlayerId} ({s.PlayerName}) " +
                    $"suspicious movement ({s.SuspiciousFindings} so far, log only): {reason}");
            }
        }

        /// <summary>DRIVE gear: sample-to-sample speed envelope against the cap of the gear in
        /// force, with a route exemption, a teleport kick and strikes.</summary>
        private FlightDecision EvaluateDrive(PlayerSession s, DateTime nowUtc, WorldPos lastPosition)
        {
            // Recent activity transition: re-baseline instead of judging the transition sample,
            // the same grace the manoeuvre gear applies.
            if (s.ActivityStateChangedAt is not null
                && (nowUtc - s.ActivityStateChangedAt.Value).TotalSeconds < ActivityGraceSeconds)
            {
                ResetBaseline(s, nowUtc);
                return new FlightDecision(FlightVerdict.Ok, string.Empty);
            }

            double dt = (nowUtc - s.LastMoveTime).TotalSeconds;
            // Unlike MANOEUVRE, DRIVE always skips samples closer together than 0.05 s and keeps
            // the baseline.
            if (dt < 0.05) return new FlightDecision(FlightVerdict.Ok, string.Empty);

            // After a long gap the pair of samples cannot be judged fairly. The baseline is moved
            // to here and no strike is given.
            if (dt > LongGapSeconds)
            {
                ResetBaseline(s, nowUtc);
                return new FlightDecision(FlightVerdict.Ok, string.Empty);
            }

            var previous = new MovementSample
            {
                Position = lastPosition,
                Velocity = ToF(s.LastSampleVelocity),
                TimeSec = Seconds(s.LastMoveTime)
            };
            var current = new MovementSample
            {
                Position = s.WorldPosition,
                Velocity = ToF(s.Velocity),
                TimeSec = Seconds(nowUtc)
            };
            var environment = new EnvelopeLimits
            {
                Mode = EffectiveMode(s, nowUtc),
                SpeedMultiplier = s.SpeedMultiplier
            };

            var result = SpeedEnvelope.Evaluate(ref previous, ref current, ref environment);
            s.MeasuredSpeedMps = (float)result.MeasuredMps;

            if (result.Verdict == EnvelopeVerdict.Violation)
            {
                // The route exemption is checked before the teleport check, so a long jump along a
                // granted route never kicks.
                if (IsRouteJump(s))
                {
                    ResetBaseline(s, nowUtc);
                    return new FlightDecision(FlightVerdict.Ok, string.Empty);
                }

                // Far beyond the cap: no lag or jitter explains it.
                if (result.MeasuredMps > result.CapMps * TeleportFactor)
                    return new FlightDecision(FlightVerdict.Kick, "Illegal teleport detected");

                // A gap of more than StaleDriveSecondsLowActivity since the last strike starts
                // the count anew.
                if (s.SpeedViolationStrikes > 0 && (nowUtc - s.LastSpeedViolationUtc).TotalSeconds > StaleDriveSecondsLowActivity)
                    s.SpeedViolationStrikes = 0;

                s.SpeedViolationStrikes++;
                s.LastSpeedViolationUtc = nowUtc;
                if (s.SpeedViolationStrikes < StrikesBeforeKick)
                {
                    Console.WriteLine($"[Validation] Player {s.PlayerId} ({s.PlayerName}) {result.Reason} " +
                        $"(mode {environment.Mode}, d={previous.Position.DistanceTo(ref current.Position):F1}m dt={dt:F2}s) " +
                        $"strike {s.SpeedViolationStrikes}/{StrikesBeforeKick} - reset baseline");
                    // The baseline moves by hand, not through ResetBaseline, which would wipe the
                    // strike count just taken.
                    s.LastWorldPosition = s.WorldPosition;
                    s.LastMoveTime = nowUtc;
                    s.LastSampleVelocity = s.Velocity;
                    return new FlightDecision(FlightVerdict.Strike, result.Reason ?? string.Empty);
                }

                return new FlightDecision(FlightVerdict.Kick, "Exceeded maximum speed");
            }

            // A single legal DRIVE sample clears every DRIVE strike, so only consecutive
            // violations lead to a kick.
            s.SpeedViolationStrikes = 0;
            AdvanceBaseline(s, nowUtc);
            return new FlightDecision(FlightVerdict.Ok, string.Empty);
        }

        /// <summary>
        /// True when a DRIVE session with a plotted route stands inside the corridor around that
        /// route (within <see cref="RouteCorridorMeters"/> of the line, and between
        /// <see cref="RouteEndSlackMeters"/> before the origin and past the destination): such a
        /// displacement is travel along the granted route, not a violation.
        /// </summary>
        private bool IsRouteJump(PlayerSession s)
        {
            // Both route ends must be set and the committed gear must be DRIVE. A grace-only DRIVE
            // gets no exemption.
            if (s.DriveRouteStart is null || s.DriveRouteDestination is null || !DriveProfile.IsDrive(s.MoveMode))
                return false;

            var start = s.DriveRouteStart.Value;
            var destination = s.DriveRouteDestination.Value;
            var fromStart = start.DeltaTo(ref destination);
            double legMeters = fromStart.Length;
            // A route shorter than 1 m has no direction, and normalising it would divide by almost
            // zero.
            if (legMeters < 1.0) return false;

            var route = fromStart.Normalized;
            var position = s.WorldPosition;
            var toCurrent = start.DeltaTo(ref position);
            // This is the signed projection onto the route. It is negative behind the start and
            // greater than legMeters past the destination.
            double along = toCurrent.X * route.X + toCurrent.Y * route.Y + toCurrent.Z * route.Z;
            double left = toCurrent.X - route.X * along;
            double up = toCurrent.Y - route.Y * along;
            double right = toCurrent.Z - route.Z * along;
            // This is the distance from the route line, taken as the length of the rejection of
            // toCurrent from the direction.
            double perpendicular = Math.Sqrt(left * left + up * up + right * right);

            return perpendicular <= RouteCorridorMeters
                && along >= -RouteEndSlackMeters
                && along <= legMeters + RouteEndSlackMeters;
        }

        // ------------------------------------------------------------------
        // Drive gear engagement / drop (server-authoritative requests)
        // ------------------------------------------------------------------

        /// <summary>
        /// Handle a client's drive gear request. Drop returns to MANOEUVRE through the downshift
        /// grace window, so the sample that reports the drop is not policed at MANOEUVRE speeds.
        /// Engage runs the gear gates (alive, not docked, cool-down, heat, energy, mass lock); a
        /// denial is reported back so the client does not keep a predicted gear it does not have.
        /// </summary>
        public void HandleDriveRequest(PlayerSession s, string actionType, WorldPos? destination, DateTime nowUtc)
        {
            switch (actionType)
            {
                case "drive_drop":
                    // A drop forgives the elevated speed for the grace window, like a downshift.
                    if (DriveProfile.IsDrive(s.MoveMode))
                        SetMode(s, MovementMode.Manoeuvre, nowUtc);
                    // A drop is always confirmed, even when no DRIVE gear was active.
                    Reply(s, "drive_drop", string.Empty, 0.0);
                    return;
                case "drive_cruise":
                    // Cruise is no longer a gear (MovementMode keeps its value 1 unused).
                    Deny(s, actionType, "retired");
                    return;
                case "drive_transit":
                    TryEngage(s, MovementMode.Transit, null, actionType, nowUtc);
                    return;
                case "nls_travel":
                    // A route travel needs the mod and a destination, then engages as Transit
                    // with a plotted route.
                    if (!_isModEnabled("einstein_rosen_bridge")) { Deny(s, actionType, "mod_disabled"); return; }
                    if (destination is null)          { Deny(s, actionType, "nodestination"); return; }
                    TryEngage(s, MovementMode.Transit, destination, actionType, nowUtc);
                    return;
                case "overdrive":
                    Deny(s, actionType, "retired");
                    return;
                default:
                    Deny(s, actionType, "unknown");
                    return;
            }
        }

        /// <summary>Engage a DRIVE gear, honouring route requests and already-held gears as
        /// immediate replies.</summary>
        private void TryEngage(PlayerSession s, MovementMode mode, WorldPos? destination, string actionType, DateTime nowUtc)
        {
            // Already at the gear: a (re)engage only carries the route, so honour the
            // destination and confirm rather than re-running the gates on a live drive.
            if (s.MoveMode == mode)
            {
                // A re-engage counts as client activity and pushes back the stale-drive drop.
                s.DriveClientActiveSeenUtc = nowUtc;

                if (destination.HasValue)
                    SetRoute(s, destination.Value);

                Reply(s, actionType, string.Empty, DriveProfile.CapMps(mode));
                return;
            }

            // Liveness and dock checks run for every gear change, downshifts included.
            if (!s.IsReady || s.IsDestroyed || s.AwaitingReconstruction || s.CurrentStructure <= 0f)
            {
                Deny(s, actionType, "dead"); return;
            }

            if (s.DockedToEntityId is not null) { Deny(s, actionType, "docked"); return; }

            // Dropping to a slower gear needs no service gates.
            bool isUpshift = DriveProfile.IsDrive(s.MoveMode) && Rank(mode) < Rank(s.MoveMode);
            if (!isUpshift)
            {
                if (nowUtc < s.NextDriveAllowedUtc) { Deny(s, actionType, "cooldown"); return; }
                // ThermalState 2 or above blocks an engage, while Tick only drops at 3. That gap
                // keeps a warm ship from cycling between engage and drop.
                if ((int)s.ThermalState >= 2) { Deny(s, actionType, "heat"); return; }
                // With zero capacity the energy gate is skipped. Otherwise, for example, a
                // capacity of 200 needs at least 10 energy.
                if (s.EnergyCapacity > 0f && s.CurrentEnergy < s.EnergyCapacity * MinEnergyFractionToEngage)
                { Deny(s, actionType, "energy"); return; }

                // Inside a mass-locking gravity field the faster gears are not engageable.
                var bodies = BodiesFor(s);
                var position = s.WorldPosition;
                if (bodies is not null && GravityField.Sample(ref position, bodies).MassLocked)
                { Deny(s, actionType, "masslock"); return; }
            }

            SetMode(s, mode, nowUtc);

            if (destination.HasValue)
                SetRoute(s, destination.Value);

            if (_verbose) Console.WriteLine($"[Drive] Player {s.PlayerId} ({s.PlayerName}) -> {mode}" +
                (destination is null ? string.Empty : " (route)"));
            Reply(s, actionType, string.Empty, DriveProfile.CapMps(mode));
        }

        /// <summary>Plot an authoritative route from the current position to the destination.</summary>
        private void SetRoute(PlayerSession s, WorldPos destination)
        {
            // The route starts where the ship stands when it is granted, not where the client
            // claims it began.
            s.DriveRouteStart = s.WorldPosition;
            s.DriveRouteDestination = destination;
        }

        // Confirms a request to the client with the granted value.
        private void Reply(PlayerSession s, string actionType, string reason, double value)
        {
            _send(s, new VelteDor.Shared.Protocol.Messages.ActionGranted
            {
                ActionType = actionType,
                Duration = 0f,
                Reason = reason,
                Value = value
            });
        }

        /// <summary>Refuse a gear request: the client clears its predicted gear and the session
        /// stays where it is.</summary>
        private void Deny(PlayerSession s, string actionType, string reason)
        {
            if (_verbose) Console.WriteLine($"[Drive] Player {s.PlayerId} ({s.PlayerName}) {actionType} refused: {reason}");
            _send(s, new VelteDor.Shared.Protocol.Messages.ActionGranted
            {
                ActionType = "denied:" + actionType,
                Duration = 0f,
                Reason = reason,
                Value = 0.0
            });
        }

        /// <summary>Server-driven drop into MANOEUVRE for a DRIVE gear that cannot be sustained:
        /// a short re-engage cool-down, and an explicit ActionGranted so the client tears its
        /// gear down instead of guessing from the position stream.</summary>
        private void DropDrive(PlayerSession s, DateTime nowUtc, string reason)
        {
            SetMode(s, MovementMode.Manoeuvre, nowUtc);
            // The one-second cool-down stops an immediate re-engage from undoing a forced drop.
            s.NextDriveAllowedUtc = nowUtc.AddSeconds(1.0);
            Console.WriteLine($"[Drive] Player {s.PlayerId} ({s.PlayerName}) drive dropped by the server: {reason}");
            _send(s, new VelteDor.Shared.Protocol.Messages.ActionGranted
            {
                ActionType = "drive_dropped",
                Duration = 0f,
                Reason = reason,
                Value = 0.0
            });
        }

        /// <summary>
        /// Per-tick server-side gear maintenance: drop conditions for a gear that cannot be
        /// sustained, a gravity field sampled where the ship stands, and planetary effects
        /// (impact, heat and stress) while near a body and not docked.
        /// </summary>
        public void Tick(PlayerSession s, DateTime nowUtc, float dt)
        {
            // Sessions that are not live, or have no known position, get no drops and no planet
            // damage.
            if (!s.IsReady || !s.IsAuthenticated || s.IsDestroyed || s.AwaitingReconstruction || !s.HasKnownPosition) return;

            var bodies = BodiesFor(s);
            var position = s.WorldPosition;
            // With no bodies the sample is default. Mass lock is then false, and BodyIndex is
            // assumed negative so planet effects are skipped.
            var field = bodies is null ? default : GravityField.Sample(ref position, bodies);

            if (DriveProfile.IsDrive(s.MoveMode))
            {
                // Only the first matching condition drops the gear, so the reason reported follows
                // this order of checks.
                if (s.DockedToEntityId is not null) DropDrive(s, nowUtc, "docked");
                else if (s.DriveRouteDestination is not null && !_isModEnabled("einstein_rosen_bridge"))
                    DropDrive(s, nowUtc, "mod_disabled");
                else if (field.MassLocked) DropDrive(s, nowUtc, "masslock");
                else if ((int)s.ThermalState >= 3) DropDrive(s, nowUtc, "heat");
                else if (s.EnergyCapacity > 0f && s.CurrentEnergy <= 0.5f)
                    DropDrive(s, nowUtc, "energy");
                else if ((nowUtc - s.DriveClientActiveSeenUtc).TotalSeconds > StaleDriveSecondsFor(s))
                    DropDrive(s, nowUtc, "stale");
            }

            // Planet effects apply in every gear, not just DRIVE, but never while docked.
            if (bodies is not null && field.BodyIndex >= 0 && !s.DockedToEntityId.HasValue)
                ApplyPlanetEffects(s, bodies[field.BodyIndex].Gameplay, field, dt);
        }

        /// <summary>
        /// Lethal impact on a solid body above <see cref="SafeImpactSpeedMps"/>, then, inside an
        /// atmosphere, friction heat growing with the cube of speed and structural damage for
        /// drag loads beyond <see cref="StressLimitG"/>.
        /// </summary>
        private void ApplyPlanetEffects(PlayerSession s, in VelteDor.Shared.World.PlanetGameplay planet,
            in FieldSample sample, float dt)
        {
            float speed = MathF.Sqrt(s.Velocity.X * s.Velocity.X + s.Velocity.Y * s.Velocity.Y + s.Velocity.Z * s.Velocity.Z);
            float measured = s.MeasuredSpeedMps;
            // The larger of the reported and measured speeds is used, so a low reported velocity
            // cannot dodge impact or heating.
            if (measured > speed) speed = measured;

            // Surface contact with a solid body at speed is a lethal hard stop.
            if (sample.AltitudeM <= 0f && planet.IsSolidBody && speed > SafeImpactSpeedMps)
            {
                Console.WriteLine($"[Planet] Player {s.PlayerId} ({s.PlayerName}) hit the ground at {speed:F0} m/s (altitude {sample.AltitudeM:F0} m)");
                _destroy(s);
                return;
            }

            // Heat and stress are atmosphere-only.
            if (sample.Density <= 0f || speed < 1f) return;

            // A ship without a known mass uses a fixed default.
            var environment = FlybyModel.EnvironmentFor(FVec3.Zero, sample.Density,
                s.Mass > 1f ? s.Mass : 2100f);
            // Heating grows with speed cubed. At HeatK = 1e-6, 100 m/s and dt = 0.1 it adds 0.1
            // heat.
            if (environment.HeatK > 0f && s.Thermal_Capacity > 0f)
            {
                // Heat may climb to 1.5x the thermal capacity.
                float heatCap = s.Thermal_Capacity * 1.5f;
                // Heat only rises here. Cooling is handled elsewhere.
                s.Current_Heat = Math.Min(heatCap, s.Current_Heat + environment.HeatK * speed * speed * speed * dt);
                s.ThermalState = ThermalSimulation.GetState(s.Current_Heat, s.Thermal_Capacity);
            }

            // Drag deceleration is DragK·v². For example, DragK = 1e-5 at 1000 m/s gives 10 m/s²,
            // about 1.02 g.
            float gLoad = environment.DragK * speed * speed / 9.80665f;
            if (gLoad > StressLimitG && s.MaxStructure > 0f)
            {
                // For example, MaxStructure 1000 at 1.9 g for 0.1 s loses 1000 × 0.12 × 1.0 × 0.1
                // = 12 structure.
                float damage = s.MaxStructure * StressDamageFractionPerSecondPerG * (gLoad - StressLimitG) * dt;
                _applyDamage(s, damage);
            }
        }

        // ------------------------------------------------------------------
        // Burn-instability meter
        // ------------------------------------------------------------------

        /// <summary>
        /// Fold the current input into the session's time-weighted throttle accumulator, with the
        /// elapsed time capped at 0.25 s so a catch-up burst does not over-inflate the average.
        /// </summary>
        public static void AccumulateBurn(PlayerSession s, float moveX, float moveY, DateTime nowUtc)
        {
            double dt = (nowUtc - s.LastInputTime).TotalSeconds;
            // A zero or backwards time step is ignored. LastInputTime is not updated here.
            if (dt <= 0.0) return;
            if (dt > 0.25) dt = 0.25;

            // The stick magnitude is capped at 1, so a diagonal of (1, 1) counts as full throttle,
            // not 1.41.
            float throttle = MathF.Sqrt(moveX * moveX + moveY * moveY);
            if (throttle > 1f) throttle = 1f;

            s.BurnAccum += throttle * (float)dt;
            s.BurnAccumSeconds += (float)dt;
        }

        /// <summary>
        /// Return the accumulated time-weighted throttle, clamped to [0, 1], and reset the
        /// accumulator for the next window.
        /// </summary>
        public static float TakeAverageBurn(PlayerSession s)
        {
            // Windows shorter than 0.01 s return 0 rather than a noisy ratio.
            float average = s.BurnAccumSeconds > 0.01f ? s.BurnAccum / s.BurnAccumSeconds : 0f;
            s.BurnAccum = 0f;
            s.BurnAccumSeconds = 0f;
            return average < 0f ? 0f : (average > 1f ? 1f : average);
        }

        /// <summary>
        /// The epoch only anchors Seconds(). Any fixed UTC instant would give the same differences.
        /// </summary>
        private static readonly DateTime Epoch = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
