/*
 * Replaces the on-screen look of a unit's wheeled gun cart with a separately built cart model,
 * leaving the native objects in place. Start retries TryBuild for a few seconds. TryBuild picks
 * the unit's own cart renderers and the two wheels farthest apart horizontally, samples their
 * geometry, creates the model, and hides the native renderers only after a first successful
 * UpdatePose. Each LateUpdate then places the model from the live wheel positions. A pose failure
 * or OnDestroy goes through RestoreVisual, which puts the renderers back in their recorded states
 * and destroys the model.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    // Independent visual only; the native unit, projectile, effects, and audio remain in charge.
    internal sealed class MelsavelWW1Visual346 : MonoBehaviour
    {
        internal const string Label = "Melsavel WW1 Machine Gun";

        GameObject model;
        MeshRenderer wheelA;
        MeshRenderer wheelB;
        MeshRenderer barrel;
        /// <summary>
        /// hidden and oldEnabled are parallel arrays: oldEnabled[i] is the enabled state hidden[i]
        /// had before hiding, and RestoreVisual applies it back.
        /// </summary>
        Renderer[] hidden;
        bool[] oldEnabled;
        float wheelScale;
        /// <summary>
        /// Once haveRotation is set, this previous-frame rotation fixes which of the two
        /// axle-perpendicular headings is used.
        /// </summary>
        Quaternion lastRotation = Quaternion.identity;
        Vector3[] nativeWheelPointsA;
        Vector3[] nativeWheelPointsB;
        /// <summary>
        /// Model mesh points expressed in the model root's local space, so the root's matrix alone
        /// places all of them.
        /// </summary>
        Vector3[] modelSupportPoints;
        float lastContactOffset;
        bool reportedNativeComponents;

        // Fixed local wheel/barrel landmarks. Equal wheel renderers make child-bounds order unsafe.
        Vector3 localA;
        Vector3 localB;
        Vector3 localBarrel;
        bool haveRotation;

        // Same-frame cart geometry for Cavalry Gun's direct spawn targeting.
        internal Vector3 BarrelHeading356 =>
            model != null && model.activeInHierarchy ? model.transform.forward : Vector3.zero;
        /// <summary>
        /// With a model this is a fixed local point, scaled along with the model by wheelScale;
        /// without one it estimates a point from the unit's own transform.
        /// </summary>
        internal Vector3 Muzzle352 => model != null
            ? model.transform.TransformPoint(new Vector3(0f, 0.30f, 0.82f))
            : transform.position + transform.up * 1.5f + transform.forward * 0.9f;

        /// <summary>
        /// For example "Gun_Barrel 1" becomes "gunbarrel1", so token matching ignores underscores,
        /// spaces and case.
        /// </summary>
        static string Clean(string name) => name.Replace("_","").Replace(" ","").ToLowerInvariant();
        /// <summary>
        /// Walks from node up through its parents and stops before stop, so the unit root's own
        /// name never matches. It ends at the scene root if stop is not an ancestor.
        /// </summary>
        static bool PathContains(Transform node, Transform stop, string token)
        {
            for (Transform t = node; t != null && t != stop; t = t.parent)
                if (Clean(t.name).Contains(token)) return true;
            return false;
        }
        /// <summary>
        /// Takes only enabled renderers with a mesh whose nearest parent Unit is this object's
        /// Unit, which leaves out renderers of other units nested below.
        /// </summary>
        bool Owned(MeshRenderer r)
        {
            return r != null && r.enabled && r.GetComponentInParent<Unit>() == GetComponent<Unit>() &&
                r.GetComponent<MeshFilter>() is var f && f != null && f.sharedMesh != null;
        }
        /// <summary>
        /// The body and rider tokens are checked first and veto, so a renderer under a "gunner"
        /// node is rejected even if its path also contains "wheel".
        /// </summary>
        bool IsCartPart(MeshRenderer r)
        {
            if (new[]{"humanoid","peasant","clothing","bodypart","gunner","rider","head","hand","foot","arm","leg","torso"}
                .Any(s => PathContains(r.transform, transform, s))) return false;
            return new[]{"gatling","wheel","axle","carriage","chassis","frame","cart","cannon","stand","base"}
                .Any(s => PathContains(r.transform, transform, s));
        }

        IEnumerator Start()
        {
            // 12 tries 0.25 s apart give about 3 s of real time, independent of timeScale; after
            // that the native visual stays.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                if (TryBuild()) { ReportNativeComponents348(); yield break; }
                yield return new WaitForSecondsRealtime(0.25f);
            }
            ReportNativeComponents348();
            Debug.LogWarning("[MelsavelWW1-349] Complete cart not identified; native visual retained. Mesh names: " +
                string.Join(", ", GetComponentsInChildren<MeshRenderer>(true).Select(r => r.name).ToArray()));
        }
        bool TryBuild()
        {
            // Once a model exists, further calls succeed without rebuilding.
            if (model != null) return true;
            try
            {
                var owned = GetComponentsInChildren<MeshRenderer>(true).Where(Owned).ToArray();
                barrel = owned.FirstOrDefault(r => PathContains(r.transform, transform, "gatlinggunbarrel"));
                var wheels = owned.Where(r => PathContains(r.transform, transform, "wheel") && IsCartPart(r)).ToArray();
                if (wheels.Length < 2) return false;

                // Compares every ordered pair, including each wheel with itself, by horizontal
                // squared distance only. For example, centers at x=-0.6 and x=0.6 give best=1.44
                // and wheelScale=1.2.
                float best = 0f;
                foreach (var a in wheels) foreach (var b in wheels)
                    {
                        float d = Vector3.ProjectOnPlane(a.bounds.center - b.bounds.center, Vector3.up).sqrMagnitude;
                        if (d > best) { best = d; wheelA = a; wheelB = b; }
                    }
                // best below 0.01 means the wheels are within 0.1 units horizontally, too close to
                // define an axle.
                if (wheelA == null || wheelB == null || best < 0.01f) return false;

                var hide = owned.Where(r => r == barrel || IsCartPart(r) || PathContains(r.transform, transform, "melsavelww1gameasset350")).ToArray();
                if (hide.Length < 2) return false;

                // Stored in each wheel's local space so TransformPoint in later frames follows the
                // wheel as it moves.
                localA = wheelA.transform.InverseTransformPoint(wheelA.bounds.center);
                localB = wheelB.transform.InverseTransformPoint(wheelB.bounds.center);
                if (barrel != null) localBarrel = barrel.transform.InverseTransformPoint(barrel.bounds.center);
                wheelScale = Mathf.Sqrt(best);
                nativeWheelPointsA = ReadSupportPoints348(wheelA.GetComponent<MeshFilter>().sharedMesh);
                nativeWheelPointsB = ReadSupportPoints348(wheelB.GetComponent<MeshFilter>().sharedMesh);

                model = MelsavelShermanObj.CreateWW1Cart346();
                if (model == null) return false;
                // The model stays inactive until the pose succeeds and the native renderers are
                // hidden, so no frame shows both carts.
                model.SetActive(false);
                // Each mesh's points go from mesh space through that mesh's transform to world,
                // then back into model-root space.
                modelSupportPoints = model.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f != null && f.sharedMesh != null)
                    .SelectMany(f => ReadSupportPoints348(f.sharedMesh)
                        .Select(p => model.transform.InverseTransformPoint(f.transform.TransformPoint(p))))
                    .ToArray();
                // Failing here, RestoreVisual destroys the model while hidden is still null, so no
                // native renderer has been touched and the next try starts clean.
                if (modelSupportPoints.Length == 0 || !UpdatePose())
                {
                    RestoreVisual();
                    return false;
                }

                hidden = hide.Cast<Renderer>().ToArray();
                oldEnabled = hidden.Select(r => r.enabled).ToArray();
                foreach (var r in hidden) r.enabled = false;
                model.SetActive(true);
                Debug.Log("[MelsavelWW1-349] Wheel-contact alignment offset=" + lastContactOffset.ToString("F3") +
                    " modelSupportPoints=" + modelSupportPoints.Length +
                    " native wheel geometry=" + nativeWheelPointsA.Length + "/" + nativeWheelPointsB.Length);
                Debug.Log("[MelsavelWW1-349] Independent OBJ cart active; replaced " + hidden.Length + " native mesh renderers: " +
                    string.Join(", ", hidden.Select(r => r.name).ToArray()));
                return true;
            }
            catch (Exception e)
            {
                // Any exception undoes partial work, such as a created model or disabled
                // renderers.
                RestoreVisual();
                Debug.LogWarning("[MelsavelWW1-346] Cosmetic fallback: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns mesh-space vertices when the mesh is readable, otherwise the eight corners of
        /// its local bounds.
        /// </summary>
        static Vector3[] ReadSupportPoints348(Mesh mesh)
        {
            try { if (mesh.isReadable && mesh.vertices is Vector3[] v && v.Length > 0) return v; }
            catch (Exception) { }
            Bounds b = mesh.bounds; Vector3 mn = b.min; Vector3 mx = b.max;
            return new Vector3[]{
                new Vector3(mn.x,mn.y,mn.z), new Vector3(mn.x,mn.y,mx.z), new Vector3(mn.x,mx.y,mn.z),
                new Vector3(mn.x,mx.y,mx.z), new Vector3(mx.x,mn.y,mn.z), new Vector3(mx.x,mn.y,mx.z),
                new Vector3(mx.x,mx.y,mn.z), new Vector3(mx.x,mx.y,mx.z) };
        }

        /// <summary>
        /// Computes only the world Y of each point, from the second row of the matrix (m10..m13).
        /// Returns NaN when there are no points.
        /// </summary>
        static float LowestWorldY348(Transform t, Vector3[] points)
        {
            if (points == null || points.Length == 0) return float.NaN;
            Matrix4x4 m = t.localToWorldMatrix;
            float lowest = float.PositiveInfinity;
            foreach (Vector3 p in points) lowest = Mathf.Min(lowest, m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13);
            return lowest;
        }

        /// <summary>
        /// Logs once per component, listing the distinct full type names of this unit's weapon-like
        /// behaviours. The flag is set before the try, so a failure is not retried.
        /// </summary>
        void ReportNativeComponents348()
        {
            if (reportedNativeComponents) return;
            reportedNativeComponents = true;
            try
            {
                Unit owner = GetComponent<Unit>();
                string[] names = GetComponentsInChildren<MonoBehaviour>(true)
                    .Where(x => x != null && x.GetComponentInParent<Unit>() == owner &&
                        (x is RangeWeapon || x.GetType().Name.IndexOf("Gatling", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         x.GetType().Name.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0))
                    .Select(x => x.GetType().FullName)
                    .Distinct()
                    .ToArray();
                Debug.Log("[MelsavelWW1-349] Native component inventory: " + string.Join(", ", names));
            }
            catch (Exception e) { Debug.LogWarning("[MelsavelWW1-349] Inventory unavailable: " + e.Message); }
        }

        /// <summary>
        /// Position is the midpoint of the two wheel centers. Returns false when the wheels nearly
        /// coincide or the axle is close to vertical, since no horizontal heading exists then.
        /// </summary>
        bool UpdatePose()
        {
            if (model == null || wheelA == null || wheelB == null) return false;
            Vector3 pa = wheelA.transform.TransformPoint(localA);
            Vector3 pb = wheelB.transform.TransformPoint(localB);
            Vector3 center = (pa + pb) * 0.5f;
            Vector3 axle = pb - pa;
            if (axle.sqrMagnitude < 1e-3f) return false;
            axle.Normalize();

            // The carriage heading is perpendicular to the wheel axle. Require the gun direction
            // to choose the heading, then keep that heading fixed to avoid end-over-end flips.
            Vector3 right = Vector3.Cross(axle, Vector3.up);
            if (right.sqrMagnitude < 1e-3f) return false;
            right.Normalize();
            // The first pose picks the heading sign that points toward the barrel, or toward the
            // unit's forward if there is no barrel or it lies almost on the axle line. Later poses
            // keep the sign nearest the previous forward.
            if (!haveRotation)
            {
                Vector3 towardGun = barrel != null
                    ? barrel.transform.TransformPoint(localBarrel) - center
                    : transform.forward;
                if (Mathf.Abs(Vector3.Dot(right, towardGun)) < 1e-2f) towardGun = transform.forward;
                if (Vector3.Dot(right, towardGun) < 0f) right = -right;
            }
            else if (Vector3.Dot(right, lastRotation * Vector3.forward) < 0f) right = -right;
            // For an axle along +x, right=(0,0,1) and up=(0,1,0), so the model faces +z, upright
            // and square to the axle.
            Vector3 up = Vector3.Cross(right, axle).normalized;
            if (Vector3.Dot(up, Vector3.up) < 0f) up = -up;
            lastRotation = Quaternion.LookRotation(right, up);
            haveRotation = true;
            model.transform.position = center;
            model.transform.rotation = lastRotation;
            model.transform.localScale = Vector3.one * wheelScale;
            // Contact frames belong to the native wheel geometry. Vertical bounds center the cart
            // mass, which on uneven terrain can sink the axle and carriage into the ground.
            float nativeLowestY = Mathf.Min(
                LowestWorldY348(wheelA.transform, nativeWheelPointsA),
                LowestWorldY348(wheelB.transform, nativeWheelPointsB));
            float modelLowestY = LowestWorldY348(model.transform, modelSupportPoints);
            // If the lowest native wheel point is y=0.05 and the model's lowest is y=0.30,
            // dy=-0.25 lowers the model until the two touch.
            float dy = nativeLowestY - modelLowestY;
            if (float.IsNaN(dy) || float.IsInfinity(dy)) return false;
            model.transform.position = center + Vector3.up * dy;
            lastContactOffset = dy;
            return true;
        }

        void LateUpdate()
        {
            if (model == null) return;
            // A failed pose sets model to null, so later frames return early and the native visual
            // stays for good; Start does not run again.
            if (!UpdatePose()) { RestoreVisual(); return; }
            // Disabled again each frame so that renderers enabled elsewhere stay hidden while the
            // model shows.
            foreach (Renderer r in hidden) if (r != null) r.enabled = false;
        }

        /// <summary>
        /// Model visibility follows this component's enabled state.
        /// </summary>
        void OnEnable() { if (model != null) model.SetActive(true); }
        void OnDisable() { if (model != null) model.SetActive(false); }

        /// <summary>
        /// Can run more than once: later calls find nulls and only clear state. The wheel and
        /// barrel references are kept.
        /// </summary>
        void RestoreVisual()
        {
            if (hidden != null && oldEnabled != null)
                for (int i = 0; i < hidden.Length; i++) if (hidden[i] != null) hidden[i].enabled = oldEnabled[i];
            hidden = null; oldEnabled = null; haveRotation = false;
            nativeWheelPointsA = nativeWheelPointsB = modelSupportPoints= null;
            if (model != null) { model.SetActive(false); Destroy(model); }
            model = null;
        }
        /// <summary>
        /// Destroying the component restores the native renderers and removes the model.
        /// </summary>
        void OnDestroy() { RestoreVisual(); }
    }
}
