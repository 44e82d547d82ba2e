/*
 * Gets a stuck or unsupported hull moving again, mostly only when testTank378 is set.
 * HandleUnsupportedPose392 holds a hull flagged as unsupported in place until a checked pose is
 * found. StartNoseRecovery arms a reverse-then-turn that ContinueRecoveryTurn181 drives each tick,
 * and that ends in a committed detour. RecoveryProgressGate395 watches the net distance of that
 * episode and, if it is too small, hands control to the heading sweep in TickRecoveryFallback395.
 * The checks share many fields: pending-turn and bypass flags, the reversing, cooldown and bypass
 * deadlines, terrain-denial memory, fallback sweep indices and two small time-limited turn-preview
 * caches, so setting and clearing them together keeps the phases from overlapping.
 */
using UnityEngine;

namespace VallaTec
{
    public sealed partial class Melsavel251Transport0931298 : MonoBehaviour
    {
        /// <summary>
        /// Returns true when the horizontal move from from to to heads toward a remembered rejected
        /// terrain point. A point counts only if its entry has not expired and its height is within
        /// 1.25 of from. It must also lie ahead of from and come within 1.15 of the move segment.
        /// Example: from (0,0,0), to (1,0,0), rejected (0.5,0,0.5) gives moveSq 1, along 0.5, t
        /// 0.5, lateral 0.25 &lt; 1.3225 and 0.25 &lt; 0.5, so the move is blocked.
        /// </summary>
        private bool TerrainMemoryBlocks392(Vector3 from, Vector3 to)
        {
            if (!testTank378) return false;
            Vector3 move = to - from; move.y = 0f;
            float moveSq = move.sqrMagnitude;
            // A move with almost no horizontal length is never blocked, and this also keeps along
            // / moveSq from dividing by zero.
            if (moveSq < 0.000001f) return false;
            for (int i = 0; i < terrainRejected392.Length; i++)
            {
                if (Time.time >= terrainRejectedUntil392[i] ||
                    Mathf.Abs(from.y - terrainRejected392[i].y) > 1.25f) continue;
                Vector3 toRejected = terrainRejected392[i] - from; toRejected.y = 0f;
                float along = Vector3.Dot(toRejected, move);
                // Points beside or behind the start never block, so backing away from a rejected
                // spot stays allowed.
                if (along <= 0f) continue;
                // Clamping t measures beyond the end point against the end point itself, so a
                // point far past a short move only blocks if the end comes near it.
                float t = Mathf.Clamp01(along / moveSq);
                float lateral = (toRejected - move * t).sqrMagnitude;
                // The second test requires the segment to come closer to the point than the start
                // already is.
                if (lateral < 1.1500f * 1.1500f && lateral + 0.000001f < toRejected.sqrMagnitude)
                {
                    // The notice is throttled to once every two seconds, but the move is blocked
                    // either way.
                    if (Time.time >= nextTerrainMemoryNotice392)
                    {
                        nextTerrainMemoryNotice392 = Time.time + 2f;
                        Debug.Log(Log + "v392 avoided return to rejected terrain; owner=" +
                            owner.GetInstanceID() + " from=" + from.ToString("F2") +
                            " rejected=" + terrainRejected392[i].ToString("F2"));
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false only outside the test tank or when no unsupported pose is flagged;
        /// otherwise it takes the tick, even while waiting. On each 0.3 s probe it tries three
        /// things in order: the current footprint re-checked in place, a small yaw to either side,
        /// then a short forward or backward step. The first pose that passes goes to
        /// CompleteSupportedPose392.
        /// </summary>
        private bool HandleUnsupportedPose392(float dt)
        {
            if (!testTank378 || !unsupportedPose392) return false;
            // Between probes the hull stays suspended and the caller is still told the tick was
            // handled.
            if (Time.time < nextUnsupportedProbe392) return true;
            // Re-check at a cost-controlled cadence while still suspended.
            nextUnsupportedProbe392 = Time.time + 0.3f;
            float resumeHeight;
            if (FootprintSupported(transform.position, transform.rotation, out resumeHeight))
            {
                Vector3 resume = transform.position;
                float target = resumeHeight + groundOffset;
                // The in-place resume is allowed only if the height correction is at most 1.1.
                if (Mathf.Abs(target - resume.y) <= 1.1f)
                {
                    resume.y = target;
                    // A correction of 0.05 or less is accepted without the hull overlap test.
                    if (Mathf.Abs(target - transform.position.y) <= 0.05f || TestHullEscapePose387(resume, transform.rotation))
                    {
                        CompleteSupportedPose392(resume, transform.rotation, "v416 rechecked footprint");
                        return true;
                    }
                }
            }
            Vector3 pose = transform.position;
            Quaternion rotation = transform.rotation;
            float currentHeight;
            // Try checked yaw before translation.
            if (dt > 0f && GroundAt(pose, out currentHeight))
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // The yaw increment is min(47 * PublicTurnFactor060() * dt, 3) degrees, with
                    // the left side (-1) tried first. For example, a factor of 1 and dt 0.02 give
                    // 0.94°, while dt 0.1 gives 4.7°, capped to 3°.
                    Quaternion candidateRotation = Quaternion.Euler(0f, side *
                        Mathf.Min(47f * PublicTurnFactor060() * dt, 3f), 0f) * rotation;
                    float candidateHeight;
                    if (!FootprintSupported(pose, candidateRotation, out candidateHeight) ||
                        Mathf.Abs(candidateHeight - currentHeight) > 1.1f ||
                        !RecoveryYawFree181(candidateRotation) ||
                        !TestHullEscapePose387(pose, candidateRotation)) continue;
                    Vector3 resume = pose;
                    resume.y = candidateHeight + groundOffset;
                    // The hull is tested again at the corrected height, because the earlier test
                    // used the unchanged height.
                    if (Mathf.Abs(resume.y - pose.y) > 1.1f ||
                        !TestHullEscapePose387(resume, candidateRotation)) continue;
                    CompleteSupportedPose392(resume, candidateRotation, "checked yaw"); return true;
                }

                // The step is 0.15 at most: dt 0.02 gives 0.036, dt 0.1 reaches the cap.
                float step = Mathf.Min(0.15f, 1.8f * dt);
                // Forward (side 1) is tried before backward.
                for (int side = 1; side >= -1; side -= 2)
                {
                    Vector3 wanted = transform.forward * side; wanted.y = 0f;
                    if (wanted.sqrMagnitude < 0.01f) continue;
                    wanted.Normalize();
                    Vector3 candidate = pose + wanted * step;
                    float candidateHeight;
                    // The ground directly under the candidate must stay within 0.3 of the current
                    // ground, a much tighter limit than the 1.1 footprint tolerance.
                    // Rejected-terrain memory and Blocked can also veto the step.
                    if (TerrainMemoryBlocks392(pose, candidate) ||
                        !GroundAt(candidate, out candidateHeight) ||
                        Mathf.Abs(candidateHeight - currentHeight) > 0.3f ||
                        !FootprintSupported(candidate, rotation, out resumeHeight) ||
                        Mathf.Abs(resumeHeight - currentHeight) > 1.1f ||
                        Blocked(wanted, step + 0.08f)) continue;
                    // The height eases toward the supported height by at most max(0.05, 7 * dt)
                    // per step instead of snapping.
                    candidate.y = Mathf.MoveTowards(pose.y, resumeHeight + groundOffset,
                        Mathf.Max(0.05f, dt * 7f));
                    if (!TestHullEscapePose387(candidate, rotation)) continue;
                    // Only translation adds to distanceTravelled; a recovered yaw does not.
                    distanceTravelled += HorizontalDistance(pose, candidate);
                    CompleteSupportedPose392(candidate, rotation, "checked translation"); return true;
                }
            }
            // Nothing passed, so the hull stays put; the warning repeats at most every three
            // seconds.
            drivingStatus = "v392 unsupported pose: waiting for checked ground";
            if (Time.time >= nextUnsupportedNotice392)
            {
                nextUnsupportedNotice392 = Time.time + 3f;
                Debug.LogWarning(Log + drivingStatus + "; owner=" + owner.GetInstanceID() + " pos=" + pose.ToString("F2"));
            }
            return true;
        }

        /// <summary>
        /// Commits a checked pose and wipes every recovery, bypass, reverse and terrain-escape
        /// state so the normal driving logic starts fresh. The transform is set first so that
        /// SaveCommandedPose and SyncNativeRig see the new pose.
        /// </summary>
        private void CompleteSupportedPose392(Vector3 at, Quaternion rotation, string reason)
        {
            transform.SetPositionAndRotation(at, rotation);
            SaveCommandedPose();
            // The committed pose also becomes the last supported pose.
            lastSupportedPosition = at; lastSupportedRotation = rotation; haveSupportedPose = true;
            unsupportedPose392 = false;
            ResetRecoveryProgress395();
            deniedGroundSteps = 0;
            reversingUntil = bypassUntil = routeCheckUntil = blockedFor = 0f;
            recoveryTurnPending181 = bypassCommitted = false;
            terrainReverseDenied390 = false;
            terrainEscapeRemaining390 = 0f;
            // Stamping lastProgressAt keeps the recovered hull from counting as still stalled.
            lastProgressAt = Time.time;
            drivingStatus = "v392 supported pose recovered";
            SyncNativeRig();
            Debug.Log(Log + drivingStatus + "; " + reason + "; owner=" + owner.GetInstanceID() +
                " pos=" + at.ToString("F2"));
        }

        /// <summary>
        /// True only while a terrain reverse denial is recorded, its 2.5 s retry window is open,
        /// and the hull is still within 0.25 and 5° yaw of where it was denied. Moving or turning
        /// ends the cooling early.
        /// </summary>
        private bool ReverseTerrainCooling390()
        {
            return testTank378 && terrainReverseDenied390 &&
                Time.time < terrainReverseRetry390 &&
                HorizontalDistance(transform.position, terrainDeniedPosition390) < 0.25f &&
                Mathf.Abs(Mathf.DeltaAngle(terrainDeniedYaw390, transform.eulerAngles.y)) < 5f;
        }

        /// <summary>
        /// Records where and at what yaw a terrain reverse was refused. It also arms a 1.5-unit
        /// forward escape that TryTerrainEscape390 may try from this tick on.
        /// </summary>
        private void RememberTerrainReverse390()
        {
            terrainReverseDenied390 = true;
            terrainDeniedPosition390 = transform.position;
            terrainDeniedYaw390 = transform.eulerAngles.y;
            terrainReverseRetry390 = Time.time + 2.5f;
            // Odometer distance for the forward fallback.
            terrainEscapeRemaining390 = 1.5f;
            nextTerrainEscapeProbe390 = Time.time;
            Debug.Log(Log + "v390 terrain reverse rejected; checking supported forward recovery; owner=" +
                owner.GetInstanceID() + " pos=" + transform.position.ToString("F2"));
        }

        /// <summary>
        /// Drives forward a little each tick until the 1.5 units armed by RememberTerrainReverse390
        /// have been covered. It returns true only on a tick where the hull actually advanced.
        /// </summary>
        private bool TryTerrainEscape390(float dt)
        {
            if (!testTank378 || !terrainReverseDenied390 ||
                terrainEscapeRemaining390 <= 0.001f || Time.time < nextTerrainEscapeProbe390)
                return false;
            Vector3 wanted = transform.forward; wanted.y = 0f;
            if (wanted.sqrMagnitude < 0.01f || dt <= 0f) return false;
            wanted.Normalize();
            // Speed is capped so the last step does not overshoot: with 0.02 remaining and dt
            // 0.02, the speed is 1 and the hull moves exactly 0.02.
            float speed = Mathf.Min(1.8f, terrainEscapeRemaining390 / dt);
            Vector3 before = transform.position;
            if (Blocked(wanted, speed * dt + 0.08f) || !AdvanceHull(wanted, speed, dt, false, true))
            {
                // A blocked or refused advance waits 0.5 s before trying again.
                nextTerrainEscapeProbe390 = Time.time + 0.5f;
                return false;
            }
            // The remaining distance drops by the distance actually travelled, not the distance
            // requested.
            terrainEscapeRemaining390 -= HorizontalDistance(before, transform.position);
            // Ending the reverse phase and refreshing the recovery pose and turn timestamp makes
            // the escape count as progress for the stall timer in ContinueRecoveryTurn181.
            reversingUntil = Time.time;
            recoveryPose303 = transform.position;
            recoveryYaw303 = transform.eulerAngles.y;
            recoveryTurnStarted181 = Time.time;
            routeCheckUntil = 0f;
            drivingStatus = "v390 supported terrain escape";
            if (terrainEscapeRemaining390 <= 0.01f)
            {
                terrainReverseDenied390 = false;
                terrainEscapeRemaining390 = 0f;
                recoveryTurnPending181 = bypassCommitted = false;
                blockedFor = bypassUntil = 0f;
                // Once the full distance is covered, the denial and turn state are cleared and new
                // reversing is held off for 0.7 s.
                reverseCooldownUntil = Time.time + 0.7f;
                Debug.Log(Log + "v390 supported terrain escape completed; owner=" + owner.GetInstanceID() +
                    " pos=" + transform.position.ToString("F2"));
            }
            return true;
        }

        /// <summary>
        /// The anchor position and time are left alone here; StartRecoveryEpisode395 rewrites them
        /// when the next episode begins.
        /// </summary>
        private void ResetRecoveryProgress395()
        {
            recoveryEpisode395 = recoveryFallback395 = false;
            turnWatch404 = false;
            fallbackMoveSign395 = fallbackHeading395 = 0;
            fallbackRetryAt395 = 0f;
        }

        /// <summary>
        /// Calling this again while an episode is active does nothing. Repeated nose recoveries
        /// therefore measure net travel from the spot where the first one began.
        /// </summary>
        private void StartRecoveryEpisode395()
        {
            if (!testTank378 || recoveryEpisode395) return;
            recoveryEpisode395 = true;
            recoveryAnchor395 = transform.position;
            recoveryAnchorAt395 = Time.time;
        }

        /// <summary>
        /// Checks, without moving, whether a step of the given length along rotation's forward
        /// times sign would be accepted. Both footprints must be supported and within 1.1 in
        /// height, the path must be clear of Blocked and rejected-terrain memory, and the hull test
        /// must pass at the eased height.
        /// </summary>
        private bool ProbeFallbackStep395(Quaternion rotation, int sign, float step)
        {
            Vector3 wanted = rotation * Vector3.forward * sign; wanted.y = 0f;
            if (wanted.sqrMagnitude < 0.01f) return false;
            wanted.Normalize();
            Vector3 from = transform.position, candidate = from + wanted * step;
            float fromHeight, candidateHeight;
            if (TerrainMemoryBlocks392(from, candidate) ||
                !FootprintSupported(from, rotation, out fromHeight) ||
                !FootprintSupported(candidate, rotation, out candidateHeight) ||
                Mathf.Abs(candidateHeight - fromHeight) > 1.1f || Blocked(wanted, step + 0.08f))
                return false;
            // The candidate height moves at most 0.12 toward the supported height, matching how
            // far a fallback step may move.
            candidate.y = Mathf.MoveTowards(from.y, candidateHeight + groundOffset, 0.12f);
            return TestHullEscapePose387(candidate, rotation);
        }

        /// <summary>
        /// A state machine that sweeps through fallbackAngles395 offsets from fallbackBase395. For
        /// each heading it probes, yaws toward it if needed, then translates while
        /// fallbackMoveSign395 is nonzero. Any failure moves on to the next heading. It always
        /// returns true, so the caller does no other driving while the fallback runs.
        /// </summary>
        private bool TickRecoveryFallback395(float dt)
        {
            // A zero dt is rejected first because the translation speed divides by dt.
            if (dt <= 0f) return true;
            if (Time.time < fallbackRetryAt395)
            {
                drivingStatus = "v395 waiting for checked recovery clearance";
                return true;
            }
            // If a checked step is possible here, the sweep restarts with the current rotation as
            // its new base; if not, it waits 1.25 s.
            if (fallbackHeading395 >= fallbackAngles395.Length)
            {
                // Every heading was tried: restart the sweep from the current
                // heading only when a checked step is possible, otherwise wait.
                float step = Mathf.Min(0.12f, 1.8f * dt);
                if (ProbeFallbackStep395(transform.rotation, 1, step) ||
                    ProbeFallbackStep395(transform.rotation, -1, step))
                {
                    fallbackBase395 = transform.rotation;
                    fallbackHeading395 = 0;
                }
                else
                {
                    fallbackRetryAt395 = Time.time + 1.25f;
                    drivingStatus = "v395 recovery exhausted: waiting for checked clearance";
                    return true;
                }
            }
            if (fallbackMoveSign395 != 0)
            {
                Vector3 wanted = transform.forward * fallbackMoveSign395;
                // Speed is min(1.8, 0.12 / dt), so one tick moves at most 0.12. For example, dt
                // 0.02 gives 1.8 (0.036 per tick) and dt 0.1 gives 1.2 (0.12 per tick).
                float step = Mathf.Min(1.8f, 0.12f / dt);
                if (ProbeFallbackStep395(transform.rotation, fallbackMoveSign395, step * dt) &&
                    AdvanceHull(wanted, step, dt, fallbackMoveSign395 < 0, true))
                {
                    drivingStatus = "v395 checked recovery translation";
                    // After 1.5 net units from where this translation began, the fallback ends.
                    // The episode stays open with a fresh anchor time, and the anchor position is
                    // kept.
                    if (HorizontalDistance(transform.position, fallbackMoveAnchor395) >= 1.5f)
                    {
                        recoveryFallback395 = false;
                        fallbackMoveSign395 = 0;
                        recoveryAnchorAt395 = Time.time;
                        routeCheckUntil = blockedFor = 0f;
                        reverseCooldownUntil = Time.time + 0.7f;
                        terrainReverseDenied390 = false;
                        terrainEscapeRemaining390 = 0f;
                        drivingStatus = "v395 recovery made net translation";
                        Debug.Log(Log + drivingStatus + "; owner=" + owner.GetInstanceID() +
                            " pos=" + transform.position.ToString("F2"));
                    }
                    return true;
                }
                // A refused step abandons this heading and goes on to the next one.
                fallbackMoveSign395 = 0;
                fallbackHeading395++;
                return true;
            }

            Quaternion candidateRotation = Quaternion.Euler(0f, fallbackAngles395[
                fallbackHeading395], 0f) * fallbackBase395;
            // A heading is skipped unless a 0.25 probe passes in at least one direction.
            if (!ProbeFallbackStep395(candidateRotation, 1, 0.25f) &&
                !ProbeFallbackStep395(candidateRotation, -1, 0.25f))
            {
                fallbackHeading395++;
                return true;
            }
            // The hull yaws toward the candidate one rate-limited increment per tick before any
            // translation, and each increment is checked again.
            if (Quaternion.Angle(transform.rotation, candidateRotation) > 0.5f)
            {
                // PreviewTurn413 returns -1 when the swept arc is blocked; 0 (no verdict) does not
                // stop the turn.
                if (PreviewTurn413(candidateRotation) < 0)
                {
                    ReportTurnPreview413("fallback arc blocked", candidateRotation);
                    fallbackHeading395++;
                    return true;
                }
                Quaternion turn = Quaternion.RotateTowards(transform.rotation,
                    candidateRotation, 47f * PublicTurnFactor060() * dt);
                float turnHeight;
                if (!FootprintSupported(transform.position, turn, out turnHeight) ||
                    !TestHullEscapePose387(transform.position, turn))
                {
                    fallbackHeading395++;
                    return true;
                }
                transform.rotation = turn;
                SaveCommandedPose();
                SyncNativeRig();
                drivingStatus = "v395 checked recovery yaw";
                return true;
            }

            float forwardStep = Mathf.Min(0.12f, 1.8f * dt);
            // Forward is preferred; backward is used only if forward fails.
            int sign = ProbeFallbackStep395(transform.rotation, 1, forwardStep) ? 1 :
                ProbeFallbackStep395(transform.rotation, -1, forwardStep) ? -1 : 0;
            if (sign == 0)
            {
                fallbackHeading395++;
                return true;
            }
            fallbackMoveSign395 = sign;
            // This anchor is the reference for the 1.5-unit net translation test above.
            fallbackMoveAnchor395 = transform.position;
            return true;
        }

        /// <summary>
        /// Returns true when the fallback takes this tick. Travelling 2.5 units from the anchor
        /// either closes the episode or, while a turn or reverse is still running, only moves the
        /// anchor. If 4.5 s pass without that much net travel, the fallback sweep starts from the
        /// current rotation.
        /// </summary>
        private bool RecoveryProgressGate395(float dt)
        {
            if (!testTank378 || !recoveryEpisode395) return false;
            if (recoveryFallback395) return TickRecoveryFallback395(dt);
            if (HorizontalDistance(transform.position, recoveryAnchor395) >= 2.5f)
            {
                // The episode ends only once no turn is pending and reversing has finished.
                if (!recoveryTurnPending181 && Time.time >= reversingUntil) ResetRecoveryProgress395();
                else { recoveryAnchor395 = transform.position; recoveryAnchorAt395 = Time.time; }
                return false;
            }
            if (Time.time - recoveryAnchorAt395 < 4.5f) return false;
            recoveryFallback395 = true;
            fallbackBase395 = transform.rotation;
            fallbackMoveSign395 = fallbackHeading395 = 0;
            fallbackRetryAt395 = 0f;
            // Pending turns, bypasses and reverses are cancelled so they do not compete with the
            // fallback.
            recoveryTurnPending181 = bypassCommitted = false;
            reversingUntil = bypassUntil = routeCheckUntil = blockedFor = 0f;
            Debug.LogWarning(Log + "v395 recovery watchdog: insufficient net translation; owner=" +
                owner.GetInstanceID() + " pos=" + transform.position.ToString("F2") +
                " obstacle=" + lastObstacle);
            return TickRecoveryFallback395(dt);
        }

        /// <summary>
        /// Builds up blocked time and starts a recovery only after 0.7 s of blocking, with no turn
        /// pending and the reverse cooldown over. It then arms a 1.25 s reverse (or none while
        /// terrain cooling is active) and the pending turn that ContinueRecoveryTurn181 carries
        /// out.
        /// </summary>
        private void StartNoseRecovery(string reason, float dt)
        {
            if (testTank378) turnWatch404 = false;
            blockedFor += dt;
            if (recoveryTurnPending181 || Time.time < reverseCooldownUntil || blockedFor < 0.7f) { drivingStatus = "waiting for safe corner clearance"; return; }
            StartRecoveryEpisode395();
            if (testTank378) NoteRouteFailure406();
            // If a committed detour failed, its direction is remembered for 7 s so
            // BeginCornerDetour can avoid it nearby.
            if (testTank378 && bypassCommitted)
            {
                Vector3 failureDir = bypassWaypoint - transform.position; failureDir.y = 0f;
                if (failureDir.sqrMagnitude > 0.01f)
                {
                    failedDetourFrom405 = transform.position;
                    failedDetourDirection405 = failureDir.normalized;
                    failedDetourUntil405 = Time.time + 7f;
                }
            }
            bool terrainReverseBlocked = ReverseTerrainCooling390();
            reversingUntil = terrainReverseBlocked ? Time.time : Time.time + 1.25f;
            reverseCooldownUntil = Time.time + 3.2f;
            bypassCommitted = false; bypassUntil = 0f;
            // Flipping the side means this turn, and the next detour, try the other side first.
            preferredBypassSide = -preferredBypassSide;
            recoveryTurnPending181 = true;
            // The turn goal is measured from this heading, not from the heading each tick.
            recoveryStartingHeading181 = transform.forward;
            recoveryTurnStarted181 = Time.time;
            recoveryPose303 = transform.position;
            recoveryYaw303 = transform.eulerAngles.y;
            nextRecoverySideCheck181 = Time.time + 1f; blockedFor = 0f;
            Debug.Log(Log + "v181 recovery: reversing, then turning before retrying the route; " + reason);
        }

        /// <summary>
        /// Tries headings 73° and 103° off desired, on the preferred side first and then the other.
        /// It commits the first one that is clear over 4.2, route-supported, and (in the test tank)
        /// has a turn arc that is not blocked.
        /// </summary>
        private bool BeginCornerDetour(Vector3 desired)
        {
            int[] sides = { preferredBypassSide, -preferredBypassSide };
            bool deferredForbidden = false;
            // Within 5 units and 7 s of a failed detour, the first pass defers candidates within
            // about 31.8° of it (dot > 0.85). A second pass runs only if something was deferred,
            // and then allows them so a clear hull is not left idle.
            bool forbidDetour = testTank378 && Time.time < failedDetourUntil405 &&
                HorizontalDistance(transform.position, failedDetourFrom405) < 5f;
            for (int pass = 0; pass < (forbidDetour ? 2 : 1); pass++)
            {
                if (pass == 1 && !deferredForbidden) break;
                for (int sideIndex = 0; sideIndex < sides.Length; sideIndex++)
                {
                    int side = sides[sideIndex];
                    float[] offsets = { 73f, 103f };
                    for (int offsetIndex = 0; offsetIndex < offsets.Length; offsetIndex++)
                    {
                        Vector3 candidate = Quaternion.Euler(0f, side * offsets[offsetIndex], 0f) * desired;
                        // Prefer an alternative, but never leave an otherwise clear hull idle.
                        if (forbidDetour && pass == 0 &&
                            Vector3.Dot(candidate.normalized, failedDetourDirection405) > 0.85f)
                        { deferredForbidden = true; continue; }
                        if (Blocked(candidate, 4.2f) || !RouteSupported(candidate)) continue;
                        // The detour leg starts by pivoting to the candidate heading,
                        // so commit only after checking that physical turn.
                        if (testTank378 && PreviewTurn413(Quaternion.LookRotation(candidate, Vector3.up)) < 0)
                        {
                            ReportTurnPreview413("local detour arc blocked",
                                Quaternion.LookRotation(candidate, Vector3.up));
                            continue;
                        }
                        // The waypoint is placed at 8 times candidate from the current position,
                        // and the commitment lasts 5.2 s.
                        bypassWaypoint = transform.position + candidate * 8f;
                        bypassCommitted = true; bypassCommittedUntil = Time.time + 5.2f;
                        if (testTank378) BeginDetourProgress404();
                        bypassDirection = candidate; bypassUntil = bypassCommittedUntil;
                        preferredBypassSide = side; drivingStatus = "committed corner detour";
                        if (forbidDetour && deferredForbidden && pass == 0)
                            Debug.Log(Log + "v405 selected alternative to recently failed detour; owner=" +
                                owner.GetInstanceID());
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sweeps the hull in place from the current rotation to wanted and returns 1 if clear, -1
        /// if blocked, or 0 when there is no verdict. It returns 0 outside the test tank, without a
        /// hull collider, below 35°, or once four fresh previews have run this frame.
        /// </summary>
        private int PreviewTurn413(Quaternion wanted)
        {
            if (!testTank378 || testHullCollider381 == null) return 0;
            Quaternion from = transform.rotation;
            Vector3 at = transform.position;
            float angle = Quaternion.Angle(from, wanted);
            if (angle < 35f) return 0;
            for (int i = 0; i < turnPreviews413.Length; i++)
            {
                TurnPreview413 cached = turnPreviews413[i];
                // A cached result is reused for 0.35 s if the position is within 0.4 (0.16
                // squared), the start is within 18° and the goal is within 5°.
                if (Time.time < cached.Until && (at - cached.At).sqrMagnitude < 0.16f &&
                    Quaternion.Angle(from, cached.From) < 18f &&
                    Quaternion.Angle(wanted, cached.Goal) < 5f) return cached.Result;
            }
            if (turnPreviewFrame413 != Time.frameCount)
            {
                turnPreviewFrame413 = Time.frameCount;
                turnPreviewWork413 = 0;
            }
            // At most four fresh previews run per frame; the count resets when the frame changes.
            if (turnPreviewWork413 >= 4) return 0;
            turnPreviewWork413++;
            int result = 0;
            string witness = lastObstacle;
            float height;
            // Never preview a pivot from an overlapping or unsupported start.
            if (TestHullEscapePose387(at, from) && FootprintSupported(at, from, out height))
            {
                result = 1;
                // Samples every 15° or less: a 100° turn gives ceil(6.67) = 7 samples of about
                // 14.3° each, with at most 12 samples.
                int steps = Mathf.Clamp(Mathf.CeilToInt(angle / 15f), 1, 12);
                for (int i = 1; i <= steps; i++)
                {
                    Quaternion sample = Quaternion.Slerp(from, wanted, i / (float)steps);
                    if (!FootprintSupported(at, sample, out height) ||
                        !TestHullEscapePose387(at, sample))
                    { result = -1; break; }
                }
            }
            // lastObstacle is restored unless the sweep found a block, so only a blocking probe's
            // obstacle is reported.
            if (result >= 0) lastObstacle = witness;
            turnPreviews413[turnPreviewSlot413] = new TurnPreview413 {
                At = at, From = from, Goal = wanted, Until = Time.time + 0.35f, Result = result };
            // The cache is a ring buffer; each new entry overwrites the oldest slot.
            turnPreviewSlot413 = (turnPreviewSlot413 + 1) % turnPreviews413.Length;
            return result;
        }

        private void ReportTurnPreview413(string reason, Quaternion wanted)
        {
            // All reasons share one 1.5 s throttle.
            if (Time.time < nextTurnPreviewLog413) return;
            nextTurnPreviewLog413 = Time.time + 1.5f;
            Debug.Log(Log + "v413 " + reason + "; owner=" + owner.GetInstanceID() + " yaw=" +
                transform.eulerAngles.y.ToString("F1") + " wanted=" +
                wanted.eulerAngles.y.ToString("F1") + " angle=" +
                Quaternion.Angle(transform.rotation, wanted).ToString("F1") + " pos=" +
                transform.position.ToString("F2") + " obstacle=" + lastObstacle);
        }

        /// <summary>
        /// Allows a recovery turn unless its arc is blocked. Only when the arc is confirmed clear
        /// (1) does it also require the exit heading to be free over 2.7 and route-supported. That
        /// second verdict is cached in its own ring with the same matching limits.
        /// </summary>
        private bool RecoveryPreview413(Quaternion wanted)
        {
            if (!testTank378) return true;
            int arc = PreviewTurn413(wanted);
            if (arc < 0)
            {
                ReportTurnPreview413("recovery arc blocked", wanted);
                return false;
            }
            // With no arc verdict (small turn, budget spent, or start pose failed), the exit check
            // is skipped.
            if (arc == 0) return true;
            Vector3 at = transform.position;
            for (int i = 0; i < recoveryExitPreviews413.Length; i++)
            {
                TurnPreview413 cached = recoveryExitPreviews413[i];
                if (Time.time < cached.Until && (at - cached.At).sqrMagnitude < 0.16f &&
                    Quaternion.Angle(transform.rotation, cached.From) < 18f &&
                    Quaternion.Angle(wanted, cached.Goal) < 5f) return cached.Result > 0;
            }
            Vector3 direction = wanted * Vector3.forward;
            // Probe the exit heading for clearance and support before pivoting.
            bool clear = !Blocked(direction, 2.7f) && RouteSupported(direction);
            recoveryExitPreviews413[recoveryExitSlot413] = new TurnPreview413 {
                At = at, From = transform.rotation, Goal = wanted,
                Until = Time.time + 0.35f, Result = clear ? 1 : -1
            };
            recoveryExitSlot413 = (recoveryExitSlot413 + 1) % recoveryExitPreviews413.Length;
            if (!clear) ReportTurnPreview413("recovery exit blocked", wanted);
            return clear;
        }

        /// <summary>
        /// Only a step that brings the turn within 5° of the goal, handing over to the detour, must
        /// also find 2.7 of clear, supported heading ahead.
        /// </summary>
        private bool RecoveryHandoffClear405(Quaternion candidate, Quaternion desiredYaw)
        {
            if (!testTank378 || Quaternion.Angle(candidate, desiredYaw) > 5f) return true;
            Vector3 nextHeading = candidate * Vector3.forward;
            return !Blocked(nextHeading, 2.7f) && RouteSupported(nextHeading);
        }

        /// <summary>
        /// Runs a pending recovery each tick, in this order: terrain escape, then a checked turn
        /// toward 72° off the starting heading. The opposite side is tried every 1.3 s, then a
        /// reverse to make room. After 2.4 s without progress, the recovery is released to route
        /// selection.
        /// </summary>
        private void ContinueRecoveryTurn181(float dt)
        {
            if (TryTerrainEscape390(dt)) return;
            Vector3 goal = Quaternion.Euler(0f, preferredBypassSide * 72f, 0f) * recoveryStartingHeading181;
            // A degenerate goal falls back to the current forward so LookRotation gets a usable
            // vector.
            goal.y = 0f; if (goal.sqrMagnitude < 0.01f) goal = transform.forward;
            Quaternion want = Quaternion.LookRotation(goal, Vector3.up);
            Quaternion turn = Quaternion.RotateTowards(transform.rotation, want, 47f * PublicTurnFactor060() * dt);
            float turnHeight;
            bool turnClear = RecoveryPreview413(want) &&
                FootprintSupported(transform.position, turn, out turnHeight) &&
                RecoveryYawFree181(turn) &&
                RecoveryHandoffClear405(turn, want);
            if (!turnClear && Time.time >= nextRecoverySideCheck181)
            {
                // Probe the opposite turn side at a bounded cadence.
                nextRecoverySideCheck181 = Time.time + 1.3f;
                Vector3 flipped = Quaternion.Euler(0f, -preferredBypassSide * 72f, 0f) * recoveryStartingHeading181;
                Quaternion flippedWant = Quaternion.LookRotation(flipped, Vector3.up);
                Quaternion flippedTurn = Quaternion.RotateTowards(transform.rotation, flippedWant,
                    47f * PublicTurnFactor060() * dt);
                if (RecoveryPreview413(flippedWant) &&
                    FootprintSupported(transform.position, flippedTurn, out turnHeight) &&
                    RecoveryYawFree181(flippedTurn) &&
                    RecoveryHandoffClear405(flippedTurn, flippedWant))
                {
                    // The successful side becomes the preferred side for the rest of this
                    // recovery.
                    preferredBypassSide = -preferredBypassSide;
                    want = flippedWant; turn = flippedTurn; turnClear = true;
                }
            }
            if (turnClear)
            {
                transform.rotation = turn; SaveCommandedPose(); SyncNativeRig();
                drivingStatus = "v181 recovery: physically turning";
                // Within 5° of the goal, the turn finishes and commits an 8 s detour along the new
                // forward.
                if (Quaternion.Angle(transform.rotation, want) <= 5f)
                {
                    recoveryTurnPending181 = false;
                    terrainReverseDenied390 = false;
                    terrainEscapeRemaining390 = 0f;
                    bypassCommitted = true;
                    bypassWaypoint = transform.position + transform.forward * 8f;
                    bypassDirection = transform.forward;
                    bypassCommittedUntil = Time.time + 8f;
                    if (testTank378) BeginDetourProgress404();
                    bypassUntil = bypassCommittedUntil; blockedFor = 0f; routeCheckUntil = 0f;
                    drivingStatus = "v181 recovery: following cleared heading";
                    Debug.Log(Log + "v181 recovery turn completed; now committed to detour.");
                }
                return;
            }
            Vector3 back = -transform.forward; back.y = 0f;
            // Reversing at 1.85 is skipped while terrain cooling holds, so a refused terrain
            // reverse is not retried in place.
            if (!ReverseTerrainCooling390() && back.sqrMagnitude > 0.01f &&
                RecoveryReverseClear387(back, 1.85f, dt) &&
                AdvanceHull(back, 1.85f, dt, true, false))
            { drivingStatus = "v181 recovery: backing to create turning space"; return; }
            // Yaw changes count as progress only outside the test tank.
            if (HorizontalDistance(transform.position, recoveryPose303) >= 0.3f ||
                (!testTank378 && Mathf.Abs(Mathf.DeltaAngle(recoveryYaw303, transform.eulerAngles.y)) >= 8f))
            {
                recoveryPose303 = transform.position;
                recoveryYaw303 = transform.eulerAngles.y; recoveryTurnStarted181 = Time.time;
            }
            // The stall has lasted 2.4 s without enough movement, so the recovery is cancelled and
            // new reversing is held off for 2 s.
            if (Time.time - recoveryTurnStarted181 >= 2.4f)
            {
                if (testTank378)
                {
                    NoteRouteFailure406();
                    // A no-arc recovery is not proof that the desired-heading
                    // bypass is impossible. Escalate to the wider local candidate
                    // set before route claims can fall through to wander.
                    wideRouteRequested406 = true;
                    ReportTurnPreview413("stalled turn released to route search", want);
                }
                recoveryTurnPending181 = bypassCommitted = false;
                reversingUntil = bypassUntil = 0f; reverseCooldownUntil = Time.time + 2f;
                routeCheckUntil = 0f; blockedFor = 0f;
                recoveryWaitUntil303 = Time.time + 0.45f;
                // Goal refresh is forced only when not seeking a pickup or relocating passengers.
                if (!pickupSeeking301 && !relocatingWithPassengers117) nextGoalRefresh = 0f;
                Debug.Log("[Melsavel251-v303] id=" + GetInstanceID() +
                    " stalled recovery released to route selection; last obstacle=" + lastObstacle); return;
            }
            drivingStatus = "v181 recovery: no safe reverse or yaw space";
            // Diagnostic warning at most every five seconds while stuck.
            if (Time.time >= nextRecoveryDiagnostic181)
            {
                nextRecoveryDiagnostic181 = Time.time + 5f;
                Debug.LogWarning(Log + drivingStatus + "; stuck at " + transform.position.ToString("F2") +
                    "; obstacle=" + lastObstacle);
            }
        }
    }
}
