using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using Unity.Entities;

namespace VallaTec
{
    public partial class WW2TankVisual : MonoBehaviour
    {
        private void UpdateModelPose(bool instant)
        {
            if (model == null || followAnchor == null) return;
            // Only the anchor's yaw is kept, so its pitch and roll never swing the offset or the
            // sample points.
            Quaternion yawOnly = Quaternion.Euler(0f, followAnchor.eulerAngles.y, 0f);
            Vector3 center = followAnchor.position + yawOnly * offsetFromAnchor;
            Quaternion hullRotation = yawOnly * rotationFromAnchor;
            Vector3 hullForward = hullRotation * Vector3.forward;
            Vector3 hullRight = hullRotation * Vector3.right;

            // Pivots at the XZ hull origin, not the rear of the tracks.
            // The map recess begins in the engine deck, so this correction is
            // confined to the visual layer and leaves the spawning contract
            // untouched.
            center -= hullForward * VisualRearShift082;

            // Before the first pose there is no smoothed height, so the centre's own height serves
            // as the sample fallback.
            float fallbackY = heightInitialized ? smoothedGroundY : center.y;
            float center0 = SampleTerrain(center, fallbackY);
            float front = SampleTerrain(center + hullForward * (hullLength * 0.32f), center0);
            float rear = SampleTerrain(center - hullForward * (hullLength * 0.32f), center0);
            float left = SampleTerrain(center - hullRight * (hullWidth * 0.38f), center0);
            float right = SampleTerrain(center + hullRight * (hullWidth * 0.38f), center0);

            // Pivoting at the rear of the tracks makes the front of larger
            // chassis dip deeply into irregular terrain, especially Maus.
            // The update is asynchronous to combat, so no synchronous surface
            // resolve is introduced; the extra terrain samples are cheap.
            float representative = (center0 * 2f + front + rear + left + right) / 6f;
            // Subtracting trackBottom places the bottom of the tracks on the averaged ground.
            float targetHullY = representative - trackBottom;
            if (!heightInitialized || instant)
            {
                smoothedGroundY = targetHullY;
                heightInitialized = true;
            }
            else
            {
                // This eases toward the target over about 0.075 s, moving at most 35 units per
                // second.
                smoothedGroundY = Mathf.SmoothDamp(
                    smoothedGroundY,
                    targetHullY,
                    ref groundVelocity,
                    0.075f,
                    35f,
                    Time.deltaTime);
            }

            // The divisor is the spacing between the front and rear samples, 2 * 0.32 = 0.64 of
            // the hull length, with a floor of 0.1. With a 5 unit hull and front 0.32
            // above rear: atan2(0.32, 3.2) is about 5.7 degrees, and the sign flips so the nose
            // rises.
            float pitch = -Mathf.Atan2(front - rear, Mathf.Max(.1f, hullLength * 0.64f)) * Mathf.Rad2Deg;
            // The same idea across the hull uses a 2 * 0.38 = 0.76 width spacing, so a higher
            // right side gives positive roll.
            float roll = Mathf.Atan2(right - left, Mathf.Max(.1f, hullWidth * 0.76f)) * Mathf.Rad2Deg;
            // This is the anchor's own pitch and roll with its yaw removed, used as the running
            // tilt that ChooseTilt weighs against the terrain slope.
            Quaternion anchorLocal = Quaternion.Inverse(yawOnly) * followAnchor.rotation;
            float runFront = SignedAngle(anchorLocal.eulerAngles.x);
            float runSide = SignedAngle(anchorLocal.eulerAngles.z);
            float targetPitch = ChooseTilt(runFront, pitch, 38f);
            float targetRoll = ChooseTilt(runSide, roll, 32f);

            // On near-flat ground, where roll is under 2.5 and pitch under 3 degrees, the sampled
            // roll is dropped. Roll then follows the anchor's side angle, scaled and held within
            // plus or minus 4 degrees.
            if (Mathf.Abs(roll) < 2.5f && Mathf.Abs(pitch) < 3f) targetRoll = Mathf.Clamp(runSide * .2f, -4f, 4f);

            // Straight level movement uses the teammate's v1.0.21 anchor pose:
            // neighbouring terrain samples never alter pitch/roll.  Corners and
            // recesses use only a small fraction of the measured local slope,
            // which removes the yellow/orange nose and bottom spikes while
            // retaining the per-chassis signs and safety limits.
            Quaternion hullTilt = Quaternion.Euler(targetPitch, 0f, targetRoll);
            if (!tiltInitialized || instant)
            {
                smoothedHullTilt = hullTilt;
                tiltInitialized = true;
            }
            else
            {
                // This blend is frame-rate independent. At 60 fps, 1 - e^(-10 * 0.0167) is about
                // 0.15 per frame. A zero or negative deltaTime gives 0, so the tilt holds.
                float blend = 1f - Mathf.Exp(-10f * Mathf.Max(0f, Time.deltaTime));
                smoothedHullTilt = Quaternion.Slerp(smoothedHullTilt, hullTilt, blend);
            }
            // XZ comes from the anchor, while Y is the smoothed ground height; rotation applies
            // the hull yaw first and the smoothed tilt on top.
            model.transform.SetPositionAndRotation(
                new Vector3(center.x, smoothedGroundY, center.z),
                hullRotation * smoothedHullTilt);
        }

        private void UpdateTestTerrainTilt384()
        {
            if (model == null || sourceRoot == null || wrecked) return;
            // Outside phase 1 the tilt is zeroed and tiltInitialized is cleared, so the next
            // phase-1 frame snaps instead of blending from a stale tilt.
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle)
            {
                model.transform.localRotation = Quaternion.identity;
                smoothedHullTilt = Quaternion.identity;
                tiltInitialized = false;
                return;
            }

            Quaternion yawOnly = Quaternion.Euler(0f, sourceRoot.eulerAngles.y, 0f);
            Vector3 center = sourceRoot.position;
            Vector3 forward = yawOnly * Vector3.forward;
            Vector3 rightAxis = yawOnly * Vector3.right;
            float fallbackGround = SampleTerrain(center, center.y);
            float visualScale = publicScale011;

            // Sample the terrain over the scaled hull footprint so a smaller
            // chassis does not float above terrain at a longer sample radius.
            float sampleLength = hullLength * visualScale;
            float sampleWidth = hullWidth * visualScale;
            float front = SampleTerrain(center + forward * (sampleLength * 0.32f), fallbackGround);
            float rear = SampleTerrain(center - forward * (sampleLength * 0.32f), fallbackGround);
            float left = SampleTerrain(center - rightAxis * (sampleWidth * 0.38f), fallbackGround);
            float right = SampleTerrain(center + rightAxis * (sampleWidth * 0.38f), fallbackGround);
            // The same 0.32 and 0.38 sample ratios and 38 and 32 degree limits as the follow pose
            // are reused here, applied as direct clamps.
            float pitch = Mathf.Clamp(-Mathf.Atan2(front - rear, Mathf.Max(.1f, sampleLength * 0.64f)) * Mathf.Rad2Deg, -38f, 38f);
            float roll = Mathf.Clamp(Mathf.Atan2(right - left, Mathf.Max(.1f, sampleWidth * 0.76f)) * Mathf.Rad2Deg, -32f, 32f);
            Quaternion tilt = Quaternion.Euler(pitch, 0f, roll);
            if (!tiltInitialized)
            {
                smoothedHullTilt = tilt;
                tiltInitialized = true;
            }
            else
            {
                float blend = 1f - Mathf.Exp(-10f * Mathf.Max(0f, Time.deltaTime));
                smoothedHullTilt = Quaternion.Slerp(smoothedHullTilt, tilt, blend);
            }
            model.transform.localRotation = smoothedHullTilt;
        }
        private bool UnitIsDead()
        {
            if (sourceUnit == null) return false;
            // Flags are read by reflection. Data fields are tried first, then the unit's own
            // fields, and any value that is not a bool true is ignored.
            object data = ReadMember(sourceUnit, "data");
            object dead = ReadMember(data, "Dead") ?? ReadMember(data, "dead") ?? ReadMember(sourceUnit, "dead") ?? ReadMember(sourceUnit, "Dead");
            if (dead is bool && (bool)dead) return true;
            if (sourceRoot != null)
            {
                foreach (MonoBehaviour mb in sourceRoot.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Components are matched by type name only, and a null sourceUnit reports
                    // alive.
                    if (mb == null || mb.GetType().Name != "DataHandler") continue;
                    object d = ReadMember(mb, "Dead") ?? ReadMember(mb, "dead");
                    if (d is bool && (bool)d) return true;
                }
            }
            return false;
        }
        internal void SetWreckEffect398(bool vent)
        {
            // The effect choice is latched only before wrecking; once wrecked, later calls have no
            // effect until MakeWreck consumes the value.
            if (!wrecked) ventWreckEffect398 = vent;
        }

        internal void ClearWreckEffect398()
        {
            ventWreckEffect398 = false;
        }

        private void AddVent396(Transform anchor, Vector3 point, Vector3 axis, float seconds, bool rack, bool barrel)
        {
            MelsavelTankShellImpactFX0931254.CreateVent396(anchor, point, axis, seconds, rack, barrel);
        }

        private void PlayDeathVentFlames397()
        {
            if (model == null || !wrecked) return;
            // This selection mirrors Muzzle424. The named child is tried only when that field is
            // null.
            Transform barrelAnchor = Kind == WW2TankKind.PanzerII ? panzerIIMuzzle0931245 : Kind == WW2TankKind.StuGIII ? stugMuzzle : visualCannonMuzzle0931253;
            if (barrelAnchor == null && turret != null) barrelAnchor = turret.Find("VisualMuzzlePoint");
            if (barrelAnchor != null) AddVent396(barrelAnchor, barrelAnchor.position + barrelAnchor.forward * 0.04f, barrelAnchor.forward, 3.2f, true, true);

            bool casemateWreck = Kind == WW2TankKind.StuGIII;
            // A casemate has no separate turret to vent from, so its points are computed in hull
            // space.
            Transform ventSpace = casemateWreck || turret == null ? model.transform : turret;
            List<Vector3> ventLocals = new List<Vector3>(2);
            Bounds hullBounds = new Bounds();
            bool foundHullBounds = false;
            foreach (MeshFilter filter in ventSpace.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null) continue;
                string leaf = filter.name.ToLowerInvariant();
                // Guns, running gear and exhausts are excluded so the bounds and roof search cover
                // only the body shell.
                if (leaf.Contains("barrel") || leaf.Contains("muzzle") || leaf.Contains("gun") ||
                    leaf.Contains("track") || leaf.Contains("wheel") || leaf.Contains("exhaust") || leaf.EndsWith("__gunslide321"))
                    continue;
                Bounds local = filter.sharedMesh.bounds;
                // The bounds start as a zero-size box at the transformed centre rather than a
                // default Bounds, so Encapsulate never pulls in the local origin of ventSpace.
                Bounds transformed = new Bounds(ventSpace.InverseTransformPoint(filter.transform.TransformPoint(local.center)), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner pick the sign on x, y and z, which enumerates all
                    // eight box corners; transforming each corner keeps the box correct for
                    // rotated or scaled child meshes.
                    Vector3 p = local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    transformed.Encapsulate(ventSpace.InverseTransformPoint(filter.transform.TransformPoint(p)));
                }
                if (!foundHullBounds) { hullBounds = transformed; foundHullBounds = true; }
                else hullBounds.Encapsulate(transformed);

                bool turretRoof = (leaf.Contains("hatch") || leaf.Contains("cupola")) && !leaf.Contains("handle") &&
                                  !leaf.Contains("vision") && !leaf.Contains("side_") && !leaf.Contains("driver") &&
                                  !leaf.Contains("rear") && !leaf.Contains("service") && !leaf.Contains("rim");
                if (!turretRoof) continue;
                Vector3 vent = new Vector3(transformed.center.x, transformed.max.y + 0.035f, transformed.center.z);
                bool duplicate = false;
                foreach (Vector3 existing in ventLocals)
                    if (Vector2.Distance(new Vector2(vent.x, vent.z), new Vector2(existing.x, existing.z)) < 0.30f) { duplicate = true; break; }
                if (!duplicate && ventLocals.Count < 2) ventLocals.Add(vent);
            }
            // Vehicles without transformed-roof meshes (for example the source
            // StuG with odd pivots) still get two ventable side points, one on
            // each hull side.
            if (ventLocals.Count == 0 && foundHullBounds)
            {
                // The side offset is 18% of the hull width, held between 0.12 and 0.48. A 1.5 wide
                // hull gives 0.27.
                float xOffset = Mathf.Clamp(hullBounds.size.x * 0.18f, 0.12f, 0.48f);
                // Casemate vents sit 12% of the length forward of centre. Turret vents sit 12% of
                // the length behind the local origin, kept inside the bounds.
                float zLocal = casemateWreck ? hullBounds.center.z + hullBounds.size.z * 0.12f : Mathf.Clamp(-hullBounds.size.z * 0.12f, hullBounds.min.z, hullBounds.max.z);
                float yLocal = hullBounds.max.y + 0.035f;
                ventLocals.Add(new Vector3(hullBounds.center.x - xOffset, yLocal, zLocal));
                ventLocals.Add(new Vector3(hullBounds.center.x + xOffset, yLocal, zLocal));
            }

            foreach (Vector3 local in ventLocals)
                AddVent396(ventSpace, ventSpace.TransformPoint(local), ventSpace.up, 3.2f, true, false);
        }
        internal bool PreserveTestWreck383()
        {
            if (!sharedTestModel380 || model == null) return false;
            if (!wrecked) MakeWreck();
            return wrecked;
        }

        internal void ConfirmedDeathWreck393()
        {
            // Remote corrections can briefly mark a unit Dead.  By v1.0.24 the
            // live-defeat cue belongs to the TanksChar clientFireSync path;
            // the old v0.7.3a hook also played it after a possession exit.
            if (MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle && !wrecked && model != null) MakeWreck();
        }

        private void MakeWreck()
        {
            if (wrecked) return;
            if (model == null) return;
            // Possession is ended first so no player stays seated in a wreck.
            if (MelsavelPossession424.Owns(sourceUnit as Unit)) MelsavelPossession424.EndLocal();
            if (sharedTestModel380)
            {
                if (testFlatHull384 != null) testFlatHull384.enabled = false;
                // Only the shared test model loses its colliders and is detached, keeping its
                // world pose.
                foreach (Collider wreckCollider in model.GetComponentsInChildren<Collider>(true))
                    if (wreckCollider != null) wreckCollider.enabled = false;
                // Detach from our visual anchor but retain world position/rotation.
                model.transform.SetParent(null, true);
            }

            // Reset barrel state before computing the replacement pose for a
            // mesh under the old rotating pivot.  Never destroy the source
            // hierarchy afterwards: the harmonised rule is to leave the
            // completed source unit in place and add a pruned destroyed visual.
            mainSlide321.Reset();
            // Slides reset before wrecked is set and the turret is skewed; wrecked also blocks a
            // second skew and re-darkening.
            hullSlide321.Reset();
            wrecked = true;
            enemy = null;
            if (turret != null) turret.localRotation *= Quaternion.Euler(0f, 6f, 8f);
            foreach (Material material in madeMaterials)
            {
                if (material == null) continue;
                // Both colour properties are written so either shader family darkens. Alpha is
                // preserved.
                Color color = material.HasProperty("_Color") ? material.GetColor("_Color") : material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : Color.white;
                Color dark = new Color(0.068f, 0.068f, 0.063f, color.a);
                if (material.HasProperty("_Color")) material.SetColor("_Color", dark);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", dark);
            }
            WW2TankWreckCleanup cleanup = model.AddComponent<WW2TankWreckCleanup>();
            // Hand ownership of the cloned materials to the wreck-scoped cleanup.
            cleanup.Materials.AddRange(madeMaterials);
            // Clearing the list leaves the cleanup component as the sole holder of these
            // materials.
            madeMaterials.Clear();
            cleanup.EnableTankChar393();
            bool ventWreck = ventWreckEffect398;
            // The latched choice is consumed here so it cannot carry into any later wreck.
            ventWreckEffect398 = false;
            if (sharedTestModel380)
            {
                if (testAudioLoops399 != null) testAudioLoops399.End();
                MelsavelTestAudio399.Play(ventWreck ? 6 : 5, model.transform.position, 0.68f, 1.00f);
            }
            // Removes the thin dynamic one-shot ovals beneath and
            // around the v0.9.26 tank wreck. The side-vent and burst
            // presentation may continue to run without that decal prefab layer.
            try
            {
                // A failing effect is only logged; the wreck state and the destroyed-tank note
                // still complete.
                if (ventWreck) PlayDeathVentFlames397();
                else MelsavelTankShellImpactFX0931254.WreckBurst398(model.transform);
                Debug.Log("[MelsavelWreckFX398] " + Kind.ToString() + " effect=" + (ventWreck ? "side-vent" : "burst"));
            }
            catch (Exception vfxError)
            {
                Debug.LogWarning("[MelsavelWreckFX398] Cosmetic effect unavailable: " + vfxError.Message);
            }

            if (!sharedTestModel380)
                MelsavelTankArmorHooks.NoteDestroyedTank168(sourceUnit as Unit);
            Debug.Log("[MelsavelTanksV039] " + Kind.ToString() + " destroyed; left a visual wreck.");
        }
        private Transform Muzzle424 => Kind == WW2TankKind.StuGIII ? stugMuzzle : Kind == WW2TankKind.PanzerII ? panzerIIMuzzle0931245 : visualCannonMuzzle0931253;

        internal bool HasHE427 => Kind != WW2TankKind.PanzerII;

        internal bool HasCoax427 => panzerIICoaxMuzzle0931248 != null;

        internal bool Ready424
        {
            // Unity's bool conversion also treats destroyed objects as missing.
            get { return (bool)model && (bool)turret && (bool)Muzzle424 && !wrecked; }
        }

        internal bool IsBarrelRenderer024(Renderer renderer)
        {
            return renderer != null && mainSlide321.Pivot != null &&
                   (renderer.transform == mainSlide321.Pivot ||
                    renderer.transform.IsChildOf(mainSlide321.Pivot));
        }

        internal Quaternion GunRotation424
        {
            get { return elevation424 ? elevation424.rotation : turret.rotation; }
        }

        internal float Reload424
        {
            // This gives the seconds until the current kind's main gun may fire again, never below
            // zero.
            get { return Mathf.Max(0f, (Kind == WW2TankKind.StuGIII ? nextStugShot : Kind == WW2TankKind.PanzerII ? panzerIINextShot0931245 : visualCannonNextShot0931253) - Time.time); }
        }

        internal void BeginAim424()
        {
            yaw424 = Mathf.DeltaAngle(0f, turret.localEulerAngles.y);
            // Seeding from the current pose keeps the first aimed frame from jumping.
            pitch424 = Kind == WW2TankKind.StuGIII ? Mathf.DeltaAngle(0f, turret.localEulerAngles.x) : 0f;
            // A casemate pitches its single turret transform and needs no elevation pivot.
            if (Kind == WW2TankKind.StuGIII) return;

            // Slides reset before reparenting so a recoil offset is not baked into the reparented
            // pose.
            mainSlide321.Reset();
            elevation424=new GameObject("PossessedGunElevation424").transform;
            elevation424.SetParent(turret,false);
            Vector3 pivot=turret.InverseTransformPoint(Muzzle424.position);
            // The pivot sits at the muzzle's lateral offset and height, on the turret's z origin.
            elevation424.localPosition=new Vector3(pivot.x,pivot.y,0f);
            // PanzerII has two coaxial visual muzzles: one 20mm gun and one
            // MG 34. Both pitch with the gun elevation pivot.
            parts424=new[]{mainSlide321.Pivot,Muzzle424,panzerIICoaxMuzzle0931248};
            // Only parts directly under the turret move, and null entries such as a missing coax
            // are skipped. World poses are kept.
            foreach(Transform part in parts424) if(part&&part.parent==turret)part.SetParent(elevation424,true);
            mainSlide321.Rebase429();
        }

        internal void EndAim424()
        {
            if(elevation424)
            {
                mainSlide321.Reset();
                // The pitch is zeroed before reparenting so the parts return to the turret at
                // their unpitched pose.
                elevation424.localRotation=Quaternion.identity;
                foreach(Transform part in parts424) if(part&&part.parent==elevation424)part.SetParent(turret,true);
                mainSlide321.Rebase429();
                UnityEngine.Object.Destroy(elevation424.gameObject);
            }
            // When no pivot exists, only these fields are cleared.
            elevation424=null;parts424=null;nextAimCheck=0f;
        }

        internal void Seat424(out Transform hull,out Transform gun,out Vector3 driver,out Vector3 optic)
        {
            hull=model.transform;
            gun=turret;

            // Lateral and height are measured catalogue/source offsets; forward
            // is the front of the fixed shell-opening glacis, nudged onto the
            // hull interior so an unconfined driver is not a coplanar face.
            Vector3 protectedSeat;
            switch (Kind)
            {
                // Seats are aligned to the current panzer visual family
                // above.  Panzer 38(t) is deliberately refitted for v0.8.3: its
                // original entry was recessed and overhanging inside the hull
                // and was offset toward the basket.  The seat is re-measured
                // from the actual cast-steel hull/periscope geometry below.
                case WW2TankKind.PanzerII: protectedSeat = new Vector3(-0.38f, 1.26f, 0.29f); break;
                case WW2TankKind.Panzer38t: protectedSeat = new Vector3(0.43f, 1.42f, 0.34f); break;
                case WW2TankKind.PanzerIII: protectedSeat = new Vector3(-0.57f, 1.46f, 0.40f); break;
                // F2 is now a +5% inherited-StuG: preserve its measured driver
                // seat instead of reusing the low-hull layout fitted to F1.
                case WW2TankKind.PanzerIV: protectedSeat = testF2Model403 ? new Vector3(-0.56f, 1.50f, 0.41f) : new Vector3(-0.63f, 1.48f, 0.46f); break;
                case WW2TankKind.Panther: protectedSeat = new Vector3(-0.70f, 1.57f, 0.51f); break;
                case WW2TankKind.TigerI: protectedSeat = new Vector3(-0.79f, 1.62f, 0.53f); break;
                case WW2TankKind.TigerII: protectedSeat = new Vector3(-0.83f, 1.74f, 0.56f); break;
                case WW2TankKind.BT7: protectedSeat = new Vector3(0f, 1.32f, 0.32f); break;
                case WW2TankKind.T34L11: protectedSeat = new Vector3(-0.58f, 1.38f, 0.37f); break;
                case WW2TankKind.T34: protectedSeat = new Vector3(-0.61f, 1.44f, 0.42f); break;
                case WW2TankKind.StuGIII: protectedSeat = IsSU85Visual333() ? new Vector3(-0.69f, 1.57f, 0.48f) : new Vector3(-0.62f, 1.41f, 0.49f); break;
                // The r.185 unified SKV refit gives KV-1/KV-2 the source
                // chassis cab (MeshFilter 1485) and gives IS-2 a similar SKV
                // cab (MeshFilter 2478). Keep ownership to capsule passenger 0
                // only: clear the regular catalogue front-view body, the v0.4.2
                // per-vehicle SKV bias and the v0.8.0 hatch offsets, while
                // top-locking the following source trim meshes.
                case WW2TankKind.KV1: protectedSeat = new Vector3(0f, 1.61f, 0.48f); break;
                case WW2TankKind.KV2: protectedSeat = new Vector3(0f, 1.67f, 0.58f); break;
                case WW2TankKind.IS2: protectedSeat = new Vector3(0f, 1.53f, 0.55f); break;
                case WW2TankKind.Sherman: protectedSeat = new Vector3(-0.47f, 1.78f, 0.43f); break;
                // Keeps the M4A2(76)W family's real Easy Eight
                // turret builder as the current body, but its v0.8.6
                // pivot/returned-export coordinates must not retain the
                // catalogue M4A1 seat. Measure both gunner and driver from the
                // current Easy Eight head and hull as for B1/FT-17.
                case WW2TankKind.Sherman76: protectedSeat = testEasyEight417 ? new Vector3(-0.61f, 1.83f, 0.47f) : new Vector3(-0.56f, 1.80f, 0.44f); break;
                case WW2TankKind.Firefly: protectedSeat = new Vector3(-0.51f, 1.76f, 0.50f); break;
                case WW2TankKind.CharB1Bis: protectedSeat = new Vector3(-0.49f, 1.95f, 0.35f); break;
                case WW2TankKind.MatildaII: protectedSeat = new Vector3(0f, 1.58f, 0.38f); break;
                default: protectedSeat = new Vector3(-0.50f, 1.50f, 0.40f); break;
            }
            // Lateral offset and height come from the seat table, and forward is fixed at 32% of
            // the hull length. A matching driver periscope mesh below replaces it, and the last
            // match wins.
            driver = new Vector3(protectedSeat.x,protectedSeat.y,hullLength*0.32f);

            Vector3 muzzleLocal=turret.InverseTransformPoint(Muzzle424.position);
            optic=new Vector3(muzzleLocal.x-protectedSeat.z,muzzleLocal.y+0.12f,
                              Mathf.Min(0.92f,muzzleLocal.z*0.33f));

            // Prefer the actual external sight/periscope mesh centres when the
            // transferred visual carries them; the Low Profile/CobraCore rigs
            // use the measured gunner posture above, so no bias remains needed.
            foreach(MeshFilter filter in hull.GetComponentsInChildren<MeshFilter>(true))
            {
                if(!filter.sharedMesh)continue;
                string n=filter.name;
                // Turret children are matched against sight names, everything else against
                // driver-view names.
                bool turretSight=filter.transform.IsChildOf(turret);
                if(!(turretSight ?
                    n=="TurretSight" || n=="BT7LeftOptic" || n.Contains("_Sight_001_") || n=="TurretPeriscope" || n=="KV1TurretRoofSight" || n=="T34_85RoofPeriscope" :
                    n=="DriverPeriscope_L" || n=="BT7DriverPeriscope" || n=="KV1DriverVisionSlit" || n=="ShermanDriverPeriscope-1" || n.Contains("_Driver_View_001_")))
                    continue;
                Vector3 centre=filter.transform.TransformPoint(filter.sharedMesh.bounds.center);
                if(turretSight)
                {
                    // TABS' green sight legitimately looks along the turret's
                    // large left/right cylinder axis. The real barrel is the
                    // slim coaxial body, seven centimetres off centreline.
                    Vector3 local=gun.InverseTransformPoint(centre)+Vector3.forward*0.03f;
                    if(Mathf.Abs(local.x-muzzleLocal.x)>.1f) optic=local;
                }
                else driver=hull.InverseTransformPoint(centre)+Vector3.forward*0.03f;
            }

            // The game's green binocular viewport sits on the turret-sight
            // centreline, at the measured datum/traverse height rather than
            // mesh bounds perched above it on Firefly/Cromwell/Centurion.
            optic=new Vector3(muzzleLocal.x-protectedSeat.z,muzzleLocal.y+0.12f,
                              Mathf.Min(0.92f,muzzleLocal.z*0.33f));
            // Jagdtiger uses the game's own long-range rig; its far sight lens
            // can fall just behind the turret-ring pivot and disable it there.
            if (publicLabel011 == "Jagdtiger") optic.z = 1.55f;

            // Provisional v1.0.97 mesh-safe pass: strongly keyed Pub027 IS-2
            // and Tiger I hulls retain their ordinary v0.8.x source seats,
            // onscreen posture and move/turret/fire authority.  Their
            // procedural optic lens alone is left approximately at the rider;
            // the v0.8.8 600mm eye offsets for other tanks are unchanged.
            if (publicLabel011 == "IS-2" && model.name.StartsWith("Pub027_IS2", StringComparison.Ordinal)) optic.z = 1.60f;
            // Replaces that provisional Tiger I eye with the direct
            // MelsavelTigerIImportedVisual path: enough measured forward offset
            // to reach the 500mm draft optic, while the raised measured seat is
            // retained so the embedded gunner's sight origin is unchanged.
            if (publicLabel011 == "Tiger I" && model.name == "MelsavelTigerIImportedVisual") optic.z = 2.25f;
        }

        internal Vector3 GunnerSeatWorld026(Vector3 optic)
        {
            // The v1.0.94 direct Tiger IR3837 is TABS' ordinary omitted-bone
            // exception: Render.held/SimulationPlayerManagement keeps Gunner's
            // overlay over the entire RM3630. Therefore the gun and its seat
            // move together; they still pitch about the imported trunnions,
            // but this guarded gunner-control path does not split the rig.
            if (publicLabel011 == "Tiger I" && model.name == "MelsavelTigerIImportedVisual" && elevation424 != null)
                return elevation424.TransformPoint(optic - elevation424.localPosition);
            return turret.TransformPoint(optic);
        }

        internal Vector3 AimRay424(Vector3 from,Vector3 direction,float range,out Unit hitUnit)
        {
            if(sightHits424==null)sightHits424=new RaycastHit[16];
            // Mask -5 clears only bit 2, so every layer except layer 2 is tested; trigger
            // colliders are ignored.
            int count=Physics.RaycastNonAlloc(from,direction,sightHits424,range,-5,QueryTriggerInteraction.Ignore);
            // A full buffer may mean hits were dropped, so this frame repeats the cast unbounded
            // and grows the buffer to that count plus 8 for later calls.
            if(count==sightHits424.Length)
            {
                sightHits424=Physics.RaycastAll(from,direction,range,-5,QueryTriggerInteraction.Ignore);
                count=sightHits424.Length;
                Array.Resize(ref sightHits424,count+8);
            }
            Unit self=sourceUnit as Unit;
            Melsavel251Transport0931298 transport=self!=null?self.GetComponent<Melsavel251Transport0931298>():null;
            float best=range;hitUnit=null;
            for(int index=0;index<count;index++)
            {
                RaycastHit hit=sightHits424[index];
                // Only hits nearer than the current best count, so the nearest qualifying hit
                // wins. A terrain hit leaves hitUnit null.
                if(hit.distance>=best||!hit.collider)continue;
                if(MelsavelTankMovementHooks.IsCursorPlacementHelper060(hit.collider)||hit.collider.transform.IsChildOf(transform)||hit.collider.transform.IsChildOf(model.transform))continue;
                if(transport!=null && transport.TestVisibilityProxy409(hit.collider))continue;
                Unit unit=hit.collider.GetComponentInParent<Unit>();
                if(unit==self)continue;
                best=hit.distance;hitUnit=unit;
            }
            if(armor424==null)armor424=new List<WW2TankVisual>();
            // Rescans production hulk/plinth/legacy-wreck material every
            // 0.45s so a target destroyed after this roster snapshot no longer
            // remains authoritative for three seconds in primary/coaxial lines.
            if(Time.time>=nextArmorScan424)
            {
                // The tank roster is rebuilt at most every 0.45 s, skipping self, non-tanks and
                // wrecks.
                nextArmorScan424=Time.time+0.45f;
                armor424.Clear();
                foreach(Unit candidate in MelsavelUnitRoster.All())
                {
                    if(!candidate||candidate==self||!MelsavelStuGTargeting.IsTank(candidate))continue;
                    WW2TankVisual tank=candidate.GetComponent<WW2TankVisual>();
                    if(tank&&!tank.wrecked)armor424.Add(tank);
                }
            }
            foreach(WW2TankVisual candidate in armor424)
            {
                if(!candidate||candidate.wrecked||!candidate.model)continue;
                Vector3 vector=candidate.model.transform.position-from;
                float axial=Vector3.Dot(vector,direction);
                // This is a cheap cylinder test around the ray, with radius equal to the larger
                // hull side plus 3, applied before the per-mesh shell test.
                float radius=Mathf.Max(candidate.hullWidth,candidate.hullLength)+3f;
                if(axial<-radius||axial>best+radius)continue;
                float distance;string surface;
                if((vector-direction*axial).sqrMagnitude<=radius*radius &&
                   candidate.TryVisualShellHit195(from,direction,best,out distance,out surface) && distance<best)
                {
                    best=distance;hitUnit=candidate.sourceUnit as Unit;
                }
            }
            // With nothing hit, the point lies at full range.
            return from+direction*best;
        }

        private void PlayerGun424(MelsavelPossession424 seat)
        {
            float deltaTime=Time.deltaTime;
            bool isCasemate=Kind==WW2TankKind.StuGIII;
            if(seat.AcceptInput && deltaTime>0f)
            {
                float currentYaw=Mathf.DeltaAngle(0f,turret.localEulerAngles.y);
                // Non-casemate kinds pitch elevation424, so BeginAim424 must have run before this
                // method.
                Transform pitchPivot=isCasemate?turret:elevation424;
                float currentPitch=Mathf.DeltaAngle(0f,pitchPivot.localEulerAngles.x);
                // Raw possession mouse input is applied continuously
                // before the visual slew limiter. Keyboard/base-model controls
                // elsewhere remain manual-only; no vehicle carries an autoturn.
                float inputYaw=seat.LookDelta425.x*2f;
                float inputPitch=-seat.LookDelta425.y*1.6f;
                // With no mouse movement the request is zero and the target collapses onto the
                // visible turret, so slewing stops when input stops. Otherwise the target may lead
                // the visible turret by at most 4 degrees of yaw, or 3 of pitch, per frame.
                float requestedYaw=Mathf.Abs(inputYaw)<0.0001f?0f:Mathf.Clamp(Mathf.DeltaAngle(currentYaw,yaw424)+inputYaw,-4f,4f);
                float requestedPitch=Mathf.Abs(inputPitch)<0.0001f?0f:Mathf.Clamp(Mathf.DeltaAngle(currentPitch,pitch424)+inputPitch,-3f,3f);
                yaw424=currentYaw+requestedYaw;
                // Casemate yaw is bounded to a narrow traverse; turret yaw is only wrapped into
                // -180..180 and may turn freely.
                yaw424=isCasemate?Mathf.Clamp(yaw424,-10f,10f):Mathf.DeltaAngle(0f,yaw424);
                pitch424=Mathf.Clamp(currentPitch+requestedPitch,-18f,10f);
            }
            float yawNow=Mathf.MoveTowardsAngle(turret.localEulerAngles.y,yaw424,VisibleTurretYawSpeed194()*deltaTime);
            float pitchNow=Mathf.MoveTowardsAngle((isCasemate?turret:elevation424).localEulerAngles.x,pitch424,40f*deltaTime);
            // A casemate carries the pitch on its single turret transform, while other kinds yaw
            // the turret and pitch only the elevation pivot.
            turret.localRotation=Quaternion.Euler(isCasemate?pitchNow:0f,yawNow,0f);
            if(!isCasemate)elevation424.localRotation=Quaternion.Euler(pitchNow,0f,0f);
            // Possession follows only its own simulated traverse and
            // elevation. This avoids mirroring one remote MP player's aim onto
            // local friends nearby while retaining actual possessed motion.
            seat.NoteVisual426(yaw424,yawNow);

            Unit unit=sourceUnit as Unit;
            float range=MelsavelPossession424.GameRange429(unit,Kind);
            Transform muzzle=Muzzle424;
            Vector3 direction=GunRotation424*Vector3.forward;
            Unit hitUnit;
            // The aim point is refreshed every frame, even while input is not accepted, so the
            // sight keeps tracking the moving gun.
            Vector3 point=AimRay424(muzzle.position,direction,range,out hitUnit);
            seat.AimPoint=point;

            if(!seat.AcceptInput||deltaTime<=0f)return;
            // Friendly, dead, data-less and aircraft hits are cleared here; a shot still launches,
            // just with no target unit.
            if(hitUnit&&(hitUnit.Team==unit.Team||!hitUnit.data||hitUnit.data.Dead||MelsavelGroundTargeting.IsAircraft(hitUnit)))hitUnit=null;
            if(Input.GetMouseButton(0) && Reload424<=0f && !TestVisualBarrelBlocked405(turret.position,muzzle.position))
            {
                seat.ReadAmmoSelection051();
                bool he=HasHE427 && seat.HESelected427;
                // The speed equals the distance to the aim point, with a 0.01 floor. An aim point
                // 120 units away gives a velocity of length 120.
                Vector3 cannonVelocity=direction*Mathf.Max(0.01f,Vector3.Distance(muzzle.position,point));
                if(isCasemate) LaunchCasemate424(unit,hitUnit,muzzle.position,cannonVelocity,he);
                else if(Kind==WW2TankKind.PanzerII) Launch20mm424(unit,hitUnit,muzzle.position,CannonDirection245(cannonVelocity));
                else LaunchMain424(unit,hitUnit,muzzle.position,cannonVelocity,he);
                seat.Shot();
            }
            // PanzerII's coaxial MG 34 is a second seated weapon, only while
            // the optional key is actually held. It reloads independently.
            if(panzerIICoaxMuzzle0931248 && seat.MGHeld427 && Time.time>=panzerIICoaxNextShot0931248 && !TestVisualBarrelBlocked405(turret.position,panzerIICoaxMuzzle0931248.position))
            {
                Unit coaxUnit;
                // The coax shares the main gun's direction but casts only 40 units. Only the unit
                // it reports is used.
                AimRay424(panzerIICoaxMuzzle0931248.position,direction,40f,out coaxUnit);
                LaunchCoax424(unit,coaxUnit,panzerIICoaxMuzzle0931248.position,direction);
            }
        }

    }
}
