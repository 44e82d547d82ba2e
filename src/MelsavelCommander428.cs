/*
 * Builds and runs a render-only seated commander figure that sits on a tank's turret or hull, with
 * its own hit points. Configure must run first: it picks the frame transform and a socket point in
 * that frame's local space. SetExposed and Follow place and show the figure. Hurt, Blast and
 * ArcadeSplash431 reduce HP only while it is visible. On first exposure, Build makes the visual by
 * trying three sources in turn: the stock Musketeer blueprint meshes, a baked snapshot of a live
 * Musketeer, and finally primitives. Every mesh and material it creates is tracked so it can be
 * destroyed with the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    // A seated infantry commander shown in the tank hatch.
    // It takes damage only while exposed and hides when its health runs out.
    [DefaultExecutionOrder(20000)]
    public sealed class MelsavelCommander428 : MonoBehaviour
    {
        /// <summary>
        /// Also scales the percent term in Blast; the log text in Hurt hard-codes the same 225.
        /// </summary>
        internal const float MaxHP = 225f;
        /// <summary>
        /// Starts full. Hurt is the only code here that changes it, and it only lowers it.
        /// </summary>
        internal float HP { get; private set; } = MaxHP;
        /// <summary>
        /// Every copied or baked mesh is recorded here, including ones later rejected, so
        /// ClearArt433 and OnDestroy can free them.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Materials created by Make, freed in OnDestroy.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private Unit owner;
        /// <summary>
        /// Root of the visual. It stays null until the first successful SetExposed(true) calls
        /// Build.
        /// </summary>
        private GameObject art;
        private Transform frame;
        /// <summary>
        /// Seat position in frame's local space, set by Configure and read by Follow and
        /// CameraPoint.
        /// </summary>
        private Vector3 socket;
        private MelsavelCommanderHit428 hit;

        /// <summary>
        /// Gate for all damage: nothing hurts the figure while it is hidden or dead.
        /// </summary>
        internal bool Exposed => art && art.activeSelf && HP > 0f;

        /// <summary>
        /// Scans the frame's meshes for the highest hatch, measured by the top of its transformed
        /// bounds. Barrel, muzzle and machine-gun parts are ignored, and so are hatch names
        /// containing "driver".
        /// </summary>
        internal void Configure(Unit tank, Transform hull, Transform turret)
        {
            owner = tank;
            frame = turret ? turret : hull;
            bool foundHatch = false;
            float maxHeight = float.NegativeInfinity;
            Vector3 preferred = Vector3.zero;
            foreach (MeshFilter part in frame.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!part.sharedMesh) continue;
                string name = part.name.ToLowerInvariant();
                if (name.Contains("barrel") || name.Contains("muzzle") || name.Contains("machinegun")) continue;
                Bounds b = part.sharedMesh.bounds;
                // Bounds are in mesh space, so the centre goes through world space into frame
                // space.
                Vector3 localCenter = frame.InverseTransformPoint(part.transform.TransformPoint(b.center));
                float topHeight = float.NegativeInfinity;
                // The top is taken over all 8 bounding-box corners because rotated parts can put
                // any corner highest.
                for (int i = 0; i < 8; i++)
                {
                    // Each bit of i picks the sign on one axis; for example, i = 5 (binary 101)
                    // gives corner centre + (+ex, -ey, +ez).
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    topHeight = Mathf.Max(topHeight, frame.InverseTransformPoint(part.transform.TransformPoint(corner)).y);
                }
                maxHeight = Mathf.Max(maxHeight, topHeight);
                // Among hatches, the one with the higher top replaces the earlier choice.
                if (name.Contains("hatch") && !name.Contains("driver") && (!foundHatch || topHeight > preferred.y))
                {
                    foundHatch = true;
                    preferred = new Vector3(localCenter.x, topHeight, localCenter.z);
                }
            }
            // With no hatch, the seat is the top of the tallest part at x 0, z -0.15. With no
            // usable meshes at all, a height of 0.8 is used.
            socket = foundHatch ? preferred : new Vector3(0f, float.IsNegativeInfinity(maxHeight) ? 0.8f : maxHeight, -0.15f);
        }

        internal void SetExposed(bool value)
        {
            // Hides rather than shows if asked to hide, if the crew is dead, or if Configure has
            // not set owner and frame.
            if (!value || HP <= 0f || !owner || !frame) { if (art) art.SetActive(false); return; }
            if (!art) Build();
            if (!art) return;
            // Placed before activation, so the first visible frame is already at the socket.
            Follow();
            art.SetActive(true);
        }

        /// <summary>
        /// Moves the figure only when called. Yaw follows the frame, but the figure stays upright.
        /// </summary>
        internal void Follow()
        {
            if (!art || !frame) return;
            Vector3 forward = Vector3.ProjectOnPlane(frame.forward, Vector3.up);
            // If the frame points almost straight up or down, the projected forward vector is near
            // zero and LookRotation would be undefined, so world forward is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            art.transform.SetPositionAndRotation(frame.TransformPoint(socket), Quaternion.LookRotation(forward.normalized, Vector3.up));
        }

        /// <summary>
        /// Eye point about 0.72 up and 0.22 forward in the figure's space. Before art exists, it
        /// falls back to a point above the socket.
        /// </summary>
        internal Vector3 CameraPoint => art
            ? art.transform.TransformPoint(new Vector3(0f, 0.72f, 0.22f))
            : frame.TransformPoint(socket) + Vector3.up * 0.72f;
        internal Quaternion CameraRotation => art ? art.transform.rotation : frame.rotation;

        internal void Hurt(float amount)
        {
            // Damage that is non-finite, zero or negative is ignored.
            if (!Exposed || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
            HP = Mathf.Max(0f, HP - amount);
            Debug.Log("[MelsavelCommander428] Crew HP=" + HP.ToString("F1") + "/225");
            // At 0 HP the art is hidden, so Exposed turns false. Later damage is then ignored, and
            // SetExposed(true) will not show the figure again.
            if (HP <= 0f) art.SetActive(false);
        }

        /// <summary>
        /// Linear falloff from a point 0.4 above the figure's base. For example, damage 100,
        /// percent 0.2, radius 4 and distance 1 give (100 + 0.2×225) × 0.75 = 108.75.
        /// </summary>
        internal void Blast(Vector3 point, float radius, float damage, float percent)
        {
            if (!Exposed || radius <= 0f) return;
            float distance = Vector3.Distance(point, art.transform.position + Vector3.up * 0.4f);
            if (distance > radius) return;
            Hurt((Mathf.Max(0f, damage) + Mathf.Max(0f, percent) * MaxHP) * Mathf.Clamp01(1f - distance / radius));
        }

        internal void ArcadeSplash431(Unit source, Vector3 center, float radius)
        {
            // Ignores splashes from the owner itself and from its own team. The damage amount
            // comes from MelsavelArcadeHE276 for the measured distance.
            if (!Exposed || !owner || !source || source == owner || source.Team == owner.Team) return;
            float distance = Vector3.Distance(center, art.transform.position + Vector3.up * 0.4f);
            Hurt(MelsavelArcadeHE276.DamageAtDistance(distance, radius));
        }

        private void Build()
        {
            // Created inactive, so pieces stay hidden until SetExposed activates it.
            art = new GameObject("MelsavelCommander428_RenderOnly");
            art.SetActive(false);
            string source = "primitive fallback";
            bool built = false;
            try
            {
                // Exceptions from either copy path are logged and treated as a failure, so the
                // next source is tried.
                built = CopyStockMusketeer433();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MelsavelCommander433] Stock art unavailable: " + ex.Message);
            }
            if (built)
            {
                source = "stock blueprint meshes";
            }
            else
            {
                // A partially built visual would otherwise mix two different skeletons.
                ClearArt433();
                try { built = CopyMusketeer(); }
                catch (Exception ex) { Debug.LogWarning("[MelsavelCommander433] Live art unavailable: " + ex.Message); }
                if (built) source = "live renderer snapshot";
            }
            // The primitive figure is the last resort, so art always ends up with some visual.
            if (!built) { ClearArt433(); BuildFallback(); }
            // The hit component is given a back-reference to this state.
            hit = art.AddComponent<MelsavelCommanderHit428>();
            hit.State = this;
            // A kinematic, gravity-free rigidbody keeps physics from moving the figure, which
            // Follow places directly.
            Rigidbody rb = art.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            // A trigger box about 0.48 wide and 0.78 tall, matching the seated figure, serves as
            // the hit volume.
            BoxCollider box = art.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.39f, 0f);
            box.size = new Vector3(0.48f, 0.78f, 0.36f);
            box.isTrigger = true;
            Debug.Log("[MelsavelCommander433] Render-only crew created; source=" + source);
        }

        private void ClearArt433()
        {
            // Destroy is deferred to the end of the frame, so children are deactivated first to
            // vanish at once. Freed meshes are removed from the tracking list; materials are left
            // alone.
            foreach (Transform child in art.transform) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
            meshes.Clear();
        }

        /// <summary>
        /// One copied mesh with its renderer's materials and its vertices in body-root space. These
        /// are edited and written back by RenderUpperBody433.
        /// </summary>
        private sealed class Part { internal Mesh Mesh; internal Material[] Materials; internal Vector3[] Vertices; }

        /// <summary>
        /// Candidate anchor bones per gear slot, right side first. Callers use the first one that
        /// exists.
        /// </summary>
        private static string[] GearBones433(UnitRig.GearType gear)
        {
            switch (gear)
            {
                case UnitRig.GearType.Head: return new[] { "M_Head" };
                case UnitRig.GearType.Neck: return new[] { "M_Neck" };
                case UnitRig.GearType.Shoulder: return new[] { "M_Shoulder_Right", "M_Shoulder_Left" };
                case UnitRig.GearType.Torso: return new[] { "M_Torso" };
                case UnitRig.GearType.Arm: return new[] { "M_Arm_Right", "M_Arm_Left" };
                case UnitRig.GearType.Wrist: return new[] { "M_Wrist_Right", "M_Wrist_Left" };
                case UnitRig.GearType.Waist: return new[] { "M_Waist" };
                default: return new string[0]; // other gear is not shown
            }
        }

        /// <summary>
        /// For each LODGroup, drops renderers that appear only in lower LODs so the copy does not
        /// stack several detail levels. Only mesh and skinned mesh renderers are returned.
        /// </summary>
        private static Renderer[] StockRenderers433(GameObject root)
        {
            HashSet<Renderer> excluded = new HashSet<Renderer>();
            foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                if (lods.Length == 0) continue;
                HashSet<Renderer> highest = new HashSet<Renderer>(lods[0].renderers);
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers)
                        if (r && !highest.Contains(r)) excluded.Add(r);
            }
            // Weapon renderers are left out.
            return root.GetComponentsInChildren<Renderer>(true).Where(r => r &&
                !excluded.Contains(r) && (r is MeshRenderer || r is SkinnedMeshRenderer) &&
                !r.GetComponentInParent<WeaponItem>()).ToArray();
        }

        private bool AddStockPart433(Renderer r, Transform sourceRoot, Transform bodyRoot,
                                     Transform attachment, Dictionary<string, Transform> bodyBones,
                                     List<Part> parts)
        {
            // Three paths: an attached skinned prop is CPU-skinned onto the body's bones; a body
            // skinned mesh is baked; a static mesh is copied if readable. Any other case returns
            // false and adds nothing.
            Mesh baked = null;
            Vector3[] posed = null;
            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            if (skinned && skinned.sharedMesh)
            {
                // Readable attached meshes are skinned onto the body's bones by
                // name; other skinned body meshes are baked as they stand.
                if (attachment && skinned.sharedMesh.isReadable)
                {
                    Mesh source = skinned.sharedMesh;
                    Matrix4x4[] binds = source.bindposes;
                    Transform[] bones = skinned.bones;
                    BoneWeight[] weights = source.boneWeights;
                    Vector3[] sourceVertices = source.vertices;
                    // Manual skinning needs one bindpose per bone and one weight per vertex.
                    if (binds.Length == bones.Length && weights.Length == sourceVertices.Length && bones.Length > 0)
                    {
                        Matrix4x4[] matrices = new Matrix4x4[bones.Length];
                        bool[] valid = new bool[bones.Length];
                        for (int i = 0; i < bones.Length; i++)
                        {
                            Transform sourceBone;
                            if (bones[i] && bodyBones.TryGetValue(bones[i].name, out sourceBone))
                            {
                                // This is the bindpose-to-bone matrix expressed in body-root
                                // space, so the skinned vertices come out in the same space as the
                                // body parts.
                                matrices[i] = bodyRoot.worldToLocalMatrix * sourceBone.localToWorldMatrix * binds[i];
                                valid[i] = true;
                            }
                        }
                        posed = new Vector3[sourceVertices.Length];
                        bool complete = true;
                        for (int i = 0; i < sourceVertices.Length; i++)
                        {
                            BoneWeight w = weights[i];
                            Vector3 p = Vector3.zero; float sum = 0f;
                            // A positive weight on a bone with no same-named body bone, or total
                            // weights under 0.99, abandons manual skinning for this mesh.
                            if (!SkinWeight433(sourceVertices[i], w.boneIndex0, w.weight0, matrices, valid, ref p, ref sum) ||
                                !SkinWeight433(sourceVertices[i], w.boneIndex1, w.weight1, matrices, valid, ref p, ref sum) ||
                                !SkinWeight433(sourceVertices[i], w.boneIndex2, w.weight2, matrices, valid, ref p, ref sum) ||
                                !SkinWeight433(sourceVertices[i], w.boneIndex3, w.weight3, matrices, valid, ref p, ref sum) || sum < 0.99f)
                            { complete = false; break; }
                            // Dividing by the sum normalises weights that are slightly off from 1.
                            posed[i] = p / sum;
                        }
                        // A private copy is needed because RenderUpperBody433 rewrites its
                        // triangles and vertices.
                        if (complete) baked = Instantiate(source); else posed = null;
                    }
                }
                // A skinned prop that could not be skinned onto the body is skipped instead of
                // baked in its own pose.
                if (!baked && !attachment)
                {
                    baked = new Mesh();
                    // If baking throws, the empty mesh is freed and the part is skipped.
                    try { skinned.BakeMesh(baked); } catch { Destroy(baked); return false; }
                }
                if (!baked) return false;
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh || !mf.sharedMesh.isReadable) return false;
                baked = Instantiate(mf.sharedMesh);
            }
            if (!baked) return false;
            // Recorded before the empty-vertex check, so rejected meshes are still freed later.
            meshes.Add(baked);
            // Vertices still in the renderer's local space are moved into body-root space here.
            if (posed == null)
            {
                posed = baked.vertices;
                Matrix4x4 transform = attachment
                    // Keep the prop's placement relative to its anchor bone on the body.
                    ? bodyRoot.worldToLocalMatrix * attachment.localToWorldMatrix * sourceRoot.worldToLocalMatrix * r.transform.localToWorldMatrix
                    : bodyRoot.worldToLocalMatrix * r.transform.localToWorldMatrix;
                // MultiplyPoint3x4 ignores the projective row, which these affine transforms do
                // not use.
                for (int i = 0; i < posed.Length; i++) posed[i] = transform.MultiplyPoint3x4(posed[i]);
            }
            if (posed.Length == 0) return false;
            // Materials are shared, not copied, so they are neither tracked nor destroyed here.
            parts.Add(new Part { Mesh = baked, Materials = r.sharedMaterials, Vertices = posed });
            return true;
        }

        /// <summary>
        /// A zero weight is skipped even if its bone index is invalid. A positive weight must refer
        /// to a matched bone.
        /// </summary>
        private static bool SkinWeight433(Vector3 v, int index, float weight,
                                          Matrix4x4[] matrices, bool[] valid,
                                          ref Vector3 p, ref float sum)
        {
            if (weight <= 0f) return true;
            if (index < 0 || index >= valid.Length || !valid[index]) return false;
            p += matrices[index].MultiplyPoint3x4(v) * weight;
            sum += weight;
            return true;
        }

        /// <summary>
        /// Works from the blueprint prefab rather than a live unit, so the pose is the prefab's
        /// rest pose.
        /// </summary>
        private bool CopyStockMusketeer433()
        {
            UnitBlueprint bp = Utilities.GetUnit("Musketeer");
            if (bp == null || !bp.UnitBase) return false;
            GameObject source = bp.UnitBase;
            Dictionary<string, Transform> bodyBones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            // Bones are looked up by name; when names repeat, the first one found wins.
            foreach (Transform bone in source.GetComponentsInChildren<Transform>(true)) if (!bodyBones.ContainsKey(bone.name)) bodyBones.Add(bone.name, bone);
            List<Part> parts = new List<Part>();
            foreach (Renderer r in StockRenderers433(source))
                AddStockPart433(r, source.transform, source.transform, null, bodyBones, parts);
            if (parts.Count == 0) return false;
            // The height range is taken from body parts only, before props are added, so hats do
            // not move the cut.
            float fullBottom = float.PositiveInfinity, fullTop = float.NegativeInfinity;
            foreach (Part part in parts) foreach (Vector3 v in part.Vertices)
            { fullBottom = Mathf.Min(fullBottom, v.y); fullTop = Mathf.Max(fullTop, v.y); }

            int clothingUsed = 0, clothingAvailable = 0;
            if (bp.m_props != null)
            {
                foreach (GameObject prop in bp.m_props)
                {
                    if (!prop) continue;
                    PropItem item = prop.GetComponentInChildren<PropItem>(true);
                    if (!item) continue;
                    string[] candidates = GearBones433(item.GearT);
                    if (candidates.Length == 0) continue;
                    clothingAvailable++;
                    Transform anchor = null;
                    foreach (string candidate in candidates)
                        if (bodyBones.TryGetValue(candidate, out anchor)) break;
                    // Props whose slot bone does not exist on the body are skipped and do not
                    // count as used.
                    if (!anchor) continue;
                    int before = parts.Count;
                    foreach (Renderer r in StockRenderers433(prop))
                        AddStockPart433(r, prop.transform, source.transform, anchor, bodyBones, parts);
                    if (parts.Count > before) clothingUsed++;
                }
            }
            Debug.Log("[MelsavelCommander433] Stock upper-body clothing assets=" +
                      clothingUsed + "/" + clothingAvailable + "; mesh parts=" + parts.Count);
            // Without any clothing, or with a degenerate height, this returns false so the live
            // snapshot is tried instead.
            if (clothingUsed == 0 || fullTop - fullBottom < 0.1f) return false;
            RelaxStockArms023(parts, source.transform, bodyBones, fullBottom, fullTop);
            return RenderUpperBody433(parts, fullBottom, fullTop);
        }

        // Lowers the stock outstretched arms toward the body by rotating the
        // vertices beyond each shoulder.
        private static void RelaxStockArms023(List<Part> parts, Transform root, Dictionary<string, Transform> bones,
                                              float bottom, float top)
        {
            // The hand cutoff uses the same 52% height as the cut in RenderUpperBody433.
            float height = top - bottom;
            float handCutoff = Mathf.Lerp(bottom, top, 0.52f);
            if (height < 0.1f) return;
            int moved = 0;
            foreach (string sideName in new[] { "Right", "Left" })
            {
                Transform shoulder, arm, wrist;
                bool hasShoulder = bones.TryGetValue("M_Shoulder_" + sideName, out shoulder) && shoulder;
                bool hasArm = bones.TryGetValue("M_Arm_" + sideName, out arm) && arm;
                // Each side needs a wrist bone and at least a shoulder or an arm bone.
                if ((!hasShoulder && !hasArm) || !(bones.TryGetValue("M_Wrist_" + sideName, out wrist) && wrist)) continue;
                Vector3 shoulderPoint = root.InverseTransformPoint((hasShoulder ? shoulder : arm).position);
                Vector3 wristPoint = root.InverseTransformPoint(wrist.position);
                Vector3 humerus = wristPoint - shoulderPoint;
                // Only near-horizontal arms are moved: |x| must be at least 10% of height and |y|
                // at most 0.55|x|. For a height of 2 that means |x| ≥ 0.2.
                if (Mathf.Abs(humerus.x) < height * 0.1f || Mathf.Abs(humerus.y) > Mathf.Abs(humerus.x) * 0.55f) continue;
                float outward = Mathf.Sign(humerus.x);
                // If the shoulder bone is within 3.5% of height from the centre line, the arm bone
                // becomes the pivot when it lies between shoulder and wrist along the outward
                // side.
                if (Mathf.Abs(shoulderPoint.x) < height * 0.035f && hasArm)
                {
                    Vector3 armPoint = root.InverseTransformPoint(arm.position);
                    if (armPoint.x * outward > shoulderPoint.x * outward && armPoint.x * outward < wristPoint.x * outward)
                        shoulderPoint = armPoint;
                }
                humerus = wristPoint - shoulderPoint;
                if (humerus.sqrMagnitude < 0.0001f) continue;
                // Higher shoulders drop the arm more steeply. For example, shoulder y 1.5, cutoff
                // 1.04, height 2 and arm length 0.6 give (1.5 − 1.04 − 0.07)/0.6 = 0.65, inside
                // the 0.25–0.78 clamp.
                float drop = Mathf.Clamp((shoulderPoint.y - handCutoff - height * 0.035f) / humerus.magnitude, 0.25f, 0.78f);
                // Target direction: somewhat outward, down by drop, and forward, normalised.
                Vector3 visual = new Vector3(outward * 0.34f, -drop, 0.48f).normalized;
                Quaternion rotation = Quaternion.FromToRotation(humerus.normalized, visual);
                float taper = Mathf.Max(0.01f, height * 0.055f);
                foreach (Part part in parts)
                {
                    Vector3[] v = part.Vertices;
                    for (int i = 0; i < v.Length; i++)
                    {
                        float outside = (v[i].x - shoulderPoint.x) * outward;
                        // Only vertices outward of the pivot and within a band from 16% of height
                        // below to 12% above the shoulder are rotated, so the torso and head stay
                        // in place.
                        if (outside <= 0f || v[i].y < shoulderPoint.y - height * 0.16f || v[i].y > shoulderPoint.y + height * 0.12f) continue;
                        // Vertices near the pivot barely move, which blends the seam. With taper
                        // 0.11, a vertex 0.055 outside gets halfway to the rotated position.
                        float distal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(outside / taper));
                        v[i] = Vector3.Lerp(v[i], shoulderPoint + rotation * (v[i] - shoulderPoint), distal);
                    }
                }
                moved++;
            }
            Debug.Log("[MelsavelCommander023] Stock visual arms relaxed=" + moved + "/2");
        }

        /// <summary>
        /// Snapshots the current animated pose of a living Musketeer other than the owner.
        /// </summary>
        private bool CopyMusketeer()
        {
            Unit donor = null;
            foreach (Unit candidate in MelsavelUnitRoster.All())
            {
                if (!candidate || candidate == owner || candidate.data == null || candidate.data.Dead || candidate.unitBlueprint == null || candidate.unitBlueprint.Entity == null) continue;
                string name = candidate.unitBlueprint.Entity.Name;
                if (string.Equals(name, "Musketeer", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Utilities.GetProperName(name), "Musketeer", StringComparison.OrdinalIgnoreCase))
                { donor = candidate; break; }
            }
            if (!donor) return false;
            List<Part> parts = new List<Part>();
            float bottom = float.PositiveInfinity, top = float.NegativeInfinity;
            // Passing false skips inactive renderers, and the check below also skips disabled,
            // force-hidden and weapon renderers.
            foreach (Renderer r in donor.GetComponentsInChildren<Renderer>(false))
            {
                if (!r || !r.enabled || r.forceRenderingOff || r.GetComponentInParent<WeaponItem>() != null) continue;
                Mesh baked = null;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned) { baked = new Mesh(); skinned.BakeMesh(baked); }
                else { MeshFilter filter = r.GetComponent<MeshFilter>(); if (filter && filter.sharedMesh && filter.sharedMesh.isReadable) baked = Instantiate(filter.sharedMesh); }
                if (!baked) continue;
                meshes.Add(baked);
                Vector3[] vertices = baked.vertices;
                // An empty mesh is skipped but stays in meshes so it is still freed.
                if (vertices.Length == 0) continue;
                for (int i = 0; i < vertices.Length; i++)
                {
                    // The pose is made relative to the donor's position and rotation, so the
                    // figure is upright whichever way the donor faces.
                    vertices[i] = Quaternion.Inverse(donor.transform.rotation) * (r.transform.TransformPoint(vertices[i]) - donor.transform.position);
                    bottom = Mathf.Min(bottom, vertices[i].y);
                    top = Mathf.Max(top, vertices[i].y);
                }
                parts.Add(new Part { Mesh = baked, Materials = r.sharedMaterials, Vertices = vertices });
            }
            return RenderUpperBody433(parts, bottom, top);
        }

        /// <summary>
        /// Keeps the top 48% of the figure and rescales it so that part is 0.82 units tall with its
        /// base at y 0. For example, with bottom 0 and top 2, the cut is 1.04 and the scale is
        /// 0.82/0.96 ≈ 0.854.
        /// </summary>
        private bool RenderUpperBody433(List<Part> parts, float bottom, float top)
        {
            if (parts.Count == 0 || top - bottom < 0.1f) return false;
            float cut = Mathf.Lerp(bottom, top, 0.52f);
            float scale = 0.82f / (top - cut);
            int uploaded = 0;
            foreach (Part part in parts)
            {
                Mesh mesh = part.Mesh;
                Vector3[] v = part.Vertices;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    int[] tris = mesh.GetTriangles(sub);
                    List<int> keep = new List<int>();
                    // A triangle is kept if any of its corners is at or above the cut; its lower
                    // corners are then clamped to y 0.
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                        if (v[tris[i]].y >= cut || v[tris[i + 1]].y >= cut || v[tris[i + 2]].y >= cut)
                        { keep.Add(tris[i]); keep.Add(tris[i + 1]); keep.Add(tris[i + 2]); }
                    // Vertex count is unchanged here; bounds are recalculated after the new
                    // vertices are set.
                    mesh.SetTriangles(keep.ToArray(), sub, false);
                    uploaded += keep.Count;
                }
                for (int i = 0; i < v.Length; i++) v[i] = new Vector3(v[i].x * scale, Mathf.Max(0f, (v[i].y - cut) * scale), v[i].z * scale);
                mesh.vertices = v;
                mesh.RecalculateBounds();
                mesh.RecalculateNormals();
                GameObject piece = new GameObject("StockMusketeerUpperBody");
                // With worldPositionStays false, the mesh coordinates are in the art root's local
                // space, so the base sits on the socket.
                piece.transform.SetParent(art.transform, false);
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
            }
            // Fails if the cut removed every triangle.
            return uploaded > 0;
        }

        private Material Make(Color color)
        {
            // Uses the Diffuse shader when Standard is not found.
            Shader shader = Shader.Find("Standard"); if (!shader) shader = Shader.Find("Diffuse");
            Material material = new Material(shader);
            material.color = color;
            materials.Add(material);
            return material;
        }

        private void Shape(PrimitiveType kind, string name, Vector3 p, Vector3 size, Material material)
        {
            GameObject gameObject = GameObject.CreatePrimitive(kind);
            gameObject.name = name;
            gameObject.transform.SetParent(art.transform, false);
            gameObject.transform.localPosition = p;
            gameObject.transform.localScale = size;
            // The primitive's own collider is disabled now, because Destroy is deferred, and then
            // removed so only the root trigger box defines the hit area.
            Collider c = gameObject.GetComponent<Collider>();
            if (c) { c.enabled = false; Destroy(c); }
            gameObject.GetComponent<Renderer>().sharedMaterial = material;
        }

        private void BuildFallback()
        {
            // Coat colour is reddish when the owner's team name is "Red" and blue otherwise.
            Material blue = Make(owner && string.Equals(owner.Team.ToString(), "Red", StringComparison.OrdinalIgnoreCase) ? new Color(0.55f, 0.14f, 0.12f) : new Color(0.17f, 0.29f, 0.55f));
            Material skin = Make(new Color(0.76f, 0.55f, 0.36f));
            Material black = Make(new Color(0.16f, 0.12f, 0.09f));
            Material cream = Make(new Color(0.83f, 0.77f, 0.59f));
            // Sizes keep the figure under the 0.78 height of the hit box.
            Shape(PrimitiveType.Capsule, "Coat", new Vector3(0f, 0.23f, 0f), new Vector3(0.38f, 0.25f, 0.25f), blue);
            Shape(PrimitiveType.Sphere, "Head", new Vector3(0f, 0.56f, 0f), new Vector3(0.29f, 0.30f, 0.28f), skin);
            Shape(PrimitiveType.Cylinder, "HatBrim", new Vector3(0f, 0.69f, 0f), new Vector3(0.44f, 0.025f, 0.41f), black);
            Shape(PrimitiveType.Cylinder, "HatCrown", new Vector3(0f, 0.76f, 0f), new Vector3(0.25f, 0.07f, 0.25f), black);
            Shape(PrimitiveType.Cube, "HatBand", new Vector3(0f, 0.73f, 0.12f), new Vector3(0.13f, 0.045f, 0.04f), cream);
            Shape(PrimitiveType.Sphere, "Collar", new Vector3(0f, 0.39f, 0.08f), new Vector3(0.26f, 0.10f, 0.20f), cream);
            // side takes −1 then 1, mirroring each sleeve and hand across x.
            for (int side = -1; side <= 1; side += 2)
            {
                Shape(PrimitiveType.Capsule, "Sleeve", new Vector3(side * 0.20f, 0.24f, 0.05f), new Vector3(0.13f, 0.18f, 0.14f), blue);
                Shape(PrimitiveType.Sphere, "Hand", new Vector3(side * 0.20f, 0.09f, 0.10f), new Vector3(0.11f, 0.12f, 0.12f), skin);
            }
        }

        /// <summary>
        /// Hides the figure along with the component; it reappears only through SetExposed.
        /// </summary>
        private void OnDisable() { if (art) art.SetActive(false); }
        private void OnDestroy()
        {
            // Destroying art also removes its child pieces. The meshes and materials are runtime
            // objects and need separate destruction.
            if (art) Destroy(art);
            foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
            foreach (Material material in materials) if (material) Destroy(material);
        }
    }
}
