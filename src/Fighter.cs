/*
 * Part of a fighter-aircraft AI component and a twin anti-aircraft gun component for Landfall.TABS
 * units. The fighter code resolves single jet shots against per-weapon magazines and reload
 * clocks, draws short-lived tracer lines, and tears the aircraft down on crash, disable or
 * destroy. Teardown removes the fighter from the shared static Fighters list and restores body
 * physics. Nested helpers count missed head-on passes, detect a repeating flight pattern from a
 * ring of samples, and hold adaptive-tactic, teamwork and body-snapshot state. The anti-aircraft
 * gun builds its own primitive model in Start; each Update it rescans for visible enemy fighters,
 * turns its traverse and elevation pivots toward a lead point, and fires paired spread shells in
 * bursts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec {
public partial class MelsavelFighterAI : MonoBehaviour {
        private float pilotBank370 = 1f;
        private float pilotSmooth370 = 1f;
        private float pilotAmbient370 = 1f;
        private float visualHitStart370 = -100f;
        private float visualHitSign370 = 1f;
        private float visualLoopStart370 = -1f;
        private float jetClosestHostileRange = 999f;
        private string jetSetupGateV95 = "uninitialized";
        private float fwObservedHealth = -1f;
        private float damageSpeedFactor287 = 1f;
        private float hitObservedHp327 = -1f;
        private float bfVisualRollStart186 = -1f;
        /// <summary>
        /// Score table indexed [context, action], sized by BfAdaptiveContextCount and
        /// BfAdaptiveActionCount.
        /// </summary>
        private readonly float[,] bfAdaptiveScores = new float[BfAdaptiveContextCount, BfAdaptiveActionCount];
        private float bfSeparationSideSign = 1f;
        private float bfBreakTurnSideSign = 1f;
        private float spitfireSideSign = 1f;
        /// <summary>
        /// Each entry records one rigidbody's original gravity, kinematic flag and constraints.
        /// </summary>
        private readonly List<BodySnapshot> bodySnapshots = new List<BodySnapshot>();
        private readonly List<Renderer> hiddenBodyRenderers = new List<Renderer>();

        /// <summary>
        /// Static registry shared by every fighter instance; OnDisable and OnDestroy both remove
        /// this instance from it.
        /// </summary>
        private static readonly List<MelsavelFighterAI> Fighters = new List<MelsavelFighterAI>();
        /// <summary>
        /// Static unit array shared across all fighters, starting empty, with the time of its last
        /// scan beside it.
        /// </summary>
        private static Landfall.TABS.Unit[] strafeUnits135 = new Landfall.TABS.Unit[0];
        private static float strafeUnitScanAt135 = -1f;

        /// <summary>
        /// Spends one round from the cannon or machine-gun magazine, rolls a hit against accuracy,
        /// applies damage on a hit and draws a tracer either way. Both weapons wait JetShotInterval
        /// between shots, but each has its own magazine reload time.
        /// </summary>
        private void FireMe262SingleWeapon(bool cannon, float now, Vector3 muzzle, Vector3 targetPoint, Vector3 direction, float range, float accuracy)
        {
            if (cannon)
            {
                jetCannonAmmo--;
                jetCannonNextShot = now + JetShotInterval;
                // Reload starts only on the shot that brings the count to exactly zero; moving the
                // next-shot time to the reload end blocks firing until then.
                if (jetCannonAmmo == 0)
                {
                    jetCannonReloadUntil = now + JetMagazineReload;
                    jetCannonNextShot = jetCannonReloadUntil;
                }
            }
            else
            {
                jetMachineGunAmmo--;
                jetMachineGunNextShot = now + JetShotInterval;
                if (jetMachineGunAmmo == 0)
                {
                    jetMachineGunReloadUntil = now + JetMachineGunMagazineReload;
                    jetMachineGunNextShot = jetMachineGunReloadUntil;
                }
            }
            // Shot counters rise on every shot, hit or miss; the hit counters below rise only for
            // damage actually applied.
            jetShotsThisPass++;
            jetBattleShots134++;
            // The target is told it is under fire before the hit roll, so it is notified on misses
            // too.
            if (target != null) target.UnderGameGunfire328(this);
            // Random.value lies in 0 to 1, so accuracy 0.3 hits about 30% of the time and accuracy
            // 0 or below never hits.
            bool hit = UnityEngine.Random.value < accuracy;
            if (hit)
            {
                try
                {
                    // Any exception in this block, including from a null target, is caught below
                    // and turns the shot into a miss.
                    Damagable victimHealth = target.unit.data.healthHandler;
                    if (victimHealth != null)
                    {
                        float healthBefore = target.unit.data.health;
                        // Base damage is 45 for the cannon and 25 for the machine gun, passed
                        // through the aircraft balance scaler before TakeDamage.
                        float damage = cannon ? 45f : 25f;
                        victimHealth.TakeDamage(MelsavelAircraftBalance201.ScaleDamage(damage), direction * 2f, unit, default(DamageType));
                        // healthBefore is read before TakeDamage so the kill-credit check can
                        // compare the victim's health before and after the shot.
                        CreditAceKillIfLethal(target, healthBefore);
                        jetRegisteredHitsThisPass++;
                        jetBattleHits134++;
                    }
                    else
                    {
                        // With no health handler the shot counts as a miss, so the tracer ends at
                        // a miss point and the hit counters stay unchanged.
                        hit = false;
                    }
                }
                catch (Exception e)
                {
                    hit = false;
                    Debug.LogWarning("[MelsavelMe262] Shot failed: " + e.Message);
                }
            }
            // A hit draws the tracer to the aim point; a miss draws it to a point derived from the
            // target point and range.
            ShowTracer(muzzle, hit ? targetPoint : MissTracerEnd(targetPoint, range), cannon);
            // True only when this shot left the fired magazine at zero, so the reload message is
            // logged once per emptied magazine.
            if (MelsavelDiagnostics.Verbose && (cannon ? jetCannonAmmo : jetMachineGunAmmo) == 0)
            {
                Debug.Log("[MelsavelMe262] " + (cannon ? "30mm" : "MG") + " magazine empty; reloading for " + (cannon ? "12.5s" : "9.5s"));
            }
        }

        /// <summary>
        /// Creates a two-point world-space LineRenderer that is destroyed after 0.26 s. The
        /// material is built on first use, kept in tracerMaterial and reused; if neither shader is
        /// found, no tracer is drawn.
        /// </summary>
        private void ShowTracer(Vector3 from, Vector3 to, bool jetCannon = false)
        {
            if (tracerMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Unlit/Color");
                if (shader == null) return;
                tracerMaterial = new Material(shader);
                tracerMaterial.color = Color.white;
            }
            GameObject tracer = new GameObject("MelsavelFighter_Tracer");
            LineRenderer line = tracer.AddComponent<LineRenderer>();
            line.sharedMaterial = tracerMaterial;
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            // Colour depends on aircraft type, and any fighter that is not IsSpitfire, IsMe262 or
            // IsFw190 gets the orange fallback.
            Color color = IsSpitfire ? new Color(0.25f, 0.9f, 1f, 1f)
                : IsMe262 ? new Color(0.95f, 0.9f, 0.6f, 1f)
                : IsFw190 ? new Color(1f, 0.8f, 0.36f, 1f)
                : new Color(1f, 0.48f, 0.08f, 1f);
            line.startColor = color;
            line.endColor = color;
            // IsMe262 cannon tracers taper from 0.43 to 0.22, while all other tracers taper from
            // 0.32 to 0.16.
            line.startWidth = IsMe262 && jetCannon ? 0.43f : 0.32f;
            line.endWidth = IsMe262 && jetCannon ? 0.22f : 0.16f;
            line.useWorldSpace = true;
            Destroy(tracer, 0.26f);
        }

        /// <summary>
        /// Guarded by the crashed flag, so a repeat call does nothing. It detaches the model as a
        /// falling wreck with its own box collider and rigidbody, destroyed after 5 s, then
        /// disables the component.
        /// </summary>
        private void Crash()
        {
            if (crashed) return;
            RestoreRenderPose366();
            renderReady366 = false;
            visualLoopStart370 = -1f;
            visualBoostUntil370 = 0f;
            // crashed is set before the teardown calls and before disabling, so OnDisable passes
            // "destroyed" as its reason.
            crashed = true;
            ReportGroupGuns298();
            RemoveAcePaint();
            StopHitFeedback327();
            StopEngineSmoke();
            if (model != null)
            {
                // Unparenting with worldPositionStays true leaves the wreck exactly where the
                // aircraft was.
                model.transform.SetParent(null, true);
                wreckVisual = model;
                BoxCollider wreckCollider = wreckVisual.AddComponent<BoxCollider>();
                wreckCollider.center = Vector3.zero;
                wreckCollider.size = new Vector3(7f, 2f, 7f);
                Rigidbody wreckBody = wreckVisual.AddComponent<Rigidbody>();
                wreckBody.mass = 45f;
                wreckBody.useGravity = true;
                // The wreck keeps 30% of speed, capped at 9: speed 20 gives 6, and speed 50 gives
                // 9.
                wreckBody.velocity = Forward * Mathf.Min(speed * 0.3f, 9f);
                Destroy(wreckVisual, 5f);
                // Ownership passes to wreckVisual, so later code that checks model sees no
                // aircraft body.
                model = null;
            }
            Debug.Log("[MelsavelFighter] Fighter destroyed; removing from dogfight registry and restoring native body physics.");
            // Disabling runs OnDisable, which unregisters the fighter from Fighters and restores
            // the original physics.
            enabled = false;
        }

        /// <summary>
        /// Undoes the render pose, ends variation and teamwork tracking with a "destroyed" or
        /// "disabled" reason, and clears visual effects. For a fighter with a test profile, it
        /// records whether the fighter was suspended with an intact model and restores native
        /// renderers unless it crashed.
        /// </summary>
        private void OnDisable()
        {
            RestoreRenderPose366();
            if (repetition374 != null) ResetVariation374(crashed ? "destroyed" : "disabled");
            if (teamwork372 != null) EndTeamwork372(crashed ? "destroyed" : "disabled");
            renderReady366 = false;
            visualLoopStart370 = -1f;
            visualBoostUntil370 = 0f;
            if (testProfile != null)
            {
                suspendedTestFighter = model != null && !crashed;
                if (!crashed) RestoreNativeRenderers();
            }
            RemoveAcePaint();
            ResetHitFeedback327();
            StopEngineSmoke();
            ClearSpitfireSupport();
            Fighters.Remove(this);
            RestoreOriginalPhysics();
        }

        /// <summary>
        /// Repeats the cleanup done in OnDisable; List.Remove is a no-op when the entry is already
        /// gone. It also destroys the model and any wreck still present.
        /// </summary>
        private void OnDestroy()
        {
            RemoveAcePaint();
            ResetHitFeedback327();
            StopEngineSmoke();
            ClearSpitfireSupport();
            Fighters.Remove(this);
            RestoreOriginalPhysics();
            if (model != null) Destroy(model);
            if (wreckVisual != null) Destroy(wreckVisual);
        }

        /// <summary>
        /// Record of one adaptive action tried in a context: start and evaluation times, damage
        /// dealt and taken, early-adjusted damage, aim and exposure seconds, threat at start and
        /// end, and how a loop ended.
        /// </summary>
        private sealed class BfAdaptiveEpisode
        {
            public BfAdaptiveAction Action;
            public BfAdaptiveContext Context;
            public float Started;
            public float EvaluateAt;
            public float DamageDealt;
            public float DamageTaken;
            public float EarlyPenalizedDamage;
            public float EarlyRewardedDamage;
            public float AimSeconds;
            public float ExposedSeconds;
            public float ThreatAtStart;
            public float ThreatAtEnd;
            public bool LoopFinished;
            public bool LoopAborted;
        }

        private sealed class BodySnapshot
        {
            public Rigidbody Body;
            public bool OriginalGravity;
            public bool OriginalKinematic;
            public RigidbodyConstraints OriginalConstraints;
        }

        /// <summary>
        /// Tracks head-on passes against an opponent. A pass starts when closing inside
        /// BfYakExtendMinRange237 and counts as a miss when the gap reopens without a Hit call. Two
        /// misses make Observe report true.
        /// </summary>
        private struct DuelPasses239
        {
            private bool inbound;
            private bool waitingForSpace;
            private float closest;
            private float lastMiss;
            private int misses;

            /// <summary>
            /// Clears all state and keeps the gap; if the gap is inside BfYakExtendMinRange237, no
            /// new pass can start until it has opened 10 past its closest value.
            /// </summary>
            internal void Hit(float gap)
            {
                this = default(DuelPasses239);
                waitingForSpace = gap < BfYakExtendMinRange237;
                closest = gap;
            }

            /// <summary>
            /// Returns true on the call that records the second miss, and afterwards on calls where
            /// closure is below -5 while two or more misses are still counted.
            /// </summary>
            internal bool Observe(float gap, float closure, float now)
            {
                // Counting restarts when the gap exceeds 96 or when the last miss is older than
                // 14 seconds.
                if (gap > 96f || misses > 0 && now - lastMiss > 14f) this = default(DuelPasses239);
                // Re-arming waits until the gap grows 10 past its closest point, so jitter near
                // the merge cannot start a new pass.
                if (waitingForSpace)
                {
                    closest = Mathf.Min(closest, gap);
                    if (gap >= closest + 10f) waitingForSpace = false;
                }
                if (!waitingForSpace && !inbound && gap < BfYakExtendMinRange237 && closure > 5f)
                {
                    inbound = true;
                    closest = gap;
                }
                if (!inbound) return misses >= 2 && closure < -5f;
                closest = Mathf.Min(closest, gap);
                // A pass ends only when separating faster than 5 and at least 3 beyond the closest
                // gap: with closest 20 and closure -8, gap 24 ends it but gap 22 does not.
                if (closure >= -5f || gap < closest + 3f) return false;
                inbound = false;
                // If the pass ended within 10 of the closest gap, the wait step above must see the
                // gap open before another pass can start.
                waitingForSpace = gap < closest + 10f;
                lastMiss = now;
                // Misses build up across passes until a reset, and the second one returns true.
                return ++misses >= 2;
            }
        }

        /// <summary>
        /// Teamwork bookkeeping: ally roster, per-fighter claim counts, roster, hold and report
        /// timers, spacing, and an assignment that starts as "individual".
        /// </summary>
        private sealed class TeamState372
        {
            internal MelsavelFighterAI Witness;
            internal bool Active;
            internal bool ConfigOn;
            internal bool Initialized;
            internal int Nearby;
            internal float NextRoster;
            internal float HoldUntil;
            internal float NextReport;
            internal float PeakSpacing;
            internal Vector3 Spacing;
            internal readonly List<MelsavelFighterAI> Allies = new List<MelsavelFighterAI>();
            internal readonly Dictionary<MelsavelFighterAI, int> Claims = new Dictionary<MelsavelFighterAI, int>();
            internal string Assignment = "individual";
        }

        /// <summary>
        /// Ring buffer of 36 flight samples used to detect a repeating manoeuvre; write is the next
        /// slot and count the number filled, capped at 36.
        /// </summary>
        private sealed class Repetition374
        {
            private int write;
            private int count;
            private readonly Sample[] samples = new Sample[36];
            internal MelsavelFighterAI Opponent;
            internal float OwnHp;
            internal float OtherHp;
            internal float NextSample;
            internal float Duration;
            internal float ReadyAt;
            internal float NextNotice;
            internal Vector3 ExitHeading;
            internal float Started = -1f;
            internal float LastEnd = -100f;

            /// <summary>
            /// Time between the newest and oldest stored samples, or 0 with fewer than two samples.
            /// </summary>
            internal float ObservedSeconds { get { return count >= 2 ? Ago(0).Time - Ago(count - 1).Time : 0f; } }

            internal void Forget()
            {
                write = count = 0;
                Opponent = null;
            }

            /// <summary>
            /// Ago(0) is the newest sample. Adding Length keeps the index non-negative: with write
            /// 0, Ago(0) reads slot 35.
            /// </summary>
            private Sample Ago(int n)
            {
                return samples[(write + samples.Length - 1 - n) % samples.Length];
            }

            /// <summary>
            /// Stores the sample and reports a repeat only when the buffer is full, write is even,
            /// and the 36 samples span 13 to 18 seconds. On success, seconds holds that span and
            /// period holds the time back to the matching lag.
            /// </summary>
            internal bool Add(Sample current, out float seconds, out float period)
            {
                samples[write] = current;
                write = (write + 1) % samples.Length;
                count = Mathf.Min(count + 1, samples.Length);
                seconds = period = 0f;
                // Checking only when write is even runs the costly scan on every second sample.
                if (count < samples.Length || (write & 1) != 0) return false;
                seconds = current.Time - Ago(count - 1).Time;
                if (seconds < 13f || seconds > 18f) return false;
                // Each half of the history must both wander and turn.
                for (int half = 0; half < 2; half++)
                {
                    // Each half's 17 other samples are measured against its newest sample. One
                    // must lie more than 9 units away (81 squared), and one must point at least
                    // perpendicular to it (dot 0.05 or below).
                    Sample anchor = Ago(half * 18);
                    float widest = 0f;
                    float straightest = 1f;
                    for (int step = 1; step < 18; step++)
                    {
                        Sample sample = Ago(half * 18 + step);
                        widest = Mathf.Max(widest, (sample.Position - anchor.Position).sqrMagnitude);
                        straightest = Mathf.Min(straightest, Vector3.Dot(sample.Forward, anchor.Forward));
                    }
                    if (widest < 81f || straightest > 0.05f) return false;
                }
                // Look for a lag at which at least four of five samples repeat an earlier one.
                for (int lag = 5; lag <= 16; lag++)
                {
                    // With 36 samples and lag 5 there are 31 pairs, and the 4-in-5 test needs 25
                    // matches because 25*5 >= 31*4.
                    int pairs = count - lag;
                    int matches = 0;
                    for (int i = 0; i < pairs; i++)
                    {
                        Sample recent = Ago(i);
                        Sample earlier = Ago(i + lag);
                        // A pair matches within 12 units (144 squared), headings within about 30
                        // degrees (dot 0.87), range within the larger of 5 or 16%, and nose within
                        // 0.28.
                        if ((recent.Position - earlier.Position).sqrMagnitude <= 144f
                            && Vector3.Dot(recent.Forward, earlier.Forward) >= 0.87f
                            && Mathf.Abs(recent.Range - earlier.Range) <= Mathf.Max(5f, 0.16f * earlier.Range)
                            && Mathf.Abs(recent.Nose - earlier.Nose) <= 0.28f)
                        {
                            matches++;
                        }
                        // Stops the lag once even all remaining pairs could not reach the required
                        // rounded-up 4/5 share; for 31 pairs that happens after 7 mismatches.
                        if (pairs - (i + 1) + matches < (pairs * 4 + 4) / 5) break;
                    }
                    if (matches * 5 >= pairs * 4)
                    {
                        // Period is the time covered by the first lag that passes, so shorter
                        // repeats are preferred.
                        period = current.Time - Ago(lag).Time;
                        return true;
                    }
                }
                return false;
            }

            internal struct Sample
            {
                internal float Time;
                internal float Range;
                internal float Nose;
                internal Vector3 Position;
                internal Vector3 Forward;
            }
        }

        private enum AircraftDamageStage
        {
            Healthy,
            Damaged,
            Critical,
        }

        private enum BfAdaptiveAction
        {
            Pursuit,
            VerticalLoop,
            Separation,
            Intercept,
            DefensiveTurn,
            Counterattack,
        }

        private enum BfAdaptiveContext
        {
            Ordinary,
            LosingTurn,
            RearThreat,
        }

        private enum BfArcadePose377
        {
            Neutral,
            Lean,
            Hold,
            Recover,
        }

        private enum BfYakDecision196
        {
            Engage,
            Extend,
            Reattack,
            CloseBreak,
            Reposition,
        }

        private enum BombRun
        {
            Approach,
            Dive,
            Recover,
        }

        private enum FwPhase
        {
            Setup,
            Climb,
            Attack,
            PullUp,
            Exit,
            Evasive,
            VerticalLoop,
            Reposition,
            Cover,
            Extend,
            Turn,
        }

        private enum JetPhase
        {
            BuildSpeed,
            Climb,
            SetUp,
            Attack,
            Extend,
            Reposition,
            Defensive,
        }

        private enum SpitfireResponse
        {
            Engage,
            LoopOver,
            BreakTurn,
            Reattack,
            Separate,
            Intercept,
            VerticalLoop,
            Counterattack,
        }

        private enum StrafeStage135
        {
            Approach,
            Pass,
            Exit,
        }
}

/// <summary>
/// Twin anti-aircraft gun for a unit. It hides the unit's renderers, freezes its rigidbodies,
/// builds a gun model, and fires at the nearest visible enemy fighter within 125.
/// </summary>
public class MelsavelAntiAir : MonoBehaviour
{
    /// <summary>
    /// Static registry: a gun is added at the end of Start and removed in OnDisable and OnDestroy.
    /// </summary>
    internal static readonly System.Collections.Generic.List<MelsavelAntiAir> Guns = new System.Collections.Generic.List<MelsavelAntiAir>();
    internal Landfall.TABS.Unit Owner;
    private GameObject model;
    /// <summary>
    /// bodies and kinematic are parallel lists; kinematic[i] is the original isKinematic of
    /// bodies[i], restored in OnDisable.
    /// </summary>
    private readonly System.Collections.Generic.List<Rigidbody> bodies = new System.Collections.Generic.List<Rigidbody>();
    private readonly System.Collections.Generic.List<bool> kinematic = new System.Collections.Generic.List<bool>();
    private Transform yawPivot;
    private Transform elevationPivot;
    private Material paint;
    private Material dark;
    private Material steel;
    private MelsavelFighterAI target;
    private float nextScan;
    private float nextShot;
    private float burstPause;
    private int burstCount;
    private bool stopped;

    internal bool IsAlive { get { return enabled && !stopped && Owner != null && Owner.data != null && !Owner.data.Dead; } }
    /// <summary>
    /// True once the gun has stopped itself while its owner is still alive.
    /// </summary>
    internal bool NeedsFreshSpawn { get { return stopped && Owner != null && Owner.data != null && !Owner.data.Dead; } }
    /// <summary>
    /// Falls back to two units above the unit's transform before the model exists.
    /// </summary>
    internal Vector3 GunPosition { get { return elevationPivot != null ? elevationPivot.position : transform.position + Vector3.up * 2f; } }

    /// <summary>
    /// Each call makes a new material; the three made in Start are destroyed in OnDestroy.
    /// </summary>
    private Material Mat(Color color) { return new Material(Shader.Find("Standard")) { color = color }; }

    private Transform Part(string name, Transform parent, PrimitiveType shape, Vector3 position, Vector3 scale, Material material, Vector3 rotation)
    {
        GameObject p = GameObject.CreatePrimitive(shape);
        p.name = name;
        // Destroy takes effect at the end of the frame, so the collider is also disabled now to
        // keep it out of physics immediately.
        p.GetComponent<Collider>().enabled = false;
        Destroy(p.GetComponent<Collider>());
        p.transform.SetParent(parent, false);
        p.transform.localPosition = position;
        p.transform.localScale = scale;
        p.transform.localRotation = Quaternion.Euler(rotation);
        p.GetComponent<Renderer>().sharedMaterial = material;
        return p.transform;
    }

    private void Start()
    {
        Owner = GetComponent<Landfall.TABS.Unit>();
        // Without a Unit the gun disables itself and never joins Guns.
        if (Owner == null) { enabled = false; return; }
        // Hide the sandbag/barrel trim while preserving its colliders and body.
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) if (!(r is ParticleSystemRenderer)) r.enabled = false;
        // Each body's kinematic flag is saved before being frozen, so the unit stays put under the
        // gun until OnDisable restores it.
        foreach (Rigidbody b in GetComponentsInChildren<Rigidbody>(true)) { bodies.Add(b); kinematic.Add(b.isKinematic); b.velocity = Vector3.zero; b.angularVelocity = Vector3.zero; b.isKinematic = true; }
        paint = Mat(new Color(0.34f, 0.37f, 0.27f)); dark = Mat(new Color(0.10f, 0.12f, 0.10f)); steel = Mat(new Color(0.25f, 0.27f, 0.25f));
        model = new GameObject("Melsavel_TwinAA_Visual"); model.transform.SetParent(transform, false);
        // Wide radial base, concealed traverse/elevation gimbal, and two tubes.
        Part("CrossBaseA", model.transform, PrimitiveType.Cube, new Vector3(0, 0.15f, 0), new Vector3(3.6f, 0.30f, 0.50f), paint, Vector3.zero);
        Part("CrossBaseB", model.transform, PrimitiveType.Cube, new Vector3(0, 0.15f, 0), new Vector3(0.50f, 0.30f, 3.6f), paint, Vector3.zero);
        Part("Pedestal", model.transform, PrimitiveType.Cylinder, new Vector3(0, 0.7f, 0), new Vector3(0.9f, 0.55f, 0.9f), steel, Vector3.zero);
        // Hierarchy is model, then yawPivot, then elevationPivot; Update turns yaw about local Y
        // and elevation about local X.
        yawPivot = new GameObject("Traverse").transform; yawPivot.SetParent(model.transform, false); yawPivot.localPosition = Vector3.up * 1.25f;
        Part("GunShield", yawPivot, PrimitiveType.Cube, new Vector3(0, 0.6f, 0.3f), new Vector3(2.2f, 1.50f, 0.13f), paint, new Vector3(-12, 0, 0));
        elevationPivot = new GameObject("Elevation").transform; elevationPivot.SetParent(yawPivot, false); elevationPivot.localPosition = new Vector3(0, 0.7f, 0.4f);
        // Sides -1 and 1 place twin breeches, barrels and magazines at x of ±0.36; each barrel
        // cylinder is turned 90 degrees to lie along local Z, the axis Update aims.
        for (int side = -1; side <= 1; side += 2) { Part("Breech", elevationPivot, PrimitiveType.Cube, new Vector3(side * 0.36f, 0f, 0f), new Vector3(0.43f, 0.42f, 0.90f), steel, Vector3.zero); Part("Barrel", elevationPivot, PrimitiveType.Cylinder, new Vector3(side * 0.36f, 0f, 1.1f), new Vector3(0.13f, 0.85f, 0.13f), dark, new Vector3(90, 0, 0)); Part("Magazine", elevationPivot, PrimitiveType.Cube, new Vector3(side * 0.74f, 0.08f, -0.05f), new Vector3(0.5f, 0.28f, 0.65f), paint, Vector3.zero); }
        Part("Seat", yawPivot, PrimitiveType.Cube, new Vector3(0f, 0.05f, -0.85f), new Vector3(0.7f, 0.2f, 0.65f), dark, Vector3.zero);
        // The first shot comes no sooner than 1 second after Start.
        Guns.Add(this); nextShot = Time.time + 1f;
        Debug.Log("[MelsavelAA203] Twin AA game-shot dispersion active; plane steering includes light AA.");
    }

    /// <summary>
    /// True when every collider hit along the segment belongs to the shooter or the victim. Any
    /// other hit, including scenery with no Unit, blocks the shot; trigger colliders are ignored.
    /// </summary>
    internal static bool Visible(Vector3 from, Vector3 to, Landfall.TABS.Unit shooter, Landfall.TABS.Unit victim)
    {
        Vector3 delta = to - from;
        RaycastHit[] hits = Physics.RaycastAll(from, delta.normalized, delta.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            Landfall.TABS.Unit u = hit.collider.GetComponentInParent<Landfall.TABS.Unit>();
            if (u != shooter && u != victim) return false;
        }
        return true;
    }

    private void Update()
    {
        // On the first frame the gun is not alive, it stops once, schedules the model's removal
        // after 5 s and disables itself.
        if (!IsAlive) { if (!stopped) { stopped = true; if (model != null) Destroy(model, 5f); enabled = false; } return; }
        if (Time.time >= nextScan)
        {
            // Rescans every 0.35 s and clears the target first, so with no visible enemy within
            // 125 the gun idles until the next scan.
            nextScan = Time.time + 0.35f; target = null; float best = 125f;
            foreach (MelsavelFighterAI f in MelsavelFighterAI.Aircraft) if (f != null && f.IsFlying && f.AircraftUnit.Team != Owner.Team)
            { float d = Vector3.Distance(GunPosition, f.AircraftPosition); if (d < best && Visible(GunPosition, f.AircraftPosition, Owner, f.AircraftUnit)) { best = d; target = f; } }
        }
        if (target == null || !target.IsFlying) return;
        float distance = Vector3.Distance(GunPosition, target.AircraftPosition);
        if (distance > 125f) return;
        // Three fixed-point passes assume a shell speed of 100. For a target 100 away moving 50
        // sideways, the lead goes to 50 ahead, then about 56, then about 57.
        Vector3 lead = target.AircraftPosition; for (int i = 0; i < 3; i++) lead = target.AircraftPosition + target.AircraftVelocity * (Vector3.Distance(GunPosition, lead) / 100f);
        Vector3 local = model.transform.InverseTransformDirection(lead - GunPosition);
        // Pitch is negated because a positive X rotation tips forward downward; the clamp below
        // allows elevation up to 85 degrees and depression down to 5.
        float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg; float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
        yawPivot.localRotation = Quaternion.RotateTowards(yawPivot.localRotation, Quaternion.Euler(0, yaw, 0), 110f * Time.deltaTime);
        elevationPivot.localRotation = Quaternion.RotateTowards(elevationPivot.localRotation, Quaternion.Euler(Mathf.Clamp(pitch, -85f, 5f), 0, 0), 85f * Time.deltaTime);
        // Fires only when the cooldown and burst pause are over, the barrels are within 7 degrees
        // of the lead, and the line to the aircraft is clear.
        if (Time.time < nextShot || Time.time < burstPause || Vector3.Angle(elevationPivot.forward, lead - GunPosition) > 7f || !Visible(GunPosition, target.AircraftPosition, Owner, target.AircraftUnit)) return;
        nextShot = Time.time + 0.18f; burstCount++;
        // Shots come 0.18 s apart; after the 8th, the count resets and a 1.5 s pause follows, so a
        // burst lasts about 1.26 s.
        if (burstCount >= 8) { burstCount = 0; burstPause = Time.time + 1.5f; }
        target.WarnOfAAFire();
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 muzzle = elevationPivot.TransformPoint(new Vector3(side * 0.36f, 0f, 2.0f));
            // Spread grows from 1.45 point-blank to 2.9 at 125, plus 0.07 per shot in the burst:
            // at 62.5 on the fourth shot, 1.45 + 0.725 + 0.28 = 2.455.
            float spread = 1.45f + Mathf.Clamp01(distance / 125f) * 1.45f + burstCount * 0.07f;
            Vector3 direction = MelsavelAAAim203.Spread(elevationPivot.forward, spread);
            MelsavelAAShell.Fire(Owner, muzzle, direction);
        }
    }

    /// <summary>
    /// Restores each surviving body's saved kinematic flag, then clears both lists.
    /// </summary>
    private void OnDisable() { Guns.Remove(this); for (int i = 0; i < bodies.Count; i++) if (bodies[i] != null) bodies[i].isKinematic = kinematic[i]; bodies.Clear(); kinematic.Clear(); }
    /// <summary>
    /// Destroys the built model and the three materials created by Mat.
    /// </summary>
    private void OnDestroy() { Guns.Remove(this); if (model != null) Destroy(model); if (paint != null) Destroy(paint); if (dark != null) Destroy(dark); if (steel != null) Destroy(steel); }
}
}
