/*
 * Steers a tank AI around walls and out of tight spots before it makes contact.
 * RunPreWallMotor0931238 is called each tick as a state machine: it continues an active reverse,
 * continues an active in-place hull pivot, or probes ahead and may start either one.
 * TryPreWallBackoff0931239 chooses the reverse distance. EscalatePreWallJam0931241 turns a stalled
 * reverse into full recovery and remembers the spot for 24 s. The other methods advance waypoints,
 * take an early corner exit, resume from WaitPath, run short checked backouts and plan solo
 * side-step detours. They share the waypoint list, the mode, the timer fields and the watchdog
 * fields, and most failure paths clear the waypoints and set lastPlanTime to -10.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using BepInEx;
using HarmonyLib;
using VallaTec;
using Sirenix.Serialization;
using Unity.Mathematics;
using Unity.Entities;
using UnityEngine;

namespace VallaTec {
public partial class WW2TankStandOffAI : MonoBehaviour {
        /// <summary>
        /// Searches for a reverse distance that leaves room to yaw. The base step is 0.2 ×
        /// (HullFront68 + HullRear68), clamped to 0.85–1.65, and steps of 1× to 7× are tried in
        /// order. For example, a hull length of 6 gives a base of 1.2, so the candidates are 1.2,
        /// 2.4 … 8.4. The first distance that passes the rear check, the yaw sweep at the staging
        /// point and the 2.7-unit exit corridor arms the backing state and returns true. The caller
        /// then applies the reverse motor.
        /// </summary>
        private bool TryPreWallBackoff0931239(Vector3 facing, Vector3 exit) {
            // Refuses the search when already backing, when a backoff was already tried this
            // maneuver, outside Advance, during recovery, or when either heading has a squared
            // length under 0.01.
            if (anchor == null || body == null || recoveryActive || mode != DriveMode.Advance || preWallBacking0931239 || preWallBackoffTried0931239 || facing.sqrMagnitude < 0.01f || exit.sqrMagnitude < 0.01f) {
                return false;
            }

            // A jammed backout from the last 24 s vetoes a retry started within 9 units of that
            // spot toward a similar exit (dot above 0.70). The tank detours instead of repeating
            // the reverse that failed.
            if (Time.time < jammedBackoutUntil0931241 && FlatDistance(anchor.position, jammedBackoutSpot0931241) < 9f
                && Vector3.Dot(exit, jammedBackoutExit0931241) > 0.70f) {
                preWallStatus0931238 = "failed corner backout remembered; detouring";
                return false;
            }

            float min = Mathf.Clamp((HullFront68 + HullRear68) * 0.2f, 0.85f, 1.65f);
            for (int distanceIndex = 1; distanceIndex <= 7; distanceIndex++) {
                float distance = min * distanceIndex;
                Vector3 target = anchor.position - facing * distance;
                // The rear lane is checked 0.15 units beyond the staging distance as a margin.
                if (!SafeReverse(facing, distance + 0.15f, false, false)) continue;
                if (!PreWallYawSweepAt0931239(target, facing, exit)) continue;
                if (!CorridorClear(target, target + exit * 2.7f, false) || !HullLinkClear(target, target + exit * 2.7f)) continue;

                // Only one backoff is allowed per maneuver, because this flag stays set until
                // CancelPreWallManeuver0931239 runs. RunPreWallMotor0931238 measures progress from
                // the start position and the timestamps recorded here.
                preWallBackoffTried0931239 = true;
                preWallBacking0931239 = true;
                preWallTurning0931238 = false;
                preWallBackHeading0931239 = facing;
                preWallHeading0931238 = exit;
                preWallBackStart0931239 = anchor.position;
                preWallBackSamplePosition0931239 = anchor.position;
                preWallBackDistance0931239 = distance;
                preWallBackStartedAt0931239 = Time.time;
                preWallBackSampleAt0931239 = Time.time;
                preWallBackProbeAt0931239 = Time.time;
                preWallStatus0931238 = "checked backout to make yaw room";
                NavEvent("Pre-wall: back up before turning full hull");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears all three maneuver flags, so a later maneuver may back off again. Stored headings
        /// and timers keep their values.
        /// </summary>
        private void CancelPreWallManeuver0931239() {
            preWallBacking0931239 = false;
            preWallTurning0931238 = false;
            preWallBackoffTried0931239 = false;
        }

        /// <summary>
        /// Turns a failed pre-wall reverse into full recovery. The exit and retreat directions are
        /// read before the cancel clears the maneuver. The spot and flattened exit are stored for
        /// 24 s so that TryPreWallBackoff0931239 rejects the same backout, and the exit is also
        /// recorded as a failed pivot heading and as a confirmed stall.
        /// </summary>
        private void EscalatePreWallJam0931241(string reason) {
            Vector3 exit = preWallHeading0931238;
            Vector3 retreat = -preWallBackHeading0931239;
            CancelPreWallManeuver0931239();
            jammedBackoutSpot0931241 = anchor.position;
            jammedBackoutExit0931241 = Horizontal(exit);
            RememberConfirmedStall150(jammedBackoutExit0931241, "pre-wall reverse made no progress", retreat);
            jammedBackoutUntil0931241 = Time.time + 24f;
            jammedBackoutCount0931241++;
            // Pre-wall probing is held off for 5 s after a jam.
            preWallRetryAt0931238 = Time.time + 5f;
            failedPivotHeading0931235 = jammedBackoutExit0931241;
            failedPivotSpot0931235 = anchor.position;
            failedPivotAt0931235 = Time.time;
            desiredDirection = jammedBackoutExit0931241;
            // Dropping the route and setting lastPlanTime to -10 leaves no current waypoint, so
            // the pre-wall phases cannot continue.
            waypoints.Clear();
            waypointIndex = 0;
            lastPlanTime = -10f;
            preWallStatus0931238 = "physical backout failed: full recovery + reroute";
            StartRecovery("confirmed pre-wall backout jam: " + reason, true);
            // StartRecovery may not set recoveryActive. In that case the tank falls back to
            // WaitForPath.
            if (!recoveryActive) {
                WaitForPath("pre-wall jam recorded; seeking a different corner");
            }
        }

        /// <summary>
        /// Pops each waypoint within WaypointRadius. Before passing a node that has a successor, it
        /// checks that the tank can head straight for that successor. If the check fails, the loop
        /// stops and keeps the node, or, for a close node, drops the whole route.
        /// </summary>
        private void AdvanceReachedWaypoints228() {
            while (waypointIndex < waypoints.Count &&
                FlatDistance(anchor.position, waypoints[waypointIndex]) < WaypointRadius) {
                if (waypointIndex + 1 < waypoints.Count) {
                    Vector3 travelT = Horizontal(
                        waypoints[waypointIndex + 1] - anchor.position);
                    // d0 is the flat distance to the node being passed, and al0 is the angle
                    // between hull forward and the next leg. lat0 is the node's offset projected
                    // on the next leg's horizontal perpendicular.
                    float d0 = FlatDistance(anchor.position, waypoints[waypointIndex]);
                    float al0 = Vector3.Angle(Horizontal(anchor.forward), travelT);
                    float lat0 = Mathf.Abs(Vector3.Dot(
                        waypoints[waypointIndex] - anchor.position,
                        Vector3.Cross(Vector3.up, travelT)));
                    // A node 0.55 or more away that is off the next leg (more than 12 degrees, or
                    // more than 0.15 sideways) must also keep wall room for the shortcut.
                    // Otherwise the tank keeps driving to it.
                    if (d0 >= 0.55f && (al0 > 12f || lat0 > 0.15f)) {
                        if (!ShortcutKeepsWallRoom233(
                            anchor.position, waypoints[waypointIndex + 1])) break;
                    }
                    // Close nodes are checked with a 0.2 fill radius,
                    // farther ones with 0.30.
                    float fillR = d0 < 0.55f ? 0.2f : 0.30f;
                    // The direct leg to the next node needs a clear corridor, a clear hull link
                    // and a yaw sweep from the current facing with the fill radius above.
                    bool yawOk = CorridorClear(anchor.position, waypoints[waypointIndex + 1], false)
                        && HullLinkClear(anchor.position, waypoints[waypointIndex + 1])
                        && PlannedYawSweepWithMargin0931282(anchor.position,
                            Horizontal(anchor.forward), travelT, fillR);
                    if (!yawOk) {
                        // A node 0.55 or more away that fails stays the current target and
                        // advancing stops.
                        if (d0 >= 0.55f) break;
                        // A close node whose hull turn failed is rejected rather than reached.
                        RememberRejectedHullTurn0931255(anchor.position, travelT);
                        // The list is now empty, so the method returns at once instead of indexing
                        // past the end.
                        waypoints.Clear();
                        waypointIndex = 0;
                        globalRouteActive121 = false;
                        lastPlanTime = -10f;
                        return;
                    }
                }
                // The node is accepted, so the index moves on and the loop re-tests the new node
                // against WaypointRadius.
                waypointIndex++;
            }
        }

        /// <summary>
        /// Runs at most every 0.30 s. It treats the current waypoint as a corner when it is 2–9
        /// units away and the path bends there by 32–145 degrees. It acts only when the lane
        /// straight ahead is blocked. If the tank can instead head directly for the following
        /// waypoint, it skips the corner node before touching the wall.
        /// </summary>
        private void SelectEarlyCornerExit0931238() {
            if (anchor == null || enemy == null || recoveryActive ||
                mode != DriveMode.Advance || preWallTurning0931238 ||
                preWallBacking0931239 || Time.time < nextPreCornerWaypointProbe0931238 ||
                waypointIndex + 1 >= waypoints.Count) return;
            // The throttle timer is set before the distance and angle checks, so a rejected check
            // still waits 0.30 s before the next probe.
            nextPreCornerWaypointProbe0931238 = Time.time + 0.30f;

            Vector3 corner = waypoints[waypointIndex];
            float distance = FlatDistance(anchor.position, corner);
            if (distance < 2f || distance > 9f) return;
            Vector3 toCorner = Horizontal(corner - anchor.position);
            Vector3 exit = Horizontal(waypoints[waypointIndex + 1] - corner);
            float turn = Vector3.Angle(toCorner, exit);
            if (turn < 32f || turn > 145f) return;

            Vector3 facing = Horizontal(anchor.forward);
            float speed = body != null
                ? Mathf.Max(0f, Vector3.Dot(body.velocity, facing))
                : 0f;
            // The look-ahead grows with forward speed as 6 + 0.45 × speed, capped at 9. At 4
            // units/s that is 7.8 units, and reversing counts as speed 0. A clear look-ahead means
            // the wall is still far off, so nothing changes.
            float corridor = Mathf.Clamp(6f + speed * 0.45f, 6f, 9f);
            if (CorridorClear(anchor.position, anchor.position + facing * corridor, false)) return;

            Vector3 final = waypoints[waypointIndex + 1];
            Vector3 facingExit = Horizontal(final - anchor.position);
            // The direct heading must turn at least 23 degrees from facing and pass every
            // clearance check. Otherwise only the status is updated and the corner node stays
            // current.
            if (facingExit.sqrMagnitude < 0.01f ||
                Vector3.Angle(facing, facingExit) < 23f ||
                !ShortcutKeepsWallRoom233(anchor.position, final) ||
                !PreWallYawSweepClear0931238(facing, facingExit) ||
                !CorridorClear(anchor.position, final, false) ||
                !HullLinkClear(anchor.position, final)) {
                preWallStatus0931238 = "bend ahead; waiting for a hull-safe exit";
                return;
            }

            // Skipping the corner makes the following waypoint current, and the desired direction
            // points straight at it.
            waypointIndex++;
            desiredDirection = facingExit;
            preWallStatus0931238 = "early corner exit selected";
            NavEvent("Corner: selected full-hull-safe exit before wall contact");
        }

        /// <summary>
        /// Returns true when it has issued the motor command itself, and false when the normal
        /// drive should run. Three phases are checked in order: an active reverse, an active pivot,
        /// and otherwise a probe (every 0.24 s). The probe may start a pivot or a backoff when a
        /// wall is ahead and the desired heading is 24–140 degrees off facing.
        /// </summary>
        private bool RunPreWallMotor0931238(Vector3 facing, Vector3 desired) {
            if (anchor == null || body == null || enemy == null) return false;

            if (preWallBacking0931239) {
                // Either active phase is abandoned if recovery starts, the mode leaves Advance,
                // the route runs out, or the desired heading drifts more than 56 degrees from the
                // stored exit.
                if (recoveryActive || mode != DriveMode.Advance || waypointIndex >= waypoints.Count ||
                    Vector3.Angle(desired, preWallHeading0931238) > 56f) {
                    CancelPreWallManeuver0931239();
                    preWallStatus0931238 = "backout cancelled: route changed";
                    return false;
                }
                Vector3 retreat = -preWallBackHeading0931239;
                // Progress is measured along the retreat direction only, so sideways drift does
                // not count. Getting within 0.18 of the planned distance counts as done; a planned
                // 2.4 ends at 2.22.
                float moved = Vector3.Dot(anchor.position - preWallBackStart0931239, retreat);
                if (moved >= preWallBackDistance0931239 - 0.18f) {
                    preWallBacking0931239 = false;
                    // At the staging point the pivot is re-verified. If it passes, turning starts
                    // with fresh yaw-sample and start times, and the hull pivots in place this
                    // tick.
                    if (PreWallYawSweepClear0931238(facing, preWallHeading0931238) &&
                        CorridorClear(anchor.position, anchor.position + preWallHeading0931238 * 2.7f, false)) {
                        preWallTurning0931238 = true;
                        preWallYawSample0931238 = facing;
                        preWallYawSampleAt0931238 = Time.time;
                        preWallStartedAt0931238 = Time.time;
                        preWallStatus0931238 = "backout complete: rotating hull";
                        UnifiedMotorApply09310("PRE-WALL PIVOT AFTER BACKOUT", Vector3.zero, 0f, 0f, preWallHeading0931238, true);
                        return true;
                    }
                    // If the exit no longer clears, the approach is marked failed and probing is
                    // deferred 2 s. The route is dropped and a zero motor command is issued while
                    // the tank waits for a path.
                    preWallStatus0931238 = "backout complete: exit changed/blocked";
                    preWallRetryAt0931238 = Time.time + 2f;
                    RememberFailedApproach("pre-wall backout exit no longer clear");
                    waypoints.Clear();
                    waypointIndex = 0;
                    lastPlanTime = -10f;
                    WaitForPath("pre-wall backout: no safe turn at staging point");
                    UnifiedMotorApply09310("PRE-WALL BACKOUT EXIT BLOCKED", Vector3.zero, 0f, 0f, Vector3.zero, true);
                    return true;
                }
                // Every 1.25 s the reverse must have gained at least 0.16 units along the retreat
                // direction since the last sample. The whole backout must also finish within 6 s,
                // or it is escalated as a jam.
                if (Time.time - preWallBackSampleAt0931239 >= 1.25f) {
                    float progress = Vector3.Dot(anchor.position - preWallBackSamplePosition0931239, retreat);
                    preWallBackSamplePosition0931239 = anchor.position;
                    preWallBackSampleAt0931239 = Time.time;
                    if (progress < 0.16f || Time.time - preWallBackStartedAt0931239 > 6f) {
                        EscalatePreWallJam0931241("reverse made no progress");
                        UnifiedMotorApply09310("PRE-WALL BACKOUT STALLED", Vector3.zero, 0f, 0f, Vector3.zero, true);
                        return true;
                    }
                }
                // Every 0.24 s the rear lane is re-checked over the remaining distance, clamped to
                // 0.4–1.35. Even a nearly finished reverse therefore probes at least 0.4 units
                // behind.
                if (Time.time >= preWallBackProbeAt0931239) {
                    preWallBackProbeAt0931239 = Time.time + 0.24f;
                    float remaining = Mathf.Clamp(preWallBackDistance0931239 - moved, 0.4f, 1.35f);
                    if (!SafeReverse(preWallBackHeading0931239, remaining, false, false)) {
                        EscalatePreWallJam0931241("rear lane became physically blocked");
                        UnifiedMotorApply09310("PRE-WALL REAR BLOCKED", Vector3.zero, 0f, 0f, Vector3.zero, true);
                        return true;
                    }
                }
                preWallStatus0931238 = "backing to pivot clearance (" + Mathf.Max(0f, preWallBackDistance0931239 - moved).ToString("F1") + " left)";
                // Reverse throttle scales with the distance left at 1.8 per unit, clamped to
                // 2.2–6.5. With 1.0 left, 1.8 is raised to 2.2; with 3.0 left the throttle is 5.4.
                float reverseThrottle = Mathf.Clamp(Mathf.Max(0f, preWallBackDistance0931239 - moved) * 1.8f, 2.2f, 6.5f);
                UnifiedMotorApply09310("PRE-WALL BACKOFF", retreat, reverseThrottle, 38f, preWallBackHeading0931239, false);
                return true;
            }

            if (preWallTurning0931238) {
                if (recoveryActive || mode != DriveMode.Advance || waypointIndex >= waypoints.Count ||
                    Vector3.Angle(desired, preWallHeading0931238) > 56f) {
                    CancelPreWallManeuver0931239();
                    preWallStatus0931238 = "cancelled: movement plan changed";
                    return false;
                }
                // Within 12 degrees of the stored exit the pivot ends. The tank resumes advance if
                // a 3.8-unit corridor, a hull pose half a width ahead and the blocked-return check
                // all pass. Otherwise it drops the approach and waits for a path.
                float angle = Vector3.Angle(facing, preWallHeading0931238);
                if (angle <= 12f) {
                    Vector3 forwardCheck = anchor.position + facing * 3.8f;
                    if (CorridorClear(anchor.position, forwardCheck, false) &&
                        HullPoseClear(anchor.position + facing * TankHalfWidth, facing) &&
                        !BlockedReturnLaneAhead0931227(anchor.position, facing)) {
                        CancelPreWallManeuver0931239();
                        preWallStatus0931238 = "aligned: forward lane verified";
                        // Setting nextForwardSafety to now, and clearing both block flags, hands a
                        // fresh state to the normal advance motor.
                        nextForwardSafety = Time.time;
                        turningLaneBlocked0935 = false;
                        forwardBlocked = false;
                        NavEvent("Pre-wall hull aligned; resuming checked advance");
                        return false;
                    }
                    CancelPreWallManeuver0931239();
                    preWallRetryAt0931238 = Time.time + 2f;
                    preWallStatus0931238 = "new lane blocked: replanning";
                    RememberFailedApproach("pre-wall exit became obstructed");
                    waypoints.Clear();
                    waypointIndex = 0;
                    lastPlanTime = -10f;
                    WaitForPath("pre-wall pivot: no clear forward exit");
                    UnifiedMotorApply09310("PRE-WALL EXIT BLOCKED", Vector3.zero, 0f, 0f, Vector3.zero, true);
                    return true;
                }
                // Yaw progress is sampled every 1.25 s. The condition parses as (turned under 3.5
                // degrees and still over 24 off) or (pivot older than 5 s). Either case counts as
                // a stall.
                if (Time.time - preWallYawSampleAt0931238 > 1.25f) {
                    float yawMoved = Vector3.Angle(preWallYawSample0931238, facing);
                    preWallYawSample0931238 = facing;
                    preWallYawSampleAt0931238 = Time.time;
                    if (yawMoved < 3.5f && angle > 24f || Time.time - preWallStartedAt0931238 > 5f) {
                        // A stalled pivot first tries one backoff, and the reverse motor is
                        // applied here so motion starts this tick. If the backoff is refused, the
                        // approach is dropped with a 3 s retry delay.
                        if (TryPreWallBackoff0931239(facing, preWallHeading0931238)) {
                            UnifiedMotorApply09310("PRE-WALL BACKOFF", -preWallBackHeading0931239, 6f, 38f, preWallBackHeading0931239, false);
                            return true;
                        }
                        CancelPreWallManeuver0931239();
                        preWallRetryAt0931238 = Time.time + 3f;
                        preWallStatus0931238 = "pivot physically stalled: new route";
                        RememberFailedApproach("pre-wall hull yaw physically stalled");
                        waypoints.Clear();
                        waypointIndex = 0;
                        lastPlanTime = -10f;
                        WaitForPath("pre-wall pivot stalled: seek different approach");
                        UnifiedMotorApply09310("PRE-WALL STALLED", Vector3.zero, 0f, 0f, Vector3.zero, true);
                        return true;
                    }
                }
                UnifiedMotorApply09310("PRE-WALL HULL PIVOT", Vector3.zero, 0f, 0f, preWallHeading0931238, true);
                return true;
            }

            // The probe is skipped during retry delays, without a current waypoint, when the turn
            // is under 24 or over 140 degrees, or when the desired lane is a remembered blocked
            // return. Each of these returns false to the caller.
            if (Time.time < nextPreWallProbe0931238 || Time.time < preWallRetryAt0931238 ||
                waypointIndex >= waypoints.Count || Vector3.Angle(facing, desired) < 24f ||
                Vector3.Angle(facing, desired) > 140f || BlockedReturnLaneAhead0931227(anchor.position, desired)) return false;
            nextPreWallProbe0931238 = Time.time + 0.24f;

            float speed = Mathf.Max(0f, Vector3.Dot(body.velocity, facing));
            // Same speed-scaled look-ahead as the corner check, but at 0.5 per unit of speed: 4
            // units/s gives 8, capped at 9. A clear look-ahead leaves driving to the caller.
            float current = Mathf.Clamp(6f + speed * 0.5f, 6f, 9f);
            if (CorridorClear(anchor.position, anchor.position + facing * current, false)) return false;

            // If pivoting here would fail, a backoff is tried first. Failing that, a wall within
            // 3.8 units records the current waypoint as a predicted corner, drops the route with a
            // 1.8 s retry and waits for a path. A farther wall returns false, so normal driving
            // continues.
            if (!PreWallYawSweepClear0931238(facing, desired) ||
                !CorridorClear(anchor.position, anchor.position + desired * 3.8f, false) ||
                !HullPoseClear(anchor.position + desired * TankHalfWidth, desired)) {
                preWallStatus0931238 = "front wall near; yaw/exit rejected";
                if (TryPreWallBackoff0931239(facing, desired)) {
                    UnifiedMotorApply09310("PRE-WALL BACKOFF", -preWallBackHeading0931239,
                        6f, 38f, preWallBackHeading0931239, false);
                    return true;
                }
                if (!CorridorClear(anchor.position, anchor.position + facing * 3.8f, false)) {
                    if (waypointIndex < waypoints.Count) {
                        RememberPredictedCorner0931219(waypoints[waypointIndex], desired);
                    }
                    preWallRetryAt0931238 = Time.time + 1.8f;
                    waypoints.Clear();
                    waypointIndex = 0;
                    lastPlanTime = -10f;
                    preWallStatus0931238 = "no room to pivot: replanning before impact";
                    WaitForPath("pre-wall hull turning space unavailable");
                    UnifiedMotorApply09310("PRE-WALL NO TURN SPACE", Vector3.zero, 0f, 0f, Vector3.zero, true);
                    return true;
                }
                return false;
            }

            // All checks passed, so a new pivot starts. Resetting the tried flag allows this
            // maneuver one later backoff.
            preWallTurning0931238 = true;
            preWallBackoffTried0931239 = false;
            preWallHeading0931238 = desired;
            preWallYawSample0931238 = facing;
            preWallYawSampleAt0931238 = Time.time;
            preWallStartedAt0931238 = Time.time;
            preWallStatus0931238 = "brake + turn before contact";
            UnifiedMotorApply09310("PRE-WALL HULL PIVOT", Vector3.zero, 0f, 0f, preWallHeading0931238, true);
            return true;
        }

        /// <summary>
        /// True only if the hull pose is clear both here and half a hull width along travel, each
        /// with the current facing, and the corridor between the two is clear. A missing anchor or
        /// a near-zero direction gives false.
        /// </summary>
        private bool RecoveryHullClear0931(Vector3 travel) {
            if (anchor == null) return false;
            Vector3 dir = Horizontal(travel);
            Vector3 facing = Horizontal(anchor.forward);
            if (dir.sqrMagnitude < 0.01f || facing.sqrMagnitude < 0.01f) return false;
            if (!HullPoseClear(anchor.position, facing)) return false;
            Vector3 probe = anchor.position + dir * TankHalfWidth;
            if (!HullPoseClear(probe, facing)) return false;
            return CorridorClear(anchor.position, probe, false);
        }

        /// <summary>
        /// Matches a place and heading against failed approaches. Entries whose hard window
        /// (hardUntil251 above zero) has passed are skipped, as are expired entries and those with
        /// fewer than two strikes. A match needs the same route level, a distance under 8 units and
        /// a heading dot above 0.70.
        /// </summary>
        private bool RepeatedFailedRoute0931(Vector3 place, Vector3 travel) {
            Vector3 dir = Horizontal(travel);
            if (dir.sqrMagnitude < 0.01f) return false;
            for (int i = 0; i < failedApproaches.Count; i++) {
                FailedApproach entry = failedApproaches[i];
                if (entry.hardUntil251 > 0f && entry.hardUntil251 <= Time.time) continue;
                if (entry.ExpiresAt <= Time.time || entry.Strikes < 2) continue;
                if (SameRouteLevel369(place, entry.Position)
                    && FlatDistance(place, entry.Position) < 8f
                    && Vector3.Dot(dir, entry.Heading) > 0.70f) return true;
            }
            return false;
        }

        /// <summary>
        /// Leaves WaitPath by driving straight at the enemy over a short 4.25-unit lane. Several
        /// checks must pass: CoveredRange312 false and at least 1.4 s since wall contact. A point
        /// 3.2 units along must show no repeated failure and a penalty of at most 18. No friendly
        /// may be within 7 units in the lane, and ground, corridor, hull pose, link and yaw sweep
        /// must all clear.
        /// </summary>
        private bool TryResumeShortClearLane0939() {
            if (mode != DriveMode.WaitPath || recoveryActive || anchor == null ||
                enemy == null || !hasTarget || Time.time < escapeRetryAt || CoveredRange312()
                || Time.time - recentWallTime077 < 1.4f) return false;
            Vector3 dir = Horizontal(enemy.position - anchor.position);
            if (dir.sqrMagnitude < 0.01f || BlockedReturnLaneAhead0931227(anchor.position, dir)
                || RepeatedFailedRoute0931(anchor.position + dir.normalized * 3.2f, dir)
                || FailurePenalty(anchor.position + dir.normalized * 3.2f, dir) > 18f
                || FriendlyInLane(dir.normalized, 7f, 0.65f) != null) return false;
            Vector3 p = anchor.position + dir * 4.25f;
            if (!DrivableShortGround079(dir) || !CorridorClear(anchor.position, p, false)
                || !HullPoseClear(p, dir) || !HullLinkClear(anchor.position, p)
                || !PlannedYawSweepWithMargin0931282(anchor.position,
                    Horizontal(anchor.forward), dir, 0.25f)) return false;
            // The route is emptied, and the watchdog, blocked time and escape retry are reset. The
            // resumed advance therefore starts from a fresh stall baseline rather than the wait
            // phase's counters.
            waypoints.Clear(); waypointIndex = 0; forwardBlocked = false;
            turningLaneBlocked0935 = false;
            desiredDirection = dir; lastPlanTime = Time.time; nextProbe = Time.time + 0.55f;
            watchdogPosition = anchor.position; watchdogTime = Time.time; blockedSeconds = 0f;
            escapeRetryAt = 0f; deadlockState0939 = "wait ended: 4.25u whole-hull lane clear";
            SetMode(DriveMode.Advance);
            NavEvent("WaitPath cleared; restored normal forward motor");
            return true;
        }

        /// <summary>
        /// Reports whether a direction repeats either of the last two deadlock departures. A repeat
        /// means it was within 14 s, from within half a hull width of that origin, with a dot above
        /// 0.88. A missing anchor or a near-zero direction counts as repeated, so the direction is
        /// rejected.
        /// </summary>
        private bool DeadlockDepartureRepeated0939(Vector3 direction) {
            Vector3 dir = Horizontal(direction);
            if (anchor == null || dir.sqrMagnitude < 0.01f) return true;
            bool lastRecent = Time.time - lastDeadlockDepartureAt0939 < 14f &&
                FlatDistance(anchor.position, lastDeadlockOrigin252) < TankHalfWidth &&
                Vector3.Dot(dir, lastDeadlockDeparture0939) > 0.88f;
            bool previousRecent = Time.time - previousDeadlockDepartureAt0939 < 14f &&
                FlatDistance(anchor.position, previousDeadlockOrigin252) < TankHalfWidth &&
                Vector3.Dot(dir, previousDeadlockDeparture0939) > 0.88f;
            return lastRecent || previousRecent;
        }

        /// <summary>
        /// Starts a checked 2.15-unit reverse in Reverse mode for 3.4 s. Outside recovery it is
        /// allowed only in three cases. The first is wall contact within 1.85 s. The second is a
        /// jam in Advance: blocked at least 4.4 s, planar speed under 0.65, and the 4.2-unit lane
        /// blocked. The third is a friendly bottleneck where the blocker is recovering, or is
        /// yielding or waiting with a lower instance ID.
        /// </summary>
        private bool TryShortBackout0939(string reason, bool whileRecovering09311 = false) {
            // While the WaitPath planner window is open, no backout starts outside recovery.
            if (!recoveryActive && mode == DriveMode.WaitPath &&
                Time.time < plannerWindowUntil242) return false;
            // During recovery it runs only when explicitly requested, and never within 1.4 s of
            // the previous release.
            if (anchor == null || body == null || recoveryActive && !whileRecovering09311 ||
                Time.time - lastDeadlockReleaseAt0939 < 1.4f) return false;
            bool contactBackout = Time.time - recentWallTime077 < 1.85f;
            bool group = mode == DriveMode.Advance && blockedSeconds >= 4.40f &&
                new Vector2(body.velocity.x, body.velocity.z).magnitude < 0.65f &&
                (forwardBlocked || !CorridorClear(anchor.position, anchor.position +
                    Horizontal(anchor.forward) * 4.20f, false));
            bool terminalRequest = reason == "friendly bottleneck" && trafficBlocker != null &&
                (trafficBlocker.recoveryActive || (
                    (trafficBlocker.mode == DriveMode.Yield ||
                     trafficBlocker.mode == DriveMode.WaitPath) &&
                    GetInstanceID() > trafficBlocker.GetInstanceID()));
            if (!whileRecovering09311 && !contactBackout && !group && !terminalRequest) {
                predictiveRouteStatus09312 = "backout denied: only navigation failed";
                return false;
            }

            Vector3 facing = Horizontal(anchor.forward);
            if (facing.sqrMagnitude < 0.01f) return false;
            // Facing is tried straight, then at ±22 and ±38 degrees, with each offset scaled by
            // turnPreference. The reverse then travels opposite the rotated direction.
            float[] offsets = { 0f, 22f, -22f, 38f, -38f };
            for (int i = 0; i < offsets.Length; i++) {
                Vector3 direction = Horizontal(Quaternion.Euler(0f,
                    turnPreference * offsets[i], 0f) * facing);
                Vector3 rear = -direction;
                // rear is the actual travel direction. It is rejected if it repeats one of the
                // last two departures.
                if (DeadlockDepartureRepeated0939(rear)) {
                    RecoveryRejected0931235("SHORT BACKOUT", "departure repeats recently failed rear direction");
                    continue;
                }
                if (!SafeReverse(direction, 2.15f, true, false)) continue;
                // The history shifts only on acceptance, keeping exactly the last two departures
                // for DeadlockDepartureRepeated0939.
                previousDeadlockDeparture0939 = lastDeadlockDeparture0939;
                previousDeadlockDepartureAt0939 = lastDeadlockDepartureAt0939;
                previousDeadlockOrigin252 = lastDeadlockOrigin252;
                lastDeadlockOrigin252 = anchor.position;
                lastDeadlockDeparture0939 = rear;
                lastDeadlockDepartureAt0939 = Time.time;
                lastDeadlockReleaseAt0939 = Time.time;
                deadlockEscapes0939++;
                // The recovery start time is kept when already recovering, so the age of that
                // recovery is not reset.
                if (!recoveryActive) {
                    recoveryBeganAt0931235 = Time.time;
                }
                recoveryActive = true;
                escapingWall = false;
                stugHoldingPosition = false;
                holdingForShot = false;
                failedPosition = anchor.position;
                failedTime = Time.time;
                lastRecoveryReason = "short backout: " + reason;
                // A request made only for a friendly bottleneck does not record a blocked return
                // or a failed approach.
                if (whileRecovering09311 || contactBackout || group) {
                    RememberBlockedReturn0931227(reason);
                    RememberFailedApproach("short backout: " + reason);
                }
                recoveryCount++;
                escapeExtensions0931 = 0;
                contactExtension0931 = false;
                waypoints.Clear();
                waypointIndex = 0;
                reverseHeading = direction;
                rearClear = true;
                recoveryOrigin = anchor.position;
                recoverySamplePosition = anchor.position;
                recoverySampleTime = Time.time;
                rearUnstickRetries = 0;
                reverseGoal = 2.15f;
                nextRearProbe = Time.time;
                forwardBlocked = false;
                if (whileRecovering09311) {
                    cornerBackouts09311++;
                    cornerTrafficStatus09311 = "corner pivot aborted: checked short reverse";
                }
                currentThrottle = 0f;
                SetMode(DriveMode.Reverse, 3.4f);
                deadlockState0939 = "short backout: " + reason;
                NavEvent("Short checked backout; avoid repeating a deadlocked turn");
                return true;
            }
            deadlockState0939 = "backout rejected: rear blocked or direction tried";
            // Rejection is reported at most once per 0.5 s, based on lastRejectedAt0931235.
            if (Time.time - lastRejectedAt0931235 > 0.5f) {
                RecoveryRejected0931235("SHORT BACKOUT", "all checked rear directions rejected (see contact/terrain)");
            }
            return false;
        }

        /// <summary>
        /// Runs only after 3.8 s in WaitPath, at most every 3.2 s, and only with the hull nearly
        /// stopped. It tries side-step points 5.4 and 3.2 units out, at ±24 to ±120 degrees from
        /// the enemy bearing. The lowest-scoring point with a valid rejoin leg wins; without one,
        /// the best exit alone is used. The result replaces the route with one or two waypoints and
        /// returns to Advance.
        /// </summary>
        private bool TrySoloWaitPathDetour170() {
            // Emit a short checked lateral exit, then let normal flank/fallback
            // logic rejoin on the next decision.
            if (mode != DriveMode.WaitPath || recoveryActive || anchor == null ||
                body == null || !hasTarget || enemy == null ||
                Time.time - pathWaitStarted < 3.8f ||
                Time.time < nextSoloWaitPathProbe170) return false;
            // The probe timer is set before the movement check, so a moving hull also waits 3.2 s
            // before the next try.
            nextSoloWaitPathProbe170 = Time.time + 3.20f;

            Vector2 planar = new Vector2(body.velocity.x, body.velocity.z);
            if (planar.magnitude > 0.8f) {
                soloWaitPathStatus170 = "hull still moving: do not interrupt";
                return false;
            }
            Vector3 toward = Horizontal(enemy.position - anchor.position);
            Vector3 facing = Horizontal(anchor.forward);
            if (toward.sqrMagnitude < 0.01f || facing.sqrMagnitude < 0.01f) return false;

            float[] angles = { 24f, -24f, 45f, -45f, 70f, -70f, 95f, -95f, 120f, -120f };
            float[] distances = { 5.4f, 3.2f };
            Vector3 bestPoint = Vector3.zero;
            Vector3 bestRejoin = Vector3.zero;
            bool bestHasRejoin = false;
            float bestWithRejoin = float.PositiveInfinity;
            // The rejoin leg is the hull length clamped to 4–8 units, shortened to the enemy
            // distance when the enemy is closer.
            float rejoinDistance = Mathf.Clamp(HullFront68 + HullRear68, 4f, 8f);
            Vector3 startGround = anchor.position;
            if (!GroundRoutePoint244(ref startGround)) return false;
            float bestExitOnly = float.PositiveInfinity;
            int candidates = 0;
            for (int angleIndex = 0; angleIndex < angles.Length; angleIndex++) {
                Vector3 direction = Horizontal(Quaternion.Euler(0f, angles[angleIndex], 0f) * toward);
                if (direction.sqrMagnitude < 0.01f) continue;
                // Directions more than 8 degrees off facing must pass a yaw sweep with a 0.45
                // margin. Nearly aligned directions skip the sweep.
                if (Vector3.Angle(facing, direction) > 8f &&
                    !PlannedYawSweepWithMargin0931282(anchor.position,
                        facing, direction, 0.45f)) continue;
                for (int distanceIndex = 0; distanceIndex < distances.Length; distanceIndex++) {
                    Vector3 point = startGround + direction * distances[distanceIndex];
                    candidates++;
                    if (FriendlyInLane(direction, distances[distanceIndex] + 1.8f, 0.65f) != null) continue;
                    if (WouldDriveIntoRange230(direction) || StalledHere242(direction)) continue;
                    if (!DrivableShortGround079(direction)) continue;
                    if (!GroundRoutePoint244(ref point)) continue;
                    if (!GroundedCornerLeg244(startGround, facing, point)) continue;
                    if (!HullPoseClear(point, direction)) continue;

                    // Score is the distance to the enemy plus the failure penalty, plus 1.5 off
                    // the preferred side and 1 for the short step. For example, a 3.2-unit step on
                    // the other side, 20 from the enemy with no penalty, scores 20 + 0 + 1.5 + 1 =
                    // 22.5.
                    float exitPenalty = FlatDistance(point, enemy.position) +
                        FailurePenalty(point, direction) +
                        (Mathf.Sign(angles[angleIndex]) == turnPreference ? 0f : 1.5f) +
                        (distances[distanceIndex] < 5f ? 1f : 0f);
                    // Track a physically legal lateral exit even when no rejoin
                    // leg is feasible, until a rejoining exit has been found.
                    if (exitPenalty < bestExitOnly && !bestHasRejoin) {
                        bestExitOnly = exitPenalty;
                        bestPoint = point;
                    }
                    // Only candidates that beat the current best rejoin score go on to the
                    // costlier rejoin checks.
                    if (exitPenalty >= bestWithRejoin) continue;

                    // Append a rejoin leg toward the enemy when it is whole-hull
                    // clear; otherwise the exit point alone is used.
                    Vector3 towardEnemy = Horizontal(enemy.position - point);
                    float rejoin = Mathf.Min(rejoinDistance,
                        FlatDistance(point, enemy.position));
                    // A rejoin no longer than WaypointRadius is skipped, and the exit-only best
                    // recorded above remains.
                    if (rejoin <= WaypointRadius) continue;
                    if (WouldDriveIntoRange230(towardEnemy)) continue;
                    Vector3 rejoinPoint = point + towardEnemy * rejoin;
                    if (!GroundRoutePoint244(ref rejoinPoint)) continue;
                    if (!GroundedCornerLeg244(point, direction, rejoinPoint)) continue;
                    if (!HullPoseClear(rejoinPoint, towardEnemy)) continue;
                    if (FriendlyNodePenalty(rejoinPoint) > 0f) continue;

                    bestPoint = point;
                    bestRejoin = rejoinPoint;
                    bestHasRejoin = true;
                    bestWithRejoin = exitPenalty;
                }
            }

            // Infinite exit-only score without a rejoin means no candidate passed the exit checks.
            if (!bestHasRejoin && float.IsPositiveInfinity(bestExitOnly)) {
                soloWaitPathStatus170 = "no verified short lateral exit (" +
                    candidates + " candidates); waiting for physical/path clearance";
                return false;
            }

            // The global route is cancelled first, and then the new route is installed. The
            // watchdog and block state are reset so the side step starts from a fresh stall
            // baseline.
            CancelGlobalRoute121(true);
            waypoints.Clear();
            waypoints.Add(bestPoint);
            if (bestHasRejoin) waypoints.Add(bestRejoin);
            waypointIndex = 0;
            desiredDirection = Horizontal(bestPoint - anchor.position);
            lastTargetPosition = enemy.position;
            lastPlanTime = Time.time;
            nextProbe = Time.time + 0.35f;
            watchdogPosition = anchor.position;
            watchdogTime = Time.time;
            blockedSeconds = 0f;
            forwardBlocked = false;
            turningLaneBlocked0935 = false;
            tacticalWaypointActive0931217 = false;
            soloWaitPathStatus170 = bestHasRejoin
                ? "checked side step and rejoin"
                : "checked side step; replan from exit";
            SetMode(DriveMode.Advance);
            NavEvent("v293 " + soloWaitPathStatus170 + " via " + bestPoint.ToString("F1") +
                (bestHasRejoin ? " to " + bestRejoin.ToString("F1") : ""));
            return true;
        }
}
}
