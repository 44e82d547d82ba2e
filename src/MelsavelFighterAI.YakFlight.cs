/*
 * Flies a Yak-type fighter on each fixed tick. FlyYak3V183 first picks a default goal: a lead
 * point on a live target, or a slow circle around home. In a duel or group fight it hands that
 * goal to YakGroupPass296, which opens space after close crossings and then re-enters, or to
 * YakDuelApproach236, which handles gun aim, head-on threats and intercept blends. TryYakWeave313,
 * BeginYakWeave313 and EndYakWeave313 run a timed S-weave against a pursuer and share the
 * group-reset and return-target fields. Steering is then turned at a rate from
 * FighterTurnAuthority, and per-tick counters feed periodic diagnostic logs that reset after each
 * report.
 */
using BepInEx;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;
namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Replaces the default goal when close to the target. The order is: gun solution first,
        /// then a head-on threat, then a blended intercept under range 120; at 120 and beyond
        /// normalGoal is returned unchanged. wantedSpeed and desiredY are only changed on the
        /// branches that need it.
        /// </summary>
        Vector3 YakDuelApproach236(Vector3 normalGoal, Vector3 delta, float range, float nose, float floor, float dt,
            ref float wantedSpeed, ref float desiredY, out bool aimAtAircraft, bool priorityTail297 = false)
        {
            // Runs before the gun check, so any turn observation it records is in place for this
            // tick's aim and intercept calls.
            ObserveBfTurn238();
            aimAtAircraft = CanDuelGunReach237(delta, Forward);
            // head means the target is nearly beside or behind this nose (nose under 0.1, or 0.14
            // with priority) inside 89. The target's own gun must also reach this yak, unless this
            // is a priority tail threat.
            bool rearSpike = YakDuelClosingTurn236(range, nose, dt), head = nose < (priorityTail297?0.14f:0.1f) && range < 89f && (priorityTail297 || CanDuelGunReach237(-delta, target.Forward));
            if (aimAtAircraft)
            {
                // Pacing near the target: speed is the target's speed plus 0.12 per unit beyond
                // 38. For example, range 48 and target speed 30 gives 31.2. Below 38 it drops
                // under the target's speed, and the result is clamped from 25.5 up to pursuit
                // speed.
                if (range < 55f)
                    wantedSpeed = Mathf.Clamp(target.EffectiveTravelSpeed + (range - 38f) * 0.12f, 25.5f, YakPursuitSpeed183);
                return target.Center;
            }
            aimAtAircraft = false;
            if (rearSpike)
            {
                // Opens a 1.2 s cutoff window. Further down it widens the intercept blend by 0.22,
                // up to 0.7.
                yakDuelStall = 0f;
                yakCutoffUntil = Time.time + 1.2f;
            }
            if (head)
            {
                // Against a head-on threat the yak slows to at most 28 and matches the target's
                // height inside floor+4 to floor+25, turning toward the pursuer.
                wantedSpeed = Mathf.Min(wantedSpeed, 28f);
                desiredY = Mathf.Clamp(target.Center.y, floor + 4f, floor + 25f);
                // The log is throttled to one line every 2.5 s.
                if (MelsavelDiagnostics.Verbose && Time.time >= yakRearRecoveryNextLog240)
                {
                    yakRearRecoveryNextLog240 = Time.time + 2.5f;
                    Debug.Log("[MelsavelDuel240] Yak rear threat: turn toward pursuer, gap=" + range.ToString("F1") + " yakNose=" + nose.ToString("F2"));
                }
                return target.Center;
            }
            if (range < 120f && !head)
            {
                Vector3 walking;
                // When the target is a Bf109 already in a group fight and range is between 19 and
                // 110, a separate firing approach takes over, unless this is a priority tail
                // threat.
                if (!priorityTail297 && target.IsBf109Visual186 && target.bfGroupFightSeen235 && range > 19f && range < 110f)
                    return YakGroupFiringApproach317(range, nose, dt, ref wantedSpeed, ref desiredY);
                if (range < 76f && nose < 0.72f) wantedSpeed = Mathf.Min(wantedSpeed, 27.5f);
                // Base blend grows with range and is clamped from 0.2 to 0.54. For example, range
                // 30 gives 0.3, and range 80 gives 0.54.
                float blend = Mathf.Clamp(range / 100f, 0.2f, 0.54f);
                if (Time.time < yakCutoffUntil) blend = Mathf.Min(0.7f, blend + 0.22f);
                // Measures the nose angle from a point 4.7 ahead along the current heading, giving
                // the alignment a moment from now.
                Vector3 ahead = delta - Forward * 4.7f;
                float recentNose = Vector3.Dot(Forward, ahead) / Mathf.Max(0.01f, ahead.magnitude);
                // The factor is 1 when recentNose is 0.68 and 0 at NoseDotThreshold, clamped
                // beyond. As the nose lines up, the intercept point moves back toward the target
                // itself.
                blend *= 1f - Mathf.InverseLerp(0.68f, NoseDotThreshold, recentNose);
                walking = YakInterceptPoint237(blend);
                // Between 15 and 84, with the target not behind the nose, the intercept point is
                // bent into a crossing point.
                if (range >= 15f && range < 84f && nose > 0.05f) walking = DuelCrossingPoint239(walking, delta, range);
                desiredY = walking.y;
                return walking;
            }
            return normalGoal;
        }
        /// <summary>
        /// The closure argument receives the same sign as recedingSpeed. Range and squared relative
        /// speed are both compared against 36.
        /// </summary>
        static bool YakNeedsRoom296(float range, float nose, float closure, float relativeSpeedSq)
            => range < 36f && nose < 0.58f && closure < 7f && relativeSpeedSq > 36f;

        /// <summary>
        /// Returns true when this method supplies the goal, either while spacing out or inside the
        /// re-entry window after it. On false the caller falls back to YakDuelApproach236. A
        /// spacing-out run ends when the gap has opened, when the closing state has settled, after
        /// 1.5 s, or when a shot is available. After it ends, a new one cannot start for 4.5 s.
        /// </summary>
        bool YakGroupPass296(Vector3 delta, float range, float nose, float floor, float dt,
            ref float wantedSpeed, ref float desiredY, out Vector3 goal, out bool aimAtAircraft, out bool movingOut)
        {
            goal = target.Center;
            aimAtAircraft = movingOut = false;
            float now = Time.time;
            Vector3 relativeVelocity = AircraftVelocity - target.AircraftVelocity;
            // Component of the relative velocity along the line to the target. A positive value
            // means the gap is shrinking. It is 0 when the two planes nearly coincide.
            float recedingSpeed = range > 0.01f ? Vector3.Dot(relativeVelocity, delta / range) : 0f;
            if (yakSpacingOut296)
            {
                float outbound = now - yakResetAt296;
                // safe requires at least 0.45 s outbound and a gap of at least 32 that has grown
                // by 5 over the gap at the start.
                bool safe = outbound >= 0.45f && range >= 32f && range >= yakExitStartGap297 + 5f;
                bool settled = outbound >= 0.6f && (recedingSpeed > 3f || range < yakExitStartGap297 - 3f);
                if (safe || settled || outbound >= 1.5f || HasFighterShot())
                {
                    yakSpacingOut296 = false; yakResetReadyAt296 = now + 4.5f;
                    // A 1.4 s re-entry window follows only a safe exit. Any other exit returns
                    // straight to normal pursuit.
                    yakReentryUntil296 = safe ? now + 1.4f : 0f;
                    Debug.Log("[MelsavelYakGroup-v297] " + (safe?"rejoin":"return to pursuit") + " yak=" + GetInstanceID() + " gap=" + range.ToString("F1") + " initial=" + yakExitStartGap297.ToString("F1"));
                }
            }
            if (!yakSpacingOut296 && now >= yakResetReadyAt296)
            {
                bool close = YakNeedsRoom296(range, nose, recedingSpeed, relativeVelocity.sqrMagnitude);
                // Close-orbit time builds by dt while YakNeedsRoom296 holds and drains twice as
                // fast otherwise, never going below 0. A reset fires at 1.8 s, which is 90
                // straight close ticks at dt 0.02.
                yakCloseOrbit296 = close ? yakCloseOrbit296 + dt : Mathf.Max(0f, yakCloseOrbit296 - dt * 2f);
                // A crossover means: under 19 apart, target slightly behind the nose, not closing
                // faster than 2, and relative speed above 6 (squared 36).
                bool rawCrossed = range < 19f && nose < -0.08f && recedingSpeed <= 2f && relativeVelocity.sqrMagnitude > 36f;
                if (rawCrossed || yakCloseOrbit296 >= 1.8f)
                {
                    // Space is not opened while an attack is protected, a group shot window is
                    // open or a cover claim is active.
                    if (!YakProtectAttack297() && !YakGroupShotWindow318() && !YakCoverClaimActive296())
                    {
                        // The exit heading uses the horizontal forward. A near-vertical nose falls
                        // back to world forward.
                        Vector3 away = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
                        if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                        Vector3 right = Vector3.Cross(Vector3.up, away);
                        float side = Vector3.Dot(delta, right);
                        // Unless the target is well behind (dot above -0.26), the exit heading is
                        // rotated. It turns by -48 degrees when the target is on the right,
                        // otherwise by 48 degrees. A near-zero side falls back to the
                        // target's sideways velocity.
                        if (range > 0.01f && Vector3.Dot(away, delta / range) > -0.26f)
                        {
                            if (Mathf.Abs(side) < 1f) side = Vector3.Dot(target.AircraftVelocity, right);
                            away = Quaternion.AngleAxis(side >= 0f ? -48f : 48f, Vector3.up) * away;
                        }
                        yakResetHeading296 = away;
                        // Exit height is 5 below when the target is level or above, otherwise 7
                        // above, kept within floor+6 to floor+26.
                        yakResetHeight296 = Mathf.Clamp(Center.y + (target.Center.y >= Center.y ? -5f : 7f), floor + 6f, floor + 26f);
                        yakResetAt296 = now; yakExitStartGap297 = range; yakCloseOrbit296 = 0f; yakSpacingOut296 = true;
                        Debug.Log("[MelsavelYakGroup-v297] open space yak=" + GetInstanceID() + " target=" + target.GetInstanceID() + " gap=" + range.ToString("F1")
                            + " cause=" + (rawCrossed ? "crossover" : "close orbit"));
                    }
                }
            }
            if (yakSpacingOut296)
            {
                movingOut = true; wantedSpeed = YakPursuitSpeed183; desiredY = yakResetHeight296;
                // While spacing out, the goal sits 58 ahead along the stored heading, so the
                // heading does not drift toward the target.
                goal = Center + yakResetHeading296 * 58f;
                return true;
            }
            if (now >= yakReentryUntil296) return false;
            ObserveBfTurn238(); aimAtAircraft = CanDuelGunReach237(delta, Forward);
            // During re-entry the yak aims straight at the target when its gun reaches. Otherwise
            // it uses an intercept blend of range/135, clamped from 0.12 to 0.42.
            goal = aimAtAircraft ? target.Center : YakInterceptPoint237(Mathf.Clamp(range / 135f, 0.12f, 0.42f));
            desiredY = Mathf.Clamp(goal.y, floor + 4f, floor + 25f);
            if (nose < 0.75f) wantedSpeed = Mathf.Min(wantedSpeed, 29f);
            return true;
        }

        /// <summary>
        /// Starts a weave away from the pursuer's side. The side is judged from the pursuer's
        /// position plus 0.25 s of relative velocity. It also clears the group spacing state so the
        /// two manoeuvres do not overlap.
        /// </summary>
        void BeginYakWeave313(MelsavelFighterAI pursuer, float now)
        {
            Vector3 heading = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
            // A near-vertical nose gives no usable horizontal heading, so no weave starts.
            if (heading.sqrMagnitude < 0.01f) return;
            Vector3 toPursuer = pursuer.Center - Center;
            Vector3 right = Vector3.Cross(Vector3.up, heading);
            float lateral = Vector3.Dot(toPursuer + (pursuer.AircraftVelocity - AircraftVelocity) * 0.25f, right);
            // Turns away from the side the pursuer is on. When the pursuer is within 0.75 of the
            // centreline, the previous side is flipped instead.
            yakWeaveSide313 = Mathf.Abs(lateral) > 0.75f ? -Mathf.Sign(lateral) : -yakWeaveSide313;
            yakWeaveHeading313 = heading; yakWeaveHeight313 = Center.y; yakWeaveThreat313 = pursuer;
            // Remembers a live Bf109 target so EndYakWeave313 can send the yak back to it.
            if (!IsLiveFighter295(yakReturnTarget318) && IsLiveFighter295(target) && target.IsBf109Visual186) yakReturnTarget318 = target;
            yakReturnUntil318 = 0f;
            yakWeaveStarted313 = lastYakWeavePressure313 = now;
            yakWeaveUntil313 = now + YakWeaveSeconds313; yakWeaveExitAt315 = -1f;
            yakSpacingOut296 = false; yakDuelStall = yakReentryUntil296 = yakCloseOrbit296 = 0f;
            Debug.Log("[MelsavelYakWeave-v315] start yak=" + GetInstanceID() + " pursuer=" + pursuer.GetInstanceID()
                + " gap=" + toPursuer.magnitude.ToString("F1") + " first=" + (yakWeaveSide313 > 0f ? "right" : "left"));
        }

        void EndYakWeave313(string reason)
        {
            float now = Time.time;
            // Gap is -1 in the log when the threat is no longer a live fighter.
            float gap = IsLiveFighter295(yakWeaveThreat313) ? Vector3.Distance(Center, yakWeaveThreat313.Center) : -1f;
            yakWeaveUntil313 = 0f; yakWeaveExitAt315 = -1f; yakWeaveThreat313 = null;
            yakWeaveReadyAt313 = now + YakWeaveCooldown313;
            // Delays any group spacing-out reset until at least YakWeaveExitExtra315 after the
            // weave, keeping a later reset if one is already set.
            yakResetReadyAt296 = Mathf.Max(yakResetReadyAt296, now + YakWeaveExitExtra315);
            if (!IsLiveFighter295(yakReturnTarget318) && IsLiveFighter295(target) && target.IsBf109Visual186) yakReturnTarget318 = target;
            // When the return target is a Bf109 in a group fight, the yak gets a 1.65 s return
            // window and the tail-threat state is cleared. nextTargetCheck is set to now so target
            // selection runs again at once.
            if (IsLiveFighter295(yakReturnTarget318) && yakReturnTarget318.IsBf109Visual186 && yakReturnTarget318.bfGroupFightSeen235)
            {
                yakReturnUntil318 = now + 1.65f;
                yakTailThreat297 = null; yakDefenseUntil297 = 0f; yakTailCandidate298 = null;
                nextTargetCheck = now;
            }
            Debug.Log("[MelsavelYakWeave-v315] end yak=" + GetInstanceID() + " elapsed=" + (now - yakWeaveStarted313).ToString("F2") + " gap=" + gap.ToString("F1") + " reason=" + reason);
        }

        bool YakWeaveHasTurnRoom315(MelsavelFighterAI pursuer)
        {
            // There is no turn room under 30, or while the pursuer's gun already reaches this yak.
            Vector3 away = pursuer.Center - Center; float gap = away.magnitude;
            if (gap < 30f || CanDuelGunReach237(-away, pursuer.Forward)) return false;
            float closure = Vector3.Dot(AircraftVelocity - pursuer.AircraftVelocity, away / gap);
            // Needs the gap after 0.6 s of closing to stay at or above 30. For
            // example, gap 50 and closure 10 gives 44.
            return gap - Mathf.Max(0f, closure) * 0.6f >= 30f;
        }

        /// <summary>
        /// Returns true with a goal only while weaving. It ends the weave when the Bf109 engagement
        /// or the pursuer is lost, when a firing opportunity returns, when the gun angle is broken,
        /// or when pressure clears with turn room. Scans run every 0.18 s and also immediately when
        /// the weave time has expired.
        /// </summary>
        bool TryYakWeave313(float floor, ref float wantedSpeed, ref float desiredY, out Vector3 goal)
        {
            goal = Vector3.zero;
            if (!IsLiveFighter295(target) || !target.IsBf109Visual186) { if (yakWeaveUntil313 > 0f) EndYakWeave313("Bf109 engagement ended"); return false; }
            float now = Time.time;
            // A firing chance ends the weave. HasFighterShot ends it at any time. A group shot
            // window ends it only after 0.65 s, and only if the tail threat does not override the
            // attack.
            if (YakWeaving313 && (HasFighterShot() || (Time.time - yakWeaveStarted313 >= 0.65f && YakGroupShotWindow318() && !YakTailOverridesAttack298(yakWeaveThreat313)))) { EndYakWeave313("firing opportunity recovered v318"); return false; }
            bool expired = YakWeaving313 && now >= yakWeaveUntil313;
            if (expired || (now >= nextYakWeaveScan313 && (YakWeaving313 || now >= yakWeaveReadyAt313)))
            {
                nextYakWeaveScan313 = now + 0.18f;
                MelsavelFighterAI pressure = YakFindTailThreat297(true);
                if (YakWeaving313)
                {
                    if (pressure != null) { yakWeaveThreat313 = pressure; lastYakWeavePressure313 = now; }
                    float elapsed = now - yakWeaveStarted313;
                    if (!IsLiveFighter295(yakWeaveThreat313)) EndYakWeave313("pursuer lost");
                    else if (target.bfGroupFightSeen235 && elapsed >= 0.45f && pressure == null && now - lastYakWeavePressure313 >= 0.34f && !CanDuelGunReach237(Center - yakWeaveThreat313.Center, yakWeaveThreat313.Forward)) EndYakWeave313("gun angle broken, resume pursuit v317");
                    else if (elapsed >= YakWeaveExitExtra315 && now - lastYakWeavePressure313 >= 0.45f && YakWeaveHasTurnRoom315(yakWeaveThreat313)) EndYakWeave313("rear pressure cleared with turn room");
                    else
                    {
                        // The exit turn starts once: after 0.82 s under continued pressure, or
                        // when the weave has expired. It extends the end time to start +
                        // YakWeaveSeconds313 + YakWeaveExitExtra315. An expiry after that ends the
                        // weave.
                        if (yakWeaveExitAt315 < 0f && ((elapsed >= 0.82f && pressure != null) || expired))
                        {
                            yakWeaveExitAt315 = now; yakWeaveUntil313 = yakWeaveStarted313 + YakWeaveSeconds313 + YakWeaveExitExtra315;
                            Debug.Log("[MelsavelYakWeave-v315] exit turn yak=" + GetInstanceID() + " pursuer=" + yakWeaveThreat313.GetInstanceID() + " gap=" + Vector3.Distance(Center, yakWeaveThreat313.Center).ToString("F1")
                                + " reason=" + (pressure != null ? "rear pressure" : "insufficient turn room"));
                        }
                        else if (expired) EndYakWeave313("exit limit reached, return to pursuit v318");
                    }
                }
                else if (pressure != null && (!YakProtectAttack297() && !YakGroupShotWindow318() || YakTailOverridesAttack298(pressure))) BeginYakWeave313(pressure, now);
            }
            if (!YakWeaving313) return false;
            float progress = Mathf.Clamp01((Time.time - yakWeaveStarted313) / YakWeaveSeconds313);
            // One full sine period over YakWeaveSeconds313 gives an S-shape. At progress 0.25 the
            // offset is 34 degrees times the side, and at 0.75 it is the opposite.
            float angle = yakWeaveSide313 * 34f * Mathf.Sin(progress * Mathf.PI * 2f);
            if (yakWeaveExitAt315 >= 0f)
            { float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - yakWeaveExitAt315) / 0.55f)); angle = Mathf.Lerp(angle, -yakWeaveSide313 * 58f, settle); }
            // The goal lies 48 ahead along the stored heading turned by the angle, and the height
            // stays at the weave's starting altitude.
            goal = Center + Quaternion.AngleAxis(angle, Vector3.up) * yakWeaveHeading313 * 48f;
            desiredY = Mathf.Clamp(yakWeaveHeight313, floor + 4f, floor + 25f);
            wantedSpeed = YakPursuitSpeed183;
            return true;
        }

        /// <summary>
        /// Order matters: the mode is reset first, then the goal, then steering, turn, speed, move
        /// and altitude clamp, and diagnostics last. The turn-rate and bank values are measured
        /// from the heading before the rotation.
        /// </summary>
        void FlyYak3V183()
        {
            float dt = Time.fixedDeltaTime; if (dt<=0f) return; Vector3 goal; float wantedSpeed=YakCruiseSpeed183;
            float floor=Mathf.Max(home.y,GroundHeightAt(flightPosition,home.y))+MinimumFlightHeight;
            float desiredY=Mathf.Max(home.y+34f,floor+6f);
            bool targetFight=target!=null&&target.Alive&&target.IsBfDuelAgainst236(this);
            bool yakGroup=target!=null&&target.Alive&&target.enabled&&target.IsBf109Visual186&&target.bfGroupFightSeen235&&Time.time>=target.bfDuelReadyAt235;
            // Entering or leaving group mode, or switching the group target, clears the duel,
            // spacing and tracking state so no stale timers carry over.
            if (yakGroup!=yakGroupMode277||(yakGroup&&yakGroupTrackedTarget277!=target))
            {
                diag283GroupResets++; yakDuelStall=yakLastDuelNose=0f; ResetYakTracking237(); yakSpacingOut296=false; yakCloseOrbit296=yakReentryUntil296=0f; yakGroupGoalTarget317=null;
                if (!yakGroup||yakObservationTarget323!=target) ResetYakObservation323();
                yakGroupMode277=yakGroup; yakGroupTrackedTarget277=yakGroup?target:null;
                Debug.Log("[MelsavelYakGroup-v277] yak="+GetInstanceID()+" target="+(yakGroup?target.GetInstanceID().ToString():"none")+" existing controller="+(yakGroup?"GROUP ON":"GROUP OFF"));
            }
            if(yakGroup)YakGroupShotWindow318();
            bool duel=targetFight||yakGroup, aimAtTarget=false, movingOut=false;
            if(duel)diag283GroupTicks++;
            else { diag283InactiveResets++; yakDuelStall=yakLastDuelNose=0f; ResetYakTracking237(); }
            if(target!=null&&target.Alive)
            {
                Vector3 delta=target.Center-Center; float range=delta.magnitude;
                // nose is the cosine between forward and the direction to the target. It is set to
                // 1 when the planes coincide.
                float nose=range>0.01f?Vector3.Dot(Forward,delta/range):1f;
                // Lead time is (range-25)/150, clamped to 0.045 to 0.63 s.
                goal=target.Center+target.Forward*target.EffectiveTravelSpeed*Mathf.Clamp((range-25f)/150f,0.045f,0.63f);
                desiredY=Mathf.Clamp(Mathf.Lerp(desiredY,target.Center.y,0.38f),floor+4f,floor+25f); wantedSpeed=YakPursuitSpeed183;
                UpdateYakFwPacing184(range);
                // At a poor angle inside 75, speed is set to 29.5. Otherwise, when well aligned
                // inside 55, speed closes at 0.11 per unit beyond 27, clamped from 27 up to
                // pursuit speed.
                if(range<75f&&nose<0.6f)wantedSpeed=29.5f;
                else if(range<55f&&nose>0.86f)wantedSpeed=Mathf.Clamp(target.EffectiveTravelSpeed+(range-27f)*0.11f,27f,YakPursuitSpeed183);
                if(YakFwCatchupActive184&&range>110f)wantedSpeed=YakFwCatchupWantedSpeed184;
                if(duel)
                {
                    // A group target that is also the current tail threat inside its defence
                    // window skips the group pass. It goes to the duel approach with priority.
                    bool priorityTail = yakGroup && target == yakTailThreat297 && Time.time < yakDefenseUntil297;
                    if (yakGroup && !priorityTail && YakGroupPass296(delta, range, nose, floor, dt, ref wantedSpeed, ref desiredY,
                            out Vector3 pass, out aimAtTarget, out movingOut)) goal = pass;
                    else goal=YakDuelApproach236(goal,delta,range,nose,floor,dt,ref wantedSpeed,ref desiredY,out aimAtTarget,priorityTail);
                }
            }
            else
            {
                UpdateYakFwPacing184(0f);
                // With no live target, the yak circles home at radius 62. The angle advances by
                // 0.24 radians per second and is offset by cruisePhase.
                float t=Time.time*0.24f+cruisePhase; goal=home+new Vector3(Mathf.Sin(t)*62f,PreferredCruiseHeight,Mathf.Cos(t)*62f);
            }
            Vector3 steer=goal-Center+AvoidAntiAir(); Vector3 predictiveSafety=PredictiveAvoidance(false);
            // The avoidance vector is capped at length 1 and weighted by 78, so it can outweigh a
            // nearby goal.
            if(predictiveSafety.sqrMagnitude>0.001f) steer+=Vector3.ClampMagnitude(predictiveSafety,1f)*78f;
            // Vertical steering is stiffer while spacing out, with gain 1.25 capped at ±15, than
            // otherwise, with gain 0.43 capped at ±10.
            float altitudeError=desiredY-flightPosition.y; steer.y=movingOut?Mathf.Clamp(altitudeError*1.25f,-15f,15f):Mathf.Clamp(altitudeError*0.43f,-10f,10f);
            if(duel&&!movingOut)
            {
                // 14400 is 120 squared. Direct height matching applies only when aiming, or when
                // the goal is within 120.
                if (aimAtTarget || (goal-Center).sqrMagnitude<14400f)
                {
                    if(predictiveSafety.sqrMagnitude<=0.001f&&Center.y>=floor+6f&&goal.y>=floor+4f&&goal.y<=Mathf.Min(home.y+MaximumHeightAboveHome,floor-MinimumFlightHeight+MaximumHeightAboveTerrain)-2f)
                    {
                        // Climb or dive is limited to 58% of the horizontal steer length. For
                        // example, horizontal 50 allows ±29.
                        float levelLimit=Vector3.ProjectOnPlane(steer,Vector3.up).magnitude*0.58f;
                        steer.y=Mathf.Clamp(goal.y-Center.y,-levelLimit,levelLimit);
                    }
                }
            }
            if(steer.sqrMagnitude<0.01f)steer=Forward; steer=ApplyHitReaction328(steer);
            Vector3 previousForward=Forward; Vector3 direction=steer.normalized;
            float nominalRate=FlightTurnRate,authorityRate=FighterTurnAuthority(nominalRate);
            // Rotation is limited per tick to authorityRate*dt degrees, so a sharp goal change
            // takes several ticks to follow.
            flightRotation=Quaternion.RotateTowards(flightRotation,Quaternion.LookRotation(direction,Vector3.up),authorityRate*dt);
            float appliedTurnRate=Vector3.Angle(previousForward,Forward)/Mathf.Max(0.001f,dt);
            float horizontalYawSign=Vector3.Cross(previousForward,direction).y;
            // Bank target is -37 times the vertical part of the cross product, clamped to ±40 and
            // moved at 88 degrees per second.
            bank=Mathf.MoveTowards(bank,Mathf.Clamp(-horizontalYawSign*37f,-40f,40f),88f*dt);
            ApplyFighterSpeedPhysics(wantedSpeed,dt,appliedTurnRate,Forward.y);
            Vector3 beforeTravel=flightPosition; flightPosition+=Forward*(EffectiveTravelSpeed*dt);
            float ground=GroundHeightAt(flightPosition,home.y);
            // The ceiling stays at least 12 above the floor even where the home and terrain limits
            // fall lower.
            float minFlight=Mathf.Max(home.y,ground)+MinimumFlightHeight; float maxFlight=Mathf.Max(minFlight+12f,Mathf.Min(home.y+MaximumHeightAboveHome,ground+MaximumHeightAboveTerrain));
            flightPosition.y=Mathf.Clamp(flightPosition.y,minFlight,maxFlight);
            transform.SetPositionAndRotation(flightPosition,flightRotation);
            if(model!=null)model.transform.localRotation=Quaternion.Euler(0f,0f,bank);
            diag283Ticks++;diag283Seconds+=dt;diag283Travel+=Vector3.Distance(beforeTravel,flightPosition);
            diag283MotorTravel+=EffectiveTravelSpeed*dt;diag283Turn+=appliedTurnRate*dt;diag283NominalTurn+=nominalRate*dt;
            diag283AuthorityTurn+=authorityRate*dt;SeparateOverlappingPlanes();ReportYakDiagnostics283();
        }
        void ResetFlightDiagnostics283()
        {
            diag283Next=Time.time+5f;diag283Seconds=diag283Travel=diag283MotorTravel=0f;diag283Turn=diag283NominalTurn=diag283AuthorityTurn=0f;
            diag283OverlapDistance=diag283MaxPoseError=0f;diag283Ticks=diag283GroupTicks=diag283GroupResets=diag283InactiveResets=0;
            diag283OverlapCount=diag283PoseMismatchCount=0;
        }
        void ReportYakDiagnostics283()
        {
            // Reports every 5 s, and only once ticks have accumulated. Averages divide the totals
            // by game seconds, floored at 0.001 to avoid dividing by zero.
            if(Time.time<diag283Next||diag283Ticks==0)return;
            float seconds=Mathf.Max(0.001f,diag283Seconds);
            Debug.Log("[MelsavelFlightDiagnostics-v283] id="+GetInstanceID()+" samples="+diag283Ticks+" gameSeconds="+seconds.ToString("F2")+
                " enhancedSamples="+diag283GroupTicks+" groupResetEvents="+diag283GroupResets+" inactiveResetTicks="+diag283InactiveResets+
                " avgGameSpeed="+(diag283Travel/seconds).ToString("F2")+" avgMotorSpeed="+(diag283MotorTravel/seconds).ToString("F2")+
                " avgGameTurn="+(diag283Turn/seconds).ToString("F2")+" avgNominalTurn="+(diag283NominalTurn/seconds).ToString("F2")+
                " avgMotorTurnLimit="+(diag283AuthorityTurn/seconds).ToString("F2")+" overlapCorrections="+diag283OverlapCount+
                " overlapDistance="+diag283OverlapDistance.ToString("F2")+" poseMismatchSamples="+diag283PoseMismatchCount+
                " maxPoseError="+diag283MaxPoseError.ToString("F2"));
            ResetFlightDiagnostics283();
        }
        void ReportFlightModifiers283()
        {
            if(Time.time<diag283NextModifier)return;diag283NextModifier=Time.time+5f;
            Debug.Log("[MelsavelFlightModifiers-v283] id="+GetInstanceID()+" type="+(IsYak3?"Yak3":IsSpitfire?"Spitfire":IsFw190?"Fw190":IsMe262?"Me262":IsDiveBomber?"Bomber":"Bf109")+
                " stage="+damageStage+" damageFactor="+damageSpeedFactor287.ToString("F3")+" damageSpeedFactor="+DamageSpeedFactor287.ToString("F3")+
                " damageTurnFactor=1.000 ace="+acePilot+" aceSpeedFactor="+AceSpeedFactor.ToString("F3")+" aceTurnFactor="+AceTurnFactor.ToString("F3"));
            ReportGroupGuns298();
        }
        void ReportGroupGuns298()
        {
            // Logs only when checks were counted, but the counters are cleared on every call.
            if(groupGunChecks298>0)Debug.Log("[MelsavelGroupGuns-v298] id="+GetInstanceID()+" type="+(IsYak3?"Yak3":"Bf109")+" ace="+acePilot+" stage="+damageStage+
                " readyChecks="+groupGunChecks298+" fired="+groupGunShots298+" damagingHits="+groupGunHits298+" damage="+groupGunDamage298.ToString("F1")+
                " tooClose="+groupGunClose298+" tooFar="+groupGunFar298+" offNose="+groupGunAngle298+" blocked="+groupGunBlocked298);
            groupGunChecks298=groupGunShots298=groupGunHits298=0;groupGunClose298=groupGunFar298=groupGunAngle298=groupGunBlocked298=0;groupGunDamage298=0f;
        }

        /// <summary>
        /// Scales the nominal turn rate down at low speed and at high speed, and multiplies by
        /// AceTurnFactor.
        /// </summary>
        float FighterTurnAuthority(float nominalRate)
        {
            float low=testProfile!=null?testProfile.Minimum:(IsMe262?34f:IsFw190?25f:(IsYak3||IsSpitfire?18.5f:20f));
            // Low-speed factor runs from 0.82 at the type's minimum to 1 at 28, or 44 for Me262.
            // For example, a Yak at 23.25 gets InverseLerp 0.5, so 0.91.
            float speedLoss=Mathf.Lerp(0.82f,1f,Mathf.InverseLerp(low,IsMe262?44f:28f,speed));
            float highSpeedLoss=Mathf.InverseLerp(36f,testProfile!=null?testProfile.Maximum:(IsMe262?JetTopSpeed:(IsFw190?FwTopSpeed:(IsYak3?(YakFwCatchupActive184?YakFwCatchupTopSpeed184:YakTopSpeed183):(IsSpitfire?40.5f:47f)))),speed);
            // The high-speed penalty ramps from 36 to the top speed, down to
            // 0.92, or 0.78 for Me262 and Fw190.
            return nominalRate*speedLoss*Mathf.Lerp(1f,IsMe262||IsFw190?0.78f:0.92f,highSpeedLoss)*AceTurnFactor;
        }
    }
}
