/*
 * Tries a short two-point detour when the tank has no waypoints left and the way ahead toward the
 * target is blocked. It probes at most once per frame and once every 1.6 seconds. It first
 * confirms that a straight leg ahead is not drivable, then tries each angle in
 * compactTurnAngles244 on the preferred turn side. Each side stage and its rejoin point ahead are
 * grounded and leg-checked. The cheapest pair replaces the waypoints, cancels any global route and
 * switches to Advance mode.
 */
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI
    {
        bool TryCompactDetour244(Vector3 toward)
        {
            // waypointIndex < waypoints.Count means a route is still being driven, so no detour is
            // tried.
            if (!AdvancedNavigationEnabled || anchor == null || enemy == null || recoveryActive ||
                holdingForShot || waypointIndex < waypoints.Count || toward.sqrMagnitude < 0.01f ||
                Time.time < nextCompactProbe244 || compactProbeFrame244 == Time.frameCount)
                return false;
            Vector3 heading = Horizontal(anchor.forward);
            // Only runs while the hull already faces within 55 degrees of the target direction.
            if (heading.sqrMagnitude < 0.01f || Vector3.Angle(heading, toward) > 55f) return false;

            Vector3 origin = anchor.position;
            // The probe timers are set before any ground or leg check, so a failed probe still
            // waits 1.6 seconds.
            compactProbeFrame244 = Time.frameCount;
            nextCompactProbe244 = Time.time + 1.6f;
            if (!GroundRoutePoint244(ref origin)) return false;

            // Hull length is clamped to 4..9, then 2 is added, giving a margin of 6..11; a 7.5
            // long hull gives 9.5.
            float margin = Mathf.Clamp(HullFront68 + HullRear68, 4f, 9f) + 2f;
            Vector3 directBlend = origin + toward * Mathf.Min(margin, 7f);
            // If a straight leg of up to 7 toward the target is grounded and clear, no detour is
            // needed and the method declines.
            if (GroundRoutePoint244(ref directBlend) && TerrainLinkSafe(origin, directBlend) &&
                CorridorClear(origin, directBlend) && HullLinkClear(origin, directBlend))
                return false;

            Vector3 best1 = Vector3.zero, best2 = Vector3.zero;
            float bestScore = float.PositiveInfinity;
            for (int angleIndex = 0; angleIndex < compactTurnAngles244.Length; angleIndex++)
            {
                Vector3 side = Quaternion.AngleAxis(compactTurnAngles244[angleIndex] * turnPreference, Vector3.up) * toward;
                // The stage is pushed out far enough that its sideways offset clears half the hull
                // width plus 1.8. With half width 1.7, a 30 degree turn needs 3.5 / 0.5 = 7 and a
                // 90 degree turn needs 3.5; results are clamped to 3.3..7.
                float sideDistance = Mathf.Clamp((EffectiveHalfWidth + 1.8f) /
                    Mathf.Abs(Mathf.Sin(compactTurnAngles244[angleIndex] * Mathf.Deg2Rad)), 3.3f, 7f);
                if (WouldDriveIntoRange230(side, false)) continue;
                if (StalledHere242(side)) continue;
                if (FriendlyInLane(side, sideDistance + 1f, 0.65f) != null) continue;
                Vector3 stage = origin + side * sideDistance;
                // The rejoin point is offset from the stage before the stage is snapped to the
                // ground.
                Vector3 rejoin = stage + toward * margin;
                if (!GroundRoutePoint244(ref stage)) continue;
                if (!GroundRoutePoint244(ref rejoin) || !GroundedCornerLeg244(origin, heading, stage) ||
                    !GroundedCornerLeg244(stage, side, rejoin))
                    continue;
                // When penalties tie, the shorter side offset wins.
                float score = sideDistance + FailurePenalty(stage, side) +
                    FriendlyNodePenalty(rejoin) + WallProximityCost233(margin, HasWallRoom233(stage, rejoin));
                if (score >= bestScore) continue;
                bestScore = score; best1 = stage; best2 = rejoin;
            }
            if (float.IsPositiveInfinity(bestScore)) return false;

            // Any global route is cancelled before its waypoints are overwritten.
            CancelGlobalRoute121(true);
            waypoints.Clear(); waypoints.Add(best1); waypoints.Add(best2);
            waypointIndex = 0; lastTargetPosition = enemy.position; lastPlanTime = Time.time;
            desiredDirection = Horizontal(best1 - origin);
            forwardBlocked = turningLaneBlocked0935 = tacticalWaypointActive0931217 = false;
            SetMode(DriveMode.Advance, 0f);
            TraceNavigation243("compact bypass stage=" + best1.ToString("F1") +
                               " exit=" + best2.ToString("F1"));
            return true;
        }
    }
}
