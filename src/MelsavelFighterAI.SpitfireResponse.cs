/*
 * Runs the per-step combat decisions for a fighter AI that is facing its target.
 * UpdateSpitfireResponse estimates how hard the target is turning, advances several time-based
 * accumulators (tail pressure, losing turn, loop pressure) and moves spitfireResponse between
 * states such as Engage, Separate, Intercept, LoopOver, Counterattack, BreakTurn and Reattack. The
 * point methods turn the current state and the timestamps the update stores
 * (spitfireResponseStarts, bfBreakTurnStarts, bfFirePassUntil and others) into world-space
 * steering targets. The accumulators grow by Time.fixedDeltaTime on each call, so their
 * seconds-like values hold only when the update is called once per fixed step. TryBfYakRealLoop193
 * separately decides whether to start a pitch loop against a Yak-3 using its own pressure
 * accumulator.
 */
using UnityEngine;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Each call first updates the turn estimates and accumulators. The first state branch that
        /// matches then decides any transition and returns. Only states without a branch, Engage
        /// and Reattack among them, fall through to the break, separation and loop checks and
        /// finally to the test that starts a LoopOver circle.
        /// </summary>
        private void UpdateSpitfireResponse()
        {
            // When not facing the target, every accumulator, deadline and tracker is cleared and
            // the state returns to Engage, so the next encounter starts from zero.
            if (!FacingSpitfire)
            {
                spitfireResponse = SpitfireResponse.Engage; bfTailPressure = 0f; bfLosingTurn = 0f; bfLoopPressure = 0f; bfLoopDecisionReadyAt = 0f; bfPursuerAim = 0f; bfThreatApproachingAim = false;
                bfReturnShots = 0; bfAttackCommitUntil = 0f;
                // A zero vector fails the sqrMagnitude > 0.5 test below, so the first call after a
                // reset only records the heading and skips the turn estimate.
                bfObservedTargetForward = Vector3.zero;
                bfTargetTurning = 0f;
                ResetBfAimTracking(); bfBreakTurnStarts = 0f; bfBreakTurnReadyAt = 0f;
                bfInterceptPoint = Vector3.zero; bfInterceptNextAim = 0f;
                bfCounterattackClearSince = 0f; bfCounterattackNextAim = 0f;
                return;
            }
            var hf = target.Forward;
            if (bfObservedTargetForward.sqrMagnitude > 0.5f)
            {
                float targetTurnDegrees = Vector3.Angle(bfObservedTargetForward, hf);
                // Maps degrees turned in one step to 0..1: 0.4° or less gives 0, 2.1° or more
                // gives 1, and 1.25° gives 0.5.
                float observedTurning = Mathf.Clamp01((targetTurnDegrees - 0.4f) / 1.7f);
                // Rises at 4.5 per second and falls at 2.2, so a new turn registers about twice as
                // fast as a return to straight flight; at a 0.02 s step that is 0.09 up or 0.044
                // down.
                float turnChange = observedTurning > bfTargetTurning ? 4.5f : 2.2f;
                bfTargetTurning = Mathf.MoveTowards(bfTargetTurning, observedTurning, turnChange * Time.fixedDeltaTime);
                // Headings are flattened so the yaw rate ignores pitch; the check below skips the
                // update when either heading is nearly vertical (flat length 0.1 or less).
                Vector3 previousHeading = Vector3.ProjectOnPlane(bfObservedTargetForward, Vector3.up);
                Vector3 currentHeading = Vector3.ProjectOnPlane(hf, Vector3.up);
                if (previousHeading.sqrMagnitude > 0.01f && currentHeading.sqrMagnitude > 0.01f)
                {
                    float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);
                    // Signed degrees per second about world up, clamped to ±115 and smoothed with
                    // factor dt·5 (0.1 at a 0.02 s step).
                    float observedYawRate = Vector3.SignedAngle(previousHeading, currentHeading, Vector3.up) / dt;
                    bfTargetYawRate = Mathf.Lerp(bfTargetYawRate, Mathf.Clamp(observedYawRate, -115f, 115f), Mathf.Clamp01(dt * 5f));
                }
            }
            // Stored after the comparison so the next call measures against this step's heading.
            bfObservedTargetForward = hf;
            bool gunLineLikely = (bfThreat != null && (bfThreatHasAim || bfThreatApproachingAim)) || Bf109EnemyGunLineLikely();
            // bfCounterattackClearSince is 0 while a gun line is likely and otherwise holds the
            // time it first cleared; later clear steps keep that first timestamp.
            if (gunLineLikely) bfCounterattackClearSince = 0f;
            else if (bfCounterattackClearSince <= 0f) bfCounterattackClearSince = Time.time;
            // Overlapping positions exit here, after the turn tracking but before the accumulators
            // and any state change.
            var toT = target.Center - Center; float dist = toT.magnitude; if (dist < 0.01f) return; Vector3 dir = toT / dist;
            // noseDot is 1 when this aircraft points at the target; chaseDot is 1 when the target
            // points at this aircraft.
            float noseDot = Vector3.Dot(Forward, dir);
            float chaseDot = Vector3.Dot(target.Forward, -dir);
            bool threatened = bfThreat != null;
            // Product of an aim factor and a range factor. chaseDot 0.69 gives 0 and 0.976 or more
            // gives 1; range 45 or less gives 1 and 135 or more gives 0. Example: chaseDot 0.83 at
            // 90 gives 0.49 × 0.5 = 0.245.
            bfPursuerAim = Mathf.Clamp01((chaseDot - 0.69f) * 3.5f) * Mathf.Clamp01((135f - dist) / 90f);
            // Grows one per second while any threat exists and drains two per second otherwise,
            // never below zero.
            bfTailPressure = threatened ? bfTailPressure + Time.fixedDeltaTime : Mathf.Max(0f, bfTailPressure - Time.fixedDeltaTime * 2f);
            bool badTurn = dist > 16f && dist < 105f && noseDot < 0.77f;
            // Counts time spent in the 16–105 band with the target well off the nose; drains 2.5
            // per second once that ends.
            bfLosingTurn = badTurn ? bfLosingTurn + Time.fixedDeltaTime : Mathf.Max(0f, bfLosingTurn - Time.fixedDeltaTime * 2.5f);
            bool goodTurn = dist > 12f && dist < 112f && noseDot > 0.83f;
            bool targetGunFiredRecently = HasFighterShot();
            float loopDt = Mathf.Max(0.001f, Time.fixedDeltaTime);
            bool sustainedReturn = dist > 28f && dist < 105f && (noseDot < 0.73f || gunLineLikely);
            // A shot or good turn drains loop pressure at 1.8/s. A sustained return builds it at
            // 1/s, or 1.35/s with a gun line, capped at 3.4. Otherwise it bleeds at 0.38/s.
            if (targetGunFiredRecently || goodTurn) bfLoopPressure = Mathf.Max(0f, bfLoopPressure - loopDt * 1.8f);
            else if (sustainedReturn) bfLoopPressure = Mathf.Min(3.4f, bfLoopPressure + loopDt * (gunLineLikely ? 1.35f : 1f));
            else bfLoopPressure = Mathf.Max(0f, bfLoopPressure - loopDt * .38f);
            // Mathf.Max only pushes each deadline later and never shortens one already set further
            // out.
            if (targetGunFiredRecently)
            {
                bfFirePassUntil = Mathf.Max(bfFirePassUntil, Time.time + 0.9f);
                bfAttackCommitUntil = Mathf.Max(bfAttackCommitUntil, Time.time + 1.15f);
                bfNextEscape = Mathf.Max(bfNextEscape, Time.time + 1.25f);
                bfLosingTurn = 0f;
            }
            else if (goodTurn) { bfFirePassUntil = Mathf.Max(bfFirePassUntil, Time.time + 0.65f); bfAttackCommitUntil = Mathf.Max(bfAttackCommitUntil, Time.time + 0.85f); }
            // During a vertical loop the trackers above still update, but no transition is made
            // here.
            if (spitfireResponse == SpitfireResponse.VerticalLoop) return;
            // The emergency window is used once: it is zeroed before the break, so later steps
            // need a new window to repeat this.
            if (Time.time < bfAdaptiveEmergencyUntil && bfThreat != null && bfThreatRange < 110f &&
                (bfThreatHasAim || bfPursuerAim > 0.45f) && !targetGunFiredRecently &&
                spitfireResponse != SpitfireResponse.BreakTurn && Time.time >= bfBreakTurnReadyAt)
            {
                bfAdaptiveEmergencyUntil = 0f;
                BeginBfDefensiveBreak(dir);
                if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelAdaptive] Emergency defensive turn after hits.");
                return;
            }
            // Runs once, in the last 0.75 s of the post-loop agility window. The reviewed flag is
            // set whether or not a bad intercept is found.
            if (!bfPostLoopReviewed && bfPostLoopAgilityUntil > Time.time && Time.time >= bfPostLoopAgilityUntil - 0.75f)
            {
                bfPostLoopReviewed = true;
                if (!targetGunFiredRecently && !goodTurn && dist < 115f && noseDot < 0.66f &&
                    (bfThreatApproachingAim || bfThreatHasAim || bfPursuerAim > 0.47f) && spitfireResponse == SpitfireResponse.Intercept)
                {
                    // A defensive break needs a real threat with aim; pursuer aim alone leads to
                    // separation instead.
                    if (bfThreat != null && (bfThreatApproachingAim || bfThreatHasAim) && (Time.time >= bfBreakTurnReadyAt || Time.time >= bfPreemptiveReadyAt))
                    {
                        bfPreemptiveReadyAt = Time.time + 4.5f; BeginBfDefensiveBreak(dir);
                    }
                    else BeginBfSeparation();
                    if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBf109] Post-loop reassessment: ending a bad intercept before agility fades.");
                    return;
                }
            }
            if (spitfireResponse == SpitfireResponse.Separate)
            {
                float separationTime = Time.time - bfSeparationStarted;

                // After 0.12 s of separating, a close threat with aim, or a close pursuer aiming
                // hard, can turn this into a break if a break or preemptive cooldown has passed.
                if (bfThreat != null && bfThreatRange < 113f && (bfThreatHasAim || bfThreatApproachingAim || (bfPursuerAim > 0.72f && bfThreatRange < 76f)) && separationTime > .12f)
                {
                    if (Time.time >= bfBreakTurnReadyAt || (bfThreatApproachingAim && Time.time >= bfPreemptiveReadyAt)) { bfPreemptiveReadyAt=Time.time+4.5f;BeginBfDefensiveBreak(dir);return; }
                }

                // Base length 1.5 s, shifted 0.015 s per unit of adaptive value above baseline and
                // clamped to 1.25–1.75; ten units above baseline gives 1.65 s.
                float separationSeconds = Mathf.Clamp(1.50f + (BfAdaptiveValue(BfAdaptiveAction.Separation) - BfAdaptiveBaseline) * 0.015f,
                    1.25f, 1.75f);

                // A shot after 0.55 s cuts separation short and moves to intercept.
                if ((separationTime >= .55f && targetGunFiredRecently) || separationTime >= separationSeconds)
                    BeginBfIntercept();
                return;
            }

            if (spitfireResponse == SpitfireResponse.Intercept)
            {
                float interceptTime = Time.time - bfInterceptStarted;

                if (bfThreat != null && bfThreatRange < 113f && (bfThreatHasAim || bfThreatApproachingAim) && (Time.time >= bfBreakTurnReadyAt || (bfThreatApproachingAim && Time.time >= bfPreemptiveReadyAt)))
                {
                    bfPreemptiveReadyAt=Time.time+4.5f;BeginBfDefensiveBreak(dir);return;
                }

                // Three or more return shots lengthen the intercept from 3.7 s to 4.8 s and lower
                // the unproductive count instead of raising it.
                bool returnHitMade = bfReturnShots >= 3;
                float interceptSeconds = returnHitMade ? 4.8f : 3.7f;

                if (interceptTime >= interceptSeconds || dist > 215f)
                {
                    spitfireResponse = SpitfireResponse.Engage; spitfireResponseEnds = Time.time + 1.5f; bfLosingTurn = 0f;
                    // bfUnproductiveLoops stays within 0..3 and later scales the escape lockout in
                    // the Reattack branch.
                    bfUnproductiveLoops = returnHitMade ? Mathf.Max(0, bfUnproductiveLoops - 1) : Mathf.Min(3, bfUnproductiveLoops + 1);
                    if (MelsavelDiagnostics.Verbose)
                        Debug.Log("[MelsavelBf109] State=Engage: intercept ended; fired=" + returnHitMade + " range=" + dist.ToString("F0"));
                }
                return;
            }

            if (spitfireResponse == SpitfireResponse.LoopOver)
            {
                float loopTime = Time.time - spitfireResponseStarts;

                // The circle ends early if it has opened past 135 after 1.6 s, or if a shot comes
                // after 1.4 s.
                bool farAfterClimb = dist > 135f && loopTime > 1.6f;
                bool shotSolution = loopTime > 1.4f && targetGunFiredRecently;
                if (farAfterClimb || loopTime >= BfCircleDuration || shotSolution)
                {
                    spitfireResponse = SpitfireResponse.Reattack; spitfireResponseStarts = Time.time;
                    // Reattack lasts 3.6 s after a shot solution, 5 s otherwise, and escapes are
                    // locked for 12 s.
                    spitfireResponseEnds = Time.time + (shotSolution ? 3.6f : 5f);
                    bfNextEscape = Time.time + 12f;
                    bfReturnShots = 0; bfTailPressure = 0f; bfLosingTurn = 0f;
                    if (shotSolution && MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBf109] Circle ended early: clean game-gun approach.");
                }
                return;
            }

            if (spitfireResponse == SpitfireResponse.Counterattack)
            {
                float counterTime = Time.time - bfCounterattackStarts;

                // Never race a real response against an incoming game-gun pass.
                if ((Bf109EnemyGunLineLikely() || (bfThreat != null && bfThreatRange < 113f && (bfThreatHasAim || bfThreatApproachingAim))) &&
                    !targetGunFiredRecently && !goodTurn)
                {
                    if (Time.time >= bfBreakTurnReadyAt) BeginBfDefensiveBreak(dir);
                    else BeginBfSeparation();
                    if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBf109] Counterattack cancelled: game-gun threat returned.");
                    return;
                }

                // A shot in the first 2.8 s keeps the counterattack going 0.5 s past now, but the
                // 3.2 s cap below still ends it.
                if (targetGunFiredRecently && counterTime < 2.8f)
                {
                    bfCounterattackEnds = Mathf.Max(bfCounterattackEnds, Time.time + 0.5f);
                }

                if (Time.time >= bfCounterattackEnds || counterTime >= 3.2f)
                {
                    // The hit comparison only feeds the log line.
                    bool hitConfirmed = bfAdaptiveConfirmedHits > bfCounterattackHitsAtStart;

                    spitfireResponse = SpitfireResponse.Reattack; spitfireResponseStarts = Time.time;
                    spitfireResponseEnds = Time.time + (targetGunFiredRecently ? 1.10f : 1.8f);
                    bfLosingTurn = 0f; bfReturnShots = 0;
                    if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBf109] Counterattack finished: hit=" + hitConfirmed + " aim=" + goodTurn + " time=" + counterTime.ToString("F1") + "s");
                }
                return;
            }

            if (spitfireResponse == SpitfireResponse.BreakTurn)
            {
                float breakTime = Time.time - bfBreakTurnStarts;
                // Uses a 108 range, tighter than the 113 used by the other branches.
                bool reciprocalGunDecision = Bf109EnemyGunLineLikely() || (bfThreat != null && bfThreatRange < 108f && (bfThreatHasAim || bfThreatApproachingAim));
                // After 0.82 s with no mutual gun line, a stored loop is tried first and then a
                // counterattack; either one returns if it starts.
                if (breakTime >= 0.82f && !reciprocalGunDecision && !targetGunFiredRecently && !goodTurn && BfTryStoredLoop(dist, gunLineLikely))
                    return;
                if (breakTime >= 0.82f && !reciprocalGunDecision && !targetGunFiredRecently && TryBeginBfCounterattack(dist, noseDot)) return;
                // Ends after 0.55 s when a shot was fired, otherwise after BfBreakTurnDuration,
                // lengthened by 0.65 s while a mutual gun line persists.
                if ((breakTime >= 0.55f && targetGunFiredRecently && !reciprocalGunDecision) || breakTime >= BfBreakTurnDuration + (reciprocalGunDecision ? 0.65f : 0f))
                {
                    spitfireResponse = SpitfireResponse.Reattack;
                    spitfireResponseStarts = Time.time; spitfireResponseEnds = Time.time + 3f;
                    bfLosingTurn = 0f; bfTailPressure = 0f; bfReturnShots = 0;
                    // Sets a cooldown of one break duration before the next break can start.
                    bfBreakTurnReadyAt = Time.time + BfBreakTurnDuration;
                    bfNextEscape = Mathf.Max(bfNextEscape, Time.time + 6.5f);
                    if (targetGunFiredRecently) bfAttackCommitUntil = Time.time + 1.0f;
                }
                return;

            }

            bool wantsDefensiveCircle =
                spitfireResponse == SpitfireResponse.Engage || spitfireResponse == SpitfireResponse.Reattack;
            if (wantsDefensiveCircle && !targetGunFiredRecently && !goodTurn && BfTryStoredLoop(dist, gunLineLikely))
                return;
            // Base 1.55, shifted 0.035 per adaptive unit and clamped to 1.23–1.87. A duel without
            // a gun line adds 0.45 after the clamp, so the threshold can reach 2.32.
            float bfLoopPressureThreshold = Mathf.Clamp(
                1.55f + (BfAdaptiveValue(BfAdaptiveAction.Pursuit) - BfAdaptiveBaseline) * 0.035f,
                1.23f, 1.87f);
            if (BfDuelActive235 && !gunLineLikely) bfLoopPressureThreshold += 0.45f;
            bool bfTailLoss = dist > 18f && dist < 105f && noseDot < 0.70f && bfLosingTurn > bfLoopPressureThreshold;
            // During the emergency window a much lower losing-turn time (0.55) counts as a loss.
            bool bfAdaptiveUnarmedLoss = Time.time < bfAdaptiveEmergencyUntil && dist > 18f && dist < 105f && noseDot < 0.70f && bfLosingTurn > 0.55f && !targetGunFiredRecently && !goodTurn;
            bool bfGunLineRoamingLoss = threatened && bfThreatRange < 110f && (bfTailPressure > 0.35f || (bfThreatHasAim && bfThreatRange < 82f));
            bool bfRealBulletOnBfThreat = bfThreatHasAim && (bfTailPressure > .12f || bfThreatRange < 70f);
            bool bfPreemptiveBreak = bfThreat != null && bfThreatApproachingAim && bfThreatRange < 113f && !targetGunFiredRecently && !goodTurn && Time.time >= bfPreemptiveReadyAt;
            // In C# && binds tighter than ||, so the no-shot and no-good-turn terms here qualify
            // only the tail-pressure comparison, not the preemptive or real-bullet cases. The tail
            // threshold is 1.4 minus 0.045 per adaptive unit, clamped to 1.05–1.75.
            if ((spitfireResponse == SpitfireResponse.Engage || spitfireResponse == SpitfireResponse.Reattack) && (bfGunLineRoamingLoss || bfPreemptiveBreak) &&
                (bfPreemptiveBreak || bfRealBulletOnBfThreat || bfTailPressure > Mathf.Clamp(1.4f - (BfAdaptiveValue(BfAdaptiveAction.DefensiveTurn) - BfAdaptiveBaseline) * 0.045f, 1.05f, 1.75f) && !targetGunFiredRecently && !goodTurn) &&
                (Time.time >= bfBreakTurnReadyAt || bfPreemptiveBreak) && (bfPreemptiveBreak || bfRealBulletOnBfThreat || Time.time >= bfAttackCommitUntil))
            {
                // Only the preemptive path sets the 4.5 s preemptive cooldown.
                if (bfPreemptiveBreak) bfPreemptiveReadyAt = Time.time + 4.5f;
                BeginBfDefensiveBreak(dir);
                return;
            }

            // The adaptive unarmed loss skips the turn-reset cooldown and the fire-pass and commit
            // windows; otherwise a losing-turn time above 2.5 overrides those two windows.
            if ((bfTailLoss || bfAdaptiveUnarmedLoss) && (spitfireResponse == SpitfireResponse.Engage || spitfireResponse == SpitfireResponse.Reattack) &&
                (Time.time >= bfTurnResetReadyAt || bfAdaptiveUnarmedLoss) && !targetGunFiredRecently && !goodTurn &&
                (bfAdaptiveUnarmedLoss || Time.time >= bfFirePassUntil || bfLosingTurn > 2.5f) &&
                (bfAdaptiveUnarmedLoss || Time.time >= bfAttackCommitUntil || bfLosingTurn > 2.5f))
            {
                if (bfAdaptiveUnarmedLoss) bfAdaptiveEmergencyUntil = 0f;
                bool loopStarted = false;
                // Loop attempts are limited to one every 1.5 s and are skipped while a gun line is
                // likely; without a loop the aircraft separates.
                if (Time.time >= bfLoopDecisionReadyAt && Time.time >= bfLoopReadyAt && !gunLineLikely)
                {
                    bfLoopDecisionReadyAt = Time.time + 1.5f;
                    loopStarted = BfAdaptiveTryLoop();
                }
                if (!loopStarted) BeginBfSeparation();
                return;
            }

            // A good turn keeps Reattack alive 1.25 s past now. On expiry the unproductive count
            // changes, the escape lockout becomes 12 + 7·count seconds (33 s at the cap of 3), and
            // the same call continues with Engage rules.
            if (spitfireResponse == SpitfireResponse.Reattack)
            {
                if (goodTurn)
                    spitfireResponseEnds = Mathf.Max(spitfireResponseEnds, Time.time + 1.25f);
                if (Time.time < spitfireResponseEnds) return;

                bool returnHitMade = bfReturnShots >= 3;
                bfUnproductiveLoops = returnHitMade ? Mathf.Max(0,bfUnproductiveLoops-1) : Mathf.Min(3,bfUnproductiveLoops+1);
                bfNextEscape = Mathf.Max(bfNextEscape, Time.time + 12f + 7f*bfUnproductiveLoops);
                spitfireResponse = SpitfireResponse.Engage;
                bfReturnShots = 0;
            }

            // A climbing circle starts only with no shot, no good turn, every lockout elapsed,
            // range 95 or less, the target well off the nose, and either tail pressure of 0.85 or
            // more, or losing-turn time of 3.4 or more while the target points at us (chaseDot
            // 0.45 or more).
            if (targetGunFiredRecently || goodTurn || Time.time < bfAttackCommitUntil || Time.time < bfNextEscape || Time.time < bfTurnResetReadyAt ||
                dist > 95f || noseDot > 0.35f ||
                (bfTailPressure < .85f && (bfLosingTurn < 3.4f || chaseDot < .45f))) return;
            spitfireResponse = SpitfireResponse.LoopOver;
            spitfireResponseStarts = Time.time; spitfireResponseEnds = Time.time + BfCircleDuration;
            bfNextEscape = Time.time + 12f;
            Vector3 flatFromT = Vector3.ProjectOnPlane(Center - target.Center, Vector3.up);
            // If the target is almost straight above or below, a point 20 units behind the current
            // heading gives the start direction.
            if (flatFromT.sqrMagnitude < 1f) flatFromT = Vector3.ProjectOnPlane(-Forward, Vector3.up) * 20f;
            // Angle in the XZ plane (x as cosine, z as sine), matching how SpitfireCirclePoint
            // rebuilds the orbit.
            bfOrbitStartAngle = Mathf.Atan2(flatFromT.z, flatFromT.x);
            // 80% of the flat distance, clamped: 50 gives 38 (from 40) and 25 gives 24 (from 20).
            bfOrbitRadius = Mathf.Clamp(flatFromT.magnitude * 0.8f, 24f, 38f);
            Vector3 bfRightFlat = Vector3.ProjectOnPlane(flightRotation * Vector3.right, Vector3.up);
            // -1 when the target lies to the right and +1 otherwise; this sets which way the orbit
            // sweeps.
            spitfireSideSign = Vector3.Dot(bfRightFlat, dir) > 0f ? -1f : 1f;
            extendUntil = 0f; turnStallSeconds = 0f;
            if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBf109] Starting climbing circle over Spitfire.");
        }
        private Vector3 SpitfireCirclePoint()
        {
            // Progress through the circle, from 0 at the start to 1 at BfCircleDuration, held at 1
            // afterwards.
            float u=Mathf.Clamp01((Time.time-spitfireResponseStarts)/BfCircleDuration);
            float sideSign = spitfireSideSign;
            // Sweeps 1.65π (297°) over the circle, starting 0.6 rad past the start angle in the
            // chosen direction.
            float flatAngle=bfOrbitStartAngle+sideSign*(u*Mathf.PI*1.65f+.6f);
            // The radius eases from the start radius to 26.
            float radius=Mathf.Lerp(bfOrbitRadius,26f,Mathf.SmoothStep(0,1,u));
            Vector3 flat=target.Center+new Vector3(Mathf.Cos(flatAngle),0,Mathf.Sin(flatAngle))*radius;
            // Height is 11 above the target at both ends and peaks at 31 halfway (u = 0.5).
            flat.y=target.Center.y+11f+20f*Mathf.Sin(u*Mathf.PI);

            // Near the end of the circle, wings-level solution point.
            float solution=Mathf.SmoothStep(0,1,Mathf.Clamp01((u-.68f)/.32f));
            // Leads the target by 0.13 s of its current speed.
            Vector3 aimPoint=target.Center+target.Forward*target.speed*.13f;
            // The blend reaches at most 78% toward the aim point, and only at u = 1.
            return Vector3.Lerp(flat,aimPoint,solution*.78f);
        }

        /// <summary>
        /// Aims 85 units out at 80° to the side of the flat heading. After 0.85 s it blends toward
        /// the attack point, reaching 75% by 1.8 s, but stays on the pure turn point while a threat
        /// with aim is within 105.
        /// </summary>
        private Vector3 Bf109BreakTurnPoint()
        {
            Vector3 start=Vector3.ProjectOnPlane(Forward,Vector3.up);
            if(start.sqrMagnitude<.01f) start=Vector3.forward;
            start.Normalize();
            Vector3 lateral=Quaternion.AngleAxis(80f*bfBreakTurnSideSign,Vector3.up)*start;
            Vector3 turnPoint=flightPosition+lateral*85f;
            float u=Time.time-bfBreakTurnStarts;
            float attackMix=.75f*Mathf.SmoothStep(0,1,Mathf.Clamp01((u-.85f)/.95f));
            if(bfThreat!=null && bfThreatRange<105f && (bfThreatHasAim||bfThreatApproachingAim)) attackMix=0f;
            return Vector3.Lerp(turnPoint,Bf109AttackPoint(),attackMix);
        }

        private Vector3 Bf109AttackPoint()
        {
            Vector3 toT=target.Center-Center;
            float dist=toT.magnitude;
            // When positions overlap, nose defaults to 1, so the direct-aim case below applies.
            float nose=dist>.01f?Vector3.Dot(Forward,toT/dist):1f;
            // During a fire pass, or when close with the nose on, the aim is nearly direct with
            // only 0.04 s of lead.
            if(Time.time<bfFirePassUntil || (dist<105f&&nose>.85f)) return target.Center+target.Forward*target.speed*.04f;
            // Lead is dist/95 seconds clamped to 0.26–1.15; Reattack uses dist/76 clamped to
            // 0.48–1.3. Example: 76 in Reattack gives 1.0 s, cut to 0.72 s at full turning.
            float leadSeconds=Mathf.Clamp(dist/95f,.26f,1.15f);
            if(spitfireResponse==SpitfireResponse.Reattack) leadSeconds=Mathf.Clamp(dist/76f,.48f,1.3f);
            // Reduce the full straight-line lead as target turn rate rises.
            leadSeconds *= Mathf.Lerp(1f,.72f,bfTargetTurning);
            return Bf109CurvedLeadPoint(leadSeconds);
        }

        /// <summary>
        /// Gives a vertical offset that rises to 11 over 4 s, holds until 5.5 s, falls to -9 by 10
        /// s, holds until 11.5 s, returns to 0 by 14.5 s and then stays 0 for the rest of
        /// GroupManeuverCycle. groupManeuverOffset shifts where each aircraft sits in the cycle.
        /// </summary>
        private float GroupClimbDiveOffset()
        {
            if (!groupDogfight || target == null || !target.Alive) return 0f;
            float t = Mathf.Repeat(Time.time + groupManeuverOffset, GroupManeuverCycle);
            if (t < 4f) return Mathf.SmoothStep(0f, 11f, t / 4f);
            if (t < 5.5f) return 11f;
            if (t < 10f) return Mathf.SmoothStep(11f, -9f, (t - 5.5f) / 4.5f);
            if (t < 11.5f) return -9f;
            if (t < 14.5f) return Mathf.SmoothStep(-9f, 0f, (t - 11.5f) / 3f);
            return 0f;
        }

        /// <summary>
        /// With no live target it orbits home at radius 46 and cruise height, bobbing ±2.5. An
        /// active extension overrides everything else. When not chasing inside 130, it holds
        /// straight 75 units ahead with a ±12 weave. Otherwise it aims at a lead point.
        /// </summary>
        private Vector3 SteeringPoint(bool activelyChasing)
        {
            if (target == null || !target.Alive)
            {
                float t = Time.time * 0.28f + cruisePhase;
                return home + Vector3.up * (PreferredCruiseHeight + Mathf.Sin(t * 0.6f) * 2.5f)
                    + new Vector3(Mathf.Sin(t) * 46f, 0f, Mathf.Cos(t) * 46f);
            }

            if (Time.time < extendUntil) return Center + extensionDirection * 105f;

            Vector3 tPos = target.Center;
            Vector3 tFwd = target.Forward;
            Vector3 toT = tPos - Center;
            float dist = toT.magnitude;

            if (!activelyChasing && dist < 130f)
            {
                Vector3 forward = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
                Vector3 right = Vector3.ProjectOnPlane(flightRotation * Vector3.right, Vector3.up).normalized
                    * Mathf.Sin(Time.time * 0.57f + cruisePhase) * 12f;
                return Center + forward * 75f + right;
            }

            float closureSpeed = IsYak3 ? YakPursuitSpeed183 : (IsSpitfire || IsDiveBomber ? PursuitSpeed : BfPursuitSpeed);
            // Lead time is dist over twice the closure speed, clamped to 0.12–1.6 s.
            float anticipation = Mathf.Clamp(dist / (closureSpeed * 2f), 0.12f, 1.6f);
            Vector3 leadPoint = tPos + tFwd * target.speed * anticipation;
            // Positive when the target points away from this aircraft, meaning this aircraft is
            // behind it.
            float dot = dist > 0.01f ? Vector3.Dot(tFwd, (tPos - Center) / dist) : 0f;
            if (dot >= RearDotThreshold)
            {
                // Sits back 24% of the range, clamped to 18–35 (range 100 gives 24), so the
                // aircraft does not overrun the target from behind.
                float standoff = Mathf.Clamp(dist * 0.24f, 18f, 35f);
                return leadPoint - tFwd * standoff;
            }

            return leadPoint;
        }
        /// <summary>
        /// Runs only in BfYakArcadeMatch185 and only in the Engage or Reattack phase outside a gun
        /// commit. Loop pressure builds while conditions hold, and a loop starts once the pressure
        /// passes a threshold, the loop count is under its cap and both cooldowns have passed.
        /// </summary>
        private bool TryBfYakRealLoop193(bool shotOpportunity)
        {
            if (!BfYakArcadeMatch185) { bfYakLoopTarget193 = null; bfYakLoopPressure193 = 0; return false; }
            bool bfSoloYakLoopOwner=BfDuelActive235;
            if ((bfYakDecision196 != BfYakDecision196.Engage && bfYakDecision196 != BfYakDecision196.Reattack) || Time.time < bfYakGunCommit196)
            {
                // Both log calls share one timestamp, so this aircraft logs at most once every 4
                // s.
                if(Time.time>=bfYakLoopNextLog241){bfYakLoopNextLog241=Time.time+4;
                    Debug.Log("[MelsavelBfLoop-v278] id="+GetInstanceID()+" solo="+bfSoloYakLoopOwner+" loop blocked: phase="+bfYakDecision196+" gunCommit="+(Time.time<bfYakGunCommit196));}
                bfYakLoopPressure193 = Mathf.Max(0,bfYakLoopPressure193 - Time.fixedDeltaTime*2);
                return false;
            }
            // Reset the paired-vertical memory instead of comparing two different targets.
            if (bfYakLoopTarget193 != target) { bfYakLoopTarget193 = target; bfYakLoopPressure193 = 0; bfYakLoopRetryAt193 = Time.time + 3f; return false; }
            Vector3 toTarget = target.Center - Center; float gap = toTarget.magnitude;
            if (gap < .1f) return false;
            float nose = Vector3.Dot(Forward, toTarget / gap);
            bool bfThreatGunLine=bfThreat!=null&&bfThreat.IsYak3&&bfThreatRange<100&&(bfThreatHasAim||bfThreatApproachingAim);
            // True when the target is well off the nose (nose below 0.62) or a close Yak-3 threat
            // has a gun line.
            bool aligned = nose < .62f || bfThreatGunLine;
            bool targetFiredSoon=HasFighterShot();
            // Mathf.Abs(Forward.y) < 0.28 keeps the start to roughly level flight, within about
            // 16° of pitch.
            bool candidate = gap >= (bfSoloYakLoopOwner ? 28f : 30f) && gap <= 100 && speed >= 26 && Mathf.Abs(Forward.y) < .28f && !shotOpportunity && !targetFiredSoon && aligned;
            float bfYakLoopDt193=Mathf.Max(.001f,Time.fixedDeltaTime);
            // Builds 1/s, or 1.35/s with a threat gun line, capped at 3.6; drains 1.5/s otherwise.
            bfYakLoopPressure193 = candidate?Mathf.Min(3.6f,bfYakLoopPressure193+bfYakLoopDt193*(bfThreatGunLine?1.35f:1f)):Mathf.Max(0,bfYakLoopPressure193-bfYakLoopDt193*1.5f);
            if (Time.time >= bfYakLoopNextLog241) { bfYakLoopNextLog241 = Time.time + 4f;
                Debug.Log("[MelsavelBfLoop-v278] id="+GetInstanceID()+" solo="+bfSoloYakLoopOwner+" loop check phase="+bfYakDecision196+" gap="+gap.ToString("F0")+" nose="+nose.ToString("F2")+" speed="+speed.ToString("F1")+" pressure="+bfYakLoopPressure193.ToString("F2")+" candidate="+candidate+" shot="+targetFiredSoon+" altitude="+Center.y.ToString("F1")+" cooldown="+Mathf.Max(0,Mathf.Max(bfYakLoopRetryAt193,bfLoopReadyAt)-Time.time).ToString("F1")); }
            // Solo duels need pressure of 1.3 rather than 1.85.
            if (!candidate || bfYakLoopPressure193 < (bfSoloYakLoopOwner ? 1.3f : 1.85f) ||
                bfYakRealLoops193 >= BfYakMaxRealLoops193 || Time.time < bfYakLoopRetryAt193 || Time.time < bfLoopReadyAt) return false;
            // TryBeginBfVerticalLoop can refuse; a refusal sets a 2.5 s retry delay below.
            if (TryBeginBfVerticalLoop()) {
                bfYakRealLoops193++;
                bfYakLoopPressure193 = 0;
                bfYakCurveUntil185 = 0; bfYakNoProgress185 = 0;
                bfYakDecision196 = BfYakDecision196.Engage; bfYakDecisionStarted196 = Time.time; bfYakTurnPressure196 = 0;bfYakReturnNoHeadway198=0;
                // Clears the stored pass data to its default value.
                bfPasses239=default(DuelPasses239);
                Debug.Log("[MelsavelBfYak-v193] REAL 360 PITCH LOOP STARTED #" + bfYakRealLoops193 + " vs Yak-3; gap=" + gap.ToString("F0") + " nose=" + nose.ToString("F2")+(bfSoloYakLoopOwner?" SOLO-v241":""));
                return true;
            }
            bfYakLoopRetryAt193 = Time.time + 2.5f;
            Debug.Log("[MelsavelBfLoop-v278] id="+GetInstanceID()+" loop deferred: existing game physics envelope rejected start.");
            return false;
        }
    }
}
