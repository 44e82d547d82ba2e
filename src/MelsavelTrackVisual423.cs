/*
 * Animates track and wheel visuals under one root transform. Bind scans child mesh filters by name
 * prefix, measures a loop box per side for the tracks, rewrites track UVs along that loop, and
 * gives track materials a shared generated tread texture. Wheel parts record their rest pose, axis
 * and radius, and take on the largest radius among wheels on the same axle. Tick then turns the
 * root's movement and yaw change into a distance per side, which scrolls the track textures and
 * spins the wheels. Bind must run before Tick, and Tick does nothing while no parts are bound.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VallaTec
{
    internal sealed class MelsavelTrackVisual423
    {
        /// <summary>
        /// Built once on first use and shared by every instance.
        /// </summary>
        private static Texture2D tread;
        /// <summary>
        /// Meshes whose shared UVs were already rewritten, so each mesh is processed only once even
        /// when several instances bind it.
        /// </summary>
        private static readonly HashSet<Mesh> prepared = new HashSet<Mesh>();
        private readonly List<Gear> parts = new List<Gear>();
        private Transform root;
        private Vector3 lastPosition;
        private float lastYaw;
        private bool sampled;
        private float nextUpdate;
        /// <summary>
        /// Target tread length. The real pitch rounds the loop to a whole number of treads so the
        /// texture wraps without a seam: a 2.0 loop gives 2/0.19 ≈ 10.5, rounded to 11, so the
        /// pitch is about 0.182.
        /// </summary>
        private const float Pitch = .19f;

        private static Texture2D TreadTexture()
        {
            if (tread != null) return tread;
            tread = new Texture2D(32, 32, TextureFormat.RGBA32, true);
            tread.name = "MelsavelTrackVisual423_SharedTread";
            Color32[] pixels = new Color32[1024];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Rows 0–3 and 30–31 get 48, rows 4–7 get 113 and the rest 153; after the edge
                    // darkening, groove and noise the value stays between 24 and 161, which fits
                    // in a byte.
                    int c = y < 4 || y > 29 ? 48 : y < 8 ? 113 : 153;
                    if (x < 2 || x > 29) c = c * 3 / 4;
                    if (x > 4 && x < 27 && y >= 13 && y <= 16) c -= 24;
                    c += (x * 13 + y * 7) % 9;
                    pixels[y * 32 + x] = new Color32((byte)c, (byte)c, (byte)c, 255);
                }
            tread.SetPixels32(pixels);
            tread.wrapMode = TextureWrapMode.Repeat;
            tread.filterMode = FilterMode.Bilinear;
            // Builds mipmaps and releases the CPU-side copy, so the pixels can't be changed after
            // this call.
            tread.Apply(true, true);
            return tread;
        }

        /// <summary>
        /// Sets each vertex's V to its distance around a stadium-shaped loop in frame space: the
        /// top straight, then the front half circle, the bottom straight and the rear half circle.
        /// U runs across the loop's width.
        /// </summary>
        private static void PrepareTrackUV(Mesh mesh, Transform part, Transform frame, Bounds loop)
        {
            if (prepared.Contains(mesh)) return;
            Vector3[] vertices = mesh.vertices;
            Vector2[] uvs = new Vector2[vertices.Length];
            // r is the loop's half-height, at least 0.08. When the box is shorter than 2r, both
            // straights collapse onto the centre.
            float r = Mathf.Max(.08f, loop.extents.y), startZ = loop.min.z + r, endZ = loop.max.z - r;
            if (endZ < startZ) endZ = startZ = loop.center.z;
            float run = endZ - startZ, total = 2f * run + 2f * Mathf.PI * r;
            float pitch = total / Mathf.Max(1f, Mathf.Round(total / Pitch));
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 p = frame.InverseTransformPoint(part.TransformPoint(vertices[i]));
                float y = p.y - loop.center.y, dist;
                // Atan2 gives 0 at the top of the front arc and π/2 at its foremost point, so z =
                // endZ + r with y = 0 gives run + πr/2.
                if (p.z >= endZ) dist = run + r * Mathf.Atan2(Mathf.Max(0f, p.z - endZ), y);
                else if (p.z <= startZ) dist = 2f * run + Mathf.PI * r + r * Mathf.Atan2(Mathf.Max(0f, startZ - p.z), -y);
                else dist = y >= 0f ? p.z - startZ : run + Mathf.PI * r + endZ - p.z;
                // Dividing by pitch makes the texture repeat exactly once per tread.
                uvs[i] = new Vector2((p.x - loop.min.x) / Mathf.Max(.05f, loop.size.x), dist / pitch);
            }
            mesh.uv = uvs;
            prepared.Add(mesh);
        }

        internal void Bind(Transform frame)
        {
            root = frame;
            if (root == null) return;
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            Bounds[] trackBounds = new Bounds[2];
            bool[] found = new bool[2];
            foreach (MeshFilter filter in filters)
            {
                if (filter == null || filter.sharedMesh == null || !filter.name.StartsWith("SF423Track", System.StringComparison.Ordinal)) continue;
                // Side 0 is the left (root x < 0), side 1 the right.
                Bounds b = filter.sharedMesh.bounds; int side = root.InverseTransformPoint(filter.transform.TransformPoint(b.center)).x < 0f ? 0 : 1;
                // Moves all eight box corners into root space, so the side box still holds the
                // mesh when it is rotated.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 q = root.InverseTransformPoint(filter.transform.TransformPoint(p));
                    if (!found[side]) { trackBounds[side] = new Bounds(q, Vector3.zero); found[side] = true; }
                    else trackBounds[side].Encapsulate(q);
                }
            }
            int tracks = 0, wheels = 0;
            foreach (MeshFilter filter in filters)
            {
                if (filter == null || filter.sharedMesh == null) continue;
                bool track = filter.name.StartsWith("SF423Track", System.StringComparison.Ordinal);
                if (!track && !filter.name.StartsWith("SF423Wheel_", System.StringComparison.Ordinal)) continue;
                Transform part = filter.transform; Mesh mesh = filter.sharedMesh; Bounds bounds = mesh.bounds;
                Vector3 axle = root.InverseTransformPoint(part.TransformPoint(bounds.center));
                Gear g = new Gear(); g.Part = part; g.SideX = axle.x; g.Track = track;
                if (track)
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    // A track without a material exposing _MainTex is not added at all.
                    if (renderer == null || renderer.sharedMaterial == null || !renderer.sharedMaterial.HasProperty("_MainTex")) continue;
                    int side = axle.x < 0f ? 0 : 1;
                    if (!found[side]) continue;
                    PrepareTrackUV(mesh, part, root, trackBounds[side]);
                    g.SideX = trackBounds[side].center.x;
                    float r = Mathf.Max(.08f, trackBounds[side].extents.y);
                    // Both straights together: 2·(size.z − 2r). This equals PrepareTrackUV's
                    // total, so the scroll pitch matches the UV pitch.
                    float run = 2f * Mathf.Max(0f, trackBounds[side].size.z - 2f * r), total = run + 2f * Mathf.PI * r;
                    g.TrackPitch = total / Mathf.Max(1f, Mathf.Round(total / Pitch));
                    // Reading material gives this renderer its own copy, so offset changes don't
                    // reach other renderers.
                    g.Mat = renderer.material;
                    bool hadTexture = g.Mat.mainTexture != null;
                    g.Mat.mainTexture = TreadTexture();
                    g.Mat.mainTextureScale = Vector2.one;
                    g.Mat.mainTextureOffset = Vector2.zero;
                    if (hadTexture) g.Mat.color = new Color(.42f, .42f, .41f, 1f);
                    tracks++;
                }
                else
                {
                    g.AxleCenter = axle;
                    // The mesh centre in the parent's scale is the pivot the wheel spins around.
                    g.Center = Vector3.Scale(bounds.center, part.localScale);
                    g.BasePosition = part.localPosition;
                    g.BaseRotation = part.localRotation;
                    g.Axis = part.InverseTransformDirection(root.right).normalized;
                    Vector3 rim = root.InverseTransformVector(part.TransformVector(Vector3.up * bounds.extents.y));
                    // The local y half-extent converted into root units, at least 0.06.
                    g.Radius = Mathf.Max(.06f, rim.magnitude);
                    wheels++;
                }
                parts.Add(g);
            }
            // A snapshot, so radii changed by this loop don't affect later comparisons.
            float[] linkedRadius = new float[parts.Count];
            for (int i = 0; i < parts.Count; i++) linkedRadius[i] = parts[i].Radius;
            for (int i = 0; i < parts.Count; i++)
            {
                Gear g = parts[i];
                if (g.Track) continue;
                float best = linkedRadius[i]; Vector3 center = g.AxleCenter; float linkedX = g.AxleCenter.x;
                for (int j = 0; j < parts.Count; j++)
                {
                    Gear o = parts[j];
                    // A partner must be a wheel on the same side, have an axle within 0.045 in y
                    // and z, and have a strictly larger radius. The wheel takes the largest
                    // partner's centre, radius and x, so pieces sharing an axle turn together.
                    if (o.Track || o.SideX * g.SideX <= 0f || Mathf.Abs(o.AxleCenter.y - g.AxleCenter.y) > .045f
                        || Mathf.Abs(o.AxleCenter.z - g.AxleCenter.z) > .045f || linkedRadius[j] <= best) continue;
                    center = new Vector3(g.AxleCenter.x, o.AxleCenter.y, o.AxleCenter.z); best = linkedRadius[j]; linkedX = o.AxleCenter.x;
                }
                // Converts the linked root-space centre into the part's scaled local space.
                g.Center = Vector3.Scale(g.Part.InverseTransformPoint(root.TransformPoint(center)), g.Part.localScale);
                g.Radius = best;
                g.SideX = linkedX;
            }
            if (parts.Count > 0)
                Debug.Log("[MelsavelTrackVisual423] " + root.name + ": track parts=" + tracks + ", wheel parts=" + wheels);
        }

        internal void Tick()
        {
            if (root == null || parts.Count == 0) return;
            Vector3 p = root.position; float yaw = root.eulerAngles.y;
            // Sampling runs only in the battle phase. The first battle tick just stores a
            // baseline, and leaving battle clears sampled, so resuming doesn't cause a jump.
            if (!sampled || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || Time.deltaTime <= 0f)
            { lastPosition = p; lastYaw = yaw; sampled = MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle; return; }
            // Runs at about 30 Hz in unscaled time. Movement between runs adds up because the
            // baseline updates only here.
            if (Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + .033333335f;
            Vector3 delta = p - lastPosition; float turn = Mathf.DeltaAngle(lastYaw, yaw), avgYaw = lastYaw + turn * .5f;
            lastPosition = p; lastYaw = yaw; delta.y = 0f;
            // Skips teleports: more than 3 units of horizontal movement or more than 45° of turn.
            if (delta.sqrMagnitude > 9f || Mathf.Abs(turn) > 45f) return;
            // Movement along the average heading, divided by the root's z scale to match the local
            // radius and pitch units.
            float forward = Vector3.Dot(delta, Quaternion.Euler(0f, avgYaw, 0f) * Vector3.forward) / Mathf.Max(.01f, root.lossyScale.z);
            float yawRad = turn * Mathf.Deg2Rad;
            if (Mathf.Abs(forward) < .0002f && Mathf.Abs(turn) < .015f) return;
            for (int i = 0; i < parts.Count; i++)
            {
                Gear g = parts[i]; if (g.Part == null) continue;
                // Steering makes the sides differ: with no forward movement, a 10° turn (0.1745
                // rad) and SideX 0.5 give −0.087 on the right and +0.087 on the left.
                float run = forward - yawRad * g.SideX;
                if (g.Track)
                {
                    if (g.Mat == null) continue;
                    // The phase stays in [0,1), one texture repeat, and shifts by run measured in
                    // treads.
                    g.Phase = Mathf.Repeat(g.Phase - run / Mathf.Max(.05f, g.TrackPitch), 1f);
                    g.Mat.mainTextureOffset = new Vector2(0f, g.Phase);
                    continue;
                }
                // Arc length over radius, in degrees: run 0.1 with radius 0.2 gives about 28.6°.
                g.Phase = Mathf.Repeat(g.Phase + run / g.Radius * Mathf.Rad2Deg, 360f);
                Quaternion rotation = g.BaseRotation * Quaternion.AngleAxis(g.Phase, g.Axis);
                g.Part.localRotation = rotation;
                // Offsets the position so Center stays fixed while the part rotates about its own
                // pivot.
                g.Part.localPosition = g.BasePosition + g.BaseRotation * g.Center - rotation * g.Center;
            }
        }

        /// <summary>
        /// Per-part state. Track entries use Mat, TrackPitch and Phase; wheel entries use the pose,
        /// axis and radius fields.
        /// </summary>
        private sealed class Gear
        {
            internal Transform Part; internal Material Mat; internal Vector3 Center, BasePosition, Axis, AxleCenter;
            internal Quaternion BaseRotation; internal float SideX, Radius, Phase, TrackPitch; internal bool Track;
        }
    }
}
