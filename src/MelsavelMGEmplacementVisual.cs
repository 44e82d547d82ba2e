/*
 * Drives a self-aiming machine-gun emplacement attached to a unit. Start spawns a separate,
 * unparented model at the unit, switches off the unit's own weapons, pins its main rigidbody
 * horizontally and lowers the model onto the ground. Each LateUpdate keeps those weapons off, and
 * while the owner lives and the battle phase is active it also rescans for a target, turns
 * GunPivot toward it and fires raycast bullets that damage directly and draw a short tracer.
 * Target choice, the per-frame check and the shot itself all share MuzzlePosition, AllowedAim and
 * ClearLine, so arc and range rules agree throughout. OnDestroy puts back the recorded weapon
 * states and body constraints and removes the model.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec {
    public class MelsavelMGEmplacementVisual : MonoBehaviour {
        private GameObject model;
        private Transform gunPivot;
        private Unit owner;
        private Unit target;
        /// <summary>
        /// Rounds left in the current magazine; reaching 0 starts a ReloadSeconds pause, and the
        /// count refills to MagazineSize once that pause ends.
        /// </summary>
        private int shotsLeft = 100;
        private float nextTargetScan;
        private float nextShot;
        private float reloadingUntil;
        /// <summary>
        /// Set once AlignToGround has placed the model, which makes any later alignment pass stop
        /// at once.
        /// </summary>
        private bool grounded;
        /// <summary>
        /// Shared by every instance and built on the first tracer drawn.
        /// </summary>
        private static Material tracerMaterial;
        private const float MaxRange = 45f;
        private const float FireInterval = 0.14f;
        private const int MagazineSize = 100;
        private const float ReloadSeconds = 10f;
        private const float BulletDamage = 14f;
        /// <summary>
        /// Arc limits in degrees, measured in the model's frame: yaw either side of its forward
        /// axis, then elevation above and depression below the horizontal.
        /// </summary>
        private const float TraverseLimit = 135f;
        private const float ElevationUp = 35f;
        private const float ElevationDown = 26f;
        private float nextGunDiagnostic140;
        private bool reportedShot140;
        /// <summary>
        /// Parallel lists: index i of each WasEnabled or WasActive list holds the state its partner
        /// had when first suppressed, which OnDestroy puts back.
        /// </summary>
        private readonly List<Behaviour> nativeGunBehaviours = new List<Behaviour>();
        private readonly List<bool> nativeGunWasEnabled = new List<bool>();
        private readonly List<GameObject> nativeWeaponObjects = new List<GameObject>();
        private readonly List<bool> nativeWeaponWasActive = new List<bool>();

        // Keep the native ballistic gun disabled for the entire life of the visual.
        private void SuppressNativeBehaviour(Behaviour behaviour) {
            // The original enabled flag is recorded only on first sight, so later rescans never
            // overwrite it with the false this method sets.
            if (behaviour == null) return;
            if (!nativeGunBehaviours.Contains(behaviour)) {
                nativeGunBehaviours.Add(behaviour);
                nativeGunWasEnabled.Add(behaviour.enabled);
            }
            if (behaviour.enabled) behaviour.enabled = false;
        }

        /// <summary>
        /// Only weapons inside the owner's hierarchy are touched. The GameObject is left active
        /// when it is the owner itself or one of its ancestors, because deactivating it would also
        /// deactivate the unit and this component.
        /// </summary>
        private void SuppressNativeWeapon(Component weapon) {
            if (weapon == null || owner == null || !weapon.transform.IsChildOf(owner.transform)) return;
            SuppressNativeBehaviour(weapon as Behaviour);
            GameObject gun = weapon.gameObject;
            if (gun == owner.gameObject || owner.transform.IsChildOf(gun.transform)) return;
            if (!nativeWeaponObjects.Contains(gun)) {
                nativeWeaponObjects.Add(gun);
                nativeWeaponWasActive.Add(gun.activeSelf);
            }
            if (gun.activeSelf) gun.SetActive(false);
        }

        /// <summary>
        /// Includes inactive children, so weapons that are already switched off are still recorded
        /// and kept off.
        /// </summary>
        private void DisableNativeBallisticGun() {
            WeaponHandler[] handlers = GetComponentsInChildren<WeaponHandler>(true);
            for (int i = 0; i < handlers.Length; i++) {
                if (handlers[i] == null) continue;
                SuppressNativeBehaviour(handlers[i]);
                SuppressNativeWeapon(handlers[i].rightWeapon);
                SuppressNativeWeapon(handlers[i].leftWeapon);
            }
        }

        /// <summary>
        /// Runs every LateUpdate. A full child scan every 0.6 s picks up handlers added since the
        /// last scan, while recorded behaviours and objects are forced off on every frame.
        /// </summary>
        private void EnforceNativeBallisticGun() {
            if (Time.time >= nextNativeGunScan) {
                nextNativeGunScan = Time.time + 0.6f;
                DisableNativeBallisticGun();
            }
            foreach (Behaviour behaviour in nativeGunBehaviours) {
                if (behaviour != null && behaviour.enabled) behaviour.enabled = false;
            }
            foreach (GameObject gun in nativeWeaponObjects) {
                if (gun != null && gun.activeSelf) gun.SetActive(false);
            }
        }

        // Anchor the unit's main rigidbody so the mount keeps its place on the ground.
        private Rigidbody anchoredBody;
        /// <summary>
        /// Constraints from before anchoring, put back by ReleaseAnchor.
        /// </summary>
        private RigidbodyConstraints originalBodyConstraints;
        /// <summary>
        /// Makes ReleaseAnchor act once, whether it is reached through the owner's death or through
        /// OnDestroy.
        /// </summary>
        private bool constraintsReleased;
        /// <summary>
        /// Time of the next full rescan; Start sets it 0.6 s ahead after its own scan.
        /// </summary>
        private float nextNativeGunScan;

        /// <summary>
        /// Picks the non-kinematic body whose name score plus twice its mass (rounded) is highest.
        /// For example, a 10 kg body named Hip scores 100 + 20 = 120, while a 5 kg LeftLeg scores
        /// -100 + 10 = -90, so Hip is anchored. On a tie the first body found is kept.
        /// </summary>
        private void AnchorMainBody() {
            Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>(true);
            Rigidbody best = null;
            int bestScore = int.MinValue;
            for (int i = 0; i < bodies.Length; i++) {
                Rigidbody candidate = bodies[i];
                if (candidate == null || candidate.isKinematic) continue;
                string n = candidate.name.ToLowerInvariant();
                int score = 0;
                if (n.Contains("hip") || n.Contains("pelvis")) score += 100;
                if (n.Contains("torso") || n.Contains("body") || n.Contains("chest")) score += 80;
                if (n.Contains("leg") || n.Contains("arm") || n.Contains("hand") || n.Contains("foot") || n.Contains("weapon")) score -= 100;
                score += Mathf.RoundToInt(candidate.mass * 2f);
                if (score > bestScore) {
                    bestScore = score;
                    best = candidate;
                }
            }
            if (best == null) return;
            anchoredBody = best;
            originalBodyConstraints = best.constraints;
            // Freeze horizontal motion only, so gravity still settles the
            // mount onto the terrain.
            best.constraints = originalBodyConstraints | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            // Drops the horizontal speed the frozen axes can no longer use and keeps any vertical
            // speed.
            Vector3 v = best.velocity;
            best.velocity = new Vector3(0f, v.y, 0f);
        }

        private void ReleaseAnchor() {
            if (constraintsReleased) return;
            constraintsReleased = true;
            if (anchoredBody != null) anchoredBody.constraints = originalBodyConstraints;
        }

        /// <summary>
        /// Restores each recorded weapon object and behaviour index by index from the parallel
        /// lists. It then destroys the model, which is not a child of this object and would
        /// otherwise outlive it.
        /// </summary>
        private void OnDestroy() {
            ReleaseAnchor();
            for (int i = 0; i < nativeWeaponObjects.Count; i++) {
                if (nativeWeaponObjects[i] != null) nativeWeaponObjects[i].SetActive(nativeWeaponWasActive[i]);
            }
            for (int i = 0; i < nativeGunBehaviours.Count; i++) {
                if (nativeGunBehaviours[i] != null) nativeGunBehaviours[i].enabled = nativeGunWasEnabled[i];
            }
            if (model != null) Object.Destroy(model);
            model = null;
        }

        // After two physics frames, a downward ray finds the terrain contact
        // and lifts only the visual emplacement onto it.
        private IEnumerator AlignToGround() {
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            if (model == null || grounded) yield break;

            // Casts from 4 units above the unit and 12 units down, so surfaces from 4 above to 8
            // below are found. The mask ~4 leaves out layer 2, and trigger colliders are ignored.
            RaycastHit[] hits = Physics.RaycastAll(
                transform.position + Vector3.up * 4f, Vector3.down,
                12f, ~4, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            for (int i = 0; i < hits.Length; i++) {
                Collider col = hits[i].collider;
                // Skips the unit's and model's own colliders, moving physics bodies and slopes
                // whose normal y is below 0.55 (steeper than about 57 degrees). Of the remaining
                // hits it keeps the nearest one, which is the highest usable surface under the
                // start point.
                if (col == null || col.transform.IsChildOf(transform) || col.transform.IsChildOf(model.transform)) continue;
                if (col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic) continue;
                if (hits[i].normal.y < 0.55f || hits[i].distance >= best) continue;
                best = hits[i].distance;
                Vector3 point = hits[i].point;
                model.transform.position = new Vector3(
                    model.transform.position.x,
                    point.y + 0.015f,
                    model.transform.position.z);
                grounded = true;
            }
        }

        /// <summary>
        /// The model must exist before GunPivot is looked up and before AlignToGround starts. The
        /// target scan may run on the first battle LateUpdate, but the first shot waits at least
        /// 0.2 s. An exception is logged and leaves setup partial, and LateUpdate acts only when
        /// owner, model and GunPivot are all present.
        /// </summary>
        private void Start() {
            try {
                owner = GetComponent<Unit>();
                if (owner == null) owner = GetComponentInParent<Unit>();
                model = MelsavelShermanObj.CreateMGEmplacementInstance();
                if (model == null || owner == null) return;
                // Detached so the model stays where it is placed instead of following the unit's
                // transform. Only the unit's heading is copied, so the model stands upright.
                model.transform.SetParent(null, false);
                model.transform.SetPositionAndRotation(
                    transform.position,
                    Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
                gunPivot = model.transform.Find("GunPivot");
                DisableNativeBallisticGun();
                nextNativeGunScan = Time.time + 0.6f;
                AnchorMainBody();
                StartCoroutine(AlignToGround());
                nextTargetScan = Time.time;
                nextShot = Time.time + 0.2f;
            } catch (System.Exception ex) {
                Debug.LogError("[MelsavelMG] Setup failed: " + ex);
            }
        }

        /// <summary>
        /// Lies 2.1 units forward and 0.02 up in GunPivot's local space, so it turns with the gun;
        /// callers must make sure gunPivot is not null.
        /// </summary>
        private Vector3 MuzzlePosition() {
            return gunPivot.TransformPoint(new Vector3(0f, 0.02f, 2.1f));
        }

        private static bool IsLive(Unit unit) {
            return unit != null && unit.data != null && !unit.data.Dead;
        }

        private static Vector3 AimPoint(Unit unit) {
            return MelsavelEmplacementAim140.Target(unit);
        }

        /// <summary>
        /// Converts the direction into the model's frame and accepts it only within 135 degrees of
        /// yaw either side of forward and between 26 degrees down and 35 up. A target straight
        /// behind has yaw 180 and is refused. A direction shorter than about 0.14 units (squared
        /// length under 0.02) is refused outright.
        /// </summary>
        private bool AllowedAim(Vector3 toTarget) {
            if (toTarget.sqrMagnitude < 0.02f) return false;
            Vector3 local = model.transform.InverseTransformDirection(toTarget);
            float yawFromFront = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float elevation = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            return Mathf.Abs(yawFromFront) <= TraverseLimit
                && elevation >= -ElevationDown && elevation <= ElevationUp;
        }

        /// <summary>
        /// True when nothing but the candidate blocks the muzzle-to-aim ray within MaxRange. Hits
        /// on the owner, the model or a TargetProxy sphere are ignored. Any other collider blocks
        /// only if it lies more than 0.1 units before the aim point, so surfaces touching the aim
        /// point do not count.
        /// </summary>
        private bool ClearLine(Unit candidate, Vector3 aim) {
            Vector3 muzzle = MuzzlePosition();
            Vector3 toAim = aim - muzzle;
            float distance = toAim.magnitude;
            if (distance <= 0.05f || distance > MaxRange) return false;
            RaycastHit[] hits = Physics.RaycastAll(muzzle, toAim / distance, distance, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) {
                Collider col = hits[i].collider;
                if (col == null) continue;
                Unit hitUnit = col.GetComponentInParent<Unit>();
                if (hitUnit == owner || col.transform.IsChildOf(model.transform)) continue;
                if (hitUnit == null && MelsavelEmplacementAim140.TargetProxy(col, candidate, aim)) continue;
                if (hitUnit != candidate && hits[i].distance < distance - 0.1f) return false;
            }
            return true;
        }

        // Infantry is preferred over armour; among equals the nearest wins.
        private void FindTarget() {
            // Cleared first, so a scan that finds nothing leaves no target and LateUpdate stops
            // firing.
            target = null;
            if (!IsLive(owner) || gunPivot == null) return;
            float bestSqr = MaxRange * MaxRange;
            bool foundInfantry = false;
            Vector3 muzzle = MuzzlePosition();
            foreach (Unit unit in MelsavelUnitRoster.All()) {
                if (unit == owner || !IsLive(unit) || unit.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(unit)) continue;
                // A unit counts as armoured if it is a tank or has the Melsavel251Transport0931298
                // component.
                bool armored = MelsavelStuGTargeting.IsTank(unit) || unit.GetComponent<Melsavel251Transport0931298>() != null;
                Vector3 aim = AimPoint(unit);
                Vector3 toTarget = aim - muzzle;
                float sqr = toTarget.sqrMagnitude;
                // Once infantry is chosen, armoured units are skipped, and the first infantry that
                // passes the checks replaces an armoured pick whatever its distance. For example,
                // a tank at 10 units is taken first. A soldier at 30 then replaces it because
                // firstInfantry bypasses the distance test, and a later soldier at 20 replaces
                // that one as the nearer infantry.
                if (foundInfantry && armored) continue;
                bool firstInfantry = !foundInfantry && !armored;
                if (sqr >= bestSqr && !firstInfantry) continue;
                // ClearLine also rejects anything beyond MaxRange, which keeps a first infantry
                // pick within range.
                if (!AllowedAim(toTarget) || !ClearLine(unit, aim)) continue;
                foundInfantry = !armored;
                target = unit;
                bestSqr = sqr;
            }
        }

        /// <summary>
        /// Resolves one bullet. The nearest hit that is not the owner, the model or the target's
        /// proxy sphere stops it and sets the tracer's end, and a live enemy hit there takes the
        /// damage. Otherwise the intended target is still damaged when ClearLine finds no blocker
        /// short of the aim point, as when the ray hits nothing or stops within 0.1 units of it.
        /// </summary>
        private void Fire(Vector3 aim) {
            if (!IsLive(target)) return;
            Vector3 muzzle = MuzzlePosition();
            Vector3 toAim = aim - muzzle;
            float distance = toAim.magnitude;
            if (distance <= 0.05f || distance > MaxRange) return;
            Vector3 direction = toAim / distance;
            Vector3 end = aim;
            Unit victim = null;
            RaycastHit[] hits = Physics.RaycastAll(muzzle, direction, distance, ~4, QueryTriggerInteraction.Ignore);
            // RaycastAll gives hits in no set order, so they are sorted nearest first before
            // picking the one that stops the bullet.
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            for (int i = 0; i < hits.Length; i++) {
                Collider col = hits[i].collider;
                if (col == null) continue;
                Unit hitUnit = col.GetComponentInParent<Unit>();
                if (hitUnit == owner || col.transform.IsChildOf(model.transform)) continue;
                if (hitUnit == null && MelsavelEmplacementAim140.TargetProxy(col, target, aim)) continue;
                end = hits[i].point;
                if (hitUnit != null && hitUnit.Team != owner.Team && IsLive(hitUnit)) victim = hitUnit;
                break;
            }
            if (victim == null && ClearLine(target, aim)) victim = target;
            if (victim != null) {
                // Damage goes straight to the victim's healthHandler and no projectile is spawned;
                // the tracer is visual only.
                Damagable health = victim.data.healthHandler;
                if (health != null) health.TakeDamage(BulletDamage, Vector3.zero, owner, default(DamageType));
            }
            DrawTracer(muzzle, end);
        }

        /// <summary>
        /// Draws a two-point line from the muzzle to where the bullet stopped, tapering and fading
        /// toward the far end, and destroys it after 0.075 s. Standard is the fallback shader when
        /// Sprites/Default cannot be found.
        /// </summary>
        private static void DrawTracer(Vector3 from, Vector3 to) {
            if (tracerMaterial == null) {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Standard");
                tracerMaterial = new Material(shader);
            }
            GameObject tracer = new GameObject("MelsavelMG_StraightTracer");
            LineRenderer line = tracer.AddComponent<LineRenderer>();
            line.material = tracerMaterial;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.startWidth = 0.055f;
            line.endWidth = 0.015f;
            line.startColor = new Color(1f, 0.85f, 0.48f, 0.9f);
            line.endColor = new Color(1f, 0.68f, 0.2f, 0.4f);
            line.numCapVertices = 2;
            Object.Destroy(tracer, 0.075f);
        }

        private void LateUpdate() {
            if (owner == null) return;
            EnforceNativeBallisticGun();
            if (model == null || gunPivot == null) return;
            // A dead owner frees the anchored body once, and the model stays where it is.
            if (!IsLive(owner)) {
                ReleaseAnchor();
                return;
            }
            // Targets are scanned and fired on only while MelsavelBattlePhase.Current is 1.
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return;
            if (!IsLive(target)) target = null;
            if (Time.time >= nextTargetScan) {
                nextTargetScan = Time.time + 0.25f;
                FindTarget();
            }
            if (!IsLive(target)) {
                // The no-target message is logged at most once every 8 s.
                if (Time.time > nextGunDiagnostic140) {
                    nextGunDiagnostic140 = Time.time + 8f;
                    Debug.Log("[MelsavelMG-v140] No visible ground target in arc/range; can fire at enemy infantry and tanks (tank armor still blocks small arms).");
                }
                return;
            }
            Vector3 aim = AimPoint(target);
            Vector3 toTarget = aim - MuzzlePosition();
            // The target is rechecked every frame, so one that leaves the arc or range is dropped
            // at once rather than at the next scan.
            if (!AllowedAim(toTarget) || toTarget.sqrMagnitude > MaxRange * MaxRange) {
                target = null;
                return;
            }
            // Yaw and pitch are measured in the model's frame, as in AllowedAim. Pitch is negated
            // in the rotation below because a positive X rotation tips the forward axis down.
            Vector3 local = model.transform.InverseTransformDirection(toTarget);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            // The gun turns at most 135 degrees per second.
            gunPivot.localRotation = Quaternion.RotateTowards(gunPivot.localRotation, Quaternion.Euler(-pitch, yaw, 0f), 135f * Time.deltaTime);
            // Nothing fires during the pause, and the magazine refills on the first frame after it
            // ends. At 100 rounds spaced 0.14 s apart, the gun fires for about 14 s and then
            // pauses 10 s.
            if (Time.time < reloadingUntil) return;
            if (shotsLeft <= 0) shotsLeft = MagazineSize;
            if (Time.time < nextShot) return;
            // Shots wait until the barrel points within about 12.8 degrees of the target (cosine
            // 0.975), letting the traverse catch up.
            if (Vector3.Dot(gunPivot.forward, toTarget.normalized) < 0.975f) return;
            // A blocked line drops the target so the next scan can choose another.
            if (!ClearLine(target, aim)) {
                target = null;
                return;
            }
            nextShot = Time.time + FireInterval;
            shotsLeft--;
            if (shotsLeft == 0) reloadingUntil = Time.time + ReloadSeconds;
            Fire(aim);
            // Only the first shot of each component is logged.
            if (!reportedShot140) {
                reportedShot140 = true;
                Debug.Log("[MelsavelMG-v140] FIRST SHOT target=" + target.name + " (infantry or armor; small-arms tank immunity preserved)");
            }
        }
    }
}
