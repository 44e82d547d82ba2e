/*
 * Turns the vehicle's visual model into a standalone burned wreck when this component is destroyed
 * after its owner has died during the battle phase. It also declares the per-instance scratch
 * state (hit buffers, caches, fixed offsets) used by the rest of the class. OnDestroy checks the
 * conditions, calls CreateDestroyedWreck09312113 and then ReleaseAll. The wreck step detaches the
 * model so it survives this object, disables its colliders, tilts and sinks it, darkens copied
 * materials and adds looping smoke. Every material it creates is registered with a
 * WW2TankWreckCleanup on the wreck.
 */
using BepInEx;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using System.Collections.Generic;

using HarmonyLib;



using Landfall.TABS.AI;
using Sirenix.Serialization;
using Unity.Mathematics;
using Landfall.TABS.AI.Components;
using Landfall.TABS.Destructibles;

using UnityEngine.Assertions;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using MeshCollider = UnityEngine.MeshCollider;
using Color = UnityEngine.Color;
using Mesh = UnityEngine.Mesh;



namespace VallaTec
{
    public sealed partial class Melsavel251Transport0931298 : MonoBehaviour
    {
        private float TestStopRange378 = 60f;
        private float TestTankCruise381 = 3.12f;
        private int testColliderPhase381 = int.MinValue;

        private readonly System.Collections.Generic.List<Melsavel251Rider0931298> passengers = new System.Collections.Generic.List<Melsavel251Rider0931298>();
        
        private float nearestRange = float.PositiveInfinity;
        private int mgAmmo = 55;
        /// <summary>
        /// Fixed capacity of 48, so anything that fills this array can report at most 48 hits.
        /// </summary>
        private readonly UnityEngine.RaycastHit[] mgSightHits = new UnityEngine.RaycastHit[48];
        private string drivingStatus = "waiting for boarding";
        private readonly UnityEngine.RaycastHit[] corridorHits = new UnityEngine.RaycastHit[32];
        private readonly UnityEngine.RaycastHit[] roadHits = new UnityEngine.RaycastHit[192];
        private readonly Melsavel251Transport0931298.TerrainProbe117[] terrainProbes117 = new Melsavel251Transport0931298.TerrainProbe117[256];
        private string lastObstacle = "none";
        /// <summary>
        /// Four local wheel points, left and right at plus or minus 0.95, front axle at z 1.7 and
        /// rear axle at z -1.55.
        /// </summary>
        private static readonly UnityEngine.Vector3[] WheelOffsets106 = new UnityEngine.Vector3[]
        {
            new UnityEngine.Vector3(-0.95f, 0f, 1.7f), new UnityEngine.Vector3(0.95f, 0f, 1.7f),
            new UnityEngine.Vector3(-0.95f, 0f, -1.55f), new UnityEngine.Vector3(0.95f, 0f, -1.55f)
        };
        private float lastCrewShot301 = -100f;
        /// <summary>
        /// Parallel to failedPlaceUntil406: slot i pairs a position with its expiry time, with
        /// eight slots in total.
        /// </summary>
        private readonly UnityEngine.Vector3[] failedPlaces406 = new UnityEngine.Vector3[8];
        private readonly float[] failedPlaceUntil406 = new float[8];
        private readonly System.Collections.Generic.List<UnityEngine.Vector3> widePath406 = new System.Collections.Generic.List<UnityEngine.Vector3>();
        private readonly System.Collections.Generic.List<UnityEngine.Bounds> wideTraffic406 = new System.Collections.Generic.List<UnityEngine.Bounds>();
        /// <summary>
        /// Static, so this frame marker is shared by every transport instance rather than kept per
        /// vehicle.
        /// </summary>
        private static int wideBudgetFrame406 = -1;
        private float holdBlockedSince406 = -1f;
        private float holdClearSince406 = -1f;
        private int preferredBypassSide = 1;
        private readonly Melsavel251Transport0931298.TurnPreview413[] turnPreviews413 = new Melsavel251Transport0931298.TurnPreview413[4];
        private readonly Melsavel251Transport0931298.TurnPreview413[] recoveryExitPreviews413 = new Melsavel251Transport0931298.TurnPreview413[2];
        private static int turnPreviewFrame413 = -1;
        /// <summary>
        /// Parallel to terrainRejectedUntil392, with four position and expiry pairs.
        /// </summary>
        private readonly UnityEngine.Vector3[] terrainRejected392 = new UnityEngine.Vector3[4];
        private readonly float[] terrainRejectedUntil392 = new float[4];
        private readonly UnityEngine.Collider[] noseOverlapHits = new UnityEngine.Collider[32];
        private readonly UnityEngine.RaycastHit[] exitClearanceHits = new UnityEngine.RaycastHit[20];
        private readonly System.Collections.Generic.List<UnityEngine.Vector3> usedExits = new System.Collections.Generic.List<UnityEngine.Vector3>();
        /// <summary>
        /// Ten headings in degrees that alternate sides and widen step by step: 0, then plus and
        /// minus 35, 70, 105 and 145, then 180.
        /// </summary>
        private static readonly float[] fallbackAngles395 = new float[] { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 145f, -145f, 180f };
        /// <summary>
        /// Four axis-aligned offsets of 0.38 units around a point: left, right, forward and back.
        /// </summary>
        private static readonly UnityEngine.Vector3[] ExitNeighbors117 = new UnityEngine.Vector3[]
        {
            UnityEngine.Vector3.left * 0.38f, UnityEngine.Vector3.right * 0.38f,
            UnityEngine.Vector3.forward * 0.38f, UnityEngine.Vector3.back * 0.38f
        };
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Collider, bool> infantryProbeCache303 = new System.Collections.Generic.Dictionary<UnityEngine.Collider, bool>();
        /// <summary>
        /// Per-target record pairing a collider and unit with two sample points, three timestamps
        /// and a cached boolean result.
        /// </summary>
        private sealed class VisibilityProxy409
        {
            internal UnityEngine.Collider Collider;
            internal Landfall.TABS.Unit Unit;
            internal UnityEngine.Vector3 Center;
            internal UnityEngine.Vector3 Body;
            internal float SampleTime;
            internal float LastCheck;
            internal float ConfirmedUntil;
            internal bool Result;
        }

        /// <summary>
        /// Static dictionary keyed by int, so its entries are shared by all transports.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Melsavel251Transport0931298.VisibilityProxy409> visibilityProxies409 = new System.Collections.Generic.Dictionary<int, Melsavel251Transport0931298.VisibilityProxy409>();
        private struct TerrainProbe117
        {
            internal UnityEngine.Vector3 sample;
            internal float ground;
            internal float until;
            internal bool found;
        }

        private struct TurnPreview413
        {
            public UnityEngine.Vector3 At;
            public UnityEngine.Quaternion From;
            public UnityEngine.Quaternion Goal;
            public float Until;
            public int Result;
        }

        private void CreateDestroyedWreck09312113(UnityEngine.Vector3 impact)
{
    // Returns when there is no model left or a wreck already exists, which makes repeated calls
    // harmless.
    if (mesh == null || wreckCreated09312113) return;
    wreckCreated09312113 = true;
    // Clears mesh so this component no longer holds the model that becomes the wreck.
    UnityEngine.GameObject wreck = mesh; mesh = null;
    // Passing true keeps the world pose, and making the model a root object lets it outlive this
    // component's GameObject.
    wreck.transform.SetParent(null, true);
    wreck.name = "Melsavel_SdKfz251_AusfD_BurnedWreck_113";
    // The true argument also reaches inactive children, so no collider on the wreck stays active.
    foreach (UnityEngine.Collider c in wreck.GetComponentsInChildren<UnityEngine.Collider>(true)) if (c != null) c.enabled = false;
    // Multiplying on the right tilts the wreck in its own frame, 3 degrees about x and 7 degrees
    // about z.
    wreck.transform.rotation *= UnityEngine.Quaternion.Euler(3f, 0f, 7f);
    wreck.transform.position += UnityEngine.Vector3.down * 0.12f;
    WW2TankWreckCleanup cleanup = wreck.AddComponent<WW2TankWreckCleanup>();
    foreach (UnityEngine.Renderer r in wreck.GetComponentsInChildren<UnityEngine.Renderer>(true))
    {
        if (r == null) continue;
        // The copy has the same length as the source, and null source slots stay null.
        UnityEngine.Material[] source = r.sharedMaterials; UnityEngine.Material[] copy = new UnityEngine.Material[source.Length];
        for (int i = 0; i < source.Length; i++) if (source[i] != null)
        {
            UnityEngine.Material m = new UnityEngine.Material(source[i]); m.name = "Melsavel251BurntWreck113";
            // Blends 78% toward near-black and keeps the source alpha, so a white channel becomes
            // about 1 + (0.045 - 1) * 0.78 ≈ 0.255.
            UnityEngine.Color c = m.color; m.color = UnityEngine.Color.Lerp(c, new UnityEngine.Color(.045f, .040f, .036f, c.a), .78f);
            // The cleanup component's list takes ownership of every material created here.
            copy[i] = m; cleanup.Materials.Add(m);
        }
        // Only this renderer gets the copies, and the shared source materials are left unchanged.
        r.sharedMaterials = copy;
    }
    UnityEngine.GameObject smoke = new UnityEngine.GameObject("Melsavel251_WreckSmoke113");
    smoke.transform.SetParent(wreck.transform, false); smoke.transform.localPosition = new UnityEngine.Vector3(.15f, 1.65f, .7f);
    UnityEngine.ParticleSystem ps = smoke.AddComponent<UnityEngine.ParticleSystem>();
    // Stops and clears the new system so it is fully configured before Play starts it.
    ps.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
    UnityEngine.ParticleSystem.MainModule mod = ps.main; mod.playOnAwake = false; mod.loop = true; mod.startLifetime = 3.4f; mod.startSpeed = .47f; mod.startSize = .60f;
    mod.maxParticles = 50;
    mod.startColor = new UnityEngine.Color(.20f,.20f,.20f,.57f);
    // At 6 particles per second with a 3.4 s lifetime, about 20 are alive at once, well below the
    // 50 cap.
    UnityEngine.ParticleSystem.EmissionModule em = ps.emission; em.rateOverTime = 6f;
    UnityEngine.ParticleSystem.ShapeModule sh = ps.shape; sh.shapeType = UnityEngine.ParticleSystemShapeType.Sphere; sh.radius = .16f;
    // Falls back to a second shader, and if neither is found the renderer keeps its default
    // material.
    UnityEngine.Shader sh0 = UnityEngine.Shader.Find("Particles/Standard Unlit"); if (sh0 == null) sh0 = UnityEngine.Shader.Find("Sprites/Default");
    if (sh0 != null) { UnityEngine.Material m = new UnityEngine.Material(sh0); m.name = "Melsavel251WreckSmokeMaterial113"; UnityEngine.ParticleSystemRenderer rr = smoke.GetComponent<UnityEngine.ParticleSystemRenderer>(); if (rr != null) rr.sharedMaterial = m; cleanup.Materials.Add(m); }
    ps.Play();
}

        private void OnDestroy()
        {
            // Test instances return here, skipping both wreck creation and ReleaseAll.
            if (testTank378) return;
            // A wreck is made only when the owner is dead and MelsavelBattlePhase.Current is 1.
            if (!wreckCreated09312113 && owner != null && owner.data != null && owner.data.Dead && MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle) CreateDestroyedWreck09312113(transform.position);
            // Runs after any wreck creation, whether or not a wreck was made.
            ReleaseAll();
        }
    }
 
}
