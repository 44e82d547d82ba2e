/*
 * Drives a tank hull from physics code in place of the game's own movement stride. Each
 * FixedUpdate either turns player throttle and steer into a drive command, hands the hull back to
 * the native drive when navigation is not owned, or runs the safety watchers and then
 * ApplyUnifiedMotor09310. That method walks a fixed priority ladder (recovery, StuG parking,
 * holds, turns, wall and lane checks, then cruising) and sends exactly one labelled command per
 * step to UnifiedMotorApply09310. The stored label and requested speed are then read by
 * ObserveGameMotor265 and WatchZeroThrottleDeadlock179 in the same step. A Harmony prefix and
 * ModifySpeed keep the native stride from adding its own speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using Unity.Entities;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        // MOTOR is owned here every FixedUpdate. Native speed remains zero.
        private void ApplyUnifiedMotor09310()
        {
            // Each UnifiedMotorApply09310 call below passes a state label, travel vector, target
            // speed, acceleration and facing heading, then two flags; within this method the first
            // flag is true wherever the speed is zero.
            if (body == null || anchor == null) return;
            // Route-turn and turn-stage latches hold only while advancing on a live target;
            // leaving that state clears them, so a later advance starts with no stale turn
            // commitment.
            if (mode != DriveMode.Advance || recoveryActive || !hasTarget) { routeTurnCommitted0931281 = false; routeTurnWaypointIndex0931281 = -1; routeTurnAlignedSince0931281 = -1f; turnStageActive0931300 = false; wallPivot233 = false; }
            if (mode != DriveMode.Advance || recoveryActive || !hasTarget)
            {
                // A pre-wall back-off or turn cannot continue once the motor is in recovery,
                // another mode or without a target, so it is cancelled and the reason kept for
                // status.
                if (preWallBacking0931239 || preWallTurning0931238) { CancelPreWallManeuver0931239(); preWallStatus0931238 = "pre-turn cancelled: another motor state"; }
            }
            Vector3 forward = Horizontal(anchor.forward);
            // A hull pointing near vertical has no usable flat heading; no command is issued this
            // step.
            if (forward.sqrMagnitude < 0.01f) return;
            if (!hasTarget || enemy == null) { UnifiedMotorApply09310("NO TARGET", Vector3.zero, 0f, 0f, Vector3.zero, true, false); return; }
            if (recoveryActive)
            {
                // Contact relief runs only with a non-degenerate travel vector; otherwise recovery
                // falls through to the reverse, escape and pivot cases below.
                if (mode == DriveMode.ContactRelief && contactReliefTravel077.sqrMagnitude > 0.01f)
                {
                    if (cornerExitActive309)
                    {
                        // The corner exit drives only when the exit lane is clear, the hull faces
                        // within 4° of the exit heading and the yaw rate is at most 0.18 rad/s, so
                        // it does not set off while still swinging.
                        bool clear = cornerExitLaneClear309 && Vector3.Angle(forward, cornerExitFacing309) <= 4f && Mathf.Abs(body.angularVelocity.y) <= 0.18f;
                        // When not clear it pivots toward the exit heading if the pivot is clear,
                        // and otherwise brakes while holding its current facing.
                        UnifiedMotorApply09310(clear ? (cornerReturning310 ? "CORNER FORWARD DRIVE" : "CORNER LOCKED DRIVE") : (cornerPivotClear310 ? "CORNER LOCKED PIVOT" : "CORNER LANE WAIT"), clear ? forward : Vector3.zero, clear ? 2.45f : 0f, 18f, cornerPivotClear310 ? cornerExitFacing309 : forward, !clear, true);
                        return;
                    }
                    if (contactRoute242)
                    {
                        // The remaining distance is the approved rear travel minus the
                        // displacement projected onto the travel vector. The stage ends once it
                        // drops to the 0.2 threshold, and speed scales with
                        // what remains, clamped to 0.7–3.1.
                        float stageRear = stagedRearApproved150 - Vector3.Dot(anchor.position - contactReliefOrigin077, contactReliefTravel077);
                        bool stageDone = stageRear <= 0.2f;
                        // Example: 2.0 approved with 0.5 already covered leaves 1.5, giving speed
                        // 2.25; at 0.3 remaining, 0.45 is raised to the 0.7 floor.
                        UnifiedMotorApply09310(stageDone ? "CORNER STAGE BRAKE" : "CORNER STAGE", stageDone ? Vector3.zero : contactReliefTravel077, stageDone ? 0f : Mathf.Clamp(stageRear * 1.5f, 0.7f, 3.1f), 25f, cornerStageFacing309, stageDone, true);
                        return;
                    }
                    if (verifiedDeadlockExitActive192)
                    {
                        float rear = stagedRearApproved150 - Vector3.Dot(anchor.position - contactReliefOrigin077, contactReliefTravel077);
                        // Same remaining-distance rule with a tighter 0.12 stop and a 0.55 floor.
                        // The label depends on whether the travel vector points along
                        // reverseHeading; the hull keeps facing reverseHeading either way.
                        bool done = rear <= 0.12f; bool forwardExit = Vector3.Dot(contactReliefTravel077, reverseHeading) > 0f;
                        UnifiedMotorApply09310(done ? "VERIFIED EXIT BRAKE" : (forwardExit ? "VERIFIED FORWARD EXIT" : "VERIFIED BACKOUT"), done ? Vector3.zero : contactReliefTravel077, done ? 0f : Mathf.Clamp(rear * 1.5f, 0.55f, 3.1f), 25f, reverseHeading, done, true); return;
                    }
                    // A sideways slide with an approved distance stops at 0.12 remaining and caps
                    // speed at 2.1, facing the current forward so the hull does not yaw.
                    if (noYawContactSlide173 && stagedRearApproved150 > 0f)
                    {
                        float rear = stagedRearApproved150 - Vector3.Dot(anchor.position - contactReliefOrigin077, contactReliefTravel077);
                        bool done = rear <= 0.12f;
                        UnifiedMotorApply09310(done ? "CONTACT STAGE BRAKE" : "CONTACT RELIEF", done ? Vector3.zero : contactReliefTravel077, done ? 0f : Mathf.Clamp(rear * 1.5f, 0.55f, 2.1f), 25f, forward, done, false);
                    }
                    else UnifiedMotorApply09310("CONTACT RELIEF", contactReliefTravel077, 3.1f, 25f, forward, false, false);
                    return;
                }
                if (mode == DriveMode.Reverse)
                {
                    // The hull travels along the negative of reverseHeading while facing
                    // reverseHeading; with the rear not clear it brakes instead.
                    if (!rearClear) { UnifiedMotorApply09310("REVERSE BLOCKED", Vector3.zero, 0f, 0f, reverseHeading, true, false); return; }
                    UnifiedMotorApply09310("REVERSE", -reverseHeading, ReverseCruiseSpeed0936, ReverseAcceleration0936, reverseHeading, false, false); return;
                }
                // An escape leg runs only while the bow check reports no obstruction.
                if (escapingWall && !forwardBlocked && escapeHeading.sqrMagnitude > 0.01f)
                {
                    Vector3 escapeDesired = Horizontal(escapeHeading);
                    float escapeError = Vector3.Angle(forward, escapeDesired);
                    // Above 72° of error the hull pivots in place; within it the hull turns while
                    // moving at 2.2.
                    UnifiedMotorApply09310(escapeError > 72f ? "ESCAPE PIVOT" : "ESCAPE", escapeDesired, escapeError > 72f ? 0f : 2.2f, 12f, escapeDesired, escapeError > 72f, false);
                    return;
                }
                Vector3 recoveryDesired = Horizontal(desiredDirection);
                // Creeping through a recovery turn needs the cached clearance checks below;
                // otherwise the hull pivots in place.
                if (RecoveryMovingTurnClear0931228(forward, recoveryDesired))
                {
                    UnifiedMotorApply09310("RECOVERY MOVING TURN", recoveryDesired, 1.6f, 10f, recoveryDesired, false, false);
                    return;
                }
                UnifiedMotorApply09310("RECOVERY PIVOT", Vector3.zero, 0f, 0f, desiredDirection, true, false);
                return;
            }
            // A StuG that has reached stand-off and is within its range plus 2 stays parked. It
            // rotates toward desiredDirection only in Turn mode.
            if (Kind == WW2TankKind.StuGIII && stugStandOffReached0931210 && enemy != null && FlatDistance(anchor.position, enemy.position) <= MelsavelTankRanges.ForVehicle(Kind, unit as Unit) + 2f)
            {
                UnifiedMotorApply09310("STUG PARKED IN RANGE", Vector3.zero, 0f, 0f, mode == DriveMode.Turn ? desiredDirection : Vector3.zero, true, false);
                return;
            }
            // Tanks other than the StuG probe, at most every 0.24 s, whether the game range
            // already allows a firing hold and, if so, enter one facing the enemy.
            if (Kind != WW2TankKind.StuGIII && !recoveryActive && hasTarget && enemy != null && !holdingForShot && !PanzerIIMobileActive290() && Time.time >= nextMotorHoldProbe0931254)
            {
                nextMotorHoldProbe0931254 = Time.time + 0.24f;
                if (CanHoldAtGameRange288())
                {
                    ReportRangeHold288(true);
                    EnterClearShotHold(Horizontal(enemy.position - anchor.position));
                }
            }
            // A false path wait may be released first; if the mode is still WaitPath the brake
            // below applies.
            if (mode == DriveMode.WaitPath) TryReleaseFalseWait09310();
            if (mode == DriveMode.Hold || holdingForShot) { UnifiedMotorApply09310("FIRING HOLD", Vector3.zero, 0f, 0f, Vector3.zero, true, false); return; }
            if (mode == DriveMode.Yield) { UnifiedMotorApply09310("FRIENDLY YIELD", Vector3.zero, 0f, 0f, Vector3.zero, true, false); return; }
            if (mode == DriveMode.WaitPath) { UnifiedMotorApply09310("WAIT PATH (NO CLEAR EXIT)", Vector3.zero, 0f, 0f, Vector3.zero, true, false); return; }
            // After a track stall the hull settles for a while unless navigation owns the hull or
            // traffic backing is under way; this applies only to Advance and Turn.
            if (Time.time < stallBrakeUntil368 && !NavigationOwnsHull251() && !trafficBacking228 && (mode == DriveMode.Advance || mode == DriveMode.Turn))
            {
                UnifiedMotorApply09310("TRACK STALL: SETTLING", Vector3.zero, 0f, 0f, Vector3.zero, true, false); return;
            }
            if (mode == DriveMode.Turn) { UnifiedMotorApply09310("PIVOT", Vector3.zero, 0f, 0f, desiredDirection, true, false); return; }
            if (mode != DriveMode.Advance) { UnifiedMotorApply09310("OTHER STOP", Vector3.zero, 0f, 0f, Vector3.zero, true, false); return; }

            // The current waypoint overrides the planned direction, and the enemy bearing is the
            // last fallback; with all three degenerate there is nothing to drive toward.
            Vector3 desired = Horizontal(desiredDirection);
            if (waypointIndex < waypoints.Count)
            {
                Vector3 toPoint = Horizontal(waypoints[waypointIndex] - anchor.position);
                if (toPoint.sqrMagnitude > 0.01f) desired = toPoint;
            }
            if (desired.sqrMagnitude < 0.01f) desired = Horizontal(enemy.position - anchor.position);
            if (desired.sqrMagnitude < 0.01f) { UnifiedMotorApply09310("NO DRIVE HEADING", Vector3.zero, 0f, 0f, Vector3.zero, true, false); return; }

            // A StuG within range minus 7 may not drive further inward unless its fire status is
            // PIVOT BLOCKED or OUT OF RANGE; while it still follows waypoints, CANNON BLOCKED and
            // ELEVATION LIMIT also let it move.
            if (Kind == WW2TankKind.StuGIII && enemy != null && !NavigationOwnsHull251() && stugFireStatus != "PIVOT BLOCKED" && stugFireStatus != "OUT OF RANGE" && (waypointIndex >= waypoints.Count || (stugFireStatus != "CANNON BLOCKED" && stugFireStatus != "ELEVATION LIMIT")) && FlatDistance(anchor.position, enemy.position) <= MelsavelTankRanges.ForVehicle(Kind, unit as Unit) - 7f)
            {
                Vector3 inwardF2P = Horizontal(enemy.position - anchor.position);
                // Any heading whose dot product with the enemy bearing exceeds 0.06 counts as
                // inward; the StuG brakes and only turns toward it.
                if (inwardF2P.sqrMagnitude > 0.01f && Vector3.Dot(desired, inwardF2P) > 0.06f)
                {
                    UnifiedMotorApply09310("STUG NO INWARD DRIVE", Vector3.zero, 0f, 0f, desired, true, false);
                    return;
                }
            }

            float angle = Vector3.Angle(forward, desired);
            // A friendly unit in the lane ahead or an active hard turn suppresses wall-approach
            // handling, and the wall-pivot latch is cleared.
            bool friendlyObstruction = FriendlyInLane(forward, 6f, 0.65f) != null;
            bool hardTurn = preWallBacking0931239 || preWallTurning0931238 || turnStageActive0931300;
            if (!hardTurn && !friendlyObstruction) { SampleWallApproach233(forward, desired, angle); if (TryWallApproach233(forward, desired, angle)) return; }
            else wallPivot233 = false;
            // Evaluated before the blocking checks so the route-turn latch is maintained every
            // step; the result is used further down.
            bool holdingRouteTurn = MaintainRouteTurn0931281(forward, desired);
            if (!friendlyObstruction && RunPreWallMotor0931238(forward, desired)) return;
            // While a traffic pass window is open and the route needs more than 8° of turn, the
            // hull turns in place to open a lane past the friend.
            if (friendlyObstruction && trafficPassUntil > Time.time && waypointIndex < waypoints.Count && angle > 8f && !hardTurn)
            {
                // The pivot sweep is re-run every 0.16 s, or sooner if the wanted heading has
                // moved more than 4°; a zero result means clear.
                if (Time.time >= nextPassPivot329 || Vector3.Angle(passPivotHeading329, desired) > 4f)
                {
                    nextPassPivot329 = Time.time + 0.16f;
                    passPivotHeading329 = desired;
                    passPivotClear329 = PivotSweep0931300(anchor.position, forward, desired) == 0;
                }
                // Pivot only when the whole pivot sweep is clear; otherwise stop in place.
                UnifiedMotorApply09310(passPivotClear329 ? "PASS: TURN TO CLEAR LANE" : "PASS: SWING BLOCKED",
                    Vector3.zero, 0f, 0f, passPivotClear329 ? desired : Vector3.zero, true, true);
                return;
            }
            if (friendlyObstruction || forwardBlocked || turningLaneBlocked0935)
            {
                // When a friend, a blocked turning lane or a close wall is involved the hull
                // brakes holding its facing; a plain front obstruction lets it turn toward desired
                // in place.
                UnifiedMotorApply09310(friendlyObstruction ? "FRIEND AHEAD" : "FRONT OBSTRUCTED", Vector3.zero, 0f, 0f, friendlyObstruction || turningLaneBlocked0935 || closeWall233 ? forward : desired, true, closeWall233);
                return;
            }
            // The turn-space gate may issue its own command and end the step.
            if (TurnSpaceGate0931300(forward, desired, angle)) return;
            // During a committed route turn over 52°, the yaw sweep is re-checked every 0.32 s and
            // the cached answer decides whether to pivot in place.
            if (holdingRouteTurn && angle > 52f && Time.time >= routeTurnYawNextProbe0931281)
            {
                routeTurnYawNextProbe0931281 = Time.time + 0.32f;
                routeTurnYawSafe0931281 = PreWallYawSweepClear0931238(forward, desired);
            }
            if (holdingRouteTurn && angle > 52f && routeTurnYawSafe0931281)
            {
                UnifiedMotorApply09310("ROUTE TURN HOLD: SAFE PIVOT", Vector3.zero, 0f, 0f, desired, true, false);
                return;
            }
            // Beyond 80° the hull pivots in place instead of turning on the move.
            if (angle > 80f) { UnifiedMotorApply09310("VERY SHARP PIVOT", Vector3.zero, 0f, 0f, desired, true, true); return; }

            // The lane probe runs every 0.18 s; between probes the cached verdict and reason
            // stand, so a brake may persist for up to one interval after the lane opens.
            if (Time.time >= unifiedMotorNextLaneProbe09310)
            {
                unifiedMotorNextLaneProbe09310 = Time.time + 0.18f;
                Vector3 laneEnd = anchor.position + forward * 2.7f;
                terrainKnown = GroundY(anchor.position, out float _, true);
                bool short079 = terrainKnown && DrivableShortGround079(forward);
                bool staticLane = short079 && CorridorClear(anchor.position, laneEnd, false);
                // The hull footprint 1.2 ahead must be clear, or, once no wall has been touched
                // for 2.5 s, the tracks must be supported there and the 2.85 departure lane clear.
                bool hullLane = staticLane && (HullPoseClear(anchor.position + forward * 1.2f, forward) || (Time.time - recentWallTime077 > 2.5f && MotorTrackSupport299(anchor.position + forward * 1.2f, forward) && ContactDepartureClear077(forward, 2.85f)));
                unifiedMotorLaneClear09310 = hullLane;
                // The reason names the first failing check in order: ground ray, ground support,
                // static corridor, hull footprint.
                unifiedMotorLaneReason0931273 = !terrainKnown ? "GROUND RAY MISSING" : !short079 ? "UNSAFE GROUND / TRACK SUPPORT" : !staticLane ? "STATIC CORRIDOR OBSTRUCTED" : !hullLane ? "HULL FOOTPRINT BLOCKED" : "CLEAR";
            }
            if (!unifiedMotorLaneClear09310)
            {
                UnifiedMotorApply09310("LANE: " + unifiedMotorLaneReason0931273, Vector3.zero, 0f, 0f, desired, true, false);
                return;
            }

            float speed = UnifiedCruiseSpeed09310();
            bool tightClearance = closeWall233 && !hardTurn;
            if (tightClearance) speed = Mathf.Min(speed, TightPassageSpeed233);
            // Near a wall, an error of at most 0.75° snaps the facing to the current forward so
            // small corrections do not scrape the wall; travel is always along the current
            // forward.
            Vector3 drive = tightClearance && angle <= 0.75f ? forward : desired;
            if (holdingRouteTurn)
            {
                // Speed during a committed route turn falls with the angle: 20° gives 3.3, 0°
                // gives 4, and from about 69° up it stays at the 1.6 floor.
                float turnAllowance = Mathf.Clamp(4f - angle * 0.035f, 1.6f, 4f);
                UnifiedMotorApply09310("ROUTE TURN HOLD: TRACKING", forward, Mathf.Min(speed, turnAllowance), 12f, drive, false, tightClearance); return;
            }
            UnifiedMotorApply09310(tightClearance ? "ADVANCE: TIGHT WALL CLEARANCE" : "ADVANCE", forward, speed, 11f, drive, false, tightClearance);
        }
        // A recovery turn may creep along the desired heading only when the yaw sweep to it, the
        // leading face over 1.2 ahead and the hull pose there are all clear. The answer is reused
        // for 0.25 s.
        private bool RecoveryMovingTurnClear0931228(Vector3 forward, Vector3 desired)
        {
            // A degenerate heading is refused without touching the cache.
            if (desired.sqrMagnitude < 0.01f) return false;
            // Until the next probe time the previous answer is returned, even if the heading has
            // changed.
            if (Time.time < nextPivotCreepProbe0931228) return pivotCreepClear0931228;
            nextPivotCreepProbe0931228 = Time.time + 0.25f;
            pivotCreepClear0931228 = PreWallYawSweepClear0931238(forward, desired) &&
                LeadingFaceClear68(anchor.position, desired, 1.2f, false, false) &&
                HullPoseClear(anchor.position + desired * 1.2f, desired);
            return pivotCreepClear0931228;
        }
        private void WatchZeroThrottleDeadlock179()
        {
            // Only an advancing, targeted tank in battle with advanced navigation and no hold,
            // recovery or pre-wall maneuver is watched; any other case drops the sample and the
            // stall count.
            if (body == null || anchor == null || dead || !hasTarget || enemy == null || recoveryActive || holdingForShot || firingHoldXZLocked178 || mode != DriveMode.Advance || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || !AdvancedNavigationEnabled || Time.time < ai179NextIntervention || preWallBacking0931239 || preWallTurning0931238 || turnStageActive0931300) { ai179SampleValid = false; ai179NoProgressSeconds = 0f; return; }
            // These are the states in which the motor deliberately commands no travel; a deadlock
            // is only suspected while one of them holds.
            bool expectedMotor = unifiedMotorState09310.StartsWith("LANE:") || unifiedMotorState09310 == "FRONT OBSTRUCTED" || unifiedMotorState09310 == "VERY SHARP PIVOT" || unifiedMotorState09310 == "ROUTE TURN HOLD: SAFE PIVOT" || unifiedMotorState09310 == "WALL CLEARANCE: CHECKED PIVOT" || unifiedMotorState09310 == "TURN-SPACE UNAVAILABLE" || unifiedMotorState09310 == "TURN-SPACE WAIT FOR REPLAN";
            // Any requested speed above 0.05 means the motor is trying to drive, so the watch
            // restarts.
            if (!expectedMotor || unifiedMotorDesired09310 > 0.05f) { ai179SampleValid = false; ai179NoProgressSeconds = 0f; return; }
            if (Time.time < ai179NextSample) return;
            float now = Time.time; Vector3 forward = Horizontal(anchor.forward), desired = Horizontal(desiredDirection);
            if (forward.sqrMagnitude < 0.01f || desired.sqrMagnitude < 0.01f) { ai179SampleValid = false; return; }
            float angle = Vector3.Angle(forward, desired);
            // The first sample only records the position, heading and angle error as a baseline.
            if (!ai179SampleValid) { ai179SampleValid = true; ai179SamplePoint = anchor.position; ai179SampleHeading = desired; ai179SampleError = angle; ai179NextSample = now + 0.5f; ai179Status = "watching blocked motor"; return; }
            float moved = FlatDistance(anchor.position, ai179SamplePoint);
            float gained = ai179SampleError - angle;
            bool turnedRoute = Vector3.Angle(ai179SampleHeading, desired) > 20f;
            // Progress is moving more than 0.32, cutting the angle error by more than 4°, or the
            // route heading changing by over 20°; otherwise 0.5 s is added, capped at 12.
            ai179NoProgressSeconds = moved > 0.32f || gained > 4f || turnedRoute ? 0f : Mathf.Min(12f, ai179NoProgressSeconds + 0.5f);
            ai179SamplePoint = anchor.position; ai179SampleHeading = desired; ai179SampleError = angle; ai179NextSample = now + 0.5f;
            // With samples every 0.5 s, this takes six consecutive samples without progress.
            if (ai179NoProgressSeconds >= 3f)
            {
                // A measured static overlap with horizontal speed below 0.65 is treated as a
                // physical wedge and first offered to recovery.
                if (ProbeStaticHullPenetration190(true) && new Vector2(body.velocity.x, body.velocity.z).magnitude < 0.65f)
                {
                    // A measured static overlap hands over to the existing recovery;
                    // if recovery does not start, fall through to a route replan.
                    ai179NextIntervention = now + 4f;
                    StartRecovery("recent hull contact: v190 measured static overlap", false);
                    if (recoveryActive)
                    {
                        ai179Status = "v190 measured physical wedge -> existing recovery";
                        ai179SampleValid = false;
                        ai179NoProgressSeconds = 0f;
                        Debug.Log("[MelsavelNav190] " + Kind + " PHYSICAL JAM: " + penetrationStatus190 +
                            " -> checked escape (" + mode + ")");
                        return;
                    }
                }
                else if (MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelNav190] " + Kind +
                        " blocked motor WITHOUT confirmed hull penetration -> route replan");
                // A deadlock within 32 s and 7 units of the last one counts as a repeat; otherwise
                // the count restarts at 1.
                if (now - ai179PreviousDeadlockAt < 32f && FlatDistance(anchor.position, ai179PreviousDeadlock) < 7f) ai179RepeatedDeadlocks++;
                else ai179RepeatedDeadlocks = 1;
                ai179PreviousDeadlock = anchor.position; ai179PreviousDeadlockAt = now;
                RememberFailedApproach("v179 zero-motor route deadlock");
                // Every second repeat flips the turn preference: the second deadlock at a spot
                // flips it, the third does not.
                if (ai179RepeatedDeadlocks % 2 == 0) turnPreference = -turnPreference;
                // The current tactical point is recorded as rejected so the next search does not
                // pick it again straight away.
                if (tacticalWaypointActive0931217) { tacticalRejected0931217 = tacticalPoint0931217; tacticalRejectedAt0931217 = now; tacticalWaypointActive0931217 = false; }
                // The route is discarded and lastPlanTime pushed back so planning is overdue;
                // probes fall due at once and the global retry comes within 0.7 s at the latest.
                globalRouteActive121 = false; waypoints.Clear(); waypointIndex = 0; lastPlanTime = -10f; nextProbe = nextStuGNavProbe = 0f; nextTacticalSearch0931217 = now + 1.3f; globalRetryAt121 = Mathf.Min(globalRetryAt121, now + 0.7f); ai179GlobalPlanPending = true; ai179Replans++;
                if (NavigationTest195) { testNoProgressEvents195++; }
                TraceNavigation243("drive stalled moved=" + moved.ToString("F2") + "u motor=" + unifiedMotorState09310 + " constraints=" + body.constraints.ToString() + " blocker=" + lastHullBlocker150);
                ai179Status = "replan blocked motor #" + ai179Replans;
                ai179NextIntervention = now + 5f; ai179SampleValid = false; ai179NoProgressSeconds = 0f;
                // WaitPath brakes the motor until a route probe finds a way out; the first probe
                // comes 0.6 s later.
                SetMode(DriveMode.WaitPath, 0f); pathWaitStarted = now; nextWaitRouteProbe09312 = now + 0.6f;
                Debug.Log("[MelsavelAI-v179] " + Kind + " zero-throttle deadlock at " + anchor.position.ToString("F1") + " state=" + unifiedMotorState09310 + " -> checked replan; repeated=" + ai179RepeatedDeadlocks + ", no teleport/force");
            }
        }
        // Patches the native BatchedFixedUpdate so that tanks driven here skip the game's own stride.
        internal static void InstallNativeStrideGate232()
        {
            if (strideGateAttempted232) return;
            // The flag is set before patching, so a failed install is not retried.
            strideGateAttempted232 = true;
            try
            {
                Harmony h = new Harmony("melsavel.tabs.ww2tanks.strideownership");
                // A Harmony prefix returning false skips the original BatchedFixedUpdate for that
                // handler.
                h.Patch(AccessTools.DeclaredMethod(typeof(MovementHandler), "BatchedFixedUpdate"), prefix: new HarmonyMethod(typeof(WW2TankStandOffAI), nameof(AllowNativeStride232)));
                Debug.Log("[MelsavelRange232] Native stride gate installed for Melsavel-driven tanks.");
            }
            catch (Exception ex) { Debug.LogWarning("[MelsavelRange232] Could not install native stride gate: " + ex.Message); }
        }
        /// <summary>
        /// The native stride runs unless this class has claimed the handler or the WW1 shooter is
        /// holding it.
        /// </summary>
        private static bool AllowNativeStride232(MovementHandler __instance) => !MelsavelDrivenStrides232.Contains(__instance) && !MelsavelWW1Shooter352.IsStrideHeld354(__instance);
        private void SuspendNativeDrive232()
        {
            // The stride is claimed only once; wheels are disabled only if they were enabled, and
            // both are remembered so Restore undoes just what was done.
            if (!suspendedStride232 && nativeStride232 != null) { MelsavelDrivenStrides232.Add(nativeStride232); suspendedStride232 = true; }
            // The second test uses Unity's object truthiness, which is false for a destroyed
            // component.
            if (nativeWheels232 != null && nativeWheels232 && nativeWheels232.enabled) { nativeWheels232.enabled = false; suspendedWheels232 = true; }
        }
        private void RestoreNativeDrive232()
        {
            // Safe to call repeatedly: with nothing recorded it changes nothing.
            if (suspendedStride232) MelsavelDrivenStrides232.Remove(nativeStride232);
            if (suspendedWheels232 && nativeWheels232 != null) nativeWheels232.enabled = true;
            suspendedStride232 = suspendedWheels232 = false;
        }
        private bool IsUnderPlayerControl232()
        {
            Unit self = unit as Unit;
            // A remotely controlled unit or one possessed through its api counts as
            // player-controlled.
            return self != null && (self.IsRemotelyControlled || (self.api != null && self.api.IsPossessed));
        }
        private bool SyncNavigationOwnership243()
        {
            bool owns = OwnsNavigation243();
            // A change of ownership in either direction resets navigation state before the new
            // value is stored.
            if (owns != navigationOwned243 && anchor != null) ResetNavigationOwnership243();
            navigationOwned243 = owns;
            return owns;
        }
        private void ResetMotorObservation265()
        {
            observedMotorState265 = null;
            observationSince265 = nextObservationLog265 = 0f;
        }
        private void ObserveGameMotor265()
        {
            if (body == null || anchor == null || !hasTarget || holdingForShot)
            {
                observedMotorState265 = null;
                return;
            }
            string state = unifiedMotorState09310;
            // Waiting covers lane, friend, yield and path-wait states, plus a requested speed
            // above 0.05 with measured speed under 0.15 outside recovery.
            bool waitingForMove = state.StartsWith("LANE:") || state == "FRIEND AHEAD" || state == "FRIENDLY YIELD" ||
                state == "WAIT PATH (NO CLEAR EXIT)" || (unifiedMotorDesired09310 > 0.05f && Mathf.Abs(unifiedMotorMeasured09310) < 0.15f && !recoveryActive);
            if (!waitingForMove)
            {
                observedMotorState265 = null;
                return;
            }
            // A new state restarts the timer and the start position, so the log measures travel
            // within one unchanged state.
            if (observedMotorState265 != state)
            {
                observedMotorState265 = state;
                observationSince265 = Time.time;
                observationStart265 = anchor.position;
                return;
            }
            // A state must persist 3 s before logging, and further logs for it come at most every
            // 8 s.
            if (Time.time - observationSince265 < 3f || Time.time < nextObservationLog265) return;
            nextObservationLog265 = Time.time + 8f;
            Debug.Log("[MelsavelNav265] " + Kind + " #" + GetInstanceID() + " state=" + state + " mode=" + mode +
                " requested=" + unifiedMotorDesired09310.ToString("F2") + " measured=" + unifiedMotorMeasured09310.ToString("F2") +
                " flatTravel=" + FlatDistance(anchor.position, observationStart265).ToString("F2") + " heightChange=" + (anchor.position.y - observationStart265.y).ToString("F2") +
                " groundCheck=" + unifiedMotorLaneReason0931273 + " cachedTraffic=" + trafficStatus + " cachedTrafficUnit=" + (trafficBlocker == null ? "none" : trafficBlocker.GetInstanceID().ToString()) +
                " pairedUnit=" + (pairedTank251 == null ? "none" : pairedTank251.GetInstanceID().ToString()) +
                " constraints=" + body.constraints + " lastCollider=" + lastHullBlocker150);
        }
        // The bow check: every 0.2 s the leading face is swept ahead, 0.6 at rest plus 0.4 per unit
        // of forward speed up to 2.2. A solid face there sets forwardBlocked, which stops an
        // advance (FRONT OBSTRUCTED) and an escape leg.
        private void ForwardSafety()
        {
            if (Time.time < nextForwardSafety) return;
            nextForwardSafety = Time.time + 0.2f;
            Vector3 forward = Horizontal(anchor.forward);
            // Backward motion counts as zero speed; 2.0 forward gives a 1.4 check, and 4.0 or more
            // gives the 2.2 cap.
            float speed = Mathf.Max(0f, Vector3.Dot(body.velocity, forward));
            forwardBlocked = forward.sqrMagnitude > 0.01f &&
                !LeadingFaceClear68(anchor.position, forward, Mathf.Clamp(0.6f + speed * 0.4f, 0.6f, 2.2f), false, false);
        }
        // Stall watch for an advancing tank. The watchdog restarts when the hull moves
        // StuckThreshold from its mark, reaches a new waypoint, or is not advancing (recovery,
        // another mode, parked at range); blockedSeconds is the time since, never counted from
        // before the current mode began. Every 0.5 s a progress sample adds to noProgress while
        // the hull neither moved 0.25 nor closed 0.1 on the same goal.
        private void WatchForBlockedMotion()
        {
            float now = Time.time;
            // A goal of -1 means no waypoint remains and progress is measured toward the enemy.
            int goal = waypointIndex < waypoints.Count ? waypointIndex : -1;
            if (recoveryActive || mode != DriveMode.Advance || firingHoldXZLocked178 || goal != lastProgressWaypoint ||
                FlatDistance(anchor.position, watchdogPosition) >= StuckThreshold)
            {
                lastProgressWaypoint = goal;
                watchdogPosition = anchor.position; watchdogTime = now; blockedSeconds = 0f;
            }
            else blockedSeconds = now - Mathf.Max(watchdogTime, modeStarted);
            // Update restarts the sample every frame for the StuG and for holds, so noProgress
            // never builds up there.
            if (now - lastSample < 0.5f) return;
            float goalDistance = FlatDistance(anchor.position, goal >= 0 ? waypoints[goal] : enemy.position);
            // Closing counts only against the same goal as the last sample; a negative last
            // distance means none was recorded yet.
            bool closing = goal == lastGoalWaypointIndex && lastGoalDistance >= 0f && lastGoalDistance - goalDistance > 0.1f;
            // Stall time grows by the time since the last sample, not a fixed step, and resets at
            // once on any movement or closing.
            noProgress = blockedSeconds > 0f && !closing && FlatDistance(anchor.position, lastPosition) < 0.25f
                ? noProgress + (now - lastSample) : 0f;
            lastPosition = anchor.position; lastSample = now;
            lastGoalDistance = goalDistance; lastGoalWaypointIndex = goal;
            // After 3.2 s blocked with the hull standing still for StuckThreshold seconds,
            // StartRecovery decides: an open lane is replanned, and an obstructed one gets a
            // physical recovery once blocked for 4.4 s.
            if (blockedSeconds >= 3.2f && noProgress >= StuckThreshold)
                StartRecovery("no progress for " + blockedSeconds.ToString("F1") + "s");
        }
        private void FixedUpdate()
        {
            // Player possession overrides navigation: holds and the StuG parking lock are released
            // and the stride stays suspended.
            if (MelsavelPossession424.Owns(unit as Unit) && body != null && anchor != null)
            {
                if (navigationOwned243) ResetNavigationOwnership243();
                navigationOwned243 = false;
                SuspendNativeDrive232(); ReleaseFiringHoldXZ178(); ReleaseStuGParkingLock0931216(); rangeBrake232 = false;
                int throttle = MelsavelPossession424.Throttle, steer = MelsavelPossession424.Steer;
                Vector3 forward = Horizontal(anchor.forward), direct = forward * throttle;
                bool shortGround = throttle != 0 && DrivableShortGround079(direct);
                // Steer rotates the heading about the vertical axis by 45° per unit of steer.
                Vector3 steerHeading = Quaternion.AngleAxis(steer * 45f, Vector3.up) * forward;
                // Backing uses the reverse speed and acceleration; the brake flag is set when
                // throttle is zero or the ground ahead is not drivable.
                ExecuteDrive424("PLAYER", direct, throttle < 0 ? ReverseCruiseSpeed0936 : UnifiedCruiseSpeed09310(), throttle < 0 ? ReverseAcceleration0936 : 11f, steerHeading, !shortGround, false);
                return;
            }
            // Without navigation ownership the native drive is restored and every lock this class
            // holds is released.
            if (!SyncNavigationOwnership243())
            {
                RestoreNativeDrive232();
                rangeBrake232 = false;
                ReleaseFiringHoldXZ178();
                ReleaseStuGParkingLock0931216();
                return;
            }
            SuspendNativeDrive232();
            // The bow check and stall watch run before the motor so forwardBlocked and any
            // recovery they start apply to this step.
            if (hasTarget && enemy != null && !holdingForShot && !preWallBacking0931239 && !preWallTurning0931238) { ForwardSafety(); WatchForBlockedMotion(); }
            UpdateStuGParkingLock0931216();
            // The firing hold is updated before and after the motor and its watchers, with the
            // range brake cleared in between.
            UpdateFiringHoldXZ178();
            rangeBrake232 = false;
            ApplyUnifiedMotor09310();
            ObserveGameMotor265();
            UpdateFiringHoldXZ178(); WatchZeroThrottleDeadlock179();
        }
        public void ModifySpeed(ref float movementSpeed)
        {
            // Native movement speed is always forced to zero; travel comes only from the commands
            // issued by this class.
            movementSpeed = 0f; currentThrottle = 0f; MotorDecision0935("v93.10 Rigidbody owns throttle", 0f);
        }
        public void ModifyDirection(ref Vector3 localDirection)
        {
            // During recovery the native heading follows reverseHeading in Reverse mode and
            // desiredDirection otherwise.
            if (recoveryActive) { localDirection = mode == DriveMode.Reverse ? reverseHeading : desiredDirection; return; }
            if (!hasTarget || dead)
            {
                if (anchor != null) localDirection = Horizontal(anchor.forward);
                return;
            }
            // A StuG always points its native heading at the enemy, leaving it unchanged when
            // there is no enemy or anchor.
            if (Kind == WW2TankKind.StuGIII)
            {
                if (enemy != null && anchor != null) localDirection = Horizontal(enemy.position - anchor.position);
                return;
            }
            if (mode == DriveMode.Reverse) { localDirection = reverseHeading; return; }
            // While turning, following waypoints or with an obstructed target the planned
            // direction is used; otherwise the enemy bearing. A degenerate vector leaves the
            // incoming direction unchanged.
            if (mode == DriveMode.Turn || waypointIndex < waypoints.Count || obstructedTarget)
            { if (desiredDirection.sqrMagnitude > 0.01f) localDirection = desiredDirection; }
            else if (anchor != null && enemy != null)
            { Vector3 toward = Horizontal(enemy.position - anchor.position); if (toward.sqrMagnitude > 0.01f) localDirection = toward; }
        }
    }
}
