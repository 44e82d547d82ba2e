/*
 * Builds a two-crew mortar beside a friendly unit and runs it through the battle: it staffs a
 * gunner and loader seat from nearby friendly infantry, picks enemy infantry in a ring of
 * horizontal ranges, leads moving targets, turns its yaw and pitch pivots toward a
 * constant-gravity arc, checks that arc for obstacles, and fires shells on a reload timer. Create
 * builds the object and model and flags the marker. LateUpdate then snaps to ground once and,
 * during the battle phase only, recruits, seats the crew, rescans targets, predicts, aims and
 * fires in that order. Timers, last-shot memory and movement samples are shared between these
 * steps. Leaving the battle phase destroys the mortar, and OnDestroy frees the crew and the
 * marker.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Sirenix.Serialization;
using UnityEngine;
using Random = UnityEngine.Random;

namespace VallaTec
{
    // Crew-operated mortar placed from a mortar origin marker.
    public sealed class MelsavelCrewMortar0931260 : MonoBehaviour
    {
        /// <summary>
        /// Both range limits are horizontal distances from the mortar root. RecruitRange is squared
        /// in NearestAvailable and compared against a candidate's squared distance to a seat.
        /// </summary>
        const float MaxRange = 70f, MinRange = 6f, RecruitRange = 5.5f;
        /// <summary>
        /// Gravity is used by both LaunchVelocity and ArcPoint, so the arc that is aimed,
        /// obstacle-checked and fired is one curve. CrewedReload applies only while the loader is
        /// alive.
        /// </summary>
        const float Gravity = 29f, NormalReload = 7f, CrewedReload = 5f;

        /// <summary>
        /// The unit passed to Create. Recruit prefers it as gunner, and it skips the Infantry and
        /// line-of-sight checks other candidates must pass.
        /// </summary>
        Landfall.TABS.Unit original;
        MelsavelMortarOrigin0931260 origin;
        /// <summary>
        /// Each crew unit is paired with its role component in the next field, and Recruit and
        /// OnDestroy always clear or release the pair together.
        /// </summary>
        Landfall.TABS.Unit gunner, loader;
        MelsavelMortarCrewMember0931260 gunnerControl, loaderControl;
        Landfall.TABS.Unit target;
        int teamId;
        Transform yawPivot, pitchPivot;
        /// <summary>
        /// Every timer here holds a Time.time value at which the matching step may next run.
        /// </summary>
        float nextTargetScan, nextRecruitScan, nextShot, nextGroundScan;
        float nextBlockedRetry, nextMortarStatusLog, phaseLastActive;
        /// <summary>
        /// grounded makes SnapGround run at most once. battleStarted gates the first-battle-frame
        /// setup and the destruction when the phase ends.
        /// </summary>
        bool battleStarted, grounded;
        Material fallbackPaint;
        /// <summary>
        /// Starts false, so the first shot is always logged even when verbose diagnostics are off.
        /// </summary>
        bool logFirstShot;
        Landfall.TABS.Unit lastFiredTarget;
        Vector3 lastFiredImpact;
        /// <summary>
        /// Starting far in the past keeps the repeat-target and impact-area penalties in FindEnemy
        /// off until a real shot is fired.
        /// </summary>
        float lastFiredAt = -100f;
        /// <summary>
        /// Movement samples belong to movementSampleTarget only; a target change in FindEnemy or
        /// PredictedGroundPoint resets them so no velocity carries over to another unit.
        /// </summary>
        Landfall.TABS.Unit movementSampleTarget;
        Vector3 movementSamplePosition, movementVelocity;
        float movementSampleTime;
        int movementSampleCount;

        /// <summary>
        /// Offsets are in yaw-pivot space, so the seat swings with the traverse. Without a pivot
        /// they fall back to the root's right and forward axes.
        /// </summary>
        internal Vector3 GunnerPosition
        {
            get
            {
                return yawPivot != null
                    ? yawPivot.TransformPoint(new Vector3(0.68f, -0.55f, -0.74f))
                    : transform.position + transform.right * 0.68f - transform.forward * 0.74f;
            }
        }

        internal Vector3 LoaderPosition
        {
            get
            {
                return yawPivot != null
                    ? yawPivot.TransformPoint(new Vector3(-0.78f, -0.55f, -0.65f))
                    : transform.position - transform.right * 0.78f - transform.forward * 0.65f;
            }
        }

        internal Quaternion CrewRotation
        {
            get { return yawPivot != null ? yawPivot.rotation : transform.rotation; }
        }

        /// <summary>
        /// Grip points sit on the pitch pivot, so they follow elevation as well as traverse.
        /// Without a pivot both collapse to the gunner seat.
        /// </summary>
        internal Vector3 LeftGrip
        {
            get { return pitchPivot != null ? pitchPivot.TransformPoint(new Vector3(-0.18f, -0.08f, 0.19f)) : GunnerPosition; }
        }

        internal Vector3 RightGrip
        {
            get { return pitchPivot != null ? pitchPivot.TransformPoint(new Vector3(0.18f, -0.08f, 0.19f)) : GunnerPosition; }
        }

        /// <summary>
        /// The muzzle is 1.4 units along the pitch pivot's forward axis. It is the start point for
        /// every launch velocity, arc check and fired shell.
        /// </summary>
        Vector3 Muzzle
        {
            get { return pitchPivot != null ? pitchPivot.TransformPoint(new Vector3(0f, 0f, 1.4f)) : transform.position + Vector3.up; }
        }

        /// <summary>
        /// Does nothing if the marker already reports a mortar. Only the unit's yaw is copied, so
        /// the mount stays upright on sloped placement. HasMortar is set after the model exists and
        /// is cleared again in OnDestroy.
        /// </summary>
        internal static void Create(Landfall.TABS.Unit initial, MelsavelMortarOrigin0931260 marker)
        {
            if (initial == null || marker == null || marker.HasMortar) return;
            var mortar = new GameObject("Melsavel_Crew_Mortar_IndependentMount60");
            mortar.transform.position = initial.transform.position;
            mortar.transform.rotation = Quaternion.Euler(0, initial.transform.eulerAngles.y, 0);
            var controller = mortar.AddComponent<MelsavelCrewMortar0931260>();
            controller.original = initial;
            controller.origin = marker;
            controller.teamId = Convert.ToInt32(initial.Team);
            controller.ConstructModel();
            marker.HasMortar = true;
        }

        void ConstructModel()
        {
            var model = MelsavelShermanObj.CreateCrewMortarModelInstance();
            if (model != null)
            {
                model.transform.SetParent(transform, false);
                yawPivot = model.transform.Find("MortarYaw");
                pitchPivot = yawPivot != null ? yawPivot.Find("MortarPitch") : null;
            }
            if (yawPivot == null || pitchPivot == null)
            {
                if (model != null) Destroy(model);
                var shader = Shader.Find("Standard") ?? Shader.Find("Diffuse");
                fallbackPaint = new Material(shader) { color = new Color(0.29f, 0.33f, 0.20f) };
                var basePlate = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                basePlate.name = "MortarBaseFallback";
                basePlate.transform.SetParent(transform, false);
                basePlate.transform.localScale = new Vector3(0.75f, 0.06f, 0.75f);
                if (basePlate.GetComponent<Collider>() != null) Destroy(basePlate.GetComponent<Collider>());
                basePlate.GetComponent<Renderer>().sharedMaterial = fallbackPaint;

                yawPivot = new GameObject("MortarYaw").transform;
                yawPivot.SetParent(transform, false);
                yawPivot.localPosition = new Vector3(0f, 0.54f, 0f);
                pitchPivot = new GameObject("MortarPitch").transform;
                pitchPivot.SetParent(yawPivot, false);
                pitchPivot.localPosition = new Vector3(0f, 0.08f, 0.05f);
                var tube = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                tube.name = "MortarTubeFallback";
                tube.transform.SetParent(pitchPivot, false);
                tube.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                tube.transform.localPosition = new Vector3(0f, 0f, 0.65f);
                tube.transform.localScale = new Vector3(0.13f, 0.74f, 0.13f);
                if (tube.GetComponent<Collider>() != null) Destroy(tube.GetComponent<Collider>());
                tube.GetComponent<Renderer>().sharedMaterial = fallbackPaint;
            }

            // A negative X rotation raises the tube, so it starts at 72 degrees of elevation. The
            // three timers are staggered so grounding, the first scan and the first shot do not
            // happen in the same frame.
            pitchPivot.localRotation = Quaternion.Euler(-72f, 0f, 0f);
            nextTargetScan = Time.time + 0.2f;
            nextGroundScan = Time.time + 0.12f;
            nextShot = Time.time + 1.2f;
        }

        static bool Live(Landfall.TABS.Unit unit) { return unit != null && unit.data != null && !unit.data.Dead; }
        bool Friendly(Landfall.TABS.Unit unit) { return unit != null && Convert.ToInt32(unit.Team) == teamId; }

        /// <summary>
        /// Serves both as the target filter and the crew filter. It rejects dead units, aircraft,
        /// tanks, units without a blueprint entity, and any name containing one of the listed words
        /// in any letter case. A null name counts as empty and passes the name test.
        /// </summary>
        static bool Infantry(Landfall.TABS.Unit unit)
        {
            if (!Live(unit) || MelsavelGroundTargeting.IsAircraft(unit) || MelsavelStuGTargeting.IsTank(unit)
                || unit.unitBlueprint == null || unit.unitBlueprint.Entity == null) return false;
            string name = unit.unitBlueprint.Entity.Name ?? "";
            return name.IndexOf("Melsavel", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Cannon", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Artillery", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Mortar", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Catapult", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Ballista", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Emplacement", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Refuses the current gunner or loader, and any unit already mounted as crew on another
        /// mortar or on a light AA gun. The original unit is exempt from the Infantry test.
        /// </summary>
        bool CanRecruit(Landfall.TABS.Unit unit)
        {
            if (!Live(unit) || !Friendly(unit) || (unit != original && !Infantry(unit))
                || unit == gunner || unit == loader) return false;
            var existing = unit.GetComponent<MelsavelMortarCrewMember0931260>();
            if (existing != null && existing.Mounted) return false;
            var aa = unit.GetComponent<MelsavelLightAAGunner0931257>();
            return aa == null || !aa.Mounted;
        }

        /// <summary>
        /// Traces at about chest height, 0.8 up, from candidate to seat, ignoring unit colliders. A
        /// hit counts only if it lies more than 0.2 short of the seat, so geometry right at the
        /// seat does not block. Nearly coincident points return true without a raycast.
        /// </summary>
        bool Accessible(Landfall.TABS.Unit candidate, Vector3 seat)
        {
            Vector3 start = candidate.transform.position + Vector3.up * 0.8f;
            Vector3 delta = seat + Vector3.up * 0.8f - start;
            if (delta.sqrMagnitude < 0.05f) return true;
            foreach (RaycastHit hit in Physics.RaycastAll(start, delta.normalized, delta.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.GetComponentInParent<Landfall.TABS.Unit>() != null) continue;
                if (hit.distance < delta.magnitude - 0.2f) return false;
            }
            return true;
        }

        /// <summary>
        /// The search radius starts at RecruitRange squared, 30.25, and shrinks to each accepted
        /// candidate's squared distance. Candidates more than 2.5 above or below the seat are
        /// skipped. Accessible is raycast only for candidates already closer than the current best.
        /// The original unit never needs line of sight.
        /// </summary>
        Landfall.TABS.Unit NearestAvailable(Vector3 seat)
        {
            Landfall.TABS.Unit best = null;
            float bestDistance = RecruitRange * RecruitRange;
            foreach (var unit in MelsavelUnitRoster.All())
            {
                if (!CanRecruit(unit)) continue;
                Vector3 delta = seat - unit.transform.position;
                if (Mathf.Abs(delta.y) > 2.5f || delta.sqrMagnitude >= bestDistance) continue;
                if (unit != original && !Accessible(unit, seat)) continue;
                best = unit;
                bestDistance = delta.sqrMagnitude;
            }
            return best;
        }

        /// <summary>
        /// Runs every 0.55 s. A dead gunner is released and the loader, if alive, takes over
        /// through ChangeRole(false), with firing pushed back at least 1.1 s. A dead loader is
        /// cleared next. The gunner seat is then refilled, preferring the original unit. A loader
        /// is sought only once a live gunner exists. If Attach fails, the added component stays but
        /// the seat remains empty for the next scan.
        /// </summary>
        void Recruit()
        {
            if (Time.time < nextRecruitScan) return;
            nextRecruitScan = Time.time + 0.55f;
            if (!Live(gunner))
            {
                if (gunnerControl != null)
                {
                    gunnerControl.Release(true);
                    Destroy(gunnerControl);
                }
                gunner = null;
                gunnerControl = null;
                if (Live(loader) && loaderControl != null)
                {
                    gunner = loader;
                    gunnerControl = loaderControl;
                    gunnerControl.ChangeRole(false);
                    loader = null;
                    loaderControl = null;
                    nextShot = Mathf.Max(nextShot, Time.time + 1.1f);
                }
            }
            if (!Live(loader) && loaderControl != null)
            {
                loaderControl.Release(true);
                Destroy(loaderControl);
                loaderControl = null;
                loader = null;
            }
            if (gunner == null)
            {
                var gunnerCandidate = Live(original) && CanRecruit(original) ? original : NearestAvailable(GunnerPosition);
                if (gunnerCandidate != null && CanRecruit(gunnerCandidate))
                {
                    var role = gunnerCandidate.GetComponent<MelsavelMortarCrewMember0931260>();
                    if (role == null) role = gunnerCandidate.gameObject.AddComponent<MelsavelMortarCrewMember0931260>();
                    if (role.Attach(gunnerCandidate, this, false)) { gunner = gunnerCandidate; gunnerControl = role; nextShot = Time.time + 1f; }
                }
            }
            if (Live(gunner) && loader == null)
            {
                var loaderCandidate = NearestAvailable(LoaderPosition);
                if (loaderCandidate != null)
                {
                    var role = loaderCandidate.GetComponent<MelsavelMortarCrewMember0931260>();
                    if (role == null) role = loaderCandidate.gameObject.AddComponent<MelsavelMortarCrewMember0931260>();
                    if (role.Attach(loaderCandidate, this, true)) { loader = loaderCandidate; loaderControl = role; }
                }
            }
        }

        /// <summary>
        /// grounded is set before casting, so the snap happens once even when nothing is hit. The
        /// ray spans 3 above to 6 below the root. It takes the nearest walkable surface (normal.y
        /// at least 0.6) that is not a unit and not a dynamic rigidbody, then lifts the mortar 0.06
        /// above it.
        /// </summary>
        void SnapGround()
        {
            if (grounded || Time.time < nextGroundScan) return;
            grounded = true;
            RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * 3f, Vector3.down, 9f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.normal.y < 0.6f || hit.distance >= best) continue;
                if (hit.collider.GetComponentInParent<Landfall.TABS.Unit>() != null) continue;
                var body = hit.collider.attachedRigidbody;
                if (body != null && !body.isKinematic) continue;
                best = hit.distance;
                transform.position = new Vector3(transform.position.x, hit.point.y + 0.06f, transform.position.z);
            }
        }

        /// <summary>
        /// Prefers the unit's main rig position, falling back to its transform when the rig is
        /// absent. Returns Vector3.zero for null.
        /// </summary>
        internal static Vector3 CombatPosition(Landfall.TABS.Unit unit)
        {
            if (unit == null) return Vector3.zero;
            return unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
        }

        /// <summary>
        /// Casts five rays, one at the point and four 0.35 off it on X and Z, each from 3 above and
        /// 12 long. A hit counts only if it is walkable, static or kinematic, not part of a unit,
        /// and between 0.25 above and 8 below the point. The score is the drop below the point plus
        /// 0.25 for off-center rays. Example: center hit 1.0 below scores 1.0, side hit 0.8 below
        /// scores 1.05, so the center wins. On failure, floor stays equal to the input.
        /// </summary>
        internal static bool TryMortarGround116(Vector3 around, out Vector3 floor)
        {
            floor = around;
            float best = float.PositiveInfinity;
            bool found = false;
            Vector3[] offsets = new Vector3[] { Vector3.zero, new Vector3(0.35f, 0f, 0f), new Vector3(-0.35f, 0f, 0f),
                new Vector3(0f, 0f, 0.35f), new Vector3(0f, 0f, -0.35f) };
            for (int offset = 0; offset < offsets.Length; offset++)
            {
                RaycastHit[] hits = Physics.RaycastAll(around + offsets[offset] + Vector3.up * 3f,
                    Vector3.down, 12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits)
                {
                    Collider hitCollider = hit.collider;
                    if (hitCollider == null || hit.normal.y < 0.58f
                        || hit.point.y > around.y + 0.25f || hit.point.y < around.y - 8f
                        || hitCollider.GetComponentInParent<Landfall.TABS.Unit>() != null) continue;
                    Rigidbody body = hitCollider.attachedRigidbody;
                    if (body != null && !body.isKinematic) continue;
                    float vertical = Mathf.Max(0f, around.y - hit.point.y) + (offset == 0 ? 0f : 0.25f);
                    if (vertical >= best) continue;
                    best = vertical;
                    floor = hit.point;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns the ground under the unit's combat position lifted 0.08, or the combat position
        /// itself when no ground qualifies.
        /// </summary>
        internal static Vector3 GroundPoint(Landfall.TABS.Unit unit)
        {
            Vector3 around = CombatPosition(unit);
            Vector3 floor;
            return TryMortarGround116(around, out floor) ? floor + Vector3.up * 0.08f : around;
        }

        static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// Flight time rises linearly from 3.05 s at zero range to 3.60 s at MaxRange, and is
        /// clamped beyond it. Example: 35 units gives 3.05 + 0.5 × 0.55 = 3.325 s.
        /// </summary>
        static float FlightSeconds(float distance)
        {
            return 3.05f + Mathf.Clamp01(distance / MaxRange) * 0.55f;
        }

        /// <summary>
        /// Horizontal velocity is the displacement divided by flight time. The vertical part adds
        /// half of gravity times time to cancel the drop. Example: level target 35 away, flight
        /// 3.325 s gives about 10.5 horizontal and 48.2 upward.
        /// </summary>
        internal static Vector3 LaunchVelocity(Vector3 start, Vector3 impact, float flight)
        {
            Vector3 velocity = (impact - start) / flight;
            velocity.y += 0.5f * Gravity * flight;
            return velocity;
        }

        /// <summary>
        /// Evaluated at the full flight time, this returns exactly the impact point passed to
        /// LaunchVelocity.
        /// </summary>
        internal static Vector3 ArcPoint(Vector3 start, Vector3 velocity, float flightTime)
        {
            return start + velocity * flightTime + Vector3.down * (0.5f * Gravity * flightTime * flightTime);
        }

        /// <summary>
        /// Chooses the lowest score among live enemy infantry between MinRange and MaxRange. Score
        /// starts at horizontal distance and adds 16 for the unit shot within the last 17 s. It
        /// adds up to 9 for being within 5.6 of the last impact within 12 s, falling off linearly.
        /// It subtracts 1.5 for the current target and adds 35 near any live friendly (5.5 across,
        /// 3 vertically). Example: 30 away, shot 2 s ago, 2.8 from impact gives 30 + 16 + 4.5 =
        /// 50.5.
        /// </summary>
        void FindEnemy()
        {
            Landfall.TABS.Unit previous = target;
            Landfall.TABS.Unit best = null;
            float bestScore = float.PositiveInfinity;
            float recentlyFired = Time.time - lastFiredAt;
            Landfall.TABS.Unit[] roster = MelsavelUnitRoster.All();
            foreach (var unit in roster)
            {
                if (!Live(unit) || Friendly(unit) || !Infantry(unit)) continue;
                Vector3 point = CombatPosition(unit);
                float distance = HorizontalDistance(transform.position, point);
                if (distance < MinRange || distance > MaxRange) continue;
                float score = distance;
                if (recentlyFired < 17f && unit == lastFiredTarget) score += 16f;
                if (recentlyFired < 12f)
                {
                    float impactGap = HorizontalDistance(point, lastFiredImpact);
                    if (impactGap < 5.6f) score += 9f * (1f - impactGap / 5.6f);
                }
                if (unit == previous) score -= 1.5f;
                bool nearFriendly = false;
                foreach (var friend in roster)
                {
                    if (!Live(friend) || !Friendly(friend)) continue;
                    Vector3 friendPoint = CombatPosition(friend);
                    if (Mathf.Abs(friendPoint.y - point.y) < 3f && HorizontalDistance(friendPoint, point) < 5.5f)
                    {
                        nearFriendly = true;
                        break;
                    }
                }
                if (nearFriendly) score += 35f;
                if (score < bestScore) { bestScore = score; best = unit; }
            }
            // Movement samples are dropped whenever the chosen target changes, including to null.
            if (target != best)
            {
                movementSampleTarget = null;
                movementSampleCount = 0;
                movementVelocity = Vector3.zero;
            }
            target = best;
        }

        /// <summary>
        /// Updates the shared movement sample, so it is meant to be called once per frame for the
        /// current target. The first call for a unit only records a sample. Later samples at least
        /// 0.3 s apart estimate a horizontal velocity capped at 6 and blend it halfway into the
        /// running value.
        /// </summary>
        Vector3 PredictedGroundPoint(Landfall.TABS.Unit unit, float flight)
        {
            Vector3 now = GroundPoint(unit);
            Vector3 combat = CombatPosition(unit);
            if (movementSampleTarget != unit)
            {
                movementSampleTarget = unit;
                movementSamplePosition = combat;
                movementSampleTime = Time.time;
                movementVelocity = Vector3.zero;
                movementSampleCount = 0;
            }
            float elapsed = Time.time - movementSampleTime;
            if (elapsed >= 0.3f)
            {
                Vector3 observed = combat - movementSamplePosition;
                observed.y = 0f;
                Vector3 velocityEstimate = Vector3.ClampMagnitude(observed / Mathf.Max(elapsed, 0.01f), 6f);
                if (movementSampleCount > 0 && movementVelocity.sqrMagnitude > 0.25f
                    && velocityEstimate.sqrMagnitude > 0.25f
                    && Vector3.Dot(movementVelocity.normalized, velocityEstimate.normalized) < 0.35f)
                {
                    // A sharp reversal is likely route noise, so cut persistence sharply instead of bending into the wrong lead.
                    movementVelocity *= 0.3f;
                    // Resetting the count also resets confidence, so the lead is suppressed until
                    // two more samples agree.
                    movementSampleCount = 0;
                }
                movementVelocity = Vector3.Lerp(movementVelocity, velocityEstimate, 0.5f);
                movementSamplePosition = combat;
                movementSampleTime = Time.time;
                movementSampleCount = Mathf.Min(movementSampleCount + 1, 4);
            }
            // Confidence is 0 for sample counts of 0 or 1, 0.5 at 2 and 1 from 3 on. The count is
            // capped at 4.
            float confidence = Mathf.Clamp01((movementSampleCount - 1) / 2f);
            // Lead is about half the flight's travel, capped at 7. Example: 4 units/s, 3.3 s
            // flight, full confidence gives 4 × 3.3 × 0.52 ≈ 6.9.
            Vector3 lead = Vector3.ClampMagnitude(movementVelocity * (flight * 0.52f * confidence), 7f);
            Vector3 predicted = now + lead;
            Vector3 floor;
            // The led point is re-grounded. If no ground is found there, it falls back to the
            // current ground point rather than aiming at air.
            if (TryMortarGround116(predicted, out floor))
                predicted = floor + Vector3.up * 0.06f;
            else
                predicted = now;
            Vector3 offset = predicted - transform.position;
            Vector2 horizontal = new Vector2(offset.x, offset.z);
            // Only the horizontal part is clamped to MaxRange; the height of the predicted point
            // is kept.
            if (horizontal.magnitude > MaxRange)
            {
                horizontal = horizontal.normalized * MaxRange;
                predicted.x = transform.position.x + horizontal.x;
                predicted.z = transform.position.z + horizontal.y;
            }
            return predicted;
        }

        /// <summary>
        /// Walks the same arc as LaunchVelocity in 12 straight segments and raycasts each one. Unit
        /// colliders and dynamic rigidbodies are ignored. Hits within 1.8 of the impact on the last
        /// three segments (steps 10 to 12) are allowed, since the shell is landing there. Any other
        /// hit fails the check.
        /// </summary>
        bool ArcClear(Vector3 impact, float flight)
        {
            Vector3 start = Muzzle;
            Vector3 velocity = LaunchVelocity(start, impact, flight);
            Vector3 previous = start;
            const int samples = 12;
            for (int step = 1; step <= samples; step++)
            {
                float time = flight * step / samples;
                Vector3 point = ArcPoint(start, velocity, time);
                Vector3 span = point - previous;
                float length = span.magnitude;
                if (length < 0.01f) { previous = point; continue; }
                foreach (RaycastHit hit in Physics.RaycastAll(previous, span / length, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider == null || hit.collider.GetComponentInParent<Landfall.TABS.Unit>() != null) continue;
                    Rigidbody body = hit.collider.attachedRigidbody;
                    if (body != null && !body.isKinematic) continue;
                    if (HorizontalDistance(hit.point, impact) < 1.8f && step >= samples - 2) continue;
                    return false;
                }
                previous = point;
            }
            return true;
        }

        /// <summary>
        /// Yaw comes from the launch velocity in root space and pitch from it in yaw-pivot space,
        /// so the two pivots compose correctly. Both turn gradually, at 110 and 75 degrees per
        /// second. Elevation is clamped to 48–87 degrees and negated, because a negative X rotation
        /// raises the tube.
        /// </summary>
        void AimAt(Vector3 impact, float flight)
        {
            Vector3 velocity = LaunchVelocity(Muzzle, impact, flight);
            Vector3 local = transform.InverseTransformDirection(velocity);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            yawPivot.localRotation = Quaternion.RotateTowards(yawPivot.localRotation, Quaternion.Euler(0f, yaw, 0f), 110f * Time.deltaTime);

            Vector3 pivotLocal = yawPivot.InverseTransformDirection(velocity);
            float pitch = Mathf.Atan2(pivotLocal.y, new Vector2(pivotLocal.x, pivotLocal.z).magnitude) * Mathf.Rad2Deg;
            pitchPivot.localRotation = Quaternion.RotateTowards(pitchPivot.localRotation, Quaternion.Euler(-Mathf.Clamp(pitch, 48f, 87f), 0f, 0f), 75f * Time.deltaTime);
        }

        void LateUpdate()
        {
            // Grounding runs before the phase check, so the mortar settles even before battle
            // begins.
            SnapGround();
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle)
            {
                // Destroys the mortar once more than 0.15 s have passed since the last
                // battle-phase frame, but only if a battle frame was ever seen.
                if (battleStarted && Time.time - phaseLastActive > 0.15f) Destroy(gameObject);
                return;
            }
            phaseLastActive = Time.time;
            if (!battleStarted)
            {
                battleStarted = true;
                // On the first battle frame, the first shot is delayed 1.4 s and recruiting runs
                // at once.
                nextShot = Time.time + 1.4f;
                nextRecruitScan = Time.time;
            }
            Recruit();
            if (!Live(gunner))
            {
                if (MelsavelDiagnostics.Verbose && Time.time >= nextMortarStatusLog)
                {
                    nextMortarStatusLog = Time.time + 3f;
                    Debug.Log("[MelsavelMortar63] Waiting for a living gunner");
                }
                return; // No gunner, no shells.
            }
            // Crew are re-seated every frame so they follow the turning mount.
            if (gunnerControl != null) gunnerControl.Place();
            if (loaderControl != null) loaderControl.Place();
            // Targets are rescanned every 0.38 s, but any frame can end early below and leave the
            // current target.
            if (Time.time >= nextTargetScan) { nextTargetScan = Time.time + 0.38f; FindEnemy(); }
            if (!Live(target) || Friendly(target))
            {
                target = null;
                if (MelsavelDiagnostics.Verbose && Time.time >= nextMortarStatusLog)
                {
                    nextMortarStatusLog = Time.time + 3f;
                    Debug.Log("[MelsavelMortar63] Waiting: no eligible infantry target within 70 units");
                }
                return;
            }
            Vector3 targetGround;
            // No usable ground under the target: delay the next attempt.
            if (!TryMortarGround116(CombatPosition(target), out targetGround))
            {
                // Blocks firing for 0.65 s without dropping the target.
                nextBlockedRetry = Time.time + 0.65f;
                return;
            }
            // The current, unled ground impact is used for the range check, as the fallback
            // landing point and for the lead value in the log.
            Vector3 impact = targetGround + Vector3.up * 0.08f;
            float distance = HorizontalDistance(transform.position, impact);
            // A target that drifts outside the range ring is dropped together with its movement
            // samples.
            if (distance < MinRange || distance > MaxRange) { target = null; movementSampleTarget = null;
                movementSampleCount = 0; return; }

            // Two passes: estimate flight from current distance, predict where the target will be,
            // then recompute flight from the predicted distance. Aiming runs every frame, even
            // during reload, so the tube is already laid when the shell is ready.
            float estimatedFlight = FlightSeconds(distance);
            Vector3 predictedImpact = PredictedGroundPoint(target, estimatedFlight);
            float predictedDistance = HorizontalDistance(transform.position, predictedImpact);
            float flight = FlightSeconds(predictedDistance);
            AimAt(predictedImpact, flight);
            if (Time.time < nextShot || Time.time < nextBlockedRetry) return;
            Vector3 velocity = LaunchVelocity(Muzzle, predictedImpact, flight);
            // The error is the angle between the tube and the required launch direction. The
            // tolerance widens from 4° to 11° over 1.2 s past reload. Example: 0.6 s past reload
            // allows 7.5°.
            float aimError = Vector3.Angle(pitchPivot.forward, velocity);
            float loadedFor = Mathf.Max(0f, Time.time - nextShot);
            float allowableError = Mathf.Lerp(4f, 11f, Mathf.Clamp01(loadedFor / 1.2f));
            if (aimError > allowableError)
            {
                if (MelsavelDiagnostics.Verbose && Time.time >= nextMortarStatusLog)
                {
                    nextMortarStatusLog = Time.time + 3f;
                    Debug.Log("[MelsavelMortar63] Aiming: error=" + aimError.ToString("F1")
                        + " allowable=" + allowableError.ToString("F1")
                        + " reloadRemaining=0"
                        + " targetRange=" + predictedDistance.ToString("F1"));
                }
                return;
            }
            if (!ArcClear(predictedImpact, flight))
            {
                // A blocked arc holds fire for 1 s and drops the target so the next scan can
                // choose again.
                nextBlockedRetry = Time.time + 1f;
                if (MelsavelDiagnostics.Verbose && Time.time >= nextMortarStatusLog)
                {
                    nextMortarStatusLog = Time.time + 3f;
                    Debug.Log("[MelsavelMortar63] Arc blocked; trying another target");
                }
                target = null; // Avoid trapping the mortar on an unreachable target.
                return;
            }
            // Apply only a small cast scatter after geometry checks, leaving the
            // predictive lead as the dominant accuracy factor.
            Vector2 accuracy = Random.insideUnitCircle * 0.2f;
            predictedImpact.x += accuracy.x;
            predictedImpact.z += accuracy.y;
            // Scatter can push the point past MaxRange, so the horizontal clamp is applied again.
            Vector3 castDistance = predictedImpact - transform.position;
            Vector2 horizontalCast = new Vector2(castDistance.x, castDistance.z);
            if (horizontalCast.magnitude > MaxRange)
            {
                horizontalCast = horizontalCast.normalized * MaxRange;
                predictedImpact.x = transform.position.x + horizontalCast.x;
                predictedImpact.z = transform.position.z + horizontalCast.y;
            }
            Vector3 groundedImpact;
            // The scattered point is re-grounded. If that fails, the shell lands at the current
            // unled ground point.
            predictedImpact = TryMortarGround116(predictedImpact, out groundedImpact)
                ? groundedImpact + Vector3.up * 0.04f
                : impact;

            // The loader shortens the cycle from 7 s to 5 s only if alive at the moment of firing.
            float reload = Live(loader) ? CrewedReload : NormalReload;
            nextShot = Time.time + reload;
            // These three values drive the repeat-target and impact-area penalties in FindEnemy.
            lastFiredTarget = target;
            lastFiredImpact = predictedImpact;
            lastFiredAt = Time.time;
            // The shell's flight time is recomputed from the final impact distance. It can differ
            // slightly from the time used for aiming because of scatter and re-grounding.
            MelsavelMortarShell0931260.Fire(gunner, target, predictedImpact, Muzzle,
                FlightSeconds(HorizontalDistance(transform.position, predictedImpact)));
            if (MelsavelDiagnostics.Verbose || !logFirstShot)
            {
                Debug.Log("[MelsavelMortar67] Shot at " + (target != null ? target.name : "unknown")
                    + " impact=(" + predictedImpact.x.ToString("F1") + ", " + predictedImpact.z.ToString("F1")
                    + ") lead=" + HorizontalDistance(predictedImpact, impact).ToString("F1")
                    + " rootGap=" + (target != null ? HorizontalDistance(CombatPosition(target), target.transform.position).ToString("F1") : "0")
                    + " reload=" + reload.ToString("F1")
                    + "s; maxRange=70; loader=" + Live(loader));
            }
            logFirstShot = true;
            // Scan immediately after impact information is used to avoid repeated barrages on one target.
            nextTargetScan = Time.time;
        }

        /// <summary>
        /// Each crew member is released with a flag telling whether that unit is dead, and its role
        /// component is removed. The marker is cleared so a new mortar can be created there. The
        /// fallback material was made with new Material, so it is destroyed here.
        /// </summary>
        void OnDestroy()
        {
            if (gunnerControl != null) { gunnerControl.Release(!Live(gunner)); Destroy(gunnerControl); }
            if (loaderControl != null) { loaderControl.Release(!Live(loader)); Destroy(loaderControl); }
            if (origin != null) origin.HasMortar = false;
            if (fallbackPaint != null) Destroy(fallbackPaint);
        }
    }
}
