/*
 * Collision, ground and placement queries for a vehicle component. Many of the queries drop the
 * same colliders: the component's own children, the cursor placement helper, other colliders under
 * the owner unit, and loose layer-18 spheres found near infantry. GroundAt caches downward
 * raycasts in the hashed terrainProbes117 table, which the spawn search clears before and after it
 * runs. The spawn search and the stuck-recovery checks build the hull box from TestHullGeometry387
 * and then score penetration with Physics.ComputePenetration. The obstacle checks write a
 * description to lastObstacle, and ReportDriveProblem logs it. EnsureBattleGround416 must succeed
 * once before the spawn home and supported pose are set.
 */
using System;
using Landfall.TABS;
using UnityEngine;
namespace VallaTec
{
    public sealed partial class Melsavel251Transport0931298 : MonoBehaviour
    {
        /// <summary>
        /// Decides whether a free-standing layer-18 sphere named exactly "Sphere" belongs to
        /// exactly one live infantry unit, and returns false unless testTank378 is set. State is
        /// kept per collider instance id and recomputed at most every 0.18 s. Spheres larger than 8
        /// m must also be seen moving with that unit before they count.
        /// </summary>
        internal bool TestVisibilityProxy409(UnityEngine.Collider c)
        {
            if (!testTank378 || c == null || !(c is SphereCollider) || !c.enabled || c.isTrigger
                || c.attachedRigidbody != null || c.transform.parent != null || c.gameObject.layer != 18
                || (c.name != "Sphere") || c.GetComponentInParent<Unit>() != null)
            {
                return false;
            }
            Bounds bounds = c.bounds;
            // Diameter is the mean of the three bounds extents, and each extent must stay within
            // 8% of it. For example, size (2, 2, 2.1) gives 2.033, the largest deviation is 0.067,
            // which is under the 0.163 limit, so the sphere passes.
            float diameter = (bounds.size.x + bounds.size.y + bounds.size.z) / 3f;
            if (diameter < 0.8f || diameter > 16f || Mathf.Abs(bounds.size.x - diameter) > diameter * 0.08f
                || Mathf.Abs(bounds.size.y - diameter) > diameter * 0.08f
                || Mathf.Abs(bounds.size.z - diameter) > diameter * 0.08f)
            {
                return false;
            }
            float now = Time.time;
            int id = c.GetInstanceID();
            VisibilityProxy409 state;
            // A fresh entry is made when the id is unknown, when the id now refers to a different
            // collider, or when Time.time has gone below the stored check time. LastCheck = -100
            // forces a full evaluation on this call.
            if (!visibilityProxies409.TryGetValue(id, out state) || state.Collider != c || now < state.LastCheck)
            {
                // The table is bounded by wiping it whole. Every collider then loses its baseline
                // and confirmation and starts over.
                if (visibilityProxies409.Count >= 2048)
                {
                    visibilityProxies409.Clear();
                }
                state = new VisibilityProxy409 { Collider = c, LastCheck = -100f };
                visibilityProxies409[id] = state;
            }
            if (now - state.LastCheck < 0.18f)
            {
                // Even a cached positive is withdrawn as soon as the remembered unit stops being
                // live.
                return state.Result && Live(state.Unit);
            }
            state.LastCheck = now;
            state.Result = false;
            Unit proxyOwner = null;
            Vector3 body = Vector3.zero;
            Vector3 center = bounds.center;
            // A unit overlaps when either its transform position or its main rig lies within a
            // vertical cylinder around the sphere center. The cylinder has radius 0.92 (0.8464 is
            // 0.92 squared) and reaches 2.6 up and down.
            foreach (Unit unit in MelsavelUnitRoster.All())
            {
                if (!Live(unit))
                {
                    continue;
                }
                Vector3 position = unit.transform.position;
                Vector3 mainRig = unit.data.mainRig != null ? unit.data.mainRig.position : position;
                Vector3 positionDelta = position - center;
                Vector3 rigDelta = mainRig - center;
                bool positionOverlap = Mathf.Abs(positionDelta.y) <= 2.6f
                    && positionDelta.x * positionDelta.x + positionDelta.z * positionDelta.z <= 0.8464f;
                bool rigOverlap = Mathf.Abs(rigDelta.y) <= 2.6f
                    && rigDelta.x * rigDelta.x + rigDelta.z * rigDelta.z <= 0.8464f;
                if (!positionOverlap && !rigOverlap)
                {
                    continue;
                }
                // Exclusivity rule: a second overlapping unit, or any overlapping unit that is not
                // infantry, makes the answer false and clears the owner and confirmation.
                if (proxyOwner != null || !MelsavelInfantrySupport115.IsInfantry(unit))
                {
                    state.Unit = null;
                    state.ConfirmedUntil = 0f;
                    return false;
                }
                proxyOwner = unit;
                // The body sample prefers the unit's transform position and falls back to the main
                // rig only when that alone overlapped.
                body = positionOverlap ? position : mainRig;
            }
            if (proxyOwner == null)
            {
                state.Unit = null;
                state.ConfirmedUntil = 0f;
                return false;
            }
            bool sameOwner = state.Unit == proxyOwner;
            // A new owner, or a baseline older than 2 s, restarts the movement baseline. A large
            // sphere then stays uncorrelated until at least 0.18 s of fresh history exists.
            if (!sameOwner || now - state.SampleTime > 2f)
            {
                state.Unit = proxyOwner;
                state.Body = body;
                state.Center = center;
                state.SampleTime = now;
                state.ConfirmedUntil = 0f;
            }
            // Spheres of 8 m or less are accepted on a single exclusive infantry owner alone.
            if (diameter <= 8f)
            {
                state.Result = true;
            }
            else if (sameOwner && now - state.SampleTime >= 0.18f)
            {
                // Only horizontal travel is compared. Example: the sphere moved (0.5, 0, 0) and
                // the body moved (0.6, 0, 0.1). Both travels reach 0.4 m (0.25 and 0.37 against
                // 0.16), and the difference (-0.1, 0, -0.1) has a squared length of 0.02, which is
                // within 0.16. The match is confirmed for 1.5 s.
                Vector3 proxyDelta = center - state.Center;
                Vector3 bodyDelta = body - state.Body;
                proxyDelta.y = bodyDelta.y = 0f;
                const float minimumTravel = 0.4f;
                const float maximumRelativeError = 0.4f;
                if (proxyDelta.sqrMagnitude >= minimumTravel * minimumTravel
                    && bodyDelta.sqrMagnitude >= minimumTravel * minimumTravel
                    && (proxyDelta - bodyDelta).sqrMagnitude <= maximumRelativeError * maximumRelativeError)
                {
                    state.ConfirmedUntil = now + 1.5f;
                }
                else if (proxyDelta.sqrMagnitude >= minimumTravel * minimumTravel
                    || bodyDelta.sqrMagnitude >= minimumTravel * minimumTravel)
                {
                    // When only one of the two moved noticeably, they are not moving together, so
                    // any confirmation is dropped.
                    state.ConfirmedUntil = 0f;
                }
                // The baseline advances only after a noticeable move, so slow drift keeps adding
                // up against the older sample.
                if (proxyDelta.sqrMagnitude >= minimumTravel * minimumTravel
                    || bodyDelta.sqrMagnitude >= minimumTravel * minimumTravel)
                {
                    state.Center = center;
                    state.Body = body;
                    state.SampleTime = now;
                }
                state.Result = now < state.ConfirmedUntil;
            }
            // Large-sphere evaluations are logged at most once every 3 s across all colliders.
            // proxyOwner is non-null here because a null owner returned earlier.
            if (diameter > 8f && now >= nextProxyNotice409)
            {
                nextProxyNotice409 = now + 3f;
                Debug.Log(Log + "v409 large visibility proxy; collider="
                    + id + " diameter=" + diameter.ToString("F1") + " unit="
                    + proxyOwner.GetInstanceID() + " correlated=" + state.Result);
            }
            return state.Result;
        }
        /// <summary>
        /// Treats a layer-18 sphere with no rigidbody and no Unit parent, named "Sphere" or "Sphere
        /// (…", as an infantry sphere when it is roughly round (0.5–8 m, each axis within 10%). It
        /// must also have, inside a horizontal bubble and within 3.7 m vertically, some live unit
        /// other than the owner that is not a tank, not an aircraft and not another transport.
        /// Answers are cached per collider.
        /// </summary>
        private bool DetachedInfantrySphere(Collider c)
        {
            if (c == null || !(c is SphereCollider) || c.isTrigger || c.attachedRigidbody != null
                || c.gameObject.layer != 18 || (c.name != "Sphere" && !c.name.StartsWith("Sphere (", StringComparison.Ordinal))
                || c.GetComponentInParent<Unit>() != null)
            {
                return false;
            }
            // The whole cache is dropped at most every 0.18 s, so an answer can lag a unit's
            // movement by up to that long.
            if (Time.time >= nextInfantryProbeRefresh303)
            {
                nextInfantryProbeRefresh303 = Time.time + 0.18f;
                infantryProbeCache303.Clear();
            }
            bool cached;
            if (infantryProbeCache303.TryGetValue(c, out cached))
            {
                return cached;
            }

            Bounds bounds = c.bounds;
            Vector3 size = bounds.size;
            float diameter = (size.x + size.y + size.z) / 3f;
            if (diameter < 0.5f || diameter > 8f || Mathf.Abs(size.x - diameter) >= diameter * 0.1f
                || Mathf.Abs(size.y - diameter) >= diameter * 0.1f
                || Mathf.Abs(size.z - diameter) >= diameter * 0.1f)
            {
                infantryProbeCache303[c] = false;
                return false;
            }
            // The bubble is at least 2.2 m wide and otherwise the sphere radius plus 0.65. A 2 m
            // sphere gives max(2.2, 1.65) = 2.2, and a 6 m sphere gives 3.65.
            float bubbleRadius = Mathf.Max(2.2f, diameter * 0.5f + 0.65f);
            foreach (Unit unit in MelsavelUnitRoster.All())
            {
                if (!Live(unit) || unit == owner)
                {
                    continue;
                }
                Vector3 offset = TransportTargetPosition300(unit) - bounds.center;
                if (Mathf.Abs(offset.y) > 3.7f || offset.x * offset.x + offset.z * offset.z > bubbleRadius * bubbleRadius)
                {
                    continue;
                }
                if (MelsavelStuGTargeting.IsTank(unit) || MelsavelGroundTargeting.IsAircraft(unit) || unit.GetComponent<Melsavel251Transport0931298>() != null)
                {
                    continue;
                }
                infantryProbeCache303[c] = true;
                return true;
            }
            infantryProbeCache303[c] = false;
            return false;
        }
        /// <summary>
        /// Gives the hull collider's center and half extents in this transform's rotation frame,
        /// relative to its position. It returns false unless testTank378 is set, the hull collider
        /// exists and every half extent exceeds 0.01.
        /// </summary>
        private bool TestHullGeometry387(out Vector3 center, out Vector3 half)
        {
            center = Vector3.zero;
            half = Vector3.zero;
            if (!testTank378 || testHullCollider381 == null)
            {
                return false;
            }
            Transform hull = testHullCollider381.transform;
            Quaternion localRotation = Quaternion.Inverse(transform.rotation);
            // The offset is rotated by the inverse world rotation but not unscaled, so callers can
            // place the box under any candidate rotation by multiplying by that rotation.
            center = localRotation * (hull.TransformPoint(testHullCollider381.center) - transform.position);
            Vector3 scale = hull.lossyScale;
            // Absolute lossy scale keeps the half extents positive under mirrored scaling.
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            half = Vector3.Scale(testHullCollider381.size * 0.5f, scale);
            return half.x > 0.01f && half.y > 0.01f && half.z > 0.01f;
        }
        /// <summary>
        /// Sweeps three parallel sphere casts (radius 0.43, lanes 0.84 m apart) along the
        /// horizontal direction, starting 0.58 m ahead and 1.43 m above ground, and skips layer 2.
        /// Terrain, own parts, infantry spheres and surfaces facing up more than 0.49 do not block.
        /// Any remaining collider blocks if it belongs to no unit, or if it belongs to a tank or
        /// aircraft other than the owner.
        /// </summary>
        private bool Blocked(Vector3 direction, float distance)
        {
            direction.y = 0f;
            // Only horizontal heading matters, and a near-zero direction is never reported as
            // blocked.
            if (direction.sqrMagnitude < 0.001f)
            {
                return false;
            }
            direction.Normalize();
            if (!GroundAt(transform.position, out float groundY))
            {
                // With no ground found, the ground height is estimated from the current height
                // minus the ride offset.
                groundY = transform.position.y - groundOffset;
            }
            Vector3 origin = new Vector3(transform.position.x, groundY + 1.43f, transform.position.z) + direction * 0.58f;
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            for (int lane = -1; lane <= 1; lane++)
            {
                Vector3 corridorStart = origin + side * (lane * 0.84f);
                int hitCount = Physics.SphereCastNonAlloc(corridorStart, 0.43f, direction, corridorHits, distance, ~(1 << 2),
                    QueryTriggerInteraction.Ignore);
                for (int index = 0; index < hitCount; index++)
                {
                    RaycastHit hit = corridorHits[index];
                    Collider collider = hit.collider;
                    if (collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(collider) || collider.transform.IsChildOf(transform)
                        || DetachedInfantrySphere(collider) || collider is TerrainCollider || hit.normal.y > 0.49f)
                    {
                        continue;
                    }
                    Unit unit = collider.GetComponentInParent<Unit>();
                    if (unit == null || (unit != owner && (MelsavelStuGTargeting.IsTank(unit) || MelsavelGroundTargeting.IsAircraft(unit))))
                    {
                        lastObstacle = collider.name + " (layer=" + collider.gameObject.layer + ", gap=" + hit.distance.ToString("F1")
                            + ", up=" + hit.normal.y.ToString("F2") + ")";
                        return true;
                    }
                }
            }
            lastObstacle = "clear";
            return false;
        }
        /// <summary>
        /// Returns the nearest walkable, static, non-unit surface on a ray that starts 4 m above
        /// the point and runs 11 m down, so it reaches 7 m below. The answer is cached in a hashed
        /// slot for 0.11 s, and the cache is reused only for a query point within 0.06 m of the
        /// stored sample.
        /// </summary>
        internal bool GroundAt(Vector3 point, out float groundY)
        {
            const float resolution = 8f;
            int cellX = Mathf.FloorToInt(point.x * resolution);
            int cellZ = Mathf.FloorToInt(point.z * resolution);
            int cellY = Mathf.FloorToInt(point.y * 2f);
            int tableMask = terrainProbes117.Length - 1;
            // Cells are 1/8 m in x and z and 0.5 m in y. For example, (1.0, 0.2, 2.0) maps to
            // cells (8, 16, 0). Masking with Length - 1 only covers every slot when the table
            // length is a power of two. Two points that share a slot overwrite each other.
            int slot = (cellX * 73856093 ^ cellZ * 19349663 ^ cellY * 83492791) & tableMask;
            TerrainProbe117 cached = terrainProbes117[slot];
            // In testTank378 mode a cached miss is never reused, so a missing floor is re-probed
            // every call.
            if (Time.time < cached.until && (!testTank378 || cached.found))
            {
                Vector3 offset = point - cached.sample;
                if (offset.sqrMagnitude < 0.06f * 0.06f)
                {
                    groundY = cached.ground;
                    return cached.found;
                }
            }
            groundY = point.y;
            Vector3 rayOrigin = point + Vector3.up * 4f;
            int count = Physics.RaycastNonAlloc(rayOrigin, Vector3.down, roadHits, 11f, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = roadHits;
            // A full buffer may have cut off the lowest hits, such as terrain under stacked props.
            // In that case the query is repeated with RaycastAll, and the notice is logged at most
            // every 8 s.
            if (count == roadHits.Length)
            {
                hits = Physics.RaycastAll(rayOrigin, Vector3.down, 11f, ~(1 << 2), QueryTriggerInteraction.Ignore);
                count = hits.Length;
                if (Time.time >= nextRoadRayNotice)
                {
                    nextRoadRayNotice = Time.time + 8f;
                    Debug.Log(Log + "Crowded ground ray: expanded " + count + " hits to avoid truncating the terrain surface.");
                }
            }
            float nearest = float.PositiveInfinity;
            float nearestSupported = float.PositiveInfinity;
            float localGround = point.y;
            bool found = false;
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = hits[index];
                Collider collider = hit.collider;
                // Steep faces (normal y < 0.58), own parts, loose layer-18 spheres, non-kinematic
                // bodies and anything under a Unit are never ground.
                if (collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(collider)
                    || hit.normal.y < 0.58f || collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                if (collider is SphereCollider && collider.name == "Sphere" && collider.gameObject.layer == 18)
                {
                    continue;
                }
                if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
                {
                    continue;
                }
                if (collider.GetComponentInParent<Unit>() != null)
                {
                    continue;
                }
                // In testTank378 mode, the nearest hit within 1.1 m of the query height is also
                // tracked as the local floor.
                if (testTank378 && Mathf.Abs(hit.point.y - point.y) <= 1.1f && hit.distance < nearestSupported)
                {
                    nearestSupported = hit.distance;
                    localGround = hit.point.y;
                }
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    groundY = hit.point.y;
                    found = true;
                }
            }
            // Example: query y = 0 with hits at y = 3 (distance 1) and y = 0.05 (distance 3.95).
            // The nearest hit is 3 m above the point, more than 1.1, so the local floor 0.05 is
            // returned instead.
            if (testTank378 && found && groundY - point.y > 1.1f && !float.IsPositiveInfinity(nearestSupported))
            {
                groundY = localGround;
            }
            // Misses are cached too, with groundY equal to the query height.
            terrainProbes117[slot] = new TerrainProbe117 { sample = point, ground = groundY, found = found,
                until = Time.time + 0.11f };
            return found;
        }
        /// <summary>
        /// Tests whether the hull collider, moved to pose (at, rotation), would sink more than
        /// 0.025 m into any relevant collider. The owner, infantry and other non-tank, non-aircraft
        /// units, and infantry spheres are ignored. A failed penetration query or missing hull
        /// geometry counts as not clear.
        /// </summary>
        private bool SpawnVolumeClear416(Vector3 at, Quaternion rotation)
        {
            if (!TestHullGeometry387(out Vector3 center, out Vector3 half))
            {
                return false;
            }
            Transform hull = testHullCollider381.transform;
            Quaternion inverseParent = Quaternion.Inverse(transform.rotation);
            // The hull's current offset is taken back into local axes through the inverse current
            // rotation, then re-posed under the candidate rotation.
            Vector3 hullPosition = at + rotation * (inverseParent * (hull.position - transform.position));
            Quaternion hullRotation = rotation * inverseParent * hull.rotation;
            foreach (Collider collider in Physics.OverlapBox(at + rotation * center, half, rotation, ~(1 << 2),
                QueryTriggerInteraction.Ignore))
            {
                if (collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(collider) || collider.transform.IsChildOf(transform))
                {
                    continue;
                }
                Unit unit = collider.GetComponentInParent<Unit>();
                if (unit == owner || (unit != null && !MelsavelStuGTargeting.IsTank(unit) && !MelsavelGroundTargeting.IsAircraft(unit)))
                { continue; }
                if (DetachedInfantrySphere(collider)) { continue; }
                try
                {
                    if (Physics.ComputePenetration(testHullCollider381, hullPosition, hullRotation,
                        collider, collider.transform.position, collider.transform.rotation,
                        out _, out float distance) && distance > 0.025f)
                    {
                        return false;
                    }
                }
                catch (Exception) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Searches straight down from 1 m above the current position to 12 m below it for the
        /// floor that needs the smallest vertical move and passes two footprint checks and a clear
        /// hull volume. It returns false unless testTank378 is set.
        /// </summary>
        private bool TryFindSpawnGround416(out Vector3 grounded, out float floor)
        {
            grounded = transform.position;
            floor = grounded.y;
            if (!testTank378)
            {
                return false;
            }
            const float maximumDrop = 12f;
            Vector3 source = transform.position;
            Quaternion rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            RaycastHit[] hits = Physics.RaycastAll(source + Vector3.up, Vector3.down, 13f, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            bool priorLocalGround = localGroundLevel416;
            // The flag stays true when a floor is found and is restored to its earlier value on
            // failure.
            localGroundLevel416 = true;
            // The probe cache is cleared here so ground probes during the search start from fresh
            // raycasts. Clearing again at the end keeps results made under the search out of later
            // queries.
            Array.Clear(terrainProbes117, 0, terrainProbes117.Length);
            bool found = false;
            float best = float.PositiveInfinity;
            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                if (collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(collider) || hit.normal.y < 0.58f
                    || collider.transform.IsChildOf(transform) || collider.GetComponentInParent<Unit>() != null)
                {
                    continue;
                }
                if (collider is SphereCollider && collider.name == "Sphere" && collider.gameObject.layer == 18)
                {
                    continue;
                }
                if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
                {
                    continue;
                }
                // Candidates may lie at most 0.25 m above the spawn point and at most
                // 12 m below it.
                if (hit.point.y > source.y + 0.25f || source.y - hit.point.y > maximumDrop)
                {
                    continue;
                }
                Vector3 candidate = source;
                candidate.y = hit.point.y + 0.1f;
                // The footprint floor measured at 0.1 m above the hit must agree with the hit
                // within 0.6 m.
                if (!FootprintSupported(candidate, rotation, out float firstFloor)
                    || Mathf.Abs(firstFloor - hit.point.y) > 0.6f)
                {
                    continue;
                }
                // The candidate is re-seated on the measured floor, and a second footprint reading
                // must agree within 0.15 m. This rejects floors that shift once the vehicle is
                // placed.
                candidate.y = firstFloor + 0.1f;
                float risePerception = Mathf.Abs(candidate.y - source.y);
                // The cheap distance test runs before the costly volume test. Example: source y =
                // 10 on a floor at 9.0 gives candidate y = 9.1 and a move of 0.9, which later hits
                // must beat.
                if (risePerception >= best || !SpawnVolumeClear416(candidate, rotation))
                {
                    continue;
                }
                if (!FootprintSupported(candidate, rotation, out float stabilisedFloor)
                    || Mathf.Abs(stabilisedFloor - firstFloor) > 0.15f)
                {
                    continue;
                }
                best = risePerception;
                grounded = candidate;
                floor = firstFloor;
                found = true;
            }
            if (!found)
            {
                localGroundLevel416 = priorLocalGround;
            }
            Array.Clear(terrainProbes117, 0, terrainProbes117.Length);
            return found;
        }
        /// <summary>
        /// One-time check of the battle start pose, retried at most every 0.5 s until it succeeds.
        /// It returns true forever after success.
        /// </summary>
        private bool EnsureBattleGround416()
        {
            if (battleGroundReady416)
            {
                return true;
            }
            if (Time.time < nextGroundInit416)
            {
                return false;
            }
            nextGroundInit416 = Time.time + 0.5f;
            float floor;
            Vector3 source = transform.position;
            Quaternion rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            Vector3 home = source;
            Array.Clear(terrainProbes117, 0, terrainProbes117.Length);
            // Example: source y = 5.0, floor 4.5, groundOffset 0.4 gives a rest height of 4.9,
            // which is 0.1 off, within 0.35. No search is needed and home y snaps to 4.9.
            bool correctionNeeded = !FootprintSupported(source, rotation, out floor)
                || Mathf.Abs(source.y - (floor + groundOffset)) > 0.35f;
            if (correctionNeeded)
            {
                if (!TryFindSpawnGround416(out home, out floor))
                {
                    // On failure the pose is marked unsupported, the status shows pending, and a
                    // warning is logged at most every 3 s.
                    haveSupportedPose = false; unsupportedPose392 = true;
                    drivingStatus = "v416 spawn ground pending";
                    if (Time.time >= nextUnsupportedNotice392)
                    {
                        nextUnsupportedNotice392 = Time.time + 3f;
                        Debug.LogWarning(Log + "[MelsavelGrounding416] no checked spawn floor; retrying; owner=" + owner.GetInstanceID() + " pos=" + source.ToString("F2"));
                    }
                    return false;
                }
                // The search seats the vehicle at floor + 0.1, so the ride offset is set to match
                // that pose.
                groundOffset = 0.1f;
            }
            else
            {
                home.y = floor + groundOffset;
            }
            homeGroundHeight = floor;
            haveHomeGround = true;
            departureOrigin = spawnPickup = home;
            CompleteSupportedPose392(home, rotation, "v416 battle ground verified");
            battleGroundReady416 = true;
            Debug.Log(Log + "[MelsavelGrounding416] battle ready; owner=" + owner.GetInstanceID() + " corrected=" + correctionNeeded + " oldY=" + source.y.ToString("F2") + " groundY=" + floor.ToString("F2") + " newY=" + home.y.ToString("F2"));
            return true;
        }
        /// <summary>
        /// Moves each kinematic body in nativeBodies to its stored pose relative to this transform
        /// and zeroes its velocities. The local position and rotation arrays are read at the same
        /// index, so they must be at least as long as nativeBodies.
        /// </summary>
        private void SyncNativeRig()
        {
            if (nativeBodies == null) return;
            for (int i = 0; i < nativeBodies.Length; i++)
            {
                Rigidbody body = nativeBodies[i]; if (body == null || !body.isKinematic) continue;
                body.position = transform.TransformPoint(nativeBodyLocalPositions[i]);
                body.rotation = transform.rotation * nativeBodyLocalRotations[i];
                body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero;
            }
        }
        private void ReportDriveProblem(string reason)
        {
            // Reasons starting with "no physical progress" are logged but never replace the shown
            // driving status.
            if (!reason.StartsWith("no physical progress", StringComparison.Ordinal)) drivingStatus = reason;
            // Warnings are throttled to one every 5 s, but the status update above still happens
            // on every call.
            if (Time.time < nextDriveNotice) return;
            nextDriveNotice = Time.time + 5f;
            Debug.LogWarning(Log + "Movement blocked: " + reason + "; obstacle=" + lastObstacle +
                "; passengers=" + passengers.Count + "/" + 10 + "; traveled=" + distanceTravelled.ToString("F1")
                + "; enemyDistance=" + nearestRange.ToString("F1") + "; timeSinceProgress=" + (Time.time - lastProgressAt).ToString("F1"));
        }
        /// <summary>
        /// Decides whether a collider is ground under the hull rather than an obstacle. Terrain
        /// always counts. Mesh and box colliders count if, at the point 2.35 m ahead under facing
        /// or at the center, a ray from 2.4 m above the ground meets them within 0.4 m of the
        /// ground height on a walkable face. All other colliders never count.
        /// </summary>
        private bool IsRoadUnderHull181(Collider c, Quaternion facing)
        {
            if (c == null) return false;
            if (c is TerrainCollider) return true;
            if (!(c is MeshCollider || c is BoxCollider)) return false;
            for (int sample = 0; sample < 2; sample++)
            {
                Vector3 point = transform.position + facing * (sample == 0 ? new Vector3(0f, 0f, 2.35f) : Vector3.zero);
                if (!GroundAt(point, out float terrain)) continue;
                Ray ray = new Ray(new Vector3(point.x, terrain + 2.4f, point.z), Vector3.down);
                if (c.Raycast(ray, out RaycastHit road, 3.6f) && road.normal.y >= 0.58f && Mathf.Abs(road.point.y - terrain) < 0.4f)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Accepts a candidate hull pose unless a relevant collider penetrates it and the current
        /// pose is not strictly deeper in that same collider. Example: current depth 0.3 and
        /// candidate depth 0.2 passes, while an equal depth, or a collider the current pose does
        /// not touch, blocks.
        /// </summary>
        private bool TestHullEscapePose387(Vector3 at, Quaternion rotation)
        {
            if (!TestHullGeometry387(out Vector3 center, out Vector3 half))
            {
                return false;
            }
            Transform hull = testHullCollider381.transform;
            Quaternion inverseParent = Quaternion.Inverse(transform.rotation);
            Vector3 localPosition = inverseParent * (hull.position - transform.position);
            Quaternion localRotation = inverseParent * hull.rotation;
            Vector3 candidatePosition = at + rotation * localPosition;
            Quaternion candidateRotation = rotation * localRotation;
            // The overlap box is the hull box centered at the candidate pose.
            Vector3 nose = at + rotation * center;
            int hitCount = Physics.OverlapBoxNonAlloc(nose, half, noseOverlapHits, rotation, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            Collider[] colliders = noseOverlapHits;
            // A full buffer may have dropped colliders, so the query is repeated with an
            // allocating overlap.
            if (hitCount >= colliders.Length)
            {
                colliders = Physics.OverlapBox(nose, half, rotation, ~(1 << 2),
                    QueryTriggerInteraction.Ignore);
                hitCount = colliders.Length;
            }
            for (int index = 0; index < hitCount; index++)
            {
                Collider other = colliders[index];
                if (other == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(other) || other.transform.IsChildOf(transform)
                    || DetachedInfantrySphere(other) || IsRoadUnderHull181(other, rotation))
                {
                    continue;
                }
                Unit unit = other.GetComponentInParent<Unit>();
                if (unit != null && (unit == owner || (!MelsavelStuGTargeting.IsTank(unit)
                    && !MelsavelGroundTargeting.IsAircraft(unit))))
                {
                    continue;
                }
                try
                {
                    if (!Physics.ComputePenetration(testHullCollider381, candidatePosition,
                        candidateRotation, other, other.transform.position,
                        other.transform.rotation, out _, out float candidateDistance)
                        || candidateDistance <= 0f)
                    {
                        continue;
                    }
                    if (!Physics.ComputePenetration(testHullCollider381, hull.position,
                        hull.rotation, other, other.transform.position, other.transform.rotation,
                        out _, out float currentDistance) || currentDistance <= candidateDistance + 0.0001f)
                    {
                        lastObstacle = "v387 hull escape blocked: " + other.name;
                        return false;
                    }
                }
                catch (Exception)
                {
                    lastObstacle = "v387 hull query failed: " + other.name;
                    return false;
                }
            }
            return true;
        }
        private void NoticeHullEscape387(string reason)
        {
            if (Time.time < nextHullEscapeNotice387) return;
            nextHullEscapeNotice387 = Time.time + 2f;
            Debug.Log(Log + "v387 hull recovery: " + reason + "; id=" + GetInstanceID());
        }
        /// <summary>
        /// Allows reversing when the remembered rejected-terrain path does not forbid it and a 1.9
        /// m sweep is clear. Otherwise, in testTank378 mode, it allows a single short step of at
        /// most 0.25 m that sweeps clear and does not deepen hull penetration. Example: speed 3 and
        /// dt 0.02 give a 0.06 m step, swept over 0.14 m.
        /// </summary>
        private bool RecoveryReverseClear387(Vector3 reverse, float speed, float dt)
        {
            if (testTank378 && TerrainMemoryBlocks392(transform.position, transform.position
                + reverse.normalized * Mathf.Max(1.5f, speed * dt)))
            {
                return false;
            }
            if (!Blocked(reverse, 1.9f))
            {
                return true;
            }
            if (!testTank378 || dt <= 0f)
            {
                return false;
            }
            float movement = speed * dt;
            if (movement <= 0.001f || movement > 0.25f || Blocked(reverse, movement + 0.08f))
            {
                return false;
            }
            Vector3 candidate = transform.position + reverse.normalized * movement;
            if (!TestHullEscapePose387(candidate, transform.rotation))
            {
                return false;
            }
            NoticeHullEscape387("short reverse clearance accepted");
            return true;
        }
        /// <summary>
        /// Checks a hull-sized box (half extents 1.29, 0.79, 2.85, centered 1.35 m up) at the
        /// candidate yaw. The first relevant contact decides the result: in testTank378 mode the
        /// turn passes if it does not deepen penetration, otherwise it is refused.
        /// </summary>
        private bool RecoveryYawFree181(Quaternion candidate)
        {
            int hitCount = Physics.OverlapBoxNonAlloc(transform.position + candidate * new Vector3(0f, 1.35f, -0.04f),
                new Vector3(1.29f, 0.79f, 2.85f), noseOverlapHits, candidate, ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
            {
                Collider other = noseOverlapHits[index];
                if (other == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(other) || other.transform.IsChildOf(transform)
                    || DetachedInfantrySphere(other) || IsRoadUnderHull181(other, candidate))
                {
                    continue;
                }
                Unit other181 = other.GetComponentInParent<Unit>();
                if (other181 != null && (other181 == owner || (!MelsavelStuGTargeting.IsTank(other181)
                    && !MelsavelGroundTargeting.IsAircraft(other181))))
                {
                    continue;
                }
                if (testTank378)
                {
                    lastObstacle = "v391 recovery turn contact: " + other.name;
                    if (TestHullEscapePose387(transform.position, candidate))
                    {
                        NoticeHullEscape387("non-worsening turn clearance accepted");
                        return true;
                    }
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Probes a thin box 2.6 m ahead of the hull. Ground under the hull, infantry, the owner
        /// and mesh colliders whose bounds exceed 30 m in both x and z never count as contact.
        /// </summary>
        private bool NoseTouchingWall()
        {
            Vector3 halfExtents = new Vector3(1.28f, 0.65f, 0.58f);
            Vector3 nose = transform.TransformPoint(new Vector3(0f, 1.35f, 2.6f));
            int hitCount = Physics.OverlapBoxNonAlloc(nose, halfExtents,
                noseOverlapHits, transform.rotation, ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
            {
                Collider other = noseOverlapHits[index];
                if (other == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(other) || other.transform.IsChildOf(transform)
                    || DetachedInfantrySphere(other) || IsRoadUnderHull181(other, transform.rotation))
                {
                    continue;
                }
                Unit otherUnit = other.GetComponentInParent<Unit>();
                if ((otherUnit == null || (otherUnit != owner && (MelsavelStuGTargeting.IsTank(otherUnit)
                    || MelsavelGroundTargeting.IsAircraft(otherUnit))))
                    && !(other is MeshCollider && other.bounds.size.x > 30f && other.bounds.size.z > 30f))
                {
                    lastObstacle = "nose contact: " + other.name;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Records a rejected terrain point in a fixed ring, and only in testTank378 mode. A live
        /// entry within 0.65 m horizontally and 1 m vertically is refreshed in place, so repeated
        /// rejections do not fill the ring. terrainRejectedUntil392 is indexed in step with
        /// terrainRejected392.
        /// </summary>
        private void RememberTerrainPoint392(Vector3 point)
        {
            if (!testTank378)
            {
                return;
            }
            int slot = -1;
            for (int index = 0; index < terrainRejected392.Length; index++)
            {
                if (terrainRejectedUntil392[index] > Time.time
                    && HorizontalDistance(point, terrainRejected392[index]) < 0.65f
                    && Mathf.Abs(point.y - terrainRejected392[index].y) < 1f)
                {
                    slot = index;
                    break;
                }
            }
            if (slot < 0)
            {
                // With no nearby live entry, the next ring slot is overwritten whether or not its
                // entry has expired.
                slot = terrainRejectedSlot392;
                terrainRejectedSlot392 = (terrainRejectedSlot392 + 1) % terrainRejected392.Length;
            }
            terrainRejected392[slot] = point;
            // Entries expire after 12 seconds. Zeroing routeCheckUntil lets
            // anything gated on it run at once.
            terrainRejectedUntil392[slot] = Time.time + 12f;
            routeCheckUntil = 0f;
        }
    }
}
