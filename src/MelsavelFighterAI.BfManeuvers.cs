/*
 * Chooses steering points and runs the maneuver states for the fighter AI. SpitfireTailPoint can
 * start a short timed jink against a rear or incoming attacker; otherwise it leads the observed
 * contact or the target. The Begin and Try methods switch spitfireResponse among VerticalLoop,
 * Separate, Intercept, BreakTurn and Counterattack and set their timers. The Fly methods and the
 * point methods read that state on each step. UpdateBfThreat picks the worst attacker from behind
 * for the break logic, and TryFighterShot supplies the firing test that HasFighterShot uses to
 * hold off a jink while a shot is available.
 */
using System;
using BepInEx;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using HarmonyLib;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// The last observation is pushed forward by its velocity, but the age is capped at 0.34 s
        /// so an old sighting is not projected far. A negative age clamps to zero. For example, an
        /// observation 0.5 s old is extended by only 0.34 s of velocity.
        /// </summary>
        private Vector3 ObservedSpitfireContact236()
        {
            float age = Mathf.Clamp(Time.time - spitfireObservedAt, 0f, 0.34f);
            return spitfireObservedPosition + spitfireObservedVelocity * age;
        }

        /// <summary>
        /// Works in a fixed order. It may start a jink against a rear attacker, then a jink against
        /// an incoming one, and returns the jink point while either runs. Otherwise it returns the
        /// observed-duel point, the rescue point or the lead-pursuit point. The last two paths read
        /// target without a null check, so they need a target to be set.
        /// </summary>
        private Vector3 SpitfireTailPoint(bool observedDuel)
        {
            // The horizontal heading falls back to world forward when the nose is within about 6
            // degrees of vertical, because the planar length is then under 0.1.
            Vector3 fighterPlayerDir = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (fighterPlayerDir.sqrMagnitude < 0.01f) fighterPlayerDir = Vector3.forward;
            fighterPlayerDir.Normalize();
            MelsavelFighterAI defensiveThreat = SpitfireHasImmediateRearThreat() ? spitfireRearThreat : null;
            // A rear break needs the jink cooldown to have passed, and either the offense is not
            // protected or a rear emergency overrides that protection.
            if (defensiveThreat != null && Time.time >= spitfireJinkReadyAt && (!SpitfireOffenseProtected || SpitfireRearEmergency()))
            {
                Vector3 toDef = defensiveThreat.Center - Center;
                float dDist = toDef.magnitude;
                // The distance must be above 4 and below 76. The lower limit also keeps the later
                // division by dDist well away from zero.
                if (dDist > 4f && dDist < 76f)
                {
                    Vector3 dDir = toDef / dDist;
                    float myNose = Vector3.Dot(Forward, dDir);
                    float theirNose = Vector3.Dot(defensiveThreat.Forward, -dDir);
                    // myNose below -0.35 puts the attacker more than about 110 degrees off our
                    // nose. theirNose above 0.87 puts our position within about 30 degrees of the
                    // attacker's nose. The line between the two aircraft must also be clear.
                    if (myNose < -0.35f && theirNose > 0.87f && ClearShot(defensiveThreat.Center, Center, defensiveThreat.unit, unit))
                    {
                        spitfireJinkUntil = Time.time + (SpitfireRearEmergency() ? 0.82f : 0.62f);
                        // After a rear break, suppress further rear breaks for 6.25s so the
                        // offensive sequence can finish.
                        spitfireJinkReadyAt = Time.time + 6.25f;
                        // Cross(up, heading) is the right-hand horizontal axis. A threat on the
                        // right gives sign -1, and the 62-degree yaw later turns the aircraft to
                        // the left, away from it. When the threat is nearly centred (within 0.12),
                        // the instance-ID parity picks the side so it does not flicker from step
                        // to step.
                        Vector3 turnAxis = Vector3.Cross(Vector3.up, fighterPlayerDir).normalized;
                        float preference = Vector3.Dot(turnAxis, dDir);
                        spitfireJinkSign = Mathf.Abs(preference) > 0.12f ? (preference > 0f ? -1f : 1f) : ((GetInstanceID() & 1) == 0 ? 1f : -1f);
                        if (MelsavelDiagnostics.Verbose)
                            Debug.Log("[MelsavelSpitfire081] Brief evasive turn against confirmed rear attacker, even when chasing a different target.");
                    }
                }
            }
            // An incoming-threat jink needs four things: no jink running, the cooldown passed, a
            // risk of at least 0.69, and no current firing solution. The last keeps the AI from
            // giving up a shot it already has.
            if (Time.time >= spitfireJinkUntil && Time.time >= spitfireJinkReadyAt && SpitfireHasIncomingThreat() && spitfireIncomingRisk >= 0.69f && !HasFighterShot())
            {
                if (!SpitfireOffenseProtected || SpitfireIncomingEmergency())
                {
                    MelsavelFighterAI incoming = spitfireIncomingThreat; Vector3 toThreat = incoming.Center - Center;
                    if (toThreat.sqrMagnitude > 16f)
                    {
                        Vector3 threatDir = toThreat.normalized; float myNose = Vector3.Dot(Forward, threatDir);
                        // An incoming fighter that is our own live target and sits within about 39
                        // degrees of our nose is treated as a head-on attack. It does not trigger
                        // a break unless there is an emergency.
                        bool chasedThreatAligned = target != null && target.Alive && target == incoming && myNose > 0.78f;
                        if (SpitfireIncomingEmergency() || (!chasedThreatAligned && !SpitfireOffenseProtected))
                        {
                        Vector3 turnAxis = Vector3.Cross(Vector3.up, fighterPlayerDir).normalized; float preference = Vector3.Dot(turnAxis, threatDir);
                        spitfireJinkSign = Mathf.Abs(preference) > 0.12f ? (preference > 0f ? -1f : 1f) : ((GetInstanceID() & 1) == 0 ? 1f : -1f);
                        spitfireJinkUntil = Time.time + (SpitfireIncomingEmergency() ? 0.76f : 0.6f);
                        // With two or more incoming threats the cooldown is shorter, 4.9 s instead
                        // of 5.8 s.
                        spitfireJinkReadyAt = Time.time + (spitfireIncomingCount >= 2 ? 4.9f : 5.8f);
                        if (MelsavelDiagnostics.Verbose)
                            Debug.Log("[MelsavelSpitfire v93.12.5] EARLY DEFENSIVE BREAK: incoming fighter predicted; resume offense after brief jink.");
                        }
                    }
                }
            }
            // The jink point lies 78 units out along the heading, yawed 62 degrees by
            // spitfireJinkSign. It is rebuilt from the current heading on every call, so the
            // aircraft keeps turning until spitfireJinkUntil.
            if (Time.time < spitfireJinkUntil)
            {
                Vector3 jinkDir = Quaternion.AngleAxis(62f * spitfireJinkSign, Vector3.up) * fighterPlayerDir;
                return Center + jinkDir * 78f;
            }
            if (observedDuel)
            {
                // With no observation yet, the aircraft simply holds its course by aiming 62 units
                // ahead.
                if (!spitfireHasObservation)
                {
                    return Center + Forward * 62f;
                }
                Vector3 fireOffset = ObservedSpitfireContact236() - Center; float fireDist = fireOffset.magnitude;
                // observedNose measures how far the contact's heading points back toward us. Below
                // -0.25 the contact is flying away from us.
                float observedNose = fireDist > 0.01f ? Vector3.Dot(spitfireObservedHeading, -fireOffset / fireDist) : 0f;
                // A receding contact gets a fixed 0.06 s lead. Otherwise the lead is range/160
                // clamped to 0.10–0.45 s: 48 units gives 0.3 s, and 100 units gives 0.625, which
                // clamps to 0.45.
                float lead = observedNose < -0.25f ? 0.06f : Mathf.Clamp(fireDist / 160f, 0.10f, 0.45f);
                Vector3 predicted = Center + fireOffset + spitfireObservedVelocity * lead;
                // For a contact that is not receding, the aim point is pulled back along its
                // heading by 30% of the range, clamped to 20–38 units. At 100 units that is 30
                // units behind, so the approach sits on its tail rather than in front of it.
                if (!(observedNose < -0.25f)) return predicted - spitfireObservedHeading * Mathf.Clamp(fireDist * 0.30f, 20f, 38f);
                return predicted;
            }
            // A support order for this same target takes priority while it lasts, unless the
            // offense is protected.
            if (spitfireSupportTarget == target && Time.time < spitfireSupportUntil && !SpitfireOffenseProtected) return SpitfireThreatAwarePursuitPoint(SpitfireSafeRescuePoint(target));
            Vector3 apexOffset = target.Center - Center; float range = apexOffset.magnitude;
            // When the target is flying away from us, only a short 0.06 s lead at its own speed is
            // used.
            if (range > 0.01f && Vector3.Dot(target.Forward, -apexOffset / range) < -0.25f) return SpitfireThreatAwarePursuitPoint(target.Center + target.Forward * target.speed * 0.06f);
            float hitTime = Mathf.Clamp(range / 160f, 0.10f, 0.45f);
            Vector3 predictedTorpedo = target.Center + target.Forward * target.speed * hitTime;
            // Otherwise the aim uses the same lead and tail offset as the observed branch, built
            // from the target's own heading and speed. At 80 units, 0.5 s clamps to 0.45 s, and
            // the aim point sits 24 units behind the predicted position.
            return SpitfireThreatAwarePursuitPoint(predictedTorpedo - target.Forward * Mathf.Clamp(range * 0.30f, 20f, 38f));
        }
        /// <summary>
        /// True only for an aircraft that is not a Spitfire, Yak3, Fw190 or dive bomber and whose
        /// live target is a Spitfire.
        /// </summary>
        private bool FacingSpitfire => !IsSpitfire && !IsYak3 && !IsFw190 && !IsDiveBomber && target != null && target.Alive && target.IsSpitfire;

        private bool FacingBfLoopOpponent193 => FacingSpitfire || BfYakArcadeMatch185;

        /// <summary>
        /// Scans Fighters for the enemy that most threatens us from behind within 150 units. It
        /// writes bfThreat, bfThreatRange and two aim flags. Everything is reset first, so the
        /// fields end cleared when no candidate qualifies.
        /// </summary>
        private void UpdateBfThreat()
        {
            bfThreat = null; bfThreatRange = float.PositiveInfinity;
            bfThreatHasAim = false; bfThreatApproachingAim = false;
            float best = 0f;
            foreach (MelsavelFighterAI other in Fighters)
            {
                // Own aircraft, dead aircraft, dive bombers and teammates are never counted as
                // threats.
                if (other == null || other == this || !other.Alive || other.IsDiveBomber || other.unit.Team == unit.Team) continue;
                Vector3 offset = other.Center - Center; float dist = offset.magnitude;
                if (dist < 0.10f || dist > 150f) continue;
                Vector3 direction = offset / dist;
                float myNose = Vector3.Dot(Forward, direction);
                Vector3 enemyToMe = -offset;
                float theirNose = Vector3.Dot(other.Forward, enemyToMe / dist);
                // relative is the enemy-to-us offset 0.55 s ahead, assuming both aircraft fly
                // straight at their current speeds. relNose then tests whether the enemy's nose
                // will point at us at that moment.
                Vector3 relative = enemyToMe + (Forward * speed - other.Forward * other.speed) * 0.55f;
                float relDist = relative.magnitude;
                float relNose = relDist > 0.10f ? Vector3.Dot(other.Forward, relative / relDist) : -1f;
                // An attacker counts as behind when it is more than about 81 degrees off our nose.
                bool attackerBehind = myNose < 0.15f;
                bool actualRear = attackerBehind && theirNose > 0.65f;
                // An approaching gun needs a good future alignment (above 0.83, within 125 units).
                // That alignment must also improve on the present one by 0.025, or the present one
                // must already exceed 0.83.
                bool approachingGun = attackerBehind && relDist < 125f && relNose > 0.83f && (relNose > theirNose + 0.025f || theirNose > 0.83f);
                if (!actualRear && !approachingGun) continue;
                // The score is the alignment above 0.60, or the future alignment above 0.76,
                // weighted by closeness from 1x at 150 units to 3x at 0. For example, theirNose
                // 0.9 at 75 units scores 0.3 × 2 = 0.6. Every qualifying case scores above 0, so
                // best starting at 0 keeps any such candidate.
                float score = Mathf.Max(theirNose - 0.60f, approachingGun ? relNose - 0.76f : 0f) * (1f + (150f - dist) / 75f);
                if (score <= best) continue;
                best = score; bfThreat = other; bfThreatRange = dist;
                // HasAim is set only when the present alignment meets the firing thresholds. A
                // merely predicted alignment is reported separately through
                // bfThreatApproachingAim.
                bfThreatHasAim = actualRear && theirNose >= NoseDotThreshold && dist < MaxFireDistance;
                bfThreatApproachingAim = approachingGun;
            }
        }

        /// <summary>
        /// Clears the target yaw-rate estimate that Bf109CurvedLeadPoint bends its lead with, and
        /// ends any fire-pass window.
        /// </summary>
        private void ResetBfAimTracking()
        {
            bfTargetYawRate = 0f;
            bfFirePassUntil = 0f;
        }

        /// <summary>
        /// Predicts the target's position seconds ahead along a turn. The horizontal heading is
        /// rotated by half the total turn at bfTargetYawRate, which is the average heading over a
        /// constant-rate turn, and the target then travels a straight chord at its speed. For
        /// example, 40 deg/s over 1 s gives a 20-degree rotation, and the turn is capped at ±55.
        /// Vertical motion is ignored, so the result stays at the target's current height.
        /// </summary>
        private Vector3 Bf109CurvedLeadPoint(float seconds)
        {
            if (target == null) return Center + Forward * 35f;
            seconds = Mathf.Clamp(seconds, 0.03f, 1.65f);
            Vector3 targetPlanarForward = Vector3.ProjectOnPlane(target.Forward, Vector3.up);
            if (targetPlanarForward.sqrMagnitude < 0.01f)
                targetPlanarForward = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (targetPlanarForward.sqrMagnitude < 0.01f) targetPlanarForward = Vector3.forward;
            targetPlanarForward.Normalize();
            // Solve a moving (not straight) intercept: estimate the turn during
            // the advance if the target continues with its observed yaw rate.
            float estimatedTurn = Mathf.Clamp(bfTargetYawRate * seconds * 0.5f, -55f, 55f);
            Vector3 curvedDir = Quaternion.AngleAxis(estimatedTurn, Vector3.up) * targetPlanarForward;
            return target.Center + curvedDir * target.speed * seconds;
        }

        /// <summary>
        /// Starts a loop only if every check passes: a loop opponent, the cooldown passed, a live
        /// target 28–100 units away, a nose within about 16 degrees of level, and enough height. On
        /// success it resets all loop state and sets VerticalLoop; otherwise it changes nothing.
        /// </summary>
        private bool TryBeginBfVerticalLoop()
        {
            if (!FacingBfLoopOpponent193 || Time.time < bfLoopReadyAt || target == null || !target.Alive) return false;
            float distance = Vector3.Distance(Center, target.Center);
            if (distance < 28f || distance > 100f || Mathf.Abs(Forward.y) > 0.28f) return false;
            Vector3 planar = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (planar.sqrMagnitude < 0.25f) return false;
            planar.Normalize();
            // The ground is sampled both under the aircraft and 18 units ahead, and the higher
            // value is used so rising terrain counts.
            float ahead = Mathf.Max(GroundHeightAt(Center, home.y), GroundHeightAt(Center + planar * 18f, home.y));
            float cruiseFloor = Mathf.Max(home.y + MinimumFlightHeight, ahead + MinimumFlightHeight);
            // The loop apex must stay below the AI's normal upper combat band,
            // otherwise normal altitude clamping truncates the circle.
            float apex = Mathf.Max(cruiseFloor + 12f, Mathf.Min(home.y + MaximumHeightAboveHome + MinimumFlightHeight, ahead + MaximumHeightAboveTerrain + MinimumFlightHeight));
            // The aircraft needs at least 8 units above the cruise floor and at least 34 units of
            // headroom below the apex.
            if (Center.y < cruiseFloor + 8f || Center.y + 30f + 4f > apex) return false;
            BfAdaptiveQueueTransition();
            // The base rotation and lateral axis are frozen at entry, so the loop is flown in that
            // fixed vertical plane whatever the target does.
            bfLoopBaseRotation = Quaternion.LookRotation(planar, Vector3.up);
            bfLoopRight = bfLoopBaseRotation * Vector3.right;          // fixed lateral axis
            bfPostLoopAgilityUntil = 0f;
            bfPostLoopReviewed = false;
            bfLoopRadians = 0f;
            bfLoopRollingOut = false;
            bfLoopCommitFull = false;
            bfLoopRollElapsed = 0f;
            bank = 0f;
            if (BfYakArcadeMatch185)
            {
                bfVisualRollStart186 = -1f;
                bfVisualRollTurnTime186 = 0f;
                // Max keeps any later ready time and holds the visual roll off for at least 5 s.
                bfVisualRollReadyAt186 = Mathf.Max(bfVisualRollReadyAt186, Time.time + 5f);
            }
            spitfireResponse = SpitfireResponse.VerticalLoop;
            bfLoopPressure = 0f;
            bfLoopDecisionReadyAt = Time.time + 17f;
            bfLoopReadyAt = Time.time + BfVerticalLoopCooldown;
            bfLosingTurn = 0f;
            bfTailPressure = 0f;
            extendUntil = 0f;
            if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBf109] State=VerticalLoop: climbing; evaluating full-loop exit against top roll-out.");
            return true;
        }

        /// <summary>
        /// Ends the loop. A completed loop gets the full BfVerticalLoopCooldown; an aborted one
        /// gets at least 9 s. Max keeps any later cooldown already set. Only a completed loop
        /// against a loop opponent grants post-loop agility, then switches to Intercept against a
        /// Spitfire or Engage in the Yak match.
        /// </summary>
        private void FinishBfVerticalLoop(bool completed)
        {
            if (BfYakArcadeMatch185) Debug.Log("[MelsavelBfLoop-v278] id=" + GetInstanceID() + " loop result=" + (completed ? "completed" : "aborted"));
            BfAdaptiveFinishedLoop(completed);
            bfLoopRadians = 0f;
            bfLoopRollingOut = false;
            bfLoopCommitFull = false;
            bfLoopRollElapsed = 0f;
            bfLoopReadyAt = Mathf.Max(bfLoopReadyAt, Time.time + (completed ? BfVerticalLoopCooldown : 9f));
            bfTurnResetReadyAt = Time.time + 4.5f;
            if (completed && FacingBfLoopOpponent193)
            {
                bfPostLoopAgilityUntil = Time.time + BfPostLoopAgilitySeconds;
                bfPostLoopReviewed = false;
                if (FacingSpitfire) BeginBfIntercept();
                else
                {
                    spitfireResponse = SpitfireResponse.Engage;
                    bfYakCurveUntil185 = 0f;
                    bfYakNoProgress185 = 0f;
                }
            }
            else
            {
                bfPostLoopAgilityUntil = 0f;
                spitfireResponse = SpitfireResponse.Engage;
                bfLosingTurn = 0f;
            }
            BfAdaptiveObserve();
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelBf109] VerticalLoop " + (completed ? "completed; post-loop agility 3.2s; resuming intercept." : "aborted; no agility boost."));
        }

        /// <summary>
        /// Runs each physics step. It advances the loop angle along a circle of radius
        /// BfVerticalLoopRadius. The first half is capped at π, where the exit decision is made,
        /// and the second half runs on to 2π only when no roll-out was started.
        /// </summary>
        private void FlyBfVerticalLoop()
        {
            if (spitfireResponse != SpitfireResponse.VerticalLoop) return;
            if (!FacingBfLoopOpponent193) { FinishBfVerticalLoop(false); return; }
            if (bfLoopRollingOut) { FlyBfLoopRollOut(); return; }

            // Between 90 and 180 degrees the full-loop check is repeated every step. The binding
            // decision is the one taken on reaching π.
            if (bfLoopRadians >= Mathf.PI * 0.5f && bfLoopRadians < Mathf.PI)
                bfLoopCommitFull = BfFullLoopExitFavorable();
            // Once the course is committed, persist it through the completing semicircle.
            float radius = BfVerticalLoopRadius;
            float loopLimit = bfLoopRadians < Mathf.PI ? Mathf.PI : Mathf.PI * 2f;
            // This first angle uses the commanded speed and serves only to find the commanded
            // pitch. The y value of the rotated forward vector is the vertical part of the heading
            // passed to the speed physics.
            float angle = Mathf.Min(loopLimit, bfLoopRadians + Mathf.Max(20f, speed) * DamageSpeedFactor287 * AceSpeedFactor / radius * Mathf.Max(0.001f, Time.fixedDeltaTime));
            // Pitch-only rotation around the fixed lateral axis, wings level throughout.
            Quaternion commandedRotation = Quaternion.AngleAxis(-angle * Mathf.Rad2Deg, bfLoopRight) * bfLoopBaseRotation;
            float pitchRateLoop = speed / radius * Mathf.Rad2Deg;
            ApplyFighterSpeedPhysics(34f, Mathf.Max(0.001f, Time.fixedDeltaTime), pitchRateLoop, (commandedRotation * Vector3.forward).y);
            // The angle is recomputed with EffectiveTravelSpeed after the physics update, so the
            // distance moved matches the speed actually flown.
            angle = Mathf.Min(loopLimit, bfLoopRadians + EffectiveTravelSpeed / radius * Mathf.Max(0.001f, Time.fixedDeltaTime));
            Quaternion pitchRotation = Quaternion.AngleAxis(-angle * Mathf.Rad2Deg, bfLoopRight) * bfLoopBaseRotation;
            Vector3 horizontal = bfLoopBaseRotation * Vector3.forward;
            // Forward transit is integrated along the circle from 0 to 360 degrees.
            Vector3 nextPosition = flightPosition + radius * (horizontal * (Mathf.Sin(angle) - Mathf.Sin(bfLoopRadians)) + Vector3.up * (Mathf.Cos(bfLoopRadians) - Mathf.Cos(angle)));
            float ground = GroundHeightAt(nextPosition, home.y);
            float lowerBand = Mathf.Max(home.y + MinimumFlightHeight, ground + MinimumFlightHeight);
            float upperBand = Mathf.Max(lowerBand + 12f, Mathf.Min(home.y + MaximumHeightAboveHome + MinimumFlightHeight, ground + MaximumHeightAboveTerrain + MinimumFlightHeight));
            // The loop aborts if the next point would come within 3 units of the lower band or 2
            // units of the upper band. Nothing is moved on that step.
            if (nextPosition.y < lowerBand + 3f || nextPosition.y > upperBand - 2f) { FinishBfVerticalLoop(false); return; }
            bfLoopRadians = angle;
            flightRotation = pitchRotation;
            flightPosition = nextPosition;
            // The model's local rotation is reset so no leftover bank shows while the loop is
            // flown wings-level.
            model.transform.localRotation = Quaternion.identity;
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            SeparateOverlappingPlanes();
            // At the apex of the first half, the final decision is taken. If the full loop is not
            // favorable, a roll-out starts, with its direction chosen from which side the target
            // lies on.
            if (loopLimit == Mathf.PI && bfLoopRadians >= Mathf.PI - 0.0001f)
            {
                bfLoopCommitFull = BfFullLoopExitFavorable();
                if (!bfLoopCommitFull)
                {
                    bfLoopRollingOut = true; bfLoopRollElapsed = 0f;
                    // Exit along the side most directly beneath the enemy's lateral lane
                    // at the inverted moment; the roll sign is chosen by geometry.
                    Vector3 topRight = Vector3.Cross(Vector3.up, Forward);
                    // topRight is the horizontal right axis of the current direction of travel. A
                    // target on that side gives roll sign -1, and a target on the other side gives
                    // +1.
                    bfLoopRollSign = Vector3.Dot(target.Center - Center, topRight) >= 0f ? -1f : 1f;
                }
                if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBf109] Loop decision: " + (bfLoopCommitFull ? "commit full loop; favorable predicted exit." : "cancel descent; roll upright at top."));
            }
            else if (bfLoopRadians >= Mathf.PI * 2f - 0.0001f) FinishBfVerticalLoop(true);
        }

        /// <summary>
        /// Predicts whether finishing the loop leaves our nose on the target. The Yak arcade match
        /// always says yes; otherwise the target is projected to the moment the loop would end.
        /// </summary>
        private bool BfFullLoopExitFavorable()
        {
            if (!FacingBfLoopOpponent193 || target == null || !target.Alive) return false;
            if (BfYakArcadeMatch185) return true;
            Vector3 horizontal = bfLoopBaseRotation * Vector3.forward;
            // topPosition works back from the current angle to the circle's starting point, which
            // is where a completed loop exits.
            Vector3 topPosition = Center - horizontal * (BfVerticalLoopRadius * Mathf.Sin(bfLoopRadians)) + Vector3.up * (BfVerticalLoopRadius * (Mathf.Cos(bfLoopRadians) - 1f));
            // The time left is the remaining arc length divided by speed (at least 20), capped at
            // DangerTimeHorizon. For example, with a 30-unit radius at π and speed 40, it is π ×
            // 30 / 40 ≈ 2.36 s.
            float remaining = Mathf.Clamp((Mathf.PI * 2f - bfLoopRadians) * BfVerticalLoopRadius / Mathf.Max(20f, speed), 0f, DangerTimeHorizon);
            Vector3 predictedTarget = target.Center + target.AircraftVelocity * remaining;
            Vector3 toTarget = predictedTarget - topPosition;
            float dist = toTarget.magnitude;
            // A predicted target closer than 18, farther than 145, or more than 12 units above the
            // exit point makes the loop unfavorable.
            if (dist < 18f || dist > 145f || toTarget.y > 12f) return false;
            Vector3 dir = toTarget / dist;
            float exitNose = Vector3.Dot(horizontal, dir);
            float enemyNose = Vector3.Dot(target.Forward, -dir);
            // A loop is not always a win: if the opponent appears still oriented at
            // the fighter and close, break upright and reverse hard instead.
            if (dist < 130f && enemyNose > 0.75f) return false;
            bool enemyBehind = enemyNose < -0.25f;
            // The exit is favorable when the exit heading points at the predicted target (above
            // 0.35), and either the enemy is flying away or our alignment beats its alignment by
            // 0.25.
            return exitNose > 0.35f && (enemyBehind || exitNose > enemyNose + 0.25f);
        }

        /// <summary>
        /// Flies level from the inverted top of the loop. The horizontal heading turns toward the
        /// target's predicted position at most FighterTurnAuthority(50) deg/s, while the aircraft
        /// rolls 180 degrees upright over BfLoopRollSeconds. It ends as a completed loop, or as an
        /// aborted one on leaving the height band.
        /// </summary>
        private void FlyBfLoopRollOut()
        {
            float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);
            Vector3 exitDir = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
            // normalized returns unit length or zero, so a value below 0.5 means there is no
            // usable horizontal heading.
            if (exitDir.sqrMagnitude < 0.5f) { FinishBfVerticalLoop(false); return; }
            // Aim at the target's predicted position; the heading still turns at a
            // finite rate, so this remains a controlled exit.
            float exitPreviewSeconds = Mathf.Clamp(Vector3.Distance(Center, target.Center) / Mathf.Max(20f, speed) * 0.35f, 0.25f, 0.85f);
            Vector3 exitGoal = Vector3.ProjectOnPlane(target.Center + target.AircraftVelocity * exitPreviewSeconds - Center, Vector3.up);
            if (exitGoal.sqrMagnitude < 1f) exitGoal = exitDir;
            Vector3 turnedExit = Vector3.RotateTowards(exitDir, exitGoal.normalized, FighterTurnAuthority(50f) * Mathf.Deg2Rad * dt, 0f).normalized;
            // The yaw rate is taken from the angle actually turned this step, so the speed physics
            // sees the real turn.
            float exitYawRate = Vector3.Angle(exitDir, turnedExit) / dt;
            ApplyFighterSpeedPhysics(34f, dt, exitYawRate, 0f);
            Vector3 nextPosition = flightPosition + turnedExit * EffectiveTravelSpeed * dt;
            float ground = GroundHeightAt(nextPosition, home.y);
            float lowerBand = Mathf.Max(home.y + MinimumFlightHeight, ground + MinimumFlightHeight);
            float upperBand = Mathf.Max(lowerBand + 12f, Mathf.Min(home.y + MaximumHeightAboveHome + MinimumFlightHeight, ground + MaximumHeightAboveTerrain + MinimumFlightHeight));
            if (nextPosition.y < lowerBand + 3f || nextPosition.y > upperBand - 2f) { FinishBfVerticalLoop(false); return; }
            bfLoopRollElapsed = Mathf.Min(BfLoopRollSeconds, bfLoopRollElapsed + dt);
            float phase = bfLoopRollElapsed / BfLoopRollSeconds;
            // Smoothstep maps 0 to 0, 0.5 to 0.5 and 1 to 1, easing at both ends. The roll angle
            // 180 × (1 − smooth) therefore goes from inverted to upright without a jerk.
            float smooth = phase * phase * (3f - 2f * phase);
            flightRotation = Quaternion.LookRotation(turnedExit, Vector3.up) * Quaternion.AngleAxis(bfLoopRollSign * 180f * (1f - smooth), Vector3.forward);
            flightPosition = nextPosition;
            bank = 0f;
            model.transform.localRotation = Quaternion.identity;
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            SeparateOverlappingPlanes();
            if (bfLoopRollElapsed >= BfLoopRollSeconds) FinishBfVerticalLoop(true);
        }

        /// <summary>
        /// Starts the Separate state. The side is chosen away from the enemy using the same rule as
        /// the jink, with a 0.15 threshold and instance-ID parity when near-centred. Max only ever
        /// pushes the next escape later, to at least 9 s out. The method reads target, so it needs
        /// one to be set.
        /// </summary>
        private void BeginBfSeparation()
        {
            BfAdaptiveQueueTransition();
            Vector3 p = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (p.sqrMagnitude < 0.01f) p = Vector3.forward;
            p.Normalize();
            Vector3 toEnemy = Vector3.ProjectOnPlane(target.Center - Center, Vector3.up);
            if (toEnemy.sqrMagnitude < 0.01f) toEnemy = p;
            toEnemy.Normalize();
            Vector3 turnAxis = Vector3.Cross(Vector3.up, p).normalized;
            float preference = Vector3.Dot(turnAxis, toEnemy);
            float sideSign = Mathf.Abs(preference) > 0.15f ? (preference > 0f ? -1f : 1f) : ((GetInstanceID() & 1) == 0 ? 1f : -1f);
            bfSeparationSideSign = sideSign;
            spitfireResponse = SpitfireResponse.Separate;
            bfSeparationStarted = Time.time;
            bfTurnResetReadyAt = Time.time + 7.5f;   // actual loss: reset once, not repeatedly
            bfLosingTurn = 0f;
            bfReturnShots = 0;
            bfNextEscape = Mathf.Max(bfNextEscape, Time.time + 9f);
            if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBf109] State=Separate: leaving an unsuccessful tight turn.");
        }

        /// <summary>
        /// Returns a point 85 units out along the heading, yawed 70 degrees toward the chosen side.
        /// Because it is rebuilt from the current heading on every call, the aircraft keeps turning
        /// for as long as Separate lasts.
        /// </summary>
        private Vector3 Bf109SeparationPoint()
        {
            Vector3 p = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (p.sqrMagnitude < 0.01f) p = Vector3.forward;
            p.Normalize();
            Vector3 away = Quaternion.AngleAxis(70f * bfSeparationSideSign, Vector3.up) * p;
            return flightPosition + away * 85f;
        }

        /// <summary>
        /// Zeroing bfInterceptNextAim forces Bf109InterceptPoint to compute a fresh lead on its
        /// first call.
        /// </summary>
        private void BeginBfIntercept()
        {
            BfAdaptiveQueueTransition();
            spitfireResponse = SpitfireResponse.Intercept;
            bfInterceptStarted = Time.time;
            bfInterceptNextAim = 0f;
            bfReturnShots = 0;
            bfLosingTurn = 0f;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelBf109] State=Intercept: separation complete; returning for a pass.");
        }

        /// <summary>
        /// When close and aligned (under 110 units and within about 31 degrees), it aims nearly
        /// straight at the target with a 0.04 s lead, updated every call. Otherwise it returns a
        /// cached curved lead of range/95 s, clamped to 0.48–1.28; 76 units gives 0.8 s.
        /// </summary>
        private Vector3 Bf109InterceptPoint()
        {
            Vector3 apex = target.Center - Center;
            float range = apex.magnitude;
            float nose = range > 0.01f ? Vector3.Dot(Forward, apex / range) : 1f;
            if (range < 110f && nose > 0.86f)
                return target.Center + target.Forward * target.speed * 0.04f;
            if (Time.time >= bfInterceptNextAim)
            {
                float seconds = Mathf.Clamp(range / 95f, 0.48f, 1.28f);
                bfInterceptPoint = Bf109CurvedLeadPoint(seconds);
                // The refresh interval starts at 0.68 s and shrinks by 0.012 s for each point the
                // adaptive Intercept value sits above baseline, clamped to 0.49–0.87. Ten points
                // above baseline gives 0.56 s.
                bfInterceptNextAim = Time.time + Mathf.Clamp(0.68f - (BfAdaptiveValue(BfAdaptiveAction.Intercept) - BfAdaptiveBaseline) * 0.012f, 0.49f, 0.87f);
            }
            return bfInterceptPoint;
        }

        /// <summary>
        /// Starts the BreakTurn state and sets a height target. More than 18 units above the floor
        /// it descends 7; otherwise it climbs 7, never going below floor + 5. With a floor of 20, y
        /// = 50 gives 43 and y = 30 gives 37.
        /// </summary>
        private void BeginBfDefensiveBreak(Vector3 direction)
        {
            BfAdaptiveQueueTransition();
            spitfireResponse = SpitfireResponse.BreakTurn;
            bfBreakTurnStarts = Time.time;
            bfBreakTurnReadyAt = Time.time + BfBreakTurnDuration + 5.5f;
            float ground = GroundHeightAt(flightPosition, home.y);
            float floor = Mathf.Max(home.y, ground) + MinimumFlightHeight;
            bfBreakHeightTarget = Mathf.Max(floor + 5f, flightPosition.y + (flightPosition.y > floor + 18f ? -7f : 7f));
            Vector3 originalPlanarForward = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (originalPlanarForward.sqrMagnitude < 0.01f) originalPlanarForward = Vector3.forward;
            originalPlanarForward.Normalize();
            Vector3 screenAxis = Vector3.Cross(Vector3.up, originalPlanarForward).normalized;
            // The side comes from the current threat if there is one, otherwise from the given
            // direction. The sign follows the side that threat lies on, with instance-ID parity
            // used when it is within 0.12 of the nose axis.
            Vector3 preferred = bfThreat != null ? (bfThreat.Center - Center).normalized : direction;
            float lateral = Vector3.Dot(screenAxis, preferred);
            // Tie the side to a stable per-aircraft parity when the attacker is close
            // to the current nose axis. This avoids a noisy left/right coin flip while
            // still choosing the visually most useful side when lateral is unambiguous.
            bfBreakTurnSideSign = Mathf.Abs(lateral) > 0.12f ? (lateral > 0f ? 1f : -1f) : ((GetInstanceID() & 1) == 0 ? 1f : -1f);
            bfLosingTurn = 0f;
            bfTailPressure = 0f;
            bfCounterattackRolledThisBreak = false;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelBf109] State=BreakTurn: " + (bfThreatApproachingAim && !bfThreatHasAim ? "predicted rear gun alignment (before hit)." : "enemy threatening from behind."));
        }

        /// <summary>
        /// Predicts whether the Spitfire's guns bear on us, within 1–132 units. Either its nose is
        /// within about 33 degrees now and inside MaxFireDistance, or it will be within about 29
        /// degrees 0.35 s later if both aircraft fly straight.
        /// </summary>
        private bool Bf109EnemyGunLineLikely()
        {
            if (!FacingSpitfire) return false;
            Vector3 apex = Center - target.Center;
            float range = apex.magnitude;
            if (range < 1f || range > 132f) return false;
            if (Vector3.Dot(target.Forward, apex / range) > 0.84f && range < MaxFireDistance) return true;
            // Or a coarse simultaneous-motion solution for the gun line.
            Vector3 relative = apex + (Forward * speed - target.Forward * target.speed) * 0.35f;
            float relativeRange = relative.magnitude;
            return relativeRange > 1f && relativeRange < MaxFireDistance && Vector3.Dot(target.Forward, relative / relativeRange) > 0.87f;
        }

        /// <summary>
        /// The counterattack gate allows one roll per break. The flag is set before the random
        /// draw, so a failed roll is not retried until BeginBfDefensiveBreak clears it. The
        /// Spitfire's gun lane must also have been clear for at least 0.36 s, with range, nose,
        /// speed and height within limits.
        /// </summary>
        private bool TryBeginBfCounterattack(float range, float nose)
        {
            if (!FacingSpitfire || bfCounterattackRolledThisBreak || Time.time < bfCounterattackReadyAt || bfCounterattackClearSince <= 0f || Time.time - bfCounterattackClearSince < 0.36f || range < 20f || range > 133f || nose < -0.58f || speed < 23f)
                return false;
            float ground = GroundHeightAt(Center, home.y);
            if (Center.y < Mathf.Max(home.y, ground) + MinimumFlightHeight + 3f) return false;
            float score = BfAdaptiveValue(BfAdaptiveAction.Counterattack) - BfAdaptiveValue(BfAdaptiveAction.Pursuit);
            // The chance is 0.72 plus 0.02 per point that Counterattack leads Pursuit, clamped to
            // 0.42–0.90. A lead of +5 gives 0.82, and a deficit of 20 gives 0.32, which clamps to
            // 0.42.
            float chance = Mathf.Clamp(0.72f + score * 0.02f, 0.42f, 0.90f);
            bfCounterattackRolledThisBreak = true;
            if (UnityEngine.Random.value > chance) return false;
            BfAdaptiveQueueTransition();
            spitfireResponse = SpitfireResponse.Counterattack;
            bfCounterattackStarts = Time.time;
            bfCounterattackEnds = Time.time + 2.2f;
            bfCounterattackReadyAt = Time.time + 7.2f;
            bfCounterattackNextAim = 0f;
            bfCounterattackAim = Vector3.zero;
            bfCounterattackHitsAtStart = bfAdaptiveConfirmedHits;
            bfCounterattackAttempts++;
            bfLosingTurn = 0f;
            bfTailPressure = 0f;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelBf109] State=Counterattack: Spitfire lost game-gun lane; range=" + range.ToString("F0") + " nose=" + nose.ToString("F2") + " score=" + BfAdaptiveValue(BfAdaptiveAction.Counterattack).ToString("F1") + " attempts=" + bfCounterattackAttempts);
            return true;
        }

        /// <summary>
        /// Works like the intercept point but tighter. Within 114 units and nose 0.79 it uses a
        /// direct 0.045 s lead. Otherwise it uses a curved lead of range/155 s, clamped to
        /// 0.28–0.72, refreshed every 0.42 s. With no live target it just aims 45 units ahead.
        /// </summary>
        private Vector3 Bf109CounterattackPoint()
        {
            if (target == null || !target.Alive) return Center + Forward * 45f;
            Vector3 apex = target.Center - Center;
            float range = apex.magnitude;
            float nose = range > 0.1f ? Vector3.Dot(Forward, apex / Mathf.Max(0.001f, range)) : 1f;
            if (range < 114f && nose > 0.79f)
                return target.Center + target.Forward * target.speed * 0.045f;
            if (Time.time >= bfCounterattackNextAim)
            {
                float seconds = Mathf.Clamp(range / 155f, 0.28f, 0.72f);
                bfCounterattackAim = Bf109CurvedLeadPoint(seconds);
                bfCounterattackNextAim = Time.time + 0.42f;
            }
            return bfCounterattackAim;
        }

        /// <summary>
        /// Builds shot geometry from a muzzle 4.7 units ahead, aimed at the target's centre. The
        /// out values are filled even when the result is false. With no target, aimPoint is the
        /// muzzle and the distance is 0, so the test fails. A shot needs a live target 10 to
        /// MaxFireDistance away, within the nose threshold, with a clear line.
        /// </summary>
        private bool TryFighterShot(out Vector3 muzzle, out Vector3 aimPoint, out Vector3 shotDirection, out float shotDistance, out float shotNoseDot)
        {
            // Muzzle point slightly ahead of the aircraft centre.
            muzzle = Center + Forward * 4.7f;
            aimPoint = target != null ? target.Center : muzzle;
            Vector3 directShot = aimPoint - muzzle;
            shotDistance = directShot.magnitude;
            shotDirection = shotDistance > 0.001f ? directShot / shotDistance : Forward;
            shotNoseDot = Vector3.Dot(Forward, shotDirection);
            return target != null && target.Alive && shotDistance >= 10f && shotDistance <= MaxFireDistance
                && shotNoseDot >= NoseDotThreshold && ClearShot(muzzle, aimPoint, unit, target.unit);
        }

        /// <summary>
        /// Keeps only the yes/no answer from TryFighterShot. SpitfireTailPoint uses it so an
        /// incoming-threat jink is not started while a shot is available.
        /// </summary>
        private bool HasFighterShot()
        {
            Vector3 muzzle, aimPoint, shotDirection;
            float shotDistance, shotNoseDot;
            return TryFighterShot(out muzzle, out aimPoint, out shotDirection, out shotDistance, out shotNoseDot);
        }
    }
}
