/*
 * Supplies the aim point and a line-of-fire exception that the emplacement gun relies on. Target
 * picks a height offset by unit kind, checked in this order: Melsavel251Transport0931298 carrier,
 * tank, unit with a main rig, then the bare root. TargetProxy recognises a sphere collider named
 * "Sphere" near that point.
 */
using UnityEngine;
using Landfall.TABS;

namespace VallaTec {
    internal static class MelsavelEmplacementAim140 {
        internal static Vector3 Target(Unit target) {
            if (target == null) return Vector3.zero;
            if (target.GetComponent<Melsavel251Transport0931298>() != null) return target.transform.position + Vector3.up * 1.58f;
            if (MelsavelStuGTargeting.IsTank(target)) {
                Transform body = MelsavelGroundTargeting.AimTransform(target);
                return (body != null ? body.position : target.transform.position) + Vector3.up * 1.34f;
            }
            if (target.data != null && target.data.mainRig != null) return target.data.mainRig.position + Vector3.up * 0.36f;
            return target.transform.position + Vector3.up * 0.94f;
        }

        internal static bool TargetProxy(Collider collider, Unit target, Vector3 aim) {
            // 6.25 is 2.5 squared, so the sphere's centre must lie within 2.5 units of the aim
            // point.
            return collider != null && target != null && collider is SphereCollider && collider.name == "Sphere" && (collider.bounds.center - aim).sqrMagnitude < 6.25f;
        }
    }
}
