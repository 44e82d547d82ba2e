/*
 * Runs a tank's hull or rear-turret machine gun that fires only at live enemy infantry, either on
 * its own or along a possessing player's aim. Each LateUpdate tick checks owner life, battle
 * phase, reload and cooldown. It then either follows the player's aim point or rescans for a
 * target, swings the gun pivot within its yaw and pitch limits, and tests line of sight with
 * torso-height rays. Those rays pass the tank's own colliders and several kinds of unparented
 * sphere proxies, and credit a nearby enemy body when a proxy sits on one. A fired round rolls a
 * distance-based hit chance, applies damage and draws a short tracer, while verbose diagnostics
 * keep the first rejected ray for an on-screen inspector.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec {
    /// <summary>
    /// Expects a Unit and a WW2TankVisual on the same GameObject. Start caches both, and
    /// TickHullMG230 fetches the visual again while it is still missing, so the gun stays idle
    /// rather than failing until the visual appears.
    /// </summary>
    public class MelsavelHullMG072 : MonoBehaviour {
        /// <summary>
        /// Kind chooses the fire rate and damage through German and is printed in every log line.
        /// </summary>
        public WW2TankKind Kind;
        /// <summary>
        /// When true, the rear turret's pivot and muzzle are used, aim angles are mirrored so the
        /// turret's own nose is zero yaw, the pivot rest yaw becomes 180, and
        /// UpdateMuzzleClearance086 leaves the pivot where it is.
        /// </summary>
        public bool RearTurret275;
        private Unit owner;
        private WW2TankVisual visual;
        private Unit target;
        /// <summary>
        /// Starts as a full magazine. ConsumeHGRound424 counts it down, reaching zero starts the
        /// reload timer, and TickHullMG230 refills it once reloadingUntil has passed.
        /// </summary>
        private int shotsLeft = MagazineSize;
        /// <summary>
        /// Earliest Time.time at which another round may fire. Start sets it 0.4 s ahead and every
        /// round pushes it forward by ShotInterval.
        /// </summary>
        private float nextShot;
        /// <summary>
        /// PickTarget runs when Time.time reaches this value, which is then moved 0.25 s ahead, so
        /// the roster is scanned at most four times a second.
        /// </summary>
        private float nextScan;
        private float reloadingUntil;
        /// <summary>
        /// Makes the configuration log print once, on the first tick that reaches the firing
        /// checks.
        /// </summary>
        private bool configured;
        /// <summary>
        /// Each early return in TickHullMG230 writes the reason no round fired here, and the status
        /// strings show it.
        /// </summary>
        private string debugState = "STARTING";
        /// <summary>
        /// Set by TraceShot to describe the first obstacle and cleared at the start of each valid
        /// trace. ClearBodyShot075 rewrites it with the sampled torso heights.
        /// </summary>
        private string blockedBy = "";
        private float nextBlockedLog074;
        /// <summary>
        /// Reset on every PickTarget pass. Each count is a subset of the one before: eligible
        /// infantry, then those in range, then those inside the yaw arc, then those with a clear
        /// torso shot.
        /// </summary>
        private int eligibleInfantry;
        private int inRangeInfantry;
        private int insideArcInfantry;
        private int clearShotInfantry;
        /// <summary>
        /// Returns null while the visual is missing, so every caller has to handle a null pivot.
        /// </summary>
        private Transform GunPivot275 {
            get {
                if (visual == null) return null;
                return RearTurret275 ? visual.KV1RearTurretMGPivot275 : visual.HullMGPivot072;
            }
        }
        private Transform GunMuzzle275 {
            get {
                if (visual == null) return null;
                return RearTurret275 ? visual.KV1RearTurretMGMuzzle275 : visual.HullMGMuzzle072;
            }
        }
        /// <summary>
        /// Collected once in Start, inactive children included. RayOriginBeyondOwner085 tests the
        /// muzzle against these colliders' bounds, so colliders added to the tank later are not in
        /// the list.
        /// </summary>
        private Collider[] ownerSolidColliders085;
        private int muzzleInsideOwnerBounds085;
        private float advancedShotStart085;
        /// <summary>
        /// Tracks the last large unparented sphere a ray struck within 0.85 units of its start.
        /// Paired hull and sphere samples show whether the sphere moves with the tank.
        /// </summary>
        private Collider nearSphere086;
        private Vector3 nearSpherePosition086;
        private Vector3 nearHullPosition086;
        private float nearSampleTime086;
        private float nearLastSeen086;
        private Vector3 nearHitPosition086;
        private float nearHitNormalY086;
        /// <summary>
        /// Consecutive samples in which the tracked sphere moved with the hull, capped at 4. Any
        /// sample where it did not follow resets it to 0.
        /// </summary>
        private int followsHullCount086;
        /// <summary>
        /// Current upward offset of the gun pivot in world units, between 0 and 1.10, eased toward
        /// its goal each tick.
        /// </summary>
        private float barrelLift086;
        /// <summary>
        /// Pivot local position with no lift applied. It is captured whenever a different pivot
        /// shows up, so the lift is always added to this baseline and never stacks.
        /// </summary>
        private Vector3 originalPivotLocal086;
        private Transform originalPivot086;
        private string nearClass086 = "none";
        /// <summary>
        /// True only while the AI tick runs ClearBodyShot075 for the focused tank with verbose
        /// diagnostics on. The cycle flag then limits capture to the first rejected ray of that
        /// tick.
        /// </summary>
        private bool inspectorRayActive087;
        private bool inspectorCapturedCycle087;
        private Collider inspectorCollider087;
        private Vector3 inspectorImpact087;
        private Vector3 inspectorNormal087;
        private Vector3 inspectorMuzzle087;
        private Vector3 inspectorAim087;
        private Vector3 inspectorBoundsCenter087;
        private Vector3 inspectorBoundsSize087;
        private float inspectorDistance087;
        /// <summary>
        /// Starts far in the past so the inspector reads as not live until a real capture happens
        /// inside its 2.5 s window.
        /// </summary>
        private float inspectorCapturedAt087 = -100f;
        private float inspectorNextLog087;
        private float inspectorMovementSampleAt087;
        private Vector3 inspectorPreviousCenter087;
        private Vector3 inspectorPreviousHull087;
        /// <summary>
        /// Counts of consecutive movement samples, each capped at 8. Scoring one kind resets the
        /// other to 0.
        /// </summary>
        private int inspectorFollowsTank087;
        private int inspectorStaysStill087;
        private float inspectorNearbyDistance087;
        private string inspectorNearbyUnit087 = "none";
        private string inspectorOwnerType087 = "unlinked";
        private bool inspectorMuzzleInsideAabb087;
        private bool inspectorSkippedSegment087;
        /// <summary>
        /// Start far in the past so F9Status shows "none" for both proxy kinds until a ray actually
        /// passes one.
        /// </summary>
        private float lastTargetSphereSkipped088 = -100f;
        private float nextTargetSphereLog088;
        private float lastGroupSpherePassed089 = -100f;
        private float nextGroupSphereLog089;

        /// <summary>
        /// Formats each axis with two decimals, so (1.5, -0.25, 3) becomes "(1.50,-0.25,3.00)".
        /// </summary>
        private static string CompactVector087(Vector3 v) {
            return "(" + v.x.ToString("F2") + "," + v.y.ToString("F2") + "," + v.z.ToString("F2") + ")";
        }

        /// <summary>
        /// Turns the two motion counters into a verdict. For example three or more follow samples
        /// with no still samples reads as following, while a follow count of 1 or 2 gives a sum
        /// below 3 and reads as unmeasured.
        /// </summary>
        private string InspectorMovement087() {
            if (inspectorFollowsTank087 >= 3 && inspectorStaysStill087 == 0)
                return "follows tank (probable, not proven ownership)";
            if (inspectorStaysStill087 >= 3 && inspectorFollowsTank087 == 0)
                return "stays in world while tank moves";
            if (inspectorFollowsTank087 + inspectorStaysStill087 < 3)
                return "unmeasured: drive tank a few units";
            return "mixed/ambiguous movement";
        }

        /// <summary>
        /// True only when this tank has a WW2TankStandOffAI and that AI reports it as the debug
        /// focus tank, so tanks without that component never feed the inspector or the status log.
        /// </summary>
        private bool InspectorFocused087() {
            var standOff = GetComponent<WW2TankStandOffAI>();
            return standOff != null && WW2TankStandOffAI.IsDebugFocusTank087(standOff);
        }

        /// <summary>
        /// Records the first rejected ray of a tick for the focused tank and scores how the blocker
        /// moves compared with the hull. It never changes the outcome of a shot.
        /// </summary>
        private void CaptureBlockedHit087(Collider blocker, RaycastHit hit, Vector3 targetAim, bool skippedSegment) {
            if (!inspectorRayActive087 || inspectorCapturedCycle087 || blocker == null ||
                !MelsavelDiagnostics.Verbose || !InspectorFocused087()) return;
            inspectorCapturedCycle087 = true;
            var bounds = blocker.bounds;
            var center = bounds.center;
            var hull = TankPosition086();
            // True when the blocker differs from the collider recorded last time. In that case the
            // motion counters start over and only new baselines are stored.
            bool sameCollider = inspectorCollider087 != blocker;
            if (sameCollider) { inspectorFollowsTank087 = 0; inspectorStaysStill087 = 0; }
            var sampleDelta = Time.time - inspectorMovementSampleAt087;
            // Takes a motion sample at most every 0.24 s. A first sample or a new collider just
            // stores the baseline centre and hull positions.
            if (sameCollider || inspectorMovementSampleAt087 <= 0f || sampleDelta >= 0.24f) {
                // Gaps longer than 2 s are not scored, so an old baseline cannot produce a
                // verdict; the baselines are still refreshed below.
                if (!sameCollider && sampleDelta <= 2f) {
                    var moving = hull - inspectorPreviousHull087;
                    var local = center - inspectorPreviousCenter087;
                    var movingXz = new Vector2(moving.x, moving.z);
                    var localXz = new Vector2(local.x, local.z);
                    // Scores only when the hull moved at least 0.19 units in XZ. For example, hull
                    // moved (0.5,0,0) and blocker centre moved (0.48,0,0.02): localXZ 0.48 ≥ 0.15
                    // and the difference is about 0.03 ≤ 0.16, so the follow count rises. A centre
                    // that moved 0.03 counts as staying still.
                    if (movingXz.magnitude >= 0.19f) {
                        bool followsTank = localXz.magnitude >= 0.15f && (local - moving).magnitude <= 0.16f;
                        bool staysStill = localXz.magnitude < 0.06f;
                        if (followsTank) { inspectorFollowsTank087 = Mathf.Min(8, inspectorFollowsTank087 + 1); inspectorStaysStill087 = 0; }
                        else if (staysStill) { inspectorStaysStill087 = Mathf.Min(8, inspectorStaysStill087 + 1); inspectorFollowsTank087 = 0; }
                        else { inspectorFollowsTank087 = 0; inspectorStaysStill087 = 0; }
                    }
                }
                inspectorPreviousCenter087 = center;
                inspectorPreviousHull087 = hull;
                inspectorMovementSampleAt087 = Time.time;
            }
            inspectorCollider087 = blocker;
            inspectorImpact087 = hit.point;
            inspectorNormal087 = hit.normal;
            inspectorMuzzle087 = visual != null && GunMuzzle275 != null ? GunMuzzle275.position : transform.position;
            inspectorAim087 = targetAim;
            inspectorBoundsCenter087 = center;
            inspectorBoundsSize087 = blocker.bounds.size;
            inspectorDistance087 = Vector3.Distance(inspectorMuzzle087, hit.point);
            inspectorMuzzleInsideAabb087 = blocker.bounds.Contains(inspectorMuzzle087);
            inspectorSkippedSegment087 = skippedSegment;

            // Classifies the blocker's owner in this order: the firing tank itself, some other
            // unit by name, a collider under the firing tank's mainRig, and otherwise unlinked.
            var linkedUnit = blocker.GetComponentInParent<Unit>();
            inspectorOwnerType087 = linkedUnit == owner ? "linked firing tank" :
                (linkedUnit != null ? "linked unit " + linkedUnit.name :
                (BelongsToMainRig074(owner, blocker) ? "firing tank mainRig" : "unlinked"));
            inspectorNearbyUnit087 = "none";
            inspectorNearbyDistance087 = float.PositiveInfinity;
            // Finds the live unit closest to the hit point, measured to either its transform or
            // its aim transform, and tags it as shooter, friendly or enemy against the owner's
            // team.
            var roster = MelsavelUnitRoster.All();
            for (int i = 0; i < roster.Length; i++) {
                var unit = roster[i];
                if (!IsLive(unit)) continue;
                var p = unit.transform.position;
                var aimTransform = MelsavelGroundTargeting.AimTransform(unit);
                float d = Vector3.Distance(p, hit.point);
                if (aimTransform != null) d = Mathf.Min(d, Vector3.Distance(aimTransform.position, hit.point));
                if (d >= inspectorNearbyDistance087) continue;
                inspectorNearbyDistance087 = d;
                inspectorNearbyUnit087 = unit.name +
                    (unit == owner ? " (SHOOTER)" : unit.Team == owner.Team ? " (FRIENDLY)" : " (ENEMY)");
            }

            // The capture time is updated on every capture so the panel stays live. The detailed
            // log is throttled to once every 4 s.
            inspectorCapturedAt087 = Time.time;
            if (Time.time < inspectorNextLog087) return;
            inspectorNextLog087 = Time.time + 4f;
            UnityEngine.Debug.Log("[MelsavelHullMG087] BLOCKER " + Kind +
                " collider=" + blocker.name + " id=" + blocker.GetInstanceID() +
                " type=" + blocker.GetType().Name +
                " layer=" + LayerMask.LayerToName(blocker.gameObject.layer) +
                " hierarchy=" + ColliderPath074(blocker.transform) +
                " attachedRB=" + (blocker.attachedRigidbody != null ? blocker.attachedRigidbody.name : "none") +
                " linkedOwner=" + inspectorOwnerType087 +
                " boundsCenter=" + CompactVector087(inspectorBoundsCenter087) +
                " boundsSize=" + CompactVector087(inspectorBoundsSize087) +
                " muzzle=" + CompactVector087(inspectorMuzzle087) +
                " hit=" + CompactVector087(hit.point) +
                " normal=" + CompactVector087(hit.normal) +
                " aim=" + CompactVector087(targetAim) +
                " distance=" + inspectorDistance087.ToString("F2") +
                " muzzleInsideAABB=" + inspectorMuzzleInsideAabb087.ToString() +
                " skippedSegment=" + inspectorSkippedSegment087.ToString() +
                " nearbyUnit=" + inspectorNearbyUnit087 +
                " nearbyDist=" + inspectorNearbyDistance087.ToString("F2") +
                " movement=" + InspectorMovement087());
        }

        /// <summary>
        /// Draws with IMGUI, so it only works when called during an OnGUI pass. It shows the last
        /// recorded blocker for 2.5 s after capture, and otherwise a short hint box.
        /// </summary>
        public void DrawCollisionInspector087(Camera camera, float x, float y, float width) {
            if (!MelsavelDiagnostics.Verbose || !IsLive(owner)) return;
            // Live only while a collider is recorded and its capture is at most 2.5 s old. A clear
            // AI shot sets the capture time far back, which hides the panel right away.
            bool live = inspectorCollider087 != null && Time.time - inspectorCapturedAt087 <= 2.5f;
            if (!live) {
                GUI.Box(new Rect(x, y, width, 62f),
                    "HULL MG BLOCKER INSPECTOR v87 (F10 selects tank)\nNo recent rejected shot for this tank. Put enemy infantry in front.");
                return; }
            var c = inspectorCollider087;
            string text =
                "HULL MG BLOCKER v87  |  RED = FIRST REJECTED RAY\n" +
                c.name + " [" + c.GetType().Name + "] id=" + c.GetInstanceID() +
                " layer=" + LayerMask.LayerToName(c.gameObject.layer) +
                "  at " + inspectorDistance087.ToString("F2") + " units\n" +
                "Owner=" + inspectorOwnerType087 +
                "  Rigidbody=" + (c.attachedRigidbody != null ? c.attachedRigidbody.name : "none") +
                "  root=" + (c.transform.root != null ? c.transform.root.name : "none") +
                "\nBounds size=" + CompactVector087(inspectorBoundsSize087) +
                "  center=" + CompactVector087(inspectorBoundsCenter087) +
                "\nHit=" + CompactVector087(inspectorImpact087) +
                "  normal=" + CompactVector087(inspectorNormal087) +
                "\nMuzzle=" + CompactVector087(inspectorMuzzle087) +
                "  aim=" + CompactVector087(inspectorAim087) +
                "\nMuzzle inside blocker AABB=" + inspectorMuzzleInsideAabb087.ToString() +
                "  segment=" + (inspectorSkippedSegment087 ? "muzzle exit" : "main LOS") +
                "\nNearest unit=" + inspectorNearbyUnit087 +
                " (" + inspectorNearbyDistance087.ToString("F1") + " units)" +
                "\nMotion=" + InspectorMovement087() +
                "\nDo not assume this Sphere belongs to the tank until verified.";
            GUI.Box(new Rect(x, y, width, 205f), text);
            // The crosshair is drawn only on Repaint events, because OnGUI runs once per GUI event
            // and drawing on layout or input events is not needed. It is also skipped when no
            // camera is given.
            if (camera == null || Event.current.type != EventType.Repaint) return;
            var screen = camera.WorldToScreenPoint(inspectorImpact087);
            // A depth of 0.08 or less means the impact lies behind or right at the camera, where
            // the projected position is meaningless.
            if (screen.z <= 0.08f) return;
            // WorldToScreenPoint counts y up from the bottom, while GUI rects count y down from
            // the top, so y is flipped here.
            float sx = screen.x, sy = Screen.height - screen.y;
            if (sx < 0f || sy < 0f || sx > Screen.width || sy > Screen.height) return;
            var old = GUI.color;
            GUI.color = new Color(1f, 0.1f, 0.12f, 1f);
            GUI.DrawTexture(new Rect(sx - 15f, sy - 2f, 30f, 4f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sx - 2f, sy - 15f, 4f, 30f), Texture2D.whiteTexture);
            GUI.color = old;
            // Keeps the 210-pixel label inside the screen. Mathf.Max(5, ...) keeps the clamp range
            // valid even on screens narrower than the label.
            float labelX = Mathf.Clamp(sx + 18f, 5f, Mathf.Max(5f, Screen.width - 215f));
            float labelY = Mathf.Clamp(sy - 35f, 5f, Mathf.Max(5f, Screen.height - 25f));
            GUI.Box(new Rect(labelX, labelY, 210f, 25f), "RED MG BLOCKER: " + c.name + " " + inspectorDistance087.ToString("F1") + "u");
        }
        /// <summary>
        /// One material shared by every gun instance, created by the first DrawTracer call.
        /// </summary>
        private static Material tracerMaterial;

        private const int MagazineSize = 100;
        private const float ReloadSeconds = 10f;
        /// <summary>
        /// MaxRange bounds target picking, trace length and the aim-angle check. YawLimit, PitchUp
        /// and PitchDown set the gun's cone in degrees around its rest direction.
        /// </summary>
        private const float MaxRange = 45f;
        private const float YawLimit = 30f;
        private const float PitchUp = 18f;
        private const float PitchDown = 15f;

        // Hit chance is 95% at 10 units or closer and falls to 20% at 45
        // units. A miss draws its tracer beside the aim point.
        private const float MGCloseAccuracyDistance0936 = 10f;
        private const float MGCloseHitChance0936 = 0.95f;
        private const float MGFarHitChance0936 = 0.20f;

        /// <summary>
        /// Linear falloff between 10 and 45 units. At 27.5 units t = 17.5/35 = 0.5, so the chance
        /// is 0.575. At 5 units t clamps to 0 and the chance is 0.95, and beyond 45 it stays at
        /// 0.20.
        /// </summary>
        private static float HitChanceByDistance0936(float distance) {
            float distanceT = Mathf.Clamp01((distance - MGCloseAccuracyDistance0936) /
                (45f - MGCloseAccuracyDistance0936));
            return Mathf.Lerp(MGCloseHitChance0936, MGFarHitChance0936, distanceT);
        }

        /// <summary>
        /// Puts the miss tracer's end on a ring around the aim point, perpendicular to the shot.
        /// The radius grows with distance: at 22.5 units it is Lerp(0.95, 3, 0.5) = 1.975.
        /// </summary>
        private static Vector3 MissTracerEnd0936(Vector3 from, Vector3 aim, float distance) {
            Vector3 direction = (aim - from).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            // For a nearly vertical shot the cross product with up almost vanishes, so world right
            // is used as the side axis instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            Vector3 up = Vector3.Cross(direction, side).normalized;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float miss = Mathf.Lerp(0.95f, 3f, Mathf.Clamp01(distance / 45f));
            return aim + miss * (side * Mathf.Cos(angle) + up * Mathf.Sin(angle));
        }
        /// <summary>
        /// Number of torso rays in the last ClearBodyShot075 call that passed the traverse check
        /// and were traced. It appears in the blocked message.
        /// </summary>
        private int bodyRays083;
        private float nextStatusLog230;
        /// <summary>
        /// Fractions of the torso window tried in this order, mid-chest first. With the default
        /// window at origin height 0 (0.72 to 1.97) the first sample is at 0.72 + 1.25 × 0.62 =
        /// 1.495.
        /// </summary>
        private static readonly float[] BodyFractions083 = { 0.62f, 0.83f, 0.94f, 0.46f, 0.72f };

        /// <summary>
        /// Lists the eleven tank kinds that carry this gun. Every other kind returns false.
        /// </summary>
        internal static bool IsEquipped230(WW2TankKind kind) {
            switch (kind) {
                case WW2TankKind.PanzerIV:
                case WW2TankKind.Sherman:
                case WW2TankKind.T34:
                case WW2TankKind.TigerI:
                case WW2TankKind.PanzerIII:
                case WW2TankKind.Panzer38t:
                case WW2TankKind.TigerII:
                case WW2TankKind.KV1:
                case WW2TankKind.T34L11:
                case WW2TankKind.Sherman76:
                case WW2TankKind.KV2:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads like "READY (COOLDOWN)  57/100", giving the current state and the rounds left in
        /// the magazine.
        /// </summary>
        internal string PlayerMGStatus427 {
            get { return debugState + "  " + shotsLeft + "/" + MagazineSize; }
        }

        /// <summary>
        /// The proxy labels show whether a group or target-centred sphere was passed within the
        /// last second, followed by the lift, near-sphere class, follow count, state, ammo, origin
        /// shift and the target funnel counts.
        /// </summary>
        public string F9Status {
            get {
                string proxy089 = Time.time - lastGroupSpherePassed089 <= 1f ? "enemyGroup" : "none";
                string proxy088 = Time.time - lastTargetSphereSkipped088 <= 1f ? "targetSphere" : "none";
                return "proxy89=" + proxy089 + " proxy88=" + proxy088 +
                    " lift=" + barrelLift086.ToString("F2") +
                    " near=" + nearClass086 +
                    " follow=" + followsHullCount086 +
                    " " + debugState + "  " + shotsLeft + "/" + MagazineSize +
                    " ownBounds=" + muzzleInsideOwnerBounds085 +
                    " origin+" + advancedShotStart085.ToString("F1") +
                    " seen=" + eligibleInfantry +
                    " inRange=" + inRangeInfantry + " arc=" + insideArcInfantry +
                    " clear=" + clearShotInfantry;
            }
        }

        /// <summary>
        /// These seven kinds get the faster but lighter fire settings below. All other kinds use
        /// the slower, heavier settings.
        /// </summary>
        private bool German {
            get {
                return Kind == WW2TankKind.TigerII || Kind == WW2TankKind.TigerI || Kind == WW2TankKind.Panther ||
                       Kind == WW2TankKind.PanzerIV || Kind == WW2TankKind.PanzerII ||
                       Kind == WW2TankKind.PanzerIII || Kind == WW2TankKind.Panzer38t;
            }
        }

        /// <summary>
        /// 0.11 s is about 9 rounds per second and 0.20 s is 5, so a German gun empties its 100
        /// rounds in about 11 s.
        /// </summary>
        private float ShotInterval {
            get { return German ? 0.11f : 0.20f; }
        }

        /// <summary>
        /// German rounds deal 10 × 1.15 = 11.5 and others 19 × 1.15 = 21.85 damage.
        /// </summary>
        private float ShotDamage {
            get { return (German ? 10f : 19f) * 1.15f; }
        }

        private void Start() {
            owner = GetComponent<Unit>();
            visual = GetComponent<WW2TankVisual>();
            // Collects the tank's colliders once, inactive ones included, or an empty array when
            // there is no Unit, so later loops never see a null array from here.
            ownerSolidColliders085 = owner != null ? owner.GetComponentsInChildren<Collider>(true) : new Collider[0];
            nextShot = Time.time + 0.4f;
            nextScan = Time.time;
        }

        /// <summary>
        /// Live means present, with unit data, and not flagged dead.
        /// </summary>
        private static bool IsLive(Unit unit) {
            return unit != null && unit.data != null && !unit.data.Dead;
        }

        /// <summary>
        /// Rejects the owner, its teammates, aircraft, tanks, and any unit more than 9 units above
        /// the tank's origin, so only ground enemy infantry are targeted or credited with hits.
        /// </summary>
        private bool ValidInfantry(Unit unit) {
            if (!IsLive(unit) || !IsLive(owner) || unit == owner || unit.Team == owner.Team) return false;
            if (MelsavelGroundTargeting.IsAircraft(unit)) return false;
            if (MelsavelStuGTargeting.IsTank(unit)) return false;
            if (unit.transform.position.y > owner.transform.position.y + 9f) return false;
            return true;
        }

        // Aims at chest height above the unit's aim point.
        private static Vector3 Aim(Unit unit) {
            Transform aimTransform = MelsavelGroundTargeting.AimTransform(unit);
            Vector3 center = aimTransform != null ? aimTransform.position : unit.transform.position;
            return center + Vector3.up * 1.05f;
        }

        // Vertical torso window taken from the renderer bounds near the unit's
        // aim point, clamped around the default chest span.
        private static void BodyAimWindow083(Unit unit, out Vector3 origin, out float lowY, out float highY) {
            Transform aimTransform = MelsavelGroundTargeting.AimTransform(unit);
            origin = aimTransform != null ? aimTransform.position : unit.transform.position;
            lowY = origin.y + 0.72f;
            highY = origin.y + 1.97f;
            bool found = false;
            float minimumY = float.PositiveInfinity;
            float maximumY = float.NegativeInfinity;
            Renderer[] renderers = unit.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                var renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                var bounds = renderer.bounds;
                // Skips slivers under 0.12 tall and parts larger than a person. The next two
                // checks keep renderers whose centre is within 2.1 units horizontally (4.41 is 2.1
                // squared) and from 1.2 below to 3 above the origin.
                if (bounds.size.y < 0.12f || bounds.size.y > 3.8f ||
                    bounds.size.x > 3.5f || bounds.size.z > 3.5f) continue;
                var horizontalDelta = bounds.center - origin;
                if (horizontalDelta.x * horizontalDelta.x + horizontalDelta.z * horizontalDelta.z > 4.41f) continue;
                if (bounds.center.y < origin.y - 1.2f || bounds.center.y > origin.y + 3f) continue;
                minimumY = Mathf.Min(minimumY, bounds.min.y);
                maximumY = Mathf.Max(maximumY, bounds.max.y);
                found = true;
            }
            // A measured span of 0.65 or less keeps the defaults. Otherwise the window runs from
            // 26% to 90% of the span, clamped to origin+0.45 and origin+2.45, and is used only if
            // at least 0.35 tall.
            if (found && maximumY - minimumY > 0.65f) {
                float candidateLow = minimumY + (maximumY - minimumY) * 0.26f;
                float candidateHigh = minimumY + (maximumY - minimumY) * 0.9f;
                float clampedLow = Mathf.Max(origin.y + 0.45f, candidateLow);
                float clampedHigh = Mathf.Min(origin.y + 2.45f, candidateHigh);
                if (clampedHigh - clampedLow >= 0.35f) { lowY = clampedLow; highY = clampedHigh; }
            }
        }

        /// <summary>
        /// Tries the torso heights in BodyFractions order and stops at the first ray that reaches
        /// valid enemy infantry, returning that aim point, victim and tracer end. On failure
        /// chosenAim stays at the chest point and end at the muzzle.
        /// </summary>
        private bool ClearBodyShot075(Unit desired, out Vector3 chosenAim, out Unit hitUnit, out Vector3 end) {
            chosenAim = Aim(desired);
            hitUnit = null;
            bodyRays083 = 0;
            Transform muzzle = visual != null ? GunMuzzle275 : null;
            end = muzzle != null ? muzzle.position : transform.position;
            if (muzzle == null) { blockedBy = "NO MUZZLE"; return false; }
            BodyAimWindow083(desired, out Vector3 origin, out float lowY, out float highY);
            string firstBlocker = "";
            for (int i = 0; i < BodyFractions083.Length; i++) {
                var candidate = origin;
                candidate.y = Mathf.Lerp(lowY, highY, BodyFractions083[i]);
                // Heights outside the gun's cone are skipped and not counted. If every height is
                // skipped, blockedBy ends up reporting no valid torso aim.
                if (!WithinHullTraverse(muzzle.position, candidate, out _, out _)) continue;
                bodyRays083++;
                // A pass needs both a clear trace and a victim that is valid enemy infantry, which
                // may be a unit other than the one aimed at.
                if (TraceShot(desired, candidate, out Unit victim, out Vector3 tracerEnd) && ValidInfantry(victim)) {
                    chosenAim = candidate; hitUnit = victim; end = tracerEnd;
                    return true;
                }
                // Each TraceShot call overwrites blockedBy, so the first failure is saved here to
                // be reported instead of the last.
                if (firstBlocker.Length == 0) firstBlocker = blockedBy;
            }
            blockedBy = firstBlocker.Length > 0
                ? firstBlocker + " sampleY=" + lowY.ToString("F2") + ".." + highY.ToString("F2")
                : "NO VALID TORSO AIM sampleY=" + lowY.ToString("F2") + ".." + highY.ToString("F2");
            return false;
        }

        // Angles are measured in the pivot parent's space with the nose as
        // zero yaw; the rear turret is mirrored so its own nose is zero.
        private bool WithinHullTraverse(Vector3 from, Vector3 aim, out float yaw, out float pitch) {
            return HullAimAngles230(from, aim, out yaw, out pitch) &&
                   Mathf.Abs(yaw) <= YawLimit && pitch <= PitchUp && pitch >= -15f;
        }

        /// <summary>
        /// Example: a direction of (1,0,1) in the pivot parent's space gives yaw 45 and pitch 0,
        /// which is outside the 30-degree limit. For the rear turret x and z are negated, so a shot
        /// straight backward reads as yaw 0.
        /// </summary>
        private bool HullAimAngles230(Vector3 from, Vector3 aim, out float yaw, out float pitch) {
            yaw = pitch = 0f;
            Transform pivot = GunPivot275;
            if (pivot == null || pivot.parent == null) return false;
            Vector3 local = pivot.parent.InverseTransformDirection(aim - from);
            if (RearTurret275) local = new Vector3(-local.x, local.y, -local.z);
            // Rejects directions shorter than about 0.22 units (square root of 0.05) or longer
            // than MaxRange; yaw and pitch then stay 0.
            if (local.sqrMagnitude < 0.05f || local.sqrMagnitude > MaxRange * MaxRange) return false;
            yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            pitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// True when the collider's transform, or its attached rigidbody's transform, is the unit's
        /// mainRig or lies under it. Any missing link returns false.
        /// </summary>
        private static bool BelongsToMainRig074(Unit unit, Collider c) {
            if (unit == null || unit.data == null || unit.data.mainRig == null || c == null) return false;
            var mainRig = unit.data.mainRig.transform;
            var node = c.transform;
            if (node == mainRig || node.IsChildOf(mainRig)) return true;
            var body = c.attachedRigidbody;
            return body != null && (body.transform == mainRig || body.transform.IsChildOf(mainRig));
        }


        // Accepts an unparented sphere proxy in the Block layer as the desired
        // infantry when it sits on that body and no other unit is close enough
        // to dispute it.
        private bool IsOrphanInfantryProxy084(Collider candidate, RaycastHit hit, Unit desired,
                                              Vector3 aim, out string reason) {
            reason = "not infantry proxy";
            // The checks run in order of cost: shape and owner first, then layer and size, then
            // distance to the body, height, the hit position, and finally a roster scan for rival
            // units. Each failure sets a reason used in the blocked message.
            if (!(candidate is SphereCollider) || !ValidInfantry(desired)) return false;
            if (candidate.attachedRigidbody != null || candidate.transform.parent != null) {
                reason = "owned/parented collider"; return false; }
            if (candidate.gameObject.layer != LayerMask.NameToLayer("Block")) {
                reason = "not Block layer"; return false; }
            var bounds = candidate.bounds;
            if (bounds.size.x > 3.4f || bounds.size.y > 3.4f || bounds.size.z > 3.4f) {
                reason = "large scenery"; return false; }
            BodyAimWindow083(desired, out Vector3 bodyOrigin, out float lowY, out float highY);
            Vector3 proxyCenter = bounds.center;
            float proxyExtent = Mathf.Max(bounds.extents.x, bounds.extents.z);
            // Allows the proxy's centre to be up to 1.15 units plus its horizontal extent from the
            // body. A sphere of radius 0.5 may sit up to 1.65 units away.
            float maxCenterDistance = 1.15f + proxyExtent;
            // Average the centers of the body renderers near the aim point.
            Vector3 bodyCenterSum = Vector3.zero;
            int bodyCenterCount = 0;
            var renderers = desired.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                var renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                var bounds2 = renderer.bounds;
                if (bounds2.size.y < 0.12f || bounds2.size.y > 3.8f ||
                    bounds2.size.x > 3.5f || bounds2.size.z > 3.5f) continue;
                var horizontalDelta = bounds2.center - bodyOrigin;
                // Uses a 2.5-unit horizontal radius (6.25 is 2.5 squared), wider than the 2.1
                // units in BodyAimWindow083. With no matching renderers, the body origin stands in
                // for the averaged centre.
                if (horizontalDelta.x * horizontalDelta.x + horizontalDelta.z * horizontalDelta.z > 6.25f) continue;
                if (bounds2.center.y < bodyOrigin.y - 1.2f || bounds2.center.y > bodyOrigin.y + 3f) continue;
                bodyCenterSum += bounds2.center;
                bodyCenterCount++;
            }
            Vector3 bodyCenter = bodyCenterCount > 0 ? bodyCenterSum / bodyCenterCount : bodyOrigin;
            Vector3 unitCenter = desired.transform.position;
            var toPhysics = proxyCenter - bodyOrigin; toPhysics.y = 0f;
            var toBody = proxyCenter - bodyCenter; toBody.y = 0f;
            var toUnit = proxyCenter - unitCenter; toUnit.y = 0f;
            // Takes the closest horizontal distance from the proxy centre to any of three
            // reference points: the aim transform, the averaged body renderers and the unit's
            // transform.
            float centerDistance = Mathf.Min(toPhysics.magnitude, Mathf.Min(toBody.magnitude, toUnit.magnitude));
            if (centerDistance > maxCenterDistance) {
                reason = "far from target body " + centerDistance.ToString("F1") + "/" +
                    maxCenterDistance.ToString("F1"); return false; }
            // The proxy's vertical bounds must overlap the torso window widened by 0.65 units at
            // each end.
            float verticalLow = lowY - 0.65f, verticalHigh = highY + 0.65f;
            if (bounds.max.y < verticalLow || bounds.min.y > verticalHigh) { reason = "outside body height"; return false; }
            float aimDistance = Vector3.Distance(bounds.ClosestPoint(aim), aim);
            float hitDistance = Vector3.Distance(hit.point, aim);
            // Rejects only when the proxy is more than 1.2 units from the aim point and the ray
            // hit more than 3.65 units short of it, so a proxy struck well before the target does
            // not count.
            if (aimDistance > 1.2f && hitDistance > 3.65f) { reason = "shot blocked before target " + hitDistance.ToString("F1"); return false; }
            // Any other live unit close to the proxy makes the match ambiguous.
            float selected = centerDistance;
            var roster = MelsavelUnitRoster.All();
            for (int i = 0; i < roster.Length; i++) {
                var other = roster[i];
                if (other == null || other == desired || !IsLive(other)) continue;
                var aimTransform = MelsavelGroundTargeting.AimTransform(other);
                var otherUnit = other.transform.position;
                var otherAim = aimTransform != null ? aimTransform.position : otherUnit;
                var aimDelta = proxyCenter - otherAim; aimDelta.y = 0f;
                var unitDelta = proxyCenter - otherUnit; unitDelta.y = 0f;
                float otherDistance = Mathf.Min(aimDelta.magnitude, unitDelta.magnitude);
                // Any other live unit, friendly or enemy, disputes the match if it is within
                // maxCenterDistance, no more than 0.3 units farther than the desired body, and
                // within 2.5 units vertically.
                if (otherDistance >= maxCenterDistance ||
                    otherDistance >= selected + 0.3f ||
                    Mathf.Abs(otherAim.y - proxyCenter.y) >= 2.5f) continue;
                reason = "ambiguous nearby unit " + other.name; return false;
            }
            reason = "near intended infantry body";
            return true;
        }

        /// <summary>
        /// Counts a collider as the tank's own if it sits under the tank, belongs to a Unit that is
        /// the owner, lies under its mainRig, rides a rigidbody owned by the tank, or lies under
        /// the visual's collider-debug root.
        /// </summary>
        private bool OwnCollider074(Collider c) {
            if (c == null || owner == null) return false;
            var node = c.transform;
            if (node == owner.transform || node.IsChildOf(owner.transform)) return true;
            if (c.GetComponentInParent<Unit>() == owner) return true;
            if (BelongsToMainRig074(owner, c)) return true;
            var body = c.attachedRigidbody;
            if (body != null && (body.transform == owner.transform || body.transform.IsChildOf(owner.transform) ||
                                  body.GetComponentInParent<Unit>() == owner)) return true;
            // Colliders under the visual's collider-debug root also belong to this tank.
            var searchRoot = visual != null ? visual.ColliderDebugVisualRoot069 : null;
            if (searchRoot != null && (node == searchRoot || node.IsChildOf(searchRoot))) return true;
            // For an unparented tank, any collider whose hierarchy root is the tank also counts as
            // its own.
            if (owner.transform.parent == null && node.root == owner.transform) return true;
            return false;
        }

        /// <summary>
        /// Builds the path from the root down to the node. Once it passes 220 characters only the
        /// last 200 are kept after a ".../" prefix, and the walk stops.
        /// </summary>
        private static string ColliderPath074(Transform node) {
            if (node == null) return "(null)";
            string path = node.name;
            for (var parent = node.parent; parent != null; parent = parent.parent) {
                path = parent.name + "/" + path;
                if (path.Length > 220) { path = ".../" + path.Substring(path.Length - 200); break; }
            }
            return path;
        }

        // Distance along the ray from a point inside the box to where it leaves the box.
        private static float BoxRayExit085(Bounds box, Vector3 point, Vector3 forward) {
            // Returns 0 when the point is outside the box. Otherwise, for each axis with a real
            // direction component, it finds the distance to the face being approached and keeps
            // the smallest. From the centre of a box from -1 to 1 heading along +x, the exit is 1.
            if (!box.Contains(point)) return 0f;
            float exit = float.PositiveInfinity;
            if (forward.x > 0.0001f) exit = Mathf.Min(exit, (box.max.x - point.x) / forward.x);
            else if (forward.x < -0.0001f) exit = Mathf.Min(exit, (box.min.x - point.x) / forward.x);
            if (forward.y > 0.0001f) exit = Mathf.Min(exit, (box.max.y - point.y) / forward.y);
            else if (forward.y < -0.0001f) exit = Mathf.Min(exit, (box.min.y - point.y) / forward.y);
            if (forward.z > 0.0001f) exit = Mathf.Min(exit, (box.max.z - point.z) / forward.z);
            else if (forward.z < -0.0001f) exit = Mathf.Min(exit, (box.min.z - point.z) / forward.z);
            // A direction with every component near zero leaves exit infinite, which is reported
            // as 0.
            return float.IsInfinity(exit) ? 0f : Mathf.Max(0f, exit);
        }

        // Moves the ray start past the tank's own collider bounds that contain the muzzle.
        private Vector3 RayOriginBeyondOwner085(Vector3 muzzle, Vector3 forward, float totalLength, out float shift) {
            // Only enabled, non-trigger, active colliders that OwnCollider074 accepts and whose
            // bounds hold the muzzle count. The shift is the farthest exit among them plus 0.08,
            // so the ray starts just past all of them. A muzzle at the centre of a 2-unit box
            // along +x shifts 1.08.
            shift = 0f;
            muzzleInsideOwnerBounds085 = 0;
            advancedShotStart085 = 0f;
            if (owner == null || ownerSolidColliders085 == null) return muzzle;
            for (int i = 0; i < ownerSolidColliders085.Length; i++) {
                var c = ownerSolidColliders085[i];
                if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy || !OwnCollider074(c)) continue;
                var bounds = c.bounds;
                if (bounds.size.sqrMagnitude < 1e-05f || !bounds.Contains(muzzle)) continue;
                muzzleInsideOwnerBounds085++;
                shift = Mathf.Max(shift, BoxRayExit085(bounds, muzzle, forward) + 0.08f);
            }
            // A shift over 4.5 units, or one that would land within 0.3 of the aim point, is
            // dropped, and the ray starts at the muzzle again. Own colliders are still skipped
            // later by OwnCollider074.
            if (shift > 4.5f || shift >= totalLength - 0.3f) { shift = 0f; return muzzle; }
            advancedShotStart085 = shift;
            return muzzle + forward * shift;
        }

        /// <summary>
        /// Uses the collider-debug root's position when the visual provides one, otherwise this
        /// transform. Both motion trackers use it as the hull position.
        /// </summary>
        private Vector3 TankPosition086() {
            Transform root = visual != null ? visual.ColliderDebugVisualRoot069 : null;
            return root != null ? root.position : transform.position;
        }

        /// <summary>
        /// Tracks only large spheres, larger than 3.4 on some axis, that are unparented, have no
        /// rigidbody, and were hit within 0.85 units of the ray start. A different sphere resets
        /// the baseline and the follow count.
        /// </summary>
        private void ObserveNearSphere086(Collider c, RaycastHit hit) {
            if (!(c is SphereCollider) || hit.distance > 0.85f || c.attachedRigidbody != null ||
                c.transform.parent != null || visual == null) return;
            var bounds = c.bounds;
            if (bounds.size.x <= 3.4f && bounds.size.y <= 3.4f && bounds.size.z <= 3.4f) return;
            var hull = TankPosition086();
            var sphere = bounds.center;
            nearLastSeen086 = Time.time;
            nearHitPosition086 = hit.point;
            nearHitNormalY086 = hit.normal.y;
            if (nearSphere086 != c) {
                nearSphere086 = c;
                nearSpherePosition086 = sphere;
                nearHullPosition086 = hull;
                nearSampleTime086 = Time.time;
                followsHullCount086 = 0;
                nearClass086 = "near-large-sphere";
                return;
            }
            // Compares positions at most every 0.18 s; the hit data above is still refreshed on
            // every call.
            if (Time.time - nearSampleTime086 < 0.18f) return;
            var hullDelta = hull - nearHullPosition086;
            var sphereDelta = sphere - nearSpherePosition086;
            // Scores only when the hull moved at least 0.16 units. Example: hull moved 0.5 and
            // sphere moved the same 0.5, so the difference is under 0.13 and the count rises, up
            // to 4. A sphere that stayed put resets the count to 0.
            if (hullDelta.magnitude >= 0.16f) {
                bool follows = sphereDelta.magnitude >= 0.12f &&
                               (sphereDelta - hullDelta).magnitude < 0.13f;
                followsHullCount086 = follows ? Mathf.Min(followsHullCount086 + 1, 4) : 0;
            }
            nearSpherePosition086 = sphere;
            nearHullPosition086 = hull;
            nearSampleTime086 = Time.time;
        }

        /// <summary>
        /// Accepted as the tank's own moving sphere only after 2 or more following samples, a
        /// sighting within the last second, and a centre within 6 units horizontally and 4
        /// vertically of the hull.
        /// </summary>
        private bool VerifiedMovingOwnerSphere086(Collider c) {
            if (c == null || nearSphere086 != c || followsHullCount086 < 2 || Time.time - nearLastSeen086 > 1f) return false;
            var hull = TankPosition086();
            var sphere = c.bounds.center;
            var xz = new Vector2(hull.x - sphere.x, hull.z - sphere.z);
            return xz.magnitude < 6f && Mathf.Abs(hull.y - sphere.y) < 4f;
        }

        /// <summary>
        /// Raises the gun pivot over a large nearby sphere that is not proven to move with the
        /// tank, so the muzzle clears a ground lip. TickHullMG230 calls it every battle tick,
        /// before any aim or firing check reads the muzzle.
        /// </summary>
        private void UpdateMuzzleClearance086() {
            // Rear turrets, the 38(t) and the reused Panzer IV muzzle keep
            // their pivot where it is.
            if (RearTurret275 || Kind == WW2TankKind.Panzer38t ||
                (GunMuzzle275 != null && GunMuzzle275.name == "Pub019_P4H_ExistingMGMuzzle")) return;
            Transform pivot = visual != null ? GunPivot275 : null;
            Transform muzzle = visual != null ? GunMuzzle275 : null;
            if (pivot == null || pivot.parent == null || muzzle == null) return;
            // A new pivot becomes the baseline and the lift restarts at 0, so lift from an earlier
            // pivot never carries over.
            if (originalPivot086 != pivot) { originalPivot086 = pivot; originalPivotLocal086 = pivot.localPosition; barrelLift086 = 0f; }
            float desired = 0f;
            // Stays visible while the lift is above 0.02 even after the sphere is gone. A sphere
            // verified as the tank's own gets desired 0, which lowers the barrel back down.
            bool visible = nearSphere086 != null && nearSphere086.enabled &&
                           (Time.time - nearLastSeen086 < 1f || barrelLift086 > 0.02f);
            if (visible && VerifiedMovingOwnerSphere086(nearSphere086)) nearClass086 = "moving-own";
            else if (visible) {
                nearClass086 = "near-unknown";
                // Casts down from 2.5 units above the muzzle over 4 units, covering 1.5 units
                // below it. It keeps the upward-facing surface of the tracked sphere (normal y at
                // least 0.64) whose rise is smallest and between -0.40 and 1.30.
                var hits = Physics.RaycastAll(muzzle.position + Vector3.up * 2.5f, Vector3.down, 4f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                float best = float.PositiveInfinity;
                for (int i = 0; i < hits.Length; i++) {
                    var h = hits[i]; if (h.collider != nearSphere086 || h.normal.y < 0.64f) continue;
                    float rise = h.point.y - muzzle.position.y;
                    if (rise < -0.40f || rise > 1.30f || Mathf.Abs(rise) >= best) continue;
                    best = Mathf.Abs(rise);
                    // The rise is measured from the already lifted muzzle, so adding the current
                    // lift restores the unlifted reference, and 0.28 is added as margin. Rise 0.3
                    // with lift 0.2 gives a goal of 0.78, capped at 1.10.
                    desired = Mathf.Clamp(rise + barrelLift086 + 0.28f, 0f, 1.10f);
                    nearClass086 = "ground-lip";
                }
                // When the downward rays find nothing, it uses the stored near-hit point if that
                // surface faced upward and was seen within the last 2 s.
                if (nearClass086 != "ground-lip" && nearHitNormalY086 >= 0.65f && Time.time - nearLastSeen086 < 2f) {
                    float rise = nearHitPosition086.y - muzzle.position.y;
                    if (rise >= -0.40f && rise <= 1.25f) {
                        desired = Mathf.Clamp(rise + barrelLift086 + 0.28f, 0f, 1.10f); nearClass086 = "ground-contact";
                    }
                }
            } else nearClass086 = "none";
            // Moves the lift by at least 0.02 per tick, or 3 units per second when frames are
            // slow. At 60 fps that is 0.05 per tick.
            barrelLift086 = Mathf.MoveTowards(barrelLift086, desired, Mathf.Max(0.02f, Time.deltaTime * 3f));
            Vector3 liftWorldDirection = Vector3.up * barrelLift086;
            // The world-up lift is turned into the parent's local space, so the pivot rises
            // straight up even on a tilted hull.
            pivot.localPosition = originalPivotLocal086 + pivot.parent.InverseTransformDirection(liftWorldDirection);
        }

        // The blocker must be an unowned small sphere in the Block layer, the
        // hit point must sit on exactly one live enemy infantry body, and no
        // other nearby unit may dispute it.
        private Unit FindEnemyAtProxyHit085(Collider c, RaycastHit hit, out string reason) {
            reason = "unmatched orphan";
            if (!(c is SphereCollider) || c.attachedRigidbody != null || c.transform.parent != null ||
                c.gameObject.layer != LayerMask.NameToLayer("Block")) return null;
            var bounds = c.bounds;
            if (bounds.size.x > 3.4f || bounds.size.y > 3.4f || bounds.size.z > 3.4f) { reason = "oversize sphere"; return null; }
            // Keeps the nearest and second-nearest enemy infantry by horizontal distance from the
            // hit point, measured to either the body origin or the unit's transform.
            Unit best = null; float bestDistance = float.PositiveInfinity; float second = float.PositiveInfinity;
            var roster = MelsavelUnitRoster.All();
            for (int i = 0; i < roster.Length; i++) {
                var unit = roster[i];
                if (!ValidInfantry(unit)) continue;
                BodyAimWindow083(unit, out Vector3 origin, out float low, out float high);
                // The hit must lie within the unit's torso window widened by 0.8 units at each
                // end.
                if (hit.point.y < low - 0.8f || hit.point.y > high + 0.8f) continue;
                var p = unit.transform.position;
                float da = Mathf.Sqrt((hit.point.x - origin.x) * (hit.point.x - origin.x) +
                                      (hit.point.z - origin.z) * (hit.point.z - origin.z));
                float du = Mathf.Sqrt((hit.point.x - p.x) * (hit.point.x - p.x) +
                                      (hit.point.z - p.z) * (hit.point.z - p.z));
                float d = Mathf.Min(da, du);
                if (d < bestDistance) { second = bestDistance; bestDistance = d; best = unit; }
                else if (d < second) { second = d; }
            }
            // The nearest body must be within 1.2 units of the hit point horizontally.
            if (best == null || bestDistance > 1.2f) { reason = "no enemy body by hit"; return null; }
            var allRoster = MelsavelUnitRoster.All();
            // Any live unit other than the best candidate, the owner, tanks and aircraft, friendly
            // infantry included, makes the match ambiguous if its transform is within bestDistance
            // + 0.35 horizontally and 2.5 vertically.
            for (int i = 0; i < allRoster.Length; i++) {
                var other = allRoster[i];
                if (!IsLive(other) || other == best || other == owner ||
                    MelsavelStuGTargeting.IsTank(other) || MelsavelGroundTargeting.IsAircraft(other)) continue;
                var p = other.transform.position;
                float d = Mathf.Sqrt((p.x - hit.point.x) * (p.x - hit.point.x) + (p.z - hit.point.z) * (p.z - hit.point.z));
                if (d >= bestDistance + 0.35f || Mathf.Abs(p.y - hit.point.y) >= 2.5f) continue;
                reason = "ambiguous other unit"; return null;
            }
            // A second enemy within 0.35 units of the best also counts as ambiguous. With best 0.5
            // and second 0.8, the proxy is rejected.
            if (second < bestDistance + 0.35f) { reason = "ambiguous nearby enemies"; return null; }
            reason = "unique enemy body at hit";
            return best;
        }

        // A large sphere proxy centred on the desired infantry is skipped,
        // as long as no other unit shares its centre.
        private bool IsTargetCenteredSphere088(Collider candidate, Unit desired, Vector3 aim,
                                               out string reason) {
            // Only an enabled, non-trigger, unparented sphere without a rigidbody, in the Block
            // layer and named "Sphere", aimed at a valid enemy, is considered.
            reason = "unmatched sphere";
            if (!(candidate is SphereCollider) || candidate == null || !candidate.enabled ||
                candidate.isTrigger || !ValidInfantry(desired) ||
                candidate.attachedRigidbody != null || candidate.transform.parent != null ||
                candidate.gameObject.layer != LayerMask.NameToLayer("Block") ||
                candidate.name != "Sphere") return false;
            var bounds = candidate.bounds;
            // The mean size must be between 4.5 and 7.6, and each axis within 8% of it. For a
            // diameter of 6, each axis must be within 0.48.
            float diameter = (bounds.size.x + bounds.size.y + bounds.size.z) / 3f;
            if (diameter < 4.5f || diameter > 7.6f ||
                Mathf.Abs(bounds.size.x - diameter) > diameter * 0.08f ||
                Mathf.Abs(bounds.size.y - diameter) > diameter * 0.08f ||
                Mathf.Abs(bounds.size.z - diameter) > diameter * 0.08f) {
                reason = "not target-sized spherical volume"; return false; }

            var center = bounds.center;
            var desiredPosition = desired.transform.position;
            float aimError = new Vector2(center.x - aim.x, center.z - aim.z).magnitude;
            float unitError = new Vector2(center.x - desiredPosition.x,
                                          center.z - desiredPosition.z).magnitude;
            // The centre must be within 0.62 of the aim horizontally, within 1.15 of the unit and
            // 2.45 vertically, and the aim must lie inside the sphere by 0.1. A diameter of 6
            // allows the aim up to 2.9 units from the centre.
            if (aimError > 0.62f || unitError > 1.15f ||
                Mathf.Abs(center.y - desiredPosition.y) > 2.45f ||
                Vector3.Distance(center, aim) > diameter * 0.5f - 0.1f) {
                reason = "sphere not centered on chosen infantry"; return false; }
            var roster = MelsavelUnitRoster.All();
            for (int i = 0; i < roster.Length; i++) {
                var other = roster[i];
                if (!IsLive(other) || other == desired || other == owner) continue;
                var p = other.transform.position;
                // Any other live unit, friend or foe, within 0.65 horizontally and 2.45 vertically
                // of the centre makes the sphere ambiguous.
                if (new Vector2(center.x - p.x, center.z - p.z).magnitude < 0.65f &&
                    Mathf.Abs(center.y - p.y) < 2.45f) { reason = "ambiguous unit at sphere centre"; return false; }
            }
            reason = "target-centred large Sphere proxy";
            return true;
        }

        // A large sphere whose core holds only live enemy infantry is a group
        // proxy; the closest soldier at its core is associated with it.
        private bool TryEnemyCenteredGroupSphere089(Collider c, out Unit associatedEnemy,
                                                    out string reason) {
            // Uses the same name, layer and size tests as the target-centred check, but requires
            // every live unit at the core to be valid enemy infantry. A friendly, a tank, an
            // aircraft or the owner there rejects the sphere.
            associatedEnemy = null; reason = "not group sphere";
            var sphere = c as SphereCollider;
            if (sphere == null || !sphere.enabled || sphere.isTrigger ||
                sphere.attachedRigidbody != null || sphere.transform.parent != null ||
                sphere.gameObject.layer != LayerMask.NameToLayer("Block") ||
                sphere.name != "Sphere" || !IsLive(owner)) return false;
            var bounds = sphere.bounds;
            float diameter = (bounds.size.x + bounds.size.y + bounds.size.z) / 3f;
            if (diameter < 4.5f || diameter > 7.6f ||
                Mathf.Abs(bounds.size.x - diameter) > diameter * 0.08f ||
                Mathf.Abs(bounds.size.y - diameter) > diameter * 0.08f ||
                Mathf.Abs(bounds.size.z - diameter) > diameter * 0.08f) return false;
            var center = bounds.center;
            float bestScore = float.PositiveInfinity;
            int populatedUnits = 0;
            var roster = MelsavelUnitRoster.All();
            for (int i = 0; i < roster.Length; i++) {
                var unit = roster[i];
                if (!IsLive(unit)) continue;
                var aimTransform = MelsavelGroundTargeting.AimTransform(unit);
                var groundHorizontal = new Vector2(unit.transform.position.x - center.x,
                    unit.transform.position.z - center.z).magnitude;
                var aimHorizontal = new Vector2((aimTransform != null ?
                    aimTransform.position.x : unit.transform.position.x) - center.x,
                    (aimTransform != null ? aimTransform.position.z : unit.transform.position.z) - center.z).magnitude;
                float horizontalError = Mathf.Min(groundHorizontal, aimHorizontal);
                float verticalError = Mathf.Min(Mathf.Abs(unit.transform.position.y - center.y),
                    Mathf.Abs((aimTransform != null ? aimTransform.position.y :
                               unit.transform.position.y) - center.y));
                // The core is 0.92 units horizontally and 2.6 vertically from the centre, measured
                // to whichever of the unit's transform or aim transform is closer.
                if (horizontalError > 0.92f || verticalError > 2.6f) continue;
                if (!ValidInfantry(unit)) { reason = "non-enemy unit at sphere core"; return false; }
                populatedUnits++;
                // Horizontal offset dominates the ranking: offsets of 0.5 horizontally and 1.0
                // vertically score 0.64.
                float score = horizontalError + verticalError * 0.14f;
                if (score < bestScore) { bestScore = score; associatedEnemy = unit; }
            }
            if (populatedUnits == 0 || associatedEnemy == null) {
                reason = "no live infantry at sphere core"; return false; }
            reason = "enemy group core (" + populatedUnits + " infantry)";
            return true;
        }

        /// <summary>
        /// Casts from the muzzle to the aim point in two parts: the stretch inside the tank's own
        /// bounds, then the line of sight. It returns true with a hit unit when a ray lands on or
        /// is credited to enemy infantry, and false with blockedBy set when anything else stops it.
        /// </summary>
        private bool TraceShot(Unit desired, Vector3 aim, out Unit hitUnit, out Vector3 end) {
            hitUnit = null;
            Transform muzzle = visual != null ? GunMuzzle275 : null;
            end = muzzle != null ? muzzle.position : transform.position;
            if (muzzle == null) { blockedBy = "NO MUZZLE"; return false; }
            blockedBy = "";
            var direction = aim - muzzle.position;
            float length = direction.magnitude;
            // A target closer than 0.05 or farther than 45 units is refused before any ray is
            // cast.
            if (length < 0.05f || length > MaxRange) { blockedBy = "INVALID RANGE"; return false; }
            var normalized = direction / length;

            float shift;
            var rayOrigin = RayOriginBeyondOwner085(muzzle.position, normalized, length, out shift);
            // The muzzle-exit stretch passes own colliders, verified own spheres, group spheres
            // and target-centred spheres. Any other collider blocks the shot there and is recorded
            // as a muzzle-exit blocker.
            if (shift > 0.01f) {
                var exits = Physics.RaycastAll(muzzle.position, normalized, shift,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < exits.Length; i++) {
                    var c = exits[i].collider;
                    if (c == null || OwnCollider074(c)) continue;
                    ObserveNearSphere086(c, exits[i]);
                    if (VerifiedMovingOwnerSphere086(c)) continue;
                    if (TryEnemyCenteredGroupSphere089(c, out _, out _)) {
                        lastGroupSpherePassed089 = Time.time; continue; }
                    if (IsTargetCenteredSphere088(c, desired, aim, out _)) {
                        lastTargetSphereSkipped088 = Time.time; continue; }
                    CaptureBlockedHit087(c, exits[i], aim, true);
                    blockedBy = "MUZZLE EXIT BLOCKED " + c.name + " d=" + exits[i].distance.ToString("F2");
                    end = exits[i].point;
                    return false;
                }
            }

            // The line-of-sight hits are sorted nearest first, so the first collider that is not
            // passed decides the result.
            var hits = Physics.RaycastAll(rayOrigin, normalized, length - shift,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            Unit structuralInfantry = null;
            for (int i = 0; i < hits.Length; i++) {
                if (hits[i].collider == null || OwnCollider074(hits[i].collider)) continue;
                var c = hits[i].collider;
                ObserveNearSphere086(c, hits[i]);
                if (VerifiedMovingOwnerSphere086(c)) continue;
                // A group sphere is passed without stopping the ray. The first associated enemy is
                // kept so it can be credited if nothing later blocks.
                if (TryEnemyCenteredGroupSphere089(c, out Unit groupEnemy, out string groupReason)) {
                    if (structuralInfantry == null) structuralInfantry = groupEnemy;
                    lastGroupSpherePassed089 = Time.time;
                    if (inspectorRayActive087 && Time.time >= nextGroupSphereLog089) {
                        nextGroupSphereLog089 = Time.time + 3f;
                        Debug.Log("[MelsavelHullMG089] " + Kind + " recognized group infantry Sphere " +
                            c.GetInstanceID() + " associated=" + groupEnemy.name +
                            " reason=" + groupReason + " (checking later obstacles)");
                    }
                    continue;
                }
                if (IsTargetCenteredSphere088(c, desired, aim, out string targetSphereReason)) {
                    lastTargetSphereSkipped088 = Time.time;
                    if (inspectorRayActive087 && Time.time >= nextTargetSphereLog088) {
                        nextTargetSphereLog088 = Time.time + 3f;
                        Debug.Log("[MelsavelHullMG088] " + Kind + " skipping target-centred Sphere volume id=" +
                            c.GetInstanceID() + " center=" + CompactVector087(c.bounds.center) +
                            " aim=" + CompactVector087(aim) + " (subsequent colliders still checked)");
                    }
                    continue;
                }
                // Decision order: a valid infantry unit's own collider, the desired target's
                // mainRig, a unique enemy at a proxy hit, then an orphan proxy on the desired
                // body. Anything else blocks.
                var colliderUnit = c.GetComponentInParent<Unit>();
                // Set before the decision so the tracer ends at the point where this ray stopped.
                end = hits[i].point;
                if (colliderUnit != null && ValidInfantry(colliderUnit)) { hitUnit = colliderUnit; return true; }
                if (BelongsToMainRig074(desired, c) && ValidInfantry(desired)) { hitUnit = desired; return true; }
                string proxyReason = "";
                // The proxy searches run only for colliders that belong to no unit. The orphan
                // check can overwrite proxyReason, so the blocked message shows whichever reason
                // was set last.
                var nearbyEnemy = colliderUnit == null ? FindEnemyAtProxyHit085(c, hits[i], out proxyReason) : null;
                if (nearbyEnemy != null) {
                    hitUnit = nearbyEnemy;
                    if (MelsavelDiagnostics.Verbose && Time.time >= nextBlockedLog074) {
                        nextBlockedLog074 = Time.time + 3f;
                        Debug.Log("[MelsavelHullMG085] " + Kind + " detected nearer infantry proxy: " +
                            nearbyEnemy.name + " via " + c.name);
                    }
                    return true;
                }
                if (colliderUnit == null && IsOrphanInfantryProxy084(c, hits[i], desired, aim, out proxyReason)) {
                    hitUnit = desired;
                    end = hits[i].point;
                    if (MelsavelDiagnostics.Verbose && Time.time >= nextBlockedLog074) {
                        nextBlockedLog074 = Time.time + 3f;
                        Debug.Log("[MelsavelHullMG084] " + Kind + " accepted spatially associated infantry proxy " +
                            c.name + " hit=" + hits[i].point.ToString("F2") + " target=" + desired.name +
                            " (" + proxyReason + ")");
                    }
                    return true;
                }
                CaptureBlockedHit087(c, hits[i], aim, false);
                var rootName = c.transform.root != null ? c.transform.root.name : "unknown";
                // Names the unit when a collider of a non-target unit blocked. For scenery it adds
                // the hit distance, root and the muzzle, aim and hit heights for diagnosis.
                blockedBy = colliderUnit != null ? "UNIT " + colliderUnit.name :
                    ("SCENERY " + c.name + " d=" + hits[i].distance.ToString("F2") +
                     " root=" + rootName +
                     " muzzleY=" + muzzle.position.y.ToString("F2") +
                     " aimY=" + aim.y.ToString("F2") +
                     " hitY=" + hits[i].point.y.ToString("F2") +
                     (proxyReason.Length > 0 ? " proxy=" + proxyReason : ""));
                if (MelsavelDiagnostics.Verbose && Time.time >= nextBlockedLog074) {
                    nextBlockedLog074 = Time.time + 3f;
                    Debug.Log("[MelsavelHullMG074] " + Kind + " blocked by " + c.name +
                        " (" + c.GetType().Name + ") layer=" + LayerMask.LayerToName(c.gameObject.layer) + " at " + hits[i].point.ToString("F2") +
                        " distance=" + hits[i].distance.ToString("F2") +
                        " muzzleY=" + muzzle.position.y.ToString("F2") +
                        " aimY=" + aim.y.ToString("F2") +
                        " ownBounds=" + muzzleInsideOwnerBounds085 +
                        " originShift=" + advancedShotStart085.ToString("F2") +
                        " hierarchy=" + ColliderPath074(c.transform) +
                        " attachedRB=" + (c.attachedRigidbody != null ? c.attachedRigidbody.name : "none") +
                        " shooter=" + owner.name +
                        " colliderBounds=" + c.bounds.size.ToString("F2") + " center=" + c.bounds.center.ToString("F2") +
                        " normalY=" + hits[i].normal.y.ToString("F2") +
                        " near=" + nearClass086 + " lift=" + barrelLift086.ToString("F2") +
                        (proxyReason.Length > 0 ? " proxy=" + proxyReason : ""));
                }
                return false;
            }

            // Nothing blocked the ray: credit the infantry associated with a
            // passed group sphere if any, otherwise the desired target.
            hitUnit = ValidInfantry(structuralInfantry) ? structuralInfantry : desired;
            end = aim;
            return ValidInfantry(desired);
        }

        /// <summary>
        /// Scans the whole roster and keeps a single best target, ranked by shot state first and
        /// distance second. The funnel counters and debugState record why nothing was chosen.
        /// </summary>
        private void PickTarget() {
            target = null;
            eligibleInfantry = inRangeInfantry = insideArcInfantry = clearShotInfantry = 0;
            if (!IsLive(owner) || visual == null || GunMuzzle275 == null) { debugState = "NO OWNER OR VISUAL"; return; }
            var from = GunMuzzle275.position;
            float best = float.PositiveInfinity;
            // 0 is clear-shot, 1 is in-arc, 2 is outside the arc. Clear shots always win.
            int bestState = 3;
            var roster = MelsavelUnitRoster.All();
            for (int i = 0; i < roster.Length; i++) {
                var u = roster[i]; if (!ValidInfantry(u)) continue; eligibleInfantry++;
                // Compares squared distances from the muzzle to each chest point; 0.04 is 0.2
                // squared, so units closer than 0.2 are dropped.
                var aim = Aim(u); float d = (aim - from).sqrMagnitude;
                if (d > MaxRange * MaxRange || d < 0.04f) continue; inRangeInfantry++;
                bool inArc = HullAimAngles230(from, aim, out float yaw, out _) && Mathf.Abs(yaw) <= YawLimit;
                if (inArc) insideArcInfantry++;
                bool clear = inArc && ClearBodyShot075(u, out _, out _, out _);
                if (clear) clearShotInfantry++;
                int state = clear ? 0 : inArc ? 1 : 2;
                // A clear shot at 30 units beats an in-arc shot at 10, and between two clear shots
                // the nearer wins.
                if (state < bestState || (state == bestState && d < best)) { bestState = state; best = d; target = u; }
            }
            if (target == null) debugState = eligibleInfantry == 0 ? "NO INFANTRY" : inRangeInfantry == 0 ? "INFANTRY OUT OF RANGE" : "NO TARGET";
        }

        /// <summary>
        /// Each tracer is a temporary two-point LineRenderer that tapers from 0.04 to 0.012 wide
        /// and fades toward the end.
        /// </summary>
        private static void DrawTracer(Vector3 from, Vector3 to) {
            if (tracerMaterial == null) {
                // The material is made on the first call and shared after that. Sprites/Default is
                // tried first, with Standard as the fallback shader.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Standard");
                tracerMaterial = new Material(shader);
            }
            var go = new GameObject("MelsavelHullMG072_Tracer");
            var line = go.AddComponent<LineRenderer>();
            line.material = tracerMaterial;
            line.useWorldSpace = true; line.positionCount = 2;
            line.SetPosition(0, from); line.SetPosition(1, to);
            line.startWidth = 0.040f; line.endWidth = 0.012f;
            line.startColor = new Color(1f, 0.88f, 0.45f, 0.92f); line.endColor = new Color(1f, 0.68f, 0.23f, 0.35f);
            // The tracer object destroys itself after 0.16 s, so tracers do not pile up.
            UnityEngine.Object.Destroy(go, 0.16f);
        }

        /// <summary>
        /// Runs the gun each frame, then prints a status line at most every 2 s, only during battle
        /// with verbose diagnostics on and only for the focused tank.
        /// </summary>
        private void LateUpdate() {
            TickHullMG230();
            if (MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle &&
                MelsavelDiagnostics.Verbose && Time.time >= nextStatusLog230 &&
                InspectorFocused087()) {
                nextStatusLog230 = Time.time + 2f;
                UnityEngine.Debug.Log("[MelsavelHullMG230] " + Kind + " " + F9Status);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: live owner, battle phase, visual and gun parts, barrel
        /// clearance, one-time log, reload, refill. Then it takes either the player branch or the
        /// AI branch.
        /// </summary>
        private void TickHullMG230() {
            if (!IsLive(owner)) { debugState = "NO LIVE OWNER"; return; }
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) {
                debugState = "NOT BATTLE PHASE (" + MelsavelBattlePhase.Current + ")"; return;
            }
            // The visual may be added after Start, so it is fetched again until found.
            if (visual == null) visual = GetComponent<WW2TankVisual>();
            if (visual == null || GunMuzzle275 == null || GunPivot275 == null) {
                debugState = "VISUAL/MUZZLE MISSING"; return;
            }
            // Clearance is updated before anything reads the muzzle, so aim and firing checks use
            // the lifted position.
            UpdateMuzzleClearance086();
            if (!configured) {
                configured = true;
                Debug.Log("[MelsavelHullMG073] " + Kind + ": " + MagazineSize + " rounds, " +
                    ShotDamage.ToString("0.##") + " damage/shot, " + ShotInterval.ToString("F2") +
                    " sec between shots, " + ReloadSeconds.ToString("F1") + " sec reload; infantry only.");
            }
            // While reloading nothing else runs, so the pivot neither aims nor fires.
            if (Time.time < reloadingUntil) {
                debugState = "RELOADING " + Mathf.Max(0f, reloadingUntil - Time.time).ToString("F1") + "s"; return;
            }
            // Refills once the reload has expired, and delays the first new round by at least 0.1
            // s.
            if (shotsLeft == 0) {
                shotsLeft = MagazineSize;
                nextShot = Mathf.Max(nextShot, Time.time + 0.1f);
                Debug.Log("[MelsavelHullMG073] " + Kind + " reloaded 100 rounds.");
            }
            // While a player possesses this tank, the AI target logic is skipped and the gun
            // follows the session's aim point instead.
            if (MelsavelPossession424.Owns(owner)) {
                var session = MelsavelPossession424.Active;
                if (!session.AcceptInput) return;
                Transform playerPivot = GunPivot275;
                Vector3 playerAim = session.AimPoint;
                // Yaw is measured against the rest direction with DeltaAngle, then clamped. On the
                // rear turret a local yaw of 170 gives DeltaAngle(180, 170) = -10, so the target
                // rotation's yaw is 170.
                Vector3 playerLocal = playerPivot.parent.InverseTransformDirection(playerAim - GunMuzzle275.position);
                float playerShotRest = RearTurret275 ? 180f : 0f;
                float playerYaw = Mathf.Clamp(Mathf.DeltaAngle(playerShotRest, Mathf.Atan2(playerLocal.x, playerLocal.z) * Mathf.Rad2Deg), -YawLimit, YawLimit);
                float playerPitch = Mathf.Clamp(Mathf.Atan2(playerLocal.y, new Vector2(playerLocal.x, playerLocal.z).magnitude) * Mathf.Rad2Deg, -PitchDown, PitchUp);
                // The pivot turns at most 140 degrees per second toward the clamped angles, both
                // here and in the AI branch.
                playerPivot.localRotation = Quaternion.RotateTowards(
                    playerPivot.localRotation, Quaternion.Euler(-playerPitch, playerShotRest + playerYaw, 0f),
                    140f * Time.deltaTime);
                if (!session.MGHeld427) { debugState = "PLAYER MG READY"; return; }
                if (Time.time < nextShot) { debugState = "PLAYER MG COOLDOWN"; return; }
                if (visual.TestVisualBarrelBlocked405(playerPivot.position, GunMuzzle275.position)) {
                    debugState = "PLAYER MG BLOCKED"; return;
                }
                Vector3 playOrigin = GunMuzzle275.position;
                Vector3 playDirection = playerPivot.forward;
                Unit exactDirect;
                // Fires along where the pivot actually points, not the raw aim point, so turning
                // lag and angle clamps affect where the player's rounds go.
                Vector3 playerShotAim = visual.AimRay424(playOrigin, playDirection, MaxRange, out exactDirect);
                Unit playerVictim;
                Vector3 playerTracerEnd;
                // Damage is possible only when the aim ray found valid infantry and the trace
                // confirms it. Otherwise a round is still used and a tracer is drawn to the aim
                // point with no damage.
                if (ValidInfantry(exactDirect) &&
                    TraceShot(exactDirect, playerShotAim, out playerVictim, out playerTracerEnd) &&
                    ValidInfantry(playerVictim)) {
                    FireHullRound424(playOrigin, playerShotAim, playerTracerEnd, playerVictim);
                    return;
                }
                ConsumeHGRound424();
                DrawTracer(playOrigin, playerShotAim);
                debugState = "PLAYER MG FIRING";
                return;
            }
            // The AI rescans at most every 0.25 s, and an invalid target is dropped every tick.
            if (Time.time >= nextScan) { nextScan = Time.time + 0.25f; PickTarget(); }
            if (!ValidInfantry(target)) { target = null; return; }

            Vector3 from = GunMuzzle275.position;
            // The collision inspector records rays only for the focused tank;
            // it never changes gameplay.
            inspectorCapturedCycle087 = false;
            // The inspector may record rays only during this call, so the later aim checks and
            // player shots never feed it.
            inspectorRayActive087 = MelsavelDiagnostics.Verbose && InspectorFocused087();
            bool clear = ClearBodyShot075(target, out Vector3 aim, out Unit victim, out Vector3 end);
            inspectorRayActive087 = false;
            // A clear shot sets the capture time far back, which hides the inspector panel right
            // away.
            if (clear) inspectorCapturedAt087 = -100f;
            bool inArc = WithinHullTraverse(from, aim, out float yaw, out float pitch);
            Transform pivot = GunPivot275;
            float shotRest = RearTurret275 ? 180f : 0f;
            float clampedYaw = Mathf.Clamp(yaw, -YawLimit, YawLimit);
            float clampedPitch = Mathf.Clamp(pitch, -PitchDown, PitchUp);
            // The pivot turns toward the clamped angles even when the target is out of arc or
            // blocked, so it keeps tracking.
            pivot.localRotation = Quaternion.RotateTowards(
               pivot.localRotation,
                Quaternion.Euler(-clampedPitch, shotRest + clampedYaw, 0f),
               Time.deltaTime * 140f);
            if (!inArc) { debugState = "OUTSIDE HULL ARC yaw=" + yaw.ToString("F0") + " pitch=" + pitch.ToString("F0"); return; }

            Vector3 direction = (aim - GunMuzzle275.position).normalized;
            float dot = Vector3.Dot(pivot.forward, direction);
            // 0.982 is about 10.9 degrees between the barrel and the aim direction; a larger gap
            // reports the angle and waits.
            if (dot < 0.982f) { debugState = "AIMING " + (Mathf.Acos(Mathf.Clamp(dot, -1f, 1f)) * Mathf.Rad2Deg).ToString("F1") + " deg"; return; }
            if (!clear || !ValidInfantry(victim)) { debugState = "SHOT BLOCKED (" + bodyRays083 + " torso rays): " + blockedBy; return; }
            if (Time.time < nextShot) { debugState = "READY (COOLDOWN)"; return; }
            // The barrel collision test runs last, after the cooldown check, so it only runs when
            // a round is otherwise ready.
            if (visual.TestVisualBarrelBlocked405(pivot.position, GunMuzzle275.position)) { debugState = "v405 BARREL INTERSECTS SCENERY"; return; }
            FireHullRound424(from, aim, end, victim);
        }


        // Shared by AI and player fire: each round starts the cooldown and
        // uses one magazine round; an empty magazine starts the reload.
        private void ConsumeHGRound424() {
            nextShot = Time.time + ShotInterval;
            shotsLeft--;
            // With a German gun at 0.11 s per round, the 100 rounds last about 11 s, then the 10 s
            // reload starts.
            if (shotsLeft == 0) {
                reloadingUntil = Time.time + ReloadSeconds;
                if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelHullMG073] " + Kind + " magazine empty; reloading for " + ReloadSeconds.ToString("F1") + " seconds.");
            }
        }

        /// <summary>
        /// Uses a round, then rolls the hit chance from the muzzle's distance to the victim's chest
        /// point, not to the sampled torso aim. Damage is applied only on a hit, through the
        /// victim's health handler with a zero direction.
        /// </summary>
        private void FireHullRound424(Vector3 from, Vector3 aim, Vector3 end, Unit victim) {
            ConsumeHGRound424();
            float targetDistance = Vector3.Distance(from, Aim(victim));
            float hitChance = HitChanceByDistance0936(targetDistance);
            bool roundHits = UnityEngine.Random.value < hitChance;
            if (roundHits) {
                var health = victim.data.healthHandler;
                if (health != null) health.TakeDamage(ShotDamage, Vector3.zero, owner, default(DamageType));
                DrawTracer(from, end);
            } else {
                // A miss draws the tracer to a point beside the aim, scaled by the same distance
                // used for the hit chance.
                DrawTracer(from, MissTracerEnd0936(from, aim, targetDistance));
            }
            debugState = "FIRING " + (roundHits ? "HIT " : "MISS ") +
                "chance=" + (hitChance * 100f).ToString("F0") +
                "% dist=" + targetDistance.ToString("F1") + "u";
        }
    }
}
