/*
 * Unity projectile component that detects hits by itself rather than trusting physics contacts. On
 * each physics step and each frame it sweeps the segment from the last recorded position to the
 * current one. It tests that segment against the visual shells of enemy tanks and against ordinary
 * colliders, and the nearest tank that no other collider blocks receives the infantry anti-tank
 * impact, after which the projectile destroys itself. The firing unit is looked up lazily: first
 * through Unit fields on child components, then as the nearest carrier of the weapon. Contacts on
 * the projectile itself, or relayed from its children, trigger an extra sweep that reaches 5 m
 * ahead, and age and distance limits end the flight.
 */
using System;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    /// <summary>
    /// Sweeps the projectile's path each step against enemy tank visual shells and world colliders,
    /// independently of physics contacts, and applies the infantry anti-tank impact to the first tank hit.
    /// </summary>
    public sealed class MelsavelInfantryATProjectile204 : MonoBehaviour
    {
        /// <summary>
        /// The unit credited with the shot. Every sweep is refused until this unit is set and still
        /// carries the weapon.
        /// </summary>
        private Unit source;
        /// <summary>
        /// Start of the next swept segment. Only Observe204 advances it, so contact callbacks sweep
        /// from the last observed position.
        /// </summary>
        private Vector3 previous;
        private Vector3 lastDirection;
        private float birth;
        private bool completed;
        private const float MaxDistance204 = 45f;
        private const float MaxAge204 = 4.30f;
        private float distanceTravelled;

        /// <summary>
        /// Resets every field so a re-enabled object starts fresh and the 0.35 s source lookup
        /// window restarts.
        /// </summary>
        private void OnEnable()
        {
            birth = Time.time;
            previous = transform.position;
            lastDirection = transform.forward;
            distanceTravelled = 0f;
            completed = false;
            source = null;
        }

        /// <summary>
        /// Searches only during the first 0.35 s and only while no source is set. The reflection
        /// pass checks fields declared on each child component's type and up to two base types, and
        /// it takes the first Unit value that carries the weapon. Exceptions from GetValue are
        /// swallowed.
        /// </summary>
        private void FindSource204()
        {
            if (source != null || Time.time - birth > 0.35f) return;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (Component component in GetComponentsInChildren<Component>(true))
            {
                if (component == null || component == this) continue;
                Type type = component.GetType();
                for (int depth = 0; depth < 3 && type != null; depth++, type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(flags | BindingFlags.DeclaredOnly))
                    {
                        if (!typeof(Unit).IsAssignableFrom(field.FieldType)) continue;
                        try
                        {
                            Unit candidate = field.GetValue(component) as Unit;
                            if (!MelsavelInfantryATWeapon204.CarriedBy(candidate)) continue;
                            source = candidate;
                            return;
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Fallback: the nearest unit carrying the weapon, within 7 m.
            float best = 49f;
            // The value 49 is 7 m squared. A candidate's distance is the smaller of its root and
            // main-rig distances: for example, root at 8 m (64) and rig at 6 m (36) gives 36,
            // which beats 49.
            foreach (Unit candidate in MelsavelUnitRoster.All())
            {
                if (!MelsavelInfantryATWeapon204.CarriedBy(candidate)) continue;
                float d = (candidate.transform.position - transform.position).sqrMagnitude;
                if (candidate.data != null && candidate.data.mainRig != null)
                    d = Mathf.Min(d, (candidate.data.mainRig.position - transform.position).sqrMagnitude);
                if (d < best) { best = d; source = candidate; }
            }
        }

        /// <summary>
        /// Calls FindSource204 first so that a missing source is retried on every sweep within the
        /// lookup window.
        /// </summary>
        private bool SourceReady204()
        {
            FindSource204();
            return MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle &&
                   MelsavelInfantryATWeapon204.CarriedBy(source);
        }

        /// <summary>
        /// Returns true only when the impact hook accepts the hit. The segment is clipped to the
        /// remaining 45 m budget: with 44 m travelled, a 3 m step is searched for only 1 m.
        /// </summary>
        private bool Sweep204(Vector3 start, Vector3 delta)
        {
            if (completed || !SourceReady204()) return false;
            float length = delta.magnitude;
            if (length < 0.015f || length > 25f) return false;
            float remaining = Mathf.Min(length, MaxDistance204 - distanceTravelled);
            if (remaining < 0.015f) return false;
            Vector3 direction = delta / length;
            lastDirection = direction;

            // Starting 1 mm past the end lets a hit exactly at the segment end still count.
            float bestDistance = remaining + 0.001f;
            Unit bestTank = null;
            string shape = "none";
            foreach (Unit tank in MelsavelUnitRoster.All())
            {
                // Skips non-Melsavel units, the shooter, dead units or units without data, and
                // units on the shooter's team.
                if (!MelsavelTankArmorHooks.IsMelsavelTank(tank) || tank == source ||
                    tank.data == null || tank.data.Dead || tank.Team == source.Team) continue;
                WW2TankVisual visual = tank.GetComponent<WW2TankVisual>();
                float hit;
                string localShape;
                if (visual == null || !visual.TryVisualShellHit195(start, direction, remaining,
                    out hit, out localShape)) continue;
                if (hit < bestDistance) { bestDistance = hit; bestTank = tank; shape = localShape; }
            }

            // ~4 masks out layer 2, the Ignore Raycast layer. Triggers are ignored. RaycastAll
            // results are unordered, but the minimum comparison below makes the order irrelevant.
            RaycastHit[] ordinary = Physics.RaycastAll(start, direction, remaining, ~4,
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit raw in ordinary)
            {
                Collider collider = raw.collider;
                // Tank colliders are skipped because tanks are judged only by their visual shells.
                // Any other collider more than 1 cm nearer than the current best clears the tank,
                // so terrain or a wall blocks the shot.
                if (collider == null || collider.transform.IsChildOf(transform) ||
                    collider.transform.IsChildOf(source.transform)) continue;
                Unit tank = collider.GetComponentInParent<Unit>();
                if (tank == null && collider.attachedRigidbody != null) tank = collider.attachedRigidbody.GetComponentInParent<Unit>();
                if (tank != null && MelsavelTankArmorHooks.IsMelsavelTank(tank)) continue;
                if (raw.distance < bestDistance - 0.01f) { bestTank = null; bestDistance = raw.distance; shape = "blocked"; }
            }
            if (bestTank == null) return false;

            Vector3 point = start + direction * bestDistance;
            // If the hook declines, the projectile keeps flying and may hit later.
            if (!MelsavelTankArmorHooks.ApplyInfantryATImpact204(source, bestTank, point,
                direction, shape)) return false;
            completed = true;
            Destroy(gameObject);
            return true;
        }

        // Observe the projectile's movement on both physics and frame updates.
        private void FixedUpdate() { Observe204(); }
        private void LateUpdate() { Observe204(); }

        /// <summary>
        /// Steps under about 1.7 cm (0.0003 squared) are left to accumulate. A jump over 25 m is
        /// treated as a teleport: it resets the start point without sweeping or adding distance.
        /// Distance counts the full step even when the sweep was clipped or missed.
        /// </summary>
        private void Observe204()
        {
            if (completed || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return;
            FindSource204();
            Vector3 now = transform.position;
            Vector3 delta = now - previous;
            if (delta.sqrMagnitude > 0.00030f)
            {
                if (delta.magnitude > 25f) { previous = now; return; }
                Sweep204(previous, delta);
                distanceTravelled += delta.magnitude;
                previous = now;
            }
            // Expires after 4.3 s or 45 m, whichever comes first.
            if (Time.time - birth > MaxAge204 || distanceTravelled >= MaxDistance204)
            {
                completed = true;
                Destroy(gameObject);
            }
        }

        private void OnCollisionEnter(Collision hit)
        {
            if (completed || hit == null || hit.collider == null) return;
            Vector3 now = transform.position;
            // The axis prefers actual movement since the last observation, then the last swept
            // direction, then forward. The 5 m extension catches a tank shell just beyond the
            // contact point.
            Vector3 axis = lastDirection.sqrMagnitude > 0.1f ? lastDirection.normalized : transform.forward;
            Vector3 movement = now - previous;
            if (movement.sqrMagnitude > 0.0001f) axis = movement.normalized;
            Sweep204(previous, now - previous + axis * 5f);
        }

        private void OnTriggerEnter(Collider hit)
        {
            if (completed || hit == null) return;
            Vector3 axis = lastDirection.sqrMagnitude > 0.1f ? lastDirection.normalized : transform.forward;
            // Trigger contacts carry no movement check, so the axis comes only from the last
            // direction or forward.
            Sweep204(previous, transform.position - previous + axis * 5f);
        }

        /// <summary>
        /// Entry point for the child relay, sweeping the same way as a trigger contact.
        /// </summary>
        internal void ContactFromChild204()
        {
            if (completed) return;
            Vector3 axis = lastDirection.sqrMagnitude > 0.1f ? lastDirection.normalized : transform.forward;
            Sweep204(previous, transform.position - previous + axis * 5f);
        }
    }

    /// <summary>
    /// Forwards physical contacts on child objects to the parent projectile.
    /// </summary>
    public sealed class MelsavelInfantryATContactRelay204 : MonoBehaviour
    {
        /// <summary>
        /// Cached on first contact. The lookup repeats on later contacts while no parent has been
        /// found.
        /// </summary>
        private MelsavelInfantryATProjectile204 parent204;

        private void OnCollisionEnter(Collision hit)
        {
            if (parent204 == null) parent204 = GetComponentInParent<MelsavelInfantryATProjectile204>();
            if (parent204 != null) parent204.ContactFromChild204();
        }

        private void OnTriggerEnter(Collider hit)
        {
            if (parent204 == null) parent204 = GetComponentInParent<MelsavelInfantryATProjectile204>();
            if (parent204 != null) parent204.ContactFromChild204();
        }
    }
}
