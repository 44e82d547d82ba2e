/*
 * Keeps a coarse horizontal grid of living infantry units that pass the eligibility checks, and
 * uses it to tell whether a free-standing collider named "Sphere" sits close to one of them.
 * Refresh rebuilds the grid at most once per 1.05 seconds. It files each unit by its body center
 * into an 18-unit square cell. IsDetachedInfantryTargetSphere217 filters a collider by shape,
 * searches the 3x3 cells around it, and caches its answer for the current frame only. Clear resets
 * grid, cache and timer, so the next Refresh rebuilds at once.
 */
namespace VallaTec
{
    using System;
    using System.Collections.Generic;
    using Landfall.TABS;
    using Stitcher;
    using UnityEngine;

    internal static class MelsavelInfantryProxy217
    {
        private const float CellWidth = 18f;
        private static readonly Dictionary<long, List<Unit>> cells = new Dictionary<long, List<Unit>>();
        private static float nextGrid;

        private static long CellKey(int x, int z)
        {
            // Casting z to uint stops a negative z from sign-extending over x in the high half, so
            // (1, -1) and (0, -1) give different keys.
            return ((long)x << 32) ^ (uint)z;
        }

        private static int GridX(float x)
        {
            // Flooring puts negatives in the lower cell: -0.5 maps to -1, 17.9 to 0 and 18 to 1.
            return Mathf.FloorToInt(x / CellWidth);
        }

        private static bool Alive(Unit u)
        {
            return u != null && u.data != null && !u.data.Dead;
        }

        private static Vector3 Center(Unit u)
        {
            return MelsavelInfantrySupport115.UnitCenter206(u);
        }

        internal static void Clear()
        {
            cells.Clear();
            proxyLookup217.Clear();
            proxyFrame217 = -1;
            nextGrid = 0f;
        }

        internal static void Refresh(Unit[] roster)
        {
            if (roster == null || Time.time < nextGrid)
            {
                return;
            }
            nextGrid = Time.time + 1.05f;
            // Buckets are emptied but kept, so their lists are reused and cells nobody occupies
            // stay as empty entries.
            foreach (KeyValuePair<long, List<Unit>> item in cells)
            {
                item.Value.Clear();
            }
            foreach (Unit unit in roster)
            {
                if (!Alive(unit) || MelsavelTankArmorHooks.IsMelsavelTank(unit) || !Eligible(unit))
                {
                    continue;
                }
                Vector3 center = Center(unit);
                long key = CellKey(GridX(center.x), GridX(center.z));
                List<Unit> bucket;
                if (!cells.TryGetValue(key, out bucket))
                {
                    bucket = new List<Unit>(12);
                    cells.Add(key, bucket);
                }
                bucket.Add(unit);
            }
        }

        private static bool Eligible(Unit u)
        {
            if (MelsavelHold342.Equipped(u) || !MelsavelInfantrySupport115.IsInfantry(u) || u.IsRider || u.IsRemotelyControlled || u.data.mainRig == null)
            {
                return false;
            }
            if (u.GetComponent<MelsavelTankSpawnerActor172>() != null || u.GetComponent<MelsavelCrewMortar0931260>() != null || u.GetComponent<MelsavelLightAACrewGun0931257>() != null)
            {
                return false;
            }
            TransformCatalog.RigType rig = u.RigType;
            // Humanoids and giants pass this step, and geckos pass only when both feet are set.
            if (rig != TransformCatalog.RigType.Humanoid && rig != TransformCatalog.RigType.Giant && (rig != TransformCatalog.RigType.Gecko || u.data.footLeft == null || u.data.footRight == null))
            {
                return false;
            }
            Melsavel251Rider0931298 rider = u.GetComponent<Melsavel251Rider0931298>();
            if (rider != null && rider.Mounted)
            {
                return false;
            }
            string name = u.gameObject.name;
            // An empty name passes, and prefix matches ignore case.
            return string.IsNullOrEmpty(name) || (!name.StartsWith("Cannon_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("Horse_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("Catapult_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("Ballista_", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The collider is stored with its result so a hit on the instance ID is confirmed against
        /// the same object before the result is reused.
        /// </summary>
        private struct ProxyLookup217
        {
            internal Collider Collider;
            internal bool Verified;
        }
        private static readonly Dictionary<int, ProxyLookup217> proxyLookup217 = new Dictionary<int, ProxyLookup217>(192);
        private static int proxyFrame217 = -1;

        internal static bool IsDetachedInfantryTargetSphere217(Collider collider)
        {
            // These rejections return before the cache, so they are rechecked on every call.
            if (collider == null || !collider.enabled || collider.isTrigger || collider.name != "Sphere" || collider.gameObject.layer != 18 || (!(collider is SphereCollider) && !(collider is MeshCollider)) || collider.GetComponentInParent<Unit>() != null || (collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic))
                return false;
            // Units move, so cached answers are valid for one frame only.
            if (proxyFrame217 != Time.frameCount)
            {
                proxyFrame217 = Time.frameCount;
                proxyLookup217.Clear();
            }
            int id = collider.GetInstanceID();
            if (proxyLookup217.TryGetValue(id, out ProxyLookup217 cached) && cached.Collider == collider)
                return cached.Verified;
            Bounds bounds = collider.bounds;
            Vector3 size = bounds.size;
            // The mean edge must fall in one of two size bands, and each axis must lie within 8%
            // of it. For example, bounds of (2, 2, 2.1) have a mean of about 2.033, and the
            // largest gap of 0.067 is under 0.163, so they pass as small.
            float nominal = (size.x + size.y + size.z) / 3f;
            bool verified = false, small = nominal >= 0.8f && nominal <= 3.4f, large = nominal >= 4.5f && nominal <= 7.6f;
            if ((small || large) && Mathf.Abs(size.x - nominal) <= nominal * 0.08f && Mathf.Abs(size.y - nominal) <= nominal * 0.08f && Mathf.Abs(size.z - nominal) <= nominal * 0.08f)
            {
                Vector3 center = bounds.center;
                // A small sphere with extent 1 gives min(2.3, 2.15) = 2.15. A large sphere with
                // extent 3 gives min(3.45, 3.65) = 3.45.
                float cap = large ? Mathf.Min(3.45f, bounds.extents.x + 0.65f) : Mathf.Min(2.3f, 1.15f + bounds.extents.x), capSqr = cap * cap;
                int gx = GridX(center.x), gz = GridX(center.z);
                // Caps never exceed 3.45, well below the 18-unit cell width, so the neighbouring
                // cells cover every candidate.
                for (int dx = -1; dx <= 1 && !verified; dx++) for (int dz = -1; dz <= 1 && !verified; dz++)
                {
                    if (!cells.TryGetValue(CellKey(gx + dx, gz + dz), out List<Unit> bucket)) continue;
                    for (int i = 0; i < bucket.Count; i++)
                    {
                        Unit unit = bucket[i];
                        if (!Alive(unit)) continue;
                        Vector3 body = Center(unit), foot = unit.transform.position;
                        float bdx = body.x - center.x, bdz = body.z - center.z, fdx = foot.x - center.x, fdz = foot.z - center.z;
                        // The horizontal and vertical minima are taken separately, so they may
                        // come from different points, body center or transform position.
                        float horiz = Mathf.Min(bdx * bdx + bdz * bdz, fdx * fdx + fdz * fdz), vert = Mathf.Min(Mathf.Abs(body.y - center.y), Mathf.Abs(foot.y - center.y));
                        if (horiz <= capSqr && vert <= 3.7f) { verified = true; break; }
                    }
                }
            }
            // Negative results are cached as well, so a rejected sphere is not scanned again this
            // frame.
            proxyLookup217[id] = new ProxyLookup217 { Collider = collider, Verified = verified };
            return verified;
        }
    }
}
