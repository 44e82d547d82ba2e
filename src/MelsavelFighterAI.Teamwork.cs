/*
 * Runs one fighter's flight each tick. It picks an air target, using team claims when a teammate
 * is airborne and the nearest enemy otherwise. It steers toward a lead point, adding anti-air and
 * predictive avoidance, teammate spacing and an occasional side deflection against repeated
 * chases, then integrates speed through a substepped energy model and moves the transform. Roster,
 * claims and spacing live in each aircraft's TeamState372, and aircraft read each other's target
 * and repetition374 fields. UpdateTeamRoster372 must create teamwork372 before FlySharedBalance
 * reads it; bomber interception reuses the same speed and movement helpers.
 */
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace VallaTec {
    public partial class MelsavelFighterAI : MonoBehaviour {
        /// <summary>
        /// Clamps the wanted speed into a per-type band, then integrates speed in equal substeps of
        /// at most 0.01 s. Each substep adds engine acceleration, climb or dive gain, quadratic
        /// drag and turn loss.
        /// </summary>
        void ApplyFighterSpeedPhysics(float wantedSpeed, float dt, float turnDegreesPerSecond, float forwardVertical) {
            // Returning here keeps a zero or negative frame from running a substep with a
            // non-positive step length.
            if (dt <= 0f) {
                return;
            }
            // A test profile overrides the floor; otherwise the type flags choose, with 20 for any
            // other type.
            float minimumSpeed = testProfile != null ? testProfile.Minimum : IsMe262 ? 34f :
                IsFw190 ? 25f : IsYak3 ? 18.5f : IsSpitfire ? 18.5f : 20f;
            // The Fw190 uses its loop top speed during a vertical loop and until
            // fwPostLoopDiveUntil. A Yak3 outside catch-up takes the larger of YakTopSpeed183 and
            // its current speed, so a Yak that is already faster is not clamped down.
            float maximumSpeed = testProfile != null ? testProfile.Maximum : IsMe262 ? JetTopSpeed :
                IsFw190 ? (fwPhase == FwPhase.VerticalLoop || Time.time < fwPostLoopDiveUntil ? FwLoopTopSpeed : FwTopSpeed) :
                IsYak3 ? (YakFwCatchupActive184 ? YakFwCatchupTopSpeed184 : Mathf.Max(YakTopSpeed183, speed)) :
                IsSpitfire ? 40.5f : 47f;
            // The target stays 1 above the floor and 3 below the ceiling. For example, a band of
            // 20 to 47 limits the wanted speed to 21 to 44.
            wantedSpeed = Mathf.Clamp(wantedSpeed, minimumSpeed + 1f, maximumSpeed - 3f);
            // Example: dt 0.025 gives ceil(2.5) = 3 substeps of about 0.0083 s each.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.01f));
            float stepDt = dt / steps;
            for (int step = 0; step < steps; step++) {
                // The request is 2.4 times the speed error, limited by per-type braking and
                // acceleration. For example, an error of 5 requests 12, which the default type
                // caps at 8.8.
                float requestedAcceleration = Mathf.Clamp((wantedSpeed - speed) * 2.4f,
                    testProfile != null ? -testProfile.Braking : IsMe262 ? -7.5f : IsFw190 ? -4.8f : IsYak3 ? -5.1f : IsSpitfire ? -5f : -4.4f,
                    testProfile != null ? testProfile.Acceleration : IsMe262 ? 24f : IsFw190 ? 10f : IsYak3 ? (YakFwCatchupActive184 ? 16f : 7.9f) : IsSpitfire ? 7.5f : 8.8f);
                // fighterEngineAcceleration persists between calls and slews at 18 per second, so
                // throttle changes ramp in rather than jump.
                fighterEngineAcceleration = Mathf.MoveTowards(fighterEngineAcceleration,
                    requestedAcceleration, 18f * stepDt);
                // A positive forwardVertical (nose up) costs speed and nose down gains it, in
                // proportion to FighterGravitySpeedEffect.
                float gravity = -Mathf.Clamp(forwardVertical, -1f, 1f) *
                    FighterGravitySpeedEffect;
                // The turn rate is divided by the larger of 40 and FlightTurnRate and capped at
                // 1.6. Squaring it makes the loss grow quadratically. Example: ratio 1 at speed 30
                // on the default type costs 1 × 1.7 × 1 = 1.7.
                float turnRatio = Mathf.Clamp(Mathf.Abs(turnDegreesPerSecond) /
                    Mathf.Max(40f, FlightTurnRate), 0f, 1.6f);
                float turnLoss = turnRatio * turnRatio * (testProfile != null ? testProfile.TurnEnergyLoss
                    : IsMe262 ? 2.1f : IsFw190 ? 2.1f : IsYak3 ? 1.4f : IsSpitfire ? 1.35f : 1.7f) *
                    Mathf.Clamp(speed / 30f, 0.6f, 1.45f);
                // Drag uses the speed from before this substep's update.
                float drag = FighterQuadraticDrag * speed * speed;
                float speedRate = fighterEngineAcceleration + gravity - drag - turnLoss;
                // Clamping every substep keeps speed inside the band even when gravity or drag
                // alone would push it out.
                speed = Mathf.Clamp(speed + speedRate * stepDt, minimumSpeed, maximumSpeed);
            }
        }

        /// <summary>
        /// True during a visual loop, a hit reaction, the 0.65 s after a visual hit, or a strafe.
        /// Target claims, spacing and the anti-stalemate deflection all back off while it holds.
        /// </summary>
        bool ProtectedFlight372 => visualLoopStart370 >= 0f || HitReactionActive328 || UnityEngine.Time.time - visualHitStart370 < 0.65f || strafeActive135;
        /// <summary>
        /// A teammate must be another fighter that has a test profile and is enabled, airborne,
        /// alive and on this team; the aircraft itself never counts.
        /// </summary>
        bool LiveFriend372(MelsavelFighterAI peer) => peer != null && peer != this && peer.testProfile != null && peer.isActiveAndEnabled && peer.flightStarted && peer.Alive && peer.unit.Team == unit.Team;
        /// <summary>
        /// When the config entry is absent, diagnostics are off.
        /// </summary>
        static bool TeamReports372 => Launcher.TeamworkDiagnostics372 != null && Launcher.TeamworkDiagnostics372.Value;
        /// <summary>
        /// Logs only if teamwork was active. Clearing the state makes the next UpdateTeamRoster372
        /// rebuild it as uninitialized, which forces a report.
        /// </summary>
        void EndTeamwork372(string reason) {
            if (teamwork372 == null) {
                return;
            }
            if (teamwork372.Active && TeamReports372) {
                UnityEngine.Debug.Log("[MelsavelAircraft372] id=" + GetInstanceID() + " active=False reason=" + reason);
            }
            teamwork372 = null;
        }
        /// <summary>
        /// Creates the team state on first use, then rebuilds the roster only when needed.
        /// </summary>
        void UpdateTeamRoster372() {
            if (teamwork372 == null) {
                teamwork372 = new TeamState372();
            }
            TeamState372 state = teamwork372;
            bool configured = Launcher.FighterTeamwork372 == null || Launcher.FighterTeamwork372.Value;
            float now = Time.time;
            // The rebuild is skipped when the state is initialized, the setting is unchanged, and
            // the timer is not due (the timer is ignored while teamwork is disabled). It is also
            // skipped only if the recorded witness is still a live friend; a witness that dies
            // forces an immediate rebuild.
            if (state.Initialized && configured == state.ConfigOn && (!configured || now < state.NextRoster) && (!state.Active || LiveFriend372(state.Witness))) {
                return;
            }
            // The previous Active value is kept so a change can be detected after the rebuild.
            bool reported = state.Active, stateChanged = configured != state.ConfigOn;
            state.ConfigOn = configured;
            state.Allies.Clear();
            state.Witness = null;
            state.Nearby = 0;
            if (configured) {
                // Fighters also contains enemies and this aircraft; LiveFriend372 filters them
                // out.
                foreach (MelsavelFighterAI ally in Fighters) {
                    if (!LiveFriend372(ally)) {
                        continue;
                    }
                    state.Allies.Add(ally);
                    // Presence only; no role slot or formation function is attached.
                    if (state.Witness == null) {
                        // The witness is the first live friend in Fighters order. It decides
                        // Active and acts as the early-rebuild trigger.
                        state.Witness = ally;
                    }
                    // 6400 is 80 squared, so Nearby counts allies within 80 units, matching the
                    // nearby80 report field.
                    if ((ally.Center - Center).sqrMagnitude <= 6400f) {
                        state.Nearby++;
                    }
                }
            }
            state.Active = state.Witness != null;
            // The low three bits of the instance id stagger rebuilds by 0 to 0.133 s. For example,
            // id & 7 = 5 gives a next rebuild after 0.515 s.
            state.NextRoster = now + 0.42f + (GetInstanceID() & 7) * 0.019f;
            // Falling back to individual flight clears the hold, spacing and claims, so a later
            // reactivation starts fresh.
            if (!state.Active) {
                state.HoldUntil = 0f;
                state.Spacing = Vector3.zero;
                state.Claims.Clear();
                state.Assignment = "individual";
            }
            // Zeroing NextReport bypasses the report throttle, so activation changes, first runs
            // and setting changes are logged at once.
            if (reported != state.Active || !state.Initialized || stateChanged) {
                state.NextReport = 0f;
                TeamReport372(!configured ? "configuration disabled" : state.Active ? "supported teammate airborne" : "no other supported teammate airborne");
            }
            state.Initialized = true;
        }
        /// <summary>
        /// Requires teamwork372 to be non-null. The id-based offset throttles the log to once every
        /// 6 to 6.91 s per aircraft.
        /// </summary>
        void TeamReport372(string reason) {
            TeamState372 state = teamwork372;
            if (!TeamReports372 || Time.time < state.NextReport) {
                return;
            }
            state.NextReport = Time.time + 6f + (GetInstanceID() & 7) * 0.13f;
            // The member list starts with this aircraft's id, then adds up to ten roster entries
            // that are still live. "..." is appended when the roster exceeds ten, even if some of
            // the first ten were skipped.
            StringBuilder ids = new StringBuilder().Append(GetInstanceID());
            for(int i=0;i<state.Allies.Count && i<10;i++)
                if(LiveFriend372(state.Allies[i]))
                    ids.Append(',').Append(state.Allies[i].GetInstanceID());
            if (state.Allies.Count > 10) ids.Append(",...");
            // teamSize counts the roster plus this aircraft, including allies that may have died
            // since the last rebuild. The peak bias is logged as the square root of PeakSpacing,
            // which is then reset.
            UnityEngine.Debug.Log("[MelsavelAircraft372] id=" + GetInstanceID() + " profile=" + testProfile.Name + " team=" + unit.Team +
                " active=" + state.Active + " reason=" + reason + " members=" + ids + " teamSize=" + (state.Allies.Count + 1) +
                " nearby80=" + state.Nearby + " target=" + (target != null ? target.GetInstanceID() : 0) +
                " choice=" + state.Assignment + " holdRemaining=" + Mathf.Max(0f, state.HoldUntil - Time.time).ToString("F1") +
                " spacingBias=" + state.Spacing.magnitude.ToString("F3") + " peakBiasSinceReport=" + Mathf.Sqrt(state.PeakSpacing).ToString("F3"));
            state.PeakSpacing = 0f;
        }
        /// <summary>
        /// Any enabled, alive fighter on another team qualifies.
        /// </summary>
        bool ValidTeamTarget372(MelsavelFighterAI candidate) => candidate != null && candidate.enabled && candidate.Alive && candidate.unit.Team != unit.Team;
        /// <summary>
        /// Unclaimed fighters count as 0.
        /// </summary>
        int OtherClaims372(MelsavelFighterAI candidate) { int count; return teamwork372.Claims.TryGetValue(candidate, out count) ? count : 0; }
        /// <summary>
        /// Picks the enemy claimed by the fewest teammates, breaking ties by distance. A current
        /// target is kept during a hold or maneuver.
        /// </summary>
        void SelectTeamTarget372() {
            TeamState372 state = teamwork372;
            bool retainCurrent = ValidTeamTarget372(target);
            bool maneuvering = ProtectedFlight372;
            // During protected flight or the post-switch hold, a valid target is kept without
            // recounting claims.
            if (retainCurrent && (maneuvering || Time.time < state.HoldUntil)) {
                state.Assignment = maneuvering ? "maneuver" : "committed";
                return;
            }
            // Claims are rebuilt from the allies' current targets; strafing allies are not
            // counted, and this aircraft's own choice is never counted because it is not in
            // Allies.
            state.Claims.Clear();
            foreach (MelsavelFighterAI ally in state.Allies) {
                if (LiveFriend372(ally) && !ally.strafeActive135 && ValidTeamTarget372(ally.target)) {
                    state.Claims[ally.target] = OtherClaims372(ally.target) + 1;
                }
            }
            MelsavelFighterAI best = null;
            int bestClaims = int.MaxValue;
            float bestDistance = float.PositiveInfinity;
            foreach (MelsavelFighterAI enemy in Fighters) {
                if (!ValidTeamTarget372(enemy)) {
                    continue;
                }
                // While maneuvering without a valid target, claims are ignored and the pick is
                // simply the nearest enemy.
                int claims = maneuvering ? 0 : OtherClaims372(enemy);
                float distance = (enemy.Center - Center).sqrMagnitude;
                // Claims are compared before distance. Example: enemy A, claimed once at 30 units,
                // loses to unclaimed enemy B at 90.
                if (claims < bestClaims || claims == bestClaims && distance < bestDistance) {
                    bestClaims = claims;
                    bestDistance = distance;
                    best = enemy;
                }
            }
            // Hysteresis keeps the current target stable; a materially closer target can still win.
            if (retainCurrent && OtherClaims372(target) == bestClaims && (target.Center - Center).sqrMagnitude <= bestDistance * 1.6f) {
                state.Assignment = "retained";
                return;
            }
            // A switch resets the bomber break and starts a hold of 3.2 to 4.85 s. For example, id
            // & 15 = 10 gives 4.3 s.
            if (best != target) {
                target = best;
                bomberBreakUntil = 0f;
                state.HoldUntil = Time.time + 3.2f + (GetInstanceID() & 15) * 0.11f;
            }
            // This label appears as the choice field in TeamReport372.
            state.Assignment = best == null ? "no enemy" : maneuvering ? "individual reacquire" :
                bestClaims == 0 ? "open target" : "shared target";
        }
        /// <summary>
        /// Predicts the pair's closest approach within 0.55 s and, if it is under 12 units, returns
        /// a sideways push that grows from 0 at 12 units to full strength at 8.
        /// </summary>
        Vector3 FriendlySpacing372(MelsavelFighterAI peer, Vector3 separation) {
            Vector3 relative = peer.AircraftVelocity - AircraftVelocity;
            // Compare current positions after accounting for current course convergence, not an old snapshot.
            float time = Mathf.Clamp(-Vector3.Dot(separation, relative) / Mathf.Max(0.01f, relative.sqrMagnitude), 0f, 0.55f);
            // time is the moment of closest approach from relative velocity. A receding pair gets
            // 0, so their current separation is used.
            Vector3 future = separation + relative * time;
            float distance = future.magnitude;
            if (distance >= 12f) {
                return Vector3.zero;
            }
            // The lower instance id is the initiator. Both aircraft build the right axis from the
            // initiator's forward, so they agree on it.
            bool initiator = GetInstanceID() < peer.GetInstanceID();
            // Up cross forward = right. Initiator opens to own right; responder opens to left.
            Vector3 right = Vector3.Cross(Vector3.up, initiator ? Forward : peer.Forward).normalized;
            // Lined-up lead/wing aircraft use the deterministic ID order.
            float lateral = Vector3.Dot(-future, right), sign = Mathf.Abs(lateral) > 0.75f ? Mathf.Sign(lateral) : initiator ? 1f : -1f;
            // A clear lateral offset (over 0.75) pushes each aircraft further along its existing
            // side; otherwise the initiator goes right and the responder left. Example: a
            // predicted distance of 10 gives strength 0.5.
            return right * sign * Mathf.Clamp01((12f - distance) / 4f);
        }
        /// <summary>
        /// Finds the nearest valid enemy. It switches only when the current target is invalid or
        /// the best is clearly closer (factor 1.6 on squared distance). With no enemies, an invalid
        /// target becomes null.
        /// </summary>
        void SelectIndividualTarget371() {
            MelsavelFighterAI best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (MelsavelFighterAI candidate in Fighters) {
                if (candidate == null || !candidate.enabled || !candidate.Alive || candidate.unit.Team == unit.Team) continue;
                float d=(candidate.Center-Center).sqrMagnitude;
                if(d<bestDistance){best=candidate;bestDistance=d;}
            }
            if(target==null || !target.enabled || !target.Alive || target.unit.Team==unit.Team || (target.Center-Center).sqrMagnitude>bestDistance*1.6f){target=best;bomberBreakUntil=0f;}
        }

        // Anti-stalemate system. It is deliberately inert when no eligible pair remains.
        void ReportRepetition374(string message) {
            // Logs only when the stalemate diagnostics setting exists and is on.
            if (Launcher.StalemateDiagnostics374 != null && Launcher.StalemateDiagnostics374.Value)
                UnityEngine.Debug.Log("[MelsavelAircraft374] id=" + GetInstanceID() + " profile=" + testProfile.Name + " target=" + (target == null ? 0 : target.GetInstanceID()) + " " + message);
        }
        /// <summary>
        /// If a deflection is running, ends it and starts a cooldown. Otherwise it logs an
        /// observation reset at most every 6 s once 6 s have been observed. Both paths then call
        /// Forget.
        /// </summary>
        void PauseVariation374(string reason) {
            Repetition374 state = repetition374;
            if (state == null) return;
            if (state.Started >= 0f) {
                state.Started = -1f;
                state.LastEnd = Time.time;
                // The cooldown is 14 s plus 0 to 4.1 s. For example, id & 255 = 37 gives 37 % 11 =
                // 4, so 15.64 s.
                state.ReadyAt = Time.time + 14f + (GetInstanceID() & 255) % 11 * 0.41f;
                ReportRepetition374("return=" + reason + " cooldownSeconds=" + (state.ReadyAt - Time.time).ToString("F1"));
            } else if (state.ObservedSeconds >= 6f && Time.time >= state.NextNotice) {
                state.NextNotice = Time.time + 6f;
                ReportRepetition374("observation reset=" + reason + " observedSeconds=" + state.ObservedSeconds.ToString("F1"));
            }
            state.Forget();
        }
        /// <summary>
        /// Dropping the state also discards its cooldown.
        /// </summary>
        void ResetVariation374(string reason) { PauseVariation374(reason); repetition374 = null; }
        /// <summary>
        /// Returns the pursuit vector unchanged, except while a deflection is running: then it
        /// bends the vector toward a heading turned 16 degrees × style to one side, keeping its
        /// length.
        /// </summary>
        Vector3 VaryPursuit374(Vector3 pursuit) {
            if (Launcher.AntiStalemate374 == null || !Launcher.AntiStalemate374.Value) {
                // Both statements share the block, so the return runs whether or not there was
                // state to reset.
                if (repetition374 != null) ResetVariation374("configuration disabled"); return pursuit;
            }
            // A missing target, protected flight or loop bonus pauses observation without
            // discarding the state.
            if (target == null || ProtectedFlight372 || LoopBonusActive) {
                PauseVariation374(target == null ? "no air target" : "protected reaction or post-loop bonus"); return pursuit;
            }
            if (repetition374 == null) repetition374 = new Repetition374();
            Repetition374 state = repetition374;
            float now = Time.time;
            // Nothing is sampled during cooldown.
            if (now < state.ReadyAt) return pursuit;
            // A new opponent or any health change restarts observation. The first new sample is
            // delayed by an id-derived 0 to 0.996 s.
            if (state.Opponent != target || state.OwnHp != unit.data.health || state.OtherHp != target.unit.data.health) {
                PauseVariation374(state.Opponent != target ? "target changed" : "health changed");
                state.NextSample = now + (uint)(GetInstanceID() * -1640531535) % 997u * 0.001f; state.Opponent=target; state.OwnHp=unit.data.health; state.OtherHp=target.unit.data.health;
                // The pause above may have just started a new cooldown if a deflection was
                // running.
                if (now < state.ReadyAt) return pursuit;
            }
            bool sampleDue = now >= state.NextSample;
            // Before a deflection starts, work happens only when the sample timer is due; during a
            // deflection, every call continues.
            if (state.Started < 0f && !sampleDue) return pursuit;
            Vector3 toTarget = target.Center - Center; float range = toTarget.magnitude;
            float nose = range > .01f ? Vector3.Dot(Forward, toTarget / range) : 1f;
            // Reuse the existing firing range and nose cone; no chase event is required.
            bool existingFiringAngle = nose >= NoseDotThreshold && range <= 118f && range >= 9f;
            // Samples every 0.4 s and goes on only when state.Add reports a repetition through its
            // return value.
            if (state.Started < 0f) {
                state.NextSample = now + .4f;
                float repeatSeconds, repeatPeriod;
                if (!state.Add(new Repetition374.Sample { Time=now, Position=Center, Forward=Forward, Range=range, Nose=nose }, out repeatSeconds, out repeatPeriod)) return pursuit;
                Repetition374 opponentState = target.repetition374;
                // Same-opponent temporal mapping deliberately defers to either side's variation.
                bool opponentVariating = opponentState != null && (opponentState.Started >= 0f || now - opponentState.LastEnd < 3f);
                // The deflection is deferred while already in the firing cone (9 to 118 units and
                // nose at least NoseDotThreshold), or while the opponent is deflecting or ended a
                // deflection under 3 s ago. Both aircraft check each other in this way.
                if (existingFiringAngle || opponentVariating) {
                    if (now >= state.NextNotice) {
                        state.NextNotice = now + 6f;
                        ReportRepetition374("repetitionSeconds=" + repeatSeconds.ToString("F1") + " deferred=" + (existingFiringAngle ? "existing firing angle" : "opponent variation"));
                    }
                    return pursuit;
                }
                // style scales both the turn angle and the duration; it is 1 when pilot styles are
                // off.
                float style = PilotStyles370 ? pilotBank370 : 1f;
                int salt = GetInstanceID() & int.MaxValue;
                // Identity parity and duration replace any new random number generator.
                float side = ((salt ^ salt >> 5) & 1) == 0 ? 1f : -1f;
                state.ExitHeading = Quaternion.AngleAxis(side * 16f * style, Vector3.up) * Forward;
                // The duration is 1.75 to 2.17 s before style. For example, 33 % 7 = 5 gives 2.1
                // s.
                state.Duration = (1.75f + (salt % 7) * .07f) * style; state.Started = now;
                ReportRepetition374("detectedSeconds=" + repeatSeconds.ToString("F1") + " repeatPeriod=" + repeatPeriod.ToString("F1") + " activeSeconds=" + state.Duration.ToString("F1"));
            }
            float age = now - state.Started;
            // Reaching the duration or the firing cone ends the deflection and starts the
            // cooldown.
            if (age >= state.Duration || existingFiringAngle) {
                PauseVariation374(existingFiringAngle ? "existing firing angle" : "variation complete");
                return pursuit;
            }
            // The blend eases in over 0.4 s and out over the last 0.6 s; SmoothStep clamps each
            // factor, so the middle is a full turn. Example: duration 2.1 at age 1.0 gives 1 × 1.
            float blend = Mathf.SmoothStep(0f, 1f, age / .4f) * Mathf.SmoothStep(0f, 1f, (state.Duration - age) / .6f);
            return Vector3.Slerp(pursuit, state.ExitHeading * pursuit.magnitude, blend);
        }

        /// <summary>
        /// Runs one fixed tick of air combat. Requires teamwork372; retargets every 0.45 s, plus a
        /// stagger when the team is active.
        /// </summary>
        void FlySharedBalance() {
            if (Time.time >= nextTargetCheck) {
                nextTargetCheck = Time.time + 0.45f;
                if (teamwork372.Active) {
                    nextTargetCheck += (GetInstanceID() & 7) * 0.013f;
                    SelectTeamTarget372();
                } else {
                    SelectIndividualTarget371();
                }
            }
            bool targetAlive = target != null && target.enabled && target.Alive && target.unit.Team != unit.Team;
            float ground = GroundHeightAt(Center, home.y);
            // The floor sits above the higher of home altitude and local ground.
            float minimum = Mathf.Max(home.y, ground) + MinimumFlightHeight;
            // The ceiling is the lower of the home-relative and terrain-relative caps, but never
            // less than 12 above the floor.
            float ceiling = Mathf.Max(minimum + 12f, Mathf.Min(home.y + MaximumHeightAboveHome, ground + MaximumHeightAboveTerrain));
            float wantedSpeed = testProfile.Cruise;
            Vector3 attack;
            if (targetAlive) {
                Vector3 toTarget = target.Center - Center;
                float range = toTarget.magnitude;
                float nose = range > .01f ? Vector3.Dot(Forward, toTarget / range) : 1f;
                // The lead time grows with range: 0.045 s up to 31.75 units, 0.5 s at 100, and a
                // cap of 0.63 s from 119.5 units.
                float lead = Mathf.Clamp((range-25f)/150f,.045f,.63f);
                attack = target.Center + target.AircraftVelocity * lead;
                float climb=Mathf.Max(ceiling,Mathf.Max(home.y,ground)+95);
                // The ceiling may rise to follow the aim point, up to 95 above the higher of home
                // and ground, or the base ceiling if that is higher.
                ceiling=Mathf.Clamp(attack.y+4,ceiling,climb);
                wantedSpeed = testProfile.Pursuit;
                // Close with the nose off target, the aircraft slows to 45% of the way from cruise
                // to pursuit. Close and aligned, it matches the target's speed plus 0.11 per unit
                // beyond 27 (at 37 units, +1.1). The first case takes precedence.
                if (range < 75f && nose < .6f) {
                    wantedSpeed = Mathf.Lerp(testProfile.Cruise, testProfile.Pursuit, .45f);
                } else if (range < 55f && nose > .86f) {
                    wantedSpeed = Mathf.Clamp(target.EffectiveTravelSpeed + (range - 27f) * .11f, testProfile.Minimum, testProfile.Pursuit);
                }
            } else {
                target = null; attack = SteeringPoint(false);
            }
            // When the loop handler takes the tick, the deflection pauses, spacing clears and
            // normal steering is skipped.
            if (TickGameLoop371(targetAlive, ground, minimum, Mathf.Max(ceiling,Mathf.Max(home.y,ground)+95), Time.fixedDeltaTime)) {
                PauseVariation374("Bf 109 loop"); teamwork372.Spacing=Vector3.zero; return;
            }
            attack.y = Mathf.Clamp(attack.y, minimum + 2f, ceiling);
            Vector3 steering = VaryPursuit374(attack - Center) + AvoidAntiAir();
            bool coordinating = teamwork372.Active && !ProtectedFlight372;
            Vector3 prediction = PredictiveAvoidance(coordinating);
            // Avoidance is capped at length 1 before its weight of 78 is applied.
            steering += Vector3.ClampMagnitude(prediction,1f) * 78f;
            if (coordinating) {
                // Spacing scales with the steering size, 0.16 of it with a minimum of 1. For
                // example, steering of length 100 adds 16 × Spacing.
                steering += teamwork372.Spacing * (Mathf.Max(1f, steering.magnitude) * .16f);
            } else {
                teamwork372.Spacing = Vector3.zero;
            }
            if (teamwork372.Active) {
                TeamReport372(coordinating ? "coordinating" : "independent reaction");
            }
            // The vertical steering component is limited to 0.58 of the horizontal one, with a
            // horizontal minimum of 1.
            float verticalLimit = Mathf.Max(1f, Vector3.ProjectOnPlane(steering, Vector3.up).magnitude) * .58f;
            steering.y = Mathf.Clamp(steering.y, -verticalLimit, verticalLimit);
            if (steering.sqrMagnitude < .01f) steering = Forward;
            Vector3 flyPath=ApplyHitReaction328(steering).normalized;
            Vector3 oldForward=Forward;
            float dt=Time.fixedDeltaTime;
            // Turn authority rises 7% while the loop bonus is active.
            flightRotation = Quaternion.RotateTowards(flightRotation, Quaternion.LookRotation(flyPath, Vector3.up),
                FighterTurnAuthority(testProfile.Turn)*(LoopBonusActive?1.07f:1f)*dt);
            // Bank follows the horizontal turn component at 37 degrees per unit, limited to ±40
            // and slewed at 88 degrees per second.
            bank = Mathf.MoveTowards(bank, Mathf.Clamp(-Vector3.Cross(oldForward, flyPath).y * 37f, -40f, 40f), 88f * dt);
            // The turn rate measured from this tick's actual rotation drives the turn energy loss.
            ApplyFighterSpeedPhysics(wantedSpeed, dt, Vector3.Angle(oldForward,Forward)/Mathf.Max(.001f,dt), Forward.y);
            flightPosition += Forward * EffectiveTravelSpeed * dt;
            ambientClock366 += dt;
            // The ambient climb rate oscillates sinusoidally with ambientClock366; its amplitude
            // comes from the profile and pilot style.
            float ambientTarget = testProfile.AmbientClimb366 * (PilotStyles370?pilotAmbient370:1f) * Mathf.Sin(ambientClock366 * .34906587f);
            ambientRate366 = Mathf.MoveTowards(ambientRate366, ambientTarget, 2f * dt);
            float currentGround = Mathf.Max(home.y, GroundHeightAt(flightPosition, ground)) + MinimumFlightHeight;
            float currentCeiling = Mathf.Max(currentGround + 12f, ceiling);
            if (resumeAltitudeAfterLoop) {
                // After a loop, sink back gradually until the aircraft is below the ceiling again.
                resumeAltitudeAfterLoop = base.transform.position.y > currentCeiling;
                // Above the ceiling after a loop, the cap lets altitude fall by at most 8 units
                // per second instead of snapping down.
                if (resumeAltitudeAfterLoop) currentCeiling = Mathf.Max(currentCeiling, base.transform.position.y - 8f * dt);
            }
            flightPosition.y = Mathf.Clamp(flightPosition.y + ambientRate366 * dt, currentGround, currentCeiling);
            ambientFloor366 = currentGround;ambientCeiling366 = currentCeiling;
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            model.transform.localRotation = Quaternion.Euler(0f, 0f, bank);
            SeparateOverlappingPlanes();
        }

        /// <summary>
        /// Dereferences target, so it must be set. Uses a long lead beyond 100 units (range / 65,
        /// clamped to 0.4 to 1.8; 130 units gives 1.8) and 0.08 s when closer.
        /// </summary>
        void InterceptBomber() {
            Vector3 toBomber = target.Center - Center;
            float range = toBomber.magnitude;
            float ground = GroundHeightAt(Center, home.y);
            float minimum = ground + 12f;
            float ceiling = Mathf.Max(minimum + 25f, Mathf.Max(home.y + 95f, ground + 95f));
            float lead = range > 100f ? Mathf.Clamp(range / 65f, .4f, 1.8f) :
                0.08f;
            Vector3 aim = target.Center + target.Forward * target.speed * lead;
            aim.y = Mathf.Clamp(aim.y, minimum + 3f, ceiling - 5f);
            float closing = range > .01f ? Vector3.Dot(Forward, toBomber / range) : 1f;
            // Within 22 units and not pointed at the bomber (dot under 0.1), the aircraft breaks
            // away on its flat heading for 1.1 s. A near-vertical nose falls back to the
            // transform's right.
            if (Time.time >= bomberBreakUntil && range < 22f && closing < .1f) {
                bomberBreakDirection = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
                if (bomberBreakDirection.sqrMagnitude < .01f) bomberBreakDirection = base.transform.right;
                bomberBreakUntil = Time.time + 1.10f;
            }
            if (Time.time < bomberBreakUntil) {
                aim = Center + bomberBreakDirection * 50f;
                aim.y = Mathf.Clamp(target.Center.y + 5f, minimum + 3f, ceiling - 5f);
            }
            // tailness is negative when the fighter sits behind the bomber, since it compares the
            // bomber's forward with the bomber-to-fighter direction.
            float tailness = range > .01f ? Vector3.Dot(target.Forward, -toBomber / range) : 0f;
            float pursuit = testProfile != null ? testProfile.Pursuit : 37f;
            float wanted = pursuit;
            // Behind the bomber, close and nose-on, the fighter matches its speed plus 0.18 per
            // unit beyond 32. For example, 42 units gives +1.8.
            if (range < 65f && tailness < -.15f && closing > .7f) {
                wanted = Mathf.Clamp(target.speed + (range - 32f) * .18f,
                    testProfile != null ? testProfile.Minimum : 20f, pursuit);
            }
            if (Time.time < bomberBreakUntil) {
                wanted = testProfile != null ? testProfile.Cruise : 28f;
            }
            MoveInterceptor(aim, wanted, ground, ceiling, 12f);
        }

        /// <summary>
        /// A shared mover: limits the climb angle, forces a climb near terrain, then turns, banks,
        /// runs the speed physics and clamps altitude.
        /// </summary>
        void MoveInterceptor(Vector3 aim, float wantedSpeed, float ground, float ceiling, float clearance) {
            float dt = Time.fixedDeltaTime;
            Vector3 steering = aim - Center;
            steering += PredictiveAvoidance(false) * AvoidanceRadius + AvoidAntiAir();
            Vector3 horizontal = Vector3.ProjectOnPlane(steering, Vector3.up);
            // Nearly vertical steering is replaced by 12 units along the flat forward, so the
            // heading and lift limit stay defined.
            if (horizontal.sqrMagnitude < 1f) {
                horizontal = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized * 12f;
            }
            // Vertical steering allows about a 55-degree pull.
            float relativeLift = Mathf.Max(12f, horizontal.magnitude) * 1.43f;
            steering = horizontal + Vector3.up * Mathf.Clamp(steering.y, -relativeLift, relativeLift);
            float routeGround = GroundHeightAt(Center + Forward * 20f, ground);
            // Within 16 units of the higher of the current ground and the ground 20 units ahead,
            // the climb is forced to at least 0.8 of the horizontal steering.
            if (Center.y < Mathf.Max(ground, routeGround) + 16f) {
                steering.y = Mathf.Max(steering.y, horizontal.magnitude * 0.8f);
            }
            if (steering.sqrMagnitude < .01f) {
                steering = Forward;
            }
            steering = ApplyHitReaction328(steering);
            bank = Mathf.MoveTowards(bank, Mathf.Clamp(-Vector3.Cross(Forward, steering.normalized).y * 40f, -33f, 33f), 85f * dt);
            Vector3 oldForward = Forward;
            // Turn authority here comes from FlightTurnRate, not the profile's turn value.
            flightRotation = Quaternion.RotateTowards(flightRotation, Quaternion.LookRotation(steering.normalized, Vector3.up), FighterTurnAuthority(FlightTurnRate) * dt);
            float turnRate=Vector3.Angle(oldForward,Forward)/Mathf.Max(.001f,dt);
            ApplyFighterSpeedPhysics(wantedSpeed, dt, turnRate, Forward.y);
            flightPosition += Forward * EffectiveTravelSpeed * dt;
            float localGround = GroundHeightAt(flightPosition, ground);
            // Keeps the clearance above local ground and lets the ceiling sit no lower than 30
            // above it.
            flightPosition.y = Mathf.Clamp(flightPosition.y, localGround + clearance, Mathf.Max(ceiling, localGround + 30f));
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            model.transform.localRotation = Quaternion.Euler(0f, 0f, bank);
            SeparateOverlappingPlanes();
        }

        static Vector3 GroundCenter(Unit candidate) {
            // Prefers the main rig's position when the unit has one, and otherwise uses the
            // transform.
            return candidate.data != null && candidate.data.mainRig != null ? candidate.data.mainRig.position : candidate.transform.position;
        }
        /// <summary>
        /// Rejects null, dead and same-team units, any unit carrying a fighter AI, and the three
        /// blueprint names listed here.
        /// </summary>
        bool ValidGroundTarget(Unit candidate) {
            // Never substitute the other player's own aircraft for a ground target.
            return candidate != null && candidate.data != null && !candidate.data.Dead && candidate.Team != unit.Team &&
                candidate.GetComponent<MelsavelFighterAI>() == null &&
                (candidate.unitBlueprint == null || candidate.unitBlueprint.Entity == null ||
                (candidate.unitBlueprint.Entity.Name != "Melsavel Dive Bomber (v0.6.5)" &&
                candidate.unitBlueprint.Entity.Name != "Melsavel Bf 109 Fighter (v0.5.0)" &&
                candidate.unitBlueprint.Entity.Name != "Melsavel Spitfire Fighter (v0.7.0)"));
        }

        /// <summary>
        /// Enters the recovery phase, stamps its start time, and sets a flat escape heading, using
        /// the transform's forward when the nose is near vertical.
        /// </summary>
        void StartRecovery() {
            bombRun = BombRun.Recover;
            runStarted = Time.time;
            escapeDirection = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
            if (escapeDirection.sqrMagnitude < .01f) escapeDirection = base.transform.forward;
        }
    }
}
