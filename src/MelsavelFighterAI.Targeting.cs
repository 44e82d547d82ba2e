/*
 * Chooses and maintains each fighter's target. FindEnemy is the periodic entry point. It starts
 * with the nearest enemy, then applies type-specific rules that may keep or replace that pick:
 * retention for committed maneuvers, Fw190 pair, rescue and phase holds, protected Spitfire
 * offense, the Yak group lock and YakChooseGroupOrder297, German support and group targeting,
 * Spitfire team targeting, and wingman support. A real target change resets most pursuit, loop,
 * break-turn, counterattack and jink state, so the new engagement starts fresh. Yak helpers keep
 * per-aircraft memory (cover claim, tail threat, return target, retarget cooldown) and read
 * teammates' copies through Fighters so that two Yaks do not double up. The remaining methods are
 * per-update helpers for attack windows, confirming Spitfire rear threats, detecting circling, the
 * Fw climb, and sampling a duel opponent.
 */
using UnityEngine;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Works through priorities in order: return to a remembered target, keep a protected
        /// attack, defend its own tail, hold a recent tail defense, stay on target while spacing,
        /// re-entering or weaving, then cover or group scoring. Any step that does not return falls
        /// through, and ordinary is the final default.
        /// </summary>
        private MelsavelFighterAI YakChooseGroupOrder297(MelsavelFighterAI ordinary, int nearbyAircraft)
        {
            // Group rules apply only if the current target or the candidate is a live Bf109 visual
            // that has flagged a group fight. Otherwise all Yak group memory is wiped, so a stale
            // return or tail threat cannot carry into a duel.
            if (!(IsLiveFighter295(target) && target.IsBf109Visual186 && target.bfGroupFightSeen235) &&
                !(IsLiveFighter295(ordinary) && ordinary.IsBf109Visual186 && ordinary.bfGroupFightSeen235))
            {
                yakTailCandidate298 = null;
                ResetYakObservation323();
                yakReturnTarget318 = null;
                yakReturnUntil318 = 0f;
                return ordinary;
            }

            // Clears both timer and target once the return window expires, so later passes do not
            // revive an old target.
            if (yakReturnUntil318 > 0f && Time.time >= yakReturnUntil318)
            {
                yakReturnUntil318 = 0f;
                yakReturnTarget318 = null;
            }

            // Returns to the target that was left to defend the tail, but only while the window
            // lasts and it is within 145 units (21025 = 145²). A tail threat that
            // YakTailOverridesAttack298 accepts still wins over the return.
            if (Time.time < yakReturnUntil318 && IsLiveFighter295(yakReturnTarget318) &&
                yakReturnTarget318.IsBf109Visual186 &&
                (yakReturnTarget318.Center - Center).sqrMagnitude < 21025f)
            {
                MelsavelFighterAI returnThreat = YakFindTailThreat297(false);
                if (returnThreat == null || !YakTailOverridesAttack298(returnThreat))
                {
                    yakTailThreat297 = null;
                    yakDefenseUntil297 = 0f;
                    // Throttles the log to one line every 2.5 s per Yak.
                    if (Time.time >= yakStateNextLog318)
                    {
                        yakStateNextLog318 = Time.time + 2.5f;
                        Debug.Log("[MelsavelYakState-v318] return yak=" + GetInstanceID() +
                                  " target=" + yakReturnTarget318.GetInstanceID());
                    }
                    return yakReturnTarget318;
                }
            }

            // Keeps a live Bf109 target when its attack is protected or a group shot window is
            // open. This holds only if the tail threat does not override, so a watched but weaker
            // threat is logged and ignored.
            bool groupShotWindow = YakGroupShotWindow318();
            bool protectAttack = IsLiveFighter295(target) && target.IsBf109Visual186 &&
                                 (YakProtectAttack297() || groupShotWindow);
            MelsavelFighterAI tailThreat = YakFindTailThreat297(false);
            bool tailOverrides = YakTailOverridesAttack298(tailThreat);

            if (protectAttack && !tailOverrides)
            {
                if (tailThreat != null && Time.time >= yakAttackHeldNextLog298)
                {
                    yakAttackHeldNextLog298 = Time.time + 2f;
                    Debug.Log("[MelsavelYakGroup-v298] hold attack yak=" + GetInstanceID() +
                              " target=" + target.GetInstanceID() +
                              " watchedTail=" + tailThreat.GetInstanceID());
                }
                yakDefenseUntil297 = 0f;
                yakTailThreat297 = null;
                return target;
            }

            // Defends the tail. A Bf109 target abandoned for the threat is stored as the return
            // target. Cover and spacing state are cleared so the defense does not mix with assist
            // or departure, and yakDefenseUntil297 commits to the threat for 1 s.
            if (tailThreat != null)
            {
                if (IsLiveFighter295(target) && target.IsBf109Visual186 && target != tailThreat)
                {
                    yakReturnTarget318 = target;
                }
                if (Time.time >= yakTailNextLog297)
                {
                    yakTailNextLog297 = Time.time + 2f;
                    // Labels the interrupted activity by the first match: spacing out gives
                    // departure, an active cover enemy gives assist, a different target gives
                    // retarget, otherwise pursuit.
                    string interrupted = yakSpacingOut296
                        ? "departure"
                        : yakCoverEnemy296 != null
                            ? "assist"
                            : target != tailThreat ? "retarget" : "pursuit";
                    Debug.Log("[MelsavelYakGroup-v298] defend tail yak=" + GetInstanceID() +
                              " threat=" + tailThreat.GetInstanceID() +
                              " brokeAttack=" + protectAttack +
                              " interrupted=" + interrupted);
                }
                yakTailThreat297 = tailThreat;
                yakDefenseUntil297 = Time.time + 1f;
                yakCoverAlly296 = yakCoverEnemy296 = null;
                yakSpacingOut296 = false;
                yakCloseOrbit296 = yakReentryUntil296 = 0f;
                return tailThreat;
            }

            // Keeps the tail threat until the 1 s commitment ends, even if this pass found none,
            // which prevents flicker when detection drops for a frame.
            if (Time.time < yakDefenseUntil297 && IsLiveFighter295(yakTailThreat297))
            {
                return yakTailThreat297;
            }

            yakTailThreat297 = null;
            // Spacing out, a re-entry window or weaving keeps the current Bf109, so those
            // maneuvers are not cut short by rescoring.
            if (IsLiveFighter295(target) && target.IsBf109Visual186 &&
                (yakSpacingOut296 || Time.time < yakReentryUntil296 || YakWeaving313))
            {
                return target;
            }

            // Uses cover and group scoring only with two or more other aircraft nearby and a Bf109
            // candidate. A cover target takes precedence over the group score.
            if (nearbyAircraft >= 2 && ordinary != null && ordinary.IsBf109Visual186)
            {
                return YakChooseCoverTarget296() ?? YakChooseGroupTarget295(ordinary);
            }

            return ordinary;
        }

        /// <summary>
        /// The claim stays valid while its timer runs, both aircraft live, the enemy still targets
        /// the ally and is within 105 units of this Yak (11025 = 105²), and the enemy's nose points
        /// at the ally within about 48.7° (dot 0.66).
        /// </summary>
        private bool YakCoverClaimActive296()
        {
            if (Time.time < yakCoverUntil296 && IsLiveFighter295(yakCoverAlly296) &&
                IsLiveFighter295(yakCoverEnemy296) && yakCoverEnemy296.target == yakCoverAlly296 &&
                (yakCoverEnemy296.Center - Center).sqrMagnitude <= 11025f)
            {
                return Vector3.Dot(yakCoverEnemy296.Forward,
                                   (yakCoverAlly296.Center - yakCoverEnemy296.Center).normalized) >= 0.66f;
            }
            return false;
        }

        private MelsavelFighterAI YakChooseCoverTarget296()
        {
            if (YakCoverClaimActive296())
            {
                return yakCoverEnemy296;
            }

            // Drops a lapsed claim before searching, so a null result leaves no stale cover pair
            // behind.
            yakCoverAlly296 = yakCoverEnemy296 = null;
            // No search during the 4.5 s cooldown set by the last claim, while spacing or weaving,
            // or while this Yak already has a shot.
            if (Time.time < yakCoverReadyAt296 || yakSpacingOut296 || YakWeaving313 || HasFighterShot())
            {
                return null;
            }

            // Stays out of cover duty when its own target is chasing it and CanDuelGunReach237
            // accepts that target's offset and heading.
            if (IsLiveFighter295(target) && target.target == this &&
                CanDuelGunReach237(Center - target.Center, target.Forward))
            {
                return null;
            }

            MelsavelFighterAI bestAlly = null;
            MelsavelFighterAI bestEnemy = null;
            float bestScore = float.NegativeInfinity;
            // Candidates are live Bf109 visuals from another team that have seen a group fight and
            // are chasing a live Yak teammate other than this one.
            foreach (MelsavelFighterAI enemy in Fighters)
            {
                if (!IsLiveFighter295(enemy) || !enemy.IsBf109Visual186 || !enemy.bfGroupFightSeen235 ||
                    enemy.unit.Team == unit.Team || !IsLiveFighter295(enemy.target))
                {
                    continue;
                }

                MelsavelFighterAI ally = enemy.target;
                if (ally == this || !ally.IsYak3 || ally.unit.Team != unit.Team)
                {
                    continue;
                }

                Vector3 enemyToAlly = ally.Center - enemy.Center;
                Vector3 toEnemy = enemy.Center - Center;
                float allyDistance = enemyToAlly.magnitude;
                float enemyDistance = toEnemy.magnitude;
                // Range gates: the ally must be 8 to 68 units from the enemy, and the enemy within
                // 90 units of this Yak.
                if (allyDistance < 8f || allyDistance > 68f ||
                    enemyDistance < 0.1f || enemyDistance > 90f)
                {
                    continue;
                }

                // enemyAim measures the enemy's nose toward the ally; allyFacing is how much the
                // ally faces back at it; ownFacing is this Yak's nose toward the enemy. The check
                // needs the enemy aimed within about 28°, the ally not facing it (at most 0.3),
                // this Yak at least loosely pointed at the enemy (0.22 or more), and a clear line
                // from just ahead of the enemy's nose to the ally.
                float enemyAim = Vector3.Dot(enemy.Forward, enemyToAlly / allyDistance);
                float allyFacing = Vector3.Dot(ally.Forward, -enemyToAlly / allyDistance);
                float ownFacing = Vector3.Dot(Forward, toEnemy / enemyDistance);
                if (enemyAim < 0.88f || allyFacing > 0.3f || ownFacing < 0.22f ||
                    !ClearShot(enemy.Center + enemy.Forward * 4.7f, ally.Center, enemy.unit, ally.unit))
                {
                    continue;
                }

                // Skips an enemy that another Yak teammate already covers with a live claim or is
                // shooting at, so two Yaks do not converge on one rescue.
                bool alreadyCovered = false;
                foreach (MelsavelFighterAI other in Fighters)
                {
                    if (other == this || other == ally || !IsLiveFighter295(other) || !other.IsYak3 ||
                        other.unit.Team != unit.Team)
                    {
                        continue;
                    }

                    if (other.yakCoverEnemy296 == enemy && other.YakCoverClaimActive296() ||
                        other.target == enemy && other.HasFighterShot())
                    {
                        alreadyCovered = true;
                        break;
                    }
                }

                if (alreadyCovered)
                {
                    continue;
                }

                // Worked example: enemyAim 0.95, allyFacing -0.5, ownFacing 0.6, enemy 40 away,
                // ally gap 30 gives 28.5 + 7 + 12 - 15.2 - 6 = 26.3. The highest score wins.
                float score = enemyAim * 30f - allyFacing * 14f + ownFacing * 20f -
                              0.38f * enemyDistance - 0.2f * allyDistance;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestEnemy = enemy;
                    bestAlly = ally;
                }
            }

            // A claim lasts 2.2 s and blocks a new search for 4.5 s. YakCoverClaimActive296
            // revalidates it on every later pass.
            if (bestEnemy != null)
            {
                yakCoverAlly296 = bestAlly;
                yakCoverEnemy296 = bestEnemy;
                yakCoverUntil296 = Time.time + 2.2f;
                yakCoverReadyAt296 = Time.time + 4.5f;
                Debug.Log("[MelsavelYakGroup-v297] wingman cover yak=" + GetInstanceID() +
                          " ally=" + bestAlly.GetInstanceID() +
                          " threat=" + bestEnemy.GetInstanceID());
            }

            return bestEnemy;
        }

        /// <summary>
        /// Spreads Yaks across Bf109s by penalizing enemies that teammates already target. It
        /// returns ordinary when ordinary is not a Bf109, the current target is a live non-Bf109,
        /// no Yak teammate is within 260 units, or fewer than two Bf109 enemies are in range.
        /// </summary>
        private MelsavelFighterAI YakChooseGroupTarget295(MelsavelFighterAI ordinary)
        {
            if (ordinary == null || !ordinary.IsBf109Visual186)
            {
                return ordinary;
            }

            if (target != null && IsLiveFighter295(target) && !target.IsBf109Visual186)
            {
                return ordinary;
            }

            Vector3 center = Center;
            // 67600 = 260², the shared radius for teammates, candidate enemies and teammates
            // counted on an enemy.
            float groupRangeSqr = 67600f;
            bool allyNearby = false;
            foreach (MelsavelFighterAI ally in Fighters)
            {
                if (ally != this && IsLiveFighter295(ally) && ally.IsYak3 && ally.unit.Team == unit.Team &&
                    (ally.Center - center).sqrMagnitude <= groupRangeSqr)
                {
                    allyNearby = true;
                    break;
                }
            }

            if (!allyNearby)
            {
                return ordinary;
            }

            int candidates = 0;
            MelsavelFighterAI best = null;
            float bestScore = float.NegativeInfinity;
            float currentScore = float.NegativeInfinity;
            foreach (MelsavelFighterAI enemy in Fighters)
            {
                if (!IsLiveFighter295(enemy) || !enemy.IsBf109Visual186 || enemy.unit.Team == unit.Team)
                {
                    continue;
                }

                Vector3 toEnemy = enemy.Center - center;
                if (toEnemy.sqrMagnitude > groupRangeSqr)
                {
                    continue;
                }

                candidates++;
                // Counts teammates that target this enemy and are within 260 units of it. These
                // feed the score penalty.
                int alliesOnTarget = 0;
                foreach (MelsavelFighterAI ally in Fighters)
                {
                    if (ally != this && IsLiveFighter295(ally) && ally.IsYak3 && ally.unit.Team == unit.Team &&
                        ally.target == enemy && (ally.Center - enemy.Center).sqrMagnitude <= groupRangeSqr)
                    {
                        alliesOnTarget++;
                    }
                }

                float score = YakGroupTargetScore295(toEnemy.magnitude, Vector3.Dot(Forward, toEnemy.normalized),
                                                     alliesOnTarget);
                // currentScore is set only when the current target is among the candidates.
                // Otherwise it stays negative infinity, and the stickiness rule below does not
                // apply.
                if (enemy == target)
                {
                    currentScore = score;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = enemy;
                }
            }

            if (candidates < 2 || best == null)
            {
                return ordinary;
            }

            // Stickiness keeps the current target when it is already best, the 2.4 s retarget
            // cooldown runs, the advantage is under 18, or the Yak is weaving or has a shot.
            // Example: current -20 and best -5 gives a gap of 15, so the Yak stays.
            if (currentScore > float.NegativeInfinity &&
                (best == target || Time.time < yakGroupRetargetAt295 || bestScore - currentScore < 18f ||
                 YakWeaving313 || HasFighterShot()))
            {
                return target;
            }

            // Starts the retarget cooldown, so the next switch must wait 2.4 s.
            if (best != target)
            {
                yakGroupRetargetAt295 = Time.time + 2.4f;
                if (MelsavelDiagnostics.Verbose)
                {
                    Debug.Log("[MelsavelYakGroup-v295] id=" + GetInstanceID() +
                              " target=" + best.GetInstanceID() +
                              " previous=" + (target != null ? target.GetInstanceID().ToString() : "none") +
                              " candidates=" + candidates +
                              " score=" + bestScore.ToString("F1") +
                              " current=" + currentScore.ToString("F1"));
                }
            }

            return best;
        }

        /// <summary>
        /// Each teammate on the enemy costs 48, capped at three, which equals about 133 units of
        /// distance (48 / 0.36). Example: distance 100, alignment 0.5, one teammate gives -36 + 11
        /// - 48 = -73.
        /// </summary>
        private static float YakGroupTargetScore295(float distance, float alignment, int alliesOnTarget)
        {
            return -distance * 0.36f + alignment * 22f - Mathf.Min(alliesOnTarget, 3) * 48f;
        }

        /// <summary>
        /// Live means non-null, component enabled, flight started and Alive. Every Yak selection
        /// filter uses this test.
        /// </summary>
        private static bool IsLiveFighter295(MelsavelFighterAI aircraft)
        {
            return aircraft != null && aircraft.enabled && aircraft.flightStarted && aircraft.Alive;
        }

        /// <summary>
        /// Runs as a periodic pass. The current target is replaced only when a later rule prefers
        /// another, and state is reset only on an actual change.
        /// </summary>
        private void FindEnemy()
        {
            // Schedules the next check first, so the early return for a dead aircraft still keeps
            // the 0.45 s rhythm.
            nextTargetCheck = Time.time + 0.45f;
            if (!Alive)
            {
                target = null;
                return;
            }

            MelsavelFighterAI best = null;
            float bestDistanceSqr = float.MaxValue;
            int nearby = 0;
            int activeOthers = 0;
            float nearbyRangeSqr = 67600f;
            // nearby counts alive others of any team within 260 units, enabled or not.
            // activeOthers counts only enabled ones. best becomes the nearest enemy-team fighter.
            foreach (MelsavelFighterAI fighter in Fighters)
            {
                if (fighter == null || fighter == this || !fighter.Alive)
                {
                    continue;
                }

                if (fighter.enabled)
                {
                    activeOthers++;
                }

                float distanceSqr = (fighter.Center - Center).sqrMagnitude;
                if (distanceSqr <= nearbyRangeSqr)
                {
                    nearby++;
                }

                if (fighter.unit.Team != unit.Team && distanceSqr < bestDistanceSqr)
                {
                    bestDistanceSqr = distanceSqr;
                    best = fighter;
                }
            }

            // For Bf109 visuals, bfGroupFightSeen235 latches true once more than one other active
            // fighter exists and is not cleared here. The duel roster flag requires exactly one
            // other and no group fight seen.
            if (IsBf109Visual186)
            {
                bfGroupFightSeen235 |= activeOthers > 1;
                bfDuelRoster235 = activeOthers == 1 && !bfGroupFightSeen235;
            }

            // Keeps the current target if a committed response is running within 300 units (90000
            // = 300²), or if it is within about 1.26× the nearest distance. Example: nearest 100
            // and current 120 gives 14400 < 16000, so the current target is kept.
            if (target != null && target.Alive && target.unit.Team != unit.Team)
            {
                float targetDistanceSqr = (target.Center - Center).sqrMagnitude;
                bool committedResponse = spitfireResponse == SpitfireResponse.BreakTurn ||
                                         spitfireResponse == SpitfireResponse.Separate ||
                                         spitfireResponse == SpitfireResponse.Intercept ||
                                         spitfireResponse == SpitfireResponse.Counterattack ||
                                         spitfireResponse == SpitfireResponse.VerticalLoop ||
                                         FacingSpitfire && Time.time < bfAttackCommitUntil;
                if (committedResponse && targetDistanceSqr < 90000f || targetDistanceSqr < bestDistanceSqr * 1.6f)
                {
                    best = target;
                }
            }

            // An Fw190 within 300 units of its target keeps it while pairing, rescuing the same
            // target, evading, exiting, extending, or in the first 1.4 s of repositioning.
            if (IsFw190 && target != null && target.Alive && (target.Center - Center).sqrMagnitude < 90000f)
            {
                if (fwPartner != null && Time.time < fwPairDeadline ||
                    target == fwRescueTarget && Time.time < fwRescueUntil ||
                    fwPhase == FwPhase.Evasive ||
                    fwPhase == FwPhase.Exit ||
                    fwPhase == FwPhase.Extend && Time.time < fwExtendUntil ||
                    fwPhase == FwPhase.Reposition && Time.time - fwPhaseStarted < 1.4f)
                {
                    best = target;
                }
            }

            // A protected Spitfire offense keeps a target within 205 units (42025 = 205²) unless a
            // rear or incoming emergency is flagged.
            if (IsSpitfire && SpitfireOffenseProtected && target != null && target.Alive &&
                (target.Center - Center).sqrMagnitude < 42025f &&
                !SpitfireRearEmergency() && !SpitfireIncomingEmergency())
            {
                best = target;
            }

            // The Yak group lock keeps the current Bf109 within 260 units when its squared gap is
            // no more than 2.6× the alternative's, about 1.61× in distance. Example: alternative
            // at 80 allows current up to about 129. Max(1, …) keeps the limit non-zero when the
            // alternative is nearly on top of the Yak.
            if (IsYak3 && nearby >= 2 && target != null && target.enabled && target.Alive && target.unit != null &&
                target.unit.Team != unit.Team && target.IsBf109Visual186 && best != null && best != target &&
                best.IsBf109Visual186)
            {
                float currentGapSqr = (target.Center - Center).sqrMagnitude;
                float alternativeGapSqr = (best.Center - Center).sqrMagnitude;
                if (currentGapSqr < 67600f &&
                    currentGapSqr <= Mathf.Max(1f, alternativeGapSqr) * 2.6f)
                {
                    if (Time.time >= yakGroupHoldNextLog286)
                    {
                        yakGroupHoldNextLog286 = Time.time + 6f;
                        Debug.Log("[MelsavelYakGroupLock-v286] id=" + GetInstanceID() +
                                  " retained=" + target.GetInstanceID() +
                                  " candidate=" + best.GetInstanceID() +
                                  " currentGap=" + Mathf.Sqrt(currentGapSqr).ToString("F1") +
                                  " alternativeGap=" + Mathf.Sqrt(alternativeGapSqr).ToString("F1"));
                    }
                    best = target;
                }
            }

            // Yak group order runs after retention, so it receives the already-retained candidate
            // as ordinary.
            if (IsYak3)
            {
                best = YakChooseGroupOrder297(best, nearby);
            }

            // German fighters try support targeting first, and try group targeting only when
            // support left the choice unchanged.
            if (!IsSpitfire && !IsYak3 && !IsDiveBomber)
            {
                MelsavelFighterAI previous = best;
                best = GermanChooseSupportTarget(best);
                if (best == previous)
                {
                    best = GermanChooseGroupTarget(best);
                }
            }

            if (IsSpitfire)
            {
                best = SpitfireChooseTeamTarget(best);
            }

            // Runs for every aircraft type and may replace best through the reference.
            ConsiderSpitfireWingmanSupport(ref best);

            // On a real change, the old engagement's timers, counters and aim memory are zeroed.
            // Several ready-at times are pushed 0.5 to 2.5 s ahead, so new maneuvers do not fire
            // at once against the new target.
            if (target != best)
            {
                if (IsSpitfire && spitfireTeamCoordinationActive)
                {
                    spitfireTeamRetargetReadyAt = Time.time + 1.7f;
                    if (MelsavelDiagnostics.Verbose)
                    {
                        Debug.Log("[MelsavelSpitfire v93.12.24] TEAM target changed: " +
                                  (best != null ? best.GetInstanceID().ToString() : "none") +
                                  "; original flight and rescue AI unchanged.");
                    }
                }

                if (IsFw190)
                {
                    FwTargetChanged(best);
                }

                // A non-Spitfire, non-Fw190, non-dive-bomber already looping against a Spitfire
                // keeps its loop progress when it switches to another live Spitfire.
                bool keepVerticalLoop = !IsSpitfire && !IsFw190 && !IsDiveBomber &&
                                        spitfireResponse == SpitfireResponse.VerticalLoop &&
                                        best != null && best.Alive && best.IsSpitfire;
                if (!IsSpitfire && !IsDiveBomber)
                {
                    germanSupportReadyAt = Time.time + 2.2f;
                }

                turnStallSeconds = 0f;
                attackWindowUntil = 0f;
                spitfireResponse = keepVerticalLoop ? SpitfireResponse.VerticalLoop : SpitfireResponse.Engage;
                spitfireResponseEnds = Time.time + 2.5f;
                bfTailPressure = 0f;
                bfLosingTurn = 0f;
                bfNextEscape = Time.time + 0.5f;
                bfReturnShots = 0;
                bfUnproductiveLoops = 0;
                bfAttackCommitUntil = 0f;
                bfObservedTargetForward = Vector3.zero;
                bfTargetTurning = 0f;
                ResetBfAimTracking();
                bfBreakTurnStarts = 0f;
                bfBreakTurnReadyAt = Time.time + 1.5f;
                bfBreakTurnSideSign = 1f;
                bfSeparationStarted = 0f;
                bfInterceptStarted = 0f;
                bfInterceptNextAim = 0f;
                bfInterceptPoint = Vector3.zero;
                bfTurnResetReadyAt = Time.time + 1.5f;
                if (!keepVerticalLoop)
                {
                    bfLoopRadians = 0f;
                    bfLoopRollingOut = false;
                    bfLoopCommitFull = false;
                    bfLoopRollElapsed = 0f;
                }
                // Max never shortens a loop delay that is already later.
                bfLoopReadyAt = Mathf.Max(bfLoopReadyAt, Time.time + 2.5f);
                bfLoopPressure = 0f;
                bfLoopDecisionReadyAt = 0f;
                // Post-loop agility survives only for the same aircraft types switching to a live
                // Spitfire.
                if (IsSpitfire || IsFw190 || IsDiveBomber || best == null || !best.Alive || !best.IsSpitfire)
                {
                    bfPostLoopAgilityUntil = 0f;
                }
                bfCounterattackClearSince = 0f;
                bfCounterattackRolledThisBreak = false;
                bfCounterattackStarts = 0f;
                bfCounterattackEnds = 0f;
                bfCounterattackReadyAt = Time.time + 0.6f;
                bfCounterattackNextAim = 0f;
                bfCounterattackAim = Vector3.zero;
                // A Spitfire jink still in progress is preserved. Otherwise the jink ends and
                // rearms 1.25 s later.
                if (!IsSpitfire || Time.time >= spitfireJinkUntil)
                {
                    spitfireJinkUntil = 0f;
                    spitfireJinkReadyAt = Time.time + 1.25f;
                }
                if (IsSpitfire)
                {
                    spitfireCommittedTarget = null;
                    spitfireAttackCommitUntil = 0f;
                    spitfireAttackRecoveryUntil = 0f;
                    spitfireTightTurnSeconds = 0f;
                    spitfireLastFlatForward = Vector3.zero;
                    spitfireWidenUntil = 0f;
                    spitfireFwClimbActive = false;
                    spitfireFwPursuitHeight = 0f;
                }
            }

            target = best;
            // nearby counts others, so two or more nearby plus this aircraft matches the log's
            // three or more planes.
            bool inGroupFight = nearby >= 2 && best != null;
            if (inGroupFight != groupDogfight)
            {
                groupDogfight = inGroupFight;
                if (MelsavelDiagnostics.Verbose)
                {
                    Debug.Log("[MelsavelFighter] Group vertical maneuvers " +
                              (groupDogfight ? "ON (3+ nearby planes)." : "OFF (1v1/isolated)."));
                }
            }
        }

        /// <summary>
        /// Facing the target within about 34° (dot 0.83) between AvoidanceRadius and 148 units
        /// extends the window to at least 1.05 s ahead. Out of range it returns false but leaves
        /// the window, and it clears the window only when the target is missing, dead or a dive
        /// bomber.
        /// </summary>
        private bool RefreshAttackWindow()
        {
            if (target == null || !target.Alive || target.IsDiveBomber)
            {
                attackWindowUntil = 0f;
                return false;
            }

            Vector3 toTarget = target.Center - Center;
            float distance = toTarget.magnitude;
            if (distance < AvoidanceRadius || distance > 148f)
            {
                return false;
            }

            if (Vector3.Dot(Forward, toTarget / distance) >= 0.83f)
            {
                attackWindowUntil = Mathf.Max(attackWindowUntil, Time.time + 1.05f);
            }

            return Time.time < attackWindowUntil;
        }

        /// <summary>
        /// Alternates every 12 s. The lower instance ID gets true in even periods and the higher
        /// one in odd periods, so two aircraft evaluating each other always get opposite answers.
        /// Example: at 30 s, floor(2.5) = 2 is even.
        /// </summary>
        private bool PursuitTurn()
        {
            if (target == null)
            {
                return false;
            }

            bool lowerId = GetInstanceID() < target.GetInstanceID();
            bool evenPeriod = Mathf.FloorToInt(Time.time / 12f) % 2 == 0;
            return lowerId == evenPeriod;
        }

        private bool SpitfireHunting109
        {
            get
            {
                return IsSpitfire && target != null && target.Alive && !target.IsSpitfire && !target.IsDiveBomber;
            }
        }

        /// <summary>
        /// Against an Fw190 the ceiling is the lower of home + 145 and terrain + 135, but never
        /// under floor + 12. Otherwise the normal ceiling is raised to the current flightPosition
        /// height, so pursuit is never capped below it.
        /// </summary>
        private float SpitfirePursuitCeiling(float terrain, float floor, float normal)
        {
            if (!IsSpitfire)
            {
                return normal;
            }

            if (target != null && target.Alive && target.IsFw190)
            {
                return Mathf.Max(floor + 12f, Mathf.Min(home.y + 145f, terrain + 135f));
            }

            return Mathf.Max(normal, flightPosition.y);
        }

        /// <summary>
        /// A threat counts only while its 0.24 s confirmation lasts; UpdateSpitfireRearThreat
        /// renews it each pass.
        /// </summary>
        private bool SpitfireHasImmediateRearThreat()
        {
            return IsSpitfire && spitfireRearThreat != null && spitfireRearThreat.Alive &&
                   spitfireRearThreat.unit.Team != unit.Team && Time.time < spitfireRearThreatUntil;
        }

        /// <summary>
        /// Finds the nearest enemy (not a dive bomber) 4 to 76 units away and behind the Spitfire,
        /// more than about 110° off the nose (dot -0.35). It must be aiming at the Spitfire with a
        /// clear shot, and must stay the candidate for 0.24 s, or 0.42 s in a Bf duel against this
        /// Spitfire, before it is confirmed.
        /// </summary>
        private void UpdateSpitfireRearThreat()
        {
            if (!IsSpitfire)
            {
                return;
            }

            MelsavelFighterAI closest = null;
            float closestDistance = float.PositiveInfinity;
            foreach (MelsavelFighterAI enemy in Fighters)
            {
                if (enemy == null || enemy == this || !enemy.Alive || enemy.IsDiveBomber || enemy.unit.Team == unit.Team)
                {
                    continue;
                }

                Vector3 toEnemy = enemy.Center - Center;
                float distance = toEnemy.magnitude;
                if (distance < 4f || distance > 76f)
                {
                    continue;
                }

                Vector3 direction = toEnemy / distance;
                if (Vector3.Dot(Forward, direction) > -0.35f)
                {
                    continue;
                }

                // Beyond 55 the pursuer must aim within about 23° (0.92) instead of about
                // 29.5° (0.87).
                float requiredAim = distance > 55f ? 0.92f : 0.87f;
                if (Vector3.Dot(enemy.Forward, -direction) >= requiredAim &&
                    ClearShot(enemy.Center, Center, enemy.unit, unit) && distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = enemy;
                }
            }

            if (closest != null)
            {
                // A different candidate restarts the confirmation clock.
                if (spitfireThreatCandidate != closest)
                {
                    spitfireThreatCandidate = closest;
                    spitfireThreatCandidateSince = Time.time;
                }

                float confirmSeconds = closest.IsBfDuelAgainst236(this) ? 0.42f : 0.24f;
                if (Time.time - spitfireThreatCandidateSince >= confirmSeconds)
                {
                    bool newThreat = spitfireRearThreat != closest;
                    spitfireRearThreat = closest;
                    spitfireRearThreatUntil = Time.time + 0.24f;
                    if (newThreat && MelsavelDiagnostics.Verbose && Time.time >= spitfireThreatNextLog)
                    {
                        Debug.Log("[MelsavelSpitfire081] Confirmed close rear pursuer; short defensive turn available.");
                        spitfireThreatNextLog = Time.time + 2f;
                    }
                }
            }
            else
            {
                spitfireThreatCandidate = null;
                spitfireThreatCandidateSince = 0f;
            }

            // Drops the threat once its 0.24 s window lapses or it dies.
            if (Time.time >= spitfireRearThreatUntil || spitfireRearThreat == null || !spitfireRearThreat.Alive)
            {
                spitfireRearThreat = null;
            }
        }

        /// <summary>
        /// Detects prolonged tight circling and triggers a short wide arc. It also decides whether
        /// to climb after an Fw190 that is higher. turnRate divides the flat heading change by
        /// fixedDeltaTime; example: 1.2° over 0.02 s is 60°/s.
        /// </summary>
        private void UpdateSpitfireManeuverChoices()
        {
            if (!IsSpitfire || target == null || !target.Alive || target.IsDiveBomber)
            {
                spitfireTightTurnSeconds = 0f;
                spitfireWidenUntil = 0f;
                spitfireFwClimbActive = false;
                spitfireFwPursuitHeight = 0f;
                spitfireLastFlatForward = Vector3.zero;
                return;
            }

            float step = Mathf.Max(0.001f, Time.fixedDeltaTime);
            Vector3 flatForward = Vector3.ProjectOnPlane(Forward, Vector3.up);
            // Near-vertical flight has no usable flat heading, so this pass is skipped and the
            // last heading is kept.
            if (flatForward.sqrMagnitude < 0.01f)
            {
                return;
            }

            flatForward.Normalize();
            float turnRate = spitfireLastFlatForward.sqrMagnitude > 0.01f
                ? Vector3.Angle(spitfireLastFlatForward, flatForward) / step
                : 0f;
            spitfireLastFlatForward = flatForward;

            Vector3 toTarget = target.Center - Center;
            float distance = toTarget.magnitude;
            float alignment = distance > 0.01f ? Vector3.Dot(Forward, toTarget / distance) : 1f;
            bool threatened = SpitfireHasImmediateRearThreat() ||
                              SpitfireHasIncomingThreat() && (!SpitfireOffenseProtected || SpitfireIncomingEmergency());
            // Being threatened or jinking cancels any wide arc in progress.
            if (threatened || Time.time < spitfireJinkUntil)
            {
                spitfireWidenUntil = 0f;
            }

            if (Time.time < spitfireWidenUntil)
            {
                spitfireTightTurnSeconds = 0f;
            }
            else
            {
                // Circling means 24 to 155 units from the target, turning faster than 52°/s, nose
                // more than about 24.5° off the target (dot 0.91), not threatened, not climbing
                // and not jinking.
                bool circling = distance > 24f && distance < 155f &&
                                turnRate > 52f && alignment < 0.91f && !threatened &&
                                !spitfireFwClimbActive && Time.time >= spitfireJinkUntil;
                // Circling time builds by one step per pass up to a cap of 6 s. It decays
                // 1.3 times faster when the Spitfire is not circling.
                spitfireTightTurnSeconds = circling
                    ? Mathf.Min(6f, spitfireTightTurnSeconds + step)
                    : Mathf.Max(0f, spitfireTightTurnSeconds - step * 1.3f);
                // After 3.9 s of circling, once the cooldown allows, a 1.25 s wide arc starts. The
                // next one is blocked for 9 s plus cruisePhase × 0.35. Because Cross(up, forward)
                // points right, a target on the right gives sign -1, so the arc swings away from
                // the target.
                if (spitfireTightTurnSeconds >= 3.9f && Time.time >= spitfireWidenReadyAt)
                {
                    spitfireWidenStartedAt = Time.time;
                    spitfireWidenUntil = Time.time + 1.25f;
                    spitfireWidenReadyAt = Time.time + 9f + cruisePhase * 0.35f;
                    spitfireWidenHeading = flatForward;
                    Vector3 right = Vector3.Cross(Vector3.up, flatForward);
                    spitfireWidenSign = Vector3.Dot(right, toTarget) >= 0f ? -1f : 1f;
                    spitfireTightTurnSeconds = 0f;
                    if (MelsavelDiagnostics.Verbose)
                    {
                        Debug.Log("[MelsavelSpitfire] Wide turn: prolonged unproductive circling; short reposition arc.");
                    }
                }
            }

            bool wasClimbing = spitfireFwClimbActive;
            // The Fw climb is considered only 30 to 450 units from an Fw190, with no threat, jink
            // or wide arc. Floor and ceiling are built from home and terrain heights and then
            // capped by SpitfirePursuitCeiling.
            if (target.IsFw190 && !threatened && Time.time >= spitfireJinkUntil && Time.time >= spitfireWidenUntil &&
                distance > 30f && distance < 450f)
            {
                float terrain = GroundHeightAt(Center, home.y);
                float floor = Mathf.Max(home.y + MinimumFlightHeight, terrain + MinimumFlightHeight);
                float ceiling = Mathf.Max(floor + 12f,
                                          Mathf.Min(home.y + MaximumHeightAboveHome + MinimumFlightHeight,
                                                    terrain + MaximumHeightAboveTerrain + MinimumFlightHeight));
                ceiling = SpitfirePursuitCeiling(terrain, floor, ceiling);
                float heightAbove = target.Center.y - Center.y;
                // Hysteresis: the climb starts above 14 of height gap and continues
                // down to 7. It stops 4.5 units below the ceiling.
                float threshold = wasClimbing ? 7f : 14f;
                spitfireFwClimbActive = heightAbove > threshold && Center.y < ceiling - 4.5f;
            }
            else
            {
                spitfireFwClimbActive = false;
            }

            if (MelsavelDiagnostics.Verbose && wasClimbing != spitfireFwClimbActive)
            {
                Debug.Log("[MelsavelSpitfire] Fw pursuit climb " +
                          (spitfireFwClimbActive
                              ? "START: sustained height tracking"
                              : "STOP: target/ceiling/threat recheck; ease height gradually"));
            }
        }

        /// <summary>
        /// At progress 0.5 the point sits 37 units to the side. With no stored heading, the current
        /// flat forward is used.
        /// </summary>
        private Vector3 SpitfireWidenPoint()
        {
            // Over the 1.25 s arc, the aim point 86 units ahead slides sideways from 23
            // to 51 units.
            float progress = Mathf.Clamp01((Time.time - spitfireWidenStartedAt) / 1.25f);
            Vector3 heading = spitfireWidenHeading.sqrMagnitude > 0.01f
                ? spitfireWidenHeading.normalized
                : Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, heading) * spitfireWidenSign;
            return Center + heading * 86f + side * Mathf.Lerp(23f, 51f, progress);
        }

        /// <summary>
        /// Returns true while the target is dueling this Spitfire. It samples the target's
        /// position, heading, velocity and speed at most every 0.34 s, and only with a clear line.
        /// A blocked sample keeps the old observation until 0.82 s after the last sighting, then
        /// marks it stale.
        /// </summary>
        private bool ObserveSpitfireDuelTarget236()
        {
            if (!IsSpitfire || target == null || !target.Alive || !target.IsBfDuelAgainst236(this))
            {
                spitfireObservedDuelTarget = null;
                spitfireHasObservation = false;
                return false;
            }

            // A new duel target invalidates the previous observation and forces an immediate
            // sample.
            if (spitfireObservedDuelTarget != target)
            {
                spitfireObservedDuelTarget = target;
                spitfireHasObservation = false;
                spitfireNextObservation = 0f;
                Debug.Log("[MelsavelDuel236] Spitfire tracking observed Bf 109 movement.");
            }

            if (Time.time < spitfireNextObservation)
            {
                return true;
            }

            spitfireNextObservation = Time.time + 0.34f;
            if (!ClearShot(Center, target.Center, unit, target.unit))
            {
                if (Time.time - spitfireObservedAt > 0.82f)
                {
                    spitfireHasObservation = false;
                }
                return true;
            }

            spitfireHasObservation = true;
            spitfireObservedAt = Time.time;
            spitfireObservedPosition = target.Center;
            spitfireObservedHeading = target.Forward;
            spitfireObservedVelocity = target.AircraftVelocity;
            spitfireObservedSpeed = target.speed;
            return true;
        }
    }
}
