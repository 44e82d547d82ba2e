/*
 * Holds the state and the diagnostic layer of a Unity tank AI component that drives a tank toward
 * enemies, waypoint routes and stand-off positions. Nearly all per-tank navigation, recovery,
 * traffic, targeting and firing-hold state lives in the fields here. A static physical navigation
 * test mode can be toggled for every live tank at once. While it is on, SampleNavigationTest195
 * must run repeatedly on each tank to measure movement every 0.65 s and to re-check the next route
 * leg against hull and turning clearance. DrawNavigationTest195 renders the result for one chosen
 * tank as an IMGUI box plus scene lines, so it must be called from an OnGUI pass.
 */
using Landfall.TABS;
using System;
using Unity.Mathematics;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        internal const float PanzerIIICruiseSpeed = 3.12f;
        /// <summary>
        /// Tank type; EffectiveHalfWidth picks its authored half-width from this, and
        /// StuGSelectedTarget only exposes a target when it is StuGIII.
        /// </summary>
        public WW2TankKind Kind = WW2TankKind.PanzerIII;
        /// <summary>
        /// Global test switch shared by every tank; it gates both SampleNavigationTest195 and
        /// DrawNavigationTest195 and is flipped only through ToggleNavigationTest195.
        /// </summary>
        public static bool NavigationTest195;
        /// <summary>
        /// Snapshot of AdvancedNavigationEnabled taken when the test turns on, written back when it
        /// turns off, so the test leaves the setting as it found it.
        /// </summary>
        private static bool priorAdvancedNavigation195;
        public static bool InspectorOpen150;
        /// <summary>
        /// Static, so one value is shared by all tank instances.
        /// </summary>
        private static float nextGlobalPlanTime = 0f;
        private float nextAllowedPlanTime = 0f;
        private bool planDeferred = false;
        /// <summary>
        /// Local grid geometry: Side 23 cells per edge gives 23 * 23 = 529 nodes, and Center 11 is
        /// the middle index of 0..22, so the tank's own cell sits in the grid's middle.
        /// </summary>
        private const float Cell = 4.6f;
        private const int Side = 23;
        private const int Center = 11;
        private const int NodeCount = 529;
        /// <summary>
        /// Default half-width, used by EffectiveHalfWidth for kinds without their own authored
        /// value.
        /// </summary>
        private const float TankHalfWidth = 1.5f;
        private const float ProbeRadius = 0.6f;
        private const float WaypointRadius = 1.45f;
        private const float StuckThreshold = 1.65f;
        private const float ReverseCruiseSpeed0936 = 8f;
        private const float ReverseAcceleration0936 = 44f;
        private const float DrivingAlignmentDegrees090 = 18f;
        private const int MaxExpansions = 290;
        /// <summary>
        /// The navigation test counts a tank as actively driving only in Advance, WaitPath or Turn
        /// mode.
        /// </summary>
        private DriveMode mode = DriveMode.Advance;
        private MonoBehaviour unit;
        private Transform enemy;
        private Unit groundTargetUnit;
        private float nextTargetChoice0931218;
        /// <summary>
        /// Returns the chosen ground target only for a StuGIII; for any other kind it is null even
        /// when groundTargetUnit is set.
        /// </summary>
        internal Unit StuGSelectedTarget { get { return Kind == WW2TankKind.StuGIII ? groundTargetUnit : null; } }
        internal Unit SelectedGroundTarget0931218 { get { return groundTargetUnit; } }
        internal Unit NearbyVisibleArmor230 { get { return nearbyVisibleArmor230; } }
        private Transform anchor;
        private Rigidbody body;
        /// <summary>
        /// Exposes the transform the AI reads position and facing from; the test sampling and
        /// drawing both skip or use this anchor.
        /// </summary>
        public Transform DrivenBodyAnchor { get { return anchor; } }
        private bool stugHoldingPosition;
        private Vector3 stugHoldPosition;
        private float nextStuGStateLog;
        private float nextStuGMoveProbe;
        private float nextStuGNavProbe;
        private bool stugStandOffReached0931210;
        private bool stugXZLocked0931216;
        private RigidbodyConstraints stugOriginalXZConstraints0931216;
        /// <summary>
        /// Combined mask that freezes world X and Z position while leaving Y and rotation free.
        /// </summary>
        private const RigidbodyConstraints StuGParkingAxes0931216 = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;

        private bool firingHoldXZLocked178;
        private RigidbodyConstraints firingHoldOriginalXZ178;
        private static bool firingHoldStartupLogged178;

        private bool stugStandOffFlankActive0931210;
        private float nextStuGFlankChoice0931210;

        private static float nextGlobalTacticalSearch0931217;
        private float nextTacticalSearch0931217;
        private bool tacticalWaypointActive0931217;
        private Vector3 tacticalPoint0931217;
        private Vector3 tacticalRejected0931217;
        private Vector3 blockedReturnPoint0931227;
        private Vector3 blockedReturnHeading0931227;
        private float nextBlockedReturnLog0931227;
        private float nextCornerLookahead0931219;
        private float nextCornerReroute0931219;
        private float nextPreWallProbe0931238;
        private float nextPreCornerWaypointProbe0931238;
        private float preWallRetryAt0931238;
        private bool preWallTurning0931238;
        private Vector3 preWallHeading0931238;
        private Vector3 preWallYawSample0931238;
        private float preWallYawSampleAt0931238;
        private float preWallStartedAt0931238;
        private bool preWallBacking0931239;
        private Vector3 preWallBackHeading0931239;
        private Vector3 preWallBackStart0931239;
        private Vector3 preWallBackSamplePosition0931239;
        private float preWallBackDistance0931239;
        private float preWallBackStartedAt0931239;
        private float preWallBackSampleAt0931239;
        private float preWallBackProbeAt0931239;
        private bool preWallBackoffTried0931239;
        private Vector3 jammedBackoutSpot0931241;
        private Vector3 jammedBackoutExit0931241;
        private int jammedBackoutCount0931241;
        private Vector3 watchedCorner0931219;
        private int watchedCornerHits0931219;

        /// <summary>
        /// Core per-tank drive state: hasTarget and enemy must both be set for the test to treat
        /// the tank as actively driving.
        /// </summary>
        private bool dead;
        private bool hasTarget;
        private bool terrainKnown;
        private Vector3 desiredDirection;
        private Vector3 lastPosition;
        private Vector3 failedPosition;
        private Vector3 lastTargetPosition;
        private Vector3 reverseHeading;
        private Vector3 recoveryOrigin;
        private Vector3 watchdogPosition;
        private float watchdogTime;
        private float blockedSeconds;
        private float reverseGoal;
        private float nextRearProbe;
        private Vector3 verifiedDeadlockExitSpot192;
        private Vector3 verifiedExitDirection340;
        private bool verifiedDeadlockExitActive192;
        private int verifiedDeadlockExitAttempts192;
        private float nextMeasuredBackout332;
        private float stallBrakeUntil368;
        private float nextStallBrake368;
        private bool stalledUnderPower368;
        private Vector3 noProgressPoint332;
        private Vector3 noProgressHeading332;
        private Vector3 turnWatchCenter369;
        private Vector3 turnWatchHeading369;
        private int turnWatchSign369;
        private int turnWatchReversals369;
        private bool turnWatchReported369;
        private static bool nav369StartupLogged;
        private float nextMeasuredRearCheck332;
        private bool rearClear;
        private bool recoveryActive;
        private bool escapingWall;
        private bool forwardBlocked;
        private float nextForwardSafety;
        private float escapeUntil;
        private float recoverySampleTime;
        private Vector3 recoverySamplePosition;
        private int rearUnstickRetries;
        private float nextSlopeProbe;
        private float uphillTraction;
        private float nextTerrainProbe079;
        private bool terrainLaneSafe079;
        private float tractionStatusUntil079;
        private Vector3 escapeOrigin;
        private Vector3 escapeHeading;
        private float escapeRetryAt;
        private float lastSample;
        private float noProgress;
        private float nextTargetScan;
        private float nextLineOfSight;
        private float modeUntil;
        private float modeStarted;
        private float currentThrottle;
        private float motorCommand0935;
        private bool turningLaneBlocked0935;
        private const bool UnifiedMotor09310 = true;
        private float unifiedMotorDesired09310;
        private float unifiedMotorMeasured09310;
        private float unifiedMotorNextLaneProbe09310;
        private bool unifiedMotorLaneClear09310;
        private static bool ai179StartupLogged;
        private float ai179NextSample;
        private bool ai179SampleValid;
        private Vector3 ai179SamplePoint;
        private Vector3 ai179SampleHeading;
        private float ai179SampleError;
        private float ai179NoProgressSeconds;
        private float ai179NextIntervention;
        private Vector3 ai179PreviousDeadlock;
        private int ai179RepeatedDeadlocks;
        private int ai179Replans;
        private bool ai179GlobalPlanPending;
        private float unifiedMotorNextWaitProbe09310;
        private int unifiedMotorWaitReleases09310;
        private float nextForwardFallbackProbe0938;
        private bool forwardFallbackLaneSafe0938;
        private float forwardFallbackTarget0938;
        private float contactStallTime0937;
        private int deadlockEscapes0939;
        private Vector3 lastDeadlockDeparture0939;
        private Vector3 previousDeadlockDeparture0939;
        private Vector3 lastDeadlockOrigin252;
        private Vector3 previousDeadlockOrigin252;
        private int clearLaneStallAttempts0939;
        private Vector3 clearLaneStallOrigin0939;
        private float nextLog;
        private float nextProbe;
        /// <summary>
        /// True while the tank holds still to fire; the test reports this as a valid hold instead
        /// of a stall.
        /// </summary>
        private bool holdingForShot;
        private float nextMotorHoldProbe0931254;
        private float nextFiringLaneCheck0931254;
        private bool cachedFiringLane0931254;
        private int firingLaneTargetId0931254;
        private int recoveryCount;
        private int turnPreference;
        private float pathWaitStarted;
        private float lastNavActionAt;
        private float lastProgressDistance;
        /// <summary>
        /// Index into waypoints of the leg being driven; once it reaches waypoints.Count there is
        /// no pending waypoint and the enemy position is used as the goal.
        /// </summary>
        private int waypointIndex;

        private const int GlobalSide121 = 51;
        /// <summary>
        /// 51 * 51 = 2601 cells in the wider grid.
        /// </summary>
        private const int GlobalCount121 = GlobalSide121 * GlobalSide121;
        private const int GlobalMaxSteps121 = 1200;
        private HeadingSearch228 globalSearch228;
        private static float nextGlobalSearchStart121;
        private int globalBudgetLeft121;
        /// <summary>
        /// Static, so the cursor is shared across all tanks rather than kept per tank.
        /// </summary>
        private static int globalBudgetCursor228;
        private bool globalSearching121;
        private bool globalRouteActive121;
        private float nextGlobalEscalationProbe123;
        private int globalStartIndex121;
        private int globalSearchSteps121;
        private float globalCell121;
        private float globalStartedAt121;
        private float globalRetryAt121;
        private Vector3 globalTarget121;
        private Vector3 globalStartPoint121;
        private Vector3 gridRight242;
        private Vector3 gridForward242;
        private float seedSpacing329;
        private Vector3 failedGridStart242;
        private float failedGridUntil242;
        private Vector3 lastPartialEnd243;
        private float lastPartialUntil243;
        private int bestPartial243;
        private int gridSeedExits243;
        private int gridRejectedGoals243;
        private int seedGroundRejects244;
        private int seedHullRejects244;
        private int seedYawRejects244;
        private int seedMemoryRejects244;
        private float partialScore243;
        /// <summary>
        /// Navigation test state: last sampled position, sample and validation times, accumulated
        /// stall seconds, last moved distance, distance to and change toward the current goal, and
        /// the goal being tracked.
        /// </summary>
        private Vector3 testLastPosition195;
        private float testNextSample195;
        private float testNextRouteValidation195;
        private float testNoProgressSeconds195;
        private float testSampleDistance195;
        private float testGoalDistance195;
        private float testGoalDelta195;
        private float testLastGoalDistance195;
        private Vector3 testPreviousGoal195;
        private int testNoProgressEvents195;
        /// <summary>
        /// False until the first sample seeds the baseline position and goal;
        /// ResetNavigationTest195 clears it so a fresh baseline is taken.
        /// </summary>
        private bool testTracking195;
        private bool routeTurnCommitted0931281;
        private Vector3 routeTurnWaypoint0931281;
        private float routeTurnYawNextProbe0931281;
        private bool routeTurnYawSafe0931281;
        private float turnSpaceNextProbe0931300;
        private Vector3 turnSpaceProbeExit0931300;
        private bool turnStageActive0931300;
        private Vector3 turnStageStart0931300;
        private Vector3 turnStageHeading0931300;
        private float turnStageDistance0931300;
        private float turnStageUntil0931300;
        private int turnSpaceDenials0931300;
        private float turnSpaceCooldownUntil0931300;
        private bool turnSpaceComLogged0931300;
        /// <summary>
        /// Reference to another tank instance of this same component, not to a collider.
        /// </summary>
        private WW2TankStandOffAI trafficBlocker;
        private float nextTrafficPassTry;
        private float trafficPassUntil;
        private int trafficPassFriendId;
        private float trafficNextFallback;
        private float debugNextScan069;
        private Collider[] ownStructuralCandidates190;
        private float nextStructuralRefresh190;
        private float nextPenetrationProbe190;
        private float lastPenetrationDepth190;
        private int penetrationPairs190;
        private Vector3 debugContactPoint069;
        private float debugNextContactLog069;
        private Vector3 recentWallAway077;
        private Vector3 recentWallTankPosition0931288;
        private Vector3 previousRecoverySpot077;
        private int repeatedAtSpot077;
        private float terrainEaseUntil067;
        private Vector3 contactReliefTravel077;
        private bool noYawContactSlide173;
        private Vector3 contactReliefOrigin077;
        private float contactReliefUntil077;
        private float contactReliefSampleAt077;
        private Vector3 contactReliefSample077;
        private int contactReliefAttempts077;
        private Vector3 lastJammedDeparture093;
        private Vector3 previousJammedDeparture093;
        private Vector3 lastJammedOrigin252;
        private Vector3 previousJammedOrigin252;
        private int consecutiveContactFailures093;
        private bool pivotCreepClear0931228;
        private bool nativeMeasured0934;
        private float nativeFront0934;
        private float nativeRear0934;
        private float nativeHalfWidth0934;
        private float nativeRawLength0937;
        private float nativeRawWidth0937;
        private float nextNativeMeasure0934;
        private int nativeLayerMask340;
        private int nonCollidingLayers340;
        private float nextHullRefresh340;
        private bool refreshingHull340;
        private Collider lastHullCollider263;
        private string lastHullContext263;
        private float nextHullBlockerLog150;
        private float stagedRearApproved150;
        private float nextTrafficMakeRoom0934;
        private Vector3 cornerPivotHeadingAt09311;
        private Vector3 failedPivotHeading0931235;
        private Vector3 failedPivotSpot0931235;
        private int cornerBackouts09311;
        private int trafficBackouts09311;
        private int rejectedHullEdges0931255;
        private int rejectedYawTurns0931255;
        private int predictiveRouteProbes09312;
        private float nextWaitRouteProbe09312;
        private float successfulDriveDistance09312;
        private int resetRecoveryEscalations09312;
        private bool contactExtension0931;
        private int escapeExtensions0931;
        private Vector3 debugVisualMin069;
        private Vector3 debugVisualMax069;
        private Vector3 debugNativeMin069;
        private Vector3 debugNativeMax069;
        private float debugAuthoredLength069;
        private float debugAuthoredWidth069;
        private bool debugHasVisual069;
        private bool debugHasNative069;
        private int debugNativeCount069;
        /// <summary>
        /// Static, shared by every tank instance.
        /// </summary>
        private static int debugFocusIndex069;
        private HeadingSearch228 localSearch228;
        private float nextPassPivot329;
        private Vector3 passPivotHeading329;
        private bool passPivotClear329;
        private bool trafficBacking228;
        private WW2TankStandOffAI spaceRequester243;
        private float spaceRequestUntil243;
        private float nextSpaceResponse243;
        private WW2TankStandOffAI pairedTank251;
        private float pairUntil251;
        private bool yielding251;
        private int gunCandidateCount246;
        private int gunCandidateCursor246;
        private Unit nearbyVisibleArmor230;
        private int chassisLayers329;
        private BoxCollider reportedBrush329;
        private BoxCollider footprintQuery329;
        private bool rangeBrake232;
        private float nextRangeParkLog232;
        private float nextTacticsCompatibilityCheck;
        private WW2TankVisual cannonVisual094;
        private float nextMuzzleCheck094;
        private bool muzzleBlocked094;
        private Unit rangeHoldUnit288;
        private float nextRangeRoster288;
        private bool rangeHoldLogged288;
        private bool rangeHoldAvailable289;
        private bool rangeHoldStaticBlocked289;
        private Collider rangeHoldBlocker312;
        /// <summary>
        /// Fraction and probe distance kept as named constants for covered-range checks.
        /// </summary>
        private const float CoveredRangeFraction312 = 0.85f;
        private const float CoveredRangeProbe312 = 2.25f;
        private float nextStuGSceneProbe289;
        private Unit stugSceneUnit289;
        private bool stugSceneBlocked289;
        private float pzMobileUntil290;
        private Vector3 pzMobileOrigin290;
        private Vector3 pivotProbeAt251;
        private Vector3 pivotProbeBearing251;
        private Vector3 pivotProbeFacing251;
        private float pivotProbeUntil251;
        private bool pivotProbeClear251;
        private bool contactRoute242;
        private bool cornerContactBackout299;
        private float nextContactRetry299;
        private Vector3 contactRetryOrigin299;
        private Vector3 cornerExit242;
        private bool cornerExitActive309;
        private bool cornerExitLaneClear309;
        private Vector3 cornerStageFacing309;
        private Vector3 cornerExitFacing309;
        private float cornerExitDeadline309;
        private float cornerExitBestDistance309;
        private float cornerExitProgressAt309;
        private bool cornerReturning310;
        private bool cornerPivotClear310;
        private Vector3 cornerRunOrigin310;
        private float cornerSideClearance310;
        private const float CornerCrawlProbe310 = 2.4f;
        private const float CornerForwardRun310 = 3.6f;
        private float nextCornerProbe242;
        private float nextStageCheck242;
        private float plannerWindowUntil242;
        private float nextWaitRecovery243;
        private float nextNavLog243;
        private bool navigationOwned243;
        private float cornerBestYaw329;
        private float nextCompactProbe244;
        private Vector3 slopeProbeHeading322;
        private float slopeGrade322;
        private float nextWallRoomPlan233;
        private float nextWallProbe233;
        private float nextWallReplan233;
        private Vector3 wallProbeOrigin233;
        private Vector3 wallProbeForward233;
        private Vector3 wallProbeExit233;
        private bool closeWall233;
        private bool wallTurnClear233;
        private bool wallStraightClear233;
        private bool wallPivot233;
        private bool wallYawSampled233;
        private const float TightPassageSpeed233 = 1.65f;
        private const float WallYawMovingSquared233 = 0.2f;
        private MovementHandler nativeStride232;
        private WheelMovementHandler nativeWheels232;
        private bool suspendedStride232;
        private bool suspendedWheels232;
        private static bool strideGateAttempted232;
        private string observedMotorState265;
        private float observationSince265;
        private float nextObservationLog265;
        private Vector3 observationStart265;

        /// <summary>
        /// Flips the test flag for all tanks. Turning it on saves AdvancedNavigationEnabled and
        /// forces it true; turning it off restores the saved value. The save and restore only pair
        /// up because every change goes through this toggle.
        /// </summary>
        public static void ToggleNavigationTest195()
        {
            NavigationTest195 = !NavigationTest195;
            if (NavigationTest195)
            {
                priorAdvancedNavigation195 = AdvancedNavigationEnabled;
                AdvancedNavigationEnabled = true;
            }
            else
            {
                AdvancedNavigationEnabled = priorAdvancedNavigation195;
            }
            // Every live tank drops its old test samples so counts from a previous session don't
            // carry over.
            foreach (WW2TankStandOffAI tank in liveTanks)
                if (tank != null) tank.ResetNavigationTest195();
            // The log line also reports whether the global route planner flag is set, which this
            // toggle does not change.
            Debug.Log("[MelsavelF11-v195] Navigation physical test " + (NavigationTest195
                ? "ENABLED (high-quality hull checks)"
                : "DISABLED (normal v194 path budgets restored)") + "; global planner remains " + (GlobalRouteTest121 ? "ON" : "OFF"));
        }

        /// <summary>
        /// Records the latest motor choice together with its reason and the time it was made, so
        /// diagnostics can show why the tank is driving the way it is.
        /// </summary>
        private void MotorDecision0935(string reason, float command)
        {
            motorReason0935 = reason;
            motorCommand0935 = command;
            lastMotorDecision0935 = Time.time;
        }

        /// <summary>
        /// Clears stall time, goal delta and event count and marks tracking off, so the next
        /// SampleNavigationTest195 call re-seeds its baseline instead of comparing against a stale
        /// position. Route validation is scheduled 0.45 s ahead.
        /// </summary>
        private void ResetNavigationTest195()
        {
            testTracking195 = false;
            testNoProgressSeconds195 = 0f;
            testGoalDelta195 = 0f;
            testNextSample195 = Time.time + 0.35f;
            testNextRouteValidation195 = Time.time + 0.45f;
            testRouteStatus195 = "waiting for route sample";
            testProgressStatus195 = "waiting for movement sample";
            testNoProgressEvents195 = 0;
        }

        /// <summary>
        /// Runs only while the test is on, the tank has an anchor and body, and the battle phase is
        /// Battle. The first call seeds the baseline. After that, it takes one sample every 0.65 s
        /// and then, while actively driving, checks the next route leg on its own 0.65 s schedule.
        /// </summary>
        private void SampleNavigationTest195()
        {
            if (!NavigationTest195 || anchor == null || body == null || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle)
                return;
            float now = Time.time;
            if (!testTracking195)
            {
                testTracking195 = true;
                testLastPosition195 = anchor.position;
                // The goal falls back from the current waypoint to the enemy and then to the
                // tank's own position, which makes the goal distance zero.
                testPreviousGoal195 = waypointIndex < waypoints.Count ? waypoints[waypointIndex]
                    : (enemy != null ? enemy.position : anchor.position);
                testLastGoalDistance195 = FlatDistance(anchor.position, testPreviousGoal195);
                // Seeding returns at once, so no movement is measured on the seeding call.
                testNextSample195 = now + 0.65f;
                return;
            }
            if (now < testNextSample195) return;
            // testNextSample195 - 0.65 is when the previous sample was taken, so dt is the real
            // elapsed time, floored at 0.15 s. Example: previous sample at 10.0 and this frame at
            // 10.7 gives dt = 0.7.
            float dt = Mathf.Max(0.15f, now - (testNextSample195 - 0.65f));
            testNextSample195 = now + 0.65f;
            testSampleDistance195 = FlatDistance(anchor.position, testLastPosition195);
            testLastPosition195 = anchor.position;
            Vector3 wp = waypointIndex < waypoints.Count ? waypoints[waypointIndex]
                : (enemy != null ? enemy.position : anchor.position);
            testGoalDistance195 = FlatDistance(anchor.position, wp);
            // Goals within 1 unit of the last one count as the same goal. Only then is goal
            // progress measured: last distance 8.0 and now 7.5 gives +0.5. A changed goal gives 0,
            // so switching waypoints is not mistaken for progress or regress.
            bool sameGoal = FlatDistance(wp, testPreviousGoal195) < 1f;
            testGoalDelta195 = sameGoal ? testLastGoalDistance195 - testGoalDistance195 : 0f;
            testPreviousGoal195 = wp;
            testLastGoalDistance195 = testGoalDistance195;

            // Deliberate stops don't count as driving: firing hold, recovery, pre-wall backing or
            // turning, turn staging, and modes other than Advance, WaitPath and Turn. They
            // neither build up stall time nor trigger route validation.
            bool activeDrive = hasTarget && enemy != null && !holdingForShot && !recoveryActive
                && !preWallBacking0931239 && !preWallTurning0931238 && !turnStageActive0931300
                && (mode == DriveMode.Advance || mode == DriveMode.WaitPath || mode == DriveMode.Turn);
            // Stall time grows only when driving, moving under 0.25 units per sample, and still
            // more than 2.5 units from the goal. Any other sample resets it to zero, so it
            // measures one continuous stall.
            if (activeDrive && testSampleDistance195 < 0.25f && testGoalDistance195 > 2.5f)
                testNoProgressSeconds195 += dt;
            else testNoProgressSeconds195 = 0f;
            // Status priority: not driving (firing hold, recovery, or no request), then moving
            // with goal delta above 0.06 (closing), moving without closing, and finally no
            // translation with the stall seconds.
            testProgressStatus195 = !activeDrive ? (holdingForShot ? "VALID FIRING HOLD" : recoveryActive ? "RECOVERY ACTIVE" : "NOT REQUESTING DRIVE")
                : testSampleDistance195 >= 0.25f ? (testGoalDelta195 > 0.06f ? "CLOSING ON WAYPOINT" : "MOVING WITHOUT GOAL PROGRESS")
                : "NO TRANSLATION " + testNoProgressSeconds195.ToString("F1") + "s";
            // Route validation runs only while actively driving, so holds and recovery never
            // produce hull verdicts.
            if (!activeDrive || now < testNextRouteValidation195) return;
            testNextRouteValidation195 = now + 0.65f;
            // With no pending waypoint, the report shows the global planner status instead.
            if (waypointIndex >= waypoints.Count)
            {
                testRouteStatus195 = "no waypoint; " + globalStatus121;
                return;
            }
            Vector3 next = waypoints[waypointIndex];
            Vector3 toNext = Horizontal(next - anchor.position);
            // The next waypoint is effectively under the tank (flat offset length below 0.01), so
            // there is no direction to check.
            if (toNext.sqrMagnitude < 0.01f) return;
            // A leg is hull-clear only when both the corridor test and the hull link test pass;
            // the corridor test goes first and short-circuits the second.
            bool hull = CorridorClear(anchor.position, next, false) && HullLinkClear(anchor.position, next);
            // The yaw sweep with a 0.65 margin runs only after 1.2 s of stall; before that, a
            // hull-clear leg is assumed turnable, which keeps the sweep out of normal driving.
            bool turn = hull && (testNoProgressSeconds195 < 1.2f
                || PlannedYawSweepWithMargin0931282(anchor.position, Horizontal(anchor.forward), toNext, 0.65f));
            testRouteStatus195 = !hull ? "HULL/EDGE BLOCKED: " + lastHullBlocker150
                : !turn ? "HULL CANNOT TURN TO NEXT WAYPOINT" : "VERIFIED NEXT LEG";
        }

        /// <summary>
        /// Picks the tank chosen by SelectedColliderTank069, or else the first live tank with an
        /// anchor. It shows a placeholder box when none exists. Otherwise it draws a multi-line
        /// report and traces the upcoming route.
        /// </summary>
        public static void DrawNavigationTest195()
        {
            if (!NavigationTest195) return;
            WW2TankStandOffAI t = SelectedColliderTank069();
            if (t == null) foreach (WW2TankStandOffAI candidate in liveTanks)
                if (candidate != null && candidate.anchor != null) { t = candidate; break; }
            if (t == null)
            {
                GUI.Box(new Rect(12f, 12f, 570f, 56f), "F11 PHYSICAL NAV TEST v195 ON — no active tank yet");
                return;
            }
            // Uses the same goal fallback as the sampler: waypoint, then enemy, then the tank's
            // own position.
            Vector3 dest = t.waypointIndex < t.waypoints.Count ? t.waypoints[t.waypointIndex]
                : (t.enemy != null ? t.enemy.position : t.anchor.position);
            string report = "F11 PHYSICAL NAV TEST v195 ON  |  F10 selects tank  |  F11 OFF = normal\n"
                + t.Kind.ToString() + " | " + t.mode.ToString() + " | target "
                + (t.groundTargetUnit != null ? t.groundTargetUnit.name : "none") + " | global " + t.globalStatus121
                + "\nDestination/next waypoint " + dest.ToString("F1") + " | WP "
                + (t.waypointIndex < t.waypoints.Count ? (t.waypointIndex + 1).ToString() + "/" + t.waypoints.Count.ToString() : "none")
                + " | distance " + t.testGoalDistance195.ToString("F1")
                + "\nProgress " + t.testProgressStatus195 + " | moved " + t.testSampleDistance195.ToString("F2")
                + "u / sample | toward WP " + t.testGoalDelta195.ToString("+0.00;-0.00;0.00")
                + "u | speed " + (t.body != null ? new Vector2(t.body.velocity.x, t.body.velocity.z).magnitude.ToString("F1") : "-")
                + "\nHull " + t.testRouteStatus195 + " | native half-width " + t.EffectiveHalfWidth.ToString("F2")
                + " | yaw rejects " + t.rejectedYawTurns0931255.ToString()
                + "\nObstacle " + t.lastHullBlocker150
                + " | recovery " + (t.recoveryActive ? "ACTIVE" : "idle") + " / " + t.verifiedDeadlockExitStatus192
                + "\nWatchdog replans " + t.ai179Replans.ToString() + " | no-progress " + t.testNoProgressEvents195.ToString()
                + " | last action " + t.lastNavAction
                + "\nWhy " + t.lastRejectedReason0931235;
            string route = "";
            // The text lists at most the next four waypoints, numbered from 1.
            for (int i = t.waypointIndex; i < t.waypoints.Count && i < t.waypointIndex + 4; i++)
                route += "  #" + (i + 1).ToString() + " " + t.waypoints[i].ToString("F0");
            report += "\nPlanned route:" + (route.Length > 0 ? route : " none");
            // The box width is capped at 850 pixels or the screen width minus a 10-pixel margin on
            // each side.
            GUI.Box(new Rect(10f, 52f, Mathf.Min(850f, Screen.width - 20f), 202f), report);
            // Route lines start at the tank and chain through up to 14 waypoints, lifted 2.4 units
            // so they clear the ground. Each line lasts 0.15 s, so they must be redrawn every GUI
            // pass to stay visible.
            Vector3 last = t.anchor.position + Vector3.up * 2.4f;
            for (int i = t.waypointIndex; i < t.waypoints.Count && i < t.waypointIndex + 14; i++)
            {
                Vector3 p = t.waypoints[i] + Vector3.up * 2.4f;
                Debug.DrawLine(last, p, Color.cyan, 0.15f);
                last = p;
            }
        }
        /// <summary>
        /// Returns a 1.35 multiplier instead of 1 while an ease window is open, after two or more
        /// repeats at one spot, or when the hull's up vector has y below 0.94 (tilted about 20
        /// degrees or more).
        /// </summary>
        private float TerrainEase067
        {
            get
            {
                bool terrainSensitive = Time.time < terrainEaseUntil067 || repeatedAtSpot077 >= 2
                    || (anchor != null && anchor.up.y < 0.94f);
                return terrainSensitive ? 1.35f : 1f;
            }
        }
        /// <summary>
        /// Builds a text description of the last collider that failed a hull check. A negative
        /// timestamp means nothing has been rejected yet. The text covers ownership (self, another
        /// tank, or unidentified, via the parent component), rigidbody, layer, trigger flag, size,
        /// age, the current hull extents, and whether the collider's layer bit is in the
        /// non-colliding mask.
        /// </summary>
        private string lastHullBlocker150
        {
            get
            {
                if (lastHullBlockerAt150 < 0f) return "no rejected collider yet";
                Collider c = lastHullCollider263;
                string age = (Time.time - lastHullBlockerAt150).ToString("F1") + "s";
                if (c == null) return "previous collider destroyed; age=" + age;
                // Local variable that shadows the body field; it refers to the blocker's
                // rigidbody, not this tank's.
                Rigidbody body = c.attachedRigidbody;
                WW2TankStandOffAI owner = c.GetComponentInParent<WW2TankStandOffAI>();
                string ownership = owner == null ? "unidentified"
                    : owner == this ? "self" : "other game unit #" + owner.GetInstanceID().ToString();
                return lastHullContext263 + ": " + c.name + " [" + c.GetType().Name + "]" + (body != null ? " RB=" + body.name : " static")
                    + "; owner=" + ownership + "; colliderId=" + c.GetInstanceID().ToString()
                    + "; layer=" + c.gameObject.layer.ToString()
                    + " trigger=" + c.isTrigger.ToString() + " size=" + c.bounds.size.ToString("F1") + "; age=" + age
                    + "; hull F/R/W2=" + HullFront68.ToString("F2") + "/" + HullRear68.ToString("F2") + "/"
                    + EffectiveHalfWidth.ToString("F2")
                    + "; noncollidingLayer=" + ((nonCollidingLayers340 & (1 << c.gameObject.layer)) != 0).ToString();
            }
        }
        /// <summary>
        /// Uses an authored half-width per tank kind, with 1.5 as the default. Once a native
        /// measurement exists, the larger of the two wins, so the value is never narrower than
        /// authored. Example: a TigerI measured at 2.1 gives 2.1, and measured at 1.6 gives 1.9.
        /// </summary>
        float EffectiveHalfWidth
        {
            get
            {
                float authored = Kind == WW2TankKind.TigerII ? 2.02f : Kind == WW2TankKind.TigerI ? 1.9f
                    : Kind == WW2TankKind.KV1 ? 1.78f : Kind == WW2TankKind.KV2 ? 1.95f : TankHalfWidth;
                if (!nativeMeasured0934) return authored;
                return Mathf.Max(authored, nativeHalfWidth0934);
            }
        }

        /// <summary>
        /// Drops the vertical component and returns either a unit vector on the XZ plane or zero
        /// when the flat length is under 0.01. Callers never receive a near-zero vector normalized
        /// into noise.
        /// </summary>
        private static Vector3 Horizontal(Vector3 value)
        {
            value.y = 0f;
            return value.sqrMagnitude < 0.0001f ? Vector3.zero : value.normalized;
        }

        /// <summary>
        /// Distance on the XZ plane only, so height differences from slopes or hull height don't
        /// count toward progress or goal distance.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }
}
