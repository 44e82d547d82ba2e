/*
 * Flies the dive-bomber and fires the fighters' guns. FlyBomber picks a ground unit, moves through
 * approach, dive and recovery, solves a ballistic release for the bomb, then steers and moves the
 * plane itself through flightPosition and flightRotation. Update gates gunfire by aircraft type
 * and flight phase. Shots go through TryFighterShot, ArcadeHitChance and ClearShot before damage
 * is applied to the target's health handler and a tracer is drawn. nextShot, nextBurst and
 * shotsInBurst pace every gun path, and bombReadyAt both blocks bombing and hides the carried
 * bomb.
 */
using Landfall.TABS;
using System;
using UnityEngine;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        private void FlyBomber()
        {
            // Every movement and turn rate below is scaled by the fixed timestep, so these are
            // per-second rates.
            float dt = Time.fixedDeltaTime;
            // Losing the target mid-dive starts recovery, so the plane does not keep diving at a
            // point that no longer matters.
            if (!ValidGroundTarget(groundTarget))
            {
                groundTarget = null;
                if (bombRun == BombRun.Dive) StartRecovery();
            }
            if (groundTarget == null && Time.time >= nextGroundScan)
            {
                // FindObjectsOfType walks every unit in the scene, so the scan runs at most once a
                // second and only while there is no target.
                nextGroundScan = Time.time + 1f;
                float best = float.MaxValue;
                foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
                {
                    if (!ValidGroundTarget(u)) continue;
                    // Squared distance is the score, and a tank's score is multiplied by 0.55. A
                    // tank at 100 m scores 5500 and beats another unit at 80 m, which scores 6400.
                    float score = (GroundCenter(u) - Center).sqrMagnitude;
                    if (u.GetComponent<WW2TankVisual>() != null)
                        score *= 0.55f;
                    if (score < best) { best = score; groundTarget = u; }
                }
                // During recovery the approach is not planned here, because leaving recovery plans
                // it anyway.
                if (groundTarget != null && bombRun != BombRun.Recover) PlanApproach();
            }
            float groundHeight = GroundHeightAt(Center, home.y);
            Vector3 aim; float targetSpeed = 24f;
            if (bombRun == BombRun.Recover)
            {
                aim = Center + escapeDirection * 65f;
                // Recovery flies along escapeDirection and climbs to MaximumHeightAboveHome above
                // the higher of home and the ground below.
                aim.y = Mathf.Max(home.y, groundHeight) + MaximumHeightAboveHome;
                // Recovery ends only after 6 s, with at least 48 m of ground clearance and the
                // next bomb ready.
                if (Time.time - runStarted > 6f && Center.y > groundHeight + 48f
                    && Time.time >= bombReadyAt)
                {
                    bombRun = BombRun.Approach;
                    if (groundTarget != null) PlanApproach();
                }
            }
            else if (groundTarget == null)
            {
                // With no target the plane circles home at a 70 m radius and 60 m up. At 0.12
                // rad/s one lap takes about 52 s, and cruisePhase offsets each plane on the
                // circle.
                aim = home + new Vector3(Mathf.Sin(Time.time * 0.12f + cruisePhase) * 70f, 60f,
                    Mathf.Cos(Time.time * 0.12f + cruisePhase) * 70f);
                aim.y = Mathf.Max(aim.y, groundHeight + 50f);
            }
            else if (bombRun == BombRun.Approach)
            {
                aim = approachPoint;
                aim.y = Mathf.Max(aim.y, groundHeight + 58f);
                // approachReached latches: once the plane is within 24 m of the approach point, it
                // aims 62 m above the target until PlanApproach clears the flag.
                if ((Center - aim).magnitude < 24f) approachReached = true;
                if (approachReached) aim = GroundCenter(groundTarget) + Vector3.up * 62f;
                Vector3 toTarget = GroundCenter(groundTarget) - Center;
                float range = Vector3.ProjectOnPlane(toTarget, Vector3.up).magnitude;
                Vector3 flatNose = Vector3.ProjectOnPlane(Forward, Vector3.up).normalized;
                Vector3 flatTarget = Vector3.ProjectOnPlane(toTarget, Vector3.up).normalized;
                // A dot product above 0.65 means the nose is within about 49 degrees of the
                // target's horizontal bearing.
                bool pointedAtTarget = Vector3.Dot(flatNose, flatTarget) > 0.65f;
                // The dive starts only at 35–115 m horizontal range, at least 42 m up, pointed at
                // the target, at least 0.6 s after the approach was planned, and with a bomb
                // ready.
                if (range > 35f && range < 115f
                    && Center.y > groundHeight + 42f && pointedAtTarget
                    && Time.time - runStarted > 0.6f && Time.time >= bombReadyAt)
                {
                    bombRun = BombRun.Dive;
                    runStarted = Time.time;
                    aim = GroundCenter(groundTarget);
                    if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBomber] Dive committed.");
                }
                else if (Time.time - runStarted > 18f || range < 25f) PlanApproach();
            }
            else
            {
                Vector3 point = GroundCenter(groundTarget);
                targetSpeed = 34f;
                // The plane's velocity is taken as its nose direction times speed, and the bomb
                // leaves 1.5 m below the centre.
                Vector3 velocity = Forward * speed, bombOrigin = Center - Vector3.up * 1.5f, targetVelocity = Vector3.zero;
                if (groundTarget.data != null && groundTarget.data.mainRig != null)
                {
                    Rigidbody rb = groundTarget.data.mainRig.GetComponent<Rigidbody>();
                    // Only the target's horizontal velocity counts, capped at 12 m/s, so the lead
                    // stays bounded.
                    if (rb != null) targetVelocity = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(rb.velocity, Vector3.up), 12f);
                }
                Vector3 aimTarget = point;
                Vector3 launch = (point - bombOrigin).normalized;
                float releaseTime = 0f;
                // Three rounds of lead: solve the launch for the current aim point, then move the
                // aim point by the target's velocity over that flight time, capped at 3 s.
                for (int step = 0; step < 3; step++)
                {
                    launch = BombLaunchDirection(bombOrigin, aimTarget, speed, out releaseTime);
                    aimTarget = point + targetVelocity * Mathf.Min(releaseTime, 3f);
                }
                // Steering along the launch direction points the nose at the ballistic solution.
                aim = Center + launch * 100f;
                float droppableClearance = Mathf.Max(0f, bombOrigin.y - point.y);
                // Solves the drop vy·t − g·t²/2 = −h for t. With vy = −20 and h = 40: sqrt(400 +
                // 784.8) = 34.42, so t = (−20 + 34.42) / 9.81 ≈ 1.47 s.
                float flightTime = (velocity.y + Mathf.Sqrt(velocity.y * velocity.y + 2f * 9.81f * droppableClearance)) / 9.81f;
                Vector3 predictedBomb = bombOrigin + velocity * flightTime + Vector3.down * (0.5f * 9.81f * flightTime * flightTime);
                Vector3 predictedTarget = point + targetVelocity * flightTime;
                // Only the horizontal miss is measured, because the predicted bomb is already at
                // ground level.
                float predictedMiss = Vector3.ProjectOnPlane(predictedBomb - predictedTarget, Vector3.up).magnitude;
                float clearance = Center.y - groundHeight;
                // postLoop means the nose is pitched down and the dive is at least 0.35 s old.
                bool postLoop = Forward.y < -0.12f && Time.time - runStarted > 0.35f;
                bool trajectoryReady = clearance < 50f && predictedMiss < 4f;
                bool actionTooLow = clearance <= 24f;
                // Release needs clearance between 15 and 50 m, a predicted miss under 4 m, the
                // nose down and a bomb ready.
                if (Time.time >= bombReadyAt && clearance > 15f
                    && postLoop && trajectoryReady)
                {
                    MelsavelDiveBomb.Drop(unit, bombOrigin, velocity);
                    if (MelsavelDiagnostics.Verbose)
                        Debug.Log("[MelsavelBomber] BOMB AWAY; clearance=" + clearance.ToString("F1")
                            + " predicted miss=" + predictedMiss.ToString("F1"));
                    // The next bomb is ready 14 s later. The
                    // carried bomb stays hidden until then.
                    bombReadyAt = Time.time + 14f; StartRecovery();
                    aim = Center + escapeDirection * 65f + Vector3.up * 60f;
                }
                else if ((postLoop && actionTooLow) || Center.y < groundHeight + 19f
                    || Time.time - runStarted > 6f)
                {
                    if (MelsavelDiagnostics.Verbose)
                        Debug.Log("[MelsavelBomber] Cancelling invalid or unsafe dive action; retrying approach.");
                    StartRecovery();
                    aim = Center + escapeDirection * 65f + Vector3.up * 60f;
                }
            }
            // The steering error is the world offset to the aim point plus an anti-air dodge term,
            // before obstacle avoidance is added.
            Vector3 steeringError = aim - Center + AvoidAntiAir();
            Vector3 clearanceVector = PredictiveAvoidance(false);
            steeringError += clearanceVector * 18f;
            // Checking the ground 20 m ahead of the nose catches rising terrain before the plane
            // reaches it.
            float noseHeight = GroundHeightAt(Center + Forward * 20f, groundHeight);
            // Below 15 m over either ground sample, any dive is cancelled and the plane is forced
            // to climb.
            if (Center.y < Mathf.Max(groundHeight, noseHeight) + 15f)
            {
                if (bombRun == BombRun.Dive) StartRecovery();
                steeringError.y = Mathf.Max(steeringError.y, 65f);
            }
            // A near-zero vector cannot be normalized for LookRotation, so the plane keeps flying
            // straight ahead.
            if (steeringError.sqrMagnitude < .01f) steeringError = Forward;
            steeringError = ApplyHitReaction328(steeringError);
            // Bank comes from the vertical part of nose × steering direction. A target at right
            // angles gives a magnitude of 1, or 40 degrees, clamped to 35 and reached at 70°/s.
            bank = Mathf.MoveTowards(bank, Mathf.Clamp(-Vector3.Cross(Forward, steeringError.normalized).y * 40f, -35f, 35f), 70f * dt);
            flightRotation = Quaternion.RotateTowards(flightRotation, Quaternion.LookRotation(steeringError.normalized, Vector3.up), 68f * dt);
            speed = Mathf.MoveTowards(speed, targetSpeed, 10f * dt);
            flightPosition += Forward * EffectiveTravelSpeed * dt;
            // The new position is kept at least 10 m above the ground sampled there, whatever the
            // steering did.
            flightPosition.y = Mathf.Max(flightPosition.y, GroundHeightAt(flightPosition, groundHeight) + 10f);
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            model.transform.localRotation = Quaternion.Euler(0f, 0f, bank);
            if (carriedBomb != null) carriedBomb.SetActive(Time.time >= bombReadyAt);
            // Separation runs after this plane has moved, so it pushes apart the positions just
            // set.
            SeparateOverlappingPlanes();
        }
        /// <summary>
        /// Uses the low-angle projectile formula tanθ = (v² − √(v⁴ − g(g·x² + 2·y·v²))) / (g·x).
        /// With v = 34, x = 60 and y = −40, tanθ ≈ −0.376, about 21 degrees below horizontal, and
        /// the flight time is about 1.9 s.
        /// </summary>
        private static Vector3 BombLaunchDirection(Vector3 origin, Vector3 targetPoint, float launchSpeed, out float flightTime)
        {
            Vector3 displacement = targetPoint - origin;
            Vector3 flatProjection = Vector3.ProjectOnPlane(displacement, Vector3.up);
            // The speed is clamped to at least 1, so the fallback time never divides by zero.
            float range = flatProjection.magnitude, muzzle = Mathf.Max(1f, launchSpeed), muzzleSquared = muzzle * muzzle;
            float discriminant = muzzleSquared * muzzleSquared - 9.81f * (9.81f * range * range + 2f * displacement.y * muzzleSquared);
            // If the target is straight below or out of reach, the direction is a straight line
            // and the time is distance divided by speed. Vector3.down is used for a zero
            // displacement.
            if (range < .1f || discriminant < 0f)
            {
                flightTime = displacement.magnitude / muzzle;
                return displacement.sqrMagnitude > .01f ? displacement.normalized : Vector3.down;
            }
            float tangent = (muzzleSquared - Mathf.Sqrt(discriminant)) / (9.81f * range);
            Vector3 direction = (flatProjection.normalized + Vector3.up * tangent).normalized;
            // Flight time is the horizontal range divided by the horizontal part of the launch
            // velocity.
            flightTime = range / Mathf.Max(.1f, muzzle * Vector3.ProjectOnPlane(direction, Vector3.up).magnitude);
            return direction;
        }

        /// <summary>
        /// Puts the approach point 72 m from the target on the plane's current side, at
        /// MaximumHeightAboveHome over the higher of the target and the ground there, and restarts
        /// the run timer used by the dive and re-plan checks.
        /// </summary>
        private void PlanApproach()
        {
            approachReached = false;
            Vector3 point = GroundCenter(groundTarget);
            Vector3 side = Vector3.ProjectOnPlane(Center - point, Vector3.up).normalized;
            // When the plane is straight above the target the side vector is zero, so Vector3.back
            // is used.
            if (side.sqrMagnitude < .01f) side = Vector3.back;
            approachPoint = point + side * 72f;
            approachPoint.y = Mathf.Max(point.y, GroundHeightAt(approachPoint, home.y)) + MaximumHeightAboveHome;
            runStarted = Time.time;
        }

        private void SeparateOverlappingPlanes()
        {
            const float minimumCentreSeparation = 8f;
            foreach (MelsavelFighterAI other in Fighters)
            {
                if (other == null || other == this || !other.Alive) continue;
                // Only the plane with the lower instance ID handles a pair, so each overlap is
                // resolved once per frame.
                if (GetInstanceID() >= other.GetInstanceID()) continue;
                Vector3 offset = Center - other.Center;
                float distance = offset.magnitude;
                if (distance >= minimumCentreSeparation) continue;
                Vector3 wingAxis = flightRotation * Vector3.right;
                // Planes at the same position are pushed apart along this plane's wing axis.
                Vector3 direction = distance > .005f ? offset / distance : wingAxis;
                // Each plane moves 0.52 of the overlap in opposite directions. At 5 m apart each
                // moves 1.56 m, leaving 8.12 m, just past the minimum.
                float movement = (minimumCentreSeparation - distance) * .52f;
                if (IsYak3) { diag283OverlapCount++; diag283OverlapDistance += movement; }
                if (other.IsYak3) { other.diag283OverlapCount++; other.diag283OverlapDistance += movement; }
                // This plane also moves up by a fifth of the movement and the other moves down by
                // the same amount, separating them vertically too.
                flightPosition += direction * movement + Vector3.up * (movement * .2f);
                other.flightPosition -= direction * movement + Vector3.up * (movement * .2f);
                // Transforms are updated at once, so later pairs in the loop and rendering see the
                // new positions.
                transform.SetPositionAndRotation(flightPosition, flightRotation);
                other.transform.SetPositionAndRotation(other.flightPosition, other.flightRotation);
            }
        }

        /// <summary>
        /// Segments shorter than about 0.22 m count as blocked. Triggers and layer 2 are left out
        /// of the raycast.
        /// </summary>
        private static bool ClearShot(Vector3 origin, Vector3 end, Unit shooter, Unit victim)
        {
            Vector3 delta = end - origin;
            if (delta.sqrMagnitude < .05f) return false;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, delta.normalized, delta.magnitude, ~4, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null) continue;
                Unit struck = hit.collider.GetComponentInParent<Unit>();
                // Any hit whose collider has no Unit parent, such as terrain, counts as a block,
                // unless the shooter or victim passed in is itself null.
                if (struck != shooter && struck != victim) return false;
            }
            return true;
        }
        private static float ArcadeHitChance(float distance, float noseDot)
        {
            // Alignment above NoseDotThreshold is ramped to 0–1 over a fixed width, then
            // smoothstepped.
            float angle = Mathf.Clamp01((noseDot - NoseDotThreshold) / 0.060310006f);
            angle = angle * angle * (3f - 2f * angle);
            // Range falloff runs from 12 m to 118 m. Perfect aim at 12 m gives 0.82, and aim at
            // the threshold beyond 118 m gives 0.27 × 0.76 ≈ 0.21.
            float range = Mathf.Clamp01((distance - 12f) / 106f);
            return Mathf.Lerp(.27f, .82f, angle) * Mathf.Lerp(1f, .76f, range);
        }
        private Vector3 MissTracerEnd(Vector3 targetPoint, float distance)
        {
            // A miss lands on a random ring around the aim point in the plane's right/up plane.
            // The ring radius is 4.5–7.5 m, scaled from 0.8× at 10 m up to 1.7× at 118 m.
            float imprecision = Mathf.Lerp(0.8f, 1.7f, Mathf.Clamp01((distance - 10f) / 108f));
            float spread = UnityEngine.Random.Range(4.5f, 7.5f) * imprecision;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 right = flightRotation * Vector3.right, up = flightRotation * Vector3.up;
            return targetPoint + right * Mathf.Cos(angle) * spread + up * Mathf.Sin(angle) * spread;
        }
        private void ResetBfYakReaim315(MelsavelFighterAI opponent)
        {
            bfYakAimTarget315 = opponent;
            // A value of −1 marks a timer as unset.
            bfYakAngleLostAt315 = bfYakSteadyAimAt315 = -1f;
            bfYakHadAim315 = bfYakReaimPending315 = false;
        }

        private bool BfYakAimReady315()
        {
            // Only a Bf109-visual plane in a group fight aiming at a live Yak-3 is gated. Any
            // other case clears the state and allows fire.
            MelsavelFighterAI specific = bfGroupFightSeen235 && IsLiveFighter295(target) && target.IsYak3
                ? target : null;
            if (bfYakAimTarget315 != specific) ResetBfYakReaim315(specific);
            if (specific == null) return true;
            Vector3 noseDirection = Forward;
            Vector3 toTarget = specific.Center - (Center + noseDirection * 4.7f);
            float distance = toTarget.magnitude;
            float now = Time.time;
            // Comparing the dot with distance × threshold tests the nose-cone angle without
            // normalizing toTarget.
            if (distance <= 0.001f || Vector3.Dot(noseDirection, toTarget) < distance * NoseDotThreshold)
            {
                bfYakSteadyAimAt315 = -1f;
                if (bfYakHadAim315)
                {
                    if (bfYakAngleLostAt315 < 0f) bfYakAngleLostAt315 = now;
                    // A short loss of angle is allowed. Once aim had been held, losing it for
                    // BfYakAngleBreakSeconds315 blocks fire until a re-aim.
                    if (now - bfYakAngleLostAt315 >= BfYakAngleBreakSeconds315) bfYakReaimPending315 = true;
                }
                return !bfYakReaimPending315;
            }
            bfYakAngleLostAt315 = -1f;
            // Aim counts as held only between 10 m and MaxFireDistance.
            if (distance >= 10f && distance <= MaxFireDistance) bfYakHadAim315 = true;
            if (!bfYakReaimPending315) return true;
            if (bfYakSteadyAimAt315 < 0f) bfYakSteadyAimAt315 = now;
            // While a re-aim is pending, the nose must stay on target for BfYakSteadyAimSeconds315
            // before firing resumes.
            if (now - bfYakSteadyAimAt315 < BfYakSteadyAimSeconds315) return false;
            bfYakReaimPending315 = false;
            UnityEngine.Debug.Log("[MelsavelBfReaim-v315] fighter=" + GetInstanceID()
                + " yak=" + specific.GetInstanceID() + " stableAim=" + (now - bfYakSteadyAimAt315).ToString("F2"));
            return true;
        }
        private void Update()
        {
            RestoreRenderPose366();
            // Outside the battle phase, repetition and teamwork state is ended every frame and no
            // gun logic runs.
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle)
            {
                if (repetition374 != null) ResetVariation374("battle ended");
                if (teamwork372 != null) EndTeamwork372("battle ended");
                return;
            }
            if (!flightStarted) return;
            if (!Alive)
            {
                // A dead plane crashes only once spawn protection has passed.
                if (Time.time >= spawnProtectionUntil) Crash();
                return;
            }
            if (propeller != null) propeller.localRotation = Quaternion.Euler(0f, 0f, Time.time * 1500f);
            // Dive bombers have no guns, and strafing and test-profile planes use their own fire
            // paths.
            if (IsDiveBomber) return;
            if (strafeActive135)
            {
                FireInfantryStrafe135();
                return;
            }
            if (testProfile != null)
            {
                FireSharedAirVolley();
                return;
            }
            if (IsMe262 && jetPhase != JetPhase.Attack && jetPhase != JetPhase.SetUp) return;
            // In its setup phase the Me 262 fires only at 48 m/s or faster.
            if (IsMe262 && jetPhase == JetPhase.SetUp && speed < 48f) return;
            if (IsMe262 && MelsavelDiagnostics.Verbose && Time.time >= jetNextGunStatusAt && target != null && target.Alive)
            {
                jetNextGunStatusAt = Time.time + 1.7f;
                Vector3 muzzleOrigin = Center + Forward * 4.7f;
                Vector3 gunTarget = target.Center - muzzleOrigin;
                float gunRange = gunTarget.magnitude, gunNoseDot = gunRange > .1f ? Vector3.Dot(Forward, gunTarget / gunRange) : -1f;
                // These log labels follow the same order as the checks in FireMe262NoseWeapons.
                string gate = gunRange < 10f ? "too-close" : gunRange > JetGunRange134 ? "out-of-range"
                    : gunNoseDot < JetGunNoseDot134 ? "not-aligned" : "cone-ready";
                UnityEngine.Debug.Log("[MelsavelMe262] Gun=" + gate + " phase=" + jetPhase
                    + " range=" + gunRange.ToString("F1") + " nose=" + gunNoseDot.ToString("F3")
                    + " shotsThisPass=" + jetShotsThisPass + " 30mm=" + jetCannonAmmo
                    + "/20 MG=" + jetMachineGunAmmo + "/100 failedPasses=" + jetFailedPasses + " returnThreat=" + jetTurnbackThreat
                    + " returnHeld=" + jetReturnHeld);
            }

            // The Fw 190 does not fire during its vertical loop.
            if (IsFw190 && fwPhase == FwPhase.VerticalLoop) return;
            if (IsFw190 && MelsavelDiagnostics.Verbose && fwPhase == FwPhase.Attack && target != null && target.Alive && Time.time >= fwNextGunLog)
            {
                fwNextGunLog = Time.time + 1.5f;
                Vector3 o = Center + Forward * 4.7f, d = target.Center - o;
                float r = d.magnitude, n = r > .01f ? Vector3.Dot(Forward, d / r) : -1f;
                string gate = r < 10f ? "too-close" : r > MaxFireDistance ? "out-of-range"
                    : n < NoseDotThreshold ? "not-aligned"
                    : !ClearShot(o, target.Center, unit, target.unit) ? "obstructed" : "ready";
                UnityEngine.Debug.Log("[MelsavelFw190] Gun=" + gate + " phase=" + fwPhase + " range=" + r.ToString("F1") + " nose=" + n.ToString("F3")
                    + " shots=" + fwPassShots + " heightGap=" + (Center.y - target.Center.y).ToString("F1"));
            }

            if (IsMe262) { FireMe262NoseWeapons(); return; }
            // This runs before the cooldown return, so the re-aim timers update every frame, not
            // just on shot frames.
            bool bfYakAimLoaded315 = !IsBf109Visual186 || BfYakAimReady315();
            if (target == null || !target.Alive || Time.time < nextShot || Time.time < nextBurst) return;
            bool groupGunCheck298 = (IsYak3 && target.IsBf109Visual186 && target.bfGroupFightSeen235)
                || (IsBf109Visual186 && bfGroupFightSeen235 && target.IsYak3);
            bool shotReady = TryFighterShot(out Vector3 nose, out Vector3 aim, out Vector3 direction, out float distance, out float noseDot);
            if (groupGunCheck298)
            {
                groupGunChecks298++;
                if (!shotReady)
                {
                    // A failed group-fight shot is counted under its first failing check: too
                    // close, too far, off angle, or else blocked.
                    if (distance < 10f) groupGunClose298++;
                    else if (distance > MaxFireDistance) groupGunFar298++;
                    else if (noseDot < NoseDotThreshold) groupGunAngle298++;
                    else groupGunBlocked298++;
                }
            }
            if (shotReady && bfYakAimLoaded315)
            {
                bool shotDuel238 = IsYak3 && target.IsBfDuelAgainst236(this);
                if ((shotDuel238 || (BfYakArcadeMatch185 && BfDuelActive235)))
                {
                    // One bit per damage stage makes the first-shot log fire once for each stage.
                    int stageBit238 = 1 << (int)damageStage;
                    if ((duelShotStages238 & stageBit238) == 0)
                    {
                        duelShotStages238 |= stageBit238;
                        Debug.Log("[MelsavelDuel238] first shot at stage: shooter=" + (shotDuel238 ? "Yak-3" : "Bf109")
                            + " stage=" + damageStage + " opponentStage=" + target.damageStage
                            + " muzzleRange=" + distance.ToString("F1")
                            + " muzzleDot=" + noseDot.ToString("F2"));
                    }
                }
                if (MelsavelDiagnostics.Verbose && shotDuel238 && Time.time >= yakNextDuelShotLog)
                {
                    yakNextDuelShotLog = Time.time + 2.5f;
                    Debug.Log("[MelsavelDuel237] Yak-3 firing: stage=" + damageStage + " Bf109=" + target.damageStage + " muzzleRange=" + distance.ToString("F1"));
                }
                target.UnderGameGunfire328(this);
                nextShot = Time.time + .1f; shotsInBurst++;
                // Shots are 0.1 s apart, and after 14 shots the burst pauses for 0.28 s.
                if (shotsInBurst >= 14) { shotsInBurst = 0; nextBurst = Time.time + .28f; }
                // The ace bonus is 6.5%, and the result is capped at 0.94.
                float accuracy = ArcadeHitChance(distance, noseDot) * (acePilot && !IsDiveBomber ? 1.065f : 1f);
                accuracy = Mathf.Min(.94f, accuracy);
                if (IsFw190 && fwPhase == FwPhase.Attack) fwPassShots++;
                if (IsMe262 && jetPhase == JetPhase.Attack) jetShotsThisPass++;
                if (FacingSpitfire)
                {
                    // While facing a Spitfire, each shot extends the attack commitment to at least
                    // 2 s, or 2.18 s for an ace.
                    bfAttackCommitUntil = Mathf.Max(bfAttackCommitUntil, Time.time + (acePilot ? 2.18f : 2f));
                    if (spitfireResponse == SpitfireResponse.Reattack || spitfireResponse == SpitfireResponse.Intercept)
                        bfReturnShots++;
                }
                try
                {
                    Damagable health = target.unit.data.healthHandler;
                    if (health == null) { Debug.LogWarning("[MelsavelFighter] Target health handler unavailable."); return; }
                    if (IsSpitfire)
                    {
                        // The Spitfire's two wing guns swap between inner and outer mounts on
                        // alternate shots of the burst.
                        float damage = 9f, spread = shotsInBurst % 2 == 0 ? 1.72f : 1.48f;
                        float breadth = shotsInBurst % 2 == 0 ? 2.4f : 3.1f;
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Vector3 visualOrigin = model.transform.TransformPoint(new Vector3(side * breadth, -.12f, spread));
                            // Each wing gun checks its own line of fire and rolls its own hit.
                            if (!ClearShot(visualOrigin, aim, unit, target.unit)) continue;
                            bool hit = UnityEngine.Random.value < accuracy;
                            if (hit)
                            {
                                float beforeSpitfireHit = target.unit.data.health;
                                health.TakeDamage(MelsavelAircraftBalance201.ScaleDamage(damage), (aim - visualOrigin).normalized, unit, default(global::DamageType));
                                CreditAceKillIfLethal(target, beforeSpitfireHit);
                                if (!target.IsSpitfire) target.BfAdaptiveRecordReceived(MelsavelAircraftBalance201.ScaleDamage(damage));
                            }
                            ShowTracer(visualOrigin, hit ? aim : MissTracerEnd(aim, distance), false);
                        }
                    }
                    else
                    {
                        if (groupGunCheck298) groupGunShots298++;
                        bool weaponHit = UnityEngine.Random.value < accuracy;
                        if (weaponHit) {
                            float beforeHealth298 = target.unit.data.health;
                            health.TakeDamage(MelsavelAircraftBalance201.ScaleDamage(IsYak3 ? YakGunDamage183 : IsFw190 ? 26f : 21f), direction * (IsFw190 ? 2f : 2f), unit, default(global::DamageType));
                            CreditAceKillIfLethal(target, beforeHealth298);
                            // Hits count for the group and duel stats only if health actually
                            // dropped.
                            if (target.unit.data.health < beforeHealth298)
                            {
                                if (groupGunCheck298) {
                                    groupGunHits298++;
                                    groupGunDamage298 += beforeHealth298 - Mathf.Max(0f, target.unit.data.health);
                                }
                                if (shotDuel238) target.bfPasses239.Hit(Vector3.Distance(Center, target.Center));
                                else if (BfYakArcadeMatch185 && BfDuelActive235) bfPasses239.Hit(Vector3.Distance(Center, target.Center));
                            }
                            if (!IsYak3 && !IsFw190 && !IsMe262 && target.IsSpitfire) BfAdaptiveRecordDealt(MelsavelAircraftBalance201.ScaleDamage(21f));
                        }
                        ShowTracer(nose, weaponHit ? aim : MissTracerEnd(aim, distance), false);
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[MelsavelFighter] Fighter shot failed: " + ex.Message); }
            }
        }
        private void FireSharedAirVolley()
        {
            // Besides pacing and life checks, a disabled target or one on the same team ends the
            // volley before any shot.
            if (Time.time < nextShot || Time.time < nextBurst || target == null
                || !target.Alive || !target.enabled || target.unit.Team == unit.Team) return;
            if (!TryFighterShot(out Vector3 nose, out Vector3 aim, out _, out float distance, out float noseDot)) return;
            Damagable health = target.unit.data.healthHandler;
            if (health == null) return;
            target.UnderGameGunfire328(this);
            float accuracy = Mathf.Min(.94f, ArcadeHitChance(distance, noseDot)
                * (acePilot ? 1.065f : 1f));
            FireSharedVolley(target.unit, target, health, nose, aim, distance, accuracy);
        }
        private void FireSharedVolley(Unit victim, MelsavelFighterAI airVictim, Damagable health,
            Vector3 nose, Vector3 aim, float distance, float accuracy)
        {
            if (Time.time < nextShot || Time.time < nextBurst) return;
            // Interval, burst length and pause all come from testProfile.
            nextShot = Time.time + testProfile.ShotInterval;
            // The counter is incremented before the check, so a burst holds VolleysPerBurst
            // volleys before it resets to 0.
            if (++shotsInBurst >= testProfile.VolleysPerBurst)
            {
                shotsInBurst = 0;
                nextBurst = Time.time + testProfile.BurstPause;
            }
            int volleyWeapons = testProfile.WingPair ? 2 : 1;
            for (int weapon = 0; weapon < volleyWeapons; weapon++)
            {
                Vector3 origin = nose;
                if (testProfile.WingPair)
                {
                    // For a wing pair, the parity after the increment picks the inner or outer
                    // mount, and each gun checks its own line of fire.
                    bool inner = shotsInBurst % 2 == 0;
                    float spread = inner ? 1.72f : 1.48f;
                    origin = model.transform.TransformPoint(new Vector3((weapon == 0 ? -1f : 1f) * (inner ? 2.4f : 3.1f), -.12f, spread));
                    if (!ClearShot(origin, aim, unit, victim)) continue;
                }
                bool hit = UnityEngine.Random.value < accuracy;
                if (hit)
                {
                    float beforeHealth = victim.data.health;
                    health.TakeDamage(MelsavelAircraftBalance201.ScaleDamage(testProfile.Damage),
                        (aim - origin).normalized * (testProfile.WingPair ? 1f : 2f),
                        unit, default(global::DamageType));
                    if (airVictim != null) CreditAceKillIfLethal(airVictim, beforeHealth);
                }
                // With no air victim the target is on the ground, so each gun shot counts toward
                // the strafe run.
                if (airVictim == null) strafeShotsThisRun136++;
                ShowTracer(origin, hit ? aim : MissTracerEnd(aim, distance), false);
            }
        }

        private void FireMe262NoseWeapons()
        {
            if (target == null || !target.Alive || unit == null || target.unit == null) return;
            float now = Time.time;
            // An empty magazine refills in full once its reload time has passed.
            if (jetCannonAmmo == 0 && now >= jetCannonReloadUntil) jetCannonAmmo = JetMagazineSize;
            if (jetMachineGunAmmo == 0 && now >= jetMachineGunReloadUntil) jetMachineGunAmmo = JetMachineGunMagazineSize;
            bool cannonReady = jetCannonAmmo > 0 && now >= jetCannonNextShot;
            bool machineGunReady = jetMachineGunAmmo > 0 && now >= jetMachineGunNextShot;
            if (!cannonReady && !machineGunReady) return;
            // Without a model, the cannon origin is placed 5.48 m ahead of the centre.
            Vector3 cannonOrigin = model != null ? model.transform.TransformPoint(new Vector3(0f, -.045f, 5.48f)) : Center + Forward * 5.48f;
            Vector3 toTarget = target.Center - cannonOrigin;
            float distance = toTarget.magnitude;
            if (distance < 10f || distance > JetGunRange134) return;
            Vector3 direction = toTarget / distance;
            float noseDot = Vector3.Dot(Forward, direction);
            if (noseDot < JetGunNoseDot134 || !ClearShot(cannonOrigin, target.Center, unit, target.unit)) return;
            // Hit chance uses the jet's wider cone and a 12–175 m range falloff, capped at 0.92
            // after the ace bonus.
            float alignment = Mathf.Clamp01((noseDot - JetGunNoseDot134) / 0.07950002f);
            alignment = alignment * alignment * (3f - 2f * alignment);
            float range = Mathf.Clamp01((distance - 12f) / 163f);
            float accuracy = Mathf.Min(.92f, Mathf.Lerp(.34f, .88f, alignment) * Mathf.Lerp(1f, .82f, range) * (acePilot ? 1.065f : 1f));
            if (cannonReady) FireMe262SingleWeapon(true, now, cannonOrigin, target.Center, direction, distance, accuracy);
            if (machineGunReady)
            {
                // The machine gun checks range, angle and line of fire from its own offset origin,
                // and shares the cannon's accuracy.
                Vector3 gunOrigin = model != null ? model.transform.TransformPoint(new Vector3(.27f, -.07f, 4.9f)) : cannonOrigin + flightRotation * Vector3.right * .27f;
                Vector3 gunTarget = target.Center - gunOrigin;
                float gunDistance = gunTarget.magnitude;
                Vector3 gunDirection = gunDistance > .1f ? gunTarget / gunDistance : direction;
                if (gunDistance >= 10f && gunDistance <= JetGunRange134
                    && Vector3.Dot(Forward, gunDirection) >= JetGunNoseDot134
                    && ClearShot(gunOrigin, target.Center, unit, target.unit))
                    FireMe262SingleWeapon(false, now, gunOrigin, target.Center, gunDirection, gunDistance, accuracy);
            }
        }
    }
}
