/*
 * Attaches behaviour components to units spawned from registered blueprints. Install adds
 * blueprints to a tank set and an emplacement set on every call. Until patching succeeds, it also
 * hooks each instance UnitBlueprint.Spawn overload whose fourth parameter is a Unit passed by
 * reference. After such a spawn, the postfix gives tank units the transport component through
 * AttachTank and emplacement units the emplacement component, each at most once per unit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    internal static class MelsavelPublicSpawn030
    {
        private static readonly HashSet<UnitBlueprint> Tanks = new HashSet<UnitBlueprint>();
        private static readonly HashSet<UnitBlueprint> Emplacements = new HashSet<UnitBlueprint>();
        private static bool installed;

        internal static void Install(UnitBlueprint[] tanks, UnitBlueprint[] emplacements)
        {
            foreach (var blueprint in tanks) if (blueprint != null) Tanks.Add(blueprint);
            foreach (var blueprint in emplacements) if (blueprint != null) Emplacements.Add(blueprint);
            // The sets are filled before this check, so later calls still register blueprints
            // after the patch is in place.
            if (installed) return;
            try
            {
                Harmony harmony = new Harmony("melsavel.tabs.ww2tanks.publicspawn030");
                int patched = 0;
                foreach (MethodInfo method in typeof(UnitBlueprint).GetMethods())
                {
                    ParameterInfo[] p = method.GetParameters();
                    // AfterSpawn's __3 parameter binds to argument index 3 by Harmony's naming
                    // rule; this filter ensures that argument is the by-reference Unit.
                    if (method.Name != "Spawn" || method.IsStatic || p.Length < 4 || p[3].ParameterType != typeof(Unit).MakeByRefType()) continue;
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(MelsavelPublicSpawn030), "AfterSpawn"));
                    patched++;
                }
                // If nothing matched or patching threw, installed stays false and the next Install
                // retries.
                installed = patched > 0;
                Debug.Log("[MelsavelSpawn030] Native spawn observers=" + patched + "; roster fallback retained.");
            }
            catch (Exception ex) { Debug.LogWarning("[MelsavelSpawn030] Native observer unavailable; roster fallback retained: " + ex.Message); }
        }

        static void AfterSpawn(UnitBlueprint __instance, Unit __3)
        {
            if (__instance == null || __3 == null) return;
            try
            {
                // A blueprint in both sets is treated as a tank only.
                if (Tanks.Contains(__instance)) AttachTank(__3);
                else if (Emplacements.Contains(__instance) && __3.GetComponent<MelsavelATGunEmplacement0931271>() == null) __3.gameObject.AddComponent<MelsavelATGunEmplacement0931271>();
            }
            catch (Exception ex) { Debug.LogWarning("[MelsavelSpawn030] Spawn observer: " + ex.Message); }
        }

        internal static void AttachTank(Unit unit)
        {
            if (unit == null || unit.GetComponent<Melsavel251Transport0931298>() != null) return;
            var transport = unit.gameObject.AddComponent<Melsavel251Transport0931298>();
            // Hides the pending visual only when the catalog has an entry for the unit's entity
            // name.
            if (unit.unitBlueprint != null && unit.unitBlueprint.Entity != null && MelsavelTestTankCatalog382.Find(unit.unitBlueprint.Entity.Name) != null)
                transport.HidePendingVisual030();
        }
    }
}
