/*
 * Simulates a falling bomb with no collider, moved by hand in FixedUpdate under constant gravity.
 * Drop builds a host object with the capsule visual as a child and sets the owner, the initial
 * velocity and a 12 s lifetime. Each physics step raycasts along that step's displacement. The
 * nearest hit on a living ground unit, or on a fairly flat static surface, calls Explode. Explode
 * moves the blast point down onto nearby ground and damages units within 8 m, with falloff. It
 * skips the owner, units with MelsavelFighterAI and dead units, then shows a short orange sphere.
 * ApplyingDamage is true only while a bomb's TakeDamage call is running.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
namespace VallaTec
{
    /// <summary>Projectile that detonates when it reaches ground.</summary>
    public class MelsavelDiveBomb : MonoBehaviour
    {
        /// <summary>
        /// The owner is never hit or damaged. If it is destroyed, the bomb is removed without
        /// exploding.
        /// </summary>
        private Unit owner;
        private Vector3 velocity;
        private float expires;
        /// <summary>
        /// Set once by Explode so that later FixedUpdate or Explode calls do nothing.
        /// </summary>
        private bool detonated;
        private static Material bombMaterial;
        private static Material blastMaterial;

        /// <summary>Blast radius and damage falloff.</summary>
        private const float BlastRadius = 8f;
        /// <summary>
        /// Inside 2 m the full 1900 applies, falling to 60 at the 8 m edge before ScaleDamage.
        /// </summary>
        private const float FullDamageRadius = 2f;
        private const float MaximumBombDamage = 1900f;
        private const float EdgeBombDamage = 60f;
        /// <summary>
        /// Reset in a finally block, so it cannot stay true after a failed damage call.
        /// </summary>
        internal static bool ApplyingDamage;

        /// <summary>Creates the bomb visual without a collider.</summary>
        internal static GameObject CreateVisual()
        {
            GameObject bomb = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            bomb.name = "Melsavel_HeavyBomb";
            Collider visualCollider = bomb.GetComponent<Collider>();
            // Disabled at once because Destroy only takes effect at the end of the frame. Without
            // this, the bomb's own raycasts, which start inside the capsule, could hit it.
            visualCollider.enabled = false;
            UnityEngine.Object.Destroy(visualCollider);
            bomb.transform.localScale = new Vector3(0.6f, 1.1f, 0.6f);
            // Turning 90° about X lays the capsule's long axis along local forward, which
            // FixedUpdate aligns with the velocity.
            bomb.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            if (bombMaterial == null)
            {
                bombMaterial = new Material(Shader.Find("Standard"));
                bombMaterial.color = new Color(0.18f, 0.2f, 0.12f);
            }
            bomb.GetComponent<Renderer>().sharedMaterial = bombMaterial;
            return bomb;
        }

        internal static void Drop(Unit source, Vector3 position, Vector3 initialVelocity)
        {
            GameObject projectileHost = new GameObject("Melsavel_DiveBomb_Projectile");
            projectileHost.transform.position = position;
            GameObject bomb = CreateVisual(); bomb.transform.SetParent(projectileHost.transform, false);
            MelsavelDiveBomb projectile = projectileHost.AddComponent<MelsavelDiveBomb>();
            projectile.owner = source;
            projectile.velocity = initialVelocity;
            projectile.expires = Time.time + 12f;
        }

        /// <summary>
        /// Any living unit without MelsavelFighterAI counts as ground.
        /// </summary>
        private static bool IsGroundUnit(Unit unit)
        {
            return unit != null && unit.data != null && !unit.data.Dead &&
                   unit.GetComponent<MelsavelFighterAI>() == null;
        }

        private void FixedUpdate()
        {
            if (detonated) return;
            if (owner == null || Time.time >= expires) { UnityEngine.Object.Destroy(gameObject); return; }

            const float gravity = 9.81f;
            float dt = Time.fixedDeltaTime;
            Vector3 oldP = transform.position;
            // The exact constant-gravity displacement (v·dt + ½g·dt²), taken before the velocity
            // is updated. From rest with dt 0.02, the bomb drops 0.001962 m and v becomes 0.1962
            // m/s down.
            Vector3 displacement = velocity * dt + Vector3.down * (0.5f * gravity * dt * dt);
            velocity += Vector3.down * (gravity * dt);

            // Near-zero steps skip the cast, because normalized would give a zero direction.
            if (displacement.sqrMagnitude > 0.00001f)
            {
                // The mask ~4 leaves out layer 2, Unity's Ignore Raycast layer. Only this step's
                // segment is swept.
                RaycastHit[] segment = Physics.RaycastAll(transform.position, displacement.normalized, displacement.magnitude, ~4, QueryTriggerInteraction.Ignore);
                float bestDistance = float.MaxValue;
                Vector3 bestPoint = Vector3.zero;
                foreach (RaycastHit hit in segment)
                {
                    if (hit.collider == null) continue;
                    Unit hitUnit = hit.collider.GetComponentInParent<Unit>();
                    // Bombs ignore the bomber and aircraft, but a living ground
                    // unit or upward-facing static surface ends the trajectory.
                    if (hitUnit != null)
                    {
                        if (hitUnit == owner) continue;
                        if (!IsGroundUnit(hitUnit)) continue;
                    }
                    else if (hit.normal.y < 0.4f || hit.collider.attachedRigidbody != null) continue;
                    if (hit.distance < bestDistance)
                    {
                        bestDistance = hit.distance;
                        bestPoint = hit.point;
                    }
                }
                if (bestDistance < float.MaxValue)
                {
                    Explode(bestPoint);
                    return;
                }
            }

            // With no valid hit, the bomb moves the full step.
            transform.position += displacement;
            // A near-zero velocity is skipped, because LookRotation needs a non-zero direction.
            if (velocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(velocity);
        }

        private static Vector3 GroundedBlastPoint(Vector3 contact)
        {
            // Move the blast down onto the highest static ground surface within
            // 6 m below the contact; units and physics bodies are ignored.
            RaycastHit[] drop = Physics.RaycastAll(
                contact + Vector3.up * 1.5f,
                Vector3.down,
                80f,
                ~4,
                QueryTriggerInteraction.Ignore);
            // Candidates up to 1 m above the contact are accepted. For a contact at y 10 with
            // ground at 5, the blast sits at 5.35. Ground at 3 is 7 m down, so the contact is
            // kept.
            float groundY = float.NegativeInfinity;
            foreach (RaycastHit candidate in drop)
            {
                if (candidate.collider == null || candidate.normal.y < 0.45f) continue;
                if (candidate.collider.GetComponentInParent<Unit>() != null ||
                    candidate.collider.attachedRigidbody != null) continue;
                if (candidate.point.y <= contact.y + 1f && candidate.point.y > groundY)
                {
                    groundY = candidate.point.y;
                }
            }
            if (groundY > float.NegativeInfinity && contact.y - groundY <= 6f)
            {
                return new Vector3(contact.x, groundY + 0.35f, contact.z);
            }
            return contact;
        }

        private void Explode(Vector3 point)
        {
            if (detonated) return;
            // Set before any damage, so a second call returns at once.
            detonated = true;
            point = GroundedBlastPoint(point);
            // Every Unit in the scene is checked. Distance is measured to mainRig when present,
            // otherwise to the transform.
            Unit[] allUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
            int affected = 0;
            foreach (Unit u in allUnits)
            {
                if (u == null || u.data == null || u.data.Dead) continue;
                if (u == owner) continue;
                if (u.GetComponent<MelsavelFighterAI>() != null) continue;
                float d = Vector3.Distance(u.data.mainRig != null ? u.data.mainRig.position : u.transform.position, point);
                if (d > BlastRadius) continue;
                Damagable hp = u.data.healthHandler;
                if (hp == null) continue;
                try
                {
                    ApplyingDamage = true;
                    // Full damage inside the inner radius, quadratic falloff to the edge.
                    float outer = Mathf.Clamp01((d - FullDamageRadius) / (BlastRadius - FullDamageRadius));
                    float inverse = 1f - outer;
                    float baseDamage = Mathf.Lerp(EdgeBombDamage, MaximumBombDamage, inverse * inverse);
                    // The base value goes through MelsavelAircraftBalance201.ScaleDamage, with a
                    // zero direction and the owner as the source.
                    hp.TakeDamage(MelsavelAircraftBalance201.ScaleDamage(baseDamage), Vector3.zero, owner, DamageType.Bullet);
                    affected++;
                }
                catch (Exception ex)
                {
                    // A failure on one unit is logged and the loop goes on with the rest.
                    Debug.LogWarning("[MelsavelBomber] Blast damage: " + ex.Message);
                }
                finally
                {
                    ApplyingDamage = false;
                }
            }
            Debug.Log("[MelsavelBomber-v171] Bomb detonation: affected " + affected + " ground units at " + point.ToString("F1") +
                " | radius=" + BlastRadius.ToString("F1") + " | max=" + MelsavelAircraftBalance201.ScaleDamage(MaximumBombDamage).ToString("F0") + " damage (105%)");

            GameObject blast = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            blast.name = "Melsavel_BombBlast";
            blast.transform.position = point;
            // Scale 16 is the blast diameter, so the sphere shows the full damage radius.
            blast.transform.localScale = Vector3.one * (BlastRadius * 2f);
            // Disabled first because the Destroy that follows is deferred.
            blast.GetComponent<Collider>().enabled = false;
            UnityEngine.Object.Destroy(blast.GetComponent<Collider>());
            if (blastMaterial == null)
            {
                blastMaterial = new Material(Shader.Find("Sprites/Default"));
                blastMaterial.color = new Color(1f, 0.45f, 0.06f, 0.65f);
            }
            blast.GetComponent<Renderer>().sharedMaterial = blastMaterial;
            // The flash lasts 0.25 s, while the bomb host is destroyed at the end of this frame.
            UnityEngine.Object.Destroy(blast, 0.25f);
            UnityEngine.Object.Destroy(gameObject);
        }
    }

}
