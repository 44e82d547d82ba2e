/*
 * Resets and runs per-fighter combat state for a Unity behaviour, and decides how Spitfires sense
 * threats and rescue allies. ResetLegacyFighterSortie clears sortie state for every aircraft type,
 * and HoldInPlacement either parks a flying aircraft or records where the user placed it.
 * SpitfirePredictsInbound scores a predicted closing approach on a Spitfire.
 * UpdateSpitfireIncomingThreat runs that score over all Fighters and promotes a stable pick into
 * spitfireIncomingThreat with a short expiry, which SpitfireHasIncomingThreat and
 * SpitfireIncomingEmergency then read. SpitfireRescuePressure reuses the same prediction to rate
 * danger to an ally, and SpitfireRescueApproachRisk and SpitfireSafeRescuePoint shape how a
 * rescuer closes in.
 */
using BepInEx;
using GameplayEntities;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Puts every sortie field back to its start value so nothing carries over from a previous
        /// battle. Most timers go to 0, which means they are ready at once. Some are set to
        /// Time.time plus an offset, which holds that behaviour back for a short time after the
        /// sortie starts. Jet fields are reset only for the Me262, and the other type checks only
        /// choose which status lines are logged.
        /// </summary>
        private void ResetLegacyFighterSortie()
        {
            // Duel roster (v235); aggregate reset.
            bfDuelRoster235 = bfGroupFightSeen235 = bfDuelLogged235 = false;
            // Short post-loop agility.
            // Yak pursuit lifecycle: clear groups/goals; one-shot init.
            bfDuelReadyAt235 = Time.time + 1.2f;
            // Forgets the Spitfire's observed duel target, and sets the next observation time to 0
            // so the first observation can run right away.
            spitfireObservedDuelTarget = null; 
            spitfireHasObservation = false; 
            spitfireNextObservation = 0f;
            yakDuelStall = yakLastDuelNose = 0f;
            // Yak acrobatics: bounded timers re-established from sortie start.
            yakWeaveThreat313 = null;
            yakWeaveUntil313 = yakWeaveReadyAt313 = 0f;
            yakWeaveExitAt315 = -1f;
            // Bit 1 of the instance ID picks the default weave side, so different aircraft start
            // weaving to different sides instead of all mirroring each other.
            yakWeaveSide313 = (GetInstanceID() & 2) == 0 ? 1f : -1f;
            // Masking the instance ID with 14 gives one of 0, 2, …, 14, which puts the first weave
            // scan 0 to 0.168 s after start. With 14 the delay is 0.168 s. This spreads the first
            // scans of many aircraft over several frames.
            nextYakWeaveScan313 = Time.time + (GetInstanceID() & 14) * 0.012f;
            // Clear group goals, group states and their logs.
            yakGroupGoalTarget317 = null; yakGroupGoal317 = Vector3.zero;
            yakGroupNextGoalLog317 = 0f; yakReturnTarget318 = null; yakShotWindowTarget318 = null;
            yakShotWindowUntil318 = yakReturnUntil318 = yakStateNextLog318 = 0f;
            ResetYakObservation323(); yakObservationLog323 = 0f;
            if (IsYak3)
            {
                Debug.Log("[MelsavelYakPursuit-v317] Yak group firing recovery ON; optional weave disabled in v324; other planes unchanged.");
                Debug.Log("[MelsavelYakState-v318] Group state priority enabled; optional weave disabled in v324; solo fights and other aircraft unchanged.");
                Debug.Log("[MelsavelYakState-v323] v318 restored on v322; shared timed group-state observation and lifecycle cleanup enabled.");
            }
            // Solo reaim lifecycle.
            ResetBfYakReaim315(null);
            yakGroupTrackedTarget277 = null; yakGroupMode277 = false;
            // v294-v295: Yak side cover/reset lifecycle and retarget cooldown.
            yakGroupHoldNextLog286 = 0f; yakGroupRetargetAt295 = 0f;
            yakCoverEnemy296 = yakCoverAlly296 = null;
            yakCoverUntil296 = yakCoverReadyAt296 = 0f;
            // Yak tail-defense and attack ownership locks.
            yakTailThreat297 = null; yakDefenseUntil297 = yakTailNextLog297 = 0f;
            yakTailCandidate298 = null; yakTailCandidateAt298 = yakAttackHeldNextLog298 = 0f;
            // Gun statistics for group fights are counters for each sortie, so they restart from
            // zero here.
            groupGunChecks298 = groupGunShots298 = groupGunHits298 = 0;
            groupGunClose298 = groupGunFar298 = groupGunAngle298 = groupGunBlocked298 = 0;
            groupGunDamage298 = 0f;
            // Yak close-range orbit and unstick lifecycle.
            yakCloseOrbit296 = yakResetAt296 = yakResetReadyAt296 = 0f;
            yakReentryUntil296 = 0f; yakSpacingOut296 = false;
            ResetFlightDiagnostics283();
            // The first flight-diagnostic modifier is due one second into the sortie, not right
            // away.
            diag283NextModifier = Time.time + 1f;
            ResetYakTracking237();
            yakNextDuelShotLog = 0f;
            duelShotStages238 = 0; nextDuelSample238 = 0f;
            // Fw emergency catch-up.
            yakFwObservedOpponent184 = null;
            yakFwLastGap184 = yakFwLastSample184 = 0f;
            yakFwStallSeconds184 = 0f;
            yakFwCatchupUntil184 = yakFwCatchupReadyAt184 = 0f;
            ResetFw190Cycle();
            if (IsMe262)
            {
                // Bit 0 of the instance ID picks the jet's preferred side, +1 or -1, just as the
                // weave side is chosen above.
                jetSide = (GetInstanceID() & 1) == 0 ? 1 : -1;
                jetPhase = JetPhase.BuildSpeed;
                jetPhaseAt = Time.time;
                jetNextWaypointAt = 0f;
                jetShotsThisPass = 0;
                // The jet keeps its first target locked for 2.4 s after spawn.
                jetTargetLockUntil = Time.time + 2.4f;
                jetNextGunStatusAt = 0f;
                jetExitHeading = Forward; jetExitOrigin = Center;
                jetNextThreatScanAt = 0f; jetClosestHostileRange = 999f; jetPursuerOnTail = false;
                jetHeadOnThreat = jetUnderGunThreat = jetTurnbackThreat = false;
                jetReturnWaypoint = jetReturnHeading = Vector3.zero;
                jetReturnHeld = false; jetReturnTurnStartedAt = 0f;
                jetTrackedTarget133 = null; jetTrackedHeading133 = Vector3.zero;
                jetTrackedAt133 = jetTargetTurnDegPerSec133 = 0f;
                jetNextSupportScanAt = jetSupportUntil = jetSupportReadyAt = 0f;
                jetSupportAlly = jetSupportEnemy = null;
                // Limited lock commitment, reload, and targeted second attack.
                jetAttackCommitUntil = 0f;
                // Both magazines start full with no reload pending. The first machine-gun shot is
                // allowed 0.13 s after the first cannon shot.
                jetCannonAmmo = JetMagazineSize;
                jetMachineGunAmmo = JetMachineGunMagazineSize;
                jetCannonNextShot = Time.time;
                jetMachineGunNextShot = Time.time + 0.13f;
                jetCannonReloadUntil = jetMachineGunReloadUntil = 0f;
                jetRegisteredHitsThisPass = jetFailedPasses = 0;
                jetReattackAllowedAt = jetRecentlyHitUntil = 0f;
                // If the unit or its data is missing, 720 is used as the health value. The last
                // sample and the attack-start value get the same number, so the first health
                // comparison shows no damage taken.
                jetHealthLastSample = jetAttackStartHealth = unit != null && unit.data != null ? unit.data.health : 720f;
                jetSetupGateV95 = "initializing";
                jetPhaseSwitchesV95 = jetAttackStartsV95 = 0;
                jetLastStatusAtV95 = 0f;
                jetBattleShots134 = jetBattleHits134 = jetBattleAttacks134 = 0;
                // The first battle report is due 4.5 s after spawn.
                jetNextBattleReport134 = Time.time + 4.5f;
                Debug.Log("[MelsavelMe262-v134] SPAWN: jet-only 175u gun envelope, 23deg cone, 0.18s shots, attack telemetry; old tank models unchanged.");
            }
            germanSupportReadyAt = 0f;
            if (IsFw190)
            {
                Debug.Log("[MelsavelFw190] v0.7.22.49 REAL PITCH LOOPS + short speed burst + live Spitfire reacquisition; earlier dive brake, wing roll, 30 damage preserved.");
            }
            if (IsYak3) Debug.Log("[MelsavelYak3-v183] Yak-3 active: 105deg turn, 25/35 speed, 17dmg; shared damage/ace/gun framework.");
            if (IsYak3)
            {
                Debug.Log("[MelsavelBalance-v184] Yak3 arcade pacing loaded: temporary Fw190 catch-up for stalled chases; Bf109 match-only turn equalizer.");
            }
            if (!IsYak3 && !IsSpitfire && !IsFw190 && !IsMe262 && !IsDiveBomber)
            {
                Debug.Log("[MelsavelBfYak-v185] Installed: Yak3-specific always-engaged arcade flight, short curved turn reset, no long straight extension; other matchups unchanged.");
                Debug.Log("[MelsavelBfRoll-v197] ACTIVE: model-only Bf109 barrel rolls disabled against Yak-3; normal banking and other opponents unchanged.");
                Debug.Log("[MelsavelBfYak-v193] ACTIVE: Yak-3 matchup can trigger true 360-degree Bf109 PITCH loops; v185 chase retained, v186 cosmetic roll suppressed vs Yak by v197.");
                Debug.Log("[MelsavelBfYak-v196] ACTIVE: threat-aware Yak3 disengage/return, safe attack commits; no fighter stats or weapon changes.");
                Debug.Log("[MelsavelBfYak-v198] ACTIVE: 1v1 return/shot transitions, bounded Yak turn prediction, persistent rear threat; no airframe or gun stat changes.");
                Debug.Log("[MelsavelBfYak-v199] ACTIVE: Yak-only short curved departure; no 6.8s locked-heading straight flight; gun, engine, Yak AI unchanged.");
                Debug.Log("[MelsavelBfYak-v202] ACTIVE: real bounded departure ARC and Yak-only bounded near-miss steering; no stat or other aircraft changes.");
                Debug.Log("[MelsavelBfLoop-v278] ACTIVE: existing pitch-loop state enabled in group return phase; physics guards unchanged.");
            }
            if (IsSpitfire) Debug.Log("[MelsavelSpitfire] v0.7.22.48 WIDE-TURN + GENTLE EXTENDED FW190 CLIMB + SMOOTH RECOVERY ACTIVE");

            // Shared combat state is reset through ResetSortieCombat. The lines after it clear the
            // fighter-specific leftovers that it does not touch.
            ResetSortieCombat();
            // Also clear any rollover state left from the previous battle.
            attackWindowUntil = 0f;
            extendUntil = 0f;
            bfYakObservedTarget185 = null;
            bfYakLastNose185 = bfYakLastSample185 = 0f;
            bfYakNoProgress185 = bfYakCurveUntil185 = 0f;
            bfYakCurveReadyAt185 = bfYakNextLog185 = 0f;
            bfYakCurveCount185 = 0;
            bfYakLoopTarget193 = null; bfYakLoopPressure193 = 0f;
            // These start delays hold back each behaviour after sortie start: the Bf–Yak loop
            // retry waits 5 s, the visual roll 4.5 s, the Bf loop 2.5 s, and Spitfire turn caution
            // 2 s.
            bfYakLoopRetryAt193 = Time.time + 5f;
            bfYakLoopNextLog241 = 0f;
            bfYakRealLoops193 = 0;
            ResetBfYakDecision196();
            bfYakTightTurnNextLog285 = 0f;
            bfVisualRollStart186 = -1f;
            bfVisualRollReadyAt186 = Time.time + 4.5f;
            bfVisualRollDirection186 = 1f; bfVisualRollTurnTime186 = 0f; bfVisualRollCount186 = 0;
            // The Spitfire goes back to plain engagement, with no response window open.
            spitfireResponse = SpitfireResponse.Engage;
            spitfireResponseEnds = spitfireResponseStarts = 0f;
            bfNextEscape = bfTailPressure = bfLosingTurn = bfLoopPressure = bfLoopDecisionReadyAt = 0f;
            bfReturnShots = bfUnproductiveLoops = 0;
            bfAttackCommitUntil = 0f;
            bfObservedTargetForward = Vector3.zero; bfTargetTurning = 0f;
            ResetBfAimTracking();
            bfBreakTurnStarts = bfBreakHeightTarget = bfBreakTurnReadyAt = 0f;
            bfThreatApproachingAim = false;
            bfPreemptiveReadyAt = 0f;
            bfPostLoopReviewed = false;
            bfBreakTurnSideSign = bfSeparationSideSign = 1f;
            bfSeparationStarted = bfInterceptStarted = bfInterceptNextAim = 0f;
            bfInterceptPoint = Vector3.zero;
            bfTurnResetReadyAt = 0f;
            bfLoopRadians = 0f; bfLoopRollingOut = bfLoopCommitFull = false;
            bfLoopRollElapsed = 0f;
            bfLoopReadyAt = Time.time + 2.5f;
            bfPostLoopAgilityUntil = 0f;
            bfCounterattackClearSince = 0f; bfCounterattackRolledThisBreak = false;
            bfCounterattackStarts = bfCounterattackEnds = bfCounterattackReadyAt = 0f;
            bfCounterattackNextAim = 0f; bfCounterattackAim = Vector3.zero;
            bfCounterattackHitsAtStart = bfCounterattackAttempts = 0;
            ResetBfAdaptiveLearning();
            spitfireJinkUntil = spitfireJinkReadyAt = 0f; spitfireJinkSign = 1f;
            spitfireCommittedTarget = null;
            spitfireAttackCommitUntil = spitfireAttackRecoveryUntil = 0f;
            spitfireNextCommitCheck = 0f;
            spitfireWasJinking = false;
            spitfireTeamCoordinationActive = false;
            spitfireTeamRetargetReadyAt = 0f;
            spitfireRearThreat = null;
            spitfireRearThreatUntil = 0f;
            spitfireThreatNextLog = 0f;
            spitfireThreatCandidate = null; spitfireThreatCandidateSince = 0f;
            // ClearSpitfireSupport runs before this fighter's own supporter link is cleared, so
            // any ally that this fighter was supporting is released as well.
            ClearSpitfireSupport(); spitfireSupportReadyAt = 0f;
            spitfireSupporter = null; spitfireSupportedUntil = 0f;
            spitfireRescueCandidate = null; spitfireRescueAllyCandidate = null;
            spitfireRescueCandidateSince = 0f;
            spitfireRescuesThisBattle = 0;
            spitfireSupportUnsafeSince = 0f;
            spitfireSupportNextLog = 0f;
            spitfireTurnCautionUntil = 0f;
            spitfireTurnCautionReadyAt = Time.time + 2f;
            spitfireTurnCautionHeading = Vector3.zero;
            spitfireTurnCautionNextLog = 0f;
            spitfireIncomingThreat = spitfireIncomingCandidate = null;
            spitfireIncomingCandidateSince = spitfireIncomingUntil = 0f;
            spitfireIncomingNextScan = spitfireIncomingRisk = 0f;
            spitfireIncomingCount = 0; spitfireIncomingNextLog = 0f;
            spitfireLastFlatForward = Vector3.zero;
            spitfireTightTurnSeconds = 0f;
            spitfireWidenUntil = 0f; spitfireWidenStartedAt = 0f;
            // The first wide turn is delayed by 5 s plus 0.35 times cruisePhase. For example, a
            // cruisePhase of 2 gives 5.7 s after start.
            spitfireWidenReadyAt = Time.time + 5f + cruisePhase * 0.35f;
            spitfireWidenHeading = Vector3.zero; spitfireWidenSign = 1f;
            spitfireFwClimbActive = false; spitfireFwPursuitHeight = 0f;
        }

        /// <summary>
        /// This method has two modes. A flying aircraft is parked back at its recorded home pose
        /// and its battle state is cleared, and the method returns early. An aircraft that is not
        /// flying takes its current transform as the new home on every call, so a move made by the
        /// user while placing is picked up.
        /// </summary>
        private void HoldInPlacement()
        {
            if (flightStarted)
            {
                // Return to the inert placement state. Keep the aircraft where
                // the user placed it and clear all transient battle state.
                flightStarted = false;
                ResetDamageStage();
                ResetAceState();
                // Only a subset of state is cleared here, namely target, ground target, speed and
                // the Spitfire team links. A full sortie reset is left to
                // ResetLegacyFighterSortie.
                target = null;
                // Reset every Spitfire team flag before inert parked state.
                spitfireCommittedTarget = null;
                spitfireAttackCommitUntil = spitfireAttackRecoveryUntil = 0f;
                spitfireNextCommitCheck = 0f;
                spitfireWasJinking = false;
                spitfireTeamCoordinationActive = false;
                spitfireTeamRetargetReadyAt = 0f;
                spitfireRearThreat = null;
                spitfireRearThreatUntil = 0f;
                spitfireThreatCandidate = null; spitfireThreatCandidateSince = 0f;
                ClearSpitfireSupport();
                spitfireSupporter = null; spitfireSupportedUntil = 0f;
                spitfireRescueCandidate = spitfireRescueAllyCandidate = null;
                spitfireRescueCandidateSince = 0f;
                spitfireSupportUnsafeSince = 0f;
                spitfireTurnCautionUntil = 0f; spitfireTurnCautionReadyAt = 0f;
                spitfireTurnCautionHeading = Vector3.zero;
                spitfireIncomingThreat = spitfireIncomingCandidate = null;
                spitfireIncomingCandidateSince = spitfireIncomingUntil = 0f;
                spitfireIncomingNextScan = spitfireIncomingRisk = 0f; spitfireIncomingCount = 0;
                groundTarget = null;
                speed = 0f;
                flightPosition = home;
                flightRotation = placementRotation;
                // The transform and the stored flight position and rotation are all set to the
                // same pose. This keeps the flight state from driving the aircraft back toward
                // where it was flying.
                transform.SetPositionAndRotation(home, placementRotation);
                if (model != null)
                {
                    // Model tilt and propeller spin are reset to identity, so the parked aircraft
                    // shows no leftover bank or blade angle.
                    model.transform.localRotation = Quaternion.identity;
                }

                if (propeller != null)
                {
                    propeller.localRotation = Quaternion.identity;
                }

                Debug.Log("[MelsavelFighter] Placement resumed; aircraft parked.");
                return;
            }

            // Placement mode: the user's latest position and rotation become the home pose that a
            // later park returns to.
            home = transform.position;
            placementRotation = transform.rotation;
            flightPosition = home;
            flightRotation = placementRotation;
        }

        /// <summary>
        /// Returns the highest walkable surface below or near worldPoint, and fallback if no such
        /// surface is found. The ray starts 95 units above the point and travels 240, so it covers
        /// from 95 above to 145 below.
        /// </summary>
        private float GroundHeightAt(Vector3 worldPoint, float fallback)
        {
            float best = float.NegativeInfinity;
            // The mask ~4 leaves out only layer 2, and trigger colliders are ignored. RaycastAll
            // returns hits in no set order, which is why the loop takes the maximum height rather
            // than the first hit.
            RaycastHit[] hits = Physics.RaycastAll(worldPoint + Vector3.up * 95f, Vector3.down, 240f, ~4, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                // Skip missing colliders, steep surfaces and units.
                if (hit.collider == null || hit.normal.y < 0.24f || hit.collider.GetComponentInParent<Unit>() != null)
                {
                    continue;
                }
                if (hit.point.y > best)
                {
                    best = hit.point.y;
                }
            }
            // The NegativeInfinity sentinel is still there only when every hit was skipped or
            // there were no hits, and in that case the caller's fallback is used.
            return best != float.NegativeInfinity ? best : fallback;
        }

        /// <summary>
        /// Ends this fighter's support role. The ally's supporter fields are cleared only if they
        /// still point to this fighter, so a different Spitfire that has since taken over the ally
        /// keeps its link.
        /// </summary>
        private void ClearSpitfireSupport()
        {
            if (spitfireSupportAlly != null && spitfireSupportAlly.spitfireSupporter == this)
            {
                spitfireSupportAlly.spitfireSupporter = null;
                spitfireSupportAlly.spitfireSupportedUntil = 0f;
            }
            spitfireSupportTarget = null;
            spitfireSupportAlly = null;
            spitfireSupportUntil = 0f;
            spitfireSupportUnsafeSince = 0f;
        }

        /// <summary>
        /// Static test of whether enemy is set to close in on ally, which must be a living hostile
        /// Spitfire, within a short time. Each gate below returns false and leaves danger at 0.
        /// Once all gates pass, danger is a weighted score from 0 to 1, and the result is true only
        /// when the score is 0.48 or more.
        /// </summary>
        private static bool SpitfirePredictsInbound(
            MelsavelFighterAI enemy,
            MelsavelFighterAI ally,
            out float danger)
        {
            danger = 0f;
            if (enemy == null || ally == null || !enemy.Alive || !ally.Alive || !ally.IsSpitfire ||
                enemy.IsDiveBomber || enemy.unit.Team == ally.unit.Team)
            {
                return false;
            }
            Vector3 toAlly = ally.Center - enemy.Center;
            float range = toAlly.magnitude;
            // Enemies closer than 20 or farther than 170 units are not treated as an inbound
            // approach.
            if (range < 20f || range > 170f)
            {
                return false;
            }
            Vector3 direct = toAlly / range;
            // A duel, as reported by the enemy, uses tighter gates. Its range and alignment are
            // checked here, and below it has a shorter prediction window and does not count toward
            // the targeting bonus.
            bool duel = enemy.IsBfDuelAgainst236(ally);
            if (duel)
            {
                // A Bf duel approach counts only when close and nose-on.
                if (range > 90f || Vector3.Dot(enemy.Forward, direct) < 0.87f)
                {
                    return false;
                }
            }
            // Ignore an enemy that the ally is already facing.
            if (Vector3.Dot(ally.Forward, -direct) > 0.4f)
            {
                return false;
            }
            // Each aircraft's velocity is approximated as its forward direction times its speed.
            Vector3 enemyVelocity = enemy.Forward * enemy.speed;
            Vector3 allyVelocity = ally.Forward * ally.speed;
            Vector3 relativeVelocity = allyVelocity - enemyVelocity;
            // The enemy must be closing along the line toward the ally at 6.5 units per second or
            // more.
            if (Vector3.Dot(enemyVelocity - allyVelocity, direct) < 6.5f)
            {
                return false;
            }
            float speedSquared = relativeVelocity.sqrMagnitude;
            // A squared relative speed under 15, which is about 3.9 units per second, would make
            // the closest-approach division unstable, so it is rejected.
            if (speedSquared < 15f)
            {
                return false;
            }
            // Closest-approach time of the ally relative to the enemy, -dot(r, v) / |v|^2. It is
            // clamped to at least 0.15 s, with a ceiling of 0.6 s in a duel and
            // 1.85 s otherwise.
            float timeToClosest = Mathf.Clamp(-Vector3.Dot(toAlly, relativeVelocity) / speedSquared,
                0.15f, duel ? 0.6f : 1.85f);
            // Offset from the enemy to the ally at the predicted moment of closest approach. The
            // ally is dropped if that miss distance is more than 46 units.
            Vector3 projected = toAlly + relativeVelocity * timeToClosest;
            float projectedRange = projected.magnitude;
            if (projectedRange > 46f)
            {
                return false;
            }
            // This measures how well the enemy's nose points at the ally's predicted position.
            // When the predicted miss is almost zero, the current direction is used instead.
            float projectedPursuit = projectedRange > 0.01f
                ? Vector3.Dot(enemy.Forward, projected / projectedRange) : Vector3.Dot(enemy.Forward, direct);
            // An enemy targeting the ally needs less pursuit alignment; any
            // other enemy must also pass close.
            bool targetted = !duel && enemy.target == ally;
            if (Mathf.Max(Vector3.Dot(enemy.Forward, direct), projectedPursuit) <
                (targetted ? 0.67f : 0.84f))
            {
                return false;
            }
            if (!targetted && projectedRange > 32f)
            {
                return false;
            }
            // The score is 0.15 plus 0.22 if the ally is targeted. Four more terms add up to 0.25
            // as range shrinks to 55, 0.19 as the miss shrinks to 6, 0.2 as alignment reaches 1,
            // and 0.12 as the time shrinks to 0.4 s. Example for a targeted ally: range 100, miss
            // 20, alignment 0.9 and time 1.0 give 0.15 + 0.22 + 0.152 + 0.124 + 0.139 + 0.070 =
            // 0.855, so the result is true.
            danger = Mathf.Clamp01(0.15f + (targetted ? 0.22f : 0f) +
                0.25f * Mathf.Clamp01((170f - range) / 115f) +
                0.19f * Mathf.Clamp01((46f - projectedRange) / 40f) +
                0.2f * Mathf.Clamp01((Mathf.Max(Vector3.Dot(enemy.Forward, direct), projectedPursuit) - 0.67f) /
                    0.33f) +
                0.12f * Mathf.Clamp01((1.85f - timeToClosest) / 1.45f));
            return danger >= 0.48f;
        }

        /// <summary>
        /// True only while the promoted threat is alive, hostile, and still inside the 0.28 s
        /// window that UpdateSpitfireIncomingThreat sets each time it confirms the threat.
        /// </summary>
        private bool SpitfireHasIncomingThreat()
        {
            return IsSpitfire && spitfireIncomingThreat != null &&
                   spitfireIncomingThreat.Alive &&
                   spitfireIncomingThreat.unit.Team != unit.Team &&
                   Time.time < spitfireIncomingUntil;
        }

        /// <summary>
        /// True while the Spitfire is not jinking and has a live target. It also needs one of two
        /// things: an open commitment on that same target, or an open recovery window after a jink.
        /// The recovery window does not check which target is committed.
        /// </summary>
        private bool SpitfireOffenseProtected
        {
            get
            {
                return IsSpitfire && target != null && target.Alive &&
                       Time.time >= spitfireJinkUntil &&
                       ((spitfireCommittedTarget == target &&
                         Time.time < spitfireAttackCommitUntil) ||
                        Time.time < spitfireAttackRecoveryUntil);
            }
        }
        /// <summary>
        /// Needs an immediate rear threat between 4 and 54 units away.
        /// </summary>
        private bool SpitfireRearEmergency()
        {
            if (!SpitfireHasImmediateRearThreat())
            {
                return false;
            }
            Vector3 chase = spitfireRearThreat.Center - Center;
            float range = chase.magnitude;
            if (range < 4f || range > 54f)
            {
                return false;
            }
            Vector3 direct = chase / range;
            // The threat must be behind this Spitfire.
            if (Vector3.Dot(Forward, direct) >= -0.4f)
            {
                return false;
            }
            // The threat must sit more than about 114 degrees off this nose. Its own nose must
            // point here within about 31 degrees when the range is under 27, and within
            // about 23 degrees beyond that.
            return Vector3.Dot(spitfireRearThreat.Forward, -direct) >
                (range < 27f ? 0.86f : 0.92f);
        }

        private bool SpitfireIncomingEmergency()
        {
            // A risk of 0.84 or more is needed. The stored risk can include the 0.08 bonus given
            // to the current pick, so the raw prediction score may be as low as 0.76.
            if (!SpitfireHasIncomingThreat() || spitfireIncomingRisk < 0.84f)
            {
                return false;
            }
            Vector3 approach = Center - spitfireIncomingThreat.Center;
            float range = approach.magnitude;
            if (range < 4f || range > 66f)
            {
                return false;
            }
            // The threat's nose must point at this Spitfire within about 35 degrees.
            if (Vector3.Dot(spitfireIncomingThreat.Forward, approach / range) <= 0.82f)
            {
                return false;
            }
            // In a duel only a range under 48 qualifies, otherwise being the threat's
            // target does. Either way, being inside 40 units with a risk of 0.94 or more is
            // enough.
            return (spitfireIncomingThreat.IsBfDuelAgainst236(this)
                       ? range < 48f
                       : spitfireIncomingThreat.target == this) ||
                   (range < 40f && spitfireIncomingRisk >= 0.94f);
        }

        /// <summary>
        /// Manages the short attack commitment that SpitfireOffenseProtected reads. When a jink
        /// ends, it opens a 1.10 s recovery window. While the target stays lined up, it renews the
        /// commitment every 0.18 s.
        /// </summary>
        private void UpdateSpitfireAttackPriority()
        {
            if (!IsSpitfire)
            {
                return;
            }
            bool jinking = Time.time < spitfireJinkUntil;
            // This detects the frame where a jink ends. spitfireWasJinking is updated only after
            // this check, so the recovery window opens just once per jink. The same check also
            // cancels turn caution and widening.
            if (spitfireWasJinking && !jinking && target != null && target.Alive)
            {
                spitfireAttackRecoveryUntil = Time.time + 1.10f;
                spitfireTurnCautionUntil = 0f;
                spitfireWidenUntil = 0f;
            }
            spitfireWasJinking = jinking;
            // A lost, dead or dive-bomber target drops the commitment and the recovery window at
            // once.
            if (target == null || !target.Alive || target.IsDiveBomber)
            {
                spitfireCommittedTarget = null;
                spitfireAttackCommitUntil = spitfireAttackRecoveryUntil = 0f;
                return;
            }
            // Re-check the commitment periodically, never while jinking.
            if (Time.time < spitfireNextCommitCheck || jinking)
            {
                return;
            }
            spitfireNextCommitCheck = Time.time + 0.18f;
            Vector3 toTarget = target.Center - Center;
            float range = toTarget.magnitude;
            // The target must lie between AvoidanceRadius and 126 units away, within about 36
            // degrees of the nose, and have a clear line of fire.
            if (range < AvoidanceRadius || range > 126f)
            {
                return;
            }
            if (Vector3.Dot(Forward, toTarget / range) < 0.81f)
            {
                return;
            }
            if (!ClearShot(Center, target.Center, unit, target.unit))
            {
                return;
            }
            spitfireCommittedTarget = target;
            // An ace pilot commits for 1.22 s and others for 1.05 s. These are longer than the
            // 0.18 s check interval, so a target that stays lined up keeps the commitment without
            // a break.
            spitfireAttackCommitUntil = Time.time + (acePilot ? 1.22f : 1.05f);
            spitfireWidenUntil = 0f;
            spitfireTurnCautionUntil = 0f;
        }

        /// <summary>
        /// Every 0.16 s, scans all fighters for a predicted inbound approach with a clear line of
        /// fire. The riskiest one becomes the candidate, and it is promoted to
        /// spitfireIncomingThreat only after staying the best pick for 0.24 s.
        /// </summary>
        private void UpdateSpitfireIncomingThreat()
        {
            if (!IsSpitfire || Time.time < spitfireIncomingNextScan)
            {
                return;
            }
            spitfireIncomingNextScan = Time.time + 0.16f;
            MelsavelFighterAI bestThreat = null;
            float bestRisk = 0f;
            int count = 0;
            foreach (MelsavelFighterAI enemy in Fighters)
            {
                float risk;
                if (!SpitfirePredictsInbound(enemy, this, out risk) ||
                    !ClearShot(enemy.Center, Center, enemy.unit, unit))
                {
                    continue;
                }
                if (risk > 0.57f)
                {
                    // spitfireIncomingCount counts every enemy above 0.57 risk, not only the one
                    // that is picked.
                    count++;
                }
                // The current candidate or threat gets 0.08 added to its
                // risk, so a rival must beat it by that margin before the pick switches. The
                // stored spitfireIncomingRisk keeps this bonus.
                float effectiveRisk = risk + (enemy == spitfireIncomingCandidate ||
                    enemy == spitfireIncomingThreat ? 0.08f : 0f);
                if (effectiveRisk > bestRisk)
                {
                    bestRisk = effectiveRisk;
                    bestThreat = enemy;
                }
            }
            spitfireIncomingCount = count;
            if (bestThreat != null)
            {
                // A new best pick restarts the hold timer. With 0.16 s scans, a new candidate
                // first seen at t=0 is not yet old enough at t=0.16, and is promoted at t=0.32.
                if (spitfireIncomingCandidate != bestThreat)
                {
                    spitfireIncomingCandidate = bestThreat;
                    spitfireIncomingCandidateSince = Time.time;
                }
                if (Time.time - spitfireIncomingCandidateSince >= 0.24f)
                {
                    bool changed = spitfireIncomingThreat != bestThreat;
                    spitfireIncomingThreat = bestThreat;
                    // Each confirming scan extends the threat window by 0.28 s, which is longer
                    // than the 0.16 s scan interval. A threat that stays the best pick therefore
                    // never lapses between scans.
                    spitfireIncomingUntil = Time.time + 0.28f;
                    spitfireIncomingRisk = bestRisk;
                    if (changed && MelsavelDiagnostics.Verbose &&
                        Time.time >= spitfireIncomingNextLog)
                    {
                        Debug.Log("[MelsavelSpitfire v93.12.5] INBOUND WARNING: predicted closing approach, " +
                                  "maintaining independent target awareness.");
                        spitfireIncomingNextLog = Time.time + 2.5f;
                    }
                }
            }
            else
            {
                // When no enemy qualifies, only the candidate is cleared. A promoted threat stays
                // until its window runs out.
                spitfireIncomingCandidate = null;
                spitfireIncomingCandidateSince = 0f;
            }
            // Once the window has passed or the threat has died, the threat and its risk are
            // cleared together. This keeps SpitfireIncomingEmergency from reading a stale risk.
            if (Time.time >= spitfireIncomingUntil || spitfireIncomingThreat == null ||
                !spitfireIncomingThreat.Alive)
            {
                spitfireIncomingThreat = null;
                spitfireIncomingRisk = 0f;
            }
        }

        /// <summary>
        /// Rates how hard enemy is pressing ally, a live member of this fighter's team. The result
        /// is true with an unbounded danger score once the gates pass. The predicted-closure path
        /// works only when ally is a Spitfire, because SpitfirePredictsInbound requires that.
        /// </summary>
        private bool SpitfireRescuePressure(MelsavelFighterAI enemy, MelsavelFighterAI ally,
                                            out float danger)
        {
            danger = 0f;
            if (enemy == null || ally == null || !enemy.Alive || !ally.Alive ||
                enemy.IsDiveBomber || enemy.unit.Team == unit.Team ||
                ally.unit.Team != unit.Team)
            {
                return false;
            }
            Vector3 attackVector = ally.Center - enemy.Center;
            float range = attackVector.magnitude;
            if (range < 12f || range > 165f)
            {
                return false;
            }
            Vector3 direct = attackVector / range;
            float enemyPursuit = Vector3.Dot(enemy.Forward, direct);
            float allySector = Vector3.Dot(ally.Forward, -direct);
            bool targetted = enemy.target == ally;
            bool immediate = ally.SpitfireHasImmediateRearThreat() &&
                             ally.spitfireRearThreat == enemy;
            float futureRisk;
            bool predictedCollision = SpitfirePredictsInbound(enemy, ally, out futureRisk);
            // A predicted closure or an immediate rear threat skips the
            // sector, pursuit and targeting checks.
            if (!immediate && !predictedCollision &&
                (range > 112f || allySector > -0.25f ||
                 enemyPursuit < (targetted ? 0.74f : 0.92f)))
            {
                return false;
            }
            if (!immediate && !ClearShot(enemy.Center, ally.Center, enemy.unit, ally.unit))
            {
                return false;
            }
            // Danger can reach 191: 55 for an immediate threat, 25 for targeting, up to 63 for
            // predicted closure, 28 for range and 20 for pursuit. Example: an immediate, targeted
            // enemy at range 60 with pursuit 0.95 and no prediction scores 55 + 25 + 22.6 + 15 =
            // 117.6.
            danger = (immediate ? 55f : 0f) + (targetted ? 25f : 0f) +
                     (predictedCollision ? 25f + 38f * futureRisk : 0f) +
                     Mathf.Clamp01((165f - range) / 130f) * 28f +
                     Mathf.Clamp01((enemyPursuit - 0.7f) * 3f) * 20f;
            return true;
        }

        /// <summary>
        /// Scores from 0 to 1 how dangerous attacker is to this Spitfire. It returns 0 unless the
        /// attacker is hostile, between AvoidanceRadius and 135 units away, pointed within about 49
        /// degrees, and closing at 3.5 units per second or more.
        /// </summary>
        private float SpitfireRescueApproachRisk(MelsavelFighterAI attacker)
        {
            if (!IsSpitfire || attacker == null || !attacker.Alive ||
                attacker.unit.Team == unit.Team)
            {
                return 0f;
            }
            Vector3 from = Center - attacker.Center;
            float range = from.magnitude;
            if (range < AvoidanceRadius || range > 135f)
            {
                return 0f;
            }
            Vector3 direct = from / range;
            float pursuit = Vector3.Dot(attacker.Forward, direct);
            Vector3 attackerVelocity = attacker.Forward * attacker.speed;
            Vector3 ownVelocity = Forward * speed;
            float closing = Vector3.Dot(attackerVelocity - ownVelocity, direct);
            if (pursuit < 0.65f || closing < 3.5f)
            {
                return 0f;
            }
            // The relative offset is projected 0.85 s ahead. An attacker whose predicted offset
            // would be more than 84 units away scores 0.
            Vector3 predictedOffset = from + (ownVelocity - attackerVelocity) * 0.85f;
            if (predictedOffset.magnitude > 84f)
            {
                return 0f;
            }
            // The weights are 0.64 for pursuit, full at 0.95, plus 0.18 for range, full at 40 or
            // less, plus 0.14 for closing speed, full at 28.5, plus 0.14 if the attacker targets
            // this fighter. The total can reach 1.1 and is clamped to 1.
            return Mathf.Clamp01(0.64f * Mathf.Clamp01((pursuit - 0.65f) / 0.3f) +
                                 0.18f * Mathf.Clamp01((135f - range) / 95f) +
                                 0.14f * Mathf.Clamp01((closing - 3.5f) / 25f) +
                                 (attacker.target == this ? 0.14f : 0f));
        }

        /// <summary>
        /// Picks the point a rescuer should fly to against attacker. It is the attacker's own
        /// position when the attacker is within 36 units or its nose is almost vertical. Otherwise
        /// it is a point behind and to one side of the attacker's predicted position.
        /// </summary>
        private Vector3 SpitfireSafeRescuePoint(MelsavelFighterAI attacker)
        {
            // This vector runs from this fighter to the attacker, so its length is the range to
            // the attacker.
            Vector3 awayFromAttacker = attacker.Center - Center;
            float attackerRange = awayFromAttacker.magnitude;
            // A close attacker is approached directly.
            if (attackerRange < 36f)
            {
                return attacker.Center;
            }
            Vector3 predatorNose = UnityEngine.Vector3.ProjectOnPlane(attacker.Forward, UnityEngine.Vector3.up);
            if (predatorNose.sqrMagnitude < 0.01f)
            {
                return attacker.Center;
            }
            predatorNose.Normalize();
            Vector3 predatorRight = Vector3.Cross(Vector3.up, predatorNose).normalized;
            // The side is the half of the attacker's flattened frame that this fighter is already
            // in, so the offset point stays on this fighter's side of the attacker's path. Example
            // at 80 units: boosted is about 0.49, which gives about 24.4 units back, 19.9 to the
            // side, and 0.28 s of lead.
            float side = Vector3.Dot(Center - attacker.Center, predatorRight) >= 0f ? 1f : -1f;
            // This is 0 at 36 units and 1 at 125 units or more. Farther attackers get
            // larger rear and side offsets.
            float boosted = Mathf.InverseLerp(36f, 125f, attackerRange);
            // Lead time is range/290 clamped to 0.12-0.39 s: 0.2 s at 58 units, 0.39 s at 145. The
            // point then moves back along the flattened nose by 15 + 19*boosted and
            // sideways by 8 + 24*boosted.
            return attacker.Center +
                   attacker.Forward * attacker.speed * Mathf.Clamp(attackerRange / 290f, 0.12f, 0.39f) -
                   predatorNose * (15f + 19f * boosted) +
                   predatorRight * (side * (8f + 24f * boosted));
        }
    }
}
