/*
 * Turns the tank AI's navigation state into Rigidbody velocity changes and yaw torque, and handles
 * the StuG parking lock, cruise speeds and several turn-space and wall-clearance aids. Most
 * driving requests pass through UnifiedMotorApply09310, which adjusts them for recovery alignment
 * and gun range before ExecuteDrive424 applies forces. TurnSpaceGate0931300 and TryWallApproach233
 * take over when a sharp turn or a close wall blocks normal driving: they brake, pivot, stage
 * forward, back off or clear the route so a wider path is planned. TryWallApproach233 reads the
 * flags that SampleWallApproach233 caches, so the sample must run first in the same percept.
 * Shared fields such as waypoints, mode and the stage timers carry state between these methods and
 * frames.
 */
using System;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
/// <summary>
/// Each call re-checks the parking conditions and either applies or releases the StuG XZ freeze;
/// other kinds are never affected.
/// </summary>
private void UpdateStuGParkingLock0931216() {
    if (Kind != WW2TankKind.StuGIII) return;
    // Parking needs a live, dynamic body, the battle phase, no recovery, a target within the
    // vehicle's range plus 2 units, and either a reached standoff, a held shot or Hold mode.
    bool parking = body != null && !body.isKinematic && anchor != null &&
        MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle && !dead && !recoveryActive && hasTarget && enemy != null &&
        FlatDistance(anchor.position, enemy.position) <= MelsavelTankRanges.ForVehicle(Kind, unit as Unit) + 2f &&
        (stugStandOffReached0931210 || holdingForShot || mode == DriveMode.Hold);
    if (!parking) { ReleaseStuGParkingLock0931216(); return; }
    // The original constraints are captured only on the first locking call, so repeated calls do
    // not overwrite them with already-frozen flags.
    if (!stugXZLocked0931216) {
        // Remember the original constraints so the parking lock can be released later.
        stugOriginalXZConstraints0931216 = body.constraints;
        stugXZLocked0931216 = true;
    }
    const RigidbodyConstraints xzLock = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
    // The X and Z freeze bits are added only when either is missing, and other constraint bits are
    // kept.
    if ((body.constraints & xzLock) != xzLock) body.constraints |= xzLock;
    BrakeHorizontalMotion();
}

        /// <summary>
        /// Runs after the frame's Update calls, so the compatibility enforcement and the target
        /// override act after them.
        /// </summary>
        private void LateUpdate() {
            // A possessed unit is left alone, so neither the tactics check nor the target override
            // runs for it.
            if (MelsavelPossession424.Owns(unit as Unit)) return;
            // Tactics compatibility is enforced at most once every 2 seconds; the ground-target
            // override below runs every frame.
            if (Time.time >= nextTacticsCompatibilityCheck) {
                nextTacticsCompatibilityCheck = Time.time + 2f;
                MelsavelTacticsCompatibility.Enforce(unit as Unit);
            }

            MelsavelGroundTargeting.OverrideNativeTarget(unit as Unit, groundTargetUnit);
        }

        private float UnifiedCruiseSpeed09310() {
            return CruiseForTest382(Kind, unit as Unit);
        }

        /// <summary>
        /// Static, so it can run without an instance; owner is only read for the StuGIII kind, and
        /// any kind not listed cruises at 2.75.
        /// </summary>
        internal static float CruiseForTest382(WW2TankKind kind, Unit owner) {
            switch (kind) {
                case WW2TankKind.PanzerII: return 3.65f;
                case WW2TankKind.BT7: return 4.1f;
                case WW2TankKind.KV1: return 2.15f;
                case WW2TankKind.KV2: return 1.75f;
                case WW2TankKind.Panzer38t: return 3.15f;
                case WW2TankKind.CharB1Bis: return 2.05f;
                case WW2TankKind.MatildaII: return 2.00f;
                case WW2TankKind.PanzerIII: return PanzerIIICruiseSpeed;
                case WW2TankKind.T34: return 3.25f;
                case WW2TankKind.T34L11: return 3.20f;
                case WW2TankKind.Sherman: return 3.05f;
                case WW2TankKind.Sherman76: return 3.05f;
                case WW2TankKind.Firefly: return 3.05f;
                case WW2TankKind.IS2: return 1.95f;
                case WW2TankKind.TigerII: return 2.05f;
                case WW2TankKind.TigerI: return 2.4f;
                case WW2TankKind.Panther: return 2.8f;
                case WW2TankKind.StuGIII:
                    // The Jagdtiger and SU-85 share the StuG kind but cruise at their own speeds.
                    if (MelsavelTestTankCatalog382.IsJagdtiger060(owner)) return 1.75f;
                    // Jagdtiger is tested before SU-85, so an owner matching both gets 1.75; a
                    // plain StuG gets 2.75.
                    return MelsavelTankRanges.IsSU85(owner) ? 3.25f : 2.75f;
                default: return 2.75f;
            }
        }


/// <summary>
/// Takes a tank out of WaitPath when the hull can drive a short open lane toward its waypoint,
/// instead of waiting for the planner.
/// </summary>
private void TryReleaseFalseWait09310() {
    if (mode != DriveMode.WaitPath || recoveryActive || !hasTarget ||
        enemy == null || anchor == null || Time.time < escapeRetryAt || CoveredRange312() ||
        Time.time < unifiedMotorNextWaitProbe09310) return;
    // The probe is rate-limited to once every 0.5 s, and the limit applies even when the probe
    // then fails.
    unifiedMotorNextWaitProbe09310 = Time.time + 0.5f;
    // First try to resume a short clear lane.
    if (TryResumeShortClearLane0939()) { unifiedMotorWaitReleases09310++; return; }
    // Do not launch from WaitPath during a fresh wall retreat; the next
    // bounded plan must decide.
    if (Time.time - recentWallTime077 < 2.5f) return;
    // Without terrain data none of the ground and corridor checks below can be judged, so no
    // release is attempted.
    if (!terrainKnown) return;
    Vector3 h = Horizontal(anchor.forward);
    // The lane is judged toward the current waypoint, or toward the enemy once the route is used
    // up.
    Vector3 wp = waypointIndex < waypoints.Count ? Horizontal(waypoints[waypointIndex] - anchor.position) : Horizontal(enemy.position - anchor.position);
    // The hull heading must be within 35 degrees of the waypoint direction, both lanes must be
    // open, no failed route or high failure penalty may lie just ahead, and no friendly unit may
    // be in a 7-unit lane.
    if (h.sqrMagnitude < 0.01f || wp.sqrMagnitude < 0.01f || BlockedReturnLaneAhead0931227(anchor.position, h) ||
        BlockedReturnLaneAhead0931227(anchor.position, wp) || RepeatedFailedRoute0931(anchor.position + h.normalized * (TankHalfWidth + 1.7f), h) ||
        FailurePenalty(anchor.position + h.normalized * (TankHalfWidth + 1.7f), h) > 18f || Vector3.Angle(h, wp) > 35f ||
        FriendlyInLane(h, 7f, 0.65f) != null) return;
    var start = anchor.position;
    // The exit point lies half a hull width plus 1.1 units ahead, which is the stretch the
    // corridor check must find clear.
    var exit = start + h * (TankHalfWidth + 1.1f);
    if (!DrivableShortGround079(h) || !CorridorClear(start, exit, false) || !HullPoseClear(start + h * TankHalfWidth, h) ||
        !PlannedYawSweepWithMargin0931282(start, h, wp, 0.2f) || !ContactDepartureClear077(h, 2.85f)) return;
    // Block flags and watchdog timers restart from now, and the next probe is set 0.5 s ahead,
    // before Advance resumes along the hull heading.
    forwardBlocked = false; turningLaneBlocked0935 = false; desiredDirection = h;
    blockedSeconds = 0f; watchdogPosition = anchor.position; watchdogTime = Time.time;
    lastPlanTime = Time.time; nextProbe = Time.time + 0.5f;
    SetMode(DriveMode.Advance, 0f);
    deadlockState0939 = "v93.10: short physical lane cleared planner wait";
    unifiedMotorWaitReleases09310++;
    NavEvent("Unified motor: cleared false WaitPath on open ground");
}

/// <summary>
/// Returns the uphill grade the tracks are climbing, limited by the hull's own pitch;
/// ExecuteDrive424 uses it as extra traction.
/// </summary>
private float UphillGrade322(Vector3 heading)
{
    // The grade is re-sampled every 0.23 s or once the heading turns by roughly 10 degrees (dot
    // below 0.985). The hull pitch sign flips when driving backward, so reversing up a slope also
    // counts as climbing.
    if (Time.time >= slopeProbeTime322 || Vector3.Dot(heading, slopeProbeHeading322) < 0.985f) { slopeProbeTime322 = Time.time + 0.23f; slopeProbeHeading322 = heading; slopeGrade322 = SampleTrackGrade322(heading, out float measured) ? measured : 0f; } float hull = Vector3.Dot(anchor.forward, heading) >= 0f ? anchor.forward.y : -anchor.forward.y;
    // Both values must exceed 0.1 and the smaller one wins: a sampled grade of 0.3 with a hull
    // pitch of 0.2 returns 0.2.
    return hull > 0.1f && slopeGrade322 > 0.1f ? Mathf.Min(slopeGrade322, hull) : 0f;
}


// Applies recovery alignment and the gun-range guard, then hands the request
// to the drive.
private void UnifiedMotorApply09310(string state, Vector3 travel, float targetSpeed, float acceleration, Vector3 look, bool brake, bool preciseYaw = false)
{
    // In a contact slide only the speed cap and held heading apply; the recovery alignment branch
    // below is skipped.
    if (recoveryActive && mode == DriveMode.ContactRelief && noYawContactSlide173 && !brake) {
        // Contact slide: cap the reverse creep and hold the current hull heading.
        targetSpeed = Mathf.Min(targetSpeed, 2.1f);
        look = Horizontal(anchor.forward);
    }
    else if (recoveryActive && !brake && anchor != null && targetSpeed > 0.05f) {
        Vector3 forward = Horizontal(anchor.forward);
        Vector3 h = Horizontal(travel);
        // A travel direction behind the hull counts as reversing, so the chassis axis to match is
        // the opposite of the travel direction.
        bool reverse = Vector3.Dot(forward, h) < 0f;
        Vector3 chassis = reverse ? -h : h;
        // A corner exit or precise yaw keeps its own look direction.
        bool ownsExitArc = cornerExitActive309 || preciseYaw;
        if (!ownsExitArc) look = chassis;
        // During a verified deadlock exit with precise yaw, the hull must match the look direction
        // instead of the travel axis.
        if (verifiedDeadlockExitActive192 && preciseYaw) chassis = Horizontal(look);
        // A hull more than 8 degrees off its axis brakes in place to turn. Otherwise the travel
        // direction snaps onto the hull axis, so recovery never drives sideways.
        if (Vector3.Angle(forward, chassis) > 8f)
        {
            brake = true; targetSpeed = 0f; state = "RECOVERY ALIGN (NO SIDEWAYS DRIVE)";
        }
        else travel = reverse ? -forward : forward;
    }
    // Reversing or contact-relief recovery is exempt from the range brake so it can still back
    // away.
    bool recoveryReverse = recoveryActive && (mode == DriveMode.Reverse || mode == DriveMode.ContactRelief);
    Vector3 measuredTravel = Horizontal(travel);
    // A covered asset is a tank already in covered range, in Advance with no waypoints left and
    // with navigation not owning the hull; any further motion counts as inward.
    bool coveredAsset = CoveredRange312() && !NavigationOwnsHull251() && mode == DriveMode.Advance && !(waypointIndex < waypoints.Count);
    // Explicit gun-range predicate. Inside range, remove any attempt to
    // continue inward, while leaving standoff retreat and firing routes available.
    rangeBrake232 = !brake && targetSpeed > 0.05f && !recoveryReverse && (coveredAsset || WouldDriveIntoRange230(measuredTravel, true));
    // A range brake during recovery either yields to the recovery, when RecoveryHullClear0931 is
    // false, or ends it and returns to Advance with an immediate replan.
    if (rangeBrake232 && recoveryActive) {
        if (!RecoveryHullClear0931(measuredTravel)) rangeBrake232 = false;
        else { recoveryActive = false; escapingWall = false; forwardBlocked = false; SetMode(DriveMode.Advance, 0f); lastPlanTime = -10f; nextProbe = 0f; }
    }
    if (rangeBrake232) {
        state = coveredAsset ? "IN RANGE: WAITING FOR FIRING ROUTE" : "IN GUN RANGE: PARKING INWARD DRIVE";
        brake = true; targetSpeed = 0f;
        // If the look direction itself points inward or a stage is running, yaw is cancelled with
        // a zero look and any remaining route is dropped, so the tank stays parked.
        if (coveredAsset || turnStageActive0931300 || WouldDriveIntoRange230(Horizontal(look), false)) {
            turnStageActive0931300 = false;
            look = Vector3.zero;
            if (waypointIndex < waypoints.Count) { waypoints.Clear(); waypointIndex = 0; globalRouteActive121 = false; lastPlanTime = -10f; nextProbe = 0f; }
        }
    }
    else if (!brake && targetSpeed > 0.05f) ReleaseFiringHoldXZ178();
    ExecuteDrive424(state, travel, targetSpeed, acceleration, look, brake, preciseYaw);
}


/// <summary>
/// Applies one motor request to the Rigidbody: velocity change along the travel direction, braking,
/// uphill help and yaw torque toward the look direction.
/// </summary>
private void ExecuteDrive424(string state, Vector3 travel, float targetSpeed,
    float acceleration, Vector3 look, bool brake, bool preciseYaw)
{
    unifiedMotorState09310 = state;
    unifiedMotorDesired09310 = targetSpeed;
    // State and desired speed are recorded even when no force can be applied to a missing or
    // kinematic body.
    if (body == null || body.isKinematic) return;
    Vector3 velocity = body.velocity; velocity.y = 0f;
    Vector3 h0 = Horizontal(travel);
    // Measured speed is the velocity along the travel direction, or total horizontal speed when
    // there is no travel direction.
    unifiedMotorMeasured09310 = h0.sqrMagnitude > 0.01f ? Vector3.Dot(velocity, h0) : velocity.magnitude;
    if (brake)
    {
        // Hard brake while parked at range or holding for a shot; otherwise
        // decay the horizontal velocity.
        if (!recoveryActive && hasTarget && (rangeBrake232 ||
            (Kind == WW2TankKind.StuGIII && (stugStandOffReached0931210 || holdingForShot)) ||
            (Kind != WW2TankKind.StuGIII && holdingForShot))) BrakeHorizontalMotion();
        else { Vector3 g = Vector3.ClampMagnitude(-velocity, Time.fixedDeltaTime * 18f); body.AddForce(g, ForceMode.VelocityChange); }
    }
    else if (h0.sqrMagnitude > 0.01f)
    {
        // The request is the velocity change needed to reach the target speed along the travel
        // direction.
        Vector3 req = h0 * targetSpeed - velocity;
        // During recovery (outside a contact slide), damp sideways slip.
        if (recoveryActive && !noYawContactSlide173 && terrainKnown)
        {
            // The sideways part of velocity is 65% cancelled, so the hull slides less while
            // recovering.
            Vector3 lat = velocity - h0 * Vector3.Dot(velocity, h0);
            req -= lat * 0.65f;
        }
        float grade = noYawContactSlide173 ? 0f : UphillGrade322(h0);
        if (grade > 0f)
        {
            unifiedMotorState09310 = state + " / UPHILL TRACTION";
            float along = Vector3.Dot(velocity, h0);
            // Extra acceleration is gravity times grade, capped at 5: with gravity -9.81 and grade
            // 0.2 it adds 1.96.
            float extra = Mathf.Min(5.0f, Mathf.Abs(Physics.gravity.y) * grade);
            acceleration += extra;
            // The uphill push is added only while still below the target speed, so it does not
            // overshoot.
            if (along < targetSpeed) req += h0 * (extra * Time.fixedDeltaTime);
        }
        // The change per step is capped at acceleration times the fixed step: 14 with a 0.02 s
        // step allows 0.28.
        Vector3 f = Vector3.ClampMagnitude(req, acceleration * Time.fixedDeltaTime);
        body.AddForce(f, ForceMode.VelocityChange);
    }
    Vector3 desiredLook = Horizontal(look), forward = anchor != null ? Horizontal(anchor.forward) : Vector3.zero;
    if (desiredLook.sqrMagnitude > 0.01f && forward.sqrMagnitude > 0.01f)
    {
        float error = Vector3.SignedAngle(forward, desiredLook, Vector3.up);
        // Precise or recovery yaw chases a target rate: 30 degrees of error gives 1.44 rad/s,
        // clamped to 0.72, minus the current rate, times 7. Normal yaw is proportional, 30 degrees
        // gives 3.15 before the rate damping. Both results are clamped to ±3.7.
        float yawAccel = preciseYaw || (recoveryActive && !noYawContactSlide173) ? (Mathf.Clamp(error * Mathf.Deg2Rad * 2.75f, -0.72f, 0.72f) - body.angularVelocity.y) * 7f : error * .105f - body.angularVelocity.y * 2.2f;
        body.AddTorque(Vector3.up * Mathf.Clamp(yawAccel, -3.7f, 3.7f), ForceMode.Acceleration);
    }
}



/// <summary>
/// Returns true while a committed turn toward the current waypoint is under way; any unmet
/// precondition clears the commitment.
/// </summary>
private bool MaintainRouteTurn0931281(Vector3 forward, Vector3 towardWaypoint) {
    if (anchor == null || mode != DriveMode.Advance || recoveryActive || !hasTarget || waypointIndex >= waypoints.Count) {
        routeTurnCommitted0931281 = false; routeTurnWaypointIndex0931281 = -1; routeTurnAlignedSince0931281 = -1f; return false;
    }
    var wp = waypoints[waypointIndex];
    var distance = FlatDistance(anchor.position, wp);
    float angle = Vector3.Angle(forward, towardWaypoint);
    // A new index, or the same index whose waypoint moved more than half a hull width, counts as a
    // new waypoint and resets the commitment.
    bool waypointChanged = routeTurnWaypointIndex0931281 != waypointIndex || FlatDistance(routeTurnWaypoint0931281, wp) > TankHalfWidth;
    if (waypointChanged) { routeTurnCommitted0931281 = false; routeTurnWaypointIndex0931281 = waypointIndex; routeTurnWaypoint0931281 = wp; routeTurnAlignedSince0931281 = -1f; }
    // A turn is committed only when the waypoint is at least 30 degrees off and still outside the
    // waypoint radius.
    if (!routeTurnCommitted0931281 && angle >= 30f && distance > WaypointRadius) {
        routeTurnCommitted0931281 = true;
        routeTurnYawNextProbe0931281 = 0f;
        routeTurnAlignedSince0931281 = -1f;
        unifiedMotorNextLaneProbe09310 = 0f;
        if (MelsavelDiagnostics.Verbose) UnityEngine.Debug.Log("[MelsavelNav81] " + Kind + " committed waypoint turn, angle=" + angle.ToString("F0") + " distance=" + distance.ToString("F1"));
    }
    if (!routeTurnCommitted0931281) return false;
    // The commitment ends only after the heading stays within 10 degrees for 0.4 s in a row;
    // drifting out again restarts that timer.
    if (angle <= 10f) {
        if (routeTurnAlignedSince0931281 < 0f) routeTurnAlignedSince0931281 = Time.time;
        if (Time.time - routeTurnAlignedSince0931281 >= .4f) { routeTurnCommitted0931281 = false; return false; }
    } else routeTurnAlignedSince0931281 = -1f;
    return true;
}

// Returns 0 when the hull can pivot here, 1 when the start pose is blocked,
// 2 when the planned yaw sweep is blocked.
private int PivotSweep0931300(Vector3 at, Vector3 facing, Vector3 exit) {
    var f = Horizontal(facing); var e = Horizontal(exit);
    // Degenerate directions or a missing body count as a blocked start pose, never as a pivot that
    // fits.
    if (f.sqrMagnitude < 0.01f || e.sqrMagnitude < 0.01f || body == null) return 1;
    if (!HullPoseClearWithMargin0931282(at, f, 0f)) return 1;
    return PlannedYawSweepWithMargin0931282(at, f, e, 0.2f) ? 0 : 2;
}

// Rate-limited log for the turn-space aids.
private void TurnLog0931300(string message) {
    // The minimum log interval is 1.5 s.
    if (Time.time - turnSpaceLogAt0931300 < 1.5f) return;
    turnSpaceLogAt0931300 = Time.time;
    UnityEngine.Debug.Log("[MelsavelTurn125] " + Kind + " @" + (anchor != null ? anchor.position.ToString("F0") : "?") + ": " + message);
}


// An active forward stage runs first; otherwise a sharp turn is checked for
// hull room, then a backoff, then a forward stage, else the route is replanned.
private bool TurnSpaceGate0931300(Vector3 forward, Vector3 desired, float turn) {
    if (anchor == null || body == null) return false;
    if (recoveryActive || mode != DriveMode.Advance) { turnStageActive0931300 = false; return false; }
    // An active stage keeps driving until distance, timeout, heading change or an obstruction ends it.
    if (turnStageActive0931300) {
        // The stage counts as done once the hull has moved its distance along the stage heading,
        // less a 0.25 tolerance.
        var advanced = Vector3.Dot(anchor.position - turnStageStart0931300, turnStageHeading0931300) >= turnStageDistance0931300 - 0.25f;
        // Despite its name, interruptClear is true when the corridor or the hull pose just ahead
        // is blocked.
        bool interruptClear = !CorridorClear(anchor.position, anchor.position + turnStageHeading0931300 * (TankHalfWidth+.3f), false) || !HullPoseClear(anchor.position + turnStageHeading0931300 * (TankHalfWidth-.5f), turnStageHeading0931300);
        bool interrupted = advanced || Time.time > turnStageUntil0931300 || Vector3.Angle(forward, turnStageHeading0931300) > 25f || interruptClear;
        if (!interrupted) {
            turnSpaceStatus0931300 = "forward to turning space";
            UnifiedMotorApply09310("TURN-SPACE STAGE FORWARD", turnStageHeading0931300, 2.4f, 14f, turnStageHeading0931300, false);
            return true; // v181: never replace an existing stage with a later target's fresh backoff probe in the same percept.
        }
        turnStageActive0931300 = false; turnSpaceNextProbe0931300 = 0f;
        turnSpaceCooldownUntil0931300 = 0f;
        // A stage that stopped short, or that ends where the hull still cannot pivot, records the
        // corner, clears the route and brakes while waiting for a new path.
        if (!advanced || PivotSweep0931300(anchor.position, forward, desired) != 0) {
            RememberFailedApproach("v180 stage failed to make hull turn room"); RememberPredictedCorner0931219(anchor.position, desired);
            waypoints.Clear(); waypointIndex = 0; lastPlanTime = -10f; globalRouteActive121 = false; WaitForPath("v180 stage incomplete or turn still obstructed"); turnSpaceStatus0931300 = "stage failed: physically blocked";
            UnifiedMotorApply09310("TURN-SPACE STAGE FAILED", Vector3.zero, 0f, 0f, Vector3.zero, true); return true;
        }
    }
    // Turns under 27 degrees, or any turn while a pre-wall backoff or pre-wall turn runs, need no
    // turn-space check.
    if (turn < 27f || preWallBacking0931239 || preWallTurning0931238) return false;
    // During the cooldown, a failed probe for the same exit (within 12 degrees) keeps the tank
    // braked instead of probing again.
    if (Time.time < turnSpaceCooldownUntil0931300 && Vector3.Angle(turnSpaceProbeExit0931300, desired) < 12f && !turnSpaceSafe0931300) {
        UnifiedMotorApply09310("TURN-SPACE WAIT FOR REPLAN", Vector3.zero, 0f, 0f, Vector3.zero, true); return true;
    }
    // The pivot probe is refreshed every 0.25 s, or at once when the desired exit swings more than
    // 12 degrees.
    if (Time.time >= turnSpaceNextProbe0931300 || Vector3.Angle(turnSpaceProbeExit0931300, desired) > 12f) {
        turnSpaceNextProbe0931300 = Time.time + 0.25f; turnSpaceProbeExit0931300 = desired;
        turnSpaceSafe0931300 = PivotSweep0931300(anchor.position, forward, desired) == 0;
    }
    // Returning false lets the caller drive normally once the hull has room to pivot.
    if (turnSpaceSafe0931300) { turnSpaceStatus0931300 = "hull turn space OK"; return false; }
    // A backoff is tried only while a route exists; it sets a 7-second cooldown and drives
    // backward at speed 6 while facing the backoff heading.
    if (waypointIndex < waypoints.Count && TryPreWallBackoff0931239(forward, desired)) {
        turnSpaceStatus0931300 = "backing up for hull turn space"; turnSpaceCooldownUntil0931300 = Time.time + 7f;
        TurnLog0931300("backing up: hull rotation would hit scenery");
        UnifiedMotorApply09310("PRE-WALL BACKOFF", -preWallBackHeading0931239, 6f, 38f, preWallBackHeading0931239, false);
        return true;
    }
    if (TryForwardTurnStage233(forward, desired)) return true;
    // The denial count restarts after 8 seconds without a denial and is capped at 8.
    if (Time.time - turnSpaceDenialAt0931300 > 8f) turnSpaceDenials0931300 = 0;
    turnSpaceDenials0931300 = Mathf.Min(8, turnSpaceDenials0931300 + 1); turnSpaceDenialAt0931300 = Time.time;
    turnSpaceStatus0931300 = "no turn space; replanning"; turnSpaceCooldownUntil0931300 = Time.time + 4f;
    TurnLog0931300("no turn space reachable; replanning route");
    if (waypointIndex < waypoints.Count) RememberPredictedCorner0931219(waypoints[waypointIndex], desired);
    RememberRejectedHullTurn0931255(anchor.position, desired);
    // Pre-wall manoeuvres may retry after 1.8 s; the route is cleared and lastPlanTime is set to
    // -10 so a wider route is planned.
    preWallRetryAt0931238 = Time.time + 1.8f; waypoints.Clear(); waypointIndex = 0; lastPlanTime = -10f; globalRouteActive121 = false; globalStatus121 = "turn-space blocked; choosing wider route";
    WaitForPath("hull cannot turn here: seeking wider route"); UnifiedMotorApply09310("TURN-SPACE UNAVAILABLE", Vector3.zero, 0f, 0f, Vector3.zero, true); return true;
}

// Try each forward stage distance in turn; the first with a clear corridor
// and room to pivot at its end becomes the active stage.
private bool TryForwardTurnStage233(Vector3 forward, Vector3 desired) {
    // Distances are tried in list order, and the first one with a clear corridor, hull link and
    // pivot room is used.
    foreach (var d in turnSpaceForwardStages125) {
        var p = anchor.position + forward * d;
        if (CorridorClear(anchor.position, p, false) && HullLinkClear(anchor.position, p) && PivotSweep0931300(p, forward, desired) == 0) {
            turnStageActive0931300 = true; turnStageStart0931300 = anchor.position; turnStageHeading0931300 = forward.normalized;
            // The stage times out after 2 s plus 0.6 s per unit: a 3-unit stage gets 3.8 s.
            turnStageDistance0931300 = d; turnStageUntil0931300 = Time.time + 2f + d * 0.6f; turnSpaceCooldownUntil0931300 = Time.time + 7f;
            TurnLog0931300("staging forward " + d.ToString("F1") + "u for turn room"); turnSpaceStatus0931300 = "forward to turning space";
            NavEvent("Turn space: staging forward " + d.ToString("F1") + "u before turning hull");
            UnifiedMotorApply09310("TURN-SPACE STAGE FORWARD", turnStageHeading0931300, 2.4f, 14f, turnStageHeading0931300, false); return true;
        }
    }
    return false;
}

// A pivot is needed above 6 degrees, or above 2.5 degrees once a pivot is under way.
private bool WallPivotNeeded233(float turn) { return turn > (wallPivot233 ? 2.5f : 6f); }

/// <summary>
/// Caches wall-proximity flags for TryWallApproach233, re-probing only when the pose, heading or
/// exit has changed or the 0.19 s interval has run out.
/// </summary>
private void SampleWallApproach233(Vector3 forward, Vector3 exit, float turn)
{
    var cached = anchor.position; var velocity = body.velocity; velocity.y = 0f;
    // A turn candidate needs more than 0.75 degrees of turn, and for a turn large enough to need a
    // pivot, a hull slow enough to yaw.
    bool turnCandidate = turn > 0.75f && (!WallPivotNeeded233(turn) || velocity.sqrMagnitude <= WallYawMovingSquared233);
    // The cache holds within 0.25 units and 3 degrees near a wall, or 1.15 units and 8 degrees
    // otherwise. A close-wall turn candidate whose yaw sweep was never sampled forces a fresh
    // probe.
    if (Time.time < nextWallProbe233 && FlatDistance(cached, wallProbeOrigin233) < (closeWall233 ? .25f : 1.15f) && Vector3.Angle(forward, wallProbeForward233) < (closeWall233 ? 3f : 8f) && Vector3.Angle(exit, wallProbeExit233) < (closeWall233 ? 3f : 8f) && (!closeWall233 || !turnCandidate || wallYawSampled233)) return;
    wallProbeOrigin233 = cached; wallProbeForward233 = forward; wallProbeExit233 = exit; nextWallProbe233 = Time.time + .19f;
    if (GroundY(cached, out float y, true)) cached.y = y;
    // Look-ahead grows with forward speed and is clamped to 2–7 units: speed 6 gives 2 + 2.22 + 1
    // = 5.22, while speed 10 would reach 8.48 and is clamped to 7.
    float anticipation = Mathf.Max(0f, Vector3.Dot(velocity, forward)); float projection = Mathf.Clamp(2f + anticipation * .37f + anticipation * anticipation / 36f, 2f, 7f);
    var exitProbe = cached + forward * projection; if (GroundY(exitProbe, out y, true)) exitProbe.y = y;
    // The wall is close when the straight look-ahead lacks room, or, for turns of 6 degrees or
    // more, when half a hull width toward the exit lacks room.
    closeWall233 = !HasWallRoom233(cached, exitProbe) || (turn >= 6f && !HasWallRoom233(cached, cached + exit * TankHalfWidth));
    if (!closeWall233) { wallPivot233 = false; return; }
    float routeLimit = projection;
    // The straight check stops at the next waypoint's distance along the heading, but never below
    // 0.2 units.
    if (waypointIndex < waypoints.Count) { float routeDistance = Vector3.Dot(waypoints[waypointIndex] - cached, forward); if (routeDistance > 0f) routeLimit = Mathf.Min(routeLimit, Mathf.Max(.2f, routeDistance)); }
    wallStraightClear233 = LeadingFaceClear68(cached, forward, routeLimit, false, false) && HullPoseClear(cached + forward * Mathf.Min(1.35f, routeLimit), forward);
    wallYawSampled233 = turnCandidate;
    // The yaw sweep is only sampled for a turn candidate.
    wallTurnClear233 = turnCandidate && PlannedYawSweepWithMargin0931282(cached, forward, exit, 0f);
}

/// <summary>
/// Uses the flags cached by SampleWallApproach233, returning false to let normal driving continue
/// when the wall is not close or the path is clear.
/// </summary>
private bool TryWallApproach233(Vector3 forward, Vector3 exit, float turn)
{
    if (!closeWall233) return false;
    wallPivot233 = WallPivotNeeded233(turn);
    // Straight driving that is clear, needs no pivot, and has either a negligible turn or a clear
    // yaw sweep is left to the normal motor.
    if (wallStraightClear233 && !wallPivot233 && (turn <= 0.75f || wallTurnClear233)) return false;
    // When WouldDriveIntoRange230 reports true for both the forward and exit directions, the tank
    // creeps on at TightPassageSpeed233 instead of stopping.
    if (WouldDriveIntoRange230(forward, false) && WouldDriveIntoRange230(exit, false)) {
        UnifiedMotorApply09310("ADVANCE", forward, TightPassageSpeed233, 11f, exit, false);
        return true;
    }
    // Stop before turning near a wall.
    Vector3 velocity = body.velocity; velocity.y = 0f;
    // Above the yaw speed limit the hull brakes first, still facing forward, so it does not swing
    // into the wall while moving.
    if (velocity.sqrMagnitude > WallYawMovingSquared233) {
        UnifiedMotorApply09310("WALL CLEARANCE: BRAKE BEFORE TURN", Vector3.zero, 0f, 0f, forward, true, true);
        return true;
    }
    // A verified yaw sweep lets the hull pivot in place toward the exit.
    if (wallTurnClear233 && turn > 2.5f) { wallPivot233 = true; UnifiedMotorApply09310("WALL CLEARANCE: CHECKED PIVOT", Vector3.zero, 0f, 0f, exit, true, true); return true; }
    // Replanning is rate-limited to once every 1.25 s; between replans the tank only holds braked.
    if (Time.time >= nextWallReplan233) {
        nextWallReplan233 = Time.time + 1.25f;
        bool hadWaypoint = waypointIndex < waypoints.Count;
        // With a route and a real turn, a forward stage is preferred only when straight ahead is
        // clear and not inward; otherwise a pre-wall backoff is tried.
        if (hadWaypoint && turn > 2.5f) {
            // Prefer a bounded forward stage, then a backoff.
            bool stageAllowed = wallStraightClear233 && !WouldDriveIntoRange230(forward, false);
            if (stageAllowed && TryForwardTurnStage233(forward, exit)) return true;
            if (TryPreWallBackoff0931239(forward, exit) && RunPreWallMotor0931238(forward, exit)) return true;
        }
        // Without advanced navigation the route is kept and the tank only brakes facing forward.
        if (AdvancedNavigationEnabled) {
        if (hadWaypoint) RememberPredictedCorner0931219(anchor.position, turn > 2.5f ? exit : forward);
        if (hadWaypoint && tacticalWaypointActive0931217) {
            // Reject the tactical point that led into this wall.
            tacticalWaypointActive0931217 = false;
            tacticalRejected0931217 = tacticalPoint0931217; tacticalRejectedAt0931217 = Time.time;
            nextTacticalSearch0931217 = Time.time + 1.4f;
        }
        // Clearing the route and setting the global-plan flag, with every probe timer reset, makes
        // the planner choose a new approach at once.
        waypoints.Clear(); waypointIndex = 0; globalRouteActive121 = false; lastPlanTime = -10f; nextProbe = 0f; nextStuGNavProbe = 0f;
        ai179GlobalPlanPending = true;
        NavEvent("Wall clearance: requesting a wider approach");
        }
    }
    // Every unresolved case ends braked and facing forward until a later call finds room or a new
    // route.
    UnifiedMotorApply09310("LANE: WALL CLEARANCE", Vector3.zero, 0f, 0f, forward, true, true);
    return true;
}
    }
}
