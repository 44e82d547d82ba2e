/*
 * Simulates tank main-gun shells as moving GameObjects that either deal direct cannon damage to
 * one unit or spread falloff splash damage to nearby enemy infantry. Fire builds the shell and
 * decides between HE and AP from the firing tank's HE capability, the target and any player ammo
 * selection. FixedUpdate then moves the shell each physics step and checks several kinds of
 * contact, preferring closer ones, before handing off to Impact. HE impacts go to
 * MelsavelArcadeHE276.Apply, which looks up a radius and peak damage for the firing tank and
 * damages enemy units in range that are not tanks, aircraft or AT-gun targets.
 */
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    internal static class MelsavelArcadeHE276
    {
        /// <summary>
        /// Peak of DamageAtDistance and of the fallback profile returned for tank kinds the switch
        /// does not list.
        /// </summary>
        internal const float MaximumDamage = 200f;
        internal const float StandardRadius = 5f;
        /// <summary>
        /// Only the KV2 case uses this radius.
        /// </summary>
        internal const float HeavyRadius = 11.5f;
        private static Material flashMaterial;

        /// <summary>
        /// Pairs a splash radius with the damage dealt at zero distance; a radius of zero or less
        /// makes Apply return before doing anything.
        /// </summary>
        internal struct InfantryHEProfile062
        {
            internal readonly float Radius;
            internal readonly float PeakDamage;
            internal InfantryHEProfile062(float radius, float peakDamage)
            {
                Radius = radius;
                PeakDamage = peakDamage;
            }
        }

        /// <summary>
        /// Two checks on the owner unit come first and override the tank kind, so a Jagdtiger gets
        /// 8/285 whatever kind is passed. Otherwise the kind picks the profile. PanzerII gets 0/0
        /// and so never splashes, and unlisted kinds fall back to StandardRadius/MaximumDamage
        /// (5/200).
        /// </summary>
        internal static InfantryHEProfile062 ProfileFor062(Unit owner, WW2TankKind kind)
        {
            if (MelsavelTestTankCatalog382.IsJagdtiger060(owner)) return new InfantryHEProfile062(8f, 285f);
            if (MelsavelTankRanges.IsSU85(owner)) return new InfantryHEProfile062(5f, 200f);
            switch (kind)
            {
                case WW2TankKind.PanzerII: return new InfantryHEProfile062(0f, 0f);
                case WW2TankKind.Panzer38t:
                case WW2TankKind.BT7: return new InfantryHEProfile062(3f, 130f);
                case WW2TankKind.PanzerIII: return new InfantryHEProfile062(4.25f, 175f);
                case WW2TankKind.PanzerIV:
                case WW2TankKind.T34:
                case WW2TankKind.StuGIII:
                case WW2TankKind.CharB1Bis:
                case WW2TankKind.MatildaII:
                case WW2TankKind.T34L11: return new InfantryHEProfile062(5f, 200f);
                case WW2TankKind.Sherman:
                case WW2TankKind.Sherman76:
                case WW2TankKind.Firefly: return new InfantryHEProfile062(6.25f, 245f);
                case WW2TankKind.Panther: return new InfantryHEProfile062(5.4f, 210f);
                case WW2TankKind.KV1: return new InfantryHEProfile062(6.20f, 225f);
                case WW2TankKind.TigerI:
                case WW2TankKind.TigerII: return new InfantryHEProfile062(7.20f, 270f);
                case WW2TankKind.IS2: return new InfantryHEProfile062(9f, 315f);
                case WW2TankKind.KV2: return new InfantryHEProfile062(HeavyRadius, 375f);
                default: return new InfantryHEProfile062(StandardRadius, MaximumDamage);
            }
        }

        /// <summary>
        /// Uses a quadratic falloff from the fixed MaximumDamage and ignores any per-tank profile.
        /// Example: distance 2.5 with radius 5 gives t = 0.5, so 200 × 0.25 = 50.
        /// </summary>
        internal static float DamageAtDistance(float distance, float radius)
        {
            if (radius <= 0f || distance >= radius) return 0f;
            // Clamp01 caps t at 1 if distance is negative, so the result never exceeds the peak.
            float t = Mathf.Clamp01(1f - distance / radius);
            // Square tapering keeps damage at the edge noticeably weaker while peak
            // contact damage remains the tuned maximum.
            return MaximumDamage * t * t;
        }

        /// <summary>
        /// Falls off more gently than DamageAtDistance because the factor t × (0.65 + 0.35t) blends
        /// linear and squared terms. Example with the 5/200 profile at distance 2.5: t = 0.5, the
        /// factor is 0.5 × 0.825 = 0.4125, so damage is 82.5 instead of 50. At t = 1 the factor is
        /// exactly 1, giving full PeakDamage. Zero or negative radius or peak yields 0.
        /// </summary>
        internal static float InfantryDamageAtDistance062(float distance, InfantryHEProfile062 profile)
        {
            if (profile.Radius <= 0f || profile.PeakDamage <= 0f || distance >= profile.Radius) return 0f;
            float t = Mathf.Clamp01(1f - distance / profile.Radius);
            return profile.PeakDamage * t * (0.65f + 0.35f * t);
        }

        /// <summary>
        /// Triggers the commander splash first, then damages qualifying units, then draws the flash
        /// and an optional log line. Candidates are skipped if they are the owner, a teammate, dead
        /// or without data, or if they are a tank, an aircraft or an AT-gun target. So only
        /// non-vehicle enemies take this splash.
        /// </summary>
        internal static void Apply(Unit owner, Vector3 center, WW2TankKind kind)
        {
            if (owner == null) return;
            var profile = ProfileFor062(owner, kind);
            // Zero-radius profiles such as PanzerII's skip the commander splash, the damage loop
            // and the flash.
            if (profile.Radius <= 0f) return;
            float radius = profile.Radius;
            MelsavelPossession424.CommanderArcadeSplash431(owner, center, radius);
            int hits = 0;
            foreach (var unit in MelsavelUnitRoster.All())
            {
                if (unit == null || unit == owner || unit.Team == owner.Team || unit.data == null || unit.data.Dead) continue;
                if (MelsavelStuGTargeting.IsTank(unit) || MelsavelGroundTargeting.IsAircraft(unit) || MelsavelTankArmorHooks.IsNewATGunTarget0931290(unit)) continue;
                Vector3 point = unit.transform.position;
                Transform aim = MelsavelGroundTargeting.AimTransform(unit);
                float distance = Vector3.Distance(center, point);
                // Takes the closer of the unit root and its aim transform, so a unit whose aim
                // point sits nearer the blast counts as nearer.
                if (aim != null) distance = Mathf.Min(distance, Vector3.Distance(center, aim.position));
                float damage = InfantryDamageAtDistance062(distance, profile);
                if (damage <= 0f) continue;
                var health = unit.data.healthHandler;
                if (health == null) continue;
                health.TakeDamage(damage, Vector3.zero, owner, default(DamageType));
                hits++;
            }
            // The flash is 1.25 times the damage radius and is drawn even when no unit was hit.
            MelsavelTankShellImpactFX0931254.SoftFlash025(center, radius * 1.25f, 0.18f, new Color(1f, 0.46f, 0.10f, 0.38f));
            if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelHE062] " + kind.ToString() + " radius=" + radius.ToString("F1") + " max=" + profile.PeakDamage.ToString("F0") + " infantryHits=" + hits);
        }
    }

    /// <summary>
    /// Each instance is one shell created by Fire, which sets the private fields directly on the
    /// component it adds. The shell lives until it makes contact, uses up its range, passes its
    /// 3-second expiry or its shooter dies or loses its data.
    /// </summary>
    public class MelsavelVisualTankShell0931253 : MonoBehaviour
    {
        private Unit shooter;
        /// <summary>
        /// Always null for player-owned shells, which turns off the intended-target hit tests in
        /// FixedUpdate.
        /// </summary>
        private Unit intended;
        private Vector3 velocity;
        /// <summary>
        /// Remaining travel distance, reduced by each step's length and used to clamp the final
        /// step.
        /// </summary>
        private float rangeLeft;
        /// <summary>
        /// Absolute Time.time deadline, not a duration.
        /// </summary>
        private float expires;
        /// <summary>
        /// Chooses the HE splash branch in Impact instead of direct damage.
        /// </summary>
        private bool arcadeHE276;
        /// <summary>
        /// Set when the shooter is possessed by the player; it adds gravity drop, the player
        /// aim-ray contact test and extra logging.
        /// </summary>
        private bool playerArcade024;
        private WW2TankVisual playerVisual024;
        /// <summary>
        /// Used for the HE profile lookup and the StuG rule in Impact; defaults to the enum's zero
        /// value when the shooter has no WW2TankVisual.
        /// </summary>
        private WW2TankKind shellTankKind276;
        /// <summary>
        /// Only one of tracer and tankTracer321 is set, depending on whether the shooter has a
        /// WW2TankVisual.
        /// </summary>
        private LineRenderer tracer;
        private MelsavelTankTracer321 tankTracer321;
        /// <summary>
        /// Static caches are built lazily once and shared by every shell.
        /// </summary>
        private static Mesh shellMesh;
        private static Material shellMaterial;
        private static Material tracerMaterial;

        /// <summary>
        /// Builds a lathe-style body: 5 rings of 12 vertices (60), plus two cap centres for 62
        /// vertices. There are 4 bands × 12 quads × 2 = 96 side triangles and 24 cap triangles. The
        /// result is cached, so later calls return the same mesh.
        /// </summary>
        private static Mesh GetShellMesh()
        {
            if (shellMesh != null) return shellMesh;
            // The rings run along local z. Fire aims local +z along the flight direction, so the
            // ring at z = 0.47, narrowed to 0.012, leads the shell.
            float[] z = { -0.39f, -0.31f, 0.13f, 0.33f, 0.47f };
            float[] radius = { 0.09f, 0.15f, 0.15f, 0.1f, 0.012f };
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            for (int ring = 0; ring < z.Length; ring++)
                for (int face = 0; face < 12; face++)
                {
                    float angle = face * Mathf.PI * 2f / 12f;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * radius[ring], Mathf.Sin(angle) * radius[ring], z[ring]));
                }
            for (int ring = 0; ring < z.Length - 1; ring++)
                for (int face = 0; face < 12; face++)
                {
                    // Wrapping face 11 to 0 closes each ring so there is no seam gap.
                    int next = (face + 1) % 12;
                    // Vertex index is ring × 12 + face, matching the order in which the first loop
                    // added them.
                    int a = ring * 12 + face, b = ring * 12 + next;
                    int c = (ring + 1) * 12 + face, d = (ring + 1) * 12 + next;
                    triangles.Add(a); triangles.Add(b); triangles.Add(c);
                    triangles.Add(b); triangles.Add(d); triangles.Add(c);
                }
            int nose = vertices.Count;
            vertices.Add(new Vector3(0f, 0f, z[0]));
            int tail = vertices.Count;
            vertices.Add(new Vector3(0f, 0f, z[z.Length - 1]));
            int lastRing = (z.Length - 1) * 12;
            for (int face = 0; face < 12; face++)
            {
                int next = (face + 1) % 12;
                // The two caps list their vertices in opposite order because they close opposite
                // ends of the body.
                triangles.Add(nose); triangles.Add(next); triangles.Add(face);
                triangles.Add(tail); triangles.Add(lastRing + face); triangles.Add(lastRing + next);
            }
            shellMesh = new Mesh();
            shellMesh.name = "MelsavelVisualMainGunShellMesh54";
            shellMesh.vertices = vertices.ToArray();
            shellMesh.triangles = triangles.ToArray();
            // No normals are supplied, so they are computed here for lighting, and bounds are
            // recomputed for culling.
            shellMesh.RecalculateNormals();
            shellMesh.RecalculateBounds();
            return shellMesh;
        }

        /// <summary>
        /// Returns without creating anything if owner is null, if direction's squared length is
        /// under 0.1, or if target is null and the player does not own the owner. All HE paths need
        /// HasHE427. An explicit playerHE051 wins first. Without one, a player-owned tank uses the
        /// player's current selection. Otherwise the shell is HE only against a target that does
        /// not use the normal game shell and is not an aircraft.
        /// </summary>
        internal static void Fire(Unit owner, Unit target, Vector3 origin, Vector3 direction, float range, bool? playerHE051 = null)
        {
            if (owner == null || (target == null && !MelsavelPossession424.Owns(owner)) || direction.sqrMagnitude < 0.1f) return;
            var shell = new GameObject("Melsavel_VisualMainGun_TankShell54");
            shell.transform.position = origin;
            shell.transform.rotation = Quaternion.LookRotation(direction.normalized);
            WW2TankVisual sourceTank = owner.GetComponent<WW2TankVisual>();
            bool hasHE = sourceTank != null && sourceTank.HasHE427;
            bool canUseArcadeHE = hasHE && target != null &&
                                  !MelsavelStuGTargeting.UsesNormalGameShell311(target) &&
                                  !MelsavelGroundTargeting.IsAircraft(target);
            bool useArcadeHE = canUseArcadeHE;
            // Example: playerHE051 = true from a tank without HE still fires AP.
            if (playerHE051.HasValue) useArcadeHE = hasHE && playerHE051.Value;
            else if (MelsavelPossession424.Owns(owner) && sourceTank != null) useArcadeHE = hasHE && MelsavelPossession424.Active.HESelected427;
            // This only logs; ammo choice for halftrack targets comes from the rules above.
            if (sourceTank != null && MelsavelStuGTargeting.IsHalftrack311(target))
            {
                Debug.Log("[MelsavelHalftrackShell-v311] " + sourceTank.Kind.ToString() + " selected normal game shell for transport.");
            }
            if (useArcadeHE) shell.name = "Melsavel_ArcadeHE276_Shell";
            var mesh = shell.AddComponent<MeshFilter>();
            mesh.sharedMesh = GetShellMesh();
            var renderer = shell.AddComponent<MeshRenderer>();
            if (shellMaterial == null)
            {
                shellMaterial = new Material(Shader.Find("Sprites/Default"));
                shellMaterial.color = new Color(0.82f, 0.77f, 0.61f, 1f);
            }
            renderer.sharedMaterial = shellMaterial;
            var script = shell.AddComponent<MelsavelVisualTankShell0931253>();
            script.shooter = owner;
            script.playerArcade024 = MelsavelPossession424.Owns(owner);
            script.playerVisual024 = script.playerArcade024 ? sourceTank : null;
            // Player shells get no intended target and rely on raycasts and AimRay424 for contact.
            script.intended = script.playerArcade024 ? null : target;
            script.arcadeHE276 = useArcadeHE;
            if (script.playerArcade024) Debug.Log("[MelsavelAmmo051] Player launch mode=" + (useArcadeHE ? "HE" : "AP"));
            script.shellTankKind276 = sourceTank != null ? sourceTank.Kind : default(WW2TankKind);
            // At 115 units per second, the 3-second expiry caps flight at 345 units when range is
            // larger.
            script.velocity = direction.normalized * 115f;
            script.rangeLeft = range;
            script.expires = Time.time + 3f;
            if (sourceTank != null)
            {
                script.tankTracer321 = MelsavelTankTracer321.StartTrail(origin, false, useArcadeHE);
            }
            else
            {
                if (tracerMaterial == null)
                {
                    tracerMaterial = new Material(Shader.Find("Sprites/Default"));
                    tracerMaterial.color = new Color(1f, 0.66f, 0.25f, 0.85f);
                }
                script.tracer = shell.AddComponent<LineRenderer>();
                script.tracer.sharedMaterial = tracerMaterial;
                script.tracer.positionCount = 2;
                script.tracer.startWidth = 0.095f;
                script.tracer.endWidth = 0.008f;
                script.tracer.useWorldSpace = true;
                script.tracer.SetPosition(0, origin);
                // The tail starts 1.1 behind the muzzle; FixedUpdate later redraws it 1.4 behind
                // the shell.
                script.tracer.SetPosition(1, origin - direction.normalized * 1.1f);
            }
            MelsavelTankShellImpactFX0931254.MuzzleFlash(origin, direction.normalized, MelsavelTestAudio399.IsTest(owner));
        }

        /// <summary>
        /// Ends the trail first so it stops at the contact point. HE skips all direct damage and
        /// the Explode effect, relying on Apply's splash and flash. AP damages only a live enemy
        /// that is not an aircraft and is not the shooter. A null victim, such as terrain, just
        /// gets contact audio and an explosion.
        /// </summary>
        private void Impact(Vector3 at, Unit victim, Vector3 normal)
        {
            EndTankTracer321(at);
            if (playerArcade024) Debug.Log("[MelsavelAmmo051] Player contact mode=" + (arcadeHE276 ? "HE" : "AP"));
            if (arcadeHE276)
            {
                MelsavelTestAudio399.Contact(shooter, victim, at, 0.48f);
                MelsavelArcadeHE276.Apply(shooter, at, shellTankKind276);
                Destroy(gameObject);
                return;
            }
            if (shooter != null && victim != null && victim != shooter && victim.Team != shooter.Team &&
                victim.data != null && !victim.data.Dead && !MelsavelGroundTargeting.IsAircraft(victim))
            {
                // A player StuG shell against a victim that does not use the normal game shell
                // deals no damage but still plays the contact effects.
                bool stalePlayerStugShell = playerArcade024 && shellTankKind276 == WW2TankKind.StuGIII &&
                                            !MelsavelStuGTargeting.UsesNormalGameShell311(victim);
                if (!stalePlayerStugShell)
                {
                    var health = victim.data.healthHandler;
                    if (health != null)
                    {
                        // A deflected shell is destroyed here without the contact audio or the
                        // Explode effect.
                        if (MelsavelTankArmorHooks.TryArcadeDeflection253(shooter, victim, at)) { Destroy(gameObject); return; }
                        Vector3 damagePoint = MelsavelTankArmorHooks.ResolveSideHullContact0931262(victim, at, velocity);
                        MelsavelTankArmorHooks.NoteDirectShellImpact0931240(shooter, victim, damagePoint);
                        float cannonDamage = MelsavelTankArmorHooks.VisualCannonBaseline0931253(shooter);
                        Melsavel251Transport0931298 impactTransport = victim.GetComponent<Melsavel251Transport0931298>();
                        // Applies when an AT-gun emplacement hits a transport that is not a
                        // catalogued test tank. Such a hit is raised to at least 4000 damage, and
                        // the transport is notified after the damage lands.
                        bool directATGun = impactTransport != null && (victim.unitBlueprint == null || victim.unitBlueprint.Entity == null || MelsavelTestTankCatalog382.Find(victim.unitBlueprint.Entity.Name) == null) &&
                                          shooter.GetComponent<MelsavelATGunEmplacement0931271>() != null;
                        if (directATGun) cannonDamage = Mathf.Max(cannonDamage, 4000f);
                        else if (cannonDamage > 0f && MelsavelTankArmorHooks.IsMelsavelTank(shooter)) cannonDamage = MelsavelStuGTargeting.HalftrackShellHealth311(victim, cannonDamage);
                        if (cannonDamage > 0f) health.TakeDamage(cannonDamage, Vector3.zero, shooter, default(DamageType));
                        if (directATGun && impactTransport != null) impactTransport.OnDirectATGunHit09312113(at);
                    }
                }
            }
            MelsavelTestAudio399.Contact(shooter, victim, at, 0.48f);
            MelsavelTankShellImpactFX0931254.Explode(at, normal);
            Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            // These checks run before moving, so a shell whose range ran out last step is removed
            // here.
            if (shooter == null || shooter.data == null || shooter.data.Dead || Time.time > expires || rangeLeft <= 0f)
            { Destroy(gameObject); return; }
            Vector3 start = transform.position;
            // Only player shells drop, at 18 units/s².
            if (playerArcade024) velocity += Vector3.down * (18f * Time.fixedDeltaTime);
            // Clamping to rangeLeft stops the last step from overshooting the range. Example: 115
            // × 0.02 = 2.3 per step, but with 1.0 range left the step is 1.0.
            Vector3 displacement = Vector3.ClampMagnitude(velocity * Time.fixedDeltaTime, rangeLeft);
            float distance = displacement.magnitude;
            if (distance < 0.001f) { Destroy(gameObject); return; }
            Vector3 direction = displacement / distance;

            // Mask ~4 leaves out layer 2. The sort is needed because RaycastAll returns hits in no
            // particular order.
            var hits = Physics.RaycastAll(start, direction, distance, ~4, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            // Starts just past the step length so any contact inside the step counts as nearer.
            float nearest = distance + 0.001f;
            Vector3 point = Vector3.zero; Vector3 normal = -direction; Unit victim = null; bool found = false;
            string selectedInfo = "none";
            Melsavel251Transport0931298 playerTransport = playerArcade024 ? shooter.GetComponent<Melsavel251Transport0931298>() : null;
            // The first acceptable hit in distance order wins; the filters skip cursor helpers,
            // the player's transport proxy and the shooter's own colliders.
            foreach (var hit in hits)
            {
                if (hit.collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(hit.collider)) continue;
                if (playerTransport != null && playerTransport.TestVisibilityProxy409(hit.collider)) continue;
                Unit unit = hit.collider.GetComponentInParent<Unit>();
                if (unit == shooter || hit.collider.transform.IsChildOf(shooter.transform)) continue;
                // Skips a Unit-less sphere named "Sphere" lying within 2.5 of the intended
                // target's aim point, so the shell can reach the target itself.
                if (unit == null && intended != null && hit.collider is SphereCollider && hit.collider.name == "Sphere")
                {
                    Transform sphereAim = MelsavelGroundTargeting.AimTransform(intended);
                    if (sphereAim != null && Vector3.Distance(hit.collider.bounds.center, sphereAim.position) < 2.5f) continue;
                }
                nearest = hit.distance; point = hit.point; normal = hit.normal; victim = unit; found = true;
                selectedInfo = hit.collider.name + " layer=" + hit.collider.gameObject.layer + " type=" + hit.collider.GetType().Name + " id=" + hit.collider.GetInstanceID() + " bounds=" + hit.collider.bounds.size.ToString("F2");
                break;
            }

            // Backup hit tests run only while the intended target is alive and on an enemy team.
            if (intended != null && intended.data != null && !intended.data.Dead && shooter.Team != intended.Team)
            {
                WW2TankVisual intendedVisual = intended.GetComponent<WW2TankVisual>();
                float visualDistance;
                string visualInfo;
                if (intendedVisual != null && intendedVisual.TryVisualShellHit195(start, direction, distance, out visualDistance, out visualInfo) &&
                    (!found || visualDistance < nearest))
                {
                    point = start + direction * visualDistance;
                    normal = -direction;
                    victim = intended;
                    found = true;
                    nearest = visualDistance;
                }

                // Treats the aim point as a cylinder around the step segment. Its radius is 1.45
                // for transports, 1.2 for tanks and 0.62 otherwise. Example: a 1.0 lateral miss
                // counts against a tank but not against infantry.
                Transform aim = MelsavelGroundTargeting.AimTransform(intended);
                if (aim != null)
                {
                    Vector3 toAim = aim.position - start;
                    float along = Vector3.Dot(toAim, direction);
                    float lateral = (toAim - direction * along).sqrMagnitude;
                        float hitRadius = intended.GetComponent<Melsavel251Transport0931298>() != null ? 1.45f : MelsavelStuGTargeting.IsTank(intended) ? 1.2f : 0.62f;
                    if (along >= 0f && along <= distance && lateral <= hitRadius * hitRadius && (!found || along < nearest))
                    {
                        point = start + direction * along;
                        normal = -direction;
                        victim = intended;
                        found = true;
                    }
                }
            }

            if (playerArcade024 && playerVisual024 != null)
            {
                // The player's aim ray is limited to the nearest contact so far, and replaces it
                // only if strictly closer.
                float playerDistance = Mathf.Min(distance, nearest);
                Vector3 localPoint = playerVisual024.AimRay424(start, direction, playerDistance, out Unit localVictim);
                float localDistance = Vector3.Distance(start, localPoint);
                if (localVictim != null && localVictim != shooter && localDistance < playerDistance)
                {
                    point = localPoint;
                    normal = -direction;
                    victim = localVictim;
                    selectedInfo = "existing visual contact";
                    found = true;
                }
            }

            // On contact the shell is not advanced; Impact destroys it.
            if (found)
            {
                if (playerArcade024) Debug.Log("[MelsavelContact062] " + selectedInfo + " point=" + point.ToString("F2") + " unit=" + (victim == null ? "none" : victim.GetInstanceID().ToString()));
                Impact(point, victim, normal);
                return;
            }

            // Without contact the shell advances the full step, faces its travel direction and
            // uses up that much range.
            transform.position = start + displacement;
            transform.rotation = Quaternion.LookRotation(direction);
            rangeLeft -= distance;
            if (tankTracer321 != null) tankTracer321.Follow(transform.position);
            // Ends the trail once range is spent. A leftover under 0.0001 then gives a next step
            // under 0.001, which destroys the shell.
            if (rangeLeft <= 0.0001f) EndTankTracer321(transform.position);
            if (tracer != null)
            {
                tracer.SetPosition(0, transform.position);
                tracer.SetPosition(1, transform.position - direction * 1.4f);
            }
        }

        /// <summary>
        /// Clearing the field after EndAt keeps OnDestroy from releasing a trail that was already
        /// ended, and makes repeat calls do nothing.
        /// </summary>
        private void EndTankTracer321(Vector3 point)
        {
            if (tankTracer321 == null) return;
            tankTracer321.EndAt(point);
            tankTracer321 = null;
        }

        /// <summary>
        /// Releases a trail that was never ended, for example when the shell expires or its shooter
        /// dies.
        /// </summary>
        private void OnDestroy()
        {
            if (tankTracer321 != null) tankTracer321.Release();
        }
    }
}
