/*
 * Picks targets for this tank visual's guns and fires them: a Panzer II coaxial gun and 20 mm
 * autocannon, a Char B1 bis fixed hull 75 mm, and a general main gun for the remaining kinds. Each
 * Fire method runs a chain of early-return gates: battle phase, living owner, a living enemy
 * ground target, range, a yaw cone measured from the turret (or hull) forward, a clear muzzle lane
 * and an unblocked barrel. Only when every gate passes does a Launch helper spawn the projectile,
 * apply recoil and push a Time.time cooldown that the next call checks. HasGunSolution245 stores
 * upperAimTarget246, which GunAim246 reads later, so the solution check must run before the main
 * gun fires for upper aiming to apply.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Sirenix.Serialization;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;

namespace VallaTec
{
    public partial class WW2TankVisual : MonoBehaviour
    {
        /// <summary>
        /// Works in three passes. First it takes the closest enemy ground unit within 7 m, even if
        /// the AI has chosen someone else. Failing that it uses the stand-off AI's selected target
        /// if that is within 48 m. Otherwise it asks for the nearest ground enemy within 48 m. For
        /// example, an enemy 6 m away (36 squared) beats a selected target at 30 m.
        /// </summary>
        private Unit PickPanzerIITarget0931248(Unit owner, Vector3 origin)
        {
            if (owner == null || owner.data == null || owner.data.Dead) return null;
            Unit best = null;
            // Compared with squared distances, so 49 means a 7 m radius.
            float bestDist = 49f;
            foreach (var t in MelsavelUnitRoster.All())
            {
                if (t == null || t == owner || t.Team == owner.Team || t.data == null || t.data.Dead ||
                    MelsavelGroundTargeting.IsAircraft(t)) continue;
                Transform aim = MelsavelGroundTargeting.AimTransform(t);
                if (aim == null) continue;
                float d = (aim.position - origin).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = t; }
            }
            if (best != null) return best;

            var ai = owner.GetComponent<WW2TankStandOffAI>();
            var selected = ai != null ? ai.SelectedGroundTarget0931218 : null;
            if (selected != null && selected.data != null && !selected.data.Dead && selected.Team != owner.Team &&
                !MelsavelGroundTargeting.IsAircraft(selected))
            {
                Transform aim = MelsavelGroundTargeting.AimTransform(selected);
                // 48 * 48 = 2304, compared against the squared distance to the aim transform.
                if (aim != null && (aim.position - origin).sqrMagnitude <= 48f * 48f) return selected;
            }
            return MelsavelGroundTargeting.NearestGroundEnemy(owner, origin, 48f);
        }

        /// <summary>
        /// Panzer II only: fires the coaxial gun at the nearest non-tank ground
        /// enemy inside its forward cone, emptying a 100-round magazine before
        /// a ten-second reload.
        /// </summary>
        private void FirePanzerIICoax0931248()
        {
            // The coax has its own cooldown field, separate from the 20 mm, so both weapons can
            // fire in the same frame.
            if (Kind != WW2TankKind.PanzerII || panzerIICoaxMuzzle0931248 == null || turret == null ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || Time.time < panzerIICoaxNextShot0931248) return;
            var owner = sourceUnit as Unit;
            if (owner == null || owner.data == null || owner.data.Dead) return;
            Vector3 origin = panzerIICoaxMuzzle0931248.position;
            // Rescans at most every 0.22 s, or sooner if the cached target is gone or dead.
            // Between scans the cached target is reused without rechecking the cone.
            if (Time.time >= panzerIICoaxScanAt0931248 || panzerIICoaxTarget0931248 == null ||
                panzerIICoaxTarget0931248.data == null || panzerIICoaxTarget0931248.data.Dead)
            {
                panzerIICoaxScanAt0931248 = Time.time + 0.22f;
                panzerIICoaxTarget0931248 = null;
                // 1600 squared equals 40 m. The limit shrinks as closer candidates are found, so
                // the loop ends holding the nearest one that passes the cone check.
                float bestDistance = 40f * 40f;
                foreach (var candidate in MelsavelUnitRoster.All())
                {
                    if (candidate == null || candidate == owner || candidate.Team == owner.Team ||
                        candidate.data == null || candidate.data.Dead ||
                        MelsavelGroundTargeting.IsAircraft(candidate) || MelsavelStuGTargeting.IsTank(candidate)) continue;
                    Transform aim = MelsavelGroundTargeting.AimTransform(candidate);
                    if (aim == null) continue;
                    Vector3 d = aim.position - origin;
                    float distance = d.sqrMagnitude;
                    // Rejects candidates that are farther than the current best, and those closer
                    // than 0.1 m, whose direction would be degenerate.
                    if (distance >= bestDistance || distance < 0.01f) continue;
                    // The coax does not traverse on its own: the target must already be inside its arc.
                    Vector3 planar = Vector3.ProjectOnPlane(d, model.transform.up);
                    // distance is squared here, so 16 means 4 m. For example, a target 3 m away (9
                    // squared) gets the 22° cone, while one 10 m away gets 12°.
                    if (planar.sqrMagnitude < 0.02f ||
                        Vector3.Angle(turret.forward, planar.normalized) >
                        (distance < 16f ? 22f : 12f)) continue;
                    bestDistance = distance;
                    panzerIICoaxTarget0931248 = candidate;
                }
            }
            Unit target = panzerIICoaxTarget0931248;
            // Checks the target again because the scan may have found nothing, or the cached
            // target may have changed since the last scan.
            if (target == null || target.data == null || target.data.Dead || target.Team == owner.Team ||
                MelsavelStuGTargeting.IsTank(target)) return;

            Vector3 point = MelsavelStuGTargeting.StuGFireAimPoint(target);
            // The origin is recomputed for the actual aim point, so range and angle are measured
            // again from this position instead of reusing the scan values.
            origin = ResolveMainGunOrigin0931259(panzerIICoaxMuzzle0931248, point);
            Vector3 offset = point - origin;
            float rangeMeters = offset.magnitude;
            if (rangeMeters < 0.01f || rangeMeters > 40f) return;
            Vector3 aimPlanar = Vector3.ProjectOnPlane(offset, model.transform.up);
            if (aimPlanar.sqrMagnitude < 0.02f ||
                Vector3.Angle(turret.forward, aimPlanar.normalized) >
                (rangeMeters < 4f ? 22f : 12f))
                {
                    return;
                }
            if (!MelsavelStuGTargeting.ClearMuzzleLane(owner, target, origin, offset.normalized, rangeMeters)) return;
            // The barrel test runs from the turret pivot to the coax muzzle, so a barrel clipping
            // into geometry suppresses the shot.
            if (TestVisualBarrelBlocked405(turret.position, panzerIICoaxMuzzle0931248.position)) return;
            LaunchCoax424(owner, target, origin, offset.normalized);
        }

        /// <summary>
        /// Adds a jitter of at most 0.006 to the unit direction, about 0.34°. When the round count
        /// reaches zero, the magazine refills and the next-shot time becomes the reload delay,
        /// replacing the normal spacing.
        /// </summary>
        private void LaunchCoax424(Unit owner, Unit selected, Vector3 muzzle, Vector3 direction)
        {
            MelsavelPanzerII20mmBullet.Fire(owner, selected, muzzle, (direction + UnityEngine.Random.insideUnitSphere * 0.006f).normalized, true);
            panzerIICoaxRounds0931248 -= 1;
            panzerIICoaxNextShot0931248 = Time.time + PanzerIICoaxSpacing0931248;
            if (panzerIICoaxRounds0931248 <= 0)
            {
                panzerIICoaxRounds0931248 = PanzerIICoaxMagazine0931248;
                panzerIICoaxNextShot0931248 = Time.time + PanzerIICoaxReload0931248;
            }
        }


        /// <summary>
        /// Panzer II only: fires ten 20 mm rounds 0.2 s apart at the selected
        /// ground target, then pauses for five seconds.
        /// </summary>
        private void FirePanzerII20mm0931245()
        {
            // Cooldown covers both the gap between shots in a burst and the pause after a burst,
            // since Launch20mm424 writes both into the same field.
            if (Kind != WW2TankKind.PanzerII || panzerIIMuzzle0931245 == null || turret == null ||
                Time.time < panzerIINextShot0931245 ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return;
            var owner = sourceUnit as Unit;
            if (owner == null || owner.data == null || owner.data.Dead) return;
            var selected = panzerIISelected0931248;
            if (selected == null || selected.data == null || selected.data.Dead ||
                selected.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(selected)) return;
            Vector3 origin = panzerIIMuzzle0931245.position;
            Vector3 point = MelsavelStuGTargeting.StuGFireAimPoint(selected);
            // Measured from the turret position to the aim point before the origin is resolved.
            // The aim cone below depends on this distance, not on d.
            float targetDistance = Vector3.Distance(turret.position, point);
            origin = ResolveMainGunOrigin0931259(panzerIIMuzzle0931245, point);
            Vector3 d = point - origin;
            // The minimum 0.005 is squared, about 0.07 m. The 48 m maximum is taken from the
            // resolved origin.
            if (d.sqrMagnitude < 0.005f || d.magnitude > 48f) return;

            Vector3 planarShot = Vector3.ProjectOnPlane(d, model.transform.up);
            // For example, a target 5 m away gets 15°, one 2 m away gets 25°, and one 20 m away
            // must be within 6.5°.
            float aimCone = targetDistance < 3.4f ? 25f : targetDistance < 7f ? 15f : 6.5f;
            if (planarShot.sqrMagnitude < 0.002f ||
                Vector3.Angle(turret.forward, planarShot.normalized) > aimCone) return;
            if (!MelsavelStuGTargeting.ClearMuzzleLane(owner, selected, origin, d.normalized, d.magnitude)) return;
            // The lane check above uses the unscattered direction d. The shell flies along the
            // scattered direction from CannonDirection245, plus a jitter of up to 0.004.
            Vector3 shotDirection = (CannonDirection245(d) + UnityEngine.Random.insideUnitSphere * 0.004f).normalized;
            if (TestVisualBarrelBlocked405(turret.position, panzerIIMuzzle0931245.position)) return;
            Launch20mm424(owner, selected, origin, shotDirection);
        }

        /// <summary>
        /// Counts shots in the current burst. When the count reaches the burst size, it resets to
        /// zero and the longer pause replaces the per-shot spacing.
        /// </summary>
        private void Launch20mm424(Unit owner, Unit selected, Vector3 muzzle, Vector3 shotDirection)
        {
            MelsavelPanzerII20mmBullet.Fire(owner, selected, muzzle, shotDirection, false);
            RecoilMainGun321();
            panzerIIBurstShots0931245 += 1;
            panzerIINextShot0931245 = Time.time + PanzerIIShotSpacing0931245;
            if (panzerIIBurstShots0931245 >= PanzerIIBurstSize0931245)
            {
                panzerIIBurstShots0931245 = 0;
                panzerIINextShot0931245 = Time.time + PanzerIIReloadPause0931245;
            }
        }

        /// <summary>
        /// Char B1 bis only: the fixed hull 75 mm fires at the selected ground
        /// target, or else the nearest ground enemy, once it lies inside the
        /// hull's narrow forward cone.
        /// </summary>
        private void FireCharB1Hull75mm0931250()
        {
            // model is required because the fixed gun aims with the hull axes instead of a turret.
            if (Kind != WW2TankKind.CharB1Bis || model == null || charB1Hull75Muzzle0931250 == null ||
                Time.time < charB1NextHull75Shot0931250 ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return;
            var owner = sourceUnit as Unit;
            if (owner == null || owner.data == null || owner.data.Dead) return;
            var ai = owner.GetComponent<WW2TankStandOffAI>();
            var target = ai != null ? ai.SelectedGroundTarget0931218 : null;
            // Falls back to the nearest ground enemy within 52 m when the AI's selection is
            // missing, dead, friendly or an aircraft.
            if (target == null || target.data == null || target.data.Dead ||
                target.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(target))
                target = MelsavelGroundTargeting.NearestGroundEnemy(owner, charB1Hull75Muzzle0931250.position,
                    52f);
            // The fallback can return null or an invalid unit, so the same checks repeat before
            // aiming.
            if (target == null || target.data == null || target.data.Dead ||
                target.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(target)) return;

            Vector3 origin = charB1Hull75Muzzle0931250.position;
            Vector3 point = MelsavelStuGTargeting.StuGFireAimPoint(target);
            Vector3 offset = point - origin;
            float range = offset.magnitude;
            if (range < 0.25f || range > 52f) return;
            Vector3 planarToTarget = Vector3.ProjectOnPlane(offset, model.transform.up);
            Vector3 hullForward = Vector3.ProjectOnPlane(model.transform.forward, model.transform.up);
            // The gun does not traverse, so the whole hull must point within 12° of the target in
            // the hull plane. The second angle caps elevation or depression at 19° from that
            // plane.
            float traverse = Vector3.Angle(hullForward.normalized, planarToTarget.normalized);
            if (planarToTarget.sqrMagnitude < 0.01f || hullForward.sqrMagnitude < 0.01f ||
                traverse > 12f || Vector3.Angle(offset, planarToTarget) > 19f) return;
            Vector3 direction = offset / range;
            if (!MelsavelStuGTargeting.ClearMuzzleLane(owner, target, origin, direction, range)) return;
            // Projects the muzzle onto the model's local z = 0 plane. This gives a base point on
            // the barrel line, so the blocked-barrel test spans the barrel from the hull to the
            // muzzle.
            Vector3 localBase = model.transform.InverseTransformPoint(origin);
            localBase.z = 0f;
            if (TestVisualBarrelBlocked405(model.transform.TransformPoint(localBase), origin)) return;

            // The lane was cleared with the unscattered direction. The shell uses the scattered
            // one from CannonDirection245.
            MelsavelCharB1HullShell0931250.Fire(owner, target, origin, CannonDirection245(offset), CharB1Hull75Damage0931250);
            hullSlide321.Fire(0.21f, 0.29f);
            charB1NextHull75Shot0931250 = Time.time + CharB1Hull75Reload0931250;
        }

        /// <summary>
        /// Throttled to one log every 4 s per instance, and only during battle. Every reason shares
        /// the one timer, so in each window only the first reason to arrive is printed.
        /// </summary>
        private void TraceTigerIIFire162(string reason, Unit target)
        {
            if (Time.time < nextTigerIIFireTrace162 ||
                MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return;
            nextTigerIIFireTrace162 = Time.time + 4f;
            // Owner ID is appended only when sharedTestModel380 is set and a source unit exists.
            Debug.Log("[MelsavelGun246] " + Kind + "#" + GetInstanceID() + " shot=" + reason +
                " target=" + (target != null ? target.GetInstanceID().ToString() : "none") +
                " muzzle=" + (Muzzle424 != null ? Muzzle424.position.ToString("F1") : "MISSING") +
                (sharedTestModel380 && sourceUnit != null ? " owner=" + sourceUnit.GetInstanceID() : ""));
        }

        /// <summary>
        /// Main-gun reload per tank model; KV-2 keeps a very long reload.
        /// </summary>
        private float VisualMainGunReload0931253()
        {
            // Kinds not listed, including PanzerII and StuGIII, get the 5.5 s default.
            // FireVisualMainGun0931253 returns before firing for those two.
            switch (Kind)
            {
                case WW2TankKind.PanzerIII: return 4.9f;
                case WW2TankKind.BT7: return 4.5f;
                case WW2TankKind.KV1: return 6.5f;
                case WW2TankKind.KV2: return 20f;
                case WW2TankKind.Panzer38t: return 4.6f;
                case WW2TankKind.CharB1Bis: return 5.8f;
                case WW2TankKind.MatildaII: return 5.0f;
                case WW2TankKind.T34: return 6.0f;
                case WW2TankKind.T34L11: return 5.5f;
                case WW2TankKind.Sherman76: return 5.5f;
                case WW2TankKind.Firefly: return 6.5f;
                case WW2TankKind.IS2: return 14.5f;
                case WW2TankKind.Panther: return 6.8f;
                case WW2TankKind.TigerII: return 9f;
                case WW2TankKind.TigerI: return 8f;
                default: return 5.5f;
            }
        }

        /// <summary>
        /// Returns a unit direction scattered by range. Unpossessed shots at 20 m or less go
        /// straight. Beyond 20 m the scatter radius grows with the square of the excess: at 40 m,
        /// 0.0010288 * 400 ≈ 0.41. For Tiger I, Panther, IS-2 and Tiger II that becomes 0.37.
        /// </summary>
        private Vector3 CannonDirection245(Vector3 shot)
        {
            float range = shot.magnitude;
            Vector3 forward = shot.normalized;
            bool possessed = MelsavelPossession424.Owns(sourceUnit as Unit);
            float arcade = possessed ? MelsavelPossession424.Active.ArcadeMotion429 : 0f;
            // A possessed shooter has a 0.4 * (1 - arcade) chance of a perfect shot. For example,
            // arcade 0.5 gives a 20% chance.
            if (possessed && UnityEngine.Random.value < 0.4f * (1f - arcade)) return forward;
            if (range <= 20f) { if (!possessed || arcade <= 0.01f) return forward; }

            float radius = 0.0010288f * (range - 20f) * (range - 20f);
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // Falls back to the world right axis when forward is nearly vertical and the cross
            // product with up vanishes.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(Vector3.right, forward);
            side.Normalize();
            Vector3 up = Vector3.Cross(forward, side);
            if (Kind == WW2TankKind.TigerI || Kind == WW2TankKind.Panther ||
                Kind == WW2TankKind.IS2 || Kind == WW2TankKind.TigerII) radius *= 0.9f;
            // For a possessed shooter with arcade 0.5 at 40 m: 0.41 * 1.5 + 40 * 0.012 * 0.5 ≈
            // 0.86.
            if (possessed) radius = radius * (1f + arcade) + range * 0.012f * arcade;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelAccuracy245] range=" + range.ToString("F1") +
                    " radius=" + radius.ToString("F2") + " offset=" + offset.ToString("F2"));
            // The offset is added to the unnormalized shot, so the radius is a sideways miss in
            // metres at the target. A 0.41 m offset at 40 m deviates the shot about 0.59°.
            return (shot + side * offset.x + up * offset.y).normalized;
        }

        private void FireVisualMainGun0931253()
        {
            // This method does not fire Panzer II or StuG III.
            if (Kind == WW2TankKind.PanzerII || Kind == WW2TankKind.StuGIII) return;
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || model == null) return;
            if (visualCannonMuzzle0931253 == null || turret == null)
            {
                TraceTigerIIFire162("NO VISIBLE MUZZLE/TURRET", null);
                return;
            }
            if (Time.time < visualCannonNextShot0931253)
            {
                // Checks the trace window first so the reload string is built only when it would
                // actually be logged.
                if (Time.time >= nextTigerIIFireTrace162)
                    TraceTigerIIFire162("RELOADING " + (visualCannonNextShot0931253 - Time.time).ToString("F1") + "s",
                        visualCannonTarget0931253);
                return;
            }
            var owner = sourceUnit as Unit;
            var target = visualCannonTarget0931253;
            if (owner == null || owner.data == null || owner.data.Dead ||
                target == null || target.data == null || target.data.Dead ||
                target.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(target))
            {
                TraceTigerIIFire162("NO VALID GROUND TARGET", target);
                return;
            }
            // Uses the raised aim point when HasGunSolution245 last chose upper aiming for this
            // target.
            Vector3 point = GunAim246(target);
            Vector3 origin = ResolveMainGunOrigin0931259(visualCannonMuzzle0931253, point);
            Vector3 offset = point - origin;
            float range = offset.magnitude;
            if (range < 0.1f ||
                range > MelsavelTankRanges.ForVehicle(Kind, sourceUnit as Unit))
            {
                TraceTigerIIFire162("OUT OF RANGE " + range.ToString("F1"), target);
                return;
            }

            Vector3 planarShot = Vector3.ProjectOnPlane(offset, model.transform.up);
            // Skips the yaw test when the target is almost straight above or below, where the
            // planar direction is undefined.
            if (planarShot.sqrMagnitude > 0.002f)
            {
                float aimCone = range < 6f ? 25f : 5f;
                float yawError = Vector3.Angle(turret.forward, planarShot.normalized);
                if (yawError > aimCone)
                {
                    TraceTigerIIFire162("AIMING YAW " + yawError.ToString("F1"), target);
                    return;
                }
            }
            // Beyond 6 m the full 3D direction must also be within about 84° of turret forward (a
            // dot product of 0.1). This catches targets steeply above or below that pass the
            // planar yaw test.
            if (range >= 6f && Vector3.Dot(turret.forward, offset.normalized) < 0.1f)
            {
                TraceTigerIIFire162("GUN AXIS NOT ALIGNED", target);
                return;
            }
            string blocked;
            // The out overload returns a reason string, which is logged when the lane is blocked.
            if (!MelsavelStuGTargeting.ClearMuzzleLane(owner, target, origin, offset.normalized, range, out blocked))
            {
                TraceTigerIIFire162("BLOCKED: " + blocked, target);
                return;
            }
            if (TestVisualBarrelBlocked405(turret.position, visualCannonMuzzle0931253.position)) return;
            // Passes the unnormalized offset, because CannonDirection245 uses its length as the
            // range for scatter.
            LaunchMain424(owner, target, origin, offset);
            Debug.Log("[MelsavelGun246] " + Kind + "#" + GetInstanceID() + " fired range=" + range.ToString("F1") +
                " target=" + target.GetInstanceID());
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelVisualCannon53] " + Kind + " shot from visible muzzle, reload=" +
                    VisualMainGunReload0931253().ToString("F2"));
        }

        /// <summary>Owner, target and optional warhead selection. Every battery discharge uses one shell.</summary>
        private void LaunchMain424(Unit shooter, Unit target, Vector3 muzzle, Vector3 shot, bool? playerHE051 = null)
        {
            Vector3 direction = MelsavelPossession424.Owns(shooter) ? shot.normalized : CannonDirection245(shot);
            MelsavelVisualTankShell0931253.Fire(shooter, target, muzzle, direction, MelsavelPossession424.GameRange429(shooter, Kind), playerHE051);
            RecoilMainGun321();
            visualCannonNextShot0931253 = Time.time + VisualMainGunReload0931253();
        }

        /// <summary>
        /// The upper point is used only when upperAimTarget246 matches this target and that point
        /// can be resolved. Otherwise the standard MainGunAim230 point is used.
        /// </summary>
        internal Vector3 GunAim246(Unit target)
        {
            Vector3 point;
            if (target != null && target == upperAimTarget246 && TryUpperAim246(target, out point)) return point;
            return MainGunAim230(Kind, target);
        }

        /// <summary>
        /// Returns false, with point left at zero, when the target has no WW2TankVisual or model.
        /// Turreted tanks aim just above the turret origin (0.69 m for KV-2, 0.28 m otherwise). A
        /// StuG III or a tank without a turret aims 1.75 m up on the model.
        /// </summary>
        internal static bool TryUpperAim246(Unit target, out Vector3 point)
        {
            point = Vector3.zero;
            WW2TankVisual visual = target.GetComponent<WW2TankVisual>();
            if (visual == null || visual.model == null) return false;
            if (visual.Kind != WW2TankKind.StuGIII && visual.turret != null)
                point = visual.turret.TransformPoint(new Vector3(0f, visual.Kind == WW2TankKind.KV2 ? .69f : .28f, 0f));
            else point = visual.model.transform.TransformPoint(new Vector3(0f, 1.75f, 0f));
            return true;
        }

        /// <summary>
        /// Tries the standard aim point first and clears any upper-aim choice on success. Only tank
        /// targets get a second try at the raised point, which is remembered in upperAimTarget246
        /// for GunAim246. Failing returns leave upperAimTarget246 unchanged.
        /// </summary>
        internal bool HasGunSolution245(Unit owner, Unit target, float range)
        {
            if (owner == null || target == null || target.data == null || target.data.Dead ||
                target.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(target)) return false;
            if (GunLane246(owner, target, MainGunAim230(Kind, target), range)) { upperAimTarget246 = null; return true; }
            Vector3 point;
            if (!MelsavelStuGTargeting.IsTank(target) || !TryUpperAim246(target, out point) ||
                !GunLane246(owner, target, point, range)) return false;
            upperAimTarget246 = target;
            return true;
        }

        /// <summary>
        /// Needs a hold-position muzzle for the aim point and the aim within range. Shots shorter
        /// than about 0.22 m skip the lane check entirely.
        /// </summary>
        private bool GunLane246(Unit owner, Unit target, Vector3 aim, float range)
        {
            Vector3 shotStart;
            if (!TryGetMainGunHoldMuzzle0931259(aim, out shotStart)) return false;
            Vector3 shot = aim - shotStart;
            return shot.sqrMagnitude <= range * range && (shot.sqrMagnitude < .05f ||
                MelsavelStuGTargeting.ClearMuzzleLane(owner, target, shotStart, shot.normalized, shot.magnitude));
        }

        /// <summary>
        /// A reach-only test with no lane check. It succeeds if either the hold muzzle or the aimed
        /// muzzle lies within range of the standard aim point.
        /// </summary>
        internal bool VisualGunCanReach230(Unit target, float range)
        {
            if (target == null || target.data == null || target.data.Dead || MelsavelGroundTargeting.IsAircraft(target)) return false;
            Vector3 point = MainGunAim230(Kind, target);
            Vector3 origin;
            return (TryGetMainGunHoldMuzzle0931259(point, out origin) && (point - origin).sqrMagnitude <= range * range) ||
                   (TryGetAimedMainGunMuzzle230(point, out origin) && (point - origin).sqrMagnitude <= range * range);
        }
    }
}
