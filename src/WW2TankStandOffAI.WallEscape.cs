/*
 * Gets a tank out of recent wall contact, or a corner, by testing short candidate departures and
 * committing the first one that passes. The candidates are a straight reverse, a sideways no-yaw
 * slide, blended back/away headings and corner routes. Each candidate is checked for ground height
 * at the centre and at hull-corner samples, for any new hull overlap, for friendly tanks and with
 * sphere casts. A passing candidate writes the shared contactRelief* fields (travel, origin,
 * sample, deadline) and calls SetMode(DriveMode.ContactRelief) with a matching duration. Two
 * remembered jammed departures veto similar headings for 18 seconds, and three consecutive
 * failures impose a 5.5 second cooldown before TryBeginContactRelief077 tests exits again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Walks the rear path in equal steps. At each step it compares the ground under the centre
        /// with the starting ground, and the ground at both side samples with the centre. It fails
        /// as soon as any step's hull obstacles include a collider the hull is not already
        /// touching. Already-touching colliders are tolerated because the tank starts in contact.
        /// </summary>
        private bool ShortStagedRearClear150(Vector3 back, float distance)
        {
            if (anchor == null || distance < 0.5f) return false;
            Vector3 forward = Horizontal(anchor.forward);
            if (forward.sqrMagnitude < 0.01f) return false;
            // A heading with dot below -0.04 against the recorded wall-away vector leans into the
            // wall, so it is refused here before any expensive sampling.
            if (Vector3.Dot(back, Horizontal(recentWallAway077)) < -0.04f ||
                FriendlyBlocksRear(back, distance + 0.2f)) return false;
            var currentHull = new HashSet<Collider>();
            var targetHull = new HashSet<Collider>();
            // This baseline set holds what the hull overlaps now; later steps may only keep or
            // lose these colliders, never gain one.
            if (!CollectHullObstacles0931288(anchor.position, forward, currentHull))
                return false;
            float currentGround;
            if (!GroundY(anchor.position, out currentGround, false)) return false;
            // The side samples lie across the facing, not across the travel direction, because the
            // tank reverses without turning and its footprint keeps the current orientation.
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            // Each step is at most 0.55 units, with a minimum of two. Example: distance 2.2 gives
            // ceil(4.0) = 4 steps of 0.55; distance 0.9 gives max(2, 2) = 2 steps of 0.45.
            int steps = Mathf.Max(2, Mathf.CeilToInt(distance / 0.55f));
            for (int step = 1; step <= steps; ++step)
            {
                Vector3 target = anchor.position + back * (distance * step / steps);
                float targetGround;
                if (!GroundY(target, out targetGround, false) ||
                    Mathf.Abs(targetGround - currentGround) > 1.15f * TerrainEase067)
                    return false;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    float cornerGround;
                    // The side samples sit at 0.75 of EffectiveHalfWidth on each side, and they
                    // are compared with the centre of the same step to catch cross slope and edges
                    // under one track.
                    if (!GroundY(target + side * (sign * EffectiveHalfWidth * 0.75f), out cornerGround, false) ||
                        Mathf.Abs(cornerGround - targetGround) > 1.15f * TerrainEase067)
                        return false;
                }
                if (!CollectHullObstacles0931288(target, forward, targetHull)) return false;
                foreach (Collider collider in targetHull)
                {
                    // The first new collider is logged through NoteHullReject150 with this stage
                    // label, and the check fails.
                    if (!currentHull.Contains(collider))
                    {
                        NoteHullReject150("SHORT REAR STAGE", collider);
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Only runs while the tank is still near where it last touched a wall: within 5 seconds
        /// and 1.25 flat units of that position. The normal call tests a full 2.8 unit reverse and
        /// then shorter stages. A retry call (contactMemoryRetry167 true) applies only to a rear
        /// heading the jam or deadlock memory already holds. It then also needs a measured stall
        /// and the retry timer to have expired.
        /// </summary>
        private bool TryStagedStraightBack0931288(bool contactMemoryRetry167 = false)
        {
            if (anchor == null || body == null ||
                Time.time - recentWallTime077 >= 5f ||
                FlatDistance(anchor.position, recentWallTankPosition0931288) > 1.25f)
            {
                stagedBackoutStatus0931288 = "no stationary recent wall contact";
                return false;
            }
            Vector3 forward = Horizontal(anchor.forward);
            if (forward.sqrMagnitude < 0.01f) return false;
            Vector3 back = -forward;
            if (StalledHere242(back)) return false;
            // V167 retained memory of verified blind departures. The same
            // straight-back stage that V88 proved from the hull footprint may be
            // revalidated only after a real Rigidbody-measured stall; old relief
            // directions and wall bearings cannot form or replace this proof.
            bool lacksStraightRearProof = RecentlyJammedDeparture093(back);
            // Either memory source (recent jam or repeated deadlock departure) marks the straight
            // rear as needing fresh proof.
            if (!lacksStraightRearProof && DeadlockDepartureRepeated0939(back)) lacksStraightRearProof = true;
            if (lacksStraightRearProof)
            {
                Vector3 velocity = body != null ? body.velocity : Vector3.zero;
                // Counts as a stall when horizontal speed is under 0.55.
                bool measuredStall = body != null &&
                    new Vector2(velocity.x, velocity.z).magnitude < 0.55f;
                // A remembered heading is accepted only on a retry call, during a measured stall
                // and after nextVerifiedContactBackout167. Any other combination leaves the status
                // saying the recheck is pending.
                if (!contactMemoryRetry167 || !measuredStall ||
                    Time.time < nextVerifiedContactBackout167)
                {
                    stagedBackoutStatus0931288 =
                        "remembered rear attempt: awaiting verified contact recheck";
                    return false;
                }
            }
            else if (contactMemoryRetry167) return false;
            // The full 2.8 depth requires the friendly lane to be clear to 3 units,
            // ContactDepartureClear077 over 2.85 and StraightBackDoesNotAddCollision0931288. Retry
            // calls skip this and go straight to the short stages.
            bool firstFitsTurret = !contactMemoryRetry167 && !FriendlyBlocksRear(back, 3f) &&
                ContactDepartureClear077(back, 2.85f) &&
                StraightBackDoesNotAddCollision0931288(back);
            float approvedDepth = firstFitsTurret ? 2.8f : 0f;
            if (approvedDepth < 0.1f)
            {
                // Depths are tried in array order and the first one ShortStagedRearClear150
                // accepts is used.
                float[] shortenedSupportedDepths = { 2.2f, TankHalfWidth, 0.9f };
                foreach (float candidate in shortenedSupportedDepths)
                {
                    if (ShortStagedRearClear150(back, candidate))
                    {
                        approvedDepth = candidate;
                        break;
                    }
                }
            }
            if (approvedDepth < 0.1f)
            {
                stagedBackoutStatus0931288 = "no new-collision rear stage fits";
                rearStageState150 = "rear blocked (see F10 rejecting collider)";
                return false;
            }
            if (contactMemoryRetry167)
            {
                // A successful retry blocks another retry for 6 seconds.
                nextVerifiedContactBackout167 = Time.time + 6f;
                NavEvent("v167 real-contact deadlock: short reverse revalidated after failed-route memory");
            }
            ClearContactStage262("replaced by straight stage");
            stagedRearApproved150 = approvedDepth;
            noYawContactSlide173 = false;
            // Example status: "verified straight rear 2.2 units" for a normal call that fell back
            // to the 2.2 stage.
            rearStageState150 = (contactMemoryRetry167 ? "v167 contact memory recheck " : "verified straight rear ") +
                approvedDepth.ToString("F1") + " units";
            contactReliefTravel077 = back;
            contactReliefOrigin077 = anchor.position;
            // The relief deadline and the SetMode duration below are both 4.3 seconds; these two
            // values need to change together.
            contactReliefUntil077 = Time.time + 4.3f;
            contactReliefSampleAt077 = Time.time;
            contactReliefSample077 = anchor.position;
            contactExtension0931 = false;
            contactReliefAttempts077++;
            contactReliefStatus077 = "v88 straight back at " + recentWallName077;
            stagedBackoutStatus0931288 = "ACTIVE no-yaw contact backout";
            desiredDirection = back;
            forwardBlocked = false;
            // forwardBlocked was cleared just before and desiredDirection now points straight
            // back, so the relief mode starts reversing along the facing axis with no yaw.
            SetMode(DriveMode.ContactRelief, 4.3f);
            NavEvent("v88: straight-back wall separation before any hull yaw");
            return true;
        }
        /// <summary>
        /// thisSidewaysSlide is true when a committed no-yaw slide is still in ContactRelief within
        /// 0.15 seconds of its deadline, and the asked heading is within about 11.5 degrees of the
        /// committed travel (dot above 0.98). Such a re-check may use lengths down to 0.1 and
        /// ignores the 3 second wall-contact window. The heading must point at least roughly
        /// outward (dot 0.7 or more with the away vector). It must also be at least about 35
        /// degrees off the hull axis (absolute dot 0.82 or less), which leaves pure forward/back
        /// moves to the other routines.
        /// </summary>
        private bool CheckedNoYawContactSlide173(Vector3 heading, float length)
        {
            // Once the checked contact slide is committed, its
            // proven outward heading becomes that slide's existing evidence.
            bool thisSidewaysSlide = noYawContactSlide173 &&
                mode == DriveMode.ContactRelief &&
                Time.time <= contactReliefUntil077 + 0.15f &&
                contactReliefTravel077.sqrMagnitude > 0.01f &&
                heading.sqrMagnitude > 0.01f &&
                Vector3.Dot(Horizontal(heading).normalized,
                    Horizontal(contactReliefTravel077).normalized) > 0.98f;
            if (anchor == null || length < (thisSidewaysSlide ? 0.1f : 0.5f) ||
                ((Time.time - recentWallTime077) > 3f && !thisSidewaysSlide) ||
                heading.sqrMagnitude < 0.01f) return false;
            Vector3 awayFromWall = Horizontal(recentWallAway077).normalized;
            Vector3 facing = Horizontal(anchor.forward).normalized;
            if (awayFromWall.sqrMagnitude < 0.01f || facing.sqrMagnitude < 0.01f ||
                Vector3.Dot(heading, awayFromWall) < 0.7f ||
                Mathf.Abs(Vector3.Dot(heading, facing)) > 0.82f ||
                FriendlyInLane(heading, length + 2.5f, 0.65f) != null ||
                !ContactDepartureClear077(heading, length)) return false;
            // The hull-obstacle subset test mirrors ShortStagedRearClear150, but uses steps of at
            // most 0.45. The footprint is posed along the unchanged facing because the slide is
            // made without turning.
            var currentHull = new HashSet<Collider>();
            var targetHull = new HashSet<Collider>();
            if (!CollectHullObstacles0931288(anchor.position, facing, currentHull))
                return false;
            float currentGround;
            if (!GroundY(anchor.position, out currentGround, false)) return false;
            Vector3 cornerSide = Vector3.Cross(Vector3.up, facing).normalized;
            // Example: length 2.3 gives ceil(5.11) = 6 steps of about 0.38; length 0.9 gives 2
            // steps of 0.45.
            int steps = Mathf.Max(2, Mathf.CeilToInt(length / 0.45f));
            for (int step = 1; step <= steps; ++step)
            {
                Vector3 target = anchor.position + heading * (length * step / steps);
                float targetGround;
                if (!GroundY(target, out targetGround, false) ||
                    Mathf.Abs(targetGround - currentGround) > 1.15f * TerrainEase067)
                    return false;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    float cornerGround;
                    if (!GroundY(target + cornerSide * sign *
                            EffectiveHalfWidth * 0.75f, out cornerGround, false) ||
                        Mathf.Abs(cornerGround - targetGround) > 1.15f * TerrainEase067)
                        return false;
                }
                if (!CollectHullObstacles0931288(target, facing, targetHull))
                    return false;
                foreach (Collider collider in targetHull)
                    if (!currentHull.Contains(collider))
                    {
                        // The label distinguishes slide rejections from rear-stage ones in the
                        // logged hull reject.
                        NoteHullReject150("V173 NO-YAW SLIDE", collider);
                        return false;
                    }
            }
            return true;
        }
        /// <summary>
        /// Tries a short sideways move away from a wall the tank is pinned against, keeping the
        /// current hull yaw. Candidates are the outward vector and that vector rotated by plus and
        /// minus 18 degrees, each at depths 2.3, TankHalfWidth and 0.9. Headings are tried in order
        /// and depths within each heading, and the first pair CheckedNoYawContactSlide173 accepts
        /// is committed. A full miss waits 1.2 seconds before trying again; a success waits 3.6
        /// seconds.
        /// </summary>
        private bool TryNoYawContactSlide173()
        {
            // While waiting for a path inside the planner window, and not already recovering, the
            // slide does not start.
            if (!recoveryActive && mode == DriveMode.WaitPath &&
                Time.time < plannerWindowUntil242) return false;
            if (anchor == null || body == null ||
                Time.time < nextNoYawContactSlide173 ||
                Time.time - recentWallTime077 > 2.5f ||
                new Vector2(body.velocity.x, body.velocity.z).magnitude > 0.85f)
                return false;
            Vector3 outward = Horizontal(recentWallAway077).normalized;
            if (outward.sqrMagnitude < 0.01f) return false;
            Vector3[] lateralChoices =
            {
                outward,
                Horizontal(Quaternion.AngleAxis(18f, Vector3.up) * outward),
                Horizontal(Quaternion.AngleAxis(-18f, Vector3.up) * outward)
            };
            float[] depthChoices = { 2.3f, TankHalfWidth, 0.9f };
            foreach (Vector3 heading in lateralChoices)
            {
                if (StalledHere242(heading) || RecentlyJammedDeparture093(heading))
                    continue;
                foreach (float depth in depthChoices)
                {
                    if (CheckedNoYawContactSlide173(heading, depth))
                    {
                        ClearContactStage262("replaced by contact slide");
                        // The recovery start time is stamped only when recovery begins here, so an
                        // ongoing recovery keeps its original start.
                        if (!recoveryActive) recoveryBeganAt0931235 = Time.time;
                        recoveryActive = true;
                        noYawContactSlide173 = true;
                        nextNoYawContactSlide173 = Time.time + 3.6f;
                        nextNoYawContactProbe173 = Time.time + 0.2f;
                        stagedRearApproved150 = depth;
                        contactReliefTravel077 = heading;
                        contactReliefOrigin077 = anchor.position;
                        contactReliefSample077 = anchor.position;
                        contactReliefSampleAt077 = Time.time;
                        // The relief deadline (3.1 s) matches the SetMode duration below. The 3.6
                        // s cooldown set above outlasts both.
                        contactReliefUntil077 = Time.time + 3.1f;
                        contactExtension0931 = false;
                        desiredDirection = heading;
                        forwardBlocked = false;
                        contactReliefAttempts077++;
                        contactReliefStatus077 = "v173 verified outward no-yaw slide " +
                            depth.ToString("F1") + "u";
                        rearStageState150 = contactReliefStatus077;
                        // Pending waypoints are dropped so route following does not override the
                        // slide heading during relief.
                        waypoints.Clear();
                        waypointIndex = 0;
                        SetMode(DriveMode.ContactRelief, 3.1f);
                        NavEvent("v173 pinned wall: checked short outward separation WITHOUT hull turn");
                        if (MelsavelDiagnostics.Verbose)
                            Debug.Log("[MelsavelNav252] " + Kind + " #" + GetInstanceID() +
                                " checked contact stage length=" + depth.ToString("F2") +
                                " origin=" + contactReliefOrigin077);
                        return true;
                    }
                }
            }
            nextNoYawContactSlide173 = Time.time + 1.2f;
            return false;
        }
        /// <summary>
        /// Checks a departure heading, capped at 2.85 units, in two parts. First it samples ground
        /// at the thirds of the path, with side samples at 0.78 of EffectiveHalfWidth across the
        /// heading. Then it sweeps a 0.42 radius sphere at 0.95 height, starting a little way along
        /// the heading.
        /// </summary>
        private bool ContactDepartureClear077(Vector3 heading, float length = 2.85f)
        {
            if (anchor == null || heading.sqrMagnitude < 0.01f || length <= 0f) return false;
            length = Mathf.Min(length, 2.85f);
            // The friendly lane is checked out to 2.5 beyond the departure, but never past 4.2; at
            // the 2.85 cap that gives 4.2.
            if (FriendlyInLane(heading, Mathf.Min(4.2f, length + 2.5f), 0.65f) != null) return false;
            float baseGround;
            if (!GroundY(anchor.position, out baseGround, false)) return false;
            Vector3 side = Vector3.Cross(Vector3.up, heading).normalized;
            for (int step = 1; step <= 3; ++step)
            {
                Vector3 target = anchor.position + heading * (length * step / 3f);
                float targetGround;
                if (!GroundY(target, out targetGround, false) ||
                    Mathf.Abs(targetGround - baseGround) > 1.15f * TerrainEase067)
                    return false;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    float cornerGround;
                    if (!GroundY(target + side * (sign * EffectiveHalfWidth * 0.78f), out cornerGround, false) ||
                        Mathf.Abs(cornerGround - targetGround) > 1.15f * TerrainEase067)
                        return false;
                }
            }

            // Example at length 2.85: after = min(0.65, 0.66) = 0.65 and sweep = min(1.75, 1.78) =
            // 1.75. At length 0.9: after = 0.207 and sweep = 0.273. Below about 1.07 the sweep
            // comes out at zero, so only the ground checks apply.
            float after = Mathf.Min(0.65f, length * 0.23f);
            float sweep = Mathf.Min(1.75f, Mathf.Max(0f, length - after - 0.42f));
            Vector3 origin = anchor.position + Vector3.up * 0.95f + heading * after;
            int hitCount = sweep > 0.001f ? Physics.SphereCastNonAlloc(origin,
                0.42f, heading, rayHits, sweep, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) : 0;
            // A full hit buffer may have dropped hits, so the cast result is not trusted and the
            // heading is refused.
            if (hitCount >= rayHits.Length) return false;
            for (int i = 0; i < hitCount; ++i)
            {
                RaycastHit hit = rayHits[i];
                if (IgnoreNavCollider329(hit.collider)) continue;
                if (IsPushableBody(hit.collider)) continue;
                // Hits on nav-ignored colliders, on pushable bodies and on floor-like surfaces
                // (normal y above 0.65) do not block the departure.
                if (hit.normal.y > 0.65f) continue;
                // A surface whose normal faces against the heading with dot below -0.28 is
                // something the tank would drive into.
                if (Vector3.Dot(hit.normal, heading) < -0.28f) return false;
            }
            return true;
        }
        /// <summary>
        /// Treats a direction as jammed when either memory slot matches it. A slot matches when it
        /// is under 18 seconds old, its origin is within TankHalfWidth flat distance and the
        /// direction is within about 35 degrees (dot above 0.82). A missing anchor or a near-zero
        /// direction also counts as jammed, so callers skip it.
        /// </summary>
        private bool RecentlyJammedDeparture093(Vector3 direction)
        {
            if (anchor == null || direction.sqrMagnitude < 0.01f) return true;
            Vector3 flat = Horizontal(direction);
            if (Time.time - lastJammedDepartureAt093 < 18f &&
                FlatDistance(anchor.position, lastJammedOrigin252) < TankHalfWidth &&
                Vector3.Dot(flat, lastJammedDeparture093) > 0.82f)
                return true;
            if (Time.time - previousJammedDepartureAt093 < 18f &&
                FlatDistance(anchor.position, previousJammedOrigin252) < TankHalfWidth &&
                Vector3.Dot(flat, previousJammedDeparture093) > 0.82f)
                return true;
            return false;
        }
        /// <summary>
        /// Needs a non-null anchor. It pushes the last jam into the previous slot and records the
        /// current position and relief travel as the newest jam, so at most two are remembered.
        /// </summary>
        private void MarkJammedDeparture093()
        {
            previousJammedDeparture093 = lastJammedDeparture093;
            previousJammedDepartureAt093 = lastJammedDepartureAt093;
            previousJammedOrigin252 = lastJammedOrigin252;
            lastJammedOrigin252 = anchor.position;
            lastJammedDeparture093 = Horizontal(contactReliefTravel077);
            lastJammedDepartureAt093 = Time.time;
            // The failure count stops at 3. Reaching it sets a 5.5 second wait that
            // TryBeginContactRelief077 honours before resetting the count.
            consecutiveContactFailures093 = Mathf.Min(3,
                consecutiveContactFailures093 + 1);
            if (consecutiveContactFailures093 >= 3)
            {
                contactRetryReadyAt0931228 = Time.time + 5.5f;
                contactReliefStatus077 = "3 failed exits; checking again after cooldown";
            }
        }
        private bool TryBeginContactRelief077()
        {
            // A tank already recovering outside ContactRelief first gets the no-yaw slide, and
            // this returns at once if the slide commits.
            if (recoveryActive && mode != DriveMode.ContactRelief &&
                TryNoYawContactSlide173()) return true;
            // By operator precedence this refuses when the away vector is near zero. It also
            // refuses when the wall contact is over 3 seconds old, unless the tank is already in
            // ContactRelief recovery and the contact is under 12 seconds old.
            if (!(recoveryActive && mode == DriveMode.ContactRelief &&
                    Time.time - recentWallTime077 < 12f) &&
                Time.time - recentWallTime077 > 3f ||
                recentWallAway077.sqrMagnitude < 0.01f) return false;
            if (consecutiveContactFailures093 >= 3)
            {
                if (Time.time < contactRetryReadyAt0931228) return false;
                consecutiveContactFailures093 = 0;
                contactReliefStatus077 = "cooldown ended; testing a new exit";
            }
            Vector3 back = -Horizontal(anchor.forward);
            Vector3 away = recentWallAway077;
            Vector3 around = Vector3.Cross(Vector3.up, away).normalized;
            // Seven candidate directions run from mostly backward through outward with either turn
            // preference to forward-and-out. Each is normalized after blending.
            Vector3[] choices = {
                Horizontal(back + away * 0.3f),
                back, Horizontal(back + away * 0.7f),
                Horizontal(away + around * turnPreference * 0.65f),
                Horizontal(away - around * turnPreference * 0.65f), away,
                Horizontal(-back + away * 0.5f) };
            // Odd attempt counts start one entry later. Example: attempt 3 gives offset 1, so the
            // order begins at plain back and wraps round to back plus 0.3 away last.
            int firstChoiceOffset = contactReliefAttempts077 % 2;
            for (int pass = 0; pass < 2; ++pass)
            {
                for (int ci = 0; ci < choices.Length; ++ci)
                {
                    Vector3 candidate = Horizontal(choices[(ci + firstChoiceOffset) %
                        choices.Length]).normalized;
                    if (candidate.sqrMagnitude < 0.01f || RecentlyJammedDeparture093(candidate)) continue;
                    if (StalledHere242(candidate)) continue;
                    if (!ContactDepartureClear077(candidate, 2.85f)) continue;
                    Vector3 facing = Horizontal(anchor.forward);
                    // When the candidate points behind the facing, the tank reverses into it and
                    // the hull keeps facing the opposite way. entryHeading is that hull
                    // orientation, and it needs a yaw-sweep check only when it differs from the
                    // current facing by more than 8 degrees.
                    bool contactBacking = Vector3.Dot(facing, candidate) < 0f;
                    Vector3 entryHeading = contactBacking ? -candidate : candidate;
                    if (Vector3.Angle(facing, entryHeading) > 8f &&
                        !PreWallYawSweepClear0931238(facing, entryHeading)) continue;
                    bool frontFits = LeadingFaceClear68(anchor.position, entryHeading, 3.1f,
                        contactBacking, false);
                    bool hullClear = HullPoseClear(anchor.position + candidate * 3.1f, entryHeading);
                    if (!frontFits)
                    {
                        // A candidate whose leading face does not fit still passes as a proximity
                        // exit if the wall touch is under 2.5 seconds old, the candidate points
                        // outward (dot above 0.2) and the hull pose 3.1 units along is clear.
                        bool proximityExit = UnityEngine.Time.time - recentWallTime077 < 2.5f &&
                            Vector3.Dot(candidate,
                                Horizontal(recentWallAway077)) > 0.2f &&
                            hullClear;
                        if (!proximityExit)
                        {
                            continue;
                        }
                        contactReliefStatus077 = "existing side contact: outward verified exit";
                    }
                    // Pass 0 takes only hull-clear candidates and pass 1 only the rest, so any
                    // hull-clear choice beats a sliding one regardless of list order. Proximity
                    // exits need hullClear, so they can only win in pass 0.
                    if (pass == 0 && !hullClear) continue;
                    if (pass == 1 && hullClear) continue;
                    ClearContactStage262("replaced by contact stage");
                    contactReliefTravel077 = candidate;
                    noYawContactSlide173 = false;
                    stagedRearApproved150 = 0f;
                    contactReliefOrigin077 = anchor.position;
                    contactReliefUntil077 = Time.time + 3.4f;
                    contactReliefSampleAt077 = Time.time;
                    contactReliefSample077 = anchor.position;
                    contactExtension0931 = false;
                    contactReliefAttempts077++;
                    // Example status: "sliding " followed by the wall name, " try " and the
                    // attempt count.
                    contactReliefStatus077 = (hullClear ? "hull-clear " :
                        "sliding ") + recentWallName077 +
                        " try " + contactReliefAttempts077;
                    desiredDirection = candidate;
                    forwardBlocked = false;
                    SetMode(DriveMode.ContactRelief, 3.4f);
                    NavEvent("Contact escape: " + recentWallName077 + " (attempt " +
                        contactReliefAttempts077 + ")");
                    return true;
                }
            }
            contactReliefStatus077 = "no safe nearby departure";
            // The rejection text lists the filters every candidate went through.
            RecoveryRejected0931235("CONTACT EXIT",
                "all tested departures rejected by recent-failure memory, terrain, nearby friend or exit clearance");
            NavEvent("Contact escape rejected: no verified safe local departure");
            return false;
        }
        /// <summary>
        /// Caches the yaw-sweep result for up to 0.18 seconds. It probes again early if the tank
        /// moved more than 0.2 flat units, or if the bearing or facing changed by more than 4
        /// degrees since the cached probe. The sweep margin here is 0.13.
        /// </summary>
        private bool CombatPivotClear251(Vector3 bearing)
        {
            Vector3 forward = Horizontal(anchor.forward);
            if (Time.time >= pivotProbeUntil251 ||
                FlatDistance(anchor.position, pivotProbeAt251) > 0.2f ||
                Vector3.Angle(bearing, pivotProbeBearing251) > 4f ||
                Vector3.Angle(forward, pivotProbeFacing251) > 4f)
            {
                pivotProbeClear251 = PlannedYawSweepWithMargin0931282(
                    anchor.position, forward, bearing, 0.13f);
                pivotProbeAt251 = anchor.position;
                pivotProbeBearing251 = bearing;
                pivotProbeFacing251 = forward;
                pivotProbeUntil251 = Time.time + 0.18f;
            }
            return pivotProbeClear251;
        }
        /// <summary>
        /// True while any of the recovery, pre-wall backing, pre-wall turning or turn-stage flags
        /// is set.
        /// </summary>
        private bool NavigationOwnsHull251()
        {
            return recoveryActive || preWallBacking0931239 || preWallTurning0931238 ||
                turnStageActive0931300;
        }
        /// <summary>
        /// heading is the travel direction of the stage. A stage whose travel leans into a wall
        /// touched less than 2 seconds ago (dot below -0.15 against the away vector) is refused.
        /// Otherwise SafeReverse gets the opposite of the travel direction, the length and whether
        /// the stage drives forward.
        /// </summary>
        private bool StageLane242(Vector3 facing, bool backing, float length)
        {
            Vector3 heading = backing ? -facing : facing;
            bool contactBacking = Time.time - recentWallTime077 < 2f &&
                Vector3.Dot(heading, Horizontal(recentWallAway077)) < -0.15f;
            if (contactBacking) return false;
            return SafeReverse(-heading, length, false, !backing);
        }
        /// <summary>
        /// Replaces the point's height with GroundY's ground height and reports false when no
        /// ground is found. Callers pass copies, so only their local point is changed.
        /// </summary>
        private bool GroundRoutePoint244(ref Vector3 point)
        {
            float ground;
            if (!GroundY(point, out ground, true)) return false;
            point.y = ground;
            return true;
        }
        private bool CornerLeg242(Vector3 from, Vector3 facing, Vector3 goal)
        {
            return GroundRoutePoint244(ref from) &&
                GroundRoutePoint244(ref goal) &&
                GroundedCornerLeg244(from, facing, goal);
        }
        /// <summary>
        /// The checks run in order and stop at the first failure: a non-trivial flat displacement,
        /// no blocked-return crossing, no repeated failed route, then terrain, corridor, hull link
        /// and departure clearance with a 0.3 margin.
        /// </summary>
        private bool GroundedCornerLeg244(Vector3 from, Vector3 facing, Vector3 goal)
        {
            Vector3 displacement = Horizontal(goal - from);
            return displacement.sqrMagnitude > 0.01f &&
                !CrossesBlockedReturn243(from, goal) &&
                !RepeatedFailedRoute0931(goal, displacement) &&
                TerrainLinkSafe(from, goal) &&
                CorridorClear(from, goal, true) &&
                HullLinkClear(from, goal) &&
                DepartureClear228(from, facing, goal, 0.3f);
        }
        /// <summary>
        /// Probes at most once per frame and once per 2.5 seconds, and only with a live enemy
        /// target and advanced navigation on. A turn-in-place side run found by TrySideHeading310
        /// wins outright. Otherwise the tank tries a straight stage backward (pass 0) and then
        /// forward (pass 1). From each stage point it picks an onward exit waypoint scored by
        /// distance to the enemy plus penalties.
        /// </summary>
        private bool TryCornerRoute242()
        {
            if (!AdvancedNavigationEnabled || holdingForShot ||
                !hasTarget || enemy == null || Time.time < nextCornerProbe242 ||
                cornerProbeFrame242 == Time.frameCount) return false;
            cornerProbeFrame242 = Time.frameCount;
            nextCornerProbe242 = Time.time + 2.5f;
            Vector3 facing = Horizontal(anchor.forward);
            if (facing.sqrMagnitude < 0.01f) return false;
            // Hull length is clamped to 3.5..8. Example: front 2.5 and rear 2 give 4.5; a sum of
            // 10 gives 8.
            float hull = Mathf.Clamp(HullFront68 + HullRear68, 3.5f, 8f);
            Vector3 sideHeading;
            if (TrySideHeading310(facing, hull, out sideHeading))
            {
                CancelGlobalRoute121(true);
                waypoints.Clear();
                waypointIndex = 0;
                tacticalWaypointActive0931217 = false;
                contactReliefTravel077 = facing;
                recoveryActive = true;
                escapingWall = forwardBlocked = false;
                // The relief mode gets zero duration here; BeginCornerRun310 sets its own 16
                // second deadline.
                SetMode(DriveMode.ContactRelief, 0f);
                BeginCornerRun310(sideHeading, hull);
                return true;
            }
            for (int pass = 0; pass < 2; ++pass)
            {
                bool backing = pass == 0;
                Vector3 heading = backing ? -facing : facing;
                // Uses stageScales242[1], so that array needs at least two entries.
                if (backing) AskAllyForRearSpace243(heading, hull * stageScales242[1]);
                if (StalledHere242(heading) || RecentlyJammedDeparture093(heading) ||
                    WouldDriveIntoRange230(heading, true)) continue;
                // A forced rear return applies after a failed grid attempt that found no seed
                // exits, while its window is open and the tank is still within TankHalfWidth of
                // where it started.
                bool forcedRearReturn = gridSeedExits243 == 0 && Time.time < failedGridUntil242 &&
                    FlatDistance(anchor.position, failedGridStart242) < TankHalfWidth;
                bool verifiedContactBackout = backing &&
                    (forcedRearReturn || Time.time - recentWallTime077 < 6f &&
                        FlatDistance(anchor.position, recentWallTankPosition0931288) < 2.5f);
                // A verified contact backout uses the fixed cornerBackoutLengths299 list instead
                // of hull-scaled stages.
                int stageCount = verifiedContactBackout ? cornerBackoutLengths299.Length : stageScales242.Length;
                for (int s = 0; s < stageCount; ++s)
                {
                    float length = verifiedContactBackout ?
                        cornerBackoutLengths299[s] : hull * stageScales242[s];
                    bool contactBack = false;
                    if (!StageLane242(facing, backing, length))
                    {
                        // An unsafe stage lane stops the remaining lengths for this direction,
                        // unless a contact backout's straight rear lane verifies it instead.
                        // Ground, hull-pose and footprint failures below skip only the current
                        // length.
                        if (!verifiedContactBackout ||
                            !VerifiedStraightRearLane192(heading, length, false)) break;
                        contactBack = true;
                    }
                    Vector3 stage = anchor.position + heading * length;
                    float g;
                    if (!GroundY(stage, out g, true)) continue;
                    stage.y = g;
                    if (!HullPoseClear(stage, facing)) continue;
                    Vector3 samplePoint;
                    // The track footprint is sampled only when terrain is not known.
                    if (!terrainKnown && !TrackFootprintSupported299(
                            stage, facing, g, out samplePoint, 0f)) continue;
                    float best = float.PositiveInfinity; Vector3 exit = Vector3.zero;
                    foreach (float delta in cornerAngles242)
                    {
                        Vector3 h = Quaternion.AngleAxis(delta, Vector3.up) * facing;
                        if (StalledAt329(stage, h)) continue;
                        // Exit goals sit at least 6 units from the stage; g is reused for the
                        // goal's ground height.
                        Vector3 goal = stage + h * Mathf.Max(6f, hull);
                        if (!GroundY(goal, out g, false)) continue;
                        goal.y = g;
                        float score = FlatDistance(goal, enemy.position) +
                            FailurePenalty(goal, h) + FriendlyNodePenalty(goal);
                        // The costly leg check runs only for a goal whose base score already beats
                        // the best. Wall cost is added afterwards, so a checked leg can still
                        // lose.
                        if (score >= best || !CornerLeg242(stage, facing, goal)) continue;
                        float wallCost = WallProximityCost233(FlatDistance(stage, goal),
                            HasWallRoom233(stage, goal));
                        score += wallCost;
                        if (score >= best) continue;
                        best = score; exit = goal;
                    }
                    if (float.IsPositiveInfinity(best)) continue;
                    CancelGlobalRoute121(true);
                    waypoints.Clear(); waypointIndex = 0;
                    tacticalWaypointActive0931217 = false;
                    contactReliefTravel077 = desiredDirection = heading;
                    contactReliefSample077 = contactReliefOrigin077 = anchor.position;
                    contactReliefSampleAt077 = Time.time;
                    // Example: length 4 gives 4 / 1.5 + 1.2 = 3.87 seconds of relief, and SetMode
                    // gets the same remaining time.
                    contactReliefUntil077 = Time.time + length / 1.5f + 1.2f;
                    stagedRearApproved150 = length;
                    noYawContactSlide173 = false;
                    contactExtension0931 = false;
                    verifiedDeadlockExitActive192 = false;
                    recoveryActive = true;
                    escapingWall = forwardBlocked = false;
                    SetMode(DriveMode.ContactRelief, contactReliefUntil077 -
                        Time.time);
                    contactRoute242 = true;
                    cornerContactBackout299 = contactBack;
                    cornerExit242 = exit;
                    cornerStageFacing309 = facing;
                    cornerExitActive309 = cornerExitLaneClear309 = false;
                    nextStageCheck242 = Time.time + 0.2f;
                    Debug.Log("[MelsavelNav299] " + Kind + " #" + GetInstanceID() +
                        " checked corner route: " +
                        (contactBack ? "contact backout " : backing ? "back " : "forward ") +
                        length.ToString("F1") + " then waypoint " + exit);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// end is computed before grounding, so the blocked-return test uses the ungrounded points,
        /// while the later checks use the grounded copies.
        /// </summary>
        private bool StraightCornerLane310(Vector3 from, Vector3 heading, float length)
        {
            Vector3 end = from + heading * length;
            return !CrossesBlockedReturn243(from, end) &&
                GroundRoutePoint244(ref from) && GroundRoutePoint244(ref end) &&
                HullPoseClear(from, heading) && TerrainLinkSafe(from, end) &&
                CorridorClear(from, end, false) && HullLinkClear(from, end) &&
                FriendlyInLane(heading, length + ProbeRadius, 0.65f) == null;
        }
        /// <summary>
        /// The yaw sweep uses a 0.2 margin. The hull turns about the local pivot HullPivotLocal180,
        /// which stays fixed in world space, so the anchor moves by the pivot offset rotated at the
        /// old facing minus that offset rotated at the new heading. The straight lane is checked
        /// from that shifted start.
        /// </summary>
        private bool CornerTurnAndLane310(Vector3 facing, Vector3 heading, float length)
        {
            if (!PlannedYawSweepWithMargin0931282(
                    anchor.position, facing, heading, 0.2f)) return false;
            Vector3 axis = HullPivotLocal180();
            Vector3 weightedCorner = anchor.position + Quaternion.LookRotation(facing,
                Vector3.up) * axis - Quaternion.LookRotation(heading,
                Vector3.up) * axis;
            return StraightCornerLane310(weightedCorner, heading, length);
        }
        /// <summary>
        /// Scans cornerAngles242 for goals at least 5 units away that are not stalled, repeatedly
        /// failed or recently jammed. Each score adds 0.018 per degree of turn; for example, 90
        /// degrees adds 1.62. The turn-and-lane check runs only for a heading that would improve
        /// the best score. A zero result means nothing passed.
        /// </summary>
        private bool TrySideHeading310(Vector3 facing, float hull, out Vector3 selected)
        {
            selected = Vector3.zero;
            float best = float.PositiveInfinity;
            foreach (float delta in cornerAngles242)
            {
                Vector3 h = Quaternion.AngleAxis(delta, Vector3.up) * facing;
                Vector3 goal = anchor.position + h * Mathf.Max(5f, hull);
                if (StalledHere242(h) || RepeatedFailedRoute0931(goal, h) ||
                    RecentlyJammedDeparture093(h)) continue;
                float score = FlatDistance(goal, enemy.position) + FailurePenalty(goal, h) +
                    FriendlyNodePenalty(goal) + Mathf.Abs(delta) * 0.018f;
                if (score >= best ||
                    !CornerTurnAndLane310(facing, h, Mathf.Max(5f, hull))) continue;
                selected = h; best = score;
            }
            return selected.sqrMagnitude > 0.01f;
        }
        /// <summary>
        /// Sets up a corner run on the locked heading with its pivot marked clear. The side
        /// clearance is max(3.3, 0.7 × hull), which is 3.3 for hull 3.5 and 5.6 for hull 8.
        /// </summary>
        private void BeginCornerRun310(Vector3 heading, float hull)
        {
            cornerExitActive309 = cornerPivotClear310 = true;
            cornerReturning310 = cornerExitLaneClear309 = false;
            noYawContactSlide173 = contactExtension0931 = verifiedDeadlockExitActive192 = false;
            cornerExitFacing309 = heading;
            cornerBestYaw329 = Vector3.Angle(Horizontal(anchor.forward), heading);
            cornerSideClearance310 = Mathf.Max(3.3f, hull * 0.7f);
            cornerRunOrigin310 = anchor.position;
            cornerExitBestDistance309 = 0f;
            cornerExitProgressAt309 = Time.time;
            cornerExitDeadline309 = Time.time + 16f;
            // The stage check is due at once, so the next check handles the run immediately; the
            // whole run has 16 seconds before its deadline.
            nextStageCheck242 = Time.time;
            Debug.Log("[MelsavelNav310] " + Kind + " #" + GetInstanceID() +
                " locked escape heading " + heading.ToString("F2") +
                "; checking forward lane after " + cornerSideClearance310.ToString("F1") + "u");
        }

    }
}
