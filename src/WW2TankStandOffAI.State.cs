/*
 * Declares the per-tank state of the stand-off AI: timers, diagnostic status strings, memory of
 * failed approaches, route and grid buffers, and a priority queue for a search over grid cells and
 * headings. Many timestamps start at -100 or -1, so that comparisons against Time.time, which
 * starts near zero, treat them as long past or unset. Buffers for physics queries and grids are
 * allocated once per tank and reused. Static fields and flags are shared by every tank instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Parallel arrays with 12 slots: a candidate and its distance share an index.
        /// </summary>
        private readonly Unit[] targetCandidates0931218 = new Unit[12];
        private readonly float[] targetDistances0931218 = new float[12];
        private readonly MelsavelSelectionLatch325 navigationSelection325 = new MelsavelSelectionLatch325();
        private float targetSelectedAt0931218 = -100f;
        private string targetStatus0931218 = "scanning";
        /// <summary>
        /// Driving behaviours the tank can be in.
        /// </summary>
        private enum DriveMode { Advance, Hold, WaitPath, Yield, Reverse, Turn, ContactRelief }
        private string stugFireStatus = "NO TARGET";
        private string stugAmmoStatus = "NONE";
        private string stugBlockerNote0931211 = "";
        private bool stugMoveClear = true;
        private float tacticalRejectedAt0931217 = -100f;
        private string tacticalStatus0931217 = "awaiting engagement";
        /// <summary>
        /// Remembers a spot and heading where an approach failed, with an expiry time, a strike
        /// count, and separate time windows and origin/heading values for hard and physical blocks.
        /// </summary>
        private struct FailedApproach
        {
            public float hardUntil251;
            public Vector3 Position;
            public Vector3 Heading;
            public float ExpiresAt;
            public int Strikes;
            public bool PredictedCorner0931219;
            public float physicalUntil242;
            public Vector3 physicalOrigin242;
            public Vector3 physicalHeading242;
        }
        /// <summary>
        /// Four depths in increasing order, from 9 to 34 units.
        /// </summary>
        private static readonly float[] BuildingSkirtDepths120 = { 9f, 16f, 25f, 34f };
        private float blockedReturnUntil0931227 = -100f;
        private string blockedReturnStatus0931227 = "clear";
        private string preWallStatus0931238 = "monitoring";
        private float jammedBackoutUntil0931241 = -100f;
        private float watchedCornerAt0931219 = -100f;
        private string cornerLookaheadStatus0931219 = "monitoring";
        /// <summary>
        /// 12 is only the starting capacity, not a limit.
        /// </summary>
        private readonly List<FailedApproach> failedApproaches = new List<FailedApproach>(12);
        private float nextVerifiedContactBackout167 = -100f;
        private float nextSoloWaitPathProbe170 = -100f;
        private string soloWaitPathStatus170 = "not needed";
        private float nextVerifiedDeadlockExit192 = -100f;
        private float lastVerifiedDeadlockExitStarted192 = -100f;
        private string verifiedDeadlockExitStatus192 = "not attempted";
        /// <summary>
        /// The blocked offsets and depths have four entries each; the open offsets and depths have
        /// three each.
        /// </summary>
        private static readonly float[] TacticalBlockedOffsets0931217 = { 5f, 12f, 22f, 32f };
        private static readonly float[] TacticalOpenOffsets0931217 = { 10f, 16f, 23f };
        private static readonly float[] TacticalBlockedDepths0931217 = { 0f, 4f, 9f, 18f };
        private static readonly float[] TacticalOpenDepths0931217 = { 14f, 25f, 33f };
        private float noProgressSince332 = -1f, turnWatchSince369 = -1f;
        private float slowTerrainSince079 = -1f;
        private string tractionStatus079 = "idle", motorReason0935 = "not sampled", stugMotorReason0935 = "not sampled";
        private float lastMotorDecision0935 = -100f;
        /// <summary>
        /// Reusable 24-slot result buffer for overlap queries.
        /// </summary>
        private readonly Collider[] bumperHits = new Collider[24];
        private float failedTime = -100f, lastPlanTime = -10f;
        private float lastThrottleSample = -1f;
        private string unifiedMotorState09310 = "initializing";
        private string unifiedMotorLaneReason0931273 = "not sampled";
        private float ai179PreviousDeadlockAt = -100f;
        private string ai179Status = "monitoring";
        private string forwardFallbackStatus0938 = "awaiting clear-ground sample";
        private string jamStatus0937 = "no recent physical jam";
        private float lastRecoveryBlockedAt0937 = -100f;
        private string deadlockState0939 = "idle";
        private float lastDeadlockReleaseAt0939 = -100f;
        private float lastDeadlockDepartureAt0939 = -100f;
        private float previousDeadlockDepartureAt0939 = -100f;
        private float clearLaneStallAt0939 = -100f;
        private float lastGoalDistance = -1f;
        private int lastGoalWaypointIndex = -1;
        private bool obstructedTarget = true;
        private string lastNavAction = "Starting";
        private string lastRecoveryReason = "None";
        private int lastProgressWaypoint = -1;
        private readonly List<Vector3> waypoints = new List<Vector3>();
        /// <summary>
        /// Global grid of 51 by 51, 2601 cells; a byte per cell and a world point per cell share
        /// the same index.
        /// </summary>
        private readonly byte[] globalPass121 = new byte[51 * 51];
        private readonly Vector3[] globalPoint121 = new Vector3[51 * 51];
        /// <summary>
        /// Reusable list with a starting capacity of 96.
        /// </summary>
        private readonly List<Vector3> globalReverse121 = new List<Vector3>(96);
        private string globalStatus121 = "idle";
        private string testRouteStatus195 = "not sampled";
        private string testProgressStatus195 = "not sampled";
        private int routeTurnWaypointIndex0931281 = -1;
        private float routeTurnAlignedSince0931281 = -1f;
        private bool turnSpaceSafe0931300 = true;
        private float turnSpaceDenialAt0931300 = -100f;
        private string turnSpaceStatus0931300 = "";
        private float turnSpaceLogAt0931300 = -100f;

        private float trafficYieldSince = -1f;
        private string trafficStatus = "clear";

        private readonly List<Collider> debugSolidColliders069 = new List<Collider>(24);
        private float debugContactTime069 = -100f;
        private readonly Collider[] penetrationCandidates190 = new Collider[64];
        private readonly Collider[] staticWallCandidates190 = new Collider[64];
        private float lastPenetrationAt190 = -100f;
        private float lastPenetrationLog190 = -100f;
        private string penetrationStatus190 = "not sampled";
        private string penetrationCollider190 = "none";
        private string debugContactOur069 = "none";
        private string debugContactOther069 = "none";
        private string debugPreviousContactKey069 = "";
        private float recentWallTime077 = -100f;
        private string stagedBackoutStatus0931288 = "not attempted";
        private float nextClearLaneReplan0931256 = -100f;
        private string recentWallName077 = "none";
        private float previousRecoveryAt077 = -100f;
        private float nextNoYawContactSlide173 = -100f;
        private float nextNoYawContactProbe173 = -100f;
        private string contactReliefStatus077 = "inactive";
        private float lastJammedDepartureAt093 = -100f;
        private float previousJammedDepartureAt093 = -100f;
        private float contactRetryReadyAt0931228 = -100f;
        private float nextPivotCreepProbe0931228 = -100f;
        private float lastHullBlockerAt150 = -100f;
        private string rearStageState150 = "idle";
        private string cornerTrafficStatus09311 = "idle";
        private float cornerPivotProbeAt09311 = -100f;
        private float cornerNextRetryAt09311 = -100f;
        private float failedPivotAt0931235 = -100f;
        private string lastRejectedAction0931235 = "none";
        private string lastRejectedReason0931235 = "none";
        private float lastRejectedAt0931235 = -100f;
        private float recoveryBeganAt0931235 = -100f;
        private string predictiveRouteStatus09312 = "awaiting route";
        private float escapeLegLength093 = 6f;
        /// <summary>
        /// Reusable 128-entry raycast result buffers, one for general rays and one for ground
        /// probes.
        /// </summary>
        private readonly RaycastHit[] rayHits = new RaycastHit[128];
        private readonly RaycastHit[] groundHits = new RaycastHit[128];

        /// <summary>
        /// Static, so the frame marker is shared across all tanks; -1 means no frame has been
        /// recorded yet.
        /// </summary>
        private static int globalBudgetFrame121 = -1;

        /// <summary>
        /// Public static switches that affect every tank at once.
        /// </summary>
        public static bool AdvancedNavigationEnabled = true;
        public static bool PanzerIIMobileArcade290 = true;
        public static bool GlobalRouteTest121 = true;

        private static readonly float[] turnSpaceForwardStages125 = { 3f, 4.5f, 6f, 8f };
        /// <summary>
        /// Offsets for eight neighbours, read as pairs by index: 0–3 are +x, -x, +y, -y and 4–7 are
        /// the diagonals, so index 4 is (1,1). These match the 8 slots per cell in localEdge228.
        /// </summary>
        private static readonly int[] DeltaX = { 1, -1, 0,  0, 1,  1, -1, -1 };
        private static readonly int[] DeltaY = { 0,  0, 1, -1, 1, -1,  1, -1 };
        private static readonly float[] trafficRoomLengths331 = { 3.5f, 2.2f, 1.2f, 0.85f };
        /// <summary>
        /// Static cache keyed by int and shared by all tanks, so entries persist for as long as the
        /// type is loaded.
        /// </summary>
        private static readonly Dictionary<int, bool> pushableCache067 = new Dictionary<int, bool>();
        private static readonly float[] cornerBackoutLengths299 = { 2.2f, 3.6f, 5f, 6.6f };
        private static int cornerProbeFrame242 = -1;
        /// <summary>
        /// Angles come in mirrored pairs, left and right, with the pairs in a fixed order.
        /// </summary>
        private static readonly float[] cornerAngles242 = { 50f, -50f, 90f, -90f, 25f, -25f, 120f, -120f };
        private static readonly float[] stageScales242 = { 0.65f, 1.1f };
        private static readonly float[] compactTurnAngles244 = { 32f, -32f, 52f, -52f };
        private static int compactProbeFrame244 = -1;
        /// <summary>
        /// Static set shared by every tank.
        /// </summary>
        private static readonly HashSet<MovementHandler> MelsavelDrivenStrides232 = new HashSet<MovementHandler>();

        private readonly Collider[] clearanceHits = new Collider[128];
        /// <summary>
        /// Local grid of 23 by 23, 529 nodes. localEdge228 holds 8 bytes per node, one for each
        /// direction; the node arrays below are indexed by node.
        /// </summary>
        private readonly byte[] localEdge228 = new byte[23 * 23 * 8];
        private readonly bool[] nodeChecked = new bool[23 * 23];
        private readonly bool[] nodeSafe = new bool[23 * 23];
        private readonly float[] nodeGroundHeight = new float[23 * 23];
        private readonly Vector3[] nodeWorld = new Vector3[23 * 23];
        private float muzzleClearSince094 = -1f;
        private float rangeHoldSceneBlockedSince289 = -1f;
        /// <summary>
        /// NegativeInfinity makes any elapsed-time check against this value succeed until it is
        /// first set.
        /// </summary>
        private float rangeHoldLastOpen312 = float.NegativeInfinity;
        private float pzParkSince290 = -1f;
        private float slopeProbeTime322 = float.NegativeInfinity;
        /// <summary>
        /// Binary min-heap over states keyed by cell and heading, ordered by Priority, with Cost
        /// and Parent kept per state so a path can be rebuilt. Entries track their own heap slot,
        /// which lets Offer lower a queued state in place.
        /// </summary>
        private sealed class HeadingSearch228
        {
            private struct Entry
            {
                public float Cost;
                public float Priority;
                public int Parent;
                public int HeapSlot;
                /// <summary>
                /// 0 means not yet seen, 1 means waiting in the heap, 2 means popped and final.
                /// </summary>
                public byte Status;
            }
            private readonly Entry[] entries;
            private readonly int[] heap;
            /// <summary>
            /// Direction must be 0–7. For example, cell 10 with direction 3 gives key 83, and
            /// CellOf(83) gives back 10.
            /// </summary>
            internal static int Key(int cell, int direction) { return cell * 8 + direction; }
            internal static int CellOf(int key) { return key / 8; }
            internal int Count { get; private set; }
            /// <summary>
            /// One entry per cell and direction; the heap can hold every key at once.
            /// </summary>
            internal HeadingSearch228(int cells) {
                entries = new Entry[cells * 8];
                heap = new int[entries.Length];
            }
            /// <summary>
            /// Clears every entry and resets the heap, then queues the start key with parent -1 and
            /// zero cost and priority.
            /// </summary>
            internal void Begin(int start) {
                Array.Clear(entries, 0, entries.Length);
                Count = 0;
                Offer(start, -1, 0f, 0f);
            }
            internal int Parent(int key) { return entries[key].Parent; }
            internal float Cost(int key) { return entries[key].Cost; }
            /// <summary>
            /// True for an unseen state, or for a queued state reached more cheaply; a popped state
            /// never improves.
            /// </summary>
            internal bool Improves(int key, float cost) {
                return entries[key].Status == 0 || (entries[key].Status == 1 && cost < entries[key].Cost);
            }

            private void Place(int slot, int key) { heap[slot] = key; entries[key].HeapSlot = slot; }
            internal void Offer(int key, int parent, float cost, float priority) {
                // A state already in the heap keeps its slot and is updated in place; a new state
                // is appended at the end.
                int slot = entries[key].Status == 1 ? entries[key].HeapSlot : Count++;
                entries[key].Status = 1; entries[key].Cost = cost; entries[key].Priority = priority; entries[key].Parent = parent;
                // Sifts only upward, moving parents down until the new priority is not smaller.
                // Ties stop the sift, so the earlier entry stays on top.
                while (slot > 0) {
                    int up = (slot - 1) / 2;
                    if (entries[heap[up]].Priority <= priority) break;
                    Place(slot, heap[up]);
                    slot = up;
                }
                Place(slot, key);
            }
            /// <summary>
            /// Needs Count &gt; 0. It returns the lowest-priority key and marks it final, then
            /// sifts the last key down from the root.
            /// </summary>
            internal int Pop() {
                int result = heap[0];
                entries[result].Status = 2;
                int lastKey = heap[--Count];
                // When that was the only element, there is nothing left to reorder.
                if (Count == 0) return result;
                int slot = 0;
                while (2 * slot + 1 < Count) {
                    int child = 2 * slot + 1;
                    // Picks the smaller of the two children so the heap order holds after the
                    // move.
                    if (child + 1 < Count && entries[heap[child + 1]].Priority < entries[heap[child]].Priority) child++;
                    if (entries[lastKey].Priority <= entries[heap[child]].Priority) break;
                    Place(slot, heap[child]);
                    slot = child;
                }
                Place(slot, lastKey);
                return result;
            }
        }

        /// <summary>
        /// Static list shared by every tank instance.
        /// </summary>
        private static readonly System.Collections.Generic.List<WW2TankStandOffAI> liveTanks = new System.Collections.Generic.List<WW2TankStandOffAI>();
    }
}
