/*
 * Replaces the game's stock possession camera with a first-person tank session. Harmony hooks on
 * CameraAbilityPossess add a MelsavelPossession424 component when a tank unit is entered, and the
 * single static Active session then drives input, camera placement, renderer visibility and an
 * IMGUI overlay until it ends. Begin saves the stock camera, cursor, HUD, mouse-look and unit
 * input state, and Release writes every saved value back; EndSession also arms a short re-entry
 * guard before asking the controller to exit. Each frame, Update reads keys and mouse into shared
 * fields (AcceptInput, LookDelta425, MGHeld427, motion), LateUpdate places the camera in driver,
 * gunner or commander hatch view, and OnGUI draws the matching frame. Static members expose the
 * W/S and D/A axes, the doubled firing range and the commander hatch effects through Active.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using HarmonyLib;
using VallaTec;
using UnityEngine;

namespace VallaTec
{
    public sealed class MelsavelPossession424 : MonoBehaviour
    {
        /// <summary>
        /// The one running session, null when no tank is possessed. Every static helper and hook
        /// reads it. Begin sets it near its end, and Release clears it only if it still points at
        /// this instance.
        /// </summary>
        internal static MelsavelPossession424 Active;
        internal Unit Owner;
        private WW2TankVisual sight;
        /// <summary>
        /// The controller this session is bound to. NativeFrame and Leaving compare it with the
        /// hooked instance, so a session is only driven or ended by its own controller.
        /// </summary>
        private CameraAbilityPossess native;
        private Camera view;
        private GeneralInput input;
        /// <summary>
        /// oldInput, oldLook, oldHUD and oldDot hold the states Begin found, so Release restores
        /// them exactly instead of forcing them on.
        /// </summary>
        private bool oldInput;
        private MouseLook mouseLook;
        private bool oldLook;
        private CameraAbilityPossessUI stockHUD;
        private bool oldHUD, oldDot;
        /// <summary>
        /// Local camera pose, field of view and near plane from before entry; Release writes them
        /// back to the camera.
        /// </summary>
        private Vector3 savedPosition;
        private Quaternion savedRotation;
        private float savedFov, savedNear;
        /// <summary>
        /// exterior holds every renderer under the hull, and hidden holds each one's
        /// forceRenderingOff value at entry, index for index. View changes can therefore hide more
        /// renderers but never reveal one that was already off.
        /// </summary>
        private Renderer[] exterior;
        private bool[] hidden;
        private Transform hull, gun;
        /// <summary>
        /// Seat positions handed out by Seat424: driver is turned into world space with
        /// hull.TransformPoint, and optic is passed to GunnerSeatWorld026.
        /// </summary>
        private Vector3 driver, optic;
        /// <summary>
        /// acquired is true only between saving the stock state in Begin and restoring it in
        /// Release, which keeps the restore from running twice. gunner is true while right mouse is
        /// held outside the hatch.
        /// </summary>
        private bool acquired, firstFrame, gunner;
        /// <summary>
        /// -1 matches no view, so the next LateUpdate always rewrites renderer visibility;
        /// SetCommander428 resets it for the same reason.
        /// </summary>
        private int renderMode = -1;
        private bool commanderView = false;
        private bool commanderAim = false;
        /// <summary>
        /// Commander free-look angles in degrees: yaw is relative to the hull heading, and pitch is
        /// kept within plus or minus 55.
        /// </summary>
        private float commanderYaw = 0f;
        private float commanderPitch = 0f;
        private const float CommanderFov = 75f;
        /// <summary>
        /// The hull pose from the previous Update, used to estimate speed and turn rate;
        /// hullPoseReady stays false until the first sample is stored.
        /// </summary>
        private Vector3 lastHullPosition = Vector3.zero;
        private Quaternion lastHullRotation = Quaternion.identity;
        private bool hullPoseReady;
        /// <summary>
        /// motion is a 0 to 1 activity level. recoilAt starts at -10, so the recoil term is already
        /// 0 before the first shot.
        /// </summary>
        private float motion, recoilAt = -10f;
        private MelsavelCommander428 commander428;
        /// <summary>
        /// Cursor state found at capture, restored by RestoreCursor425; capture is true while the
        /// session holds the cursor.
        /// </summary>
        private UnityEngine.CursorLockMode savedCursorLock;
        private bool savedCursorVisible, capture;
        /// <summary>
        /// cursorWarmup discards the first delta after capture, and desktopFallback switches look
        /// input to the Windows cursor. desktopFailed keeps that fallback from being tried again
        /// after one failure.
        /// </summary>
        private bool cursorWarmup, desktopFallback, desktopAnchorReady, desktopFailed;
        /// <summary>
        /// noLookSince is the unscaled time at which look input went silent, or -1 while it is
        /// moving. The report timer and the visual-yaw fields only feed the periodic debug log.
        /// </summary>
        private float noLookSince = -1f, nextLookReport426;
        private float lastVisualYaw, lastRequestedYaw;
        private int lastVisualFrame = -1;
        private string lastLookSource = "none";
        private CursorPoint desktopAnchor;

        /// <summary>
        /// Matches the Win32 POINT layout, so it can be passed to the user32 cursor functions
        /// below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CursorPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Matches the Win32 RECT layout filled by GetClientRect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CursorRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Win32 cursor calls used only by DesktopMouse426, which reads the cursor and warps it
        /// back to a fixed anchor each frame.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out CursorPoint point);

        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hwnd, out CursorRect rect);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hwnd, ref CursorPoint point);

        /// <summary>
        /// legacyAxes turns false for good once Input.GetAxisRaw throws, and triedMouse makes the
        /// Input System lookup run at most once.
        /// </summary>
        private bool legacyAxes = true;
        private bool loggedMotion, triedMouse;
        /// <summary>
        /// Cached reflection handles for Mouse.current, Mouse.delta and the ReadValue method on
        /// that delta's type.
        /// </summary>
        private System.Reflection.PropertyInfo mouseCurrent, mouseDelta;
        private System.Reflection.MethodInfo mouseRead;
        /// <summary>
        /// Set each Update; false when the window is unfocused, a menu is open, the game is paused,
        /// the curtains are closed or time is stopped. While it is false, every key and mouse
        /// reader here returns nothing.
        /// </summary>
        internal bool AcceptInput;
        /// <summary>
        /// Hull MG components found at entry. mgStatus is written by OnGUI and read by the MG log
        /// in LateUpdate.
        /// </summary>
        private MelsavelHullMG072[] hullMG;
        private string mgStatus = "";
        private float nextMGReport427;
        /// <summary>
        /// Sight overlay built once per session and destroyed in Release.
        /// </summary>
        private Texture2D lens;
        private GUIStyle hud;
        private GUIStyle sightLabel425;
        /// <summary>
        /// The last HP and reload tenths drawn; hudText is rebuilt only when either one changes,
        /// and the -1 values force the first build.
        /// </summary>
        private int hudHp = -1, hudTenths = -1;
        private string hudText;
        /// <summary>
        /// World point the sight aims at. Begin seeds it along the barrel at firing range, and
        /// OnGUI projects it for the hatch marker.
        /// </summary>
        internal Vector3 AimPoint;
        /// <summary>
        /// Non-null once the hooks are in place; Install uses it to run only once.
        /// </summary>
        private static HarmonyLib.Harmony hooks;

        /// <summary>
        /// W minus S and D minus A, each as -1, 0 or 1.
        /// </summary>
        internal static int Throttle { get { return Axis(KeyCode.W, KeyCode.S); } }
        internal static int Steer { get { return Axis(KeyCode.D, KeyCode.A); } }
        /// <summary>
        /// Returns 0 when there is no session or it refuses input. Example: W held alone gives 1 -
        /// 0 = 1, and W with S gives 0.
        /// </summary>
        private static int Axis(KeyCode positive, KeyCode negative)
        {
            if (Active == null || !Active.AcceptInput) return 0;
            return (Input.GetKey(positive) ? 1 : 0) - (Input.GetKey(negative) ? 1 : 0);
        }
        /// <summary>
        /// Read-only views of the hatch state and the hull motion level computed in Update.
        /// </summary>
        internal bool CommanderLooking429 { get { return commanderView; } }
        internal float ArcadeMotion429 { get { return motion; } }
        /// <summary>
        /// Doubles the range from MelsavelTankRanges only for the unit the local session possesses;
        /// a base of 150 becomes 300, while every other unit keeps 150.
        /// </summary>
        internal static float GameRange429(Unit unit, WW2TankKind kind)
        {
            float baseRange = MelsavelTankRanges.ForVehicle(kind, unit);
            return Owns(unit) ? baseRange * 2f : baseRange;
        }
        /// <summary>
        /// Forwarded to the commander component only while the hatch view is open; otherwise the
        /// call does nothing.
        /// </summary>
        internal static void CommanderBlast428(Vector3 point, float radius, float damage, float percent)
        {
            if (Active && Active.commanderView && Active.commander428)
                Active.commander428.Blast(point, radius, damage, percent);
        }
        /// <summary>
        /// Same gate as CommanderBlast428: without an open hatch, the splash is dropped.
        /// </summary>
        internal static void CommanderArcadeSplash431(Unit source, Vector3 center, float radius)
        {
            if (Active && Active.commanderView && Active.commander428)
                Active.commander428.ArcadeSplash431(source, center, radius);
        }
        /// <summary>
        /// Opens or closes the hatch view. Opening reuses or adds the commander component and gives
        /// up if its HP is 0 or less. The hatch only counts as open if Exposed reads true after
        /// SetExposed(true), and any exception closes it again. In every case renderMode is reset,
        /// and the renderers go back to their entry state when open or are all hidden when closed.
        /// </summary>
        private void SetCommander428(bool exposed)
        {
            if (exposed)
            {
                if (!commander428) commander428 = Owner.GetComponent<MelsavelCommander428>();
                if (!commander428) commander428 = Owner.gameObject.AddComponent<MelsavelCommander428>();
                if (commander428.HP <= 0f) return;
                try
                {
                    commander428.Configure(Owner, hull, gun);
                    commander428.SetExposed(true);
                    commanderView = commander428.Exposed;
                    if (commanderView)
                    {
                        // Free-look starts facing where the commander camera points, relative to
                        // the hull: hull yaw 350 and camera yaw 10 give DeltaAngle = 20.
                        commanderYaw = Mathf.DeltaAngle(hull.eulerAngles.y, commander428.CameraRotation.eulerAngles.y);
                        commanderPitch = 0f;
                        UnityEngine.Debug.Log("[MelsavelCommander428] Hatch opened; independent crew HP=" + commander428.HP);
                    }
                }
                catch (Exception e)
                {
                    commander428.SetExposed(false);
                    commanderView = false;
                    UnityEngine.Debug.LogWarning("[MelsavelCommander428] Hatch unavailable: " + e.Message);
                }
            }
            else
            {
                commanderView = false;
                commanderAim = false;
                if (commander428) commander428.SetExposed(false);
            }
            renderMode = -1;
            if (exterior != null && hidden != null)
                for (int i = 0; i < exterior.Length; i++)
                    if (exterior[i]) exterior[i].forceRenderingOff = commanderView ? hidden[i] : true;
        }
        /// <summary>
        /// Gates the desktop cursor fallback, because the cursor functions come from user32.
        /// </summary>
        bool WindowsCursorSupported426
        {
            get { return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor; }
        }
        /// <summary>
        /// Records the yaw asked for and the yaw applied in a frame, for the look report in
        /// LateUpdate.
        /// </summary>
        internal void NoteVisual426(float requested, float applied)
        {
            lastVisualFrame = Time.frameCount;
            lastRequestedYaw = requested;
            lastVisualYaw = applied;
        }
        /// <summary>
        /// Per-frame look input after sensitivity. It is zeroed while input is refused and while
        /// the commander free-looks.
        /// </summary>
        internal Vector2 LookDelta425 { get; private set; }
        internal bool MGHeld427 { get; private set; }
        internal bool HESelected427 { get; private set; }

        /// <summary>
        /// Exit guard shared across sessions: the controller just left, and the unscaled time
        /// before which it may not be re-entered.
        /// </summary>
        private static CameraAbilityPossess exitController432;
        private static float exitUntil432;
        /// <summary>
        /// False while the F key that may have started the session is still down. It becomes true
        /// on the first frame F is up, so only a fresh press exits.
        /// </summary>
        private bool exitKeyReady432;
        /// <summary>
        /// Arms the guard for 0.45 s of unscaled time, so pauses and time scale do not stretch it,
        /// and clears the retry frame so NativeFrame may call ExitUnit again.
        /// </summary>
        private static void ArmExit432(CameraAbilityPossess controller)
        {
            if (!controller) return;
            exitController432 = controller;
            exitUntil432 = Time.unscaledTime + 0.45f;
            lastExitRetryFrame432 = -1;
            UnityEngine.Debug.Log("[MelsavelPossession432] Returning to free camera; entry blocked until cooldown and F release.");
        }
        /// <summary>
        /// True only for the guarded controller, while the cooldown runs or F is still held; once
        /// both are over, the guard clears itself. A destroyed controller also clears it through
        /// Unity's null check.
        /// </summary>
        private static bool EntryBlocked432(CameraAbilityPossess controller)
        {
            if (!exitController432) { exitController432 = null; return false; }
            if (exitController432 != controller) return false;
            if (Time.unscaledTime < exitUntil432 || Input.GetKey(KeyCode.F)) return true;
            exitController432 = null;
            UnityEngine.Debug.Log("[MelsavelPossession432] Free-camera handover guard released.");
            return false;
        }
        /// <summary>
        /// Prefix on EnterUnit; returning false skips the stock entry. Besides the guard, it
        /// refuses entry on the live session's controller while F is held after being released, so
        /// an exit press is not taken as an entry.
        /// </summary>
        private static bool AllowEnter432(CameraAbilityPossess __instance)
        {
            if (EntryBlocked432(__instance)) return false;
            MelsavelPossession424 active = Active;
            if (active != null && active.native == __instance && active.exitKeyReady432 && Input.GetKey(KeyCode.F)) return false;
            return true;
        }
        /// <summary>
        /// Frame on which NativeFrame last called ExitUnit while blocked, so it retries at most
        /// once per frame.
        /// </summary>
        private static int lastExitRetryFrame432 = -1;

        /// <summary>
        /// Patches four methods on the first call and does nothing on later calls. If any patch
        /// throws, everything under this Harmony id is unpatched, so no partial set stays active.
        /// </summary>
        internal static void Install()
        {
            if (hooks != null) return;
            hooks = new HarmonyLib.Harmony("melsavel.tanks.possession424");
            try
            {
                Patch("EnterUnit", "AllowEnter432", false);
                Patch("EnterUnit", "Entered", true);
                Patch("ExitUnit", "Leaving", false);
                Patch("LateUpdate", "NativeFrame", false);
                UnityEngine.Debug.Log("[MelsavelPossession424] Local tank controls installed.");
                UnityEngine.Debug.Log("[MelsavelPossession430] Commander context-sensitive controls active; free look and v429 visual fixes retained.");
                UnityEngine.Debug.Log("[MelsavelCommander431] Exposure-only crew HP: 55% maximum HP on confirmed tank health loss; existing arcade splash supported.");
                UnityEngine.Debug.Log("[MelsavelPossession432] Free-camera exit guard active; F release and unscaled cooldown required.");
                UnityEngine.Debug.Log("[MelsavelCommander433] Stock Musketeer render-only asset path active.");
            }
            catch (Exception e)
            {
                hooks.UnpatchAll(hooks.Id);
                hooks = null;
                UnityEngine.Debug.LogError("[MelsavelPossession424] Native possession hooks unavailable: " + e.Message);
            }
        }
        /// <summary>
        /// Finds the named method declared on CameraAbilityPossess and attaches callback from this
        /// class, as a postfix when after is true and as a prefix otherwise.
        /// </summary>
        private static void Patch(string nativeName, string callback, bool after)
        {
            HarmonyLib.HarmonyMethod method = new HarmonyLib.HarmonyMethod(typeof(MelsavelPossession424), callback);
            hooks.Patch(HarmonyLib.AccessTools.DeclaredMethod(typeof(CameraAbilityPossess), nativeName), after ? null : method, after ? method : null);
        }
        internal static bool Owns(Unit unit) { return Active != null && Active.Owner == unit && unit != null; }

        /// <summary>
        /// Postfix on EnterUnit, also called from NativeFrame; Harmony fills ___possessUI from the
        /// controller's possessUI field. A session starts only when the feature is on, no cutscene
        /// is running, no session exists, and the unit is alive, local and a ready tank. A Begin
        /// that throws is rolled back by Release.
        /// </summary>
        private static void Entered(CameraAbilityPossess __instance, CameraAbilityPossessUI ___possessUI)
        {
            Unit unit = __instance.currentUnit;
            if (EntryBlocked432(__instance) || !Launcher.Possession424.Value || !__instance.IsPossessing || unit == null || unit.data == null || unit.data.Dead || unit.IsRemotelyControlled || Active != null) return;
            GameModeState state = CampaignPlayerDataHolder.CurrentGameModeState;
            if (state == GameModeState.ShopCutscene || state == GameModeState.QuestCutscene) return;
            WW2TankVisual visual = unit.GetComponent<WW2TankVisual>();
            Camera camera = __instance.GetComponentInChildren<Camera>();
            if (visual == null || camera == null || !visual.Ready424) return;
            MelsavelPossession424 session = __instance.gameObject.AddComponent<MelsavelPossession424>();
            try { session.Begin(__instance, unit, visual, camera, ___possessUI); }
            catch (Exception e)
            {
                session.Release();
                UnityEngine.Debug.LogError("[MelsavelPossession424] Setup failed: " + e.Message);
            }
        }
        /// <summary>
        /// Saves every stock value first, then sets acquired, then changes them. A throw before
        /// acquired leaves nothing for Release to undo, and a throw after it is fully undone.
        /// Active is set near the end, so a failing Begin never becomes the live session.
        /// </summary>
        private void Begin(CameraAbilityPossess controller, Unit owner, WW2TankVisual visual, Camera camera, CameraAbilityPossessUI ui)
        {
            native = controller; Owner = owner; sight = visual; view = camera;
            sight.Seat424(out hull, out gun, out driver, out optic);
            input = Owner.GetComponentInChildren<GeneralInput>();
            oldInput = input != null && input.enabled;
            savedPosition = view.transform.localPosition; savedRotation = view.transform.localRotation;
            savedFov = view.fieldOfView; savedNear = view.nearClipPlane;
            exterior = hull.GetComponentsInChildren<Renderer>(true);
            hidden = new bool[exterior.Length];
            // Snapshot of each renderer's own hidden flag, taken before everything is forced off
            // below.
            for (int i = 0; i < exterior.Length; i++) hidden[i] = exterior[i].forceRenderingOff;
            stockHUD = ui;
            oldHUD = ui && ui.UI && ui.UI.activeSelf;
            oldDot = ui && ui.Dot && ui.Dot.activeSelf;
            mouseLook = native.GetComponent<MouseLook>();
            oldLook = mouseLook && mouseLook.enabled;
            savedCursorLock = Cursor.lockState;
            savedCursorVisible = Cursor.visible;
            acquired = true;
            if (ui && ui.UI) ui.UI.SetActive(false);
            if (ui && ui.Dot) ui.Dot.SetActive(false);
            if (mouseLook) mouseLook.enabled = false;
            // Zeroes the stored direction before disabling the component, so the unit does not
            // keep its last steering input.
            if (input != null) { input.inputDirection = Vector3.zero; input.enabled = false; }
            for (int i = 0; i < exterior.Length; i++) exterior[i].forceRenderingOff = true;
            lens = BuildLens();
            hullMG = Owner.GetComponents<MelsavelHullMG072>();
            commander428 = Owner.GetComponent<MelsavelCommander428>();
            HESelected427 = false;
            // A short near plane keeps geometry close to the seat from being clipped.
            view.nearClipPlane = 0.035f;
            sight.BeginAim424();
            AimPoint = gun.position + gun.forward * GameRange429(owner, visual.Kind);
            Active = this;
            firstFrame = true;
            // If F is still held from entering, exit on F waits until it has been released once.
            exitKeyReady432 = !Input.GetKey(KeyCode.F);
            UnityEngine.Debug.Log("[MelsavelPossession424] Entered " + owner.name + " / " + visual.Kind);
        }
        /// <summary>
        /// Prefix on ExitUnit: when the stock code leaves the unit this session owns, the guard is
        /// armed and the state restored. During EndSession, Active is already null at this point,
        /// so this does nothing.
        /// </summary>
        private static void Leaving(CameraAbilityPossess __instance)
        {
            if (Active != null && Active.native == __instance) { ArmExit432(__instance); Active.Release(); }
        }
        /// <summary>
        /// Prefix on LateUpdate; returning false skips the stock camera update for that frame.
        /// While the guard blocks, it calls ExitUnit once per frame until possession ends.
        /// Otherwise it starts a session for a possessed tank when none exists. It then ends the
        /// session if the unit changed, ShouldExit holds, or a fresh F press arrives after the
        /// first frame.
        /// </summary>
        private static bool NativeFrame(CameraAbilityPossess __instance, CameraAbilityPossessUI ___possessUI)
        {
            if (EntryBlocked432(__instance)) {
                if (__instance.IsPossessing) { if (lastExitRetryFrame432 != Time.frameCount) { lastExitRetryFrame432 = Time.frameCount; __instance.ExitUnit(); } return false; }
                return true;
            }
            if (Active == null && __instance.IsPossessing && __instance.currentUnit && Launcher.Possession424.Value && MelsavelStuGTargeting.IsTank(__instance.currentUnit)) Entered(__instance, ___possessUI);
            if (Active == null || Active.native != __instance) return true;
            MelsavelPossession424 active = Active;
            if (!__instance.IsPossessing || __instance.currentUnit != active.Owner) { active.EndSession(); return false; }
            if (!Input.GetKey(KeyCode.F)) active.exitKeyReady432 = true;
            if (active.ShouldExit() || (!active.firstFrame && active.exitKeyReady432 && Input.GetKeyDown(KeyCode.F))) { active.EndSession(); return false; }
            active.firstFrame = false;
            return false;
        }
        /// <summary>
        /// True when the feature is off, the unit or its visuals are gone or dead, the battle phase
        /// is not Battle, or no game mode runs or the match is over.
        /// </summary>
        private bool ShouldExit()
        {
            if (!Launcher.Possession424.Value || Owner == null || Owner.data == null || Owner.data.Dead || view == null || sight == null || !sight.isActiveAndEnabled || hull == null || gun == null || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return true;
            GameModeService service = ServiceLocator.GetService<GameModeService>();
            BaseGameMode mode = service != null ? service.CurrentGameMode : null;
            return mode == null || mode.MatchOver;
        }

        /// <summary>
        /// 1 or keypad 1 picks AP. 2 picks HE only when the tank has HE; otherwise the choice stays
        /// as it was.
        /// </summary>
        internal void ReadAmmoSelection051()
        {
            if (!AcceptInput || sight == null) return;
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) HESelected427 = false;
            if (sight.HasHE427 && (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))) HESelected427 = true;
        }
        /// <summary>
        /// Builds LookDelta425 from sources tried in order: legacy Mouse X/Y axes, then the Input
        /// System delta scaled by 0.1, then the desktop cursor after 0.35 s without motion in
        /// gunner or hatch view on Windows. Arrow keys override all of them. The sensitivity
        /// setting is clamped to 0.1..2, so a setting of 5 acts as 2.
        /// </summary>
        void UpdateMouse425()
        {
            LookDelta425 = Vector2.zero;
            if (!AcceptInput)
            {
                if (capture) RestoreCursor425();
                return;
            }
            if (!capture)
            {
                capture = true; cursorWarmup = true; desktopAnchorReady = false;
            }
            Vector2 raw = Vector2.zero;
            string source = "legacy axes";
            if (!desktopFallback)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                if (legacyAxes)
                {
                    try { raw = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")); }
                    catch (Exception e) { legacyAxes = false; UnityEngine.Debug.LogWarning("[MelsavelPossession427] Legacy look axes unavailable: " + e.Message); }
                }
                // The Input System is only asked when the axes give nearly nothing (squared length
                // under 1e-6).
                if (raw.sqrMagnitude < 1e-6f)
                {
                    raw = OptionalMouseDelta425() * 0.1f;
                    source = "Input System mouse delta";
                }
                // The silence timer runs only in gunner or hatch view; any motion, or driver view,
                // resets it.
                if (raw.sqrMagnitude > 1e-6f || (!gunner && !commanderView)) noLookSince = -1f;
                else if (noLookSince < 0f) noLookSince = Time.unscaledTime;
                else if (Time.unscaledTime - noLookSince >= 0.35f && WindowsCursorSupported426 && !desktopFailed)
                {
                    desktopFallback = true; desktopAnchorReady = false;
                    UnityEngine.Debug.Log("[MelsavelPossession427] No look-axis motion while in gunner view; trying desktop cursor input.");
                }
            }
            if (desktopFallback) { source = "Windows cursor"; raw = DesktopMouse426(); }
            // Drops the first delta after capture, so that frame's reading does not turn the view.
            if (cursorWarmup) { cursorWarmup = false; raw = Vector2.zero; }
            float keyX = (Input.GetKey(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f);
            float keyY = (Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
            // Arrow keys give 25 units per second before sensitivity, for example 0.5 per frame at
            // 50 fps.
            if (keyX != 0f || keyY != 0f) { raw = new Vector2(keyX, keyY) * 25f * Time.deltaTime; source = "arrow keys"; }
            // Logs only when motion first arrives or when the source delivering it changes.
            if (raw.sqrMagnitude > 1e-6f && (!loggedMotion || source != lastLookSource))
            {
                loggedMotion = true;
                lastLookSource = source;
                UnityEngine.Debug.Log("[MelsavelPossession427] Look input received via " + source);
            }
            LookDelta425 = raw * Mathf.Clamp(Launcher.LookSensitivity427.Value, 0.1f, 2f);
        }
        /// <summary>
        /// Measures the cursor's distance from an anchor at the centre of the foreground window's
        /// client area, then warps it back there; the first call only centres and returns zero.
        /// Each axis is clamped to ±120 pixels and scaled by 0.1, so a 200-pixel move right reads
        /// as 12. Screen y grows downward, so dy is flipped. Any failure turns the fallback off for
        /// good.
        /// </summary>
        Vector2 DesktopMouse426()
        {
            try
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = false;
                if (!GetCursorPos(out CursorPoint p)) throw new InvalidOperationException("GetCursorPos failed");
                if (!desktopAnchorReady)
                {
                    IntPtr hwnd = GetForegroundWindow();
                    if (hwnd == IntPtr.Zero || !GetClientRect(hwnd, out CursorRect rect)) throw new InvalidOperationException("Game client rectangle unavailable");
                    desktopAnchor = new CursorPoint { X = (rect.Left + rect.Right) / 2, Y = (rect.Top + rect.Bottom) / 2 };
                    if (!ClientToScreen(hwnd, ref desktopAnchor) || !SetCursorPos(desktopAnchor.X, desktopAnchor.Y)) throw new InvalidOperationException("Cannot center game cursor");
                    desktopAnchorReady = true;
                    return Vector2.zero;
                }
                int dx = p.X - desktopAnchor.X;
                int dy = desktopAnchor.Y - p.Y;
                if (!SetCursorPos(desktopAnchor.X, desktopAnchor.Y)) throw new InvalidOperationException("Cannot center game cursor");
                return new Vector2(Mathf.Clamp(dx, -120, 120), Mathf.Clamp(dy, -120, 120)) * 0.1f;
            }
            catch (Exception e)
            {
                desktopFailed = true;
                desktopFallback = false;
                desktopAnchorReady = false;
                UnityEngine.Debug.LogWarning("[MelsavelPossession427] Cursor fallback unavailable: " + e.Message);
                return Vector2.zero;
            }
        }
        /// <summary>
        /// Reads UnityEngine.InputSystem.Mouse.current.delta.ReadValue() through reflection, so
        /// this runs whether or not that package is loaded. The lookup happens once, and any
        /// missing piece gives zero. An exception clears mouseCurrent, so later calls return zero
        /// at once.
        /// </summary>
        Vector2 OptionalMouseDelta425()
        {
            try
            {
                if (!triedMouse)
                {
                    triedMouse = true;
                    Type type = Type.GetType("UnityEngine.InputSystem.Mouse, Unity.InputSystem", false);
                    if (type != null)
                    {
                        mouseCurrent = type.GetProperty("current", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                        mouseDelta = type.GetProperty("delta", BindingFlags.Public | BindingFlags.Instance);
                        if (mouseDelta != null)
                            mouseRead = mouseDelta.PropertyType.GetMethod("ReadValue", Type.EmptyTypes);
                    }
                }
                if (mouseCurrent == null || mouseDelta == null || mouseRead == null) return Vector2.zero;
                object current = mouseCurrent.GetValue(null, null);
                if (current == null) return Vector2.zero;
                object delta = mouseDelta.GetValue(current, null);
                if (delta == null) return Vector2.zero;
                object value = mouseRead.Invoke(delta, null);
                return value is Vector2 v ? v : Vector2.zero;
            }
            catch (Exception e) { mouseCurrent = null; UnityEngine.Debug.LogWarning("[MelsavelPossession425] Optional look input unavailable: " + e.Message); return Vector2.zero; }
        }
        /// <summary>
        /// Also resets capture, so the next capture starts a new warmup and re-centres the desktop
        /// anchor.
        /// </summary>
        void RestoreCursor425()
        {
            Cursor.lockState = savedCursorLock; Cursor.visible = savedCursorVisible;
            capture = false; desktopAnchorReady = false; noLookSince = -1f; LookDelta425 = Vector2.zero;
        }
        /// <summary>
        /// Runs only for the active session. Ends the session when the controller has dropped the
        /// unit or ShouldExit holds. Otherwise it refreshes AcceptInput, the hatch and aim state,
        /// the MG and ammo keys, look input and the motion level.
        /// </summary>
        private void Update()
        {
            if (Active != this) return;
            if (!native || !native.isActiveAndEnabled || !native.IsPossessing || native.currentUnit != Owner) { EndSession(); return; }
            if (ShouldExit()) { EndSession(); return; }
            BaseGameMode mode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            AcceptInput = Application.isFocused && !mode.IsMenuOpen() && !mode.TimeService.IsPaused() && !mode.CurtainController.AreCurtainsClosed && Time.timeScale > 0f;
            bool aim = AcceptInput && Input.GetMouseButton(1);
            // Drops out of the hatch view if the commander component is gone or no longer exposed.
            if (commanderView && (!commander428 || !commander428.Exposed)) SetCommander428(false);
            // C can always close the hatch, but cannot open it while aiming in gunner view.
            if (AcceptInput && Input.GetKeyDown(KeyCode.C) && (commanderView || !aim))
                SetCommander428(!commanderView);
            commanderAim = commanderView && aim;
            gunner = !commanderView && aim;
            MGHeld427 = AcceptInput && Input.GetKey(KeyCode.Space);
            ReadAmmoSelection051();
            UpdateMouse425();
            if (commanderView && !commanderAim)
            {
                // Free-look turns 2 degrees of yaw and 1.6 degrees of pitch per look unit; yaw
                // wraps to -180..180 and pitch stays within ±55. The delta is then zeroed, so
                // readers of LookDelta425 see no turret input while the commander looks around.
                commanderYaw = Mathf.DeltaAngle(0f, commanderYaw + LookDelta425.x * 2f);
                commanderPitch = Mathf.Clamp(commanderPitch - LookDelta425.y * 1.6f, -55f, 55f);
                LookDelta425 = Vector2.zero;
            }
            // A speed of 3 units per second or a turn rate of 45 degrees per second saturates
            // motion at 1. Moving 1.5 per second while turning 9 per second gives max(0.5, 0.2) =
            // 0.5. The first sample after entry gives 0.
            if (hullPoseReady && Time.deltaTime > 0.00001f)
            {
                float metric = Vector3.Distance(hull.position, lastHullPosition) / Time.deltaTime;
                float turning = Quaternion.Angle(hull.rotation, lastHullRotation) / Time.deltaTime;
                motion = Mathf.Clamp01(Mathf.Max(metric / 3f, turning / 45f));
            }
            else motion = 0f;
            lastHullPosition = hull.position; lastHullRotation = hull.rotation; hullPoseReady = true;
        }
        /// <summary>
        /// Puts the camera 0.2 above the commander camera point, turned by commander yaw relative
        /// to the hull and by commander pitch. While aiming, both angles are taken from the cannon
        /// so the view follows the gun, with pitch still clamped to ±55.
        /// </summary>
        internal void SyncCommanderCamera430()
        {
            if (Active != this || !view || !gun || !hull || !sight || !commanderView
                || !commander428 || !commander428.Exposed) return;
            commander428.Follow();
            if (commanderAim)
            {
                Vector3 cannonAngles = sight.GunRotation424.eulerAngles;
                commanderYaw = Mathf.DeltaAngle(hull.eulerAngles.y, cannonAngles.y);
                commanderPitch = Mathf.Clamp(Mathf.DeltaAngle(0f, cannonAngles.x), -55f, 55f);
            }
            view.transform.SetPositionAndRotation(commander428.CameraPoint + Vector3.up * 0.2f,
                Quaternion.Euler(commanderPitch, hull.eulerAngles.y + commanderYaw, 0));
            view.fieldOfView = CommanderFov;
        }
        private void LateUpdate()
        {
            if (Active != this || !view || !gun || !hull) return;
            // 2 is the hatch view, 1 the gunner view and 0 the driver view.
            int wanted = commanderView ? 2 : (gunner ? 1 : 0);
            if (renderMode != wanted)
            {
                renderMode = wanted;
                for (int i = 0; i < exterior.Length; i++)
                    if (exterior[i]) exterior[i].forceRenderingOff = hidden[i] || (wanted != 2 && (wanted != 1 || !sight.IsBarrelRenderer024(exterior[i])));
            }
            if (commanderView && commander428 && commander428.Exposed) SyncCommanderCamera430();
            else
            {
                Vector3 position = gunner ? sight.GunnerSeatWorld026(optic) : hull.TransformPoint(driver);
                // Recoil falls linearly from 1 to 0 over 0.12 s after Shot; 0.06 s after a shot it
                // is 0.5, which tilts the view by -0.175 degrees of pitch.
                float recoil = Launcher.Shake424.Value ? Mathf.Clamp01(1f - (Time.time - recoilAt) / 0.12f) : 0f;
                view.transform.SetPositionAndRotation(position, (gunner ? sight.GunRotation424 : hull.rotation)
                    * Quaternion.Euler(-0.35f * recoil, 0, 0));
                // 38 degrees through the gunner sight and 65 degrees from the driver seat.
                view.fieldOfView = gunner ? 38f : 65f;
            }
            // MG diagnostics are logged at most once per unscaled second while Space is held.
            if (MGHeld427 && Time.unscaledTime >= nextMGReport427)
            {
                nextMGReport427 = Time.unscaledTime + 1f;
                UnityEngine.Debug.Log("[MelsavelPossession427] Space held; MG components=" + hullMG.Length + " status=" + mgStatus);
            }
            // Look diagnostics are logged every 1.5 unscaled seconds while aiming as gunner or
            // from the hatch.
            if (gunner || commanderAim)
            {
                if (Time.unscaledTime >= nextLookReport426)
                {
                    nextLookReport426 = Time.unscaledTime + 1.5f;
                    UnityEngine.Debug.Log("[MelsavelPossession427] input=" + AcceptInput + " backend=" + (desktopFallback ? "desktop" : "axes")
                        + " delta=" + LookDelta425.ToString("F2") + " visualTick="
                        + (lastVisualFrame == Time.frameCount) + " desiredYaw=" + lastRequestedYaw.ToString("F1")
                        + " appliedYaw=" + lastVisualYaw.ToString("F1") + " actualYaw="
                        + gun.localEulerAngles.y.ToString("F1"));
                }
            }
        }
        /// <summary>
        /// Starts the recoil tilt that LateUpdate measures with Time.time.
        /// </summary>
        internal void Shot() { recoilAt = Time.time; }

        /// <summary>
        /// Undoes what Begin changed, once. acquired is cleared first, so the OnDisable raised by
        /// enabled = false does not call EndSession again. It closes the hatch, restores cursor,
        /// input, mouse-look, HUD, camera and renderer flags, ends the sight's aim mode, frees the
        /// lens and destroys this component, but does not exit the unit.
        /// </summary>
        private void Release()
        {
            if (Active == this) Active = null;
            if (commander428) commander428.SetExposed(false);
            commanderView = false; commanderAim = false;
            if (acquired)
            {
                acquired = false;
                RestoreCursor425();
                if (input != null) input.enabled = oldInput;
                if (mouseLook) mouseLook.enabled = oldLook;
                if (stockHUD && stockHUD.UI) stockHUD.UI.SetActive(oldHUD);
                if (stockHUD && stockHUD.Dot) stockHUD.Dot.SetActive(oldDot);
                if (view) { view.transform.localPosition = savedPosition; view.transform.localRotation = savedRotation; view.fieldOfView = savedFov; view.nearClipPlane = savedNear; }
                for (int i = 0; i < exterior.Length; i++) if (exterior[i]) exterior[i].forceRenderingOff = hidden[i];
                if (sight) sight.EndAim424();
            }
            if (lens) Destroy(lens);
            if (enabled) { enabled = false; Destroy(this); }
        }
        /// <summary>
        /// Ends the session if the component is disabled or destroyed while it still holds the
        /// stock state.
        /// </summary>
        private void OnDisable()
        {
            if (acquired) EndSession();
        }
        internal static void EndLocal()
        {
            if (Active != null) Active.EndSession();
        }
        /// <summary>
        /// Reads IsPossessing before Release, and arms the guard only while this is still the live
        /// session. It then releases and calls ExitUnit; Active is null by then, so the Leaving
        /// hook skips its own release.
        /// </summary>
        private void EndSession()
        {
            CameraAbilityPossess controller = native;
            bool exit = controller && controller.IsPossessing;
            if (Active == this && controller) ArmExit432(controller);
            Release();
            if (exit) controller.ExitUnit();
        }

        /// <summary>
        /// Builds a 512×512 sight overlay. The centre is clear, and a dark tint fades in between
        /// 0.67 and 0.94 of the half-size, up to alpha 0.35. Beyond that come thin opaque rings,
        /// two of them shaded by height, and opaque fill from 0.987 outwards that also covers the
        /// corners.
        /// </summary>
        private static Texture2D BuildLens()
        {
            const int S = 512;
            Texture2D texture = new Texture2D(S, S, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Maps pixel centres to -1..1: x = 0 gives (0.5 - 256) / 256 ≈ -0.998.
                    float nx = (x + 0.5f - S * 0.5f) / (S * 0.5f), ny = (y + 0.5f - S * 0.5f) / (S * 0.5f);
                    float radius = Mathf.Sqrt(nx * nx + ny * ny), ramp = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.67f, 0.94f, radius));
                    Color color = new Color(.13f, .16f, .12f, .35f * ramp);
                    float gradient = Mathf.Clamp01((ny + 1f) * .5f);
                    if (radius >= .925f && radius < .945f) color = new Color(.09f, .105f, .085f, 1);
                    else if (radius >= .945f && radius < .963f) color = Color.Lerp(new Color(.16f, .17f, .14f), new Color(.39f, .40f, .33f), gradient);
                    else if (radius >= .963f && radius < .987f) color = Color.Lerp(new Color(.055f, .060f, .050f), new Color(.19f, .21f, .17f), gradient);
                    else if (radius >= .987f) color = new Color(.047f, .059f, .063f, 1);
                    pixels[y * S + x] = color;
                }
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            // Apply with makeNoLongerReadable set to true uploads the pixels and frees the
            // CPU-side copy.
            texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
        }
        /// <summary>
        /// Fills a rectangle with the white texture tinted by the current GUI.color.
        /// </summary>
        private static void Panel(float x, float y, float w, float h)
        {
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
        }

        /// <summary>
        /// Draws dark 24-pixel bars, then thinner coloured bars on top, and restores GUI.color.
        /// </summary>
        private static void DrawCross429(float x, float y, Color color)
        {
            Color old = GUI.color;
            GUI.color = new Color(0.07f, 0.09f, 0.07f, 0.88f);
            Panel(x - 12f, y - 2f, 24f, 4f);
            Panel(x - 2f, y - 12f, 4f, 24f);
            GUI.color = color;
            Panel(x - 11f, y - 1f, 22f, 2f);
            Panel(x - 1f, y - 11f, 2f, 22f);
            GUI.color = old;
        }

        /// <summary>
        /// Draws a hull icon with tracks and a turret rotated about the centre by the gun's yaw
        /// relative to the hull; hull 90 and gun 120 rotate it by 30 degrees. The finally block
        /// restores GUI.matrix and the color even if drawing throws.
        /// </summary>
        private void DrawTurretDirection429(float x, float y)
        {
            if (gun == null || hull == null) return;
            Color old = GUI.color;
            Matrix4x4 previous = GUI.matrix;
            GUI.color = new Color(0.14f, 0.17f, 0.15f, 0.95f);
            Panel(x - 34f, y - 32f, 68f, 64f);
            GUI.color = new Color(0.38f, 0.42f, 0.36f, 1f);
            Panel(x - 18f, y - 23f, 7f, 46f);
            Panel(x + 11f, y - 23f, 7f, 46f);
            GUI.color = new Color(0.60f, 0.65f, 0.54f, 1f);
            Panel(x - 10f, y - 22f, 20f, 44f);
            GUI.color = new Color(0.88f, 0.89f, 0.80f, 1f);
            Panel(x - 3f, y - 29f, 6f, 5f);
            float delta = Mathf.DeltaAngle(hull.eulerAngles.y, gun.eulerAngles.y);
            try
            {
                GUIUtility.RotateAroundPivot(delta, new Vector2(x, y));
                GUI.color = new Color(0.90f, 0.82f, 0.58f, 1f);
                Panel(x - 3f, y - 27f, 6f, 29f);
                Panel(x - 9f, y - 7f, 18f, 14f);
            }
            finally { GUI.matrix = previous; GUI.color = old; }
        }

        /// <summary>
        /// Frames the driver's slit with a border 2.2% of screen height thick, clamped to 8..24
        /// (23.76 at 1080). It adds light top and left edges, dark inner lines, shading on the
        /// bottom and right, and five bolt pairs spaced evenly along the top and bottom.
        /// </summary>
        private static void DrawDriverFrame427(float x, float y, float sw, float sh, int w, int h)
        {
            float thick = Mathf.Clamp(h * 0.022f, 8f, 24f);
            GUI.color = new Color(0.18f, 0.20f, 0.18f);
            Panel(x - thick, y - thick, sw + 2f * thick, thick);
            Panel(x - thick, y + sh, sw + 2f * thick, thick);
            Panel(x - thick, y, thick, sh);
            Panel(x + sw, y, thick, sh);
            GUI.color = new Color(0.38f, 0.40f, 0.34f);
            Panel(x - thick, y - thick, sw + 2f * thick, 2f);
            Panel(x - thick, y - thick, 2f, sh + 2f * thick);
            GUI.color = new Color(0.08f, 0.10f, 0.09f);
            Panel(x - 3f, y - 3f, sw + 6f, 3f); Panel(x - 3f, y + sh, sw + 6f, 3f);
            Panel(x - 3f, y, 3f, sh); Panel(x + sw, y, 3f, sh);
            GUI.color = new Color(0.29f, 0.31f, 0.27f);
            Panel(x - thick, y + sh + thick - 3f, sw + 2f * thick, 2f);
            Panel(x + sw + thick - 3f, y - thick, 2f, sh + 2f * thick);
            for (int i = 0; i < 5; i++)
            {
                float bx = x + sw * (i + 0.5f) / 5f;
                GUI.color = new Color(0.08f, 0.09f, 0.08f);
                Panel(bx - 4f, y - thick * 0.5f - 3f, 8f, 7f);
                Panel(bx - 4f, y + sh + thick * 0.5f - 3f, 8f, 7f);
                GUI.color = new Color(0.45f, 0.46f, 0.39f);
                Panel(bx - 2f, y - thick * 0.5f - 2f, 4f, 2f);
                Panel(bx - 2f, y + sh + thick * 0.5f - 2f, 4f, 2f);
            }
        }

        /// <summary>
        /// Draws an AP slot, and a second HE slot only when the tank carries HE.
        /// </summary>
        private void DrawAmmo427(int w, int h)
        {
            int count = sight.HasHE427 ? 2 : 1;
            float bw = 66f, bh = 60f, gap = 6f, ox = 12f, by = h - 98f;
            for (int i = 0; i < count; i++)
            {
                // Slot 0 is highlighted while HESelected427 is false, and slot 1 while it is true.
                bool selected = HESelected427 == (i == 1);
                float x = ox + i * (bw + gap);
                GUI.color = selected ? new Color(0.77f, 0.68f, 0.43f) : new Color(0.29f, 0.32f, 0.31f);
                Panel(x, by, bw, bh);
                GUI.color = new Color(0.10f, 0.13f, 0.13f);
                Panel(x + 2f, by + 2f, bw - 4f, bh - 4f);
                GUI.color = i == 0 ? new Color(0.57f, 0.66f, 0.55f) : new Color(0.82f, 0.62f, 0.36f);
                Panel(x + 29f, by + 7f, 8f, 4f);
                Panel(x + 26f, by + 11f, 14f, 9f);
                Panel(x + 26f, by + 20f, 14f, 13f);
                GUI.color = new Color(0.66f, 0.58f, 0.37f);
                Panel(x + 25f, by + 33f, 16f, 5f);
                GUI.color = Color.white;
                GUI.Label(new Rect(x + 3f, by + 2f, 18f, 20f), (i + 1).ToString());
                GUI.Label(new Rect(x, by + 38f, bw, 20f), i == 0 ? "AP" : "HE", hud);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws only on Repaint. The hatch view shows a title bar, the centre cross, a marker at
        /// AimPoint, crew and tank HP and the ammo slots, then returns. The other views mask
        /// everything outside a viewport and draw the lens or the driver frame, plus status lines.
        /// </summary>
        private void OnGUI()
        {
            if (Active != this || !view || !Owner || Owner.data == null || !sight || Event.current.type != EventType.Repaint) return;
            int w = Screen.width, h = Screen.height;
            if (commanderView && commander428 && commander428.Exposed)
            {
                Color oldColor = GUI.color;
                int oldDepth = GUI.depth;
                GUI.depth = -10000;
                if (hud == null) hud = new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter};
                GUI.color = new Color(0f, 0f, 0f, 0.72f);
                Panel(w * 0.5f - 164f, 12f, 328f, 48f);
                GUI.color = Color.white;
                GUI.Label(new Rect(0f, 13f, w, 22f), commanderAim ? "COMMANDER HATCH   |   TURRET CONTROL" : "COMMANDER HATCH   |   C: close   |   RMB: turret", hud);
                DrawCross429(w * .5f, h * .5f, new Color(.91f,.90f,.73f,.96f));
                // WorldToScreenPoint counts y from the bottom, so the marker uses h - y. Points
                // behind the camera, or within 8 pixels of an edge, are not drawn.
                Vector3 aimScreen = view.WorldToScreenPoint(AimPoint);
                if (aimScreen.z > 0f && aimScreen.x >= 8f && aimScreen.x <= w - 8f
                    && aimScreen.y >= 8f && aimScreen.y <= h - 8f)
                {
                    float aimX = aimScreen.x, aimY = h - aimScreen.y;
                    GUI.color = new Color(.15f,.16f,.12f,.9f); Panel(aimX-4f,aimY-4f,8f,8f);
                    GUI.color = new Color(.91f,.90f,.73f,.96f); Panel(aimX-2f,aimY-2f,4f,4f);
                    GUI.color = Color.white;
                }
                GUI.Label(new Rect(0f,35f,w,22f), "Crew HP " + Mathf.CeilToInt(commander428.HP) + "/225    Tank HP " + Mathf.CeilToInt(Owner.data.health), hud);
                DrawAmmo427(w, h);
                GUI.color = oldColor; GUI.depth = oldDepth;
                return;
            }
            // The gunner viewport is a square 76% of the shorter side, and the driver viewport is
            // a slit 84% of width by 22% of height; vh holds the width and vw the height. At
            // 1920×1080 the square is 820.8 wide at (549.6, 129.6), and the slit is 1612.8 by
            // 237.6 at (153.6, 421.2).
            float vh = gunner ? 0.76f * Mathf.Min(w, h) : 0.84f * w;
            float vw = gunner ? vh : 0.22f * h;
            float vx = (w - vh) * .5f, vy = (h - vw) * .5f;
            Color old = GUI.color;
            int oldDepth2 = GUI.depth;
            GUI.depth = -10000;
            GUI.color = new Color32(12,15,16,255);
            // Four panels cover the areas above, below, left and right of the viewport.
            Panel(0,0,w,vy); Panel(0,vy+vw,w,h-vy-vw); Panel(0,vy,vx,vw); Panel(vx+vh,vy,w-vx-vh,vw);
            GUI.color = Color.white;
            if (gunner)
            {
                GUI.DrawTexture(new Rect(vx,vy,vh,vw), lens);
                DrawCross429(w * .5f, h * .5f, new Color(.91f,.90f,.73f,.96f));
            }
            if (!gunner)
            {
                DrawDriverFrame427(vx, vy, vh, vw, w, h);
                // The turret indicator sits 70 below the slit, but never lower than h - 92.
                DrawTurretDirection429(w * 0.5f, Mathf.Min(h - 92f, vy + vw + 70f));
            }
            GUI.color = Color.white;
            if (sightLabel425 == null)
                sightLabel425 = new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontSize=12,fontStyle=FontStyle.Bold};
            GUI.color = new Color(.72f,.75f,.66f,1);
            GUI.Label(new Rect(0, Mathf.Max(0,vy-30), w, 22), gunner ? "G U N N E R   V I E W" : "D R I V E R   V I E W", sightLabel425);
            GUI.color = Color.white;
            int hp = Mathf.CeilToInt(Owner.data.health);
            // Reload is rounded up to tenths: 1.23 s gives 13, shown as "Reload 1.3 s", and only 0
            // reads as ready.
            int tenths = Mathf.CeilToInt(sight.Reload424 * 10f);
            if (hud == null) hud = new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter};
            if (hp != hudHp || tenths != hudTenths) {
                hudHp = hp; hudTenths = tenths;
                hudText = "HP " + hp + "     " + (tenths == 0 ? "Cannon ready" : "Reload " + (tenths * .1f).ToString("F1") + " s");
            }
            GUI.Label(new Rect(0, vy+vw+4, w, 24), hudText, hud);
            DrawAmmo427(w, h);
            // Uses the first hull MG's status when one exists, otherwise reports coax or none;
            // LateUpdate's MG log reads this value.
            mgStatus = hullMG != null && hullMG.Length > 0 && hullMG[0] ? hullMG[0].PlayerMGStatus427 : (sight.HasCoax427 ? "Coax available" : "Not equipped");
            GUI.Label(new Rect(8, h - 31, w - 16, 22), "SPACE  MG  |  " + mgStatus, hud);
            // When no commander component exists yet, the crew line shows the full 225.
            GUI.Label(new Rect(8, h - 55, w - 16, 22), commander428 && commander428.HP <= 0 ? "Commander unavailable" : "C  HATCH  |  Crew HP " + (commander428 ? Mathf.CeilToInt(commander428.HP) : 225) + "/225", hud);
            GUI.depth = oldDepth2; GUI.color = old;
        }
    }
}
