/*
 * Pins a living Unit into a gun's loader seat and puts him back afterwards. Attach makes every
 * Rigidbody under the soldier kinematic, disables his WeaponHandlers and deactivates their weapon
 * objects, recording each original value first so Release can restore it. While mounted,
 * LateUpdate snaps him to the station's loader pose every frame and rescans for weapons every 0.6
 * seconds. Release always restores the kinematic flags but restores weapons and handlers only if
 * the soldier is still alive, and OnDestroy calls it so that destroying the component also
 * unmounts him.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    // Holds a living soldier in the gun's loader seat and hides his weapons
    // while he is mounted.
    public sealed class MelsavelATGunLoader0931285 : MonoBehaviour
    {
        Unit soldier;
        MelsavelATGunEmplacement0931271 station;
        Rigidbody[] bodies;
        /// <summary>
        /// Parallel to bodies: each body's isKinematic value before Attach, restored by index in
        /// Release.
        /// </summary>
        bool[] oldKinematic;
        float nextWeaponCheck;
        /// <summary>
        /// handlers/oldEnabled and hiddenWeapons/oldActive are parallel pairs; an entry is added
        /// only the first time its object is seen, so the saved value is the state before mounting,
        /// not the forced one.
        /// </summary>
        readonly List<WeaponHandler> handlers = new List<WeaponHandler>();
        readonly List<bool> oldEnabled = new List<bool>();
        readonly List<GameObject> hiddenWeapons = new List<GameObject>();
        readonly List<bool> oldActive = new List<bool>();

        internal bool Mounted { get; private set; }

        internal bool Attach(Unit unit, MelsavelATGunEmplacement0931271 gun)
        {
            // A second Attach while mounted fails instead of overwriting the first soldier's saved
            // states.
            if (Mounted || unit == null || unit.data == null || unit.data.Dead ||
                gun == null) return false;

            // Drops saved states left over from an earlier mount so indices line up with this
            // soldier only.
            handlers.Clear(); oldEnabled.Clear();
            hiddenWeapons.Clear(); oldActive.Clear();
            soldier = unit;
            station = gun;
            bodies = soldier.GetComponentsInChildren<Rigidbody>(true);
            oldKinematic = new bool[bodies.Length];
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] == null) continue;
                oldKinematic[i] = bodies[i].isKinematic;
                bodies[i].velocity = Vector3.zero;
                bodies[i].angularVelocity = Vector3.zero;
                // Bodies stay kinematic for the whole mount, so physics cannot pull the soldier
                // out of the seat that MoveToSeat sets.
                bodies[i].isKinematic = true;
            }
            Mounted = true;
            HideWeapons();
            MoveToSeat();
            return true;
        }

        void HideWeapons()
        {
            if (soldier == null) return;
            var found = soldier.GetComponentsInChildren<WeaponHandler>(true);
            for (int i = 0; i < found.Length; i++)
            {
                var handler = found[i];
                if (handler == null) continue;
                // Later rescans only force an already-known handler off again; its first recorded
                // enabled value is kept.
                if (!handlers.Contains(handler))
                {
                    handlers.Add(handler);
                    oldEnabled.Add(handler.enabled);
                }
                handler.enabled = false;

                var weapons = new Component[] { handler.rightWeapon, handler.leftWeapon };
                for (int j = 0; j < weapons.Length; j++)
                {
                    var weapon = weapons[j];
                    // Skips empty slots, a weapon that is the soldier's own object (deactivating
                    // it would hide the unit itself) and objects outside his hierarchy.
                    if (weapon == null || weapon.gameObject == soldier.gameObject ||
                        !weapon.transform.IsChildOf(soldier.transform)) continue;
                    // Both hands can point at the same object; the check stops it being saved
                    // twice with the already-hidden state.
                    if (hiddenWeapons.Contains(weapon.gameObject)) continue;
                    hiddenWeapons.Add(weapon.gameObject);
                    oldActive.Add(weapon.gameObject.activeSelf);
                    weapon.gameObject.SetActive(false);
                }
            }
        }

        void MoveToSeat()
        {
            // Does nothing once released or when either side is gone.
            if (!Mounted || soldier == null || station == null) return;
            soldier.transform.SetPositionAndRotation(
                station.LoaderPosition0931285, station.CrewRotation0931285);
            if (bodies == null) return;
            for (int i = 0; i < bodies.Length; i++) if (bodies[i] != null)
            {
                bodies[i].velocity = Vector3.zero;
                bodies[i].angularVelocity = Vector3.zero;
            }
        }

        void LateUpdate()
        {
            // A dead soldier is no longer reseated or rescanned, though he stays mounted until
            // Release.
            if (!Mounted || soldier == null || soldier.data == null || soldier.data.Dead) return;
            MoveToSeat();
            // Throttles the weapon rescan: with Time.time 10.0, the next rescan comes no earlier
            // than 10.6.
            if (Time.time < nextWeaponCheck) return;
            nextWeaponCheck = Time.time + .6f;
            HideWeapons();
        }

        internal void Release()
        {
            if (!Mounted) return;
            Mounted = false;
            // Physics is restored even for a dead soldier.
            if (bodies != null) for (int i = 0; i < bodies.Length; i++)
                if (bodies[i] != null) bodies[i].isKinematic = oldKinematic[i];

            // Weapons and handlers come back only for a living soldier; a dead one keeps them
            // hidden and disabled.
            if (soldier != null && soldier.data != null && !soldier.data.Dead)
            {
                for (int i = 0; i < hiddenWeapons.Count; i++)
                    if (hiddenWeapons[i] != null) hiddenWeapons[i].SetActive(oldActive[i]);
                for (int i = 0; i < handlers.Count; i++)
                    if (handlers[i] != null) handlers[i].enabled = oldEnabled[i];
            }
            station = null;
        }

        void OnDestroy()
        {
            Release();
        }
    }
}
