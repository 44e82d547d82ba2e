/*
 * Tactical and map-scale route planning for a tank AI, kept in one part of a partial
 * MonoBehaviour. TryTacticalFiringPosition0931217 scores nearby firing spots, sends only the
 * cheapest few through expensive corridor checks, and installs the winner as a single waypoint.
 * StartGlobalRoute121 resets a coarse grid aligned to the hull and seeds a heading-keyed search at
 * the start cell. GlobalNodeClear121 and GlobalHullEdgeClear122 test grid nodes and links, and
 * their verdicts are cached in globalPass121. CommitGlobalRoute121 walks parent links back from a
 * finished cell, shortens the chain into hull-checked waypoints and replaces the shared waypoints
 * list. CanExpandGlobal228 reports whether a running search may continue.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Unity.Entities;
using UnityEngine;
namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Scores how cramped a waypoint is for the hull. It tests hull poses at one lateral offset
        /// to each side and one pose 2.9 ahead along the travel heading. The result is 0, 11 or 26
        /// for the sides, plus 13 if the pose ahead is blocked, so at most 39. A near-zero travel
        /// vector scores 0.
        /// </summary>
        private float PredictWaypointRisk09312(Vector3 point, Vector3 travel)
        {
            Vector3 heading = Horizontal(travel);
            if (heading.sqrMagnitude < 0.01f)
                return 0f;
            Vector3 right = Vector3.Cross(Vector3.up, heading).normalized;
            // The side offset is about half the hull's half-width, held between ProbeRadius and
            // 0.95. For example, a half-width of 1.5 gives 0.72.
            float lateralRisk = Mathf.Clamp(EffectiveHalfWidth * 0.48f, ProbeRadius, 0.95f);
            bool left = HullPoseClear(point + right * lateralRisk, heading);
            bool rightClear = HullPoseClear(point - right * lateralRisk, heading);
            float penalty = !left && !rightClear ? 26f : !left || !rightClear ? 11f : 0f;
            if (!HullPoseClear(point + heading * 2.9f, heading))
                penalty += 13f;
            return penalty;
        }

        /// <summary>
        /// Picks one reachable spot from which to fire and installs it as the only waypoint.
        /// Candidates come from two mirrored side passes over the depth and lateral offset tables.
        /// A candidate must be grounded, keep a set distance from the shot target, avoid recently
        /// failed spots and pass a gun or sight check. The cheapest candidate that also passes the
        /// corridor checks wins. Returns false when the search is skipped or nothing qualifies.
        /// </summary>
        private bool TryTacticalFiringPosition0931217(Vector3 toward, float distance, bool blockedShot)
        {
            // Two throttle timers gate this method. The short one is set to 0.14 s and the long
            // one to about 3.5 s after each search that gets past the ground check.
            if (Kind == WW2TankKind.StuGIII || anchor == null || enemy == null ||
                recoveryActive || toward.sqrMagnitude < 0.01f ||
                Time.time < nextTacticalSearch0931217 ||
                Time.time < nextGlobalTacticalSearch0931217)
                return false;
            float range = MelsavelTankRanges.ForVehicle(Kind, unit as Unit);
            // Searches only from 9 up to the weapon range plus 35.
            if (distance > range + 35f || distance < 9f)
                return false;
            bool covered = CoveredRange312();
            Unit checkedUnit = unit as Unit;
            Unit fireTarget = covered ? rangeHoldUnit288 : groundTargetUnit;
            // With covered range the minimum distance to the target is the covered fraction of
            // range, at least 8 and at most distance minus 4. Otherwise it is 58% of range, so a
            // range of 100 keeps candidates between 58 and 96 from the target.
            float desiredCoveredRange = covered
                ? Mathf.Max(8f, Mathf.Min(distance - 4f, range * CoveredRangeFraction312))
                : range * 0.58f;
            float groundY;
            if (!GroundY(anchor.position, out groundY, true))
                return false;
            // The timers are set before the candidate loop, so a search that finds nothing still
            // waits out the delay.
            nextGlobalTacticalSearch0931217 = Time.time + 0.14f;
            // The instance ID modulo 5 adds 0 to 0.92 seconds, which staggers tanks that would
            // otherwise search on the same frame.
            nextTacticalSearch0931217 = Time.time + 3.5f +
                Mathf.Abs(GetInstanceID()) % 5 * 0.23f;
            Vector3 ownerStart = anchor.position;
            Vector3 side = Vector3.Cross(Vector3.up, toward).normalized;
            // A vertical or zero direction gives no side axis.
            if (side.sqrMagnitude < 0.01f)
                return false;
            // Aims at the main-gun point of a live target and falls back to the enemy transform.
            Vector3 shotTarget = LiveRangeContact312(fireTarget, checkedUnit)
                ? WW2TankVisual.MainGunAim230(Kind, fireTarget)
                : enemy.position;
            Vector3 heldMuzzle;
            // Muzzle height above ground comes from the cannon visual when available, clamped to
            // 0.9..3.3. The default is 1.65.
            float muzzleHeight = cannonVisual094 != null &&
                cannonVisual094.TryGetMainGunHoldMuzzle0931259(shotTarget, out heldMuzzle)
                ? Mathf.Clamp(heldMuzzle.y - groundY, 0.9f, 3.3f)
                : 1.65f;
            float[] lateral = blockedShot
                ? TacticalBlockedOffsets0931217 : TacticalOpenOffsets0931217;
            float[] depth = blockedShot
                ? TacticalBlockedDepths0931217 : TacticalOpenDepths0931217;
            Vector3 best = Vector3.zero;
            float bestCost = float.PositiveInfinity;
            // Budget for the expensive corridor checks, shared by both side passes.
            int validated = 5;
            // Pass 0 uses the preferred turn side and pass 1 mirrors it. Candidates from the
            // mirrored pass pay an extra cost of 1.8.
            for (int plen = 0; plen < 2; plen++) {
            int preferred = plen == 0 ? turnPreference : -turnPreference;
            for (int c = 0; c < depth.Length; c++) {
            for (int i = 0; i < lateral.Length; i++) {
                Vector3 candidate = ownerStart + toward * depth[c] +
                    side * preferred * lateral[i];
                float y;
                if (!GroundY(candidate, out y, false))
                    continue;
                candidate.y = y;
                float error = FlatDistance(candidate, shotTarget);
                // Rejects candidates farther than range minus 4 from the shot target or nearer
                // than the minimum distance.
                if (error > range - 4f || error < desiredCoveredRange)
                    continue;
                // Avoids anything within 9 of a tactical point rejected in the last 16 seconds.
                if (Time.time - tacticalRejectedAt0931217 < 16f &&
                    FlatDistance(candidate, tacticalRejected0931217) < 9f)
                    continue;
                // Avoids anything within 10 of the last failed position for 24 seconds.
                if (Time.time - failedTime < 24f &&
                    FlatDistance(candidate, failedPosition) < 10f)
                    continue;
                Vector3 tacticalHeading = Horizontal(candidate - ownerStart);
                if (tacticalHeading.sqrMagnitude < 0.01f)
                    continue;
                bool nearWall = WouldDriveIntoRange230(tacticalHeading, false);
                // A heading toward a wall is tolerated only for shallow steps of depth 4 or less
                // while holding covered range.
                if (nearWall && !(covered && depth[c] <= 4f))
                    continue;
                if (RepeatedFailedRoute0931(candidate, tacticalHeading))
                    continue;
                // For a blocked shot, the gun line from the candidate muzzle must be clear. If the
                // main aim is blocked, the upper aim point is tried, except for the PanzerII.
                // Open-shot searches only need sight of the enemy.
                if (blockedShot && LiveRangeContact312(fireTarget, checkedUnit)) {
                    Vector3 muzzle = candidate + Vector3.up * muzzleHeight;
                    Collider blocker = RangeGunBlocker322(fireTarget, checkedUnit, muzzle, shotTarget);
                    if (blocker != null) {
                        Vector3 upperAim;
                        if (Kind == WW2TankKind.PanzerII || !WW2TankVisual.TryUpperAim246(
                            fireTarget, out upperAim) || RangeGunBlocker322(
                            fireTarget, checkedUnit, muzzle, upperAim) != null)
                            continue;
                    }
                } else if (!HasSight(candidate, enemy.position))
                    continue;
                float friendly = FriendlyNodePenalty(candidate);
                float owner = FlatDistance(ownerStart, candidate);
                // Cost favours short moves and a target distance near range minus 10. For example,
                // a move of 10 with range 100 and a target distance of 80 gives 3.7 + 4.8 = 8.5,
                // before the teammate, failure and mirrored-pass terms.
                float cost = owner * 0.37f + Mathf.Abs(error - (range - 10f)) * 0.48f +
                    friendly * 2f + FailurePenalty(candidate, tacticalHeading) *
                    1.5f + (plen == 0 ? 0f : 1.8f);
                // Only five candidates get the expensive corridor checks. The cheap cost filters
                // first, with 18 as slack over the current best. The
                // budget is spent even when a candidate then fails.
                if (cost >= bestCost + 18f || validated <= 0)
                    continue;
                validated--;
                // A candidate that fails here has already used up one of the five checks.
                if (!CorridorClear(ownerStart, candidate, true) ||
                    !HullLinkClear(ownerStart, candidate) || !DepartureClear228(
                    ownerStart, Horizontal(anchor.forward), candidate, 0.3f))
                    continue;
                // Scaled hull risk adds at most 21.45, and the wall-room term is added on top.
                cost += PredictWaypointRisk09312(candidate, tacticalHeading) * 0.55f +
                    WallProximityCost233(owner, ShortcutKeepsWallRoom233(
                    ownerStart, candidate));
                if (cost < bestCost) { bestCost = cost; best = candidate; }
            }
            }
            }
            // Vector3.zero stands for "nothing accepted", and the reason is stored for status
            // display.
            if (best == Vector3.zero) {
                tacticalStatus0931217 = blockedShot
                    ? "no reachable side shot; A* fallback"
                    : "no useful firing position; direct approach";
                return false;
            }
            // Replaces any existing route with the single firing spot and records the enemy
            // position and time used to plan it.
            waypoints.Clear(); waypoints.Add(best); waypointIndex = 0;
            lastTargetPosition = enemy.position; lastPlanTime = Time.time;
            tacticalWaypointActive0931217 = true;
            tacticalPoint0931217 = best;
            tacticalStatus0931217 = blockedShot
                ? "repositioning for clear shot"
                : "approaching offset firing position";
            NavEvent(blockedShot
                ? "Tactical: safe lateral lane to expose target"
                : "Tactical: open firing position away from teammates");
            return true;
        }

        /// <summary>
        /// Only for the StuGIII. Checks whether a hull placed at the given point could fire on the
        /// ground target. The muzzle origin is 1.65 above the point. Shots shorter than 1 or longer
        /// than the vehicle range fail before the muzzle-lane test.
        /// </summary>
        private bool StuGCandidateFireLane093122(Vector3 at)
        {
            if (Kind != WW2TankKind.StuGIII || groundTargetUnit == null)
                return false;
            if (MelsavelGroundTargeting.AimTransform(groundTargetUnit) == null)
                return false;
            Vector3 origin = at + Vector3.up * 1.65f;
            Vector3 stuAim = MelsavelStuGTargeting.StuGFireAimPoint(groundTargetUnit);
            Vector3 shotDelta = stuAim - origin;
            if (shotDelta.sqrMagnitude < 1f)
                return false;
            if (shotDelta.magnitude >
                MelsavelTankRanges.ForVehicle(Kind, unit as Unit))
                return false;
            return MelsavelStuGTargeting.ClearMuzzleLane(unit as Unit,
                groundTargetUnit, origin, shotDelta.normalized, shotDelta.magnitude);
        }

        /// <summary>
        /// Samples hull poses at 20% and 55% along the edge, and also at 85% for diagonal edges.
        /// Then it sweeps the leading face over the full flat length. A near-zero heading fails the
        /// edge.
        /// </summary>
        private bool PlannedHullEdgeClear0931255(
            Vector3 from, Vector3 to, Vector3 heading, bool diagonal)
        {
            if (heading.sqrMagnitude < 0.01f)
                return false;
            if (!HullPoseClear(Vector3.Lerp(from, to, 0.2f), heading) ||
                !HullPoseClear(Vector3.Lerp(from, to, 0.55f), heading) ||
                (diagonal && !HullPoseClear(Vector3.Lerp(
                    from, to, 0.85f), heading)))
                return false;
            return LeadingFaceClear68(from, heading, FlatDistance(from, to),
                false, false);
        }

        /// <summary>
        /// Records a refused corner and hardens the newest matching failed-approach memory. A match
        /// is unexpired, within 6 of the corner and has a heading dot product of at least 0.7. Its
        /// strike count is raised to at least 2 and it lasts another 38 seconds. Only the first
        /// match, scanning from the end of the list, is changed.
        /// </summary>
        private void RememberRejectedHullTurn0931255(Vector3 corner, Vector3 outgoing)
        {
            Vector3 heading = Horizontal(outgoing);
            if (heading.sqrMagnitude < 0.01f)
                return;
            RememberPredictedCorner0931219(corner, heading);
            for (int i = failedApproaches.Count - 1; i >= 0; i--) {
                FailedApproach memory = failedApproaches[i];
                if (memory.ExpiresAt <= Time.time ||
                    FlatDistance(memory.Position, corner) > 6f ||
                    Vector3.Dot(memory.Heading, heading) < 0.7f)
                    continue;
                // FailedApproach is copied out of the list, so it is written back after editing.
                memory.Strikes = Mathf.Max(2, memory.Strikes);
                memory.ExpiresAt = Time.time + 38f;
                failedApproaches[i] = memory;
                return;
            }
        }

        /// <summary>
        /// Always stops the search, and clears the active-route flag only on request.
        /// </summary>
        private void CancelGlobalRoute121(bool forgetActive)
        {
            globalSearching121 = false;
            if (forgetActive) globalRouteActive121 = false;
        }

        /// <summary>
        /// Sets up a coarse grid search toward the enemy. The grid axes follow the hull's forward
        /// direction, and the grid is centred on the midpoint between start and target. It runs
        /// only in the battle phase, when no search or route is running and the retry timers have
        /// passed. Targets nearer than 24 or farther than 480 are skipped without a failure.
        /// </summary>
        private void StartGlobalRoute121()
        {
            if (!GlobalRouteTest121 || !AdvancedNavigationEnabled ||
                Kind == WW2TankKind.StuGIII || globalSearching121 || globalRouteActive121 ||
                anchor == null || enemy == null || !hasTarget || recoveryActive ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle ||
                Time.time < globalRetryAt121 || Time.time < nextGlobalSearchStart121)
                return;
            MeasureNativeHull0934();
            Vector3 start = anchor.position, target = enemy.position;
            float direct = FlatDistance(start, target);
            if (direct < 24f || direct > 480f) return;
            if (!GroundRoutePoint244(ref start))
            {
                FailGlobalRoute121("could not measure ground beneath the hull");
                TraceNavigation243("GLOBAL start rejected: ground below chassis unavailable");
                return;
            }
            // Cell size grows with the direct distance and is clamped to 6.4..11.2.
            globalCell121 = Mathf.Clamp((direct + 130f) / (GlobalSide121 - 2), 6.4f, 11.2f);
            Vector3 mid = (start + target) * 0.5f;
            gridForward242 = Horizontal(anchor.forward);
            // Recent grid failure near the same start shrinks seed spacing to 42% of hull length
            // instead of 65%. It is clamped to 2.25..cell size, so a hull length of 6 gives 3.9
            // normally and 2.52 on retry.
            bool retryNeighbour = Time.time < failedGridUntil242 &&
                FlatDistance(start, failedGridStart242) < 5f;
            seedSpacing329 = Mathf.Clamp(
                (HullFront68 + HullRear68) * (retryNeighbour ? 0.42f : 0.65f),
                2.25f, globalCell121);
            if (gridForward242.sqrMagnitude < 0.01f) gridForward242 = Vector3.forward;
            gridRight242 = Vector3.Cross(Vector3.up, gridForward242);
            // Cell 25 sits at the midpoint, and the start is projected onto the grid axes and
            // rounded. A start on the border ring or outside the grid returns without a failure.
            int startCellX = 25 + Mathf.RoundToInt(Vector3.Dot(start - mid, gridRight242) / globalCell121);
            int startCellZ = 25 + Mathf.RoundToInt(Vector3.Dot(start - mid, gridForward242) / globalCell121);
            if (startCellX < 1 || startCellZ < 1 || startCellX >= GlobalSide121 - 1 ||
                startCellZ >= GlobalSide121 - 1)
                return;
            globalStartIndex121 = startCellX + startCellZ * GlobalSide121;
            // Pass markers mean 0 untested or worth retesting, 1 blocked for this search, and 2
            // clear with a stored point.
            Array.Clear(globalPass121, 0, globalPass121.Length);
            if (globalSearch228 == null)
                globalSearch228 = new HeadingSearch228(GlobalCount121);
            // Search keys pair a cell with a heading slot, and the start uses slot 0.
            globalSearch228.Begin(HeadingSearch228.Key(globalStartIndex121, 0));
            globalPass121[globalStartIndex121] = 2;
            globalPoint121[globalStartIndex121] = start;
            globalStartPoint121 = start; globalTarget121 = target; globalSearchSteps121 = 0;
            // Resets partial-route tracking and the diagnostic reject counters for the new search.
            bestPartial243 = -1; partialScore243 = float.PositiveInfinity;
            seedGroundRejects244 = seedHullRejects244 = seedYawRejects244 = seedMemoryRejects244 =
                gridSeedExits243 = gridRejectedGoals243 = 0;
            globalStartedAt121 = Time.time; globalSearching121 = true;
            // At least 0.85 seconds must pass before another search can start.
            nextGlobalSearchStart121 = Time.time + 0.85f;
            globalStatus121 = "searching map-scale grid";
            if (MelsavelDiagnostics.Verbose)
                UnityEngine.Debug.Log("[MelsavelGlobal121] " + Kind +
                    " started coarse search; target distance=" + direct.ToString("F1") +
                    " grid=" + GlobalSide121 + "x" + GlobalSide121 + " cell=" + globalCell121.ToString("F1"));
        }

        /// <summary>
        /// Converts a flattened index to a world point. Offsets are measured from the start cell,
        /// not the grid centre, using the uneven spacing of GridOffset329. Height is the start
        /// height until a node is grounded.
        /// </summary>
        private Vector3 GlobalPoint121(int index)
        {
            int x = index % GlobalSide121;
            int z = index / GlobalSide121;
            int ax = x - globalStartIndex121 % GlobalSide121;
            int az = z - globalStartIndex121 / GlobalSide121;
            return globalStartPoint121 + GridOffset329(ax) * gridRight242 + GridOffset329(az) * gridForward242;
        }

        /// <summary>
        /// The first cell from the start spans the seed spacing, the second spans the average of
        /// seed spacing and cell size, and later cells span a full cell. With spacing 3 and cell 9,
        /// an offset of 3 cells gives 3 + 6 + 9 = 18, and -1 gives -3.
        /// </summary>
        private float GridOffset329(int cells)
        {
            int abs = Mathf.Abs(cells);
            float support = (seedSpacing329 + globalCell121) * 0.5f;
            float distance = Mathf.Min(abs, 1) * seedSpacing329 +
                Mathf.Clamp(abs - 1, 0, 1) * support +
                Mathf.Max(0, abs - 2) * globalCell121;
            return cells < 0 ? -distance : distance;
        }

        /// <summary>
        /// Tests and caches whether a grid node can hold the hull, searching for ground from
        /// referenceY. A missing floor or a collider with a rigidbody resets the marker to 0, so
        /// the node can be retested later. A static obstacle rising more than 0.38 above the
        /// ground, or a full hit buffer, leaves it at 1 and blocked for this search.
        /// </summary>
        private bool GlobalNodeClear121(int index, float referenceY)
        {
            if (globalPass121[index] != 0) return globalPass121[index] == 2;
            globalPass121[index] = 1;
            Vector3 point = GlobalPoint121(index); point.y = referenceY;
            float groundY;
            if (!GroundY(point, out groundY, false)) { globalPass121[index] = 0; return false; }
            point.y = groundY;
            Vector3 test = point + Vector3.up * 1.05f;
            // Probes a sphere 1.05 above the ground, with a radius of at most 0.65.
            int count = Physics.OverlapSphereNonAlloc(test,
                Mathf.Min(0.65f, EffectiveHalfWidth), clearanceHits,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (count >= clearanceHits.Length) return false;
            for (int i = 0; i < count; i++) {
                Collider c = clearanceHits[i];
                if (IgnoreNavCollider329(c) || IsPushableBody(c) ||
                    IsSupportingFloor(c, point, groundY))
                    continue;
                if (c.attachedRigidbody != null) {
                    globalPass121[index] = 0;
                    NoteHullReject150("GLOBAL OCCUPIED NODE", c);
                    return false;
                }
                if (SafeClosestPoint(c, test).y > groundY + 0.38f) {
                    NoteHullReject150("GLOBAL GRID NODE", c);
                    return false;
                }
            }
            globalPoint121[index] = point;
            globalPass121[index] = 2;
            return true;
        }

        /// <summary>
        /// Checks that the hull can drive a grid link. A height change over 0.38 counts as a step
        /// and gets the full corridor and link checks. Otherwise a box sized to the hull plus 0.13
        /// margin, shifted toward the longer hull end, is tested along the link.
        /// </summary>
        private bool GlobalHullEdgeClear122(Vector3 from, Vector3 to)
        {
            Vector3 heading = Horizontal(to - from);
            float length = FlatDistance(from, to);
            if (length < 0.25f) return false;
            bool stair = Mathf.Abs(from.y - to.y) > 0.38f;
            if (stair)
                return CorridorClear(from, to, true) && HullLinkClear(from, to);
            Vector3 forward = heading;
            Vector3 center = (from + to) * 0.5f;
            float floorY = Mathf.Max(from.y, to.y);
            center.y = floorY + 1.1f;
            center += forward * ((HullFront68 - HullRear68) * 0.5f);
            Vector3 half = new Vector3(EffectiveHalfWidth + 0.13f, 0.72f,
                (length + HullFront68 + HullRear68) * 0.5f + 0.13f);
            int count = Physics.OverlapBoxNonAlloc(center, half, clearanceHits,
                Quaternion.LookRotation(forward, Vector3.up), Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            if (count >= clearanceHits.Length) return false;
            bool terrainFloor = false;
            for (int i = 0; i < count; i++) {
                Collider c = clearanceHits[i];
                if (IgnoreNavCollider329(c) || IsPushableBody(c)) continue;
                // Static mesh colliders that are not floor are taken as uneven terrain, not walls.
                // They send the link to the full corridor checks instead of rejecting it.
                if (c is MeshCollider && c.attachedRigidbody == null) {
                    if (!IsSupportingFloor(c, center, floorY))
                        terrainFloor = true;
                    continue;
                }
                if (IsSupportingFloor(c, center, floorY))
                    continue;
                NoteHullReject150("GLOBAL HULL EDGE", c); return false;
            }
            return !terrainFloor || (CorridorClear(from, to, true) &&
                HullLinkClear(from, to));
        }

        /// <summary>
        /// Stops the search and delays the next start by 2.8 seconds in navigation test mode and
        /// 8.5 otherwise. The active-route flag is left untouched.
        /// </summary>
        private void FailGlobalRoute121(string reason)
        {
            globalSearching121 = false;
            globalRetryAt121 = Time.time + (NavigationTest195 ? 2.8f : 8.5f);
            globalStatus121 = reason;
            if (MelsavelDiagnostics.Verbose)
                UnityEngine.Debug.Log("[MelsavelGlobal121] " + Kind + " " + reason);
        }

        /// <summary>
        /// Rebuilds the path from a finished search key back to the start key. The chain must end
        /// exactly on the start key with a heading slot of 0 and hold 1 to 85 points. Then it
        /// greedily shortens the chain into hull-checked waypoints and installs them. Any failed
        /// leg or a stale start or target discards the whole route.
        /// </summary>
        private bool CommitGlobalRoute121(int finish, bool partial = false)
        {
            globalReverse121.Clear();
            int cursor = finish;
            for (int guard = 0;
                guard <= 85 && HeadingSearch228.CellOf(cursor) != globalStartIndex121 && cursor >= 0;
                guard++)
            {
                globalReverse121.Add(globalPoint121[HeadingSearch228.CellOf(cursor)]);
                cursor = globalSearch228.Parent(cursor);
            }
            int startKey = HeadingSearch228.Key(globalStartIndex121, 0);
            if (cursor != startKey || globalReverse121.Count == 0 ||
                globalReverse121.Count > 85)
                return false;
            // Parent links give finish-to-start order, so the list is reversed before driving.
            globalReverse121.Reverse();
            Vector3 accepted = anchor.position;
            if (!GroundRoutePoint244(ref accepted))
                return false;
            Vector3 current = Horizontal(anchor.forward);
            List<Vector3> sparse = new List<Vector3>(globalReverse121.Count);
            int npos;
            // The default next point is the following node, and up to three nodes further on can
            // replace it if every check passes. A failed node does not stop the scan, so a farther
            // node may still win. Look-ahead stops beyond 25 from the last accepted point.
            for (int anchorIndex = 0; anchorIndex < globalReverse121.Count; anchorIndex++) {
            npos = anchorIndex;
            for (int i = npos + 1; i < globalReverse121.Count && i <= npos + 3; i++)
            {
                Vector3 ahead = globalReverse121[i];
                if (FlatDistance(accepted, ahead) > 25f) break;
                Vector3 outgoingCandidate = Horizontal(ahead - accepted);
                Vector3 candidateNext = i + 1 < globalReverse121.Count
                    ? Horizontal(globalReverse121[i + 1] - ahead)
                    : outgoingCandidate;
                // Where the path bends more than 5 degrees at the candidate, the hull must be able
                // to sweep that turn with a margin of 0.65.
                if (!HasWallRoom233(accepted, ahead) ||
                    (Vector3.Angle(outgoingCandidate, candidateNext) > 5f &&
                    !PlannedYawSweepWithMargin0931282(
                    ahead, outgoingCandidate, candidateNext, 0.65f))) continue;
                if (!CorridorClear(accepted, ahead, true) ||
                    !HullLinkClear(accepted, ahead) ||
                    !DepartureClear228(accepted, current, ahead, 0.65f)) continue;
                npos = i;
            }
            Vector3 point = globalReverse121[npos];
            Vector3 outgoing = Horizontal(point - accepted);
            // The chosen leg is checked again with a tighter departure margin. A failure records
            // the refused turn and abandons the route.
            if (outgoing.sqrMagnitude < 0.01f ||
                CrossesBlockedReturn243(accepted, point) ||
                !CorridorClear(accepted, point, true) ||
                !HullLinkClear(accepted, point) ||
                !DepartureClear228(accepted, current, point, 0.2f)) {
                RememberRejectedHullTurn0931255(accepted, outgoing);
                return false;
            }
            sparse.Add(point);
            current = outgoing; accepted = point; anchorIndex = npos; }
            // The route is stale if the enemy moved more than 20 from the searched target or the
            // tank moved more than 18 from the search start.
            if (sparse.Count == 0 || enemy == null ||
                WouldDriveIntoRange230(Horizontal(sparse[0] - anchor.position), false) ||
                FlatDistance(enemy.position, globalTarget121) > 20f ||
                FlatDistance(anchor.position, globalStartPoint121) > 18f)
                return false;
            waypoints.Clear(); waypoints.AddRange(sparse); waypointIndex = 0;
            // A partial route keeps its end point for 24 seconds.
            if (partial) { lastPartialEnd243 = sparse[sparse.Count - 1]; lastPartialUntil243 = Time.time + 24f; }
            // A global route replaces any tactical firing waypoint.
            globalRouteActive121 = true; tacticalWaypointActive0931217 = false;
            lastTargetPosition = enemy.position; lastPlanTime = Time.time;
            desiredDirection = Horizontal(waypoints[0] - anchor.position);
            globalStatus121 = (partial ? "following approach to open ground, " :
                "following firing route, ") + waypoints.Count + " map-scale waypoints";
            predictiveRouteStatus09312 = "global v122: " + globalStatus121;
            ResumePathDrive();
            UnityEngine.Debug.Log("[MelsavelGlobal122] " + Kind +
                " accepted " + waypoints.Count +
                " hull-verified " + (partial ? "approach" : "firing-route") + " waypoints");
            return true;
        }

        /// <summary>
        /// True when a blocked return lane lies ahead of the start and its point falls before the
        /// end of the leg plus the hull's front length.
        /// </summary>
        private bool CrossesBlockedReturn243(Vector3 from, Vector3 to)
        {
            Vector3 heading = Horizontal(to - from);
            return BlockedReturnLaneAhead0931227(from, heading) &&
                Vector3.Dot(blockedReturnPoint0931227 - from, heading) <
                FlatDistance(from, to) + HullFront68;
        }

        /// <summary>
        /// A running search may advance only while the tank is alive and not recovering, holding
        /// for a shot, yielding to traffic, backing or turning near a wall, or in a staged turn.
        /// </summary>
        private bool CanExpandGlobal228()
        {
            return globalSearching121 && !dead && !recoveryActive && !holdingForShot &&
                trafficPassUntil <= Time.time && !preWallBacking0931239 &&
                !preWallTurning0931238 && !turnStageActive0931300;
        }
    }
}
