/*
 * Flies a jet fighter through a phase state machine (BuildSpeed, Climb, SetUp, Attack, Extend,
 * Reposition, Defensive), then turns the chosen phase into a waypoint, a heading with an altitude
 * rate, and a rotated and moved pose inside a height band above the terrain. Phase decisions read
 * threat fields after RefreshJetThreats, a smoothed target turn rate and a hit window taken from
 * health drops. The turn rate also shortens intercept leads. The remaining methods serve the
 * piston fighter's cycle: a full state reset, a check for whether it may climb again before a
 * pass, a response to a target switch that keeps some phases, and a break heading away from the
 * target.
 */
using System;
using UnityEngine;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Elapsed phase time is read once from jetPhaseAt at the top, so any checks after a
        /// ChangeJetPhase in the same call still use the elapsed time of the phase that was current
        /// on entry. The transition chain below runs at most one of its branches per call. The
        /// Reposition and pursuer overrides after it can still change the phase again.
        /// </summary>
        private void FlyJet()
        {
            float deltaTime = Time.fixedDeltaTime;
            // A zero or negative step returns before anything changes, which also keeps the later
            // division by deltaTime in the turn-rate measurement safe.
            if (deltaTime <= 0f) return;

            float groundHeight = GroundHeightAt(Center, home.y);
            // The floor is the higher of the home-relative and terrain-relative minimums. For
            // example, with home.y 0, ground 10 and a minimum of 30, the floor is 40.
            float minHeight = Mathf.Max(home.y + MinimumFlightHeight, groundHeight + MinimumFlightHeight);
            // The ceiling is the lower of the two ceiling limits, but never less than 75 m above
            // the floor. With a floor of 40 and ceilings giving 100, maxHeight becomes 115.
            float maxHeight = Mathf.Max(minHeight + 75f, Mathf.Min(home.y + JetCeilingAboveHome, groundHeight + JetCeilingAboveTerrain));
            bool targetUsable = target != null && target.Alive;
            Vector3 toTarget = targetUsable ? target.Center - Center : Vector3.zero;
            // 999 marks "no target", so every range test written as "distance < x" fails without a
            // target.
            float distance = targetUsable ? toTarget.magnitude : 999f;
            // nose is the cosine between our forward and the line of sight: 1 is dead ahead, 0 is
            // abeam and -1 is behind. It is -1 without a target, so every alignment gate fails.
            float nose = targetUsable && distance > 0.1f ? Vector3.Dot(Forward, toTarget / distance) : -1f;
            // Positive when we are above the target. It is 0 without a target, so
            // comfortablyAboveTarget cannot come true from height alone.
            float heightDelta = targetUsable ? Center.y - target.Center.y : 0f;
            float phaseSeconds = Time.time - jetPhaseAt;
            // Runs before any of the threat fields (jetClosestHostileRange, jetPursuerOnTail,
            // jetUnderGunThreat, jetTurnbackThreat) are read in this step.
            RefreshJetThreats();
            if (Time.time >= jetNextBattleReport134)
            {
                // Rate-limits the battle summary log to one line every 4.5 seconds per aircraft.
                jetNextBattleReport134 = Time.time + 4.5f;
                Debug.Log("[MelsavelMe262-v134] id=" + GetInstanceID() + " phase=" + jetPhase + " range=" + distance.ToString("F0") + " nose=" + nose.ToString("F2") + " speed=" + speed.ToString("F1") + " attacks=" + jetBattleAttacks134 + " fired=" + jetBattleShots134 + " hits=" + jetBattleHits134 + " nearest=" + jetClosestHostileRange.ToString("F0") + " tail=" + jetPursuerOnTail + " underGun=" + jetUnderGunThreat + " 30mm=" + jetCannonAmmo + " MG=" + jetMachineGunAmmo);
            }
            // Estimate a smoothed target turn rate from changes in its heading.
            if (!targetUsable)
            {
                // Clearing the tracked target makes the next usable target start fresh through the
                // branch below.
                jetTrackedTarget133 = null;
                jetTargetTurnDegPerSec133 = 0f;
            }
            else if (jetTrackedTarget133 != target)
            {
                // A new target restarts the measurement with a zero rate, so intercept leads use
                // their full length until the first sample.
                jetTrackedTarget133 = target;
                jetTrackedHeading133 = target.Forward;
                jetTrackedAt133 = Time.time;
                jetTargetTurnDegPerSec133 = 0f;
            }
            else if (Time.time - jetTrackedAt133 >= 0.17f)
            {
                // Samples are taken at least 0.17 s apart, which smooths frame noise. The 0.05 s
                // floor guards the division.
                float elapsed = Mathf.Max(0.05f, Time.time - jetTrackedAt133);
                float measured = Vector3.Angle(jetTrackedHeading133, target.Forward) / elapsed;
                // Example: the heading changed 30° in 0.2 s, so measured is 150°/s. Lerping from 0
                // by 0.6 gives 90°/s. Readings are clamped to 0..190°/s before blending.
                jetTargetTurnDegPerSec133 = Mathf.Lerp(jetTargetTurnDegPerSec133, Mathf.Clamp(measured, 0f, 190f), 0.6f);
                jetTrackedHeading133 = target.Forward;
                jetTrackedAt133 = Time.time;
            }
            // Detect actual hits by a drop in the Melsavel unit health.
            if (unit != null && unit.data != null)
            {
                float health = unit.data.health;
                // Only a drop of more than 0.2 counts as a hit. The sample is refreshed every
                // step, so a rise never triggers the window.
                if (health + 0.2f < jetHealthLastSample)
                {
                    // Opens a 2.35 s hit window that blocks Extend exits, Reposition exits and the
                    // slowed gun pass, and can force Defensive from Attack.
                    jetRecentlyHitUntil = Time.time + 2.35f;
                }
                jetHealthLastSample = health;
            }
            // Head-on means the target faces us within about 53° (cosine above 0.6), our nose is
            // at least loosely on it, and the two headings oppose each other.
            bool headOn = targetUsable && distance > 1f && Vector3.Dot(target.Forward, -toTarget / distance) > 0.6f
                && nose > 0.18f && Vector3.Dot(target.Forward, Forward) < -0.12f;

            // A head-on meeting inside close range is an immediate threat.
            bool highHeadOnThreat = headOn && distance < 165f && nose > 0.4f;

            bool attackButtonHeld = Time.time < jetAttackCommitUntil;
            // Either 26 m above the target, or within 17 m of the ceiling and at least 10 m above
            // it.
            bool comfortablyAboveTarget = heightDelta >= 26f || (Center.y >= maxHeight - 17f && heightDelta >= 10f);
            // True while more than 17 m of room remains below maxHeight. Climb and SetUp both use
            // it to decide whether climbing is still possible.
            bool targetCloserToCeiling = Center.y < maxHeight - 17f;
            bool nearTargetHigher = targetUsable && !targetCloserToCeiling && distance < 235f && nose > 0.8f && heightDelta >= -12f;
            bool themPassesBelow140 = targetUsable && distance < 205f && nose > 0.83f && heightDelta >= -18f && !headOn && !jetPursuerOnTail;
            bool bandit300Visible = targetUsable && distance < 245f && nose > 0.42f && heightDelta >= -30f && !headOn;
            bool enemyHigherEntry = comfortablyAboveTarget || nearTargetHigher || themPassesBelow140;
            // The alignment threshold tightens with range: under 180 m the nose must exceed 0.87
            // (about 30°), under 270 m it must exceed 0.72, and beyond that 0.45.
            bool aligned = nose > (distance < 180f ? 0.87f : distance < 270f ? 0.72f : 0.45f);
            bool headOnMerge = headOn && distance < 180f && nose > 0.35f;
            // Describes the target pointing its nose at us (cosine above 0.8) with a clear line
            // while our nose is not on it, meaning the target holds the gun lane.
            bool visualClearShot = targetUsable && distance < 235f && nose < 0.82f && distance > 0.1f && Vector3.Dot(target.Forward, -toTarget / distance) > 0.8f && ClearShot(target.Center, Center, target.unit, unit);

            // Closure is our speed toward the target minus the target's speed away along the line
            // of sight, floored at 20 so the division below stays positive. Example: 90 at nose 1
            // against a target fleeing at 60 gives 30.
            float closure = targetUsable && distance > 0.1f ? Mathf.Max(20f, Vector3.Dot(Forward, toTarget / distance) * speed - Vector3.Dot(target.Forward, toTarget / distance) * target.EffectiveTravelSpeed) : 20f;
            // Seconds until the range closes to 83 m. Example: at 200 m with closure 30 this is
            // 3.9 s. The result is clamped to 0.1..6.
            float projectileSeconds = Mathf.Clamp((distance - 83f) / closure, 0.1f, 6f);
            // Seconds needed to swing the nose onto the target. Example: nose 0.87 is about 29.5°,
            // and at 40°/s turn authority that takes about 0.74 s. The rate is floored at 25°/s.
            float requiredArc = Mathf.Acos(Mathf.Clamp(nose, -1f, 1f)) * Mathf.Rad2Deg / Mathf.Max(25f, FighterTurnAuthority(FlightTurnRate));
            // A gun lane exists if the nose is already within about 17°, or if the turn can finish
            // at least 0.15 s before the closing time runs out.
            bool gunLaneNow = targetUsable && (nose > 0.955f || requiredArc + 0.15f < projectileSeconds);
            if (MelsavelDiagnostics.Verbose && jetPhase == JetPhase.SetUp)
            {
                // The gates are checked in the same order as the SetUp-to-Attack transition below,
                // so the string names the first gate that blocks entry. It is diagnostic only and
                // does not affect flight.
                jetSetupGateV95 = !targetUsable
                    ? "no target"
                    : !enemyHigherEntry ? "altitude condition"
                    : speed <= 60f ? "speed condition"
                    : distance >= 360f ? "out of entry range"
                    : Time.time < jetReattackAllowedAt ? "re-entry cooldown"
                    : headOnMerge || highHeadOnThreat ? "close face-off"
                    : visualClearShot ? "target has clear gun lane"
                    : !aligned ? "nose alignment"
                    : !gunLaneNow ? "not enough time to align"
                    : jetPursuerOnTail ? "pursuer warning"
                    : phaseSeconds <= 1.10f && (phaseSeconds <= 0.55f || distance >= 210f || nose <= 0.35f)
                        ? "setup timer"
                        : "entry allowed";
            }
            else if (MelsavelDiagnostics.Verbose)
            {
                jetSetupGateV95 = jetPhase.ToString();
            }
            if (MelsavelDiagnostics.Verbose && Time.time >= jetLastStatusAtV95)
            {
                // Verbose status lines are spaced 1.8 s apart.
                jetLastStatusAtV95 = Time.time + 1.8f;
                Debug.Log("[MelsavelMe262-v95] id=" + GetInstanceID() + " phase=" + jetPhase + " phaseSeconds=" + phaseSeconds.ToString("F1") + " gate=" + jetSetupGateV95 + " range=" + distance.ToString("F0") + " nose=" + nose.ToString("F2") + " shots=" + jetShotsThisPass + " targetTurn=" + jetTargetTurnDegPerSec133.ToString("F0") + " hits=" + jetRegisteredHitsThisPass + " phaseChanges=" + jetPhaseSwitchesV95 + " attackStarts=" + jetAttackStartsV95);
            }

            // Recovery must happen near where the contact occurred.
            if (jetPhase == JetPhase.Attack && Time.time < jetRecentlyHitUntil && jetUnderGunThreat && phaseSeconds > 0.35f)
            {
                // Keep pressing while the nose is on the target; break off once it is not
                // or the range has closed too far.
                if (nose < 0.55f || distance < 65f)
                {
                    ChangeJetPhase(JetPhase.Defensive);
                }
            }
            // BuildSpeed is a fixed 1.35 s opening phase that hands over to Climb.
            if (jetPhase == JetPhase.BuildSpeed && phaseSeconds > 1.35f)
            {
                ChangeJetPhase(JetPhase.Climb);
            }
            else
            {
                // Climb ends after 1.3 s once comfortably above the target, after 1.05 s if a
                // close pass below us is available, after 2 s with no room left below the ceiling,
                // or after 5.2 s without a target.
                if (jetPhase == JetPhase.Climb
                    && ((targetUsable && comfortablyAboveTarget && phaseSeconds > 1.3f)
                        || (themPassesBelow140 && phaseSeconds > 1.05f)
                        || (!targetCloserToCeiling && phaseSeconds > 2f)
                        || (!targetUsable && phaseSeconds > 5.2f)))
                {
                    ChangeJetPhase(JetPhase.SetUp);
                }
                else if (jetPhase == JetPhase.SetUp && targetUsable && !comfortablyAboveTarget && !themPassesBelow140 && !bandit300Visible && targetCloserToCeiling && phaseSeconds > 1.35f)
                {
                    ChangeJetPhase(JetPhase.Climb);
                }
                else if (jetPhase == JetPhase.SetUp && targetUsable && visualClearShot && distance < 190f && nose < 0.55f && phaseSeconds > 0.65f)
                {
                    ChangeJetPhase(JetPhase.Extend);
                }
                else if (jetPhase == JetPhase.SetUp && targetUsable && speed > 60f && distance < 360f
                    && enemyHigherEntry
                    && Time.time >= jetReattackAllowedAt && !headOnMerge && !highHeadOnThreat && !visualClearShot
                    && aligned && gunLaneNow && !jetPursuerOnTail
                    && (phaseSeconds > 1.10f
                        || (phaseSeconds > 0.55f && distance < 210f && nose > 0.35f)))
                {
                    ChangeJetPhase(JetPhase.Attack);
                }
                else if (jetPhase == JetPhase.SetUp && !targetUsable && phaseSeconds > 4f)
                {
                    ChangeJetPhase(JetPhase.Climb);
                }
                else if (jetPhase == JetPhase.Attack
                    && ((targetUsable && phaseSeconds > 0.35f && distance < 140f && nose < -0.09f)
                        || (highHeadOnThreat && distance < 140f && phaseSeconds > 0.3f)
                        || (!attackButtonHeld && jetPursuerOnTail && jetClosestHostileRange < 87f)))
                {
                    ChangeJetPhase(JetPhase.Extend);
                }
                else if (jetPhase == JetPhase.Attack && (!targetUsable || (phaseSeconds > 0.95f && ((jetShotsThisPass >= 24 && phaseSeconds > 1.6f)
                    || distance < 19f
                    || (distance < 110f && nose < -0.38f)
                    || phaseSeconds > (jetShotsThisPass == 0 && distance > 120f && nose > 0.22f ? 7.6f : 5.1f)))))
                {
                    // End the pass after enough shots, when too close, when the target has
                    // fallen behind, or when the pass has lasted too long.
                    ChangeJetPhase(JetPhase.Extend);
                }
                else if (jetPhase == JetPhase.Extend)
                {
                    // Extension distance is measured horizontally from jetExitOrigin. The branch
                    // below uses the same measure.
                    Vector3 awayFrom = Vector3.ProjectOnPlane(Center - jetExitOrigin, Vector3.up);
                    float extended = awayFrom.magnitude;
                    bool extensionAirspeedSafe = speed >= 78f;
                    // Four exits lead to Reposition. The strict exit comes after 3.2 s and 255 m
                    // with 285 m clearances; the fallbacks relax speed and range as time grows;
                    // noFlyableThreat needs only 2.7 s when the nearest-hostile range is at its
                    // 999 value.
                    bool extensionOutsideThreatArcs = jetClosestHostileRange > 285f
                        && (!targetUsable || distance > 285f)
                        && !jetPursuerOnTail && !jetUnderGunThreat && !jetTurnbackThreat
                        && Time.time >= jetRecentlyHitUntil;
                    bool immediateClear = phaseSeconds >= 3.2f
                        && extended >= 255f
                        && extensionAirspeedSafe
                        && extensionOutsideThreatArcs;

                    // Fallback after a longer extension with somewhat smaller margins.
                    bool fallbackClear = phaseSeconds >= 6.3f
                        && extended >= 265f
                        && speed >= 73f
                        && jetClosestHostileRange > 245f
                        && (!targetUsable || distance > 260f)
                        && !jetPursuerOnTail && !jetUnderGunThreat && !jetTurnbackThreat
                        && Time.time >= jetRecentlyHitUntil;

                    // No hostile found at all (nearest = 999 m sentinel).
                    bool noFlyableThreat = jetClosestHostileRange >= 999f && phaseSeconds >= 2.7f;

                    // Time-based safety net so the extension cannot run on indefinitely.
                    bool universalTimeFallback = phaseSeconds >= 5.7f
                        && extended >= 240f
                        && speed >= 73f
                        && jetClosestHostileRange > 205f
                        && (!targetUsable || distance > 210f)
                        && !jetPursuerOnTail && !jetUnderGunThreat && !jetTurnbackThreat
                        && Time.time >= jetRecentlyHitUntil;

                    if (immediateClear || fallbackClear || noFlyableThreat || universalTimeFallback)
                    {
                        // Logs only when the time fallback alone allowed the exit.
                        if (MelsavelDiagnostics.Verbose && universalTimeFallback && !immediateClear && !fallbackClear && !noFlyableThreat)
                        {
                            Debug.Log("[MelsavelMe262-v97] Extend fallback: no immediate gun threat; resuming return arc.");
                        }
                        ChangeJetPhase(JetPhase.Reposition);
                    }
                }
                else if (jetPhase == JetPhase.Reposition
                    && Time.time - jetReturnTurnStartedAt > 2.4f
                    && !jetPursuerOnTail && !jetUnderGunThreat
                    && Time.time >= jetRecentlyHitUntil
                    && ((!jetReturnHeld && !jetTurnbackThreat && jetClosestHostileRange > 235f
                            && (!targetUsable || distance > 240f))
                        || (Time.time - jetReturnTurnStartedAt > 5.8f
                            && jetClosestHostileRange > 190f && (!targetUsable || distance > 200f))))
                {
                    // Climb first when below the target with room to climb, otherwise set up.
                    JetPhase reattackPhase = (targetUsable && !comfortablyAboveTarget && targetCloserToCeiling)
                        ? JetPhase.Climb
                        : JetPhase.SetUp;
                    ChangeJetPhase(reattackPhase);
                }
                else if (jetPhase == JetPhase.Defensive && phaseSeconds > 1.4f)
                {
                    // Defensive lasts 1.4 s and then extends away.
                    ChangeJetPhase(JetPhase.Extend);
                }
            }

            // A close threat with guns on us interrupts the repositioning.
            if (jetPhase == JetPhase.Reposition
                && jetUnderGunThreat && jetClosestHostileRange < 190f)
            {
                // Runs after the chain, so it can override a phase chosen above in the same call.
                ChangeJetPhase(JetPhase.Defensive);
            }
            // With a pursuer close on the tail, go defensive unless a committed attack or a
            // close, well-aligned shot is under way.
            if (jetPhase != JetPhase.Defensive && jetPhase != JetPhase.Extend && jetPursuerOnTail && jetClosestHostileRange < 105f)
            {
                // An Attack survives a close pursuer only while the commit timer is held, or while
                // the target is inside 120 m with the nose within about 39°.
                bool openingPass = jetPhase == JetPhase.Attack && (attackButtonHeld || (distance < 120f && nose > 0.78f));
                if (!openingPass)
                {
                    ChangeJetPhase(JetPhase.Defensive);
                }
            }
            if (Time.time >= jetNextWaypointAt)
            {
                // Waypoints refresh every 0.27 s, while the heading toward the stored waypoint is
                // recomputed every step.
                jetNextWaypointAt = Time.time + 0.27f;
                if (!targetUsable)
                {
                    // Without a target the jet orbits home at a 140 m radius, 94 m up. At 0.14
                    // rad/s one lap takes about 45 s, and cruisePhase offsets the starting angle.
                    float orbit = (Time.time * 0.14f + cruisePhase) % (Mathf.PI * 2f);
                    jetWaypoint = home + new Vector3(Mathf.Cos(orbit) * 140f, 94f, Mathf.Sin(orbit) * 140f);
                }
                else if (jetPhase == JetPhase.BuildSpeed)
                {
                    jetWaypoint = Center + Forward * 180f + Vector3.up * 25f;
                }
                else if (jetPhase == JetPhase.Climb)
                {
                    // The target is known to be usable here because the no-target case is handled
                    // first. The world forward replaces a near-vertical nose.
                    Vector3 flatForward = Vector3.ProjectOnPlane(Forward, Vector3.up);
                    if (flatForward.sqrMagnitude < 0.01f) flatForward = Vector3.forward;

                    // Hold the current heading, leaning slightly toward the target when no
                    // hostile is close.
                    Vector3 toTargetForClimb = Vector3.ProjectOnPlane(target.Center - Center, Vector3.up);
                    Vector3 climbHeading = flatForward.normalized;
                    if (toTargetForClimb.sqrMagnitude > 1f && jetClosestHostileRange > 265f && !jetTurnbackThreat)
                    {
                        // Blends 14% of the target bearing into the current heading, but only when
                        // no hostile is within 265 m.
                        climbHeading = (flatForward.normalized * 0.86f + toTargetForClimb.normalized * 0.14f).normalized;
                    }

                    // The climb goal is 48 m above the target or 90 m above home, whichever is
                    // higher, kept 18 m above the floor and 8 m under the ceiling. Example: target
                    // at 100, home at 0 gives 148.
                    float climbHeight = Mathf.Clamp(Mathf.Max(target.Center.y + 48f, home.y + 90f), minHeight + 18f, maxHeight - 8f);
                    jetWaypoint = Center + climbHeading * 130f;
                    jetWaypoint.y = climbHeight;
                }
                else if (jetPhase == JetPhase.Attack)
                {
                    // Lead time in seconds. Example: at 200 m, 135/410 gives 0.33, clamped to
                    // 0.31. A 63°/s target turn scales it by Lerp(1, 0.32, 0.5) = 0.66, giving
                    // about 0.2 s, so the lead shrinks against hard-turning targets.
                    float intercept = Mathf.Clamp((distance - 65f) / 410f, 0.015f, 0.31f);
                    intercept *= Mathf.Lerp(1f, 0.32f, Mathf.Clamp01((jetTargetTurnDegPerSec133 - 18f) / 90f));
                    jetWaypoint = target.Center + target.AircraftVelocity * intercept;
                }
                else if (jetPhase == JetPhase.Extend || jetPhase == JetPhase.Defensive)
                {
                    // Defensive climbs 12 m above the current height. Extend starts at 5 m and
                    // rises once past 85 m.
                    float extendHeight = jetPhase == JetPhase.Defensive ? 12f : 5f;
                    Vector3 oppositeBreakSide = Vector3.Cross(Vector3.up, jetExitHeading);
                    float extended = Vector3.ProjectOnPlane(Center - jetExitOrigin, Vector3.up).magnitude;

                    // Once well clear of the exit point, let the extension climb gradually.
                    if (jetPhase == JetPhase.Extend && extended > 85f)
                    {
                        // Example: 140 m extended gives t = 0.5, for 16 m of climb. From 195 m on
                        // it is the full 27 m.
                        extendHeight = Mathf.Lerp(5f, 27f, Mathf.Clamp01((extended - 85f) / 110f));
                    }
                    float sideOffset = jetUnderGunThreat ? 70f : 42f;
                    // The point runs along the exit heading at least 185 m beyond the current
                    // extension, offset sideways by jetSide times 42 m, or 70 m under gun threat.
                    jetWaypoint = jetExitOrigin
                        + jetExitHeading * Mathf.Max(240f, extended + 185f)
                        + oppositeBreakSide * (jetSide * sideOffset);
                    jetWaypoint.y = Mathf.Clamp(Center.y + extendHeight, minHeight + 8f, maxHeight - 8f);
                }
                else if (jetPhase == JetPhase.Reposition)
                {
                    // Holding off the return turn needs a turnback or gun threat within 225 m,
                    // plus either gun threat, a hostile within 165 m, or 5.4 s elapsed since the
                    // return turn began.
                    bool repositionFirst = (jetTurnbackThreat || jetUnderGunThreat) && jetClosestHostileRange < 225f && (Time.time - jetReturnTurnStartedAt >= 5.4f || jetClosestHostileRange < 165f || jetUnderGunThreat);

                    if (repositionFirst)
                    {
                        jetReturnHeld = true;
                        // While held, the jet flies almost straight along jetReturnHeading with an
                        // 8% side bias, climbing 20 m.
                        Vector3 arc = (jetReturnHeading + Vector3.Cross(Vector3.up, jetReturnHeading) * (jetSide * 0.08f)).normalized;
                        jetWaypoint = Center + arc * 175f + Vector3.up * 20f;
                    }
                    else
                    {
                        if (jetReturnHeld)
                        {
                            // Once the threat clears, the arc is planned again and the return
                            // timer restarts, which also restarts the 2.4 s minimum before
                            // re-attacking.
                            PlanJetReturnArc();
                            jetReturnTurnStartedAt = Time.time;
                            jetReturnHeld = false;
                        }
                        jetWaypoint = jetReturnWaypoint;
                    }
                }
                else
                {
                    // Covers SetUp and any other phase. It uses the same lead as Attack but longer
                    // and less reduced by target turn.
                    float intercept = Mathf.Clamp((distance - 55f) / 470f, 0.025f, 0.38f);
                    intercept *= Mathf.Lerp(1f, 0.46f, Mathf.Clamp01((jetTargetTurnDegPerSec133 - 18f) / 90f));
                    jetWaypoint = target.Center + target.AircraftVelocity * intercept;
                    if (headOn)
                    {
                        Vector3 targetCross = Vector3.Cross(Vector3.up, target.Forward);
                        // On a head-on the waypoint shifts sideways and behind the target.
                        // Example: at 205 m, t = 0.5 gives a 76.5 m side offset and 53.5 m back.
                        float offset = Mathf.Lerp(48f, 105f, Mathf.Clamp01((distance - 115f) / 180f));
                        if (targetCross.sqrMagnitude > 0.01f) jetWaypoint += targetCross.normalized * (jetSide * offset);
                        jetWaypoint -= target.Forward * Mathf.Lerp(32f, 75f, Mathf.Clamp01((distance - 115f) / 180f));
                    }
                    // Example: at 260 m, setupBlend is 1 and farAttackHeight is about 53, so the
                    // waypoint sits 53 m above the target. At 115 m or less it sits 4 m above.
                    float farAttackHeight = Mathf.Lerp(31f, 55f, Mathf.Clamp01(distance / 280f));
                    float setupBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((distance - 115f) / 145f));
                    // Maintain a visible altitude lead toward the merge and keep the waypoint in
                    // the centering band until the guns are close.
                    jetWaypoint.y = target.Center.y + Mathf.Lerp(4f, farAttackHeight, setupBlend);
                }
            }

            // Recomputed every step from the current position, even between waypoint refreshes.
            Vector3 flatHeading = jetWaypoint - Center;
            // Close in on an aligned target, aim directly at its short lead point.
            if (jetPhase == JetPhase.Attack && targetUsable && distance < 115f && !jetHeadOnThreat && !headOn && nose > 0.68f)
            {
                // The close lead is at most 0.1 s. Example: at 100 m, 52/740 gives 0.07 s, cut
                // further by target turn. Aim is taken from a point 4.7 m ahead of the centre.
                float overshoot = Mathf.Clamp((distance - 48f) / 740f, 0f, 0.1f)
                    * Mathf.Lerp(1f, 0.25f, Mathf.Clamp01((jetTargetTurnDegPerSec133 - 18f) / 90f));
                flatHeading = target.Center + target.AircraftVelocity * overshoot - (Center + Forward * 4.7f);
            }
            // Altitude is held 5 m inside the band. In Attack the jet matches the target's height,
            // allowing 4 m above the floor.
            float desiredAltitude = Mathf.Clamp(jetWaypoint.y, minHeight + 5f, maxHeight - 5f);
            if (jetPhase == JetPhase.Attack && targetUsable)
            {
                desiredAltitude = Mathf.Clamp(target.Center.y, minHeight + 4f, maxHeight - 5f);
            }
            Vector3 flatDirection = Vector3.ProjectOnPlane(flatHeading, Vector3.up);
            // A heading under 1 m horizontally falls back to the current nose projected flat,
            // scaled to 70 so the vertical limit below stays meaningful.
            if (flatDirection.sqrMagnitude < 1f)
            {
                flatDirection = Vector3.ProjectOnPlane(Forward, Vector3.up) * 70f;
            }
            // Climb rate is 2.1 per metre of error, clamped to -57..50. Within 7 m of the floor at
            // least 24 upward is forced. The vertical part is capped at 0.85 of the horizontal,
            // about 40°.
            float verticalRate = Mathf.Clamp((desiredAltitude - Center.y) * 2.1f, -57f, 50f);
            if (Center.y < minHeight + 7f) verticalRate = Mathf.Max(verticalRate, 24f);
            float maximumVertical = flatDirection.magnitude * 0.85f;
            flatHeading = flatDirection + Vector3.up * Mathf.Clamp(verticalRate, -maximumVertical, maximumVertical);

            // Steer away from anti-air fire and predicted collisions.
            flatHeading += AvoidAntiAir();
            // Predictive avoidance adds at most 44, whatever its length.
            Vector3 predictive = PredictiveAvoidance(false);
            if (predictive.sqrMagnitude > 0.001f)
            {
                flatHeading += Vector3.ClampMagnitude(predictive, 1f) * 44f;
            }
            if (flatHeading.sqrMagnitude < 0.001f)
            {
                // Never leave the flight direction empty; keep flying straight ahead.
                flatHeading = Forward;
            }

            // The hit reaction is applied last, so it acts on the final heading including
            // avoidance.
            flatHeading = ApplyHitReaction328(flatHeading);

            Quaternion desiredFlight = Quaternion.LookRotation(flatHeading.normalized, Vector3.up);
            Vector3 oldForward = Forward;
            // The cross product's y gives the turn side. Bank is 42° per unit, clamped to ±44°,
            // and moves at 115°/s.
            float currentYawCross = Vector3.Cross(Forward, flatHeading.normalized).y;
            bank = Mathf.MoveTowards(bank, Mathf.Clamp(-currentYawCross * 42f, -44f, 44f), 115f * deltaTime);
            float turnAuthority = FighterTurnAuthority(FlightTurnRate);
            // Turn more gently while repositioning.
            if (jetPhase == JetPhase.Reposition) turnAuthority *= 0.73f;

            flightRotation = Quaternion.RotateTowards(flightRotation, desiredFlight, turnAuthority * deltaTime);
            // Measured in degrees per second from the change in Forward across the rotation step,
            // and fed to the speed physics.
            float actualTurn = Vector3.Angle(oldForward, Forward) / deltaTime;

            // Slow down for a close, aligned gun pass when nothing threatens the jet.
            bool projectileDangerClose = jetPhase == JetPhase.Attack && targetUsable
                && distance < 116f && distance > 28f && nose > 0.94f
                && !jetUnderGunThreat && !jetPursuerOnTail && !headOn
                && Time.time >= jetRecentlyHitUntil;
            float flightTarget =
                jetPhase == JetPhase.Attack ? (projectileDangerClose ? 78f : JetAttackSpeed)
                : jetPhase == JetPhase.Extend ? 91f
                : jetPhase == JetPhase.Defensive ? 91f
                : jetPhase == JetPhase.Climb ? 81f
                : JetCruiseSpeed;
            // Forward.y passes the climb angle into the speed model.
            ApplyFighterSpeedPhysics(flightTarget, deltaTime, actualTurn, Forward.y);
            // Moves along the new forward at the effective speed for one step.
            flightPosition += Forward * EffectiveTravelSpeed * deltaTime;

            // Keep the new position inside the flight band above the terrain.
            float effectiveGroundHeight = GroundHeightAt(flightPosition, home.y);
            // The band is recomputed at the new position with the same formula as at the top, so
            // moving over rising ground pushes the jet up.
            float effectiveMinimumHeight = Mathf.Max(home.y + MinimumFlightHeight, effectiveGroundHeight + MinimumFlightHeight);
            float effectiveMaximumHeight = Mathf.Max(effectiveMinimumHeight + 75f, Mathf.Min(home.y + JetCeilingAboveHome, effectiveGroundHeight + JetCeilingAboveTerrain));
            flightPosition.y = Mathf.Clamp(flightPosition.y, effectiveMinimumHeight, effectiveMaximumHeight);

            transform.SetPositionAndRotation(flightPosition, flightRotation);
            // Bank is applied only to the model's local roll, leaving the flight rotation
            // unbanked.
            model.transform.localRotation = Quaternion.Euler(0f, 0f, bank);

            // Runs after the final pose is set.
            SeparateOverlappingPlanes();
        }

        // Resets all Fw 190 state for a fresh engagement cycle.
        private void ResetFw190Cycle()
        {
            // The pair link is released first, before its timing fields are zeroed.
            FwReleasePair();
            fwPairReadyAt = fwTeamScanAt = fwRescueUntil = fwRescueReadyAt = 0f;
            fwRescueTarget = fwSupportedBy = null;
            fwSupportedUntil = 0f;
            fwNextPressureScan = 0f;
            fwNearbyHostiles = fwAlignedPursuers = 0;
            fwObservedHealth = -1f;
            fwRecentlyHitUntil = fwRecoveryExitUntil = 0f;
            fwEvadeWithClimb = false;
            fwOrbitSampleHeading = Vector3.zero;
            fwOrbitWindowStarted = Time.time;
            fwOrbitTurnDegrees = 0f;
            fwLastAttackEnteredAt = Time.time;
            fwExtendUntil = fwExtendReadyAt = 0f;
            fwExtendHeading = Vector3.zero;
            fwFailedPasses = 0;
            fwRepositionPoint = Vector3.zero;
            fwPhase = FwPhase.Setup;
            fwPhaseStarted = Time.time;
            fwNextWaypoint = 0f;
            fwWaypoint = Vector3.zero;
            fwExitHeading = Vector3.zero;
            fwEvadeHeading = Vector3.zero;
            fwBreakHeading = Vector3.zero;
            fwClimbGoal = 0f;
            fwNextClimbReadyAt = 0f;
            fwClimbsCompleted = 0;
            fwPassesAtLastClimb = 0;
            fwAttackPasses = 0;
            fwFirstPassUsed = false;
            fwNextDefensiveCheck = Time.time + 0.15f;
            fwNextEvadeReady = Time.time + 0.5f;
            fwNextGunLog = 0f;
            fwNextStateLog = 0f;
            fwPassShots = 0;
            fwDivePassArmed = false;
            fwDiveBraking = false;
            fwDiveLevelSeconds402 = 0f;
            fwObservedTarget = null;
            fwObservedTargetForward = Vector3.zero;
            fwObservedTargetYawRate = 0f;
            fwLostShotLaneSeconds = 0f;
            fwRecoveryRollActive = false;
            fwRecoveryRollStartedAt = 0f;
            fwRecoveryRollSign = 1f;
            fwRecoveryRollReadyAt = 0f;
            fwPostRollAgilityUntil = 0f;
            fwRecoveryRollsThisBattle = 0;
            // Instance ID parity fixes the side sign for this battle: even IDs give +1, odd IDs
            // give -1.
            fwSideSign = (GetInstanceID() & 1) == 0 ? 1f : -1f;
            fwLoopsThisBattle = 0;
            fwLoopRadians = 0f;
            // The first loop is staggered 6 s plus 0 to 3 steps of 1.15 s by instance ID. Example:
            // ID 7 gives 7 % 4 = 3, so 9.45 s.
            fwLoopReadyAt = Time.time + 6f + (Mathf.Abs(GetInstanceID()) % 4) * 1.15f;
            fwPostLoopDiveUntil = 0f;
        }

        // True when the fighter may climb again before its next pass: no threats, enough
        // speed and health, not far above the opponent and with room below the ceiling.
        private bool FwReadyForAltitudeRecovery(MelsavelFighterAI opponent)
        {
            // Each guard rejects: no prior climb, cooldown not over, fewer than two passes since
            // the last climb, rescue, roll, aligned pursuer, a recent hit, speed under 37, damage
            // factor at or below 0.75, a shot available, or a rear threat.
            if (!IsFw190 || opponent == null || !opponent.Alive || fwClimbsCompleted == 0 || Time.time < fwNextClimbReadyAt || fwAttackPasses - fwPassesAtLastClimb < 2 || Time.time < fwRescueUntil || fwRecoveryRollActive || fwAlignedPursuers > 0 || Time.time < fwRecentlyHitUntil || EffectiveTravelSpeed < 37f
                || damageSpeedFactor287 <= 0.75f || HasFighterShot() || FwHasRearThreat())
            {
                return false;
            }
            float groundHeight = GroundHeightAt(Center, home.y);
            // Floor and ceiling use the same terrain-relative rules as the jet band.
            float floor = Mathf.Max(home.y + MinimumFlightHeight, groundHeight + MinimumFlightHeight);
            float ceiling = FwCeiling(groundHeight, floor);
            // Only when less than 29 m above the opponent and with more than 48 m of room
            // below the ceiling.
            return Center.y - opponent.Center.y < 29f
                && ceiling - Center.y > 48f;
        }

        // Resets the per-target state when the fighter switches to a new target.
        private void FwTargetChanged(MelsavelFighterAI nextTarget)
        {
            // Per-target memory is cleared before any phase check, so it resets even when the
            // phase is kept.
            FwReleasePair();
            fwRescueTarget = null;
            fwRescueUntil = 0f;
            fwFailedPasses = 0;
            fwRepositionPoint = Vector3.zero;
            fwObservedTarget = null;
            fwObservedTargetForward = Vector3.zero;
            fwObservedTargetYawRate = 0f;
            fwLostShotLaneSeconds = 0f;
            // Loop, evasive, exit and timed extension phases keep running across a target switch.
            if (fwPhase == FwPhase.VerticalLoop) return;
            if (fwPhase == FwPhase.Evasive || fwPhase == FwPhase.Exit || (fwPhase == FwPhase.Extend && Time.time < fwExtendUntil)) return;

            // Before the first climb, stay in Setup and only refresh its waypoint.
            if (fwClimbsCompleted == 0 && fwPhase == FwPhase.Setup)
            {
                fwBreakHeading = Vector3.zero;
                fwNextWaypoint = 0f;
                return;
            }
            // Climb and PullUp are kept. A Setup that follows a climb is kept for its first
            // 1.3 seconds.
            if (fwPhase == FwPhase.Climb || fwPhase == FwPhase.PullUp || (fwPhase == FwPhase.Setup && fwClimbsCompleted > 0 && Time.time - fwPhaseStarted < 1.3f))
            {
                return;
            }
            // Before any climb, or when altitude recovery is allowed, the switch goes to Setup.
            // Otherwise it goes straight to Attack.
            fwPhase = fwClimbsCompleted == 0 || FwReadyForAltitudeRecovery(nextTarget) ? FwPhase.Setup : FwPhase.Attack;
            fwPhaseStarted = Time.time;
            fwNextWaypoint = 0f;
            fwWaypoint = Vector3.zero;
            // Arm a diving pass only when entering Attack well above the new target.
            fwDivePassArmed = fwPhase == FwPhase.Attack && nextTarget != null && nextTarget.Alive && Center.y > nextTarget.Center.y + 22f;
            fwDiveBraking = false;
            fwDiveLevelSeconds402 = 0f;
            fwPassShots = 0;
            fwBreakHeading = Vector3.zero;
            fwExitHeading = Vector3.zero;
            fwEvadeHeading = Vector3.zero;
        }

        /// <summary>
        /// Builds a break heading weighted mostly away from the target (0.9), toward fwSideSign's
        /// side (0.43) and slightly forward (0.24). With no target, or the target directly above or
        /// below, radial falls back to the flat nose.
        /// </summary>
        private void FwPrepareBreakDirection()
        {
            Vector3 forward = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 radial = forward;
            if (target != null && target.Alive)
            {
                Vector3 targetDirection = Vector3.ProjectOnPlane(Center - target.Center, Vector3.up);
                if (targetDirection.sqrMagnitude > 1f) radial = targetDirection.normalized;
            }
            Vector3 side = Vector3.Cross(Vector3.up, radial) * fwSideSign;
            fwBreakHeading = (radial * 0.9f + side * 0.43f + forward * 0.24f).normalized;
            if (fwBreakHeading.sqrMagnitude < 0.01f) fwBreakHeading = forward;
        }
    }
}
