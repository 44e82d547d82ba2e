/*
 * Keeps custom battle units wired up at runtime and flies simple ray-stepped bullets.
 * WW2TankRuntime rescans the unit roster every 1.25 seconds and attaches controller, weapon and
 * visual components to each unit based on its blueprint entity name. It also maps hotkeys to
 * static diagnostic and AI flags on other types, draws debug overlays, and clears wrecks when the
 * map changes or a new battle's units replace the old ones. MelsavelWW1GameRound352.Fire spawns a
 * bullet object that FixedUpdate moves by hand, raycasting each step and damaging the first living
 * enemy unit it meets.
 */
namespace VallaTec {

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// A bullet that is not a physics body: it is moved by hand each FixedUpdate and checked by
/// raycast, so it can't tunnel through thin colliders between steps.
/// </summary>
public sealed class MelsavelWW1GameRound352 : MonoBehaviour {
    private Unit shooter;
    private RiderHolder crew;
    private Vector3 velocity;
    /// <summary>
    /// Distance budget in world units, set from gameRange and reduced by each step's length.
    /// </summary>
    private float remaining;
    /// <summary>
    /// Absolute Time.time at which the round dies, whatever range is left.
    /// </summary>
    private float expiry;
    private float damage;
    private LineRenderer tracer;
    /// <summary>
    /// One material shared by every round's trail and line, built on first need.
    /// </summary>
    private static Material tracerMaterial;
    /// <summary>
    /// Spawns nothing when owner is null, direction is shorter than 0.1 (sqrMagnitude under 0.01),
    /// or the phase isn't Battle. Speed is fixed at 175 units/s and life at 0.6 s, so a round never
    /// travels past 105 units even if gameRange is larger.
    /// </summary>
    internal static void Fire(Unit owner, Vector3 from, Vector3 direction, float hpDamage, float gameRange) {
        if (owner == null || direction.sqrMagnitude < 0.01f || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) { return; }
        GameObject bullet = new GameObject("MelsavelWW1_TABSVisualRound353"); bullet.transform.position = from; bullet.transform.rotation = Quaternion.LookRotation(direction.normalized);
        MelsavelWW1GameRound352 round = bullet.AddComponent<MelsavelWW1GameRound352>();
        round.shooter = owner; round.crew = owner.GetComponent<RiderHolder>(); round.velocity = direction.normalized * 175f; round.damage = hpDamage; round.remaining = gameRange; round.expiry = Time.time + 0.6f;
        // Attach reports whether the shared visual was added; its result decides which fallback
        // visuals are built below.
        bool added353 = MelsavelWW1TABSProjectileVisual353.Attach(bullet);
        // A trail is added when Attach failed or left no TrailRenderer, so a round always gets a
        // trail when a material exists.
        if (bullet.GetComponent<TrailRenderer>() == null || !added353) {
            // Falls back to the Standard shader; if neither shader is found the material stays
            // null, and the round still flies and deals damage with no trail or line.
            if (tracerMaterial == null) { Shader shader = Shader.Find("Sprites/Default"); if (shader == null) { shader = Shader.Find("Standard"); } if (shader != null) { tracerMaterial = new Material(shader); tracerMaterial.color = new Color(1f, .85f, .55f); } }
            if (tracerMaterial != null) {
                TrailRenderer trail = bullet.AddComponent<TrailRenderer>(); trail.sharedMaterial = tracerMaterial; trail.time = 0.15f; trail.startWidth = 0.028f; trail.endWidth = 0f; trail.minVertexDistance = 0.03f;
                trail.startColor = new Color(1f, .85f, .55f, 1f); trail.endColor = new Color(1f, .85f, .55f, 0f);
            }
        }
        // The streak is made only when Attach failed. Both ends start at the muzzle, so it stays
        // zero-length until the first FixedUpdate moves it.
        if (!added353 && tracerMaterial != null) { GameObject streak = new GameObject("MelsavelWW1_TABSVisualRound353Line"); streak.transform.SetParent(bullet.transform, false); round.tracer = streak.AddComponent<LineRenderer>(); round.tracer.sharedMaterial = tracerMaterial; round.tracer.useWorldSpace = true; round.tracer.positionCount = 2; round.tracer.startWidth = 0.027f; round.tracer.endWidth = 0.005f; round.tracer.SetPosition(0, from); round.tracer.SetPosition(1, from); }
    }

    private void FixedUpdate() {
        // Rounds in flight are cancelled when the shooter dies or is destroyed, when the battle
        // phase ends, or on time or range running out.
        if (shooter == null || shooter.data == null || shooter.data.Dead || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || Time.time >= expiry || remaining <= 0f) { Destroy(gameObject); return; }
        Vector3 start = transform.position;
        // ClampMagnitude makes the last step end exactly at range. With fixedDeltaTime 0.02, a
        // full step is 3.5 units. If remaining is 2, the step shrinks to 2, remaining reaches 0,
        // and the next tick destroys the round.
        Vector3 step = Vector3.ClampMagnitude(velocity * Time.fixedDeltaTime, remaining); float distance = step.magnitude;
        if (distance <= 0.0001f) { Destroy(gameObject); return; }
        Vector3 direction = step / distance;
        // RaycastAll returns hits in no set order, so they are sorted nearest-first; otherwise a
        // far enemy could take damage through a nearer wall.
        RaycastHit[] hits = Physics.RaycastAll(start, direction, distance, MelsavelWW1TABSProjectileVisual353.ShotMask, QueryTriggerInteraction.Ignore); Array.Sort(hits, (first, second) => first.distance.CompareTo(second.distance));
        // Colliders of the shooter or its crew are skipped. The first other collider stops the
        // round whatever it is (terrain, friend or enemy), but only a living unit on another team
        // takes damage, applied with zero force direction.
        foreach (RaycastHit hit in hits) { if (hit.collider == null) { continue; } Unit target = MelsavelWW1Shooter352.HitOwner(hit.collider); if (MelsavelWW1Shooter352.OwnCollider(shooter, crew, hit.collider, target)) { continue; } if (target != null && target.Team != shooter.Team && target.data != null && !target.data.Dead) { Damagable surface = target.data.healthHandler; if (surface != null) { surface.TakeDamage(damage, Vector3.zero, shooter, default(DamageType)); } } Destroy(gameObject); return; }
        // The position advances only when nothing in the step stopped the round.
        transform.position = start + step; remaining -= distance;
        // The streak runs from the current position to 1 unit back along the flight direction.
        if (tracer != null) { tracer.SetPosition(0, transform.position); tracer.SetPosition(1, transform.position - direction * 1f); }
    }
}

/// <summary>
/// Scene-level driver: hotkeys and overlays each frame, and a roster scan every 1.25 s from Start.
/// </summary>
public class WW2TankRuntime : MonoBehaviour {
    /// <summary>
    /// Alive count from the last non-empty scan; a wipe is only treated as a reset if units were
    /// alive before it.
    /// </summary>
    private int previouslyAliveUnitCount;
    /// <summary>
    /// Consecutive scans that found no units while wrecks existed.
    /// </summary>
    private int emptyRosterScans;
    /// <summary>
    /// The scene handlers added here must stay paired with the removals in OnDisable, or a disabled
    /// runtime would still clear wrecks.
    /// </summary>
    void OnEnable() { MelsavelAircraftDiagnostics365.Announce(); Debug.Log("[MelsavelNav263] Unity lifecycle and collider diagnostic build loaded; no route or combat changes."); Debug.Log("[MelsavelNav265] Unity ground cache and traffic lifecycle cleanup; active motor diagnostics enabled."); Debug.Log("[MelsavelPzIIArcade-v290] Optional mobile intervals " + (WW2TankStandOffAI.PanzerIIMobileArcade290 ? "ON" : "OFF") + "; Ctrl+Shift+P toggles; normal game path and collision checks retained."); SceneManager.activeSceneChanged += OnActiveSceneChanged; SceneManager.sceneUnloaded += OnSceneUnloaded; }
    void OnDisable() { MelsavelAircraftDiagnostics365.Close("runtimeDisabled"); SceneManager.activeSceneChanged -= OnActiveSceneChanged; SceneManager.sceneUnloaded -= OnSceneUnloaded; }
    /// <summary>
    /// Clearing the ID history stops the first scan on the new map from comparing its units with
    /// the old map's.
    /// </summary>
    private void OnActiveSceneChanged(Scene previous, Scene next) { MelsavelAircraftDiagnostics365.Close("mapChanged"); WW2TankWreckCleanup.RemoveAllWrecks("active map changed"); previousUnitIds.Clear(); previouslyAliveUnitCount = 0; emptyRosterScans = 0; }
    private void OnSceneUnloaded(Scene scene) { WW2TankWreckCleanup.RemoveAllWrecks("battle map unloaded"); previousUnitIds.Clear(); previouslyAliveUnitCount = 0; emptyRosterScans = 0; }
    /// <summary>
    /// Instance IDs from the last scan that found any units; empty scans leave it unchanged.
    /// </summary>
    private readonly HashSet<int> previousUnitIds = new HashSet<int>();
    void Update() {
        if (Input.GetKeyDown(KeyCode.Keypad4)) { MelsavelAircraftDiagnostics365.Toggle(); }
        MelsavelAircraftDiagnostics365.Poll();
        if (Input.GetKeyDown(KeyCode.F6)) { WW2TankWreckCleanup.RemoveAllWrecks("F6 manual wreck cleanup"); }
        if (Input.GetKeyDown(KeyCode.M) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) { MelsavelInfantryMorale206.ToggleDiagnostics271(); }
        if (Input.GetKeyDown(KeyCode.P) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) { WW2TankStandOffAI.PanzerIIMobileArcade290 = !WW2TankStandOffAI.PanzerIIMobileArcade290; Debug.Log("[MelsavelPzIIArcade-v290] Mobile intervals " + (WW2TankStandOffAI.PanzerIIMobileArcade290 ? "ON" : "OFF")); }
        if (Input.GetKeyDown(KeyCode.F7)) { MelsavelTankMovementHooks.Enabled = !MelsavelTankMovementHooks.Enabled; Debug.Log("[MelsavelTanksV039] Stand-off/unstuck AI " + (MelsavelTankMovementHooks.Enabled ? "ON" : "OFF") + " (F7)."); }
        // F8 is refused while the F11 navigation test runs, so the test's navigation setting can't
        // be changed under it.
        if (Input.GetKeyDown(KeyCode.F8)) { if (WW2TankStandOffAI.NavigationTest195) { Debug.Log("[MelsavelF11-v195] F8 ignored during F11 test; disable F11 first."); } else { WW2TankStandOffAI.AdvancedNavigationEnabled = !WW2TankStandOffAI.AdvancedNavigationEnabled; Debug.Log("[MelsavelPerf0720] Expensive grid pathfinding " + (WW2TankStandOffAI.AdvancedNavigationEnabled ? "ON" : "OFF") + " (F8)."); } }
        if (Input.GetKeyDown(KeyCode.F11)) { WW2TankStandOffAI.ToggleNavigationTest195(); }
        if (Input.GetKeyDown(KeyCode.F9)) { MelsavelDiagnostics.Verbose = !MelsavelDiagnostics.Verbose; debugStatusVisibleUntil = Time.unscaledTime + 3f; Debug.Log("[MelsavelDebug-v150] F9 verbose logs " + (MelsavelDiagnostics.Verbose ? "ON" : "OFF") + "; F10 operates the independent tank inspector."); }
        // Shift+F10 always closes the inspector; plain F10 opens it, and once open, further
        // presses cycle the collider focus.
        if (Input.GetKeyDown(KeyCode.F10)) { if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) { WW2TankStandOffAI.InspectorOpen150 = false; } else if (!WW2TankStandOffAI.InspectorOpen150) { WW2TankStandOffAI.InspectorOpen150 = true; } else { WW2TankStandOffAI.CycleColliderFocus069(); } debugStatusVisibleUntil = Time.unscaledTime + 3f; Debug.Log("[MelsavelNav150] F10 tank inspector " + (WW2TankStandOffAI.InspectorOpen150 ? "OPEN" : "CLOSED") + "; Shift+F10 closes, F9 is optional for detailed logs."); }
        // Collision polling runs only when someone is looking, through verbose logs or the
        // inspector.
        if (MelsavelDiagnostics.Verbose || WW2TankStandOffAI.InspectorOpen150) { WW2TankStandOffAI.PollCollisionDiagnostics069(); }
    }

    /// <summary>
    /// Uses unscaled time, so the badge stays up for 3 s even when time scale is 0.
    /// </summary>
    private float debugStatusVisibleUntil;
    private GUIStyle debugStatusStyle;

    /// <summary>
    /// Aircraft diagnostics and the navigation test draw every frame. The status badge and the
    /// other overlays draw only with verbose mode, the inspector, or a recent F9/F10 press.
    /// </summary>
    void OnGUI() {
        MelsavelAircraftDiagnostics365.Draw();
        if (WW2TankStandOffAI.NavigationTest195) { WW2TankStandOffAI.DrawNavigationTest195(); }
        if (!MelsavelDiagnostics.Verbose && !WW2TankStandOffAI.InspectorOpen150 && Time.unscaledTime >= debugStatusVisibleUntil) { return; }
        // GUI.skin can only be read inside OnGUI, so the style is built on the first draw, not in
        // a field initializer.
        if (debugStatusStyle == null) { debugStatusStyle = new GUIStyle(GUI.skin.box); debugStatusStyle.alignment = TextAnchor.MiddleCenter; debugStatusStyle.fontStyle = FontStyle.Bold; debugStatusStyle.fontSize = 14; }
        // Colour and depth are saved and restored around the badge so the overlays drawn after it
        // aren't tinted.
        Color oldColor = GUI.backgroundColor; int oldDepth = GUI.depth; GUI.depth = -500; GUI.backgroundColor = MelsavelDiagnostics.Verbose ? new Color(.32f, .7f, .38f, 1f) : new Color(.65f, .65f, .65f, 1f);
        // Anchored 207 px from the right edge but never left of x=8. A 1920-wide screen puts it at
        // 1713; a 150-wide screen at 8.
        GUI.Box(new Rect(Mathf.Max(8f, Screen.width - 207f), 12f, 195f, 34f), WW2TankStandOffAI.InspectorOpen150 ? "F10 TANK INSPECTOR" : (MelsavelDiagnostics.Verbose ? "F9 DEBUG: ON" : "F9 DEBUG: OFF"), debugStatusStyle);
        GUI.backgroundColor = oldColor; GUI.depth = oldDepth;
        WW2TankStandOffAI.DrawF9Overlay();
        WW2TankStandOffAI.DrawColliderOverlay069();
        MelsavelFighterAI.DrawJetDebugOverlayV95();
    }

    /// <summary>
    /// An uncaught exception would end the coroutine for good, so each Scan is wrapped and logged.
    /// The yield stays outside the try because C# forbids yield inside a try with a catch.
    /// </summary>
    IEnumerator Start() {
        StartCoroutine(MelsavelShermanObj.WarmPublicVisuals030());
        while (true) { try { Scan(); } catch (Exception error) { Debug.LogError("[MelsavelTanksV039] Scan: " + error); } yield return new WaitForSeconds(1.25f); }
    }

    /// <summary>
    /// Looks for an instance field first, then a property, public or not. Returns null for a null
    /// object, a missing member or any exception, so chained calls such as Read(Read(x,a),b) pass
    /// null through quietly.
    /// </summary>
    private static object Read(object obj, string name) { if (obj == null) { return null; } try { Type type = obj.GetType(); FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (field != null) { return field.GetValue(obj); } PropertyInfo prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); return prop != null ? prop.GetValue(obj, null) : null; } catch (Exception) { return null; } }

    /// <summary>
    /// Tries three member spellings for the blueprint, then matches the exact entity name to a kind
    /// number later cast to WW2TankKind. Two names share kind 6. Any other name or a missing
    /// blueprint gives -1.
    /// </summary>
    private static int KindFromBlueprint(MonoBehaviour unit) { object blueprint = Read(unit, "unitBlueprint") ?? Read(unit, "m_unitBlueprint") ?? Read(unit, "UnitBlueprint"); if (blueprint == null) { return -1; } string name = Read(Read(blueprint, "Entity"), "Name") as string; if (name == "Panzer IV (v0.3.9)") { return 0; } if (name == "M4 Sherman (v0.3.9)") { return 1; } if (name == "M4 Sherman 76mm (v93.12.163)") { return 16; } if (name == "Sherman Firefly (v93.12.165)") { return 17; } if (name == "T-34 (v0.3.9)") { return 2; } if (name == "T-34 (1940) L-11 (v93.12.153)") { return 15; } if (name == "IS-2 (v0.3.9)") { return 3; } if (name == "Panther Ausf. G (v0.5.6)") { return 4; } if (name == "Tiger II (v93.12.40)") { return 12; } if (name == "Tiger I (v0.6.1)") { return 5; } if (name == "StuG III Ausf. G (v0.6.7)" || name == "SU-85 (v333)") { return 6; } if (name == "Panzer II Ausf. F (v93.12.42)") { return 7; } if (name == "BT-7 Light Tank (v93.12.140)") { return 13; } if (name == "KV-1 (ZiS-5) Heavy Tank (v93.12.142)") { return 14; } if (name == "KV-2 Heavy Tank (v93.12.187)") { return 18; } if (name == "Panzer III Ausf. L (v93.12.42)") { return 8; } if (name == "Panzer 38(t) Ausf. E (v93.12.46)") { return 9; } if (name == "Char B1 bis (v93.12.46)") { return 10; } if (name == "Matilda II A12 (v93.12.46)") { return 11; } return -1; }

    private static bool IsEmplacement(MonoBehaviour unit) { object blueprint = Read(unit, "unitBlueprint") ?? Read(unit, "m_unitBlueprint") ?? Read(unit, "UnitBlueprint"); if (blueprint == null) { return false; } return Read(Read(blueprint, "Entity"), "Name") as string == "Melsavel MG Emplacement (v0.4.7)"; }
    private static bool IsFighter(MonoBehaviour unit) { object blueprint = Read(unit, "unitBlueprint") ?? Read(unit, "m_unitBlueprint") ?? Read(unit, "UnitBlueprint"); if (blueprint == null) { return false; } string name = Read(Read(blueprint, "Entity"), "Name") as string; return name == "Melsavel Yak-3 Soviet Fighter (v183)" || name == "Melsavel Spitfire Fighter (v0.7.0)" || name == "Melsavel Fw 190 A Fighter (v0.7.22.36)" || name == "Melsavel Me 262 Jet Fighter (v93.12.61)" || name == "Melsavel Bf 109 Fighter (v0.5.0)" || name == "Melsavel Dive Bomber (v0.6.5)"; }

    /// <summary>
    /// Branch order matters: each special unit type ends with continue, so a unit gets at most one
    /// category and only unmatched units reach the tank mapping. Every attach is guarded by a
    /// component lookup, so rescans every 1.25 s don't duplicate components. ObserveBattleReset
    /// runs first, so wrecks are cleared before new units are wired.
    /// </summary>
    private void Scan() {
        Unit[] allComponents = MelsavelUnitRoster.All();
        ObserveBattleReset(allComponents);
        foreach (Unit component in allComponents) {
        if (component == null) { continue; }
        Unit unit = component;
        // The machine gun's visual and shooter are attached even to dead units, unlike most
        // branches below.
        if (unit.unitBlueprint != null && unit.unitBlueprint.Entity != null && unit.unitBlueprint.Entity.Name == "Melsavel WW1 Machine Gun") { if (unit.GetComponent<MelsavelWW1Visual346>() == null) { unit.gameObject.AddComponent<MelsavelWW1Visual346>(); } if (unit.GetComponent<MelsavelWW1Shooter352>() == null) { unit.gameObject.AddComponent<MelsavelWW1Shooter352>(); } continue; }
        if (MelsavelTankSpawner172.IsSpawner(unit)) { if (unit.data != null && !unit.data.Dead && unit.GetComponent<MelsavelTankSpawnerActor172>() == null) { unit.gameObject.AddComponent<MelsavelTankSpawnerActor172>(); } continue; }
        // Applied to every unit that passed the two branches above, before any later category
        // check.
        MelsavelTacticsCompatibility.Enforce(unit);
        if (unit != null && unit.unitBlueprint != null && unit.unitBlueprint.Entity != null && (unit.unitBlueprint.Entity.Name == "Melsavel Sd.Kfz. 251/1 Ausf. D (v93.12.99)" || MelsavelTestTankCatalog382.IsTest(unit.unitBlueprint.Entity.Name))) { if (unit.data != null && !unit.data.Dead && unit.GetComponent<Melsavel251Transport0931298>() == null) { MelsavelPublicSpawn030.AttachTank(unit); } continue; }
        if (unit != null && unit.unitBlueprint != null && unit.unitBlueprint.Entity != null && unit.unitBlueprint.Entity.Name == "Melsavel Twin AA Autocannon (v0.7.2)") {
            // Destroy is deferred to frame end, so a stale controller flagged NeedsFreshSpawn is
            // swapped for a new one in the same scan.
            if (unit.data != null && !unit.data.Dead) { var antiAir = component.GetComponent<MelsavelAntiAir>(); if (antiAir != null && antiAir.NeedsFreshSpawn) { UnityEngine.Object.Destroy(antiAir); antiAir = null; } if (antiAir == null) { component.gameObject.AddComponent<MelsavelAntiAir>(); } }
            continue;
        }
        if (IsFighter(component)) {
            Unit fighter = component;
            // The type flags come from the entity name. The Bf 109 matches IsFighter but sets none
            // of these flags, so it uses the controller's default behaviour.
            if (fighter != null && fighter.data != null && !fighter.data.Dead) { MelsavelFighterAI ai = component.GetComponent<MelsavelFighterAI>(); if (ai != null && ai.NeedsFreshSpawn) { UnityEngine.Object.Destroy(ai); ai = null; Debug.Log("[MelsavelFighter] Respawn on reused unit; resetting flight controller."); } if (ai == null) { MelsavelFighterAI created = component.gameObject.AddComponent<MelsavelFighterAI>(); created.IsDiveBomber = fighter.unitBlueprint.Entity.Name == "Melsavel Dive Bomber (v0.6.5)"; created.IsYak3 = fighter.unitBlueprint.Entity.Name == "Melsavel Yak-3 Soviet Fighter (v183)"; created.IsSpitfire = fighter.unitBlueprint.Entity.Name == "Melsavel Spitfire Fighter (v0.7.0)"; created.IsFw190 = fighter.unitBlueprint.Entity.Name == "Melsavel Fw 190 A Fighter (v0.7.22.36)"; created.IsMe262 = fighter.unitBlueprint.Entity.Name == "Melsavel Me 262 Jet Fighter (v93.12.61)"; Debug.Log("[MelsavelFighter] Flight controller attached: " + fighter.unitBlueprint.Entity.Name); } }
            continue;
        }
        if (component != null && component.unitBlueprint != null && component.unitBlueprint.Entity != null && component.unitBlueprint.Entity.Name == "Melsavel Light AA Crew MG (v93.12.57)") {
            // The origin component is added once. The gun is created again on any scan where
            // HasGun is false, so a lost gun comes back within about 1.25 s.
            if (component.data != null && !component.data.Dead) { var aa = component.GetComponent<MelsavelLightAAOrigin0931257>(); if (aa == null) { aa = component.gameObject.AddComponent<MelsavelLightAAOrigin0931257>(); } if (!aa.HasGun) { MelsavelLightAACrewGun0931257.Create(component, aa); } }
            continue;
        }
        if (component != null && component.unitBlueprint != null && component.unitBlueprint.Entity != null && component.unitBlueprint.Entity.Name == "Melsavel Crew Mortar (50 Range v93.12.60)") {
            // Same pattern as the AA crew: the origin persists and the mortar is rebuilt whenever
            // HasMortar is false.
            if (component.data != null && !component.data.Dead) { var mortar = component.GetComponent<MelsavelMortarOrigin0931260>(); if (mortar == null) { mortar = component.gameObject.AddComponent<MelsavelMortarOrigin0931260>(); } if (!mortar.HasMortar) { MelsavelCrewMortar0931260.Create(component, mortar); } }
            continue;
        }
        if (component != null && component.unitBlueprint != null && component.unitBlueprint.Entity != null && (component.unitBlueprint.Entity.Name == "Melsavel WWII Anti-Tank Gun (v93.12.71)" || component.unitBlueprint.Entity.Name == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)" || component.unitBlueprint.Entity.Name == "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)")) {
            if (component.data != null && !component.data.Dead && component.GetComponent<MelsavelATGunEmplacement0931271>() == null) { component.gameObject.AddComponent<MelsavelATGunEmplacement0931271>(); }
            continue;
        }
        if (IsEmplacement(unit)) { if (unit.GetComponent<MelsavelMGEmplacementVisual>() == null) { unit.gameObject.AddComponent<MelsavelMGEmplacementVisual>(); Debug.Log("[MelsavelMG] Decorative emplacement visual attached."); } continue; }
        // The stand-off AI and barrel component below are attached whether or not the unit is
        // dead; the hull MG needs a living unit.
        int kind = KindFromBlueprint(unit); if (kind < 0) { continue; } if (unit.GetComponent<WW2TankStandOffAI>() == null) { unit.gameObject.AddComponent<WW2TankStandOffAI>().Kind = (WW2TankKind)kind; }
        if (unit.GetComponent<MelsavelTankBarrelGhost>() == null) { unit.gameObject.AddComponent<MelsavelTankBarrelGhost>().Kind = (WW2TankKind)kind; }
        if (MelsavelHullMG072.IsEquipped230((WW2TankKind)kind) && unit.data != null && !unit.data.Dead && unit.GetComponent<MelsavelHullMG072>() == null) { unit.gameObject.AddComponent<MelsavelHullMG072>().Kind = (WW2TankKind)kind; }
        // Kind 14 also gets a second hull MG flagged as a rear turret. Existing MGs are checked
        // for that flag first, so only one rear MG is ever added.
        if (kind == 14 && unit.data != null && !unit.data.Dead) { bool hasRear = false; foreach (var m in unit.GetComponents<MelsavelHullMG072>()) { if (m != null && m.RearTurret275) { hasRear = true; break; } } if (!hasRear) { var rear = unit.gameObject.AddComponent<MelsavelHullMG072>(); rear.Kind = WW2TankKind.KV1; rear.RearTurret275 = true; } }
        // The visual is the last thing checked, so the spawn message is logged only the first time
        // a tank is wired.
        if (unit.GetComponent<WW2TankVisual>() != null) { continue; } WW2TankVisual v = unit.gameObject.AddComponent<WW2TankVisual>(); v.Kind = (WW2TankKind)kind; Debug.Log("[MelsavelTanksV039] Spawn found: " + v.Kind.ToString() + " attached to Unit '" + unit.name + "'.");
    }
    }
    /// <summary>
    /// Detects a battle reset by instance-ID turnover and clears wrecks. Units whose Dead flag
    /// can't be read are counted alive. It acts only while wrecks exist and an earlier non-empty
    /// scan is known. Example: previous {10,11}, current {20,21} means none were retained, so the
    /// wrecks are cleared.
    /// </summary>
    private void ObserveBattleReset(Unit[] allComponents) {
        HashSet<int> currentIds = new HashSet<int>(); int aliveCount = 0;
        foreach (Unit unit in allComponents) {
            if (unit == null) { continue; }
            currentIds.Add(unit.GetInstanceID());
            object data = Read(unit, "data");
            object dead = Read(data, "Dead") ?? Read(data, "dead") ?? Read(unit, "Dead") ?? Read(unit, "dead");
            if (!(dead is bool) || !(bool)dead) { aliveCount++; }
        }
        if (WW2TankWreckCleanup.ActiveCount > 0 && previousUnitIds.Count > 0) {
            int retained = 0;
            foreach (int id in currentIds) { if (previousUnitIds.Contains(id)) { retained++; } }
            if (currentIds.Count == 0) {
                emptyRosterScans++;
                // An empty roster must last two scans in a row (about 2.5 s) after a scan with
                // living units, so a single empty read doesn't wipe wrecks.
                if (emptyRosterScans >= 2 && previouslyAliveUnitCount > 0) { WW2TankWreckCleanup.RemoveAllWrecks("live battle units cleared on reset"); }
            } else {
                // No surviving ID means every unit is a new instance, which is treated as a new
                // battle.
                if (retained == 0 && currentIds.Count >= 1) { WW2TankWreckCleanup.RemoveAllWrecks("new battle unit instances detected"); }
                emptyRosterScans = 0;
            }
        } else if (currentIds.Count > 0) {
            emptyRosterScans = 0;
        }
        // History updates only on non-empty scans, so a run of empty scans is still compared with
        // the last real roster.
        if (currentIds.Count > 0) { previousUnitIds.Clear(); previousUnitIds.UnionWith(currentIds); previouslyAliveUnitCount = aliveCount; }
    }
}
}
