/*
 * Gives three fighter blueprints their flight tuning and attaches MelsavelFighterAI to each
 * matching unit when it spawns. Install patches UnitBlueprint.Spawn with a Harmony postfix.
 * AfterSpawn looks up the blueprint's entity name through ForBlueprint and adds the AI component
 * if the unit has none.
 */
#nullable enable
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Gameplay;
using Landfall.TABS.Spawn;
using Sirenix.Serialization;

namespace VallaTec {
    internal sealed class SharedFighterProfile {
        internal float ShotInterval = .10f, BurstPause = .28f; internal int VolleysPerBurst = 14;
        internal string? Name; internal float Health, Cruise, Pursuit, Minimum, Maximum, Turn,
            Acceleration, Braking, TurnEnergyLoss, Damage, AmbientClimb366; internal bool WingPair;
        /// <summary>
        /// Profiles are shared static instances, so changing a field here affects every fighter
        /// using that profile.
        /// </summary>
        internal static readonly SharedFighterProfile Bf109 = new SharedFighterProfile { Name="Bf 109", Health=620f, Cruise=27f, Pursuit=39f, Minimum=20f, Maximum=47f, Turn=91f, Acceleration=8.8f, Braking=4.4f, TurnEnergyLoss=1.7f, Damage=21f, AmbientClimb366=3.2f };
        internal static readonly SharedFighterProfile Spitfire = new SharedFighterProfile { Name="Spitfire", Health=620f, Cruise=23f, Pursuit=32f, Minimum=18.5f, Maximum=40.5f, Turn=98f, Acceleration=7.5f, Braking=5f, TurnEnergyLoss=1.35f, Damage=9f, WingPair=true, AmbientClimb366=2.9f };
        internal static readonly SharedFighterProfile Yak3 = new SharedFighterProfile { Name="Yak-3", Health=560f, Cruise=25f, Pursuit=35f, Minimum=18.5f, Maximum=41f, Turn=105f, Acceleration=7.9f, Braking=5.1f, TurnEnergyLoss=1.4f, Damage=17f, AmbientClimb366=2.1f };
        /// <summary>
        /// Matches exact entity names only; any other blueprint returns null and gets no AI.
        /// </summary>
        internal static SharedFighterProfile? ForBlueprint(string? name) => name switch {
            "Melsavel Bf 109 Fighter (v0.5.0)"=>Bf109, "Melsavel Spitfire Fighter (v0.7.0)"=>Spitfire,
            "Melsavel Yak-3 Soviet Fighter (v183)"=>Yak3, _=>null
        };
    }

    internal static class SharedFighterPlacement {
        internal static void Install() {
            try {
                // Picks the Spawn overload whose fourth parameter is a ref or out Unit; Single
                // throws if none or several match, which lands in the catch and leaves Spawn
                // unpatched.
                var after = typeof(UnitBlueprint).GetMethods()
                    .Single(m => m.Name == "Spawn" && m.GetParameters().Length >= 4 &&
                        m.GetParameters()[3].ParameterType == typeof(Unit).MakeByRefType());
                new Harmony("melsavel.tabs.sharedfighter.placement").Patch(after,
                    postfix:new HarmonyMethod(typeof(SharedFighterPlacement), nameof(AfterSpawn)));
                Debug.Log("[MelsavelFighterTestR2] Native aircraft placement observer ready.");
            }
            catch (Exception e) { Debug.LogWarning("[MelsavelFighterTestR2] Using existing roster scan for placement: " + e.Message); }
        }

        /// <summary>
        /// Harmony fills __3 with the fourth argument of Spawn, which is the spawned unit once the
        /// original call has set it.
        /// </summary>
        static void AfterSpawn(UnitBlueprint __instance, Unit __3) {
            if (__instance == null || __instance.Entity == null || __3 == null) return;
            var profile = SharedFighterProfile.ForBlueprint(__instance.Entity.Name);
            if (profile == null) return;
            try {
                // Checking for an existing component keeps repeated spawn callbacks from adding a
                // second AI.
                if (__3.GetComponent<MelsavelFighterAI>() == null) __3.gameObject.AddComponent<MelsavelFighterAI>();
                Debug.Log("[MelsavelFighterTestR2] placed unit=" + __3.GetInstanceID() + " profile=" + profile.Name);
            } catch (Exception e) { Debug.LogError("[MelsavelFighterTestR2] Attaching flight to placed unit: " + e); }
        }
    }
}
