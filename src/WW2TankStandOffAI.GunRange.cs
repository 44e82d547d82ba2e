/*
 * Decides whether the tank's hull can stand on or travel between points, and whether its main gun
 * has a usable lane to a target. Footprint, wall-room and terrain-link checks probe the ground
 * with GroundY and the scene with the shared clearanceHits and rayHits buffers. Sight and muzzle
 * checks ignore the tank's own colliders, loose bodies and the enemy. The range-hold methods pick
 * a target, measure the real muzzle-to-aim distance and find static blockers. Timers stored in
 * fields throttle these probes, delay the release of a blocked state and, for the Panzer II, turn
 * a long park into a short mobile interval.
 */
using Landfall.TABS;
using UnityEngine;
using HarmonyLib;
using Unity.Entities;

namespace VallaTec {
public partial class WW2TankStandOffAI : MonoBehaviour {
    /// <summary>
    /// Tests two cross-sections of the track, at the rear (-rf) and the front (bf), each at 85% of
    /// the padded hull extent. Each section fails if its two sides differ by more than
    /// 1.64*TerrainEase067 or if the grade check fails. The rear group's height is kept in bow. The
    /// front pass interpolates the height under the centre and builds the pitched heading. Example:
    /// rf=2, bf=3, rear y=0, front y=1 gives length 5 and t=0.4, so the centre height is 0.4. The
    /// pitched heading is heading*5 + up*1, normalized. On failure pitchHeading stays the flat
    /// heading.
    /// </summary>
    bool TrackFootprintSupported299(Vector3 at, Vector3 heading, float ground, out Vector3 pitchHeading, float extraClearance = 0f) {
        pitchHeading = heading;
        // The probe origin is pinned to the supplied ground height, so both sections are measured
        // against the same reference.
        at.y = ground; float front = HullFront68 + 0.13f + extraClearance, rear = HullRear68 + 0.13f + extraClearance;
        Vector3 side = Vector3.Cross(Vector3.up, heading).normalized;
        float bow = 0f; float bf = front * 0.85f, rf = rear * 0.85f;
        for (int i = 0; i < 2; i++) {
            float fwd = i == 0 ? -rf : bf;
            Vector3 point = at + heading * fwd;
            // Side probes sit at 82% of the padded half width, inside the track edge.
            float hw = (EffectiveHalfWidth + extraClearance) * 0.82f;
            float left, right;
            if (!GroundY(point - side * hw, out left, false) || !GroundY(point + side * hw, out right, false)
                || Mathf.Abs(left - right) > 1.64f * TerrainEase067) { return false; }
            float groupY = (left + right) * 0.5f;
            // The rise is measured in the direction of travel: from the rear group up to the
            // centre, then from the centre up to the front group. Each rise uses its own
            // horizontal run.
            if (!TrackGradeAllows322(i == 0 ? ground - groupY : groupY - ground, Mathf.Abs(fwd))) {
                return false;
            }
            if (i == 0) {
                bow = groupY;
            } else {
                float length = rf + bf;
                // rf/length is the centre's fraction of the way from the rear section to the front
                // section.
                float trackPitch = Mathf.Lerp(bow, groupY, rf / length);
                if (Mathf.Abs(trackPitch - ground) > 0.65f * TerrainEase067) { return false; }
                pitchHeading = (heading * length + Vector3.up * (groupY - bow)).normalized;
            }
        }
        return true;
    }

    /// <summary>
    /// Looks up the ground with GroundY's flag set to true, then runs the footprint test with no
    /// extra clearance and discards the pitch.
    /// </summary>
    bool MotorTrackSupport299(Vector3 at, Vector3 heading) {
        float ground; Vector3 unused;
        return GroundY(at, out ground, true) && TrackFootprintSupported299(at, heading, ground, out unused);
    }

    /// <summary>
    /// Sweeps the leading face over the whole link, then tests hull poses at steps of about one
    /// TankHalfWidth. Example: length 7 and half width 2 give ceil(3.5)=4 poses, at 0.25, 0.5, 0.75
    /// and 1.0. The pose at 'from' is never tested.
    /// </summary>
    bool HullLinkClear(Vector3 from, Vector3 to) {
        Vector3 heading = Horizontal(to - from);
        if (heading.sqrMagnitude < 0.01f) { return true; }

        float length = FlatDistance(from, to);
        if (!LeadingFaceClear68(from, heading, length, false, false)) { return false; }

        int samples = Mathf.Max(1, Mathf.CeilToInt(length / TankHalfWidth));
        for (int i = 1; i <= samples; i++) {
            Vector3 center = Vector3.Lerp(from, to, i / (float)samples);
            if (!HullPoseClear(center, heading)) { return false; }
        }
        return true;
    }

    /// <summary>
    /// 55% of the half width, clamped to between 0.95 and 1.40. A half width of 2 gives 1.1. A half
    /// width of 1 gives 0.55, which is raised to 0.95.
    /// </summary>
    float PreferredWallGap233 {
        get { return Mathf.Clamp(EffectiveHalfWidth * 0.55f, 0.95f, 1.40f); }
    }

    /// <summary>
    /// Overlaps one box that covers the hull from the rear of 'from' to the front of 'to', widened
    /// by the wall gap on every side. The box's forward axis uses the unflattened delta, so it
    /// tilts with the slope between the endpoints. Links shorter than 0.1 flat units pass.
    /// </summary>
    bool HasWallRoom233(Vector3 from, Vector3 to) {
        Vector3 heading = Horizontal(to - from);
        if (heading.sqrMagnitude < 0.01f) { return true; }

        Vector3 delta = to - from;
        float distance = delta.magnitude;
        Vector3 forward = delta / distance;
        // Shifting forward by half of (front - rear) puts the box ends at the rear overhang behind
        // 'from' and the front overhang past 'to'. The 1.12 lift keeps the 0.64-half-height band
        // clear of the ground.
        Vector3 center = (from + to) * 0.5f
            + forward * ((HullFront68 - HullRear68) * 0.5f)
            + Vector3.up * 1.12f;
        float groundY = (from.y + to.y) * 0.5f;
        float gap = PreferredWallGap233;
        Vector3 half = new Vector3(
            EffectiveHalfWidth + gap,
            0.64f,
            (distance + HullFront68 + HullRear68) * 0.5f + gap);
        Quaternion rot = Quaternion.LookRotation(forward, Vector3.up);
        int count = Physics.OverlapBoxNonAlloc(
            center, half, clearanceHits, rot, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        // A full buffer may hide colliders, so it counts as no room.
        if (count >= clearanceHits.Length) { return false; }
        for (int i = 0; i < count; i++) {
            Collider hit = clearanceHits[i];
            // Skips colliders flagged by IgnoreNavCollider329 and low floor pieces under the
            // average ground height. Loose dynamic bodies that are pushable or belong to a Unit
            // are also skipped. A mesh collider that MeshSupportsPose329 accepts for this box is
            // skipped too. Anything else means there is no room.
            if (hit == null || IgnoreNavCollider329(hit) || IsLowFloorCollider(hit, groundY)) { continue; }
            Rigidbody rb = hit.attachedRigidbody;
            if (rb != null && !rb.isKinematic && (IsPushableBody(hit)
                || rb.GetComponentInParent<Unit>() != null)) {
                continue;
            }
            MeshCollider mesh = hit as MeshCollider;
            if (mesh != null && MeshSupportsPose329(mesh, center, rot, half)) { continue; }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Adds no penalty when there is room; otherwise 1.35 per unit of length. A 10-unit link costs
    /// 13.5.
    /// </summary>
    static float WallProximityCost233(float length, bool hasRoom) {
        return hasRoom ? 0f : length * 1.35f;
    }

    /// <summary>
    /// Snaps each endpoint to the ground where GroundY finds it, and keeps the given height where
    /// it does not.
    /// </summary>
    bool ShortcutKeepsWallRoom233(Vector3 from, Vector3 to) {
        float ground;
        if (GroundY(from, out ground, true)) { from.y = ground; }
        if (GroundY(to, out ground, true)) { to.y = ground; }
        return HasWallRoom233(from, to);
    }

    /// <summary>
    /// Returns true while terrain is unknown. It first checks the cross slope at the midpoint
    /// (0.82*ease on each side) and the grade of each half. If both halves rise no more than 0.65,
    /// it accepts without marching. Otherwise it walks the link in steps and must end within 0.25
    /// of to.y.
    /// </summary>
    bool TerrainLinkSafe(Vector3 from, Vector3 to) {
        if (!terrainKnown) { return true; }
        Vector3 heading = Horizontal(to - from);
        if (heading.sqrMagnitude < 0.01f) { return true; }

        Vector3 right = Vector3.Cross(Vector3.up, heading).normalized;
        Vector3 mid = (from + to) * 0.5f;
        float centre, left, rightY;
        if (!GroundY(mid, out centre, false)
            || !GroundY(mid - right * EffectiveHalfWidth, out left, false)
            || !GroundY(mid + right * EffectiveHalfWidth, out rightY, false)) {
                return false;
        }
        float ease = TerrainEase067;
        if (Mathf.Abs(left - centre) > 0.82f * ease
            || Mathf.Abs(rightY - centre) > 0.82f * ease) { return false; }

        float length = FlatDistance(from, to);
        if (!TrackGradeAllows322(centre - from.y, length * 0.5f)
            || !TrackGradeAllows322(to.y - centre, length * 0.5f)) {
            return false;
        }
        if (Mathf.Abs(centre - from.y) <= 0.65f && Mathf.Abs(to.y - centre) <= 0.65f) {
            return true;
        }

        // Steps are at most 1.05 units long, with at least 3 of them. A length of 6 gives
        // ceil(5.71)=6 steps of 1.0.
        int samples = Mathf.Max(3, Mathf.CeilToInt(length / 1.05f));
        float previousY = from.y;
        for (int i = 1; i <= samples; i++) {
            Vector3 p = Vector3.Lerp(from, to, i / (float)samples);
            // Each probe starts from the height reached by the previous step, not from the
            // straight line between the endpoints.
            p.y = previousY;
            float groundY;
            if (!GroundY(p, out groundY, true)
                || !TrackGradeAllows322(groundY - previousY, length / samples)) { return false; }
            previousY = groundY;
        }
        return Mathf.Abs(previousY - to.y) < 0.25f;
    }

    /// <summary>
    /// Casts from 2.3 above start toward 1.1 above end, stopping 1.2 short of the end. Points
    /// closer than 2 units always count as visible.
    /// </summary>
    bool HasSight(Vector3 start, Vector3 end) {
        start += Vector3.up * 2.3f; end += Vector3.up * 1.1f;
        Vector3 delta = end - start; float dist = delta.magnitude;
        if (dist < 2f) { return true; }

        int count = Physics.RaycastNonAlloc(start, delta / dist, rayHits,
            dist - 1.2f, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        // A full buffer may hide the blocker, so it reports no sight.
        if (count >= rayHits.Length) { return false; }
        for (int i = 0; i < count; i++) {
            Collider hitCollider = rayHits[i].collider;
            if (IsOurCollider(hitCollider) || IsPushableBody(hitCollider)) {
                continue;
            }
            if (enemy != null) {
                // Hits on the enemy transform, on its children, or on anything under the same Unit
                // as the enemy do not block.
                if (hitCollider.transform == enemy || hitCollider.transform.IsChildOf(enemy)) {
                    continue;
                }
                Unit enemyUnit = enemy.GetComponentInParent<Unit>();
                if (enemyUnit != null
                    && hitCollider.GetComponentInParent<Unit>() == enemyUnit) {
                    continue;
                }
            }
            // Surfaces facing mostly upward within 2 units of the start count as the ground under
            // the firer.
            if (rayHits[i].normal.y > 0.85f
                && rayHits[i].distance < 2f) { continue; }
            return false;
        }
        return true;
    }

    /// <summary>
    /// The StuG III never reports a blocked muzzle. Other kinds re-cast along the cannon axis at
    /// most every 0.15 s and return the cached result between casts. A hit sets the blocked state
    /// at once. Clearing needs more than 0.8 s without hits, counted from the first clear probe.
    /// Example: first clear at t=10.0 means it is unblocked at the first probe after t=10.8. If the
    /// cannon axis is unavailable, the probe counts as clear.
    /// </summary>
    bool MuzzleBlocked094() {
        if (Kind == WW2TankKind.StuGIII) { return false; }
        if (Time.time < nextMuzzleCheck094) { return muzzleBlocked094; }
        nextMuzzleCheck094 = Time.time + 0.15f;
        if (cannonVisual094 == null) { cannonVisual094 = GetComponent<WW2TankVisual>(); }

        bool blocked = false;
        Vector3 origin, direction;
        float distance;
        if (cannonVisual094 != null
            && cannonVisual094.TryGetCannonAxis094(out origin, out direction, out distance)) {
            int count = Physics.RaycastNonAlloc(origin, direction, rayHits, distance + 1.2f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && !blocked; i++) {
                Collider c = rayHits[i].collider;
                if (c == null || IsOurCollider(c)) { continue; }
                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) { continue; }
                if (enemy != null && (c.transform == enemy || c.transform.IsChildOf(enemy))) { continue; }
                // Upward-facing hits short of the barrel's end count as ground, not as
                // obstruction.
                if (rayHits[i].normal.y > 0.85f
                    && rayHits[i].distance < distance) { continue; }
                blocked = true;
            }
        }

        if (blocked) {
            muzzleBlocked094 = true;
            muzzleClearSince094 = -1f;
        } else if (muzzleBlocked094) {
            if (muzzleClearSince094 < 0f) {
                muzzleClearSince094 = Time.time;
            } else if (Time.time - muzzleClearSince094 > 0.80f) {
                muzzleBlocked094 = false;
            }
        }
        return muzzleBlocked094;
    }

    // The useful held HE shot is centre-mantlet fire. A visual-only side-turret
    // assignment must never disable the movement lane or gunner discipline.
    Unit CurrentFiringHoldTarget0931259() {
        if (Kind == WW2TankKind.PanzerII) {
            if (cannonVisual094 == null) { cannonVisual094 = GetComponent<WW2TankVisual>(); }
            Unit pz = cannonVisual094 != null ? cannonVisual094.PanzerIIFiringTarget0931259 : null;
            Unit self = unit as Unit;
            if (pz != null && self != null && pz.data != null && !pz.data.Dead
                && pz.Team != self.Team && !MelsavelGroundTargeting.IsAircraft(pz)) { return pz; }
        }
        if (cannonVisual094 == null) { cannonVisual094 = GetComponent<WW2TankVisual>(); }
        Unit gunTarget = cannonVisual094 != null ? cannonVisual094.VisualMainGunTarget162 : null;
        Unit owner = unit as Unit;
        if (gunTarget != null && owner != null && gunTarget.data != null && !gunTarget.data.Dead
            && gunTarget.Team != owner.Team && !MelsavelGroundTargeting.IsAircraft(gunTarget)) {
            return gunTarget;
        }
        return groundTargetUnit;
    }

    /// <summary>
    /// Caches the lane result per target instance for 0.18 s; a change of target forces a fresh
    /// check. If a hold muzzle is available, the lane is clear when the aim is within about 0.22 of
    /// the muzzle or ClearMuzzleLane passes. Without one, it falls back to !obstructedTarget.
    /// </summary>
    bool HasCurrentMainGunLane0931254() {
        Unit owner = unit as Unit, target = CurrentFiringHoldTarget0931259();
        if (owner == null || target == null || target.data == null
            || target.data.Dead || owner.Team == target.Team) { return false; }
        int id = target.GetInstanceID();
        if (id == firingLaneTargetId0931254 && Time.time < nextFiringLaneCheck0931254) {
            return cachedFiringLane0931254;
        }
        nextFiringLaneCheck0931254 = Time.time + 0.18f;
        firingLaneTargetId0931254 = id;
        Vector3 aim = cannonVisual094 != null
            ? cannonVisual094.GunAim246(target)
            : WW2TankVisual.MainGunAim230(Kind, target);
        if (cannonVisual094 == null) { cannonVisual094 = GetComponent<WW2TankVisual>(); }
        Vector3 muzzle;
        if (cannonVisual094 != null && cannonVisual094.TryGetMainGunHoldMuzzle0931259(aim, out muzzle)) {
            Vector3 delta = aim - muzzle;
            cachedFiringLane0931254 = delta.sqrMagnitude < 0.05f
                || MelsavelStuGTargeting.ClearMuzzleLane(owner, target, muzzle,
                    delta.normalized, delta.magnitude);
            return cachedFiringLane0931254;
        }
        cachedFiringLane0931254 = !obstructedTarget;
        return cachedFiringLane0931254;
    }

    // Main-gun HE-shell distance.
    bool TryActualMainGunDistance208(out float shotDistance, out float weaponRange) {
        // weaponRange is filled before any early return, so callers get the range even when the
        // result is false. shotDistance stays infinite on failure.
        shotDistance = float.PositiveInfinity;
        weaponRange = MelsavelTankRanges.ForVehicle(Kind, unit as Unit);
        if (Kind == WW2TankKind.StuGIII) { return false; }
        Unit owner = unit as Unit, target = CurrentFiringHoldTarget0931259();
        if (owner == null || target == null || target.data == null || target.data.Dead
            || owner.Team == target.Team || MelsavelGroundTargeting.IsAircraft(target)) {
            return false;
        }
        Vector3 aim = cannonVisual094 != null
            ? cannonVisual094.GunAim246(target)
            : WW2TankVisual.MainGunAim230(Kind, target);
        if (cannonVisual094 == null) { cannonVisual094 = GetComponent<WW2TankVisual>(); }
        Vector3 muzzle;
        if (cannonVisual094 == null
            || !cannonVisual094.TryGetMainGunHoldMuzzle0931259(aim, out muzzle)) {
            return false;
        }
        shotDistance = Vector3.Distance(muzzle, aim);
        return true;
    }

    /// <summary>
    /// The allowed distance is the range minus the reserve, but never below 5. Range 40 with
    /// reserve 3 allows 37; range 6 with reserve 3 allows 5.
    /// </summary>
    bool ActualGunInRange208(float reserve) {
        float d, max;
        return TryActualMainGunDistance208(out d, out max) && d <= Mathf.Max(5f, max - reserve);
    }

    /// <summary>
    /// The last candidate that TryRangeWitness289 found in range with a clear lane.
    /// </summary>
    internal Unit RangeFireWitness322 { get { return rangeHoldUnit288; } }

    /// <summary>
    /// Returns a non-ignored collider on the shortened ray, or null. Rays with 0.1 or less left
    /// after padding return null. With actualGunLane false, the check also skips detached infantry
    /// target spheres (not for the StuG III) and upward-facing hits within 2 units. With
    /// actualGunLane true, both of those count as blockers.
    /// </summary>
    Collider StaticRangeBlocker312(Vector3 start, Vector3 end, float endPadding, Unit owner, Unit candidate, bool actualGunLane = false) {
        Vector3 delta = end - start; float length = delta.magnitude;
        float raycast = length - endPadding;
        if (raycast <= 0.1f) { return null; }
        Vector3 direction = delta / length;
        // A preallocated ray buffer is normally sufficient; fall back to a full
        // query when it fills up.
        RaycastHit[] hits = rayHits;
        int count = Physics.RaycastNonAlloc(start, direction, hits, raycast,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        if (count >= hits.Length) {
            hits = Physics.RaycastAll(start, direction, raycast,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            count = hits.Length;
        }
        for (int i = 0; i < count; i++) {
            Collider c = hits[i].collider;
            // Any collider under a Unit is skipped, so only scene geometry can block.
            if (IsOurCollider(c) || MelsavelTankMovementHooks.IsCursorPlacementHelper060(c) || c.GetComponentInParent<Unit>() != null) { continue; }
            if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) { continue; }
            if (!actualGunLane && Kind != WW2TankKind.StuGIII
                && MelsavelInfantryMorale206.IsDetachedInfantryTargetSphere217(c)) { continue; }
            if (MelsavelStuGTargeting.IsVerifiedEnemyInfantrySphere0931212(c, owner, candidate)) { continue; }
            if (!actualGunLane && hits[i].normal.y > 0.85f && hits[i].distance < 2f) { continue; }
            return c;
        }
        return null;
    }

    /// <summary>
    /// Uses the same eye heights and 1.2 end padding as HasSight, but filters hits with
    /// StaticRangeBlocker312's scene-only rules. It reports false when the aim transform, the
    /// anchor or the owner is missing.
    /// </summary>
    bool RangeSceneOccluded289(Unit candidate, Unit owner) {
        Transform aim = MelsavelGroundTargeting.AimTransform(candidate);
        if (aim == null || anchor == null || owner == null) { return false; }
        return StaticRangeBlocker312(anchor.position + Vector3.up * 2.3f, aim.position + Vector3.up * 1.1f, 1.2f, owner, candidate) != null;
    }

    /// <summary>
    /// Returns whether the range hold may continue. A clear scene resets the timer. A blocked scene
    /// suppresses the hold at once if the tank was not parked. A parked tank keeps holding until it
    /// has been blocked for 0.75 s (StuG III) or 1.8 s. Example: a parked non-StuG blocked at t=20
    /// is suppressed from t=21.8 on.
    /// </summary>
    bool RangeSceneAllowsHold289(bool blocked, bool previouslyParked) {
        if (!blocked) { rangeHoldSceneBlockedSince289 = -1f; SetRangeSceneBlocked289(false); return true; }
        if (rangeHoldSceneBlockedSince289 < 0f) { rangeHoldSceneBlockedSince289 = Time.time; }
        float bypass = Kind == WW2TankKind.StuGIII ? 0.75f : 1.80f;
        bool suppress = !previouslyParked || Time.time - rangeHoldSceneBlockedSince289 >= bypass;
        SetRangeSceneBlocked289(suppress); return !suppress;
    }

    /// <summary>
    /// Logs only when the blocked flag actually changes.
    /// </summary>
    void SetRangeSceneBlocked289(bool blocked) {
        if (rangeHoldStaticBlocked289 == blocked) { return; }
        rangeHoldStaticBlocked289 = blocked;
        Debug.Log("[MelsavelRangeScene-v289] " + Kind + "#" + GetInstanceID() + (blocked
            ? Kind == WW2TankKind.StuGIII ? " STATIC MAP OCCLUSION: normal navigation permitted" : " STATIC MAP OCCLUSION: checked reposition only"
            : " STATIC MAP OCCLUSION cleared/reset: normal range rules"));
    }

    /// <summary>
    /// Re-probes when the candidate changes or 0.25 s have passed. It uses the StuG muzzle-to-aim
    /// gun lane when a muzzle is available, and anchor-based scene occlusion otherwise. A null
    /// candidate or owner counts as unblocked. holdingForShot serves as the parked flag.
    /// </summary>
    bool StuGSceneAllowsHold289(Unit candidate) {
        if (candidate != stugSceneUnit289 || Time.time >= nextStuGSceneProbe289) {
            stugSceneUnit289 = candidate; nextStuGSceneProbe289 = Time.time + 0.25f;
            Unit owner = unit as Unit;
            Vector3 aim = MelsavelStuGTargeting.StuGFireAimPoint(candidate);
            if (cannonVisual094 == null) { cannonVisual094 = GetComponent<WW2TankVisual>(); }
            bool blocked = candidate != null && owner != null && (cannonVisual094 != null && cannonVisual094.TryStuGMuzzle322(out Vector3 muzzle)
                ? RangeGunBlocker322(candidate, owner, muzzle, aim) != null : RangeSceneOccluded289(candidate, owner));
            stugSceneBlocked289 = blocked;
        }
        return RangeSceneAllowsHold289(stugSceneBlocked289, holdingForShot);
    }

    // Shared live target contract for every range/height/gun occlusion sample.
    static bool LiveRangeContact312(Unit candidate, Unit owner) {
        return candidate != null && owner != null && candidate != owner
            && candidate.Team != owner.Team && candidate.data != null
            && !candidate.data.Dead && candidate.isActiveAndEnabled;
    }

    /// <summary>
    /// First runs coarse rejects measured from the anchor: more than 17 above it, farther than
    /// range+10, or an aircraft. Then it requires the exact muzzle-to-aim distance to be within
    /// range. Both outs are zero on early failures; aim is set once the visual exists.
    /// </summary>
    bool InGameRange288(Unit candidate, Unit owner, float range, out Vector3 aim, out Vector3 muzzle) {
        aim = muzzle = Vector3.zero;
        if (!LiveRangeContact312(candidate, owner)) { return false; }
        Transform aimTransform = MelsavelGroundTargeting.AimTransform(candidate);
        if (aimTransform == null || aimTransform.position.y > anchor.position.y + 17f
            || (aimTransform.position - anchor.position).sqrMagnitude > (range + 10f) * (range + 10f)
            || MelsavelGroundTargeting.IsAircraft(candidate)) { return false; }
        if (cannonVisual094 == null) { cannonVisual094 = GetComponent<WW2TankVisual>(); }
        if (cannonVisual094 == null) { return false; }
        aim = cannonVisual094.GunAim246(candidate);
        return cannonVisual094.TryGetMainGunHoldMuzzle0931259(aim, out muzzle)
            && (aim - muzzle).sqrMagnitude <= range * range;
    }

    bool TryRangeWitness289(Unit candidate, Unit owner, float range, ref Unit blockedWitness) {
        Vector3 aim, muzzle;
        if (!InGameRange288(candidate, owner, range, out aim, out muzzle)) { return false; }
        Collider blocker = RangeGunBlocker322(candidate, owner, muzzle, aim);
        // If the main aim is blocked and the tank is not a Panzer II, it retries with the upper
        // aim point, provided that point is also within range.
        if (blocker != null && Kind != WW2TankKind.PanzerII
            && WW2TankVisual.TryUpperAim246(candidate, out Vector3 upperAim)
            && cannonVisual094.TryGetMainGunHoldMuzzle0931259(upperAim, out Vector3 upperMuzzle)
            && (upperAim - upperMuzzle).sqrMagnitude <= range * range) {
            blocker = RangeGunBlocker322(candidate, owner, upperMuzzle, upperAim);
        }
        if (blocker == null) { rangeHoldUnit288 = candidate; return true; }
        // Only the first blocked candidate is recorded, with its blocker, so a caller looping over
        // candidates keeps the earliest one.
        if (blockedWitness == null) { blockedWitness = candidate; rangeHoldBlocker312 = blocker; }
        return false;
    }

    /// <summary>
    /// When the target's WW2TankVisual reports a shell hit, the lane is cut at that impact
    /// distance, clamped to [0, range]. Geometry beyond where the shell would strike therefore does
    /// not count.
    /// </summary>
    Collider RangeGunBlocker322(Unit candidate, Unit owner, Vector3 muzzle, Vector3 aim) {
        Vector3 flightPoint = aim;
        Vector3 delta = aim - muzzle; float range = delta.magnitude;
        WW2TankVisual vis = candidate.GetComponent<WW2TankVisual>();
        if (vis != null && range > 0.01f && vis.TryVisualShellHit195(muzzle, delta / range, range, out float impactD, out string t)) {
            flightPoint = muzzle + (delta / range) * Mathf.Clamp(impactD, 0f, range);
        }
        return StaticRangeBlocker312(muzzle, flightPoint, 0.02f, owner, candidate, true);
    }

    /// <summary>
    /// True only while every condition still holds. The mobile interval ends when its 2.5 s runs
    /// out or the hull moves 5 flat units from its origin. It also ends if a scene block,
    /// navigation, yielding or path waiting takes over.
    /// </summary>
    bool PanzerIIMobileActive290() {
        return Kind == WW2TankKind.PanzerII && PanzerIIMobileArcade290 && anchor != null
            && !dead && hasTarget && enemy != null && MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle
            && !NavigationOwnsHull251() && !rangeHoldStaticBlocked289
            && rangeHoldSceneBlockedSince289 < 0f && mode != DriveMode.Yield
            && mode != DriveMode.WaitPath && Time.time < pzMobileUntil290
            && FlatDistance(anchor.position, pzMobileOrigin290) < 5f;
    }

    void ResetPanzerIIMobile290() { pzParkSince290 = -1f; pzMobileUntil290 = 0f; }

    /// <summary>
    /// Returns whether the Panzer II should keep its range hold; other kinds pass normalHold
    /// through. Any cancel condition resets the interval and logs if one was running. During a
    /// running interval it returns false. After a long enough park in Hold mode it starts a new
    /// interval.
    /// </summary>
    bool ApplyPanzerIIArcadeHold290(bool normalHold) {
        if (Kind != WW2TankKind.PanzerII) { return normalHold; }
        if (!PanzerIIMobileArcade290 || !normalHold || anchor == null || NavigationOwnsHull251()
            || rangeHoldStaticBlocked289 || rangeHoldSceneBlockedSince289 >= 0f
            || mode == DriveMode.Yield || mode == DriveMode.WaitPath) {
            if (pzMobileUntil290 > 0f) {
                Debug.Log("[MelsavelPzIIArcade-v290] id=" + GetInstanceID()
                    + " mobile interval cancelled: normal movement/hold rules resumed");
            }
            ResetPanzerIIMobile290(); return normalHold;
        }
        if (pzMobileUntil290 > 0f) {
            if (PanzerIIMobileActive290()) { return false; }
            Debug.Log("[MelsavelPzIIArcade-v290] id=" + GetInstanceID()
                + " mobile interval ended; travel="
                + FlatDistance(anchor.position, pzMobileOrigin290).ToString("F1")
                + "; returning to range hold");
            ResetPanzerIIMobile290(); return normalHold;
        }
        if (!holdingForShot || mode != DriveMode.Hold) { pzParkSince290 = -1f; return normalHold; }
        if (pzParkSince290 < 0f) { pzParkSince290 = Time.time; }
        // Parks last 6 to 9.5 s, set by the low three bits of the instance id. Bits 5 give 8.5 s,
        // which spreads break-outs across tanks.
        float due = 6f + (GetInstanceID() & 7) * 0.5f;
        if (Time.time - pzParkSince290 < due) { return normalHold; }
        pzMobileOrigin290 = anchor.position;
        pzMobileUntil290 = Time.time + 2.5f; pzParkSince290 = -1f;
        // Drops every hold and brake, and zeroes the probe timers so lane and hold probes run on
        // the next update.
        ExitClearShotHold(); rangeBrake232 = false;
        ReleaseFiringHoldXZ178();
        unifiedMotorNextLaneProbe09310 = 0f;
        nextMotorHoldProbe0931254 = 0f;
        Debug.Log("[MelsavelPzIIArcade-v290] id=" + GetInstanceID()
            + " mobile interval started; max 2.5 game seconds / 5 game units");
        return false;
    }

}
} // namespace VallaTec
