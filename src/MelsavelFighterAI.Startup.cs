/*
 * Turns a game unit into a flying aircraft. Start takes over the unit's own rigidbodies and
 * visible renderers, attaches a replacement aircraft model with engine smoke and hit feedback, and
 * registers the fighter in Fighters. If the battle phase is already running, it then calls
 * BeginFlight, which lifts the aircraft to cruise altitude and resets all per-sortie steering,
 * strafing, bombing and combat state. OnEnable resumes a suspended profile-driven fighter: it
 * keeps the current flight only if the aircraft is still where it was flying, and otherwise waits
 * for a new BeginFlight. bodySnapshots and hiddenBodyRenderers record what was changed, so
 * RestoreOriginalPhysics and RestoreNativeRenderers can undo it.
 */
using UnityEngine;
using System;
using BepInEx.Logging;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Movement;
using Landfall.TABS.AI.Components;
using Landfall.TABS.Healthbars;
using Landfall.TABS.Workshop;
using Landfall.TABS.Hovl;
using System.Linq;
using System.Collections.Concurrent;
using ECM2;
using ECM2.Components;
using System.Numerics;
using Quaternion = UnityEngine.Quaternion;
using Time = UnityEngine.Time;
using Vector3 = UnityEngine.Vector3;
using Physics = UnityEngine.Physics;
using Landfall.Modding;
using Unity.Mathematics;
using static HarmonyLib.AccessTools;
using Mathf = UnityEngine.Mathf;
using VallaTec;

namespace VallaTec
{
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Builds a looping smoke emitter under the model and hands it straight to StopEngineSmoke,
        /// so it is created idle for other code to start. It returns early when there is no model
        /// or smoke already exists, so repeated calls do nothing.
        /// </summary>
        void CreateEngineSmoke()
        {
            if (model == null || engineSmoke != null) return;

            GameObject smokeObject = new GameObject("Melsavel_EngineDamageSmoke");
            smokeObject.transform.SetParent(model.transform, false);
            // The emitter's forward offset depends on the aircraft type: -2 for the Me262, 3.42
            // for the Fw190, 3.48 for the Spitfire and 3.65 otherwise. The checks run in that
            // order, so IsMe262 wins if several flags are set.
            smokeObject.transform.localPosition = new Vector3(
                0f,
                0.12f,
                IsMe262 ? -2f : IsFw190 ? 3.42f : IsSpitfire ? 3.48f : 3.65f);
            smokeObject.transform.localRotation = Quaternion.identity;

            engineSmoke = smokeObject.AddComponent<ParticleSystem>();

            var main = engineSmoke.main;
            main.playOnAwake = false;
            main.loop = true;
            // World simulation space leaves emitted puffs where they were born as the aircraft
            // moves, so they form a trail instead of riding along with the model.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 1.55f;
            main.startSpeed = 0.65f;
            main.startSize = 1.22f;
            main.maxParticles = 64;
            // A small negative gravity modifier makes the smoke drift slowly upward.
            main.gravityModifier = -0.025f;

            var emission = engineSmoke.emission;
            emission.enabled = true;
            emission.rateOverTime = 14f;

            var shape = engineSmoke.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 0.12f;
            shape.angle = 10f;
            // Rotating the cone 180 degrees about Y turns the emission toward the model's local
            // -Z.
            shape.rotation = new Vector3(0f, 180f, 0f);

            var color = engineSmoke.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha rises from 0 to full by 16% of a puff's lifetime, fades to 0.55 by 60% and
            // reaches 0 at the end, so puffs neither pop in nor pop out.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.16f), new GradientAlphaKey(0.55f, 0.6f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var size = engineSmoke.sizeOverLifetime;
            size.enabled = true;
            // This curve multiplies startSize 1.22, so a puff grows from about 0.49 through 1.22
            // at mid-life to about 1.95 units.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.4f),
                new Keyframe(0.5f, 1f),
                new Keyframe(1f, 1.6f)));

            var renderer = smokeObject.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;

                // The material and its texture are built once and then reused by every later call
                // while sharedSmokeMaterial is set.
                if (sharedSmokeMaterial == null)
                {
                    // Shader names are tried in order and the first one found is used. If none is
                    // found, no material is assigned and the renderer keeps its default.
                    Shader smokeShader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                    if (smokeShader == null) smokeShader = Shader.Find("Particles/Alpha Blended");
                    if (smokeShader == null) smokeShader = Shader.Find("Particles/Standard Unlit");
                    if (smokeShader == null) smokeShader = Shader.Find("Sprites/Default");
                    if (smokeShader != null)
                    {
                        sharedSmokeMaterial = new Material(smokeShader);
                        sharedSmokeMaterial.name = "Melsavel_EngineSmoke_Shared";

                        sharedSmokeTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                        sharedSmokeTexture.name = "Melsavel_EngineSmoke_SoftDisc";
                        sharedSmokeTexture.wrapMode = TextureWrapMode.Clamp;
                        sharedSmokeTexture.filterMode = FilterMode.Bilinear;
                        Color32[] pixels = new Color32[32 * 32];
                        for (int y = 0; y < 32; y++)
                        {
                            for (int x = 0; x < 32; x++)
                            {
                                // Maps pixel indices 0..31 onto -1..1 around the texture centre,
                                // so the corner pixels lie about 1.41 from the centre.
                                float dx = (x - 15.5f) / 15.5f;
                                float dy = (y - 15.5f) / 15.5f;
                                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                                // Alpha is full out to a distance of 0.28 and falls to 0 at 1. For
                                // example, distance 0.64 gives 0.36 / 0.72 = 0.5, smoothstep keeps
                                // it at 0.5, and it is stored as byte 128.
                                float alpha = Mathf.Clamp01((1f - distance) / 0.72f);
                                // Smoothstep, 3a² − 2a³, softens both ends of the falloff so the
                                // disc has no hard ring.
                                alpha = alpha * alpha * (3f - 2f * alpha);
                                pixels[y * 32 + x] = new Color32(255, 255, 255,
                                    (byte)Mathf.RoundToInt(255f * alpha));
                            }
                        }
                        sharedSmokeTexture.SetPixels32(pixels);
                        // Uploads the texture without mipmaps and marks it no longer readable,
                        // which drops the CPU copy; the pixels cannot be edited after this.
                        sharedSmokeTexture.Apply(false, true);
                        sharedSmokeMaterial.mainTexture = sharedSmokeTexture;
                    }
                }
                if (sharedSmokeMaterial != null) renderer.sharedMaterial = sharedSmokeMaterial;
            }

            StopEngineSmoke();
        }

        /// <summary>
        /// Any exception during setup lands in the catch, which undoes the physics and renderer
        /// changes, destroys the model and disables this component.
        /// </summary>
        void Start()
        {
            try
            {
                unit = GetComponent<Unit>();
                if (unit == null)
                {
                    enabled = false;
                    return;
                }
                // When a profile is found for the blueprint name, only the Yak3 and Spitfire flags
                // are derived from it, and the Fw190, Me262 and dive-bomber flags are forced
                // false.
                if (unit.unitBlueprint != null && unit.unitBlueprint.Entity != null)
                    testProfile = SharedFighterProfile.ForBlueprint(unit.unitBlueprint.Entity.Name);
                if (testProfile != null)
                {
                    IsYak3 = testProfile == SharedFighterProfile.Yak3;
                    IsSpitfire = testProfile == SharedFighterProfile.Spitfire;
                    IsFw190 = IsMe262 = IsDiveBomber = false;
                }
                home = transform.position;
                placementRotation = transform.rotation;
                flightStarted = false;
                // Masking off the sign bit keeps the remainder non-negative. For example, instance
                // id 25 gives 25 % 11 = 3, so the phase is 1.56, and 25 % 13 = 12, so the offset
                // is 19.56.
                cruisePhase = unchecked((GetInstanceID() & int.MaxValue) % 11) * 0.52f;
                groupManeuverOffset = unchecked((GetInstanceID() & int.MaxValue) % 13) * 1.63f;
                groupDogfight = false;
                // Abs of the remainder modulo 7 gives 0..6, so each fighter adds between 0 and
                // 1.62 seconds on top of 3.2.
                spitfireResponseEnds = Time.time + 3.2f + Mathf.Abs(GetInstanceID() % 7) * 0.27f;
                // Odd ids, including negative ones whose remainder is -1, get side -1, and even
                // ids get +1.
                spitfireSideSign = GetInstanceID() % 2 == 0 ? 1f : -1f;
                spawnProtectionUntil = Time.time + 1.25f;
                flightPosition = home;
                flightRotation = placementRotation;
                speed = 0f;
                // Model choice order is Me262, then Yak3, then the Bf109 builder, which takes the
                // Spitfire and Fw190 flags.
                model = IsMe262 ? MelsavelShermanObj.CreateMe262Instance() :
                    IsYak3 ? MelsavelShermanObj.CreateYak3Instance() :
                    MelsavelShermanObj.CreateBf109Instance(IsSpitfire, IsFw190);
                if (model == null)
                {
                    Debug.LogError("[MelsavelFighter] No model for unit=" + unit.GetInstanceID() + " type=" + HitFeedbackType327());
                    enabled = false;
                    return;
                }
                // Bodies are frozen before the model is parented here, so the model's own
                // rigidbodies are not captured. The IsChildOf check inside TakeFlightBodies also
                // skips them.
                TakeFlightBodies();
                model.transform.SetParent(transform, false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                propeller = model.transform.Find("PropellerPivot");
                // Profile fighters only log a warning when smoke setup fails. On the legacy path
                // the exception reaches the outer catch and the whole setup is abandoned.
                if (testProfile != null)
                {
                    try { CreateEngineSmoke(); } catch (Exception smokeEx)
                    { Debug.LogWarning("[MelsavelFighterTestR2] smoke setup: " + smokeEx); }
                }
                else
                {
                    CreateEngineSmoke();
                }
                CreateHitFeedback327();
                if (IsDiveBomber)
                {
                    // Dive bombers get an enlarged model and a bomb hung 1.1 units below the
                    // model's origin, which becomes ready two seconds after spawn.
                    model.transform.localScale = new Vector3(1.25f, 1.10f, 1.15f);
                    carriedBomb = MelsavelDiveBomb.CreateVisual();
                    carriedBomb.transform.SetParent(model.transform, false);
                    carriedBomb.transform.localPosition = new Vector3(0f, -1.1f, 0f);
                    bombReadyAt = Time.time + 2f;
                }
                // This must run after the model is parented, because HideNativeRenderers
                // dereferences model and skips renderers under it.
                HideNativeRenderers();
                transform.SetPositionAndRotation(flightPosition, flightRotation);
                if (!Fighters.Contains(this)) Fighters.Add(this);
                int phase = MelsavelBattlePhase.Current;
                Debug.Log("[MelsavelFighter] model ready unit=" + unit.GetInstanceID() +
                    " type=" + HitFeedbackType327() + " phase=" + phase);
                // Outside the battle phase the fighter stays parked at its placement until
                // BeginFlight is called again.
                if (phase == MelsavelBattlePhase.Battle) BeginFlight();
            }
            catch (Exception ex)
            {
                Debug.LogError("[MelsavelFighter] Flight setup failed: " + ex);
                RestoreOriginalPhysics();
                RestoreNativeRenderers();
                if (model != null) UnityEngine.Object.Destroy(model);
                model = null;
                enabled = false;
            }
        }
        /// <summary>
        /// Disables every enabled, non-particle renderer on the unit that is not part of the model.
        /// Renderers that were already off are skipped, so a restore never turns on something that
        /// was hidden to begin with.
        /// </summary>
        void HideNativeRenderers()
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                if (!renderer.enabled) continue;
                if (renderer is ParticleSystemRenderer) continue;
                if (renderer.transform.IsChildOf(model.transform)) continue;
                // Only profile fighters record what they hid, so for other fighters
                // RestoreNativeRenderers has nothing to re-enable.
                if (testProfile != null) hiddenBodyRenderers.Add(renderer);
                renderer.enabled = false;
            }
        }

        void RestoreNativeRenderers()
        {
            // Entries whose renderers were destroyed compare equal to null and are skipped. The
            // list is cleared afterwards, so a second restore does nothing.
            for (int i = 0; i < hiddenBodyRenderers.Count; i++)
                if (hiddenBodyRenderers[i] != null) hiddenBodyRenderers[i].enabled = true;
            hiddenBodyRenderers.Clear();
        }

        /// <summary>
        /// Records each body's gravity, kinematic flag and constraints before making it kinematic
        /// and weightless, so flight motion comes only from setting the transform.
        /// </summary>
        void TakeFlightBodies()
        {
            Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null) continue;
                if (model != null && body.transform.IsChildOf(model.transform)) continue;
                bodySnapshots.Add(new BodySnapshot
                {
                    Body = body,
                    OriginalGravity = body.useGravity,
                    OriginalKinematic = body.isKinematic,
                    OriginalConstraints = body.constraints
                });
                // Velocities are zeroed while the body is still non-kinematic, before the switch
                // to kinematic.
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.useGravity = false;
                body.isKinematic = true;
            }
        }

        void OnEnable()
        {
            // Acts only for a profile fighter that has a model, has not crashed and was marked
            // suspended. Clearing the flag makes this run once per suspension.
            if (testProfile == null || model == null || crashed || !suspendedTestFighter) return;
            suspendedTestFighter = false;
            TakeFlightBodies();
            HideNativeRenderers();
            if (!Fighters.Contains(this)) Fighters.Add(this);

            int phase = MelsavelBattlePhase.Current;
            // Flight is kept only during battle and when the aircraft is within 0.5 units (squared
            // distance 0.25) of its last flight position. Otherwise its current spot becomes the
            // new placement and it waits for BeginFlight.
            bool keepFlight = phase == MelsavelBattlePhase.Battle &&
                (transform.position - flightPosition).sqrMagnitude <= 0.25f;
            if (!keepFlight)
            {
                flightStarted = false;
                home = flightPosition = transform.position;
                placementRotation = flightRotation = transform.rotation;
            }
            Debug.Log("[MelsavelFighterTestR2] reactivated unit=" + unit.GetInstanceID() + " phase=" + phase);
        }
        void BeginFlight()
        {
            // Within this method only ResetSortieCombat sets flightStarted, so on the profile path
            // this guard blocks a second launch.
            if (flightStarted || model == null) return;
            home = transform.position;
            placementRotation = transform.rotation;
            float ground = GroundHeightAt(home, home.y);
            // Clamps the placement point so it is never below the sampled ground height.
            home.y = Mathf.Max(home.y, ground);
            // The start altitude is 42 for the Me262 or 30 otherwise, plus 0..4 from the id. For
            // example, id 23 gives 23 % 5 = 3, so the aircraft starts 33 units above home.
            flightPosition = home + Vector3.up * ((IsMe262 ? 42f : 30f) +
                Mathf.Abs(GetInstanceID() % 5));
            // Keeps only the placement yaw, so the aircraft starts level with no pitch or roll.
            flightRotation = Quaternion.Euler(0f, placementRotation.eulerAngles.y, 0f);
            if (testProfile != null)
            {
                renderReady366 = false;
                ambientClock366 = Mathf.Abs(GetInstanceID() % 19) * 0.73f;
                ambientFloor366 = ambientCeiling366 = ambientRate366 = 0f;
            }
            ResetVisualSortie370();
            // A profile's cruise speed takes precedence; otherwise the speed follows the type
            // flags in the order Me262, Fw190, Yak3, then dive bomber or Spitfire, then Bf109.
            speed = testProfile != null ? testProfile.Cruise :
                IsMe262 ? JetCruiseSpeed : IsFw190 ? FwCruiseSpeed :
                IsYak3 ? YakCruiseSpeed183 : (IsDiveBomber || IsSpitfire ? CruiseSpeed : BfCruiseSpeed);
            fighterEngineAcceleration = 0f;
            if (testProfile == null)
            {
                ResetLegacyFighterSortie();
                Debug.Log("[MelsavelSharedFighterTest] id=" + GetInstanceID() + " controller=Legacy profile=" + HitFeedbackType327());
            }
            else
            {
                bomberBreakUntil = 0f;
                ResetFlightDiagnostics283();
                diag283NextModifier = Time.time + 1f;
                Debug.Log("[MelsavelSharedFighterTest] id=" + GetInstanceID() +
                    " controller=SharedFighterR2 profile=" + testProfile.Name +
                    " hp=" + MelsavelAircraftBalance201.ScaleHealth(testProfile.Health) +
                    " cruise=" + testProfile.Cruise + " pursuit=" + testProfile.Pursuit +
                    " turn=" + testProfile.Turn + " accel=" + testProfile.Acceleration +
                    " damagePerShot=" + MelsavelAircraftBalance201.ScaleDamage(testProfile.Damage) +
                    " shotsPerVolley=" + (testProfile.WingPair ? 2 : 1) +
                    " interval=" + testProfile.ShotInterval +
                    " burst=" + testProfile.VolleysPerBurst +
                    " pause=" + testProfile.BurstPause);
                ResetSortieCombat();
            }
            // These resets apply to both the profile and legacy paths, after the branch-specific
            // setup.
            shotsInBurst = 0;
            turnStallSeconds = 0f;
            bank = 0f;
            nextGroundScan = 0f;
            groundTarget = null;
            strafeActive135 = false;
            strafeVictim135 = null;
            strafeStage135 = StrafeStage135.Approach;
            // Staggers the first strafe scan by 0 to 0.72 seconds per fighter, so fighters do not
            // all scan on the same frame.
            strafeNextScan135 = Time.time + Mathf.Abs(GetInstanceID() % 7) * 0.12f;
            strafeNextRun135 = 0f;
            strafeExitHeading135 = strafeIngressHeading136 = strafeSetupPoint136 = Vector3.zero;
            strafeShotsThisRun136 = 0;
            strafeNextGunStatus136 = 0f;
            strafeLastGunReason136 = "not-started";
            strafeNextStateLog137 = Time.time + 2f;
            bombRun = BombRun.Approach;
            if (IsDiveBomber) bombReadyAt = Time.time + 2f;
            spawnProtectionUntil = Time.time + 1.25f;
            // The aircraft jumps straight to its flight altitude rather than climbing there.
            transform.SetPositionAndRotation(flightPosition, flightRotation);
            if (model != null) model.transform.localRotation = Quaternion.identity;
            if (testProfile != null)
                Debug.Log("[MelsavelFighterTestR2] airborne unit=" + unit.GetInstanceID() +
                    " profile=" + testProfile.Name + " placedAt=" + home +
                    " flightAt=" + flightPosition);
            Debug.Log("[MelsavelFighter] Battle started; aircraft flight enabled.");
        }

        /// <summary>
        /// Marks the sortie as started and resets then recomputes the damage stage. Zeroing the
        /// timers lets the first target check and shot happen immediately.
        /// </summary>
        void ResetSortieCombat()
        {
            flightStarted = true;
            ResetDamageStage();
            ResetAceState();
            RefreshDamageStage();
            target = null;
            nextTargetCheck = 0f;
            nextShot = 0f;
            nextBurst = 0f;
        }
    }
}
