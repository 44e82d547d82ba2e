using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

#pragma warning disable 618

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Ceiling is the lower of the home-based and terrain-based limits, but never less than 20
        /// above floor. With floor 50, the result is at least 70 whatever the other limits give.
        /// </summary>
        private float FwCeiling(float terrain, float floor)
        {
            return Mathf.Max(floor + 20f, Mathf.Min(home.y + FwHeightAboveHome,
                           terrain + FwHeightAboveTerrain));
        }

        /// <summary>
        /// Collision avoidance against non-friend fighters, using each pair's predicted closest
        /// approach. Friends are only spaced when spaceTeammates is set.
        /// </summary>
        private Vector3 PredictiveAvoidance(bool spaceTeammates = false)
        {
            // Friendly spacing is smoothed into teamwork372; only the
            // hostile avoidance offset is returned.
            Vector3 friendRep = Vector3.zero;
            Vector3 hostileRep = Vector3.zero;

            foreach (var fighter in Fighters)
            {
                if (fighter == null || fighter == this || !fighter.Alive) continue;
                var delta = fighter.Center - Center;
                if (spaceTeammates && LiveFriend372(fighter))
                {
                    if (delta.sqrMagnitude < 115f * 115f) friendRep += FriendlySpacing372(fighter, delta);
                    continue;
                }
                bool bfDuel = testProfile == null && (IsYak3 && fighter.IsBfDuelAgainst236(this) || fighter.IsYak3 && IsBfDuelAgainst236(fighter));
                var relV = bfDuel ? fighter.AircraftVelocity - AircraftVelocity : fighter.Forward * fighter.speed - Forward * speed;
                float horizon = 0f;
                if (relV.sqrMagnitude > 0.01f)
                    horizon = Mathf.Clamp(-Vector3.Dot(delta, relV) / relV.sqrMagnitude, 0f, bfDuel ? 0.85f : DangerTimeHorizon);
                var futureDelta = delta + relV * horizon;
                float futureDist = futureDelta.magnitude;
                // Skip only when both the current and the predicted separation are outside the
                // radius. A pair that is close now still gets pushed even if it will have passed
                // by the predicted time.
                if (futureDist >= AvoidanceRadius && delta.magnitude >= AvoidanceRadius) continue;
                if (bfDuel && futureDist >= 10f && Vector3.Dot(Forward, fighter.Forward) > 0.62f) continue;

                // Both fighters run this code and compare instance IDs in opposite order, so they
                // always get opposite signs and never sidestep into each other.
                float side = GetInstanceID() < fighter.GetInstanceID() ? 1f : -1f;
                var ownRight = Vector3.ProjectOnPlane(flightRotation * Vector3.right, Vector3.up).normalized;
                var awayFromEnemy = Vector3.ProjectOnPlane(Center - fighter.Center, Vector3.up).normalized;
                // Urgency is 1 at predicted contact and 0 at the radius edge. The 0.3 floor still
                // pushes pairs that are inside the radius now but predicted to end outside it.
                float urgency = Mathf.Clamp01((AvoidanceRadius - futureDist) / AvoidanceRadius);
                float weight = Mathf.Max(0.3f, urgency);
                if (testProfile == SharedFighterProfile.Bf109 && fighter == target
                    && Vector3.Dot(Forward, delta.normalized) > 0.65f
                    && Vector3.Dot(fighter.Forward, -delta.normalized) > 0.65f
                    && delta.sqrMagnitude > 14f * 14f)
                    weight *= Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.75f, 1.6f, horizon));
                hostileRep += (awayFromEnemy * 0.65f + ownRight * side * 0.8f + Vector3.up * side * 0.06f) * weight;
            }

            if (spaceTeammates)
            {
                // Cap before smoothing so the stored spacing never exceeds
                // unit length.
                var capped = Vector3.ClampMagnitude(friendRep, 1f);
                // At 3 units per second, spacing takes about 1/3 s to move from zero to full unit
                // length.
                teamwork372.Spacing = Vector3.MoveTowards(
                    teamwork372.Spacing, capped, 3f * Time.fixedDeltaTime);
                if (TeamReports372) teamwork372.PeakSpacing = Mathf.Max(teamwork372.PeakSpacing, teamwork372.Spacing.sqrMagnitude);
            }
            return hostileRep;
        }

        private void ChangeJetPhase(JetPhase phase)
        {
            // Re-entering the same phase returns early, so repeated calls never reset timers or
            // counters.
            if (jetPhase == phase) return;
            var oldPhase = jetPhase;
            jetPhase = phase;
            jetPhaseSwitchesV95++;
            if (phase == JetPhase.Attack) { jetAttackStartsV95++; jetBattleAttacks134++; }
            jetPhaseAt = Time.time;
            jetNextWaypointAt = 0f;

            if (oldPhase == JetPhase.Attack && phase != JetPhase.Attack)
            {
                // Without unit data the start health is reused, so health loss counts as zero and
                // only the hit count decides the pass.
                float curHealth =
                    unit != null && unit.data != null ? unit.data.health : jetAttackStartHealth;
                // A pass without hits, or one that cost real health, counts
                // as failed and flips the side of the next pass.
                if (jetRegisteredHitsThisPass == 0 ||
                    jetAttackStartHealth - curHealth >= 12f)
                {
                    // jetFailedPasses stays within 0..3. Each failure lengthens the re-attack
                    // delay by 0.8 s, up to three times.
                    jetFailedPasses = Mathf.Min(3, jetFailedPasses + 1);
                    jetSide = -jetSide;
                }
                else jetFailedPasses = Mathf.Max(0, jetFailedPasses - 1);
                jetReattackAllowedAt =
                    Time.time + 1.8f + 0.8f * jetFailedPasses;
            }

            if (phase == JetPhase.Reposition)
            {
                PlanJetReturnArc();
                jetReturnTurnStartedAt = Time.time;
                jetReturnHeld = false;
            }

            if (phase == JetPhase.Attack)
            {
                jetShotsThisPass = 0;
                jetRegisteredHitsThisPass = 0;
                // 720 is used as the start health only when unit data is missing.
                jetAttackStartHealth =
                    unit != null && unit.data != null ? unit.data.health : 720f;
                jetAttackCommitUntil = Time.time + 1.65f;
                jetTargetLockUntil = Time.time + 2.6f;
            }
            if (phase == JetPhase.Extend || phase == JetPhase.Defensive)
            {
                // An Extend that follows a Defensive break keeps the break's exit heading and
                // origin instead of planning a new one.
                if (phase != JetPhase.Extend || oldPhase != JetPhase.Defensive)
                {
                    var flat = Vector3.ProjectOnPlane(Forward, Vector3.up);
                    if (flat.sqrMagnitude < 0.01f) flat = transform.forward;
                    flat.Normalize();
                    var right = Vector3.Cross(Vector3.up, flat);
                    int splitSide = jetSide;
                    if (jetHeadOnThreat && target != null && target.Alive)
                    {
                        float offset = Vector3.Dot(target.Center - Center, right);
                        // Split away from the side the target is on. Within 4 m of the centerline,
                        // the stored jetSide is kept.
                        if (Mathf.Abs(offset) > 4f) splitSide = offset > 0f ? -1 : 1;
                    }
                    // A head-on threat gets a hard lateral split, guns on the jet a moderate one,
                    // otherwise a near-straight exit.
                    float amount = jetHeadOnThreat ? 1.12f :
                        (jetUnderGunThreat ? 0.27f : 0.1f);
                    jetExitHeading = (flat + right * splitSide * amount).normalized;
                    jetExitOrigin = Center;
                }
                jetNextThreatScanAt = 0f;
                jetTargetLockUntil = Time.time + 3.4f;
            }

            if (MelsavelDiagnostics.Verbose)
                Debug.Log($"[MelsavelMe262] Phase={phase} speed={speed:F1} shots={jetShotsThisPass} confirmedHits={jetRegisteredHitsThisPass} failedPasses={jetFailedPasses} nearestEnemy={jetClosestHostileRange:F0} returnThreat={jetTurnbackThreat} returnHeld={jetReturnHeld}");
        }

        /// Find a teammate with a hostile sitting on its tail and take that
        /// hostile as target for a short cover window. Sets the jetSupport*
        /// fields; FindJetTarget clears them once the window expires or the
        /// covered enemy dies.
        private void ScanJetTeammateSupport()
        {
            // The throttle is set before the readiness checks, so an unready jet still rescans at
            // most every 0.55 s.
            if (Time.time < jetNextSupportScanAt) return;
            jetNextSupportScanAt = Time.time + 0.55f;
            if (Time.time < jetSupportReadyAt || !Alive || unit == null) return;
            // Don't start cover in the middle of an attack, extension or
            // defensive break — Reposition is the window to hand off to
            // cover (the jet is already picking a new waypoint).
            if (jetPhase == JetPhase.Attack ||
                jetPhase == JetPhase.Extend  ||
                jetPhase == JetPhase.Defensive)
                return;

            MelsavelFighterAI bestEnemy    = null;
            MelsavelFighterAI bestFriend   = null;
            float            bestScore    = float.NegativeInfinity;

            foreach (var ally in Fighters)
            {
                if (ally == null || ally == this || !ally.Alive ||
                    ally.unit == null || ally.unit.Team != unit.Team) continue;
                if (ally.IsDiveBomber) continue;
                float allyDist = Vector3.Distance(Center, ally.Center);
                // Both the teammate and the hostile must lie within 380 of this jet.
                if (allyDist > 380f) continue;

                foreach (var hostile in Fighters)
                {
                    if (hostile == null || !hostile.Alive ||
                        hostile.unit == null || hostile.unit.Team == unit.Team)
                        continue;
                    Vector3 delta = ally.Center - hostile.Center;
                    float   dist  = delta.magnitude;

                    // Threat has to be close enough to matter but not so
                    // close the teammate is already lost.
                    if (dist < 12f || dist > 145f) continue;

                    var pair   = delta / dist;

                    // The hostile must point at the teammate and the teammate
                    // must be flying away from it: a hostile on its tail.
                    float allyAlign    = Vector3.Dot(hostile.Forward, pair); // >0 means hostile points at ally
                    float hostileAlign = Vector3.Dot(ally.Forward, pair);    // >0 means ally flies away from hostile
                    if (allyAlign < 0.7f || hostileAlign < 0.22f) continue;

                    float hostileDist = Vector3.Distance(Center, hostile.Center);
                    if (hostileDist > 380f) continue;

                    // Don't double-commit two Me262s to the same hostile.
                    bool already = false;
                    foreach (var me in Fighters)
                    {
                        if (me == null || me == this || !me.Alive) continue;
                        if (!me.IsMe262) continue;
                        if (me.unit == null || me.unit.Team != unit.Team) continue;
                        if (me.jetSupportEnemy != hostile) continue;
                        if (Time.time > me.jetSupportUntil) continue;
                        // Another jet blocks this one only while its cover window runs and it is
                        // not more than 65 farther from the hostile than this jet.
                        if (Vector3.Distance(me.Center, hostile.Center) <
                            hostileDist + 65f)
                        {
                            already = true;
                            break;
                        }
                    }
                    if (already) continue;

                    // Score: closer pairs, a hostile aimed squarely at the
                    // teammate and a hostile near this jet rank first; nearer
                    // teammates are mildly preferred.
                    float score = (145f - dist) * 0.65f
                                + allyAlign * 55f
                                - hostileDist * 0.32f
                                - allyDist    * 0.1f;

                    if (score > bestScore)
                    {
                        bestScore   = score;
                        bestEnemy   = hostile;
                        bestFriend  = ally;
                    }
                }
            }

            // No valid cover pair — leave the jet on its normal schedule,
            // and don't touch jetSupport* (existing window may still be
            // running).
            if (bestEnemy == null) return;

            // Take the threat; FindJetTarget clears the cover once the
            // window closes.
            jetSupportEnemy       = bestEnemy;
            jetSupportAlly       = bestFriend;
            // Cover lasts 4.8 s and the next cover cannot start before 6.5 s, leaving at least 1.7
            // s between windows.
            jetSupportUntil      = Time.time + 4.8f;
            jetSupportReadyAt    = Time.time + 6.5f;
            target               = bestEnemy;

            jetTargetLockUntil  = Time.time + 2.4f;
            jetNextWaypointAt = 0f;

            if (MelsavelDiagnostics.Verbose)
                Debug.Log($"[MelsavelMe262] TEAM COVER: protecting {bestFriend.GetInstanceID()} against {bestEnemy.GetInstanceID()}");
        }

        private void FindJetTarget()
        {
            nextTargetCheck = Time.time + 0.45f;
            if (!Alive) { target = null; return; }

            // Teammate cover first: a running cover window keeps its target
            // no matter what the normal target scan would pick right now.
            ScanJetTeammateSupport();
            // Holds only while target is still the cover enemy. If target was changed elsewhere,
            // the normal scan runs.
            if (jetSupportEnemy != null && Time.time < jetSupportUntil &&
                jetSupportEnemy.Alive && target == jetSupportEnemy)
                return;

            // Drop the cover once the window is over or the covered enemy
            // dies.
            if (jetSupportEnemy != null)
            {
                if (Time.time >= jetSupportUntil || !jetSupportEnemy.Alive)
                {
                    jetSupportEnemy = jetSupportAlly = null;
                    jetSupportUntil = 0f;
                }
            }

            // Keep a useful kill command for a couple seconds. If the target
            // drops far behind, expire eventually instead of trying to fly
            // backward forever.
            if (target != null && target.Alive && target.unit != null && target.unit.Team != unit.Team)
            {
                // Beyond 470 the target is always re-scored, even during Attack or Extend.
                if ((target.Center - Center).sqrMagnitude < 470f * 470f &&
                    (Time.time < jetTargetLockUntil ||
                     jetPhase == JetPhase.Attack || jetPhase == JetPhase.Extend)) return;
            }

            MelsavelFighterAI best = null;
            float bestScore = float.NegativeInfinity;
            foreach (var enemy in Fighters)
            {
                if (enemy == null || enemy == this || !enemy.Alive) continue;
                if (enemy.unit == null || enemy.unit.Team == unit.Team) continue;
                Vector3 delta = enemy.Center - Center;
                float distance = delta.magnitude;
                // The 0.1 lower bound keeps the division by distance away from zero.
                if (distance > 520f || distance < 0.1f) continue;
                float align = Vector3.Dot(Forward, delta / distance);
                // Penalty ramps from 0 when the enemy's nose is at 0.48 toward this jet to the
                // full 85 at 0.9. For example, 0.69 gives half.
                float sideThreat = Mathf.Clamp01((Vector3.Dot(enemy.Forward, -delta / distance) - 0.48f) / 0.42f) * 85f;
                float score = 340f - distance * 0.42f + align * 57f +
                              Mathf.Clamp(Center.y - enemy.Center.y, -50f, 65f) * 0.12f
                              - sideThreat;
                // An enemy in range always beats the negative-infinity start. With none in range,
                // best stays null and target is cleared.
                if (enemy == target) score += 65f;   // mild inertia
                if (score > bestScore) { bestScore = score; best = enemy; }
            }
            if (best != target)
            {
                target = best;
                jetTargetLockUntil = Time.time + 3f;
                jetNextWaypointAt = 0f;
            }
        }

        /// <summary>
        /// Rescans are throttled to one every 0.18 s. All threat flags are cleared and
        /// rebuilt from scratch on each scan.
        /// </summary>
        private void RefreshJetThreats()
        {
            if (Time.time < jetNextThreatScanAt) return;
            jetNextThreatScanAt = Time.time + 0.18f;
            // 999 marks no hostile found. The range is updated before the 310 cut, so farther
            // enemies still count.
            jetClosestHostileRange = 999f;
            jetPursuerOnTail = jetHeadOnThreat = jetUnderGunThreat = jetTurnbackThreat = false;
            foreach (var enemy in Fighters)
            {
                if (enemy == null || enemy == this || !enemy.Alive) continue;
                if (enemy.unit == null || unit == null || enemy.unit.Team == unit.Team) continue;
                Vector3 delta = Center - enemy.Center;
                float distance = delta.magnitude;
                if (distance < jetClosestHostileRange) jetClosestHostileRange = distance;
                if (distance < 1f || distance > 310f) continue;
                Vector3 axis = delta / distance;
                float hostileAim = Vector3.Dot(enemy.Forward, axis);
                float targetLead = Vector3.Dot(Forward, -axis);
                // Positive means the enemy is closing along the line between the two. Above -8
                // means it is not opening faster than 8.
                float closingSpeed = Vector3.Dot(enemy.AircraftVelocity - AircraftVelocity, axis);
                bool lineOfFire = hostileAim > 0.62f && ClearShot(enemy.Center, Center, enemy.unit, unit);
                // A hostile inside 225 m with its guns on the jet counts as a
                // return threat when it is close or not falling behind.
                if (distance < 225f && hostileAim > 0.8f
                    && lineOfFire
                    && (distance < 168f || closingSpeed > -8f)) jetTurnbackThreat = true;
                if (distance < 145f && hostileAim > 0.78f && lineOfFire) jetUnderGunThreat = true;
                if (distance < 145f && Vector3.Dot(Forward, axis) > 0.48f && hostileAim > 0.7f && lineOfFire) jetPursuerOnTail = true;
                if (distance < 310f && hostileAim > 0.66f && lineOfFire &&
                    targetLead > 0.18f && Vector3.Dot(enemy.Forward, Forward) < -0.12f) jetHeadOnThreat = true;
            }
        }

        /// <summary>
        /// Picks the lateral side of the return arc with less predicted enemy exposure and stores
        /// it in jetSide for later passes.
        /// </summary>
        private void PlanJetReturnArc()
        {
            Vector3 flat = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
            jetReturnHeading = flat.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, jetReturnHeading);
            float lieft = JetReturnSideRisk133(jetReturnHeading, right, -1);
            float Right = JetReturnSideRisk133(jetReturnHeading, right, 1);
            // A side is switched to only when it is at least 0.16 less risky. Otherwise jetSide is
            // kept, so near-equal risk does not flip sides on every return.
            int side = lieft + 0.16f < Right ? -1 :
                (Right + 0.16f < lieft ? 1 : jetSide);
            jetSide = side;
            jetReturnWaypoint = Center + jetReturnHeading * 210f +
                right * (side * 155f) + Vector3.up * 34f;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log($"[MelsavelMe262-v133] return side={side} riskLeft={lieft:F2} riskRight={Right:F2}");
        }

        private float JetReturnSideRisk133(Vector3 forward, Vector3 across, int side)
        {
            // Risk is sampled at two points on the planned arc: a junction 110 ahead and the
            // arrival 210 ahead, matching the waypoint set in PlanJetReturnArc.
            Vector3 junction = Center + forward * 110f + across * (side * 85f);
            Vector3 arrival = Center + forward * 210f + across * (side * 155f);
            float risk = 0f;
            foreach (var enemy in Fighters)
            {
                if (enemy == null || enemy == this || !enemy.Alive ||
                    enemy.unit == null || unit == null || enemy.unit.Team == unit.Team) continue;
                if ((enemy.Center - Center).sqrMagnitude > 440f * 440f) continue;
                // Enemies are extrapolated 1.15 s ahead along their velocity.
                Vector3 predicted = enemy.Center + enemy.AircraftVelocity * 1.15f;
                Vector3 j = junction - predicted, a = arrival - predicted;
                float jd = j.magnitude, ad = a.magnitude;
                if (jd > 0.1f && jd < 230f)
                {
                    float aim = Vector3.Dot(enemy.Forward, j / jd);
                    // Proximity weight is 1 at 20 m or closer and 0 at 230 m. The aim term adds
                    // 2.4 as the enemy's nose goes from 0.48 to 0.92 toward the
                    // junction.
                    risk += Mathf.Clamp01((230f - jd) / 210f) *
                        (0.65f + 2.4f * Mathf.Clamp01((aim - 0.48f) / 0.44f));
                }
                if (ad > 0.1f && ad < 190f)
                {
                    float aim = Vector3.Dot(enemy.Forward, a / ad);
                    // Arrival weight is 1 at 15 m and 0 at 190 m, with an aim bonus from 0.55 to
                    // 0.95.
                    risk += Mathf.Clamp01((190f - ad) / 175f) *
                        (0.3f + 1.35f * Mathf.Clamp01((aim - 0.55f) / 0.4f));
                }
            }
            return risk;
        }
    }
}
