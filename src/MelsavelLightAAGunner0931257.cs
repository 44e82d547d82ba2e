/*
 * Mounts a unit onto a crew gun station and holds it there. Attach makes every rigidbody
 * kinematic, records each body's earlier flag, and hides the weapons reached through the unit's
 * WeaponHandler components. While mounted, LateUpdate snaps the unit to the station's operator
 * pose each frame and pins the hand bones to the grips. Every 0.6 s it hides weapons again.
 * Release restores the kinematic flags and, unless the unit died, the weapons' active state and
 * the handlers' enabled state. OnDestroy releases a unit that is still mounted.
 */
using System;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public sealed class MelsavelLightAAOrigin0931257 : MonoBehaviour
    {
        internal bool HasGun;
    }

    // The soldier's native weapons are hidden while mounted and restored on release.
    // The soldier's own left/right hand bones are solved onto separate fixed gun grips
    // every late frame.
    public sealed class MelsavelLightAAGunner0931257 : MonoBehaviour
    {
        internal bool Mounted { get; private set; }
        private Unit soldier;
        private MelsavelLightAACrewGun0931257 station;
        /// <summary>
        /// Parallel to wasKinematic: index i of both arrays refers to the same body.
        /// </summary>
        private Rigidbody[] rigidbodies;
        private bool[] wasKinematic;
        /// <summary>
        /// Two pairs of parallel lists: index i of each bool list holds the state its object had
        /// when it was first tracked.
        /// </summary>
        private readonly System.Collections.Generic.List<Behaviour> weaponBehaviours = new System.Collections.Generic.List<Behaviour>();
        private readonly System.Collections.Generic.List<bool> behaviourEnabled = new System.Collections.Generic.List<bool>();
        private readonly System.Collections.Generic.List<GameObject> weapons = new System.Collections.Generic.List<GameObject>();
        private readonly System.Collections.Generic.List<bool> weaponActive = new System.Collections.Generic.List<bool>();
        /// <summary>
        /// Time of the next periodic re-hide; set 0.4 s ahead on Attach and 0.6 s ahead after each
        /// check.
        /// </summary>
        private float nextWeaponCheck;
        private Transform leftHand;
        private Transform rightHand;
        private float nextHandSearch;
        private bool loggedHandSearch;

        /// <summary>
        /// Names are lowercased and stripped of separators, so "Hand_L" becomes "handl". Bones
        /// named hand or wrist count, unless the name also says handgun, weapon or muzzle.
        /// </summary>
        private void LocateHands()
        {
            if (soldier == null) { return; }
            Transform[] transforms = soldier.GetComponentsInChildren<Transform>(true);
            foreach (Transform candidate in transforms)
            {
                if (candidate == null || candidate == soldier.transform) { continue; }
                string label = candidate.name.ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(".", "").Replace(" ", "");
                bool handBone = (label.Contains("hand") || label.Contains("wrist")) &&
                    !label.Contains("handgun") && !label.Contains("weapon") && !label.Contains("muzzle");
                if (!handBone) { continue; }
                bool left = label.Contains("left") || label.StartsWith("lhand") || label.EndsWith("handl") || label.StartsWith("lwrist") || label.EndsWith("wristl");
                bool right = label.Contains("right") || label.StartsWith("rhand") || label.EndsWith("handr") || label.StartsWith("rwrist") || label.EndsWith("wristr");
                // With no side in the name, the bone's local x decides the side. A bone within
                // 0.025 of the unit's centre plane stays unassigned.
                if (!left && !right)
                {
                    float x = soldier.transform.InverseTransformPoint(candidate.position).x;
                    if (x < -0.025f) { left = true; }
                    else if (x > 0.025f) { right = true; }
                }
                // Only empty slots are filled, so the first match in hierarchy order wins. A name
                // that matches both sides can fill both slots.
                if (left && leftHand == null) { leftHand = candidate; }
                if (right && rightHand == null) { rightHand = candidate; }
                if (leftHand != null && rightHand != null) { break; }
            }
            // Attach resets this flag, so the result is logged once per mount.
            if (!loggedHandSearch)
            {
                loggedHandSearch = true;
                Debug.Log("[MelsavelLightAA] Gunner 3D grip attachment: left=" +
                    (leftHand != null ? leftHand.name : "unavailable") + " right=" +
                    (rightHand != null ? rightHand.name : "unavailable"));
            }
        }

        private void PositionHands()
        {
            if (!Mounted || station == null || soldier == null) { return; }
            // While either hand is missing, the search is retried at most every 0.9 s. Attach sets
            // nextHandSearch to now, so the first call searches at once.
            if ((leftHand == null || rightHand == null) && Time.time >= nextHandSearch)
            {
                nextHandSearch = Time.time + 0.9f;
                LocateHands();
            }
            // Hands that are inactive in the hierarchy are left where they are.
            if (leftHand != null && leftHand.gameObject.activeInHierarchy) { leftHand.position = station.LeftGripPosition; }
            if (rightHand != null && rightHand.gameObject.activeInHierarchy) { rightHand.position = station.RightGripPosition; }
        }

        /// <summary>
        /// Returns false, changing nothing, if this component is already mounted or the unit or gun
        /// is missing or the unit is dead.
        /// </summary>
        internal bool Attach(Unit candidate, MelsavelLightAACrewGun0931257 gun)
        {
            if (Mounted || candidate == null || candidate.data == null || candidate.data.Dead || gun == null) { return false; }
            soldier = candidate;
            station = gun;
            rigidbodies = candidate.GetComponentsInChildren<Rigidbody>(true);
            wasKinematic = new bool[rigidbodies.Length];
            for (int i = 0; i < rigidbodies.Length; i++)
            {
                Rigidbody body = rigidbodies[i];
                if (body == null) { continue; }
                // The earlier flag is kept so Release can put each body back. Making bodies
                // kinematic stops physics from pulling the unit off the operator pose.
                wasKinematic[i] = body.isKinematic;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            Mounted = true;
            leftHand = null;
            rightHand = null;
            loggedHandSearch = false;
            nextHandSearch = Time.time;
            HideNativeWeapons();
            nextWeaponCheck = Time.time + 0.4f;
            FaceGun();
            return true;
        }

        /// <summary>
        /// The enabled state is recorded only the first time a behaviour is seen. Later re-hides
        /// therefore do not overwrite the original state with false.
        /// </summary>
        private void TrackBehaviour(Behaviour behaviour)
        {
            if (behaviour == null) { return; }
            if (!weaponBehaviours.Contains(behaviour))
            {
                weaponBehaviours.Add(behaviour);
                behaviourEnabled.Add(behaviour.enabled);
            }
            behaviour.enabled = false;
        }

        private void TrackWeapon(Component component)
        {
            if (component == null || soldier == null) { return; }
            Transform soldierTransform = soldier.transform;
            // Only objects strictly inside the soldier's hierarchy are hidden. The soldier's own
            // object and any ancestor are skipped, because deactivating them would deactivate the
            // soldier itself.
            if (!component.transform.IsChildOf(soldierTransform)) { return; }
            GameObject weapon = component.gameObject;
            if (weapon == soldier.gameObject || soldierTransform.IsChildOf(weapon.transform)) { return; }
            if (!weapons.Contains(weapon))
            {
                weapons.Add(weapon);
                weaponActive.Add(weapon.activeSelf);
            }
            weapon.SetActive(false);
        }

        /// <summary>
        /// Runs again from LateUpdate, so weapons that appear after mounting are also found and
        /// hidden.
        /// </summary>
        private void HideNativeWeapons()
        {
            if (soldier == null) { return; }
            WeaponHandler[] handlers = soldier.GetComponentsInChildren<WeaponHandler>(true);
            foreach (WeaponHandler handler in handlers)
            {
                if (handler == null) { continue; }
                TrackBehaviour(handler);
                TrackWeapon(handler.rightWeapon);
                TrackWeapon(handler.leftWeapon);
            }
        }

        /// <summary>
        /// Teleports the root to the operator pose and zeroes the velocity of every recorded body,
        /// then places the hands. Called from Attach and every LateUpdate.
        /// </summary>
        internal void FaceGun()
        {
            if (!Mounted || soldier == null || station == null) { return; }
            soldier.transform.SetPositionAndRotation(station.OperatorPosition, station.OperatorRotation);
            foreach (Rigidbody body in rigidbodies)
            {
                if (body == null) { continue; }
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            PositionHands();
        }

        private void LateUpdate()
        {
            // A dead soldier is no longer repositioned, but stays mounted until Release is called.
            if (!Mounted || soldier == null || soldier.data == null || soldier.data.Dead) { return; }
            FaceGun();
            if (Time.time < nextWeaponCheck) { return; }
            nextWeaponCheck = Time.time + 0.6f;
            HideNativeWeapons();
            // Re-disables anything already tracked that was switched back on since the last check.
            foreach (Behaviour behaviour in weaponBehaviours)
            {
                if (behaviour != null && behaviour.enabled) { behaviour.enabled = false; }
            }
            foreach (GameObject weapon in weapons)
            {
                if (weapon != null && weapon.activeSelf) { weapon.SetActive(false); }
            }
        }

        internal void Release(bool dead)
        {
            if (!Mounted) { return; }
            Mounted = false;
            if (rigidbodies != null)
            {
                for (int i = 0; i < rigidbodies.Length; i++)
                {
                    Rigidbody body = rigidbodies[i];
                    if (body != null) { body.isKinematic = wasKinematic[i]; }
                }
            }
            // For a dead unit, weapons and handlers stay hidden. Only the kinematic flags are
            // restored.
            if (!dead)
            {
                for (int i = 0; i < weapons.Count; i++)
                {
                    if (weapons[i] != null) { weapons[i].SetActive(weaponActive[i]); }
                }
                for (int i = 0; i < weaponBehaviours.Count; i++)
                {
                    if (weaponBehaviours[i] != null) { weaponBehaviours[i].enabled = behaviourEnabled[i]; }
                }
            }
            leftHand = null;
            rightHand = null;
            station = null;
        }

        private void OnDestroy()
        {
            // A missing soldier or data is treated as dead, so hidden weapons are not restored.
            if (Mounted) { Release(soldier == null || soldier.data == null || soldier.data.Dead); }
        }
    }
}
