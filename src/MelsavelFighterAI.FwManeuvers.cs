/*
 * Runs the special maneuvers and teamwork of the Fw190 fighter AI. An armed dive pull-up can start
 * a recovery roll that grants a fading turn-rate bonus. A full vertical loop is flown along a
 * fixed circle and aborts if the circle leaves the flight band. Periodic threat sampling can force
 * an Extend when the aircraft keeps circling high. Pairing and rescue logic links two instances
 * through mutual fwPartner references. ChangeFwPhase is the hub: it scores the pass that just
 * ended, resets per-phase timers and flags, and sets up the headings, points or goals that the new
 * phase flies toward.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using Sirenix.Serialization;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Starts only when the pull-up came from an armed dive, no roll is running, the per-battle
        /// cap and cooldown allow it, and speed is at least 30. It also needs room to roll: at
        /// least 8 units above the floor and 7 below the ceiling.
        /// </summary>
        private void TryBeginFwRecoveryRoll(bool armedDive)
        {
            if (!armedDive || fwRecoveryRollActive || fwRecoveryRollsThisBattle >= FwMaxRecoveryRollsPerBattle ||
                Time.time < fwRecoveryRollReadyAt || speed < 30f) return;
            float ground = GroundHeightAt(Center, home.y);
            // The floor is the higher of the home-relative and terrain-relative minimum heights,
            // so it holds over both low valleys and high ground.
            float floor = Mathf.Max(home.y + MinimumFlightHeight, ground + MinimumFlightHeight);
            float ceiling = FwCeiling(ground, floor);
            if (Center.y < floor + 8f || Center.y > ceiling - 7f) return;
            fwRecoveryRollActive = true;
            fwRecoveryRollStartedAt = Time.time;
            // Captures the current side sign at roll start; fwSideSign itself can still flip in
            // later phase changes.
            fwRecoveryRollSign = fwSideSign;
            fwRecoveryRollReadyAt = Time.time + FwRecoveryRollCooldown;
            fwRecoveryRollsThisBattle++;
            // Any leftover bonus is cleared here; a new bonus is awarded only by
            // FinishFwRecoveryRoll, so an aborted roll earns nothing.
            fwPostRollAgilityUntil = 0f;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelFw190] Recovery roll START (" + fwRecoveryRollsThisBattle + "/2); pull-up steering preserved; agility not yet awarded.");
        }

        private void FinishFwRecoveryRoll()
        {
            // Does nothing when no roll is active, so repeated calls cannot extend the bonus
            // window.
            if (!fwRecoveryRollActive) return;
            fwRecoveryRollActive = false;
            fwPostRollAgilityUntil = Time.time + FwPostRollAgilitySeconds;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelFw190] Recovery roll COMPLETE; +25% nominal turning for up to 3.2s (70 -> 87.5 deg/s, fades at end).");
        }

        /// <summary>
        /// Returns the base rate while a roll runs or after the window ends. During the final fade
        /// period the bonus shrinks linearly to zero. With a base of 70, a bonus fraction of 0.25,
        /// a 1 s fade and 0.5 s left, the result is 70 × 1.125 = 78.75.
        /// </summary>
        private float FwEffectiveTurnRate()
        {
            float baseRate = FlightTurnRate;
            if (!IsFw190 || fwRecoveryRollActive || Time.time >= fwPostRollAgilityUntil) return baseRate;
            // Before the fade period begins, the ratio exceeds 1 and clamps to 1, giving the full
            // bonus.
            float remaining = Mathf.Clamp01((fwPostRollAgilityUntil - Time.time) / FwPostRollAgilityFadeSeconds);
            return baseRate * (1f + FwPostRollTurnBonusFraction * remaining);
        }

        /// <summary>
        /// Entry requires the Exit phase against a live Spitfire, at least one completed attack
        /// pass, a nose within about ±0.46 of level, speed of at least 42, cooldown and cap clear,
        /// and no rear threat.
        /// </summary>
        private bool TryBeginFwVerticalLoop()
        {
            if (fwPhase != FwPhase.Exit || target == null || !target.Alive || !target.IsSpitfire ||
                Time.time < fwLoopReadyAt || fwLoopsThisBattle >= FwMaxLoopsPerBattle ||
                fwAttackPasses < 1 || fwRecoveryRollActive || speed < 42f ||
                Mathf.Abs(Forward.y) > 0.46f || FwHasRearThreat()) return false;
            float range = Vector3.Distance(Center, target.Center);
            // The target must be 48 to 245 units away and at least 8 units below, so the loop
            // starts from above it.
            if (range < 48f || range > 245f ||
                Center.y < target.Center.y + 8f) return false;
            Vector3 headingFlat = Vector3.ProjectOnPlane(Forward, Vector3.up);
            // A horizontal component under 0.5 (squared 0.25) means near-vertical flight, and then
            // no loop starts.
            if (headingFlat.sqrMagnitude < 0.25f) return false;
            headingFlat.Normalize();
            // LookRotation with world up removes roll, so generationBackward equals Forward and
            // skyward is the aircraft's up without bank.
            Quaternion baseRotation = Quaternion.LookRotation(Forward, Vector3.up);
            Vector3 generationBackward = baseRotation * Vector3.forward;
            Vector3 skyward = baseRotation * Vector3.up;
            // Samples nine points at 45° steps on the loop circle; each must keep 6 units over the
            // floor and 5 under the ceiling. At step 4 (π) the point is Center +
            // 2·FwLoopRadius·skyward, the top of the loop.
            for (int step = 0; step <= 8; step++) {
                float angle = 0.7853982f * step;
                Vector3 point = Center + FwLoopRadius * (generationBackward * Mathf.Sin(angle) + skyward * (1f - Mathf.Cos(angle)));
                float ground = GroundHeightAt(point, home.y);
                float floor = Mathf.Max(home.y + MinimumFlightHeight, ground + MinimumFlightHeight);
                float ceiling = FwCeiling(ground, floor);
                if (point.y < floor + 6f ||
                    point.y > ceiling - 5f) return false;
            }
            // Any other live aircraft within 26 units, on either team, blocks the loop.
            for (int i = 0; i < Fighters.Count; i++) {
                MelsavelFighterAI other = Fighters[i];
                if (other == null || other == this || !other.Alive) continue;
                if (Vector3.Distance(other.Center, Center) < 26f) return false;
            }
            // Freezes the loop frame; FlyFwVerticalLoop rotates about fwLoopRight from this base
            // every frame.
            fwLoopBaseRotation = baseRotation;
            fwLoopRight = fwLoopBaseRotation * Vector3.right;
            fwLoopRadians = 0f;
            fwPhase = FwPhase.VerticalLoop;
            fwPhaseStarted = Time.time;
            fwLoopsThisBattle++;
            fwLoopReadyAt = Time.time + FwLoopCooldown;
            fwPostRollAgilityUntil = 0f;
            fwPostLoopDiveUntil = 0f;
            fwNextWaypoint = 0f;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelFw190] TRUE VERTICAL LOOP START #" + fwLoopsThisBattle +
                          " height=" + Center.y.ToString("F1") + " speed=" + speed.ToString("F1") +
                          " range=" + range.ToString("F1"));
            return true;
        }

        /// <summary>
        /// A completed loop raises speed to at least FwLoopExitSpeed. It also opens the post-loop
        /// dive window, in which ChangeFwPhase arms a dive with only 14 units of height instead of
        /// 22. An abort closes that window, and the phase returns to Attack if the target lives,
        /// otherwise to Turn.
        /// </summary>
        private void FinishFwVerticalLoop(bool completed)
        {
            fwLoopRadians = 0f;
            if (completed) {
                speed = Mathf.Max(speed, FwLoopExitSpeed);
                fwPostLoopDiveUntil = Time.time + FwLoopDiveSeconds;
            } else {
                fwPostLoopDiveUntil = 0f;
            }
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelFw190] TRUE VERTICAL LOOP " + (completed
                    ? "COMPLETE; speed burst and live reacquisition."
                    : "ABORTED; no speed bonus.") + " speed=" + speed.ToString("F1"));
            ChangeFwPhase(target != null && target.Alive ? FwPhase.Attack : FwPhase.Turn);
        }

        /// <summary>
        /// Called each frame in the VerticalLoop phase. A first angle estimate supplies the climb
        /// component for the speed physics. The angle is then recomputed from the updated
        /// EffectiveTravelSpeed before the aircraft moves.
        /// </summary>
        private void FlyFwVerticalLoop(float dt)
        {
            float fullLoop = 2f * Mathf.PI;
            // Speed is floored at 25 so the loop always advances, and the angle is capped at 2π.
            float nextRadians = Mathf.Min(fullLoop, fwLoopRadians +
                Mathf.Max(25f, speed) * DamageSpeedFactor287 * AceSpeedFactor / FwLoopRadius * dt);
            // A negative rotation about the right axis pitches the nose up. The resulting y is the
            // nose's vertical component, positive on the climbing half.
            float climbComponent = (Quaternion.AngleAxis(-nextRadians * Mathf.Rad2Deg, fwLoopRight) *
                fwLoopBaseRotation * Vector3.forward).y;
            // Angular rate of a circle is v/R in rad/s. For example, 50 / 40 = 1.25 rad/s, about
            // 71.6°/s.
            float loopTurnDegrees = Mathf.Max(25f, speed) / FwLoopRadius * Mathf.Rad2Deg;
            ApplyFighterSpeedPhysics(53f, dt, loopTurnDegrees, climbComponent);
            // On the descending half the dive adds 10·(−climb)·dt of speed. Because of the Min, a
            // speed already above FwLoopTopSpeed is cut down to it.
            if (nextRadians > Mathf.PI && climbComponent < 0f)
                speed = Mathf.Min(FwLoopTopSpeed, speed + 10f * -climbComponent * dt);
            nextRadians = Mathf.Min(fullLoop, fwLoopRadians + EffectiveTravelSpeed / FwLoopRadius * dt);
            Quaternion rotation = Quaternion.AngleAxis(
                -nextRadians * Mathf.Rad2Deg,
                fwLoopRight) * fwLoopBaseRotation;
            Vector3 planeTangent = fwLoopBaseRotation * Vector3.forward;
            Vector3 upTangent = fwLoopBaseRotation * Vector3.up;
            // The offset from the loop start is R·(forward·sin θ + up·(1 − cos θ)), so moving by
            // its difference keeps the path on the circle. Going from 0 to π/2 moves R forward and
            // R up.
            Vector3 candidate = flightPosition + FwLoopRadius * (
                planeTangent * (Mathf.Sin(nextRadians) - Mathf.Sin(fwLoopRadians)) +
                upTangent * (Mathf.Cos(fwLoopRadians) - Mathf.Cos(nextRadians)));
            float ground = GroundHeightAt(candidate, home.y);
            float floor = Mathf.Max(home.y + MinimumFlightHeight, ground + MinimumFlightHeight);
            float ceiling = FwCeiling(ground, floor);
            // The abort margins (4 and 3) are smaller than the entry margins (6 and 5), so small
            // terrain changes do not end a loop that passed the entry check.
            if (candidate.y < floor + 4f || candidate.y > ceiling - 3f) {
                Vector3 currentFlat = Vector3.ProjectOnPlane(Forward, Vector3.up);
                // With the nose near vertical the flat heading is degenerate, so the loop's base
                // forward is used instead.
                if (currentFlat.sqrMagnitude < 0.01f) currentFlat = planeTangent;
                flightRotation = Quaternion.LookRotation(currentFlat.normalized, Vector3.up);
                model.transform.localRotation = Quaternion.identity;
                transform.SetPositionAndRotation(flightPosition, flightRotation);
                FinishFwVerticalLoop(false);
                return;
            }
            fwLoopRadians = nextRadians;
            flightRotation = rotation;
            flightPosition = candidate;
            // Bank returns toward wings-level at 100°/s.
            bank = Mathf.MoveTowards(bank, 0f, 100f * dt);
            model.transform.localRotation = Quaternion.Euler(0f, 0f, bank);
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            SeparateOverlappingPlanes();
            // The tolerance lets floating-point accumulation still register a completed loop.
            if (fwLoopRadians >= fullLoop - 0.0001f)
                FinishFwVerticalLoop(true);
        }

        private void ChangeFwPhase(FwPhase next)
        {
            // Re-entering the current phase is ignored, so timers and pass state are not reset.
            if (fwPhase == next) return;
            // Leaving Attack with no shots counts as a failed pass, capped at 3, and flips the
            // attack side. Any shot clears the count. Each failed pass widens the Reposition side
            // offset by 15.
            if (fwPhase == FwPhase.Attack && (next == FwPhase.PullUp || next == FwPhase.Exit)) {
                if (fwPassShots == 0) {
                    fwFailedPasses = Mathf.Min(3, fwFailedPasses + 1);
                    fwSideSign = -fwSideSign;
                } else {
                    fwFailedPasses = 0;
                }
            }
            // Must be read before the resets below clear fwDivePassArmed.
            bool rollCandidate = fwPhase == FwPhase.Attack && next == FwPhase.PullUp && fwDivePassArmed;
            // Any transition other than PullUp drops a running roll without calling
            // FinishFwRecoveryRoll, so no bonus is awarded.
            if (fwRecoveryRollActive && next != FwPhase.PullUp) {
                fwRecoveryRollActive = false;
                if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelFw190] Recovery roll ABORTED; no turn bonus.");
            }
            fwPhase = next;
            fwPhaseStarted = Time.time;
            fwNextWaypoint = 0f;
            fwDiveBraking = false;
            fwDiveLevelSeconds402 = 0f;
            if (next != FwPhase.Attack) fwDivePassArmed = false;
            fwLostShotLaneSeconds = 0f;
            // Flies straight for 2.8 s. FwCheckHighOrbit cannot trigger another Extend for 12 s.
            if (next == FwPhase.Extend) {
                Vector3 heading = Vector3.ProjectOnPlane(Forward, Vector3.up);
                if (heading.sqrMagnitude < 0.01f) heading = Vector3.forward;
                fwExtendHeading = heading.normalized;
                fwExtendUntil = Time.time + 2.8f;
                fwExtendReadyAt = Time.time + 12f;
                fwOrbitWindowStarted = Time.time;
                fwOrbitTurnDegrees = 0f;
                fwOrbitSampleHeading = fwExtendHeading;
                if (MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelFw190 v93.12.33] High orbit broke -> Extend; continuing straight before next attack.");
            } else if (next == FwPhase.Reposition && target != null && target.Alive) {
                // Normalizing a zero vector yields zero, so the check below still catches a
                // vertical target.
                Vector3 targetHeading = Vector3.ProjectOnPlane(target.Forward, Vector3.up).normalized;
                if (targetHeading.sqrMagnitude < 0.01f) targetHeading = Vector3.forward;
                // The arrival heading leads the target's turn by 0.65 of its observed yaw rate,
                // clamped to ±65°; 40°/s gives 26°.
                Vector3 arrivalHeading = Quaternion.AngleAxis(Mathf.Clamp(fwObservedTargetYawRate * 0.65f, -65f, 65f), Vector3.up) * targetHeading;
                Vector3 side = Vector3.Cross(Vector3.up, arrivalHeading) * fwSideSign;
                // The point lies 75 units behind the predicted target position along the arrival
                // heading and off to the fwSideSign side. With 2 failed passes the side offset is
                // 105.
                fwRepositionPoint = FwPredictedTargetPoint(0.85f) - arrivalHeading * 75f + side * (75f + fwFailedPasses * 15f);
                float ground = GroundHeightAt(fwRepositionPoint, home.y);
                float labFloor = Mathf.Max(home.y, ground) + MinimumFlightHeight;
                // Height is at least the current height and 22 over the target, clamped between 8
                // above the floor and 8 below the ceiling.
                fwRepositionPoint.y = Mathf.Clamp(Mathf.Max(Center.y, target.Center.y + 22f), labFloor + 8f, FwCeiling(ground, labFloor) - 8f);
                fwDivePassArmed = false;
            } else if (next == FwPhase.Turn) {
                fwSideSign = -fwSideSign;
                FwPrepareBreakDirection();
            } else if (next == FwPhase.Climb) {
                if (fwBreakHeading.sqrMagnitude < 0.01f) FwPrepareBreakDirection();
                fwClimbsCompleted++;
                fwPassesAtLastClimb = fwAttackPasses;
                fwNextClimbReadyAt = Time.time + 12f;
                float targetHeight = target != null && target.Alive ? target.Center.y : Center.y;
                float ground = GroundHeightAt(Center, home.y);
                float floor = Mathf.Max(home.y + MinimumFlightHeight, ground + MinimumFlightHeight);
                float ceiling = FwCeiling(ground, floor);
                fwClimbGoal = Mathf.Min(ceiling - 8f, Mathf.Max(Center.y + 102f, targetHeight + 100f));
            } else if (next == FwPhase.Attack) {
                fwLastAttackEnteredAt = Time.time;
                fwOrbitWindowStarted = Time.time;
                fwOrbitTurnDegrees = 0f;
                fwOrbitSampleHeading = Vector3.zero;
                // The shot counter is per pass; ChangeFwPhase reads it when leaving Attack to
                // score the pass.
                fwPassShots = 0;
                // The dive pass is armed only with enough height over the target. Inside the
                // post-loop dive window, the margin is 14 instead of
                // 22.
                fwDivePassArmed = target != null && target.Alive &&
                    Center.y >= target.Center.y + (Time.time < fwPostLoopDiveUntil
                        ? 14f : 22f);
                fwDiveBraking = false;
                fwFirstPassUsed = true;
            } else if (next == FwPhase.PullUp) {
                fwDivePassArmed = false;
                fwDiveBraking = false;
                // rollCandidate reflects the state before the resets, so only an armed dive pass
                // can trigger the roll.
                TryBeginFwRecoveryRoll(rollCandidate);
                if (MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelFw190] DIVE PULL-UP after " + fwPassShots + " fired shots; speed=" + speed.ToString("F1"));
            } else if (next == FwPhase.Exit) {
                // Each Exit counts as one attack pass, which TryBeginFwVerticalLoop requires at
                // least once.
                fwAttackPasses++;
                Vector3 exit = Vector3.ProjectOnPlane(Forward, Vector3.up);
                if (exit.sqrMagnitude < 0.01f) exit = Vector3.forward;
                // The exit breaks 46° toward the current side.
                fwExitHeading = Quaternion.AngleAxis(46f * fwSideSign, Vector3.up) * exit.normalized;
            } else if (next == FwPhase.Evasive) {
                Vector3 evadeHeading = Vector3.ProjectOnPlane(Forward, Vector3.up);
                if (evadeHeading.sqrMagnitude < 0.01f) evadeHeading = Vector3.forward;
                float ground = GroundHeightAt(Center, home.y);
                float floor = Mathf.Max(home.y, ground) + MinimumFlightHeight;
                // A climbing evasion needs aligned pursuers or a recent hit, travel speed of 40 or
                // more, a damage factor above 0.75, and more than 38 units of headroom. It uses a
                // shallower 32° break for 3 s instead of 62° for 2.6 s.
                fwEvadeWithClimb = (fwAlignedPursuers > 0 || Time.time < fwRecentlyHitUntil) &&
                    EffectiveTravelSpeed >= 40f && damageSpeedFactor287 > 0.75f &&
                    FwCeiling(ground, floor) - Center.y > 38f;
                fwEvadeHeading = Quaternion.AngleAxis((fwEvadeWithClimb ? 32f : 62f) * fwSideSign, Vector3.up) * evadeHeading.normalized;
                fwRecoveryExitUntil = Time.time + (fwEvadeWithClimb ? 3f : 2.6f);
            }
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelFw190] Phase=" + next + " speed=" + speed.ToString("F1") + " climbs=" + fwClimbsCompleted + " passes=" + fwAttackPasses);
        }

        /// <summary>
        /// Runs at most every 0.35 s. Enemy non-dive-bomber fighters 16 to 135 units away (squared
        /// 256 to 18225) count as nearby. Those within 100 that are not ahead of us and point their
        /// nose at us count as aligned pursuers.
        /// </summary>
        private void FwSamplePressure(float localFlightFloor)
        {
            if (Time.time < fwNextPressureScan) return;
            fwNextPressureScan = Time.time + 0.35f;
            fwNearbyHostiles = fwAlignedPursuers = 0;
            for (int i = 0; i < Fighters.Count; i++) {
                MelsavelFighterAI other = Fighters[i];
                if (other == null || other == this || !other.Alive || other.unit == null || other.IsDiveBomber || other.unit.Team == unit.Team) continue;
                Vector3 between = other.Center - Center;
                float dSqr = between.sqrMagnitude;
                if (dSqr < 256f || dSqr > 18225f) continue;
                fwNearbyHostiles++;
                if (dSqr > 10000f) continue;
                Vector3 dir = between / Mathf.Sqrt(dSqr);
                if (Vector3.Dot(Forward, dir) < 0.2f && Vector3.Dot(other.Forward, -dir) > 0.82f) fwAlignedPursuers++;
            }
            // The orbit check runs at the same 0.35 s cadence, so its heading samples are spaced
            // by that interval.
            FwCheckHighOrbit(localFlightFloor);
        }

        /// <summary>
        /// Detects circling above the fight by summing absolute heading change between samples.
        /// Turning 205° or more within a 6 s window forces Extend; for example, a steady 40°/s turn
        /// reaches about 240°. Any disqualifying condition restarts the window.
        /// </summary>
        private void FwCheckHighOrbit(float localFlightFloor)
        {
            // An Attack phase with no shots for 3 s still allows the check, so a stalled attack
            // can break off.
            bool pressureGetaway = fwPhase == FwPhase.Attack && fwPassShots == 0 &&
                                   Time.time - fwLastAttackEnteredAt >= 3f;
            if (target == null || !target.Alive || fwPhase == FwPhase.PullUp || fwPhase == FwPhase.VerticalLoop ||
                fwPhase == FwPhase.Extend || fwPhase == FwPhase.Cover ||
                (fwPhase == FwPhase.Attack && !pressureGetaway) || Time.time < fwExtendReadyAt ||
                (fwPhase != FwPhase.Attack && Time.time - fwLastAttackEnteredAt < 6f) || fwNearbyHostiles == 0 ||
                Center.y < localFlightFloor + 48f || Center.y < target.Center.y - 12f || HasFighterShot()) {
                fwOrbitWindowStarted = Time.time;
                fwOrbitTurnDegrees = 0f;
                fwOrbitSampleHeading = Vector3.zero;
                return;
            }
            Vector3 heading = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (heading.sqrMagnitude < 0.01f) return;
            heading.Normalize();
            // The first sample after a reset only records the heading.
            if (fwOrbitSampleHeading.sqrMagnitude > 0.01f)
                fwOrbitTurnDegrees += Mathf.Abs(Vector3.SignedAngle(fwOrbitSampleHeading, heading, Vector3.up));
            fwOrbitSampleHeading = heading;
            if (Time.time - fwOrbitWindowStarted >= 6f) {
                if (fwOrbitTurnDegrees >= 205f) {
                    ChangeFwPhase(FwPhase.Extend);
                    return;
                }
                fwOrbitWindowStarted = Time.time;
                fwOrbitTurnDegrees = 0f;
            }
        }

        /// <summary>
        /// Flags an enemy fighter 12 to 100 units away that is not ahead of us (dot below 0.24) and
        /// points at us. The alignment required is 0.83 inside 65 units and 0.91 beyond.
        /// </summary>
        private bool FwHasRearThreat()
        {
            for (int i = 0; i < Fighters.Count; i++) {
                MelsavelFighterAI other = Fighters[i];
                if (other == null || other == this || !other.Alive || other.unit.Team == unit.Team || other.IsDiveBomber) continue;
                Vector3 diff = other.Center - Center;
                float d = diff.magnitude;
                if (d < 12f || d > 100f) continue;
                Vector3 dir = diff / d;
                float ahead = Vector3.Dot(Forward, dir);
                float alignment = Vector3.Dot(other.Forward, -dir);
                float requiredAlignment = d < 65f ? 0.83f : 0.91f;
                if (ahead < 0.24f && alignment > requiredAlignment) return true;
            }
            return false;
        }

        /// <summary>
        /// A stricter test: the enemy is 10 to 65 units away, clearly behind (dot below −0.2),
        /// aligned above 0.93, and has a clear firing line.
        /// </summary>
        private bool FwHasEmergencyRearThreat()
        {
            for (int i = 0; i < Fighters.Count; i++) {
                MelsavelFighterAI other = Fighters[i];
                if (other == null || other == this || !other.Alive || other.IsDiveBomber || other.unit.Team == unit.Team) continue;
                Vector3 diff = other.Center - Center;
                float d = diff.magnitude;
                if (d < 10f || d > 65f) continue;
                Vector3 dir = diff / d;
                if (Vector3.Dot(Forward, dir) < -0.2f && Vector3.Dot(other.Forward, -dir) > 0.93f && ClearShot(other.Center, Center, other.unit, unit)) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears this side and, when the partner still points back, that side too. Both sides get
        /// a 2.5 s pairing cooldown, and a Cover phase falls back to Attack.
        /// </summary>
        private void FwReleasePair()
        {
            MelsavelFighterAI old = fwPartner;
            fwPartner = null;
            fwWingman = false;
            fwPairDeadline = 0f;
            fwPairReadyAt = Time.time + 2.5f;
            if (fwPhase == FwPhase.Cover) ChangeFwPhase(FwPhase.Attack);
            if (old != null && old.fwPartner == this) {
                old.fwPartner = null;
                old.fwWingman = false;
                old.fwPairDeadline = 0f;
                old.fwPairReadyAt = Time.time + 2.5f;
                if (old.fwPhase == FwPhase.Cover) old.ChangeFwPhase(FwPhase.Attack);
            }
        }

        private bool FwCanPair()
        {
            return Alive && IsFw190 && !IsDiveBomber && fwPartner == null && Time.time >= fwPairReadyAt &&
                   Time.time >= fwRescueUntil && !fwRecoveryRollActive &&
                   (fwPhase == FwPhase.Attack || fwPhase == FwPhase.Reposition) &&
                   target != null && target.Alive && !FwHasRearThreat();
        }

        /// <summary>
        /// A higher score marks the better lead. Facing directly at a target 100 units away with
        /// speed 45 and a 20-unit height advantage gives 100 − 22 + 12 + 7 = 97. A current shot
        /// adds 150, and shots already fired this pass add 45. It assumes a non-null target, which
        /// FwCanPair ensures.
        /// </summary>
        private float FwApproachScore()
        {
            Vector3 diff = target.Center - Center;
            float d = diff.magnitude;
            return Vector3.Dot(Forward, diff.normalized) * 100f -
                d * 0.22f +
                Mathf.Clamp(speed - 35f, -10f, 20f) * 1.2f +
                Mathf.Clamp(Center.y - target.Center.y, -30f, 60f) * 0.35f +
                (HasFighterShot() ? 150f : 0f) +
                (fwPassShots > 0 && fwPhase == FwPhase.Attack ? 45f : 0f);
        }

        private void FwUpdateTeamwork()
        {
            // Extend is a universal disengage/evade phase and should never
            // accumulate pass, rescue, pair or support-priority version state.
            if (fwPhase == FwPhase.Extend) return;
            // Any broken link releases the pair: partner death, one-sided reference, team or
            // target mismatch, separation beyond 280, target beyond 300, deadline, evasion or a
            // rear threat on either side.
            if (fwPartner != null) {
                MelsavelFighterAI partner = fwPartner;
                if (!partner.Alive || partner.fwPartner != this || partner.unit.Team != unit.Team || target == null || !target.Alive ||
                    partner.target != target || Vector3.Distance(Center, partner.Center) > 280f ||
                    Vector3.Distance(Center, target.Center) > 300f || Time.time >= fwPairDeadline ||
                    fwPhase == FwPhase.Evasive || partner.fwPhase == FwPhase.Evasive || FwHasRearThreat() || partner.FwHasRearThreat()) {
                    FwReleasePair();
                } else {
                    MelsavelFighterAI pairLead = fwWingman ? partner : this;
                    MelsavelFighterAI wing = fwWingman ? this : partner;
                    // The pair holds while the lead attacks, unless the wing has its own shot
                    // after the commit window. Returning skips rescue and re-pairing while paired.
                    if (pairLead.fwPhase != FwPhase.Attack || (Time.time >= fwPairCommitUntil && wing.HasFighterShot())) FwReleasePair();
                    else return;
                }
            }
            // Cover without a partner returns to Attack.
            if (fwPhase == FwPhase.Cover) ChangeFwPhase(FwPhase.Attack);
            // Rescue and pairing scans run every 0.25 s.
            if (Time.time < fwTeamScanAt) return;
            fwTeamScanAt = Time.time + 0.25f;
            // Looks for enemies on the tail of nearby friendly non-Spitfire fighters that are not
            // already being supported. An enemy counts when it is 10 to 100 units behind, aligned
            // at 0.88 or more, with a clear shot. It is scored by how well we face its position
            // predicted 0.55 s ahead.
            if ((fwPhase == FwPhase.Attack || fwPhase == FwPhase.Reposition || fwPhase == FwPhase.Exit) &&
                !FwHasRearThreat() && !HasFighterShot() && Time.time >= fwRescueReadyAt) {
                MelsavelFighterAI bestRescuer = null;
                MelsavelFighterAI supported = null;
                float bestRescueScore = float.MinValue;
                for (int i = 0; i < Fighters.Count; i++) {
                    MelsavelFighterAI wounded = Fighters[i];
                    if (wounded == null || wounded == this || !wounded.Alive || wounded.unit == null ||
                        wounded.IsSpitfire || wounded.IsDiveBomber || wounded.unit.Team != unit.Team ||
                        Vector3.Distance(Center, wounded.Center) > 220f ||
                        (wounded.fwSupportedBy != null && wounded.fwSupportedBy.Alive && Time.time < wounded.fwSupportedUntil)) continue;
                    for (int j = 0; j < Fighters.Count; j++) {
                        MelsavelFighterAI rescuer = Fighters[j];
                        if (rescuer == null || !rescuer.Alive || rescuer.IsDiveBomber || rescuer.unit.Team == unit.Team) continue;
                        Vector3 protectedSegment = rescuer.Center - wounded.Center;
                        float protectedDistance = protectedSegment.magnitude;
                        if (protectedDistance < 10f || protectedDistance > 100f ||
                            Vector3.Dot(wounded.Forward, protectedSegment.normalized) > -0.15f ||
                            Vector3.Dot(rescuer.Forward, -protectedSegment.normalized) < 0.88f ||
                            !ClearShot(rescuer.Center, wounded.Center, rescuer.unit, wounded.unit)) continue;
                        Vector3 diff = rescuer.Center + rescuer.AircraftVelocity * 0.55f - Center;
                        float d = diff.magnitude;
                        float dot = Vector3.Dot(Forward, diff.normalized);
                        // A friendly Fw190 under threat accepts a wider intercept cone (0.35) than
                        // other friendlies (0.6).
                        float requiredDot = wounded.IsFw190 ? 0.35f : 0.6f;
                        // Enemies 25 to 210 units away and no more than 35 above us qualify.
                        if (d < 25f || d > 210f || dot < requiredDot || rescuer.Center.y > Center.y + 35f) continue;
                        float score = dot * 100f - d * 0.25f;
                        if (score > bestRescueScore) { bestRescueScore = score; bestRescuer = rescuer; supported = wounded; }
                    }
                }
                // Rescue overrides pairing: it releases any pair and marks the wounded friendly as
                // supported for 2.5 s so others skip it. A 4 s rescue cooldown follows.
                if (bestRescuer != null) {
                    FwReleasePair();
                    // FwTargetChanged runs only when the target actually switches.
                    if (target != bestRescuer) {
                        FwTargetChanged(bestRescuer);
                        target = bestRescuer;
                    }
                    fwRescueTarget = bestRescuer;
                    fwRescueUntil = Time.time + 2.5f;
                    fwRescueReadyAt = Time.time + 4f;
                    ChangeFwPhase(FwPhase.Attack);
                    supported.fwSupportedBy = this;
                    supported.fwSupportedUntil = Time.time + 2.5f;
                    fwNextWaypoint = 0f;
                    return;
                }
            }
            if (!FwCanPair()) return;
            MelsavelFighterAI partnerCandidate = null;
            // Chooses the nearest same-team candidate within 220 that shares the target and can
            // itself pair.
            float best = 220f;
            for (int i = 0; i < Fighters.Count; i++) {
                MelsavelFighterAI other = Fighters[i];
                if (other == null || other == this || !other.Alive || other.unit.Team != unit.Team || other.target != target || !other.FwCanPair()) continue;
                float d = Vector3.Distance(Center, other.Center);
                if (d < best) { best = d; partnerCandidate = other; }
            }
            if (partnerCandidate == null) return;
            // If both already have shots, neither needs cover.
            if (HasFighterShot() && partnerCandidate.HasFighterShot()) return;
            float selfScore = FwApproachScore();
            float otherScore = partnerCandidate.FwApproachScore();
            // Ties go to the lower instance ID, so both aircraft choose the same lead.
            MelsavelFighterAI lead = selfScore > otherScore || (Mathf.Abs(selfScore - otherScore) < 0.001f && GetInstanceID() < partnerCandidate.GetInstanceID()) ? this : partnerCandidate;
            MelsavelFighterAI cover = lead == this ? partnerCandidate : this;
            // Only form the pair when the lead is genuinely approaching.
            {
                Vector3 diff = target.Center - lead.Center;
                // The pair forms only if the lead is within 230 of the target and facing it at a
                // dot of 0.25 or more.
                if (diff.magnitude > 230f || Vector3.Dot(lead.Forward, diff.normalized) < 0.25f) return;
            }
            lead.fwPartner = cover;
            cover.fwPartner = lead;
            lead.fwWingman = false; cover.fwWingman = true;
            // The pair expires after 3.5 s. During the first 0.7 s the wing's own shot does not
            // release it.
            lead.fwPairDeadline = cover.fwPairDeadline = Time.time + 3.5f;
            lead.fwPairCommitUntil = cover.fwPairCommitUntil = Time.time + 0.7f;
            // The cover point sits 55 units out on the lead's side of the predicted target and 85
            // units to the cover's current side. Its height is at least 28 over the target.
            Vector3 flatAway = Vector3.ProjectOnPlane(lead.Center - target.Center, Vector3.up).normalized;
            // A zero flat vector (lead directly above or below the target) falls back to world
            // forward.
            if (flatAway.sqrMagnitude < 0.01f) flatAway = Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, flatAway);
            float sign = Vector3.Dot(cover.Center - target.Center, right) >= 0f ? 1f : -1f;
            cover.fwCoverPoint = target.Center + target.AircraftVelocity * 0.6f + flatAway * 55f + right * sign * 85f;
            cover.fwCoverPoint.y = Mathf.Max(target.Center.y + 28f, cover.Center.y);
            lead.ChangeFwPhase(FwPhase.Attack);
            cover.ChangeFwPhase(FwPhase.Cover);
            if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelFw190] Wingman pair lead=" + lead.GetInstanceID() + " cover=" + cover.GetInstanceID() + " target=" + target.GetInstanceID());
        }
    }
}
