/*
 * Simulates three kinds of projectile by moving each one by hand every physics tick instead of
 * using rigidbodies: an anti-aircraft tracer, a Panzer II cannon or coaxial round, and a Char B1
 * hull shell. A shared pool of fading tracer lines serves the two tank rounds. A static Fire
 * method builds each round's GameObject and sets its state. FixedUpdate then raycasts along the
 * segment the round will cover this tick, picks the nearest acceptable hit, and either damages the
 * unit it struck and destroys itself (through Impact for the tank rounds) or moves forward. Tank
 * rounds take a line from StartTrail, move it with Follow, and hand it to EndAt when they stop, or
 * Release it from OnDestroy.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace VallaTec
{
    // Anti-aircraft tracer round. Passes through fighters' own colliders and
    // tests flying aircraft against a 2 m sphere instead.
    public class MelsavelAAShell : MonoBehaviour
    {
        /// <summary>
        /// Selects every layer except layer 2, Unity's built-in Ignore Raycast layer; the two tank
        /// rounds below use the same mask.
        /// </summary>
        private const int RaycastMask = ~(1 << 2);

        /// <summary>
        /// The firing unit. Its own colliders are skipped and its team decides which aircraft count
        /// as enemies; once it is destroyed, the round removes itself on the next tick.
        /// </summary>
        private Unit owner;
        private Vector3 velocity;
        /// <summary>
        /// Absolute Time.time at which the round disappears; with the speed set in Fire this limits
        /// travel to about 150 units.
        /// </summary>
        private float expires;
        private LineRenderer trail;
        /// <summary>
        /// Shared by every AA round and created on the first Fire call; rounds never create or
        /// destroy their own copy.
        /// </summary>
        private static Material material;

        /// <summary>
        /// Direction is normalised, so only its heading matters. Both trail points start at the
        /// origin, so the line stays collapsed and invisible until the first FixedUpdate moves the
        /// round.
        /// </summary>
        internal static void Fire(Unit source, Vector3 origin, Vector3 direction)
        {
            GameObject tracerObject = new GameObject("Melsavel_AA_Tracer");
            tracerObject.transform.position = origin;
            MelsavelAAShell shell = tracerObject.AddComponent<MelsavelAAShell>();
            shell.owner = source;
            shell.velocity = direction.normalized * 100f;
            shell.expires = Time.time + 1.5f;
            if (material == null)
            {
                material = new Material(Shader.Find("Sprites/Default"));
                material.color = new Color(1f, 0.62f, 0.13f);
            }
            shell.trail = tracerObject.AddComponent<LineRenderer>();
            shell.trail.sharedMaterial = material;
            shell.trail.positionCount = 2;
            shell.trail.startWidth = 0.1f;
            shell.trail.endWidth = 0.04f;
            shell.trail.useWorldSpace = true;
            shell.trail.SetPosition(0, origin);
            shell.trail.SetPosition(1, origin);
        }

        private void FixedUpdate()
        {
            // The owner check comes first because the aircraft loop below reads owner.Team.
            if (owner == null || Time.time >= expires)
            {
                Destroy(gameObject);
                return;
            }
            Vector3 position = transform.position;
            Vector3 step = velocity * Time.fixedDeltaTime;
            // Starts beyond the step length so that any ray or sphere hit inside this step wins
            // the first comparison.
            float nearest = step.magnitude + 1f;
            MelsavelFighterAI hitAircraft = null;
            bool hitWorld = false;
            // Triggers are ignored, so only solid colliders along this tick's segment are
            // considered.
            foreach (RaycastHit hit in Physics.RaycastAll(position, step.normalized, step.magnitude,
                RaycastMask, QueryTriggerInteraction.Ignore))
            {
                Unit unit = hit.collider.GetComponentInParent<Unit>();
                if (unit == owner)
                {
                    continue;
                }
                // Fighter colliders are skipped here, so a fighter can be struck only by the
                // sphere test below.
                if (unit != null && unit.GetComponent<MelsavelFighterAI>() != null)
                {
                    continue;
                }
                // Any other collider, including a ground unit, counts as a world hit; it stops the
                // round without dealing damage.
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    hitWorld = true;
                }
            }
            // Ray and sphere intersection against a 2 m radius around each enemy aircraft that is
            // flying; friendly aircraft are skipped.
            foreach (MelsavelFighterAI aircraft in MelsavelFighterAI.Aircraft)
            {
                if (aircraft == null || !aircraft.IsFlying
                    || (aircraft.AircraftUnit != null && aircraft.AircraftUnit.Team == owner.Team))
                {
                    continue;
                }
                Vector3 offset = position - aircraft.AircraftPosition;
                float along = Vector3.Dot(offset, step.normalized);
                // Squared distance from the aircraft centre minus the squared radius (2 squared is
                // 4); zero or less means the round starts inside the sphere.
                float inside = offset.sqrMagnitude - 4f;
                // Worked case: aircraft 10 units straight ahead gives along = -10 and inside = 96,
                // so the discriminant is 4 and the entry distance below is 10 - 2 = 8.
                float discriminant = along * along - inside;
                if (discriminant < 0f)
                {
                    continue;
                }
                // A round that starts inside the sphere hits at distance 0; otherwise this is the
                // nearer of the two intersection points.
                float distance = inside <= 0f ? 0f : -along - Mathf.Sqrt(discriminant);
                // Rejects aircraft behind the round, beyond this tick's travel, or no closer than
                // a world hit or an earlier aircraft.
                if (distance < 0f || distance > step.magnitude || distance >= nearest)
                {
                    continue;
                }
                nearest = distance;
                hitAircraft = aircraft;
                // An aircraft nearer than the wall or ground replaces the world hit, so the
                // aircraft takes the damage instead.
                hitWorld = false;
            }
            if (hitAircraft != null && !hitWorld)
            {
                Damagable health = hitAircraft.AircraftUnit.data.healthHandler;
                if (health != null)
                {
                    // Fixed damage with a zero direction vector, credited to the owner.
                    health.TakeDamage(14f, Vector3.zero, owner, DamageType.Default);
                }
                Destroy(gameObject);
                return;
            }
            if (hitWorld)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = position + step;
            trail.SetPosition(0, transform.position);
            // Head at the new position and tail 2.5 units back along the flight path.
            trail.SetPosition(1, transform.position - velocity.normalized * 2.5f);
        }
    }

    // Pooled tracer line shared by tank shells. Follows the shell head and
    // fades out briefly after the shell ends.
    internal sealed class MelsavelTankTracer321 : MonoBehaviour
    {
        /// <summary>
        /// Upper limit on tracers that are in use at once, counting those still fading; once it is
        /// reached, StartTrail hands out nothing.
        /// </summary>
        private const int MaxTracers = 96;
        private const float FadeSeconds = 0.1f;
        /// <summary>
        /// Released tracers wait here deactivated and are reused before any new GameObject is made.
        /// </summary>
        private static readonly Stack<MelsavelTankTracer321> Pool = new Stack<MelsavelTankTracer321>();
        private static Material material;
        /// <summary>
        /// Raised by StartTrail and lowered exactly once per tracer by Release, or by OnDestroy if
        /// the object dies while still in use.
        /// </summary>
        private static int activeTracers;
        private LineRenderer line;
        private Vector3 origin;
        private Color headColor;
        private Color tailColor;
        private float length;
        private float fadeUntil;
        private bool inUse;

        /// <summary>
        /// Returns null when the cap is reached or the shader cannot be found, so callers must
        /// handle a missing tracer. light picks a shorter, thinner line and he only changes the
        /// head colour.
        /// </summary>
        internal static MelsavelTankTracer321 StartTrail(Vector3 origin, bool light = false, bool he = false)
        {
            if (activeTracers >= MaxTracers)
            {
                return null;
            }
            if (material == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    return null;
                }
                material = new Material(shader);
            }
            MelsavelTankTracer321 tracer = null;
            // A pooled entry whose GameObject was destroyed compares equal to null through Unity's
            // overloaded equality, so such entries are discarded until a live one turns up.
            while (Pool.Count > 0 && tracer == null)
            {
                tracer = Pool.Pop();
            }
            if (tracer == null)
            {
                GameObject tracerObject = new GameObject("MelsavelTankTracer321");
                tracer = tracerObject.AddComponent<MelsavelTankTracer321>();
                // Per-object setup is done only for new tracers; reused ones keep their
                // LineRenderer, material and shadow settings.
                tracer.line = tracerObject.AddComponent<LineRenderer>();
                tracer.line.sharedMaterial = material;
                tracer.line.useWorldSpace = true;
                tracer.line.positionCount = 2;
                tracer.line.shadowCastingMode = ShadowCastingMode.Off;
                tracer.line.receiveShadows = false;
            }
            tracer.origin = origin;
            // Maximum visible length in units; Follow never draws the tail farther back than the
            // firing point.
            tracer.length = light ? 4f : 7f;
            tracer.line.startWidth = light ? 0.085f : 0.165f;
            tracer.line.endWidth = 0.004f;
            tracer.headColor = he ? new Color(1f, 0.8f, 0.44f, 0.93f) : new Color(1f, 0.94f, 0.71f, 0.94f);
            tracer.tailColor = new Color(1f, 0.43f, 0.12f, 0f);
            tracer.line.startColor = tracer.headColor;
            tracer.line.endColor = tracer.tailColor;
            tracer.fadeUntil = 0f;
            tracer.inUse = true;
            // Keeps Update, and with it the fade, switched off while the shell is still in flight;
            // EndAt switches it on.
            tracer.enabled = false;
            activeTracers++;
            // Places both points at the origin before the object becomes visible, so a reused
            // tracer does not flash at its old position.
            tracer.Follow(origin);
            tracer.gameObject.SetActive(true);
            return tracer;
        }

        /// <summary>
        /// The tail moves from the head toward the origin by at most length. Example: a light
        /// tracer 3 units out draws its tail at the origin, 3 units long; at 10 units out, the tail
        /// sits 4 units behind the head.
        /// </summary>
        internal void Follow(Vector3 head)
        {
            line.SetPosition(0, head);
            line.SetPosition(1, Vector3.MoveTowards(head, origin, length));
        }

        internal void EndAt(Vector3 point)
        {
            Follow(point);
            // After this call the tracer releases itself once the fade has run, so the calling
            // shell must drop its reference and not call Release too.
            fadeUntil = Time.time + FadeSeconds;
            enabled = true;
        }

        private void Update()
        {
            // Runs from 1 at EndAt down to 0 after FadeSeconds; Release follows on the first frame
            // it reaches zero or below.
            float fade = (fadeUntil - Time.time) / FadeSeconds;
            if (fade <= 0f)
            {
                Release();
                return;
            }
            Color color = headColor;
            // The head alpha falls off with the square of the fade: halfway through, the 0.93
            // alpha of an HE head becomes 0.93 × 0.25 ≈ 0.23. The tail colour is already fully
            // transparent.
            color.a *= fade * fade;
            line.startColor = color;
        }

        /// <summary>
        /// The inUse guard makes a second call do nothing, so the counter cannot be lowered twice
        /// and the same tracer cannot be pushed onto the pool twice.
        /// </summary>
        internal void Release()
        {
            if (!inUse)
            {
                return;
            }
            inUse = false;
            activeTracers--;
            gameObject.SetActive(false);
            Pool.Push(this);
        }

        /// <summary>
        /// Keeps the active count correct when a tracer is destroyed without being released; one
        /// already in the pool is not counted again.
        /// </summary>
        private void OnDestroy()
        {
            if (inUse)
            {
                activeTracers--;
            }
        }
    }

    // Panzer II 20 mm cannon round, or coaxial machine-gun round.
    public class MelsavelPanzerII20mmBullet : MonoBehaviour
    {
        private const int RaycastMask = ~(1 << 2);

        private Unit owner;
        private Unit intended;
        private Vector3 velocity;
        private float distanceLeft;
        private bool isCoaxMG0931248;
        private LineRenderer trail;
        private MelsavelTankTracer321 cannonTracer321;
        private static Material bulletPaint;
        private static Material impactPaint;
        private static Material coaxPaint0931248;
        private static Material coaxTracerPaint0931248;

        /// <summary>
        /// True only while Impact's TakeDamage call runs; the finally block resets it even if that
        /// call throws.
        /// </summary>
        internal static bool ApplyingDamage { get; private set; }

        /// <summary>
        /// Cannon rounds fly at 110 units/s and use a pooled tracer. Coaxial rounds fly at 135
        /// units/s for 40 units and draw their own short line.
        /// </summary>
        internal static void Fire(Unit source, Unit target, Vector3 origin, Vector3 direction, bool coaxMG = false)
        {
            // Target may be null only when MelsavelPossession424.Owns(source) is true. Direction
            // vectors shorter than about 0.32 are rejected, so the shell is not fired with an
            // unreliable direction.
            if (source == null || (target == null && !MelsavelPossession424.Owns(source)) || direction.sqrMagnitude < 0.1f)
            {
                return;
            }
            GameObject bullet = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bullet.name = coaxMG ? "PanzerII_CoaxMG_GameBullet" : "PanzerII_20mm_GameBullet";
            Collider collider = bullet.GetComponent<Collider>();
            if (collider != null)
            {
                // Destroy takes effect only at the end of the frame, so the collider is disabled
                // first to keep the round's own sphere out of raycasts until then.
                collider.enabled = false;
                Destroy(collider);
            }
            bullet.transform.position = origin;
            bullet.transform.localScale = Vector3.one * (coaxMG ? 0.036f : 0.09f);
            if (bulletPaint == null)
            {
                bulletPaint = new Material(Shader.Find("Sprites/Default"));
                bulletPaint.color = new Color(1f, 0.78f, 0.24f);
            }
            if (coaxMG && coaxPaint0931248 == null)
            {
                coaxPaint0931248 = new Material(Shader.Find("Sprites/Default"));
                coaxPaint0931248.color = new Color(1f, 0.84f, 0.5f);
            }
            bullet.GetComponent<Renderer>().sharedMaterial = coaxMG ? coaxPaint0931248 : bulletPaint;
            MelsavelPanzerII20mmBullet shot = bullet.AddComponent<MelsavelPanzerII20mmBullet>();
            shot.owner = source;
            shot.intended = target;
            shot.isCoaxMG0931248 = coaxMG;
            shot.velocity = direction.normalized * (coaxMG ? 135f : 110f);
            // Cannon range comes from GameRange429 for this source; FixedUpdate clamps every step
            // to what is left.
            shot.distanceLeft = coaxMG ? 40f : MelsavelPossession424.GameRange429(source, WW2TankKind.PanzerII);
            if (!coaxMG)
            {
                // May be null if the pool is full; every later use checks for that.
                shot.cannonTracer321 = MelsavelTankTracer321.StartTrail(origin, true, false);
                if (MelsavelTestAudio399.IsTest(source))
                {
                    MelsavelTestAudio399.Play(2, origin, 0.16f, 1.4f);
                }
                return;
            }
            if (coaxTracerPaint0931248 == null)
            {
                coaxTracerPaint0931248 = new Material(Shader.Find("Sprites/Default"));
                coaxTracerPaint0931248.color = new Color(1f, 0.79f, 0.43f, 0.85f);
            }
            shot.trail = bullet.AddComponent<LineRenderer>();
            shot.trail.sharedMaterial = coaxTracerPaint0931248;
            shot.trail.positionCount = 2;
            shot.trail.startWidth = 0.023f;
            shot.trail.endWidth = 0.006f;
            shot.trail.useWorldSpace = true;
            shot.trail.SetPosition(0, origin);
            shot.trail.SetPosition(1, origin);
        }

        /// <summary>
        /// Damage needs a living unit on another team that is not an aircraft. The tracer is ended
        /// first so it fades at the contact point even when a deflection returns early; that path
        /// also skips the audio and the spark.
        /// </summary>
        private void Impact(Vector3 point, Unit enemy)
        {
            EndCannonTracer321(point);
            if (enemy != null && owner != null && enemy != owner && enemy.Team != owner.Team
                && enemy.data != null && !enemy.data.Dead && !MelsavelGroundTargeting.IsAircraft(enemy))
            {
                Damagable health = enemy.data.healthHandler;
                // The coaxial machine gun does not damage tanks.
                if (health != null && (!isCoaxMG0931248 || !MelsavelStuGTargeting.IsTank(enemy)))
                {
                    if (!isCoaxMG0931248 && MelsavelTankArmorHooks.TryArcadeDeflection253(owner, enemy, point))
                    {
                        Destroy(gameObject);
                        return;
                    }
                    // Base damage for a non-tank target; the branches below replace it for AT-gun
                    // targets and tanks, and apply only to cannon rounds.
                    float damage = isCoaxMG0931248 ? 10f : 40f;
                    if (!isCoaxMG0931248 && MelsavelTankArmorHooks.IsNewATGunTarget0931290(enemy))
                    {
                        damage = MelsavelTankArmorHooks.ATGunTankHitDamage0931290(owner, enemy);
                    }
                    else if (!isCoaxMG0931248 && MelsavelStuGTargeting.IsTank(enemy))
                    {
                        // An empty name when the blueprint or entity is missing makes every prefix
                        // test fail, which leads to the 12 damage fallback.
                        string entityName = enemy.unitBlueprint != null && enemy.unitBlueprint.Entity != null
                            ? enemy.unitBlueprint.Entity.Name : "";
                        float requested;
                        // A requested amount from the armour hooks takes priority over the
                        // per-name table below.
                        if (MelsavelTankArmorHooks.TryGetRequestedTankDamage160(owner, enemy, false, out requested))
                        {
                            damage = requested;
                        }
                        else if (entityName.StartsWith("Panzer II Ausf."))
                        {
                            damage = 45f;
                        }
                        else if (entityName.StartsWith("BT-7 Light Tank"))
                        {
                            damage = 245f;
                        }
                        else if (entityName.StartsWith("KV-1 (ZiS-5)"))
                        {
                            damage = 14f;
                        }
                        else if (entityName.StartsWith("Panzer III"))
                        {
                            damage = 24f;
                        }
                        else
                        {
                            damage = 12f;
                        }
                    }
                    // Applied after the per-target choice, so a Panzer III hit worth 24 becomes
                    // 96.
                    if (!isCoaxMG0931248 && MelsavelTankArmorHooks.TryPanzerIIArcadeBonus060(owner, enemy))
                    {
                        damage *= 4f;
                    }
                    try
                    {
                        ApplyingDamage = true;
                        health.TakeDamage(damage, Vector3.zero, owner, DamageType.Default);
                    }
                    finally
                    {
                        ApplyingDamage = false;
                    }
                }
            }
            if (!isCoaxMG0931248)
            {
                // Only cannon rounds report a contact, whether or not a unit was struck.
                MelsavelTestAudio399.Contact(owner, enemy, point, 0.2f);
            }
            GameObject spark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            spark.name = "PanzerII_20mm_Spark";
            Collider sparkCollider = spark.GetComponent<Collider>();
            if (sparkCollider != null)
            {
                sparkCollider.enabled = false;
                Destroy(sparkCollider);
            }
            spark.transform.position = point;
            spark.transform.localScale = Vector3.one * (isCoaxMG0931248 ? 0.08f : 0.16f);
            if (impactPaint == null)
            {
                impactPaint = new Material(Shader.Find("Sprites/Default"));
                impactPaint.color = new Color(1f, 0.84f, 0.3f, 0.8f);
            }
            spark.GetComponent<Renderer>().sharedMaterial = impactPaint;
            // The spark is short-lived and has no collider, so raycasts from other rounds never
            // see it.
            Destroy(spark, 0.075f);
            Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            // Stops the round once its owner is gone or dead, or its range is used up.
            if (owner == null || owner.data == null || owner.data.Dead || distanceLeft <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            Vector3 position = transform.position;
            // Clamping to the remaining range means the round never overshoots: at 110 units/s and
            // a 0.02 s fixed step a step is 2.2 units, but with 1.0 left it is 1.0.
            Vector3 step = Vector3.ClampMagnitude(velocity * Time.fixedDeltaTime, distanceLeft);
            float stepLength = step.magnitude;
            if (stepLength < 0.0001f)
            {
                Destroy(gameObject);
                return;
            }
            Vector3 forward = step / stepLength;
            float nearest = stepLength + 0.001f;
            Unit hitUnit = null;
            Vector3 hitPoint = Vector3.zero;
            bool hasHit = false;
            RaycastHit[] hits = Physics.RaycastAll(position, forward, stepLength, RaycastMask, QueryTriggerInteraction.Ignore);
            // RaycastAll does not return hits sorted by distance, so they are sorted here and the
            // first acceptable one wins.
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(hit.collider))
                {
                    continue;
                }
                Unit unit = hit.collider.GetComponentInParent<Unit>();
                // Also skips child colliders of the owner, which may not resolve to the owner
                // through GetComponentInParent.
                if (unit == owner || hit.collider.transform.IsChildOf(owner.transform))
                {
                    continue;
                }
                // Skip the stray "Sphere" helper collider around a non-tank target.
                if (unit == null && intended != null && !MelsavelStuGTargeting.IsTank(intended)
                    && hit.collider is SphereCollider && hit.collider.name == "Sphere")
                {
                    Transform aim = MelsavelGroundTargeting.AimTransform(intended);
                    if (aim != null && Vector3.Distance(hit.collider.bounds.center, aim.position) < 2.5f)
                    {
                        continue;
                    }
                }
                // Only the first acceptable collider counts; break leaves later, farther hits
                // unchecked.
                nearest = hit.distance;
                hitPoint = hit.point;
                hitUnit = unit;
                hasHit = true;
                break;
            }
            // Cannon rounds also test the intended target's visual model and take that hit if it
            // is nearer than the physics hit.
            if (intended != null && intended.data != null && !intended.data.Dead && intended.Team != owner.Team && !isCoaxMG0931248)
            {
                WW2TankVisual visual = intended.GetComponent<WW2TankVisual>();
                float visualDistance;
                string visualPart;
                if (visual != null && visual.TryVisualShellHit195(position, forward, stepLength, out visualDistance, out visualPart)
                    && (!hasHit || visualDistance < nearest))
                {
                    nearest = visualDistance;
                    hitPoint = position + forward * visualDistance;
                    hitUnit = intended;
                    hasHit = true;
                }
            }
            // Counts a hit on the intended target when this step's segment passes within a radius
            // of its aim transform, even if no collider was struck.
            if (intended != null && intended.data != null && !intended.data.Dead && intended.Team != owner.Team && !MelsavelGroundTargeting.IsAircraft(intended))
            {
                Transform aim = MelsavelGroundTargeting.AimTransform(intended);
                if (aim != null)
                {
                    Vector3 toAim = aim.position - position;
                    float along = Vector3.Dot(toAim, forward);
                    // Squared perpendicular distance from the aim point to the flight line; along
                    // is how far ahead that closest point lies.
                    float missSqr = (toAim - forward * along).sqrMagnitude;
                    float radius = MelsavelStuGTargeting.IsTank(intended) ? 1.25f : 0.65f;
                    // Example: aim point 2 units ahead and 0.5 to the side gives missSqr 0.25,
                    // within 0.65 squared (0.4225) for a non-tank, so it is a hit if this step
                    // covers at least 2 units.
                    if (along >= 0f && along <= stepLength && missSqr <= radius * radius && (!hasHit || along < nearest))
                    {
                        hasHit = true;
                        hitUnit = intended;
                        hitPoint = position + forward * along;
                    }
                }
            }
            if (hasHit)
            {
                Impact(hitPoint, hitUnit);
                return;
            }
            transform.position = position + step;
            distanceLeft -= stepLength;
            if (cannonTracer321 != null)
            {
                cannonTracer321.Follow(transform.position);
            }
            // Range ran out without a hit, so the tracer starts fading here; the next FixedUpdate
            // destroys the round through the range or minimum-step check.
            if (distanceLeft <= 0.0001f)
            {
                EndCannonTracer321(transform.position);
            }
            if (trail != null)
            {
                trail.SetPosition(0, transform.position);
                trail.SetPosition(1, transform.position - forward * 1.7f);
            }
        }

        /// <summary>
        /// Nulling the field after EndAt stops OnDestroy from releasing a tracer that is still
        /// fading.
        /// </summary>
        private void EndCannonTracer321(Vector3 point)
        {
            if (cannonTracer321 == null)
            {
                return;
            }
            cannonTracer321.EndAt(point);
            cannonTracer321 = null;
        }

        /// <summary>
        /// Only a tracer never handed to EndAt is still referenced here; it is released at once,
        /// with no fade.
        /// </summary>
        private void OnDestroy()
        {
            if (cannonTracer321 != null)
            {
                cannonTracer321.Release();
            }
        }
    }

    // Char B1 bis 75 mm hull gun shell.
    public class MelsavelCharB1HullShell0931250 : MonoBehaviour
    {
        private const int RaycastMask = ~(1 << 2);

        /// <summary>
        /// Set only while Impact's TakeDamage call runs; reset in a finally block.
        /// </summary>
        internal static bool ApplyingDamage;
        private Unit owner;
        private Unit intended;
        private Vector3 velocity;
        /// <summary>
        /// Distance the shell may still travel, starting at 52 units.
        /// </summary>
        private float remaining;
        private float damage;
        /// <summary>
        /// At 90 units/s the 52-unit range runs out after about 0.58 s, so this 3.5 s limit ends
        /// flight only if range has not.
        /// </summary>
        private float expires;
        private static Material paint;
        private static Material hitPaint;
        private MelsavelTankTracer321 tracer;

        /// <summary>
        /// Unlike the Panzer II round, a target is always required. shellDamage is the base amount,
        /// which Impact may override.
        /// </summary>
        internal static void Fire(Unit source, Unit target, Vector3 origin, Vector3 direction, float shellDamage)
        {
            if (source == null || target == null || direction.sqrMagnitude < 0.1f)
            {
                return;
            }
            GameObject shellObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            shellObject.name = "CharB1Bis_75mm_GameShell";
            Collider collider = shellObject.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                Destroy(collider);
            }
            shellObject.transform.position = origin;
            shellObject.transform.localScale = Vector3.one * 0.19f;
            if (paint == null)
            {
                paint = new Material(Shader.Find("Sprites/Default"));
                paint.color = new Color(1f, 0.78f, 0.36f);
            }
            shellObject.GetComponent<Renderer>().sharedMaterial = paint;
            MelsavelCharB1HullShell0931250 shell = shellObject.AddComponent<MelsavelCharB1HullShell0931250>();
            shell.owner = source;
            shell.intended = target;
            shell.velocity = direction.normalized * 90f;
            shell.remaining = 52f;
            shell.damage = shellDamage;
            shell.expires = Time.time + 3.5f;
            shell.tracer = MelsavelTankTracer321.StartTrail(origin, false, false);
            if (MelsavelTestAudio399.IsTest(source))
            {
                MelsavelTestAudio399.Play(2, origin, 0.56f, 1f);
            }
        }

        /// <summary>
        /// Same acceptance rules as the Panzer II Impact; a deflection returns early with no flash
        /// or contact audio.
        /// </summary>
        private void Impact(Vector3 position, Unit hitUnit)
        {
            EndTracer321(position);
            if (hitUnit != null && hitUnit != owner && owner != null && hitUnit.Team != owner.Team
                && hitUnit.data != null && !hitUnit.data.Dead && !MelsavelGroundTargeting.IsAircraft(hitUnit))
            {
                Damagable health = hitUnit.data.healthHandler;
                if (health != null)
                {
                    if (MelsavelTankArmorHooks.TryArcadeDeflection253(owner, hitUnit, position))
                    {
                        Destroy(gameObject);
                        return;
                    }
                    try
                    {
                        ApplyingDamage = true;
                        // Base damage, then replaced for AT-gun targets, then by a requested
                        // amount from the hooks, or else the fixed 715 for the KV-1 label match.
                        float dealt = damage;
                        if (MelsavelTankArmorHooks.IsNewATGunTarget0931290(hitUnit))
                        {
                            dealt = MelsavelTankArmorHooks.ATGunTankHitDamage0931290(owner, hitUnit);
                        }
                        bool isKV1 = hitUnit.unitBlueprint != null && hitUnit.unitBlueprint.Entity != null
                            && MelsavelTestTankCatalog382.OriginalLabel(hitUnit.unitBlueprint.Entity.Name) == "KV-1 (ZiS-5) Heavy Tank (v93.12.142)";
                        float requested;
                        if (MelsavelTankArmorHooks.TryGetRequestedTankDamage160(owner, hitUnit, true, out requested))
                        {
                            dealt = requested;
                        }
                        else if (isKV1)
                        {
                            dealt = 715f;
                        }
                        string ammoRackSide;
                        // A counted ammo-rack side shot multiplies whatever amount was chosen
                        // above by four.
                        if (MelsavelTankArmorHooks.CountAmmoRackSideShot146(owner, hitUnit, out ammoRackSide, false))
                        {
                            dealt *= 4f;
                        }
                        // HalftrackShellHealth311 gets the last word on the amount, after the
                        // ammo-rack multiplier.
                        dealt = MelsavelStuGTargeting.HalftrackShellHealth311(hitUnit, dealt);
                        health.TakeDamage(dealt, Vector3.zero, owner, DamageType.Default);
                    }
                    finally
                    {
                        ApplyingDamage = false;
                    }
                }
            }
            GameObject flash = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Contact is reported for every impact that reaches this point, including misses on
            // terrain where hitUnit is null.
            MelsavelTestAudio399.Contact(owner, hitUnit, position, 0.48f);
            flash.name = "CharB1Bis75_ImpactFlash";
            Collider flashCollider = flash.GetComponent<Collider>();
            if (flashCollider != null)
            {
                flashCollider.enabled = false;
                Destroy(flashCollider);
            }
            flash.transform.position = position;
            flash.transform.localScale = Vector3.one * 0.65f;
            if (hitPaint == null)
            {
                hitPaint = new Material(Shader.Find("Sprites/Default"));
                hitPaint.color = new Color(1f, 0.73f, 0.3f, 0.85f);
            }
            flash.GetComponent<Renderer>().sharedMaterial = hitPaint;
            Destroy(flash, 0.1f);
            Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            // Besides the owner and range checks, the lifetime limit set in Fire also ends the
            // shell.
            if (owner == null || owner.data == null || owner.data.Dead || remaining <= 0f || Time.time > expires)
            {
                Destroy(gameObject);
                return;
            }
            Vector3 position = transform.position;
            Vector3 step = Vector3.ClampMagnitude(velocity * Time.fixedDeltaTime, remaining);
            float stepLength = step.magnitude;
            if (stepLength < 0.001f)
            {
                Destroy(gameObject);
                return;
            }
            Vector3 forward = step / stepLength;
            RaycastHit[] hits = Physics.RaycastAll(position, forward, stepLength, RaycastMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            float nearest = stepLength + 0.001f;
            Vector3 hitPoint = Vector3.zero;
            Unit hitUnit = null;
            bool hasHit = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null)
                {
                    continue;
                }
                Unit unit = hit.collider.GetComponentInParent<Unit>();
                if (unit == owner || hit.collider.transform.IsChildOf(owner.transform))
                {
                    continue;
                }
                // Skip the stray "Sphere" helper collider around the target.
                if (unit == null && intended != null && hit.collider is SphereCollider && hit.collider.name == "Sphere")
                {
                    // Unlike the Panzer II round, this skip applies whether or not the intended
                    // target is a tank.
                    Transform aim = MelsavelGroundTargeting.AimTransform(intended);
                    if (aim != null && Vector3.Distance(hit.collider.bounds.center, aim.position) < 2.5f)
                    {
                        continue;
                    }
                }
                nearest = hit.distance;
                hitPoint = hit.point;
                hitUnit = unit;
                hasHit = true;
                break;
            }
            // Both the visual-model test and the aim-radius test run here for the intended enemy,
            // in that order; the aim test can still win if its point is nearer.
            if (intended != null && intended.data != null && !intended.data.Dead && owner.Team != intended.Team)
            {
                WW2TankVisual visual = intended.GetComponent<WW2TankVisual>();
                float visualDistance;
                string visualPart;
                if (visual != null && visual.TryVisualShellHit195(position, forward, stepLength, out visualDistance, out visualPart)
                    && (!hasHit || visualDistance < nearest))
                {
                    nearest = visualDistance;
                    hitPoint = position + forward * visualDistance;
                    hitUnit = intended;
                    hasHit = true;
                }
                Transform aimTransform = MelsavelGroundTargeting.AimTransform(intended);
                if (aimTransform != null)
                {
                    Vector3 toAim = aimTransform.position - position;
                    float along = Vector3.Dot(toAim, forward);
                    float missSqr = (toAim - forward * along).sqrMagnitude;
                    // Slightly smaller tank radius than the Panzer II round uses; non-tanks share
                    // 0.65.
                    float radius = MelsavelStuGTargeting.IsTank(intended) ? 1.2f : 0.65f;
                    if (along >= 0f && along <= stepLength && missSqr <= radius * radius && (!hasHit || along < nearest))
                    {
                        hitPoint = position + forward * along;
                        hitUnit = intended;
                        hasHit = true;
                    }
                }
            }
            if (hasHit)
            {
                Impact(hitPoint, hitUnit);
                return;
            }
            transform.position = position + step;
            remaining -= stepLength;
            if (tracer != null)
            {
                tracer.Follow(transform.position);
            }
            // Range ran out without a hit, so the tracer starts fading; the next tick destroys the
            // shell through the range or minimum-step check.
            if (remaining <= 0.0001f)
            {
                EndTracer321(transform.position);
            }
        }

        private void EndTracer321(Vector3 point)
        {
            if (tracer == null)
            {
                return;
            }
            tracer.EndAt(point);
            tracer = null;
        }

        /// <summary>
        /// Releases at once a tracer still attached because the shell was destroyed in flight, for
        /// example after its owner died.
        /// </summary>
        private void OnDestroy()
        {
            if (tracer != null)
            {
                tracer.Release();
            }
        }
    }
}
