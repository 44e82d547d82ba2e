using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace VallaTec
{
    /// <summary>
    /// With order 120, this LateUpdate runs after components with a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class Melsavel251Rider0931298 : MonoBehaviour
    {
        internal bool Mounted { get; private set; }
        internal bool Gunner { get; private set; }
        // One-shot respawn draft can happen even before the gate opens.
        internal bool CanBoardNow { get { return !Mounted && !releasePending && !hasDismounted302 && Time.time >= nextBoardingCheck302; } }
        // Re-arm boarding for a new respawn life, never after a real exit
        // during the same life.
        internal void BeginRespawnLife()
        {
            // Only re-arms between rides. A soldier still seated or still finishing a dismount
            // keeps hasDismounted302 set.
            if (!Mounted && !releasePending) hasDismounted302 = false;
        }
        /// <summary>
        /// Each state list is index-aligned with the list after it. Add and clear them in pairs.
        /// </summary>
        private readonly List<Behaviour> pausedControls = new List<Behaviour>();
        private readonly List<bool> wasControlEnabled = new List<bool>();
        private readonly List<WeaponHandler> handlers = new List<WeaponHandler>();
        private readonly List<bool> oldHandlerEnabled = new List<bool>();
        private readonly List<GameObject> weapons = new List<GameObject>();
        private readonly List<bool> oldWeaponActive = new List<bool>();

        private Unit soldier;
        private Melsavel251Transport0931298 transport;
        private int seat;
        private Rigidbody[] bodies;
        private Rigidbody mountedMainRig301;
        private Vector3 mainRigOffset301;
        private bool[] wasKinematic;
        private Vector3[] bodyOffsets;
        private Quaternion[] bodyRotations;
        private Animator[] nativeAnimators;
        private bool[] oldAnimatorEnabled;
        private Collider[] colliders;
        private bool[] wasColliderEnabled;
        private bool suppressedHandlersCached117;
        private float nextSuppress;
        private Vector3 lastSeatPosition117;
        private Quaternion lastSeatRotation117;
        private bool hasSeatPosition117;
        private float nextSeatMaintenance117;
        private bool releasePending;
        // v302 (TABS 2.3.5): soldiers are guests. One draft, one native exit.
        private bool hasDismounted302;
        private float nextBoardingCheck302;
        // Remember the clicked dismount target/ground so the ragdoll can settle there,
        // not back on top of the carrier. Collision remains ignored until the body has cleared.
        private float dismountGroundY;
        private bool hasDismountGround;
        private float lastExitClearance;
        private Collider[] exitCarrierColliders;
        private Transform exitCarrierTransform;

        private void SetCarrierCollisionIgnored(bool ignored)
        {
            if (colliders == null || exitCarrierColliders == null) return;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider crew = colliders[i];
                if (crew == null || !crew.enabled || crew.isTrigger) continue;
                for (int j = 0; j < exitCarrierColliders.Length; j++)
                {
                    Collider carrier = exitCarrierColliders[j];
                    // Skips self pairs, triggers and inactive carrier parts.
                    if (carrier != null && carrier != crew && carrier.enabled && !carrier.isTrigger &&
                        carrier.gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(crew, carrier, ignored);
                }
            }
        }

        private void ClearCarrierCollisionIgnore()
        {
            // Restores collision before the references are dropped, otherwise the pairs could
            // never be re-enabled.
            SetCarrierCollisionIgnored(false);
            exitCarrierColliders = null;
            exitCarrierTransform = null;
        }

        internal Unit Soldier { get { return soldier; } }
        internal bool Alive { get { return soldier != null && soldier.data != null && !soldier.data.Dead; } }

        internal bool Board(Unit candidate, Melsavel251Transport0931298 carrier, int seatIndex, bool asGunner)
        {
            if (!CanBoardNow || candidate == null || candidate.data == null || candidate.data.Dead || carrier == null) return false;
            var crewRig = candidate.data.mainRig;
            // The main rig must belong to the candidate itself, since poses are stored relative to
            // it.
            if (crewRig == null || !crewRig.transform.IsChildOf(candidate.transform)) return false;

            // Only seat a candidate close to the carrier whose ragdoll is
            // still gathered around its main rigidbody.
            var snapshottedBodies = candidate.GetComponentsInChildren<Rigidbody>(true);
            Vector3 entryDelta;
            entryDelta = crewRig.position - carrier.transform.position;
            if (entryDelta.sqrMagnitude > 14f * 14f) return false;
            for (int r = 0; r < snapshottedBodies.Length; r++)
            {
                var body = snapshottedBodies[r];
                if (body == null) continue;
                entryDelta = body.position - crewRig.position;
                // Any body more than 3.5 m from the main rig means the ragdoll is scattered.
                // Boarding is then refused for 2 s through CanBoardNow. The 14 m distance check
                // above sets no cooldown.
                if (entryDelta.sqrMagnitude > 3.5f * 3.5f)
                {
                    nextBoardingCheck302 = Time.time + 2f;
                    return false;
                }
            }

            // The crew's pose is stored relative to its own heading and its main
            // rigidbody height above the unit root, so it can be re-applied at the seat.
            mountedMainRig301 = crewRig;
            // Main-rig height above the unit root, clamped to 0.45..1.10. A rig 0.80 up stays
            // 0.80, one 1.50 up becomes 1.10, and one 0.20 up becomes 0.45.
            mainRigOffset301 = Vector3.up * Mathf.Clamp(crewRig.position.y - candidate.transform.position.y, 0.45f, 1.10f);
            Quaternion localFacing = Quaternion.Inverse(Quaternion.Euler(0f, candidate.transform.eulerAngles.y, 0f));
            // Drops any carrier collision ignore left from an earlier dismount before state is
            // overwritten.
            ClearCarrierCollisionIgnore();
            pausedControls.Clear(); wasControlEnabled.Clear(); handlers.Clear(); oldHandlerEnabled.Clear();
            suppressedHandlersCached117 = false; weapons.Clear(); oldWeaponActive.Clear();

            soldier = candidate;
            hasDismountGround = false;
            lastExitClearance = 0f;
            hasSeatPosition117 = false;
            nextSeatMaintenance117 = 0f;
            transport = carrier;
            Gunner = asGunner;
            seat = seatIndex;
            bodies = snapshottedBodies;
            wasKinematic = new bool[bodies.Length];
            bodyOffsets = new Vector3[bodies.Length];
            bodyRotations = new Quaternion[bodies.Length];
            for (int i = 0; i < bodies.Length; i++)
            {
                var body = bodies[i];
                if (body == null) continue;
                wasKinematic[i] = body.isKinematic;
                // Offsets are stored in the unit's yaw-free frame plus mainRigOffset301.
                // Re-applying them under any root rotation rebuilds the same pose, and the main
                // rig itself lands exactly at mainRigOffset301.
                bodyOffsets[i] = localFacing * (body.position - crewRig.position) + mainRigOffset301;
                bodyRotations[i] = localFacing * body.rotation;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                // Hard stance gate: ragdoll bodies stop solving against the carrier and simply
                // follow the seat pose below.
                body.isKinematic = true;
            }

            // Freeze every non-native TABS/SmarterAI action while crewed, including patrol/approach
            // and cover decisions. The main native handlers are disabled separately.
            foreach (var behaviour in soldier.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // This component and Unit are never paused. WeaponHandlers are handled by
                // SuppressWeapons.
                if (behaviour == null || behaviour == this || behaviour is Unit || behaviour is WeaponHandler) continue;
                string type = behaviour.GetType().Name.ToLowerInvariant();
                string asm = behaviour.GetType().Assembly.GetName().Name;
                // Everything from these two assemblies is paused. Other behaviours are paused only
                // if their type name matches locomotion.
                bool external = string.Equals(asm, "Tactics", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(asm, "SmarterAI", StringComparison.OrdinalIgnoreCase);
                bool locomotion = type.Contains("movement") || type.Contains("locomotion") ||
                                  type.Contains("pathfind") || type == "unitai" || type == "aicontroller" ||
                                  type == "aibrain" || type == "walkerdetouragent" || behaviour is RotationHandler ||
                                  type.Contains("animationhandler");
                if (!external && !locomotion) continue;
                pausedControls.Add(behaviour);
                wasControlEnabled.Add(behaviour.enabled);
                behaviour.enabled = false;
            }

            // Freeze only the existing TABS animator components while mounted; they are restored
            // on disembark. No bone or procedural locomotion system is recreated by this mod.
            nativeAnimators = soldier.GetComponentsInChildren<Animator>(true);
            oldAnimatorEnabled = new bool[nativeAnimators.Length];
            for (int i = 0; i < nativeAnimators.Length; i++)
            {
                if (nativeAnimators[i] == null) continue;
                oldAnimatorEnabled[i] = nativeAnimators[i].enabled;
                nativeAnimators[i].enabled = false;
            }

            colliders = soldier.GetComponentsInChildren<Collider>(true);
            wasColliderEnabled = new bool[colliders.Length];
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] == null) continue;
                wasColliderEnabled[i] = colliders[i].enabled;
                colliders[i].enabled = false;
            }

            Mounted = true;
            SuppressWeapons();
            // The first refresh comes after 0.65 s, then every 0.7 s.
            nextSuppress = Time.time + 0.65f;
            MoveToSeat();
            return true;
        }

        private void SuppressWeapons()
        {
            if (soldier == null) return;
            if (!suppressedHandlersCached117)
            {
                var components = soldier.GetComponentsInChildren<WeaponHandler>(true);
                for (int i = 0; i < components.Length; i++)
                {
                    var handler = components[i];
                    // Handlers are collected once per boarding, because the flag is reset in
                    // Board. Each refresh re-disables the same set.
                    if (handler == null || handlers.Contains(handler)) continue;
                    handlers.Add(handler);
                    oldHandlerEnabled.Add(handler.enabled);
                }
                suppressedHandlersCached117 = true;
            }
            for (int i = 0; i < handlers.Count; i++)
            {
                var handler = handlers[i];
                if (handler != null) handler.enabled = false;
            }
            // Crew appearance remains visible. Weapon visual/audio state is intentionally left to
            // TABS handlers so the original tank gun's resources, recoil and events are not cloned.
        }

        private void SyncRagdollPose()
        {
            if (soldier == null || bodies == null) return;
            for (int i = 0; i < bodies.Length; i++)
            {
                var body = bodies[i];
                if (body == null) continue;

                // Continuously enforce the proven stand pose. Drop the kinematic
                // gate for the disembark launch only.
                if (Mounted && !body.isKinematic)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = true;
                }
                // Poses come from the root transform, so callers must set the root first.
                body.position = soldier.transform.position + soldier.transform.rotation * bodyOffsets[i];
                body.rotation = soldier.transform.rotation * bodyRotations[i];
                if (!body.isKinematic)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
        }

        internal void MoveToSeat()
        {
            if (!Mounted || !Alive || transport == null) return;
            Vector3 sp = transport.SeatWorldPosition(seat, Gunner);
            Quaternion seatRotation = transport.transform.rotation;
            // Recomputing every ragdoll body is expensive enough to matter on native
            // clients.  After one exact install, keep ordinary frames to a cheap
            // root/main-rigidbody equality check and leave vehicle motion to TABS.
            if (hasSeatPosition117 && Time.time < nextSeatMaintenance117)
            {
                // Squared thresholds: 0.0004 is 2 cm and 0.0025 is 5 cm. If seat, root, rotation
                // and the still-kinematic main rig all match, the full resync is skipped. A full
                // resync still happens at least every 0.35 s.
                if ((sp - lastSeatPosition117).sqrMagnitude < 0.0004f &&
                    Quaternion.Angle(seatRotation, lastSeatRotation117) < 0.35f &&
                    (soldier.transform.position - sp).sqrMagnitude < 0.0004f &&
                    mountedMainRig301 != null && mountedMainRig301.isKinematic &&
                    (mountedMainRig301.position - (sp + seatRotation * mainRigOffset301)).sqrMagnitude < 0.0025f)
                    return;
            }
            // The root must move before SyncRagdollPose, which places bodies relative to it.
            soldier.transform.SetPositionAndRotation(sp, seatRotation);
            SyncRagdollPose();
            lastSeatPosition117 = sp;
            lastSeatRotation117 = seatRotation;
            hasSeatPosition117 = true;
            nextSeatMaintenance117 = Time.time + 0.35f;
        }

        private void LateUpdate()
        {
            if (!Mounted) return;
            if (transport == null || !Alive)
            {
                // The exit position is only used when the soldier is alive, so the zero fallback
                // never places anyone.
                Leave(soldier != null ? soldier.transform.position : Vector3.zero);
                return;
            }
            MoveToSeat();
            // Refresh suppression slowly; it still persists whenever a native handler is
            // transiently re-enabled by its own code.
            if (Time.time < nextSuppress) return;
            nextSuppress = Time.time + 0.7f;
            SuppressWeapons();
            for (int i = 0; i < pausedControls.Count; i++) if (pausedControls[i] != null && pausedControls[i].enabled) pausedControls[i].enabled = false;
            // Keep native soldier colliders off while crewed.
            for (int i = 0; i < colliders.Length; i++) if (colliders[i] != null && colliders[i].enabled) colliders[i].enabled = false;
        }

        internal void Leave(Vector3 exitPosition)
        {
            if (!Mounted) return;
            // Captured before any state changes. The same value decides both the placement and
            // which restore path runs.
            bool live = Alive;
            hasDismountGround = false;
            // Keep the halftrack's existing colliders ignored only until the ragdoll has
            // cleared by a safe distance. This prevents trapped native collider overlap
            // without disabling the vehicle's gameplay clipping.
            exitCarrierColliders = transport != null ? transport.GetComponentsInChildren<Collider>(true) : null;
            exitCarrierTransform = transport != null ? transport.transform : null;
            if (soldier != null && live)
            {
                Quaternion facing = transport != null ? Quaternion.Euler(0f, transport.transform.eulerAngles.y, 0f)
                                                      : Quaternion.Euler(0f, soldier.transform.eulerAngles.y, 0f);
                // Store actual exit-ground elevation. The TABS unit position is
                // its capsule/root pivot; pelvis/joint offsets can place limbs slightly
                // different from that point. A tiny one-shot clearance also lets those
                // separately enabled rigidbodies rest on the ground instead of being
                // left embedded below it.
                if (transport != null && transport.GroundAt(exitPosition, out float groundY))
                {
                    dismountGroundY = groundY;
                    hasDismountGround = true;
                    float lowestOffset = 0f;
                    if (bodyOffsets != null)
                        for (int i = 0; i < bodyOffsets.Length; i++)
                            if (bodies[i] != null) lowestOffset = Mathf.Min(lowestOffset, (facing * bodyOffsets[i]).y);
                    // Target a natural stance at the clicked ground instead of accepting the
                    // vehicle seat's offset.
                    exitPosition.y = groundY + Mathf.Clamp(0.20f - lowestOffset, 0.24f, 1.15f);
                }
                soldier.transform.SetPositionAndRotation(exitPosition, facing);
                SyncRagdollPose();
                // One host-side transform write can otherwise leave PhysX reporting stale
                // body/collider positions for the first disembark tick.
                Physics.SyncTransforms();
            }
            // Native TABS handlers remain restored while leaving; only the B-local
            // ragdoll/carrier stabilisation is delayed until the first real physics tick.
            // One explicit native-handoff record. The passenger is considered
            // stopped/removed from the squad whether it disembarks normally or dies here.
            hasDismounted302 = true;
            Mounted = false;
            Gunner = false;
            releasePending = true;
            transport = null;
            // Coroutines need an active object. Otherwise, or for a dead soldier, state is
            // restored at once.
            if (live && gameObject.activeInHierarchy) StartCoroutine(CompleteDismount());
            else RestoreNativeState(live);
        }


        private void AlignDismountFeet()
        {
            if (!hasDismountGround || soldier == null || colliders == null) return;
            float lowest = float.PositiveInfinity;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                // Never align the seat OBB or attached gun colliders.
                // Only real locomotion rigidbody colliders define the feet.
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                    collider.isTrigger || collider.attachedRigidbody == null ||
                    !collider.attachedRigidbody.transform.IsChildOf(soldier.transform)) continue;
                Bounds bounds = collider.bounds;
                if (bounds.size.y < 0.025f || bounds.size.y > 3.5f) continue;
                lowest = Mathf.Min(lowest, bounds.min.y);
            }
            if (float.IsInfinity(lowest)) return;
            // Raises or lowers the whole unit so its lowest foot collider sits 0.11 above the
            // stored ground. For example, ground 2.00 and lowest collider bottom 1.95 give a
            // correction of +0.16. The result is clamped to ±1.4, and shifts under 0.015 are
            // skipped.
            float correction = Mathf.Clamp(dismountGroundY + 0.11f - lowest, -1.4f, 1.4f);
            if (Mathf.Abs(correction) < 0.015f) return;
            soldier.transform.position += Vector3.up * correction;
            SyncRagdollPose();
            Physics.SyncTransforms();
            lastExitClearance = correction;
        }


        // The mount temporarily pins the crewman to the carrier and freezes TABS
        // movement controllers. At the handoff, the unit's grounded/velocity tracking is
        // reset so the carried ride is not folded into its locomotion.
        private void ResetTransportMotion()
        {
            // Only runs for a dismount with known ground. Clears carried speed and airtime so
            // locomotion does not inherit the ride.
            if (!Alive || !hasDismountGround) return;
            DataHandler data = soldier.data;
            data.sinceGrounded = 0f;
            if (data.mainRig != null) data.lastPos = data.mainRig.position;
            data.currentVelocity = Vector3.zero;
        }

        private IEnumerator CompleteDismount()
        {
            // The first stabilisation step runs only after a physics tick has passed with the unit
            // at its exit position.
            yield return new WaitForFixedUpdate();
            if (soldier == null || !Alive)
            {
                RestoreNativeState(false);
                yield break;
            }
            SyncRagdollPose();
            // Sample the B-local contact timer only after the separately
            // enabled rigidbodies have entered PhysX's first disembark tick.
            float carriedAirTime = soldier.data.sinceGrounded;
            ResetTransportMotion();

            // Enable colliders BEFORE correcting the feet below the clicked target.
            if (colliders != null)
                for (int i = 0; i < colliders.Length; i++)
                    if (colliders[i] != null) colliders[i].enabled = wasColliderEnabled[i];
            Physics.SyncTransforms();
            // Now that every crew collider is active again, ignore the carrier
            // before the ragdoll is released.
            SetCarrierCollisionIgnored(true);
            AlignDismountFeet();

            yield return new WaitForFixedUpdate();
            if (soldier == null || !Alive)
            {
                RestoreNativeState(false);
                yield break;
            }
            ResetTransportMotion();
            // Bodies stay kinematic through the first tick and the foot alignment. Dynamic motion
            // is restored only after a second fixed tick.
            RestoreBodyMotion();

            // For 24 fixed ticks after release, falls are capped at 2 m/s and linear and angular
            // speed are clamped. The caps are tighter for the first 12 ticks.
            for (int tick = 0; tick < 24; tick++)
            {
                yield return new WaitForFixedUpdate();
                if (soldier == null || !Alive) break;
                if (bodies == null) continue;
                float maxLinear = tick < 12 ? 3.25f : 5f;
                float maxAngular = tick < 12 ? 4.5f : 7f;
                for (int i = 0; i < bodies.Length; i++)
                {
                    var body = bodies[i];
                    if (body == null || body.isKinematic) continue;
                    Vector3 vel = body.velocity;
                    if (vel.y < -2f) vel.y = -2f;
                    if (vel.sqrMagnitude > maxLinear * maxLinear) vel = vel.normalized * maxLinear;
                    body.velocity = vel;
                    if (body.angularVelocity.sqrMagnitude > maxAngular * maxAngular)
                        body.angularVelocity = body.angularVelocity.normalized * maxAngular;
                }
            }
            bool finalLive = Alive;
            RestoreGameplay(finalLive);
            if (!finalLive)
                Debug.LogWarning("[Melsavel251-v294] Passenger lost during dismount physics. carriedAirTime=" + carriedAirTime.ToString("F2") + ", clearance=" + lastExitClearance.ToString("F2"));
            else
                Debug.Log("[Melsavel251-v294] Passenger dismount stable: carriedAirTime=" + carriedAirTime.ToString("F2") + ", footCorrection=" + lastExitClearance.ToString("F2") + ", ground=" + (hasDismountGround ? dismountGroundY.ToString("F2") : "unknown"));
            // Gameplay is already restored here. Only the collision ignore below outlives
            // releasePending.
            releasePending = false;

            // Keep carrier/crew isolation active for up to 5 s, until the crewman
            // is 4.5 m away, then restore normal collision for future boarding.
            float maxWait = Time.time + 5.0f;
            // Ends after 5 s, at 4.5 m, or as soon as the soldier or carrier is destroyed.
            while (Time.time < maxWait && soldier != null && exitCarrierTransform != null &&
                   Vector3.Distance(soldier.transform.position, exitCarrierTransform.position) < 4.5f)
                yield return new WaitForFixedUpdate();
            ClearCarrierCollisionIgnore();
        }

        // Restore every recorded collider and body state.
        private void RestorePhysics()
        {
            if (colliders != null)
                for (int i = 0; i < colliders.Length; i++) if (colliders[i] != null) colliders[i].enabled = wasColliderEnabled[i];
            RestoreBodyMotion();
        }

        private void RestoreBodyMotion()
        {
            if (bodies == null) return;
            for (int i = 0; i < bodies.Length; i++)
            {
                var body = bodies[i];
                if (body == null) continue;
                body.isKinematic = wasKinematic[i];
                if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            }
        }

        private void RestoreGameplay(bool live)
        {
            if (nativeAnimators != null)
                for (int i = 0; i < nativeAnimators.Length; i++)
                    if (nativeAnimators[i] != null) nativeAnimators[i].enabled = oldAnimatorEnabled[i];
            for (int i = 0; i < pausedControls.Count; i++) if (pausedControls[i] != null) pausedControls[i].enabled = wasControlEnabled[i];
            if (live)
            {
                for (int i = 0; i < weapons.Count; i++) if (weapons[i] != null) weapons[i].SetActive(oldWeaponActive[i]);
                for (int i = 0; i < handlers.Count; i++) if (handlers[i] != null) handlers[i].enabled = oldHandlerEnabled[i];
            }
        }

        private void RestoreNativeState(bool live)
        {
            // Also covers disembark/death/destruction while an unmount coroutine is pending.
            ResetTransportMotion();
            RestorePhysics();
            RestoreGameplay(live);
            ClearCarrierCollisionIgnore();
            releasePending = false;
        }

        private void OnDestroy()
        {
            if (Mounted) Leave(soldier != null ? soldier.transform.position : Vector3.zero);
            // If a release is still pending after Leave, restore directly so nothing stays frozen
            // when this component goes away.
            if (releasePending) RestoreNativeState(Alive);
            ClearCarrierCollisionIgnore();
        }
    }

    // Optional v305 companion-mod connection: Domination's respawn callback
    // records freshly respawned soldiers for pickup.
    internal static class Melsavel251Reinforcements
    {
        private static bool checkedProvider;
        internal sealed class Pickup
        {
            internal Unit Soldier;
            internal float Until;
            internal float RetryAt;
            internal Melsavel251Transport0931298 Carrier;
        }
        internal static readonly List<Pickup> Recent = new List<Pickup>();

        internal static void Connect()
        {
            // Checked only once. A missing or incompatible provider is not retried.
            if (checkedProvider) return; checkedProvider = true;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("melsavel.tabs.domination", out BepInEx.PluginInfo info) ||
                info.Instance == null) return;
            // Domination does not reference Melsavel, so its hooks are found by reflection.
            try {
                var plugin = info.Instance;
                Type type = plugin.GetType();
                MethodInfo respawn = AccessTools.DeclaredMethod(type, "TagMelsavelTankRespawnVisual");
                MethodInfo round = AccessTools.DeclaredMethod(type, "ResetRound");
                // Record relies on argument index 1 being the Unit, hence this signature check.
                if (respawn == null || round == null || respawn.GetParameters().Length != 2 ||
                    respawn.GetParameters()[1].ParameterType != typeof(Unit)) throw new MissingMethodException("Domination respawn callback");
                var harmony = new Harmony("melsavel.tabs.ww2tanks.halftrack.respawn305");
                harmony.Patch(round, postfix: new HarmonyMethod(typeof(Melsavel251Reinforcements), nameof(Clear)));
                harmony.Patch(respawn, postfix: new HarmonyMethod(typeof(Melsavel251Reinforcements), nameof(Record)));
                Debug.Log("[Melsavel251-v305] Domination reinforcement pickup connected.");
            } catch (Exception ex) { Debug.LogWarning("[Melsavel251-v305] Reinforcement pickup unavailable; using spawn pickup. " + ex.Message); }
        }

        /// <summary>
        /// Marks entries expired before clearing, so a Pickup still held elsewhere reads as
        /// expired.
        /// </summary>
        private static void Clear() { foreach (var p in Recent) p.Until = float.NegativeInfinity; Recent.Clear(); }
        private static void Record(Unit __1)
        {
            if (__1 == null) return;
            // A new respawn-time eligibility window should re-arm. Do not make that
            // decision after SpawnNewOne; only Domination's respawn callback has this truth.
            var oldRider = __1.GetComponent<Melsavel251Rider0931298>();
            if (oldRider != null) oldRider.BeginRespawnLife();
            // Walks backwards so RemoveAt keeps indices valid. It drops destroyed, expired and
            // duplicate entries for this soldier.
            for (int i = Recent.Count - 1; i >= 0; i--) if (Recent[i].Soldier == null || Recent[i].Soldier == __1 || Recent[i].Until < Time.time) { Recent[i].Until = float.NegativeInfinity; Recent.RemoveAt(i); }
            // Each respawned soldier stays eligible for pickup for 45 s.
            Recent.Add(new Pickup { Soldier = __1, Until = Time.time + 45f });
        }
    }
}
