/*
 * Picks a side-step firing position for a StuG instead of charging at the enemy. It offers points
 * 9, 13 and 17 units to each side, perpendicular to the enemy direction, preferred side first.
 * Points that fall outside the distance band, lie near a recent failure, repeat a failed route or
 * have a blocked path are dropped. The lowest score among the rest becomes the only waypoint. On
 * false, the current plan is left as it was.
 */
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// A StuG side-steps instead of charging. It tries 9, 13 and 17 units on each side, and the
        /// non-preferred side pays 2.5.
        /// </summary>
        bool TryStuGStandOffFlank0931210(Vector3 towardEnemy)
        {
            // A direction shorter than 0.1 units is treated as having no heading.
            if (Kind != WW2TankKind.StuGIII || anchor == null || enemy == null || towardEnemy.sqrMagnitude < 0.01f)
            {
                return false;
            }
            // Crossing with up gives the horizontal perpendicular; it is zero when towardEnemy is
            // vertical, hence the second check.
            Vector3 lateral = Vector3.Cross(Vector3.up, towardEnemy).normalized;
            if (lateral.sqrMagnitude < 0.01f)
            {
                return false;
            }
            Vector3 origin = anchor.position;
            float currentFlat = FlatDistance(origin, enemy.position);
            Vector3 best = Vector3.zero;
            float bestScore = float.PositiveInfinity;
            float[] lateralDistances = new float[] { 9f, 13f, 17f };
            for (int side = 0; side < 2; side++)
            {
                // Side 0 takes turnPreference's sign and side 1 the opposite one.
                int sideSign = side == 0 ? turnPreference : -turnPreference;
                foreach (float lateralDistance in lateralDistances)
                {
                    Vector3 direction = lateral * sideSign;
                    Vector3 candidate = origin + direction * lateralDistance;
                    float candidateFlat = FlatDistance(candidate, enemy.position);
                    // A candidate is rejected if it comes more than 0.75 closer, or lands beyond
                    // range minus half width.
                    if (candidateFlat < currentFlat - 0.75f ||
                        candidateFlat > MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) - TankHalfWidth)
                    {
                        continue;
                    }
                    // For 24 s after a failure, points within 7 units of failedPosition are
                    // skipped.
                    if (Time.time - failedTime < 24f &&
                        FlatDistance(candidate, failedPosition) < 7f)
                    {
                        continue;
                    }
                    if (RepeatedFailedRoute0931(candidate, direction) ||
                        !CorridorClear(origin, candidate) || !HullLinkClear(origin, candidate))
                    {
                        continue;
                    }
                    // A clear fire lane scores −65 against +12, a 77 gap that outweighs most
                    // distance terms. Distance from range − 6 costs 0.6 per unit.
                    float score = (StuGCandidateFireLane093122(candidate) ?
                        -65f : 12f) +
                        Mathf.Abs(candidateFlat - (MelsavelTankRanges.ForVehicle(Kind, unit as Landfall.TABS.Unit) - 6f)) * 0.6f +
                        FailurePenalty(candidate, direction) * 2f +
                        FriendlyNodePenalty(candidate) +
                        PredictWaypointRisk09312(candidate, direction) +
                        (side == 0 ? 0f : 2.5f) +
                        lateralDistance * 0.1f;
                    // The strict comparison keeps the earlier candidate on ties: the preferred
                    // side and the shorter step.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }
            }
            // Vector3.zero marks that no candidate was found.
            if (best == Vector3.zero)
            {
                return false;
            }
            // Replaces the whole route with the single point and records the enemy position and
            // time it was planned against.
            waypoints.Clear();
            waypoints.Add(best);
            waypointIndex = 0;
            lastTargetPosition = enemy.position;
            lastPlanTime = Time.time;
            stugStandOffFlankActive0931210 = true;
            desiredDirection = Horizontal(best - origin);
            NavEvent("StuG stand-off: lateral firing-position move (no charge)");
            return true;
        }
    }

}
