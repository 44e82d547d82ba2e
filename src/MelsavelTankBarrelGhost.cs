/*
 * Makes a tank's weapon colliders stop blocking movement by turning them into triggers or
 * disabling them, while refusing any part whose name marks it as hull, chassis, track, wheel,
 * armour, body or turret. ApplyPassThrough runs once at Start and then from Update at most every
 * 1.5 seconds. It first walks the colliders under each WeaponHandler's right and left weapon, then
 * every collider under the tank that has a barrel or muzzle name, then those under a separate
 * gun-like child. Each changed collider is recorded once with its original flags, and OnDestroy
 * writes those flags back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VallaTec
{
    // Makes verified native barrel/gun/cannon colliders non-blocking while the
    // hull, chassis and tracks stay solid.  The StuG keeps its native gun geometry.
    public class MelsavelTankBarrelGhost : MonoBehaviour
    {
        /// <summary>
        /// Chooses the tank type for log messages; StuGIII makes ApplyPassThrough return before
        /// changing anything.
        /// </summary>
        public WW2TankKind Kind;
        /// <summary>
        /// Holds each changed collider with its flags from before the change. Having the key blocks
        /// a second change, and the count is exposed and logged.
        /// </summary>
        private readonly Dictionary<Collider, OriginalColliderState> changed = new Dictionary<Collider, OriginalColliderState>();
        private struct OriginalColliderState { public bool Enabled, IsTrigger; }
        private float nextScan;
        /// <summary>
        /// Starts at -1 so the first nonzero count is always logged.
        /// </summary>
        private int lastReportedCount = -1;
        private string lastDisabled = "none";
        private string lastSource = "none";
        /// <summary>
        /// Set once the no-collider warning is logged, so the warning appears only once; cleared
        /// whenever a collider is changed.
        /// </summary>
        private bool reportedNoCollider;

        public int DisabledWeaponColliders0933 { get { return changed.Count; } }
        public string LastWeaponCollider0933 { get { return lastDisabled; } }

        private void Start() { ApplyPassThrough(); }
        private void Update()
        {
            // nextScan is moved forward at the start of ApplyPassThrough, so weapons spawned later
            // are caught by the next periodic rescan.
            if (Time.time < nextScan) return;
            ApplyPassThrough();
        }

        /// <summary>
        /// Walks from the part up to the tank root, without checking the root itself. It returns
        /// true when any name, lower-cased with null read as empty, contains barrel, muzzle,
        /// "cannon tube" or "gun tube".
        /// </summary>
        private static bool HasBarrelName(Transform part, Transform unitRoot)
        {
            for (Transform t = part; t != null && t != unitRoot; t = t.parent)
            {
                string n = t.name != null ? t.name.ToLowerInvariant() : "";
                if (n.Contains("barrel") || n.Contains("muzzle") || n.Contains("cannon tube") || n.Contains("gun tube")) return true;
            }
            return false;
        }

        /// <summary>
        /// Expects lower-case input and matches substrings, so "turretbody" counts as structural
        /// because it contains "body".
        /// </summary>
        private static bool StructuralName(string name)
        {
            return name.Contains("hull") || name.Contains("chassis") || name.Contains("track") || name.Contains("wheel") ||
                   name.Contains("suspension") || name.Contains("armor") || name.Contains("armour") ||
                   name.Contains("collisionbox") || name.Contains("body") || name.Contains("undercarriage");
        }

        /// <summary>
        /// Walks upward, and the first name that matches decides the result. The structural or
        /// turret check comes first, so "gunbody" returns false. Hull/GunMount/Mesh returns true at
        /// "gunmount" before the walk reaches "hull".
        /// </summary>
        private static bool HasSeparateGunPartName(Transform part, Transform stopAt)
        {
            for (Transform t = part; t != null && t != stopAt; t = t.parent)
            {
                string n = t.name != null ? t.name.ToLowerInvariant() : "";
                if (StructuralName(n) || n.Contains("turret")) return false;
                if (n.Contains("barrel") || n.Contains("muzzle") || n.Contains("cannon") || n.Contains("gun") || n.Contains("weapon") || n.Contains("tube")) return true;
            }
            return false;
        }

        /// <summary>
        /// Same word list as the second check in HasSeparateGunPartName; below, it is used only to
        /// end the upward walk.
        /// </summary>
        private static bool WeaponPartName(string name)
        {
            return name.Contains("barrel") || name.Contains("muzzle") || name.Contains("cannon") ||
                   name.Contains("gun") || name.Contains("weapon") || name.Contains("tube");
        }

        /// <summary>
        /// Decides whether a collider may be changed. It rejects null, WheelColliders, the tank's
        /// own collider, the driven body anchor, and anything named like a projectile, shell,
        /// bullet or grenade on the path up to the weapon root or tank root.
        /// </summary>
        private bool SafeNativeWeaponCollider(Collider col, Transform weaponRoot)
        {
            if (col == null || col is WheelCollider || col.transform == transform) return false;
            WW2TankStandOffAI ai = GetComponent<WW2TankStandOffAI>();
            Transform body = ai != null ? ai.DrivenBodyAnchor : null;
            if (body != null && col.transform == body) return false;
            for (Transform t = col.transform; t != null && t != transform && t != weaponRoot; t = t.parent)
            {
                string n = t.name != null ? t.name.ToLowerInvariant() : "";
                if (n.Contains("projectile") || n.Contains("shell") || n.Contains("bullet") || n.Contains("grenade")) return false;
            }
            // Never touch a structural or turret part, whether below a live weapon
            // root or found by name alone.
            if (weaponRoot != null)
            {
                string rootName = weaponRoot.name != null ? weaponRoot.name.ToLowerInvariant() : "";
                if (StructuralName(rootName) || rootName.Contains("turret")) return false;
                for (Transform t = col.transform; t != null && t != weaponRoot && t != transform; t = t.parent)
                {
                    string n = t.name != null ? t.name.ToLowerInvariant() : "";
                    if (StructuralName(n) || n.Contains("turret")) return false;
                }
            }
            else
            {
                for (Transform t = col.transform; t != null && t != transform; t = t.parent)
                {
                    string n = t.name != null ? t.name.ToLowerInvariant() : "";
                    if (StructuralName(n) || n.Contains("turret")) return false;
                    // The first weapon-like name ends the walk, so a turret above the gun does not
                    // block it: in Turret/Gun/Mesh the walk stops at "gun" and never reaches
                    // "turret".
                    if (WeaponPartName(n)) break;
                }
            }
            return true;
        }

        private void MakeNonBlocking(Collider col, string origin, Transform weaponRoot)
        {
            // Only enabled, solid colliders that are not yet recorded and pass the safety check
            // get past this guard.
            if (col == null || !col.enabled || col.isTrigger || changed.ContainsKey(col) || !SafeNativeWeaponCollider(col, weaponRoot)) return;
            MeshCollider mesh = col as MeshCollider;
            // The flags are captured before any change so that OnDestroy can restore them.
            OriginalColliderState original = new OriginalColliderState { Enabled = col.enabled, IsTrigger = col.isTrigger };
            try
            {
                // A non-convex MeshCollider cannot become a trigger, so it is
                // disabled instead.
                if (mesh != null && !mesh.convex) col.enabled = false;
                else col.isTrigger = true;
                // A collider is recorded only after the change succeeds. If a setter throws, the
                // catch logs the error and the collider stays unrecorded, so a later scan can try
                // it again.
                changed[col] = original;
                lastDisabled = col.name + " (" + col.GetType().Name + ")";
                lastSource = origin;
                reportedNoCollider = false;
                if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelBarrel0933] " + Kind + " pass-through " + lastDisabled + " via " + origin + "; chassis/track colliders unchanged.");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[MelsavelBarrel0933] Cannot ghost " + col.name + " on " + Kind + ": " + e.Message);
            }
        }

        private void GhostLiveWeaponTree(Component weapon, string slot)
        {
            if (weapon == null) return;
            Transform root = weapon.transform;
            // Skips weapons outside a valid scene, inactive weapons, and the tank root itself.
            if (root == null || root == transform || !root.gameObject.scene.IsValid() || !root.gameObject.activeInHierarchy) return;
            WW2TankStandOffAI ai = GetComponent<WW2TankStandOffAI>();
            Transform body = ai != null ? ai.DrivenBodyAnchor : null;
            if (root == body) return;
            Vector3 hull = body != null ? body.position : transform.position;
            // 144 is a squared distance, so the weapon must be within 12 units of the hull: 10
            // units gives 100 and passes, 13 units gives 169 and is skipped.
            if ((root.position - hull).sqrMagnitude > 144f) return;
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                if (!SafeNativeWeaponCollider(col, root)) continue;
                MakeNonBlocking(col, slot + " weapon instance", root);
            }
        }

        private void ApplyPassThrough()
        {
            // The next scan is scheduled before the StuG early return, so that tank is also
            // checked only every 1.5 seconds.
            nextScan = Time.time + 1.5f;
            // The StuG's gun is intentionally left solid.
            if (Kind == WW2TankKind.StuGIII) return;
            foreach (WeaponHandler h in GetComponentsInChildren<WeaponHandler>(true))
            {
                if (h == null) continue;
                GhostLiveWeaponTree(h.rightWeapon, "right");
                GhostLiveWeaponTree(h.leftWeapon, "left");
            }
            // One collider array serves both name passes. A collider changed in the first pass is
            // skipped in the second by the guards in MakeNonBlocking.
            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            foreach (Collider col in colliders)
            {
                if (col == null || !SafeNativeWeaponCollider(col, null) || !HasBarrelName(col.transform, transform)) continue;
                MakeNonBlocking(col, "barrel/muzzle bone", null);
            }
            foreach (Collider col in colliders)
            {
                if (col == null || !SafeNativeWeaponCollider(col, null) || !HasSeparateGunPartName(col.transform, transform)) continue;
                MakeNonBlocking(col, "separate gun/cannon child", null);
            }
            // Logs only when the count has changed and is nonzero.
            if (changed.Count != lastReportedCount && changed.Count > 0)
            {
                lastReportedCount = changed.Count;
                Debug.Log("[MelsavelBarrel0933] " + Kind + ": " + changed.Count + " native weapon collider(s) non-blocking. Last=" + lastDisabled + " via " + lastSource + "; driving hull, tracks and turret body remain solid.");
            }
            else if (changed.Count == 0 && !reportedNoCollider && Time.time > 4f)
            {
                reportedNoCollider = true;
                Debug.LogWarning("[MelsavelBarrel0933] " + Kind + ": NO native gun collider identified. F9/F10 will show physical contacts so we can identify the specific blocker.");
            }
        }
        private void OnDestroy()
        {
            // isTrigger is restored before enabled. Destroyed colliders compare equal to null and
            // are skipped, and exceptions are swallowed so that one failure does not stop the
            // others from being restored.
            foreach (KeyValuePair<Collider, OriginalColliderState> kv in changed)
            {
                Collider col = kv.Key; if (col == null) continue;
                try { col.isTrigger = kv.Value.IsTrigger; col.enabled = kv.Value.Enabled; } catch (Exception) { }
            }
            changed.Clear();
        }
    }
}
