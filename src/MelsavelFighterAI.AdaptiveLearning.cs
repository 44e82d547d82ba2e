/*
 * Implements a per-aircraft learning loop for Bf109-type fighters facing a Spitfire, along with a
 * cosmetic wing roll, ace-kill crediting with gold wing stars, and health-based damage stages. The
 * learning state is a score table indexed by tactical context and action. BfAdaptiveObserve opens
 * an episode for the action implied by spitfireResponse and closes it when that action changes. A
 * closed episode waits briefly as pending and is then scored by BfAdaptiveEvaluate. The damage
 * callbacks nudge the table immediately and pass part of the late damage to the pending episode.
 * BfAdaptiveValue reads the table to set the vertical-loop chance, and every learning method does
 * nothing until ResetBfAdaptiveLearning sets bfAdaptiveInitialized.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Unity.Entities;
using FalloutMultiplatform.ECS;
using Sirenix.Serialization;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Returns a roll angle in degrees for a model-only 360° roll, driven by a start time, a
        /// direction sign and a per-aircraft count. The call that starts a roll still returns 0, so
        /// the angle first shows on the next call.
        /// </summary>
        private float Bf109VisualRollAngle186(float dt, float floor)
        {
            if (!IsBf109Visual186) return 0f;
            // A Yak3 target cancels any roll in progress and discards the turning time built up so
            // far.
            if (target != null && target.IsYak3)
            {
                bfVisualRollStart186 = -1f;
                bfVisualRollTurnTime186 = 0f;
                return 0f;
            }
            if (bfVisualRollStart186 >= 0f)
            {
                float progress=Mathf.Clamp01((Time.time-bfVisualRollStart186)/BfVisualRollSeconds186);
                if(progress>=1f){bfVisualRollStart186=-1f;if(MelsavelDiagnostics.Verbose)Debug.Log("[MelsavelBfRoll-v186] COMPLETE: model-only 360 roll");return 0f;}
                // Smoothstep easing, so the roll starts and ends slowly; at progress 0.25 the
                // curve is 0.15625, which gives 56.25° of roll.
                float curve=progress*progress*(3f-2f*progress);
                return bfVisualRollDirection186*360f*curve;
            }
            // A hard turn needs a live target, speed of at least 25, more than 3 units above the
            // floor and over 9° of bank.
            bool turningHard=target!=null&&target.Alive&&speed>=25f&&flightPosition.y>floor+3f&&Mathf.Abs(bank)>9f;
            // Turning time grows by dt up to a cap of 1.5 s and drains at twice that rate, so
            // short wobbles in bank never add up to a roll.
            bfVisualRollTurnTime186=turningHard?Mathf.Min(1.5f,bfVisualRollTurnTime186+dt):Mathf.Max(0f,bfVisualRollTurnTime186-dt*2f);
            // A roll needs 0.28 s of sustained hard turning, an expired cooldown and fewer than
            // six rolls started so far.
            if(!turningHard||bfVisualRollTurnTime186<0.28f||Time.time<bfVisualRollReadyAt186||bfVisualRollCount186>=6)return 0f;
            bfVisualRollStart186=Time.time;
            bfVisualRollDirection186=bank>=0f?1f:-1f;
            bfVisualRollTurnTime186=0f;
            bfVisualRollCount186++;
            // The cooldown is 8.5 s plus a 0 to 2.7 s stagger from the instance ID; an ID of -7
            // gives |-7 % 4| = 3, so the wait is 8.5 + 2.7 = 11.2 s.
            bfVisualRollReadyAt186=Time.time+8.5f+(Mathf.Abs(GetInstanceID()%4)*0.9f);
            Debug.Log("[MelsavelBfRoll-v186] START "+bfVisualRollCount186+"/6: cosmetic Bf109 wing roll, movement/guns unchanged");
            return 0f;
        }
        private void ResetBfAdaptiveLearning()
        {
            // Every context/action cell goes back to the same baseline, so no tactic starts out
            // preferred.
            for (int c=0;c<BfAdaptiveContextCount;c++)
                for(int a=0;a<BfAdaptiveActionCount;a++)bfAdaptiveScores[c,a]=BfAdaptiveBaseline;
            bfAdaptiveInitialized=true;bfAdaptiveLastTick=Time.time;bfAdaptiveNextLog=Time.time+6f;
            bfAdaptiveExperiences=0;bfAdaptiveConfirmedHits=0;bfAdaptiveReceivedHits=0;
            // Any open or pending episode is dropped without being scored.
            bfAdaptiveActive=null;bfAdaptivePending=null;bfAdaptiveHasQueuedContext=false;
            bfAdaptiveBurstStarted=Time.time;bfAdaptiveBurstDamage=0f;bfAdaptiveEmergencyUntil=0f;bfAdaptiveEmergencyReadyAt=0f;
        }
        private void BfAdaptiveQueueTransition()
        {
            // Stores the current context so the next episode BfAdaptiveObserve creates uses it
            // instead of the context at creation time; the stored value is used once and then
            // cleared.
            if(!FacingSpitfire||!bfAdaptiveInitialized)return;
            bfAdaptiveQueuedContext=BfAdaptiveSituation();
            bfAdaptiveHasQueuedContext=true;
        }
        private float BfAdaptiveValue(BfAdaptiveAction action)
        {
            // Before initialization the score table is not read at all.
            if(!bfAdaptiveInitialized)return BfAdaptiveBaseline;
            BfAdaptiveContext context=BfAdaptiveSituation();
            float specific=bfAdaptiveScores[(int)context,(int)action];
            float general=bfAdaptiveScores[(int)BfAdaptiveContext.Ordinary,(int)action];
            /* Specific contexts blend in the ordinary policy, preserving
               competent starting behaviour while allowing specific contexts
               to diverge after real evidence. */
            return context==BfAdaptiveContext.Ordinary?specific:specific*0.8f+general*0.2f;
        }
        /// <summary>
        /// Classifies the situation, checking the rear threat first, then a lost turn, then falling
        /// back to Ordinary. A close threat that neither aims, approaches aim nor builds tail
        /// pressure above 0.38 falls through to the lost-turn check.
        /// </summary>
        private BfAdaptiveContext BfAdaptiveSituation()
        {
            if(bfThreat!=null&&bfThreatRange<115f)
            {
                if(bfThreatHasAim||bfThreatApproachingAim||bfTailPressure>0.38f)
                    return BfAdaptiveContext.RearThreat;
            }
            if(bfLosingTurn>0.6f&&target!=null)
            {
                // Compares the squared distance with 120² = 14400, so no square root is needed.
                float range=(target.Center-Center).sqrMagnitude;
                if(range<120f*120f)return BfAdaptiveContext.LosingTurn;
            }
            return BfAdaptiveContext.Ordinary;
        }
        /// <summary>
        /// Any response not listed, including unknown values, counts as Pursuit.
        /// </summary>
        private static BfAdaptiveAction BfAdaptiveActionFor(SpitfireResponse response)
        {
            switch(response)
            {
                case SpitfireResponse.VerticalLoop: return BfAdaptiveAction.VerticalLoop;
                case SpitfireResponse.Separate: return BfAdaptiveAction.Separation;
                case SpitfireResponse.Intercept: return BfAdaptiveAction.Intercept;
                case SpitfireResponse.BreakTurn: return BfAdaptiveAction.DefensiveTurn;
                case SpitfireResponse.Counterattack: return BfAdaptiveAction.Counterattack;
                default: return BfAdaptiveAction.Pursuit;
            }
        }
        /// <summary>
        /// Scores one finished episode and moves its table cell by a clamped step.
        /// </summary>
        private void BfAdaptiveEvaluate(BfAdaptiveEpisode episode)
        {
            if(episode==null||!bfAdaptiveInitialized)return;
            // Damage already applied by the immediate hit nudges is removed here so it is not
            // counted twice; the 40% share added while pending is not in the Early fields, so it
            // still counts.
            float damageTaken=Mathf.Max(0f,episode.DamageTaken-episode.EarlyPenalizedDamage);
            float damageDealt=Mathf.Max(0f,episode.DamageDealt-episode.EarlyRewardedDamage);
            // Worked case: 50 dealt gives 3.3, 36 taken gives -3.5, 2 s of aim gives +0.86 and 1 s
            // exposed gives -0.65, for a total of about 0.01.
            float reward=Mathf.Min(7f,damageDealt/25f*1.65f);
            reward-=Mathf.Min(8f,damageTaken/18f*1.75f);
            reward+=Mathf.Min(1.8f,episode.AimSeconds*0.43f);
            reward-=Mathf.Min(1.6f,episode.ExposedSeconds*0.65f);
            // Only the first matching branch applies. These tests use the raw episode totals, not
            // the net damage above.
            if(episode.Action==BfAdaptiveAction.VerticalLoop)
                reward+=episode.LoopFinished?0.65f:(episode.LoopAborted?-1.1f:0f);
            else if(episode.Action==BfAdaptiveAction.Intercept&&episode.DamageDealt<1f&&episode.AimSeconds<0.25f)
                reward-=0.9f;
            else if(episode.Action==BfAdaptiveAction.Separation&&episode.DamageTaken<1f&&episode.ThreatAtStart>0.65f&&episode.ThreatAtEnd<0.3f)
                reward+=0.75f;
            else if(episode.Action==BfAdaptiveAction.DefensiveTurn&&episode.DamageTaken<1f&&episode.ThreatAtStart>0.65f&&episode.ThreatAtEnd<0.3f)
                reward+=0.6f;
            else if(episode.Action==BfAdaptiveAction.Pursuit&&episode.Context==BfAdaptiveContext.LosingTurn&&episode.DamageDealt<1f&&episode.AimSeconds<0.2f)
                reward-=0.65f;
            else if(episode.Action==BfAdaptiveAction.Counterattack&&episode.DamageDealt<1f&&episode.AimSeconds<0.28f)
                reward-=1.15f;
            // The caps can still sum past the clamp: 7 + 1.8 + 0.75 = 9.55 on the positive side
            // and -8 - 1.6 - 1.15 = -10.75 on the negative side.
            reward=Mathf.Clamp(reward,-8f,8f);
            int c=(int)episode.Context;
            int a=(int)episode.Action;
            float oldValue=bfAdaptiveScores[c,a];
            // One episode moves a score by at most 8 × 0.72 = 5.76, and every score stays within
            // 35..65.
            float newValue=Mathf.Clamp(oldValue+(reward*0.72f),35f,65f);
            bfAdaptiveScores[c,a]=newValue;
            bfAdaptiveExperiences++;
            if(MelsavelDiagnostics.Verbose)
            Debug.Log("[MelsavelAdaptive] Bf#"+GetInstanceID()+" "+episode.Context+"/"+episode.Action+
                      " score="+oldValue.ToString("F1")+"->"+newValue.ToString("F1")+
                      " dealt="+episode.DamageDealt.ToString("F0")+" taken="+episode.DamageTaken.ToString("F0")+
                      " aim="+episode.AimSeconds.ToString("F1")+"s exposure="+episode.ExposedSeconds.ToString("F1")+"s");
        }
        /// <summary>
        /// Nearness is 1 at a range of 40 or less and 0 at 140 or more. At range 90 with the threat
        /// approaching aim, the level is 0.5 × 0.9 = 0.45.
        /// </summary>
        private float BfAdaptiveThreatLevel()
        {
            if(bfThreat==null)return 0f;
            float nearness=Mathf.Clamp01((140f-bfThreatRange)/100f);
            // A threat that neither aims nor approaches aim peaks at 0.65, so the ThreatAtStart >
            // 0.65 bonuses in BfAdaptiveEvaluate need one of those two states.
            return nearness*(bfThreatHasAim?1f:(bfThreatApproachingAim?0.9f:0.65f));
        }
        private void BfAdaptiveEndActive()
        {
            if(bfAdaptiveActive==null)return;
            /* The newer episode must not erase the evidence of the pending
               one.  Score that predecessor immediately, then replace it. */
            if(bfAdaptivePending!=null)BfAdaptiveEvaluate(bfAdaptivePending);
            // Records the final threat level so the escape bonuses compare the start and end of
            // this episode only.
            bfAdaptiveActive.ThreatAtEnd=BfAdaptiveThreatLevel();
            // Loop episodes wait out the post-loop agility fade and others wait 0.45 s. During
            // that window, damage still adds to this episode at 40% weight.
            bfAdaptiveActive.EvaluateAt=Time.time+(bfAdaptiveActive.Action==BfAdaptiveAction.VerticalLoop?BfPostLoopAgilityFadeSeconds:0.45f);
            bfAdaptivePending=bfAdaptiveActive;
            bfAdaptiveActive=null;
        }
        private void BfAdaptiveObserve()
        {
            // Spitfires and dive bombers never learn.
            if(IsSpitfire||IsDiveBomber||!flightStarted||!bfAdaptiveInitialized)return;
            // dt is clamped to 0..0.1 s so a long gap between calls cannot inflate aim or exposure
            // time.
            float dt=Mathf.Clamp(Time.time-bfAdaptiveLastTick,0f,0.1f);
            bfAdaptiveLastTick=Time.time;
            // A due pending episode is scored before the active one can end, so
            // BfAdaptiveEndActive then finds no pending episode to score early.
            if(bfAdaptivePending!=null&&Time.time>=bfAdaptivePending.EvaluateAt)
            {
                BfAdaptiveEvaluate(bfAdaptivePending);
                bfAdaptivePending=null;
            }
            if(!FacingSpitfire)
            {
                if(bfAdaptiveActive!=null)BfAdaptiveEndActive();
                return;
            }
            BfAdaptiveAction action=BfAdaptiveActionFor(spitfireResponse);
            // Pursuit episodes are split every 3.5 s so a long chase yields several scored samples
            // rather than one.
            if(bfAdaptiveActive!=null&&(bfAdaptiveActive.Action!=action||(action==BfAdaptiveAction.Pursuit&&Time.time-bfAdaptiveActive.Started>=3.5f)))
                BfAdaptiveEndActive();
            if(bfAdaptiveActive==null)
            {
                bfAdaptiveActive=new BfAdaptiveEpisode();
                bfAdaptiveActive.Action=action;
                bfAdaptiveActive.Context=bfAdaptiveHasQueuedContext?bfAdaptiveQueuedContext:BfAdaptiveSituation();
                bfAdaptiveActive.Started=Time.time;
                bfAdaptiveActive.ThreatAtStart=BfAdaptiveThreatLevel();
                bfAdaptiveHasQueuedContext=false;
            }
            if(HasFighterShot())bfAdaptiveActive.AimSeconds+=dt;
            // Exposure uses a 110 range, tighter than the 115 used for the RearThreat context.
            if(bfThreat!=null&&bfThreatRange<110f&&(bfThreatHasAim||bfThreatApproachingAim))bfAdaptiveActive.ExposedSeconds+=dt;
            // Updated on every call as a fallback; BfAdaptiveEndActive overwrites it when the
            // episode closes.
            bfAdaptiveActive.ThreatAtEnd=BfAdaptiveThreatLevel();
            if(MelsavelDiagnostics.Verbose&&Time.time>=bfAdaptiveNextLog)
            {
                bfAdaptiveNextLog=Time.time+3f;
                Debug.Log("[MelsavelAdaptive] Bf#"+GetInstanceID()+" context="+BfAdaptiveSituation()+
                          " state="+spitfireResponse+" Pursuit="+BfAdaptiveValue(BfAdaptiveAction.Pursuit).ToString("F1")+
                          " Loop="+BfAdaptiveValue(BfAdaptiveAction.VerticalLoop).ToString("F1")+
                          " Separate="+BfAdaptiveValue(BfAdaptiveAction.Separation).ToString("F1")+
                          " Intercept="+BfAdaptiveValue(BfAdaptiveAction.Intercept).ToString("F1")+
                          " Break="+BfAdaptiveValue(BfAdaptiveAction.DefensiveTurn).ToString("F1")+
                          " Counter="+BfAdaptiveValue(BfAdaptiveAction.Counterattack).ToString("F1")+
                          " hits="+bfAdaptiveConfirmedHits+"/"+bfAdaptiveReceivedHits+
                          " evaluated="+bfAdaptiveExperiences);
            }
        }
        /// <summary>
        /// Marks the loop outcome on the open episode; it has no effect unless that episode is a
        /// VerticalLoop.
        /// </summary>
        private void BfAdaptiveFinishedLoop(bool completed)
        {
            if(bfAdaptiveActive!=null&&bfAdaptiveActive.Action==BfAdaptiveAction.VerticalLoop)
            {
                bfAdaptiveActive.LoopFinished=completed;
                bfAdaptiveActive.LoopAborted=!completed;
            }
        }
        /// <summary>
        /// The hit counter rises even with no open episode. The immediate nudge is amount × 0.06,
        /// capped at 2.2, so 20 damage adds 1.2.
        /// </summary>
        private void BfAdaptiveRecordDealt(float amount)
        {
            if(IsSpitfire||!bfAdaptiveInitialized||amount<=0f)return;
            bfAdaptiveConfirmedHits++;
            if(bfAdaptiveActive!=null)
            {
                bfAdaptiveActive.DamageDealt+=amount;
                // Recorded so BfAdaptiveEvaluate can subtract this already-rewarded damage.
                bfAdaptiveActive.EarlyRewardedDamage+=amount;
                int c=(int)bfAdaptiveActive.Context;
                int a=(int)bfAdaptiveActive.Action;
                float old=bfAdaptiveScores[c,a];
                bfAdaptiveScores[c,a]=Mathf.Clamp(old+Mathf.Min(2.2f,amount*0.06f),35f,65f);
                if(MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelAdaptive] Bf#"+GetInstanceID()+" early-hit-dealt "+bfAdaptiveActive.Context+"/"+bfAdaptiveActive.Action+
                              " score="+old.ToString("F1")+"->"+bfAdaptiveScores[c,a].ToString("F1"));
            }
            // Hits landing just after an action ends give that action 40% credit.
            if(bfAdaptivePending!=null&&Time.time<bfAdaptivePending.EvaluateAt)
                bfAdaptivePending.DamageDealt+=amount*0.4f;
        }
        /// <summary>
        /// Mirrors BfAdaptiveRecordDealt with a steeper penalty of amount × 0.105, capped at 2.6,
        /// so 20 damage subtracts 2.1.
        /// </summary>
        private void BfAdaptiveRecordReceived(float amount)
        {
            if(IsSpitfire||!bfAdaptiveInitialized||amount<=0f)return;
            bfAdaptiveReceivedHits++;
            if(bfAdaptiveActive!=null)
            {
                bfAdaptiveActive.DamageTaken+=amount;
                bfAdaptiveActive.EarlyPenalizedDamage+=amount;
                int c=(int)bfAdaptiveActive.Context;
                int a=(int)bfAdaptiveActive.Action;
                float old=bfAdaptiveScores[c,a];
                float penalty=Mathf.Min(2.6f,amount*0.105f);
                bfAdaptiveScores[c,a]=Mathf.Clamp(old-penalty,35f,65f);
                if(MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelAdaptive] Bf#"+GetInstanceID()+" early-hit "+bfAdaptiveActive.Context+"/"+bfAdaptiveActive.Action+
                              " score="+old.ToString("F1")+"->"+bfAdaptiveScores[c,a].ToString("F1"));
            }
            if(bfAdaptivePending!=null&&Time.time<bfAdaptivePending.EvaluateAt)
                bfAdaptivePending.DamageTaken+=amount*0.4f;
            // The burst window is fixed, not sliding: it restarts only when a hit arrives more
            // than 1.6 s after the window began.
            if(Time.time-bfAdaptiveBurstStarted>1.6f){bfAdaptiveBurstStarted=Time.time;bfAdaptiveBurstDamage=0f;}
            bfAdaptiveBurstDamage+=amount;
            // Example: 10 damage at t = 0 and 9 at t = 1.0 total 19, which is at least 18, so the
            // burst triggers if the cooldown has passed.
            if(bfAdaptiveBurstDamage>=18f&&Time.time>=bfAdaptiveEmergencyReadyAt)
            {
                // Pursuit and Separation get an extra 1.25 penalty because they kept the aircraft
                // in the line of fire.
                if(bfAdaptiveActive!=null&&(bfAdaptiveActive.Action==BfAdaptiveAction.Pursuit||bfAdaptiveActive.Action==BfAdaptiveAction.Separation))
                {
                    int c=(int)bfAdaptiveActive.Context;
                    int a=(int)bfAdaptiveActive.Action;
                    bfAdaptiveScores[c,a]=Mathf.Clamp(bfAdaptiveScores[c,a]-1.25f,35f,65f);
                    if(MelsavelDiagnostics.Verbose)
                        Debug.Log("[MelsavelAdaptive] Bf#"+GetInstanceID()+" repeated-hit exposure penalty for "+bfAdaptiveActive.Action);
                }
                // Opens a 2 s emergency window and blocks another one for 4.5 s.
                bfAdaptiveEmergencyUntil=Time.time+2.0f;
                bfAdaptiveEmergencyReadyAt=Time.time+4.5f;
                bfAdaptiveBurstDamage=0f;
                if(MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelAdaptive] Bf#"+GetInstanceID()+" rapid damage detected; requesting defensive reassessment.");
            }
        }
        /// <summary>
        /// Considers a loop only against a Spitfire, with loop pressure of at least 1.46 for aces
        /// or 1.55 otherwise, no enemy lane, a range between 28 and 100 and every cooldown expired.
        /// </summary>
        private bool BfTryStoredLoop(float range,bool enemyHasLane)
        {
            bool gating=!FacingSpitfire||bfLoopPressure<(acePilot?1.46f:1.55f);
            gating=gating||Time.time<bfLoopReadyAt||Time.time<bfLoopDecisionReadyAt||Time.time<bfPostLoopAgilityUntil;
            if(gating||enemyHasLane||range<28f||range>100f)return false;
            // The 1.5 s recheck delay is set once the gates pass, whether or not a loop starts.
            bfLoopDecisionReadyAt=Time.time+1.5f;
            bool started=BfAdaptiveTryLoop();
            if(MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelBf109] Loop recheck: "+(started?"STARTED":"not selected or unsafe")+
                          " pressure="+bfLoopPressure.ToString("F1")+" range="+range.ToString("F0"));
            return started;
        }
        private bool BfAdaptiveTryLoop()
        {
            // A positive difference means the learned table favours looping over separating in the
            // current context.
            float choice=BfAdaptiveValue(BfAdaptiveAction.VerticalLoop)-BfAdaptiveValue(BfAdaptiveAction.Separation);
            // A difference of 0 gives 0.86 and -10 gives 0.51. Anything at +3 or above caps at
            // 0.96, and anything at about -16 or below floors at 0.30.
            float chance=Mathf.Clamp(0.86f+(choice*0.035f),0.30f,0.96f);
            if(UnityEngine.Random.value>chance)return false;
            return TryBeginBfVerticalLoop();
        }
        /// <summary>
        /// After a loop against a loop-capable opponent, the turn rate gets a bonus that fades
        /// linearly to nothing. With half the fade time left, the rate is baseline × (1 + fraction
        /// × 0.5). During the loop itself, the base rate is used.
        /// </summary>
        private float EffectiveDogfightTurnRate
        {
            get
            {
                float baseline=FlightTurnRate;
                if(IsSpitfire||!FacingBfLoopOpponent193||spitfireResponse==SpitfireResponse.VerticalLoop)return baseline;
                float remaining=bfPostLoopAgilityUntil-Time.time;
                if(remaining<=0f)return baseline;
                float fade=Mathf.Clamp01(remaining/BfPostLoopAgilityFadeSeconds);
                return baseline*(1f+(BfPostLoopTurnBonusFraction*fade));
            }
        }
        /* Restore every gravity/kinematic/constraint value recorded in the
           body snapshots. */
        private void RestoreOriginalPhysics()
        {
            // Writes back each body's original kinematic, gravity and constraint settings and
            // zeroes its motion, skipping bodies that have been destroyed.
            foreach(BodySnapshot snapshot in bodySnapshots)
            {
                if(snapshot.Body==null)continue;
                // An exception on one body is swallowed so the remaining bodies are still
                // restored.
                try
                {
                    snapshot.Body.isKinematic=snapshot.OriginalKinematic;
                    snapshot.Body.useGravity=snapshot.OriginalGravity;
                    snapshot.Body.constraints=snapshot.OriginalConstraints;
                    snapshot.Body.velocity=Vector3.zero;
                    snapshot.Body.angularVelocity=Vector3.zero;
                }
                catch(Exception){}
            }
            // Clearing the snapshots makes a second call do nothing.
            bodySnapshots.Clear();
        }
        /// <summary>
        /// True for a unit that crashed with this component disabled but whose unit data is not
        /// marked dead.
        /// </summary>
        internal bool NeedsFreshSpawn
        {
            get
            {
                return crashed&&!enabled&&unit!=null&&unit.data!=null&&!unit.data.Dead;
            }
        }
        private bool Alive { get { return unit!=null&&unit.data!=null&&!unit.data.Dead&&!crashed; } }
        private Vector3 Center { get { return flightPosition; } }
        private Vector3 Forward { get { return flightRotation*Vector3.forward; } }
        private float DamageSpeedFactor287 { get { return damageSpeedFactor287; } }

        /// <summary>
        /// Multiplies the damage and ace factors with a 10% loop bonus; a Critical aircraft with
        /// the loop bonus moves at 0.75 × 1.10 = 0.825 of speed, times the ace factor.
        /// </summary>
        private float EffectiveTravelSpeed
        {
            get
            {
                return speed*DamageSpeedFactor287*AceSpeedFactor*
                       (LoopBonusActive?1.10f:1f);
            }
        }
        /* Ace training counts only confirmed aircraft kills. */
        private void CreditAceKillIfLethal(MelsavelFighterAI victim,float healthBefore)
        {
            // A kill needs a live, non-bomber attacker that is not yet credited and a different,
            // uncredited victim with unit data.
            if(IsDiveBomber||aceDeathAlreadyCredited||!Alive||victim==null||victim==this||victim.aceDeathAlreadyCredited||victim.unit==null||victim.unit.data==null||unit==null)return;
            // Same-team kills and health readings taken before the hit that are not positive or
            // are NaN never count.
            if(unit.Team==victim.unit.Team||healthBefore<=0f||float.IsNaN(healthBefore))return;
            float healthAfter=victim.unit.data.health;
            // The hit must actually have lowered health.
            if(float.IsNaN(healthAfter)||healthAfter>=healthBefore)return;
            // Only lethal hits count: health at zero or below, or the victim marked dead.
            if(healthAfter>0f&&!victim.unit.data.Dead)return;
            // Flagging the victim stops a second attacker from also being credited for the same
            // death.
            victim.aceDeathAlreadyCredited=true;
            aceConfirmedAircraftKills++;
            // The third confirmed kill promotes the pilot to ace once and paints the stars.
            if(!acePilot&&aceConfirmedAircraftKills>=3)
            {
                acePilot=true;
                CreateAcePaint();
            }
            Debug.Log("[MelsavelAce] "+(IsSpitfire?"Spitfire":(IsYak3?"Yak3":(IsFw190?"Fw190":"Bf109")))+" #"+GetInstanceID()+
                      " confirmed aircraft kills="+aceConfirmedAircraftKills+" ACE="+acePilot);
        }
        private static void EnsureAcePaintResources()
        {
            // The mesh and material are static and built once, then shared by every ace.
            if(sharedAceStarMesh==null)
            {
                /* Ten triangles around a centre vertex form a flat gold star. */
                Mesh mesh=new Mesh();
                mesh.name="Melsavel_AceGoldStar_DecalMesh";
                Vector3[] vertices=new Vector3[11];
                int[] triangles=new int[30];
                vertices[0]=Vector3.zero;
                for(int i=0;i<10;i++)
                {
                    // Ten rim vertices sit 36° apart starting at 90°. Radii alternate between 0.38
                    // and 0.17, giving five points, and the star lies flat in the XZ plane.
                    float angle=(90f+(i*36f))*Mathf.Deg2Rad;
                    float radius=(i%2==0)?0.38f:0.17f;
                    vertices[i+1]=new Vector3(Mathf.Cos(angle)*radius,0f,Mathf.Sin(angle)*radius);
                    triangles[i*3]=0;
                    // The modulo wraps the last triangle back to the first rim vertex; when i is 9
                    // the triangle is (0, 1, 10).
                    triangles[(i*3)+1]=(i+1)%10+1;
                    triangles[(i*3)+2]=i+1;
                }
                mesh.vertices=vertices;
                mesh.triangles=triangles;
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                sharedAceStarMesh=mesh;
            }
            if(sharedAceStarMaterial==null)
            {
                // Falls back to Standard. If neither shader is found the material stays null, and
                // CreateAcePaint then paints nothing.
                Shader shader=Shader.Find("Unlit/Color");
                if(shader==null)shader=Shader.Find("Standard");
                if(shader==null)return;
                sharedAceStarMaterial=new Material(shader);
                sharedAceStarMaterial.name="Melsavel_AceGoldStar_Shared";
                sharedAceStarMaterial.color=new Color(1.0f,0.79f,0.13f,1.0f);
            }
        }
        private GameObject AddAcePaint(string name,float x,float y,float z)
        {
            GameObject paint=new GameObject(name);
            // Parenting with worldPositionStays false makes the given offsets local to the model.
            paint.transform.SetParent(model.transform,false);
            paint.transform.localPosition=new Vector3(x,y,z);
            paint.transform.localRotation=Quaternion.identity;
            paint.AddComponent<MeshFilter>().sharedMesh=sharedAceStarMesh;
            MeshRenderer renderer=paint.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=sharedAceStarMaterial;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows=false;
            return paint;
        }
        private void CreateAcePaint()
        {
            // Skips dive bombers, the Me262, aircraft without a model and aircraft already
            // painted, so repeated calls add no extra stars.
            if(IsDiveBomber||IsMe262||model==null||acePaintLeft!=null||acePaintRight!=null)return;
            EnsureAcePaintResources();
            if(sharedAceStarMesh==null||sharedAceStarMaterial==null)return;
            /* Planform stars on both wings; height and longitudinal offset
               depend on the aircraft type. */
            float wingFrameHeight=IsFw190?0.33f:(IsSpitfire?0.12f:0.16f);
            float z=IsFw190?-0.40f:(IsSpitfire?-0.20f:0.10f);
            // The stars are mirrored at ±3.45 along the wing span.
            acePaintLeft=AddAcePaint("Ace_GoldStar_Painted_LeftWing",-3.45f,wingFrameHeight,z);
            acePaintRight=AddAcePaint("Ace_GoldStar_Painted_RightWing",3.45f,wingFrameHeight,z);
        }
        private void RemoveAcePaint()
        {
            // Deactivating first hides each star at once, because Destroy takes effect only at the
            // end of the frame.
            if(acePaintLeft!=null){acePaintLeft.SetActive(false);Destroy(acePaintLeft);acePaintLeft=null;}
            if(acePaintRight!=null){acePaintRight.SetActive(false);Destroy(acePaintRight);acePaintRight=null;}
        }
        private void ResetAceState()
        {
            RemoveAcePaint();
            aceConfirmedAircraftKills=0;
            acePilot=false;
            aceDeathAlreadyCredited=false;
        }
        private void RefreshDamageStage()
        {
            // Health is sampled at most every 0.12 s.
            if(Time.time<nextDamageCheck)return;
            nextDamageCheck=Time.time+0.12f;
            if(unit==null||unit.data==null||unit.data.Dead)return;
            float health=unit.data.health;
            float maximum=unit.data.maxHealth;
            // A near-zero maximum or a NaN reading would give a meaningless ratio, so the check is
            // skipped.
            if(maximum<=0.01f||float.IsNaN(health)||float.IsNaN(maximum))return;
            ObserveHit327(health);
            if(IsFw190)
            {
                // A negative observed health means there is no earlier reading. A drop of more
                // than 0.1 marks the Fw190 as recently hit for 2.3 s.
                if(fwObservedHealth>=0f&&health<fwObservedHealth-0.1f)fwRecentlyHitUntil=Time.time+2.3f;
                fwObservedHealth=health;
            }
            float ratio=Mathf.Clamp01(health/maximum);
            // A ratio of 0.2 or less is Critical and 0.6 or less is Damaged, so 0.5 is Damaged and
            // 0.61 is Healthy.
            AircraftDamageStage next=ratio<=0.2f?AircraftDamageStage.Critical:(ratio<=0.6f?AircraftDamageStage.Damaged:AircraftDamageStage.Healthy);
            ChangeDamageStage(next);
        }
        private void ChangeDamageStage(AircraftDamageStage next)
        {
            // Effects are updated only on a stage change, not on every health sample.
            if(damageStage==next)return;
            damageStage=next;
            // Speed drops to 0.9 when Damaged and 0.75 when Critical.
            damageSpeedFactor287=next==AircraftDamageStage.Critical?0.75f:(next==AircraftDamageStage.Damaged?0.9f:1f);
            /* Adjust the existing engine smoke particles for the new stage. */
            if(engineSmoke!=null)
            {
                // Returning to Healthy stops emission and clears any smoke already visible.
                if(next==AircraftDamageStage.Healthy) engineSmoke.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                else
                {
                    var main=engineSmoke.main;
                    main.startColor=next==AircraftDamageStage.Critical?new Color(0.28f,0.29f,0.31f,0.78f):new Color(0.68f,0.69f,0.70f,0.43f);
                    main.startSize=next==AircraftDamageStage.Critical?2.05f:1.22f;
                    main.startLifetime=next==AircraftDamageStage.Critical?2.05f:1.55f;
                    var emission=engineSmoke.emission;
                    emission.rateOverTime=next==AircraftDamageStage.Critical?22f:14f;
                    // Restarts a stopped system so smoke reappears when damage returns after a
                    // Healthy stage.
                    if(!engineSmoke.isPlaying)engineSmoke.Play();
                }
            }
            if(MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelFighterDamage] "+(IsFw190?"Fw190":(IsSpitfire?"Spitfire":(IsYak3?"Yak3":(IsDiveBomber?"DiveBomber":"Bf109"))))+" stage="+next+" speedFactor="+DamageSpeedFactor287.ToString("F2")+" turnFactor=1.00");
        }
        private void ResetDamageStage()
        {
            damageStage=AircraftDamageStage.Healthy;
            damageSpeedFactor287=1f;
            // Zeroing the next check time lets the next RefreshDamageStage call sample health at
            // once.
            nextDamageCheck=0f;
            ResetHitFeedback327();
            StopEngineSmoke();
        }
        private void StopEngineSmoke()
        {
            if(engineSmoke!=null)engineSmoke.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
