/*
 * Mounts a soldier at a mortar station. Attach stops and freezes all of his rigidbodies as
 * kinematic, hides his weapons and puts him at the loader or gunner position. While mounted,
 * LateUpdate re-places him every frame, snapping a gunner's hands to the station's grips, and
 * every 0.6 s hides any weapon that has appeared since. Release puts back the recorded kinematic
 * flags and, unless he died, his weapons and handlers; OnDestroy releases a soldier who is still
 * mounted.
 */
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec {
    public sealed class MelsavelMortarOrigin0931260 : MonoBehaviour {
        internal bool HasMortar;
    }

    // Holds a crewman at the mortar station and hides his own weapons while mounted.
    public sealed class MelsavelMortarCrewMember0931260 : MonoBehaviour {
        private Unit soldier;
        private MelsavelCrewMortar0931260 station;
        private bool loaderRole;
        /// <summary>
        /// Every rigidbody under the soldier, paired by index with whether it was kinematic before
        /// Attach.
        /// </summary>
        private Rigidbody[] bodies;
        private bool[] oldKinematic;
        /// <summary>
        /// Parallel lists filled on first sight, holding each handler's enabled flag and each
        /// hidden weapon's active flag for Release.
        /// </summary>
        private readonly List<WeaponHandler> handlers = new List<WeaponHandler>();
        private readonly List<bool> enabledBefore = new List<bool>();
        private readonly List<GameObject> hiddenWeapons = new List<GameObject>();
        private readonly List<bool> activeBefore = new List<bool>();
        private float nextWeaponCheck;
        internal bool Mounted { get; private set; }
        private Transform leftHand;
        private Transform rightHand;
        private float nextHandSearch;

        /// <summary>
        /// Returns false and changes nothing when already mounted, when the unit is null or dead,
        /// or when there is no mortar. Otherwise every body is stopped and made kinematic, so
        /// physics cannot drag the soldier away from where Place puts him.
        /// </summary>
        internal bool Attach(Unit unit, MelsavelCrewMortar0931260 mortar, bool loader) {
            if (Mounted || unit == null || unit.data == null || unit.data.Dead
                || mortar == null) return false;
            soldier = unit; station = mortar; loaderRole = loader;
            bodies = unit.GetComponentsInChildren<Rigidbody>(true);
            oldKinematic = new bool[bodies.Length];
            for (int i = 0; i < bodies.Length; i++) {
                Rigidbody rb = bodies[i];
                if (rb == null) continue;
                oldKinematic[i] = rb.isKinematic;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
            Mounted = true;
            nextHandSearch = Time.time;
            HideWeapons();
            nextWeaponCheck = Time.time + 0.5f;
            Place();
            return true;
        }
        /// <summary>
        /// Clears the found hands and allows an immediate search, because only a gunner's hands are
        /// moved.
        /// </summary>
        internal void ChangeRole(bool loader) { loaderRole = loader; leftHand = null; rightHand = null; nextHandSearch=Time.time; Place(); }
        /// <summary>
        /// Hides only objects under the soldier, never his own GameObject, and records each one
        /// once so its original active flag survives later rescans.
        /// </summary>
        private void RememberWeapon(Component weapon) {
            if (weapon == null || soldier == null || !weapon.transform.IsChildOf(soldier.transform)) return;
            GameObject go = weapon.gameObject;
            if (go == soldier.gameObject || hiddenWeapons.Contains(go)) return;
            hiddenWeapons.Add(go); activeBefore.Add(go.activeSelf); go.SetActive(false);
        }
        private void HideWeapons() {
            if (soldier == null) return;
            WeaponHandler[] found = soldier.GetComponentsInChildren<WeaponHandler>(true);
            for (int i = 0; i < found.Length; i++) {
                if (found[i] == null) continue;
                if (!handlers.Contains(found[i])) { handlers.Add(found[i]); enabledBefore.Add(found[i].enabled); }
                found[i].enabled = false;
                RememberWeapon(found[i].rightWeapon); RememberWeapon(found[i].leftWeapon);
            }
        }

        /// <summary>
        /// Gunner only. Names are lowercased, stripped of underscores, dashes and spaces, and must
        /// contain hand or wrist but not weapon. Side comes from left or right in the name or an l
        /// or r prefix, otherwise from the local x offset, and anything within 0.03 units of the
        /// centre line gets no side. L_Hand becomes lhand and is left, while Hand_R becomes handr,
        /// so its position decides. The first match for each side is kept.
        /// </summary>
        private void LocateHands() {
            if (soldier == null || loaderRole) return;
            Transform[] transforms = soldier.GetComponentsInChildren<Transform>(true);
            for (int i=0;i<transforms.Length;i++){
                Transform t = transforms[i];
                if (t==null || t==soldier.transform) continue;
                string n = t.name.ToLowerInvariant().Replace("_","").Replace("-","").Replace(" ","");
                if (!n.Contains("hand") && !n.Contains("wrist")) continue;
                if (n.Contains("weapon")) continue;
                bool left = n.Contains("left") || n.StartsWith("lhand") || n.StartsWith("lwrist");
                bool right = n.Contains("right") || n.StartsWith("rhand") || n.StartsWith("rwrist");
                if (!left && !right) {
                    float side = soldier.transform.InverseTransformPoint(t.position).x;
                    left = side < -0.03f; right = side > 0.03f;
                }
                if (left && leftHand == null) leftHand = t;
                if (right && rightHand == null) rightHand = t;
                if (leftHand != null && rightHand != null) break;
            }
        }
        /// <summary>
        /// A missing hand is searched for at most every 1.5 s. Found hands are moved to the grips
        /// only while they are active in the hierarchy.
        /// </summary>
        internal void Place() {
            if (!Mounted || soldier == null || station == null) return;
            soldier.transform.SetPositionAndRotation(loaderRole ? station.LoaderPosition : station.GunnerPosition, station.CrewRotation);
            if (bodies != null) foreach (Rigidbody rb in bodies) if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            if (!loaderRole) {
                if (leftHand == null || rightHand == null) {
                    if (Time.time >= nextHandSearch) {
                        nextHandSearch = Time.time + 1.5f;
                        LocateHands();
                    }
                }
                if (leftHand != null && leftHand.gameObject.activeInHierarchy)
                    leftHand.position = station.LeftGrip;
                if (rightHand != null && rightHand.gameObject.activeInHierarchy)
                    rightHand.position = station.RightGrip;
            }
        }
        /// <summary>
        /// Does nothing once unmounted or after the soldier dies. The 0.6 s recheck catches
        /// handlers or weapons added after Attach and forces all recorded ones off again.
        /// </summary>
        private void LateUpdate() {
            if (!Mounted || soldier == null || soldier.data == null || soldier.data.Dead) return;
            Place();
            if (Time.time < nextWeaponCheck) return; nextWeaponCheck = Time.time + 0.6f;
            HideWeapons();
            foreach (WeaponHandler h in handlers) if (h != null) h.enabled = false;
            foreach (GameObject g in hiddenWeapons) if (g != null && g.activeSelf) g.SetActive(false);
        }
        /// <summary>
        /// Kinematic flags are always restored, but weapons and handlers come back only for a
        /// living soldier, so a dead one keeps them hidden.
        /// </summary>
        internal void Release(bool dead) {
            if (!Mounted) return;
            Mounted = false;
            if (bodies != null) for (int i = 0; i < bodies.Length; i++) if (bodies[i] != null) bodies[i].isKinematic = oldKinematic[i];
            if (!dead) {
                for (int i = 0; i < hiddenWeapons.Count; i++) if (hiddenWeapons[i] != null) hiddenWeapons[i].SetActive(activeBefore[i]);
                for (int i = 0; i < handlers.Count; i++) if (handlers[i] != null) handlers[i].enabled = enabledBefore[i];
            }
            station = null; leftHand = null; rightHand = null;
        }
        /// <summary>
        /// A missing soldier or missing data counts as dead, so weapons stay hidden in that case.
        /// </summary>
        private void OnDestroy() { if (Mounted) Release(soldier == null || soldier.data == null || soldier.data.Dead); }
    }
}
