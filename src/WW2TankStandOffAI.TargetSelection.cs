/*
 * Picks and holds a ground target for a tank AI, draws a debug box for the selected tank, and
 * answers collider and ground questions for navigation. RefreshTarget runs each update: StuG
 * variants ask a shared finder, while other kinds call ChooseGroundTarget on a timer.
 * ChooseGroundTarget fills the shared targetCandidates0931218 and targetDistances0931218 arrays,
 * ranks the entries with TargetSightline0931218 and keeps the previous pick for a while.
 * AlternativeGunTarget246 reuses those arrays and gunCandidateCount246, so it reflects the most
 * recent ChooseGroundTarget call. When the target transform changes, RefreshTarget clears routing,
 * traffic and recovery state. The later helpers decide which colliders navigation ignores or may
 * push, and where the ground lies.
 */
using System;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Draws at most one box, and only for the tank returned by SelectedColliderTank069.
        /// Nothing is drawn unless verbose diagnostics are on or the inspector is open.
        /// </summary>
        public static void DrawF9Overlay()
        {
            if (!MelsavelDiagnostics.Verbose && !InspectorOpen150) return;
            int shown = 0;
            float y = 52f;

            WW2TankStandOffAI selected = SelectedColliderTank069();
            // Walks the list backwards. The shown < 1 bound ends the loop after the first matching
            // tank.
            for (int t = liveTanks.Count - 1; t >= 0 && shown < 1; t--)
            {
                WW2TankStandOffAI ai = liveTanks[t];
                if (ai == null || ai.anchor == null || ai != selected) continue;
                MelsavelHullMG072 hullMG = ai.GetComponent<MelsavelHullMG072>();
                // StuG boxes are taller because they add an extra ammo and fire line to the text.
                float height = ai.Kind == WW2TankKind.StuGIII ? 190f : 170f;
                // A box that would reach within 8 px of the screen bottom is skipped, not clipped.
                // Starting at y = 52, a 190 px box needs Screen.height of at least 250.
                if (y + height > Screen.height - 8f) break;

                // Horizontal speed only. A velocity of (3, 5, 4) shows as 5.0.
                float speed = ai.body == null ? 0f :
                    new Vector2(ai.body.velocity.x, ai.body.velocity.z).magnitude;
                // -1 marks "no target" and prints as "-1" in the range field.
                float range = ai.hasTarget && ai.enemy != null ?
                    FlatDistance(ai.anchor.position, ai.enemy.position) : -1f;
                // Shows a 1-based position, such as "2/5". An index past the end, which includes
                // an empty list, shows "none".
                string flow = ai.waypointIndex < ai.waypoints.Count ?
                    (ai.waypointIndex + 1) + "/" + ai.waypoints.Count : "none";
                // Expired failure records stay in the list, so only those whose ExpiresAt is still
                // in the future are counted.
                int activeFailures = 0;
                for (int i = 0; i < ai.failedApproaches.Count; i++)
                    if (ai.failedApproaches[i].ExpiresAt > Time.time) activeFailures++;
                // Several segments depend on Kind: PARK178 reads the StuG lock for StuGs and the
                // firing-hold lock otherwise. The motor line shows the last command only if it was
                // decided within 1.2 s. The yaw figure is the flat angle between the hull forward
                // and the desired direction, or "-" when the desired direction is near zero.
                string message =
                    "SELECTED F10: " + ai.Kind + " | latest rejected: " + ai.lastRejectedAction0931235 + " (" + (ai.lastRejectedAt0931235 > 0f ? (Time.time - ai.lastRejectedAt0931235).ToString("F1") + "s ago" : "never") + ")" + "\n" +
                    "Why: " + ai.lastRejectedReason0931235 + "\n" +
                    "Recovery: " + (ai.recoveryActive ? (Time.time - ai.recoveryBeganAt0931235).ToString("F1") + "s active" : "inactive") + " | " + ai.cornerTrafficStatus09311 + "\n" +
                    ai.Kind + " | " + ai.mode + (ai.holdingForShot ? " (CLEAR SHOT)" : "") +
                    " | LOS=" + (ai.hasTarget && !ai.obstructedTarget) +
                    " range=" + range.ToString("F0") +
                    " | speed=" + speed.ToString("F1") +
                    " | PARK178=" + (ai.Kind == WW2TankKind.StuGIII ? (ai.stugXZLocked0931216 ? "ON" : "OFF") : (ai.firingHoldXZLocked178 ? "ON" : "OFF")) +
                    " | WP=" + flow +
                    (ai.Kind != WW2TankKind.StuGIII ? 
                        " | TGT=" + ai.targetStatus0931218 +
                        " | TACT=" + ai.tacticalStatus0931217 +
                        " | CORNER=" + ai.cornerLookaheadStatus0931219 : "") +
                    (ai.Kind == WW2TankKind.StuGIII ? 
                        " | PARK=" + (ai.stugStandOffReached0931210 ? "YES" : "NO") + 
                        " | XZLOCK=" + (ai.stugXZLocked0931216 ? "ON" : "OFF") : "") +
                    " | stall=" + ai.blockedSeconds.ToString("F1") + "s" +
                    " | recovery=" + ai.recoveryCount +
                    (ai.deadlockEscapes0939 > 0 ? " | localExit=" + ai.deadlockEscapes0939 : "") +
                    " | failures=" + activeFailures +
                    " | Traffic=" + ai.trafficStatus +
                    " | Traction=" + (Time.time < ai.tractionStatusUntil079 ? ai.tractionStatus079 : "normal") +
                    ((ai.repeatedAtSpot077 >= 2 || ai.mode == DriveMode.ContactRelief) ? 
                        " | Escape=" + ai.contactReliefStatus077 : "") +
                    " | Back88=" + ai.stagedBackoutStatus0931288 + "\n" +
                    "Physics190: " + ai.penetrationStatus190 +
                    (ai.recoveryActive && ai.escapingWall ? 
                        " | ExitLeg=" + ai.escapeLegLength093.ToString("F1") + 
                        " ext=" + ai.escapeExtensions0931 : "") +
                    (ai.mode == DriveMode.ContactRelief ? 
                        " | ExitRetries=" + ai.consecutiveContactFailures093 + "/3" +
                        (Time.time < ai.contactRetryReadyAt0931228 ? 
                            " cooldown " + (ai.contactRetryReadyAt0931228 - Time.time).ToString("F1") + "s" : "") : "") +
                    (ai.Kind == WW2TankKind.StuGIII ? 
                        "\n" + "StuG " + ai.stugAmmoStatus + " | " + ai.stugFireStatus +
                        (!string.IsNullOrEmpty(ai.stugBlockerNote0931211) ? 
                            (ai.stugFireStatus == "CANNON BLOCKED" ? " | Ray hit: " : " | Ray: ") + ai.stugBlockerNote0931211 : "") : "") +
                    (hullMG != null ? "\n" + "Hull MG: " + hullMG.F9Status : "") +
                    "\n" +
                    "AI179 TEST: " + ai.ai179Status + "\n" +
                    "Physics190: " + ai.penetrationStatus190 +
                    " | replans=" + ai.ai179Replans +
                    " | yaw180=" + (ai.preWallBacking0931239 ? "BACK" : ai.preWallTurning0931238 ? "TURN" : ai.turnStageActive0931300 ? "STAGE" : ai.turnSpaceSafe0931300 ? "CLEAR" : "BLOCK") + "\n" +
                    "UNIFIED v93.10: " + ai.unifiedMotorState09310 +
                    " req " + ai.unifiedMotorDesired09310.ToString("F1") +
                    " actual " + ai.unifiedMotorMeasured09310.ToString("F1") + "\n" +
                    "Motor v93.5: " + (Time.time - ai.lastMotorDecision0935 < 1.2f ? ai.motorCommand0935.ToString("F2") + " | " + ai.motorReason0935 : "native movement hook idle") +
                    " | yaw " + (ai.desiredDirection.sqrMagnitude > 0.01f ? Vector3.Angle(Horizontal(ai.anchor.forward), Horizontal(ai.desiredDirection)).ToString("F0") : "-") + " deg" + "\n" +
                    "Action: " + ai.lastNavAction +
                    " | Last recovery: " + ai.lastRecoveryReason;
                // Width is capped at 800 px, and on narrower screens it is the screen width minus
                // a 24 px margin.
                GUI.Box(new Rect(10f, y, Mathf.Min(800f, Screen.width - 24f), height), message);
                // Moves the next box down by this box's height plus a 3 px gap.
                y += height + 3f;
                shown++;
            }
        }

        /// <summary>
        /// Reflection reader that checks an instance field first and a property second, public or
        /// not. A field wins over a property with the same name. It returns null for a null source,
        /// a missing member, or any exception, which is swallowed.
        /// </summary>
        static object Read(object source, string name)
        {
            if (source == null) return null;
            try
            {
                Type type = source.GetType();
                FieldInfo field = type.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return field.GetValue(source);
                PropertyInfo property = type.GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null) return property.GetValue(source, null);
            }
            catch (Exception) { }
            return null;
        }

        bool TargetSightline0931218(Landfall.TABS.Unit opponent, Vector3 viewpoint)
        {
            // A missing, dataless or dead opponent, or one without an aim transform, is never
            // visible.
            if (opponent == null || opponent.data == null || opponent.data.Dead) return false;
            Transform aim = MelsavelGroundTargeting.AimTransform(opponent);
            if (aim == null) return false;

            // Eye height is 2.3 m above the viewpoint, and the target point is 1.1 m above the aim
            // transform.
            Vector3 eye = viewpoint + Vector3.up * 2.3f;
            Vector3 target = aim.position + Vector3.up * 1.1f;
            Vector3 toTarget = target - eye;
            float distance = toTarget.magnitude;
            // Under 2 m the target counts as visible without any raycast.
            if (distance < 2f) return true;

            // Excludes layer 2, Unity's built-in Ignore Raycast layer.
            const int mask = ~(1 << 2);
            // The ray stops 1.2 m short of the target point, so surfaces right at the target do
            // not count as blockers.
            int count = Physics.RaycastNonAlloc(eye, toTarget / distance, rayHits,
                distance - 1.2f, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped further hits, so the result is reported as blocked.
            if (count >= rayHits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider hit = rayHits[i].collider;
                // RaycastNonAlloc results are unordered, so any hit that is not skipped blocks,
                // whatever its distance. Colliders of this tank, of the opponent, or under the aim
                // transform are skipped.
                if (hit == null || IsOurCollider(hit) ||
                    hit.GetComponentInParent<Unit>() == opponent ||
                    hit.transform == aim || hit.transform.IsChildOf(aim)) continue;
                // A floor-like surface hit within two metres of the eye does
                // not block the sightline.
                if (rayHits[i].normal.y > 0.85f && rayHits[i].distance < 2f) continue;
                return false;
            }
            return true;
        }

        // Gun-only alternative: cycles through the cached nearest candidates
        // and returns the first one, other than the preferred or previous
        // target, for which the gun has a firing solution.
        internal Landfall.TABS.Unit AlternativeGunTarget246(WW2TankVisual gun,
            Landfall.TABS.Unit owner, Landfall.TABS.Unit preferred,
            Landfall.TABS.Unit previous, float range)
        {
            if (gunCandidateCount246 == 0) return null;
            // At most three slots are tried per call. Skipped slots still use up an attempt, so
            // with two candidates that are both preferred or previous, the result is null.
            int attempts = Mathf.Min(3, gunCandidateCount246);
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                // The cursor persists across calls, so repeated calls rotate through the list.
                // With 3 candidates and the cursor at 2, slot 2 is tried and the cursor wraps to
                // 0.
                int index = gunCandidateCursor246 % gunCandidateCount246;
                gunCandidateCursor246 = (index + 1) % gunCandidateCount246;
                Landfall.TABS.Unit candidate = targetCandidates0931218[index];
                if (candidate == preferred || candidate == previous) continue;
                if (gun.HasGunSolution245(owner, candidate, range)) return candidate;
            }
            return null;
        }

        // Unit-target resolver: keep the three nearest valid opponents (tanks
        // take precedence over infantry once any is found), then rank them by
        // sightline class and range.
        Landfall.TABS.Unit ChooseGroundTarget0931218(Landfall.TABS.Unit owner,
            Vector3 origin, float range, Landfall.TABS.Unit previous)
        {
            // Cleared on every call; it is set again below only for a clear tank in a tank-only
            // list.
            nearbyVisibleArmor230 = null;
            int count = 0;
            bool nearestIsTank = false;
            // Distances stay squared throughout, so range 100 gives a limit of 10000.
            float rangeSqLimit = range * range;
            foreach (Landfall.TABS.Unit candidate in MelsavelUnitRoster.All())
            {
                if (candidate == null || candidate == owner || candidate.Team == owner.Team ||
                    candidate.data == null || candidate.data.Dead ||
                    MelsavelGroundTargeting.IsAircraft(candidate)) continue;
                Transform aim = MelsavelGroundTargeting.AimTransform(candidate);
                // Skips units whose aim point is more than 17 m above the origin.
                if (aim == null || aim.position.y > origin.y + 17f) continue;
                Vector3 offset = aim.position - origin;
                float distanceSq = offset.sqrMagnitude;
                if (distanceSq > rangeSqLimit) continue;
                bool tank = MelsavelStuGTargeting.IsTank(candidate);
                // Once any tank is known, distant infantry cannot occupy the
                // small candidate list and hide the better threat.
                if (nearestIsTank && !tank) continue;
                // The first tank found resets count to 0, discarding infantry already listed.
                // Stale slots beyond count are ignored.
                if (tank && !nearestIsTank)
                {
                    nearestIsTank = true;
                    count = 0;
                }
                // Insertion sort that places the new entry after equal distances, so ties keep
                // their discovery order.
                int insert = 0;
                while (insert < count && targetDistances0931218[insert] <= distanceSq) insert++;
                // An insert position past the array means the candidate is farther than every kept
                // one, so it is dropped.
                if (insert >= targetCandidates0931218.Length) continue;
                // When full, count stays put and the shift below pushes the farthest entry off.
                // With three slots holding 4, 9, 16 and a new 6, insert is 1 and the result is 4,
                // 6, 9.
                if (count < targetCandidates0931218.Length) count++;
                for (int move = count - 1; move > insert; move--)
                {
                    targetCandidates0931218[move] = targetCandidates0931218[move - 1];
                    targetDistances0931218[move] = targetDistances0931218[move - 1];
                }
                targetCandidates0931218[insert] = candidate;
                targetDistances0931218[insert] = distanceSq;
            }
            // Published before the early return, so an empty search leaves AlternativeGunTarget246
            // with no candidates.
            gunCandidateCount246 = count;
            if (count == 0) { targetStatus0931218 = "no targets"; return null; }

            // The previous target is added back even if it missed the nearest list. It must be
            // alive, an enemy, not an aircraft, in the same tank or infantry category as the list,
            // and within range and height.
            if (previous != null && previous.data != null && !previous.data.Dead &&
                previous.Team != owner.Team && !MelsavelGroundTargeting.IsAircraft(previous) &&
                MelsavelStuGTargeting.IsTank(previous) == nearestIsTank)
            {
                Transform aim = MelsavelGroundTargeting.AimTransform(previous);
                Vector3 offset = aim == null ? Vector3.zero : aim.position - origin;
                if (aim != null && offset.sqrMagnitude <= rangeSqLimit &&
                    aim.position.y <= origin.y + 17f)
                {
                    bool present = false;
                    for (int i = 0; i < count; i++)
                        if (targetCandidates0931218[i] == previous) { present = true; break; }
                    if (!present)
                    {
                        // If the array is full, the previous target overwrites the last, farthest
                        // slot. Otherwise it is appended and count grows. The list is not
                        // re-sorted.
                        int insert = count >= targetCandidates0931218.Length ?
                            count - 1 : count++;
                        targetCandidates0931218[insert] = previous;
                        targetDistances0931218[insert] = (aim.position - origin).sqrMagnitude;
                    }
                }
            }

            // Published again because the append above may have grown count.
            gunCandidateCount246 = count;
            Landfall.TABS.Unit best = null;
            // Class 0 is a clear sightline, 1 a side lane and 2 blocked. The starting value 3 is
            // worse than any real class.
            int bestClass = 3;
            float bestDistance = float.PositiveInfinity;
            int previousClass = 3;
            float previousDistance = float.PositiveInfinity;
            bool hasPrevious = false;
            float nearestArmourDistance = float.PositiveInfinity;
            int sidePathChecks = 0;
            // Caps side-lane probing at four blocked candidates per call. Each probe can cost two
            // sightline raycasts plus corridor and hull checks.
            const int maximumSidePathChecks = 4;

            for (int i = 0; i < count; i++)
            {
                Landfall.TABS.Unit candidate = targetCandidates0931218[i];
                float candidateDistance = targetDistances0931218[i];
                int candidateClass = TargetSightline0931218(candidate, origin) ? 0 : 2;
                // Records the nearest tank with a clear sightline, only when the list holds tanks.
                if (nearestIsTank && candidateClass == 0 &&
                    candidateDistance < nearestArmourDistance)
                {
                    nearestArmourDistance = candidateDistance;
                    nearbyVisibleArmor230 = candidate;
                }
                // A blocked candidate that becomes visible from a reachable
                // point ten metres to either side counts as a side-lane
                // target rather than a blocked one.
                if (candidateClass == 2 && sidePathChecks < maximumSidePathChecks)
                {
                    sidePathChecks++;
                    Transform aim = MelsavelGroundTargeting.AimTransform(candidate);
                    Vector3 away = aim == null ? Vector3.zero :
                        Vector3.ProjectOnPlane(aim.position - origin, Vector3.up);
                    // Horizontal perpendicular to the line towards the target. A missing aim or a
                    // target straight overhead gives a near-zero vector, which the next check
                    // rejects.
                    Vector3 side = Vector3.Cross(Vector3.up, away.normalized);
                    if (side.sqrMagnitude > 0.1f)
                    {
                        // Tries the left offset (-10 m) first, then the right. The first lane that
                        // passes all three checks sets class 1.
                        for (int lane = -1; lane <= 1; lane += 2)
                        {
                            Vector3 lateral = origin + side * (10f * lane);
                            if (TargetSightline0931218(candidate, lateral) &&
                                CorridorClear(origin, lateral, true) &&
                                HullLinkClear(origin, lateral))
                            {
                                candidateClass = 1;
                                break;
                            }
                        }
                    }
                }
                // The previous target's class and distance are only known if it is in the list. If
                // it is not, hasPrevious stays false and the best candidate is taken outright.
                if (candidate == previous)
                {
                    hasPrevious = true;
                    previousClass = candidateClass;
                    previousDistance = candidateDistance;
                }
                // A lower class always wins. Within a class, the strictly nearer candidate wins,
                // so equal distances keep the earlier entry.
                if (candidateClass < bestClass ||
                    candidateClass == bestClass && candidateDistance < bestDistance)
                {
                    best = candidate;
                    bestClass = candidateClass;
                    bestDistance = candidateDistance;
                }
            }

            if (best == null) return null;
            Landfall.TABS.Unit selected = best;
            int selectedClass = bestClass;
            // Example: the previous target is clear at 20 m (400), the best is clear at 10 m
            // (100), held 2.0 s. Pressure holds since 100 < 220, but held < 2.5 keeps the previous
            // target; at 3.0 s it switches. A clear best against a blocked previous switches even
            // at 0 s. A side-lane best against a blocked previous switches once held reaches 1.25
            // s.
            if (hasPrevious && previous != best)
            {
                float held = Time.time - targetSelectedAt0931218;
                bool materialClarity = bestClass == 0 && previousClass > 0;
                bool materialPressure = bestClass == previousClass && bestDistance < previousDistance * 0.55f;
                // Keep the previous selection for a short while. A switch
                // needs either a clear shot the previous target lacks, or a
                // much nearer target of the same class after 2.5 seconds.
                if (!materialClarity)
                {
                    if (held < 1.25f || bestClass >= previousClass &&
                        (!materialPressure || held < 2.5f))
                    {
                        selected = previous;
                        selectedClass = previousClass;
                    }
                }
            }
            // The timestamp moves only when the selection changes, so held keeps growing while the
            // same target stays chosen.
            if (selected != previous) targetSelectedAt0931218 = Time.time;
            // The status names the list category and the selected target's class.
            targetStatus0931218 = (nearestIsTank ? "tank " : "infantry ") +
                (selectedClass == 0 ? "CLEAR" : selectedClass == 1 ? "SIDE LANE" : "BLOCKED");
            return selected;
        }

        void RefreshTarget()
        {
            // Without a unit, only hasTarget is cleared and all other target state is left as it
            // is.
            if (unit == null) { hasTarget = false; return; }
            // Death is read through reflection from data.Dead or data.dead. Anything that is not a
            // bool leaves dead false.
            object data = Read(unit, "data");
            object deathProperty = Read(data, "Dead") ?? Read(data, "dead");
            dead = deathProperty is bool && (bool)deathProperty;
            // When the unit is not a TABS Unit, owner is null, no target is chosen and the latch
            // is reset further down.
            Landfall.TABS.Unit owner = unit as Landfall.TABS.Unit;
            Vector3 origin = anchor != null ? anchor.position : transform.position;
            Transform liveTarget = null;
            // The previous target and its selection time are saved before the target is cleared,
            // because both the choosers and the latch compare against them.
            Landfall.TABS.Unit previousGroundTarget = groundTargetUnit;
            float previousSelectionTime = targetSelectedAt0931218;
            bool selectionRequested = false;
            groundTargetUnit = null;
            if (!dead && owner != null)
            {
                // StuGs search on every refresh, first at vehicle range and then at 300 m. AP is
                // chosen for tanks and for units the armor hook flags, HE otherwise.
                if (Kind == WW2TankKind.StuGIII)
                {
                    selectionRequested = true;
                    groundTargetUnit = MelsavelStuGTargeting.FindEnemyUnit(owner,
                        origin, MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit), true);
                    if (groundTargetUnit == null) groundTargetUnit = MelsavelStuGTargeting.FindEnemyUnit(owner, origin, 300f, true);
                    liveTarget = MelsavelGroundTargeting.AimTransform(groundTargetUnit);
                    stugAmmoStatus = groundTargetUnit == null ? "NONE" :
                        MelsavelStuGTargeting.IsTank(groundTargetUnit) || MelsavelTankArmorHooks.IsNewATGunTarget0931290(groundTargetUnit) ? "AP" : "HE";
                }
                else
                {
                    // Other kinds keep a living, non-aircraft enemy target until
                    // nextTargetChoice0931218. That path does not request a selection, so the
                    // latch below is skipped.
                    bool keepPreviousSelection =
                        previousGroundTarget != null && previousGroundTarget.data != null &&
                        !previousGroundTarget.data.Dead && previousGroundTarget.Team != owner.Team &&
                        !MelsavelGroundTargeting.IsAircraft(previousGroundTarget) &&
                        Time.time < nextTargetChoice0931218;
                    if (keepPreviousSelection) groundTargetUnit = previousGroundTarget;
                    else
                    {
                        selectionRequested = true;
                        // Spreads re-choice times across tanks from 0.52 to 0.66 s. An instance ID
                        // of -7 gives 7 % 5 = 2, so the next choice comes 0.59 s later.
                        nextTargetChoice0931218 = Time.time + 0.52f +
                            (Mathf.Abs(GetInstanceID()) % 5) * 0.035f;
                        groundTargetUnit = ChooseGroundTarget0931218(owner, origin,
                            MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit), previousGroundTarget);
                        if (groundTargetUnit == null)
                            groundTargetUnit = ChooseGroundTarget0931218(owner, origin,
                                300f, previousGroundTarget);
                    }
                    liveTarget = MelsavelGroundTargeting.AimTransform(groundTargetUnit);
                }
            }

            // The navigation target passes through a debounce latch; a local
            // priority change may override it.
            if (selectionRequested && !dead && owner != null)
            {
                // The previous target counts as live only if the latch accepts it and its aim
                // point is within 300 m (90000 squared).
                bool previousStillLive = MelsavelSelectionLatch325.Valid(owner, previousGroundTarget);
                Transform previousTransform = previousStillLive ?
                    MelsavelGroundTargeting.AimTransform(previousGroundTarget) : null;
                previousStillLive = previousTransform != null &&
                    (previousTransform.position - origin).sqrMagnitude <= 90000f;
                Landfall.TABS.Unit priorityCandidate = groundTargetUnit;
                bool localPriority = MelsavelSelectionLatch325.LocalPriorityChange326(
                    owner, previousGroundTarget, priorityCandidate, origin,
                    MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit),
                    Kind == WW2TankKind.StuGIII);
                // The latch may return the previous target instead of the new candidate, so the
                // aim transform and ammo are computed again after it.
                groundTargetUnit = navigationSelection325.Filter(previousGroundTarget,
                    priorityCandidate, previousStillLive, Time.time, localPriority);
                // Hold selection age until the latched unit itself changes;
                // otherwise each resolver run restarts the debounce and the
                // latch can never expire even though the target is stable.
                if (groundTargetUnit == previousGroundTarget)
                    targetSelectedAt0931218 = previousSelectionTime;
                else
                    targetSelectedAt0931218 = Time.time;
                liveTarget = MelsavelGroundTargeting.AimTransform(groundTargetUnit);
                if (Kind == WW2TankKind.StuGIII)
                {
                    stugAmmoStatus = groundTargetUnit == null ? "NONE" :
                        MelsavelStuGTargeting.IsTank(groundTargetUnit) ||
                        MelsavelTankArmorHooks.IsNewATGunTarget0931290(groundTargetUnit)
                        ? "AP" : "HE";
                }
                // A local priority change is always logged. A debounced switch away from a
                // still-live target is logged only with verbose diagnostics.
                if (localPriority && groundTargetUnit != previousGroundTarget)
                {
                    Debug.Log("[MelsavelSelection-v326] " + Kind +
                        " navigation local priority changed");
                }
                else if (MelsavelDiagnostics.Verbose && previousStillLive &&
                         groundTargetUnit != previousGroundTarget)
                {
                    Debug.Log("[MelsavelSelection-v326] " + Kind +
                              " navigation selection changed after debounce");
                }
            }
            else if (dead || owner == null)
            {
                // Reached only when dead or without an owner. A timer-held target neither resets
                // nor filters the latch.
                navigationSelection325.Reset();
            }
            // Compares aim transforms, so a new unit sharing the old transform is not a change. It
            // also fires when a held target has lost its transform.
            bool selectionChanged = liveTarget != enemy || (hasTarget && liveTarget == null);
            if (selectionChanged)
            {
                CancelGlobalRoute121(true);
                // Failure records survive a target change until blockedReturnUntil0931227 has
                // passed.
                if (Time.time >= blockedReturnUntil0931227) failedApproaches.Clear();
                repeatedAtSpot077 = 0;
                contactReliefStatus077 = "inactive";
                trafficPassUntil = 0f;
                trafficPassFriendId = 0;
                trafficStatus = "target changed";
                trafficBlocker = null;
                trafficYieldSince = -1f;
                blockedSeconds = 0f;
                lastProgressWaypoint = -2;
                pathWaitStarted = 0f;
                clearLaneStallAttempts0939 = 0;
                lastDeadlockDepartureAt0939 = -100f;
                previousDeadlockDepartureAt0939 = -100f;
                deadlockState0939 = "target changed";
                // Old tactical route state belongs to the previous target.
                if (Kind != WW2TankKind.StuGIII)
                {
                    tacticalWaypointActive0931217 = false;
                    nextTacticalSearch0931217 = Time.time + 0.45f;
                    tacticalStatus0931217 = "target changed";
                }
                if (Kind == WW2TankKind.StuGIII) holdingForShot = false;
                obstructedTarget = true;
                nextLineOfSight = 0f;
                // StuGs keep their stand-off flag across target changes, while other kinds clear
                // it.
                stugHoldingPosition = false; if (Kind != WW2TankKind.StuGIII) { stugStandOffReached0931210 = false; }
                stugStandOffFlankActive0931210 = false; nextStuGFlankChoice0931210 = 0f;
                // A tank holding with no shot and no recovery starts advancing again. For StuGs,
                // holdingForShot was already cleared above, so only recovery or a reached
                // stand-off keeps them in Hold.
                if (!holdingForShot && !recoveryActive && mode == DriveMode.Hold &&
                    (Kind != WW2TankKind.StuGIII || !stugStandOffReached0931210)) mode = DriveMode.Advance;
                // Clearing waypoints and setting lastPlanTime far in the past makes the route plan
                // again for the new target.
                waypoints.Clear();
                waypointIndex = 0;
                lastPlanTime = -10f;
            }
            if (Kind == WW2TankKind.StuGIII && selectionChanged)
            {
                // A StuG that changes target leaves its hold and advances
                // unless it has already reached its stand-off position.
                if (!recoveryActive && !stugStandOffReached0931210) mode = DriveMode.Advance;
                stugHoldingPosition = false;
            }

            enemy = liveTarget;
            // hasTarget is true only with a live enemy transform. The native target is overridden
            // even when the chosen unit is null.
            hasTarget = !dead && enemy != null;
            MelsavelGroundTargeting.OverrideNativeTarget(owner, groundTargetUnit);
        }

        // A placement probe whose layer cannot collide with any chassis layer
        // cannot block the tank.
        bool BrushCannotBlock329(Collider c)
        {
            // Colliders that are not placement probes return false here, so they are left to the
            // other ignore rules.
            if (c == null || !MelsavelTankMovementHooks.IsPlacementProbe330(c)) return false;
            int layer = c.gameObject.layer;
            // An empty chassis mask counts as touching, so the probe then blocks.
            bool chassisCanTouch = chassisLayers329 == 0;
            // Checks each chassis layer bit against the probe's layer in the physics collision
            // matrix. Any pair that still collides means the probe can touch the chassis.
            for (int i = 0; !chassisCanTouch && i < 32; i++)
                if ((chassisLayers329 & (1 << i)) != 0 && !Physics.GetIgnoreLayerCollision(i, layer))
                    chassisCanTouch = true;
            // Remembers the last reported collider, so repeated queries for the same probe log
            // only once.
            if (reportedBrush329 != c && chassisLayers329 != 0)
            {
                reportedBrush329 = (BoxCollider)c;
                Debug.Log("[MelsavelNav329] native placement box #" + c.GetInstanceID() +
                    " layer=" + layer + " trigger=" + c.isTrigger +
                    " bounds=" + c.bounds.size +
                    " chassis layer collision=" + chassisCanTouch);
            }
            return !chassisCanTouch;
        }

        /// <summary>
        /// Ignores this tank's own colliders and cursor helpers, probes that cannot touch the
        /// chassis, and static colliders on a layer in the non-colliding mask when a native mask is
        /// set. A null collider counts as "ours" first, so the later member accesses are never
        /// reached.
        /// </summary>
        bool IgnoreNavCollider329(Collider c)
        {
            return IsOurCollider(c) || MelsavelTankMovementHooks.IsCursorPlacementHelper060(c) ||
                BrushCannotBlock329(c) ||
                (c.attachedRigidbody == null && nativeLayerMask340 != 0 &&
                    (nonCollidingLayers340 & (1 << c.gameObject.layer)) != 0);
        }

        bool IsOurCollider(Collider c)
        {
            // Null counts as our own collider, so callers skip it rather than treat it as an
            // obstacle.
            if (c == null) return true;
            return c.transform == transform || c.transform.IsChildOf(transform);
        }

        /// <summary>
        /// Collider.ClosestPoint supports only box, sphere, capsule and convex mesh colliders.
        /// Other colliders are sampled with a ray from 6 m above the probe, 12 m long.
        /// </summary>
        static Vector3 SafeClosestPoint(Collider c, Vector3 probe)
        {
            MeshCollider mesh = c as MeshCollider;
            if (c is BoxCollider || c is SphereCollider || c is CapsuleCollider ||
                (mesh != null && mesh.convex)) return c.ClosestPoint(probe);
            RaycastHit sample;
            Ray downwards = new Ray(probe + Vector3.up * 6f, Vector3.down);
            if (c.Raycast(downwards, out sample, 12f)) return sample.point;
            // A miss returns a point 50 m below the probe, so distance tests treat the collider as
            // far away.
            return probe + Vector3.down * 50f;
        }

        /// <summary>
        /// Null colliders and colliders without a rigidbody are never pushable and are not cached.
        /// </summary>
        static bool IsPushableBody(Collider c)
        {
            if (c == null) return false;
            Rigidbody body = c.attachedRigidbody;
            if (body == null) return false;
            int id = c.GetInstanceID();
            bool cached;
            // Results are cached by instance ID. The whole cache is cleared once it passes 4000
            // entries, not trimmed.
            if (pushableCache067.TryGetValue(id, out cached)) return cached;
            bool pushable;
            // Parts of a unit are pushable unless that unit runs this AI, so other such tanks are
            // never pushable. Loose bodies are pushable only if non-kinematic and under 25 in
            // mass.
            Landfall.TABS.Unit owner = c.GetComponentInParent<Landfall.TABS.Unit>();
            if (owner != null)
                pushable = owner.GetComponent<WW2TankStandOffAI>() == null;
            else
                pushable = !body.isKinematic && body.mass < 25f;
            if (pushableCache067.Count > 4000) pushableCache067.Clear();
            pushableCache067[id] = pushable;
            return pushable;
        }

        // Terrain, and static colliders whose top lies within 0.45 m of the
        // floor, count as low floor.
        static bool IsLowFloorCollider(Collider c, float floorY)
        {
            if (c is TerrainCollider) return true;
            // With floorY = 10, a static top at 10.4 counts as floor and one at 10.5 does not.
            // Colliders with a rigidbody never count.
            if (c.attachedRigidbody == null) return c.bounds.max.y <= floorY + 0.45f;
            return false;
        }

        // Tracked-vehicle grade limit: a rise of up to 0.26 plus 0.66 per unit
        // of run, and a drop of up to 0.32 plus 0.75 per unit of run.
        static bool TrackGradeAllows322(float rise, float run)
        { return rise <= 0.26f + run * 0.66f && rise >= -(0.32f + run * 0.75f); }

        bool GroundY(Vector3 point, out float y, bool rejectOverhead0931273 = false)
        {
            // y starts at the probe height and keeps it whenever false is returned.
            y = point.y;
            const int mask = ~(1 << 2);
            // The ray starts 5 m above the point and runs 13 m, covering 8 m below it. Layer 2 is
            // excluded.
            int count = Physics.RaycastNonAlloc(point + Vector3.up * 5f, Vector3.down,
                groundHits, 13f, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so no ground is reported.
            if (count >= groundHits.Length) return false;
            float bestDistance = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = groundHits[i];
                // Ignored colliders, rigidbodies, and surfaces steeper than about 51.7° (normal.y
                // below 0.62) are never ground.
                if (IgnoreNavCollider329(hit.collider) || hit.collider.attachedRigidbody != null ||
                    hit.normal.y < 0.62f) continue;
                // When overhead rejection is requested, a surface more than
                // 1.35 m above the probe point is treated as a ceiling.
                if (rejectOverhead0931273 && hit.point.y > point.y + 1.35f) continue;
                // The hit nearest the ray start, the highest surface, wins. That is why overhead
                // rejection matters under roofs.
                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    y = hit.point.y;
                    found = true;
                }
            }
            return found;
        }

        // A low lip is climbable when the ground 0.95 m ahead rises between
        // 0.10 and 0.76 m over the ground behind, and both sides of the far
        // point lie within 0.78 m of it.
        bool CanClimbLowGround(Vector3 contact, Vector3 direction)
        {
            // Needs known terrain and an anchor. A near-zero flat direction cannot define ahead
            // and behind.
            if (!terrainKnown || anchor == null) return false;
            Vector3 flatDirection = Horizontal(direction);
            if (flatDirection.sqrMagnitude < 0.01f) return false;
            Vector3 behind = contact - flatDirection * 0.85f;
            Vector3 ahead = contact + flatDirection * 0.95f;
            float behindY;
            float aheadY;
            if (!GroundY(behind, out behindY) || !GroundY(ahead, out aheadY)) return false;
            // Behind 0.0 m and ahead 0.5 m gives a rise of 0.5, which passes this check.
            float rise = aheadY - behindY;
            if (rise < 0.10f || rise > 0.76f) return false; // no wedge, or a slab/cliff
            Vector3 side = Vector3.Cross(Vector3.up, flatDirection).normalized;
            float left;
            float right;
            // Side samples sit at 80 % of the half-width on each side of the far point. Any
            // missing ground there rejects the climb.
            if (!GroundY(ahead + side * EffectiveHalfWidth * 0.8f, out left) ||
                !GroundY(ahead - side * EffectiveHalfWidth * 0.8f, out right)) return false;
            return Mathf.Abs(right - aheadY) < 0.78f && Mathf.Abs(left - aheadY) < 0.78f;
        }
    }
}
