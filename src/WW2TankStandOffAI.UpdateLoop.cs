/*
 * Per-frame driving logic for a tank AI component. Update first decides whether this component
 * drives the hull this frame and refreshes the target. It then runs a fixed order of layers (range
 * holds, stall backout, global route ticks, wall recovery, making space for allies, prolonged-wait
 * recovery) before picking a drive direction. The StuG III takes its own branch, steered by its
 * cannon's fire status, while other kinds follow waypoints, replan when the enemy moves far, and
 * probe the straight lane before falling back to planners, side detours or waiting. TrySideDetour
 * scores points beside the hull and stores the winner as a one-point route in the shared
 * waypoints, waypointIndex and lastPlanTime state. The remaining helpers damp sideways drift and
 * lock or restore the rigidbody X/Z freeze used while parked for a shot.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Components;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Replaces the route with a single side point when it returns true; TryCompactDetour244 or
        /// TryBuildingSkirt0931276 can also claim success. Candidates are built from the fixed
        /// angle list, first turned toward turnPreference and then mirrored, so up to ten points
        /// are scored. The lowest score wins.
        /// </summary>
        private bool TrySideDetour(Vector3 towardTarget)
        {
            // A target direction with squared length under 0.01 (length under 0.1) has no usable
            // heading to rotate, so no detour is tried.
            if (anchor == null || enemy == null || towardTarget.sqrMagnitude < 0.01f)
            {
                return false;
            }

            float best = float.PositiveInfinity;
            // Vector3.zero doubles as the "no candidate chosen" marker checked after the loop.
            Vector3 bestPoint = Vector3.zero;
            bool bestOpening = false;
            // A compact detour, when it works, is preferred and skips all side-point scoring.
            if (TryCompactDetour244(towardTarget)) return true;
            float[] angles = { 90f, 75f, 105f, 60f, 120f };
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 uses the preferred turn sign and pass 1 the opposite one; the opposite
                // side pays 3 extra in the score below.
                int turn = pass == 0 ? turnPreference : -turnPreference;
                foreach (float angle in angles)
                {
                    // Rotates the target direction about the vertical axis. With turn 1 and angle
                    // 90, a target straight along +Z gives a candidate along +X. The point sits
                    // 11.5 times that direction away from the anchor.
                    Vector3 dir = Horizontal(Quaternion.Euler(0f, turn * angle, 0f) * towardTarget);
                    Vector3 point = anchor.position + dir * 11.5f;
                    // Rejects candidates whose link from the anchor crosses a known blocked return
                    // lane.
                    if (CrossesBlockedReturn243(anchor.position, point)) continue;
                    Vector3 forward = Horizontal(anchor.forward);
                    // A candidate more than 5 degrees off the current hull heading is kept only if
                    // the planned yaw sweep toward it passes with a 0.55 margin.
                    if (Vector3.Angle(forward, dir) > 5f &&
                        !PlannedYawSweepWithMargin0931282(anchor.position, forward, dir, .55f))
                    {
                        continue;
                    }

                    // Skips points and directions that have repeatedly failed before.
                    if (RepeatedFailedRoute0931(point, dir)) continue;
                    // Both the corridor and the hull link to the point must be clear. Otherwise
                    // the candidate is dropped without a score.
                    if (!CorridorClear(anchor.position, point, true) ||
                        !HullLinkClear(anchor.position, point))
                    {
                        continue;
                    }

                    Vector3 targetDir = Horizontal(enemy.position - point);
                    // True when the 7-unit lane from the candidate toward the enemy is not clear.
                    // Such candidates cost 18 more.
                    bool points = targetDir.sqrMagnitude > .01f &&
                                  !CorridorClear(point, point + targetDir * 7f, false);
                    // Cost is the remaining flat distance to the enemy plus penalties. For
                    // example, a point 30 from the enemy at angle 75 on the preferred side, with a
                    // blocked 7-unit lane and no other costs, scores 30 + 18 + 15 × 0.35 = 53.25,
                    // plus the wall-room term.
                    float score = FlatDistance(point, enemy.position) +
                                  WallProximityCost233(11.5f, ShortcutKeepsWallRoom233(
                                      anchor.position, point)) +
                                  (points ? 18f : 0f) +
                                  FailurePenalty(point, dir) * 2f +
                                  FriendlyNodePenalty(point) +
                                  PredictWaypointRisk09312(point, dir) +
                                  Mathf.Abs(angle - 90f) * .35f +
                                  (turn == turnPreference ? 0f : 3f);
                    // StuG candidates are pushed toward standoff range. With a range of 40 and a
                    // point 30 from the enemy, the first term adds (40 − 5 − 30) × 4.2 = 21.
                    if (Kind == WW2TankKind.StuGIII)
                    {
                        float toPlayer = FlatDistance(point, enemy.position);
                        score += Mathf.Max(0f, MelsavelTankRanges.ForVehicle(Kind, unit as Unit) - 5f - toPlayer) * 4.2f;
                        // A candidate with a fire lane gets a bonus of 32. Without one, being
                        // closer than range − 1 costs 26 more.
                        if (StuGCandidateFireLane093122(point)) score -= 32f;
                        else if (toPlayer < MelsavelTankRanges.ForVehicle(Kind, unit as Unit) - 1f) score += 26f;
                    }

                    // A strict less-than keeps the earlier candidate on ties, so the preferred
                    // side and the earlier angles in the list win equal scores.
                    if (score < best)
                    {
                        best = score;
                        bestPoint = point;
                        bestOpening = points;
                    }
                }
            }

            // When nothing was found, or the best point's own lane to the enemy is blocked, a
            // building skirt route is tried first and wins if it succeeds.
            if ((bestPoint == Vector3.zero || bestOpening) && TryBuildingSkirt0931276(towardTarget))
            {
                return true;
            }

            // No side point and no skirt route: leaves the existing route untouched.
            if (bestPoint == Vector3.zero)
            {
                return false;
            }

            // The route becomes exactly one waypoint.
            waypoints.Clear();
            waypoints.Add(bestPoint);
            waypointIndex = 0;
            // Recording the enemy position here makes Update's replan-distance checks measure
            // enemy movement from this plan.
            lastTargetPosition = enemy.position;
            lastPlanTime = Time.time;
            // For tanks other than the StuG, the new side point replaces any tactical waypoint
            // that was active.
            if (Kind != WW2TankKind.StuGIII)
            {
                tacticalWaypointActive0931217 = false;
                tacticalStatus0931217 = "existing side detour";
            }
            return true;
        }

        /// <summary>
        /// True only during the Battle phase while the component is enabled and alive, has an
        /// anchor and a non-kinematic body, and is not player-controlled. The tank must also be a
        /// StuG or have the movement hooks enabled.
        /// </summary>
        internal bool OwnsNavigation243()
        {
            // The StuG always participates in the shared route, wall, traffic
            // and combat-pivot pipeline, whatever the movement hooks say.
            if ((MelsavelTankMovementHooks.Enabled || Kind == WW2TankKind.StuGIII) &&
                MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle && isActiveAndEnabled && !dead &&
                anchor != null && body != null && !body.isKinematic &&
                !IsUnderPlayerControl232())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns every navigation layer to a neutral state: traffic pairing, pivot probes, global
        /// route, pre-wall maneuver, range holds, StuG hold flags, recovery and the route itself.
        /// Most timers go to 0 so the next check can run at once.
        /// </summary>
        private void ResetNavigationOwnership243()
        {
            ClearTrafficPair265();
            pivotProbeUntil251 = 0f;
            InvalidateGroundSample265();
            ResetMotorObservation265();
            CancelGlobalRoute121(true);
            CancelPreWallManeuver0931239();
            recoveryActive = escapingWall = false;
            turnStageActive0931300 = false;
            holdingForShot = false;
            rangeHoldUnit288 = null;
            ResetPanzerIIMobile290();
            nextRangeRoster288 = 0f;
            // Negative infinity and the -1 values below mark "no time recorded yet" rather than a
            // real timestamp.
            rangeHoldLastOpen312 = float.NegativeInfinity;
            rangeHoldBlocker312 = null;
            rangeHoldLogged288 = false;
            rangeHoldAvailable289 = false;
            rangeHoldStaticBlocked289 = stugSceneBlocked289 = false;
            rangeHoldSceneBlockedSince289 = -1f;
            nextStuGSceneProbe289 = 0f;
            stugSceneUnit289 = null;
            stugHoldingPosition = false;
            stugStandOffReached0931210 = false;
            forwardBlocked = turningLaneBlocked0935 = trafficBacking228 = false;
            trafficBlocker = spaceRequester243 = null;
            trafficPassUntil = trafficPassFriendId = 0;
            spaceRequestUntil243 = 0f;
            trafficYieldSince = -1f;
            trafficStatus = "clear";
            // Chained assignment zeroes all four traffic timers in one statement.
            nextTrafficPassTry = trafficNextFallback = nextTrafficMakeRoom0934 =
                nextSpaceResponse243 = 0f;
            ai179GlobalPlanPending = false;
            ai179SampleValid = false;
            ResetMeasuredStall368(false);
            nextMeasuredBackout332 = 0f;
            nextMeasuredRearCheck332 = 0f;
            nextHullRefresh340 = 0f;
            verifiedExitDirection340 = Vector3.zero;
            plannerWindowUntil242 = escapeRetryAt = nextWaitRecovery243 = 0f;
            nextContactRetry299 = 0f;
            nextProbe = nextStuGNavProbe = nextAllowedPlanTime = nextTargetScan = 0f;
            // -10 puts the last plan well outside Update's 1.25-second planning gap, so planning
            // can run immediately.
            lastPlanTime = -10f;
            waypoints.Clear();
            waypointIndex = 0;
            // Ends in Advance mode, the mode Update treats as ordinary driving.
            SetMode(DriveMode.Advance);
            ResetNavigationTest195();
        }

        /// <summary>
        /// Runs the navigation layers in priority order. Any layer that returns ends the frame, so
        /// the order decides which behaviour wins when several apply.
        /// </summary>
        private void Update()
        {
            var own = unit as Unit;
            // A possessed or player-controlled unit only has its stall measurement reset. No
            // target or navigation work runs.
            if (MelsavelPossession424.Owns(own) || IsUnderPlayerControl232())
            {
                ResetMeasuredStall368(false);
                return;
            }
            // A destroyed enemy is no longer a valid objective. Drop it
            // immediately, but rate-limit the map-wide replacement scan.
            bool targetLost = hasTarget && enemy == null;
            // enemy == null while hasTarget is still set means the target object was destroyed.
            // That case forces an immediate refresh, and the target-choice timer is cleared;
            // otherwise scans run at most every 0.25 seconds.
            if (targetLost || Time.time >= nextTargetScan)
            {
                if (targetLost) nextTargetChoice0931218 = 0f;
                nextTargetScan = Time.time + 0.25f;
                RefreshTarget();
            }
            // Reapplied every frame after the target refresh so the native targeting follows the
            // current ground target.
            MelsavelGroundTargeting.OverrideNativeTarget(unit as Unit, groundTargetUnit);
            // When ownership sync reports false, nothing below runs this frame.
            if (!SyncNavigationOwnership243()) return;
            // Optional sandbox only. It runs after ownership is known
            // but before any native navigation, pivot, wall or combat layer.
            if (NavigationTest195) SampleNavigationTest195();

            if (Kind != WW2TankKind.StuGIII)
            {
                // Non-StuG tanks: if the arcade hold applies at game range, the tank holds facing
                // the enemy. Otherwise the range hold is reported off and any clear-shot hold is
                // released before driving continues.
                if (ApplyPanzerIIArcadeHold290(CanHoldAtGameRange288()))
                {
                    ReportRangeHold288(true);
                    EnterClearShotHold(Horizontal(enemy.position - anchor.position));
                    return;
                }
                ReportRangeHold288(false);
                ExitClearShotHold();
            }
            else if (hasTarget && enemy != null && !NavigationOwnsHull251() &&
                     mode != DriveMode.Hold && groundTargetUnit != null &&
                     FlatDistance(anchor.position, enemy.position) <=
                         MelsavelTankRanges.ForVehicle(Kind, unit as Unit) + 2f)
            {
                // This StuG check applies only within range + 2 of the enemy, while navigation
                // does not own the hull and the tank is not already holding. The visual component
                // is fetched once and cached; READY TO FIRE marks stand-off reached and holds at
                // once.
                if (cannonVisual094 == null) cannonVisual094 = GetComponent<WW2TankVisual>();
                if (cannonVisual094 != null &&
                    cannonVisual094.GetStuGFireStatus(groundTargetUnit) == "READY TO FIRE")
                {
                    stugStandOffReached0931210 = true;
                    EnterClearShotHold(Horizontal(enemy.position - anchor.position));
                    return;
                }
            }

            // The settled-hull refresh runs before the stall backout so the backout sees this
            // frame's hull state.
            RefreshSettledHull340();
            // A measured stall backout takes priority over every route layer below.
            if (TryMeasuredStallBackout332()) return;
            // A pending global plan is dropped when there is no target, the battle is not running,
            // or global routing is switched off. It starts only when no recovery, pre-wall or
            // turn-stage maneuver is running and both retry timers have passed; otherwise it stays
            // pending for a later frame.
            if (ai179GlobalPlanPending)
            {
                if (!hasTarget || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle ||
                    !GlobalRouteTest121 || !AdvancedNavigationEnabled)
                {
                    ai179GlobalPlanPending = false;
                }
                else if (!recoveryActive && !preWallBacking0931239 && !preWallTurning0931238 &&
                         !turnStageActive0931300 && Time.time >= globalRetryAt121 &&
                         Time.time >= nextGlobalSearchStart121)
                {
                    ai179GlobalPlanPending = false;
                    StartGlobalRoute121();
                }
            }
            // The global route advances only while none of these maneuvers or a shot hold is in
            // progress.
            if (!recoveryActive && !holdingForShot && !preWallBacking0931239 &&
                !preWallTurning0931238 && !turnStageActive0931300)
            {
                TickGlobalRoute121();
            }

            // Wall recovery, when active, owns the frame.
            if (UpdateWallRecovery()) return;
            // Answers an ally's request for space only when this tank is not holding for a shot
            // and navigation is not steering the hull.
            if (!NavigationOwnsHull251() && !holdingForShot && hasTarget && enemy != null && spaceRequester243 != null &&
                TryMakeSpace243(Horizontal(anchor.forward)))
            {
                return;
            }

            // Triggers after at least 3.5 seconds in WaitPath with horizontal squared speed under
            // 0.4 (about 0.63 units per second). It retries at most every 2 seconds.
            if (mode == DriveMode.WaitPath && !holdingForShot && hasTarget && enemy != null &&
                Time.time >= plannerWindowUntil242 && Time.time >= nextWaitRecovery243 &&
                Time.time - pathWaitStarted >= 3.5f &&
                new Vector2(body.velocity.x, body.velocity.z).sqrMagnitude < .4f)
            {
                nextWaitRecovery243 = Time.time + 2f;
                // Recovery options run in order: compact detour toward the enemy, corner route,
                // then a verified deadlock exit. The first success ends the frame.
                if (TryCompactDetour244(Horizontal(enemy.position - anchor.position)) ||
                    TryCornerRoute242() || TryVerifiedDeadlockExit192(
                        "v331 prolonged path wait", false, false))
                {
                    return;
                }
                // If all of them fail, the tank asks an ally behind it for 3.5 units of rear space
                // and traces its state.
                AskAllyForRearSpace243(-Horizontal(anchor.forward), 3.5f);
                TraceNavigation243("WAIT pos=" + anchor.position.ToString("F1") +
                    " global=" + globalStatus121 +
                    " motor=" + unifiedMotorState09310 +
                    " next=" + lastRejectedAction0931235 + "/" + lastRejectedReason0931235 +
                    " collider=" + lastHullBlocker150 +
                    " [v263] body=" + body.name +
                    " constraints=" + body.constraints.ToString() +
                    " sleeping=" + body.IsSleeping().ToString() +
                    " kinematic=" + body.isKinematic.ToString());
            }

            // While an escape retry delay is pending, throttle is cut and nothing else runs.
            if (Time.time < escapeRetryAt)
            {
                currentThrottle = 0f;
                return;
            }
            // Pre-wall backing or turning and the turn stage keep zero throttle from this loop.
            if (preWallBacking0931239 || preWallTurning0931238 || turnStageActive0931300)
            {
                currentThrottle = 0f;
                return;
            }
            // StuG branch. Every path through it returns, so the generic driving below never runs
            // for a StuG. Throttle starts at zero each frame.
            if (Kind == WW2TankKind.StuGIII)
            {
                // Every earlier StuG branch returns first. Only a usable StuG
                // reaches the drive code below; the movement hooks setting does
                // not stop it.
                currentThrottle = 0f;
                // Without a battle, a target or an anchor, the StuG holds with cleared statuses
                // and route. The progress sample is taken from the transform when there is no
                // anchor.
                if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || !hasTarget || enemy == null || anchor == null)
                {
                    ExitClearShotHold();
                    mode = DriveMode.Hold;
                    stugFireStatus = "NO TARGET";
                    stugAmmoStatus = "NONE";
                    desiredDirection = Vector3.zero;
                    waypoints.Clear();
                    waypointIndex = 0;
                    lastPosition = anchor != null ? anchor.position : transform.position;
                    lastSample = Time.time;
                    noProgress = 0f;
                    return;
                }

                float stugDistance = FlatDistance(anchor.position, enemy.position);
                Vector3 stugToEnemy = Horizontal(enemy.position - anchor.position);
                WW2TankVisual stugVisual = ((Unit)unit).GetComponent<WW2TankVisual>();
                // Hysteresis for the stand-off flag: it is set inside muzzle range with a 1.25
                // margin and cleared only when not even inside the 0.35 margin. Between the two
                // margins it keeps its previous value.
                if (stugVisual != null && stugVisual.IsStuGInMuzzleRange208(groundTargetUnit, 1.25f))
                {
                    stugStandOffReached0931210 = true;
                }
                else if (stugVisual == null || !stugVisual.IsStuGInMuzzleRange208(groundTargetUnit, .35f))
                {
                    stugStandOffReached0931210 = false;
                }
                // Line of sight is sampled at most every 0.22 seconds. obstructedTarget keeps the
                // last result in between.
                if (Time.time >= nextLineOfSight)
                {
                    nextLineOfSight = Time.time + .22f;
                    obstructedTarget = !HasSight(anchor.position, enemy.position);
                }

                // WAITING FOR MODEL is used when no visual component exists. The blocker note is
                // then empty.
                WW2TankVisual stugFireDecision = ((Unit)unit).GetComponent<WW2TankVisual>();
                stugFireStatus = stugFireDecision != null
                    ? stugFireDecision.GetStuGFireStatus(groundTargetUnit)
                    : "WAITING FOR MODEL";
                stugBlockerNote0931211 = stugFireDecision != null
                    ? stugFireDecision.StuGBlockerNote0931211 : "";
                // While navigation owns the hull, that status overrides the cannon's own report.
                if (NavigationOwnsHull251()) stugFireStatus = "FOLLOWING EXIT";
                // TURNING HULL is downgraded to PIVOT BLOCKED when the combat pivot toward the
                // drive bearing is not clear.
                if (stugFireStatus == "TURNING HULL" && stugFireDecision != null &&
                    !CombatPivotClear251(stugFireDecision.StuGDriveBearing250(
                        Horizontal(anchor.forward), groundTargetUnit)))
                {
                    stugFireStatus = "PIVOT BLOCKED";
                }
                // Any of these statuses means the current spot cannot fire, so the stand-off flag
                // is cleared.
                if (stugFireStatus == "PIVOT BLOCKED" || stugFireStatus == "FOLLOWING EXIT" ||
                    stugFireStatus == "OUT OF RANGE" || stugFireStatus == "CANNON BLOCKED" ||
                    stugFireStatus == "ELEVATION LIMIT")
                {
                    stugStandOffReached0931210 = false;
                }

                // A blocked cannon still holds when the gun is in muzzle range with no margin and
                // the scene check allows a hold. In that case the scene-probe state is kept for
                // later frames.
                if (stugFireStatus == "CANNON BLOCKED" && !NavigationOwnsHull251() &&
                    stugVisual != null && stugVisual.IsStuGInMuzzleRange208(groundTargetUnit, 0f) &&
                    StuGSceneAllowsHold289(groundTargetUnit))
                {
                    stugStandOffReached0931210 = true;
                    EnterClearShotHold(stugToEnemy);
                    lastPosition = anchor.position;
                    lastSample = Time.time;
                    return;
                }

                // Ready to fire: resets the range-scene hold and the StuG scene probe, then holds
                // facing the enemy.
                if (stugFireStatus == "READY TO FIRE")
                {
                    RangeSceneAllowsHold289(false, false);
                    stugSceneUnit289 = null;
                    nextStuGSceneProbe289 = 0f;
                    EnterClearShotHold(stugToEnemy);
                    lastPosition = anchor.position;
                    lastSample = Time.time;
                    return;
                }
                // Without a visual model, the StuG holds only when within range − 1 and the target
                // is in sight.
                if (stugFireStatus == "WAITING FOR MODEL" &&
                    stugDistance <= MelsavelTankRanges.ForVehicle(Kind, unit as Unit) - 1f &&
                    !obstructedTarget)
                {
                    EnterClearShotHold(stugToEnemy);
                    lastPosition = anchor.position;
                    lastSample = Time.time;
                    return;
                }
                // Scene-probe state survives only across consecutive CANNON BLOCKED frames.
                if (stugFireStatus != "CANNON BLOCKED")
                {
                    RangeSceneAllowsHold289(false, false);
                    stugSceneUnit289 = null;
                    nextStuGSceneProbe289 = 0f;
                }
                ExitClearShotHold();
                // These statuses mean the StuG only needs to rotate, so the route is cleared and
                // it turns toward the cannon's drive bearing. stugFireDecision cannot be null
                // here, since a missing component yields WAITING FOR MODEL.
                if (stugFireStatus == "TURNING HULL" || stugFireStatus == "AIMING GUN")
                {
                    desiredDirection = stugFireDecision.StuGDriveBearing250(
                        Horizontal(anchor.forward), groundTargetUnit);
                    waypoints.Clear();
                    waypointIndex = 0;
                    if (mode != DriveMode.Turn) SetMode(DriveMode.Turn);
                    lastPosition = anchor.position;
                    lastSample = Time.time;
                    return;
                }
                // Leaves Turn mode once aiming has finished, unless a recovery is running.
                if (mode == DriveMode.Turn && !recoveryActive) SetMode(DriveMode.Advance);

                // Once the StuG has reached its stand-off distance, suppress
                // path search and detours and hold facing the target.
                if (stugStandOffReached0931210 && !recoveryActive)
                {
                    stugStandOffFlankActive0931210 = false;
                    waypoints.Clear();
                    waypointIndex = 0;
                    desiredDirection = stugToEnemy;
                    if (mode != DriveMode.Hold) SetMode(DriveMode.Hold);
                    currentThrottle = 0f;
                    lastPosition = anchor.position;
                    lastSample = Time.time;
                    noProgress = 0f;
                    return;
                }

                // These statuses force planning below even when the straight corridor is clear.
                bool stugGunLaneBlocked = stugFireStatus == "PIVOT BLOCKED" ||
                                          stugFireStatus == "CANNON BLOCKED" ||
                                          stugFireStatus == "ELEVATION LIMIT";
                // Friendly traffic handling can claim the frame before any route work.
                if (UpdateFriendlyTraffic()) return;
                desiredDirection = stugToEnemy;
                // A route planned against a target that has since moved more than 20 units is
                // dropped.
                if (waypointIndex < waypoints.Count &&
                    FlatDistance(enemy.position, lastTargetPosition) > 20f)
                {
                    waypoints.Clear();
                    waypointIndex = 0;
                }
                AdvanceReachedWaypoints228();
                if (waypointIndex < waypoints.Count)
                {
                    desiredDirection = Horizontal(waypoints[waypointIndex] - anchor.position);
                    // The waypoint corridor is rechecked every 0.5 seconds. The planning check
                    // below shares this timer, so a frame that drops a blocked waypoint waits
                    // another 0.5 seconds before replanning.
                    if (Time.time >= nextStuGNavProbe)
                    {
                        nextStuGNavProbe = Time.time + .5f;
                        if (!CorridorClear(anchor.position, waypoints[waypointIndex], true) ||
                            !HullLinkClear(anchor.position, waypoints[waypointIndex]))
                        {
                            RememberFailedApproach("StuG waypoint blocked");
                            waypoints.Clear();
                            waypointIndex = 0;
                        }
                    }
                }
                if (waypointIndex >= waypoints.Count)
                {
                    waypoints.Clear();
                    waypointIndex = 0;
                    if (Time.time >= nextStuGNavProbe)
                    {
                        nextStuGNavProbe = Time.time + .5f;
                        // Plans when the 9-unit lane ahead is blocked, the target is out of sight,
                        // the gun lane is blocked, or a blocked return lane lies ahead. PlanPath
                        // is tried first, then a side detour.
                        if (!CorridorClear(anchor.position, anchor.position + stugToEnemy * 9f, true) ||
                            obstructedTarget || stugGunLaneBlocked || BlockedReturnLaneAhead0931227(anchor.position, stugToEnemy))
                        {
                            if (!PlanPath(stugToEnemy, stugDistance, obstructedTarget || stugGunLaneBlocked) &&
                                !TrySideDetour(stugToEnemy))
                            {
                                // The wait reason tells a failed search apart from a planner
                                // cooldown.
                                if (!planDeferred)
                                {
                                    WaitForPath("StuG: searching for hull-safe route");
                                    return;
                                }
                                WaitForPath("StuG planner cooldown");
                                return;
                            }
                            if (waypoints.Count > 0)
                                desiredDirection = Horizontal(waypoints[0] - anchor.position);
                        }
                        else
                        {
                            // Clear lane: drives straight at the enemy.
                            ResumePathDrive();
                        }
                    }
                }
                // ResumePathDrive runs unless the StuG is waiting with no route. Any mode other
                // than WaitPath is then forced to Advance.
                if (mode != DriveMode.WaitPath || waypointIndex < waypoints.Count) ResumePathDrive();
                if (mode != DriveMode.WaitPath)
                {
                    mode = DriveMode.Advance;
                }
                // Resetting the sample every frame keeps the StuG's no-progress counter at zero.
                lastPosition = anchor != null ? anchor.position : transform.position;
                lastSample = Time.time;
                noProgress = 0f;
                return;
            }

            // Generic tanks without movement hooks or a target drop the route and do not steer.
            if (!MelsavelTankMovementHooks.Enabled || !hasTarget || enemy == null || anchor == null)
            {
                waypoints.Clear();
                waypointIndex = 0;
                mode = DriveMode.Advance;
                lastPosition = anchor != null ? anchor.position : transform.position;
                lastSample = Time.time;
                noProgress = 0f;
                return;
            }

            Vector3 driveToEnemy = Horizontal(enemy.position - anchor.position);
            float enemyDistance = FlatDistance(anchor.position, enemy.position);
            // An enemy almost directly above or below gives no horizontal heading, so the frame
            // ends unchanged.
            if (driveToEnemy.sqrMagnitude < .001f)
            {
                return;
            }

            // Same 0.22-second sight throttle as the StuG branch.
            if (Time.time >= nextLineOfSight)
            {
                nextLineOfSight = Time.time + .22f;
                obstructedTarget = !HasSight(anchor.position, enemy.position);
            }

            if (UpdateFriendlyTraffic()) return;
            bool hadPath = waypointIndex < waypoints.Count;
            // While following a local route, escalation to a global route is considered. A trigger
            // also delays the next probe by 1.4 seconds.
            if (hadPath && !globalRouteActive121 && !globalSearching121 &&
                GlobalRouteTest121 && AdvancedNavigationEnabled &&
                Time.time >= nextGlobalEscalationProbe123)
            {
                // Triggers are: blocked ahead with the target hidden and no tactical waypoint,
                // blocked for at least 1.35 seconds, two or more repeats at the same spot, or a
                // wall hit within 1.6 seconds while the waypoint is over 4 units away.
                bool globalTrigger = (forwardBlocked && obstructedTarget && !tacticalWaypointActive0931217) ||
                                    blockedSeconds >= 1.35f || repeatedAtSpot077 >= 2 ||
                                    (Time.time - recentWallTime077 < 1.6f &&
                                     FlatDistance(anchor.position, waypoints[waypointIndex]) > 4f);
                if (globalTrigger)
                {
                    nextGlobalEscalationProbe123 = Time.time + 1.4f;
                    StartGlobalRoute121();
                }
            }
            // Hold without a shot hold is a stale mode, so driving resumes in Advance.
            if (mode == DriveMode.Hold && !holdingForShot) mode = DriveMode.Advance;
            if (hadPath)
            {
                // Replan distance is 19 by default, 48 on a global route, and 36 when the current
                // waypoint bears more than 70 degrees off the enemy. For example, an enemy that
                // moved 25 units while the waypoint is 80 degrees off keeps the route, since 25 <
                // 36.
                float replanMove = 19f;
                if (globalRouteActive121) replanMove = 48f;
                else if (waypointIndex < waypoints.Count)
                {
                    float intentionalTurn = Vector3.Angle(
                        driveToEnemy,
                        Horizontal(waypoints[waypointIndex] - anchor.position));
                    if (intentionalTurn > 70f) replanMove = 36f;
                }
                // Past the threshold, the global and tactical routes are abandoned and the route
                // is cleared. lastPlanTime is set to -10 so the planning gap does not delay a new
                // plan.
                if (FlatDistance(enemy.position, lastTargetPosition) > replanMove)
                {
                    if (globalRouteActive121) globalRouteActive121 = false;
                    if (tacticalWaypointActive0931217)
                    {
                        tacticalWaypointActive0931217 = false;
                        tacticalStatus0931217 = "target moved; reconsidering position";
                        nextTacticalSearch0931217 = Time.time + .5f;
                    }
                    waypoints.Clear();
                    waypointIndex = 0;
                    lastPlanTime = -10f;
                    hadPath = false;
                }
            }
            if (hadPath)
            {
                AdvanceReachedWaypoints228();
                hadPath = waypointIndex < waypoints.Count;
                // An early corner reroute, when it succeeds, supplies a new waypoint to drive
                // toward at once.
                if (hadPath && !globalRouteActive121 && TryEarlyCornerReroute0931219(driveToEnemy, enemyDistance))
                {
                    desiredDirection = Horizontal(waypoints[waypointIndex] - anchor.position);
                    ResumePathDrive();
                    return;
                }
                if (hadPath) SelectEarlyCornerExit0931238();
                // Reaching the tactical point triggers a lane check. && binds tighter than ||, so
                // the last term needs the gun in range without a current main-gun lane. A failing
                // spot is stored as rejected and the next search waits 1.4 seconds.
                if (!hadPath && tacticalWaypointActive0931217)
                {
                    tacticalWaypointActive0931217 = false;
                    tacticalStatus0931217 = "at chosen position; checking lane";
                    bool rangeMustMove0931217 = obstructedTarget || MuzzleBlocked094() ||
                        ActualGunInRange208(1.25f) && !HasCurrentMainGunLane0931254();
                    if (rangeMustMove0931217)
                    {
                        tacticalRejected0931217 = tacticalPoint0931217;
                        tacticalRejectedAt0931217 = Time.time;
                        nextTacticalSearch0931217 = Time.time + 1.4f;
                        tacticalStatus0931217 = "candidate blocked; choose new lane";
                    }
                }
                if (hadPath)
                {
                    desiredDirection = Horizontal(waypoints[waypointIndex] - anchor.position);
                    // Rechecks the waypoint corridor every 0.7 seconds. A blocked global route may
                    // retry no sooner than 1.5 seconds from now, and a blocked tactical point is
                    // rejected.
                    if (Time.time >= nextProbe)
                    {
                        nextProbe = Time.time + .7f;
                        if (!CorridorClear(anchor.position, waypoints[waypointIndex], true) ||
                            !HullLinkClear(anchor.position, waypoints[waypointIndex]))
                        {
                            RememberFailedApproach("waypoint corridor blocked");
                            if (globalRouteActive121)
                            {
                                globalRouteActive121 = false;
                                globalRetryAt121 = Mathf.Max(globalRetryAt121,
                                    Time.time + 1.5f);
                                globalStatus121 = "physical hull blocked route; replan";
                            }
                            if (tacticalWaypointActive0931217)
                            {
                                tacticalRejected0931217 = tacticalPoint0931217;
                                tacticalRejectedAt0931217 = Time.time;
                                tacticalWaypointActive0931217 = false;
                                tacticalStatus0931217 = "tactical path obstructed; A* fallback";
                            }
                            waypoints.Clear();
                            waypointIndex = 0;
                            lastPlanTime = -10f;
                            hadPath = false;
                        }
                    }
                }
                // Clears any leftover points so the planning block below starts from an empty
                // route.
                if (!hadPath)
                {
                    waypoints.Clear();
                    waypointIndex = 0;
                    lastPlanTime = -10f;
                }
            }

            if (!hadPath)
            {
                float range = MelsavelTankRanges.ForVehicle(Kind, unit as Unit);
                // Confirm with the current muzzle evidence before committing
                // to a detour.
                bool rangeMustMove0931217 = rangeHoldStaticBlocked289 || obstructedTarget || MuzzleBlocked094() ||
                    ActualGunInRange208(1.25f) && !HasCurrentMainGunLane0931254();
                bool backOut0931227 = BlockedReturnLaneAhead0931227(anchor.position, driveToEnemy);
                // Within range + 35 of the enemy, and with no blocked return lane ahead, a
                // tactical firing position is tried before any generic planning.
                if (!backOut0931227 && enemyDistance <= range + 35f &&
                    TryTacticalFiringPosition0931217(driveToEnemy, enemyDistance, rangeMustMove0931217))
                {
                    desiredDirection = Horizontal(waypoints[0] - anchor.position);
                    ResumePathDrive();
                    return;
                }
                desiredDirection = driveToEnemy;
                // Planning runs only 1.25 seconds after the last plan, or at once while waiting
                // for a path.
                if (Time.time - lastPlanTime >= 1.25f || mode == DriveMode.WaitPath)
                {
                    // Straight viability is probed every 0.35s.
                    if (Time.time >= nextProbe)
                    {
                        nextProbe = Time.time + .35f;
                        // The probe length is the enemy distance clamped to 6.2–15. An enemy 40
                        // away gives 15; an enemy 4 away gives 6.2, which probes past it.
                        float probeDistance = Mathf.Clamp(enemyDistance, 6.2f, 15f);
                        Vector3 probeEnd = anchor.position + driveToEnemy * probeDistance;
                        bool straightBlocked = !CorridorClear(anchor.position, probeEnd, true) ||
                            !HullLinkClear(anchor.position, probeEnd);
                        bool rangeMustMove = rangeMustMove0931217 && enemyDistance <= range + 35f;
                        bool repeatedCorner = KnownFailedCornerAhead0931219(driveToEnemy);
                        // The wall-room check runs only on a clear straight lane with advanced
                        // navigation on and all planning timers passed, at most every 4.5 seconds.
                        // It is true when the shortcut would not keep wall room.
                        bool wallRoom0931233 = !straightBlocked && AdvancedNavigationEnabled &&
                            Time.time >= nextWallRoomPlan233 && Time.time >= nextAllowedPlanTime &&
                            Time.time >= nextGlobalPlanTime;
                        if (wallRoom0931233)
                        {
                            nextWallRoomPlan233 = Time.time + 4.5f;
                            wallRoom0931233 = !ShortcutKeepsWallRoom233(anchor.position,
                                anchor.position + driveToEnemy * probeDistance);
                        }
                        // Any of these reasons means the tank leaves the straight lane instead of
                        // driving it.
                        if (straightBlocked || rangeMustMove || repeatedCorner || backOut0931227 || wallRoom0931233)
                        {
                            // A blocked straight lane tries the compact detour first.
                            if (straightBlocked && TryCompactDetour244(driveToEnemy)) return;
                            // A global route is requested before local planning for these reasons,
                            // and again if PlanPath fails.
                            if (straightBlocked || repeatedCorner || backOut0931227 || wallRoom0931233) StartGlobalRoute121();
                            if (!PlanPath(driveToEnemy, enemyDistance, obstructedTarget || rangeMustMove))
                            {
                                if (straightBlocked || repeatedCorner || backOut0931227 || wallRoom0931233) StartGlobalRoute121();
                                // While a map-scale search runs for a blocked lane, the tank waits
                                // rather than improvising.
                                if (globalSearching121 && straightBlocked && !recoveryActive)
                                {
                                    WaitForPath("v121 map-scale route search running");
                                    return;
                                }
                                // A side detour is tried only for a blocked lane, a known failed
                                // corner or a blocked return lane. A range-only reason does not
                                // qualify.
                                if ((straightBlocked || repeatedCorner || backOut0931227) &&
                                    TrySideDetour(driveToEnemy))
                                {
                                    desiredDirection = Horizontal(waypoints[0] - anchor.position);
                                    hadPath = true;
                                    ResumePathDrive();
                                    return;
                                }
                                // With a blocked return lane ahead and no bypass, the tank waits
                                // instead of driving back into it.
                                if (backOut0931227)
                                {
                                    TraceBlockedReturn0931227("same forward lane blocked; waiting for detour");
                                    WaitForPath(planDeferred ? "post-reverse planner cooldown" : "post-reverse: no safe bypass yet");
                                    return;
                                }
                                // With the lane open but range covered, throttle is cut while a
                                // covered detour is sought.
                                if (!straightBlocked && CoveredRange312())
                                {
                                    currentThrottle = 0f;
                                    tacticalStatus0931217 = "holding range; seeking covered detour";
                                    return;
                                }
                                // With the lane open, the tank drives straight. Stamping
                                // lastPlanTime delays the next check by 1.25 seconds.
                                if (!straightBlocked)
                                {
                                    lastPlanTime = Time.time;
                                    ResumePathDrive();
                                    tacticalStatus0931217 = "lane search failed; direct road clear";
                                    return;
                                }
                                // Outside planner cooldown, a short approach is the last resort.
                                // Its rejection leaves the tank waiting.
                                if (!planDeferred)
                                {
                                    if (!TryShortApproach243(driveToEnemy))
                                    {
                                        WaitForPath("local search exhausted; short drive rejected");
                                        return;
                                    }
                                }
                                else
                                {
                                    WaitForPath("planner cooldown");
                                }
                                return;
                            }
                            // PlanPath succeeded, so the tank steers toward its first waypoint.
                            desiredDirection = Horizontal(waypoints[0] - anchor.position);
                            hadPath = true;
                            ResumePathDrive();
                            return;
                        }
                        // No reason to deviate: the plan time is stamped and the tank drives the
                        // straight lane.
                        lastPlanTime = Time.time;
                        ResumePathDrive();
                    }
                }
            }
        }

        /// <summary>
        /// Nudges out sideways drift during ordinary Advance driving. The guards skip it during
        /// recovery, blocked lanes, recent wall contact, large heading error, unknown terrain or a
        /// friendly in the lane.
        /// </summary>
        private void ReduceSideSlip090(Vector3 facing, Vector3 flatVelocity, float headingError)
        {
            if (body == null || mode != DriveMode.Advance || !hasTarget ||
                recoveryActive || forwardBlocked || !terrainKnown ||
                Time.time < escapeRetryAt ||
                Time.time - recentWallTime077 < .8f ||
                Mathf.Abs(headingError) > DrivingAlignmentDegrees090 ||
                FriendlyInLane(facing, 6f, 0.65f) != null) return;

            // Drift is removed only when the tank is already established on the
            // route and travelling forward.
            if (Vector3.Dot(flatVelocity, facing) < 0.5f) return;
            // Cross(up, facing) is the flat right-hand direction of the facing, so lateralSpeed is
            // positive when drifting right.
            Vector3 lateral = Vector3.Cross(Vector3.up, facing).normalized;
            float lateralSpeed = Vector3.Dot(flatVelocity, lateral);
            // Drift under 0.2 is left alone.
            if (Mathf.Abs(lateralSpeed) < 0.2f) return;

            // Proportional correction with gain 1.8, clamped to 2 × fixedDeltaTime per call. With
            // drift 1.5 and fixedDeltaTime 0.02, −0.054 is clamped to −0.04.
            float force = Mathf.Clamp(
                -lateralSpeed * 1.8f * Time.fixedDeltaTime,
                -2.0f * Time.fixedDeltaTime,
                 2.0f * Time.fixedDeltaTime);
            body.AddForce(lateral * force, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Zeroes horizontal velocity and keeps vertical velocity, so gravity and landing still
        /// act.
        /// </summary>
        private void BrakeHorizontalMotion()
        {
            Vector3 velocity = body.velocity;
            body.velocity = new Vector3(0f, velocity.y, 0f);
        }

        /// <summary>
        /// Restores only the X/Z freeze bits saved when the hold began; other constraint bits keep
        /// their current values. The lock flag clears even when the body is gone.
        /// </summary>
        private void ReleaseFiringHoldXZ178()
        {
            if (!firingHoldXZLocked178) return;
            if (body != null)
            {
                body.constraints =
                    (body.constraints & ~(RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ)) |
                    (firingHoldOriginalXZ178 & (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ));
            }
            firingHoldXZLocked178 = false;
        }

        /// <summary>
        /// Writes at most one park log every 6 seconds per tank. The muzzle distance shows "?" when
        /// no actual gun distance is available.
        /// </summary>
        private void LogRangePark232()
        {
            if (Time.time < nextRangeParkLog232) return;
            nextRangeParkLog232 = Time.time + 6f;
            float dist;
            float enter;
            bool hasGun = TryActualMainGunDistance208(out dist, out enter);
            Debug.Log("[MelsavelRange232] " + Kind + "#" + GetInstanceID() +
                " parked X/Z | " + (rangeBrake232 ? "inward route stopped" : "clear shot") +
                " | muzzle=" + (hasGun ? dist.ToString("F1") : "?") +
                " / " + enter.ToString("F0") +
                " | nav distance=" + FlatDistance(anchor.position, enemy.position).ToString("F1") +
                " | gun target=" + (CurrentFiringHoldTarget0931259() != null ? CurrentFiringHoldTarget0931259().GetInstanceID().ToString() : "none") +
                " nav target=" + (groundTargetUnit != null ? groundTargetUnit.GetInstanceID().ToString() : "none") +
                " | native stride=" + (nativeStride232 != null) +
                " wheels=" + (nativeWheels232 != null));
        }

        /// <summary>
        /// Locks X/Z while holding for a shot or under the range brake. Any other state releases
        /// the lock.
        /// </summary>
        private void UpdateFiringHoldXZ178()
        {
            // The StuG is not parked by this X/Z hold.
            if (Kind == WW2TankKind.StuGIII) return;
            bool shouldLock = body != null && !body.isKinematic && anchor != null &&
                              MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle && !dead && !recoveryActive &&
                              hasTarget && enemy != null &&
                              ((mode == DriveMode.Hold && holdingForShot) || rangeBrake232);
            if (!shouldLock)
            {
                ReleaseFiringHoldXZ178();
                return;
            }

            // The constraints are saved only on the first locked frame, so later frames cannot
            // overwrite the saved bits with the frozen ones.
            if (!firingHoldXZLocked178)
            {
                firingHoldOriginalXZ178 = body.constraints;
                firingHoldXZLocked178 = true;
                LogRangePark232();
            }

            // The freeze and the horizontal brake are reapplied every locked frame.
            body.constraints |= RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            BrakeHorizontalMotion();
        }

        /// <summary>
        /// Same restore pattern as ReleaseFiringHoldXZ178, using the StuG's own saved bits and
        /// flag.
        /// </summary>
        private void ReleaseStuGParkingLock0931216()
        {
            if (!stugXZLocked0931216) return;
            if (body != null)
            {
                // Restore only X/Z; the other constraint bits keep their
                // current values.
                body.constraints =
                    (body.constraints & ~(RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ)) |
                    (stugOriginalXZConstraints0931216 & (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ));
            }
            stugXZLocked0931216 = false;
        }
    }
}
