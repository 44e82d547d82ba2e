/*
 * Runs a tank's escape from hull contact, corner manoeuvres and wall recovery, and checks that a
 * straight backout or forward escape is physically clear before it is used. UpdateWallRecovery
 * runs while recoveryActive is set and hands control first to UpdateContactRelief077, which passes
 * to UpdateCornerExit309 while a corner exit is active. A finished corner or recovery attempt,
 * pass or fail, ends in FinishCorner309, which clears the recovery flags and restarts planning. A
 * failed heading is recorded either as a confirmed stall or as a short-lived veto in
 * failedApproaches. SafeReverse builds on LeadingFaceClear68 to certify a translation, and
 * TryAlternateRearUnstick and the reverse recovery depend on it.
 */
using System;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Records a soft veto point 3.2 units out along the blamed heading, which expires 8 s
        /// later. It is skipped when a live entry already covers it: within 6 units and with
        /// headings less than about 49 degrees apart (dot above 0.65). This method removes no
        /// entries, so once the list holds 10 it records nothing more.
        /// </summary>
        private void RememberClearanceVeto330(Vector3 direction)
        {
            Vector3 heading = Horizontal(direction);
            // A direction shorter than 0.1 units, such as a zero vector, has no usable heading, so
            // nothing is recorded.
            if (heading.sqrMagnitude < 0.01f) return;
            Vector3 point = anchor.position + heading * 3.2f;
            for (int i = 0; i < failedApproaches.Count; i++)
            {
                FailedApproach known = failedApproaches[i];
                if (known.ExpiresAt > Time.time &&
                    FlatDistance(known.Position, point) < 6f &&
                    Vector3.Dot(known.Heading, heading) > 0.65f)
                    return;
            }
            if (failedApproaches.Count >= 10) return;
            failedApproaches.Add(new FailedApproach
            {
                Position = point,
                Heading = heading,
                Strikes = 1,
                ExpiresAt = Time.time + 8f
            });
        }


/// <summary>
/// Ends a corner or recovery attempt. On failure it blames a heading: the explicit failedHeading if
/// one was given, otherwise the corner exit facing while a corner exit is active, otherwise the
/// contact relief travel. A physical stall is stored as a confirmed stall, and anything else only
/// as the 8 s clearance veto. On success the hull advances along its current facing. On failure it
/// waits for a path, with a route probe due after 0.35 s and a recovery after 1.25 s.
/// </summary>
private void FinishCorner309(bool passed, string reason,
    Vector3 failedHeading = default(Vector3), bool physicalStall330 = true)
{
    if (!passed)
    {
        // An omitted failedHeading is default(Vector3), a zero vector, so the length test tells
        // "not given" apart from a real heading.
        desiredDirection = failedHeading.sqrMagnitude > 0.01f ?
            failedHeading : (cornerExitActive309 ? cornerExitFacing309 : contactReliefTravel077);
        if (physicalStall330) RememberConfirmedStall150(desiredDirection, reason, desiredDirection);
        else RememberClearanceVeto330(desiredDirection);
    }

    recoveryActive = escapingWall = forwardBlocked = turningLaneBlocked0935 = false;
    // Backdating the plan time and zeroing the probe, plan and retry gates lets planning and
    // probing run at once rather than waiting out earlier timers.
    lastPlanTime = -10f;
    nextAllowedPlanTime = nextProbe = escapeRetryAt = 0f;
    // The watchdog restarts from the current spot and time with blockedSeconds zeroed, so progress
    // is measured from here and not from before the manoeuvre.
    watchdogPosition = anchor.position; watchdogTime = Time.time; blockedSeconds = 0f;
    Debug.Log("[MelsavelNav310] " + Kind + " #" + GetInstanceID() + " " + reason +
        " at " + anchor.position.ToString("F1") + "; blocker=" + lastHullBlocker150);

    if (passed)
    {
        // Only a cleared corner resets the run of contact failures; a failure leaves the count for
        // later escalation.
        consecutiveContactFailures093 = 0;
        SetMode(DriveMode.Advance, 0f);
        desiredDirection = Horizontal(anchor.forward);
    }
    else
    {
        SetMode(DriveMode.WaitPath, 0f);
        pathWaitStarted = Time.time;
        nextWaitRouteProbe09312 = Time.time + 0.35f;
        nextWaitRecovery243 = Time.time + 1.25f;
    }
}

/// <summary>
/// Drives a two-phase corner exit and always returns true, keeping control of the hull. Phase one
/// moves along cornerExitFacing309 until the side clearance is reached and a turn toward the enemy
/// with a lane is clear. Phase two runs toward the enemy and succeeds after CornerForwardRun310
/// units with the hull within 8 degrees and clear. Progress is a yaw gain of 3 degrees or a
/// distance gain over 0.2, and 4.75 s without either, or the deadline passing, fails the exit.
/// </summary>
private bool UpdateCornerExit309()
{
    // With no enemy the exit does nothing this frame, but it still reports that it owns the hull.
    if (enemy == null) return true;
    // Travel is projected onto the exit facing, so sideways drift does not count: 3 units moved at
    // 60 degrees to the facing counts as 1.5.
    float travelled = Vector3.Dot(anchor.position - cornerRunOrigin310, cornerExitFacing309);
    Vector3 hull = Horizontal(anchor.forward);
    float yawError = Vector3.Angle(hull, cornerExitFacing309);
    // Only a real yaw improvement resets the progress clock. For example, a best of 20 degrees
    // with a current 16 gives 4, which is at least 3, so the best becomes 16.
    if (cornerBestYaw329 - yawError >= 3f)
    {
        cornerBestYaw329 = yawError;
        cornerExitProgressAt309 = Time.time;
    }
    // Success is possible only in the returning phase, after the forward run, so leaving the
    // corner sideways never ends the manoeuvre by itself.
    if (cornerReturning310 && travelled >= CornerForwardRun310 &&
        yawError <= 8f && RecoveryHullClear0931(hull))
    {
        FinishCorner309(true, "cleared the corner and drove forward");
        return true;
    }
    // Distance must beat the best by more than 0.2 to count as progress, so small jitter cannot
    // keep a stuck hull alive.
    if (travelled - cornerExitBestDistance309 > 0.2f)
    {
        cornerExitBestDistance309 = travelled;
        cornerExitProgressAt309 = Time.time;
    }
    // Both limits are checked every frame, before the 0.25 s throttle below, so a stall is caught
    // without waiting for the next lane check.
    if (Time.time >= cornerExitDeadline309 ||
        Time.time - cornerExitProgressAt309 > 4.75f)
    {
        FinishCorner309(false, cornerReturning310 ?
            "forward corner lane stalled" : "locked escape lane stalled");
        return true;
    }
    // The lane and turn probes below run at most once every 0.25 s.
    if (Time.time < nextStageCheck242) return true;
    nextStageCheck242 = Time.time + 0.25f;

    if (!cornerReturning310 && travelled >= cornerSideClearance310)
    {
        Vector3 towardEnemy = Horizontal(enemy.position - anchor.position);
        // The turn check uses the hull length plus 2, held between 6 and 12. For example, a front
        // of 2.5 and a rear of 2.5 give 7.
        float footprint = Mathf.Clamp(HullFront68 + HullRear68 + 2f, 6f, 12f);
        if (towardEnemy.sqrMagnitude > 0.01f &&
            CornerTurnAndLane310(hull, towardEnemy, footprint))
        {
            // Switching phase resets the origin, best distance, yaw baseline, progress time and an
            // 8 s deadline, so the forward run is measured from this point only.
            cornerReturning310 = cornerPivotClear310 = true;
            cornerExitLaneClear309 = false;
            cornerExitFacing309 = towardEnemy;
            cornerBestYaw329 = Vector3.Angle(hull, towardEnemy);
            cornerRunOrigin310 = anchor.position;
            cornerExitBestDistance309 = 0f;
            cornerExitProgressAt309 = Time.time;
            cornerExitDeadline309 = Time.time + 8f;
            Debug.Log("[MelsavelNav310] " + Kind + " #" + GetInstanceID() +
                " forward lane clear after " + travelled.ToString("F1") +
                "u; turning forward");
            return true;
        }
    }

    // Above 4 degrees of yaw error the hull is still turning, so the pivot plus lane is checked
    // and the straight lane is marked not clear. Otherwise the straight lane is probed, and the
    // pivot counts as clear when that lane is clear or a residual turn over 0.5 degrees is clear.
    if (yawError > 4f)
    {
        cornerPivotClear310 = CornerTurnAndLane310(hull, cornerExitFacing309, CornerCrawlProbe310);
        cornerExitLaneClear309 = false;
    }
    else
    {
        cornerExitLaneClear309 = StraightCornerLane310(anchor.position, hull, CornerCrawlProbe310);
        cornerPivotClear310 = cornerExitLaneClear309 ||
            (yawError > 0.5f && CornerTurnAndLane310(hull, cornerExitFacing309, CornerCrawlProbe310));
    }
    return true;
}

        /// <summary>
        /// Returns false only outside ContactRelief mode and true otherwise. The checks run in a
        /// fixed order: corner exit, staged corner leg, verified deadlock lane re-check, no-yaw
        /// slide re-check, success, stage end, one-time extension, 6.3-unit departure cap, stall
        /// sampling, then timeout. Each failure branch either picks a new exit, pivots, or waits
        /// for a path, and travel is always projected on contactReliefTravel077.
        /// </summary>
        private bool UpdateContactRelief077()
        {
            if (mode != DriveMode.ContactRelief) return false;
            if (cornerExitActive309) return UpdateCornerExit309();

            float travelled = Vector3.Dot(
                anchor.position - contactReliefOrigin077, contactReliefTravel077);
            if (contactRoute242)
            {
                float stageRemaining = stagedRearApproved150 - travelled;
                Vector3 currentHull = Horizontal(anchor.forward);
                // The staged corner leg counts as done within 0.2 of its
                // approved length. The turn is held until horizontal speed squared drops to 0.05
                // or less (about 0.22 u/s). If that takes past one second after
                // contactReliefUntil077, the stage is abandoned.
                if (stageRemaining <= 0.2f)
                {
                    Vector2 arrestedRoad = new Vector2(body.velocity.x, body.velocity.z);
                    if (arrestedRoad.sqrMagnitude > 0.05f)
                    {
                        // Give the held brake a fraction of a second to arrest
                        // small Bullet residual; do not restart from an old heading.
                        if (Time.time >= contactReliefUntil077 + 1f)
                            FinishCorner309(false, "corner stage could not settle");
                        return true;
                    }
                    // The footprint is the hull length held between 3.5 and 8, and the exit probe
                    // uses at least 5. A front of 2 and a rear of 1 give 3, which is raised to
                    // 3.5, with a probe of 5.
                    float footprint = Mathf.Clamp(
                        HullFront68 + HullRear68, 3.5f, 8f);
                    Vector3 exit = Horizontal(cornerExit242 - anchor.position);
                    // The original exit heading is kept so that a failure blames it and not the
                    // fallback. With physicalStall330 false, it becomes a short veto rather than a
                    // confirmed stall.
                    Vector3 rejected = exit;
                    if (exit.sqrMagnitude < 0.01f ||
                        !CornerTurnAndLane310(currentHull, exit, Mathf.Max(5f, footprint)))
                    {
                        if (!TrySideHeading310(currentHull, footprint, out exit))
                        {
                            FinishCorner309(false, "staged corner exit became blocked",
                                rejected, false);
                            return true;
                        }
                    }
                    BeginCornerRun310(exit, footprint);
                    return true;
                }
                // The staged leg is re-verified every 0.25 s while it is still short of its end.
                if (Time.time >= nextStageCheck242)
                {
                    nextStageCheck242 = Time.time + 0.25f;
                    // The hull may be backing along the travel, so its facing is flipped before
                    // the alignment test. A dot of 0.986 allows about 9.6 degrees of error.
                    bool translatingBack243 = Vector3.Dot(currentHull, contactReliefTravel077) < 0f;
                    Vector3 readbackHull243 = translatingBack243 ? -currentHull : currentHull;
                    bool headingExact243 = Vector3.Dot(readbackHull243, contactReliefTravel077) >= 0.986f;
                    // A corner contact backout re-checks a straight rear lane of up to 1.25; other
                    // stages check the stage lane up to 1.6. Both are capped by what remains.
                    if (!headingExact243 ||
                        !(cornerContactBackout299 ? VerifiedStraightRearLane192(
                            contactReliefTravel077, Mathf.Min(stageRemaining, 1.25f), true) :
                          StageLane242(currentHull, translatingBack243, Mathf.Min(stageRemaining, 1.6f))))
                    {
                        FinishCorner309(false, headingExact243 ?
                            "checked corner stage lost clearance" :
                            "checked corner stage lost heading alignment");
                        return true;
                    }
                }
            }
            // While a verified deadlock exit runs outside a corner route, its lane is re-checked
            // every 0.2 s as long as more than 0.2 remains. The absolute dot accepts the hull
            // pointing either way along the travel.
            if (verifiedDeadlockExitActive192 && !contactRoute242 &&
                Time.time >= nextMeasuredRearCheck332)
            {
                nextMeasuredRearCheck332 = Time.time + 0.2f;
                float measuredRemaining = stagedRearApproved150 - travelled;
                Vector3 currentHull = Horizontal(anchor.forward);
                if (measuredRemaining > 0.2f)
                {
                    Vector3 measuredReverse = -currentHull;
                    if (Mathf.Abs(Vector3.Dot(measuredReverse, contactReliefTravel077)) < 0.986f ||
                        !VerifiedStraightRearLane192(contactReliefTravel077,
                        Mathf.Min(measuredRemaining, 1.25f), true))
                    {
                        // A changed lane abandons the exit entirely: the stage, slide and
                        // extension flags and the waypoints are cleared, and the tank waits for a
                        // new path.
                        verifiedDeadlockExitActive192 = false;
                        verifiedDeadlockExitStatus192 = "longitudinal lane changed; stopped and replanning; moved=" +
                            travelled.ToString("F2") + "u";
                        if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelTrack369] " + Kind + " #" + GetInstanceID() + " " + verifiedDeadlockExitStatus192);
                        stagedRearApproved150 = 0f; escapingWall = recoveryActive = false;
                        noYawContactSlide173 = contactExtension0931 = false;
                        waypoints.Clear(); waypointIndex = 0; lastPlanTime = -10f;
                        nextProbe = nextAllowedPlanTime = 0f;
                        SetMode(DriveMode.WaitPath, 0f); pathWaitStarted = Time.time;
                        NavEvent("v340 checked longitudinal lane changed; stopping stage");
                        return true;
                    }
                }
            }
            // The no-yaw slide is re-checked every 0.22 s while more than 0.35 remains, probing at
            // most 0.9 ahead.
            if (noYawContactSlide173 && Time.time >= nextNoYawContactProbe173)
            {
                nextNoYawContactProbe173 = Time.time + 0.22f;
                float shortRemaining = Mathf.Max(0f, stagedRearApproved150 - travelled);
                if (shortRemaining > 0.35f &&
                    !CheckedNoYawContactSlide173(contactReliefTravel077,
                    Mathf.Min(shortRemaining, 0.9f)))
                {
                    noYawContactSlide173 = false;
                    stagedRearApproved150 = 0f;
                    MarkJammedDeparture093();
                    if (TryBeginContactRelief077()) return true;
                    BeginRecoveryTurn();
                    NavEvent("v173 contact slide stopped: short full-hull exit became unsafe");
                    return true;
                }
            }
            // Success needs the stage length minus a 0.12 tolerance, or 3 units with no stage,
            // plus a clear hull. For example, an approved 2.0 is met at 1.88.
            if (!contactRoute242 &&
                travelled >= (stagedRearApproved150 > 0f ? stagedRearApproved150 - 0.12f : 3f) &&
                RecoveryHullClear0931(contactReliefTravel077))
            {
                stagedRearApproved150 = 0f;
                noYawContactSlide173 = false;
                rearStageState150 = "exit complete; full hull clear";
                if (verifiedDeadlockExitActive192)
                {
                    verifiedDeadlockExitStatus192 = "completed: " +
                        travelled.ToString("F1") + "u; hull clear; fresh route";
                    if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelTrack369] " + Kind + " #" + GetInstanceID() + " " + verifiedDeadlockExitStatus192);
                    verifiedDeadlockExitActive192 = false;
                }
                recoveryActive = escapingWall = forwardBlocked = false;
                repeatedAtSpot077 = 0;
                consecutiveContactFailures093 = 0;
                // Setting the retry and departure timestamps to -100 places them far in the past,
                // so they no longer count as recent.
                contactRetryReadyAt0931228 = lastJammedDepartureAt093 =
                    previousJammedDepartureAt093 = -100f;
                contactReliefStatus077 = "escaped " + travelled.ToString("F1") + "u";
                waypoints.Clear(); waypointIndex = 0; lastPlanTime = -10f;
                nextAllowedPlanTime = nextProbe = escapeRetryAt = 0f;
                watchdogPosition = anchor.position; watchdogTime = Time.time; blockedSeconds = 0f;
                SetMode(DriveMode.Advance, 0f);
                jamStatus0937 = "contact escape succeeded; whole hull clear";
                NavEvent("Contact escaped; seeking fresh firing route");
                return true;
            }

            // The stage ran its length but the success check above failed, so the hull is still
            // blocked and a new exit is needed.
            if (stagedRearApproved150 > 0f && travelled >= stagedRearApproved150 - 0.12f)
            {
                rearStageState150 = "stage ended; hull still blocked: new checked exit";
                if (verifiedDeadlockExitActive192)
                {
                    verifiedDeadlockExitStatus192 = "translated " + travelled.ToString("F1") + "u, hull still blocked: trying a new exit";
                    verifiedDeadlockExitActive192 = false;
                }
                // The approved length is copied before it is zeroed so the log can report it.
                float approved = stagedRearApproved150;
                stagedRearApproved150 = 0f;
                noYawContactSlide173 = false;
                // A negative blocker time means no blocker was recorded, so the age is shown as
                // unknown.
                if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelNav262] " + Kind + " #" + GetInstanceID() + " contact stage ended, translated=" + travelled.ToString("F2") + "u of " + approved.ToString("F2") + "u; hull still obstructed; previous blocker=" + lastHullBlocker150 + "; blocker age=" + (lastHullBlockerAt150 < 0f ? "unknown" : (Time.time - lastHullBlockerAt150).ToString("F1") + "s"));
                if (TryBeginContactRelief077() || TryNoYawContactSlide173()) return true;
                BeginRecoveryTurn();
                return true;
            }
            // A departure of 6.3 units without the earlier success means moving further is not
            // freeing the hull.
            bool departed077 = travelled >= 6.3f;
            // A single extension is granted once travel reaches 3 units and 2.85 units ahead are
            // clear. It keeps the deadline at least 1.6 s from now.
            if (!contactRoute242 && travelled >= 3f && !contactExtension0931 &&
                ContactDepartureClear077(contactReliefTravel077, 2.85f))
            {
                contactExtension0931 = true;
                contactReliefUntil077 = Mathf.Max(contactReliefUntil077, Time.time + 1.6f);
                contactReliefStatus077 = "moving until hull clears";
            }
            if (!contactRoute242 && departed077)
            {
                MarkJammedDeparture093();
                if (TryBeginContactRelief077() || TryNoYawContactSlide173()) return true;
                BeginRecoveryTurn();
                NavEvent("Contact moved but hull still obstructed; new exit required");
                return true;
            }

            // Progress is sampled in windows of 1.15 s for a slide or 1.65 s otherwise, and must
            // reach 0.12 or 0.16 units along the travel. For example, 0.1 units in 1.65 s is a
            // stall.
            float contactSampleWindow = noYawContactSlide173 ? 1.15f : 1.65f;
            if (Time.time - contactReliefSampleAt077 >= contactSampleWindow)
            {
                float measuredWindow = Vector3.Dot(
                    anchor.position - contactReliefSample077, contactReliefTravel077);
                contactReliefSampleAt077 = Time.time;
                contactReliefSample077 = anchor.position;
                float movementDemand = noYawContactSlide173 ? 0.12f : 0.16f;
                if (measuredWindow < movementDemand)
                {
                    // Only a correctly requested translation stall proves the
                    // obstruction. A checked stage at 0.0u travel has made no
                    // physical claim and must not poison the blocking object.
                    bool requestedTranslation = unifiedMotorDesired09310 > 0.05f;
                    if (!contactRoute242 && requestedTranslation)
                        RememberConfirmedStall150(contactReliefTravel077,
                            "contact departure did not translate", contactReliefTravel077);
                    else if (!contactRoute242 && MelsavelDiagnostics.Verbose)
                        Debug.Log("[MelsavelNav340] " + Kind + " #" + GetInstanceID() +
                            " stage made no progress while motor stopped: " + unifiedMotorState09310);
                    // Every stall counts as a jammed departure, even when it is not blamed on the
                    // obstruction.
                    MarkJammedDeparture093();
                    TraceNavigation243("contact stalled moved=" + travelled.ToString("F2") +
                        "u window=" + measuredWindow.ToString("F2") + "u motor=" + unifiedMotorState09310 +
                        " request=" + unifiedMotorDesired09310.ToString("F1") + " actual=" +
                        new Vector2(body.velocity.x, body.velocity.z).magnitude.ToString("F2") +
                        " constraints=" + body.constraints.ToString() + " blocker=" + lastHullBlocker150);
                    // A corner stage that stalls fails the whole corner rather than trying a local
                    // exit.
                    if (contactRoute242)
                    {
                        FinishCorner309(false, "checked corner stage made no progress");
                        return true;
                    }
                    // Another lateral yaw or reverse translation is not
                    // a new exit when travel repeatedly reports zero. Prefer
                    // an independent corner route after two measured stalls;
                    // otherwise retry the previously verified forward lane.
                    if (TryCornerRoute242()) return true;
                    // With advanced navigation and at least two consecutive contact failures,
                    // local escape stops. All route and recovery state is cleared, and a global
                    // plan is requested within a 3.5 s planner window.
                    if (AdvancedNavigationEnabled && consecutiveContactFailures093 >= 2)
                    {
                        forwardBlocked = escapingWall = recoveryActive = noYawContactSlide173 = verifiedDeadlockExitActive192 = false;
                        stagedRearApproved150 = 0f;
                        waypoints.Clear(); waypointIndex = 0;
                        globalRouteActive121 = tacticalWaypointActive0931217 = false;
                        lastPlanTime = -10f;
                        escapeRetryAt = nextProbe = nextAllowedPlanTime = 0f;
                        plannerWindowUntil242 = Time.time + 3.5f;
                        ai179GlobalPlanPending = true;
                        WaitForPath("v242 measured contact failures: alternate route requested");
                        return true;
                    }
                    contactReliefStatus077 = "stalled; selecting new departure";
                    if (verifiedDeadlockExitActive192)
                    {
                        verifiedDeadlockExitStatus192 = "backout made no progress; cooldown, replan";
                        verifiedDeadlockExitActive192 = false;
                    }
                    // If no new contact exit or slide can be started, the fallback is a recovery
                    // pivot.
                    if (TryBeginContactRelief077() || TryNoYawContactSlide173())
                    {
                        NavEvent("Contact jam: trying another locally checked exit");
                        return true;
                    }
                    BeginRecoveryTurn();
                    NavEvent("Contact jam: no alternate departure; pivoting");
                    return true;
                }
            }

            // Timeout comes last, so a success, stage end or stall in the same frame takes
            // precedence.
            if (Time.time >= contactReliefUntil077)
            {
                if (contactRoute242)
                {
                    MarkJammedDeparture093();
                    FinishCorner309(false, "checked corner stage timed out");
                    return true;
                }
                if (verifiedDeadlockExitActive192)
                {
                    verifiedDeadlockExitStatus192 = "timed out: checked alternative exit";
                    verifiedDeadlockExitActive192 = false;
                }
                MarkJammedDeparture093();
                // A timed-out contact first tries a different contact exit, then a pivot. A corner
                // route fails outright above.
                if (TryBeginContactRelief077())
                {
                    NavEvent("Contact timed out: trying different exit");
                    return true;
                }
                contactReliefStatus077 = "timeout; switching to pivot escape";
                BeginRecoveryTurn();
                NavEvent("Contact timed out: pivoting to safe escape");
            }
            return true;
        }

        // Same full-width spine chain as SafeReverse. The old
        // middle-ray test could certify forward motion over backstage edges or
        // low front obstructions.
        private bool LeadingFaceClear68(Vector3 at, Vector3 facing,
            float distance, bool reverse, bool explain)
        {
            // Certifies the leading face: a thin box (half-depth 0.08) spanning the hull width
            // plus 0.08 on each side, 1.4 tall and centred 1.1 above the ground at the front or
            // rear overhang. The box must not overlap anything, and its sweep over distance must
            // hit nothing solid. Missing ground under the tank origin fails at once.
            Vector3 flat = Horizontal(facing);
            float y;
            if (flat.sqrMagnitude < 0.01f || !GroundY(at, out y, false)) return false;
            Vector3 direction = reverse ? -flat : flat;
            float leadingOverhang = reverse ? HullRear68 : HullFront68;
            Vector3 clearanceFacing = flat;
            // The origin sits at the leading face: the rear overhang for a reverse and the front
            // overhang otherwise, at the tank's ground height.
            Vector3 origin = new Vector3(at.x, y, at.z) + direction * leadingOverhang;
            float groundAtOrigin, groundAfterSpan;
            float clearanceDistance = distance;
            // When ground exists at the face and at the end of the span, and both grades are
            // allowed, the box is tilted to the face slope and swept along the slope. Otherwise it
            // stays level and sweeps flat from the tank's ground height.
            if (GroundY(origin, out groundAtOrigin, false) &&
                TrackGradeAllows322(groundAtOrigin - y, leadingOverhang) &&
                GroundY(origin + direction * distance, out groundAfterSpan, false) &&
                TrackGradeAllows322(groundAfterSpan - groundAtOrigin, distance))
            {
                clearanceFacing = (flat * leadingOverhang + Vector3.up *
                    (reverse ? y - groundAtOrigin : groundAtOrigin - y)).normalized;
                origin.y = groundAtOrigin;
                Vector3 grade = direction * distance +
                    Vector3.up * (groundAfterSpan - groundAtOrigin);
                clearanceDistance = grade.magnitude;
                // The divide is guarded at 0.01 so a zero-length grade cannot produce an invalid
                // direction.
                direction = grade / Mathf.Max(0.01f, clearanceDistance);
            }
            Quaternion rotation = Quaternion.LookRotation(clearanceFacing, Vector3.up);
            Vector3 center = origin + rotation * (Vector3.up * 1.1f);
            Vector3 half = new Vector3(EffectiveHalfWidth + 0.08f, 0.7f, 0.08f);
            // Layer mask -5 sets every bit except bit 2, so only Unity's Ignore Raycast layer is
            // excluded; triggers are ignored.
            int overlap = Physics.OverlapBoxNonAlloc(center, half, clearanceHits, rotation, -5,
                QueryTriggerInteraction.Ignore);
            // A full buffer may hide further hits, so the space cannot be certified.
            if (overlap >= clearanceHits.Length)
            {
                if (explain) RecoveryRejected0931235("REVERSE", "rear clearance buffer full; cannot certify space");
                return false;
            }
            for (int i = 0; i < overlap; i++)
            {
                Collider hit = clearanceHits[i];
                // Pushable bodies, ignored navigation colliders and the floor the tank stands on
                // do not block.
                if (IgnoreNavCollider329(hit) || IsPushableBody(hit) ||
                    IsSupportingFloor(hit, at, y)) continue;
                if (explain) RecoveryRejected0931235("REVERSE", "physical rear overlaps " + hit.name);
                NoteHullReject150("REVERSE REAR", hit);
                return false;
            }
            int count = Physics.BoxCastNonAlloc(center, half, direction, rayHits,
                rotation, clearanceDistance, -5, QueryTriggerInteraction.Ignore);
            if (count >= rayHits.Length)
            {
                if (explain) RecoveryRejected0931235("REVERSE", "rear sweep buffer full; cannot certify space");
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = rayHits[i];
                Collider c = hit.collider;
                if (IgnoreNavCollider329(c) || IsPushableBody(c)) continue;
                // A hit at zero distance is an overlap at the start; it is skipped only for the
                // supporting floor.
                if (hit.distance <= 0.001f && IsSupportingFloor(c, at, y)) continue;
                // A surface whose normal points up by 0.65 or more (within about 49 degrees of
                // vertical), or a low floor collider, is treated as ground.
                if (hit.normal.y >= 0.65f || IsLowFloorCollider(c, y)) continue;
                if (explain) RecoveryRejected0931235("REVERSE", "physical rear sweep hits " + c.name);
                NoteHullReject150("REVERSE SWEEP", c);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks a straight translation of distance units along minus facing. With forwardEscape68
        /// the hull faces that way and leads with its front; otherwise it faces facing and backs
        /// out rear first. The checks run in order: failed-route memory (reverse only), ally
        /// traffic, ground at the leading face, the yaw sweep if the hull is more than 8 degrees
        /// off, the leading face, hull poses every 1.2 units, and the terrain grade with track
        /// edges.
        /// </summary>
        private bool SafeReverse(Vector3 facing, float distance,
            bool explainRejection0931235 = false, bool forwardEscape68 = false)
        {
            if (anchor == null || distance <= 0f)
            {
                if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "no tank anchor or invalid requested distance");
                return false;
            }
            Vector3 backward = -Horizontal(facing);
            if (backward.sqrMagnitude < 0.01f)
            {
                if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "invalid reverse heading");
                return false;
            }
            Vector3 lateCheckFirst68 = forwardEscape68 ? backward : -backward;
            float lateCheckLeading68 = forwardEscape68 ? HullFront68 : HullRear68;
            // Memory is queried 2 units behind along the reverse, so a rear departure that kept
            // failing here is refused.
            if (!forwardEscape68 && RepeatedFailedRoute0931(anchor.position + backward * 2f, backward))
            {
                if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "this rear departure repeatedly failed here; memory still active");
                return false;
            }
            // Forward escapes sweep the whole road footprint through the
            // requested distance; reverse escapes keep their existing, tested
            // rear-corridor traffic gate unchanged.
            if (forwardEscape68
                ? FriendlyInLane(backward, distance + lateCheckLeading68, 0.65f) != null
                : FriendlyBlocksRear(backward, distance))
            {
                trafficStatus = "rear ally blocking reverse";
                if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "friendly tank blocks requested rear corridor");
                return false;
            }
            // The right vector is perpendicular to the travel on the ground plane and is used to
            // sample both track edges.
            Vector3 right = Vector3.Cross(Vector3.up, backward).normalized;
            float expectedY;
            if (!GroundY(anchor.position + backward * lateCheckLeading68, out expectedY, true))
            {
                if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "no supported ground at tank origin");
                return false;
            }
            if (Vector3.Angle(Horizontal(anchor.forward), lateCheckFirst68) > 8f &&
                !PreWallYawSweepClear0931238(Horizontal(anchor.forward), lateCheckFirst68))
            {
                if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "hull cannot rotate to requested reverse heading");
                return false;
            }
            if (!LeadingFaceClear68(anchor.position, lateCheckFirst68, distance,
                !forwardEscape68, explainRejection0931235)) return false;
            // Prove the actual centre-origin translation at a fixed
            // 1.2u cadence, including endpoints.
            int sampleCount = Mathf.Max(1, Mathf.CeilToInt(distance / 1.2f));
            for (int i = 1; i <= sampleCount; i++)
            {
                Vector3 point = anchor.position + backward * (distance * i / sampleCount);
                if (!HullPoseClear(point, lateCheckFirst68)) return false;
            }
            // At least 2 terrain samples are taken, each offset by the leading overhang, so the
            // ground ahead of the leading face is tested.
            int terrainSamples = Mathf.Max(2, Mathf.CeilToInt(distance / 1.2f));
            for (int i = 1; i <= terrainSamples; i++)
            {
                Vector3 sample = anchor.position + backward * (lateCheckLeading68 + distance * i / terrainSamples);
                float sampleY;
                if (!GroundY(sample, out sampleY, false))
                {
                    if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "no supported ground along backout");
                    return false;
                }
                // Each step is judged against the previous sample over the sample spacing, so the
                // grade is chained along the path rather than measured from the start.
                if (!TrackGradeAllows322(sampleY - expectedY, distance / terrainSamples))
                {
                    if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "rear terrain step exceeds allowed clearance");
                    return false;
                }
                expectedY = sampleY;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    float edgeY;
                    // Track edges are sampled at 70% of the half-width, and either edge differing
                    // from the centre by more than 1.2 rejects the path.
                    if (!GroundY(sample + right * (sign * (EffectiveHalfWidth * .70f)),
                        out edgeY, false))
                    {
                        if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "unsupported track edge along backout");
                        return false;
                    }
                    if (Mathf.Abs(edgeY - sampleY) > 1.2f)
                    {
                        if (explainRejection0931235) RecoveryRejected0931235("REVERSE", "uneven track clearance along backout");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Allows a single angled retry, since the counter is not reset here. It tries hull facings
        /// rotated by 24 then 42 degrees, each signed by turnPreference and mirrored. Headings
        /// within about 10 degrees of the blocked one (dot above 0.985) are skipped. The first
        /// facing whose 2.7-unit reverse passes SafeReverse starts a Reverse lasting 2.8 s.
        /// </summary>
        private bool TryAlternateRearUnstick()
        {
            if (rearUnstickRetries >= 1 || anchor == null) return false;
            Vector3 blocked = reverseHeading;
            Vector3 tankForward = Horizontal(anchor.forward);
            float[] angles =
            {
                turnPreference * 24f, -turnPreference * 24f,
                turnPreference * 42f, -turnPreference * 42f
            };
            foreach (float stepAngle in angles)
            {
                Vector3 alternate = Horizontal(Quaternion.Euler(0f, stepAngle, 0f) * tankForward);
                if (Vector3.Dot(blocked, alternate) > 0.985f) continue;
                if (!SafeReverse(alternate, 2.7f)) continue;
                rearUnstickRetries++;
                // reverseHeading stores the facing; the reverse travels along its negative, which
                // is how UpdateWallRecovery measures it.
                reverseHeading = alternate;
                rearClear = true;
                recoveryOrigin = anchor.position;
                recoverySamplePosition = anchor.position;
                recoverySampleTime = Time.time;
                reverseGoal = 2.7f;
                nextRearProbe = Time.time + 0.18f;
                SetMode(DriveMode.Reverse, 2.8f);
                if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelNav] " + Kind +
                    " trying angled reverse to free stuck track.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the active recovery each frame and returns true while it owns the hull. Contact
        /// relief is left to UpdateContactRelief077. A reverse runs to reverseGoal with its rear
        /// re-probed and its progress sampled, then turns; a traffic reverse just ends. The
        /// recovery turn drives its escape leg and ends through FinishCorner309.
        /// </summary>
        private bool UpdateWallRecovery()
        {
            // A traffic reverse is a recovery, so its flag ends with the recovery.
            if (!recoveryActive) { trafficBacking228 = false; return false; }
            // Contact relief takes priority; it returns false unless the mode is ContactRelief.
            if (UpdateContactRelief077()) return true;
            float now = Time.time;
            if (mode == DriveMode.Reverse)
            {
                // Progress is projected on the reverse travel, so sideways drift is not counted.
                float reversed = Vector3.Dot(anchor.position - recoveryOrigin, -reverseHeading);
                bool done = reversed >= reverseGoal;
                // The rear is re-probed every 0.25 s over what is left, at least 0.4 and at most
                // 1.35, as the pre-wall backoff does.
                if (!done && now >= nextRearProbe)
                {
                    nextRearProbe = now + 0.25f;
                    // For example, a goal of 2.7 with 2.5 done leaves 0.2, which is raised to the
                    // 0.4 minimum.
                    rearClear = SafeReverse(reverseHeading, Mathf.Clamp(reverseGoal - reversed, 0.4f, 1.35f), false, false);
                }
                // Like other departures, the reverse must make 0.16 per 1.65 s window.
                bool stalled = false;
                if (now - recoverySampleTime >= 1.65f)
                {
                    // Stall is judged only when a window closes, measured along the reverse travel
                    // since the last sample.
                    stalled = Vector3.Dot(anchor.position - recoverySamplePosition, -reverseHeading) < 0.16f;
                    recoverySamplePosition = anchor.position;
                    recoverySampleTime = now;
                }
                // The reverse continues only while it is unfinished, its rear is clear, it has not
                // stalled and its time is not up.
                if (!done && rearClear && !stalled && now < modeUntil) return true;
                if (trafficBacking228)
                {
                    // Backing for an ally only makes room, so it ends without a recovery turn.
                    recoveryActive = trafficBacking228 = false;
                    lastPlanTime = -10f;
                    SetMode(DriveMode.Advance, 0f);
                    NavEvent("Traffic reverse ended; rejoining route");
                    return true;
                }
                // A reverse cut short by a closed rear, a stall or its time limit gets one angled
                // retry before the turn.
                if (!done && TryAlternateRearUnstick()) return true;
                // A completed reverse, or one whose retry was used or refused, moves on to the
                // recovery turn.
                BeginRecoveryTurn();
                return true;
            }
            // Recovery turn and escape leg. Travel counts only along the escape heading.
            float escaped = Vector3.Dot(anchor.position - escapeOrigin, escapeHeading);
            // Success needs the full leg length along the escape heading and a clear hull.
            if (escapingWall && escaped >= escapeLegLength093 && RecoveryHullClear0931(escapeHeading))
            {
                FinishCorner309(true, "recovery escape leg cleared the obstruction");
                return true;
            }
            // A hull that has neither turned onto the heading nor left the spot when the turn
            // time runs out is a failed pivot.
            if (escaped < 0.5f && now >= modeUntil && Vector3.Angle(Horizontal(anchor.forward), escapeHeading) > 8f)
            {
                // The failed pivot's heading, spot and time are stored before the shared failure
                // handling runs.
                failedPivotHeading0931235 = escapeHeading; failedPivotSpot0931235 = anchor.position; failedPivotAt0931235 = now;
                FinishCorner309(false, "recovery pivot stalled", escapeHeading);
                return true;
            }
            // Until escapeUntil, the leg keeps driving with no further judgement.
            if (now < escapeUntil) return true;
            // One extension per recovery when the leg is under way and its lane is still clear.
            if (escapeExtensions0931 == 0 && escaped >= 1f && ContactDepartureClear077(escapeHeading, 2.85f))
            {
                escapeExtensions0931++;
                escapeUntil = now + 2f;
                return true;
            }
            // Reaching here means the time ran out, with any extension already used or refused.
            FinishCorner309(false, "recovery escape leg stalled", escapeHeading);
            return true;
        }

        /// <summary>
        /// The last recovery stage: turn to a checked escape heading and drive an escape leg of
        /// escapeLegLength093 along it. TrySideHeading310 picks the heading, so its yaw sweep and
        /// lane are verified and remembered failures are skipped. Without one, a verified straight
        /// exit is tried, and otherwise the recovery ends and waits for a new path.
        /// </summary>
        private void BeginRecoveryTurn()
        {
            Vector3 facing = Horizontal(anchor.forward);
            // Turn mode comes first, since only a recovery in Turn mode may hand over to the
            // verified straight exit. The hull has 5 s to turn onto the heading, as a pre-wall
            // pivot does.
            SetMode(DriveMode.Turn, 5f);
            escapingWall = forwardBlocked = false;
            Vector3 heading;
            // A missing enemy, a degenerate facing or no verified side heading all count as no
            // escape heading.
            if (enemy == null || facing.sqrMagnitude < 0.01f || !TrySideHeading310(facing, escapeLegLength093, out heading))
            {
                RecoveryRejected0931235("RECOVERY TURN", "no escape heading with a clear yaw sweep and lane");
                // If a verified deadlock exit starts, it takes over from here; Turn mode is
                // already set for that hand-over.
                if (TryVerifiedDeadlockExit192("recovery turn: every escape heading rejected", true)) return;
                // The current facing is blamed only as a clearance veto, since no movement was
                // attempted.
                FinishCorner309(false, "recovery turn found no checked escape heading", facing, false);
                return;
            }
            escapingWall = true;
            escapeHeading = desiredDirection = heading;
            escapeOrigin = anchor.position;
            // The leg gets the 5 s turn, its length at the 2.2 escape speed, and 1 s to spare.
            escapeUntil = Time.time + 6f + escapeLegLength093 / 2.2f;
            NavEvent("Recovery turn: escaping along a checked heading");
        }
    }
}
