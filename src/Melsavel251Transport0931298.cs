/*
 * Turns a native TABS unit into a scripted carrier. InitializeExisting030 freezes the unit's
 * rigidbodies as kinematic and records their poses relative to the carrier. It switches off
 * movement-style scripts and, except on test tanks, the native colliders, then hides the native
 * renderers and parents a replacement model with its own box collider. It then settles the carrier
 * on the ground at an upright yaw. If the model cannot be built, the recorded physics, collider
 * and script states are put back and the component disables itself. WheelNearGround,
 * ContinuousTrackSlope385 and FootprintSupported build on one another to decide whether a pose has
 * ground under it. RouteSupported applies them a few metres ahead and keeps the answer briefly.
 */
using Landfall.TABS;
using System;
using System.Linq;
using UnityEngine;

namespace VallaTec
{
    public sealed partial class Melsavel251Transport0931298 : MonoBehaviour
    {
        private Unit owner;
        private GameObject mesh;
        /// <summary>
        /// The arrays from here to oldColliderStates are index-parallel to the
        /// GetComponentsInChildren results taken during initialisation. Entry i of each pose or
        /// state array belongs to body or collider i.
        /// </summary>
        private Rigidbody[] nativeBodies;
        private bool[] oldBodyKinematic;
        private Vector3[] nativeBodyLocalPositions;
        private Quaternion[] nativeBodyLocalRotations;
        private Collider[] nativeColliders;
        private bool[] oldColliderStates;
        private Melsavel251Rider0931298 gunner;
        private Unit nearestEnemy, objectiveEnemy;
        private Vector3 objectiveBodyAtPlan300, dropPoint;
        private bool hasDropPoint;
        private float nextGoalRefresh;

        // Existing mounted MG, implemented around the headless tank hull.
        private Unit mountedMGTarget;
        private float nextMGScan, nextMGShot, mgReloadUntil, nextGunnerScan;
        private bool reportedMissingGunner;

        private Unit idleDefenseTarget;
        private float nextIdleDefenseScan, nextIdleDefenseNotice;
        private float nextPickupAvailabilityCheck;
        private bool pickupAvailableCached;
        private bool idleDefenseActive;
        private float defenseSafeAfter;

        /// <summary>
        /// Seat indices are clamped to 0..Capacity-1 in SeatWorldPosition, so an index beyond the
        /// capacity shares the last seat.
        /// </summary>
        private const int Capacity = 10;
        private const float BoardingRadius = 11.5f;
        private const float DismountDistance = 27f;
        private const int DepartureOccupants = 7;
        private const float MinimumDropCover304 = 6f;
        private const float MaximumDropCover304 = 12f;
        private const float MGFiringRange301 = 62f;
        private const float PickupThreatSpacing301 = 43f;
        private float nextBoarding, nextDrop;
        private bool firstCrewParked;

        internal Vector3 SeatWorldPosition(int index, bool gun)
        {
            if (gun)
            {
                return transform.TransformPoint(new Vector3(0f, 0.78f, 0.42f));
            }
            // Even seats sit on the left at x -0.78 and odd seats on the right at x 0.78. Each
            // pair moves 0.45 forward from z -2.32. Index 5 gives x 0.78 and z -2.32 + 0.45*2 =
            // -1.42, and the clamped last seat, 9, sits at z -0.52.
            int i = Mathf.Clamp(index, 0, Capacity - 1);
            return transform.TransformPoint(new Vector3(i % 2 == 0 ? -0.78f : 0.78f, 0.77f, -2.32f + 0.45f * (i / 2)));
        }

        private float departureAt, blockedFor, groundOffset, nextDriveNotice, distanceTravelled;
        private Vector3 departureOrigin;
        private float farthestDistanceFromOrigin;
        private float lastProgressAt;
        private float nextRoutineGroundCheck117;
        private float nextRoadRayNotice;
        private float routeCheckUntil;
        private Vector3 routeCheckedDirection;
        private Vector3 routeCheckedFrom;
        private bool routeCheckedResult;
        private float nextStallReport;
        private bool dismounting, completedDrop;
        private float nextSearch;
        private const float MoveSpeed = 5.9f;
        private bool deliveryStarted304;
        private float dropCoverStarted304;
        private Vector3 spawnPickup;
        private Melsavel251Reinforcements.Pickup reinforcement;
        private float nextPickupTracking;

        private bool pickupSeeking301, supportUsed301;
        private Vector3 pickupGoal301;
        private float nextPickupSearch301, pickupDeadline301, supportUntil301;

        private bool deliveredSquadBefore;

        // Checked before every native transform / pose restore.
        private float nextMotionIsolation;
        private float lastHeightWarning;

        // Only its own AI may command motion; restore this pose if external
        // native AI temporarily moves or rotates the carrier.
        private Vector3 commandedPosition;
        private Quaternion commandedRotation;
        private bool hasCommandedPose;

        // Route around an impassable obstacle; do not phase through it.
        private Vector3 bypassDirection;
        private float bypassUntil;
        private Vector3 bypassWaypoint;
        private bool bypassCommitted;
        private float bypassCommittedUntil;

        // A recovery manoeuvre is only complete after real progress,
        // not merely after time passes or after a single-axis preview.
        private float bypassBestRemaining404;
        private bool turnWatch404;
        private float turnWatchAt404;
        private Vector3 turnWatchAnchor404;

        private Vector3 failedDetourFrom405, failedDetourDirection405;
        private float failedDetourUntil405;

        // Choose a real side-and-goal route, not just a Y-angle curve.
        private const int RouteSide406 = 21;   // 84m total side offset
        private const int RouteCenter406 = 10; // 40m ahead
        private const float RouteStep406 = 4f;
        private int failedPlaceSlot406;
        private int localFailures406;
        private float lastRouteFailure406;
        private float nextWideRoute406;
        private bool wideRouteRequested406, wideSearching406;
        private Vector3 wideOrigin406, wideGoal406, wideActualGoal406;
        private Unit wideOwnerGoal406;
        private float[] wideCost406;
        private int[] wideParent406;
        private Vector3[] widePos406;
        private byte[] wideState406;
        private int wideExpanded406, wideBest406;
        /// <summary>
        /// Static, so every carrier instance reads and writes the same counter.
        /// </summary>
        private static int wideBudgetUsed406;
        private float wideBestDistance406;
        private int wideIndex406;

        // Only a commitment parked on every deployment slot may end
        // once the original goal is close. Native blockers remain an obstacle.
        private Unit holdCheckUnit406;
        private float nextHoldCheck406;
        private bool holdBlocked406;

        // A controlled reverse gives failed manoeuvres a real exit. A final
        // fallback reverses to its verified base and probes one preferred side.
        private float reversingUntil, reverseCooldownUntil;
        private bool recoveryTurnPending181;
        private Vector3 recoveryStartingHeading181;
        private float recoveryTurnStarted181;
        private float recoveryWaitUntil303;
        private Vector3 recoveryPose303;
        private float recoveryYaw303;
        private float nextRecoverySideCheck181, nextRecoveryDiagnostic181;

        private int turnPreviewSlot413;
        /// <summary>
        /// Static like wideBudgetUsed406, and shared by all instances.
        /// </summary>
        private static int turnPreviewWork413;
        private float nextTurnPreviewLog413;
        private int recoveryExitSlot413;

        private bool recoveryEpisode395, recoveryFallback395;
        private Vector3 recoveryAnchor395, fallbackMoveAnchor395;
        private float recoveryAnchorAt395, fallbackRetryAt395;
        private Quaternion fallbackBase395;
        private int fallbackHeading395, fallbackMoveSign395;

        // Undrivable terrain is tested before it becomes a committed
        // pose. Successive rejected reverse requests share one memory.
        private bool terrainReverseDenied390;
        private Vector3 terrainDeniedPosition390;
        private float terrainDeniedYaw390;
        private float terrainReverseRetry390;
        private float terrainEscapeRemaining390;
        private float nextTerrainEscapeProbe390;

        private int terrainRejectedSlot392;
        private bool unsupportedPose392;
        private bool localGroundLevel416;
        private bool battleGroundReady416;
        private float nextGroundInit416;
        private float nextUnsupportedProbe392;
        private float nextTerrainMemoryNotice392, nextUnsupportedNotice392;
        private float safeExitRetryAfter;
        private float firstBlockedExitAt117, nextBlockedExitNotice117;
        private bool relocatingWithPassengers117;
        private Vector3 lastSupportedPosition;
        private Quaternion lastSupportedRotation;
        private bool haveSupportedPose;

        // The vehicle is always grounded and aligned to this reference.
        private float homeGroundHeight;
        private bool haveHomeGround;

        private float nextGroundDiagnostic;
        private int deniedGroundSteps;
        private bool cleaned;
        private int released;
        private bool wreckCreated09312113;
        private Renderer[] pendingNativeVisuals030;
        private float nextInfantryProbeRefresh303;
        private static float nextProxyNotice409;
        private bool playerDriving424;

        /// <summary>
        /// Static, so the material is shared by every instance rather than held per carrier.
        /// </summary>
        private static Material mountedMGTracerMaterial;
        private LineRenderer mgTrace;
        private int mgShots293;
        private float traceUntil, nextParkedRigSync;

        internal const string TestTankLabel378 = "test tank";
        private bool testTank378, testHolding378;
        private float testNoticeAt378;
        private MelsavelTestTankCatalog382.Entry testEntry382;
        private WW2TankVisual testVisual382;
        /// <summary>
        /// The prefix follows testTank378, so anything logged before initialisation sets that flag
        /// uses the non-test prefix.
        /// </summary>
        private string Log => testTank378 ? "[MelsavelTestTank378] " : "[Melsavel251-111] ";

        // Native-style tank gizmo. This is a visual convenience only;
        // it does not apply player orders or change the 251 crew's AI state.
        private Unit testLocalSelection394;
        /// <summary>
        /// Yields nearestEnemy only for a test tank whose selection latch accepts the owner and
        /// that enemy; otherwise null.
        /// </summary>
        internal Unit TestSelection394 => testTank378 && MelsavelSelectionLatch325.Valid(owner, nearestEnemy) ? nearestEnemy : null;
        private BoxCollider testPlacementCollider381, testHullCollider381;
        private float nextHullEscapeNotice387;
        private Vector3[] testTrackOffsets385;
        /// <summary>
        /// Track offsets exist only for test tanks, so every other carrier samples terrain at
        /// WheelOffsets106.
        /// </summary>
        private Vector3[] TerrainOffsets385 => testTrackOffsets385 ?? WheelOffsets106;

        /// <summary>
        /// A unit counts as live only when the unit and its data both exist and the data is not
        /// marked dead.
        /// </summary>
        private static bool Live(Unit u)
        {
            return u != null && u.data != null && !u.data.Dead;
        }

        // Begin the spawned allied unit as invisible as the 080 test.
        // The renderers remain for bounds/lifecycle until the carrier proxy is ready.
        internal void HidePendingVisual030()
        {
            // Once a list is saved or the replacement model exists, a second call would see the
            // renderers already disabled. Because the filter keeps only enabled renderers, it
            // would then overwrite the saved list with an empty one.
            if (pendingNativeVisuals030 != null || mesh != null)
            {
                return;
            }
            // Only renderers enabled right now are remembered, so a later restore does not turn on
            // ones that were already off.
            pendingNativeVisuals030 = GetComponentsInChildren<Renderer>(true)
                .Where(r => r != null && r.enabled).ToArray();
            foreach (Renderer r in pendingNativeVisuals030)
            {
                if (r != null)
                {
                    r.enabled = false;
                }
            }
        }
        private void RestorePendingVisual030()
        {
            Renderer[] saved = pendingNativeVisuals030;
            // The field is cleared before the loop, so the renderers are re-enabled at most once
            // even though OnDisable and Start can both reach this method.
            pendingNativeVisuals030 = null;
            if (saved == null)
            {
                return;
            }
            foreach (Renderer r in saved)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
        }
        /// <summary>
        /// Disabling the component before the replacement model takes over brings the hidden native
        /// renderers back.
        /// </summary>
        private void OnDisable() { RestorePendingVisual030(); }

        private void Start()
        {
            try
            {
                InitializeExisting030();
                // On success the saved list is dropped. The native renderers then stay hidden for
                // good, and OnDisable no longer re-enables them.
                if (mesh != null && enabled)
                {
                    pendingNativeVisuals030 = null;
                }
                else
                {
                    RestorePendingVisual030();
                }
            }
            catch (Exception ex)
            {
                RestorePendingVisual030();
                Debug.LogError("[MelsavelSpawn030] Vehicle initialization failed: " + ex);
                enabled = false;
            }
        }

        private void InitializeExisting030()
        {
            // Without a Unit on the same object there is nothing to drive, so the component
            // switches itself off.
            owner = GetComponent<Unit>();
            if (owner == null)
            {
                enabled = false;
                return;
            }

            // sourceName is null when the blueprint or its entity is missing, and that null is
            // passed to the catalogue lookups as is.
            string sourceName = owner.unitBlueprint != null && owner.unitBlueprint.Entity != null
                ? owner.unitBlueprint.Entity.Name : null;
            testEntry382 = MelsavelTestTankCatalog382.Find(sourceName);
            testTank378 = MelsavelTestTankCatalog382.IsTest(sourceName);
            // Stop range and cruise speed are taken per tank kind only when the catalogue returned
            // an entry.
            if (testEntry382 != null)
            {
                TestStopRange378 = MelsavelTankRanges.ForVehicle(testEntry382.Kind, owner);
                TestTankCruise381 = WW2TankStandOffAI.CruiseForTest382(testEntry382.Kind, owner);
            }

            // Silence only the AI/body systems. The crew and manually usable
            // utility MGs remain native TABS entities.
            nativeBodies = GetComponentsInChildren<Rigidbody>(true);
            // Each body's kinematic flag is stored and its world pose is converted into the
            // carrier's local frame. Its velocities are zeroed before it becomes kinematic, so no
            // motion is carried into the frozen state.
            oldBodyKinematic = new bool[nativeBodies.Length];
            nativeBodyLocalPositions = new Vector3[nativeBodies.Length];
            nativeBodyLocalRotations = new Quaternion[nativeBodies.Length];
            // Null entries are skipped and keep the default false flag and zero pose.
            for (int i = 0; i < nativeBodies.Length; i++)
            {
                if (nativeBodies[i] == null)
                {
                    continue;
                }
                oldBodyKinematic[i] = nativeBodies[i].isKinematic;
                nativeBodyLocalPositions[i] = transform.InverseTransformPoint(nativeBodies[i].position);
                nativeBodyLocalRotations[i] = Quaternion.Inverse(transform.rotation) * nativeBodies[i].rotation;
                nativeBodies[i].velocity = Vector3.zero;
                nativeBodies[i].angularVelocity = Vector3.zero;
                nativeBodies[i].isKinematic = true;
            }
            MelsavelTacticsCompatibility.Enforce(owner);
            // The snapshot of enabled behaviours is taken before IsolateNativeMovement runs, so
            // the model-failure path can switch exactly these back on.
            MonoBehaviour[] activeBeforeIsolation = GetComponentsInChildren<MonoBehaviour>(true)
                .Where(m => m != null && m.enabled).ToArray();
            IsolateNativeMovement();
            nativeColliders = GetComponentsInChildren<Collider>(true);
            oldColliderStates = new bool[nativeColliders.Length];
            for (int i = 0; i < nativeColliders.Length; i++)
            {
                if (nativeColliders[i] == null)
                {
                    continue;
                }
                oldColliderStates[i] = nativeColliders[i].enabled;
                // Test tanks keep their native colliders enabled here; RefreshTestTankColliders381
                // later chooses between them and the added colliders by battle phase.
                if (!testTank378)
                {
                    nativeColliders[i].enabled = false;
                }
            }
            // Renderer-only proxy; hull/shell carried by this transform.
            HidePendingVisual030();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r != null)
                {
                    r.enabled = false;
                }
            }

            // These default footprint sizes are replaced through the out parameters when a
            // catalogue test model is prepared.
            float footprintX = 3.08f;
            float footprintZ = 4.86f;
            if (testEntry382 != null)
            {
                testVisual382 = gameObject.AddComponent<WW2TankVisual>();
                testVisual382.Kind = testEntry382.Kind;
                // The two boolean arguments are true only when the entry's label exactly matches
                // the given model name.
                mesh = testVisual382.PrepareTestModel382(out footprintX, out footprintZ,
                    testEntry382.Label == "Panzer IV Ausf. F2", testEntry382.Label == "M4A3E8 Easy Eight", testEntry382.Label);
            }
            else
            {
                mesh = testTank378 ? MelsavelShermanObj.CreatePanzerIIIInstance() : MelsavelShermanObj.Create251Instance0931298();
            }
            // With no model, the kinematic flags, collider states and snapshotted behaviours are
            // put back before the component disables itself. Start then restores the renderers
            // because mesh is still null.
            if (mesh == null)
            {
                Debug.LogError(Log + "Model unavailable; disabling carrier to avoid invisible vehicle.");
                for (int i = 0; i < nativeBodies.Length; i++)
                {
                    if (nativeBodies[i] != null)
                    {
                        nativeBodies[i].isKinematic = oldBodyKinematic[i];
                    }
                }
                for (int i = 0; i < nativeColliders.Length; i++)
                {
                    if (nativeColliders[i] != null)
                    {
                        nativeColliders[i].enabled = oldColliderStates[i];
                    }
                }
                foreach (MonoBehaviour mb in activeBeforeIsolation)
                {
                    if (mb != null)
                    {
                        mb.enabled = true;
                    }
                }
                enabled = false;
                return;
            }
            // worldPositionStays is false, so the model takes the local placement set on the next
            // lines rather than keeping its creation pose.
            mesh.transform.SetParent(transform, false);
            mesh.transform.localPosition = Vector3.zero;
            if (testTank378)
            {
                mesh.transform.localRotation = Quaternion.identity;
            }

            GameObject collisionParent = mesh;
            // For test tanks the hull collider goes on a separate child that copies the model's
            // local transform, rather than on the visual model itself.
            if (testTank378)
            {
                collisionParent = new GameObject("TestTankFlatHull384");
                collisionParent.layer = mesh.layer;
                collisionParent.transform.SetParent(transform, false);
                collisionParent.transform.localPosition = mesh.transform.localPosition;
                collisionParent.transform.localRotation = mesh.transform.localRotation;
                collisionParent.transform.localScale = mesh.transform.localScale;
            }
            var col = collisionParent.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 1.35f, -0.04f);
            // Test tanks size the box from the model footprint. Other carriers use a fixed 2.62 by
            // 5.76 box, both 1.65 high.
            col.size = testTank378 ? new Vector3(footprintX, 1.65f, footprintZ)
                : new Vector3(2.62f, 1.65f, 5.76f);
            if (testTank378)
            {
                // The placement collider sits on the root and repeats the hull box multiplied by
                // the catalogue scale s. With s = 1 it matches the hull box exactly.
                testPlacementCollider381 = gameObject.AddComponent<BoxCollider>();
                float s = testEntry382 != null ? MelsavelTestTankCatalog382.PublicScale011(testEntry382.Label) : 1f;
                testPlacementCollider381.center = col.center * s;
                testPlacementCollider381.size = col.size * s;
                testHullCollider381 = col;
                // The existing v32 track samples are the test model's ground contract.
                float trackX = footprintX * 0.32f * s;
                float trackZ = footprintZ * 0.32f * s;
                testTrackOffsets385 = new[]{new Vector3(-trackX,0f,trackZ), new Vector3(trackX,0f,trackZ),
                    new Vector3(-trackX,0f,-trackZ), new Vector3(trackX,0f,-trackZ)};
                RefreshTestTankColliders381();
            }

            // Departure is held 4 seconds after initialisation, measured from the spawn position.
            departureAt = Time.time + 4f;
            departureOrigin = transform.position;
            lastProgressAt = Time.time;
            nextDriveNotice = Time.time + 5f;
            nextBoarding = Time.time;
            // Per-instance stagger of up to 18 * 0.017 = 0.306 s, so many carriers do not search
            // on the same frame. A remainder of 10 delays the first search by 0.17 s; the uint
            // cast makes negative instance IDs still yield a non-negative remainder.
            nextSearch = Time.time + (uint)GetInstanceID() % 19u * 0.017f;

            nextMGScan = nextSearch;
            nextGunnerScan = Time.time;

            float ground;
            bool groundFound = GroundAt(transform.position, out ground);
            if (!groundFound)
            {
                // Search the whole vertical column.
                var columnHits = Physics.RaycastAll(transform.position + Vector3.up * 4f,
                    Vector3.down, 750f, ~4, QueryTriggerInteraction.Ignore);
                float nearest = float.PositiveInfinity;
                foreach (var hitInfo in columnHits)
                {
                    // A hit is rejected if it is a cursor placement helper, faces too steeply
                    // (normal y below 0.65), belongs to this carrier or to any unit, or is no
                    // nearer than the best so far. The loop keeps the nearest hit because
                    // RaycastAll returns hits in no guaranteed order.
                    if (hitInfo.collider == null ||
                        MelsavelTankMovementHooks.IsCursorPlacementHelper060(hitInfo.collider) ||
                        hitInfo.normal.y < 0.65f ||
                        hitInfo.collider.transform.IsChildOf(transform) ||
                        hitInfo.collider.GetComponentInParent<Unit>() != null ||
                        hitInfo.distance >= nearest)
                    {
                        continue;
                    }
                    nearest = hitInfo.distance;
                    ground = hitInfo.point.y;
                    groundFound = true;
                }
                if (groundFound)
                {
                    Debug.LogWarning(Log + "Carrier spawned without nearby ground; corrected to lower terrain.");
                }
            }

            // Establish support before accepting any absolute model height.
            // Native TABS transform/scale values are not a reliable zero reference.
            groundOffset = groundFound
                ? Mathf.Clamp(transform.position.y - ground, 0.10f, 0.48f) : 0.20f;
            if (groundFound)
            {
                Vector3 grounded = transform.position;
                grounded.y = ground + groundOffset;
                transform.position = grounded;
            }
            // Pitch and roll are dropped, leaving only the spawn yaw.
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            spawnPickup = transform.position;
            // Only non-test carriers connect to the reinforcement system.
            if (!testTank378) Melsavel251Reinforcements.Connect();
            // When no ground was found, haveHomeGround and haveSupportedPose stay false, so this
            // height is not treated as a valid reference.
            homeGroundHeight = ground;
            haveHomeGround = groundFound;
            lastSupportedPosition = transform.position;
            lastSupportedRotation = transform.rotation;
            haveSupportedPose = groundFound;

            if (testTank378)
            {
                haveSupportedPose = FootprintSupported(transform.position, transform.rotation, out float spawnGround);
                // Test tanks must also pass the full footprint check and sit within 0.35 of
                // footprint ground plus offset. At ground 10 and offset 0.2, a tank at 10.7 is 0.5
                // off and gets a new spawn search.
                if (!haveSupportedPose || Mathf.Abs(transform.position.y - (spawnGround + groundOffset)) > 0.35f)
                {
                    Vector3 correctedSpawn;
                    float correctedGround;
                    if (TryFindSpawnGround416(out correctedSpawn, out correctedGround))
                    {
                        float oldY = transform.position.y;
                        transform.position = correctedSpawn;
                        // A corrected spawn resets the offset to 0.1 and moves home ground,
                        // pickup, departure origin and last supported pose together. Distances and
                        // returns are then measured from the corrected spot.
                        groundOffset = 0.1f;
                        ground = homeGroundHeight = correctedGround;
                        groundFound = haveHomeGround = haveSupportedPose = true;
                        spawnPickup = departureOrigin = lastSupportedPosition = correctedSpawn;
                        lastSupportedRotation = transform.rotation;
                        SyncNativeRig();
                        Debug.Log(Log + "[MelsavelGrounding416] placement corrected; owner=" +
                            owner.GetInstanceID() + " oldY=" + oldY.ToString("F2") +
                            " groundY=" + correctedGround.ToString("F2") +
                            " newY=" + correctedSpawn.y.ToString("F2"));
                    }
                }
                Debug.Log(Log + "v385 initial track support=" + haveSupportedPose +
                    " centerSupport=" + groundFound + " trackOffsets=" + testTrackOffsets385[0].ToString("F2"));
                Debug.Log(Log + "v391 v385 navigation clearance restored; v387 contact escape, v389 range hold and v390 terrain recovery retained.");
                Debug.Log(Log + "v387 collision recovery active; existing-contact escape and short reverse checks.");
                Debug.Log(Log + "v389 range hold active; 3D visual scan range with entry/hold margins.");
                Debug.Log(Log + "v390 terrain-boundary recovery active; rejected reverse cooldown and checked forward escape.");
                // A test tank that still lacks footprint support starts out flagged as resting on
                // an unsupported pose.
                unsupportedPose392 = !haveSupportedPose;
                Debug.Log(Log + "v392 terrain rejection memory and supported-pose recovery active.");
                Debug.Log(Log + "v394 shared test-unit selection; visible local retention and tank priority active.");
            }
            // The commanded pose is taken only after grounding and correction, so the pose guard
            // starts from the settled spawn.
            SaveCommandedPose();

            Debug.Log(Log + "251 initialized; footprint-grounded travel guard + return pickup. StartY=" +
                      transform.position.y.ToString("F2") + " groundY=" +
                      ground.ToString("F2") + " support=" + groundFound + ".");
            Debug.Log(Log + "v181 halftrack terrain / recovery sequence loaded.");
            if (testTank378)
            {
                // Without a catalogue entry the kind defaults to PanzerIV. The visual component is
                // added here and adopts the already-built model.
                WW2TankKind testKind = testEntry382 == null ? WW2TankKind.PanzerIV : testEntry382.Kind;
                if (testVisual382 == null)
                {
                    testVisual382 = gameObject.AddComponent<WW2TankVisual>();
                    testVisual382.Kind = testKind;
                    testVisual382.AdoptTestModel380(mesh);
                }
                testVisual382.SetTestFlatHull384(testHullCollider381);
                // A hull MG is added only for kinds that report one equipped. KV1 additionally
                // gets a second MG flagged as the rear turret.
                if (MelsavelHullMG072.IsEquipped230(testKind))
                {
                    MelsavelHullMG072 hullMG = gameObject.AddComponent<MelsavelHullMG072>();
                    hullMG.Kind = testKind;
                }
                if (testKind == WW2TankKind.KV1)
                {
                    MelsavelHullMG072 rear = gameObject.AddComponent<MelsavelHullMG072>();
                    rear.Kind = testKind;
                    rear.RearTurret275 = true;
                }
                Debug.Log(Log + "Test unit with existing " + testKind + " game components; no passengers; range=" + TestStopRange378 + " speed=" + TestTankCruise381);
            }
        }

        /// <summary>
        /// Does work only when the battle phase differs from the phase last applied. In battle, the
        /// native and placement colliders go off and the flat hull collider goes on; outside
        /// battle, native colliders return to their recorded states and the placement box replaces
        /// the hull. Each switch also clears ground-init readiness and the terrain probe cache, so
        /// grounding is sampled afresh.
        /// </summary>
        private void RefreshTestTankColliders381()
        {
            if (!testTank378 || nativeColliders == null)
            {
                return;
            }
            int phase = MelsavelBattlePhase.Current;
            if (phase == testColliderPhase381)
            {
                return;
            }
            testColliderPhase381 = phase;
            bool battle = phase == MelsavelBattlePhase.Battle;
            battleGroundReady416 = false;
            nextGroundInit416 = 0f;
            Array.Clear(terrainProbes117, 0, terrainProbes117.Length);
            for (int i = 0; i < nativeColliders.Length; i++)
            {
                Collider c = nativeColliders[i];
                if (c != null)
                {
                    c.enabled = !battle && oldColliderStates[i];
                }
            }
            if (testPlacementCollider381 != null)
            {
                testPlacementCollider381.enabled = !battle;
            }
            if (testHullCollider381 != null)
            {
                testHullCollider381.enabled = battle;
            }
            Debug.Log(Log + "pick collider mode=" + (battle ? "battle" : "placement") +
                " (native selection restored=" + !battle + ")");
        }

        // Disable only movement computers.
        private void IsolateNativeMovement()
        {
            // Matches each behaviour's lowercase type name against movement-style substrings or
            // exact names, and disables only those currently enabled. It skips this component, the
            // Unit and any rider.
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null || mb == this || mb is Unit || mb is Melsavel251Rider0931298)
                {
                    continue;
                }
                string n = mb.GetType().Name.ToLowerInvariant();
                bool aiMover = n.Contains("movement") || n.Contains("locomotion") ||
                               n.Contains("pathfind") || n.Contains("navigation") ||
                               n.Contains("unitai") || n.Contains("smarterai") ||
                               n.Contains("unifiedinfantry") ||
                               n == "aicontroller" || n == "aibrain" ||
                               n == "neverstoprunning" || n == "keeprangeddistance";
                if (aiMover && mb.enabled)
                {
                    mb.enabled = false;
                }
            }
        }

        private void SaveCommandedPose()
        {
            // Only the yaw is kept, so the saved rotation is upright even if the transform is
            // tilted.
            commandedPosition = transform.position;
            commandedRotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            hasCommandedPose = true;
        }

        private bool WheelNearGround(Vector3 sample, Quaternion facing,
                                     float referenceGround, out float wheelY)
        {
            // Try the centre probe first, then paired side and front/rear samples.
            if (GroundAt(sample, out wheelY) && Mathf.Abs(wheelY - referenceGround) <= 2f)
            {
                return true;
            }
            if (testTank378)
            {
                // Narrow paired samples 0.18 m either side of the contact.
                Vector3 sideTest = facing * Vector3.right * 0.18f;
                Vector3 fwdTest = facing * Vector3.forward * 0.18f;
                // && binds tighter than ||, so either the side pair or the forward pair may pass.
                // Each member must be within 1.1 of the reference and within 0.4 of its partner.
                if (GroundAt(sample + sideTest, out float testA) && GroundAt(sample - sideTest, out float testB) &&
                    Mathf.Abs(testA - referenceGround) <= 1.1f && Mathf.Abs(testB - referenceGround) <= 1.1f &&
                    Mathf.Abs(testA - testB) <= 0.4f ||
                    GroundAt(sample + fwdTest, out testA) && GroundAt(sample - fwdTest, out testB) &&
                    Mathf.Abs(testA - referenceGround) <= 1.1f && Mathf.Abs(testB - referenceGround) <= 1.1f &&
                    Mathf.Abs(testA - testB) <= 0.4f)
                {
                    // The contact height becomes the mean of whichever narrow pair passed.
                    wheelY = (testA + testB) * 0.5f;
                    return true;
                }
            }
            // The wider ±0.58 pairs need each sample within 1.1 of the reference but set no limit
            // between the two. With a missed centre, a reference of 10 and sides at 10.3 and 10.1,
            // the wheel height is 10.2.
            Vector3 sideOffset = facing * Vector3.right * 0.58f;
            Vector3 forwardOffset = facing * Vector3.forward * 0.58f;
            if (GroundAt(sample + sideOffset, out float leftY) &&
                GroundAt(sample - sideOffset, out float rightY) &&
                Mathf.Abs(leftY - referenceGround) <= 1.1f &&
                Mathf.Abs(rightY - referenceGround) <= 1.1f)
            {
                wheelY = (leftY + rightY) * 0.5f;
                return true;
            }
            if (GroundAt(sample + forwardOffset, out float frontY) &&
                GroundAt(sample - forwardOffset, out float rearY) &&
                Mathf.Abs(frontY - referenceGround) <= 1.1f &&
                Mathf.Abs(rearY - referenceGround) <= 1.1f)
            {
                wheelY = (frontY + rearY) * 0.5f;
                return true;
            }
            return false;
        }

        // A path from centre to hub, sampled in small increments. No
        // midpoint, roadwheel count or terrain type grants a gap exemption.
        private bool ContinuousTrackSlope385(Vector3 centerPoint, Vector3 contact,
                                             float centerGround, out float contactGround)
        {
            contactGround = centerGround;
            Vector3 path = contact - centerPoint; path.y = 0f;
            float distance = path.magnitude;
            if (distance < 0.01f)
            {
                return false;
            }
            int samples = Mathf.Max(2, Mathf.CeilToInt(distance / 0.45f));
            float last = centerGround;
            float maxStep = distance / samples * 0.95f + 0.10f;
            for (int i = 1; i <= samples; i++)
            {
                Vector3 point = centerPoint + path * ((float)i / samples);
                if (!GroundAt(point, out float y) || Mathf.Abs(y - last) > maxStep)
                {
                    return false;
                }
                last = y;
            }
            contactGround = last;
            return true;
        }

        private bool FootprintSupported(Vector3 position, Quaternion facing,
                                        out float meanGround)
        {
            // Returns false with a mean of 0 whenever support is missing.
            meanGround = 0f;
            // A normal four-wheel trailer may be grounded by any two
            // opposite-side pairs (left/right or front/rear). Corner sums
            // falsely rejected a bumpy-but-drivable berm.
            Vector3[] offsets = TerrainOffsets385;
            bool centerSupport = GroundAt(position, out float centerGround);
            float local;
            // With no ground at the centre, every contact must hit and their spread must stay
            // within 2.65. The centre height is then taken as a quarter of their sum, which treats
            // the contacts as four.
            if (!centerSupport)
            {
                float sum = 0f, lo = float.PositiveInfinity, hi = float.NegativeInfinity;
                for (int i = 0; i < offsets.Length; i++)
                {
                    if (!GroundAt(position + facing * offsets[i], out float wheelY))
                    {
                        return false;
                    }
                    sum += wheelY;
                    lo = Mathf.Min(lo, wheelY);
                    hi = Mathf.Max(hi, wheelY);
                }
                if (hi - lo > 2.65f)
                {
                    return false;
                }
                centerGround = sum * 0.25f;
            }
            local = centerGround;
            float total = local;
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 sample = position + facing * offsets[i];
                // A contact passes through WheelNearGround. Failing that, only a test tank with
                // real centre ground may accept it through a continuous slope walk from the
                // centre.
                if (!WheelNearGround(sample, facing, local, out float wheelY) &&
                    (!testTank378 || !centerSupport ||
                     !ContinuousTrackSlope385(position, sample, local, out wheelY)))
                {
                    return false;
                }
                total += wheelY;
            }
            // The mean covers the centre plus the four contacts. With centre 10 and contacts 10.2,
            // 10.0, 9.8 and 10.0, it is 50/5 = 10.
            meanGround = total / 5f;
            return true;
        }

        /// <summary>
        /// Flattens and normalises the direction; a near-zero direction is refused outright.
        /// </summary>
        private bool RouteSupported(Vector3 direction)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
            {
                return false;
            }
            direction.Normalize();
            // A test tank refuses any line that terrain memory blocks over the 3.8 m probe span.
            if (testTank378 && TerrainMemoryBlocks392(transform.position, transform.position + direction * 3.8f))
            {
                return false;
            }
            // Reuses the last answer for 0.18 s while the heading stays within about 20 degrees
            // (dot above 0.94) and the carrier has moved under about 1.12 m.
            if (Time.time < routeCheckUntil && Vector3.Dot(direction, routeCheckedDirection) > 0.94f &&
                (transform.position - routeCheckedFrom).sqrMagnitude < 1.25f)
            {
                return routeCheckedResult;
            }
            Quaternion turned = Quaternion.LookRotation(direction, Vector3.up);
            // Assert the current footprint and a centre-lane follow-on.
            if (!FootprintSupported(transform.position, transform.rotation, out float previous))
            {
                routeCheckedDirection = direction;
                routeCheckedFrom = transform.position;
                routeCheckUntil = Time.time + 0.18f;
                routeCheckedResult = false;
                return false;
            }
            float distance = 0f;
            bool supported = true;
            for (int step = 1; supported && step <= 2; step++)
            {
                // The footprint is probed at 1.8 m and then 3.8 m ahead. The facing turns at most
                // 28 and then 58 degrees toward the new heading.
                float sampleDistance = step == 1 ? 1.8f : 3.8f;
                Vector3 sample = transform.position + direction * sampleDistance;
                Quaternion facing = Quaternion.RotateTowards(transform.rotation,
                    turned, step == 1 ? 28f : 58f);
                float ground;
                supported = FootprintSupported(sample, facing, out ground) &&
                            Mathf.Abs(ground - previous) <= (sampleDistance - distance) * 1.0f + 0.45f;
                if (supported)
                {
                    previous = ground;
                    distance = sampleDistance;
                }
            }
            // Success and failure are both cached, so repeated queries within the window cost no
            // raycasts.
            routeCheckedDirection = direction;
            routeCheckedFrom = transform.position;
            routeCheckUntil = Time.time + 0.18f;
            routeCheckedResult = supported;
            return supported;
        }
    }
}
