/*
 * Gathers collision diagnostics for one focused tank and detects static walls that its hull is
 * sinking into. PollCollisionDiagnostics069 picks the focused tank round-robin from liveTanks. It
 * then refreshes that tank's solid-collider list, attaching contact sensors along the way, and
 * measures the collider envelope in the hull's debug frame. ProbeStaticHullPenetration190 and
 * ReportPhysicsContact069 both write the shared recentWall* fields (outward direction, time, tank
 * position, blocker name) for the planner to read. DrawColliderOverlay069 turns the sampled fields
 * into an IMGUI text panel, with world-space boxes and a contact cross drawn over the scene.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using HarmonyLib;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Returns the first live tank with a non-null anchor, searching circularly from
        /// debugFocusIndex069, and stores the winner's index so focus stays on it. For example,
        /// with 3 tanks, index 2, and tank 2 lacking an anchor, the search wraps to index 0 and
        /// focus moves there. Returns null when the list is empty or no tank has an anchor.
        /// </summary>
        static WW2TankStandOffAI SelectedColliderTank069()
        {
            int allLive = liveTanks.Count;
            if (allLive == 0) return null;
            // Clamps a stale index left over after tanks were removed, so the modulo walk below
            // starts inside the list.
            if (debugFocusIndex069 >= allLive) debugFocusIndex069 = 0;
            for (int checkedCount = 0; checkedCount < allLive; checkedCount += 1)
            {
                int candidateIndex = (debugFocusIndex069 + checkedCount) % allLive;
                WW2TankStandOffAI candidate = liveTanks[candidateIndex];
                if (candidate != null && candidate.anchor != null)
                {
                    debugFocusIndex069 = candidateIndex;
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts a collider as solid only when it is enabled, not a trigger, active in the
        /// hierarchy, and has a world bounds size above 0.01 in length (squared 0.0001). This rules
        /// out degenerate zero-size shapes.
        /// </summary>
        static bool DebugHasSolidCollider069(Collider col)
        {
            return col != null && col.enabled && !col.isTrigger && col.gameObject.activeInHierarchy && col.bounds.size.sqrMagnitude > 0.0001f;
        }

        void ScanSolidColliders069()
        {
            debugSolidColliders069.Clear();
            // The true flag also returns colliders on inactive children, but the solid filter
            // drops them again.
            Collider[] all = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < all.Length; i += 1)
            {
                Collider c = all[i];
                if (!DebugHasSolidCollider069(c)) continue;
                debugSolidColliders069.Add(c);
                // Every solid collider gets a sensor that reports back to this tank, reusing an
                // existing sensor instead of adding a duplicate.
                MelsavelTankContactSensor069 contactSensor = c.GetComponent<MelsavelTankContactSensor069>();
                if (contactSensor == null) contactSensor = c.gameObject.AddComponent<MelsavelTankContactSensor069>();
                contactSensor.Owner = this;
                Rigidbody rb = c.attachedRigidbody;
                // When the collider is driven by a separate rigidbody object inside this tank's
                // own hierarchy, that object gets a sensor too. Contacts routed to the rigidbody's
                // object then also reach this tank. Rigidbodies outside the hierarchy are left
                // untouched.
                if (rb != null && rb.gameObject != c.gameObject && (rb.transform == transform || rb.transform.IsChildOf(transform)))
                {
                    MelsavelTankContactSensor069 rbContactSensor = rb.GetComponent<MelsavelTankContactSensor069>();
                    if (rbContactSensor == null) rbContactSensor = rb.gameObject.AddComponent<MelsavelTankContactSensor069>();
                    rbContactSensor.Owner = this;
                }
            }
        }

        /// <summary>
        /// Grows the min/max box with the 8 corners of one collider, expressed relative to
        /// reference and un-rotated by invRotation. hasValue starts false for the first corner so
        /// min and max are seeded from it rather than from zero.
        /// </summary>
        static void AccumulateCollider069(Collider collider, Vector3 reference, Quaternion invRotation, ref bool hasValue, ref Vector3 min, ref Vector3 max)
        {
            Bounds worldBounds = collider.bounds;
            Bounds local;
            bool usesCollectionLocalBounds = false;
            BoxCollider box = collider as BoxCollider;
            MeshCollider mesh = collider as MeshCollider;
            // Box and mesh colliders supply exact local-space bounds that are transformed corner
            // by corner. Any other shape falls back to its world-axis AABB, which is looser when
            // the collider is rotated.
            if (box != null)
            {
                local = new Bounds(box.center, box.size);
                usesCollectionLocalBounds = true;
            }
            else if (mesh != null && mesh.sharedMesh != null)
            {
                local = mesh.sharedMesh.bounds;
                usesCollectionLocalBounds = true;
            }
            else
            {
                local = worldBounds;
            }
            for (int x = -1; x <= 1; x += 2)
            {
                for (int y = -1; y <= 1; y += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 localCorner = local.center + Vector3.Scale(local.extents, new Vector3(x, y, z));
                        // Only local bounds need TransformPoint; world-AABB corners are already in
                        // world space.
                        Vector3 worldCorner = usesCollectionLocalBounds ? collider.transform.TransformPoint(localCorner) : localCorner;
                        // Moves the corner into the debug frame. For instance, a corner 2 m ahead
                        // and 1 m to the right of the reference on a yaw-rotated hull projects to
                        // roughly (1, 0, 2).
                        Vector3 projected = invRotation * (worldCorner - reference);
                        if (!hasValue)
                        {
                            min = max = projected;
                            hasValue = true;
                        }
                        else
                        {
                            min = Vector3.Min(min, projected);
                            max = Vector3.Max(max, projected);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the focused tank's visual footprint and native collider envelope at most once
        /// every 0.38 s. Unscaled time keeps the sampling going when time scale is zero.
        /// </summary>
        void SampleCollisionInspector069()
        {
            if (Time.unscaledTime < debugNextScan069) return;
            debugNextScan069 = Time.unscaledTime + 0.38f;
            WW2TankVisual visual = GetComponent<WW2TankVisual>();
            Transform debugSpace = visual != null ? visual.ColliderDebugVisualRoot069 : null;
            Vector3 reference = debugSpace != null ? debugSpace.position : anchor.position;
            // Uses the visual debug root's full pose when there is one, and otherwise the anchor's
            // position with yaw only. That way pitch and roll of the anchor do not tilt the
            // measured box.
            Quaternion invRotation = Quaternion.Inverse(debugSpace != null ? debugSpace.rotation : Quaternion.Euler(0f, anchor.eulerAngles.y, 0f));

            // Leaves debugHasVisual069 false when there is no visual component or the footprint
            // query fails; the overlay then shows "unavailable".
            debugHasVisual069 = visual != null && visual.TryGetHullFootprint069(out debugVisualMin069, out debugVisualMax069, out debugAuthoredLength069, out debugAuthoredWidth069);

            ScanSolidColliders069();
            debugHasNative069 = false;
            debugNativeCount069 = 0;
            debugNativeMin069 = debugNativeMax069 = Vector3.zero;
            // The native envelope is reset and rebuilt from scratch each sample, so removed
            // colliders cannot leave a stale extent behind.
            for (int i = 0; i < debugSolidColliders069.Count; i += 1)
            {
                Collider col = debugSolidColliders069[i];
                if (!DebugHasSolidCollider069(col)) continue;
                debugNativeCount069 += 1;
                AccumulateCollider069(col, reference, invRotation, ref debugHasNative069, ref debugNativeMin069, ref debugNativeMax069);
            }
        }

        /// <summary>
        /// Samples only the single focused tank each call; unfocused tanks keep their last values.
        /// </summary>
        public static void PollCollisionDiagnostics069()
        {
            WW2TankStandOffAI focused = SelectedColliderTank069();
            if (focused != null) focused.SampleCollisionInspector069();
        }

        /// <summary>
        /// Checks with the narrow phase whether this tank's convex hull colliders overlap static,
        /// non-floor walls. If so, it records the deepest outward push as the recent wall. Probes
        /// run at most every 0.45 s. Between probes, a hit counts as ongoing for 0.48 s, which
        /// bridges the gap. It returns false outside the battle phase and for a missing or
        /// kinematic body.
        /// </summary>
        bool ProbeStaticHullPenetration190(bool forceAfterStall)
        {
            if (anchor == null || body == null || body.isKinematic || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return false;
            if (Time.time < nextPenetrationProbe190) return Time.time - lastPenetrationAt190 < 0.48f;
            nextPenetrationProbe190 = Time.time + 0.45f;
            penetrationPairs190 = 0;
            penetrationStatus190 = "no measured STATIC side penetration";
            lastPenetrationDepth190 = 0f;
            // The tank's own collider array is rebuilt only every 4 s; between refreshes the
            // cached array is reused.
            if (ownStructuralCandidates190 == null || Time.time >= nextStructuralRefresh190)
            {
                ownStructuralCandidates190 = GetComponentsInChildren<Collider>(true);
                nextStructuralRefresh190 = Time.time + 4f;
            }
            if (ownStructuralCandidates190 == null || ownStructuralCandidates190.Length == 0)
            {
                penetrationStatus190 = "no native colliders found";
                return false;
            }
            Vector3 heading = Horizontal(anchor.forward);
            float ground;
            if (heading.sqrMagnitude < 0.01f || !GroundY(anchor.position, out ground, false))
            {
                penetrationStatus190 = "heading/ground unavailable";
                return false;
            }
            // The search box reaches 0.45 m beyond the hull front, rear and each side.
            float front = HullFront68 + 0.45f;
            float rear = HullRear68 + 0.45f;
            // The box is centred halfway between the padded front and rear ends, 1 m above ground.
            // For example, with front 3.45 and rear 2.45 the centre sits 0.5 m ahead of the anchor
            // and the half-length of 2.95 spans from -2.45 to 3.45. Vertically it covers
            // ground-0.1 to ground+2.1.
            Vector3 localCenter = new Vector3(anchor.position.x, ground + 1.0f, anchor.position.z) + heading * ((front - rear) * 0.5f);
            Vector3 half = new Vector3(EffectiveHalfWidth + 0.45f, 1.1f, (front + rear) * 0.5f);
            int found = Physics.OverlapBoxNonAlloc(localCenter, half, penetrationCandidates190, Quaternion.LookRotation(heading, Vector3.up), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped colliders, so the probe gives up and leaves handling
            // to the normal planner.
            if (found >= penetrationCandidates190.Length)
            {
                penetrationStatus190 = "probe saturated: normal planner remains";
                return false;
            }
            int wallCount = 0;
            for (int i = 0; i < found; i += 1)
            {
                Collider candidate = penetrationCandidates190[i];
                // Keeps only solid colliders with no rigidbody, so tanks and other moving bodies
                // are never treated as walls. It also skips colliders the nav code ignores and low
                // floor pieces.
                if (!DebugHasSolidCollider069(candidate) || IgnoreNavCollider329(candidate) || candidate.attachedRigidbody != null || IsLowFloorCollider(candidate, ground)) continue;
                staticWallCandidates190[wallCount++] = candidate;
            }
            Collider best = null;
            Vector3 bestAway = Vector3.zero;
            float bestDepth = 0f;
            int callbacks = 0;
            for (int i = 0; i < ownStructuralCandidates190.Length; i += 1)
            {
                Collider own = ownStructuralCandidates190[i];
                // ComputePenetration needs convex shapes, so only primitive colliders and convex
                // mesh colliders of the structural hull are tested.
                if (!IsStructuralExtentCollider0934(own)) continue;
                MeshCollider ownMesh = own as MeshCollider;
                if (!(own is BoxCollider || own is SphereCollider || own is CapsuleCollider || (ownMesh != null && ownMesh.convex))) continue;
                callbacks += 1;
                for (int z = 0; z < wallCount; z += 1)
                {
                    Vector3 direction;
                    float depth;
                    bool hit;
                    // An exception from a single pair skips only that pair, not the whole probe.
                    try { hit = Physics.ComputePenetration(own, own.transform.position, own.transform.rotation, staticWallCandidates190[z], staticWallCandidates190[z].transform.position, staticWallCandidates190[z].transform.rotation, out direction, out depth); }
                    catch (Exception) { continue; }
                    // Overlaps shallower than 0.045 m are ignored. So are mostly vertical
                    // separations (|y| above 0.65), which are floor or roof contacts rather than
                    // side walls.
                    if (!hit || depth < 0.045f || Mathf.Abs(direction.y) > 0.65f) continue;
                    Vector3 away = Horizontal(direction);
                    if (away.sqrMagnitude < 0.01f) continue;
                    penetrationPairs190 += 1;
                    // Only the deepest pair sets the outward direction; penetrationPairs190 still
                    // counts every qualifying pair.
                    if (depth > bestDepth) { best = staticWallCandidates190[z]; bestAway = away.normalized; bestDepth = depth; }
                }
            }
            // With no convex hull collider tested, the probe cannot decide and leaves detection to
            // the contact callbacks.
            if (callbacks == 0) { penetrationStatus190 = "no convex native hull collider (callback fallback)"; return false; }
            if (best == null) return false;
            lastPenetrationAt190 = Time.time;
            lastPenetrationDepth190 = bestDepth;
            penetrationCollider190 = best.name;
            penetrationStatus190 = "STATIC overlap " + penetrationCollider190 + " depth=" + bestDepth.ToString("F2") + " pair(s)=" + penetrationPairs190;
            // These writes use the same recentWall fields as ReportPhysicsContact069, so both
            // sources feed one shared record of the wall escape.
            recentWallAway077 = bestAway;
            recentWallTime077 = Time.time;
            recentWallTankPosition0931288 = anchor.position;
            recentWallName077 = best.name + " (narrow phase)";
            if (MelsavelDiagnostics.Verbose && Time.time - lastPenetrationLog190 > 2.0f)
            {
                lastPenetrationLog190 = Time.time;
                UnityEngine.Debug.Log("[MelsavelNav190] " + Kind + " confirmed " + penetrationStatus190 + " outward=" + bestAway.ToString("F2") + " | stalled=" + forceAfterStall);
            }
            return true;
        }

        /// <summary>
        /// Called by the contact sensors. Only side contacts pass the filter: normals with y of
        /// 0.66 or more (ground) and below -0.72 (overhead) are dropped. Contacts with static
        /// colliders update the shared recentWall record; the debug fields and the log are written
        /// only in verbose mode.
        /// </summary>
        public void ReportPhysicsContact069(Collider ours, Collider other, Vector3 point, Vector3 normal)
        {
            if (ours == null || other == null || other.isTrigger || normal.y >= 0.66f || normal.y < -0.72f) return; // ACTIVE contact only; ground/passive overlap is not a blocker.
            if (other.attachedRigidbody == null && anchor != null)
            {
                Vector3 fromOther = Horizontal(anchor.position - point);
                Vector3 away = Horizontal(normal);
                // If the normal is nearly vertical, the direction from the contact point to the
                // tank is used instead. A normal pointing toward the wall is flipped so that away
                // always points from the contact toward the tank.
                if (away.sqrMagnitude < 0.01f) away = fromOther; else if (fromOther.sqrMagnitude > 0.01f && Vector3.Dot(away, fromOther) < 0f) away = -away;
                if (away.sqrMagnitude > 0.01f) { recentWallAway077 = away.normalized; recentWallTime077 = Time.time; recentWallTankPosition0931288 = anchor.position; recentWallName077 = other.name; }
            }
            if (!MelsavelDiagnostics.Verbose) return;
            string oursName = ours.name + " [" + ours.GetType().Name + "]";
            string otherName = other.name + " [" + other.GetType().Name + "]";
            debugContactOur069 = oursName;
            debugContactOther069 = otherName;
            debugContactPoint069 = point;
            debugContactTime069 = Time.time;
            // The log is limited to one line every 2 s in total, whatever pair is touching, though
            // the pair key is remembered each time a line is logged.
            string key = ours.GetInstanceID() + ":" + other.GetInstanceID();
            if (Time.time >= debugNextContactLog069)
            {
                debugPreviousContactKey069 = key;
                debugNextContactLog069 = Time.time + 2f;
                Debug.Log("[MelsavelCollider069] " + Kind + " contact: " + oursName + " touching " + otherName + " at " + point.ToString("F2"));
            }
        }

        /// <summary>
        /// Draws a world-space segment as a rotated, stretched white texture in IMGUI screen space.
        /// </summary>
        static void DrawGUIWorldLine069(Vector3 a, Vector3 b, Camera camera, Color color, float thickness)
        {
            Vector3 ga = camera.WorldToScreenPoint(a);
            Vector3 gb = camera.WorldToScreenPoint(b);
            // A screen z near or below zero means an end is at or behind the camera, where its
            // projection would flip, so the line is skipped.
            if (ga.z <= 0.05f || gb.z <= 0.05f) return;
            // Screen coordinates have y up while GUI coordinates have y down, hence the
            // subtraction from Screen.height.
            Vector2 pa = new Vector2(ga.x, Screen.height - ga.y); Vector2 pb = new Vector2(gb.x, Screen.height - gb.y);
            Vector2 delta = pb - pa;
            float length = delta.magnitude;
            if (length < 0.1f) return;
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color;
            GUI.color = color;
            // The atan2 result is converted from radians to degrees for RotateAroundPivot;
            // GUI.matrix is restored afterwards so later GUI calls are not rotated.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * 57.29578f, pa);
            GUI.DrawTexture(new Rect(pa.x, pa.y - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix; GUI.color = oldColor;
        }

        static void DrawWorldBox069(Vector3[] corners, Camera camera, Color tint, float thickness)
        {
            // Corner indices encode x, y and z in bits 0, 1 and 2. Each pair joins two corners
            // that differ in exactly one bit, which gives the 12 edges of a box.
            int[] segments = { 0, 1, 0, 2, 0, 4, 1, 3, 1, 5, 2, 3, 2, 6, 3, 7, 4, 5, 4, 6, 5, 7, 6, 7 };
            for (int i = 0; i < segments.Length; i += 2) DrawGUIWorldLine069(corners[segments[i]], corners[segments[i + 1]], camera, tint, thickness);
        }

        static Vector3[] BoxCorners069(Bounds b, Transform transform, bool local)
        {
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i += 1)
            {
                // Bit set means +extent and bit clear means -extent. Index 5 (binary 101), for
                // example, is (+x, -y, +z).
                Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                corners[i] = local ? transform.TransformPoint(p) : p;
            }
            return corners;
        }

        /// <summary>
        /// Draws the focused tank's diagnostics over the scene. Cyan boxes mark the solid
        /// colliders, a green box marks the visual footprint, and a red cross marks a contact from
        /// the last 0.75 s.
        /// </summary>
        static void WorldColliderBoxes069(WW2TankStandOffAI tank, Camera camera)
        {
            // IMGUI calls OnGUI for several event types; drawing only on Repaint avoids extra work
            // and drawing calls outside painting.
            if (Event.current.type != EventType.Repaint || camera == null) return;
            int drawn = 0;
            // At most 24 collider boxes are drawn, which bounds the per-frame cost for tanks with
            // many parts.
            for (int i = 0; i < tank.debugSolidColliders069.Count && drawn < 24; i += 1)
            {
                Collider col = tank.debugSolidColliders069[i];
                if (!DebugHasSolidCollider069(col)) continue;
                Bounds local;
                bool localSpace = false;
                BoxCollider box = col as BoxCollider;
                MeshCollider mesh = col as MeshCollider;
                if (box != null) { local = new Bounds(box.center, box.size); localSpace = true; }
                else if (mesh != null && mesh.sharedMesh != null) { local = mesh.sharedMesh.bounds; localSpace = true; }
                else local = col.bounds;
                DrawWorldBox069(BoxCorners069(local, col.transform, localSpace), camera, new Color(0.12f, 0.9f, 1f, 0.8f), 1.6f);
                drawn += 1;
            }

            WW2TankVisual visual = tank.GetComponent<WW2TankVisual>();
            Transform debugSpace = visual != null ? visual.ColliderDebugVisualRoot069 : null;
            // The footprint is drawn in the visual root's local space. It is skipped when the root
            // is missing or the last sample had no footprint.
            if (debugSpace != null && tank.debugHasVisual069)
            {
                Vector3 center = (tank.debugVisualMin069 + tank.debugVisualMax069) * 0.5f;
                Vector3 size = tank.debugVisualMax069 - tank.debugVisualMin069;
                DrawWorldBox069(BoxCorners069(new Bounds(center, size), debugSpace, true), camera, new Color(0.23f, 1f, 0.35f, 0.9f), 2.2f);
            }

            if (Time.time - tank.debugContactTime069 < 0.75f)
            {
                Vector3 p = tank.debugContactPoint069;
                DrawGUIWorldLine069(p + Vector3.up * 0.32f, p - Vector3.up * 0.32f, camera, Color.red, 3f);
                DrawGUIWorldLine069(p + Vector3.right * 0.32f, p - Vector3.right * 0.32f, camera, Color.red, 3f);
            }
        }

        /// <summary>
        /// Renders the inspector panel for the focused tank when verbose diagnostics are on or the
        /// inspector is open. It reads values cached by the sampler and the navigation code rather
        /// than measuring anything itself.
        /// </summary>
        public static void DrawColliderOverlay069()
        {
            if (!MelsavelDiagnostics.Verbose && !InspectorOpen150) return;
            WW2TankStandOffAI tank = SelectedColliderTank069();
            if (tank == null) return;
            // The panel is at most 475 px wide, shrinks on narrow screens, and stays right-aligned
            // with a 10 px margin.
            float width = Mathf.Min(475f, Screen.width - 20f);
            float x = Mathf.Max(10f, Screen.width - width - 10f);
            float y = 55f;
            string visualSize = "unavailable";
            string visualMesh = "unavailable";
            string nativeSize = "unavailable";
            string overhang = "unavailable";
            if (tank.debugHasVisual069)
            {
                Vector3 visualExtent = tank.debugVisualMax069 - tank.debugVisualMin069;
                visualSize = tank.debugAuthoredWidth069.ToString("F2") + " W x " + tank.debugAuthoredLength069.ToString("F2") + " L";
                visualMesh = visualExtent.x.ToString("F2") + " W x " + visualExtent.z.ToString("F2") + " L x " + visualExtent.y.ToString("F2") + " H";
            }
            if (tank.debugHasNative069)
            {
                Vector3 nativeExtent = tank.debugNativeMax069 - tank.debugNativeMin069;
                nativeSize = nativeExtent.x.ToString("F2") + " W x " + nativeExtent.z.ToString("F2") + " L x " + nativeExtent.y.ToString("F2") + " H";
                if (tank.debugHasVisual069)
                {
                    // Overhang is how far the native envelope reaches past the visual box on each
                    // side, clamped at zero. For example, a visual min x of -1.5 and a native min
                    // x of -1.7 yield L 0.20.
                    float left = Mathf.Max(0f, tank.debugVisualMin069.x - tank.debugNativeMin069.x);
                    float right = Mathf.Max(0f, tank.debugNativeMax069.x - tank.debugVisualMax069.x);
                    float front = Mathf.Max(0f, tank.debugNativeMax069.z - tank.debugVisualMax069.z);
                    float rear = Mathf.Max(0f, tank.debugVisualMin069.z - tank.debugNativeMin069.z);
                    overhang = "L " + left.ToString("F2") + "  R " + right.ToString("F2") + "  front " + front.ToString("F2") + "  rear " + rear.ToString("F2");
                }
            }
            // Uses the same 0.75 s window as the red contact cross, so the text and the marker
            // agree.
            string lastSideHit = Time.time - tank.debugContactTime069 < 0.75f ? tank.debugContactOur069 + " -> " + tank.debugContactOther069 : "No recent SIDE contact reported";
            MelsavelTankBarrelGhost ghost = tank.GetComponent<MelsavelTankBarrelGhost>();
            string ghostState = ghost != null ? ghost.DisabledWeaponColliders0933 + " nonblocking | last " + ghost.LastWeaponCollider0933 : "not attached";
            string nativeHull = tank.nativeMeasured0934 ? "F " + tank.nativeFront0934.ToString("F2") + " / R " + tank.nativeRear0934.ToString("F2") + " / half-W " + tank.EffectiveHalfWidth.ToString("F2") + " | raw " + tank.nativeRawLength0937.ToString("F2") + "L x " + tank.nativeRawWidth0937.ToString("F2") + "W" : "pending (fallback clearance)";
            float rows = 550f;
            // Measures speed along the opposite of reverseHeading, with motion the other way
            // clamped to zero.
            float rearMotion = tank.body != null && tank.reverseHeading.sqrMagnitude > 0.01f ? Mathf.Max(0f, Vector3.Dot(tank.body.velocity, -tank.reverseHeading.normalized)) : 0f;
            string reverseState = tank.mode == DriveMode.Reverse ? "target " + 8f.ToString("F1") + " | actual " + rearMotion.ToString("F1") + " | rear " + (tank.rearClear ? "clear" : "BLOCKED") : "inactive";
            // The motor line is shown only if a motor decision was recorded within the last 1.2 s.
            string motorStatus = Time.time - tank.lastMotorDecision0935 < 1.2f ? tank.motorCommand0935.ToString("F2") + " | " + tank.motorReason0935 : "native movement hook not called recently";
            Rect debugRect = new Rect(x, y, width, rows);
            GUI.Box(debugRect, "COLLIDER INSPECTOR v150  (F10 next / Shift+F10 hide)\n" +
                "Tank " + (debugFocusIndex069 + 1) + "/" + liveTanks.Count + " " + tank.Kind + "  |  ACTIVE solid colliders: " + tank.debugNativeCount069 + "\n" +
                "Authored hull: " + visualSize + "  [code units]\n" +
                "GREEN visible hull/track mesh: " + visualMesh + "\n" +
                "CYAN native solid collider envelope: " + nativeSize + "\n" +
                "Overhang past visible mesh: " + overhang + "\n" +
                "RED most recent physical side contact:\n" + lastSideHit + "\n" +
                "NATIVE BARREL PATCH v93.3: " + ghostState + "\n" +
                "NAV HULL v93.4/v93.7: " + nativeHull + "\n" +
                "v150 REJECTING COLLIDER: " + tank.lastHullBlocker150 + (Time.time - tank.lastHullBlockerAt150 < 6f ? " [RECENT]" : "") + "\n" +
                "v150 STAGED REAR EXIT: " + tank.rearStageState150 + "\n" +
                "GLOBAL v122 F11 " + (GlobalRouteTest121 ? "ON" : "OFF") + ": " + tank.globalStatus121 + " | coarse " + (tank.globalSearching121 ? "searching" : tank.globalRouteActive121 ? "following" : "inactive") + "\n" +
                "MOTOR v93.5: " + motorStatus + "\n" +
                "UNIFIED MOTOR v93.10: " + tank.unifiedMotorState09310 + " | requested " + tank.unifiedMotorDesired09310.ToString("F1") + " | measured " + tank.unifiedMotorMeasured09310.ToString("F1") + " | wait releases " + tank.unifiedMotorWaitReleases09310 + "\n" +
                "ACTIVE MOTOR GROUND CHECK: " + tank.unifiedMotorLaneReason0931273 + " | cached clear " + tank.unifiedMotorLaneClear09310 + "\n" +
                "REVERSE v93.11 TEST: " + reverseState + "\n" +
                "RETURN LANE v93.12.27: " + tank.blockedReturnStatus0931227 + (Time.time < tank.blockedReturnUntil0931227 ? " (avoid " + (tank.blockedReturnUntil0931227 - Time.time).ToString("F0") + "s)" : " (expired)") + "\n" +
                "PREDICTIVE ROUTES v93.12: " + tank.predictiveRouteStatus09312 + " | route probes " + tank.predictiveRouteProbes09312 + " | recovery resets " + tank.resetRecoveryEscalations09312 + "\n" +
                "CORNER/TRAFFIC v93.11: " + tank.cornerTrafficStatus09311 + " | PRE-WALL v93.12.41: " + tank.preWallStatus0931238 + " | backout jams " + tank.jammedBackoutCount0931241 + (Time.time < tank.jammedBackoutUntil0931241 ? " [corner remembered]" : "") + " | yaw rad/s " + (tank.body == null ? "no body" : tank.body.angularVelocity.y.ToString("F2")) + " | yaw locked " + ((tank.body != null && (tank.body.constraints & RigidbodyConstraints.FreezeRotationY) != 0) ? "YES" : "NO") + " | corner backouts " + tank.cornerBackouts09311 + " | traffic backouts " + tank.trafficBackouts09311 + "\n" +
                "SOLO WAIT v170: " + tank.soloWaitPathStatus170 + "\n" +
                "NO-YAW EXIT v192: " + tank.verifiedDeadlockExitStatus192 + " | tries " + tank.verifiedDeadlockExitAttempts192 + "\n" +
                "CONTACT RECOVERY v93.7: " + tank.jamStatus0937 + "\n" +
                "DEADLOCK v93.9: " + tank.deadlockState0939 + " | short exits " + tank.deadlockEscapes0939 + "\n" +
                "Bounds are conservative; rotate/mesh shapes can inflate them.\nIf nothing reports, contact may not reach this collider component.");
            // Camera.main may be null; WorldColliderBoxes069 then returns without drawing.
            WorldColliderBoxes069(tank, Camera.main);
            MelsavelHullMG072 hullMg072 = tank.GetComponent<MelsavelHullMG072>();
            // The hull gun's own inspector is placed 7 px below the 550 px panel, using the same x
            // and width.
            if (hullMg072 != null) hullMg072.DrawCollisionInspector087(Camera.main, x, y + rows + 7f, width);
        }
    }
}
