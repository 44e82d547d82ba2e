/*
 * Runs a strafing attack by a fighter against enemy ground units, with all run state held in the
 * strafe fields of this class. TryFlyInfantryStrafe135 scans for the nearest unit that
 * ValidStrafeInfantry135 accepts and plans an ingress heading and a raised setup point behind that
 * unit. It then steps a stage machine from Approach to Pass to Exit, steering and moving the plane
 * itself on each tick it returns true. FireInfantryStrafe135 reads the same victim and stage to
 * decide whether a shot may go out, spending jet magazines through FireJetStrafeRound135 or timed
 * bursts for other types. EndStrafePass135 is the one way into Exit and sets the cooldown before
 * another run, and FixedUpdate wraps the flight tick between a pose restore and a pose capture.
 */
using System;
using Landfall.TABS;
using Landfall.TABS.AI;
using PathologicalGames;
using UnityEngine;
using UnityEngine.SceneManagement;
using Landfall.TABS.GameState;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Accepts only a living enemy that is not an aircraft, vehicle, tank, AT gun or transport.
        /// It then rejects any unit whose blueprint name contains one of the listed words, matched
        /// case-insensitively anywhere in the name. A unit without a blueprint entity gets an empty
        /// name and passes the word check.
        /// </summary>
        bool ValidStrafeInfantry135(Unit candidate)
        {
            if (candidate == null || candidate == unit || candidate.data == null || candidate.data.Dead ||
                candidate.Team == unit.Team || MelsavelGroundTargeting.IsAircraft(candidate) ||
                MelsavelTacticsCompatibility.IsMelsavelVehicle(candidate) || MelsavelStuGTargeting.IsTank(candidate) ||
                candidate.GetComponent<MelsavelATGunEmplacement0931271>() != null ||
                candidate.GetComponent<Melsavel251Transport0931298>() != null) return false;
            string name = candidate.unitBlueprint != null && candidate.unitBlueprint.Entity != null ?
                candidate.unitBlueprint.Entity.Name ?? "" : "";
            return name.IndexOf("Artillery", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Cannon", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Mortar", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Catapult", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Ballista", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Emplacement", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Howitzer", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Anti-Air", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("AA Gun", StringComparison.OrdinalIgnoreCase) < 0;
        }
        /// <summary>
        /// Drops an active run at once without going through Exit. Unlike EndStrafePass135, it sets
        /// no cooldown and leaves the stage field as it was. It does nothing when no run is active.
        /// </summary>
        void AbandonStrafe135()
        {
            if (!strafeActive135) return;
            strafeActive135 = false;
            strafeVictim135 = null;
            // Zeroing both planning vectors means the next run must rebuild them on acquisition.
            strafeSetupPoint136 = strafeIngressHeading136 = Vector3.zero;
            nextTargetCheck = 0f;
            jetNextWaypointAt = 0f;
        }
        /// <summary>
        /// Clearance above terrain used by the flight floor, the terrain look-ahead and the
        /// approach height tests.
        /// </summary>
        float StrafeMinimumClearance138 => IsMe262 ? 13f : 10f;
        /// <summary>
        /// Aims 1.55 above the unit's ground centre rather than at its feet, and both the flight
        /// code and the gun code use this same point.
        /// </summary>
        static Vector3 StrafeAimPoint136(Unit victim) { return GroundCenter(victim) + Vector3.up * 1.55f; }
        /// <summary>
        /// Always records the latest gun state, which the altitude log and the pass-end log read,
        /// but prints at most once every two seconds. Acquisition sets the next print time to now,
        /// so the first state of a run is printed.
        /// </summary>
        void LogStrafeGun136(string status, float distance, float nose)
        {
            strafeLastGunReason136 = status;
            if (Time.time < strafeNextGunStatus136) return;
            strafeNextGunStatus136 = Time.time + 2f;
            Debug.Log("[MelsavelStrafe-v139] " + (unit != null && unit.unitBlueprint != null &&
                unit.unitBlueprint.Entity != null ? unit.unitBlueprint.Entity.Name : "fighter") +
                " gun=" + status + " range=" + distance.ToString("F1") +
                " nose=" + nose.ToString("F3") + " shots=" + strafeShotsThisRun136);
        }
        /// <summary>
        /// Entering Exit does not clear strafeActive135, so the run stays active and keeps steering
        /// until the exit leg in TryFlyInfantryStrafe135 releases it. Calling again while already
        /// in Exit changes nothing, so the cooldown is not pushed back.
        /// </summary>
        void EndStrafePass135()
        {
            if (strafeStage135 == StrafeStage135.Exit) return;
            strafeStage135 = StrafeStage135.Exit;
            strafeStageAt135 = Time.time;
            // The cooldown before the next run counts from the end of this pass, not from when the
            // plane leaves Exit.
            strafeNextRun135 = Time.time + (IsMe262 ? 5.2f : 4.4f);
            strafeExitHeading135 = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
            // The heading falls back from the current level nose, to the ingress heading, to world
            // forward when the nose points almost straight up or down.
            if (strafeExitHeading135.sqrMagnitude < 0.01f)
                strafeExitHeading135 = strafeIngressHeading136.sqrMagnitude > 0.01f ?
                    strafeIngressHeading136 : Vector3.forward;
            Debug.Log("[MelsavelStrafe-v139] game pass ended; attempts=" +
                strafeShotsThisRun136 + " lastState=" + strafeLastGunReason136);
        }
        /// <summary>
        /// Returns true only on ticks where it has rotated and moved the plane. False means no run
        /// flew this tick (dive bomber, cooldown, no target, scan wait, or the tick the exit leg
        /// finishes), and the plane was not moved here.
        /// </summary>
        bool TryFlyInfantryStrafe135()
        {
            if (IsDiveBomber) return false;
            // The cooldown only blocks starting a run; a run that is already active keeps flying
            // through it.
            if (Time.time < strafeNextRun135 && !strafeActive135) return false;
            // A victim lost mid-run sends the plane to Exit instead of dropping control at once.
            if (strafeActive135 && strafeStage135 != StrafeStage135.Exit &&
                !ValidStrafeInfantry135(strafeVictim135)) EndStrafePass135();
            if (!strafeActive135)
            {
                strafeVictim135 = null;
                // Scans are throttled to one every 1.15 seconds; between scans the method returns
                // false with no victim.
                if (Time.time < strafeNextScan135) return false;
                strafeNextScan135 = Time.time + 1.15f;
                RefreshStrafeUnitCache135();
                float best = float.MaxValue;
                for (int i = 0; i < strafeUnits135.Length; i++)
                {
                    Unit candidate = strafeUnits135[i];
                    if (!ValidStrafeInfantry135(candidate)) continue;
                    // Comparing squared distances picks the same nearest unit as true distance
                    // without a square root.
                    float d = (GroundCenter(candidate) - Center).sqrMagnitude;
                    if (d < best) { best = d; strafeVictim135 = candidate; }
                }
                if (strafeVictim135 == null)
                {
                    if (Time.time >= strafeNextStateLog137)
                    {
                        strafeNextStateLog137 = Time.time + 12f;
                        Debug.Log("[MelsavelStrafe-v139] no eligible game infantry found");
                    }
                    return false;
                }
                strafeActive135 = true;
                strafeStage135 = StrafeStage135.Approach;
                strafeStageAt135 = Time.time;
                strafeShotsThisRun136 = 0;
                strafeLastGunReason136 = "awaiting-pass"; strafeNextGunStatus136 = Time.time;
                Vector3 target = StrafeAimPoint136(strafeVictim135);
                // Ingress is the level line from the plane to the target. Example for a type that
                // is neither jet nor Fw190: target at z=0 and plane at z=-300 give heading
                // (0,0,1), and setback 145 puts the setup point at z=-145. With ground 5 and
                // home.y 20, its height is max(20,5)+43 = 63.
                strafeIngressHeading136 = Vector3.ProjectOnPlane(target - Center, Vector3.up);
                // Within 2 units horizontally (squared 4), the line is treated as too short, so
                // the current level nose is used instead, and world forward if that too is
                // degenerate.
                if (strafeIngressHeading136.sqrMagnitude < 4f)
                    strafeIngressHeading136 = Vector3.ProjectOnPlane(Forward, Vector3.up);
                if (strafeIngressHeading136.sqrMagnitude < 0.01f) strafeIngressHeading136 = Vector3.forward;
                strafeIngressHeading136.Normalize();
                float setback = IsMe262 ? 195f : IsFw190 ? 158f : 145f;
                float standoff = IsMe262 ? 61f : IsFw190 ? 47f : 43f;
                strafeSetupPoint136 = target - strafeIngressHeading136 * setback;
                float ground = GroundHeightAt(strafeSetupPoint136, home.y);
                // Setup height is measured from whichever is higher, the home altitude or the
                // ground under the setup point.
                strafeSetupPoint136.y = Mathf.Max(home.y, ground) + standoff;
                strafeNextStateLog137 = Time.time + 4f;
                Debug.Log("[MelsavelStrafe-v139] infantry acquired; approach active (no enemy planes)");
            }
            // Validity is rechecked after acquisition. With no valid victim, the aim becomes a
            // point 90 ahead along the ingress heading, so the geometry below still has something
            // to measure.
            bool valid = ValidStrafeInfantry135(strafeVictim135);
            if (!valid && strafeStage135 != StrafeStage135.Exit) EndStrafePass135();
            Vector3 aim = valid ? StrafeAimPoint136(strafeVictim135) : (Center + strafeIngressHeading136 * 90f);
            Vector3 toTarget = Vector3.ProjectOnPlane(aim - Center, Vector3.up);
            // Splits the level offset to the aim into distance along the ingress line and sideways
            // miss from it; noseTrack is the cosine between the level nose and the ingress
            // heading.
            float rangeAlongIngress = Vector3.Dot(toTarget, strafeIngressHeading136);
            float lateral = (toTarget - strafeIngressHeading136 * rangeAlongIngress).magnitude;
            Vector3 noseGround = Vector3.ProjectOnPlane(Forward, Vector3.up);
            float noseTrack = Vector3.Dot(noseGround.normalized, strafeIngressHeading136);
            float distance = Vector3.Distance(Center, aim);
            if (strafeStage135 == StrafeStage135.Approach)
            {
                float heightAbove = Center.y - aim.y;
                // Four tests decide when the approach becomes a firing pass. The height band
                // requires at least clearance+2 over the aim. lineReady wants the nose within
                // about 51 degrees (cosine 0.63) of the aim inside a range band, while
                // overheadReady wants the plane lined up on the ingress line by both position and
                // heading. turnedReady stands alone and ignores the height band, so a plane
                // already turned onto the target within range can start the pass from lower, down
                // to clearance-2.
                bool standoffReady = heightAbove >= StrafeMinimumClearance138 + 2f &&
                    heightAbove <= (IsMe262 ? 103f : 83f);
                Vector3 toAim = aim - Center;
                float trackForward = toAim.sqrMagnitude > 1f ? Vector3.Dot(Forward, toAim.normalized) : -1f;
                bool lineReady = distance >= (IsMe262 ? 90f : 72f) &&
                    distance <= (IsMe262 ? 220f : 180f) && trackForward > 0.63f;
                bool overheadReady = rangeAlongIngress >= (IsMe262 ? 125f : 100f) &&
                    rangeAlongIngress <= (IsMe262 ? 235f : 190f) &&
                    lateral < (IsMe262 ? 68f : 48f) && noseTrack > 0.66f;
                bool turnedReady = distance <= (IsMe262 ? 205f : 158f) &&
                    distance >= (IsMe262 ? 42f : 34f) && trackForward > 0.53f &&
                    heightAbove >= StrafeMinimumClearance138 - 2f;
                if ((standoffReady && (lineReady || overheadReady)) || turnedReady)
                {
                    Vector3 heading = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
                    // The pass locks ingress to the heading actually flown, so overshoot and exit
                    // are measured along the real run rather than the planned one.
                    if (heading.sqrMagnitude > 0.01f) strafeIngressHeading136 = heading;
                    strafeStage135 = StrafeStage135.Pass;
                    strafeStageAt135 = Time.time;
                    Debug.Log("[MelsavelStrafe-v139] pass state entered");
                }
                else
                {
                    if (Time.time >= strafeNextStateLog137)
                    {
                        strafeNextStateLog137 = Time.time + 5f;
                        Debug.Log("[MelsavelStrafe-v139] approach pending: dist=" + distance.ToString("F1") +
                            " forward=" + trackForward.ToString("F2") + " height=" + heightAbove.ToString("F1") +
                            " ready=" + standoffReady);
                    }
                    // An approach that never qualifies within 26 seconds is ended through Exit,
                    // which also starts the cooldown.
                    if (Time.time - strafeStageAt135 > 26f) EndStrafePass135();
                }
            }
            if (strafeStage135 == StrafeStage135.Pass)
            {
                Vector3 pass = Vector3.ProjectOnPlane(aim - Center, Vector3.up);
                Vector3 nose = Vector3.ProjectOnPlane(Forward, Vector3.up);
                // Overshot means the aim's component along the level nose has fallen below 23 (35
                // for the jet). A target behind the plane gives a negative value and also counts.
                // This check runs in the same tick a pass is entered.
                bool overshot = Vector3.Dot(pass, nose.normalized) < (IsMe262 ? 35f : 23f);
                if (overshot || Time.time - strafeStageAt135 > (IsMe262 ? 3.7f : 4.4f)) EndStrafePass135();
            }
            Vector3 goal;
            if (strafeStage135 == StrafeStage135.Exit)
            {
                // Exit flies toward a point 150 ahead on the exit heading and 60 up.
                goal = Center + strafeExitHeading135 * 150f + Vector3.up * 60f;
                float exitGround = GroundHeightAt(Center, home.y);
                bool exitSafe = Center.y >= Mathf.Max(home.y, exitGround) + MinimumFlightHeight + 2f;
                // The run is released only after the minimum exit time and once the plane is
                // MinimumFlightHeight+2 above the higher of the home altitude and the ground
                // beneath. Until both hold, it keeps steering out.
                if (Time.time - strafeStageAt135 >= (IsMe262 ? 2.7f : 2.5f) && exitSafe)
                {
                    strafeActive135 = false; strafeVictim135 = null;
                    strafeNextScan135 = Time.time + 0.65f;
                    // Returns false without moving the plane this tick, handing control back to
                    // the caller.
                    return false;
                }
            }
            else if (strafeStage135 == StrafeStage135.Approach)
            {
                Vector3 toAimNow = aim - Center;
                float noseToAim = toAimNow.sqrMagnitude > 1f ? Vector3.Dot(Forward, toAimNow.normalized) : -1f;
                // Heading straight at a point above the target is allowed while far away (over
                // 185, or 225 for the jet) or while the nose already points roughly at it (cosine
                // above 0.35). It is never allowed inside 69 (85 for the jet); otherwise the plane
                // returns to the setup point.
                bool usableTrackOnApproach = distance > (IsMe262 ? 85f : 69f) &&
                    (distance > (IsMe262 ? 225f : 185f) || noseToAim > 0.35f);
                goal = usableTrackOnApproach ? aim + Vector3.up * (IsMe262 ? 29f : 23f) : strafeSetupPoint136;
                Vector3 setupGround = Vector3.ProjectOnPlane(strafeSetupPoint136 - Center, Vector3.up);
                // Near the setup point (within 48 horizontally, or 85 for the jet, from the
                // squared limits 2304 and 7225) with the nose not yet on the ingress line, the
                // goal is pushed further back along ingress so the plane has more room to turn
                // onto it.
                if (!usableTrackOnApproach && setupGround.sqrMagnitude < (IsMe262 ? 7225f : 2304f) &&
                    noseTrack < 0.55f)
                    goal -= strafeIngressHeading136 * (IsMe262 ? 110f : 55f);
            }
            else goal = aim;
            float dt = Time.fixedDeltaTime;
            float groundBefore = GroundHeightAt(Center, home.y);
            float floor = groundBefore + StrafeMinimumClearance138;
            Vector3 horizontal = Vector3.ProjectOnPlane(goal - Center, Vector3.up);
            if (horizontal.sqrMagnitude < 1f) horizontal = strafeIngressHeading136 * 65f;
            // Vertical demand is the height error times 1.15, limited to a descent of 0.40 and a
            // climb of 0.47 per unit of horizontal distance. Exit targets at least 32 above the
            // current height, so it always asks to climb. Example: horizontal 100 and a goal 80
            // below give -92, which is clamped to -40 and then raised to -31 on approach.
            float vertical = Mathf.Clamp(((strafeStage135 == StrafeStage135.Exit ?
                Mathf.Max(floor + 46f, Center.y + 32f) : strafeStage135 == StrafeStage135.Approach ? goal.y : aim.y) - Center.y) * 1.15f,
                -horizontal.magnitude * 0.40f, horizontal.magnitude * 0.47f);
            if (strafeStage135 == StrafeStage135.Approach)
                vertical = Mathf.Max(vertical, -horizontal.magnitude * 0.31f);
            if (strafeStage135 != StrafeStage135.Exit)
            {
                Vector3 groundAhead = horizontal.normalized;
                // The floor ahead uses the higher of the ground here and the ground 23 (37 for the
                // jet) units along the horizontal direction, plus the minimum clearance.
                float floorAhead = Mathf.Max(groundBefore, GroundHeightAt(Center + groundAhead * (IsMe262 ? 37f : 23f), groundBefore)) + StrafeMinimumClearance138;
                float descentStart = IsMe262 ? 12f : 10f;
                float clearanceSlope = Center.y - floorAhead;
                if (clearanceSlope < descentStart)
                {
                    // When the margin over that floor drops below the descent-start band, the
                    // minimum allowed slope rises linearly from -0.20 at the band's edge to +0.23
                    // at or below the floor. Example for a non-jet: a margin of 5 out of 10 gives
                    // rescue 0.5 and a minimum slope of about 0.015, so the plane can no longer
                    // descend.
                    float rescue = Mathf.Clamp01((descentStart - clearanceSlope) / descentStart);
                    vertical = Mathf.Max(vertical, horizontal.magnitude * Mathf.Lerp(-0.20f, 0.23f, rescue));
                }
            }
            // Anti-air avoidance is added raw, while plane separation is limited to unit length
            // and scaled to 42 so it cannot swamp the goal direction.
            Vector3 desired = horizontal + Vector3.up * vertical + AvoidAntiAir();
            Vector3 separation = PredictiveAvoidance(false);
            if (separation.sqrMagnitude > 0.001f) desired += Vector3.ClampMagnitude(separation, 1f) * 42f;
            if (desired.sqrMagnitude < 0.01f) desired = Forward;
            Quaternion desiredRotation = Quaternion.LookRotation(desired.normalized, Vector3.up);
            Vector3 previousForward = Forward;
            // Bank follows the sideways turn demand at 44 degrees per unit of cross product,
            // clamped to plus or minus 43, and changes at up to 115 degrees per second. It is
            // applied later to the model only.
            bank = Mathf.MoveTowards(bank, Mathf.Clamp(-Vector3.Cross(Forward, desired.normalized).y * 44f, -43f, 43f), 115f * dt);
            flightRotation = Quaternion.RotateTowards(flightRotation, desiredRotation, FighterTurnAuthority(IsFw190 ? FwEffectiveTurnRate() : FlightTurnRate) * dt);
            // Turn rate is the change in Forward across the rotation step, and it is fed to the
            // speed model.
            float turnRate = Vector3.Angle(previousForward, Forward) / Mathf.Max(0.001f, dt);
            // A test profile overrides every type's speed; the jet slows to 91 during Exit.
            float pursuitSpeed = testProfile != null ? testProfile.Pursuit : IsMe262 ? (strafeStage135 == StrafeStage135.Exit ? 91f : JetAttackSpeed) :
                IsFw190 ? FwDiveSpeed : IsYak3 ? YakPursuitSpeed183 : IsSpitfire ? PursuitSpeed : BfPursuitSpeed;
            ApplyFighterSpeedPhysics(pursuitSpeed, dt, turnRate, Forward.y);
            float previousY = flightPosition.y;
            flightPosition += Forward * EffectiveTravelSpeed * dt;
            float groundAfter = GroundHeightAt(flightPosition, groundBefore);
            float floorAfter = groundAfter + StrafeMinimumClearance138;
            // The ceiling is at least 75 above the floor for the jet and 25 above it for others,
            // even where the home- or terrain-based limit would be lower.
            float localCeiling = IsMe262 ? Mathf.Max(floorAfter + 75f, Mathf.Min(home.y + JetCeilingAboveHome, groundAfter + JetCeilingAboveTerrain)) : Mathf.Max(floorAfter + 25f, Mathf.Min(home.y + MaximumHeightAboveHome, groundAfter + MaximumHeightAboveTerrain));
            if (flightPosition.y < floorAfter)
            {
                float maximumRecoveryRate = (IsMe262 ? 21f : 16f) * dt;
                // Below the floor, the plane is lifted toward it by no more than 16 (21 for the
                // jet) per second above last tick's height, so recovery is gradual. The plane can
                // stay under the floor for several ticks.
                flightPosition.y = Mathf.Max(flightPosition.y, Mathf.Min(floorAfter, previousY + maximumRecoveryRate));
                // Still being more than 3 below the floor after that lift ends the pass.
                if (strafeStage135 != StrafeStage135.Exit && floorAfter - flightPosition.y > 3f)
                    EndStrafePass135();
                if (Time.time >= strafeNextHeightLog139)
                {
                    strafeNextHeightLog139 = Time.time + 3f;
                    Debug.Log("[MelsavelStrafe-v139] smooth floor recovery: requested=" +
                        floorAfter.ToString("F1") + " actual=" + flightPosition.y.ToString("F1") +
                        " floorGap=" + (floorAfter - flightPosition.y).ToString("F1"));
                }
            }
            if (flightPosition.y > localCeiling)
                flightPosition.y = Mathf.Min(flightPosition.y, previousY + (IsMe262 ? 21f : 16f) * dt);
            if (Time.time >= strafeNextAltitudeLog138)
            {
                strafeNextAltitudeLog138 = Time.time + 4f;
                Debug.Log("[MelsavelStrafe-v139] stage=" + strafeStage135 +
                    " altitudeAboveTerrain=" + (flightPosition.y - groundAfter).ToString("F1") +
                    " minClearance=" + StrafeMinimumClearance138.ToString("F1") + " noseY=" + Forward.y.ToString("F2") +
                    " gun=" + strafeLastGunReason136);
            }
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            // Bank goes on the model's local roll, while the root carries the flight rotation.
            model.transform.localRotation = Quaternion.Euler(0f, 0f, bank);
            SeparateOverlappingPlanes();
            return true;
        }
        void FireInfantryStrafe135()
        {
            // Fires only during Approach or Pass, with a valid victim and no enemy aircraft
            // anywhere. Each gate that fails below records its reason through LogStrafeGun136
            // before returning.
            if (!strafeActive135 || strafeStage135 == StrafeStage135.Exit || !ValidStrafeInfantry135(strafeVictim135) || EnemyAircraftAnywhere135()) return;
            Vector3 aim = StrafeAimPoint136(strafeVictim135);
            // The jet uses a nose point on the model when a model exists; other cases use a point
            // 4.7 ahead of the centre.
            Vector3 muzzle = IsMe262 && model != null ? model.transform.TransformPoint(new Vector3(0f, -0.045f, 5.48f)) :
                Center + Forward * 4.7f;
            Vector3 to = aim - muzzle;
            float distance = to.magnitude;
            float range = IsMe262 ? JetGunRange134 : MaxFireDistance;
            float noseDot = IsMe262 ? JetGunNoseDot134 : NoseDotThreshold;
            // Shots closer than 12 are refused, as well as those beyond gun range.
            if (distance < 12f || distance > range) { LogStrafeGun136(distance > range ? "range" : "too-close", distance, 0f); return; }
            Vector3 forwardDirection = to / distance;
            float nose = Vector3.Dot(Forward, forwardDirection);
            if (nose < noseDot) { LogStrafeGun136("nose-alignment", distance, nose); return; }
            if (!ClearShot(muzzle, aim, unit, strafeVictim135)) { LogStrafeGun136("blocked-sightline", distance, nose); return; }
            LogStrafeGun136("ready", distance, nose);
            // Jet accuracy scales from 0.34 to 0.88 as the nose moves from the threshold to
            // dead-on. It then falls off to 82% of that at full range and is capped at 0.92.
            // Example: a nose halfway to dead-on at full range gives 0.61 times 0.82, about 0.50.
            float accuracy = IsMe262 ? Mathf.Min(.92f, Mathf.Lerp(.34f, .88f, Mathf.Clamp01((nose - noseDot) /
                (1f - noseDot))) * Mathf.Lerp(1f, .82f, Mathf.Clamp01((distance - 12f) / (range - 12f)))) :
                ArcadeHitChance(distance, nose);
            // Ace pilots gain 6.5%, with an overall cap of 0.94.
            accuracy = Mathf.Min(.94f, accuracy * (acePilot ? 1.065f : 1f));
            Damagable health = strafeVictim135.data.healthHandler;
            if (health == null) return;
            // A test profile bypasses all type-specific gun timing.
            if (testProfile != null) { FireSharedVolley(strafeVictim135, null, health, muzzle, aim, distance, accuracy); return; }
            if (IsMe262)
            {
                float now = Time.time;
                // An empty magazine refills in full once its reload time has passed. Cannon and
                // wing gun run on separate magazines and timers, so both can fire in one tick.
                if (jetCannonAmmo == 0 && now >= jetCannonReloadUntil) jetCannonAmmo = JetMagazineSize;
                if (jetMachineGunAmmo == 0 && now >= jetMachineGunReloadUntil) jetMachineGunAmmo = JetMachineGunMagazineSize;
                if (jetCannonAmmo > 0 && now >= jetCannonNextShot)
                    FireJetStrafeRound135(true, now, muzzle, aim, forwardDirection, distance, accuracy, health);
                if (jetMachineGunAmmo > 0 && now >= jetMachineGunNextShot)
                {
                    Vector3 wingMuzzle = model != null ? model.transform.TransformPoint(new Vector3(.27f, -.07f, 4.9f)) :
                        muzzle + flightRotation * Vector3.right * .27f;
                    Vector3 wingVector = aim - wingMuzzle;
                    float wingDistance = wingVector.magnitude;
                    // The wing gun repeats the range, nose and sightline checks from its own
                    // muzzle offset, since the earlier checks were made from the nose muzzle.
                    if (wingDistance > 12f && wingDistance <= range && Vector3.Dot(Forward, wingVector / wingDistance) >= noseDot &&
                        ClearShot(wingMuzzle, aim, unit, strafeVictim135))
                        FireJetStrafeRound135(false, now, wingMuzzle, aim, wingVector / wingDistance, wingDistance, accuracy, health);
                }
                // The jet never falls through to the burst logic below.
                return;
            }
            float t = Time.time;
            // Other types fire every 0.1 seconds; after 14 shots the counter resets and a 0.28
            // second pause follows.
            if (t < nextShot || t < nextBurst) return;
            nextShot = t + .1f;
            shotsInBurst++;
            if (shotsInBurst >= 14) { shotsInBurst = 0; nextBurst = t + .28f; }
            if (IsSpitfire)
            {
                // Alternates between two wing gun positions on even and odd shot counts and fires
                // one round from each side per shot, each rolled for a hit separately. A side with
                // a blocked sightline is skipped and not counted.
                float wingSpan = shotsInBurst % 2 == 0 ? 2.4f : 3.1f;
                float wingForward = shotsInBurst % 2 == 0 ? 1.72f : 1.48f;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 wingMuzzle = model.transform.TransformPoint(new Vector3(side * wingSpan, -0.12f, wingForward));
                    if (!ClearShot(wingMuzzle, aim, unit, strafeVictim135)) continue;
                    bool hitSpitfire = UnityEngine.Random.value < accuracy;
                    if (hitSpitfire) health.TakeDamage(MelsavelAircraftBalance201.ScaleDamage(9f),
                        (aim - wingMuzzle).normalized, unit, DamageType.Normal);
                    strafeShotsThisRun136++;
                    ShowTracer(wingMuzzle, hitSpitfire ? aim : MissTracerEnd(aim, distance), false);
                }
                return;
            }
            // All other types fire a single round from the central muzzle; a miss still counts as
            // a shot and draws a tracer to a miss point.
            bool hit = UnityEngine.Random.value < accuracy;
            if (hit) health.TakeDamage(MelsavelAircraftBalance201.ScaleDamage(IsYak3 ? YakGunDamage183 : IsFw190 ? 26f : 21f),
                forwardDirection * 2f, unit, DamageType.Normal);
            strafeShotsThisRun136++;
            ShowTracer(muzzle, hit ? aim : MissTracerEnd(aim, distance), false);
        }
        /// <summary>
        /// Spends one round from the chosen gun and rolls the hit. Emptying the magazine moves both
        /// the reload end and the next shot time to the end of the reload, so that gun stays silent
        /// until FireInfantryStrafe135 refills it.
        /// </summary>
        void FireJetStrafeRound135(bool cannon, float now, Vector3 muzzle, Vector3 aim, Vector3 direction, float range,
            float accuracy, Damagable health)
        {
            if (cannon)
            {
                jetCannonAmmo--; jetCannonNextShot = now + JetShotInterval;
                if (jetCannonAmmo == 0) { jetCannonReloadUntil = now + JetMagazineReload; jetCannonNextShot = jetCannonReloadUntil; }
            }
            else
            {
                jetMachineGunAmmo--; jetMachineGunNextShot = now + JetShotInterval;
                if (jetMachineGunAmmo == 0) { jetMachineGunReloadUntil = now + JetMachineGunMagazineReload; jetMachineGunNextShot = jetMachineGunReloadUntil; }
            }
            bool hit = UnityEngine.Random.value < accuracy;
            if (hit) health.TakeDamage(MelsavelAircraftBalance201.ScaleDamage(cannon ? 45f : 25f), direction * 2f, unit, DamageType.Normal);
            strafeShotsThisRun136++;
            ShowTracer(muzzle, hit ? aim : MissTracerEnd(aim, range), cannon);
        }
        void FixedUpdate()
        {
            // The restore here and the capture in the finally block bracket every physics tick,
            // even one where FlightTick327 throws.
            RestoreRenderPose366();
            try { FlightTick327(); }
            finally
            {
                // Outside battle, before flight starts, or after a crash, the visual loop timers
                // are reset each tick.
                if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || !flightStarted || crashed)
                { visualLoopStart370 = -1f; visualBoostUntil370 = 0f; }
                EndHitReaction328(); ReportHitFeedback327(); CaptureRenderPose366();
            }
        }
    }
}
