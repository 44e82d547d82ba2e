/*
 * Runs a ranged cart unit in battle. On the first usable frame it switches off the unit's own
 * ranged weapons. Every 0.2 s it picks the nearest enemy in range with a clear line from the
 * muzzle. While it has a target it pins the cart in place, turns it to face the target, and fires
 * a custom round once the visual barrel lines up. The raycasts for line of sight ignore the cart's
 * hull and its riders, and they use a mask from a cached projectile prefab. A static helper
 * borrows that prefab's meshes, sprites and trail from the content database and adds them to each
 * round as visuals only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using UnityEngine.Rendering;
using Sirenix.Serialization.Utilities;
using Unity.Entities;

namespace VallaTec
{
    public sealed class MelsavelWW1Shooter352 : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance. A MovementHandler is in this set only between Hold354 adding
        /// it and ReleaseHold354 removing it, so IsStrideHeld354 lets other code see that a cart is
        /// pinned. A null handler always reads as not held.
        /// </summary>
        private static readonly HashSet<MovementHandler> heldStrides354 = new HashSet<MovementHandler>();
        internal static bool IsStrideHeld354(MovementHandler movement)
        {
            return movement != null && heldStrides354.Contains(movement);
        }
        // Game bounds: max range 45, base damage 40, 8/60 s shot interval.
        private const float GameRange = 45f;
        private const float GameDamage = 40f;
        private const float GameShotInterval = 8f / 60f;
        /// <summary>
        /// True from Hold354 until ReleaseHold354. FixedUpdate reapplies the hold only while this
        /// is set.
        /// </summary>
        private bool holding354;
        private Rigidbody holdRig354;
        /// <summary>
        /// Holds only the freeze bits this component turned on itself. On release it clears just
        /// those bits, so constraints the rigidbody already had stay in place.
        /// </summary>
        private RigidbodyConstraints addedHoldConstraints354;
        private MovementHandler heldStride354;
        private Unit owner;
        private Unit target;
        private MelsavelWW1Visual346 visual;
        /// <summary>
        /// Throttle times and scratch state for targeting. lastClear is when the current target
        /// last had a proven clear path, and it drives the 0.45 s grace window. nearestEnemy is
        /// stored squared. The rejected* fields describe the last blocker, for diagnostics.
        /// </summary>
        private float nextSearch;
        private float lastClear;
        private bool useHead;
        private float nearestEnemy;
        private Collider rejectedCollider;
        private Unit rejectedTarget;
        private Unit rejectedOwner;
        private int inRange;
        private RiderHolder crew;
        private float nextShot;
        private bool configured;
        private bool wasInBattle;
        private float nextDiagnostic;
        private float nextSkipDiagnostic354;

        /// <summary>
        /// Builds the diagnostic text for the last collider that blocked a candidate, or "none"
        /// once FindTarget has reset it at the start of a scan.
        /// </summary>
        private string BlockReport()
        {
            if (rejectedCollider == null) return "none";
            Collider collider = rejectedCollider;
            return collider.name + " id=" + collider.GetInstanceID() + " layer=" + collider.gameObject.layer
                + " bounds=" + collider.bounds.size + " root=" + collider.transform.root.name + " owner="
                + (rejectedOwner == null ? "none" : rejectedOwner.name) + " candidate=" +
                (rejectedTarget != null && rejectedTarget.unitBlueprint != null ? rejectedTarget.unitBlueprint.Entity.Name : "unknown");
        }

        /// <summary>
        /// Finds which unit a collider belongs to. It tries a Unit in the parents first, then a
        /// DataHandler's unit, then a Weapon's connected unit, and returns null if none match. A
        /// hit on a held weapon therefore counts as hitting its wielder.
        /// </summary>
        internal static Unit HitOwner(Collider col)
        {
            Unit direct = col.GetComponentInParent<Unit>();
            if (direct != null) return direct;
            DataHandler data = col.GetComponentInParent<DataHandler>();
            if (data != null && data.unit != null) return data.unit;
            Weapon weapon = col.GetComponentInParent<Weapon>();
            return weapon != null && weapon.connectedData != null ? weapon.connectedData.unit : null;
        }

        /// <summary>
        /// True when the hit unit is the cart itself, when the collider sits under the cart's
        /// transform, or when the hit unit's GameObject is in the rider list. Because &amp;&amp;
        /// binds tighter than ||, the rider test needs holder, its list and occupant all to be
        /// non-null.
        /// </summary>
        internal static bool OwnCollider(Unit cart, RiderHolder holder, Collider collider, Unit occupant)
        {
            return occupant == cart || collider.transform.IsChildOf(cart.transform)
                || holder != null && holder.riders != null && occupant != null && holder.riders.Contains(occupant.gameObject);
        }

        /// <summary>
        /// One 4 s throttle, on unscaled time, is shared by all reasons. Within a window only the
        /// first skip reason is logged, and logging continues while the game's time scale is
        /// changed.
        /// </summary>
        private void ReportSkip354(string reason)
        {
            if (Time.unscaledTime < nextSkipDiagnostic354) return;
            nextSkipDiagnostic354 = Time.unscaledTime + 4f;
            UnityEngine.Debug.Log("[MelsavelWW1-359] Skipped game action: " + reason + " unit=" + GetInstanceID());
        }

        private static bool Live(Unit unit)
        {
            return unit != null && unit.data != null && !unit.data.Dead;
        }

        private void Awake()
        {
            owner = GetComponent<Unit>();
            visual = GetComponent<MelsavelWW1Visual346>();
        }

        /// <summary>
        /// Disables each enabled RangeWeapon whose nearest parent Unit is this cart. Weapons that
        /// belong to riders with their own Unit stay active. configured is set even when nothing
        /// was disabled, so this runs once. If owner is still null it returns early, and Update
        /// tries again next frame.
        /// </summary>
        private void DisableInheritedGatlingFire()
        {
            if (owner == null) return;
            int disabled = 0;
            foreach (RangeWeapon weapon in GetComponentsInChildren<RangeWeapon>(true))
            {
                if (weapon == null || !weapon.enabled) continue;
                if (weapon.GetComponentInParent<Unit>() != owner) continue;
                weapon.enabled = false;
                disabled++;
            }
            crew = GetComponent<RiderHolder>();
            configured = true;
            UnityEngine.Debug.Log("[MelsavelWW1-352] Cart setup: disabled " + disabled + " inherited ranged firing components; no held weapons or prefab edits.");
        }

        /// <summary>
        /// Without the visual component, the muzzle falls back to a point 1.5 up and 0.9 forward of
        /// the cart's origin.
        /// </summary>
        private Vector3 Muzzle
        {
            get
            {
                return visual != null ? visual.Muzzle352 : transform.position + Vector3.up * 1.5f + transform.forward * 0.9f;
            }
        }

        /// <summary>
        /// Aim points, in order of preference: torso, main rig centre of mass, ground-targeting
        /// anchor raised 0.14, then the unit's position raised 1. unit.data must be non-null, so
        /// every caller checks Live first.
        /// </summary>
        private static Vector3 Aim(Unit unit)
        {
            if (unit.data.torso != null) return unit.data.torso.position;
            if (unit.data.mainRig != null) return unit.data.mainRig.worldCenterOfMass;
            Transform anchor = MelsavelGroundTargeting.AimTransform(unit);
            return anchor == null ? unit.transform.position + Vector3.up : anchor.position + Vector3.up * 0.14f;
        }

        /// <summary>
        /// Returns false for a path shorter than 0.05. RaycastAll gives hits in no set order, so
        /// they are sorted by distance before being scanned outward from the muzzle.
        /// </summary>
        private bool HasClearPath(Unit candidate, Vector3 from, Vector3 dest)
        {
            Vector3 delta = dest - from;
            float distance = delta.magnitude;
            if (distance < 0.05f) return false;
            // Hits on the cart hull and its riders are skipped; any other hit
            // short of the destination blocks the shot.
            RaycastHit[] hits = Physics.RaycastAll(from, delta / distance, distance,
                MelsavelWW1TABSProjectileVisual353.ShotMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null) continue;
                Unit occupant = HitOwner(collider);
                if (OwnCollider(owner, crew, collider, occupant)) continue;
                // The first live enemy along the ray counts as a clear path even if it is not the
                // candidate, since a shot there still strikes an enemy.
                if (occupant != null && occupant.Team != owner.Team && Live(occupant)) return true;
                // A terrain/scenery hit before the aim point.
                if (hits[i].distance < distance - 0.2f) { rejectedCollider = collider; rejectedTarget = candidate; rejectedOwner = occupant; return false; }
            }
            return true;
        }

        private Vector3 SelectedAim(Unit unit)
        {
            // Uses the head only when Visible last chose it and the head still exists. Otherwise
            // it uses the body aim from Aim.
            return useHead && unit.data.head != null ? unit.data.head.position : Aim(unit);
        }

        /// <summary>
        /// Leaves useHead showing which aim passed. When both fail and a head exists, useHead ends
        /// up true, so callers store it per candidate.
        /// </summary>
        private bool Visible(Unit unit, Vector3 muzzle)
        {
            // Try the body first; fall back to the head when the torso line
            // is blocked.
            useHead = false;
            if (HasClearPath(unit, muzzle, Aim(unit))) return true;
            if (unit.data.head == null) return false;
            useHead = true;
            return HasClearPath(unit, muzzle, SelectedAim(unit));
        }

        /// <summary>
        /// Sticky targeting: a current target that is live, active, in range and visible is kept
        /// without a new scan. Otherwise it scans for the nearest visible enemy by squared aim
        /// distance.
        /// </summary>
        private void FindTarget()
        {
            Unit current = target;
            if (Live(current) && current.gameObject.activeInHierarchy)
            {
                Vector3 from = Muzzle;
                if ((Aim(current) - from).sqrMagnitude <= GameRange * GameRange && Visible(current, from)) return;
            }
            target = null;
            float bestSqr = GameRange * GameRange;
            Vector3 m = Muzzle;
            // These counters and the blocker are reset only on a full scan, so the skip log in
            // Update describes the latest scan.
            inRange = 0; nearestEnemy = float.PositiveInfinity; rejectedCollider = null;
            bool bestHead = false;
            // Works on a copy of the roster. Units carrying MelsavelFighterAI are passed over like
            // allies and dead units.
            List<Unit> units = new List<Unit>(MelsavelUnitRoster.All());
            for (int i = 0; i < units.Count; i++)
            {
                Unit unit = units[i];
                if (!Live(unit) || !unit.gameObject.activeInHierarchy || unit.Team == owner.Team
                    || unit.GetComponent<MelsavelFighterAI>() != null) continue;
                float sqr = (Aim(unit) - m).sqrMagnitude;
                nearestEnemy = Mathf.Min(nearestEnemy, sqr);
                if (sqr > GameRange * GameRange) continue;
                inRange++;
                // bestSqr starts at range squared, and a later candidate at exactly the same
                // distance replaces an earlier one. Only candidates that are both in range and no
                // farther than the best so far pay for the raycasts.
                if (sqr > bestSqr || !Visible(unit, m)) continue;
                bestSqr = sqr;
                target = unit;
                // Visible rewrites useHead on every candidate, so the winner's head or body choice
                // is saved here and restored after the loop.
                bestHead = useHead;
            }
            // Keep one recently seen in-range victim for a brief grace window
            // while the hold is still active.
            useHead = bestHead;
            // If no one else qualifies but a hold is active, the previous target is kept for up to
            // 0.45 s after its last clear path, as long as it is still live, active and within
            // range. This stops brief blocks from dropping the hold.
            if (target == null && holding354 && Live(current) && current.gameObject.activeInHierarchy
                && Time.time - lastClear < 0.45f
                && (Aim(current) - m).sqrMagnitude <= GameRange * GameRange)
                target = current;
        }

        /// <summary>
        /// Can be called repeatedly. With nothing held, it only resets the fields to their idle
        /// values.
        /// </summary>
        private void ReleaseHold354()
        {
            if (heldStride354 != null) heldStrides354.Remove(heldStride354);
            heldStride354 = null;
            if (holdRig354 != null) holdRig354.constraints &= ~addedHoldConstraints354;
            holdRig354 = null; addedHoldConstraints354 = 0; holding354 = false;
        }
        /// <summary>
        /// Remotely controlled or possessed carts are never pinned, and any hold on them is
        /// dropped. The MovementHandler is registered once per hold.
        /// </summary>
        private void Hold354()
        {
            if (owner == null || owner.data == null || owner.IsRemotelyControlled
                || owner.api != null && owner.api.IsPossessed)
            {
                ReleaseHold354();
                return;
            }
            holding354 = true;
            if (heldStride354 == null)
            {
                heldStride354 = GetComponent<MovementHandler>();
                if (heldStride354 != null) heldStrides354.Add(heldStride354);
            }
            Rigidbody rig = owner.data.mainRig;
            // If the main rig changed, the old rig gets its added bits back first. Only X and Z
            // position are frozen, and only bits that were not already set, so the cart can still
            // settle vertically and rotate to face. Kinematic rigs get no constraints.
            if (holdRig354 != rig)
            {
                if (holdRig354 != null) holdRig354.constraints &= ~addedHoldConstraints354;
                holdRig354 = rig; addedHoldConstraints354 = 0;
                if (rig != null && !rig.isKinematic)
                {
                    addedHoldConstraints354 = (RigidbodyConstraints.FreezePositionX
                        | RigidbodyConstraints.FreezePositionZ) & ~rig.constraints;
                    rig.constraints |= addedHoldConstraints354;
                }
            }
            // Zero the unit's own movement input while held; remote or possessed
            // units are left alone above.
            if (owner.data.input != null) owner.data.input.inputDirection = Vector3.zero;
        }

        /// <summary>
        /// Reapplies the hold on every physics step while holding. It drops the hold once the owner
        /// or target dies or the phase leaves Battle.
        /// </summary>
        private void FixedUpdate()
        {
            if (!holding354) return;
            if (!Live(owner) || !Live(target) || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) { ReleaseHold354(); return; }
            Hold354();
        }
        /// <summary>
        /// Clearing wasInBattle means the shot and search timers restart on the next battle frame
        /// after re-enabling.
        /// </summary>
        private void OnDisable() { ReleaseHold354(); target = null; wasInBattle = false; }
        private void OnDestroy() { ReleaseHold354(); }

        /// <summary>
        /// The order matters: refresh references, configure once, check liveness and phase,
        /// throttled search, validate the target, re-prove the path, hold and face, cooldown,
        /// barrel alignment check, then spread and fire.
        /// </summary>
        private void Update()
        {
            if (owner == null) owner = GetComponent<Unit>();
            if (visual == null) visual = GetComponent<MelsavelWW1Visual346>();
            if (!configured) DisableInheritedGatlingFire();
            if (!Live(owner))
            {
                ReleaseHold354();
                if (owner == null || owner.data == null) ReportSkip354("unit initialization pending");
                return;
            }
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) { target = null; wasInBattle = false; ReleaseHold354(); return; }
            if (!wasInBattle)
            {
                wasInBattle = true;
                // Setting both timers to now on entering battle lets the first search run this
                // same frame, and a shot follows as soon as a target is proven and aligned.
                nextShot = Time.time;
                nextSearch = Time.time;
            }
            if (Time.time >= nextSearch) { nextSearch = Time.time + 0.2f; FindTarget(); }
            if (!Live(target) || !target.gameObject.activeInHierarchy)
            {
                if (Time.unscaledTime >= nextSkipDiagnostic354) ReportSkip354("inRange=" + inRange + " nearest=" +
                    Mathf.Sqrt(nearestEnemy).ToString("F1") + " blocker=" + BlockReport());
                target = null; ReleaseHold354(); return;
            }
            Vector3 muzzle = Muzzle;
            Vector3 aim = SelectedAim(target);
            Vector3 toAim = aim - muzzle;
            // Range is measured to Aim, not to the head aim, matching FindTarget. This way
            // switching to the head cannot change whether the target is in range.
            if ((Aim(target) - muzzle).sqrMagnitude > GameRange * GameRange)
            {
                ReportSkip354("current game target no longer valid");
                target = null; ReleaseHold354(); return;
            }
            // Re-prove the chosen victim itself on the same refined body/head aim
            // immediately before any hold or round.
            if (!HasClearPath(target, muzzle, aim))
            {
                // Inside the grace window it returns without releasing, so the target and hold
                // survive a short block. No round is fired while the path is blocked.
                if (holding354 && Time.time - lastClear < 0.45f) return;
                target = null; ReleaseHold354(); return;
            }
            lastClear = Time.time;
            // Supersede the cart's own aiming with a facing toward the selected
            // victim. Its Gatling's firing is disabled above, so this does not
            // also fire actual bullets.
            Hold354();
            // Turning uses only the horizontal part of the aim vector. It is skipped when that
            // part is under 0.1 long, meaning the target is almost straight above or below.
            if (holding354 && owner.api != null)
            {
                Vector3 lookHorizontal = Vector3.ProjectOnPlane(toAim, Vector3.up);
                if (lookHorizontal.sqrMagnitude > 0.01f) owner.api.SetLookDirection(lookHorizontal.normalized, false);
            }
            // Facing is updated every frame, even while waiting out the shot cooldown.
            if (Time.time < nextShot) return;
            // Fire a round only once the visual barrel is aligned with the
            // freshly proven body/head aim.
            Vector3 visualBarrel = visual != null ? visual.BarrelHeading356 : Vector3.zero;
            Vector3 command = Vector3.ProjectOnPlane(toAim, Vector3.up);
            // Firing needs a horizontal command, a barrel heading with squared length at least
            // 0.5, and a dot product of at least 0.994522 between the normalized command and the
            // barrel.
            if (command.sqrMagnitude < 0.0001f || visualBarrel.sqrMagnitude < 0.5f
                || Vector3.Dot(command.normalized, visualBarrel) < 0.994522f) return;
            // Spread ramp: 1.275 deg near range, 2.5 deg at the game's max.
            Vector3 direction = (visualBarrel * command.magnitude + Vector3.up * toAim.y).normalized;
            Vector3 axis = Vector3.Cross(Vector3.up, direction);
            // When the direction is almost vertical, a cross product with up degenerates, so right
            // is used as the reference axis instead.
            if (axis.sqrMagnitude < 0.01f) axis = Vector3.Cross(Vector3.right, direction);
            axis.Normalize();
            Vector3 orthogonal = Vector3.Cross(direction, axis).normalized;
            // Spread in degrees. It is 1.275 at 10 or closer, 1.8875 at 27.5 (InverseLerp 0.5),
            // and 2.5 at 45. The random point in the circle is split into two rotations about
            // perpendicular axes.
            float maxSpread = Mathf.Lerp(1.275f, 2.5f, Mathf.InverseLerp(10f, GameRange, toAim.magnitude));
            Vector2 offset = UnityEngine.Random.insideUnitCircle * maxSpread;
            direction = (Quaternion.AngleAxis(offset.x, orthogonal) * Quaternion.AngleAxis(offset.y, axis) * direction).normalized;
            // The next shot time is measured from now, not from the previous nextShot, so long
            // frames stretch the real interval.
            nextShot = Time.time + GameShotInterval;
            MelsavelWW1GameRound352.Fire(owner, muzzle, direction, GameDamage, GameRange);
            // Game shots are logged at most once every 8 s per cart.
            if (Time.time >= nextDiagnostic)
            {
                nextDiagnostic = Time.time + 8f;
                UnityEngine.Debug.Log("[MelsavelWW1-359] Game shot: target=" +
                    (target.unitBlueprint != null ? target.unitBlueprint.Entity.Name : target.name) +
                    " range=" + toAim.magnitude.ToString("F1") + " held=" + holding354 + " spread=" + maxSpread.ToString("F1"));
            }
        }
    }

    // TABS bullet presentation. This borrows the projectile prefab of a native
    // musket, rifle or pistol and attaches its meshes/sprites/trail as
    // presentation on the mod's own round. It does not clone native firing
    // scripts or change damage, rate or range.
    internal static class MelsavelWW1TABSProjectileVisual353
    {
        /// <summary>
        /// Each entry has either a Mesh with its materials or a Sprite with its material and
        /// colour. The pose is stored relative to the prototype root, so it can be rebuilt under
        /// any projectile.
        /// </summary>
        private struct NativePart { internal Mesh Mesh; internal Sprite Sprite; internal Material[] Materials;
            internal Material SpriteMaterial; internal Color SpriteColor; internal Vector3 Position; internal Quaternion Rotation; internal Vector3 Scale; }
        /// <summary>
        /// Null until a load succeeds. After that it is non-empty and is never reloaded.
        /// </summary>
        private static NativePart[] parts;
        private static Material trailMaterial;
        private static float trailSeconds;
        private static float trailWidth;
        private static float overallScale = 1f;
        /// <summary>
        /// Failed or empty lookups are retried at most every 6 s. retryAfter is set before the try
        /// block, so exceptions are throttled the same way.
        /// </summary>
        private static float retryAfter;
        private static bool loggedMissing;
        private static string assetName;
        // Mask from the native projectile's RaycastTrail, falling back to
        // everything except layer 2 if unreadable.
        private static int shotMask = ~4;
        /// <summary>
        /// Reading the mask triggers a load, so line-of-sight checks use the fallback mask until a
        /// prototype is found.
        /// </summary>
        internal static int ShotMask { get { LoadNativeVisual(); return shotMask; } }

        /// <summary>
        /// Divides the child's world scale by the root's absolute world scale, with a floor of
        /// 0.0001 to avoid dividing by zero. For example, child (0.2, 0.2, 1) under root (2, 2, 2)
        /// gives (0.1, 0.1, 0.5).
        /// </summary>
        private static Vector3 RelativeScale(Transform root, Transform child)
        {
            Vector3 childScale = child.lossyScale;
            Vector3 rootScale = root.lossyScale;
            return new Vector3(childScale.x / Mathf.Max(0.0001f, Mathf.Abs(rootScale.x)),
                childScale.y / Mathf.Max(0.0001f, Mathf.Abs(rootScale.y)),
                childScale.z / Mathf.Max(0.0001f, Mathf.Abs(rootScale.z)));
        }

        private static bool LoadNativeVisual()
        {
            if (parts != null && parts.Length > 0) return true;
            if (Time.time < retryAfter) return false;
            retryAfter = Time.time + 6f;
            try
            {
                ContentDatabase database = ContentDatabase.Instance();
                LandfallContentDatabase landfall = database == null ? null : database.LandfallContentDatabase;
                if (landfall == null) return false;
                GameObject proto = null;
                string sourceName = null;
                // Scoring: names containing musket score 100, rifle 80, pistol 60, and others 10.
                // A tie keeps the earlier weapon, and the scan stops at the first musket. Names
                // containing "melsavel" are skipped whatever their score.
                int priority = -1;
                foreach (GameObject weapon in landfall.GetWeapons())
                {
                    if (weapon == null) continue;
                    WeaponItem item = weapon.GetComponentInChildren<WeaponItem>(true);
                    RangeWeapon ranged = weapon.GetComponentInChildren<RangeWeapon>(true);
                    if (item == null || ranged == null || ranged.ObjectToSpawn == null) continue;
                    GameObject candidate = ranged.ObjectToSpawn;
                    // Some native shot pieces are built from billboard SpriteRenderers
                    // rather than MeshFilters; either is accepted.
                    bool hasMesh = candidate.GetComponentsInChildren<MeshFilter>(true)
                        .Any(f => f != null && f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null);
                    bool hasSprite = candidate.GetComponentsInChildren<SpriteRenderer>(true)
                        .Any(r => r != null && r.sprite != null);
                    if (!hasMesh && !hasSprite) continue;
                    string displayName = ((item.Entity == null ? "" : item.Entity.Name) + " " + weapon.name).ToLowerInvariant();
                    int score = displayName.Contains("musket") ? 100 : displayName.Contains("rifle") ? 80
                        : displayName.Contains("pistol") ? 60 : 10;
                    if (displayName.Contains("melsavel")) continue;
                    if (score <= priority) continue;
                    priority = score; sourceName = item.Entity == null ? weapon.name : item.Entity.Name; proto = candidate;
                    if (priority >= 100) break;
                }
                if (proto == null) return false;
                // Use the native projectile's own RaycastTrail mask when it has one.
                RaycastTrail nativeRay = proto.GetComponentInChildren<RaycastTrail>(true);
                // A zero mask would hit nothing, so it is ignored and the current mask is kept.
                if (nativeRay != null && nativeRay.mask.value != 0) shotMask = nativeRay.mask.value;
                List<NativePart> list = new List<NativePart>();
                Transform root = proto.transform;
                // Starting the extent at 0.01 keeps the scale divisor below from ever being zero.
                float maxExtent = 0.01f;
                foreach (MeshFilter filter in proto.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer renderer = filter == null ? null : filter.GetComponent<MeshRenderer>();
                    if (filter == null || filter.sharedMesh == null || renderer == null) continue;
                    NativePart part = new NativePart { Mesh = filter.sharedMesh, Materials = renderer.sharedMaterials,
                        Position = root.InverseTransformPoint(filter.transform.position),
                        Rotation = Quaternion.Inverse(root.rotation) * filter.transform.rotation,
                        Scale = RelativeScale(root, filter.transform) };
                    Vector3 extent = Vector3.Scale(filter.sharedMesh.bounds.size, part.Scale);
                    maxExtent = Mathf.Max(maxExtent, extent.x, extent.y, extent.z);
                    list.Add(part);
                    // Mesh pieces are collected first, up to eight. The sprite loop then checks
                    // the same running count.
                    if (list.Count >= 8) break;
                }
                foreach (SpriteRenderer renderer in proto.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (renderer == null || renderer.sprite == null) continue;
                    NativePart part = new NativePart { Sprite = renderer.sprite, SpriteMaterial = renderer.sharedMaterial,
                        SpriteColor = renderer.color, Position = root.InverseTransformPoint(renderer.transform.position),
                        Rotation = Quaternion.Inverse(root.rotation) * renderer.transform.rotation,
                        Scale = RelativeScale(root, renderer.transform) };
                    Vector3 extent = Vector3.Scale(renderer.sprite.bounds.size, part.Scale);
                    maxExtent = Mathf.Max(maxExtent, extent.x, extent.y, extent.z);
                    list.Add(part);
                    if (list.Count >= 8) break;
                }
                if (list.Count == 0) return false;
                TrailRenderer nativeTrail = proto.GetComponentInChildren<TrailRenderer>(true);
                trailMaterial = nativeTrail == null ? null : nativeTrail.sharedMaterial;
                // With no native trail, the material is null and Attach adds no trail. Otherwise
                // time and width are clamped to short, thin ranges.
                trailSeconds = nativeTrail == null ? 0f : Mathf.Clamp(nativeTrail.time, 0.05f, 0.22f);
                trailWidth = nativeTrail == null ? 0f : Mathf.Clamp(nativeTrail.startWidth, 0.008f, 0.07f);
                // Scales the art so its largest piece is about 0.13 across, within the 0.07 to 8
                // range. A 0.5 extent gives 0.26, and a 0.01 extent gives 13, which is clamped to
                // 8.
                overallScale = Mathf.Clamp(0.13f / maxExtent, 0.07f, 8f);
                parts = list.ToArray(); assetName = sourceName;
                UnityEngine.Debug.Log("[MelsavelWW1-353] Real TABS projectile visual: " + assetName + " (" + parts.Length + " mesh/sprite pieces, scale=" + overallScale.ToString("F2") + "). Native firing scripts NOT attached.");
                return true;
            }
            catch (Exception e)
            {
                // The warning is logged only once for the whole session. Later failures just
                // return false until the next retry.
                if (!loggedMissing) { loggedMissing = true; UnityEngine.Debug.LogWarning("[MelsavelWW1-353] Native TABS bullet lookup failed: " + e.Message); }
                return false;
            }
        }

        /// <summary>
        /// Returns false, adding nothing, until a prototype has loaded. Each call builds a fresh
        /// art hierarchy under the projectile with local pose, one child per cached piece. Sprites
        /// without a stored material keep the renderer's default.
        /// </summary>
        internal static bool Attach(GameObject projectile)
        {
            if (projectile == null || !LoadNativeVisual()) return false;
            GameObject root = new GameObject("TABS_Native_Bullet_Art353"); root.transform.SetParent(projectile.transform, false);
            root.transform.localScale = Vector3.one * overallScale;
            foreach (NativePart part in parts)
            {
                GameObject child = new GameObject(part.Mesh != null ? "TABS_Mesh" : "TABS_Sprite");
                child.transform.SetParent(root.transform, false);
                child.transform.localPosition = part.Position; child.transform.localRotation = part.Rotation; child.transform.localScale = part.Scale;
                if (part.Mesh != null)
                {
                    child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                    MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = part.Materials;
                    renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                }
                else if (part.Sprite != null)
                {
                    SpriteRenderer renderer = child.AddComponent<SpriteRenderer>();
                    renderer.sprite = part.Sprite; renderer.color = part.SpriteColor;
                    if (part.SpriteMaterial != null) renderer.sharedMaterial = part.SpriteMaterial;
                }
            }
            // Only visuals are added; the round's own damage script is untouched.
            if (trailMaterial != null)
            {
                TrailRenderer trail = projectile.AddComponent<TrailRenderer>();
                // These minimums sit above the load-time lower clamps, so a very short or thin
                // native trail is lengthened and widened here.
                trail.sharedMaterial = trailMaterial; trail.time = Mathf.Max(0.15f, trailSeconds);
                trail.startWidth = Mathf.Max(0.025f, trailWidth); trail.endWidth = 0f; trail.minVertexDistance = 0.03f;
            }
            return true;
        }
    }
}
