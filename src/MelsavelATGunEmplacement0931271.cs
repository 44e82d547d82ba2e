/*
 * Replaces a unit's own weapons with a displayed anti-tank gun model that aims and fires by itself
 * within a fixed arc. Start picks the gun's stats from the unit's blueprint name, spawns and
 * grounds the model, and finds its traverse and elevation pivots. Each LateUpdate re-seats the
 * carriage on the ground. In the Battle phase it also freezes the unit's rigidbodies, recruits a
 * nearby friendly loader and retargets on a timer, preferring armour. It then turns the pivots and
 * fires when the barrel is aligned. A separate operator health budget can kill the unit, and once
 * the owner dies the model is left behind as a darkened wreck that a cleanup component removes.
 */
using UnityEngine;

namespace VallaTec
{
    // QF 17-pounder and PaK 40 as visible limited-traverse guns.  The mobile carriage
    // is anchored and constrained to an arc; the barrel aims and lays fire by itself.
    public sealed class MelsavelATGunEmplacement0931271 : MonoBehaviour
    {
        /// <summary>
        /// The Unit on the same GameObject; without one the component disables itself in Start.
        /// </summary>
        private Landfall.TABS.Unit owner;
        /// <summary>
        /// Parented to the owner until BecomeWreck detaches it and clears this reference, after
        /// which LateUpdate and OnDestroy leave the wreck alone.
        /// </summary>
        private GameObject model;
        private Transform traverse;
        private Transform elevation;
        /// <summary>
        /// Re-validated every frame; cleared when it dies or leaves the arc or line of sight.
        /// </summary>
        private Landfall.TABS.Unit target;
        private Landfall.TABS.Unit loader;
        /// <summary>
        /// Added to the loader unit and owned by this gun: it is released and destroyed whenever
        /// the loader is lost or the gun is wrecked.
        /// </summary>
        private MelsavelATGunLoader0931285 loaderControl;
        private float nextLoaderSearch;
        private float nextTarget;
        private float nextShot;
        private bool anchored;
        private bool destroyed;
        /// <summary>
        /// Parallel to wasKinematic: index i pairs a frozen body with its isKinematic value before
        /// freezing, so the two lists must be added to and cleared together.
        /// </summary>
        private readonly System.Collections.Generic.List<Rigidbody> nativeBodies = new System.Collections.Generic.List<Rigidbody>();
        private readonly System.Collections.Generic.List<bool> wasKinematic = new System.Collections.Generic.List<bool>();
        /// <summary>
        /// A hit count equal to the buffer length is treated as overflow and rejects line of sight.
        /// </summary>
        private readonly RaycastHit[] visibilityHits = new RaycastHit[32];
        /// <summary>
        /// Defaults for the "Legacy" gun type, kept when the blueprint name matches neither known
        /// gun.
        /// </summary>
        private float maxRange = 90f;
        private float shotCooldownSolo = 6f;
        private float shotCooldownCrew = 5f;
        private float muzzleZ = 3.55f;
        /// <summary>
        /// Selects the model variant in Start and the loader offset in LoaderPosition0931285.
        /// </summary>
        private string gunType = "Legacy";

        private const float MinRange = 4f;
        private const float TraverseLimit = 45f;
        /// <summary>
        /// Elevation limits in degrees, positive up; InsideArc and the aiming code use the same
        /// range.
        /// </summary>
        private const float MaxElevation = 29f;
        private const float MinElevation = -15f;
        private Vector3[] carriageSupports060;
        /// <summary>
        /// Starts at int.MinValue so the first RefreshCarriageGround060 call always sees a phase
        /// change and seats immediately.
        /// </summary>
        private int groundPhase060 = int.MinValue;
        /// <summary>
        /// Last seated pose; a later horizontal move over 0.2 m or turn over 3 degrees counts as
        /// drift and forces a re-seat.
        /// </summary>
        private Vector3 groundedXZ060;
        private Quaternion groundedRotation060;
        private float groundedY060;
        private float nextGroundCheck060;
        private float settleUntil060;
        private bool carriageGrounded060;
        private bool groundReported060;
        private readonly RaycastHit[] carriageGroundHits060 = new RaycastHit[64];
        private float nextGunDiagnostic140 = 0f;
        private bool reportedShot140 = false;

        /// <summary>
        /// Compared as a squared distance, 9, against candidates' squared distances.
        /// </summary>
        private const float LoaderRecruitDistance = 3.0f;
        private const float OperatorMaxHealth115 = 100f;
        /// <summary>
        /// A separate budget from the unit's own health, reduced only by exposed bullet hits.
        /// </summary>
        private float operatorHealth115 = OperatorMaxHealth115;
        private bool operatorKilled115;
        /// <summary>
        /// True only while the fatal TakeDamage call runs; ApplyOperatorBullet115 refuses any hit
        /// while it is set.
        /// </summary>
        private bool applyingCrewFatal115;
        private readonly RaycastHit[] crewSightHits115 = new RaycastHit[48];

        internal bool ApplyingCrewFatal115 { get { return applyingCrewFatal115; } }
        internal bool OperatorAlive115 { get { return !operatorKilled115 && Live(owner); } }

        /// <summary>
        /// Decides whether a shot from the attacker reaches the operator's head without cover. The
        /// attacker must be 0.35 to 110 m away and not in front of the gun: a horizontal direction
        /// whose dot product with the model's forward exceeds 0.2 (within about 78 degrees of
        /// forward) is shielded. An attacker directly behind gives a dot of -1 and goes on to the
        /// ray test.
        /// </summary>
        internal bool OperatorExposedTo115(Landfall.TABS.Unit attacker)
        {
            if (!OperatorAlive115 || model == null || attacker == null || attacker.data == null || attacker.data.Dead || owner == null || attacker.Team == owner.Team) return false;
            Vector3 head = owner.data != null && owner.data.mainRig != null ? owner.data.mainRig.position + Vector3.up * 0.72f : owner.transform.position + Vector3.up * 1.06f;
            Vector3 origin = attacker.data.mainRig != null ? attacker.data.mainRig.position + Vector3.up * 0.65f : attacker.transform.position + Vector3.up * 1.12f;
            Vector3 direction = origin - head;
            float distance = direction.magnitude;
            if (distance < 0.35f || distance > 110f) return false;
            Vector3 towardAttacker = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (towardAttacker.sqrMagnitude < 0.01f || Vector3.Dot(towardAttacker.normalized, model.transform.forward) > 0.2f) return false;

            Vector3 probeDirection = head - origin;
            // The ray runs from the attacker's chest height toward the head and is exactly as long
            // as the gap between them.
            int hitCount = Physics.RaycastNonAlloc(origin, probeDirection.normalized, crewSightHits115, probeDirection.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hitCount >= crewSightHits115.Length) return false; // pathological geometry: fail closed.
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = crewSightHits115[i].collider;
                // The attacker's own colliders never count as cover.
                if (collider == null || collider.transform.IsChildOf(attacker.transform)) continue;
                Landfall.TABS.Unit hitUnit = collider.GetComponentInParent<Landfall.TABS.Unit>();
                if (hitUnit == owner)
                {
                    // A crewman budget only applies when the body/shield itself is exposed.
                    // Metal gun parts remain separate and structurally valuable.
                    if (collider.transform.IsChildOf(model.transform)) return false;
                    // Other colliders of the owner's body, outside the gun model, neither block
                    // nor expose.
                    continue;
                }
                // A loose sphere close to the operator's head does not count as cover.
                if (hitUnit == null && collider.name == "Sphere" && (collider.bounds.center - head).sqrMagnitude < 5f) continue;
                // Any other unit blocks. A non-unit surface blocks only if hit more than 0.15 m
                // before the head, so geometry touching the head end of the ray is ignored.
                if (hitUnit != null || crewSightHits115[i].distance < probeDirection.magnitude - 0.15f)
                    return false; // terrain/building cover blocks the bullet path.
            }
            return true;
        }

        /// <summary>
        /// Returns true when the hit was absorbed by the operator budget. For example, with 100
        /// health, three accepted 40-point hits leave 60, then 20, then -20; the last clamps to 0,
        /// marks the operator killed and deals 50000 damage to the unit.
        /// </summary>
        internal bool ApplyOperatorBullet115(Landfall.TABS.Unit attacker, float amount, DamageType damageType)
        {
            // Single hits above 140 are left to the unit's normal damage.
            if (applyingCrewFatal115 || !OperatorAlive115 || amount <= 0f || amount > 140f || attacker == null) return false;
            if (MelsavelStuGTargeting.IsTank(attacker) || MelsavelGroundTargeting.IsAircraft(attacker) || MelsavelTacticsCompatibility.IsMelsavelVehicle(attacker)) return false;
            // The damage type's enum name is lowercased and matched by substring, so any name
            // containing these fragments is rejected.
            string kind = damageType.ToString().ToLowerInvariant();
            if (kind.Contains("explos") || kind.Contains("blast") || kind.Contains("fire") || kind.Contains("fall") || kind.Contains("collision") || kind.Contains("melee")) return false;
            if (!OperatorExposedTo115(attacker)) return false;
            operatorHealth115 -= amount;
            if (operatorHealth115 > 0f) return true;
            operatorHealth115 = 0f;
            operatorKilled115 = true;
            try
            {
                // The flag is set before TakeDamage and cleared in finally, so it is reset even if
                // that call throws.
                applyingCrewFatal115 = true;
                Damagable h = owner != null && owner.data != null ? owner.data.healthHandler : null;
                if (h != null) h.TakeDamage(50000f, Vector3.zero, attacker, default(DamageType));
                Debug.Log("[MelsavelAT115] Exposed operator eliminated; emplacement disabled.");
            }
            finally { applyingCrewFatal115 = false; }
            return true;
        }

        /// <summary>
        /// The loader stands beside and behind the carriage in model space. QF17 uses (1.05, -1.32)
        /// and other types use (0.85, -1.15). Before the model exists the owner's transform is used
        /// instead.
        /// </summary>
        internal Vector3 LoaderPosition0931285
        {
            // Loader step beside the gun carriage.
            get
            {
                if (model == null) return transform.TransformPoint(new Vector3(0.85f, 0.05f, -0.2f));
                return model.transform.TransformPoint(new Vector3(gunType == "QF17" ? 1.05f : 0.85f, 0.05f, gunType == "QF17" ? -1.32f : -1.15f));
            }
        }

        internal Quaternion CrewRotation0931285
        {
            get { return model == null ? transform.rotation : model.transform.rotation; }
        }

        private static bool Live(Landfall.TABS.Unit unit)
        {
            return unit != null && unit.data != null && !unit.data.Dead;
        }

        /// <summary>
        /// Order matters: the model must exist before its collider, supports and grounding. The
        /// pivots are looked up after grounding, and when they are missing the component disables
        /// itself but the grounded model stays visible.
        /// </summary>
        private void Start()
        {
            owner = GetComponent<Landfall.TABS.Unit>();
            if (owner == null) { enabled = false; return; }
            // The unit's built-in weapons are disabled; this component does the firing.
            foreach (WeaponHandler builtIn in GetComponentsInChildren<WeaponHandler>(true))
                if (builtIn != null) builtIn.enabled = false;

            // A missing blueprint yields an empty name, which keeps the Legacy defaults.
            string blueprint = owner.unitBlueprint != null && owner.unitBlueprint.Entity != null ? owner.unitBlueprint.Entity.Name : "";
            if (blueprint == "Melsavel QF 17-pounder Anti-Tank Gun (v93.12.89)")
            {
                gunType = "QF17";
                maxRange = 115f;
                muzzleZ = 4.5f;
                shotCooldownSolo = 7.5f;
                shotCooldownCrew = 5.3f;
            }
            else if (blueprint == "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)")
            {
                gunType = "Pak40";
                maxRange = 95f;
                muzzleZ = 3.48f;
                shotCooldownSolo = 6.3f;
                shotCooldownCrew = 4.5f;
            }

            model = MelsavelShermanObj.CreateATGunInstance0931271(gunType);
            if (model == null) { Debug.LogError("[MelsavelAT71] Missing model; anti-tank gun could not be displayed."); enabled = false; return; }
            model.transform.SetParent(owner.transform, false);
            // Placed 1.10 m ahead of the owner in the owner's local space.
            model.transform.localPosition = new Vector3(0f, 0f, 1.10f);

            // Gives the gun a solid body; OperatorExposedTo115 treats hits on the model as shield
            // cover.
            BoxCollider body = model.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 1.36f, 0.28f);
            body.size = new Vector3(2.55f, 1.85f, 1.18f);
            // The supports must be built before the first forced grounding so it can rest on them
            // rather than on the centre pivot.
            BuildCarriageSupports060();
            RefreshCarriageGround060(true);

            traverse = model.transform.Find("AT_Traverse");
            elevation = traverse != null ? traverse.Find("AT_Elevation") : null;
            if (traverse == null || elevation == null) { Debug.LogError("[MelsavelAT71] Missing gun pivot; attack disabled."); enabled = false; return; }

            // Staggered start: the first target search comes after 0.15 s and the first shot after
            // 1.40 s at the earliest.
            nextTarget = Time.time + 0.15f;
            nextShot = Time.time + 1.40f;
            nextLoaderSearch = Time.time;
        }

        /// <summary>
        /// First drops a dead loader, then searches at most every 0.75 s while no loader is held.
        /// The nearest eligible friendly infantry within 3 m of the loader step and 1.6 m of its
        /// height wins. Units already mounted on this or other crew components are skipped. If
        /// Attach fails, nothing is stored and the next search retries.
        /// </summary>
        private void UpdateLoader0931285()
        {
            if (!Live(loader))
            {
                if (loaderControl != null) { loaderControl.Release(); Destroy(loaderControl); }
                loader = null; loaderControl = null;
            }
            if (loader != null || Time.time < nextLoaderSearch || model == null) return;
            nextLoaderSearch = Time.time + 0.75f;

            Vector3 mine = LoaderPosition0931285;
            Landfall.TABS.Unit best = null;
            float bestDistance = LoaderRecruitDistance * LoaderRecruitDistance;
            foreach (Landfall.TABS.Unit candidate in MelsavelUnitRoster.All())
            {
                if (!Live(candidate) || candidate == owner || candidate.Team != owner.Team) continue;
                if (MelsavelStuGTargeting.IsTank(candidate) || MelsavelGroundTargeting.IsAircraft(candidate)) continue;
                if (candidate.unitBlueprint == null || candidate.unitBlueprint.Entity == null) continue;
                string name = candidate.unitBlueprint.Entity.Name ?? "";
                // Names are matched case-insensitively, so crews of other guns and Melsavel units
                // never become loaders.
                if (name.IndexOf("Melsavel", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Artillery", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Cannon", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Mortar", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Emplacement", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                MelsavelATGunLoader0931285 existing = candidate.GetComponent<MelsavelATGunLoader0931285>();
                if (existing != null && existing.Mounted) continue;
                MelsavelMortarCrewMember0931260 mortar = candidate.GetComponent<MelsavelMortarCrewMember0931260>();
                if (mortar != null && mortar.Mounted) continue;
                MelsavelLightAAGunner0931257 aa = candidate.GetComponent<MelsavelLightAAGunner0931257>();
                if (aa != null && aa.Mounted) continue;
                Vector3 relative = mine - candidate.transform.position;
                if (Mathf.Abs(relative.y) > 1.6f) continue;
                float distance = relative.sqrMagnitude;
                if (distance < bestDistance) { best = candidate; bestDistance = distance; }
            }
            if (best == null) return;
            MelsavelATGunLoader0931285 control = best.GetComponent<MelsavelATGunLoader0931285>();
            // An unmounted existing loader component on the candidate is reused rather than
            // duplicated.
            if (control == null) control = best.gameObject.AddComponent<MelsavelATGunLoader0931285>();
            if (control.Attach(best, this)) { loader = best; loaderControl = control; Debug.Log("[MelsavelCrew412] " + gunType + " friendly infantry became loader: " + best.name); }
        }

        /// <summary>
        /// Cache the carriage ground contacts in the gun's local space, so the
        /// carriage rests on its lowest points on a slope or low wall instead of
        /// settling only on its centre pivot.
        /// </summary>
        private void BuildCarriageSupports060()
        {
            Transform carriage = model.transform.Find("AT_Carriage");
            if (carriage == null) return;
            System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();
            float lowest = float.PositiveInfinity;
            foreach (MeshFilter mesh in carriage.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh == null || mesh.sharedMesh == null) continue;
                // An exception while reading a mesh skips the rest of that mesh's vertices; the
                // others still count.
                try
                {
                    foreach (Vector3 vertex in mesh.sharedMesh.vertices)
                    {
                        Vector3 local = model.transform.InverseTransformPoint(mesh.transform.TransformPoint(vertex));
                        points.Add(local);
                        lowest = Mathf.Min(lowest, local.y);
                    }
                }
                catch (System.Exception) { }
            }
            // Without carriage vertices the supports stay null and grounding falls back to the
            // centre pivot.
            if (points.Count == 0) return;
            float nearZ = float.PositiveInfinity, farZ = float.NegativeInfinity;
            foreach (Vector3 p in points)
            {
                // Only vertices within 0.09 m of the lowest point count as contacts.
                if (p.y > lowest + 0.09f) continue;
                nearZ = Mathf.Min(nearZ, p.z); farZ = Mathf.Max(farZ, p.z);
            }
            // The midpoint of the contact band's front-to-back extent splits it into near and far
            // halves.
            float splitZ = (nearZ + farZ) * 0.5f;
            Vector3[] sum = new Vector3[4]; int[] count = new int[4]; float[] low = { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity };
            foreach (Vector3 p in points)
            {
                if (p.y > lowest + 0.09f) continue;
                // Quadrant index: +1 for the right side (x >= 0), +2 for the far half. A point at
                // x = -0.5 in the near half goes to 0; one at x = 0.4 in the far half goes to 3.
                int i = (p.x < 0f ? 0 : 1) + (p.z < splitZ ? 0 : 2);
                sum[i] += p; count[i]++; low[i] = Mathf.Min(low[i], p.y);
            }
            System.Collections.Generic.List<Vector3> supports = new System.Collections.Generic.List<Vector3>();
            // Each non-empty quadrant gives its centroid lowered to its lowest point. Empty
            // quadrants are dropped, and because the lowest vertex is always in the band there are
            // 1 to 4 supports.
            for (int i = 0; i < count.Length; i++) if (count[i] != 0) { Vector3 c = sum[i] / count[i]; c.y = low[i]; supports.Add(c); }
            carriageSupports060 = supports.ToArray();
        }

        /// <summary>
        /// Casts 12 m down from 3 m above the higher of the point and the owner's height. A hit is
        /// accepted if it is outside the owner and any unit, not steeper than about 56 degrees
        /// (normal.y &gt;= 0.55), no more than 1.25 m above the owner and not a moving rigidbody.
        /// The nearest accepted hit, the highest surface, wins. Returns false if nothing qualifies
        /// or the buffer overflows.
        /// </summary>
        private bool TryCarriageGround060(Vector3 point, float referenceY, out float groundY)
        {
            groundY = 0f;
            int count = Physics.RaycastNonAlloc(new Vector3(point.x, Mathf.Max(point.y, referenceY) + 3f, point.z), Vector3.down, carriageGroundHits060, 12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (count >= carriageGroundHits060.Length) return false;
            float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = carriageGroundHits060[i];
                Collider col = hit.collider;
                if (col == null || col.transform.IsChildOf(owner.transform) || col.GetComponentInParent<Landfall.TABS.Unit>() != null) continue;
                if (hit.normal.y < 0.55f || hit.point.y > referenceY + 1.25f || hit.distance >= best) continue;
                if (col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic) continue;
                best = hit.distance; groundY = hit.point.y;
            }
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>
        /// Runs on unscaled time. A battle phase change opens a 1.5 s settle window and forces an
        /// immediate seat. Between checks, a grounded, undrifted carriage is pinned to its stored
        /// height each call. Raycasts run at most every 0.2 s and stop entirely in Battle once
        /// settled and undrifted.
        /// </summary>
        private void RefreshCarriageGround060(bool immediate = false)
        {
            if (owner == null || model == null || destroyed) return;
            int phase = MelsavelBattlePhase.Current;
            float now = Time.unscaledTime;
            if (phase != groundPhase060) { groundPhase060 = phase; settleUntil060 = now + 1.5f; nextGroundCheck060 = now; groundReported060 = false; immediate = true; }
            Transform t = model.transform;
            Vector3 p = t.position;
            bool drifted = (new Vector3(p.x, 0f, p.z) - groundedXZ060).sqrMagnitude > 0.04f || Quaternion.Angle(t.rotation, groundedRotation060) > 3f;
            if (carriageGrounded060 && !drifted) { p.y = groundedY060; t.position = p; }
            if (!immediate && now < nextGroundCheck060) return;
            if (!immediate && carriageGrounded060 && !drifted && phase == MelsavelBattlePhase.Battle && now >= settleUntil060) return; // prep/battle state changes still re-seat.
            nextGroundCheck060 = now + 0.2f;

            float referenceY = owner.transform.position.y; float centreGround;
            bool hasCentre = TryCarriageGround060(t.position, referenceY, out centreGround);
            float requiredLift = float.NegativeInfinity; int supports = 0;
            if (carriageSupports060 != null) foreach (Vector3 local in carriageSupports060)
            {
                Vector3 world = t.TransformPoint(local); float g;
                if (!TryCarriageGround060(world, referenceY, out g)) continue;
                if (hasCentre && Mathf.Abs(g - centreGround) > 1.25f) continue; // split feature, not one continuous carriage plane.
                // The largest lift over the supports decides, so the highest ground contact
                // carries the carriage. For example, supports at 0.10 over ground at 0.30 and 0.05
                // give lifts 0.20 and -0.05; the carriage rises 0.20 plus the 0.015 clearance.
                // Negative lifts lower it.
                requiredLift = Mathf.Max(requiredLift, g - world.y); supports++;
            }
            // With no usable support the centre pivot decides. If it has no ground either, the
            // pose and stored state stay unchanged.
            if (supports == 0)
            {
                if (!hasCentre) return;
                requiredLift = centreGround - t.position.y;
            }
            p = t.position; p.y += requiredLift + 0.015f; t.position = p;
            groundedY060 = p.y; groundedXZ060 = new Vector3(p.x, 0f, p.z); groundedRotation060 = t.rotation; carriageGrounded060 = true;
            if (!groundReported060) { groundReported060 = true; Debug.Log("[MelsavelATGround060] " + gunType + " phase=" + phase + " supports=" + supports + " carriageY=" + groundedY060.ToString("F3")); }
        }

        /// <summary>
        /// Called every Battle frame but acts only once because anchored stays set; each body's
        /// prior isKinematic is recorded before freezing.
        /// </summary>
        private void FreezeNativeUnit()
        {
            if (anchored) return;
            anchored = true;
            // Every native TABS body belonging to this physical unit is anchored.
            // A limited-traverse gun must not drift into the tank it is trying to hit.
            foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>(true))
            {
                if (body == null) continue;
                nativeBodies.Add(body); wasKinematic.Add(body.isKinematic);
                body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
        }

        private void RestoreNativeBodies()
        {
            // Indexes both lists together and skips destroyed bodies.
            for (int i = 0; i < nativeBodies.Count; i++) if (nativeBodies[i] != null) nativeBodies[i].isKinematic = wasKinematic[i];
            nativeBodies.Clear(); wasKinematic.Clear();
        }

        /// <summary>
        /// Moves with both pivots: 0.035 m up and muzzleZ along the elevation pivot's forward axis.
        /// </summary>
        private Vector3 Muzzle { get { return elevation.TransformPoint(new Vector3(0f, 0.035f, muzzleZ)); } }

        private static Vector3 Aim(Landfall.TABS.Unit victim)
        {
            return MelsavelEmplacementAim140.Target(victim);
        }

        /// <summary>
        /// Accepts targets between MinRange and maxRange from the muzzle. Hits on the owner, the
        /// candidate, the gun model or the candidate's aim proxies are ignored. Anything else more
        /// than 0.12 m short of the aim point blocks the shot.
        /// </summary>
        private bool HasLineOfSight(Landfall.TABS.Unit candidate, Vector3 aim)
        {
            if (owner == null || elevation == null) return false;
            Vector3 origin = Muzzle;
            Vector3 path = aim - origin;
            float distance = path.magnitude;
            if (distance < MinRange || distance > maxRange) return false;
            int hitCount = Physics.RaycastNonAlloc(origin, path / distance, visibilityHits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hitCount >= visibilityHits.Length) return false; // fail closed on overflow; never accept a truncated LOS ray.
            for (int i = 0; i < hitCount; i++)
            {
                Collider hit = visibilityHits[i].collider;
                if (hit == null) continue;
                Landfall.TABS.Unit hitUnit = hit.GetComponentInParent<Landfall.TABS.Unit>();
                if (hitUnit == owner || hitUnit == candidate || hit.transform.IsChildOf(model.transform)) continue;
                // Aim proxies of the target itself do not count as cover.
                if (hitUnit == null && MelsavelEmplacementAim140.TargetProxy(hit, candidate, aim)) continue;
                if (visibilityHits[i].distance < distance - 0.12f)
                    return false; // terrain/volume cover between the muzzle and enemy.
            }
            return true;
        }

        /// <summary>
        /// Measured in model space, so the current traverse does not change the arc. Local
        /// direction (1, 0, 1) gives azimuth 45 degrees and is inside; (1, 0, 0.9) gives about 48
        /// degrees and is outside.
        /// </summary>
        private bool InsideArc(Vector3 aim)
        {
            Vector3 local = model.transform.InverseTransformDirection(aim - Muzzle);
            float azimuth = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float elevationAngle = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            return Mathf.Abs(azimuth) <= TraverseLimit && elevationAngle <= MaxElevation && elevationAngle >= MinElevation;
        }

        /// <summary>
        /// Armour, including half-track transports, always wins over non-armour: the nearest
        /// visible tank in range and arc becomes the target. Only when none is found does the
        /// nearest non-armour unit fill in. Aircraft are never chosen. All distances are squared,
        /// from the muzzle to the aim point.
        /// </summary>
        private void FindTank()
        {
            target = null;
            float bestTank = maxRange * maxRange;
            float bestGround = maxRange * maxRange;
            Landfall.TABS.Unit fallback = null;
            foreach (Landfall.TABS.Unit candidate in MelsavelUnitRoster.All())
            {
                if (!Live(candidate) || candidate == owner || candidate.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(candidate)) continue;
                // Half-track transports are treated as armour as well.
                bool tank = MelsavelStuGTargeting.IsTank(candidate) || candidate.GetComponent<Melsavel251Transport0931298>() != null;
                Vector3 aim = Aim(candidate);
                float distance = (aim - Muzzle).sqrMagnitude;
                if (distance < MinRange * MinRange || !InsideArc(aim)) continue;
                if (!HasLineOfSight(candidate, aim)) continue;
                // The continue keeps a tank from also being considered as fallback.
                if (tank && distance < bestTank) { bestTank = distance; target = candidate; continue; }
                if (!tank && distance < bestGround) { bestGround = distance; fallback = candidate; }
            }
            if (target == null) target = fallback;
        }

        /// <summary>
        /// Order matters. A dead owner becomes a wreck, and a killed operator stops all further
        /// work. Grounding runs before the phase check so the gun is also seated outside Battle.
        /// Freezing, loading, targeting and firing happen only in Battle.
        /// </summary>
        private void LateUpdate()
        {
            if (owner == null || model == null || destroyed) return;
            if (!Live(owner)) { BecomeWreck(); return; }
            if (operatorKilled115) return;
            RefreshCarriageGround060(false);
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return;
            FreezeNativeUnit();
            UpdateLoader0931285();
            if (!Live(target)) target = null;
            // Retargets every 0.38 s even with a live target, so a tank that becomes visible
            // replaces an infantry target.
            if (Time.time >= nextTarget) { nextTarget = Time.time + 0.38f; FindTank(); }
            if (!Live(target))
            {
                if(Time.time>nextGunDiagnostic140){nextGunDiagnostic140=Time.time+8f;Debug.Log("[MelsavelAT-v140] "+gunType+" has no visible enemy tank or infantry in traverse arc/range.");}
                return;
            }

            Vector3 aim = Aim(target);
            // A target leaving the arc or line of sight is dropped until the next search.
            if (!InsideArc(aim) || !HasLineOfSight(target, aim)) { target = null; return; }

            // Traverse is taken in model space, clamped to ±45 degrees and turned at 60 degrees
            // per second.
            Vector3 bodyLocal = model.transform.InverseTransformDirection(aim - Muzzle);
            float wantedTraverse = Mathf.Clamp(Mathf.Atan2(bodyLocal.x, bodyLocal.z) * Mathf.Rad2Deg, -45f, TraverseLimit);
            traverse.localRotation = Quaternion.RotateTowards(traverse.localRotation, Quaternion.Euler(0f, wantedTraverse, 0f), Time.deltaTime * 60f);
            // Elevation is measured in traverse space after this frame's partial traverse turn and
            // moves at 48 degrees per second. It is negated because a positive X rotation pitches
            // the barrel down in Unity.
            Vector3 gunLocal = traverse.InverseTransformDirection(aim - Muzzle);
            float wantedElevation = Mathf.Clamp(Mathf.Atan2(gunLocal.y, new Vector2(gunLocal.x, gunLocal.z).magnitude) * Mathf.Rad2Deg, MinElevation, MaxElevation);
            elevation.localRotation = Quaternion.RotateTowards(elevation.localRotation, Quaternion.Euler(-wantedElevation, 0f, 0f), Time.deltaTime * 48f);
            // Fires only when the cooldown has passed and the barrel is within 3.5 degrees of the
            // aim line. For a QF17 the next shot comes 5.3 s later with a live loader and 7.5 s
            // without one.
            if (Time.time < nextShot || Vector3.Angle(elevation.forward, aim - Muzzle) > 3.5f) return;
            nextShot = Time.time + (Live(loader) ? shotCooldownCrew : shotCooldownSolo);
            MelsavelVisualTankShell0931253.Fire(owner, target, Muzzle, elevation.forward, maxRange);
            if(!reportedShot140){reportedShot140=true;Debug.Log("[MelsavelAT-v140] FIRST SHOT "+gunType+" -> "+target.name+" (tank priority, infantry fallback)");}
        }

        private void BecomeWreck()
        {
            // Runs once. Detaching keeps the model's world pose, so the wreck stays where the gun
            // stood.
            if (destroyed || model == null) return;
            destroyed = true; target = null;
            // The wreck stays in the world, detached from the dead unit.
            model.transform.SetParent(null, true);
            if (traverse != null) traverse.localRotation = Quaternion.Euler(-8f, 29f, 14f);
            if (elevation != null) elevation.localRotation = Quaternion.Euler(37f, 0f, -15f);
            if (loaderControl != null) { loaderControl.Release(); Destroy(loaderControl); loaderControl = null; loader = null; }
            // Bend the left shield panel and wheel.
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                if (child.name == "AT_ShieldLeft" || child.name.EndsWith("_AT_ShieldLeft")) child.localRotation *= Quaternion.Euler(12f, -14f, 31f);
                else if (child.name == "AT_Wheel_Left" || child.name.EndsWith("_AT_Wheel_Left")) child.localRotation *= Quaternion.Euler(0f, 15f, 16f);

            // Renderer.material creates a per-renderer material instance, so the darkening does
            // not touch shared materials. Each colour moves 61% of the way toward near-black.
            foreach (Renderer shape in model.GetComponentsInChildren<Renderer>(true))
            {
                if (shape == null) continue;
                Material material = shape.material;
                if (material != null) material.color = Color.Lerp(material.color, new Color(0.095f, 0.085f, 0.078f, 1f), 0.61f);
            }
            model.name = "Melsavel_WW2_AT_Gun_Damaged_Wreck_71";
            model.AddComponent<MelsavelATGunWreckCleanup0931271>();
            // Clearing the reference hands the wreck to its cleanup component and keeps OnDestroy
            // from destroying it.
            model = null;
            RestoreNativeBodies();
        }

        /// <summary>
        /// If the owner is dead but no wreck was made yet, one is made now; otherwise any model
        /// still held is destroyed. Bodies are restored in every case.
        /// </summary>
        private void OnDestroy()
        {
            if (loaderControl != null) { loaderControl.Release(); Destroy(loaderControl); loaderControl = null; }
            if (!destroyed && owner != null && owner.data != null && owner.data.Dead) BecomeWreck();
            else if (model != null) Destroy(model);
            RestoreNativeBodies();
        }
    }

    /// <summary>
    /// Removes a detached wreck once the battle phase value reads 0.
    /// </summary>
    public sealed class MelsavelATGunWreckCleanup0931271 : MonoBehaviour
    {
        private void Update()
        {
            // The disposable wreck is a scene-local effect and cannot spill into the main menu.
            if (MelsavelBattlePhase.Current == 0)
                Object.Destroy(gameObject);
        }
    }
}
