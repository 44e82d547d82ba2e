/*
 * Holds the per-aircraft flight, combat and diagnostic state for a Unity fighter AI component,
 * plus a few cosmetic helpers that run on top of the flight logic. The helpers are a small
 * bank-pose state machine that adds a damped roll and pitch offset, a per-sortie reset that
 * derives a pilot style and a first loop delay from the instance ID, a hit-flash trigger with its
 * own cooldown, and a loop-path function that maps progress in [0,1] to an offset. Three static
 * toggles read Launcher settings, and an unset setting counts as on. LoopBonusActive combines one
 * of those toggles, the profile, flight state, battle phase and a boost deadline. The remaining
 * fields and constants are tuning values and timers keyed to the aircraft type flags.
 */
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Compared against SharedFighterProfile.Bf109 in LoopBonusActive. When it is null,
        /// ResetVisualSortie370 still resets every value but skips its log line.
        /// </summary>
        private SharedFighterProfile testProfile;
        private float ambientClock366;
        private float ambientRate366;
        private float ambientFloor366;
        private float ambientCeiling366;
        private Quaternion nativeModelRotation366;
        private Quaternion renderedRotation366;
        private bool renderReady366;
        /// <summary>
        /// State for StepBfArcadePose377: the current pose, seconds spent in that pose, and the
        /// smoothed roll and pitch offsets in degrees that it returns.
        /// </summary>
        private BfArcadePose377 bfArcadePose377;
        private float bfArcadePoseTime377;
        private float bfArcadeRoll377, bfArcadePitch377;
        /// <summary>
        /// Time.time deadlines. visualHitReady370 is the hit-flash cooldown set by
        /// NoteVisualHit370, visualLoopReady370 is set 9 to 19 seconds after a sortie reset, and
        /// visualBoostUntil370 gates LoopBonusActive.
        /// </summary>
        private float visualHitReady370, visualLoopReady370, visualBoostUntil370;
        private int visualLoopCount370;
        private bool visualLoopHalf370, resumeAltitudeAfterLoop;
        /// <summary>
        /// Loop path state. loopRadius371 and loopBasis371 feed LoopOffset371, and
        /// ResetVisualSortie370 zeroes all of these, with an identity basis.
        /// </summary>
        private float loopElapsed371, loopRadius371, loopStartY371, loopPeakY371;
        private Quaternion loopBasis371;
        /// <summary>
        /// Returns the pose machine to Neutral with a zero timer and zero offsets, so the next
        /// StepBfArcadePose377 call eases out from an unrotated state rather than from a stale
        /// lean.
        /// </summary>
        private void ResetBfArcadePose377()
        {
            bfArcadePose377 = BfArcadePose377.Neutral;
            bfArcadePoseTime377 = 0f;
            // Chained assignment zeroes both smoothed offsets in one statement.
            bfArcadeRoll377 = bfArcadePitch377 = 0f;
        }

        private void SetBfArcadePose377(BfArcadePose377 next)
        {
            // Requesting the pose already held is ignored, so the timer keeps running. Without
            // this, the Lean-to-Hold and Recover-to-Neutral timeouts could never elapse while a
            // caller keeps asking for the same pose.
            if (bfArcadePose377 == next)
            {
                return;
            }

            bfArcadePose377 = next;
            // The timer restarts only on a real change, and the timeouts in StepBfArcadePose377
            // are measured from this moment.
            bfArcadePoseTime377 = 0f;
        }

        /// <summary>
        /// Advances a four-pose machine (Neutral, Lean, Hold, Recover) from the absolute visual
        /// bank in degrees, then eases a roll and pitch offset toward the pose's targets. Each call
        /// makes at most one transition. The result is only the offset rotation, not the bank
        /// itself.
        /// </summary>
        private Quaternion StepBfArcadePose377(float visualBank, float dt)
        {
            // The timer advances before the switch, so a pose set during this call starts counting
            // from zero on the next call.
            bfArcadePoseTime377 += dt;
            float abs = Mathf.Abs(visualBank);
            switch (bfArcadePose377)
            {
                case BfArcadePose377.Neutral:
                    // Entering Lean needs at least 8 degrees of bank, while leaving Lean or Hold
                    // needs 4 degrees or less. The 4-degree gap stops a bank hovering near one
                    // threshold from flickering between poses.
                    if (abs >= 8f) SetBfArcadePose377(BfArcadePose377.Lean);
                    break;
                case BfArcadePose377.Lean:
                    // Falling back under 4 degrees is checked first. A bank of, say, 6 degrees
                    // therefore stays in Lean until 0.22 seconds have passed and then moves to
                    // Hold.
                    if (abs <= 4f) SetBfArcadePose377(BfArcadePose377.Recover);
                    else if (bfArcadePoseTime377 >= 0.22f) SetBfArcadePose377(BfArcadePose377.Hold);
                    break;
                case BfArcadePose377.Hold:
                    // Hold has no timeout and lasts until the bank drops to 4 degrees or less.
                    if (abs <= 4f) SetBfArcadePose377(BfArcadePose377.Recover);
                    break;
                case BfArcadePose377.Recover:
                    // Banking hard again during Recover goes straight back to Lean. Otherwise the
                    // pose settles to Neutral after 0.35 seconds.
                    if (abs >= 8f) SetBfArcadePose377(BfArcadePose377.Lean);
                    else if (bfArcadePoseTime377 >= 0.35f) SetBfArcadePose377(BfArcadePose377.Neutral);
                    break;
            }

            // Peak banks remain recognizable, but the transition is shaped by this
            // one aircraft's clock and gives the body a little weight instead of
            // following every maneuver switch with a rigid linear mesh rotation.
            float gain = bfArcadePose377 == BfArcadePose377.Lean ? 1.18f : bfArcadePose377 == BfArcadePose377.Hold ? 1.1f : 1f;
            // Pitch target in degrees: -2.5 while leaning, +1.5 while recovering, 0 in Neutral and
            // Hold.
            float targetPitch = bfArcadePose377 == BfArcadePose377.Lean ? -2.5f : bfArcadePose377 == BfArcadePose377.Recover ? 1.5f : 0f;
            // Frame-rate-independent smoothing factor. At dt = 1/60 it is about 1 - e^-0.15 ≈ 0.14
            // per frame, and at dt = 1/30 about 0.26, so the ease takes roughly the same wall time
            // at either rate.
            float response = 1f - Mathf.Exp(-9f * dt);
            // Only the extra fraction of the bank becomes roll, clamped to ±6 degrees. In Lean a
            // 30-degree bank targets 30 × 0.18 = 5.4, and 40 degrees gives 7.2, clamped to 6. In
            // Hold 30 degrees targets 3, while Neutral and Recover target 0.
            bfArcadeRoll377 = Mathf.Lerp(bfArcadeRoll377, Mathf.Clamp(visualBank * (gain - 1f), -6f, 6f), response);
            bfArcadePitch377 = Mathf.Lerp(bfArcadePitch377, targetPitch, response);
            // Yaw is left at zero, so the offset only tilts the model about its pitch and roll
            // axes.
            return Quaternion.Euler(bfArcadePitch377, 0f, bfArcadeRoll377);
        }

        /// <summary>
        /// True only while every condition holds at once: the loop toggle is on, the profile is the
        /// Bf109 one, flight has started, the aircraft has not crashed, the battle phase is Battle,
        /// and the current time is before visualBoostUntil370.
        /// </summary>
        private bool LoopBonusActive
        {
            get
            {
                return BfArcadeLoop370 && testProfile == SharedFighterProfile.Bf109 && flightStarted && !crashed &&
                    MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle && Time.time < visualBoostUntil370;
            }
        }

        /// <summary>
        /// A null Launcher entry means the setting was never provided, and the feature then
        /// defaults to on. The same rule applies to the two toggles below.
        /// </summary>
        private static bool PilotStyles370
        {
            get
            {
                return Launcher.PilotStyles370 == null || Launcher.PilotStyles370.Value;
            }
        }

        private static bool AircraftVisuals370
        {
            get
            {
                return Launcher.AircraftVisuals370 == null || Launcher.AircraftVisuals370.Value;
            }
        }

        private static bool BfArcadeLoop370
        {
            get
            {
                return Launcher.BfArcadeLoop370 == null || Launcher.BfArcadeLoop370.Value;
            }
        }

        /// <summary>
        /// Re-rolls the per-sortie cosmetic state: it picks one of three pilot styles, clears hit
        /// and loop bookkeeping, and schedules the earliest visual loop.
        /// </summary>
        private void ResetVisualSortie370()
        {
            // Clearing the sign bit keeps the modulo non-negative, because C# % on a negative ID
            // would give -1 or -2. For example, a masked ID of 7 gives 7 % 3 = 1, the Balanced
            // style.
            int id = GetInstanceID() & 0x7fffffff;
            int style = id % 3;
            // Style 0 scales bank, smoothing and ambient motion down (0.86, 0.84, 0.9), style 1
            // leaves them at 1, and style 2 scales them up (1.12, 1.16, 1.1). In this method
            // PilotStyles370 changes only the logged label, not these multipliers.
            pilotBank370 = style == 0 ? 0.86f : style == 1 ? 1f : 1.12f;
            pilotSmooth370 = style == 0 ? 0.84f : style == 1 ? 1f : 1.16f;
            pilotAmbient370 = style == 0 ? 0.9f : style == 1 ? 1f : 1.1f;
            // Placing the last hit 100 seconds in the past keeps any hit reaction measured from
            // this start from being live right after a reset.
            visualHitStart370 = -100f;
            visualHitReady370 = 0f;
            // A negative start stands for no loop running.
            visualLoopStart370 = -1f;
            visualBoostUntil370 = 0f;
            visualLoopCount370 = 0;
            visualLoopHalf370 = false;
            loopElapsed371 = loopRadius371 = loopStartY371 = loopPeakY371 = 0f;
            resumeAltitudeAfterLoop = false;
            loopBasis371 = Quaternion.identity;
            // Here the raw ID is used with Abs, because % on a negative ID is negative in C#. The
            // delay therefore falls between 9 and 19 seconds. For example, ID -23 gives -23 % 11 =
            // -1 and a delay of 10 seconds.
            visualLoopReady370 = Time.time + 9f + Mathf.Abs(GetInstanceID() % 11);
            if (testProfile != null)
            {
                // Logs the chosen style name, or Disabled when pilot styles are off.
                Debug.Log("[MelsavelAircraft370] id=" + GetInstanceID() + " profile=" + testProfile.Name + " style=" +
                    (!PilotStyles370 ? "Disabled" : style == 0 ? "Smooth" : style == 1 ? "Balanced" : "Expressive"));
            }
        }

        /// <summary>
        /// Starts a visual hit reaction at the current time. It is rate-limited to one every 1.8
        /// seconds and ignored when visuals are off, before flight starts, or after a crash.
        /// </summary>
        private void NoteVisualHit370()
        {
            // A hit that arrives during the cooldown is dropped, not queued, so visualHitStart370
            // keeps the earlier time.
            if (!AircraftVisuals370 || !flightStarted || crashed || Time.time < visualHitReady370)
            {
                return;
            }

            visualHitStart370 = Time.time;
            // A hit at t = 10 blocks further reactions until t = 11.8.
            visualHitReady370 = Time.time + 1.8f;
            // The parity of instance ID plus sample count picks the side, which varies the side
            // between hits. For example, ID 10 with 3 samples sums to 13, which is odd, so the
            // sign is -1.
            visualHitSign370 = ((GetInstanceID() + hitSamples327) & 1) == 0 ? 1f : -1f;
        }

        /// <summary>
        /// Maps loop progress to an offset from the loop's start point. Forward comes from
        /// loopBasis371 and up is world up, so the circle lies in a vertical plane whatever the
        /// roll of the basis.
        /// </summary>
        private Vector3 LoopOffset371(float progress)
        {
            // Progress outside [0,1] is pinned, so late or early calls return the start or end
            // point instead of wrapping around the circle.
            float p = Mathf.Clamp01(progress);
            Vector3 forward = loopBasis371 * Vector3.forward;
            // In half-loop mode the second half leaves the circle: it holds the top height of 2r
            // and travels straight back, opposite the entry direction.
            if (visualLoopHalf370 && p > 0.5f)
            {
                // With r = 10, p = 0.75 gives 20 up and 10 back, and p = 1 gives 20 up and 20
                // back.
                return (Vector3.up * (2f * loopRadius371)) - forward * ((p - 0.5f) * 2f * loopRadius371);
            }

            // Full loop: one turn of a circle of radius r that starts tangent to forward. p = 0.25
            // gives (r forward, r up), p = 0.5 gives (0, 2r) at the top, and p = 1 returns to
            // zero.
            float angle = p * 2f * Mathf.PI;
            return forward * (Mathf.Sin(angle) * loopRadius371) +
                (Vector3.up * ((1f - Mathf.Cos(angle)) * loopRadius371));
        }

        /// <summary>
        /// Seconds for a visual loop and for the boost window after it.
        /// </summary>
        private const float VisualLoopDuration370 = 2.6f;
        private const float VisualLoopBoostSeconds370 = 3.9f;

        public bool IsDiveBomber;
        public bool IsSpitfire;
        public bool IsYak3;
        public bool IsFw190;
        public bool IsMe262;
        private float aaFireUntil;
        private BombRun bombRun = BombRun.Approach;
        private Unit groundTarget;
        private Vector3 approachPoint, escapeDirection;
        private float runStarted, bombReadyAt, nextGroundScan;
        private GameObject carriedBomb;
        private bool approachReached;
        private float bomberBreakUntil;
        private Vector3 bomberBreakDirection;

        /// <summary>
        /// Base fighter speeds. Each type's pursuit value is set above its cruise value.
        /// </summary>
        private const float CruiseSpeed = 23f;
        private const float PursuitSpeed = 32f;

        private const float YakCruiseSpeed183 = 25f;
        private const float YakPursuitSpeed183 = 35f;
        private const float YakTopSpeed183 = 41f;
        private const float YakGunDamage183 = 17f;
        /// <summary>
        /// Yak catch-up settings: a wanted speed of 58, a cap of 62, a window of 11 seconds and a
        /// cooldown of 3 seconds.
        /// </summary>
        private const float YakFwCatchupWantedSpeed184 = 58f;
        private const float YakFwCatchupTopSpeed184 = 62f;
        private const float YakFwCatchupSeconds184 = 11f;
        private const float YakFwCatchupCooldown184 = 3f;

        private const float BfCruiseSpeed = 27f;
        private const float BfPursuitSpeed = 39f;
        /// <summary>
        /// Fw speed band: cruise 48, dive 55, top 60.
        /// </summary>
        private const float FwCruiseSpeed = 48f;
        private const float FwDiveSpeed = 55f;
        private const float FwTopSpeed = 60f;
        private const float JetCruiseSpeed = 70f;
        private const float JetAttackSpeed = 85f;
        private const float JetTopSpeed = 94f;
        /// <summary>
        /// Jet ceilings measured from home and from the terrain, and the height lead of 30 that the
        /// dive setting names.
        /// </summary>
        private const float JetCeilingAboveHome = 215f;
        private const float JetCeilingAboveTerrain = 205f;
        private const float JetDiveHeightAdvantage = 30f;
        private const float TurnRate = 91f;
        /// <summary>
        /// Shared altitude band: at least 22, a preferred cruise at 36, and caps of 64 above home
        /// and 52 above the terrain.
        /// </summary>
        private const float MinimumFlightHeight = 22f;
        private const float PreferredCruiseHeight = 36f;
        private const float MaximumHeightAboveHome = 64f;
        private const float MaximumHeightAboveTerrain = 52f;
        private const float MaxFireDistance = 118f;
        // Authored 20-degree nose cone.
        private const float NoseDotThreshold = 0.93969f;
        /// <summary>
        /// -0.24 is the cosine of about 104 degrees, so this threshold marks a direction a little
        /// behind the perpendicular.
        /// </summary>
        private const float RearDotThreshold = -0.24f;
        private const float AvoidanceRadius = 14f;
        private const float DangerTimeHorizon = 2.4f;
        /// <summary>
        /// Group dogfight radius of 260, with a group maneuver cycle of 21 seconds.
        /// </summary>
        private const float GroupDogfightRadius = 260f;
        private const float GroupManeuverCycle = 21f;
        private Unit unit;
        private GameObject model;
        private GameObject acePaintLeft, acePaintRight;
        /// <summary>
        /// Static, so all instances of this component share one star mesh and material.
        /// </summary>
        private static Mesh sharedAceStarMesh;
        private static Material sharedAceStarMaterial;
        private Transform propeller;
        private MelsavelFighterAI target;
        private bool bfDuelRoster235, bfGroupFightSeen235;
        private bool bfDuelLogged235;
        private float bfDuelReadyAt235;
        private MelsavelFighterAI spitfireObservedDuelTarget;
        private Vector3 spitfireObservedPosition;
        private Vector3 spitfireObservedHeading;
        private Vector3 spitfireObservedVelocity;
        private float spitfireObservedSpeed;
        private float spitfireObservedAt;
        private float spitfireNextObservation;
        private bool spitfireHasObservation;

        private float yakDuelStall;
        private float yakLastDuelNose;
        private MelsavelFighterAI yakGroupTrackedTarget277;
        private bool yakGroupMode277;
        private float yakGroupHoldNextLog286;
        private float yakGroupRetargetAt295;
        private MelsavelFighterAI yakCoverAlly296, yakCoverEnemy296;
        private float yakCoverUntil296, yakCoverReadyAt296, yakCloseOrbit296;
        private float yakResetAt296, yakResetReadyAt296, yakResetHeight296, yakReentryUntil296;
        private MelsavelFighterAI yakTailThreat297;
        private float yakDefenseUntil297;
        private float yakTailNextLog297;
        private float yakExitStartGap297;
        private MelsavelFighterAI yakTailCandidate298;
        private float yakTailCandidateAt298;
        private float yakAttackHeldNextLog298;
        private int groupGunChecks298, groupGunShots298, groupGunHits298, groupGunClose298;
        private int groupGunFar298, groupGunAngle298, groupGunBlocked298;
        private float groupGunDamage298;
        private bool yakSpacingOut296;
        private Vector3 yakResetHeading296;

        // Slow diagnostic counters for the Yak/Bf.109 motion failure.
        private float diag283Next;
        private float diag283Seconds;
        private float diag283Travel;
        private float diag283MotorTravel;
        private float diag283Turn;
        private float diag283NominalTurn;
        private float diag283AuthorityTurn;
        private float diag283OverlapDistance;
        private float diag283MaxPoseError;
        /// <summary>
        /// Integer tallies that go with the float accumulators above, all under the diagnostic
        /// counters comment.
        /// </summary>
        private int diag283Ticks;
        private int diag283GroupTicks;
        private int diag283GroupResets;
        private int diag283InactiveResets;
        private int diag283OverlapCount;
        private int diag283PoseMismatchCount;
        private float diag283NextModifier;

        /// <summary>
        /// Yak weave settings: 1.64 seconds of weave, a 1.85-second cooldown, and 1.10 extra
        /// seconds for the exit.
        /// </summary>
        private const float YakWeaveSeconds313 = 1.64f;
        private const float YakWeaveCooldown313 = 1.85f;
        private const float YakWeaveExitExtra315 = 1.10f;
        private MelsavelFighterAI yakWeaveThreat313;
        private Vector3 yakWeaveHeading313;
        private float yakWeaveStarted313, yakWeaveUntil313, yakWeaveReadyAt313;
        private float yakWeaveSide313, yakWeaveHeight313;
        private float nextYakWeaveScan313, lastYakWeavePressure313;
        private float yakWeaveExitAt315;

        private MelsavelFighterAI yakGroupGoalTarget317;
        private Vector3 yakGroupGoal317;
        private float yakGroupNextGoalLog317;
        private MelsavelFighterAI yakShotWindowTarget318, yakReturnTarget318;
        private float yakShotWindowUntil318, yakReturnUntil318, yakStateNextLog318;
        private MelsavelFighterAI yakObservationTarget323;
        private Vector3 yakObservedPosition323;
        private float yakNextObservation323, yakObservationLog323;

        /// <summary>
        /// Short Bf-versus-Yak aim settings: 0.08 seconds before a lost angle counts, and 0.25
        /// seconds of steady aim.
        /// </summary>
        private const float BfYakAngleBreakSeconds315 = 0.08f;
        private const float BfYakSteadyAimSeconds315 = 0.25f;
        private MelsavelFighterAI bfYakAimTarget315;
        private float bfYakAngleLostAt315, bfYakSteadyAimAt315;
        private bool bfYakHadAim315, bfYakReaimPending315;
        private float yakCutoffUntil;
        private float yakObservedBfYaw;
        private float yakNextBfSample;
        private float yakLastBfSample;
        private float yakNextDuelShotLog;
        private float yakRearRecoveryNextLog240;
        private int duelShotStages238;
        private float nextDuelSample238;
        private Vector3 yakObservedBfHeading;
        private float bfYakNextLaneCheck;
        private bool bfYakLaneVisible;
        private MelsavelFighterAI yakFwObservedOpponent184;
        private float yakFwLastGap184, yakFwLastSample184, yakFwStallSeconds184;
        private float yakFwCatchupUntil184, yakFwCatchupReadyAt184;
        private bool strafeActive135;
        private StrafeStage135 strafeStage135;
        private Unit strafeVictim135;
        private float strafeNextScan135, strafeStageAt135, strafeNextRun135;
        private Vector3 strafeExitHeading135, strafeIngressHeading136, strafeSetupPoint136;
        private int strafeShotsThisRun136;
        private float strafeNextGunStatus136;
        private string strafeLastGunReason136;
        private float strafeNextStateLog137;
        private float strafeNextAltitudeLog138;
        private float strafeNextAirBlockLog139;
        private float strafeNextHeightLog139;
        private JetPhase jetPhase;
        private float jetPhaseAt, jetNextWaypointAt, jetAttackStartHealth;
        private Vector3 jetWaypoint, jetExitHeading, jetExitOrigin, jetReturnWaypoint, jetReturnHeading;
        /// <summary>
        /// Jet ammunition: magazines of 20 and 100 rounds, reloaded in 12.5 and 9.5 seconds.
        /// </summary>
        private const int JetMagazineSize = 20;
        private const int JetMachineGunMagazineSize = 100;
        private const float JetMagazineReload = 12.5f;
        private const float JetMachineGunMagazineReload = 9.5f;
        private const float JetShotInterval = 0.18f;
        /// <summary>
        /// Jet gun range of 175 units.
        /// </summary>
        private const float JetGunRange134 = 175f;
        private const float JetGunNoseDot134 = 0.9205f; // about 23 degrees
        private int jetCannonAmmo, jetMachineGunAmmo, jetShotsThisPass;
        private float jetCannonNextShot, jetMachineGunNextShot;
        private float jetCannonReloadUntil, jetMachineGunReloadUntil;
        private int jetRegisteredHitsThisPass, jetFailedPasses;
        private float jetReattackAllowedAt, jetRecentlyHitUntil, jetHealthLastSample;
        private float jetReturnTurnStartedAt;
        private bool jetReturnHeld, jetTurnbackThreat, jetPursuerOnTail, jetHeadOnThreat;
        private bool jetUnderGunThreat;
        private int jetSide;
        private float jetNextGunStatusAt, jetTargetLockUntil;
        private float jetNextThreatScanAt;
        private float jetNextSupportScanAt, jetSupportUntil, jetSupportReadyAt, jetAttackCommitUntil;
        private MelsavelFighterAI jetSupportEnemy, jetSupportAlly;
        private MelsavelFighterAI jetTrackedTarget133;
        private Vector3 jetTrackedHeading133;
        private float jetTrackedAt133;
        private float jetTargetTurnDegPerSec133;
        private int jetPhaseSwitchesV95, jetAttackStartsV95;
        private float jetLastStatusAtV95;
        private int jetBattleShots134, jetBattleHits134, jetBattleAttacks134;
        private float jetNextBattleReport134;
        /// <summary>
        /// Each Fw aircraft starts in the Setup phase.
        /// </summary>
        private FwPhase fwPhase = FwPhase.Setup;
        private float fwPhaseStarted, fwNextWaypoint, fwNextDefensiveCheck;
        private float fwNextEvadeReady, fwNextGunLog, fwNextStateLog;
        private Vector3 fwWaypoint, fwExitHeading, fwEvadeHeading;
        private bool fwFirstPassUsed;
        private int fwPassShots, fwFailedPasses;
        private int fwNearbyHostiles, fwAlignedPursuers;
        private float fwRecentlyHitUntil;
        private bool fwWingman;
        /// <summary>
        /// Fw dive brake: slows toward 34 at a deceleration of 24 per second, then a 2-second
        /// pull-up.
        /// </summary>
        private const float FwDiveBrakeSpeed = 34f;
        private const float FwDiveBrakeDeceleration = 24f;
        private const float FwPullUpDuration = 2f;
        private bool fwDivePassArmed, fwDiveBraking;
        private float fwDiveLevelSeconds402;
        private Vector3 fwRepositionPoint;
        private MelsavelFighterAI fwObservedTarget;
        private Vector3 fwObservedTargetForward;
        private float fwObservedTargetYawRate;
        private float fwLostShotLaneSeconds;
        private MelsavelFighterAI fwPartner;
        private float fwPairDeadline, fwPairCommitUntil, fwPairReadyAt, fwTeamScanAt;
        private Vector3 fwCoverPoint;
        private float fwRescueUntil, fwRescueReadyAt;
        private MelsavelFighterAI fwRescueTarget;
        private MelsavelFighterAI fwSupportedBy;
        private float fwSupportedUntil;
        private float germanSupportReadyAt;
        private float fwNextPressureScan;
        private float fwRecoveryExitUntil;
        private bool fwEvadeWithClimb;
        private Vector3 fwOrbitSampleHeading;
        private float fwOrbitWindowStarted;
        private float fwOrbitTurnDegrees;
        private float fwLastAttackEnteredAt;
        private float fwExtendUntil, fwExtendReadyAt;
        private Vector3 fwExtendHeading;
        private bool fwRecoveryRollActive;
        private float fwRecoveryRollStartedAt;
        private float fwRecoveryRollSign;
        private float fwRecoveryRollReadyAt;
        private float fwPostRollAgilityUntil;
        private int fwRecoveryRollsThisBattle;
        /// <summary>
        /// Fw recovery roll: lasts 1.05 seconds, has a 13-second cooldown, and is capped at 2 per
        /// battle.
        /// </summary>
        private const float FwRecoveryRollSeconds = 1.05f;
        private const float FwRecoveryRollCooldown = 13f;
        private const int FwMaxRecoveryRollsPerBattle = 2;
        /// <summary>
        /// After a roll, the extra agility lasts 3.2 seconds, fades over 0.8 seconds, and adds 25
        /// percent to the turn rate.
        /// </summary>
        private const float FwPostRollAgilitySeconds = 3.2f;
        private const float FwPostRollAgilityFadeSeconds = 0.8f;
        private const float FwPostRollTurnBonusFraction = 0.25f;
        private float fwSideSign;
        /// <summary>
        /// Fw loop: radius 19, exit speed 63, top speed 68, 2.5 seconds of dive after it, a
        /// 15-second cooldown, and a cap of 2 per battle.
        /// </summary>
        private const float FwLoopRadius = 19f;
        private const float FwLoopExitSpeed = 63f;
        private const float FwLoopTopSpeed = 68f;
        private const float FwLoopDiveSeconds = 2.5f;
        private const float FwLoopCooldown = 15f;
        private const int FwMaxLoopsPerBattle = 2;
        private float fwLoopReadyAt;
        private int fwLoopsThisBattle;
        private float fwLoopRadians;
        private Quaternion fwLoopBaseRotation;
        private Vector3 fwLoopRight;
        private float fwPostLoopDiveUntil;
        /// <summary>
        /// Fw climb ceiling above home and above the terrain, and the longest climb of 5.6 seconds.
        /// </summary>
        private const float FwHeightAboveHome = 165f;
        private const float FwHeightAboveTerrain = 155f;
        private const float FwClimbDurationMax = 5.6f;
        private Vector3 fwBreakHeading;
        private float fwClimbGoal;
        private float fwNextClimbReadyAt;
        private int fwClimbsCompleted;
        private int fwPassesAtLastClimb;
        private int fwAttackPasses;
        private Vector3 home, flightPosition, extensionDirection;
        private Quaternion flightRotation, placementRotation;
        private bool flightStarted;
        private float speed;
        /// <summary>
        /// Each aircraft starts in the Healthy damage stage.
        /// </summary>
        private AircraftDamageStage damageStage = AircraftDamageStage.Healthy;
        private float nextDamageCheck, hitFeedbackUntil327;
        private bool hitReportPending327;
        private string hitBefore327;
        private int hitSamples327;
        private ParticleSystem hitFeedback327;
        private float hitReactionUntil328, hitReactionReadyAt328, hitReactionSide328, hitReactionAngle328;
        private int hitReactionCount328;
        private bool hitReactionLive328;
        private int aceConfirmedAircraftKills;
        private bool acePilot, aceDeathAlreadyCredited;
        private ParticleSystem engineSmoke;
        /// <summary>
        /// Static smoke material and texture, shared by all instances.
        /// </summary>
        private static Material sharedSmokeMaterial;
        private static Texture2D sharedSmokeTexture;
        private float fighterEngineAcceleration;
        /// <summary>
        /// Gravity effect on speed (9.7) and a small quadratic drag coefficient.
        /// </summary>
        private const float FighterGravitySpeedEffect = 9.7f;
        private const float FighterQuadraticDrag = 0.00072f;
        private float nextTargetCheck, nextShot, nextBurst, nextDiagnostic;
        private float attackWindowUntil, extendUntil, turnStallSeconds;
        private MelsavelFighterAI bfYakObservedTarget185;
        private float bfYakLastNose185, bfYakLastSample185, bfYakNoProgress185;
        private float bfYakCurveUntil185, bfYakCurveReadyAt185, bfYakCurveSign185;
        private float bfYakNextLog185;
        private int bfYakCurveCount185;
        private MelsavelFighterAI bfYakLoopTarget193;
        private float bfYakLoopPressure193, bfYakLoopRetryAt193, bfYakLoopNextLog241;
        private int bfYakRealLoops193;
        /// <summary>
        /// Cap of 5 on bfYakRealLoops193.
        /// </summary>
        private const int BfYakMaxRealLoops193 = 5;
        private BfYakDecision196 bfYakDecision196;
        private MelsavelFighterAI bfYakDecisionTarget196;
        private float bfYakDecisionStarted196, bfYakNextEscape196;
        private float bfYakLastThreatSample196, bfYakLastMeasuredNose196;
        private float bfYakTurnPressure196;
        private float bfYakGunCommit196;
        private float bfYakExitHeight196;
        private Vector3 bfYakExitHeading196;
        private Vector3 bfYakArcStart202;
        private float bfYakArcSide202;
        private bool bfYakArcSampleLogged202;
        private Vector3 bfYakReturnAim196;
        private float bfYakReturnNextAim196;
        private float bfYakDecisionNextLog196;
        private float bfYakPacingNextLog282;
        private float bfYakTightTurnNextLog285;
        private Vector3 bfYakPreviousYakHeading198;
        private float bfYakSmoothedYakYaw198;
        private float bfYakRearThreatTime198, bfYakReturnNoHeadway198, bfYakReturnLastNose198, bfYakReturnLastGap198;
        private float bank, bfVisualRollReadyAt186, bfVisualRollDirection186;
        private float bfVisualRollTurnTime186;
        private int bfVisualRollCount186;
        private float cruisePhase, groupManeuverOffset;
        private bool groupDogfight;
        private float nextAvoidanceLog;
        private const float BfVisualRollSeconds186 = 1.3f;

        private const int BfAdaptiveActionCount = 6; // None, Cyclic, Climb, BarrelRoll, Spiral, SlipOver
        /// <summary>
        /// Three contexts alongside the six actions listed above, with a baseline value of 50.
        /// </summary>
        private const int BfAdaptiveContextCount = 3;
        private const float BfAdaptiveBaseline = 50f;
        private bool bfAdaptiveInitialized;
        private float bfAdaptiveLastTick;
        private float bfAdaptiveNextLog;
        private int bfAdaptiveExperiences;
        private int bfAdaptiveConfirmedHits;
        private int bfAdaptiveReceivedHits;
        private BfAdaptiveEpisode bfAdaptiveActive;
        private BfAdaptiveEpisode bfAdaptivePending;
        private BfAdaptiveContext bfAdaptiveQueuedContext;
        private bool bfAdaptiveHasQueuedContext;
        private float bfAdaptiveBurstStarted;
        private float bfAdaptiveBurstDamage;
        private float bfAdaptiveEmergencyUntil;
        private float bfAdaptiveEmergencyReadyAt;
        /// <summary>
        /// Each aircraft starts with the Engage response.
        /// </summary>
        private SpitfireResponse spitfireResponse = SpitfireResponse.Engage;
        private float spitfireResponseEnds;

        private float bfTailPressure;
        private float bfLosingTurn;
        private float bfLoopPressure;
        private float bfLoopDecisionReadyAt;
        private float bfPursuerAim;
        private float bfNextEscape;
        private float bfOrbitStartAngle;
        private float bfOrbitRadius;
        private float spitfireResponseStarts;
        /// <summary>
        /// Bf circle duration of 5.1 seconds.
        /// </summary>
        private const float BfCircleDuration = 5.1f;
        private int bfReturnShots;
        private int bfUnproductiveLoops;
        private float bfAttackCommitUntil;
        private Vector3 bfObservedTargetForward;
        private float bfTargetTurning;
        private float bfTargetYawRate;
        private float bfFirePassUntil;
        private float bfSeparationStarted;
        private float bfInterceptStarted;
        private float bfInterceptNextAim;
        private Vector3 bfInterceptPoint;
        private float bfTurnResetReadyAt;
        /// <summary>
        /// Bf vertical loop: radius 15, speed 32, and a 17-second cooldown.
        /// </summary>
        private const float BfVerticalLoopRadius = 15f;
        private const float BfVerticalLoopSpeed = 32f;
        private const float BfVerticalLoopCooldown = 17f;
        /// <summary>
        /// After a Bf loop, the extra agility lasts 3.2 seconds, fades over 1.2 seconds, and adds
        /// 35 percent to the turn rate.
        /// </summary>
        private const float BfPostLoopAgilitySeconds = 3.2f;
        private const float BfPostLoopAgilityFadeSeconds = 1.2f;
        private const float BfPostLoopTurnBonusFraction = 0.35f;
        private float bfPostLoopAgilityUntil;
        private Quaternion bfLoopBaseRotation;
        private Vector3 bfLoopRight;
        private float bfLoopRadians;
        private bool bfLoopRollingOut;
        private bool bfLoopCommitFull;
        private float bfLoopRollElapsed;
        private float bfLoopRollSign;
        /// <summary>
        /// Bf loop roll-out time of 1.05 seconds.
        /// </summary>
        private const float BfLoopRollSeconds = 1.05f;
        private float bfLoopReadyAt;
        private float spitfireJinkUntil;
        private float spitfireJinkReadyAt;
        private float spitfireJinkSign;
        private MelsavelFighterAI spitfireCommittedTarget;
        private float spitfireAttackCommitUntil, spitfireAttackRecoveryUntil;
        private float spitfireNextCommitCheck;
        private bool spitfireWasJinking;
        private bool spitfireTeamCoordinationActive;
        private float spitfireTeamRetargetReadyAt;
        private MelsavelFighterAI spitfireRearThreat;
        private float spitfireRearThreatUntil, spitfireThreatNextLog;
        private MelsavelFighterAI spitfireThreatCandidate;
        private float spitfireThreatCandidateSince;
        private MelsavelFighterAI spitfireSupportTarget, spitfireSupportAlly;
        private float spitfireSupportUntil, spitfireSupportReadyAt;
        private MelsavelFighterAI spitfireSupporter;
        private float spitfireSupportedUntil;
        private MelsavelFighterAI spitfireRescueCandidate, spitfireRescueAllyCandidate;
        private float spitfireRescueCandidateSince;
        private int spitfireRescuesThisBattle;
        private float spitfireSupportUnsafeSince, spitfireSupportNextLog;

        private float spitfireTurnCautionUntil;
        private float spitfireTurnCautionReadyAt;
        private Vector3 spitfireTurnCautionHeading;
        private float spitfireTurnCautionNextLog;
        private MelsavelFighterAI spitfireIncomingThreat;
        private MelsavelFighterAI spitfireIncomingCandidate;
        private float spitfireIncomingCandidateSince;
        private float spitfireIncomingUntil;
        private float spitfireIncomingNextScan;
        private float spitfireIncomingRisk;
        private int spitfireIncomingCount;
        private float spitfireIncomingNextLog;
        private Vector3 spitfireLastFlatForward;
        private float spitfireTightTurnSeconds;
        private float spitfireWidenUntil;
        private float spitfireWidenStartedAt;
        private float spitfireWidenReadyAt;
        private Vector3 spitfireWidenHeading;
        private float spitfireWidenSign;
        private bool spitfireFwClimbActive;
        private float spitfireFwPursuitHeight;
        /// <summary>
        /// Bf break turn of 1.8 seconds.
        /// </summary>
        private const float BfBreakTurnDuration = 1.8f;
        private MelsavelFighterAI bfThreat;
        private float bfThreatRange;
        private bool bfThreatHasAim, bfThreatApproachingAim;
        private float bfPreemptiveReadyAt;
        private bool bfPostLoopReviewed;
        private float bfBreakTurnStarts;
        private float bfBreakHeightTarget;
        private float bfBreakTurnReadyAt;
        private float bfCounterattackClearSince;
        private bool bfCounterattackRolledThisBreak;
        private float bfCounterattackStarts;
        private float bfCounterattackEnds;
        private float bfCounterattackReadyAt;
        private float bfCounterattackNextAim;
        private Vector3 bfCounterattackAim;
        private int bfCounterattackHitsAtStart;
        private int bfCounterattackAttempts;
        private int shotsInBurst;
        private bool crashed;
        private GameObject wreckVisual;
        private float spawnProtectionUntil;
        /// <summary>
        /// Static, so all fighters share one tracer material.
        /// </summary>
        private static Material tracerMaterial;
        private bool suspendedTestFighter;
        private DuelPasses239 bfPasses239;
        private float bfSetupReady239;
        /// <summary>
        /// Bf-versus-Yak minimum extend range of 42.
        /// </summary>
        private const float BfYakExtendMinRange237 = 42f;
        private TeamState372 teamwork372;
        private Repetition374 repetition374;
    }
}
