/*
 * Advances an incremental, heading-aware A* search over a coarse grid, looking for a cell within
 * firing range that has sight of the enemy. Whenever globalBudgetFrame121 lags the current frame,
 * a per-frame expansion budget is split across every live tank that can expand. Each tank then
 * pops and expands that many states from globalSearch228, whose keys combine a cell with the
 * direction it was entered from. A reachable firing cell is committed as the route. If the search
 * runs dry or hits its step cap, the best partial cell that moved meaningfully closer is committed
 * instead. Otherwise the start is remembered as failed and a reason is recorded.
 */
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI
    {
        void TickGlobalRoute121()
        {
            // Outside global route test mode, or with advanced navigation off, any active global
            // route is dropped.
            bool activeDuel = GlobalRouteTest121 && AdvancedNavigationEnabled;
            if (!activeDuel)
            {
                if (globalRouteActive121)
                {
                    // These waypoints belonged to the global route, so they are cleared along with
                    // it.
                    waypoints.Clear(); waypointIndex = 0;
                    lastPlanTime = -10f;
                }
                CancelGlobalRoute121(true); return;
            }
            // A committed route ends once all its waypoints are consumed.
            if (globalRouteActive121 && waypointIndex >= waypoints.Count)
                globalRouteActive121 = false;
            if (!globalSearching121) return;
            // While a traffic pass is in effect, the search is dropped without calling
            // FailGlobalRoute121.
            if (trafficPassUntil > Time.time) { CancelGlobalRoute121(false); return; }
            // The search is abandoned when the enemy drifts more than 20 from the planned target,
            // the tank moves more than 18 from the start, or 17 seconds pass. globalStartedAt121
            // is refreshed on every expansion, so the timeout measures time without any expansion.
            if (anchor == null || enemy == null || !hasTarget ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle ||
                FlatDistance(enemy.position, globalTarget121) > 20f ||
                FlatDistance(anchor.position, globalStartPoint121) > 18f ||
                Time.time - globalStartedAt121 > 17f)
            {
                FailGlobalRoute121("cancelled: target changed or planning timed out");
                return;
            }
            // The redistribution zeroes the budget of every non-null tank in liveTanks, then
            // splits 5 expansions (42 in navigation test mode) among the tanks for which
            // CanExpandGlobal228 is true.
            if (globalBudgetFrame121 != Time.frameCount)
            {
                globalBudgetFrame121 = Time.frameCount;
                int count = liveTanks.Count;
                int frameBudget = NavigationTest195 ? 42 : 5;
                int contenders = 0;
                for (int i = 0; i < count; i++)
                {
                    WW2TankStandOffAI tank = liveTanks[i];
                    if (tank == null) continue;
                    tank.globalBudgetLeft121 = 0;
                    if (tank.CanExpandGlobal228()) contenders++;
                }
                if (contenders > 0)
                {
                    int start = globalBudgetCursor228 % count;
                    int baseBudget = frameBudget / contenders;
                    // The remainder goes one apiece to the first contenders from the cursor, and
                    // the cursor moves past the last tank served so the extras rotate. With 5
                    // expansions and 3 contenders, two tanks get 2 and one gets 1; with 7
                    // contenders, five get 1 and two get none this frame.
                    int extra = frameBudget % contenders;
                    for (int offset = 0; offset < count; offset++)
                    {
                        int index = (start + offset) % count;
                        WW2TankStandOffAI tank = liveTanks[index];
                        if (tank == null || !tank.CanExpandGlobal228()) continue;
                        tank.globalBudgetLeft121 = baseBudget;
                        if (extra > 0) { tank.globalBudgetLeft121++; extra--; globalBudgetCursor228 = index + 1; }
                    }
                }
            }
            // Each pop also counts toward the search-wide step cap, GlobalMaxSteps121, or 2200 in
            // test mode.
            while (globalBudgetLeft121 > 0 && globalSearch228.Count > 0 &&
                   globalSearchSteps121 < (NavigationTest195 ? 2200 : GlobalMaxSteps121))
            {
                globalBudgetLeft121--;
                globalSearchSteps121++;
                globalStartedAt121 = Time.time;
                int current = globalSearch228.Pop();
                int currentCell = HeadingSearch228.CellOf(current);
                Vector3 currentPoint = globalPoint121[currentCell];
                float currentDistance = FlatDistance(currentPoint, globalTarget121);
                float engagementRange = MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) - 3f;
                // A firing cell must not be the start, must lie no farther than engagement range
                // minus 3 and farther than the larger of 9 and hull front plus 4, and must have
                // sight of the enemy.
                if (currentCell != globalStartIndex121 && currentDistance <= engagementRange &&
                    currentDistance > Mathf.Max(9f, HullFront68 + 4f) && HasSight(currentPoint, enemy.position))
                {
                    if (CommitGlobalRoute121(current, false))
                    {
                        CancelGlobalRoute121(false);
                        return;
                    }
                    // A firing cell that fails commit is counted, and the search keeps going for
                    // alternatives.
                    gridRejectedGoals243++;
                    globalStatus121 = "firing route rejected at commit; checking alternatives";
                }
                float baselineDistance = FlatDistance(globalStartPoint121, globalTarget121);
                // A partial fallback cell must meet four conditions. It sits beyond 65% of
                // engagement range, is at least 1.4 cells closer to the target than the start, and
                // is at least 2 cells from the start. While the last partial is still fresh, it
                // must also be more than 1.5 cells from that partial's end.
                if (currentDistance > engagementRange * 0.65f &&
                    baselineDistance - currentDistance >= globalCell121 * 1.4f &&
                    FlatDistance(currentPoint, globalStartPoint121) >= globalCell121 * 2f &&
                    (Time.time >= lastPartialUntil243 ||
                     FlatDistance(currentPoint, lastPartialEnd243) > globalCell121 * 1.5f))
                {
                    float score = currentDistance + globalSearch228.Cost(current) * 0.40f;
                    // The friendly penalty is only computed for cells that could still beat the
                    // current best partial.
                    if (score < partialScore243) score += FriendlyNodePenalty(currentPoint);
                    if (score < partialScore243) { bestPartial243 = current; partialScore243 = score; }
                }

                int cx = currentCell % GlobalSide121, cy = currentCell / GlobalSide121;
                for (int direction = 0; direction < 8; direction++)
                {
                    int nextX = cx + DeltaX[direction], nextY = cy + DeltaY[direction];
                    // Cells in row or column 0, and those at index 50 or more, are never entered.
                    if (nextX <= 0 || nextY <= 0 || nextX >= 50 || nextY >= 50) continue;
                    int next = nextX + nextY * GlobalSide121;
                    int arrival = HeadingSearch228.Key(next, direction);
                    bool firstEdge = currentCell == globalStartIndex121;
                    if (next == globalStartIndex121) continue;
                    if (!GlobalNodeClear121(next, currentPoint.y))
                    {
                        if (firstEdge) seedHullRejects244++;
                        continue;
                    }
                    if (!TrackGradeAllows322(globalPoint121[next].y - currentPoint.y,
                            FlatDistance(currentPoint, globalPoint121[next])))
                    {
                        if (firstEdge) seedGroundRejects244++;
                        continue;
                    }
                    // Diagonal moves (directions 4 to 7) also need both orthogonal cells clear, so
                    // the path never cuts a blocked corner.
                    if (direction >= 4 && (!GlobalNodeClear121(nextX + cy * GlobalSide121, currentPoint.y) ||
                                           !GlobalNodeClear121(cx + nextY * GlobalSide121, currentPoint.y)))
                    {
                        if (firstEdge) seedHullRejects244++;
                        continue;
                    }
                    // Use the heading of the leg that reached current, or the hull's forward
                    // direction at the start cell.
                    Vector3 heading = Horizontal(globalPoint121[next] - currentPoint);
                    int parent = globalSearch228.Parent(current);
                    Vector3 currentHeading = parent >= 0
                        ? Horizontal(currentPoint - globalPoint121[HeadingSearch228.CellOf(parent)])
                        : Horizontal(anchor.forward);
                    float turn = Vector3.Angle(currentHeading, heading);
                    float localDistance = FlatDistance(currentPoint, globalPoint121[next]);
                    // Turning costs 0.055 per degree, so a 90 degree turn adds 4.95; failure
                    // memory at the next cell is scaled by 0.8.
                    float candidate = globalSearch228.Cost(current) + localDistance +
                        turn * 0.055f + FailurePenalty(globalPoint121[next], heading) * 0.8f;
                    // This cheap cost check runs before the ray and hull tests, so edges that
                    // cannot improve their arrival state skip those tests.
                    if (!globalSearch228.Improves(arrival, candidate)) continue;
                    // && binds before ||, so the stall check applies only to first edges, while
                    // blocked-return and failed-route memory apply to every edge.
                    if (firstEdge && StalledHere242(heading) ||
                        CrossesBlockedReturn243(currentPoint, globalPoint121[next]) ||
                        RepeatedFailedRoute0931(globalPoint121[next], heading))
                    {
                        if (firstEdge) seedMemoryRejects244++;
                        continue;
                    }
                    if (!TerrainLinkSafe(currentPoint, globalPoint121[next]))
                    {
                        if (firstEdge) seedGroundRejects244++;
                        continue;
                    }
                    if (!GlobalHullEdgeClear122(currentPoint, globalPoint121[next]))
                    {
                        if (firstEdge) seedHullRejects244++;
                        continue;
                    }
                    candidate += WallProximityCost233(localDistance,
                        HasWallRoom233(currentPoint, globalPoint121[next]));
                    // Checked again because the wall cost may have lifted the candidate past the
                    // arrival's best.
                    if (!globalSearch228.Improves(arrival, candidate)) continue;
                    // Turns of 5 degrees or less skip the yaw sweep.
                    if (turn > 5f && !PlannedYawSweepWithMargin0931282(currentPoint, currentHeading, heading, 0.2f))
                    {
                        if (firstEdge) seedYawRejects244++;
                        continue;
                    }
                    if (firstEdge) gridSeedExits243++;
                    // The priority adds 0.90 of the flat distance to the target as the heuristic.
                    globalSearch228.Offer(arrival, current, candidate,
                        candidate + FlatDistance(globalPoint121[next], globalTarget121) * 0.90f);
                }
            }
            if (globalSearch228.Count == 0 ||
                globalSearchSteps121 >= (NavigationTest195 ? 2200 : GlobalMaxSteps121))
            {
                // A partial route is only committed when the tank is waiting for a path or has no
                // waypoints left.
                if (bestPartial243 >= 0 && (mode == DriveMode.WaitPath || waypointIndex >= waypoints.Count) &&
                    CommitGlobalRoute121(bestPartial243, true))
                {
                    CancelGlobalRoute121(false); return;
                }
                // The start point is remembered as failed for 20 seconds.
                failedGridStart242 = globalStartPoint121;
                failedGridUntil242 = Time.time + 20f;
                // The reason is picked in this order: no first edge survived, states were still
                // queued when the step cap stopped the search, firing cells existed but failed
                // commit, or no reachable cell had sight.
                string reason = gridSeedExits243 == 0 ? "no hull-safe first edge":
                                globalSearch228.Count != 0 ? "expansion budget reached" :
                                gridRejectedGoals243 > 0 ? "firing candidates failed route validation" :
                                "reachable cells had no clear shot";
                FailGlobalRoute121(reason);
                // When the start had no exits, the first-edge rejection counters are appended to
                // the status.
                if (gridSeedExits243 == 0)
                    globalStatus121 += " [ground/hull/yaw/memory " + seedGroundRejects244 +
                                        "/" + seedHullRejects244 + "/" + seedYawRejects244 +
                                        "/" + seedMemoryRejects244 + "]";
                TraceNavigation243("GLOBAL " + reason + " nodes=" + globalSearchSteps121 +
                                   " seedSpacing=" + seedSpacing329.ToString("F1") +
                                   " startExits=" + gridSeedExits243 +
                                   " rejectedGoals=" + gridRejectedGoals243 +
                                   " firstEdge(terrain/node-or-hull/yaw/memory)=" +
                                   seedGroundRejects244 + "/" + seedHullRejects244 + "/" +
                                   seedYawRejects244 + "/" + seedMemoryRejects244 +
                                   " blocker=" + lastHullBlocker150);
            }
        }
    }
}
