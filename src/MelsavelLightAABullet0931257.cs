/*
 * Simulates a light anti-aircraft bullet as a GameObject stepped by hand in FixedUpdate rather
 * than as a physics body. Fire creates it with a fixed speed, range and lifetime, plus a tracer
 * line. Each physics step then checks the segment the bullet would travel against world colliders,
 * against every enemy flying MelsavelFighterAI with a relative-motion sweep, and against the
 * intended ground target as a sphere. The nearest of these wins. An enemy unit that is hit takes
 * fixed damage, and any hit ends the bullet; with no hit, it advances and redraws its tracer.
 */
#nullable enable
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.Gameplay;
using HarmonyLib;

namespace VallaTec {
    public sealed class MelsavelLightAABullet0931257 : MonoBehaviour {
        Unit? shooter, intended;
        Vector3 velocity; float expiry, distanceLeft; LineRenderer? trail;
        static Material? tracerMaterial;
        internal static void Fire(Unit? source, Unit? target, Vector3 from, Vector3 direction) {
            // Directions shorter than about 0.32 units are rejected before normalising.
            if (source == null || target == null || direction.sqrMagnitude < .1f) return;
            var g = new GameObject("Melsavel_LightAA_GameBullet");
            g.transform.position = from;
            var b = g.AddComponent<MelsavelLightAABullet0931257>();
            b.shooter = source; b.intended = target; b.velocity = direction.normalized * 175f;
            // At 175 units per second the 109-unit anti-aircraft range is used up after about 0.62
            // seconds, so range normally ends the flight before the 1.25 second expiry.
            b.distanceLeft = MelsavelGroundTargeting.IsAircraft(target)?109f:48f; b.expiry = Time.time + 1.25f;
            // One material is created lazily and shared by all tracers.
            if (tracerMaterial == null) { var s = Shader.Find("Sprites/Default") ?? Shader.Find("Standard"); tracerMaterial = new Material(s); tracerMaterial.color = new Color(1f,.8f,.35f); }
            b.trail = g.AddComponent<LineRenderer>(); b.trail.sharedMaterial = tracerMaterial; b.trail.positionCount = 2;
            b.trail.useWorldSpace = true; b.trail.startWidth = .036f; b.trail.endWidth = .011f;
            b.trail.startColor = new Color(1f,.89f,.58f,.94f); b.trail.endColor = new Color(1f,.61f,.15f,.2f);
            b.trail.SetPosition(0,from); b.trail.SetPosition(1,from);
        }
        static bool Alive(Unit? u) => u != null && u.data != null && !u.data.Dead;
        /// <summary>
        /// Ray-sphere test for a unit-length direction, solving |start + t*direction - center| =
        /// radius: start at the origin, centre 5 ahead and radius 1 give b=-5, c=24, disc=1 and
        /// entry 4. A start inside the sphere gives entry 0.
        /// </summary>
        static bool SegmentSphere(Vector3 start, Vector3 direction, float distance, Vector3 center, float radius, out float entry) {
            var toCenter = start - center;
            float b = Vector3.Dot(toCenter, direction), c = toCenter.sqrMagnitude - radius * radius, disc = b * b - c;
            entry = float.PositiveInfinity;
            if (disc < 0f) return false;
            entry = c <= 0f ? 0f : -b - Mathf.Sqrt(disc);
            return entry >= 0f && entry <= distance;
        }
        /// <summary>
        /// Solves |relative + t*relativeStep| = radius for t in [0,1], treating the plane as a
        /// sphere and moving the bullet relative to it. Example: relative (-10,0,0), relativeStep
        /// (20,0,0) and radius 2.1 give a=400, b=-200, c=95.59, disc=1764 and fraction
        /// (200-42)/400=0.395, where the gap is exactly 2.1. Starting inside returns 0; no relative
        /// motion returns false.
        /// </summary>
        static bool SweptAircraftEntry(Vector3 bulletStart, Vector3 bulletStep,
            Vector3 planeStart, Vector3 planeStep, float radius, out float fraction) {
            fraction = float.PositiveInfinity;
            var relative = bulletStart - planeStart;
            var relativeStep = bulletStep - planeStep;
            float c = Vector3.Dot(relative, relative) - radius * radius;
            if (c <= 0f) { fraction = 0f; return true; }
            float a = Vector3.Dot(relativeStep, relativeStep);
            if (a < 1e-6f) return false;
            float b = Vector3.Dot(relative, relativeStep);
            float disc = b * b - a * c;
            if (disc < 0f) return false;
            var sqrt = Mathf.Sqrt(disc);
            float root = (-b - sqrt) / a;
            if (root < 0f || root > 1f) return false;
            fraction = root;
            return true;
        }
        void FixedUpdate() {
            if (!Alive(shooter) || Time.time >= expiry || distanceLeft < .01f) { Destroy(gameObject); return; }
            Vector3 start = transform.position;
            // The last step is shortened to the remaining range, so the bullet never flies past
            // it.
            var step = Vector3.ClampMagnitude(velocity*Time.fixedDeltaTime, distanceLeft);
            float length = step.magnitude; if (length < 1e-4f) { Destroy(gameObject); return; }
            var direction = step/length;
            // entry starts just beyond the step so that any hit inside it qualifies; each later
            // candidate must be nearer, which yields the closest hit across all three checks.
            float entry = length+.001f; Unit? hit = null; bool struck = false;

            // Mask -5 clears bit 2, so every layer except layer 2 is tested, and triggers are
            // ignored. A collider not under any Unit, such as terrain, still stops the bullet with
            // hit left null.
            var hits = Physics.RaycastAll(start, direction, length, -5, QueryTriggerInteraction.Ignore);
            foreach (var h in hits) {
                if (h.collider == null || h.distance >= entry) continue;
                var unit = h.collider.GetComponentInParent<Unit>();
                if (unit == shooter) continue;
                // Aircraft colliders are skipped here because aircraft are handled by the swept
                // test below.
                if (unit != null && unit.GetComponent<MelsavelFighterAI>() != null) continue;
                entry = h.distance; hit = unit; struck = true;
            }
            foreach (var fighter in MelsavelFighterAI.Aircraft) {
                if (fighter == null || !fighter.IsFlying || fighter.AircraftUnit == null ||
                    fighter.AircraftUnit.Team == shooter.Team) continue;
                var planeStep = fighter.AircraftVelocity*Time.fixedDeltaTime;
                var planePosition = fighter.AircraftPosition;
                // Sweeps once over the plane's last step and once over its next step, keeping the
                // earlier hit; the fraction is then scaled by the step length into a distance
                // comparable with entry.
                bool directHit = SweptAircraftEntry(start, step, planePosition-planeStep,
                    planeStep, 2.1f, out float directFraction);
                bool currentOverlap = SweptAircraftEntry(start, step, planePosition, planeStep,
                    2.1f, out float currentFraction);
                if (!directHit && !currentOverlap) continue;
                float aircraftEntry = (directHit ? currentOverlap
                    ? Mathf.Min(directFraction, currentFraction) : directFraction
                    : currentFraction) * length;
                if (aircraftEntry >= entry) continue;
                entry = aircraftEntry; hit = fighter.AircraftUnit; struck = true;
            }
            // Only the intended ground target gets this sphere test, with radius 0.63 centred 0.22
            // above its aim point.
            if (Alive(intended) && intended.Team != shooter.Team &&
                !MelsavelGroundTargeting.IsAircraft(intended)) {
                var aim = MelsavelGroundTargeting.AimTransform(intended);
                if (aim != null && SegmentSphere(start,direction,length,aim.position+Vector3.up*.22f,.63f,out float g) && g < entry) { entry=g; hit=intended; struck=true; }
            }

            if (struck) {
                if (Alive(hit) && hit.Team!=shooter.Team) {
                    // Tanks take no damage, but the bullet still stops on them.
                    if (!MelsavelStuGTargeting.IsTank(hit) && hit.data.healthHandler!=null) {
                        float damage = MelsavelGroundTargeting.IsAircraft(hit)?25f:20f; hit.data.healthHandler.TakeDamage(damage,Vector3.zero,shooter,0);
                    }
                }
                // The final tracer spans from the impact point back to where this step began.
                if (trail!=null) { trail.SetPosition(0,start+direction*entry); trail.SetPosition(1,start); }
                Destroy(gameObject);
            } else {
                transform.position=start+step; distanceLeft-=length;
                if (trail!=null) { trail.SetPosition(0,transform.position); trail.SetPosition(1,transform.position-direction*1.35f); }
            }
        }
    }
}
