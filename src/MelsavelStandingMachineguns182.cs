/*
 * Keeps machine-gun units standing instead of lying prone. A Harmony prefix on
 * UnitBlueprint.TrySpawnAdditionalObjects runs for units whose weapon or blueprint name matches a
 * machine-gun key. It attaches MelsavelStandingGunner343 to suitable rigs and temporarily strips
 * lay-down moves from the blueprint's spawn list, and a finalizer puts the original array back.
 * Every four seconds a sweep destroys prone-named components on database weapon prefabs and on
 * live weapons. MelsavelHold342 separately pins its unit in place horizontally during battle, and
 * Equipped lets other code ask which units hold it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VallaTec
{
    /// <summary>
    /// Keeps only the constraint bits it added itself, so Release clears those and leaves any
    /// freezes the rigidbody already had.
    /// </summary>
    public sealed class MelsavelHold342 : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance; Equipped answers from this set only.
        /// </summary>
        private static readonly HashSet<Landfall.TABS.Unit> holders = new HashSet<Landfall.TABS.Unit>();
        private Landfall.TABS.Unit owner; private Rigidbody rig; private RigidbodyConstraints added;
        internal static bool Equipped(Landfall.TABS.Unit u) => u != null && holders.Contains(u);
        /// <summary>
        /// The owner is looked up once per enable; if no Unit parent exists, nothing is registered
        /// and FixedUpdate only returns early.
        /// </summary>
        void OnEnable() { owner = GetComponentInParent<Landfall.TABS.Unit>(); if (owner != null) holders.Add(owner); }
        void OnDisable() { if (owner != null) holders.Remove(owner); Release(); }
        /// <summary>
        /// Resetting added to zero makes the next grab recompute which bits are missing.
        /// </summary>
        void Release() { if (rig != null) rig.constraints &= ~added; rig = null; added = 0; }
        void FixedUpdate()
        {
            // Dead units or a phase other than Battle lose the freeze immediately.
            if (owner == null || owner.data == null || owner.data.Dead || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) { if (rig != null) Release(); return; }
            // Example: if the rigidbody already froze X, added becomes FreezePositionZ alone, and
            // only Z is later removed.
            if (rig == null && owner.data.mainRig != null) { rig = owner.data.mainRig; added = (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ) & ~rig.constraints; rig.constraints |= added; }
            // Zeroed every physics step so the unit's own movement input cannot steer it.
            if (owner.data.input != null) owner.data.input.inputDirection = Vector3.zero;
        }
    }

    /// <summary>
    /// Added by BeforeMoves; rights a grounded torso that leans past 20 degrees and disables
    /// lay-down scripts on the unit.
    /// </summary>
    internal sealed class MelsavelStandingGunner343 : MonoBehaviour
    {
        private Landfall.TABS.Unit soldier; private bool reported;
        /// <summary>
        /// Starts true so the first battle tick scans once; set again whenever this transform's
        /// children change.
        /// </summary>
        private bool auditNeeded = true;
        void OnTransformChildrenChanged() { auditNeeded = true; }
        void Awake() { soldier = GetComponent<Landfall.TABS.Unit>(); }
        void FixedUpdate()
        {
            // Riders and any phase other than Battle are skipped.
            if (soldier == null || soldier.data == null || soldier.data.Dead || soldier.IsRider || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return;
            var data = soldier.data; MonoBehaviour[] parts;
            // Only parts whose nearest Unit is this soldier are touched; matching scripts are
            // disabled, not destroyed.
            if (auditNeeded) { auditNeeded = false; parts = GetComponentsInChildren<MonoBehaviour>(true); foreach (var part in parts) if (part != null && part.enabled && part != this && part.GetComponentInParent<Landfall.TABS.Unit>() == soldier) { var n=part.GetType().Name.ToLowerInvariant(); if(n.Contains("laydown")||n.Contains("liedown")||n.Contains("prone")||n.Contains("lyingdown")) part.enabled=false; } }
            // Airborne or kinematic bodies get no correction, since forces would fight jumps or
            // scripted motion.
            var rig = data.mainRig; if (!data.isGrounded || rig == null || rig.isKinematic || data.torso == null) return;
            Vector3 axis = data.torso.up; float tilt = Vector3.Angle(axis, Vector3.up); if (tilt < 20f) return;
            // The cross product vanishes when the torso points straight down; torso.right then
            // gives a usable rotation axis.
            var err = Vector3.Cross(axis, Vector3.up); if (err.sqrMagnitude < .00001f) err = data.torso.right;
            var flatSpin = Vector3.ProjectOnPlane(rig.angularVelocity, Vector3.up);
            // Proportional term in radians times 85, damped by horizontal spin times 12, capped at
            // 110. Example: 30 degrees with no spin gives 0.524 times 85, about 44.5.
            rig.AddTorque(Vector3.ClampMagnitude(err.normalized * tilt * (float)Math.PI / 180f * 85f - flatSpin * 12f, 110f), ForceMode.Acceleration);
            // Expected standing height, scaled by the unit's x scale, minus current ground
            // distance. Example: 1.5 times 1 minus 1.0 gives 0.5, so lift is 19 minus 7 times
            // vertical speed, clamped to 0 through 32.
            float up = data.baseHeight * Mathf.Abs(soldier.transform.lossyScale.x) - data.distanceToGround;
            if (up > 0f) rig.AddForce(Vector3.up * Mathf.Clamp(up * 38f - rig.velocity.y * 7f, 0f, 32f), ForceMode.Acceleration);
            // Logs once per component, and only for leans beyond 50 degrees.
            if (!reported && tilt > 50f) { reported = true; Debug.Log("[MelsavelMG343] Correcting grounded lean: " + soldier.unitBlueprint.Entity.Name + " tilt=" + tilt.ToString("F0")); }
        }
    }

    internal sealed class MelsavelStandingMachineguns182 : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time of the next sweep; Update does nothing before it.
        /// </summary>
        private float nextSweep182;
        private bool loggedDatabase182;
        /// <summary>
        /// Root instance ids already reported as having no prone script, so that message appears
        /// once per object.
        /// </summary>
        private readonly HashSet<int> reportedNoComponent182 = new HashSet<int>();
        private int removed182;

        /// <summary>
        /// Defaults to false, so BeforeMoves changes nothing until it is set.
        /// </summary>
        internal static bool PostureEnabled;
        /// <summary>
        /// Keeps lowercase letters and digits only, e.g. "MG-42 (Heavy)" becomes "mg42heavy"; null
        /// or empty gives "".
        /// </summary>
        private static string WeaponKey182(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char ch in name) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }
        /// <summary>
        /// The submachinegun check comes first because that key also contains "machinegun".
        /// </summary>
        private static bool IsProneMG182(string name)
        {
            string key = WeaponKey182(name);
            return !key.Contains("submachinegun") && (key.Contains("machinegun") || key.Contains("mg42") || key.Contains("mg34") ||
                key.Contains("m2browning") || key.Contains("lightmg") || key.Contains("lmg") || key.Contains("mmg") ||
                key.Contains("hmg") || key.Contains("m1919") || key.Contains("mg15") || key.Contains("mg81") ||
                key.Contains("degtyaryov") || key.Contains("lewisgun") || key.Contains("dp28") || key.Contains("dp27") || key.Contains("brengun"));
        }
        private static bool IsProneScript182(Component c)
        {
            if (c == null) return false;
            string key = WeaponKey182(c.GetType().Name);
            return key.Contains("laydown") || key.Contains("liedown") || key.Contains("lyingdown") || key.Contains("prone");
        }
        private static bool Gun(GameObject w)
        {
            if (w == null) return false;
            var item = w.GetComponentInChildren<Landfall.TABS.WeaponItem>(true);
            return IsProneMG182(w.name) || (item != null && item.Entity != null && IsProneMG182(item.Entity.Name));
        }
        /// <summary>
        /// Combines the move object's name with its ability's entity name, so either can mark a
        /// lay-down move.
        /// </summary>
        private static bool LayMove(GameObject move)
        {
            if (move == null) return false;
            var ability = move.GetComponent<Landfall.TABS.UnitEditor.SpecialAbility>();
            string key = WeaponKey182(move.name) + (ability != null && ability.Entity != null ? WeaponKey182(ability.Entity.Name) : "");
            return key.Contains("laydown") || key.Contains("liedown") || key.Contains("prone");
        }
        /// <summary>
        /// Harmony binds __1 to the patched method's second argument; __state carries the original
        /// array to RestoreMoves.
        /// </summary>
        private static void BeforeMoves(Landfall.TABS.UnitBlueprint __instance, Landfall.TABS.Unit __1, out GameObject[] __state)
        {
            __state = null;
            var moves = __instance.objectsToSpawnAsChildren;
            // Leaving __state null makes the finalizer a no-op for units that are not gunners.
            if (!PostureEnabled || __1 == null || (!Gun(__instance.RightWeapon) && !Gun(__instance.LeftWeapon) && (__instance.Entity == null || !IsProneMG182(__instance.Entity.Name)))) return;
            // Only humanoid, giant, and footed gecko rigs get the balance component, and at most
            // one copy.
            if (__1.RigType == Stitcher.TransformCatalog.RigType.Humanoid || __1.RigType == Stitcher.TransformCatalog.RigType.Giant ||
                (__1.RigType == Stitcher.TransformCatalog.RigType.Gecko && __1.data != null && __1.data.footLeft != null))
            { if (__1.GetComponent<MelsavelStandingGunner343>() == null) __1.gameObject.AddComponent<MelsavelStandingGunner343>(); }
            if (moves == null || !System.Linq.Enumerable.Any(moves, LayMove)) return;
            // The blueprint field holds a filtered copy only for the duration of the spawn call.
            __state = moves; __instance.objectsToSpawnAsChildren = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(moves, m => !LayMove(m)));
        }
        /// <summary>
        /// As a finalizer it also runs when the spawn call throws, so the shared blueprint gets its
        /// full move list back.
        /// </summary>
        private static void RestoreMoves(Landfall.TABS.UnitBlueprint __instance, GameObject[] __state) { if (__state != null) __instance.objectsToSpawnAsChildren = __state; }
        void Awake()
        {
            var h = new Harmony("melsavel.tabs.standingmg342");
            h.Patch(AccessTools.Method(typeof(Landfall.TABS.UnitBlueprint), "TrySpawnAdditionalObjects"), prefix:new HarmonyMethod(typeof(MelsavelStandingMachineguns182), "BeforeMoves"), finalizer:new HarmonyMethod(typeof(MelsavelStandingMachineguns182), "RestoreMoves"));
        }

        void Start()
        {
            Debug.Log("[MelsavelMG-v182] Standing machine-gun posture test loaded; only MG-42 / M2 Browning prone scripts will be disabled.");
        }

        /// <summary>
        /// Matches on any of three names, then destroys every component below root whose type name
        /// reads as a prone script.
        /// </summary>
        private void SweepWeapon182(GameObject root, Landfall.TABS.WeaponItem item)
        {
            if (root == null || item == null) return;
            string entityName = item.Entity != null ? item.Entity.Name : null;
            if (!IsProneMG182(entityName) && !IsProneMG182(root.name) && !IsProneMG182(item.gameObject.name)) return;

            int removed = 0;
            foreach (var c in root.GetComponentsInChildren<Component>(true))
            {
                if (!IsProneScript182(c)) continue;
                // Destroy takes effect at frame end, so disabling first stops the script acting
                // for the rest of this frame.
                if (c is Behaviour b) b.enabled = false;
                Destroy(c);
                removed++;
                removed182++;
                Debug.Log("[MelsavelMG-v182] Removed weapon posture script " + c.GetType().Name + " from " + (entityName ?? root.name));
            }
            if (removed == 0 && reportedNoComponent182.Add(root.GetInstanceID()))
                Debug.Log("[MelsavelMG-v182] Checked " + (entityName ?? root.name) + ": no weapon-attached lay-down script was found; native unit-side behavior may require a separate fix.");
        }

        void Update()
        {
            // Unscaled time keeps the four-second cadence even while the game is paused.
            if (Time.unscaledTime < nextSweep182) return;
            nextSweep182 = Time.unscaledTime + 4f;
            // Any failure during the scan is logged as a warning, and the sweep runs again four
            // seconds later.
            try
            {
                // Either link may be missing, in which case only live weapons are swept.
                var db = DM.ContentDatabase.Instance()?.LandfallContentDatabase;
                if (db != null)
                {
                    if (!loggedDatabase182) { loggedDatabase182 = true; Debug.Log("[MelsavelMG-v182] UC weapon database available."); }
                    foreach (var wp in db.GetWeapons())
                    {
                        if (wp == null) continue;
                        var item = wp.GetComponentInChildren<Landfall.TABS.WeaponItem>(true);
                        if (item != null) SweepWeapon182(wp, item);
                    }
                }

                // Also cover live weapon instances in the scene.
                var live = UnityEngine.Object.FindObjectsOfType<Landfall.TABS.WeaponItem>();
                // FindObjectsOfType returns active objects only, so inactive weapons are reached
                // only through the database.
                foreach (var item in live)
                {
                    if (item == null) continue;
                    SweepWeapon182(item.gameObject, item);
                }
            }
            catch (Exception e) { Debug.LogWarning("[MelsavelMG-v182] Equipment-only posture scan skipped: " + e.GetType().Name + ": " + e.Message); }
        }
    }
}
