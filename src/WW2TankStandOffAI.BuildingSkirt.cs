/*
 * Plans a two-leg bypass around an obstacle between the tank and the enemy: a sideways stage
 * point, then an exit point further along the target direction. It tries both sides, the preferred
 * turn side first, at five fixed lateral offsets. For each grounded, unblocked stage it tries the
 * depths in BuildingSkirtDepths120 for the exit. Each leg must pass corridor, hull and yaw-sweep
 * checks. The lowest-scoring pair replaces the waypoint list and resets the plan timestamps, and
 * the method returns true only in that case.
 */
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        bool TryBuildingSkirt0931276(Vector3 towardTarget)
        {
            // Refuses during recovery or when the target direction is near zero, since the side
            // vector is derived from it.
            if (anchor == null || enemy == null || recoveryActive || towardTarget.sqrMagnitude < 0.01f)
                return false;
            Vector3 start = anchor.position;
            Vector3 forward = Horizontal(towardTarget);
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            Vector3 verifiedHeading = Horizontal(anchor.forward);
            // The current hull heading is the starting yaw for the first turn check, so a zero
            // horizontal forward leaves nothing to check against.
            if (verifiedHeading.sqrMagnitude < 0.01f) return false;
            // Candidate sideways offsets, in world units from the hull position.
            float[] lateralClearances = { 10f, 17f, 25f, 34f, 43f };
            float bestScore = float.PositiveInfinity;
            Vector3 bestLateral = Vector3.zero, bestExit = Vector3.zero;
            int evaluations = 0, hullChecks = 0;
            for (int side = 0; side < 2; side++)
            {
                // Side 0 follows turnPreference and side 1 goes the opposite way; the opposite
                // side later pays a flat 2 in score.
                int sign = side == 0 ? turnPreference : -turnPreference;
                Vector3 direction = right * sign;
                foreach (float distance in lateralClearances)
                {
                    Vector3 lateral = start + direction * distance;
                    if (!GroundY(lateral, out float y, false))
                        continue;
                    lateral.y = y;
                    Vector3 lateralHeading = Horizontal(lateral - start);
                    if (lateralHeading.sqrMagnitude < 0.01f || RepeatedFailedRoute0931(lateral, lateralHeading))
                        continue;
                    if (BlockedReturnLaneAhead0931227(start, lateralHeading)) continue;
                    if (!CorridorClear(start, lateral, false)) continue;
                    // evaluations counts stages whose straight corridor is clear; once it passes
                    // 12, the remaining offsets on that side are skipped.
                    if (++evaluations > 12) break;
                    if (!HullLinkClear(start, lateral)) continue;
                    // The first check turns from the current heading onto the sideways leg. The
                    // second turns at the stage from that leg back to the target direction, with a
                    // wider margin.
                    if (!PlannedYawSweepWithMargin0931282(start, verifiedHeading, lateralHeading, 0.55f) ||
                        !PlannedYawSweepWithMargin0931282(lateral, lateralHeading, forward, 0.65f))
                        continue;
                    float lateralScore = WallProximityCost233(distance, ShortcutKeepsWallRoom233(start, lateral));
                    for (int depthIndex = 0; depthIndex < BuildingSkirtDepths120.Length; depthIndex++)
                    {
                        float depth = BuildingSkirtDepths120[depthIndex];
                        Vector3 exit = lateral + forward * depth;
                        if (!GroundY(exit, out float exitY, false)) continue;
                        exit.y = exitY;
                        if (RepeatedFailedRoute0931(exit, forward)) continue;
                        // hullChecks caps the exit hull tests at 22 across the whole search; after
                        // that every further exit is skipped.
                        if (!CorridorClear(lateral, exit, false) || hullChecks >= 22) continue;
                        hullChecks++;
                        if (!HullLinkClear(lateral, exit) || !HullPoseClear(exit, forward)) continue;
                        // Lateral travel is weighted 0.45 and exit distance to the enemy 0.35.
                        // Failure memory at the stage is scaled by 1.5.
                        float hiddenScore = FlatDistance(start, lateral) * 0.45f +
                            lateralScore +
                            WallProximityCost233(depth, HasWallRoom233(lateral, exit)) +
                            FlatDistance(exit, enemy.position) * 0.35f +
                            FailurePenalty(lateral, lateralHeading) * 1.5f +
                            FailurePenalty(exit, forward) +
                            FriendlyNodePenalty(lateral) + FriendlyNodePenalty(exit) +
                            (side == 0 ? 0f : 2f);
                        // For example, a stage 10 to the side with an exit 40 from the enemy and
                        // no penalties scores 4.5 + 14 plus both wall costs, plus 2 more on the
                        // non-preferred side.
                        if (hiddenScore < bestScore)
                        {
                            bestScore = hiddenScore;
                            bestLateral = lateral;
                            bestExit = exit;
                        }
                    }
                }
            }
            // bestLateral stays at zero when no pair passed every check.
            if (bestLateral == Vector3.zero) return false;
            waypoints.Clear();
            waypoints.Add(bestLateral);
            waypoints.Add(bestExit);
            waypointIndex = 0;
            lastTargetPosition = enemy.position;
            lastPlanTime = Time.time;
            // A StuGIII keeps its tactical waypoint state untouched.
            if (Kind != WW2TankKind.StuGIII)
            {
                tacticalWaypointActive0931217 = false;
                tacticalStatus0931217 = "v76 verified two-leg building bypass";
            }
            NavEvent("v76 building bypass: checked lateral stage and forward exit");
            return true;
        }
    }
}
