/*
 * Draws the morale status strip and the diagnostics panel with IMGUI, and counts the soldiers that
 * are retreating or regrouping. ToggleDiagnostics271 flips Diagnostics, opens a four-second window
 * in which the strip shows outside battle, and zeroes nextScreen so the panel text is rebuilt on
 * the next DrawStatus. DrawStatus rebuilds the panel text at most every 0.4 s of unscaled time.
 * Between rebuilds it draws the cached text in screen again. Recount206 publishes activeRetreats
 * on every call and, with diagnostics on, logs a summary every 3.2 s of game time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VallaTec
{
    // Split after 0.6.270 to keep every MORALE partial below the 1000-line
    // re-apply severity threshold; the full compile keeps this one assembly.
    internal static partial class MelsavelInfantryMorale206
    {
        /// <summary>
        /// Cached panel text; it stays null until the first rebuild, and the panel box is skipped
        /// until then.
        /// </summary>
        private static string screen;
        /// <summary>
        /// The soldier and centre point from the previous rebuild; they give the drift shown when
        /// the same soldier is sampled again.
        /// </summary>
        private static int screenId;
        private static Vector3 screenPosition;
        private static float nextScreen;
        private static bool attempted = false;
        /// <summary>
        /// Read here only: when false, the status says NOT ACTIVE and the panel is never built.
        /// </summary>
        private static bool hooksActive = false;

        internal static void ToggleDiagnostics271()
        {
            Diagnostics = !Diagnostics;
            // Unscaled time keeps the four-second window running while the game's time scale is
            // zero.
            statusVisibleUntil271 = Time.unscaledTime + 4f;
            nextScreen = 0f;
            Debug.Log("[MelsavelMorale271] " + StatusText271());
        }
        private static float statusVisibleUntil271;

        private static string StatusText271()
        {
            // A disabled config shows OFF whatever hooksActive holds.
            return "Morale: " + (!Enabled ? "OFF (config)" : hooksActive ? "ON" : "NOT ACTIVE") +
                "   |   Diagnostics: " + (Diagnostics ? "ON" : "OFF") + "   [Ctrl+M]";
        }

        internal static void DrawStatus()
        {
            // 0.6.290: the startup banners stay in Player.log only. The compact
            // exercise HUD is a 42px strip at the screen centre and is intentionally
            // absent everywhere outside the battle phase.
            bool battle = MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle;
            // Outside battle the strip only appears during the window opened by
            // ToggleDiagnostics271.
            if (battle || Time.unscaledTime < statusVisibleUntil271)
            {
                // The strip rises to 180 px above the bottom when the panel (height-152 to
                // height-17) will also draw, so the two do not overlap. At a height of 1080 it
                // sits at 900, otherwise at 1038. Max keeps it on very short screens.
                float y = Mathf.Max(8f, Screen.height -
                    (battle && Diagnostics && hooksActive ? 180f : 42f));
                GUI.Box(new Rect(12f, y, 420f, 26f), StatusText271());
            }
            if (!Diagnostics || !hooksActive || !battle)
            {
                return;
            }
            if (Time.unscaledTime >= nextScreen)
            {
                nextScreen = Time.unscaledTime + 0.4f;
                State selected;
                // The watched soldier is kept while alive; otherwise the live state with the
                // highest Mode is taken, and the strict > keeps the first one met on ties.
                if (watched == null || !Alive(watched.Soldier))
                {
                    watched = null;
                    foreach (KeyValuePair<int, State> e in states)
                        if (Alive(e.Value.Soldier) && (watched == null || e.Value.Mode > watched.Mode)) watched = e.Value;
                }
                selected = watched;
                string drift = "awaiting sample";
                if (selected != null)
                {
                    int id = selected.Soldier.GetInstanceID(); Vector3 point = Center(selected.Soldier);
                    // Drift is only computed when the same soldier is sampled twice, so it covers
                    // about 0.4 s; after a switch it reads "awaiting sample".
                    if (screenId == id) drift = FlatDistance(point, screenPosition).ToString("F2") + "u since HUD sample";
                    screenId = id; screenPosition = point;
                }
                // 0.6.304: the template's single resultant speed cannot distinguish body
                // centre displacement from the intended torso direction.
                screen = selected == null ? "Waiting for mobile infantry" :
                    "Infantry #" + selected.Soldier.GetInstanceID() + "   State: " + selected.Mode +
                    "   Morale score: " + selected.Morale.ToString("F0") + "/100\n" +
                    "Previous score: " + selected.PreviousDisplayedMorale270.ToString("F1") +
                    "   Sample: " + selected.SampleNumber270 + "\n" +
                    "Pressure: " + selected.PressureReason + "   Transition: " + selected.TransitionReason + "\n" +
                    "Route: " + (selected.RouteStatus ?? "combat AI") + (selected.HasGoal ? "  goal " + selected.Goal.ToString("F1") : "") + "\n" +
                    "Last movement sample: " + selected.LastMoved.ToString("F2") + " moved, " + selected.LastClosing.ToString("F2") + " closer, " + selected.LastMotorSamples + " native strides   |   " + drift + "\n" +
                    "Torso / route dot: " + selected.FacingDot.ToString("F2") + "   Torso forward speed: " + selected.ForwardSpeed.ToString("F2") + "   Unified steering filtered: " + selected.RejectedAssists;
            }
            if (screen != null) GUI.Box(new Rect(12f, Screen.height - 152f, 590f, 135f), screen);
        }


        internal static void Recount206()
        {
            int active = 0, withGoal = 0, walkRequests = 0;
            foreach (KeyValuePair<int, State> e in states)
            {
                // Only Retreating and Regrouping states count; dead soldiers are skipped even in
                // those modes.
                if (e.Value.Mode != Phase.Retreating && e.Value.Mode != Phase.Regrouping) continue;
                if (!Alive(e.Value.Soldier)) continue;
                active++; if (e.Value.HasGoal) withGoal++; walkRequests += e.Value.NativeWalkRequests;
            }
            // Written on every call, so it drops to zero once no one is retreating.
            activeRetreats = active;
            // Time.time is scaled, so the summary pauses with the game; withoutRoute below is
            // simply active minus withGoal.
            if (Diagnostics && active > 0 && Time.time >= nextSummary217)
            {
                nextSummary217 = Time.time + 3.2f;
                Debug.Log("[MelsavelMorale219][SUMMARY] retreatingOrRegrouping=" + active +
                    " withRoute=" + withGoal + " withoutRoute=" + (active - withGoal) +
                    " routesAccepted=" + acceptedRoutes217 + " routesFailed=" + failedRoutes217 +
                    " verifiedTargetSphereHitsFiltered=" + proxiesFiltered217 +
                    " nativeStrideRequests=" + walkRequests +
                    " unifiedWalkAgentsPaused=" + unifiedPaused219);
            }
        }
    }
}
