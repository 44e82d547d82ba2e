/*
 * Picks enemy targets for a self-propelled gun and decides whether the shell path to each one is
 * open. FindEnemyUnit walks the shared unit roster and sorts live enemies into armoured and soft
 * classes using the IsTank name list. For each enemy it aims at StuGFireAimPoint and tests the
 * path with ClearMuzzleLane. ClearMuzzleLane casts a ray and checks the hits nearest first,
 * passing through the shooter's own parts, vetted proxy colliders and matching enemies, and it
 * fails on the first other collider. HalftrackShellHealth311 and UsesNormalGameShell311 let
 * shell-damage code treat one named halftrack like armour.
 */
using System;
using Landfall.TABS;
using Sirenix.Serialization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace VallaTec
{
    internal static class MelsavelStuGTargeting
    {
        /// <summary>
        /// True only for an exact, case-sensitive match of the blueprint entity name; a null unit,
        /// blueprint or entity gives false.
        /// </summary>
        internal static bool IsHalftrack311(Unit candidate) => candidate != null && candidate.unitBlueprint != null && candidate.unitBlueprint.Entity != null &&
            candidate.unitBlueprint.Entity.Name == "Melsavel Sd.Kfz. 251/1 Ausf. D (v93.12.99)";
        internal static bool UsesNormalGameShell311(Unit candidate) => IsTank(candidate) || IsHalftrack311(candidate) || MelsavelTankArmorHooks.IsNewATGunTarget0931290(candidate);
        internal static float HalftrackShellHealth311(Unit victim, float baseline)
        {
            if (!IsHalftrack311(victim) || victim.data == null) return baseline;
            // Every other unit gets the baseline unchanged. For the halftrack the hit is raised to
            // at least 1000 and at least the unit's max health, so a baseline of 200 with
            // maxHealth 800 gives 1000.
            float damage = Mathf.Max(baseline, Mathf.Max(1000f, victim.data.maxHealth));
            Debug.Log("[MelsavelHalftrackShell-v311] normal game shell contact; HP=" + victim.data.health.ToString("F1") + " damage=" + damage.ToString("F1"));
            return damage;
        }

        internal static bool IsTank(Unit candidate)
        {
            if (candidate == null || candidate.unitBlueprint == null || candidate.unitBlueprint.Entity == null) return false;
            // The entity name passes through OriginalLabel first, so any label that function maps
            // to a listed name also counts as armour; any other name is a soft target.
            switch (MelsavelTestTankCatalog382.OriginalLabel(candidate.unitBlueprint.Entity.Name))
            {
                case "Panzer II Ausf. F (v93.12.42)":
                case "T-34 (1940) L-11 (v93.12.153)":
                case "BT-7 Light Tank (v93.12.140)":
                case "KV-2 Heavy Tank (v93.12.187)":
                case "M4 Sherman 76mm (v93.12.163)":
                case "Sherman Firefly (v93.12.165)":
                case "KV-1 (ZiS-5) Heavy Tank (v93.12.142)":
                case "test tank":
                case "Panzer III Ausf. L (v93.12.42)":
                case "Panzer 38(t) Ausf. E (v93.12.46)":
                case "Char B1 bis (v93.12.46)":
                case "Matilda II A12 (v93.12.46)":
                case "Panzer IV (v0.3.9)":
                case "M4 Sherman (v0.3.9)":
                case "T-34 (v0.3.9)":
                case "IS-2 (v0.3.9)":
                case "Panther Ausf. G (v0.5.6)":
                case "Tiger II (v93.12.40)":
                case "Tiger I (v0.6.1)":
                case "SU-85 (v333)":
                case "StuG III Ausf. G (v0.6.7)":
                case "Tank":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null when the owner is missing or dead, or when no enemy qualifies. The order is
        /// strict: the nearest armoured target with a clear lane, then the nearest armoured target
        /// at all, then the nearest clear soft target, then the nearest soft one. A blocked tank
        /// therefore still outranks an exposed infantry unit.
        /// </summary>
        internal static Unit FindEnemyUnit(Unit owner, Vector3 origin, float range, bool movementTarget = false)
        {
            if (owner == null || owner.data == null || owner.data.Dead) return null;
            Unit armoured = null, soft = null, clearArmoured = null, clearSoft = null;
            // Squared distances start at range squared, so only targets strictly closer than that
            // are stored; ties keep the first unit the roster yields.
            float sa = range * range, ss = range * range, sca = range * range, scs = range * range;
            foreach (Unit target in MelsavelUnitRoster.All())
            {
                if (target == null || target == owner || target.Team == owner.Team || target.data == null || target.data.Dead || MelsavelGroundTargeting.IsAircraft(target)) continue;
                Transform aim = MelsavelGroundTargeting.AimTransform(target); if (aim == null) continue;
                // Targets more than 17 units above the origin are always skipped; targets more
                // than 17 units below are skipped only when this is not a movement target.
                Vector3 delta = aim.position - origin; if (delta.y > 17f || (!movementTarget && Mathf.Abs(delta.y) > 17f)) continue;
                float d = delta.sqrMagnitude; if (d > range * range) continue;
                bool tank = IsTank(target) || MelsavelTankArmorHooks.IsNewATGunTarget0931290(target);
                if (tank && d < sa) { sa = d; armoured = target; } else if (!tank && d < ss) { ss = d; soft = target; }
                // The lane starts 1.5 units above the origin and is tested for every in-range
                // target, not only the current best.
                Vector3 start = origin + Vector3.up * 1.5f; Vector3 direction = StuGFireAimPoint(target) - start;
                bool clear = direction.sqrMagnitude > .1f && ClearMuzzleLane(owner, target, start, direction.normalized, direction.magnitude);
                if (clear && tank && d < sca) { sca = d; clearArmoured = target; } else if (clear && !tank && d < scs) { scs = d; clearSoft = target; }
            }
            return clearArmoured != null ? clearArmoured : armoured != null ? armoured : clearSoft != null ? clearSoft : soft;
        }
        internal static Transform FindEnemy(Unit owner, Vector3 origin, float range, bool movementTarget = false) => MelsavelGroundTargeting.AimTransform(FindEnemyUnit(owner, origin, range, movementTarget));
        internal static Vector3 StuGFireAimPoint(Unit target)
        {
            // With no aim transform it falls back to the unit's root position, or to the world
            // origin for a null target.
            Transform aim = MelsavelGroundTargeting.AimTransform(target); if (aim == null) return target != null ? target.transform.position : Vector3.zero;
            // Tanks use the visual's hittable point when one is reported, and the raw aim position
            // otherwise. Other units get the aim point lifted to at least 1.05 above their root,
            // so a root y of 0 and an aim y of 0.6 gives 1.05.
            Vector3 p = aim.position; if (target != null && IsTank(target)) { WW2TankVisual v = target.GetComponent<WW2TankVisual>(); if (v != null && v.TryGetHittableAim195(out Vector3 hittable)) return hittable; } else if (target != null) p.y = Mathf.Max(p.y, target.transform.position.y + 1.05f); return p;
        }
        internal static bool IsVerifiedEnemyInfantrySphere0931212(Collider collider, Unit shooter, Unit intended)
        {
            if (shooter == null || intended == null || IsTank(intended)) return false;
            SphereCollider s = collider as SphereCollider;
            // The collider must be an enabled, non-trigger, root-level sphere named "Sphere" on
            // the Block layer with no rigidbody attached.
            if (s == null || !s.enabled || s.isTrigger || s.attachedRigidbody != null || s.transform.parent != null || s.gameObject.layer != LayerMask.NameToLayer("Block") || s.name != "Sphere") return false;
            Bounds b = s.bounds; float d = (b.size.x + b.size.y + b.size.z) / 3f;
            // The mean bounds size must lie between 4.5 and 7.6, with each axis within 8% of it; a
            // mean of 6 allows each axis from 5.52 to 6.48.
            if (d < 4.5f || d > 7.6f || Mathf.Abs(b.size.x - d) > d * .08f || Mathf.Abs(b.size.y - d) > d * .08f || Mathf.Abs(b.size.z - d) > d * .08f) return false;
            bool owner = false;
            foreach (Unit other in MelsavelUnitRoster.All())
            {
                if (other == null || other.data == null || other.data.Dead) continue;
                Transform aim = MelsavelGroundTargeting.AimTransform(other); Vector3 position = other.transform.position; Vector3 aimPosition = aim != null ? aim.position : position;
                // Each unit is measured from whichever of its root or aim position is closer to
                // the sphere's center, horizontally and vertically separately.
                float horizontal = Mathf.Min(new Vector2(position.x - b.center.x, position.z - b.center.z).magnitude, new Vector2(aimPosition.x - b.center.x, aimPosition.z - b.center.z).magnitude);
                float vertical = Mathf.Min(Mathf.Abs(position.y - b.center.y), Mathf.Abs(aimPosition.y - b.center.y));
                if (horizontal > .92f || vertical > 2.6f) continue;
                // One nearby shooter, ally, tank or aircraft rejects the sphere outright.
                if (other == shooter || other.Team == shooter.Team || IsTank(other) || MelsavelGroundTargeting.IsAircraft(other)) return false;
                owner = true;
            }
            // True only when at least one unit sat inside the sphere's footprint and every such
            // unit was enemy infantry.
            return owner;
        }

        /// <summary>
        /// Same test for callers that do not need the blocker description.
        /// </summary>
        internal static bool ClearMuzzleLane(Unit shooter, Unit intended, Vector3 start, Vector3 direction, float distance) { return ClearMuzzleLane(shooter, intended, start, direction, distance, out string ignored); }
        /// <summary>
        /// True when the first thing the shell meets is the intended target, a live enemy of the
        /// same armoured or soft class, or the tank's visible armour. blockerNote always carries a
        /// short reason.
        /// </summary>
        internal static bool ClearMuzzleLane(Unit shooter, Unit intended, Vector3 start, Vector3 direction, float distance, out string blockerNote)
        {
            blockerNote = "";
            if (shooter == null || intended == null || distance <= 0f) { blockerNote = "invalid shot"; return false; }
            // The mask ~4 leaves out Unity's Ignore Raycast layer (layer 2), and trigger colliders
            // are skipped.
            RaycastHit[] hits = Physics.RaycastAll(start, direction, distance, ~4, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first; the loop
            // depends on this to act on the first real obstruction.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            float visibleDistance = distance + 1f; bool visible = false;
            if (IsTank(intended))
            {
                WW2TankVisual visual = intended.GetComponent<WW2TankVisual>(); string note;
                // For tanks, the visual's own shell test sets visibleDistance, where the shot
                // meets the visible hull or turret; the extra 0.2 lets a surface right at the end
                // still count.
                visible = visual != null && visual.TryVisualShellHit195(start, direction, distance + .2f, out visibleDistance, out note);
            }
            int verified = 0; Melsavel251Transport0931298 transport0931298 = IsTank(intended) ? shooter.GetComponent<Melsavel251Transport0931298>() : null;
            foreach (RaycastHit hit in hits)
            {
                // Once the walk passes the visible armour by more than 0.02, nothing earlier has
                // blocked the shot, so it is clear.
                if (visible && hit.distance > visibleDistance + .02f) { blockerNote = "clear to visible armor"; return true; }
                Collider collider = hit.collider;
                if (collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(collider)) continue;
                Unit owner = collider.GetComponentInParent<Unit>();
                // The shooter's own colliders, found through a Unit parent or the transform
                // hierarchy, never block.
                if (owner == shooter || collider.transform.IsChildOf(shooter.transform)) continue;
                // Vetted infantry spheres are counted and passed through. For tank targets only,
                // so are ownerless colliders that the shooter's transport accepts as visibility
                // proxies.
                if (IsVerifiedEnemyInfantrySphere0931212(collider, shooter, intended) || (owner == null && transport0931298 != null && transport0931298.TestVisibilityProxy409(collider))) { verified++; continue; }
                // Hitting any live enemy of the same class counts as clear, not only hitting the
                // intended target.
                if (owner == intended || (owner != null && owner != shooter && owner.Team != shooter.Team && owner.data != null && !owner.data.Dead && !MelsavelGroundTargeting.IsAircraft(owner) && IsTank(owner) == IsTank(intended))) { blockerNote = verified > 0 ? "enemy Sphere proxy + enemy Unit" : "enemy Unit"; return true; }
                // Anything else blocks, including scenery, friendly units and units of the other
                // class. The note records its name and distance, plus either its unit or the
                // collider id, layer and size.
                blockerNote = collider.name + " at " + hit.distance.ToString("F1") + (owner != null ? " (Unit: " + owner.name + ")" : " (scene collider id=" + collider.GetInstanceID().ToString() + " layer=" + collider.gameObject.layer.ToString() + " bounds=" + collider.bounds.size.ToString("F1") + ")"); return false;
            }
            // A tank with a visual whose shell test missed is refused even when no collider stood
            // in the way.
            if (IsTank(intended) && intended.GetComponent<WW2TankVisual>() != null && !visible) { blockerNote = "visible tank hull/turret not in shot lane"; return false; }
            blockerNote = verified > 0 ? "CLEAR: " + verified.ToString() + " verified enemy Sphere proxy" : "CLEAR: visible target or unobstructed unit";
            return true;
        }
    }
}
