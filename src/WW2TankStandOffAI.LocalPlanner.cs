/*
 * Plans a short local route toward the enemy over a Side by Side grid laid out around the tank and
 * aligned with the target direction. It uses a heading-aware A* whose states are a cell plus its
 * entry direction. Each popped cell at least 9 from the start is scored as a possible end point by
 * enemy distance, path cost, and sight, corridor, risk and failure penalties. The best-scored
 * cell, not a goal cell, becomes the destination. Its parent chain is then merged into longer
 * legs, each re-verified against the hull, and the result replaces the waypoints.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {

        bool PlanPath(Vector3 targetDirection, float enemyDistance, bool targetHidden)
        {
            MeasureNativeHull0934();
            // planDeferred is true only when the call returns because of the throttle below.
            planDeferred = false;
            rejectedHullEdges0931255 = 0;
            rejectedYawTurns0931255 = 0;
            if (!AdvancedNavigationEnabled || Time.time < nextAllowedPlanTime ||
                Time.time < nextGlobalPlanTime)
            {
                planDeferred = true;
                return false;
            }
            // The next plan waits 1.8 seconds plus 0 to 0.48 from the instance ID modulo 5,
            // spreading different tanks' plans apart; test mode uses 0.52 plus 0 to 0.16.
            nextAllowedPlanTime = Time.time +
                (NavigationTest195 ? 0.52f : 1.8f) +
                (Mathf.Abs(GetInstanceID()) % 5) * (NavigationTest195 ? 0.04f : 0.12f);
            nextGlobalPlanTime = Time.time +
                (NavigationTest195 ? 0.07f : 0.18f);
            Vector3 start = anchor.position;
            Vector3 forward = targetDirection;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            float startGround;
            terrainKnown = GroundY(start, out startGround, true);
            // Every cell gets a fresh position and has its checked and safe flags reset, so
            // NodePassable re-tests it for this plan.
            for (int forwardIndex = 0; forwardIndex < Side; forwardIndex++)
            {
                for (int sideIndex = 0; sideIndex < Side; sideIndex++)
                {
                    int node = sideIndex + forwardIndex * Side;
                    nodeWorld[node] = WorldAt(sideIndex, forwardIndex, start, right, forward);
                    nodeChecked[node] = false; nodeSafe[node] = false;
                }
            }
            // The root cell is pinned as safe and placed at the start on its ground height; search
            // keys start from it with direction 0.
            int root = 264;
            if (localSearch228 == null) localSearch228 = new HeadingSearch228(NodeCount);
            int rootKey = HeadingSearch228.Key(root, 0);
            localSearch228.Begin(rootKey);
            // localEdge228 caches one result per arrival state: 0 untested, 1 rejected, 2 clear
            // with wall room, 3 clear without.
            System.Array.Clear(localEdge228, 0, localEdge228.Length);
            nodeChecked[root] = true; nodeSafe[root] = true;
            nodeGroundHeight[root] = startGround;
            nodeWorld[root] = new Vector3(start.x, startGround, start.z);
            int best = -1; float bestScore = float.PositiveInfinity;
            int steps = 0;
            // budget limits predictive risk probes, writeBudget limits hull probes of reveal legs,
            // and fireProofs limits sight proofs. fireProofs is zero for a StuGIII, for a visible
            // target, or for an enemy beyond range plus 38.
            int budget = NavigationTest195 ? 95 : 30;
            int writeBudget = NavigationTest195 ? 42 : 12;
            int fireProofs = Kind != WW2TankKind.StuGIII && targetHidden &&
                             enemyDistance <= MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) + 38f
                             ? (NavigationTest195 ? 44 : 18) : 0;
            while (steps++ < (NavigationTest195 ? 510 : MaxExpansions))
            {
                if (localSearch228.Count == 0) break;
                int encoded = localSearch228.Pop();
                int node = HeadingSearch228.CellOf(encoded);
                int parent = localSearch228.Parent(encoded);
                // The heading into a cell is its parent leg, or the hull forward at the root.
                Vector3 heading = parent >= 0
                    ? Horizontal(nodeWorld[node] - nodeWorld[HeadingSearch228.CellOf(parent)])
                    : Horizontal(anchor.forward);
                int sideIndex = node % Side, forwardIndex = node / Side;
                Vector3 world = nodeWorld[node];
                // Cells within 9 of the start are expanded but never chosen as the destination.
                if (FlatDistance(start, world) >= 9f)
                {
                    float enemyFlat = FlatDistance(enemy.position, world);
                    // The base score is enemy flat distance plus a quarter of the path cost: 60 to
                    // the enemy with cost 20 gives 65 before penalties.
                    float score = enemyFlat + localSearch228.Cost(encoded) * 0.25f +
                                  FailurePenalty(world, Horizontal(world - start)) +
                                  FriendlyNodePenalty(world) * 1.4f;
                    if (Kind == WW2TankKind.StuGIII)
                    {
                        float stuGRange = MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) - 5f;
                        // A StuGIII is pushed to stay at range minus 5; each unit closer adds 4.2.
                        score += Mathf.Max(0f, stuGRange - enemyFlat) * 4.2f;
                    }
                    if (targetHidden && enemyDistance < 110f &&
                        !HasSight(world, enemy.position)) score += 31f;
                    Vector3 ahead = Horizontal(enemy.position - world);
                    if (ahead.sqrMagnitude > 0.01f)
                    {
                        Vector3 reveal = world + ahead * 6.5f;
                        // A 6.5 leg from the cell toward the enemy must be open, or the cell costs
                        // 115 more with a hidden target and 80 more with a visible one.
                        if (!CorridorClear(world, reveal, false)) score += targetHidden ? 115f : 80f;
                        else if (targetHidden && writeBudget > 0 && score < bestScore + 24f)
                        {
                            writeBudget--;
                            if (!HullLinkClear(world, reveal)) score += 52f;
                        }
                    }
                    if (Time.time - failedTime < 24f && FlatDistance(world, failedPosition) < 12f)
                        score += 30f;
                    // Cells more than 1 onto the side against turnPreference cost 3.5.
                    if (Vector3.Dot(world - start, right) * turnPreference < -1f)
                        score += 3.5f;
                    if (heading.sqrMagnitude > 0.01f && ahead.sqrMagnitude > 0.01f)
                    {
                        float wanderAngle = Vector3.Angle(heading, ahead);
                        // A heading more than 72 degrees away from the enemy costs 0.11 per extra
                        // degree, so 102 degrees adds 3.3.
                        score += Mathf.Max(0f, wanderAngle - 72f) * 0.11f;
                    }
                    // Predictive probes run only for cells within 24 of the best score, up to
                    // budget.
                    if (budget > 0 && score < bestScore + 24f)
                    {
                        budget--;
                        predictiveRouteProbes09312++;
                        score += PredictWaypointRisk09312(world, heading);
                        if (Kind == WW2TankKind.StuGIII && enemyFlat <
                            MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) - 1f)
                        {
                            // For a StuGIII inside range minus 1, a confirmed firing lane
                            // subtracts 32 and a missing one adds 26.
                            float firingLane = StuGCandidateFireLane093122(world)
                                ? -32f : 26f;
                            score += firingLane;
                        }
                    }
                    // Sight proofs cover the band between 57% of range and range minus 4: sight
                    // subtracts 47, and no sight adds 21.
                    if (fireProofs > 0 &&
                        enemyFlat < MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) - 4f &&
                        enemyFlat > MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) * 0.57f &&
                        score < bestScore + 72f)
                    {
                        fireProofs--;
                        if (HasSight(world, enemy.position)) score -= 47f;
                        else score += 21f;
                    }
                    // With a hidden target within range plus 38, cells closer than 60% of range
                    // cost 1.1 per unit.
                    if (Kind != WW2TankKind.StuGIII && targetHidden &&
                        enemyDistance < MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) + 38f)
                        score += Mathf.Max(0f, MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) * 0.6f - enemyFlat) * 1.1f;
                    // A 0.12 nudge favours cells on the turnPreference side of the center column.
                    score += sideIndex < Center ? -0.12f * turnPreference : 0.12f * turnPreference;
                    if (score < bestScore) { best = encoded; bestScore = score; }
                }
                for (int offset = 0; offset < 8; offset++)
                {
                    int nextSide = sideIndex + DeltaX[offset], nextForward = forwardIndex + DeltaY[offset];
                    if (nextSide < 0 || nextForward < 0 || nextSide >= Side || nextForward >= Side)
                        continue;
                    int neighbor = nextSide + nextForward * Side;
                    if (neighbor == root || !NodePassable(neighbor, world.y))
                        continue;
                    if (offset >= 4 && (!NodePassable(sideIndex + nextForward * Side, world.y) ||
                                        !NodePassable(nextSide + forwardIndex * Side, world.y)))
                        continue; // no squeezing through corners between blocked cardinal neighbours
                    // Grade is checked only when the start ground was found.
                    if (terrainKnown && !TrackGradeAllows322(nodeGroundHeight[neighbor] - nodeGroundHeight[node],
                            FlatDistance(world, nodeWorld[neighbor]))) continue;
                    int arrival = HeadingSearch228.Key(neighbor, offset);
                    Vector3 enter = Horizontal(nodeWorld[neighbor] - world);
                    // A first step from the root is dropped when WouldDriveIntoRange230 reports
                    // it.
                    if (node == root && WouldDriveIntoRange230(enter, false)) continue;
                    float step = Vector3.Angle(heading, enter);
                    float distance = offset < 4 ? Cell : 6.505382f;
                    // Turns beyond 27 degrees cost 0.115 per extra degree, and turns beyond 83 add
                    // a flat 7: a 90 degree step adds 7.2 + 7.
                    float edgeScore = localSearch228.Cost(encoded) + distance +
                        Mathf.Max(0f, step - 27f) * 0.115f +
                        (step > 83f ? 7f : 0f) +
                        FailurePenalty(nodeWorld[neighbor], enter) +
                        FriendlyNodePenalty(nodeWorld[neighbor]);
                    // Improves runs before the memory and physics tests, so a losing edge costs
                    // nothing, and a cached rejection is skipped outright.
                    if (!localSearch228.Improves(arrival, edgeScore) || localEdge228[arrival] == 1)
                        continue;
                    if (RepeatedFailedRoute0931(nodeWorld[neighbor], enter))
                        continue;
                    // Each arrival key fixes both the target cell and the direction, so the cache
                    // holds one result per directed edge for this plan.
                    if (localEdge228[arrival] == 0)
                    {
                        if (!TerrainLinkSafe(world, nodeWorld[neighbor]) ||
                            !CorridorClear(world, nodeWorld[neighbor], false) ||
                            !HullPoseClear(nodeWorld[neighbor], enter) ||
                            !PlannedHullEdgeClear0931255(world, nodeWorld[neighbor], enter, offset >= 4))
                        {
                            localEdge228[arrival] = 1; rejectedHullEdges0931255++; continue;
                        }
                        localEdge228[arrival] = HasWallRoom233(world, nodeWorld[neighbor]) ? (byte)2 : (byte)3;
                    }
                    edgeScore += WallProximityCost233(distance, localEdge228[arrival] == 2);
                    if (!localSearch228.Improves(arrival, edgeScore)) continue;
                    // Turns of 5 degrees or less skip the yaw sweep.
                    if (step > 5f && !PlannedYawSweepWithMargin0931282(
                            world, heading, enter, 0.2f))
                    { rejectedYawTurns0931255++; continue; }
                    // The heuristic adds 0.85 of the flat distance to the enemy.
                    localSearch228.Offer(arrival, encoded, edgeScore,
                        edgeScore + 0.85f * FlatDistance(nodeWorld[neighbor], enemy.position));
                }
            }
            if (best < 0) { predictiveRouteStatus09312 = "A*: no reachable waypoint; v55 hull legs=" + rejectedHullEdges0931255 + " yaw=" + rejectedYawTurns0931255; return false; }
            predictiveRouteStatus09312 = "A*: scored " + steps + " nodes, " + ((NavigationTest195 ? 95 : 30) - budget) + " clearance-risk probes; v55 rejected hull legs=" + rejectedHullEdges0931255 + " yaw=" + rejectedYawTurns0931255;

            List<Vector3> nodes = new List<Vector3>();
            int reversed = best;
            // Parents are followed back to the root key, capped at 4232 steps; a chain that ends
            // anywhere else fails the plan.
            for (int stepIndex = 0; stepIndex < 4232 && reversed != rootKey && reversed >= 0; stepIndex++)
            {
                nodes.Add(nodeWorld[HeadingSearch228.CellOf(reversed)]);
                reversed = localSearch228.Parent(reversed);
            }
            if (reversed != rootKey || nodes.Count == 0) return false;
            nodes.Reverse();
            waypoints.Clear();
            Vector3 segmentStart = nodeWorld[root];
            int nodeIndex = 0;
            Vector3 currentHeading = Horizontal(anchor.forward);
            while (nodeIndex < nodes.Count)
            {
                int selected = nodeIndex;
                // Looks ahead from segmentStart for the farthest node within 16 whose straight leg
                // has wall room, corridor and hull clearance, and a clear departure from the
                // current heading. The node must also allow a yaw sweep onto the following leg. If
                // no node qualifies, selected stays at the next node.
                for (int probe = nodeIndex + 1; probe < nodes.Count; probe++)
                {
                    if (FlatDistance(segmentStart, nodes[probe]) > 16f) break;
                    Vector3 edge = Horizontal(nodes[probe] - segmentStart);
                    Vector3 nextHeading = probe + 1 < nodes.Count ?
                        Horizontal(nodes[probe + 1] - nodes[probe]) : edge;
                    if (HasWallRoom233(segmentStart, nodes[probe]) && CorridorClear(segmentStart, nodes[probe]) &&
                        HullLinkClear(segmentStart, nodes[probe]) &&
                        DepartureClear228(segmentStart, currentHeading, nodes[probe], 0.65f) &&
                        PlannedYawSweepWithMargin0931282(nodes[probe], edge, nextHeading, 0.65f)) selected = probe;
                }
                Vector3 chosen = nodes[selected];
                Vector3 edgeHeading = Horizontal(chosen - segmentStart);
                // When only the next node is chosen, a yaw margin of 0.2 applies
                // instead of 0.65.
                float yawMargin = selected == nodeIndex ? 0.2f : 0.65f;
                // The chosen leg is re-verified even when it is only the adjacent node.
                bool hullFailure = !CorridorClear(segmentStart, chosen) || !HullLinkClear(segmentStart, chosen);
                if (hullFailure || !DepartureClear228(segmentStart, currentHeading, chosen, yawMargin))
                {
                    // A hull failure is remembered at the leg midpoint and a departure failure at
                    // the leg start; either way the whole plan is dropped.
                    RememberRejectedHullTurn0931255(hullFailure ? Vector3.Lerp(segmentStart, chosen, 0.5f) : segmentStart, edgeHeading);
                    waypoints.Clear(); waypointIndex = 0;
                    NavEvent("Path rejected: hull cannot fit; edge remembered"); return false;
                }
                waypoints.Add(chosen);
                // The next leg's departure check starts from this leg's heading.
                currentHeading = edgeHeading;
                segmentStart = chosen;
                nodeIndex = selected + 1;
            }
            waypointIndex = 0;
            if (RouteRepeatsBlockedReturn0931227(start))
            {
                waypoints.Clear(); waypointIndex = 0;
                TraceBlockedReturn0931227("A* route reenters known jam corridor");
                return false;
            }
            lastTargetPosition = enemy.position;
            lastPlanTime = Time.time;
            globalRouteActive121 = false;
            // When the target is hidden and beyond range plus 7, and the last waypoint ends up
            // less than 15 closer to the enemy than the tank is now, a global search is started
            // alongside the local route.
            if (targetHidden && enemyDistance > MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) + 7f &&
                waypoints.Count > 0 &&
                FlatDistance(waypoints[waypoints.Count - 1], enemy.position) > enemyDistance - 15f)
                StartGlobalRoute121();
            if (Kind != WW2TankKind.StuGIII)
            {
                tacticalWaypointActive0931217 = false;
                tacticalStatus0931217 = targetHidden ?
                    "A*: route toward visible firing lane" : "A*: avoiding physical obstruction";
            }
            // Verbose logging is limited to once every 12 seconds.
            if (MelsavelDiagnostics.Verbose && Time.time >= nextLog)
            {
                nextLog = Time.time + 12f;
                Debug.Log("[MelsavelNav060] " + Kind + " planned " + waypoints.Count +
                    " safe waypoint(s) around obstacle; " + steps + " search steps.");
            }
            return waypoints.Count > 0;
        }

        /// <summary>
        /// World position of a local grid cell. Cell (Center, Center) is the start, and each index
        /// step is Cell units along right or forward.
        /// </summary>
        private static Vector3 WorldAt(int sideIndex, int forwardIndex, Vector3 start, Vector3 right, Vector3 forward)
        {
            return start + right * ((sideIndex - Center) * Cell) + forward * ((forwardIndex - Center) * Cell);
        }

        /// <summary>
        /// Tests a local cell once per plan, like GlobalNodeClear121: the node drops onto the
        /// ground found from referenceY, and a sphere at hull height must be free of other bodies
        /// and of static geometry rising more than 0.38 above that ground. Later calls reuse the
        /// answer.
        /// </summary>
        private bool NodePassable(int node, float referenceY)
        {
            if (nodeChecked[node]) return nodeSafe[node];
            // The cell is marked checked first, so a cell with no ground found stays cached as
            // unsafe.
            nodeChecked[node] = true;
            // Ground is searched from the first caller's height; later callers get the cached
            // answer and their referenceY is ignored.
            Vector3 point = nodeWorld[node]; point.y = referenceY;
            float groundY;
            if (!GroundY(point, out groundY, false)) return false;
            point.y = groundY;
            // The node keeps its ground height, so legs and grade checks start from the ground.
            nodeWorld[node] = point;
            nodeGroundHeight[node] = groundY;
            Vector3 test = point + Vector3.up * 1.05f;
            // The sphere radius is half the hull width capped at 0.65, centred 1.05 above the
            // ground.
            int count = Physics.OverlapSphereNonAlloc(test, Mathf.Min(0.65f, EffectiveHalfWidth), clearanceHits,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // A full hit buffer may have dropped colliders, so the cell counts as blocked.
            if (count >= clearanceHits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider c = clearanceHits[i];
                if (IgnoreNavCollider329(c) || IsPushableBody(c) || IsSupportingFloor(c, point, groundY))
                    continue;
                // A remaining collider with a rigidbody blocks outright; a static one blocks only
                // if its closest point to the sphere centre rises more than 0.38 above the ground.
                if (c.attachedRigidbody != null || SafeClosestPoint(c, test).y > groundY + 0.38f)
                {
                    NoteHullReject150("LOCAL GRID NODE", c);
                    return false;
                }
            }
            nodeSafe[node] = true;
            return true;
        }
    }
}
