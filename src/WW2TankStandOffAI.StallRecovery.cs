/*
 * Detects jammed or stalled driving and moves the tank out only along checked straight lanes or
 * other guarded recovery steps. TryMeasuredStallBackout332 watches the chassis centre of mass and
 * heading. It also uses ObserveStationaryTurns369 to count back-and-forth turning in place. When
 * the tank has made no progress for long enough, it calls TryVerifiedDeadlockExit192. That method
 * tries straight reverse and, once enough time has passed, straight forward lanes. It tests each
 * lane with VerifiedStraightRearLane192, which samples hull poses through
 * CollectHullObstacles0931288, and on approval commits the tank to ContactRelief mode. WaitForPath
 * runs a fixed chain of replanning, detours, corner routes, the verified exit and contact slides
 * before it hands over to StartRecovery. StartRecovery demands physical jam evidence before trying
 * its own exits.
 */
using System;
using System.Collections.Generic;
using Sirenix.Serialization;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when a lane of the given length along backward is drivable for the
        /// whole hull. The tank must already point along the lane, with no ally in it and no recent
        /// wall behind it. Every sampled pose must have level ground under its centre and both
        /// track edges, and must touch no collider the current pose does not already touch. Because
        /// the alignment test uses the absolute dot product, backward may be either -facing or
        /// +facing.
        /// </summary>
        private bool VerifiedStraightRearLane192(Vector3 backward, float length, bool finishingStage = false)
        {
            // Lanes shorter than 0.65 are rejected unless finishingStage lowers the floor to 0.2,
            // so a lane can never approve less than the 0.65 the caller requires.
            if (anchor == null || length < (finishingStage ? 0.2f : 0.65f)) return false;
            Vector3 facing = Horizontal(anchor.forward);
            // A dot product of 0.986 allows roughly 9.6 degrees between hull and lane, so the
            // sampled hull box can keep the current facing without yawing.
            if (facing.sqrMagnitude < 0.01f || Mathf.Abs(Vector3.Dot(facing, backward)) < 0.986f) return false;
            // A positive dot means a forward lane, so the ally search reaches past the hull front
            // plus 1; a reverse lane uses the rear check with length plus 1.
            if (Vector3.Dot(facing, backward) > 0f
                ? FriendlyInLane(backward, length + HullFront68 + 1f, 0.65f) != null
                : FriendlyBlocksRear(backward, length + 1f))
                return false;
            // The starting ground height is the reference for every later height step along the
            // lane.
            if (!GroundY(anchor.position, out float startGround, true)) return false;

            // original holds what the hull touches now; posed is refilled for each sample, because
            // CollectHullObstacles0931288 clears the set it is given.
            HashSet<Collider> original = new HashSet<Collider>();
            HashSet<Collider> posed = new HashSet<Collider>();
            if (!CollectHullObstacles0931288(anchor.position, facing, original)) return false;
            // Within 1.6 s and 1.25 units of a wall contact, a lane that points back toward the
            // wall (more than -0.25 against the recorded away vector) is refused.
            if (Time.time - recentWallTime077 < 1.6f &&
                FlatDistance(anchor.position, recentWallTankPosition0931288) < 1.25f &&
                recentWallAway077.sqrMagnitude > 0.01f &&
                Vector3.Dot(backward, Horizontal(recentWallAway077).normalized) < -0.25f)
                return false;

            // side is perpendicular to the hull on the ground plane, used to probe both track
            // edges.
            Vector3 side = Vector3.Cross(Vector3.up, facing).normalized;
            // Samples are spaced at most 0.4 apart, with at least two. A 2.2 lane gives ceil(5.5)
            // = 6 samples about 0.37 apart; 0.85 gives 3.
            int samples = Mathf.Max(2, Mathf.CeilToInt(length / 0.4f));
            for (int i = 1; i <= samples; i++)
            {
                // i starts at 1 so the current pose is not resampled, and the last sample lands
                // exactly at the full length.
                Vector3 p = anchor.position + backward * (length * i / samples);
                // Centre height may differ from the start by at most 1.15 times TerrainEase067,
                // and each edge, probed at 0.75 of the half width on either side, by the same
                // amount from that sample's centre.
                if (!GroundY(p, out float pg, true) || Mathf.Abs(pg - startGround) > 1.15f * TerrainEase067) return false;
                for (int lat = -1; lat <= 1; lat += 2)
                    if (!GroundY(p + side * (lat * EffectiveHalfWidth * 0.75f), out float edge, true) ||
                        Mathf.Abs(edge - pg) > 1.15f * TerrainEase067)
                        return false;
                // The track footprint test only runs when terrain data is known; otherwise the
                // height probes alone judge the ground.
                if (terrainKnown && !TrackFootprintSupported299(p, facing, pg, out _, 0f))
                    return false;
                // A failed query (no ground or a full hit buffer) rejects the lane rather than
                // trusting a partial collider list.
                if (!CollectHullObstacles0931288(p, facing, posed)) return false;
                foreach (Collider candidate in posed)
                {
                    // A collider already touching the hull is tolerated only while its
                    // penetration does not push against the travel direction.
                    if (original.Contains(candidate))
                    {
                        // The probe box matches the one CollectHullObstacles0931288 builds. An
                        // already-touching collider is kept only when a penetration is reported
                        // and its push is not more than 0.03 against the travel direction. If no
                        // penetration is reported, the lane is rejected.
                        if (PosePenetration329(candidate, new Vector3(p.x, pg + 1.1f, p.z) + facing * ((HullFront68 - HullRear68) * 0.5f),
                            Quaternion.LookRotation(facing), new Vector3(EffectiveHalfWidth + 0.13f, 0.72f, (HullFront68 + HullRear68) * 0.5f + 0.13f),
                            out Vector3 push, out float depth) && !(Vector3.Dot(backward, push) < -0.03f))
                            continue;
                        return false;
                    }
                    // Any collider the current pose does not touch means the move would add a new
                    // contact, so it is logged and the lane fails.
                    NoteHullReject150("V192 NO-YAW BACKOUT", candidate);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Chooses and starts a straight forward or reverse escape once a jam is evidenced. Reverse
        /// is tried first, with lengths 2.2, TankHalfWidth and 0.85 in that order. On success it
        /// clears route planning and puts the tank in ContactRelief for 3.6 s along the chosen
        /// direction. measuredStall332 lets stall callers bypass the planner window, wait timer and
        /// evidence gate, and allows Advance mode.
        /// </summary>
        private bool TryVerifiedDeadlockExit192(string reason, bool rejectedAllPivots, bool measuredStall332 = false)
        {
            // While the planner's window is still open during a path wait, the planner is left to
            // work unless a measured stall forces the issue.
            if (!measuredStall332 && !recoveryActive && mode == DriveMode.WaitPath && Time.time < plannerWindowUntil242) return false;
            // Only Battle phase, a live non-kinematic body and a target qualify. Modes must be
            // WaitPath or Turn (Advance only for measured stalls). An active recovery may only be
            // overridden from Turn.
            if (anchor == null || body == null || body.isKinematic || !hasTarget || enemy == null ||
                holdingForShot || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle ||
                (mode != DriveMode.WaitPath && mode != DriveMode.Turn && !(measuredStall332 && mode == DriveMode.Advance)) ||
                (recoveryActive && mode != DriveMode.Turn))
                return false;
            if (Time.time < nextVerifiedDeadlockExit192) return false;

            // sameSpot means an exit was started less than 14 s ago within 1.15 units on the same
            // route level; it blocks retrying that same direction.
            bool sameSpot = verifiedDeadlockExitAttempts192 > 0 &&
                            Time.time - lastVerifiedDeadlockExitStarted192 < 14f &&
                            SameRouteLevel369(anchor.position, verifiedDeadlockExitSpot192) &&
                            FlatDistance(anchor.position, verifiedDeadlockExitSpot192) < 1.15f;
            // Without a measured stall or rejection of every pivot, the tank must have waited 3.8
            // s for a path first.
            if (!measuredStall332 && !rejectedAllPivots && Time.time - pathWaitStarted < 3.8f)
                return false;

            Vector3 facing = Horizontal(anchor.forward).normalized;
            // The hull must be nearly still: under 0.65 horizontal speed and under 0.22 yaw rate.
            if (facing.sqrMagnitude < 0.01f || Horizontal(body.velocity).magnitude > 0.65f ||
                Mathf.Abs(body.angularVelocity.y) > 0.22f)
                return false;

            // Evidence of a jam is a blocked corridor 3.2 ahead, or a failed pivot within 18 s and
            // 4 units, or tank contact within 18 s and 2 units.
            bool staticBlocked = !CorridorClear(anchor.position, anchor.position + facing * 3.2f, false);
            bool repeatedFailedPivot = Time.time - failedPivotAt0931235 < 18f &&
                                        FlatDistance(anchor.position, failedPivotSpot0931235) < 4f;
            bool recentTankContact = Time.time - recentWallTime077 < 18f &&
                                      FlatDistance(anchor.position, recentWallTankPosition0931288) < 2f;
            if (!staticBlocked && !repeatedFailedPivot && !recentTankContact && !rejectedAllPivots && !measuredStall332)
            {
                verifiedDeadlockExitStatus192 = "no static blockage evidence; planner owns wait";
                return false;
            }

            // The 6 s cooldown is set before the search, so a search that finds no exit also waits
            // before the next try.
            nextVerifiedDeadlockExit192 = Time.time + 6f;
            if (measuredStall332 && stalledUnderPower368 && mode == DriveMode.Advance)
                RememberConfirmedStall150(facing, "powered track stall", facing);
            // choice is reassigned per direction; after the loop it holds the last direction
            // tried, which is the approved one when approved is set.
            Vector3 choice = -facing;
            float[] desired = { 2.2f, TankHalfWidth, 0.85f };
            float approved = 0f;
            // Forward is only considered after a measured stall or 3.8 s of path waiting;
            // otherwise the loop tests reverse alone.
            bool responseElapsed = measuredStall332 ||
                                   (mode == DriveMode.WaitPath && Time.time - pathWaitStarted >= 3.8f);
            for (int direction = 0; direction < (responseElapsed ? 2 : 1) && approved < 0.65f; direction++)
            {
                choice = direction == 0 ? -facing : facing;
                // An exit within about 35 degrees of the last one from the same spot is skipped,
                // so a repeated attempt must go the other way.
                if (sameSpot && Vector3.Dot(choice, verifiedExitDirection340) > 0.82f) continue;
                // Directions already remembered as stalled or jammed are not tested.
                if (StalledHere242(choice) || RecentlyJammedDeparture093(choice)) continue;
                // Only longitudinal candidates are tested. Lateral/diagonal escapes are excluded.
                for (int i = 0; i < desired.Length; i++)
                    if (VerifiedStraightRearLane192(choice, desired[i]))
                    {
                        approved = desired[i];
                        break;
                    }
            }
            // Nothing reached the 0.65 minimum, so the tank is left stopped and only the status
            // text records why.
            if (approved < 0.65f)
            {
                verifiedDeadlockExitStatus192 = "checked longitudinal exits rejected by hull/ground/ally/memory; no forced movement";
                if (global::MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelNav192] " + Kind + " no safe checked longitudinal exit: " + reason);
                return false;
            }

            // Route, planner window and waypoints are cleared so a pending plan cannot steer the
            // tank away from the approved lane mid-exit.
            CancelGlobalRoute121(true);
            ai179GlobalPlanPending = false;
            plannerWindowUntil242 = 0f;
            nextMeasuredRearCheck332 = Time.time;
            bool forwardExit = Vector3.Dot(choice, facing) > 0f;
            if (global::MelsavelDiagnostics.Verbose || measuredStall332)
                Debug.Log("[MelsavelNav340] " + Kind + " #" + GetInstanceID() + " approved longitudinal stage " +
                          (forwardExit ? "forward " : "reverse ") + approved.ToString("F2") + "u; " + reason);
            // Attempt count, start time, spot and direction feed the sameSpot check on the next
            // call.
            verifiedDeadlockExitAttempts192++;
            lastVerifiedDeadlockExitStarted192 = Time.time;
            verifiedDeadlockExitSpot192 = anchor.position;
            verifiedExitDirection340 = choice;
            verifiedDeadlockExitActive192 = true;
            // An already-running recovery keeps its original start time.
            if (!recoveryActive) recoveryBeganAt0931235 = Time.time;
            recoveryActive = true;
            escapingWall = false;
            holdingForShot = false;
            stugHoldingPosition = false;
            RememberBlockedReturn0931227("v192 confirmed blocked corner: " + reason);
            RememberFailedApproach("v192 failed pivot / stalled wait: " + reason);
            waypoints.Clear();
            waypointIndex = 0;
            lastPlanTime = -10f;
            reverseHeading = facing;
            recoveryOrigin = anchor.position;
            // Field reuse only; no separate lateral strategy and no contact-triggered velocity.
            contactReliefTravel077 = choice;
            contactReliefOrigin077 = anchor.position;
            contactReliefSample077 = anchor.position;
            contactReliefSampleAt077 = Time.time;
            // The relief window and the mode duration both last 3.6 s, so both end
            // together.
            contactReliefUntil077 = Time.time + 3.6f;
            // The approved length is carried in stagedRearApproved150 for the ContactRelief drive.
            stagedRearApproved150 = approved;
            noYawContactSlide173 = false;
            contactExtension0931 = false;
            contactReliefAttempts077++;
            forwardBlocked = false;
            desiredDirection = choice;
            rearStageState150 = "v340 no-yaw exit " + approved.ToString("F1") + "u";
            contactReliefStatus077 = "v340 verified longitudinal exit from stuck route";
            verifiedDeadlockExitStatus192 = "ACTIVE " + approved.ToString("F1") +
                (forwardExit ? "u straight forward; cause=" : "u straight rear; cause=") + reason;
            // Mode duration and contactReliefUntil077 are both 3.6 s, matching the comment above.
            SetMode(DriveMode.ContactRelief, 3.6f);
            NavEvent("v340 stalled navigation: verified longitudinal escape");
            if (global::MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelNav192] " + Kind + " " + verifiedDeadlockExitStatus192);
            return true;
        }

        // MelsavelTrack369 intentionally records its own stationary turn evidence.
        private void ResetTurnWatch369() { turnWatchSince369 = -1f; turnWatchSign369 = turnWatchReversals369 = 0; turnWatchReported369 = false; }
        /// <summary>
        /// Clears the no-progress timer, brake timers and the powered flag. keepTurnWatch369
        /// preserves the turn-reversal count when only the no-progress anchor moves.
        /// </summary>
        private void ResetMeasuredStall368(bool keepTurnWatch369 = false) { noProgressSince332 = -1f; stallBrakeUntil368 = nextStallBrake368 = 0f; stalledUnderPower368 = false; if (!keepTurnWatch369) ResetTurnWatch369(); }
        /// <summary>
        /// Returns true once the tank has turned back and forth in one place for at least 7 s with
        /// 3 or more direction reversals. It only watches near a recent wall contact (18 s, 2
        /// units) or failed pivot (18 s, 4 units) on the same route level. Example: swings of +9,
        /// -10, +12, -8 degrees give signs +,-,+,-, which is three reversals.
        /// </summary>
        private bool ObserveStationaryTurns369(float now, Vector3 center, Vector3 facing)
        {
            bool recentWall = now - recentWallTime077 < 18f &&
                              SameRouteLevel369(anchor.position, recentWallTankPosition0931288) &&
                              FlatDistance(anchor.position, recentWallTankPosition0931288) < 2f;
            bool failedPivot = now - failedPivotAt0931235 < 18f &&
                               SameRouteLevel369(anchor.position, failedPivotSpot0931235) &&
                               FlatDistance(anchor.position, failedPivotSpot0931235) < 4f;
            // Without contact or pivot evidence, turning in place is not treated as a stall.
            if (!recentWall && !failedPivot) { ResetTurnWatch369(); return false; }

            // The watch restarts when none is running, when it is older than 16 s, or when the
            // centre has moved more than 0.65 across or 0.7 vertically.
            if (turnWatchSince369 < 0f || now - turnWatchSince369 > 16f ||
                FlatDistance(center, turnWatchCenter369) > 0.65f || Mathf.Abs(center.y - turnWatchCenter369.y) > 0.7f)
            {
                ResetTurnWatch369(); turnWatchSince369 = now; turnWatchCenter369 = center; turnWatchHeading369 = facing; return false;
            }
            // Angles are measured from the last recorded heading, so slow drift accumulates until
            // it reaches 8 degrees, and only then moves the reference.
            float signed = Vector3.SignedAngle(turnWatchHeading369, facing, Vector3.up);
            if (Mathf.Abs(signed) >= 8f)
            {
                int sign = signed > 0f ? 1 : -1;
                // The first qualifying swing only sets the sign; reversals count from the second
                // onward.
                if (turnWatchSign369 != 0 && sign != turnWatchSign369) turnWatchReversals369++;
                turnWatchSign369 = sign; turnWatchHeading369 = facing;
            }
            bool repeated = now - turnWatchSince369 >= 7f && turnWatchReversals369 >= 3;
            // repeated stays true while the pattern lasts, but the diagnostic is logged only once
            // per watch window.
            if (repeated && !turnWatchReported369)
            {
                turnWatchReported369 = true;
                if (global::MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelTrack369] " + Kind + " #" + GetInstanceID() +
                              " repeated stationary turns; elapsed=" + (now - turnWatchSince369).ToString("F1") +
                              " reversals=" + turnWatchReversals369 + "; existing checked recovery only");
            }
            return repeated;
        }

        /// <summary>
        /// Runs the measured stall test. It anchors a point and heading and waits until the centre
        /// of mass stays within 0.45 and the heading within 8 degrees for 5 s, or until repeated
        /// stationary turns are seen. It then brakes if the hull is still moving, and otherwise
        /// requests a verified exit at most every 2 s. If no exit is approved, it asks an ally to
        /// clear space behind and leaves the tank stopped.
        /// </summary>
        private bool TryMeasuredStallBackout332()
        {
            if (!AdvancedNavigationEnabled || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle ||
                !hasTarget || enemy == null || anchor == null || body == null || body.isKinematic ||
                holdingForShot || firingHoldXZLocked178 || stugHoldingPosition || NavigationOwnsHull251() ||
                trafficBacking228 || (mode != DriveMode.WaitPath && mode != DriveMode.Turn && mode != DriveMode.Advance))
            { ResetMeasuredStall368(); return false; }

            // A null motor state becomes empty so the comparisons below cannot throw.
            string motorState = unifiedMotorState09310 ?? "";
            // The motor counts as active when it asks for more than 0.05 drive or reports one of
            // these holding or pivot states; standing still in those states is a jam candidate.
            bool controllerActive =
                unifiedMotorDesired09310 > 0.05f ||
                motorState == "TRACK STALL: SETTLING" ||
                motorState == "WALL CLEARANCE: BRAKE BEFORE TURN" ||
                motorState.StartsWith("LANE:", StringComparison.Ordinal) ||
                motorState == "FRONT OBSTRUCTED" ||
                motorState == "VERY SHARP PIVOT" ||
                motorState == "ROUTE TURN HOLD: SAFE PIVOT" ||
                motorState == "WALL CLEARANCE: CHECKED PIVOT" ||
                motorState == "TURN-SPACE UNAVAILABLE" ||
                motorState == "TURN-SPACE WAIT FOR REPLAN";
            // In Advance with no motor demand, standing still is intentional, so stall tracking is
            // cleared.
            if (mode == DriveMode.Advance && !controllerActive)
            { ResetMeasuredStall368(); return false; }

            Vector3 facing = Horizontal(anchor.forward);
            if (facing.sqrMagnitude < 0.01f) { ResetMeasuredStall368(); return false; }
            float now = Time.time;
            Vector3 center = body.worldCenterOfMass;
            bool power = mode == DriveMode.Advance && unifiedMotorDesired09310 > 0.05f;
            bool repeatedTurns = ObserveStationaryTurns369(now, center, facing);
            // Moving more than 0.45 or turning more than 8 degrees restarts the timer from here.
            // During repeated turns the heading test is skipped, since turning is then the
            // symptom.
            if (noProgressSince332 < 0f ||
                FlatDistance(center, noProgressPoint332) > 0.45f ||
                (!repeatedTurns && Vector3.Angle(facing, noProgressHeading332) > 8f))
            {
                // The turn watch is kept across the re-anchor, and the powered flag restarts from
                // this sample.
                ResetMeasuredStall368(true); stalledUnderPower368 = power;
                noProgressSince332 = now; noProgressPoint332 = center; noProgressHeading332 = facing;
                return false;
            }
            // Once any sample in the window was under power, the stall counts as powered.
            stalledUnderPower368 |= power;
            // By precedence this waits unless 5 s have passed (or repeated turns bypass the wait),
            // and it also waits while the 2 s backout cooldown runs.
            if (!repeatedTurns && now - noProgressSince332 < 5f ||
                Time.time < nextMeasuredBackout332)
                return false;

            // A hull still moving faster than 0.65 or yawing faster than 0.22 gets a 0.55 s brake
            // pulse, at most one every 2 s, instead of an exit.
            if (Horizontal(body.velocity).sqrMagnitude > 0.65f * 0.65f ||
                Mathf.Abs(body.angularVelocity.y) > 0.22f)
            {
                if (now >= nextStallBrake368)
                { stallBrakeUntil368 = now + 0.55f; nextStallBrake368 = now + 2f; }
                return false;
            }

            nextMeasuredBackout332 = now + 2f;
            // measuredStall332 true bypasses the evidence gate, so a confirmed stall is enough
            // reason to test straight exits.
            if (TryVerifiedDeadlockExit192(repeatedTurns ? "MelsavelTrack369 repeated stationary turns" : "MelsavelTrack369 measured chassis stall", false, true))
            { ResetMeasuredStall368(); return true; }
            // No checked straight exit means Melsavel stops instead of sliding or colliding.
            AskAllyForRearSpace243(-facing, 3.5f);
            if (global::MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelNav332] " + Kind + " #" + GetInstanceID() +
                          " measured stall; backout unavailable: " + verifiedDeadlockExitStatus192);
            return false;
        }
        /// <summary>
        /// Handles a tank that has no route. It tries, in order, to resume a short clear lane, to
        /// replan or detour toward the enemy every 1.45 s, and to take a solo detour. It then tries
        /// a corner route, a verified deadlock exit, and a contact slide or recovery after recent
        /// hull contact. The first step that succeeds ends the call.
        /// </summary>
        private void WaitForPath(string why)
        {
            // Any reason other than one containing "cooldown", including null, extends
            // terrainEaseUntil067 by 6 s.
            if (why == null || why.IndexOf("cooldown", StringComparison.Ordinal) < 0) terrainEaseUntil067 = Time.time + 6f;
            if (TryResumeShortClearLane0939()) return;
            // pathWaitStarted is set only on entry, so repeated calls measure all waiting timers
            // from the first one.
            if (mode != DriveMode.WaitPath)
            {
                SetMode(DriveMode.WaitPath, 0f);
                pathWaitStarted = Time.time;
                nextWaitRouteProbe09312 = Time.time + 0.55f;
                NavEvent("Waiting for path: " + why);
            }
            currentThrottle = 0f;
            // The next probe is pulled to within 0.25 s but never pushed later.
            nextProbe = Mathf.Min(nextProbe, Time.time + 0.25f);
            // The first route probe runs 0.55 s after entering the wait, then every 1.45 s.
            if (!recoveryActive && enemy != null && hasTarget && Time.time >= nextWaitRouteProbe09312)
            {
                nextWaitRouteProbe09312 = Time.time + 1.45f;
                Vector3 toward = Horizontal(enemy.position - anchor.position);
                if (toward.sqrMagnitude > 0.01f)
                {
                    float distance = FlatDistance(anchor.position, enemy.position);
                    // A successful plan releases the wait toward its first waypoint through
                    // ResumePathDrive.
                    if (PlanPath(toward, distance, obstructedTarget) && waypoints.Count > 0)
                    {
                        desiredDirection = Horizontal(waypoints[0] - anchor.position);
                        predictiveRouteStatus09312 = "wait released: predicted route available";
                        ResumePathDrive(); return;
                    }
                    if (!planDeferred && TrySideDetour(toward))
                    {
                        desiredDirection = Horizontal(waypoints[0] - anchor.position);
                        predictiveRouteStatus09312 = "wait released: scored side passage";
                        ResumePathDrive(); return;
                    }
                }
            }
            // A proven failed/no-route approach may still be solo lateral relief.
            if (TrySoloWaitPathDetour170()) return;
            // scanExpired means a failed grid scan near its start point found no seed exits but
            // did reject seeds for hull or yaw.
            bool scanExpired =
                (gridSeedExits243 == 0 && Time.time < failedGridUntil242 &&
                 FlatDistance(anchor.position, failedGridStart242) < TankHalfWidth &&
                 seedHullRejects244 + seedYawRejects244 > 0);
            // Corner routes are tried only after 1.5 s of waiting with the planner window closed.
            // The hull must be slow (squared speed under 0.4), and there must be wall contact
            // within 5 s or an expired scan.
            if (!recoveryActive
                && !holdingForShot
                && Time.time >= plannerWindowUntil242
                && Time.time - pathWaitStarted > 1.5f
                && ((Time.time - recentWallTime077 < 5f || scanExpired)
                    && body != null && Horizontal(body.velocity).sqrMagnitude < 0.4f)
                && TryCornerRoute242())
                return;
            // A completed halt plus a repeated checked route rejection is a jam.
            // Recover with verified forward or reverse motion; never rotate blindly or
            // accept laterals.
            if (!recoveryActive && TryVerifiedDeadlockExit192("stalled WaitPath: " + why, false))
                return;
            bool stillStopped = body != null && Horizontal(body.velocity).magnitude < 0.55f;
            bool recentContact = Time.time - recentWallTime077 < 5f &&
                                 FlatDistance(anchor.position, recentWallTankPosition0931288) < 1.25f;
            // Recovery remains available once the planner window has passed.
            if (!recoveryActive &&
                Time.time >= plannerWindowUntil242 &&
                stillStopped &&
                recentContact &&
                Time.time - pathWaitStarted > 1.5f &&
                Time.time - lastRecoveryBlockedAt0937 > 1f)
            {
                // Contact retries run at most every 3 s unless the tank has moved more than 1.25
                // from the last retry point.
                if (Time.time >= nextContactRetry299 ||
                    FlatDistance(anchor.position, contactRetryOrigin299) > 1.25f)
                {
                    lastRecoveryBlockedAt0937 = Time.time;
                    nextContactRetry299 = Time.time + 3f;
                    contactRetryOrigin299 = anchor.position;
                    if (TryNoYawContactSlide173())
                    { jamStatus0937 = "v176 WaitPath released into checked contact slide"; return; }
                    StartRecovery("recent hull contact: waiting for physical exit");
                    return;
                }
            }
            // After 3 s without a route, only the status text changes; the tank keeps waiting
            // rather than reversing.
            if (!recoveryActive && Time.time - pathWaitStarted > 3f)
                predictiveRouteStatus09312 = "no route yet: rerouting, NOT reversing";
        }
        /// <summary>
        /// Commits to a single waypoint 4.5 ahead when the enemy direction is within 24 degrees of
        /// the heading. The tank must stay out of covered or guarded range, the lane must be free
        /// of allies for 6, and ground and the corner leg must check out. toward is expected to be
        /// a unit vector, since 4.5 is added along it. enemy must be set, because its position is
        /// read.
        /// </summary>
        private bool TryShortApproach243(Vector3 toward)
        {
            Vector3 p = anchor.position;
            Vector3 heading = Horizontal(anchor.forward);
            Vector3 destination = p + toward * 4.5f;
            if (CoveredRange312() || WouldDriveIntoRange230(toward, false) ||
                Vector3.Angle(heading, toward) > 24f || StalledHere242(toward) ||
                FriendlyInLane(toward, 6f, 0.65f) != null ||
                !DrivableShortGround079(toward) || !CornerLeg242(p, heading, destination))
                return false;
            waypoints.Clear(); waypoints.Add(destination); waypointIndex = 0;
            lastTargetPosition = enemy.position; lastPlanTime = Time.time;
            forwardBlocked = turningLaneBlocked0935 = false;
            desiredDirection = toward; SetMode(DriveMode.Advance, 0f);
            predictiveRouteStatus09312 = "short approach checked; monitoring travel"; return true;
        }
        /// <summary>
        /// Rate-limits to one message per 4 s; messages in between are dropped, not queued.
        /// </summary>
        private void TraceNavigation243(string message)
        {
            if (Time.time < nextNavLog243) return;
            nextNavLog243 = Time.time + 4f;
            Debug.Log("[MelsavelNav243] " + Kind + " #" + GetInstanceID() + " " + message);
        }
        /// <summary>
        /// Only leaves WaitPath; in any other mode it does nothing.
        /// </summary>
        private void ResumePathDrive()
        {
            if (mode == DriveMode.WaitPath) { SetMode(DriveMode.Advance, 0f); NavEvent("Route ready; driving"); }
        }
        /// <summary>
        /// Starts physical recovery only when there is evidence: recent contact, an obstructed
        /// open-ground stall, or a confirmed pre-wall stall. It then tries, in order, a staged
        /// straight back, a contact slide, contact relief, a reverse at angles up to 38 degrees,
        /// another contact slide and finally a recovery turn.
        /// </summary>
        private void StartRecovery(string reason, bool confirmedPreWallStall0931241 = false)
        {
            // Nothing starts during an active recovery, before escapeRetryAt, or inside the
            // planner window while waiting for a path.
            if (recoveryActive || Time.time < escapeRetryAt || anchor == null ||
                (mode == DriveMode.WaitPath && Time.time < plannerWindowUntil242)) return;
            bool stopped = body != null && Horizontal(body.velocity).magnitude < 0.65f;
            // Contact evidence is any wall contact within 1.85 s. It also counts when the reason
            // is a hull-contact reason, the tank is stopped, and contact came within 5 s and 1.25
            // units.
            bool recentContactFinding =
                Time.time - recentWallTime077 < 1.85f ||
                (reason.StartsWith("recent hull contact", StringComparison.Ordinal) && stopped &&
                 Time.time - recentWallTime077 < 5f &&
                 FlatDistance(anchor.position, recentWallTankPosition0931288) < 1.25f);
            Vector3 heading = Horizontal(anchor.forward);
            bool directionObstructed = forwardBlocked || (heading.sqrMagnitude > 0.01f &&
                                                         !CorridorClear(anchor.position, anchor.position + heading.normalized * 4.2f, false));
            // An open-ground stall needs at least 4.4 s blocked while stopped, a blocked
            // direction, and no ally within 6.5 ahead, so a queue behind a friend does not trigger
            // reversing.
            bool openGroundStall = mode == DriveMode.Advance && hasTarget && blockedSeconds >= 4.4f &&
                                   stopped && directionObstructed && desiredDirection.sqrMagnitude > 0.01f &&
                                   FriendlyInLane(Horizontal(anchor.forward), 6.5f, 0.65f) == null;
            if (!recentContactFinding && !openGroundStall && !confirmedPreWallStall0931241)
            {
                predictiveRouteStatus09312 = "recovery denied: no physical jam (" + reason + ")";
                // If the lane ahead is clear but the tank has sat 3.2 s, it flips the turn side
                // and clears its route to replan instead of reversing, at most every 3 s.
                if (mode == DriveMode.Advance && hasTarget && blockedSeconds >= 3.2f && stopped &&
                    !directionObstructed && Time.time >= nextClearLaneReplan0931256 && !holdingForShot)
                {
                    nextClearLaneReplan0931256 = Time.time + 3f;
                    turnPreference = -turnPreference;
                    waypoints.Clear();
                    waypointIndex = 0;
                    blockedSeconds = 0f;
                    lastPlanTime = -100f;
                    nextProbe = Time.time;
                    watchdogTime = Time.time;
                    predictiveRouteStatus09312 = "v56 open lane stall: retry navigation without reversing";
                    NavEvent("Open-ground stall: replan rather than reverse");
                }
                return;
            }
            // Recoveries within 30 s and 4 units of the last one count as repeats, capped at 20; a
            // new spot resets the repeat and failure history.
            if (Time.time - previousRecoveryAt077 < 30f &&
                FlatDistance(anchor.position, previousRecoverySpot077) < 4f)
            {
                repeatedAtSpot077 = Mathf.Min(20, repeatedAtSpot077 + 1);
            }
            else
            {
                repeatedAtSpot077 = 0;
                // A new spot starts with a clean failure history.
                consecutiveContactFailures093 = 0; contactRetryReadyAt0931228 = -100f;
                lastJammedDepartureAt093 = previousJammedDepartureAt093 = -100f;
            }
            previousRecoverySpot077 = anchor.position;
            previousRecoveryAt077 = Time.time;
            if (recentContactFinding && stopped) ProbeStaticHullPenetration190(false);
            // Clears any staged lane length from an earlier exit so the staged attempt below
            // starts fresh.
            stagedRearApproved150 = 0f;
            recoveryActive = true;
            recoveryBeganAt0931235 = Time.time;
            escapingWall = false;
            if (Kind != WW2TankKind.StuGIII && tacticalWaypointActive0931217)
            {
                tacticalRejected0931217 = tacticalPoint0931217; tacticalRejectedAt0931217 = Time.time;
                tacticalWaypointActive0931217 = false; tacticalStatus0931217 = "recovery superseded tactical waypoint";
            }
            stugHoldingPosition = false;
            RememberBlockedReturn0931227(reason);
            RememberFailedApproach(reason);
            failedPosition = anchor.position;
            failedTime = Time.time;
            lastRecoveryReason = reason;
            recoveryCount++;
            NavEvent("Recovery #" + recoveryCount + ": " + reason);
            waypoints.Clear();
            waypointIndex = 0;
            // The reverse heading is the hull facing, falling back to the enemy direction when the
            // facing is flat; that fallback reads enemy.position.
            reverseHeading = Horizontal(anchor.forward);
            if (reverseHeading.sqrMagnitude < 0.001f) reverseHeading = Horizontal(enemy.position - anchor.position);
            turnPreference = -turnPreference;
            recoveryOrigin = anchor.position;
            recoverySamplePosition = anchor.position;
            recoverySampleTime = Time.time;
            rearUnstickRetries = 0; escapeExtensions0931 = 0;
            // The reverse goal grows 0.6 per recovery from 4.2, capped at 7: recovery 1 gives 4.8,
            // recovery 4 gives 6.6, and recovery 5 would be 7.2 and is capped.
            reverseGoal = Mathf.Min(7f, 4.2f + recoveryCount * 0.6f);
            currentThrottle = 0f;
            blockedSeconds = 0f;
            if (TryStagedStraightBack0931288(false))
            { jamStatus0937 = "v88 checked no-yaw wall departure"; return; }
            if (TryNoYawContactSlide173())
            { jamStatus0937 = "v176 contact: moving out before trying another pivot"; return; }
            // Contact relief is chosen after two repeats at this spot, a hull-contact reason
            // within 1.4 s of contact, or a confirmed pre-wall stall within 3 s.
            if ((repeatedAtSpot077 >= 2 ||
                (reason.StartsWith("recent hull contact", StringComparison.Ordinal) &&
                 Time.time - recentWallTime077 < 1.4f) ||
                (confirmedPreWallStall0931241 && Time.time - recentWallTime077 < 3f)) &&
                TryBeginContactRelief077())
            { jamStatus0937 = "contact-based departure selected"; return; }
            rearClear = false;
            Vector3 baseReverse = reverseHeading;
            // Straight back is tried first, then 20 and 38 degree offsets, the flipped turn
            // preference side first at each angle; the first safe one sets reverseHeading.
            foreach (float offset in new float[] { 0f, turnPreference * 20f, -turnPreference * 20f,
                                                   turnPreference * 38f, -turnPreference * 38f })
            {
                Vector3 candidate = Horizontal(Quaternion.Euler(0f, offset, 0f) * baseReverse);
                if (SafeReverse(candidate, CornerCrawlProbe310, global::MelsavelDiagnostics.Verbose, false))
                {
                    reverseHeading = candidate; rearClear = true; break;
                }
            }
            if (rearClear) SetMode(DriveMode.Reverse, 6f);
            else if (!TryNoYawContactSlide173()) BeginRecoveryTurn();
            nextRearProbe = Time.time;
            if (global::MelsavelDiagnostics.Verbose && Time.time > nextLog)
            {
                nextLog = Time.time + 2f;
                Debug.Log("[MelsavelNav060] " + Kind + " recovery " + mode + ": " + reason +
                          " (attempt " + recoveryCount + ")");
            }
        }

        /// <summary>
        /// Fills collected with colliders overlapping a box around the hull pose at the given
        /// point. The box sits 1.1 above the ground and is padded 0.13 past the hull front, rear
        /// and sides. Ignored, pushable, supporting-floor and pose-supporting mesh colliders are
        /// skipped. It returns false when there is no ground or the hit buffer filled up, since
        /// hits may then be missing.
        /// </summary>
        private bool CollectHullObstacles0931288(Vector3 at, Vector3 facing, HashSet<Collider> collected)
        {
            collected.Clear();
            if (!GroundY(at, out float ground, true)) return false;
            float lead = HullFront68 + 0.13f;
            float tail = HullRear68 + 0.13f;
            // The box centre shifts forward by half the difference of front and rear reach.
            // Example: front 3 and rear 2 give lead 3.13 and tail 2.13, a 0.5 shift and a half
            // length of 2.63.
            Vector3 center = new Vector3(at.x, ground + 1.1f, at.z) + facing * ((lead - tail) * 0.5f);
            Vector3 halfExtents = new Vector3(EffectiveHalfWidth + 0.13f, 0.72f, (lead + tail) * 0.5f);
            Quaternion rotation = Quaternion.LookRotation(facing, Vector3.up);
            // All layers except Ignore Raycast are queried, and trigger colliders are ignored.
            int count = Physics.OverlapBoxNonAlloc(center, halfExtents, clearanceHits, rotation, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore);
            if (count >= clearanceHits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider hit = clearanceHits[i];
                if (hit == null || IgnoreNavCollider329(hit) || IsPushableBody(hit) ||
                    IsSupportingFloor(hit, at, ground))
                    continue;
                if (hit is MeshCollider meshHit &&
                    MeshSupportsPose329(meshHit, center, rotation, halfExtents))
                    continue;
                collected.Add(hit);
            }
            return true;
        }

        // Straight back is accepted only when no sampled pose touches a collider that
        // the current hull pose does not already touch.
        private bool StraightBackDoesNotAddCollision0931288(Vector3 back)
        {
            // The facing stays fixed at every sample, so only pure translation is tested.
            Vector3 facing = Horizontal(anchor.forward);
            if (facing.sqrMagnitude < 0.01f) return false;
            HashSet<Collider> original = new HashSet<Collider>();
            HashSet<Collider> checkedOriginal = new HashSet<Collider>();
            if (!CollectHullObstacles0931288(anchor.position, facing, original)) return false;
            // Poses at 0.7, 1.4, 2.1 and 2.8 behind must each touch only colliders the current
            // pose already touches.
            foreach (float distance in new float[] { 0.7f, 1.4f, 2.1f, 2.8f })
            {
                if (!CollectHullObstacles0931288(anchor.position + back * distance, facing, checkedOriginal)) return false;
                foreach (Collider collider in checkedOriginal)
                    if (!original.Contains(collider)) return false;
            }
            // The direction must also not point into the recorded wall-away vector; when that
            // vector is zero the dot product is 0 and passes.
            return Vector3.Dot(back, Horizontal(recentWallAway077)) >= -0.04f;
        }
    }
}
