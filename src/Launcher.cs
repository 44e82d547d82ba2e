/*
 * Acts as the mod's plugin entry point and wires its features into the game. The constructor
 * installs the tank, infantry and weapon hooks, reads the morale and machine-gun posture settings,
 * and creates persistent runtime objects, with the main runtime guarded so it is built once per
 * process. Awake then binds the possession, aircraft and battle-time settings. Each frame,
 * LateUpdate handles the Ctrl+Alt+V possession toggle and steps battle speed through the game's
 * time service while the battle phase is active. ReleaseBattleSpeed restores 1x on leaving battle
 * or on disable, and two small static helpers supply the game phase and aircraft balance factors.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec {
    [BepInPlugin("melsavel.tabs.ww2tanks.native.v030", "Melsavel Ww2 Tanks", "0.6.5")]
    public class Launcher : BaseUnityPlugin {
        internal static ConfigEntry<bool> Possession424;
        internal static ConfigEntry<bool> Shake424;
        internal static ConfigEntry<float> LookSensitivity427;
        /// <summary>
        /// Process-wide guard, so the runtime GameObject is created only on the first constructor
        /// run.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Assigned only in Awake, so they stay null until Awake has run.
        /// </summary>
        internal static ConfigEntry<bool> AircraftHitFeedback327, PilotStyles370, AircraftVisuals370, BfArcadeLoop370, BfArcadePose377, FighterTeamwork372, TeamworkDiagnostics372, AntiStalemate374, StalemateDiagnostics374;

        private ConfigEntry<bool> battleTimeEnabled;
        private ConfigEntry<KeyCode> slowerKey;
        private ConfigEntry<KeyCode> fasterKey;
        private ConfigEntry<KeyCode> normalSpeedKey;
        /// <summary>
        /// Time service the plugin last set to a speed other than 1x; null at 1x or after a
        /// release, which makes ReleaseBattleSpeed a no-op.
        /// </summary>
        private Landfall.TABS.Services.ITimeService battleClock;
        /// <summary>
        /// Last speed written by the plugin; compared with the live time scale to detect that
        /// something else has changed it since.
        /// </summary>
        private float appliedBattleSpeed = 1f;
        private string battleSpeedLabel;
        /// <summary>
        /// Deadline in unscaled time, so the label lasts the same real time at any speed.
        /// </summary>
        private float battleSpeedLabelUntil;
        private void Awake() {
            Possession424 = Config.Bind("Tank Possession", "Enabled", true, "Use driver slit, gunner optics and manual tank controls in local battles.");
            Shake424 = Config.Bind("Tank Possession", "CameraShake", false, "Small cosmetic camera kick on a main gun shot.");
            LookSensitivity427 = Config.Bind("Tank Possession", "MouseSensitivity", 0.65f, "Game camera input sensitivity; v426 was 1.0.");
            // Runs right after its three settings are bound, so they already have values when it
            // installs.
            MelsavelPossession424.Install();
            AircraftHitFeedback327 = Config.Bind("Aircraft Test", "HitFeedback", true, "Show a cosmetic pulse when an aircraft loses HP. State diagnostics stay enabled.");
            PilotStyles370 = Config.Bind("Aircraft Test", "PilotStyles370", true, "Small per-instance shared fighter visual/ambient altitude variation.");
            AircraftVisuals370 = Config.Bind("Aircraft Test", "AircraftVisuals370", true, "Smooth shared fighter banking and show a visual damage reaction.");
            BfArcadeLoop370 = Config.Bind("Aircraft Test", "BfArcadeLoop370", true, "Original Bf109 arcade loop with a shortened exit and a 3.9-second bonus of 7% turning and 10% speed.");
            BfArcadePose377 = Config.Bind("Aircraft Test", "BfArcadePose377", true, "Bf109-only visual banking state machine. No gameplay or weapon changes.");
            FighterTeamwork372 = Config.Bind("Aircraft Teamwork", "Enabled", true, "Distribute air targets and gently space friendly Bf 109, Spitfire and Yak-3 game units.");
            TeamworkDiagnostics372 = Config.Bind("Aircraft Teamwork", "Diagnostics", true, "Log fighter teamwork transitions and staggered group summaries.");
            AntiStalemate374 = Config.Bind("Aircraft Anti-Stalemate", "Enabled", true, "Vary a shared fighter's pursuit briefly after sustained repeating flight with no health change.");
            StalemateDiagnostics374 = Config.Bind("Aircraft Anti-Stalemate", "Diagnostics", true, "Log repetition detection, variation, interruptions and cooldowns.");
            battleTimeEnabled = Config.Bind("Battle Time", "Enabled", false,
                "Enable the Melsavel battle speed keys during local battles.");
            slowerKey = Config.Bind("Battle Time", "SlowerKey", KeyCode.KeypadMinus,
                "Decrease battle speed by 0.1x. Use None to unbind.");
            fasterKey = Config.Bind("Battle Time", "FasterKey", KeyCode.KeypadPlus,
                "Increase battle speed by 0.1x. Use None to unbind.");
            normalSpeedKey = Config.Bind("Battle Time", "NormalSpeedKey", KeyCode.KeypadMultiply,
                "Return battle speed to 1x. Use None to unbind.");
            Logger.LogInfo("[MelsavelTime-v314] Battle time keys " + (battleTimeEnabled.Value ? "enabled" : "disabled") +
                ": " + slowerKey.Value + " slower, " + fasterKey.Value +
                " faster, " + normalSpeedKey.Value + " normal.");
        }


        private void LateUpdate() {
            if (Input.GetKeyDown(KeyCode.V) &&
                (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
                (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))) {
                Possession424.Value = !Possession424.Value;
                // Turning possession off also ends any active local possession at once instead of
                // waiting for the next battle.
                if (!Possession424.Value) MelsavelPossession424.EndLocal();
                Logger.LogInfo("[MelsavelPossession424] First-person tank controls " + (Possession424.Value ? "enabled" : "disabled"));
            }
            // Checked every frame, so leaving the battle phase or disabling the feature undoes a
            // speed change straight away.
            if (!battleTimeEnabled.Value || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) {
                ReleaseBattleSpeed();
                return;
            }
            bool reset = PressedBattleTimeKey(normalSpeedKey.Value);
            // Pressing faster and slower in the same frame gives 0, which does nothing unless
            // reset was also pressed.
            int delta = (PressedBattleTimeKey(fasterKey.Value) ? 1 : 0) -
                (PressedBattleTimeKey(slowerKey.Value) ? 1 : 0);
            if (!reset && delta == 0) return;
            Landfall.TABS.GameMode.GameModeService modes = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            Landfall.TABS.GameMode.BaseGameMode mode = modes == null ? null : modes.CurrentGameMode;
            // Skips the change when the match is over, a menu is open or the mode forbids slow
            // motion.
            if (mode == null || mode.MatchOver || mode.IsMenuOpen() ||
                !mode.CanUseSlowMoInCurrentGameMode()) return;
            Landfall.TABS.Services.ITimeService clock = mode.TimeService;
            // A paused, locked or zero time scale is left alone, so the plugin never overrides the
            // game's own pause.
            if (clock == null || clock.IsPaused() || clock.IsLocked() ||
                clock.CurrentTargetTimeScale <= 0f || Time.timeScale <= 0f) return;
            // Steps from the live time scale in tenths, clamped to 0.1x–3.0x; e.g. 1.0 with faster
            // gives round(10)+1 = 11, so 1.1x, and 0.1 with slower gives 0, clamped to 1, so 0.1x.
            float speed = reset ? 1f : Mathf.Clamp(
                Mathf.RoundToInt(Time.timeScale * 10f) + delta, 1, 30) / 10f;
            clock.SetState(speed, 0f, true);
            // At 1x nothing is left to restore, so the clock is dropped.
            battleClock = Mathf.Approximately(speed, 1f) ? null : clock;
            appliedBattleSpeed = speed;
            battleSpeedLabel = speed.ToString("0.0") + "×";
            battleSpeedLabelUntil = Time.unscaledTime + 1.6f;
            Logger.LogInfo("[MelsavelTime-v314] Battle speed " + battleSpeedLabel);
        }

        private static bool PressedBattleTimeKey(KeyCode key) {
            // KeyCode.None is treated as unbound and never reports a press.
            return key != KeyCode.None && Input.GetKeyDown(key);
        }

        private void OnGUI() {
            // Hides the label once it expires, while paused, or when the time scale no longer
            // matches the speed set here, for instance after the game has changed it.
            if (battleSpeedLabelUntil <= Time.unscaledTime ||
                Time.timeScale <= 0f || !Mathf.Approximately(Time.timeScale, appliedBattleSpeed)) return;
            GUI.Box(new Rect((Screen.width - 94f) * 0.5f, 24f, 94f, 26f), battleSpeedLabel);
        }

        private void OnDisable() {
            MelsavelPossession424.EndLocal();
            ReleaseBattleSpeed();
        }

        /// <summary>
        /// Clears the stored clock and the label first, so repeated calls each frame do nothing
        /// more.
        /// </summary>
        private void ReleaseBattleSpeed() {
            Landfall.TABS.Services.ITimeService clock = battleClock;
            battleClock = null;
            battleSpeedLabelUntil = 0f;
            // Resets to 1x only if both the target and the live scale still equal the applied
            // speed; a speed set since by the game is left in place.
            if (clock != null && !clock.IsPaused() && !clock.IsLocked() &&
                Mathf.Approximately(clock.CurrentTargetTimeScale, appliedBattleSpeed) &&
                Mathf.Approximately(Time.timeScale, appliedBattleSpeed)) {
                clock.SetState(1f, 0f, true);
            }
        }

        /// <summary>
        /// Runs before Awake, so hooks are installed and the morale settings read before any
        /// Awake-time config exists.
        /// </summary>
        public Launcher() {
            AssetManagement.AssetImporter.Initialize();
            Debug.Log("[MelsavelRangeHold-v312] Stable firing range and checked cover reposition loaded.");
            Debug.Log("[MelsavelNav310] Tank corner heading lock and forward clearance check loaded.");
            Debug.Log("[MelsavelSelection-v326] Local game-unit category priority active; same-category debounce and existing game checks retained.");
            MelsavelTacticsCompatibility.Detect();
            MelsavelTankMovementHooks.Install();
            WW2TankStandOffAI.InstallNativeStrideGate232();
            MelsavelTankArmorHooks.Install();
            // If binding throws, a warning is logged and the morale fields keep the values they
            // already hold.
            try {
                MelsavelInfantryMorale206.Enabled = Config.Bind("Infantry Morale", "Enabled", false,
                    "Gameplay morale/retreat/regroup layer for mobile infantry only. Disable and restart to leave all infantry behavior as v205.").Value;
                MelsavelInfantryMorale206.Diagnostics = Config.Bind("Infantry Morale", "Diagnostics", false,
                    "Initial diagnostic display and logging setting. Ctrl+M toggles diagnostics for the current session.").Value;
            }
            catch (Exception error) { Debug.LogWarning("[MelsavelMorale206] Config unavailable; using default: " + error.Message); }
            MelsavelInfantrySupport115.Install();
            // Called after the morale fields are set above, so it installs with those values.
            MelsavelInfantryMorale206.Install();
            // The started flag is static, so a second plugin instance adds no duplicate runtime
            // components.
            if (!started) {
                started = true;
                GameObject go = new GameObject("MelsavelTanksV035Runtime");
                DontDestroyOnLoad(go);
                go.AddComponent<WW2TankRuntime>();
                go.AddComponent<MelsavelInfantrySupport115>();
            }
            new Main();
            try {
                // The assignment stores the setting and also decides whether the posture object is
                // created; when the setting is false, nothing is added.
                if (MelsavelStandingMachineguns182.PostureEnabled = Config.Bind("Infantry MG Posture", "StandingMachineGuns", false,
                    "Disable the forced prone/lay-down behavior attached to vanilla MG-42 and M2 Browning Unit Creator weapons.").Value) {
                    GameObject mgPosture = new GameObject("MelsavelStandingMachineguns182");
                    DontDestroyOnLoad(mgPosture);
                    mgPosture.AddComponent<MelsavelStandingMachineguns182>();
                }
            }
            catch (Exception exception) { Debug.LogWarning("[MelsavelMG-v182] Posture option unavailable: " + exception.Message); }
            // Created on every constructor run, outside the started guard, and kept across scene
            // loads.
            GameObject wuc = new GameObject("MelsavelWW2UCMissingOnly114");
            DontDestroyOnLoad(wuc);
            wuc.AddComponent<MelsavelWW2UCWeapons114>();
        }
    }

    internal static class MelsavelBattlePhase {
        /// <summary>
        /// The game state while the battle is on.
        /// </summary>
        internal const int Battle = 1;
        /// <summary>
        /// Gives -1 when no state manager is registered or the lookup throws, so callers see a
        /// non-battle phase instead of an exception.
        /// </summary>
        internal static int Current {
            get {
                try {
                    var manager = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                    return manager == null ? -1 : (int)manager.GameState;
                } catch (Exception) {
                    return -1;
                }
            }
        }
    }
    /// <summary>
    /// Fixed multipliers for aircraft balance; e.g. 100 health becomes 130 and 20 damage becomes
    /// 21.
    /// </summary>
    internal static class MelsavelAircraftBalance201 {
        internal const float HealthFactor = 1.30f;
        internal const float DamageFactor = 1.05f;
        internal static float ScaleHealth(float currentHealth) { return currentHealth * HealthFactor; }
        internal static float ScaleDamage(float currentDamage) { return currentDamage * DamageFactor; }
    }
}
