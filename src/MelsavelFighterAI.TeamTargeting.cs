/*
 * Picks targets and steering changes for team fights between fighters, reading the shared Fighters
 * list on each call. A Spitfire can sidestep an enemy whose projected gun line crosses its path,
 * divert to rescue an allied Spitfire, or spread its team across enemies. German fighters can join
 * an enemy that is attacking a partner of the other type, or pick a group target. A Yak3 looks for
 * a tail threat, judges whether its attack should be kept, and samples a short shot window. Each
 * chooser takes the normally chosen target and returns it unchanged when its own conditions fail.
 * Per-aircraft timers on Time.time give debounce, hold and cooldown periods, and a rescue writes a
 * supporter claim onto the ally it covers.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace VallaTec {
    public partial class MelsavelFighterAI : MonoBehaviour {
        /// <summary>
        /// Returns a pursuit point for a Spitfire. Normally this is the planned point, but during a
        /// short caution window it is a point 85 units along a heading bent away from a nearby
        /// enemy's firing lane. The caution heading, its end time and a 4.6 second cooldown are
        /// stored in fields, so while the window is open, later calls keep returning the same
        /// offset without judging the threat again.
        /// </summary>
        private Vector3 SpitfireThreatAwarePursuitPoint(Vector3 planned) {
            if (!IsSpitfire || target == null || !target.Alive)
                return planned;

            // Supportive attacks are now deliberately uninterrupted. A defensive
            // turn near enough the target to destroy breaks the lead-pursuit
            // relationship and leaves a static flight profile vulnerable.
            if (SpitfireOffenseProtected && !SpitfireRearEmergency() &&
                !SpitfireIncomingEmergency()) {
                // Clearing the end time cancels any caution window already running, so a protected
                // attack is not pulled off line on the next call either.
                spitfireTurnCautionUntil = 0f;
                return planned;
            }

            // An open caution window takes priority over every later check. The tiny-vector test
            // keeps a zeroed heading from collapsing the point onto Center.
            if (Time.time < spitfireTurnCautionUntil &&
                spitfireTurnCautionHeading.sqrMagnitude > 0.01f) {
                return Center + spitfireTurnCautionHeading * 85f;
            }

            // Inside the cooldown, during a jink, with an immediate rear or incoming threat, or
            // with a shot available, other logic owns the turn and the plan passes through
            // unchanged.
            if (Time.time < spitfireTurnCautionReadyAt ||
                Time.time < spitfireJinkUntil || SpitfireHasImmediateRearThreat() ||
                SpitfireHasIncomingThreat() || HasFighterShot()) {
                return planned;
            }

            // Both directions are flattened onto the horizontal plane. A planned point under 3
            // units away (squared 9) or a near-vertical nose gives no usable heading, so the plan
            // is returned.
            Vector3 toPlanned = Vector3.ProjectOnPlane(planned - Center,
                Vector3.up);
            Vector3 forward = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (toPlanned.sqrMagnitude < 9f || forward.sqrMagnitude < 0.01f)
                return planned;

            // The expected path blends 60% toward the plan from the current heading, then places
            // this fighter speed × 0.9 ahead along it. Enemies are judged against that future
            // point, not against the current position.
            Vector3 plannedDir = Vector3.Lerp(forward.normalized,
                toPlanned.normalized, 0.6f).normalized;
            Vector3 projected = Center + plannedDir * (speed * 0.9f);

            // Despite its name, this counts nearby opposing fighters that are not dive bombers and
            // lie within 140 units, the current target included. The caution needs at least two of
            // them.
            int teammateCount = 0;
            MelsavelFighterAI firingThreat = null;
            float firingScore = float.NegativeInfinity;
            foreach (MelsavelFighterAI other in Fighters) {
                if (other == null || !other.Alive || other.IsDiveBomber ||
                    other.unit.Team == unit.Team)
                    continue;
                float otherDistance = Vector3.Distance(other.Center, Center);
                if (otherDistance > 140f) continue;
                teammateCount++;
                // The current target and enemies nearer than 18 or farther than 105 units still
                // count toward the total, but they are not scored as firing threats.
                if (other == target || otherDistance < 18f ||
                    otherDistance > 105f)
                    continue;

                // Each enemy is also projected speed × 0.9 along its own nose. The gap between the
                // two projected points must be 7 to 53 units.
                Vector3 otherProjected = other.Center + other.Forward * other.speed * 0.9f;
                Vector3 toTargetNow = projected - otherProjected;
                float distanceToTargetNow = toTargetNow.magnitude;
                if (distanceToTargetNow < 7f || distanceToTargetNow > 53f)
                    continue;

                // aim is the cosine between the enemy's nose and the line to this fighter's
                // projected point. An enemy that has selected this fighter passes with the looser
                // 0.76 limit, others need 0.89.
                float aim = Vector3.Dot(other.Forward,
                    toTargetNow / distanceToTargetNow);
                // Prevent the defensive correction from rotating into the
                // second fighter's active firing solution.
                float requiredAim = other.target == this ? 0.76f : 0.89f;
                if (aim < requiredAim) continue;

                // Worked score: aim 0.9 at 20 units from an enemy that has selected this fighter
                // gives 49.5 - 5.4 + 12 = 56.1. The highest score decides which lane to avoid.
                float lineThreat = aim * 55f - distanceToTargetNow * 0.27f +
                    (other.target == this ? 12f : 0f);
                if (lineThreat > firingScore) {
                    firingScore = lineThreat;
                    firingThreat = other;
                }
            }
            if (teammateCount < 2 || firingThreat == null)
                return planned;

            // side is horizontal and perpendicular to the threat's flattened heading. It is near
            // zero when that enemy points straight up or down, and then the plan is kept.
            Vector3 side = Vector3.Cross(Vector3.up,
                Vector3.ProjectOnPlane(firingThreat.Forward, Vector3.up));
            if (side.sqrMagnitude < 0.01f) return planned;
            side.Normalize();
            // The sign picks the side of the threat's lane this fighter already occupies, so the
            // offset moves it farther from the lane rather than across it.
            float sign = Vector3.Dot(Center - firingThreat.Center, side) >= 0f
                ? 1f
                : -1f;
            // Example: forward (0,0,1), side (1,0,0) and sign +1 give (0.66,0,0.75) normalized,
            // roughly a 41 degree bend from the current heading. Only the direction changes, not
            // the turn rate.
            spitfireTurnCautionHeading = (forward.normalized * 0.75f + side *
                (sign * 0.66f)).normalized;
            // The window lasts 0.65 seconds, and the next caution cannot start until 4.6 seconds
            // from now, which limits how often the pursuit is disturbed.
            spitfireTurnCautionUntil = Time.time + 0.65f;
            spitfireTurnCautionReadyAt = Time.time + 4.6f;
            // Logging is gated by the verbose flag and throttled to once every 4 seconds.
            if (MelsavelDiagnostics.Verbose && Time.time >= spitfireTurnCautionNextLog) {
                spitfireTurnCautionNextLog = Time.time + 4f;
                Debug.Log("[MelsavelSpitfire v93.12.9] THREAT-AWARE TURN: brief offset from second fighter firing lane; no extra turn rate.");
            }
            // Returns the same kind of point as the open-window branch above, so the first frame
            // and later frames of a caution steer alike.
            return Center + spitfireTurnCautionHeading * 85f;
        }
        /// <summary>
        /// Redirects a Spitfire to an enemy pressing a nearby allied Spitfire,
        /// but only while this fighter is neither defending nor firing.
        /// </summary>
        private void ConsiderSpitfireWingmanSupport(ref MelsavelFighterAI best) {
            // best is only overwritten when an existing rescue is kept or a new one is committed.
            // Every other path, including the protected-offense return, leaves the caller's choice
            // and the support state alone.
            if (!IsSpitfire) return;
            // Never abandon a committed fire lane for a speculative rescue.
            if (SpitfireOffenseProtected && !SpitfireRearEmergency() &&
                !SpitfireIncomingEmergency())
                return;

            // defending is true during an immediate rear threat, during a jink, or during an
            // incoming threat with risk of at least 0.72. It both drops an existing rescue and
            // blocks a new search.
            bool defending = SpitfireHasImmediateRearThreat() ||
                             Time.time < spitfireJinkUntil ||
                             (SpitfireHasIncomingThreat() &&
                              spitfireIncomingRisk >= 0.72f);
            // An active rescue is checked again on every call. An unsafe approach (risk of at
            // least 0.74 with no shot) must last 0.26 seconds before it aborts.
            // spitfireSupportUnsafeSince uses 0 as its unset value and is cleared as soon as the
            // approach is safe again.
            if (spitfireSupportTarget != null) {
                bool currentUnsafe = SpitfireRescueApproachRisk(spitfireSupportTarget) >= 0.74f &&
                    !HasFighterShot();
                if (currentUnsafe) {
                    if (spitfireSupportUnsafeSince <= 0f) spitfireSupportUnsafeSince = Time.time;
                } else {
                    spitfireSupportUnsafeSince = 0f;
                }
                bool rescueApproachUnsafe = currentUnsafe && Time.time - spitfireSupportUnsafeSince >= 0.26f;
                // The rescue is kept while its 3.6 second window is open, the enemy is alive and
                // opposing, the ally is alive and on this team, and the enemy is within 230 units.
                if (!defending && !rescueApproachUnsafe && Time.time < spitfireSupportUntil &&
                    spitfireSupportTarget.Alive &&
                    spitfireSupportTarget.unit.Team != unit.Team &&
                    spitfireSupportAlly != null && spitfireSupportAlly.Alive &&
                    spitfireSupportAlly.unit.Team == unit.Team &&
                    (spitfireSupportTarget.Center - Center).sqrMagnitude <
                    230f * 230f) {
                    best = spitfireSupportTarget;
                    return;
                }
                // An abort for approach risk pushes the next rescue out by at least 3.4 seconds,
                // but never shortens a later ready time that is already set.
                if (rescueApproachUnsafe) {
                    spitfireSupportReadyAt = Mathf.Max(spitfireSupportReadyAt,
                        Time.time + 3.4f);
                    if (MelsavelDiagnostics.Verbose && Time.time >= spitfireSupportNextLog) {
                        spitfireSupportNextLog = Time.time + 3f;
                        Debug.Log("[MelsavelSpitfire v93.12.9] RESCUE ABORT: Bf 109 turning toward rescuer; reassessing position.");
                    }
                }
                // Every path that does not keep the rescue clears it before a new search.
                ClearSpitfireSupport();
            }
            // While defending, cooling down or holding a shot, any pending candidate pair is
            // dropped, so the 0.35 second wait starts over afterwards.
            if (defending || Time.time < spitfireSupportReadyAt || HasFighterShot()) {
                spitfireRescueCandidate = null;
                spitfireRescueAllyCandidate = null;
                return;
            }

            MelsavelFighterAI bestTarget = null, bestAlly = null;
            float bestScore = float.NegativeInfinity;
            // Allies are other live Spitfires on this team within 180 units. An ally claimed by a
            // different live supporter whose claim has not expired is skipped, so two rescuers do
            // not converge on the same ally, while this fighter may claim its own again.
            foreach (MelsavelFighterAI ally in Fighters) {
                if (ally == null || ally == this || !ally.Alive || !ally.IsSpitfire ||
                    ally.unit.Team != unit.Team ||
                    (ally.Center - Center).sqrMagnitude > 180f * 180f ||
                    (ally.spitfireSupporter != null && ally.spitfireSupporter.Alive &&
                     Time.time < ally.spitfireSupportedUntil &&
                     ally.spitfireSupporter != this))
                    continue;

                foreach (MelsavelFighterAI enemy in Fighters) {
                    // SpitfireRescuePressure both filters the enemy for this ally and supplies the
                    // pressure term. Only enemies 20 to 190 units away and not well behind
                    // (forwardness at least -0.22) are scored.
                    if (!SpitfireRescuePressure(enemy, ally, out float pressure)) continue;

                    Vector3 toEnemy = enemy.Center - Center;
                    float range = toEnemy.magnitude;
                    if (range < 20f || range > 190f) continue;
                    float forwardness = Vector3.Dot(Forward, toEnemy / range);
                    if (forwardness < -0.22f) continue;
                    float approachRisk = SpitfireRescueApproachRisk(enemy);
                    // The 0.70 entry limit is below the 0.74 abort threshold, so a freshly chosen
                    // rescue has some margin before it starts the abort timer.
                    if (approachRisk >= 0.70f) continue;

                    // Example: forwardness 0.5 at 100 units with risk 0.3 gives pressure + 21 - 24
                    // - 9.6, that is, pressure - 12.6.
                    float score = pressure + forwardness * 42f - range * 0.24f -
                        approachRisk * 32f;
                    if (score > bestScore) {
                        bestScore = score;
                        bestTarget = enemy;
                        bestAlly = ally;
                    }
                }
            }

            // No candidate, or a candidate that is already the current target, needs no diversion,
            // so the pending pair is cleared.
            if (bestTarget == null || bestTarget == target) {
                spitfireRescueCandidate = null;
                spitfireRescueAllyCandidate = null;
                return;
            }

            // A candidate pair must stay unchanged for 0.35 seconds before
            // commitment. Any change of enemy or ally restarts that wait.
            if (spitfireRescueCandidate != bestTarget ||
                spitfireRescueAllyCandidate != bestAlly) {
                spitfireRescueCandidate = bestTarget;
                spitfireRescueAllyCandidate = bestAlly;
                spitfireRescueCandidateSince = Time.time;
                return;
            }
            if (Time.time - spitfireRescueCandidateSince < 0.35f) return;

            // On commit, the rescue lasts 3.6 seconds and the next one cannot start for 7 seconds.
            // The ally records this fighter and the same end time as its supporter claim, which
            // other Spitfires read in their ally filter.
            spitfireRescueCandidate = null;
            spitfireRescueAllyCandidate = null;
            spitfireSupportTarget = bestTarget;
            spitfireSupportAlly = bestAlly;
            spitfireSupportUntil = Time.time + 3.6f;
            spitfireSupportReadyAt = Time.time + 7f;
            bestAlly.spitfireSupporter = this;
            bestAlly.spitfireSupportedUntil = spitfireSupportUntil;
            spitfireRescuesThisBattle++;
            best = bestTarget;
            if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelSpitfire v93.12.3] WINGMAN RESCUE #" + spitfireRescuesThisBattle +
                          ": covering threatened ally; target " +
                          bestTarget.GetInstanceID() + ", no stat buffs.");

        }

        /// <summary>
        /// The result depends only on the instance id, multiplied with wraparound by a fixed
        /// constant and reduced modulo 3, so a given fighter answers the same way on every call.
        /// </summary>
        private bool PrefersCriticalSmokeTargets() {
            // Deterministic personality split: roughly one third of fighters
            // prioritize lowest-health aircraft rather than costly raking of a
            // healthy aircraft.
            return ((uint)(GetInstanceID() * unchecked((int)0x9E3779B1)) % 3u == 0u);
        }

        /// <summary>
        /// Team targeting for a Spitfire when at least three Spitfires, counting itself, and two
        /// enemies that are not dive bombers are within 260 units; otherwise the ordinary choice is
        /// returned. spitfireTeamCoordinationActive is reset on entry and set only once those
        /// counts are met, even when the current target is then simply kept.
        /// </summary>
        private MelsavelFighterAI SpitfireChooseTeamTarget(
            MelsavelFighterAI ordinaryBest) {
            spitfireTeamCoordinationActive = false;
            if (!IsSpitfire || unit == null) return ordinaryBest;

            int teammates = 1;
            int enemies = 0;
            foreach (MelsavelFighterAI other in Fighters) {
                if (other == null || other == this || !other.Alive ||
                    other.unit == null ||
                    (other.Center - Center).sqrMagnitude > 260f * 260f)
                    continue;
                if (other.unit.Team == unit.Team) {
                    if (other.IsSpitfire) teammates++;
                } else if (!other.IsDiveBomber) {
                    enemies++;
                }
            }
            if (teammates < 3 || enemies < 2) return ordinaryBest;

            spitfireTeamCoordinationActive = true;
            bool preferCritical = PrefersCriticalSmokeTargets();

            // A committed attack retains continuity for a moment. The
            // coordinator may still change lead points, but it does not cause
            // four Spitfires to abandon one attack and rotate every fraction of
            // a second (which can prevent any of them from closing a gun solution).
            if (target != null && target.Alive && target.unit != null &&
                target.unit.Team != unit.Team && SpitfireOffenseProtected &&
                (target.Center - Center).sqrMagnitude < 205f * 205f) {
                return target;
            }

            MelsavelFighterAI best = null;
            float bestScore = float.NegativeInfinity, currentTargetScore = float.NegativeInfinity;
            foreach (MelsavelFighterAI enemy in Fighters) {
                if (enemy == null || enemy == this || !enemy.Alive ||
                    enemy.unit == null || enemy.unit.Team == unit.Team ||
                    enemy.IsDiveBomber)
                    continue;

                Vector3 toward = enemy.Center - Center;
                float sqr = toward.sqrMagnitude;
                if (sqr > 260f * 260f || sqr < 0.01f) continue;
                float distance = Mathf.Sqrt(sqr);
                float facing = Vector3.Dot(Forward, toward / distance);

                // Base score example: an enemy 100 units away dead ahead scores 130 - 34 +
                // 14.
                float score = 130f - distance * 0.34f +
                    facing * 14f;

                int lineTeammates = 0;
                foreach (MelsavelFighterAI other in Fighters) {
                    if (other == null || other == this || !other.Alive ||
                        !other.IsSpitfire || other.unit == null ||
                        other.unit.Team != unit.Team || other.target != enemy)
                        continue;
                    if ((other.Center - enemy.Center).sqrMagnitude <
                        225f * 225f) {
                        lineTeammates++;
                    }
                }
                // Each other Spitfire already targeting this enemy from within 225 units subtracts
                // 24, with at most three counted. This spreads the team
                // across enemies.
                score -= Mathf.Min(3, lineTeammates) * 24f;
                // The critical-damage bonus of 24 applies only to fighters whose hash split
                // prefers such targets. It also needs an enemy with at most one other Spitfire on
                // it, under 195 units away, and not far behind.
                if (preferCritical &&
                    enemy.damageStage == AircraftDamageStage.Critical &&
                    lineTeammates <= 1 && distance < 195f && facing > -0.2f)
                    score += 24f;
                // A bonus of 17 goes to an enemy that has selected another live Spitfire of this
                // team within 125 units of it, drawing help toward a pressed teammate.
                MelsavelFighterAI enemyThreat = enemy.target;
                if (enemyThreat != null && enemyThreat.Alive &&
                    enemyThreat.IsSpitfire && enemyThreat.unit != null &&
                    enemyThreat.unit.Team == unit.Team && enemyThreat != this &&
                    (enemy.Center - enemyThreat.Center).sqrMagnitude <
                        125f * 125f) {
                    score += 17f;
                }
                // The current target gets +27, and its final score is recorded for the hysteresis
                // check below. As the current target, an enemy 100 units dead ahead scores 110 +
                // 27 = 137.
                if (enemy == target) score += 27f;
                if (enemy == target) currentTargetScore = score;
                if (score > bestScore) { bestScore = score; best = enemy; }
            }

            if (best == null) return ordinaryBest;

            // The dynamic coordinator can evaluate two valid lead points whose
            // heuristic scores differ by a frame. Changing every time creates
            // target chatter similar to an A-B-A-B decision oscillation.
            if (target != null && target.Alive && target.unit != null &&
                target.unit.Team != unit.Team && currentTargetScore >
                    float.NegativeInfinity &&
                (Time.time < spitfireTeamRetargetReadyAt ||
                 bestScore - currentTargetScore < 20f)) {
                return target;
            }
            return best;
        }

        /// <summary>
        /// Lets a German fighter switch to an enemy attacking a nearby German fighter of the other
        /// type, when that rates well on facing and range. Spitfires, dive bombers, and fighters in
        /// cooldown or holding a shot keep the ordinary target.
        /// </summary>
        private MelsavelFighterAI GermanChooseSupportTarget(
            MelsavelFighterAI ordinary) {
            if (unit == null || IsSpitfire || IsDiveBomber ||
                Time.time < germanSupportReadyAt || HasFighterShot())
                return ordinary;

            // A Fw 190 that is paired, rescuing or outside its attack phases
            // keeps its current assignment.
            if (IsFw190) {
                if (fwPartner != null || Time.time < fwRescueUntil ||
                    (fwPhase != FwPhase.Attack && fwPhase != FwPhase.Reposition))
                    return ordinary;
            }

            // Delay valid over-support while an ordinary Bf 109 is still
            // finishing its combat turn. The fallback is only deferred, never
            // denied, so section coverage still engages after the maneuver.
            if (!IsFw190 && FacingSpitfire) {
                if (Time.time < bfAttackCommitUntil ||
                    spitfireResponse != SpitfireResponse.Engage)
                    return ordinary;
            }
            // A close current target is kept; a Fw 190 keeps it only while it
            // is ahead.
            if (target != null && target.Alive) {
                if ((target.Center - Center).sqrMagnitude < 125f * 125f) {
                    if (!IsFw190) return ordinary;
                    Vector3 toPrimary = target.Center - Center;
                    if (toPrimary.sqrMagnitude > 1f &&
                        Vector3.Dot(Forward, toPrimary.normalized) > 0.62f)
                        return ordinary;
                }
            }

            // Baseline distance: economy/Spitfire reassignment only.
            float ordinaryDistSqr = ordinary != null && ordinary.Alive
                ? (ordinary.Center - Center).sqrMagnitude
                : float.MaxValue;

            MelsavelFighterAI best = null;
            // Initialize to float.MinValue, NOT 0. v88.8 left this at "0",
            // which aborted an over-support expression whenever its best scored
            // candidate was negative -- i.e. whenever the fighter was already
            // roughly abreast and relatively motionless, which is exactly the
            // state many 190s reached after a target change. The gun-line geometry
            // is unchanged; only the threshold is.
            float bestScore = float.MinValue;

            // Supporters are live German fighters within 210 units whose IsFw190 flag differs from
            // this one's, so each type only backs up the other.
            foreach (MelsavelFighterAI supporter in Fighters) {
                if (supporter == null || supporter == this ||
                    !supporter.Alive || supporter.unit == null ||
                    supporter.IsDiveBomber || supporter.IsSpitfire ||
                    supporter.IsFw190 == IsFw190 ||
                    supporter.unit.Team != unit.Team)
                    continue;
                if ((supporter.Center - Center).sqrMagnitude > 210f * 210f)
                    continue;

                MelsavelFighterAI contested = supporter.target;
                if (contested == null || !contested.Alive ||
                    contested.unit == null ||
                    contested.unit.Team == unit.Team ||
                    contested.IsDiveBomber)
                    continue;

                // Only targets within the supporter's engagement range.
                if ((contested.Center - supporter.Center).sqrMagnitude > 135f * 135f)
                    continue;

                // The contested enemy must be 25 to 205 units away, and its squared distance may
                // be at most 1.6 times the ordinary choice's, which is about 1.26 times its
                // distance.
                Vector3 toEnemy = contested.Center - Center;
                float distSqr = toEnemy.sqrMagnitude;
                if (distSqr < 25f * 25f || distSqr > 205f * 205f ||
                    // Economy reassignments cannot exceed the native
                    // Stuka lead-pursuit reassignment envelope.
                    distSqr > ordinaryDistSqr * 1.6f)
                    continue;

                float facing = Vector3.Dot(Forward, toEnemy /
                    Mathf.Sqrt(distSqr));
                // A Fw 190 needs the enemy well ahead (cosine at least 0.62), while other types
                // accept anything not clearly behind (at least -0.25).
                if (IsFw190) {
                    if (facing < 0.62f) continue;
                } else {
                    if (facing < -0.25f) continue;
                }
                // A Bf 109 only joins when the contested enemy is aiming at
                // its partner.
                bool partnerGunSolution = contested.target == supporter &&
                    (contested.Center - supporter.Center).sqrMagnitude <
                        115f * 115f;
                if (!IsFw190 && !partnerGunSolution) continue;

                // Skip an enemy already engaged by two German fighters.
                int supporters = 0;
                // Counting stops at two. This fighter is excluded, so an enemy already targeted by
                // two other German fighters is skipped.
                foreach (MelsavelFighterAI other in Fighters) {
                    if (other == null || other == this || !other.Alive ||
                        other.unit == null || other.unit.Team != unit.Team ||
                        other.IsDiveBomber || other.IsSpitfire ||
                        other.target != contested)
                        continue;
                    if (++supporters >= 2) break;
                }
                if (supporters >= 2) continue;

                // Example: facing 0.8 at 100 units with the partner under fire scores 32 - 25 + 26
                // = 33. Since bestScore starts at float.MinValue, any finite score is accepted,
                // and a null best falls back to ordinary.
                float score = facing * 40f -
                              Mathf.Sqrt(distSqr) * 0.25f +
                              (partnerGunSolution ? 26f : 0f);
                if (score > bestScore) {
                    bestScore = score;
                    best = contested;
                }
            }

            return best != null ? best : ordinary;
        }

        /// <summary>
        /// Group target choice for German fighters when at least three German fighters that are not
        /// Spitfires, counting this one, and two enemy fighters that are not dive bombers are
        /// within 260 units. The same gating as support targeting applies first. A Fw 190 also
        /// holds its target mid-pass, under rear threat, or with a defended target ahead within 165
        /// units.
        /// </summary>
        private MelsavelFighterAI GermanChooseGroupTarget(
            MelsavelFighterAI ordinary) {
            if (unit == null || IsSpitfire || IsDiveBomber ||
                Time.time < germanSupportReadyAt || HasFighterShot())
                return ordinary;

            // A Fw 190 keeps its target while repositioning briefly, while
            // paired, rescuing, mid-pass or threatened from behind, and while a
            // defended target is ahead of it.
            if (IsFw190) {
                // A Fw 190 that entered Reposition less than 1.4 seconds ago and has a live target
                // keeps it, so a fresh reposition is not cut short.
                if (fwPhase == FwPhase.Reposition &&
                    Time.time - fwPhaseStarted < 1.4f && target != null && target.Alive)
                    return ordinary;
                if (fwPartner != null || Time.time < fwRescueUntil ||
                    (fwPhase != FwPhase.Attack && fwPhase != FwPhase.Reposition) ||
                    (fwPhase == FwPhase.Attack && fwPassShots > 0) || FwHasRearThreat())
                    return ordinary;
                if (target != null && target.Alive && target.unit != null &&
                    target.unit.Team != unit.Team) {
                    Vector3 toDefended = target.Center - Center;
                    float sqrToDefended = toDefended.sqrMagnitude;
                    if (sqrToDefended > 1f && sqrToDefended < 165f * 165f &&
                        Vector3.Dot(Forward,
                        toDefended / Mathf.Sqrt(sqrToDefended)) > 0.65f)
                        return ordinary;
                }
            } else if (FacingSpitfire) {
                // Other German fighters facing Spitfires keep their target during attack
                // commitment, during post-loop agility, or under any response other than Engage.
                if (Time.time < bfAttackCommitUntil ||
                    Time.time < bfPostLoopAgilityUntil ||
                    spitfireResponse != SpitfireResponse.Engage)
                    return ordinary;
            }

            // Group targeting needs at least three German fighters against two
            // enemy fighters nearby.
            int alliedFighters = 1, enemyFighters = 0;
            foreach (MelsavelFighterAI other in Fighters) {
                if (other == null || other == this || !other.Alive ||
                    other.unit == null || other.IsDiveBomber ||
                    (other.Center - Center).sqrMagnitude > 260f * 260f)
                    continue;
                if (other.unit.Team == unit.Team) {
                    if (!other.IsSpitfire) alliedFighters++;
                } else {
                    enemyFighters++;
                }
            }
            if (alliedFighters < 3 || enemyFighters < 2) return ordinary;

            bool preferCritical = PrefersCriticalSmokeTargets();
            MelsavelFighterAI best = null;
            float bestScore = float.NegativeInfinity, currentScore = float.NegativeInfinity;

            foreach (MelsavelFighterAI enemy in Fighters) {
                if (enemy == null || !enemy.Alive || enemy.unit == null ||
                    enemy.unit.Team == unit.Team || enemy.IsDiveBomber)
                    continue;
                Vector3 toEnemy = enemy.Center - Center;
                float distSqr = toEnemy.sqrMagnitude;
                if (distSqr < 1f || distSqr > 260f * 260f) continue;
                float distance = Mathf.Sqrt(distSqr);
                float facing = Vector3.Dot(Forward, toEnemy / distance);
                // A Fw 190 only switches to an enemy well ahead of it.
                if (IsFw190 && enemy != target && facing < 0.48f) continue;

                // Same base as the Spitfire coordinator: 130 minus 0.34 per unit plus 14 × facing.
                // A Fw 190 adds another 12 × facing.
                float score = 130f - distance * 0.34f + facing * 14f;
                if (IsFw190) {
                    // Prefer targets ahead and below. Y is vertical in
                    // this world.
                    score += facing * 12f;
                    // verticalBelow is how far this fighter is above the enemy. Example: 40 units
                    // above adds min(10, 6) = 6, and the bonus caps at 10 from about 67 units. An
                    // enemy more than 35 units above costs 8.
                    float verticalBelow = Center.y - enemy.Center.y;
                    if (verticalBelow > 8f) {
                        score += Mathf.Min(10f, verticalBelow * 0.15f);
                    } else if (verticalBelow < -35f) {
                        score -= 8f;
                    }
                }

                // Penalize enemies already under several German gun lines.
                int lineSupporters = 0;
                // Track a possible Fw 190 pair opening and whether the enemy is
                // aiming at a German fighter.
                bool opening190Pair = false, oppositeFighterLies = false;
                // One pass over German fighters gathers two facts per enemy. The first is how many
                // other German fighters within 225 units of it have it as their target. The second
                // is whether the enemy targets one of them from 12 to 125 units away with its nose
                // on it (cosine above 0.68).
                foreach (MelsavelFighterAI other in Fighters) {
                    if (other == null || other == this || !other.Alive ||
                        other.unit == null || other.IsDiveBomber ||
                        other.IsSpitfire || other.unit.Team != unit.Team)
                        continue;
                    Vector3 enemyToOther = other.Center - enemy.Center;
                    float otherSqr = enemyToOther.sqrMagnitude;
                    if (other.target == enemy && otherSqr < 225f * 225f) {
                        lineSupporters++;
                        // A pair opening needs this fighter and the other Fw 190 both unpaired and
                        // past both pair timers. The other must also be past its rescue timer and
                        // not recovering. Both must be in Attack or Reposition, within 220 units
                        // of each other, with the enemy ahead of this fighter.
                        if (IsFw190 && other.IsFw190 && fwPartner == null &&
                            other.fwPartner == null && Time.time >= fwPairReadyAt &&
                            Time.time >= other.fwPairReadyAt && Time.time >= other.fwRescueUntil &&
                            !other.fwRecoveryRollActive &&
                            (fwPhase == FwPhase.Attack || fwPhase == FwPhase.Reposition) &&
                            (other.fwPhase == FwPhase.Attack || other.fwPhase == FwPhase.Reposition) &&
                            (other.Center - Center).sqrMagnitude < 220f * 220f && facing > 0.48f)
                            opening190Pair = true;
                    }
                    if (enemy.target == other && otherSqr > 12f * 12f &&
                        otherSqr < 125f * 125f &&
                        Vector3.Dot(enemy.Forward, enemyToOther /
                        Mathf.Sqrt(otherSqr)) > 0.68f)
                        oppositeFighterLies = true;
                }
                // Each existing supporter costs 20 for a Fw 190, or 22 otherwise, capped at three.
                // The +26 pair bonus applies only when that one supporter is the pairing Fw 190,
                // turning a crowding penalty into a pair.
                score -= Mathf.Min(3, lineSupporters) *
                    (IsFw190 ? 20f : 22f);
                if (opening190Pair && lineSupporters == 1) score += 26f;
                if (preferCritical &&
                    enemy.damageStage == AircraftDamageStage.Critical &&
                    lineSupporters <= 1 && distance < 195f &&
                    facing > (IsFw190 ? 0.48f : -0.2f)) {
                    score += 24f;
                }
                // An enemy aiming at a German fighter gets +18 for a Fw 190, or +29 otherwise. The
                // current target gets +27 and the ordinary choice +8, and both are included in
                // currentScore when they coincide.
                if (oppositeFighterLies) score += IsFw190 ? 18f : 29f;
                if (enemy == target) score += 27f;
                if (enemy == ordinary) score += 8f;
                if (enemy == target) currentScore = score;
                if (score > bestScore) { bestScore = score; best = enemy; }
            }

            if (best == null) return ordinary;
            // Unlike the Spitfire coordinator, there is no timer here: the current target is kept
            // whenever it was scored and the best leads it by less than 20.
            if (target != null && target.Alive && target.unit != null &&
                target.unit.Team != unit.Team &&
                currentScore > float.NegativeInfinity && bestScore - currentScore < 20f)
                return target;
            return best;
        }
        /// <summary>
        /// Finds the enemy Bf109-looking fighter best placed on this Yak's tail. forWeave widens
        /// the range to 89 units and the behind cone, and drops the need for the enemy to have been
        /// seen in a group fight.
        /// </summary>
        private MelsavelFighterAI YakFindTailThreat297(bool forWeave = false) {
            MelsavelFighterAI threat = null;
            float best = 0f;
            foreach (MelsavelFighterAI other in Fighters) {
                if (!IsLiveFighter295(other) || other.unit.Team == unit.Team ||
                    !other.IsBf109Visual186 || !(forWeave || other.bfGroupFightSeen235)) continue;

                // toYak points from the enemy to this Yak, and an aim of at least 0.88 means the
                // enemy's nose is on it. toFormation is the cosine between this Yak's nose and the
                // enemy, and it must show the enemy beside or behind (at most 0.12, or -0.18 when
                // weaving).
                Vector3 toYak = Center - other.Center;
                float distance = toYak.magnitude;
                if (distance < 8f || distance > (forWeave ? 89f : 75f)) continue;
                Vector3 behind = toYak / distance;
                float aim = Vector3.Dot(other.Forward, behind);
                if (aim < 0.88f) continue;
                float toFormation = Vector3.Dot(Forward, -behind);
                if (toFormation > (forWeave ? -0.18f : 0.12f)) continue;
                // A threat whose guns cannot reach still counts when it has
                // selected this Yak and is close.
                if (!CanDuelGunReach237(toYak, other.Forward)) {
                    // An enemy whose guns cannot reach still counts if it has selected this Yak
                    // and is within 56 units (weaving) or 48.
                    if (other.target != this ||
                        distance > (forWeave ? 56f : 48f)) continue;
                }
                // When weaving, a distant threat that is falling away quickly
                // is ignored.
                if (forWeave && distance > 38f && Vector3.Dot(AircraftVelocity - other.AircraftVelocity, -behind) < -9f) continue;

                // Example: toFormation -0.5, aim 0.95, 40 units, already the tracked threat: 21 +
                // 15.2 - 9.6 + 5 = 31.6. best starts at 0, so only positive values count, and the
                // +5 keeps the current threat from flickering.
                float value = (1f - toFormation) * 14f + aim * 16f -
                    distance * 0.24f + (other == yakTailThreat297 ? 5f : 0f);
                // ClearShot is only called for a value that would win. It checks the line from 4.7
                // units ahead of the enemy's nose to this Yak.
                if (value <= best || !ClearShot(other.Center + other.Forward * 4.7f,
                    Center, other.unit, unit)) continue;
                best = value;
                threat = other;
            }
            return threat;
        }
        /// <summary>
        /// Protects the Yak's attack at once if a shot is available. Otherwise the target must be
        /// 15 to 75 units away, ahead of this Yak (cosine 0.78) and flying roughly away from it
        /// (0.25). Its lead point, offset by 0.24 times the relative velocity, must be at least 14
        /// units off (squared 196), within cosine 0.82 of the nose, and have a clear shot.
        /// </summary>
        private bool YakProtectAttack297() {
            if (!IsLiveFighter295(target)) return false;
            if (HasFighterShot()) return true;
            Vector3 toward = target.Center - Center;
            float distance = toward.magnitude;
            if (distance < 15f || distance > 75f) return false;
            Vector3 direction = toward / distance;
            if (Vector3.Dot(Forward, direction) < 0.78f ||
                Vector3.Dot(target.Forward, direction) < 0.25f) return false;
            Vector3 intercept = toward + (target.AircraftVelocity - AircraftVelocity) * 0.24f;
            return intercept.sqrMagnitude >= 196f &&
                Vector3.Dot(Forward, intercept.normalized) >= 0.82f &&
                ClearShot(Center + Forward * 4.7f, target.Center, unit, target.unit);
        }

        /// <summary>
        /// Clears both the sampling state and the shot window, so a new or invalid target starts
        /// with no carried-over window.
        /// </summary>
        private void ResetYakObservation323() {
            yakObservationTarget323 = null;
            yakObservedPosition323 = Vector3.zero;
            yakNextObservation323 = 0f;
            yakShotWindowTarget318 = null;
            yakShotWindowUntil318 = 0f;
        }

        /// <summary>
        /// Returns true while a shot window opened by a recent sample is still open for the same
        /// target.
        /// </summary>
        private bool YakGroupShotWindow318() {
            // Observes targets that are already in a group fight. During
            // the observed shot window the caller may hold the attack.
            if (!IsYak3 || !IsLiveFighter295(target) ||
                !target.IsBf109Visual186 || !target.bfGroupFightSeen235 ||
                target.unit == null || unit == null || target.unit.Team == unit.Team) {
                ResetYakObservation323();
                return false;
            }
            // Switching target resets all state before recording the new one.
            if (yakObservationTarget323 != target) {
                ResetYakObservation323();
                yakObservationTarget323 = target;
            }

            float now = Time.time;
            float distance = (target.Center - Center).magnitude;
            // Outside 12 to 110 units, the window is closed and the next call in range samples at
            // once.
            if (distance < 12f || distance > 110f) {
                yakShotWindowTarget318 = null;
                yakShotWindowUntil318 = 0f;
                yakNextObservation323 = 0f;
                return false;
            }

            // Samples run at most every 0.18 seconds. A sample with the target within cosine 0.73
            // of the nose, or with a shot available, opens or extends a 0.65 second window, so the
            // window outlasts about three further samples.
            if (now >= yakNextObservation323) {
                yakNextObservation323 = now + 0.18f;
                yakObservedPosition323 = target.Center;
                Vector3 toTarget = yakObservedPosition323 - Center;
                float currentDistance = toTarget.magnitude;
                if (Vector3.Dot(Forward, toTarget / Mathf.Max(0.01f, currentDistance)) >= 0.73f ||
                    HasFighterShot()) {
                    yakShotWindowTarget318 = target;
                    yakShotWindowUntil318 = now + 0.65f;
                }
                // The state line is logged at most every 5 seconds per Yak.
                if (now >= yakObservationLog323) {
                    yakObservationLog323 = now + 5f;
                    Debug.Log("[MelsavelYakState-v323] sample yak=" + GetInstanceID() +
                        " target=" + target.GetInstanceID() + " committed=" +
                        (target == yakShotWindowTarget318 &&
                         now < yakShotWindowUntil318) +
                        " recovering=" + (now < yakReturnUntil318));
                }
            }
            return target == yakShotWindowTarget318 && now < yakShotWindowUntil318;
        }

        /// <summary>
        /// Decides whether a tail enemy should interrupt this Yak's attack. Despite its name, toYak
        /// points from this Yak to the tail, so a threatAim at or below -0.55 means the tail sits
        /// well behind the nose. closing is the rate at which the gap shrinks.
        /// </summary>
        private bool YakTailOverridesAttack298(MelsavelFighterAI tail) {
            float now = Time.time;
            Vector3 delta = tail != null ? tail.Center - Center : Vector3.zero;
            float distance = delta.magnitude;
            if (tail == null || distance < 0.1f || !CanDuelGunReach237(-delta, tail.Forward)) {
                yakTailCandidate298 = null;
                return false;
            }

            Vector3 toYak = delta / distance;
            float threatAim = Vector3.Dot(Forward, toYak);
            float closing = Vector3.Dot(AircraftVelocity - tail.AircraftVelocity, toYak);
            // Example: a tail 30 units away with threatAim -0.7 and closing 5 returns true at
            // once.
            if (distance <= 32f && threatAim <= -0.55f && closing >= 3f)
                return true; // a real close merge cannot wait.

            // Otherwise, the tail must have selected this Yak, be within 65 units, be behind (at
            // most -0.25), and not be falling back faster than 4.
            bool selectedTrail = tail.target == this && distance <= 65f && threatAim <= -0.25f &&
                closing > -4f;
            if (!selectedTrail) { yakTailCandidate298 = null; return false; }

            // Fast editor/native turnarounds can briefly rotate faster than our
            // guns can acquire. A short threat exposure preserves the attack property.
            if (tail != yakTailCandidate298) {
                yakTailCandidate298 = tail;
                yakTailCandidateAt298 = now;
            }
            // The same tail must stay the candidate for 0.40 seconds before it overrides. A
            // different tail restarts the timer, and losing the condition clears it.
            return now - yakTailCandidateAt298 >= 0.40f;
        }

    }
}
