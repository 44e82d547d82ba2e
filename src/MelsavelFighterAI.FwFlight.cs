/*
 * Flies a fighter unit one fixed physics step at a time as a phase machine. The phases are Setup,
 * Climb, Reposition, Attack, PullUp, Exit, Extend, Evasive, Cover and VerticalLoop.
 * FwObserveTargetTurn runs first in each FlyFw190 step, so FwPredictedTargetPoint can use the
 * smoothed target yaw rate when the Attack waypoint and aim are built. FlyFw190 then checks
 * threats, changes phase, refreshes a per-phase waypoint and adds avoidance and pitch limits. It
 * then turns and moves flightPosition inside a ground floor and ceiling and sets the transform and
 * model roll. The remaining methods block ground strafing while any living enemy aircraft exists,
 * using a unit list cached for all instances.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;


namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Measures how fast the target's horizontal heading turns, in degrees per second, and
        /// smooths that rate into fwObservedTargetYawRate. For example, a 2° heading change over a
        /// 0.02 s step gives 100°/s. The Lerp factor of 0.02*6 = 0.12 then moves a stored rate of 0
        /// up to 12.
        /// </summary>
        private void FwObserveTargetTurn(float dt)
        {
            // A dead or missing target clears all tracking, so a later target starts from a fresh
            // heading sample.
            if (target == null || !target.Alive)
            {
                fwObservedTarget = null;
                fwObservedTargetForward = Vector3.zero;
                fwObservedTargetYawRate = 0f;
                fwLostShotLaneSeconds = 0f;
                return;
            }

            // Only the horizontal part of the heading counts, so pitching does not show up as yaw.
            // A near-vertical nose skips the step and keeps the previous sample.
            Vector3 targetForward = Vector3.ProjectOnPlane(target.Forward, Vector3.up);
            if (targetForward.sqrMagnitude < 0.0001f) return;
            targetForward.Normalize();

            // After a target switch or a reset, the first sample only seeds the reference heading,
            // because there is no earlier heading for this target to compare against.
            if (fwObservedTarget != target || fwObservedTargetForward.sqrMagnitude < 0.0001f)
            {
                fwObservedTarget = target;
                fwObservedTargetForward = targetForward;
                fwObservedTargetYawRate = 0f;
                fwLostShotLaneSeconds = 0f;
                return;
            }

            // The 0.015 s floor on dt stops very short steps from inflating the rate, and the
            // ±110°/s clamp limits single-frame spikes.
            float measuredYawRate = Mathf.Clamp(
                Vector3.SignedAngle(fwObservedTargetForward, targetForward, Vector3.up) / Mathf.Max(dt, 0.015f),
                -110f,
                110f);
            fwObservedTargetYawRate = Mathf.Lerp(
                fwObservedTargetYawRate,
                measuredYawRate,
                Mathf.Clamp01(dt * 6f));
            fwObservedTargetForward = targetForward;
        }

        /// <summary>
        /// Predicts the target's position after `seconds` (clamped to 0–1), assuming constant
        /// velocity and constant yaw rate, so the target moves along a circular arc. The chord of
        /// an arc turning θ has length v·t·sin(θ/2)/(θ/2) and points halfway through the turn. For
        /// example, 90°/s over 0.5 s is a 45° turn with a half-angle of 0.393 rad. That gives a
        /// scale of about 0.974 and an offset rotated 22.5°.
        /// </summary>
        private Vector3 FwPredictedTargetPoint(float seconds)
        {
            // With no live target, it aims 90 m straight ahead of this aircraft.
            if (target == null || !target.Alive) return Center + Forward * 90f;

            seconds = Mathf.Clamp(seconds, 0f, 1f);
            float predictedYawDegrees = fwObservedTargetYawRate * seconds;
            float half = predictedYawDegrees * Mathf.Deg2Rad * 0.5f;
            // As the half-angle approaches zero, sin(h)/h tends to 1. The shortcut avoids dividing
            // by zero when the target flies straight.
            float arcScale = Mathf.Abs(half) < 0.001f ? 1f : Mathf.Sin(half) / half;

            Vector3 offset = Quaternion.AngleAxis(predictedYawDegrees * 0.5f, Vector3.up)
                * (target.AircraftVelocity * (seconds * arcScale));

            // Keep lead prediction intentionally modest; very close merges still
            // get a small lead.
            float distanceToTarget = Vector3.Distance(Center, target.Center);
            // The lead is capped at 20% of the range, but never below 5 m or above 38 m. For
            // example, 100 m allows 20 m, 300 m allows 38 m and 10 m allows 5 m.
            float lead = Mathf.Min(38f, Mathf.Max(5f, distanceToTarget * 0.2f));
            offset = Vector3.ClampMagnitude(offset, lead);

            return target.Center + offset;
        }
        private void FlyFw190()
        {
            // dt is floored so later divisions by dt, such as physicsYawAfter, never divide by
            // zero.
            float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);
            // Must run before any FwPredictedTargetPoint call this step, so the prediction uses
            // the current yaw rate.
            FwObserveTargetTurn(dt);
            float age = Time.time - fwPhaseStarted;
            // The recovery roll is ended before steering, so its sideways push and visual roll
            // stop exactly at FwRecoveryRollSeconds.
            if (fwRecoveryRollActive && Time.time - fwRecoveryRollStartedAt >= FwRecoveryRollSeconds)
                FinishFwRecoveryRoll();
            Vector3 flatForward = Vector3.ProjectOnPlane(Forward, Vector3.up);
            // When the nose is nearly vertical, world forward stands in as the horizontal heading.
            if (flatForward.sqrMagnitude < 0.01f) flatForward = Vector3.forward;
            flatForward.Normalize();

            float localGround = GroundHeightAt(flightPosition, home.y);
            // The floor is MinimumFlightHeight above whichever is higher, the home altitude or the
            // ground under the aircraft.
            float localMinimumAltitude = Mathf.Max(home.y + MinimumFlightHeight, localGround + MinimumFlightHeight);
            float localCeiling = FwCeiling(localGround, localMinimumAltitude);
            // The verbose state dump is throttled to one line every 2 s.
            if (MelsavelDiagnostics.Verbose && Time.time >= fwNextStateLog)
            {
                fwNextStateLog = Time.time + 2f;
                float rangeDebug = target != null && target.Alive ? Vector3.Distance(Center, target.Center) : -1f;
                float heightGapDebug = target != null && target.Alive ? Center.y - target.Center.y : 0f;
                Debug.Log("[MelsavelFw190] v0.7.22.57 WINGMEN phase=" + fwPhase + " range=" + rangeDebug.ToString("F1") + " heightGap=" + heightGapDebug.ToString("F1") + " forwardY=" + Forward.y.ToString("F2") + " speed=" + speed.ToString("F1") + " altitude=" + Center.y.ToString("F1") + " climbGoal=" + fwClimbGoal.ToString("F1") + " ceiling=" + localCeiling.ToString("F1") + " phaseAge=" + age.ToString("F1") + " climbs=" + fwClimbsCompleted + " sinceLast=" + (fwAttackPasses - fwPassesAtLastClimb) + " gunLane=" + HasFighterShot() + " diveArmed=" + fwDivePassArmed + " diveBrake=" + fwDiveBraking + " passShots=" + fwPassShots + " targetYaw=" + fwObservedTargetYawRate.ToString("F1") + " lostLane=" + fwLostShotLaneSeconds.ToString("F2") + " recoveryRoll=" + fwRecoveryRollActive + " postRollBoost=" + (Time.time < fwPostRollAgilityUntil) + " rolls=" + fwRecoveryRollsThisBattle + "/" + 2 + " pitchLoop=" + (fwPhase == FwPhase.VerticalLoop) + " loops=" + fwLoopsThisBattle + "/" + 2 + " loopSpeedBoost=" + (Time.time < fwPostLoopDiveUntil));
            }
            // A vertical loop takes over the whole step. Threat checks, phase changes and waypoint
            // steering are all skipped while it runs.
            if (fwPhase == FwPhase.VerticalLoop)
            {
                FlyFwVerticalLoop(dt);
                return;
            }
            FwSamplePressure(localMinimumAltitude);

            // Threats are checked at most every 0.15 s, and an evasion can start at most every 4.2
            // s. Non-attacking phases react only to an emergency rear threat. Attack and Exit
            // react to a rear threat without a gun shot, or to aligned pursuers shortly after a
            // hit. Neither applies during a recovery roll.
            if (target != null && target.Alive && Time.time >= fwNextDefensiveCheck)
            {
                fwNextDefensiveCheck = Time.time + 0.15f;
                bool noseThreat = (fwPhase == FwPhase.Setup || fwPhase == FwPhase.Climb
                    || fwPhase == FwPhase.PullUp || fwPhase == FwPhase.Reposition
                    || fwPhase == FwPhase.Cover || fwPhase == FwPhase.Extend) && FwHasEmergencyRearThreat();
                bool tailThreat = !fwRecoveryRollActive && (fwPhase == FwPhase.Attack || fwPhase == FwPhase.Exit)
                    && ((FwHasRearThreat() && !HasFighterShot())
                        || fwAlignedPursuers > 0 && Time.time < fwRecentlyHitUntil);
                if (Time.time >= fwNextEvadeReady && (noseThreat || tailThreat))
                {
                    fwNextEvadeReady = Time.time + 4.2f;
                    // Flipping the side sign makes each evasion break to the opposite side from
                    // the previous one. The same sign also sets the weave side of later waypoints.
                    fwSideSign = -fwSideSign;
                    ChangeFwPhase(FwPhase.Evasive);
                }
            }

            FwUpdateTeamwork();

            // Clear a dive arm that has stayed level with the target for too long.
            if (fwPhase == FwPhase.Attack && fwDivePassArmed && target != null && target.Alive)
            {
                // A height gap of 8 m or less counts as level. The timer grows only over
                // consecutive level steps and resets as soon as a gap reappears.
                bool noDiveGap = Center.y - target.Center.y <= 8f;
                fwDiveLevelSeconds402 = noDiveGap ? fwDiveLevelSeconds402 + dt : 0f;
                if (fwDiveLevelSeconds402 >= 0.35f)
                {
                    fwDivePassArmed = false;
                    fwDiveBraking = false;
                    fwDiveLevelSeconds402 = 0f;
                    // Zeroing the waypoint timer forces a new waypoint later in this same step, so
                    // steering drops the stale dive point at once.
                    fwNextWaypoint = 0f;
                    if (MelsavelDiagnostics.Verbose)
                        Debug.Log("[MelsavelFw190 v402] Stale dive state cleared; altitude gap=" + (Center.y - target.Center.y).ToString("F1"));
                }
            }
            else
            {
                fwDiveLevelSeconds402 = 0f;
            }

            // age is read again so it reflects fwPhaseStarted after any phase change made above.
            age = Time.time - fwPhaseStarted;
            if (target == null || !target.Alive)
            {
                if (fwPhase != FwPhase.Setup)
                    ChangeFwPhase(FwPhase.Setup);
            }
            else
            {
                Vector3 toTarget = target.Center - Center;
                float targetDistance = toTarget.magnitude;
                // targetDot is the cosine between the nose and the direction to the target. When
                // the two aircraft overlap, it is set to -1 so the target counts as behind.
                float targetDot = targetDistance > 0.1f ? Vector3.Dot(Forward, toTarget / targetDistance) : -1f;

                // The lost-lane timer only runs during an attack older than 0.75 s, between
                // 34 and 150 m away. Anywhere else it is zero.
                if (fwPhase == FwPhase.Attack && age > 0.75f
                    && targetDistance >= 34f && targetDistance < 150f)
                {
                    // The lane test measures from a point 4.7 m ahead of Center. A wideLeadDot
                    // below 0.82 means the target is more than about 35° off the nose.
                    Vector3 wideLead = target.Center - (Center + Forward * 4.7f);
                    float wideLeadDistance = wideLead.magnitude;
                    float wideLeadDot = wideLeadDistance > 0.001f ? Vector3.Dot(Forward, wideLead / wideLeadDistance) : -1f;
                    bool centeredGunLane = HasFighterShot();
                    // The target counts as maneuvering once this pass has already fired, or when
                    // it turns at 58°/s or more while sitting outside that 35° cone.
                    bool targetManeuver = fwPassShots > 0
                        || Mathf.Abs(fwObservedTargetYawRate) >= 58f && wideLeadDot < 0.82f;

                    // When the gun lane is held, the timer is zero. While the target maneuvers it
                    // rises by dt up to 0.9 s; otherwise it decays at twice that rate.
                    fwLostShotLaneSeconds = centeredGunLane ? 0f :
                        targetManeuver ? Mathf.Min(0.9f, fwLostShotLaneSeconds + dt) :
                        Mathf.Max(0f, fwLostShotLaneSeconds - dt * 2f);
                }
                else
                {
                    fwLostShotLaneSeconds = 0f;
                }

                // Setup lasts at least 1.3 s. The first Setup always leads to a climb, and later
                // ones climb only when FwReadyForAltitudeRecovery allows.
                if (fwPhase == FwPhase.Setup && age >= 1.3f)
                    ChangeFwPhase(fwClimbsCompleted == 0 || FwReadyForAltitudeRecovery(target) ? FwPhase.Climb : FwPhase.Attack);
                else
                {
                    // A climb ends at FwClimbDurationMax, within 6 m of the goal after 2.8 s, or
                    // within 7 m of the local ceiling.
                    if (fwPhase == FwPhase.Climb
                        && (age >= FwClimbDurationMax
                            || (age > 2.8f && Center.y >= fwClimbGoal - 6f)
                            || Center.y >= localCeiling - 7f))
                        ChangeFwPhase(FwPhase.Reposition);
                    else if (fwPhase == FwPhase.Attack && fwDivePassArmed
                        && (age > 0.6f && targetDistance < 33f
                            || age > 0.6f && Forward.y < -0.10f && Center.y < localMinimumAltitude + 33f
                            || age > 8f && Center.y < target.Center.y + 34f && !HasFighterShot()))
                        ChangeFwPhase(FwPhase.PullUp);

                    // After a sample of passes under pressure, release
                    // the consumed gun lane.
                    else if (fwPhase == FwPhase.Attack && age > 1.7f && fwNearbyHostiles >= 2 && fwPassShots >= 3
                        && (fwAlignedPursuers > 0 && (Time.time < fwRecentlyHitUntil || age > 3.2f) && (!HasFighterShot() || age > 3.7f) || fwNearbyHostiles >= 3 && age > 4.2f && !HasFighterShot()))
                    {
                        if (MelsavelDiagnostics.Verbose)
                            Debug.Log("[MelsavelFw190 v93.12.26] Pass released: nearby=" + fwNearbyHostiles + " pursuit=" + fwAlignedPursuers + " shots=" + fwPassShots);
                        ChangeFwPhase(fwDivePassArmed ? FwPhase.Reposition : FwPhase.Extend);
                    }
                    else if (fwPhase == FwPhase.Attack && age > 1.2f
                        && fwLostShotLaneSeconds >= (Center.y > localMinimumAltitude + 38f && targetDistance > 40f && targetDot > 0.2f && !FwHasRearThreat() ? 0.85f : 0.42f) - (acePilot ? 0.06f : 0f))
                    {
                        if (MelsavelDiagnostics.Verbose)
                            Debug.Log("[MelsavelFw190] Attack aborted: target turned out of gun lane; targetYaw=" + fwObservedTargetYawRate.ToString("F1"));
                        ChangeFwPhase(fwDivePassArmed ? FwPhase.Reposition : FwPhase.Extend);
                    }
                    else if (fwPhase == FwPhase.Attack && (age > 1.10f && targetDistance < 22f || age > 1.4f && targetDot < -0.48f && targetDistance < 100f || age >= 12f))
                        ChangeFwPhase(fwDivePassArmed ? FwPhase.Reposition : FwPhase.Extend);
                    else if (fwPhase == FwPhase.PullUp && (age >= FwPullUpDuration || age >= 1.35f && Forward.y > 0.53f))
                        ChangeFwPhase(FwPhase.Exit);
                    else if (fwPhase == FwPhase.Exit && age >= 1.25f && Time.time >= fwRecoveryExitUntil)
                    {
                        // Use an actual air loop on the exit lane. Failed
                        // passes still choose the safer recycle.
                        if (fwFailedPasses > 0)
                            ChangeFwPhase(FwPhase.Reposition);
                        else if (TryBeginFwVerticalLoop())
                        {
                            FlyFwVerticalLoop(dt);
                            return;
                        }
                        // Reached only if the loop was refused, so the phase is still Exit.
                        if (fwPhase == FwPhase.Exit)
                            ChangeFwPhase(FwReadyForAltitudeRecovery(target) ? FwPhase.Setup : FwPhase.Attack);
                    }
                    else if (fwPhase == FwPhase.Reposition)
                    {
                        // Repositioning completes within 38 m of fwRepositionPoint. It also
                        // completes when the target is within about 49° of the nose (dot above
                        // 0.65) at 65–190 m flat range. A live gun shot after 0.8 s or a 5 s cap
                        // forces the attack anyway.
                        Vector3 flatToTarget = Vector3.ProjectOnPlane(toTarget, Vector3.up);
                        float flatDistance = flatToTarget.magnitude;
                        bool repositionComplete = Vector3.Distance(Center, fwRepositionPoint) < 38f;
                        bool noseSetupReady = targetDot > 0.65f && flatDistance > 65f && flatDistance < 190f;
                        // If the target already sits in the forward gun window
                        // while we are still turning, roll onto that live lane immediately.
                        if (age > 0.8f && HasFighterShot()
                            || age > 1.4f && (repositionComplete || noseSetupReady)
                            || age > 5f)
                            ChangeFwPhase(FwPhase.Attack);
                    }
                    else if (fwPhase == FwPhase.Extend && Time.time >= fwExtendUntil)
                    {
                        // Resume the setup side; do not re-attack the tail.
                        ChangeFwPhase(FwPhase.Reposition);
                    }
                    else if (fwPhase == FwPhase.Evasive && age >= 1.3f)
                        ChangeFwPhase(FwPhase.Exit);
                }
            }

            age = Time.time - fwPhaseStarted;
            // The break heading is computed once per Setup, only while it is still unset.
            if (fwPhase == FwPhase.Setup && fwBreakHeading.sqrMagnitude < 0.01f
                && target != null && target.Alive)
            {
                FwPrepareBreakDirection();
            }

            // A near-zero waypoint counts as unset and is refreshed immediately, whatever the
            // timer says.
            if (Time.time >= fwNextWaypoint || fwWaypoint.sqrMagnitude < 1f)
            {
                // Refresh only about every 0.3 s outside an attack.
                fwNextWaypoint = Time.time + (fwPhase == FwPhase.Attack ? 0.18f : 0.32f);
                if (target == null || !target.Alive)
                {
                    // With no target, the aircraft circles home at 85 m radius and 48 m up. One
                    // lap takes about 2π/0.3 ≈ 21 s, and cruisePhase shifts where each aircraft
                    // sits on the circle.
                    fwWaypoint = home + Vector3.up * 48f
                        + new Vector3(Mathf.Sin(Time.time * 0.3f + cruisePhase) * 85f, 0f,
                            Mathf.Cos(Time.time * 0.3f + cruisePhase) * 85f);
                }
                else if (fwPhase == FwPhase.Setup)
                {
                    // Setup heads 70 m along the break heading and aims 72 m above the current
                    // height.
                    fwWaypoint = Center + fwBreakHeading * 70f + Vector3.up * 72f;
                }
                else if (fwPhase == FwPhase.Climb)
                {
                    // The climb weaves up to 13 m to either side. Its altitude goal is kept
                    // between floor+4 and ceiling-3.
                    Vector3 climbSide = Vector3.Cross(Vector3.up, fwBreakHeading) * fwSideSign;
                    float climbWeave = Mathf.Sin(age * 2.1f) * 13f;
                    fwWaypoint = Center + fwBreakHeading * 60f + climbSide * climbWeave;
                    fwWaypoint.y = Mathf.Clamp(fwClimbGoal, localMinimumAltitude + 4f, localCeiling - 3f);
                }
                else if (fwPhase == FwPhase.Cover)
                {
                    fwWaypoint = fwCoverPoint;
                }
                else if (fwPhase == FwPhase.Reposition)
                {
                    fwWaypoint = fwRepositionPoint;
                }
                else if (fwPhase == FwPhase.Extend)
                {
                    fwWaypoint = Center + fwExtendHeading * 145f;
                    // Extend runs 145 m out along fwExtendHeading at the current altitude.
                    fwWaypoint.y = Center.y;
                }
                else if (fwPhase == FwPhase.Attack)
                {
                    // For example, a range of 150 m gives a lead time of (150-55)/190 = 0.5 s.
                    float dist = Vector3.Distance(Center, target.Center);
                    // Lead time grows with range past 55. A gap of 190 m would give 1.0,
                    // which is capped at 0.95; short range bottoms out at 0.045 s.
                    float t = Mathf.Clamp((dist - 55f) / 190f, 0.045f, 0.95f);
                    fwWaypoint = FwPredictedTargetPoint(t);
                }
                else if (fwPhase == FwPhase.PullUp)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, flatForward) * fwSideSign;
                    // The PullUp aim point is mostly upward: 96 m up, 76 m ahead and 18 m to the
                    // fwSideSign side.
                    fwWaypoint = Center + flatForward * 76f + side * 18f + Vector3.up * 96f;
                }
                else if (fwPhase == FwPhase.Exit)
                {
                    // The exit heading is seeded from the current flat heading if unset. Its 90 m
                    // side offset outweighs the 62 m forward offset, so the exit is a strong turn.
                    if (fwExitHeading.sqrMagnitude < 0.01f) fwExitHeading = flatForward;
                    Vector3 weaveSide = Vector3.Cross(Vector3.up, fwExitHeading.normalized) * fwSideSign;
                    fwWaypoint = Center + fwExitHeading * 62f + weaveSide * 90f + Vector3.up * 20f;
                }
                else // Evasive
                {
                    if (fwEvadeHeading.sqrMagnitude < 0.01f) fwEvadeHeading = flatForward;
                    Vector3 side = Vector3.Cross(Vector3.up, fwEvadeHeading.normalized) * fwSideSign;
                    // The climbing evasion goes mostly forward and up. The flat evasion trades
                    // height for a 68 m sideways break.
                    fwWaypoint = fwEvadeWithClimb
                        ? Center + fwEvadeHeading * 85f + side * 24f + Vector3.up * 70f
                        : Center + fwEvadeHeading * 52f + side * 68f + Vector3.up * 14f;
                }
            }

            if (fwPhase == FwPhase.Exit || fwPhase == FwPhase.Evasive)
            {
                // While a same-team supporter within 250 m is active, Exit and Evasive steer
                // toward a point 45 m ahead of it. This blend overrides the phase waypoint, and
                // the result stays mostly level.
                if (fwSupportedBy != null && fwSupportedBy.Alive && fwSupportedBy.unit.Team == unit.Team
                    && Time.time < fwSupportedUntil && Vector3.Distance(Center, fwSupportedBy.Center) < 250f)
                {
                    Vector3 escortSide = Vector3.ProjectOnPlane(
                        fwSupportedBy.Center + fwSupportedBy.Forward * 45f - Center, Vector3.up).normalized;
                    Vector3 weaveSide = Vector3.Cross(Vector3.up, escortSide) * fwSideSign;
                    Vector3 escortHeading = (flatForward * 0.65f + escortSide * 0.7f + weaveSide * 0.4f).normalized;
                    fwWaypoint = Center + escortHeading * 100f + Vector3.up * 8f;
                }
            }

            // The desired height is kept between floor+4 and ceiling-3, whatever the waypoint
            // asks.
            float desiredY = Mathf.Clamp(fwWaypoint.y, localMinimumAltitude + 4f, localCeiling - 3f);
            Vector3 rawDesired = fwWaypoint - Center + AvoidAntiAir();

            // Steer toward the clear detour suggested by predictive avoidance.
            Vector3 cooldownFixedIntent = PredictiveAvoidance(false);
            if (cooldownFixedIntent.sqrMagnitude > 0.0001f)
                rawDesired += Vector3.ClampMagnitude(cooldownFixedIntent, 1f) * 35f;

            if (fwPhase == FwPhase.Attack && target != null && target.Alive)
            {
                Vector3 lead = target.Center - (Center + Forward * 4.7f);
                float leadDist = lead.magnitude;
                // The aim override applies only when the lead point is 23–137 m away and within
                // about 68° of the nose (dot above 0.38). Otherwise the Attack waypoint from above
                // is used.
                if (leadDist >= 23f && leadDist <= 137f
                    && Vector3.Dot(Forward, lead.normalized) > 0.38f)
                {
                    // Lead time is 0.09 s at or beyond MaxFireDistance and shrinks to 0.035 s once
                    // the target is 85 m or more inside it.
                    float t = Mathf.Lerp(0.09f, 0.035f, Mathf.Clamp01((MaxFireDistance - leadDist) / 85f));
                    // Once the bow gun already has the target, stop
                    // chasing a future point and steer at the target itself.
                    Vector3 fixedAim = HasFighterShot() ? target.Center : FwPredictedTargetPoint(t);
                    rawDesired = fixedAim - (Center + Forward * 4.7f) + AvoidAntiAir();
                    if (cooldownFixedIntent.sqrMagnitude > 0.0001f)
                        rawDesired += Vector3.ClampMagnitude(cooldownFixedIntent, 1f) * 24f;
                    desiredY = Mathf.Clamp(fixedAim.y, localMinimumAltitude + 4f, localCeiling - 3f);
                }
            }

            if (fwRecoveryRollActive && fwPhase == FwPhase.PullUp)
            {
                float rollProgress = Mathf.Clamp01((Time.time - fwRecoveryRollStartedAt) / FwRecoveryRollSeconds);
                Vector3 recoverySide = Vector3.Cross(Vector3.up, flatForward) * fwRecoveryRollSign;
                // The recovery roll adds a sideways push that is zero at the start and end of the
                // roll and peaks at 16 m halfway through.
                rawDesired += recoverySide * (16f * Mathf.Sin(rollProgress * Mathf.PI));
            }

            Vector3 desiredPlanar = Vector3.ProjectOnPlane(rawDesired, Vector3.up);
            // When the aim is almost straight up or down, a 45 m forward heading is used so the
            // planar direction never vanishes.
            if (desiredPlanar.sqrMagnitude < 1f) desiredPlanar = flatForward * 45f;

            float desiredPitchProfile;
            if (fwPhase == FwPhase.Setup || fwPhase == FwPhase.Climb)
            {
                // With a target, the climb pitch scales with planar distance. For example, 60 m
                // planar in Climb with no fade gives 64.8. It fades to zero within 20 m of the
                // ceiling, and in Climb also within 20 m of the goal. Within 3 m of the goal it is
                // capped at 4.
                if (target != null && target.Alive)
                {
                    float climbHeadroom = Mathf.Max(0f, localCeiling - 4f - Center.y);
                    float climbIntent = fwPhase == FwPhase.Climb
                        ? 1.08f : 0.65f;
                    float climbFade = Mathf.Clamp01(climbHeadroom / 20f);
                    if (fwPhase == FwPhase.Climb)
                        climbFade = Mathf.Min(climbFade, Mathf.Clamp01((desiredY - Center.y) / 20f));
                    desiredPitchProfile = desiredPlanar.magnitude * climbIntent * climbFade;
                    if (Center.y >= desiredY - 3f)
                        desiredPitchProfile = Mathf.Min(desiredPitchProfile, 4f);
                }
                else
                {
                    // Otherwise the pitch is 2.7 per metre of height error, limited to ±45. Below
                    // floor+5 it is forced to climb by at least 20.
                    desiredPitchProfile = Mathf.Clamp((desiredY - Center.y) * 2.7f, -45f, 45f);
                    if (Center.y < localMinimumAltitude + 5f)
                        desiredPitchProfile = Mathf.Max(desiredPitchProfile, 20f);
                }
            }
            else if (fwPhase == FwPhase.PullUp)
            {
                float climbHeadroom = Mathf.Clamp01((localCeiling - 4f - Center.y) / 20f);
                // The pull-up pitch is 1.42 times the planar distance and fades to zero within 20
                // m of the ceiling.
                desiredPitchProfile = desiredPlanar.magnitude * 1.42f * climbHeadroom;
            }
            else
            {
                desiredPitchProfile = Mathf.Clamp((desiredY - Center.y) * 2.7f, -45f, 45f);
                if (Center.y < localMinimumAltitude + 5f)
                    desiredPitchProfile = Mathf.Max(desiredPitchProfile, 20f);
            }

            // The vertical part is limited to this multiple of the planar distance, which caps the
            // climb or dive angle. Setup 0.75 allows about 37°, Climb 1.16 about 49°, PullUp 1.48
            // about 56°, Attack 1.10 about 48°, and the others 0.8 about 39°.
            float pitchIntent = desiredPlanar.magnitude * (fwPhase == FwPhase.Setup ? 0.75f
                : fwPhase == FwPhase.Climb ? 1.16f
                : fwPhase == FwPhase.PullUp ? 1.48f
                : fwPhase == FwPhase.Attack ? 1.10f
                : 0.8f);
            rawDesired = desiredPlanar + Vector3.up * Mathf.Clamp(desiredPitchProfile, -pitchIntent, pitchIntent);
            if (rawDesired.sqrMagnitude < 0.01f) rawDesired = Forward;
            rawDesired = ApplyHitReaction328(rawDesired);

            Vector3 previousForward = Forward;
            Quaternion desiredRotation = Quaternion.LookRotation(rawDesired.normalized, Vector3.up);
            // Cross(...).y is the sine of the turn offset, signed by side. A 30° offset gives 0.5
            // and a bank goal of -24°. The goal is clamped to ±52° and approached at 140° per
            // second.
            float yawForBank = Vector3.Cross(Forward, rawDesired.normalized).y;
            bank = Mathf.MoveTowards(bank, Mathf.Clamp(-yawForBank * 48f, -52f, 52f), 140f * dt);
            // The nose turns toward the desired direction by at most
            // FighterTurnAuthority(FwEffectiveTurnRate()) degrees per second.
            flightRotation = Quaternion.RotateTowards(flightRotation, desiredRotation,
                FighterTurnAuthority(FwEffectiveTurnRate()) * dt);
            // The angle between Forward read before and after the rotation update, divided by dt,
            // is passed to the speed physics as the turn rate in degrees per second.
            float physicsYawAfter = Vector3.Angle(previousForward, Forward) / dt;
            // Dive braking holds only in an armed attack while more than 10 m above the target,
            // within 155 m and nosing down.
            fwDiveBraking = fwPhase == FwPhase.Attack && fwDivePassArmed && target != null && target.Alive
                && Center.y > target.Center.y + 10f
                && Vector3.Distance(Center, target.Center) < 155f && Forward.y < -0.08f;
            // Shortly after a loop, the attack speed is 65 instead of FwDiveSpeed. Evasive uses
            // the same cruise speed as every other remaining phase.
            float speedProfile = fwDiveBraking ? FwDiveBrakeSpeed
                : fwPhase == FwPhase.Attack ? (Time.time < fwPostLoopDiveUntil ? 65f : FwDiveSpeed)
                : fwPhase == FwPhase.PullUp ? 53f
                : fwPhase == FwPhase.Exit || fwPhase == FwPhase.Extend ? 54f
                : fwPhase == FwPhase.Evasive ? FwCruiseSpeed
                : FwCruiseSpeed;

            ApplyFighterSpeedPhysics(speedProfile, dt, physicsYawAfter, Forward.y);
            // Braking then sheds extra speed at FwDiveBrakeDeceleration but never drops below
            // FwDiveBrakeSpeed.
            if (fwDiveBraking && speed > FwDiveBrakeSpeed)
                speed = Mathf.Max(FwDiveBrakeSpeed, speed - FwDiveBrakeDeceleration * dt);

            flightPosition += Forward * EffectiveTravelSpeed * dt;
            // The floor and ceiling are measured again at the new position, and the height is
            // clamped hard. This keeps the aircraft out of rising ground even when the steering
            // falls short.
            float forwardGround = GroundHeightAt(flightPosition, home.y);
            float forwardFloor = Mathf.Max(home.y, forwardGround) + MinimumFlightHeight;
            float forwardCeiling = FwCeiling(forwardGround, forwardFloor);
            flightPosition.y = Mathf.Clamp(flightPosition.y, forwardFloor, forwardCeiling);
            transform.SetPositionAndRotation(flightPosition, flightRotation);

            // Visual recovery roll.
            float visualRoll = 0f;
            if (fwRecoveryRollActive)
            {
                float t = Mathf.Clamp01((Time.time - fwRecoveryRollStartedAt) / FwRecoveryRollSeconds);
                // Smoothstep eases the full 360° roll in and out over FwRecoveryRollSeconds.
                float smooth = t * t * (3f - 2f * t);
                visualRoll = fwRecoveryRollSign * 360f * smooth;
            }

            // Bank and recovery roll are applied only to the model's local roll, so the flight
            // rotation used for steering stays unrolled.
            model.transform.localRotation = Quaternion.Euler(0f, 0f, bank + visualRoll);
            SeparateOverlappingPlanes();
        }
        // Hard ground-mode veto. Allied air does not veto ground-strafe mode;
        // living hostile aircraft anywhere do. Unit lists are cached.
        private static void RefreshStrafeUnitCache135()
        {
            // Rescans every 0.55 s. The second test also rescans when the stored time is more than
            // 1 s ahead of now. The schedule never sets such a value, so a clock that has gone
            // back triggers a rescan.
            if (Time.time >= strafeUnitScanAt135 || Time.time < strafeUnitScanAt135 - 1f)
            {
                // FindObjectsOfType searches the whole scene, so its result is kept in a static
                // array shared by every instance between rescans.
                strafeUnits135 = FindObjectsOfType<Unit>();
                strafeUnitScanAt135 = Time.time + 0.55f;
            }
        }

        /// <summary>
        /// Returns true at the first living enemy aircraft it finds. It checks the list of fighters
        /// of this class first, then the cached scene units, where
        /// MelsavelGroundTargeting.IsAircraft decides.
        /// </summary>
        private bool EnemyAircraftAnywhere135()
        {
            foreach (MelsavelFighterAI other in Fighters)
            {
                // A null unit on either side means the team comparison is skipped rather than
                // treated as hostile.
                if (other != null && other != this && other.Alive && other.unit != null && unit != null && other.unit.Team != unit.Team)
                {
                    LogAirBlock139(other.unit);
                    return true;
                }
            }
            RefreshStrafeUnitCache135();
            for (int i = 0; i < strafeUnits135.Length; i++)
            {
                Unit other = strafeUnits135[i];
                // Missing, dead, self and same-team units are skipped before the aircraft test.
                if (other == null || other == unit || other.data == null || other.data.Dead || other.Team == unit.Team) continue;
                if (MelsavelGroundTargeting.IsAircraft(other))
                {
                    LogAirBlock139(other);
                    return true;
                }
            }
            return false;
        }

        private void LogAirBlock139(Unit enemy)
        {
            // The block message is throttled to once every 7 s.
            if (Time.time < strafeNextAirBlockLog139) return;
            strafeNextAirBlockLog139 = Time.time + 7f;
            // When the blueprint or entity is missing, the message uses a generic name.
            string enemyName = enemy != null && enemy.unitBlueprint != null && enemy.unitBlueprint.Entity != null
                ? enemy.unitBlueprint.Entity.Name : "unknown aircraft";
            Debug.Log("[MelsavelStrafe-v139] ground mode BLOCKED by living enemy aircraft: " + enemyName);
        }


    }
}
