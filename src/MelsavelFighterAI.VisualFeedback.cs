/*
 * Drives several per-aircraft visual and feedback behaviours for a fighter: a scripted vertical
 * loop that temporarily takes over position and rotation, a smoothed render pose applied in
 * LateUpdate, and a short hit wobble and yaw twitch after damage or incoming fire. It also
 * supplies anti-aircraft avoidance steering, matchup-specific speed and turn tuning, a
 * Yak-versus-Fw catch-up timer and diagnostic snapshots and overlays. The loop state keys off
 * visualLoopStart370, where a negative value means no loop is running. LateUpdate, VisualAccent370
 * and TryReadDiagnostics all read that flag and the render fields set by CaptureRenderPose366. Hit
 * feedback flows from ObserveHit327 or UnderGameGunfire328 into StartHitReaction328;
 * ApplyHitReaction328 then bends steering until EndHitReaction328 clears the live flag.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Ends a running loop and hands control back with resumeAltitudeAfterLoop set. The
        /// negative-start check makes repeat calls harmless. An aborted loop levels the heading and
        /// cancels any boost. A finished loop opens a boost window of VisualLoopBoostSeconds370
        /// instead.
        /// </summary>
        private void StopLoop371(string reason, bool completed)
        {
            if (visualLoopStart370 < 0f) return;

            if (!completed)
            {
                // Near the top of a loop the nose points almost straight up, so its horizontal
                // projection can be nearly zero. In that case the loop's starting heading is used,
                // so LookRotation never gets a degenerate vector.
                Vector3 safeForward = Vector3.ProjectOnPlane(Forward, Vector3.up);
                if (safeForward.sqrMagnitude < 0.01f) safeForward = loopBasis371 * Vector3.forward;
                flightRotation = Quaternion.LookRotation(safeForward.normalized, Vector3.up);
                visualBoostUntil370 = 0f;
            }
            else
            {
                visualBoostUntil370 = Time.time + VisualLoopBoostSeconds370;
            }

            resumeAltitudeAfterLoop = true;
            visualLoopStart370 = -1f;
            Debug.Log("[MelsavelAircraft371] game loop end id=" + GetInstanceID() + " reason=" + reason +
                " halfExit=" + visualLoopHalf370 +
                " altitudeGain=" + (loopPeakY371 - loopStartY371).ToString("F1") +
                " bonus=" + (completed ? "turn=1.07 speed=1.10 duration=3.9" : "none"));
        }

        /// <summary>
        /// Advances the scripted loop by one step and returns true only when it moved the aircraft
        /// this frame. It starts a loop when conditions allow, then moves along LoopOffset371 by
        /// phase. The step is rejected and the loop aborted if the next point leaves the local
        /// height band.
        /// </summary>
        private bool TickGameLoop371(bool active, float ground, float floor,
            float ceiling, float dt)
        {
            // Loops run only for the shared Bf109 test profile with BfArcadeLoop370 on. Clearing
            // the boost here also covers the case where no loop was running and StopLoop371
            // returned early.
            if (!ReferenceEquals(testProfile, SharedFighterProfile.Bf109) ||
                !BfArcadeLoop370)
            {
                StopLoop371("disabled", false);
                visualBoostUntil370 = 0f;
                return false;
            }

            float now = Time.time;
            if (visualLoopStart370 < 0f)
            {
                // A new loop needs all of these: an active caller, fewer than two loops so far,
                // the cooldown passed, at least 4 units above the floor, and near-level flight
                // with a vertical nose component of at most 0.25.
                if (!active || visualLoopCount370 >= 2 || now < visualLoopReady370 ||
                    flightPosition.y - floor < 4f || Mathf.Abs(Forward.y) > 0.25f)
                    return false;

                // The whole 360-degree diameter stays inside the fighter's
                // normal cruise envelope.  That also avoids requesting a
                // climb beyond its existing safe ceiling.
                float halfExtent = Mathf.Min(10f,
                    (ceiling - flightPosition.y - 2f) * 0.5f);
                // The half extent must reach 6, which needs ceiling minus height to be at least
                // 14. For example, a ceiling of 30 at height 10 gives (30−10−2)·0.5 = 9, so the
                // radius is 9. Headroom of 12 gives 5 and no loop starts.
                if (halfExtent < 6f) return false;

                Vector3 forward = Vector3.ProjectOnPlane(Forward, Vector3.up);
                if (forward.sqrMagnitude < 0.01f) return false;
                loopBasis371 = Quaternion.LookRotation(forward.normalized, Vector3.up);
                loopRadius371 = halfExtent;
                loopElapsed371 = 0f;
                loopStartY371 = loopPeakY371 = flightPosition.y;
                visualLoopStart370 = now;
                visualLoopHalf370 = false;
                visualLoopCount370++;
                // The cooldown is 23 s plus 0 to 6 s taken from the instance ID, so aircraft do
                // not loop in unison.
                visualLoopReady370 = now + 23f + Mathf.Abs(GetInstanceID() % 7);
                Debug.Log("[MelsavelAircraft371] game loop begin id=" + GetInstanceID() +
                    " count=" + visualLoopCount370 + " startY=" + loopStartY371.ToString("F1"));
            }

            // Phase is the fraction of VisualLoopDuration370 already flown. A recent hit within
            // 0.65 s, or losing the active flag during the first half, sets the half-exit flag.
            // That flag changes only how the second half is rotated.
            float oldPhase = Mathf.Clamp01(loopElapsed371 / VisualLoopDuration370);
            if (oldPhase <= 0.5f && (!active || now - visualHitStart370 < 0.65f))
                visualLoopHalf370 = true;

            // A negative dt is treated as zero, and elapsed time is capped at the duration, so the
            // final phase lands exactly on 1.
            float newElapsed = Mathf.Min(VisualLoopDuration370,
                loopElapsed371 + Mathf.Max(0f, dt));
            float newPhase = newElapsed / VisualLoopDuration370;
            // Only the change in offset between the old and new phase is added. The curve
            // therefore stays relative to wherever the aircraft actually is, even after separation
            // pushes.
            Vector3 nextPosition = flightPosition +
                LoopOffset371(newPhase) - LoopOffset371(oldPhase);

            // The band is rebuilt around the next position: ground, plus MinimumFlightHeight, up
            // to at least 12 above that floor. Checking before committing means a rejected step
            // leaves flightPosition untouched.
            float localGround = Mathf.Max(home.y, GroundHeightAt(nextPosition, ground));
            float safeFloor = localGround + MinimumFlightHeight;
            float safeCeiling = Mathf.Max(safeFloor + 12f, ceiling);
            if (nextPosition.y < safeFloor || nextPosition.y > safeCeiling)
            {
                StopLoop371("map envelope", false);
                return false;
            }

            loopElapsed371 = newElapsed;
            flightPosition = nextPosition;
            loopPeakY371 = Mathf.Max(loopPeakY371, nextPosition.y);

            // With half exit set, the second half holds the inverted attitude and rolls 180° about
            // the forward axis as exitPhase goes from 0 to 1. Otherwise the nose pitches through
            // the full −360° about the loop's right axis.
            if (visualLoopHalf370 && newPhase > 0.5f)
            {
                Quaternion inverted = loopBasis371 *
                    Quaternion.AngleAxis(-180f, Vector3.right);
                float exitPhase = (newPhase - 0.5f) * 2f;
                flightRotation = inverted * Quaternion.AngleAxis(180f * exitPhase,
                    Vector3.forward);
            }
            else
            {
                flightRotation = loopBasis371 *
                    Quaternion.AngleAxis(-360f * newPhase, Vector3.right);
            }

            // Bank decays toward level at 88° per second. The ambient rate and altitude band are
            // overwritten so diagnostics show the loop's envelope.
            bank = Mathf.MoveTowards(bank, 0f, 88f * dt);
            ambientRate366 = 0f;
            ambientFloor366 = safeFloor;
            ambientCeiling366 = safeCeiling;
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            model.transform.localRotation = Quaternion.identity;
            SeparateOverlappingPlanes();
            // The finishing call comes after the final pose is written, so the completed branch
            // keeps the loop's end attitude.
            if (newElapsed >= VisualLoopDuration370)
                StopLoop371("finished", true);
            return true;
        }

        /// <summary>
        /// Returns a brief pitch-and-roll wobble lasting 0.65 s after visualHitStart370. Its size
        /// is sin(2πp)·(1−p). At p = 0.25 this gives 0.75, which is 3° of pitch and 14.25° of roll
        /// times the hit sign. The wobble is suppressed while a loop runs.
        /// </summary>
        private Quaternion VisualAccent370()
        {
            Quaternion accent = Quaternion.identity;
            if (AircraftVisuals370)
            {
                float hitPhase = (Time.time - visualHitStart370) / 0.65f;
                if (hitPhase >= 0f && hitPhase < 1f)
                {
                    float snap = Mathf.Sin(hitPhase * 2f * Mathf.PI) * (1f - hitPhase);
                    accent = Quaternion.Euler(snap * 4f, 0f, visualHitSign370 * snap * 19f);
                }
            }
            if (visualLoopStart370 >= 0f) return Quaternion.identity;
            return accent;
        }

        /// <summary>
        /// Puts back the model's local rotation captured by CaptureRenderPose366, but only if a
        /// capture is valid.
        /// </summary>
        private void RestoreRenderPose366()
        {
            if (renderReady366 && model != null)
                model.transform.localRotation = nativeModelRotation366;
        }

        /// <summary>
        /// Records the model's native local rotation each time it is called during battle flight.
        /// The smoothed world rotation is seeded only on the first valid capture, so smoothing
        /// starts from the current pose instead of jumping. Outside battle flight the capture is
        /// invalidated.
        /// </summary>
        private void CaptureRenderPose366()
        {
            if (model == null || !flightStarted || crashed ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle)
            {
                renderReady366 = false;
                return;
            }

            nativeModelRotation366 = model.transform.localRotation;
            if (!renderReady366)
            {
                renderedRotation366 = model.transform.rotation;
                renderReady366 = true;
            }
        }

        /// <summary>
        /// Runs after other updates to replace the model's rotation with a smoothed one. It needs a
        /// valid capture from CaptureRenderPose366 and restores the native pose once flight or
        /// battle ends.
        /// </summary>
        private void LateUpdate()
        {
            if (!renderReady366 || model == null)
                return;

            if (!flightStarted || crashed ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle)
            {
                RestoreRenderPose366();
                renderReady366 = false;
                return;
            }

            // The game aircraft may request a new lateral direction every frame.
            // Visual smoothing alone preserves its intent while suppressing the
            // rapid ping-pong.
            Quaternion visualOffset = nativeModelRotation366;
            if (testProfile != null)
            {
                // With pilot styles on, the native offset is replaced by a roll of bank times
                // pilotBank370, clamped to ±44°.
                if (AircraftVisuals370 && PilotStyles370)
                    visualOffset = Quaternion.Euler(0f, 0f,
                        Mathf.Clamp(bank * pilotBank370, -44f, 44f));
                // During a loop the model snaps exactly to the scripted rotation with no smoothing
                // or accent. Resyncing renderedRotation366 stops smoothing from swinging back
                // after the loop ends.
                if (visualLoopStart370 >= 0f)
                {
                    ResetBfArcadePose377();
                    renderedRotation366 = transform.rotation;
                    model.transform.rotation = renderedRotation366;
                    return;
                }
                // A null BfArcadePose377 option counts as enabled. Bf109 aircraft that skip the
                // arcade step have that pose reset instead, so it does not linger.
                if (ReferenceEquals(testProfile, SharedFighterProfile.Bf109) &&
                    AircraftVisuals370 && (Launcher.BfArcadePose377 == null ||
                    Launcher.BfArcadePose377.Value))
                {
                    float reflex = Mathf.Clamp(bank *
                        (PilotStyles370 ? pilotBank370 : 1f), -44f, 44f);
                    visualOffset *= StepBfArcadePose377(reflex,
                        Mathf.Max(0f, Time.deltaTime));
                }
                else if (ReferenceEquals(testProfile, SharedFighterProfile.Bf109))
                    ResetBfArcadePose377();
                Quaternion desired = transform.rotation * visualOffset;
                // The value acts as a rate per second in an exponential blend. At 11 and 60 fps,
                // blend = 1 − e^(−11/60) ≈ 0.17 of the remaining angle per frame. The result does
                // not depend on frame rate.
                float responseSeconds = AircraftVisuals370 ?
                    11f * (PilotStyles370 ? pilotSmooth370 : 1f) :
                    14f;
                float blend = 1f - Mathf.Exp(-responseSeconds *
                    Mathf.Max(0f, Time.deltaTime));
                renderedRotation366 = Quaternion.Slerp(renderedRotation366, desired, blend);
                model.transform.rotation = renderedRotation366 * VisualAccent370();
                return;
            }

            // Without a test profile there is no smoothing: the local rotation is set directly,
            // and only when aircraft visuals are enabled.
            if (AircraftVisuals370)
                model.transform.localRotation = visualOffset * VisualAccent370();
        }
        /// <summary>
        /// Builds a read-only status snapshot and returns false with a null snapshot when there is
        /// no test profile, no flight, or no unit data. State is chosen in this order: Destroyed,
        /// then GroundAction, then Pursue if there is a target, else Patrol. Pitch goes through
        /// DeltaAngle so 350° reads as −10°. RenderAngleError measures how far smoothing lags the
        /// unsmoothed target pose, and is 0 without a capture.
        /// </summary>
        internal bool TryReadDiagnostics365(out MelsavelAircraftDiagnostics365.Snapshot snapshot)
        {
            snapshot = null;
            if (testProfile == null || !flightStarted || unit == null || unit.data == null)
                return false;

            snapshot = new MelsavelAircraftDiagnostics365.Snapshot
            {
                Id = unit.GetInstanceID(),
                Profile = testProfile.Name,
                Team = unit.Team.ToString(),
                State = crashed ? "Destroyed" : strafeActive135 ? "GroundAction" :
                    target == null ? "Patrol" : "Pursue",
                Damage = damageStage.ToString(),
                Reaction = HitReactionActive328,
                Alive = Alive,
                Hp = unit.data.health,
                MaxHp = unit.data.maxHealth,
                Speed = EffectiveTravelSpeed,
                Bank = bank,
                Heading = flightRotation.eulerAngles.y,
                Pitch = Mathf.DeltaAngle(0f, flightRotation.eulerAngles.x),
                Position = flightPosition,
                PoseError = Vector3.Distance(transform.position, flightPosition),
                AmbientRate = ambientRate366,
                AltitudeFloor = ambientFloor366,
                AltitudeCeiling = ambientCeiling366,
                RenderAngleError = renderReady366 ?
                    Quaternion.Angle(renderedRotation366, transform.rotation * nativeModelRotation366) : 0f
            };
            return true;
        }
        internal static IEnumerable<MelsavelFighterAI> Aircraft
        {
            get { return Fighters; }
        }
        internal Unit AircraftUnit
        {
            get { return unit; }
        }
        internal bool IsFlying
        {
            get { return Alive && enabled; }
        }
        internal Vector3 AircraftPosition
        {
            get { return Center; }
        }
        /// <summary>
        /// Velocity is the forward direction scaled by the current effective speed, with no
        /// vertical correction.
        /// </summary>
        internal Vector3 AircraftVelocity
        {
            get { return Forward * EffectiveTravelSpeed; }
        }
        // Fired AA guns leave no bullet object to intercept, so the gun
        // exposes a brief firing cue and active aircraft bias away from it.
        internal void WarnOfAAFire()
        {
            // Opens a 2.2 s window in which AvoidAntiAir scales its push from 58 up to 105.
            aaFireUntil = Time.time + 2.2f;
        }

        /// <summary>
        /// Sums a horizontal push away from each visible enemy gun in range, plus a sideways
        /// component so the aircraft curves around instead of backing straight off. The total is
        /// clamped to length 1, then scaled by 105 while a warning is hot or 58 otherwise.
        /// </summary>
        private Vector3 AvoidAntiAir()
        {
            if (!Alive || unit == null) return Vector3.zero;
            Vector3 danger = Vector3.zero;
            bool hot = Time.time < aaFireUntil;
            foreach (MelsavelAntiAir gun in MelsavelAntiAir.Guns)
            {
                if (gun == null || !gun.IsAlive || gun.Owner.Team == unit.Team) continue;
                Vector3 gunPosition = gun.GunPosition;
                float range = Vector3.Distance(Center, gunPosition);
                if (range > 130f || !MelsavelAntiAir.Visible(gunPosition, Center,
                    gun.Owner, unit)) continue;
                // Weight is full within 52 units, half at 91, and zero at 130. Light crew guns use
                // 115 and 77 below, with a stronger sideways bias and a 1.2 multiplier.
                float weight = Mathf.Clamp01((130f - range) / 78f);
                Vector3 away = Vector3.ProjectOnPlane(Center - gunPosition, Vector3.up).normalized;
                // Straight above a gun the horizontal direction collapses, so the aircraft's right
                // vector stands in.
                if (away.sqrMagnitude < 0.01f) away = flightRotation * Vector3.right;
                Vector3 lateral = Vector3.Cross(Vector3.up, away);
                danger += (away + lateral * 0.48f) * weight;
            }

            foreach (MelsavelLightAACrewGun0931257 gun in MelsavelLightAACrewGun0931257.ActiveGuns)
            {
                if (gun == null || !gun.IsOperationalForAir203 ||
                    gun.TeamId203 == Convert.ToInt32(unit.Team)) continue;
                Vector3 gunPosition = gun.ThreatPosition203;
                float range = Vector3.Distance(Center, gunPosition);
                if (range > 115f || !MelsavelAntiAir.Visible(gunPosition, Center,
                    gun.Operator203, unit)) continue;
                float weight = Mathf.Clamp01((115f - range) / 77f);
                Vector3 away = Vector3.ProjectOnPlane(Center - gunPosition, Vector3.up).normalized;
                if (away.sqrMagnitude < 0.01f) away = flightRotation * Vector3.right;
                Vector3 lateral = Vector3.Cross(Vector3.up, away);
                danger += (away + lateral * 0.6f) * weight * 1.2f;
            }
            return Vector3.ClampMagnitude(danger, 1f) * (hot ? 105f : 58f);
        }

        // The Yak-3 may read only the real aircraft it is actively racing.
        private bool YakVersusBfV184
        {
            get
            {
                return IsYak3 && target != null && target.Alive && !target.IsYak3 &&
                    !target.IsSpitfire && !target.IsFw190 && !target.IsMe262 &&
                    !target.IsDiveBomber && Vector3.Distance(Center, target.Center) < 180f;
            }
        }

        /// <summary>
        /// This is the Bf side of the Yak matchup: any type not listed counts as Bf109. It requires
        /// a live Yak-3 target within 180 units.
        /// </summary>
        private bool BfVersusYakV184
        {
            get
            {
                return !IsYak3 && !IsSpitfire && !IsFw190 && !IsMe262 && !IsDiveBomber &&
                    target != null && target.Alive && target.IsYak3 &&
                    Vector3.Distance(Center, target.Center) < 180f;
            }
        }

        private bool BfYakArcadeMatch185
        {
            get
            {
                return !IsYak3 && !IsSpitfire && !IsFw190 && !IsMe262 && !IsDiveBomber &&
                    target != null && target.Alive && target.IsYak3;
            }
        }
        /// <summary>
        /// Aircraft without a test profile use fixed per-type rates, with small boosts in the
        /// Yak/Bf close matchups. A profile's Turn value overrides all of them.
        /// </summary>
        private float FlightTurnRate
        {
            get
            {
                if (testProfile == null)
                {
                    if (IsMe262 || IsFw190) return 70f;
                    if (IsYak3) return YakVersusBfV184 ? 112f : 105f;
                    if (IsSpitfire) return 98f;
                    return BfVersusYakV184 ? 100f : TurnRate;
                }
                return testProfile.Turn;
            }
        }
        private bool YakWeaving313
        {
            get { return yakWeaveUntil313 > 0f; }
        }

        private bool BfDuelActive235
        {
            get
            {
                return bfDuelRoster235 && Time.time >= bfDuelReadyAt235 &&
                    target != null && target.enabled && target.Alive &&
                    (target.IsYak3 || target.IsSpitfire);
            }
        }

        private bool IsBfDuelAgainst236(MelsavelFighterAI opponent)
        {
            return ReferenceEquals(target, opponent) && BfDuelActive235;
        }

        /// <summary>
        /// Shapes attack speed in a duel; outside 17–120 range, or when the enemy aim value is 0.82
        /// or more, the wanted speed passes through. With a poor nose value below 0.76 the speed
        /// eases from a slower base at 88 or closer up to wanted at 120. Otherwise, closer than 75,
        /// it tends toward the enemy's speed. Example: enemy speed 30 at range 50 gives recover
        /// 31.04, so a wanted speed of 40 becomes 31.04.
        /// </summary>
        private static float BfDuelAttackSpeed235(float wanted, float range,
            float nose, float enemyAim, float enemySpeed, bool yak)
        {
            if (range < 17f || range > 120f ||
                enemyAim >= 0.82f) return wanted;
            if (nose < 0.76f)
            {
                float ease = Mathf.Lerp(yak ? 30.5f : BfCruiseSpeed, wanted,
                    Mathf.InverseLerp(88f, 120f, range));
                return Mathf.Min(wanted, ease);
            }
            if (range >= 75f) return wanted;
            float recover = Mathf.Clamp(enemySpeed + (range - 42f) * 0.13f,
                25f, 34f);
            return Mathf.Lerp(Mathf.Min(wanted, recover), wanted,
                Mathf.InverseLerp(55f, 75f, range));
        }

        private bool YakFwCatchupActive184
        {
            get
            {
                return IsYak3 && target != null && target.Alive && target.IsFw190 &&
                    Time.time < yakFwCatchupUntil184;
            }
        }

        /// <summary>
        /// Tracks whether a Yak-3 chasing an Fw 190 is stuck far behind, and grants a timed
        /// catch-up window. Any other matchup clears all state. A newly seen opponent only seeds
        /// the samples and delays eligibility by 1 s.
        /// </summary>
        private void UpdateYakFwPacing184(float gap)
        {
            if (!IsYak3 || target == null || !target.Alive || !target.IsFw190)
            {
                yakFwObservedOpponent184 = null;
                yakFwStallSeconds184 = 0f;
                yakFwCatchupUntil184 = 0f;
                yakFwLastSample184 = 0f;
                return;
            }

            if (!ReferenceEquals(yakFwObservedOpponent184, target))
            {
                yakFwObservedOpponent184 = target;
                yakFwLastGap184 = gap;
                yakFwLastSample184 = Time.time;
                yakFwStallSeconds184 = 0f;
                yakFwCatchupUntil184 = 0f;
                yakFwCatchupReadyAt184 = Time.time + 1f;
                return;
            }

            // Closing inside 95 cancels catch-up on every call, before the sampling throttle. It
            // also restarts the cooldown if catch-up was active.
            if (gap < 95f)
            {
                if (YakFwCatchupActive184)
                    yakFwCatchupReadyAt184 = Time.time + YakFwCatchupCooldown184;
                yakFwCatchupUntil184 = 0f;
                yakFwStallSeconds184 = 0f;
            }
            // Stall time is sampled at most every 0.75 s, with each sample's elapsed time capped
            // at 1.1 s. It grows while the gap stays above 135 and has not shrunk by more than 3
            // units. Otherwise it drains at twice the rate.
            if (Time.time - yakFwLastSample184 < 0.75f) return;

            float elapsed = Mathf.Min(1.10f, Time.time - yakFwLastSample184);
            if (gap > 135f && gap > yakFwLastGap184 - 3f)
                yakFwStallSeconds184 += elapsed;
            else
                yakFwStallSeconds184 = Mathf.Max(0f, yakFwStallSeconds184 - elapsed * 2f);
            yakFwLastGap184 = gap;
            yakFwLastSample184 = Time.time;

            // Catch-up starts after 5.25 s of stall, and its cooldown is counted from the end of
            // the window, not from its start.
            if (!YakFwCatchupActive184 && yakFwStallSeconds184 >= 5.25f && gap > 135f &&
                Time.time >= yakFwCatchupReadyAt184)
            {
                yakFwCatchupUntil184 = Time.time + YakFwCatchupSeconds184;
                yakFwCatchupReadyAt184 = yakFwCatchupUntil184 + YakFwCatchupCooldown184;
                yakFwStallSeconds184 = 0f;
                if (MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelBalance-v184] Yak-3 arcade catch-up enabled " +
                        "(Fw 190 standoff, gap=" + gap.ToString("F0") + "). " +
                        "No fighter weapon or Fw190 AI changes.");
            }
        }

        /// <summary>
        /// Draws IMGUI boxes, so it only works when called from an OnGUI pass. It shows up to three
        /// live Me 262s stacked 89 px apart near the right edge, or a single notice when none are
        /// active. Nose is the cosine between heading and target direction, or −1 with no target.
        /// </summary>
        public static void DrawJetDebugOverlayV95()
        {
            if (!MelsavelDiagnostics.Verbose) return;
            int shown = 0;
            foreach (MelsavelFighterAI fighter in Fighters)
            {
                if (fighter == null || !fighter.IsMe262 || !fighter.Alive || !fighter.enabled) continue;
                Vector3 toT = fighter.target != null && fighter.target.Alive ? fighter.target.Center - fighter.Center : Vector3.zero;
                float d = toT.magnitude;
                float nose = d > 0.1f ? Vector3.Dot(fighter.Forward, toT / d) : -1f;
                string text = "Melsavel v93.12.133 | Me 262 #" + (shown + 1) + " | " + fighter.jetPhase + " " +
                    (Time.time - fighter.jetPhaseAt).ToString("F1") + "s | speed=" + fighter.speed.ToString("F0") +
                    " | enemy=" + (d > 0.1f ? d.ToString("F0") : "none") + " | nose=" + nose.ToString("F2") +
                    "\nEntry gate: " + fighter.jetSetupGateV95 + " | threat=" + fighter.jetTurnbackThreat +
                    " | tracked=" + fighter.jetUnderGunThreat + " | nearest=" + fighter.jetClosestHostileRange.ToString("F0") +
                    "\nPass shots/hits=" + fighter.jetShotsThisPass + "/" + fighter.jetRegisteredHitsThisPass +
                    " | 30mm=" + fighter.jetCannonAmmo + "/20 | MG=" + fighter.jetMachineGunAmmo + "/100 | phases=" +
                    fighter.jetPhaseSwitchesV95 + " | attacks=" + fighter.jetAttackStartsV95;
                GUI.Box(new Rect(Mathf.Max(10f, Screen.width - 590f), 56f + shown * 89f, 575f, 85f), text);
                if (++shown >= 3) break;
            }
            if (shown == 0)
                GUI.Box(new Rect(Mathf.Max(10f, Screen.width - 430f), 56f, 415f, 42f), "Melsavel v93.12.133 loaded | no active Me 262 aircraft");
        }

        // ---------- Captured game-hit feedback v328 ----------

        private bool HitReactionActive328
        {
            get
            {
                return hitReactionLive328 && flightStarted && !crashed &&
                    MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle &&
                    Time.time < hitReactionUntil328;
            }
        }

        /// <summary>
        /// Starts a timed yaw twitch unless a 2.8 s cooldown is running or the aircraft is not in
        /// live battle flight. Shots that do no damage give a shorter, smaller twitch than real HP
        /// loss. Yak-3 aircraft without a test profile get the mildest values, and bombers a
        /// slightly gentler HP-loss twitch.
        /// </summary>
        private void StartHitReaction328(float previousHp, float currentHp,
            string cause = "hp-loss")
        {
            if (!flightStarted || crashed || !Alive ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle ||
                Time.time < hitReactionReadyAt328)
                return;

            hitReactionCount328++;
            // Bit 1 of the instance ID plus the count picks the side. For example, 5 gives −1 and
            // 6 gives +1, so consecutive reactions usually alternate in pairs.
            hitReactionSide328 = ((GetInstanceID() + hitReactionCount328) & 2) == 0 ?
                -1f : 1f;
            bool reflex = cause == "incoming-game-shot";
            bool arcClimb = testProfile == null && IsYak3;
            float seconds = reflex ?
                (arcClimb ? 0.24f : 0.34f) :
                (arcClimb ? 0.45f : IsDiveBomber ?
                    0.65f : 0.58f);
            hitReactionAngle328 = reflex ?
                (arcClimb ? 10f : 16f) : (arcClimb ? 21f : IsDiveBomber ?
                    24f : 29f);
            hitReactionUntil328 = Time.time + seconds;
            hitReactionReadyAt328 = Time.time + 2.8f;
            hitReactionLive328 = true;
            Debug.Log("[MelsavelHitReaction-v328] begin id=" + GetInstanceID() +
                " type=" + HitFeedbackType327() +
                " cause=" + cause + " hp=" + previousHp.ToString("F1") +
                "->" + currentHp.ToString("F1") + " state=" + HitFeedbackState327() +
                " duration=" + seconds.ToString("F2") + " cooldown=2.80");
        }

        // Being shot at by an enemy fighter without losing health still
        // triggers a small defensive twitch while the battle is active.
        private void UnderGameGunfire328(MelsavelFighterAI shooter)
        {
            if (shooter == null || ReferenceEquals(shooter, this) ||
                shooter.unit == null || unit == null ||
                shooter.unit.Team == unit.Team || !Alive) return;
            // The same HP is passed as before and after, since no damage occurred. A missing unit
            // data reads as 0.
            float health = unit.data != null ? unit.data.health : 0f;
            StartHitReaction328(health, health, "incoming-game-shot");
        }

        /// <summary>
        /// Rotates the horizontal part of the steering vector by the reaction angle and keeps the
        /// desired vertical part unchanged. It is skipped within MinimumFlightHeight + 3 of the
        /// ground. The angle stays full until the last 0.23 s, then fades linearly. For example,
        /// 29° with 0.1 s left gives about 12.6°.
        /// </summary>
        private Vector3 ApplyHitReaction328(Vector3 desired)
        {
            if (!HitReactionActive328) return desired;
            float localGround = GroundHeightAt(Center, home.y);
            if (Center.y < localGround + MinimumFlightHeight + 3f) return desired;
            Vector3 heading = Vector3.ProjectOnPlane(desired, Vector3.up);
            if (heading.sqrMagnitude < 0.01f)
                heading = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (heading.sqrMagnitude < 0.01f) return desired;
            float remaining = Mathf.Clamp01((hitReactionUntil328 - Time.time) /
                0.23f);
            Quaternion turn = Quaternion.AngleAxis(hitReactionAngle328 *
                hitReactionSide328 * remaining, Vector3.up);
            return turn * heading + Vector3.up * desired.y;
        }

        private void EndHitReaction328()
        {
            // The live flag is cleared only after the reaction window has passed, so the end log
            // is written once per reaction.
            if (!hitReactionLive328 || Time.time < hitReactionUntil328) return;
            hitReactionLive328 = false;
            Debug.Log("[MelsavelHitReaction-v328] end id=" + GetInstanceID() +
                " type=" + HitFeedbackType327() + " return=normal-AI");
        }

        /// <summary>
        /// This also clears the cooldown, so after a reset the next hit reacts immediately.
        /// </summary>
        private void ResetHitReaction328()
        {
            hitReactionUntil328 = 0f;
            hitReactionReadyAt328 = 0f;
            hitReactionSide328 = 0f;
            hitReactionAngle328 = 0f;
            hitReactionCount328 = 0;
            hitReactionLive328 = false;
        }

        /// <summary>
        /// Builds a mode/damage/air-or-ground label for logs. Profile aircraft report only Patrol
        /// or Pursue, and other aircraft report their type's own phase field.
        /// </summary>
        private string HitFeedbackState327()
        {
            string mode = testProfile != null ? (target == null ? "Patrol" : "Pursue") :
                IsDiveBomber ? bombRun.ToString() : IsMe262 ? jetPhase.ToString() :
                IsFw190 ? fwPhase.ToString() : IsYak3 ?
                    (yakGroupMode277 ? "Group" : "Solo") : IsSpitfire ?
                    spitfireResponse.ToString() : bfYakDecision196.ToString();
            return mode + "/" + damageStage + "/" + (strafeActive135 ? "ground" : "air") +
                (HitReactionActive328 ? "/reacting" : "");
        }

        private string HitFeedbackType327()
        {
            if (IsDiveBomber) return "Bomber";
            if (IsMe262) return "Me262";
            if (IsFw190) return "Fw190";
            if (IsYak3) return "Yak3";
            if (IsSpitfire) return "Spitfire";
            return "Bf109";
        }

        /// <summary>
        /// Compares HP against the previous call. The first call only seeds, because the stored
        /// value starts at −1. Only a drop of more than 0.1 counts as a hit; it starts the wobble,
        /// the yaw reaction and a one-shot after-report, then emits four particles unless the
        /// launcher option is explicitly off.
        /// </summary>
        private void ObserveHit327(float hp)
        {
            float previous = hitObservedHp327;
            hitObservedHp327 = hp;
            if (previous < 0f || hp >= previous - 0.1f) return;

            hitSamples327++;
            NoteVisualHit370();
            hitBefore327 = HitFeedbackState327();
            hitReportPending327 = true;
            hitFeedbackUntil327 = Time.time + 0.18f;
            StartHitReaction328(previous, hp);
            Debug.Log("[MelsavelHitFeedback-v327] observed id=" + GetInstanceID() +
                " type=" + HitFeedbackType327() +
                " sample=" + hitSamples327 + " hp=" + previous.ToString("F1") +
                " -> " + hp.ToString("F1") + " before=" + hitBefore327);
            if (Launcher.AircraftHitFeedback327 != null && !Launcher.AircraftHitFeedback327.Value)
                return;
            if (hitFeedback327 != null)
            {
                hitFeedback327.Play(false);
                hitFeedback327.Emit(4);
            }
        }

        /// <summary>
        /// Logs the state after a hit exactly once per observed hit, and says whether the 0.18 s
        /// feedback window is still open.
        /// </summary>
        private void ReportHitFeedback327()
        {
            if (!hitReportPending327) return;
            hitReportPending327 = false;
            Debug.Log("[MelsavelHitFeedback-v327] after id=" + GetInstanceID() +
                " type=" + HitFeedbackType327() +
                " sample=" + hitSamples327 + " before=" + hitBefore327 +
                " after=" + HitFeedbackState327() +
                " feedback=" + (Time.time < hitFeedbackUntil327 ? "active" : "inactive"));
        }

        /// <summary>
        /// Restores every hit field to its unseeded state, including the −1 HP sentinel, and clears
        /// any visible particles.
        /// </summary>
        private void ResetHitFeedback327()
        {
            hitObservedHp327 = -1f;
            hitFeedbackUntil327 = 0f;
            hitReportPending327 = false;
            hitBefore327 = null;
            hitSamples327 = 0;
            ResetHitReaction328();
            StopHitFeedback327();
        }

        private void StopHitFeedback327()
        {
            if (hitFeedback327 != null)
                hitFeedback327.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Builds the hit particle system once, under the model and 1.4 units up, and only if the
        /// shared smoke material exists. Emission is disabled, so particles appear only through
        /// explicit Emit calls. Local simulation keeps the burst attached to the moving aircraft.
        /// </summary>
        private void CreateHitFeedback327()
        {
            if (model == null || hitFeedback327 != null || sharedSmokeMaterial == null)
                return;

            GameObject systemObject = new GameObject("Melsavel_ArcadeHitFeedback327");
            systemObject.transform.SetParent(model.transform, false);
            systemObject.transform.localPosition = Vector3.up * 1.4f;
            hitFeedback327 = systemObject.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = hitFeedback327.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startLifetime = 0.3f;
            main.startSpeed = 0.6f;
            main.startSize = 1.35f;
            main.startColor = new Color(1f, 0.82f, 0.32f, 0.8f);
            main.maxParticles = 24;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = hitFeedback327.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = hitFeedback327.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.55f;

            ParticleSystemRenderer systemRenderer =
                systemObject.GetComponent<ParticleSystemRenderer>();
            if (systemRenderer != null)
            {
                systemRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                systemRenderer.sharedMaterial = sharedSmokeMaterial;
            }
            StopHitFeedback327();
        }

        /// <summary>
        /// Ace pilots get a 5% speed factor, but dive bombers never do.
        /// </summary>
        private float AceSpeedFactor
        {
            get
            {
                if (!acePilot || IsDiveBomber)
                    return 1f;
                return 1.05f;
            }
        }

        /// <summary>
        /// Ace pilots get a 2.5% turn factor, with the same bomber exclusion.
        /// </summary>
        private float AceTurnFactor
        {
            get
            {
                if (!acePilot || IsDiveBomber)
                    return 1f;
                return 1.025f;
            }
        }
        private bool BfYakCurveActive185
        {
            get { return BfYakArcadeMatch185 && Time.time < bfYakCurveUntil185; }
        }

        /// <summary>
        /// Bf109 is the fallback for any aircraft not flagged as another type. This matches
        /// HitFeedbackType327.
        /// </summary>
        private bool IsBf109Visual186
        {
            get { return !IsSpitfire && !IsYak3 && !IsFw190 && !IsMe262 && !IsDiveBomber; }
        }
    }
}
