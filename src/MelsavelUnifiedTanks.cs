/*
 * Patches the placement brush so that each brush's collision-check box collider is recorded, which
 * lets other code tell placement probes apart from real colliders. Install runs once and adds
 * Harmony postfixes. Those postfixes fill a shared static set, which IsPlacementProbe330 and
 * IsCursorPlacementHelper060 then read. A separate latch class delays a unit's switch to a new
 * ground target, and its Filter method is meant to be called repeatedly with the current time.
 */
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Sirenix.Serialization;
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace VallaTec
{
    static class MelsavelTankMovementHooks
    {
        public static bool Enabled = true;
        static bool attempted;
        static readonly HashSet<BoxCollider> placementProbes330 = new HashSet<BoxCollider>();

        public static void Install()
        {
            // The flag is set before patching, so a call that fails is never retried on later
            // Install calls.
            if (attempted) return;
            attempted = true;
            try
            {
                BindPlacementProbe329(new Harmony("melsavel.tabs.ww2tanks.placementobserver330"));
            }
            catch (Exception e) { Debug.LogWarning("[MelsavelNav330] Placement observer setup failed: " + e.Message); }

            // Safety rollback: v93.12.74's transform/direction UnitAPI path caused
            // a local tank listing right and driving off at zero look-vector, so core
            // Landfall movement is left native.
            Debug.LogWarning("[MelsavelTanksV039] v93.12.75 SAFE ROLLBACK: UnitAPI movement hooks DISABLED after v74 zero-look-vector regression; v73 movement behavior restored.");
        }

        internal static bool IsPlacementProbe330(Collider c)
        {
            // The null test after the type pattern uses Unity's overloaded equality, so a
            // destroyed collider still held in the set counts as not being a probe.
            return c is BoxCollider box && box != null && placementProbes330.Contains(box);
        }
        // Only dedicated cursor probes, or direct box colliders named CursorCollisionCheck
        // outside any unit, count as placement helpers.
        internal static bool IsCursorPlacementHelper060(Collider c)
        {
            if (c == null) return false;
            if (IsPlacementProbe330(c)) return true;
            // Besides layer 23 and the name, the collider needs no rigidbody and no Unit in its
            // parents, so a same-named collider owned by a unit is excluded.
            return c is BoxCollider && c.gameObject.layer == 23
                && c.name == "CursorCollisionCheck" && c.attachedRigidbody == null
                && c.GetComponentInParent<Unit>() == null;
        }
        static void BindPlacementProbe329(Harmony hooks)
        {
            Type abstractType = typeof(global::Landfall.TABS.UnitPlacement.BrushBehaviourBase);
            HarmonyMethod observer = new HarmonyMethod(typeof(MelsavelTankMovementHooks), nameof(ObservePlacement329));
            int n = 0;
            // Each method is patched on its own: a missing one is skipped and a failing one is
            // only logged, so n counts just the patches that succeeded.
            string[] names = { "Initialize", "CreateCollisionCheckGameObject", "CanPlace" };
            foreach (string name in names)
            {
                try
                {
                    MethodInfo method = AccessTools.DeclaredMethod(abstractType, name);
                    if (method == null) continue;
                    hooks.Patch(method, postfix: observer);
                    n++;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[MelsavelNav330] Placement observer " + name + ": " + e.Message);
                }
            }
            Debug.Log("[MelsavelNav330] Placement observer hooks installed=" + n +
                "; legacy movement hooks remain disabled.");
        }

        /// <summary>
        /// Harmony fills this parameter from the brush instance's private m_collisionCheckCollider
        /// field because of the triple-underscore name.
        /// </summary>
        static void ObservePlacement329(BoxCollider ___m_collisionCheckCollider)
        {
            if (___m_collisionCheckCollider == null || placementProbes330.Contains(___m_collisionCheckCollider)) return;
            // Destroyed colliders are pruned only when a new probe is about to be added.
            placementProbes330.RemoveWhere(c => c == null);
            placementProbes330.Add(___m_collisionCheckCollider);
        }
    }

    // A proposed target switch is held back until the proposal has stayed the same for
    // one second or tracking has lasted two seconds; an invalid current target or a
    // priority change releases at once.
    sealed class MelsavelSelectionLatch325
    {
        /// <summary>
        /// pending is the latest proposal, since is when tracking began, and changedAt is when
        /// pending last changed.
        /// </summary>
        Landfall.TABS.Unit pending; bool tracking; float since; float changedAt;
        internal void Reset() { pending = null; tracking = false; }
        internal static bool Valid(Landfall.TABS.Unit owner, Landfall.TABS.Unit item)
        {
            return owner != null && owner.data != null && !owner.data.Dead && item != null && item != owner &&
                item.data != null && !item.data.Dead && item.Team != owner.Team &&
                !MelsavelGroundTargeting.IsAircraft(item) && MelsavelGroundTargeting.AimTransform(item) != null;
        }
        internal static bool InLocalRange326(Landfall.TABS.Unit owner, Landfall.TABS.Unit item, Vector3 origin, float range)
        {
            if (!Valid(owner, item)) return false;
            Vector3 d = MelsavelGroundTargeting.AimTransform(item).position - origin;
            // The target may be at most 17 units above the origin, with no limit below it, and the
            // range check compares squared lengths; with range 50 and d of (30,10,40), 2600
            // exceeds 2500, so it is out of range.
            return d.y <= 17.0f && d.sqrMagnitude <= range * range;
        }
        internal static bool IsPriorityClass326(Landfall.TABS.Unit item, bool stug = false)
        {
            // Passing stug widens the priority class to anti-tank gun targets.
            return item != null && (MelsavelStuGTargeting.IsTank(item) ||
                (stug && MelsavelTankArmorHooks.IsNewATGunTarget0931290(item)));
        }
        internal static bool LocalPriorityChange326(Landfall.TABS.Unit owner, Landfall.TABS.Unit current,
            Landfall.TABS.Unit proposed, Vector3 origin, float range, bool stug = false)
        {
            // This is true only when the proposal is in range and either the current target is out
            // of range or the proposal alone is priority class.
            return InLocalRange326(owner, proposed, origin, range) &&
                (!InLocalRange326(owner, current, origin, range) ||
                (IsPriorityClass326(proposed, stug) && !IsPriorityClass326(current, stug)));
        }
        internal Landfall.TABS.Unit Filter(Landfall.TABS.Unit current, Landfall.TABS.Unit proposed, bool currentValid, float now, bool priorityChange326 = false)
        {
            if (!currentValid || current == proposed || priorityChange326) { Reset(); return proposed; }
            if (!tracking) { tracking = true; pending = proposed; since = changedAt = now; }
            else if (pending != proposed) { pending = proposed; changedAt = now; }
            // For example, with current A: B is proposed at 0, so A is kept; C at 0.5 resets
            // changedAt; C again at 1.5 returns C. A proposal that flips every half second is
            // released at 2.0 through since.
            if (now - changedAt >= 1.0f || now - since >= 2.0f) { Reset(); return proposed; }
            return current;
        }
    }
}
