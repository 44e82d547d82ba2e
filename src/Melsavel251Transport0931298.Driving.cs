/*
 * Drives the transport hull over supported ground toward a pickup goal or drop point, and picks
 * unload spots behind it. Drive runs each step: it first honours waits, unsupported-pose handling,
 * reversing and recovery turns, then steers toward the goal or a committed detour waypoint. It
 * turns at a limited rate and moves only through AdvanceHull, which refuses steps onto unsupported
 * or steep ground. When testTank378 is set, failed spots are kept for a while, and a grid search
 * spread over several frames builds a waypoint path. That path is fed one point at a time into the
 * same bypassWaypoint and bypassCommitted fields the detour logic uses. ExitLocation tries fixed
 * local offsets behind the hull for level, unobstructed ground not already given out.
 */
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public sealed partial class Melsavel251Transport0931298 : MonoBehaviour
    {
        /// <summary>
        /// Moves the hull one step of speed * dt along the flattened direction and returns true
        /// only if it moved more than 0.001 horizontally. For example, speed 2.9 and dt 0.02 give a
        /// 0.058 step. Every refusal returns false without moving. A successful step records the
        /// new pose as the last supported one, which the restore path below relies on.
        /// </summary>
        bool AdvanceHull(Vector3 advance, float speed, float dt, bool backing, bool terrainEscape390 = false)
        {
            advance.y = 0f;
            // A direction shorter than 0.1 counts as no input. This check comes before Normalize,
            // which would otherwise blow tiny noise up to a full step.
            if (advance.sqrMagnitude < 0.01f) return false;
            advance.Normalize();
            Vector3 destination = transform.position + advance * speed * dt;
            // Remembered terrain is checked before any ground probe, so spots that already failed
            // cost no raycasts.
            if (testTank378 && TerrainMemoryBlocks392(transform.position, destination))
            {
                lastObstacle = "v392 remembered terrain rejection";
                return false;
            }
            // While seeking a pickup with a live enemy and a reinforcement set, a step that
            // WouldDriveCloserInside301 reports against the enemy's transport target and
            // PickupThreatSpacing301 is refused silently.
            if (Live(nearestEnemy) && pickupSeeking301 && reinforcement != null &&
                WouldDriveCloserInside301(transform.position, destination,
                    TransportTargetPosition300(nearestEnemy), PickupThreatSpacing301))
                return false;
            float currentGround, ahead;
            bool currentFootprint = FootprintSupported(transform.position, transform.rotation, out currentGround);
            bool destinationFootprint = FootprintSupported(destination, transform.rotation, out ahead);
            // Both footprints must be supported, and the ground heights may differ by at most 1.1.
            // For example, current 2.0 and ahead 3.2 differ by 1.2, so the step is rejected.
            if (!currentFootprint || !destinationFootprint || Mathf.Abs(ahead - currentGround) > 1.1f)
            {
                GroundDenied("wheel/track unsupported while " + (backing ? "reversing" : "advancing") +
                             " (here=" + currentFootprint + ", ahead=" + destinationFootprint + ")");
                // Terrain is remembered only while the current pose is supported, so the failure
                // can be pinned on the destination and not on the hull's own position.
                if (testTank378 && currentFootprint)
                {
                    RememberTerrainPoint392(destination);
                    if (backing) RememberTerrainReverse390();
                }
                // A hull already off support snaps back to its last supported pose. In test mode
                // this happens only if that pose is still supported.
                if (!currentFootprint && haveSupportedPose)
                {
                    float lastGround;
                    if (!testTank378 || FootprintSupported(lastSupportedPosition, lastSupportedRotation, out lastGround))
                        RestoreSupportedPose("transport strayed beyond supported road");
                }
                // This state belongs to HandleUnsupportedPose392, which Drive consults before
                // anything else on the next step when testTank378 is set.
                if (testTank378 && !currentFootprint)
                {
                    unsupportedPose392 = true;
                    nextUnsupportedProbe392 = 0f;
                }
                return false;
            }
            // Height eases toward ground plus groundOffset at 7 units per second, but never less
            // than 0.05 per step. With dt 0.02 the limit is 0.14; with dt 0.005 it is raised to
            // 0.05.
            destination.y = Mathf.MoveTowards(transform.position.y, ahead + groundOffset,
                Mathf.Max(0.05f, dt * 7f));
            // Reverse and terrain-escape steps in test mode must also pass the hull escape pose
            // test, checked at the final eased height.
            if (testTank378 && (backing || terrainEscape390) &&
                !TestHullEscapePose387(destination, transform.rotation))
                return false;
            // Distance is measured before the transform changes, because afterwards both points
            // would be the same.
            float moved = HorizontalDistance(transform.position, destination);
            transform.position = destination;
            SaveCommandedPose();
            lastSupportedPosition = destination;
            lastSupportedRotation = transform.rotation;
            haveSupportedPose = true;
            distanceTravelled += moved;
            // lastProgressAt only advances on real movement, so steps that are accepted but
            // negligible do not look like progress.
            if (moved > 0.001f) lastProgressAt = Time.time;
            Vector3 fromOrigin = transform.position - departureOrigin;
            fromOrigin.y = 0f;
            // Only the farthest horizontal distance from departureOrigin is kept, so this value
            // never decreases.
            farthestDistanceFromOrigin = Mathf.Max(farthestDistanceFromOrigin, fromOrigin.magnitude);
            deniedGroundSteps = 0;
            drivingStatus = backing ? "controlled reverse" : (bypassCommitted ? "clearing building corner" : "driving");
            return moved > 0.001f;
        }

        /// <summary>
        /// Sets the detour's baseline: the current horizontal distance to the waypoint.
        /// DetourExpired404 measures progress against it, and the turn-stall watch is re-armed.
        /// </summary>
        void BeginDetourProgress404()
        {
            bypassBestRemaining404 = HorizontalDistance(transform.position, bypassWaypoint);
            turnWatch404 = false;
            Debug.Log(Log + "v404 committed detour; owner=" + owner.GetInstanceID() +
                      " waypoint=" + bypassWaypoint.ToString("F2"));
        }

        /// <summary>
        /// Each time the remaining distance drops at least 0.5 below the best so far, the best is
        /// updated and the deadline is pushed to at least 4.5 s from now. With best 10, remaining
        /// 9.4 extends the deadline; a later 9.2 does not, because it must reach 8.9. The detour
        /// expires once the time passes bypassCommittedUntil.
        /// </summary>
        bool DetourExpired404(float remaining)
        {
            if (remaining <= bypassBestRemaining404 - 0.5f)
            {
                bypassBestRemaining404 = remaining;
                bypassCommittedUntil = Mathf.Max(bypassCommittedUntil, Time.time + 4.5f);
                bypassUntil = bypassCommittedUntil;
            }
            return Time.time > bypassCommittedUntil;
        }

        /// <summary>
        /// The anchor resets whenever the watch is off or the hull has drifted 0.5 or more from it.
        /// The method reports a stall once the hull has stayed within 0.5 of the anchor for 4.5 s.
        /// Drive calls it only while the heading is more than 26 degrees off.
        /// </summary>
        bool TurnStalled404()
        {
            if (!turnWatch404 || HorizontalDistance(transform.position, turnWatchAnchor404) >= 0.5f)
            {
                turnWatch404 = true;
                turnWatchAnchor404 = transform.position;
                turnWatchAt404 = Time.time;
            }
            return Time.time - turnWatchAt404 >= 4.5f;
        }

        /// <summary>
        /// Drops the search and the path, but leaves bypassCommitted and wideRouteRequested406
        /// alone. Callers that abandon the detour clear those themselves.
        /// </summary>
        void ClearWideRoute406()
        {
            wideSearching406 = false;
            widePath406.Clear();
            wideIndex406 = 0;
            wideOwnerGoal406 = null;
        }
        /// <summary>
        /// Test mode only. Records a blocked spot, first shifted up to 3 units toward a committed
        /// waypoint, so the penalty sits on the stretch that failed rather than on the hull.
        /// </summary>
        void NoteRouteFailure406()
        {
            if (!testTank378) return;
            Vector3 blocked = transform.position;
            if (bypassCommitted)
            {
                Vector3 ahead = bypassWaypoint - blocked;
                ahead.y = 0f;
                if (ahead.sqrMagnitude > 0.01f)
                    blocked += ahead.normalized * Mathf.Min(3f, ahead.magnitude);
            }
            // An active entry within 2 units is refreshed instead of adding a new one. Otherwise
            // the slots are overwritten round-robin.
            int slot = -1;
            for (int i = 0; i < failedPlaces406.Length; i++)
                if (Time.time < failedPlaceUntil406[i] &&
                    HorizontalDistance(blocked, failedPlaces406[i]) < 2f) { slot = i; break; }
            if (slot < 0) { slot = failedPlaceSlot406; failedPlaceSlot406 = (failedPlaceSlot406 + 1) % failedPlaces406.Length; }
            failedPlaces406[slot] = blocked;
            failedPlaceUntil406[slot] = Time.time + 30f;
            // The failure count restarts after 16 quiet seconds. A second failure within that
            // window, or any failure while a wide path exists, requests a wide search.
            if (Time.time - lastRouteFailure406 > 16f) localFailures406 = 0;
            lastRouteFailure406 = Time.time;
            localFailures406++;
            if (widePath406.Count > 0 || localFailures406 >= 2) wideRouteRequested406 = true;
            ClearWideRoute406();
        }
        /// <summary>
        /// Adds 14 for each unexpired failed spot that a step moves toward, meaning it ends within
        /// 5 and at least 0.15 closer. It also adds (3 - d) * 4 for a step ending within 3 of a
        /// friendly hull's bounds; for example, d = 1 adds 8.
        /// </summary>
        float RoutePenalty406(Vector3 from, Vector3 to)
        {
            float penalty = 0f;
            for (int i = 0; i < failedPlaces406.Length; i++)
            {
                if (Time.time >= failedPlaceUntil406[i]) continue;
                float old = HorizontalDistance(from, failedPlaces406[i]);
                float next = HorizontalDistance(to, failedPlaces406[i]);
                if (next < 5f && next < old - 0.15f) penalty += 14f;
            }
            for (int i = 0; i < wideTraffic406.Count; i++)
            {
                Bounds b = wideTraffic406[i];
                Vector3 p = to; p.y = b.center.y;
                Vector3 closest = b.ClosestPoint(p);
                float d = HorizontalDistance(p, closest);
                if (d < 3f) penalty += (3f - d) * 4f;
            }
            return penalty;
        }
        /// <summary>
        /// Accepts a grid edge only if the ground under the middle and end footprints is supported
        /// and rises gently. Each half may change height by at most half the length plus 0.45; for
        /// a length of 2 that is 1.45. The out value carries the end point at ground plus
        /// groundOffset.
        /// </summary>
        bool WideEdge406(Vector3 from, Vector3 to, out Vector3 supported)
        {
            supported = to;
            Vector3 delta = to - from; delta.y = 0f;
            float length = delta.magnitude;
            if (length < 0.01f || TerrainMemoryBlocks392(from, to)) return false;
            delta /= length;
            float groundFrom;
            if (!GroundAt(from, out groundFrom)) return false;
            Vector3 middle = from + delta * (length * 0.5f);
            Quaternion pose = Quaternion.LookRotation(delta, Vector3.up);
            float groundMiddle;
            if (!FootprintSupported(middle, pose, out groundMiddle) ||
                Mathf.Abs(groundMiddle - groundFrom) > length * 0.5f + 0.45f)
                return false;
            supported.y = groundMiddle + groundOffset;
            float groundTo;
            if (!FootprintSupported(supported, pose, out groundTo) ||
                Mathf.Abs(groundTo - groundMiddle) > length * 0.5f + 0.45f)
                return false;
            supported.y = groundTo + groundOffset;

            Vector3 route = delta;
            Vector3 lateral = Vector3.Cross(Vector3.up, route).normalized;
            // Two sweeps, from the start and from the middle, each cover half the edge, so
            // together they span all of it. Each sweep uses three lanes 0.84 apart, starting 1.43
            // above ground and 0.58 ahead.
            for (int step = 0; step < 2; step++)
            {
                Vector3 origin = step == 0 ? from : middle;
                float ground = step == 0 ? groundFrom : groundMiddle;
                Vector3 sweepStart = new Vector3(origin.x, ground + 1.43f, origin.z) + route * 0.58f;
                for (int slot = -1; slot <= 1; slot++)
                {
                    Vector3 start = sweepStart + lateral * (0.84f * slot);
                    int hitCount = Physics.SphereCastNonAlloc(start, 0.43f, route,
                        corridorHits, length * 0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    RaycastHit[] scan = corridorHits;
                    // A full buffer may mean hits were cut off, so the cast is repeated with the
                    // allocating SphereCastAll.
                    if (hitCount == corridorHits.Length)
                    {
                        scan = Physics.SphereCastAll(start, 0.43f, route, length * 0.5f,
                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                        hitCount = scan.Length;
                    }
                    for (int h = 0; h < hitCount; h++)
                    {
                        RaycastHit hit = scan[h];
                        Collider collider = hit.collider;
                        // Terrain, the hull's own children, triggers and surfaces facing mostly
                        // upward (normal.y above 0.49) do not block.
                        if (collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(collider) ||
                            collider.transform.IsChildOf(transform) || DetachedInfantrySphere(collider) ||
                            collider is TerrainCollider || hit.normal.y > 0.49f) continue;
                        Unit unit = collider.GetComponentInParent<Unit>();
                        // Any other collider without a Unit blocks. Among units, only other tanks
                        // and aircraft block, so other units do not stop the route.
                        if (unit == null || (unit != owner &&
                            (MelsavelStuGTargeting.IsTank(unit) || MelsavelGroundTargeting.IsAircraft(unit))))
                            return false;
                    }
                }
            }
            // An end point inside a friendly hull's bounds, tested at that box's centre height, is
            // refused outright.
            for (int i = 0; i < wideTraffic406.Count; i++)
            {
                Bounds b = wideTraffic406[i];
                Vector3 p = supported; p.y = b.center.y;
                if (b.Contains(p)) return false;
            }
            return true;
        }
        /// <summary>
        /// Starts a search on a RouteSide406 by RouteSide406 grid centred on the hull. The goal is
        /// clamped to 32 units away: a goal 50 units off becomes a point 32 units in the same
        /// direction. The arrays are allocated once. Cell states are cleared on each search: 0 is
        /// unseen, 1 is open, 2 is expanded.
        /// </summary>
        void BeginWideSearch406(Vector3 goal)
        {
            ClearWideRoute406();
            wideOrigin406 = transform.position;
            wideActualGoal406 = goal;
            wideOwnerGoal406 = nearestEnemy;
            Vector3 offset = goal - wideOrigin406; offset.y = 0f;
            wideGoal406 = wideOrigin406 + Vector3.ClampMagnitude(offset, 32f);
            wideGoal406.y = goal.y;
            int count = RouteSide406 * RouteSide406;
            if (wideCost406 == null)
            {
                wideCost406 = new float[count]; wideParent406 = new int[count];
                widePos406 = new Vector3[count]; wideState406 = new byte[count];
            }
            System.Array.Clear(wideState406, 0, count);
            int origin = (RouteSide406 / 2) * RouteSide406 + RouteSide406 / 2;
            wideState406[origin] = 1; wideCost406[origin] = 0f; wideParent406[origin] = -1;
            widePos406[origin] = wideOrigin406; wideExpanded406 = 0; wideBest406 = origin;
            wideBestDistance406 = HorizontalDistance(wideOrigin406, wideGoal406);
            wideTraffic406.Clear();
            // The bounds of friendly transports within 60 units that have an enabled hull collider
            // are snapshotted once here. The penalty and edge tests then read this snapshot.
            foreach (Unit candidate in MelsavelUnitRoster.All())
            {
                if (!Live(candidate) || candidate == owner || candidate.Team != owner.Team ||
                    HorizontalDistance(candidate.transform.position, wideOrigin406) > 60f) continue;
                Melsavel251Transport0931298 other = candidate.GetComponent<Melsavel251Transport0931298>();
                if (other == null || other.testHullCollider381 == null || !other.testHullCollider381.enabled) continue;
                wideTraffic406.Add(other.testHullCollider381.bounds);
            }
            wideSearching406 = true; wideRouteRequested406 = false;
            nextWideRoute406 = Time.time + 3f;
            Debug.Log(Log + "v406 wide map search; owner=" + owner.GetInstanceID() +
                      " goal=" + wideGoal406.ToString("F2") + " friendly obstacles=" + wideTraffic406.Count);
        }
        /// <summary>
        /// Follows parent links from the end cell back to the origin, leaving the origin out. The
        /// walk is capped at 160 nodes. An empty walk or one that hits the cap discards the route;
        /// otherwise the list is reversed into driving order.
        /// </summary>
        bool CommitWideSearch406(int end)
        {
            int origin = (RouteSide406 / 2) * RouteSide406 + RouteSide406 / 2;
            wideSearching406 = false;
            widePath406.Clear();
            int cursor = end;
            while (cursor != origin && cursor >= 0 && widePath406.Count < 160)
            { widePath406.Add(widePos406[cursor]); cursor = wideParent406[cursor]; }
            if (widePath406.Count == 0 || widePath406.Count >= 160) { ClearWideRoute406(); return false; }
            widePath406.Reverse();
            wideIndex406 = 0; SetWideWaypoint406(); ResetRecoveryProgress395();
            Debug.Log(Log + "v406 connected route; owner=" + owner.GetInstanceID() +
                      " nodes=" + widePath406.Count + " expanded=" + wideExpanded406);
            return true;
        }
        /// <summary>
        /// Each waypoint gets an 8 s commitment, which DetourExpired404 extends while the hull
        /// keeps closing in.
        /// </summary>
        void SetWideWaypoint406()
        {
            bypassWaypoint = widePath406[wideIndex406];
            bypassDirection = bypassWaypoint - transform.position; bypassDirection.y = 0f;
            bypassDirection.Normalize(); bypassCommitted = true;
            bypassCommittedUntil = Time.time + 8f;
            bypassUntil = bypassCommittedUntil; routeCheckUntil = 0f;
            BeginDetourProgress404();
        }
        /// <summary>
        /// A best-first search that scans linearly for the open cell with the lowest cost plus
        /// straight-line distance to the goal. Each call expands at most 2 cells, and all calls in
        /// one frame together expand at most 4.
        /// </summary>
        bool StepWideSearch406()
        {
            if (wideBudgetFrame406 != Time.frameCount) { wideBudgetFrame406 = Time.frameCount; wideBudgetUsed406 = 0; }
            for (int batch = 0; batch < 2 && wideBudgetUsed406 < 4; batch++)
            {
            wideBudgetUsed406++;
            int current = -1; float best = float.PositiveInfinity;
            for (int i = 0; i < wideState406.Length; i++)
            {
                if (wideState406[i] != 1) continue;
                float score = wideCost406[i] + HorizontalDistance(widePos406[i], wideGoal406);
                if (score < best) { best = score; current = i; }
            }
            // With nothing left open, or after 140 expansions, the closest cell reached is used if
            // it is more than 5 nearer the goal than the origin. Otherwise the search gives up and
            // waits 4 s.
            if (current < 0 || wideExpanded406 >= 140)
            {
                float ownerDistance406 = HorizontalDistance(wideOrigin406, wideGoal406);
                if (wideBestDistance406 < ownerDistance406 - 5f && CommitWideSearch406(wideBest406)) return true;
                Debug.Log(Log + "v406 wide route unavailable; owner=" + owner.GetInstanceID() +
                          " expanded=" + wideExpanded406);
                ClearWideRoute406(); nextWideRoute406 = Time.time + 4f; return false;
            }
            wideState406[current] = 2; wideExpanded406++;
            float currentDistance = HorizontalDistance(widePos406[current], wideGoal406);
            if (currentDistance < wideBestDistance406) { wideBestDistance406 = currentDistance; wideBest406 = current; }
            int origin = (RouteSide406 / 2) * RouteSide406 + RouteSide406 / 2;
            // Any expanded cell other than the origin within 5.7 of the clamped goal ends the
            // search successfully.
            if (current != origin && currentDistance <= 5.7f)
                return CommitWideSearch406(current);
            int cx = current % RouteSide406, cy = current / RouteSide406;
            for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0) continue;
                int nx = cx + dx, ny = cy + dy;
                if (nx < 0 || ny < 0 || nx >= RouteSide406 || ny >= RouteSide406) continue;
                int next = ny * RouteSide406 + nx;
                if (wideState406[next] == 2) continue;
                // Neighbours sit at fixed RouteStep406 offsets from the origin. Their height is
                // carried over from the current cell until WideEdge406 replaces it with the real
                // ground height.
                Vector3 target = wideOrigin406 + new Vector3((nx - origin % RouteSide406) * RouteStep406,
                    0f, (ny - origin / RouteSide406) * RouteStep406);
                target.y = widePos406[current].y;
                float score = wideCost406[current] + HorizontalDistance(widePos406[current], target) +
                              RoutePenalty406(widePos406[current], target);
                // An open cell is only relaxed by a lower score. This check runs before
                // WideEdge406 because the raycasts are the expensive part.
                if (wideState406[next] != 0 && score >= wideCost406[next]) continue;
                if (!WideEdge406(widePos406[current], target, out Vector3 supported)) continue;
                widePos406[next] = supported; wideCost406[next] = score;
                wideParent406[next] = current; wideState406[next] = 1;
            }
            }
            drivingStatus = "v406 searching connected map route";
            return true;
        }
        /// <summary>
        /// Returns true only when a search step used this frame; Drive then stops for the frame. A
        /// path or search is dropped when the tracked enemy changes or the goal moves more than 8.
        /// </summary>
        bool UpdateWideRoute406(Vector3 goal)
        {
            if (!testTank378) return false;
            if ((wideSearching406 || widePath406.Count > 0) &&
                (wideOwnerGoal406 != nearestEnemy || HorizontalDistance(goal, wideActualGoal406) > 8f))
            { ClearWideRoute406(); bypassCommitted = false; wideRouteRequested406 = true; }
            if (widePath406.Count > 0)
            {
                // A path whose detour was dropped elsewhere counts as a failure, which also clears
                // the path.
                if (!bypassCommitted) { NoteRouteFailure406(); return false; }
                if (HorizontalDistance(transform.position, bypassWaypoint) < 1.7f)
                {
                    wideIndex406++;
                    if (wideIndex406 < widePath406.Count) SetWideWaypoint406();
                    else
                    {
                        ClearWideRoute406();
                        bypassCommitted = false;
                        localFailures406 = 0;
                        Debug.Log(Log + "v406 route completed; owner=" + owner.GetInstanceID());
                    }
                }
                return false;
            }
            if (wideSearching406)
            {
                // The grid positions are tied to wideOrigin406, so drifting more than 1 away makes
                // them stale and a restart is requested.
                if (HorizontalDistance(transform.position, wideOrigin406) > 1f)
                { ClearWideRoute406(); wideRouteRequested406 = true; return false; }
                return StepWideSearch406();
            }
            // A new search waits for the cooldown and needs no active detour, no recovery turn or
            // fallback, no reversing, and a clear nose.
            if (wideRouteRequested406 && Time.time >= nextWideRoute406 && !bypassCommitted &&
                !recoveryTurnPending181 && !recoveryFallback395 && Time.time >= reversingUntil &&
                !NoseTouchingWall())
            {
                BeginWideSearch406(goal);
                return StepWideSearch406();
            }
            return false;
        }
        /// <summary>
        /// Checks every 0.35 s per target and returns the cached result in between. Only lane
        /// failures whose reason names a scene collider or a unit count as real. The result turns
        /// on after 1.1 s of continuous blocking and off after 0.7 s clear; turning on also
        /// requests a wide route.
        /// </summary>
        bool HoldObstruction406(Unit target)
        {
            if (holdCheckUnit406 != target)
            { holdCheckUnit406 = target; nextHoldCheck406 = 0f; holdBlockedSince406 = holdClearSince406 = -1f; holdBlocked406 = false; }
            if (Time.time < nextHoldCheck406) return holdBlocked406;
            nextHoldCheck406 = Time.time + 0.35f;
            bool real = false;
            if (testVisual382 != null && Live(target))
            {
                Vector3 muzzle; Vector3 aim = testVisual382.GunAim246(target);
                // The StuGIII kind uses its own muzzle query; other kinds ask for the hold muzzle
                // for this aim point.
                if (testVisual382.Kind == WW2TankKind.StuGIII
                        ? testVisual382.TryStuGMuzzle322(out muzzle)
                        : testVisual382.TryGetMainGunHoldMuzzle0931259(aim, out muzzle))
                {
                    Vector3 dir = aim - muzzle; float distance = dir.magnitude;
                    string reason;
                    if (distance > 0.15f && !MelsavelStuGTargeting.ClearMuzzleLane(owner, target, muzzle,
                            dir / distance, distance, out reason))
                        real = reason != null && (reason.Contains("scene collider id=") || reason.Contains("(Unit: "));
                }
            }
            if (!real) {
                holdBlockedSince406 = -1f;
                if (holdClearSince406 < 0f) holdClearSince406 = Time.time;
                if (Time.time - holdClearSince406 >= 0.7f) holdBlocked406 = false;
            } else {
                holdClearSince406 = -1f;
                if (holdBlockedSince406 < 0f) holdBlockedSince406 = Time.time;
                if (!holdBlocked406 && Time.time - holdBlockedSince406 >= 1.1f)
                {
                    holdBlocked406 = true; wideRouteRequested406 = true;
                    Debug.Log(Log + "v406 game obstruction released false range hold; owner=" + owner.GetInstanceID());
                }
            }
            return holdBlocked406;
        }
        /// <summary>
        /// The order of the steps matters. Waits, unsupported pose, missing objective, arrival, an
        /// ongoing search, the recovery gate, reversing and recovery turns each end the step before
        /// any steering runs.
        /// </summary>
        void Drive(float dt)
        {
            if (Time.time < recoveryWaitUntil303) return;
            if (testTank378 && HandleUnsupportedPose392(dt)) return;
            if (!pickupSeeking301 && !hasDropPoint)
            {
                ReportDriveProblem("no stable frontline objective");
                return;
            }
            Vector3 goal = pickupSeeking301 ? pickupGoal301 : dropPoint;
            Vector3 toGoal = goal - transform.position;
            toGoal.y = 0f;
            // Pickup seeking or relocating with passengers counts as arrived within 2.5; other
            // drives need 0.12. A committed detour is never cut short by arrival.
            float arrival = pickupSeeking301 || relocatingWithPassengers117 ? 2.5f : 0.12f;
            if (toGoal.sqrMagnitude < arrival * arrival && !bypassCommitted)
            {
                drivingStatus = pickupSeeking301 ? "reached pickup staging" : "staged at dropoff";
                return;
            }
            if (testTank378 && wideSearching406 && UpdateWideRoute406(goal)) return;

            // The fallback state is captured before the gate, so a newly entered fallback can be
            // told apart from one already running.
            bool localRecovery = testTank378 && recoveryFallback395;
            if (RecoveryProgressGate395(dt))
            {
                if (testTank378 && ((!localRecovery && recoveryFallback395) ||
                    (widePath406.Count > 0 && !bypassCommitted)))
                    NoteRouteFailure406();
                return;
            }

            if (Time.time < reversingUntil)
            {
                Vector3 back = -transform.forward; back.y = 0f;
                // A reverse step that fails, or a reverse that cannot start, ends the reverse by
                // setting reversingUntil to now.
                float reverseSpeed = testTank378 ? 1.8f : 2.9f;
                if (!ReverseTerrainCooling390() && back.sqrMagnitude > 0.01f &&
                    RecoveryReverseClear387(back, reverseSpeed, dt))
                {
                    if (!AdvanceHull(back, reverseSpeed, dt, true))
                        reversingUntil = Time.time;
                }
                else
                {
                    reversingUntil = Time.time;
                    ReportDriveProblem("reverse route obstructed; attempting recovery turn");
                }
                return;
            }
            if (recoveryTurnPending181)
            {
                ContinueRecoveryTurn181(dt);
                return;
            }

            Vector3 desired = toGoal.sqrMagnitude > 0.01f ? toGoal.normalized : transform.forward;
            if (testTank378)
            {
                // A pending wide request drops the current detour so that the !bypassCommitted
                // start condition in UpdateWideRoute406 can pass.
                if (wideRouteRequested406 && widePath406.Count == 0 && !wideSearching406 &&
                    Time.time >= nextWideRoute406 && !NoseTouchingWall()) bypassCommitted = false;
                if (UpdateWideRoute406(goal)) return;
            }
            Vector3 advance = desired;
            if (bypassCommitted)
            {
                Vector3 toWaypoint = bypassWaypoint - transform.position;
                toWaypoint.y = 0f;
                // The waypoint counts as reached within 1.7. Outside test mode the detour also
                // ends on its deadline; in test mode DetourExpired404 handles that instead.
                if (toWaypoint.magnitude < 1.7f ||
                    (!testTank378 && Time.time > bypassCommittedUntil))
                {
                    bypassCommitted = false;
                    if (testTank378) turnWatch404 = false;
                }
                else
                {
                    if (testTank378 && DetourExpired404(toWaypoint.magnitude))
                    {
                        StartNoseRecovery("v404 detour without waypoint progress", dt);
                        return;
                    }
                    advance = toWaypoint.normalized;
                    // A detour is probed only 2.7 ahead, against 3.9 for the direct heading, so a
                    // detour running beside a corner is not rejected too early.
                    if (Blocked(advance, 2.7f) || !RouteSupported(advance))
                    {
                        StartNoseRecovery("committed detour blocked", dt);
                        return;
                    }
                }
            }
            if (!bypassCommitted)
            {
                if (Blocked(desired, 3.9f) ||
                    !RouteSupported(desired))
                {
                    if (!BeginCornerDetour(desired)) { StartNoseRecovery("no usable side corridor", dt); return; }
                    advance = bypassDirection;
                }
                else advance = desired;
            }
            if (NoseTouchingWall())
            {
                StartNoseRecovery("front hull touching obstacle", dt);
                return;
            }

            // The hull rotates first and moves only along its own forward, so it turns in place
            // before it travels.
            Quaternion wanted = Quaternion.LookRotation(advance, Vector3.up);
            if (testTank378 && bypassCommitted && PreviewTurn413(wanted) < 0)
            {
                ReportTurnPreview413("detour arc blocked", wanted);
                wideRouteRequested406 = true;
                StartNoseRecovery("v413 committed detour turn blocked", dt);
                return;
            }
            // 47 degrees per second, scaled by PublicTurnFactor060; at dt 0.02 with a factor of 1
            // that is 0.94 degrees per step.
            float baseTurnSpeed = 47f;
            Quaternion nextPose = Quaternion.RotateTowards(transform.rotation, wanted,
                baseTurnSpeed * PublicTurnFactor060() * dt);
            float unused;
            // The turned pose is checked for support before it is applied, so turning alone cannot
            // push a track off the road.
            if (!FootprintSupported(transform.position, nextPose, out unused))
            {
                StartNoseRecovery("turn would leave supported road", dt);
                return;
            }
            transform.rotation = nextPose;
            SaveCommandedPose();
            SyncNativeRig();
            // While the heading is more than 26 degrees off, the hull only turns. A stall on that
            // turn starts a recovery episode.
            if (Vector3.Angle(transform.forward, advance) > 26f)
            {
                if (testTank378 && TurnStalled404())
                {
                    StartRecoveryEpisode395();
                    turnWatch404 = false;
                    UnityEngine.Debug.Log(Log + "v404 turn without translation; owner=" +
                        owner.GetInstanceID() + " pos=" + transform.position.ToString("F2"));
                }
                drivingStatus = "lining up wide corner turn";
                return;
            }
            // A shorter 1.9 probe along the actual forward catches obstacles that the probe along
            // the desired direction missed.
            if (Blocked(transform.forward, 1.9f) || NoseTouchingWall())
            {
                StartNoseRecovery("front still points into obstruction", dt);
                return;
            }
            if (!AdvanceHull(transform.forward, testTank378 ? TestTankCruise381 : MoveSpeed, dt, false))
            {
                StartNoseRecovery("terrain step or short ditch rejected", dt);
                return;
            }
            // A successful advance clears the blocked timer and, in test mode, the turn-watch and
            // terrain-escape state.
            blockedFor = 0f;
            if (testTank378)
            {
                turnWatch404 = false;
                terrainReverseDenied390 = false;
                terrainEscapeRemaining390 = 0f;
            }
        }

        /// <summary>
        /// Casts four world-axis rays of length 0.53 from 0.87 above the point. Any hit on a
        /// collider outside the owner unit blocks the spot. Terrain, the hull's children, triggers,
        /// placement helpers and surfaces facing mostly upward are skipped.
        /// </summary>
        bool ExitVolumeClear(Vector3 position)
        {
            Vector3 origin = position + Vector3.up * 0.87f;
            Vector3[] directions =
            {
                Vector3.right, Vector3.left, Vector3.forward, Vector3.back
            };
            for (int k = 0; k < directions.Length; k++)
            {
                int hitCount = Physics.RaycastNonAlloc(origin, directions[k], exitClearanceHits,
                    0.53f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hitCount; h++)
                {
                    RaycastHit hit = exitClearanceHits[h];
                    Collider collider = hit.collider;
                    if (collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(collider) ||
                        collider.transform.IsChildOf(transform) ||
                        collider is TerrainCollider || hit.normal.y > 0.55f) continue;
                    Unit obstruction = collider.GetComponentInParent<Unit>();
                    if (obstruction == null || obstruction != owner) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// The spot's ground must lie within 0.95 of the vehicle's ground, and every
        /// ExitNeighbors117 offset within 0.47 of the spot's ground. The result sits 0.16 above
        /// ground and must be at least 1.05 from every spot in usedExits.
        /// </summary>
        bool ExitGroundedAndClear(Vector3 world, float vehicleGround, out Vector3 grounded)
        {
            grounded = world;
            float ground;
            if (!GroundAt(world, out ground) || Mathf.Abs(ground - vehicleGround) > 0.95f) return false;
            for (int n = 0; n < ExitNeighbors117.Length; n++)
            {
                float neighborGround;
                if (!GroundAt(world + ExitNeighbors117[n], out neighborGround) ||
                    Mathf.Abs(neighborGround - ground) > 0.47f) return false;
            }
            grounded.y = ground + 0.16f;
            for (int used = 0; used < usedExits.Count; used++)
                if (HorizontalDistance(grounded, usedExits[used]) < 1.05f) return false;
            return ExitVolumeClear(grounded);
        }
        /// <summary>
        /// Even indices put the first choice on the local -x side and odd indices on +x. The tier,
        /// index / 2 clamped to 0..5, pushes the candidates further back. For example, index 3
        /// gives side +1, tier 1 and a first offset of (2.7, 0, -4.23). After the six preferred
        /// offsets, rings further behind are tried.
        /// </summary>
        bool TrySafeExitLocation(int index, out Vector3 result)
        {
            float vehicleGround;
            if (!GroundAt(transform.position, out vehicleGround))
                vehicleGround = transform.position.y - groundOffset;
            float side = index % 2 == 0 ? -1f : 1f;
            int tier = Mathf.Clamp(index / 2, 0, 5);
            Vector3[] preferred =
            {
                new Vector3(side * 2.7f, 0f, -3.5f - tier * 0.73f),
                new Vector3(side * 3.25f, 0f, -2.75f - tier * 0.73f),
                new Vector3(-side * 2.7f, 0f, -3.5f - tier * 0.73f),
                new Vector3(side * 3.5f, 0f, -1.8f - tier * 0.83f),
                new Vector3(side * 2.7f, 0f, -4.3f - tier * 0.67f),
                new Vector3(-side * 3.5f, 0f, -1.8f - tier * 0.83f)
            };
            for (int k = 0; k < preferred.Length; k++)
            {
                Vector3 candidate = transform.TransformPoint(preferred[k]);
                if (ExitGroundedAndClear(candidate, vehicleGround, out result)) return true;
            }
            // In ring 0, spans 0 and 1 sit at x -2.9 and +2.9, z -4. Spans 2 and 3 sit at x -4.0
            // and +4.0, z -3.77. Each later ring moves 0.9 further back.
            for (int ring = 0; ring < 6; ring++)
            {
                float forward = -4f - ring * 0.9f;
                for (int span = 0; span < 4; span++)
                {
                    float lateral = (span % 2 == 0 ? -1f : 1f) * (2.9f + (span / 2) * 1.1f);
                    Vector3 candidate = transform.TransformPoint(new Vector3(
                        lateral, 0f, forward + (span / 2) * 0.23f));
                    if (ExitGroundedAndClear(candidate, vehicleGround, out result)) return true;
                }
            }
            // On failure the out value is set to the hull position, and callers must go by the
            // returned false.
            result = transform.position;
            return false;
        }
        /// <summary>
        /// Always returns a point: the first checked exit if one exists, otherwise an unchecked
        /// spot 3 to the side and 3.5 behind, lifted onto the ground if ground is found there.
        /// </summary>
        Vector3 ExitLocation(int index)
        {
            Vector3 safe;
            if (TrySafeExitLocation(index, out safe)) return safe;
            // Keep the load as close as possible to the already-supported tank.
            Vector3 near = transform.TransformPoint(new Vector3(index % 2 == 0 ? -3f : 3f, 0f, -3.5f));
            float ground;
            if (GroundAt(near, out ground)) near.y = ground + 0.16f;
            return near;
        }
    }
}
