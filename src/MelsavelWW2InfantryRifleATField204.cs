/*
 * Identifies living soldiers who carry the infantry anti-tank weapon, and keeps a mounted rifle
 * model lined up with its grip and muzzle. Bind records the grip, muzzle and donor transforms and
 * stores an up vector in that frame's local space. LateUpdate then reapplies the pose every frame,
 * after animation has moved those transforms.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public sealed class MelsavelInfantryATWeapon204 : MonoBehaviour
    {
        internal static bool CarriedBy(Unit soldier)
        {
            return soldier != null && soldier.data != null && !soldier.data.Dead &&
                soldier.GetComponentInChildren<MelsavelInfantryATWeapon204>(true) != null;
        }

        /// <summary>
        /// Falls back to checking every WeaponItem, inactive ones included, so a weapon without the
        /// marker component still counts when its entity name matches exactly.
        /// </summary>
        internal static bool EquippedForSelection400(Unit soldier)
        {
            if (CarriedBy(soldier)) return true;
            if (soldier == null || soldier.data == null || soldier.data.Dead) return false;
            foreach (WeaponItem weapon in soldier.GetComponentsInChildren<WeaponItem>(true))
            {
                if (weapon != null && weapon.Entity != null &&
                    string.Equals(weapon.Entity.Name, "Melsavel Anti-Tank Weapon", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }

    public sealed class MelsavelATRifleMount052 : MonoBehaviour
    {
        /// <summary>
        /// Stock point in the mount's local space; ApplyPose shifts the mount so that this point
        /// lands on the grip.
        /// </summary>
        static readonly Vector3 StockGrip = new Vector3(0f, 0.006f, -0.406f);
        [SerializeField] Transform grip;
        [SerializeField] Transform muzzle;
        [SerializeField] Transform weapon;
        [SerializeField] Vector3 localUp;

        internal void Bind(Transform holdingPoint, Transform muzzlePoint, Transform donor)
        {
            grip = holdingPoint;
            muzzle = muzzlePoint;
            weapon = donor;
            Transform frame = muzzle != null ? muzzle : donor;
            Vector3 bore = BarrelDirection(frame);
            Vector3 up = Vector3.ProjectOnPlane(frame.up, bore);
            // When the frame's up axis is nearly parallel to the bore, the projection collapses,
            // so a perpendicular built from the frame's right axis is used instead.
            if (up.sqrMagnitude < 0.0001f)
                up = Vector3.Cross(bore, frame.right);
            localUp = frame.InverseTransformDirection(up.normalized);
            ApplyPose();
        }

        Vector3 BarrelDirection(Transform frame)
        {
            Vector3 bore = muzzle != null
                ? muzzle.position - grip.position
                : frame.forward;
            // A grip and muzzle at the same spot give a near-zero vector with no usable direction,
            // so the frame's forward is used.
            return bore.sqrMagnitude > 0.000001f ? bore.normalized : frame.forward;
        }

        void LateUpdate() { ApplyPose(); }

        void ApplyPose()
        {
            if (weapon == null || grip == null) return;
            Transform frame = muzzle != null ? muzzle : weapon;
            Vector3 bore = BarrelDirection(frame);
            Vector3 up = frame.TransformDirection(localUp);
            // Rotation is skipped when bore and up are parallel, because LookRotation has no
            // defined roll then; the position is still corrected.
            if (Vector3.Cross(bore, up).sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(bore, up);
            }
            transform.position += grip.position - transform.TransformPoint(StockGrip);
        }
    }
}
