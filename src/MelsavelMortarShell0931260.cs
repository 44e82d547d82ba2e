/*
 * Launches a visible mortar shell and resolves its impact. Fire snaps the target point to mortar
 * ground through TryMortarGround116 and builds a capsule without a collider. It attaches this
 * controller with a launch velocity from LaunchVelocity and adds a two-point tracer. FixedUpdate
 * moves the shell along ArcPoint by elapsed time and raycasts the segment travelled since the last
 * step as a contact fuse. At flight end it either detonates or removes itself. Explode damages
 * nearby enemy units by distance and spawns the shared impact effect.
 */
using System;
using Landfall.TABS;
using UnityEngine;
namespace VallaTec
{
    // Fire THE visible mortar/artillery shell, not a remote-explosion imitation. The
    // shell is a real GameObject that follows a ballistic arc in flight (a contact fuse
    // lets a structure in its path stop it early) and otherwise detonates at the
    // predicted ground impact, or is discarded when no safe ground remains there.
    public sealed class MelsavelMortarShell0931260 : MonoBehaviour
    {
        private Unit shooter; private Unit intendedTarget;
        private Vector3 launchPoint; private Vector3 launchVelocity; private Vector3 impactPoint;
        private float firedAt; private float duration; private bool exploded;
        private LineRenderer tracer;
        private static Material shellPaint; private static Material tracerPaint; private static Material smokePaint;

        internal static void Fire(Unit owner, Unit intended, Vector3 groundImpact, Vector3 muzzle, float flight)
        {
            if (owner == null || owner.data == null || owner.data.Dead) { return; }
            Vector3 result;
            // With no valid ground at the target, nothing is fired.
            if (!MelsavelCrewMortar0931260.TryMortarGround116(groundImpact, out result)) { return; }
            // Lifts the impact point 0.04 above the ground.
            groundImpact = result + Vector3.up * 0.04f;
            GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            shell.name = "Melsavel_CrewMortar_VisibleHighArcShell60";
            Collider staticCollider = shell.GetComponent<Collider>();
            // The primitive's collider is removed, so the shell never collides physically. Hits
            // are found only by the raycasts in FixedUpdate.
            if (staticCollider != null) { staticCollider.enabled = false; UnityEngine.Object.Destroy(staticCollider); }
            shell.transform.position = muzzle; shell.transform.localScale = new Vector3(0.12f, 0.25f, 0.12f);
            // The materials are static, created on first use and shared by every shell and puff.
            if (shellPaint == null) { Shader s = Shader.Find("Standard") ?? Shader.Find("Sprites/Default"); shellPaint = new Material(s); shellPaint.color = new Color(0.29f, 0.30f, 0.25f); }
            shell.GetComponent<Renderer>().sharedMaterial = shellPaint;
            MelsavelMortarShell0931260 controller = shell.AddComponent<MelsavelMortarShell0931260>();
            controller.shooter = owner; controller.intendedTarget = intended; controller.launchPoint = muzzle;
            // Flight time is floored at 0.5 s; for example, a requested 0.2 becomes 0.5.
            controller.impactPoint = groundImpact; controller.duration = Mathf.Max(0.5f, flight);
            controller.launchVelocity = MelsavelCrewMortar0931260.LaunchVelocity(muzzle, groundImpact, controller.duration);
            controller.firedAt = Time.time;
            if (tracerPaint == null) { Shader s = Shader.Find("Sprites/Default") ?? Shader.Find("Standard"); tracerPaint = new Material(s); tracerPaint.color = new Color(0.95f, 0.88f, 0.65f, 0.65f); }
            controller.tracer = shell.AddComponent<LineRenderer>(); controller.tracer.sharedMaterial = tracerPaint;
            controller.tracer.positionCount = 2; controller.tracer.startWidth = 0.09f; controller.tracer.endWidth = 0f;
            // Both tracer points start at the muzzle, so no line shows before the first step.
            controller.tracer.SetPosition(0, muzzle); controller.tracer.SetPosition(1, muzzle);
            MuzzlePuff(muzzle);
        }

        private static void MuzzlePuff(Vector3 position)
        {
            GameObject puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            puff.name = "MelsavelMortar60_MuzzleSmoke";
            Collider staticCollider = puff.GetComponent<Collider>();
            if (staticCollider != null) { staticCollider.enabled = false; UnityEngine.Object.Destroy(staticCollider); }
            puff.transform.position = position;
            puff.transform.localScale = Vector3.one * 0.85f;
            if (smokePaint == null) { Shader s = Shader.Find("Standard") ?? Shader.Find("Sprites/Default"); smokePaint = new Material(s); smokePaint.color = new Color(0.60f, 0.58f, 0.50f); }
            puff.GetComponent<Renderer>().sharedMaterial = smokePaint;
            // The smoke puff disappears after 0.33 s.
            UnityEngine.Object.Destroy(puff, 0.33f);
        }

        private void FixedUpdate()
        {
            if (exploded) { return; }
            // If the shooter is gone or the battle phase has ended, the shell is removed without
            // exploding.
            if (shooter == null || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) { UnityEngine.Object.Destroy(gameObject); return; }
            // Elapsed time is clamped, so the shell never moves past the arc's final point.
            float elapsed = Mathf.Clamp(Time.time - firedAt, 0f, duration);
            Vector3 next = MelsavelCrewMortar0931260.ArcPoint(launchPoint, launchVelocity, elapsed);
            Vector3 current = transform.position; Vector3 sweep = next - current; float sweepDistance = sweep.magnitude;
            if (sweepDistance > 0.001f)
            {
                // hitDistance starts just beyond the segment, so any contact on it qualifies. The
                // loop keeps the nearest one.
                float hitDistance = sweepDistance + 0.01f; Vector3 hitPoint = next; bool hit = false;
                RaycastHit[] contacts = Physics.RaycastAll(current, sweep / sweepDistance, sweepDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit contact in contacts)
                {
                    // Colliders belonging to any unit are ignored, as are contacts farther than
                    // the nearest one so far.
                    if (contact.collider == null || contact.distance >= hitDistance || contact.collider.GetComponentInParent<Unit>() != null) { continue; }
                    // Moving (non-kinematic) physics bodies are ignored, so only static or
                    // kinematic structures stop the shell.
                    Rigidbody staticBody = contact.collider.attachedRigidbody; if (staticBody != null && !staticBody.isKinematic) { continue; }
                    Vector3 horizontal = contact.point - impactPoint; horizontal.y = 0f;
                    // While the target lives, contacts within 1.4 horizontally of the impact point
                    // and more than 0.7 above it are ignored. For example, a hit 1 to the side and
                    // 1 up lets the shell fly on.
                    if (horizontal.sqrMagnitude < 1.4f * 1.4f && contact.point.y > impactPoint.y + 0.7f && intendedTarget != null &&
                        intendedTarget.data != null && !intendedTarget.data.Dead) { continue; }
                    hitDistance = contact.distance; hitPoint = contact.point; hit = true;
                }
                if (hit) { Explode(hitPoint); return; }
            }
            // Velocity is the launch velocity under a constant downward acceleration of 29. After
            // 1 s, the vertical component has dropped by 29.
            transform.position = next; Vector3 velocity = launchVelocity + Vector3.down * (29f * elapsed);
            // The capsule's long axis is turned to point along the direction of travel.
            if (velocity.sqrMagnitude > 0.01f) { transform.rotation = Quaternion.FromToRotation(Vector3.up, velocity.normalized); }
            // The tracer trails 0.7 behind the shell, opposite its velocity.
            if (tracer != null) { tracer.SetPosition(0, next); tracer.SetPosition(1, next - velocity.normalized * 0.7f); }
            if (elapsed >= duration - 0.001f)
            {
                Vector3 safe;
                // The ground is checked again at flight end. If none remains, the shell is removed
                // without a blast.
                if (MelsavelCrewMortar0931260.TryMortarGround116(impactPoint, out safe)) { Explode(safe + Vector3.up * 0.04f); }
                else { UnityEngine.Object.Destroy(gameObject); }
            }
        }

        private void Explode(Vector3 position)
        {
            // The exploded flag makes detonation happen at most once, even when both the fuse and
            // flight end fire.
            if (exploded) { return; } exploded = true;
            if (shooter != null)
            {
                foreach (Unit candidate in MelsavelUnitRoster.All())
                {
                    if (candidate == null || candidate == shooter || candidate.data == null || candidate.data.Dead || candidate.Team == shooter.Team) { continue; }
                    // Aircraft and tanks take no damage from this blast.
                    if (MelsavelGroundTargeting.IsAircraft(candidate) || MelsavelStuGTargeting.IsTank(candidate)) { continue; }
                    Vector3 victim = candidate.data.mainRig != null ? candidate.data.mainRig.position : candidate.transform.position;
                    float distance = Vector3.Distance(position, victim); if (distance > 5.6f) { continue; }
                    Damagable health = candidate.data.healthHandler; if (health == null) { continue; }
                    // Damage is full 165 within 1.5, falling linearly to 45 at 5.6. At 3.55, the
                    // fraction is (3.55-1.5)/4.1 = 0.5, giving 105.
                    float amount = Mathf.Lerp(165f, 45f, Mathf.Clamp01(Mathf.Max(0f, distance - 1.5f) / (5.6f - 1.5f)));
                    // A failure on one unit is logged, and the loop goes on to damage the rest.
                    try { health.TakeDamage(amount, Vector3.zero, shooter, DamageType.Normal); }
                    catch (Exception error) { UnityEngine.Debug.LogWarning("[MelsavelMortar60] Damage: " + error.Message); }
                }
            }
            if (MelsavelDiagnostics.Verbose && intendedTarget != null && intendedTarget.data != null && !intendedTarget.data.Dead)
            {
                // Logs only the horizontal miss distance from the target's combat position.
                Vector3 aim = MelsavelCrewMortar0931260.CombatPosition(intendedTarget); float gap = new Vector2(position.x - aim.x, position.z - aim.z).magnitude;
                UnityEngine.Debug.Log("[MelsavelMortar67] Detonation-to-target horizontal gap=" + gap.ToString("F1") + " (5.6 blast radius)");
            }
            // The effect and cleanup run even when the shooter is gone and no damage was dealt.
            MelsavelTankShellImpactFX0931254.Explode(position, Vector3.up, 1.28f);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
