/*
 * Keeps a morale meter for each eligible infantry soldier and, under sustained pressure, takes
 * over its walking to withdraw over checked ground, regroup near friends and rejoin combat.
 * Refresh206 rebuilds an 18-unit grid of infantry and tanks every 1.05 s and logs hits, deaths and
 * blasts as numbered events. Observe206 ticks each soldier, reads the grid and new events, updates
 * morale through UpdateResolve227 and steps it through Confident, Pressured, Retreating and
 * Regrouping. Harmony hooks on native movement, rotation, speed, look and attack code ask
 * OwnsStride first, so only owned soldiers get route headings, throttles and gated fire. All state
 * is static, keyed by instance ID, and cleared by ClearBattle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Serialization;
using Sirenix.Serialization;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Stitcher;
using BepInEx;
using BepInEx.Bootstrap;

namespace VallaTec
{
    // 0.6.327: infantry morale and infantry withdrawal are separate roomates. The
    // squad AI keeps Lots-at-Stake command ownership, while this controller owns
    // only very-low-health/fleeing soldiers.
    internal static partial class MelsavelInfantryMorale206
    {
        /// <summary>
        /// Turns on per-event logging and the watched-soldier traces; retreat and regroup
        /// transitions and retreat decisions still reach the log through the rate-limited Log206
        /// when it is off.
        /// </summary>
        internal static bool Diagnostics = false;
        /// <summary>
        /// Read by Install before any hook is applied and by ObserveBlast on every call; clearing
        /// it after Install leaves the installed hooks in place.
        /// </summary>
        internal static bool Enabled = true;

        /// <summary>
        /// Single Harmony instance created in Install; InstallReturnFire and ConnectUnified patch
        /// through it, so both depend on Install having created it first (ConnectUnified is only
        /// reached from Refresh206 once hooksActive is set).
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// One state singled out for detailed route, progress and meter logs while Diagnostics is
        /// on; ChangeMode picks a new one when the current one is gone or no longer withdrawing.
        /// </summary>
        private static State watched;
        /// <summary>
        /// seenCycle counts Refresh206 passes and stamps Observation.Seen; eventSequence numbers
        /// events so each State reads only newer ones through LastEvent; activeRetreats must be
        /// non-zero for any soldier to count as owned; logCount feeds Log206's limit; routeFrame
        /// and plansThisFrame cap PlanRetreat206 at three plans per rendered frame across all
        /// soldiers.
        /// </summary>
        private static int seenCycle, eventSequence, activeRetreats, logCount, routeFrame, plansThisFrame;
        /// <summary>
        /// nextGrid is the earliest time Refresh206 may rebuild, 1.05 s after its last run;
        /// nextLogReset starts a new one-second logging window.
        /// </summary>
        private static float nextGrid, nextLogReset;

        /// <summary>
        /// Per-soldier record kept across ticks: meter, phase, route legs, progress-window
        /// counters, return-fire pause and the suspended companion walker. It is created on the
        /// first Observe206 call and removed by Refresh206 once the unit dies or stops passing
        /// Eligible.
        /// </summary>
        private sealed class State
        {
            internal Unit Soldier;
            /// <summary>
            /// Clamped to 0..100 by UpdateResolve227; starts at 78 plus up to 20 from Determination
            /// and is refilled to 100 once after 20 s of continuous Retreating.
            /// </summary>
            internal float Morale;
            /// <summary>
            /// Fixed value in [0,1) derived from the instance ID. It staggers tick times, lowers
            /// the retreat threshold, lengthens the dwell, damps casualty shock and delays return
            /// fire, so soldiers of one squad do not all break on the same tick.
            /// </summary>
            internal float Determination;
            /// <summary>
            /// Observe206 ignores calls before this time; each tick moves it 1.1 to 1.42 s ahead.
            /// </summary>
            internal float NextTick;
            internal float PreviousDisplayedMorale270;
            internal float ArcadeRetreatElapsed273;
            internal bool ArcadeRefillUsed273;
            /// <summary>
            /// Earliest time a Retreating soldier may leave that phase (4.8 s after entry) or a
            /// Regrouping one may resume combat or be pushed back into withdrawal without a close
            /// enemy (4.5 s after entry).
            /// </summary>
            internal int SampleNumber270;
            internal float HoldUntil;
            /// <summary>
            /// AccumulateRetreat227 reports no retreat until Time.time passes this; it is pushed
            /// forward on entering Regrouping or Confident and on every release back to Pressured.
            /// </summary>
            internal float ResumeCooldown;
            internal bool HasRallied341;
            /// <summary>
            /// Seconds of continuous underFire since first rallying, counted outside Retreating and
            /// reset to zero on any tick without it. Below 3.5 s, and with no unmistakable contact,
            /// danger and stress are forced to zero.
            /// </summary>
            internal float RallyPressure341;
            /// <summary>
            /// Earliest time PlanRetreat206 may plan. Zero means plan now; PositiveInfinity after
            /// reaching a rally goal stops planning in Regrouping, and the rally-leg branch in
            /// Observe206 only runs while it is exactly zero.
            /// </summary>
            internal float NextRoute;
            internal float NextProgress;
            /// <summary>
            /// Flat distance to the current leg end at the start of the progress window;
            /// MonitorProgress206 subtracts the new distance from it to get closing.
            /// </summary>
            internal float LastProgressDistance;
            /// <summary>
            /// Route origin; a start-to-goal distance under 3.1 makes MonitorProgress206 use the
            /// tighter 0.30 arrival radius.
            /// </summary>
            internal Vector3 StartPoint;
            internal Vector3 Goal;
            internal Vector3 Waypoint;
            internal Vector3 LastPosition;
            /// <summary>
            /// True when the route has two legs: the soldier walks to Waypoint first, and
            /// MonitorProgress206 clears this within 0.55 of it so Goal becomes the target.
            /// </summary>
            internal bool HasWaypoint;
            internal bool HasGoal;
            /// <summary>
            /// NearCover result, refreshed every 3 + Determination seconds; it cuts stress and new
            /// casualty shock by 20 percent and lowers the retreat threshold by 4.5.
            /// </summary>
            internal bool Fortified;
            /// <summary>
            /// Flat distance to the chosen danger point, with 1000 standing for none found. Copied
            /// into RetreatStartRange and used to size RetreatSafeRange219 when a retreat begins.
            /// </summary>
            internal float NearestEnemy;
            /// <summary>
            /// Seconds during which AccumulateRetreat227 saw retreat conditions, capped at 12 and
            /// draining at twice real time while they are absent.
            /// </summary>
            internal float PressureDuration210;
            internal float NextPressureLog210;
            /// <summary>
            /// Trauma from nearby friendly deaths, capped at 40 and draining 2.4 per second;
            /// subtracted directly from resolve.
            /// </summary>
            internal float CasualtyShock;
            /// <summary>
            /// Friendly strength that decays with a 3 s time constant instead of dropping straight
            /// to the current census.
            /// </summary>
            internal float RememberedSupport;
            internal float LastHealthFraction;
            /// <summary>
            /// Fraction of max health lost recently, decaying with a 5 s time constant and clamped
            /// to 0..1.
            /// </summary>
            internal float RecentWound;
            /// <summary>
            /// Decaying blast count, capped at 4 with a 4 s time constant; above 1.65 the soldier
            /// counts as suppressed.
            /// </summary>
            internal float BlastExposure;
            /// <summary>
            /// Highest event sequence already consumed; Observe206 walks the event list backwards
            /// and stops at this value.
            /// </summary>
            internal int LastEvent;
            /// <summary>
            /// Failed plans plus stalled or invalidated legs; two or more with no goal hand the
            /// soldier to BeginRecovery363. Cleared by a good progress window, on retreat entry and
            /// by EndRecovery363.
            /// </summary>
            internal int RouteFailures;
            /// <summary>
            /// Incremented by AdjustStride for each native movement request on an owned soldier;
            /// MonitorProgress206 compares it with LastWalkRequests209 to see whether any stride
            /// was asked for during the window.
            /// </summary>
            internal int NativeWalkRequests;
            internal float NextProgressLog209;
            internal int LastWalkRequests209;
            internal float PreviousTick;
            internal float LastClosing;
            internal float LastMoved;
            internal float RetreatStartRange;
            /// <summary>
            /// Ring buffer of three recently stalled bearings, allocated on the first stall;
            /// SafeLeg refuses a leg that starts within 2 units of an entry's origin in a similar
            /// direction until that entry's Until time.
            /// </summary>
            internal FailedLeg[] FailedLegs;
            internal int NextFailedLeg;
            internal string PressureReason;
            internal string TransitionReason;
            internal string RouteStatus;
            internal string LastRouteVeto;
            /// <summary>
            /// Instance ID of the collider that vetoed the last leg, or 0 when the veto came from
            /// spacing, footing or memory.
            /// </summary>
            internal int BlockerId;
            internal int LastMotorSamples;
            internal int RejectedAssists;
            /// <summary>
            /// Time of the last phase change; Pressured needs 6.5 s since it before returning to
            /// Confident.
            /// </summary>
            internal float PhaseSince216;
            /// <summary>
            /// Start of the current calm streak while Pressured; 0 means not calm.
            /// </summary>
            internal float CalmSince216;
            internal string BlockerName216;
            internal float NextCoverCheck;
            /// <summary>
            /// Window during which AdjustStride stops and lets the companion walker's crowd escape
            /// act; EscapeAgainAt keeps at least 2 s between such windows.
            /// </summary>
            internal float EscapeUntil;
            internal float EscapeAgainAt;
            /// <summary>
            /// Position at retreat start; Regrouping needs 12 units from it when a leg completes,
            /// or 8 units (or five extra seconds) once danger clears.
            /// </summary>
            internal Vector3 RetreatAnchor219;
            /// <summary>
            /// Distance to the nearest enemy the soldier must have reached before a completed leg
            /// can turn Retreating into Regrouping.
            /// </summary>
            internal float RetreatSafeRange219;
            /// <summary>
            /// End of the current return-fire pause; while it runs and the target is unchanged,
            /// movement stops and the body faces the target.
            /// </summary>
            internal float ReturnFireUntil;
            internal float NextReturnFire;
            internal Rigidbody ReturnFireTarget;
            internal RangeWeapon RetreatWeapon;
            internal WeaponHandler RetreatHandler;
            internal Transform RetreatMuzzle;
            internal float NextFireRequest;
            /// <summary>
            /// Set once a projectile from RetreatWeapon toward the paused target is observed; it
            /// stops further fire requests and shortens the pause.
            /// </summary>
            internal bool FiredDuringPause;
            internal int PoorProgressWindows219;
            internal int RedirectedLooks220;
            internal int RotationSamples;
            internal float NextFacingCommand220;
            internal float FacingDot;
            internal float ForwardSpeed;
            internal float SideSpeed;
            /// <summary>
            /// Companion walker component disabled while this controller owns the soldier;
            /// UnifiedWasEnabled219 records whether it must be re-enabled afterwards.
            /// </summary>
            internal MonoBehaviour UnifiedWalker219;
            internal bool UnifiedWasEnabled219;
            /// <summary>
            /// While true, OwnsStride returns false so native navigation moves the soldier;
            /// RecoveryUntil363 ends the window and RecoveryOrigin363 records where it began.
            /// </summary>
            internal bool Recovery363;
            internal float RecoveryUntil363;
            internal Vector3 RecoveryOrigin363;
            internal Phase Mode;
        }
        /// <summary>
        /// Per-unit snapshot refreshed by Refresh206 and read by every state for strength counts.
        /// Alive flips to false only in EmitCasualty227, so each death yields one loss event; Seen
        /// is the last refresh pass that included the unit.
        /// </summary>
        private sealed class Observation { internal Unit Soldier; internal int Team; internal int Seen; internal bool Alive; internal bool Withdrawing; internal float Health; internal float HealthWeight; internal float BaseStrength; internal UnitBlueprint StrengthBlueprint; internal Vector3 Position; }
        /// <summary>
        /// A death (Loss), a health drop (no Loss, no BlastRadius) or a blast (BlastRadius above 0,
        /// Team left at 0). Sequences rise in list order, which lets readers stop at the first old
        /// one.
        /// </summary>
        private struct BattlefieldEvent { internal int Sequence; internal int Team; internal Vector3 Position; internal bool Loss; internal float BlastRadius; internal float RecordedAt; }
        /// <summary>
        /// Origin, flattened unit bearing and expiry time of a leg that stalled.
        /// </summary>
        private struct FailedLeg { internal Vector3 Origin; internal Vector3 Bearing; internal float Until; }
        private enum Phase { Confident, Pressured, Retreating, Regrouping }
        /// <summary>
        /// AssessFightingLine's summary within 56 flat units. The soldier counts itself as one
        /// standing friend, and strengths are distance-weighted BaseStrength times HealthWeight.
        /// </summary>
        private struct FightingLine
        {
            internal int WithdrawingFriendsClose, StandingFriends, StandingEnemies, EnemiesAimingHere;
            internal float FriendlyStrength, EnemyStrength;
            internal float NearestEnemyDistance;
            internal Vector3 NearestEnemyPosition;
        }
        /// <summary>
        /// Per-frame cache entry for IsDetachedInfantryTargetSphere217; keeping the collider lets a
        /// reused instance ID show up as a mismatch.
        /// </summary>
        private struct ProxyLookup217
        {
            internal Collider Collider;
            internal bool Verified;
        }

        /// <summary>
        /// Keyed by Unity instance ID; each entry's Soldier is compared with the unit so a reused
        /// ID is not mistaken for the same soldier.
        /// </summary>
        private static readonly Dictionary<int, State> states = new Dictionary<int, State>();
        private static readonly Dictionary<int, Observation> observed = new Dictionary<int, Observation>();
        /// <summary>
        /// Grid key to the eligible infantry in that cell. Lists are emptied, not removed, on each
        /// refresh, so their storage is reused and empty keys stay until ClearBattle.
        /// </summary>
        private static readonly Dictionary<long, List<Unit>> cells = new Dictionary<long, List<Unit>>();
        /// <summary>
        /// Same layout for units IsMelsavelTank accepts; these never get a State and serve only
        /// armor counts and tank spacing.
        /// </summary>
        private static readonly Dictionary<long, List<Unit>> tankCells = new Dictionary<long, List<Unit>>();
        /// <summary>
        /// Events in recording order; Refresh206 removes expired ones from the front.
        /// </summary>
        private static readonly List<BattlefieldEvent> events206 = new List<BattlefieldEvent>(192);
        /// <summary>
        /// Scratch list of keys to delete, so dictionaries are never changed while being
        /// enumerated.
        /// </summary>
        private static readonly List<int> removal = new List<int>();
        /// <summary>
        /// Shared non-alloc hit buffers. When a query fills a buffer completely, callers treat the
        /// result as failed because hits may have been dropped.
        /// </summary>
        private static readonly RaycastHit[] retreatGround207 = new RaycastHit[96];
        /// <summary>
        /// Grid cell width. GridX floors, so x = -0.5 lands in cell -1 and x = 17.9 in cell 0.
        /// </summary>
        private const float CellWidth = 18f;
        // 0.6.328: short collider sweeps are deliberate. A long cast lets a short
        // enemy or the wall behind it hide a closer unit; vertex closest-point distance
        // supports complex colliders after that hit-order trap is removed.
        private static readonly RaycastHit[] retreatRays212 = new RaycastHit[96];
        private static readonly Collider[] retreatEnd212 = new Collider[64];
        // 0.6.317 keeps a short local rally possible when all long outward bearings are denied.
        private static readonly float[] footholdLengths216 = { 0.70f, 1.05f };
        /// <summary>
        /// Cleared whenever proxyFrame217 differs from the current frame, so verifications are
        /// reused within one frame only.
        /// </summary>
        private static readonly Dictionary<int, ProxyLookup217> proxyLookup217 = new Dictionary<int, ProxyLookup217>(192);
        private static int proxyFrame217 = -1;
        /// <summary>
        /// Counters of filtered proxies and of accepted and failed route plans; reset by
        /// ClearBattle.
        /// </summary>
        private static int proxiesFiltered217, acceptedRoutes217, failedRoutes217;
        private static float nextSummary217;

        /// <summary>
        /// Runs once per process. It resolves four native methods and throws if any is missing, so
        /// the catch leaves hooksActive false. hooksActive is set only after every patch call
        /// returns; hooks applied before a failure stay installed, but their bodies check
        /// hooksActive or OwnsStride and leave native behaviour alone.
        /// </summary>
        internal static void Install()
        {
            // attempted makes every later call return at once, even after a failed install.
            if (attempted) return; attempted = true;
            if (!Enabled) return;
            try
            {
                // 0.6.319: recover infantry only. IWalkAbility.get_agent is the shared
                // walker wrapper spelling; its concrete method owns movement on Walker214.
                MethodInfo native = AccessTools.DeclaredMethod(typeof(MovementHandler), "BatchedFixedUpdate");
                MethodInfo setSpeed = AccessTools.Method(typeof(global::Landfall.TABS.AI.UnitAPI), "SetMovementSpeed", new Type[] { typeof(float), typeof(bool) });
                MethodInfo rotation = AccessTools.DeclaredMethod(typeof(RotationHandler), "BatchedFixedUpdate");
                MethodInfo setLook = AccessTools.Method(typeof(global::Landfall.TABS.AI.UnitAPI), "SetLookDirection", new Type[] { typeof(Vector3), typeof(bool) });
                if (native == null || setSpeed == null || rotation == null || setLook == null) throw new MissingMethodException("native infantry walking API");
                harmony = new Harmony("melsavel.tabs.ww2tanks.infantry.morale207");
                // PatchStride throws when its instruction pattern is absent or repeated, which
                // lands in the catch below with hooks left off.
                harmony.Patch(native, transpiler: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "PatchStride"));
                // Priority.Last runs these prefixes after other prefixes on the same methods, so
                // the speed and look they write are the values the original receives.
                harmony.Patch(setSpeed, prefix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "SpeedPrefix206") { priority = Priority.Last });
                harmony.Patch(setLook, prefix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "ForwardLookPrefix220") { priority = Priority.Last });
                harmony.Patch(rotation, transpiler: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "PatchRotationTargets"));
                // Postfix on the Dead setter so deaths are recorded as they happen instead of on
                // the next refresh.
                harmony.Patch(AccessTools.PropertySetter(typeof(DataHandler), "Dead"), postfix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "RecordDeath"));
                hooksActive = true;
                // Return-fire hooks install separately; their failure only disables retreat fire.
                InstallReturnFire();
                Debug.Log("[MelsavelMorale227] Individual infantry morale active with native forward retreat.");
                Debug.Log("[MelsavelMorale363] Recovery handoff active; failed retreat routes yield to normal navigation; recovered blocked units may resume normal AI.");
                Debug.Log("[MelsavelMorale273] Arcade morale meter timer (20 game-seconds) and diagnostics loaded. " + StatusText271());
                if (Diagnostics)
                    foreach (MethodBase nativeWalk in new MethodBase[] { rotation, setLook, native, setSpeed, AccessTools.Method(typeof(MovementHandler), "Move") })
                    {
                        // Lists the Harmony owners of each hooked method, plus
                        // MovementHandler.Move, to show which other code patches the same walking
                        // path.
                        Patches info = Harmony.GetPatchInfo(nativeWalk);
                        Debug.Log("[MelsavelMorale219] " + nativeWalk.Name + " patch owners: " + (info == null ? "none" : string.Join(", ", info.Owners.ToArray())));
                    }
            }
            catch (Exception e) { hooksActive = false; Debug.LogWarning("[MelsavelMorale206] Native directives unavailable; movement untouched: " + e.Message); }
        }
        /// <summary>
        /// Lets at most seven messages through per one-second window; the window restarts on the
        /// first call after it expires, and further messages are dropped silently.
        /// </summary>
        private static void Log206(string message)
        {
            if (Time.time > nextLogReset) { nextLogReset = Time.time + 1f; logCount = 0; }
            if (logCount++ < 7) Debug.Log("[MelsavelMorale219] " + message);
        }

        /// <summary>
        /// Packs x into the high 32 bits and z, reinterpreted unsigned, into the low 32. The
        /// shifted x has zero low bits, so the XOR is an exact concatenation: x = -1, z = 2 gives
        /// 0xFFFFFFFF00000002, and every pair gets its own key.
        /// </summary>
        private static long CellKey(int x, int z) { return ((long)x << 32) ^ (uint)z; }
        private static int GridX(float x) { return Mathf.FloorToInt(x / CellWidth); }
        /// <summary>
        /// Unity's overloaded null checks also reject destroyed units.
        /// </summary>
        private static bool Alive(Unit u) { return u != null && u.data != null && !u.data.Dead; }
        private static Vector3 Center(Unit u) { return MelsavelInfantrySupport115.UnitCenter206(u); }

        /// <summary>
        /// Decides membership of the morale population; Refresh206 uses it when filling the grid
        /// and drops states that stop passing it. Units held by MelsavelHold342, non-infantry,
        /// riders, remote-controlled units, units without a main rig, deployable equipment, mounted
        /// riders and bodies named as artillery or horses are excluded.
        /// </summary>
        private static bool Eligible(Unit u)
        {
            if (MelsavelHold342.Equipped(u)) return false;
            if (!MelsavelInfantrySupport115.IsInfantry(u) || u.IsRider || u.IsRemotelyControlled || u.data.mainRig == null)
                return false;
            // 0.6.328: deployable equipment is not a soldier merely because its
            // body used a humanoid RigType. Keep spawners, mortar crews and AA gun
            // crews permanently outside this individual-withdrawal population.
            if (u.GetComponent<MelsavelTankSpawnerActor172>() != null ||
                u.GetComponent<MelsavelCrewMortar0931260>() != null ||
                u.GetComponent<MelsavelLightAACrewGun0931257>() != null)
                return false;
            // Humanoid and Giant rigs qualify directly, a Gecko rig only with both feet assigned,
            // and every other rig is excluded.
            TransformCatalog.RigType rig = u.RigType;
            if (rig != TransformCatalog.RigType.Humanoid && rig != TransformCatalog.RigType.Giant)
            {
                if (rig != TransformCatalog.RigType.Gecko || u.data.footLeft == null || u.data.footRight == null) return false;
            }
            Melsavel251Rider0931298 rider = u.GetComponent<Melsavel251Rider0931298>();
            if (rider != null && rider.Mounted) return false;
            // Case-insensitive name prefix test; an empty or null name passes.
            string name = u.gameObject.name;
            if (!string.IsNullOrEmpty(name) &&
                (name.StartsWith("Cannon_", StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith("Horse_", StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith("Catapult_", StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith("Ballista_", StringComparison.OrdinalIgnoreCase)))
                return false;
            return true;
        }

        /// <summary>
        /// Horizontal distance: a is a copy, so setting its height to b's leaves the caller's
        /// vector unchanged.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }

        /// <summary>
        /// Resets every static collection and counter for a new battle. Walkers are resumed before
        /// the states are cleared, because a state's record is the only link back to a disabled
        /// companion walker component.
        /// </summary>
        private static void ClearBattle()
        {
            if (Diagnostics) Debug.Log("[MelsavelMorale270][RESET] t=" + Time.time.ToString("F2") + " states=" + states.Count + " observations=" + observed.Count + " queuedEvents=" + events206.Count);
            // 0.6.330: never leak the consuming walker's disabled component into
            // the next battle. Re-enabling is harmless if the unit has died.
            foreach (KeyValuePair<int, State> resume in states) ResumeUnifiedWalker219(resume.Value);
            states.Clear(); observed.Clear(); events206.Clear(); watched = null; screen = null;
            cells.Clear(); tankCells.Clear(); activeRetreats = 0; seenCycle = 0; eventSequence = 0;
            nextGrid = nextLogReset = 0f; logCount = 0; routeFrame = plansThisFrame = 0; proxyLookup217.Clear(); proxyFrame217 = -1; failedRoutes217 = acceptedRoutes217 = proxiesFiltered217 = 0;
            unifiedPaused219 = 0; nextSummary217 = 0f;
        }

        // 0.6.264: outside battles, nothing may retain last battle's population/limbo records.
        internal static void OnNonBattle() { if (states.Count > 0 || observed.Count > 0 || cells.Count > 0 || tankCells.Count > 0) ClearBattle(); }

        /// <summary>
        /// Appends a loss (loss true) or hit event with the next sequence number and the current
        /// time.
        /// </summary>
        private static void AddEvent206(int team, Vector3 point, bool loss)
        {
            BattlefieldEvent e = new BattlefieldEvent { Sequence = ++eventSequence, RecordedAt = Time.time, Team = team, Position = point, Loss = loss };
            events206.Add(e);
        }

        /// <summary>
        /// Postfix on DataHandler.Dead's setter; __0 is the value being assigned. It acts only on a
        /// true assignment for a unit that is observed, still marked alive and the same object as
        /// its observation, and emits the casualty at the unit's current center.
        /// </summary>
        private static void RecordDeath(DataHandler __instance, bool __0)
        {
            if (!hooksActive || !__0 || !__instance.Dead || __instance.unit == null) return;
            Observation o;
            if (!observed.TryGetValue(__instance.unit.GetInstanceID(), out o) || !o.Alive || o.Soldier != __instance.unit) return;
            // 0.6.328: DataHandler.Dead exposes exactly one authoritative
            // false-to-true transition (TruDeath clears its own Dead flag before
            // TimedDeath). Dispatch immediately while the victim still has last-known
            // coordinates; do not wait until the next refresh has flushed it away.
            EmitCasualty227(o, Center(o.Soldier));
        }

        /// <summary>
        /// Shared by the death hook and Refresh206's dead-unit poll; the Alive check makes it fire
        /// once per observation, whichever path sees the death first.
        /// </summary>
        private static void EmitCasualty227(Observation o, Vector3 position)
        {
            if (!o.Alive) return;
            o.Alive = false;
            AddEvent206(o.Team, position, true);
            if (Diagnostics) Debug.Log("[CASUALTY227] victim=" + o.Soldier.GetInstanceID() + " team=" + o.Team + " event=" + eventSequence);
        }

        // 0.6.303 hook: cover network pulses with their detonation point.
        internal static void ObserveBlast(Vector3 point, float radius)
        {
            // Ignored outside the battle phase or before any soldier is observed. The radius is
            // clamped into 0.1..22, so even a zero-radius report keeps BlastRadius above zero,
            // which is what marks it as a blast.
            if (!Enabled || observed.Count == 0 || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle) return;
            // Splash mortars need no human witness; one very near observer can ignite
            // suppression in a full same-frame column without weakening its proximity scale.
            BattlefieldEvent blast = new BattlefieldEvent
            {
                Sequence = ++eventSequence,
                RecordedAt = Time.time,
                Position = point,
                BlastRadius = Mathf.Clamp(radius, 0.1f, 22f)
            };
            events206.Add(blast);
        }

        /// <summary>
        /// Called with the full roster, acting at most every 1.05 s. It prunes expired events,
        /// re-buckets living units into the infantry and tank grids, updates each eligible
        /// soldier's Observation, records health drops as hit events, polls for missed deaths, and
        /// removes stale observations and states.
        /// </summary>
        internal static void Refresh206(Unit[] roster)
        {
            if (!hooksActive || roster == null || Time.time < nextGrid) return;
            if (!checkedUnified && hooksActive) ConnectUnified();
            nextGrid = Time.time + 1.05f;
            // Events expire after 6 s plus 0.025 s per roster entry, so a 200-unit roster keeps 11
            // s. Events are appended in time order, so only a prefix of the list can be expired.
            float oldest = Time.time - (6f + roster.Length * 0.025f);
            int drop = 0; while (drop < events206.Count && events206[drop].RecordedAt < oldest) drop++;
            if (drop > 0) events206.RemoveRange(0, drop);
            // Advancing the pass number before visiting units lets observations untouched below be
            // recognised as unseen.
            seenCycle++;
            foreach (KeyValuePair<long, List<Unit>> e in cells) e.Value.Clear();
            foreach (KeyValuePair<long, List<Unit>> r in tankCells) r.Value.Clear();
            for (int i = 0; i < roster.Length; i++)
            {
                Unit u = roster[i];
                if (!Alive(u)) continue;
                // 0.6.302 hook: friendly/enemy armor supplies suppressive support;
                // do not let one depth-1 unit enter the individual panic controller.
                if (MelsavelTankArmorHooks.IsMelsavelTank(u))
                {
                    long tankKey = CellKey(GridX(Center(u).x), GridX(Center(u).z));
                    List<Unit> tanks;
                    if (!tankCells.TryGetValue(tankKey, out tanks)) { tanks = new List<Unit>(6); tankCells.Add(tankKey, tanks); }
                    tanks.Add(u);
                    continue;
                }
                if (!Eligible(u)) continue;
                int id = u.GetInstanceID();
                Vector3 pos = Center(u);
                // Team identity is kept as its hash code; Observe206 compares event teams the same
                // way.
                int team = u.Team.GetHashCode();
                float health = u.data.health;
                Observation o;
                if (!observed.TryGetValue(id, out o))
                {
                    o = new Observation { Soldier = u, Position = pos, Health = health, Team = team, Alive = true };
                    observed.Add(id, o);
                }
                else
                {
                    // 0.6.275/0.6.279/0.6.362: Unity's fake-null comparison distinguishes a
                    // destroyed old record from a new unit that reused the same instance ID.
                    // Equality with the current roster proves the object is not being replaced
                    // or collected; never blanket-render its matching integer cache.
                    if (o.Seen == seenCycle && o.Soldier == u) continue;
                    // Health more than 0.5 below the last refresh's value becomes a hit event at
                    // the current position, so 80 to 70 counts; an observation created in this
                    // pass never produces one.
                    if (o.Soldier == u && o.Alive && o.Health > health + 0.5f) AddEvent206(team, pos, false);
                }
                o.Soldier = u; o.Position = pos; o.Health = health;
                // 0.6.338: an eligible tank-detachment driver occasionally recycles its
                // runtime ID in the same slot. Never carry the previous occupant's
                // two-member force estimate onto that brand-new mobile infantryman.
                if (o.BaseStrength <= 0f || o.StrengthBlueprint != u.unitBlueprint)
                {
                    o.StrengthBlueprint = u.unitBlueprint;
                    // 0.6.270/0.6.271: support strength includes soldiers approaching or
                    // standing, but a living withdrawing ally still contributes its normal
                    // cost/health force and therefore cannot falsely disqualify REGROUPING.
                    // Created without System.Math members because older TABS compiles early.
                    float squadCost = u.unitBlueprint == null ? 100f : (float)u.unitBlueprint.GetUnitCost(true);
                    // Strength scales with cost^0.4 and max health^0.3, each over 100, clamped to
                    // 0.5..5. Cost 400 and max health 200 give about 1.74 x 1.23 = 2.14; a missing
                    // blueprint counts as cost 100.
                    o.BaseStrength = Mathf.Clamp(Mathf.Pow(Mathf.Max(1f, squadCost) / 100f, 0.4f) *
                                           Mathf.Pow(Mathf.Max(1f, u.data.maxHealth) / 100f, 0.3f), 0.5f, 5f);
                }
                // Weight runs from 0.55 at zero health to 1 at full health; half health gives
                // 0.775.
                o.HealthWeight = Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(health / Mathf.Max(0.1f, u.data.maxHealth)));
                o.Team = team; o.Alive = true;
                State existing;
                // Marked withdrawing while its State is Retreating or Regrouping, which
                // AssessFightingLine uses to leave it out of standing strength.
                o.Withdrawing = states.TryGetValue(id, out existing) && (existing.Mode == Phase.Retreating || existing.Mode == Phase.Regrouping);
                o.Seen = seenCycle;
                long key = CellKey(GridX(pos.x), GridX(pos.z));
                List<Unit> list;
                if (!cells.TryGetValue(key, out list)) { list = new List<Unit>(12); cells.Add(key, list); }
                list.Add(u);
            }
            removal.Clear();
            // One that was alive, missed this pass and whose unit reports dead emits its casualty
            // at the last recorded position. Any observation unseen for more than nine passes,
            // roughly ten seconds at the 1.05 s rate, is removed.
            foreach (KeyValuePair<int, Observation> e in observed)
            {
                Observation o = e.Value;
                if (o.Alive && o.Seen != seenCycle && o.Soldier != null && o.Soldier.data != null && o.Soldier.data.Dead)
                    EmitCasualty227(o, o.Position);
                // 0.6.281: a disabled Unified walker may be temporarily outside the
                // roster, but base morale now poll-confirms touching detachment-driver
                // casualties and removes their stale standing-force observation.
                if (o.Seen < seenCycle - 9) removal.Add(e.Key);
            }
            for (int i = 0; i < removal.Count; i++) observed.Remove(removal[i]);
            removal.Clear();
            // States whose soldier is dead, destroyed or no longer eligible are removed, resuming
            // the companion walker first so it is not left disabled.
            foreach (KeyValuePair<int, State> kv in states) if (!Alive(kv.Value.Soldier) || !Eligible(kv.Value.Soldier)) removal.Add(kv.Key);
            for (int i = 0; i < removal.Count; i++) { State removedState; if (states.TryGetValue(removal[i], out removedState)) ResumeUnifiedWalker219(removedState); states.Remove(removal[i]); }
        }

        /// <summary>
        /// Builds the wider strength picture around one soldier. It scans a 9 by 9 block of cells
        /// but counts only units within 56 flat units; withdrawing friends add no strength and
        /// withdrawing enemies are ignored entirely.
        /// </summary>
        private static FightingLine AssessFightingLine(State s)
        {
            // Without an Observation for the soldier itself, its own strength stays 1.
            FightingLine p = new FightingLine { StandingFriends = 1, FriendlyStrength = 1f, NearestEnemyDistance = 1000f };
            Observation self;
            if (observed.TryGetValue(s.Soldier.GetInstanceID(), out self)) p.FriendlyStrength = self.BaseStrength * self.HealthWeight;
            Vector3 here = Center(s.Soldier);
            int gx = GridX(here.x), gz = GridX(here.z);
            for (int ix = -4; ix <= 4; ix++)
                for (int iz = -4; iz <= 4; iz++)
                {
                    List<Unit> list;
                    if (!cells.TryGetValue(CellKey(gx + ix, gz + iz), out list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Unit u = list[i];
                        if (!Alive(u) || u == s.Soldier) continue;
                        Observation o;
                        if (!observed.TryGetValue(u.GetInstanceID(), out o)) continue;
                        float d = FlatDistance(here, o.Position);
                        if (d > 56f) continue;
                        bool close = d <= 22f;
                        // Full weight up to 18 units, then linear down to 0.28 at 56: at 37 units,
                        // (37 - 18) / 38 = 0.5 gives 0.64 before strength and health weighting.
                        float factor = d <= 18f ? 1f : Mathf.Lerp(1f, 0.28f, Mathf.Clamp01((d - 18f) / (56f - 18f)));
                        factor *= o.HealthWeight * o.BaseStrength;
                        if (u.Team == s.Soldier.Team)
                        {
                            // Withdrawing allies only count when within 22, and then only toward
                            // WithdrawingFriendsClose.
                            if (o.Withdrawing) { if (close) p.WithdrawingFriendsClose++; }
                            else { p.StandingFriends++; p.FriendlyStrength += factor; }
                        }
                        else if (!o.Withdrawing)
                        {
                            p.StandingEnemies++;
                            if (d < p.NearestEnemyDistance) { p.NearestEnemyDistance = d; p.NearestEnemyPosition = o.Position; }
                            p.EnemyStrength += factor;
                            DataHandler target = u.data.targetData;
                            // Counts enemies whose current target is this soldier.
                            if (target != null && target.unit == s.Soldier) p.EnemiesAimingHere++;
                        }
                    }
                }
            return p;
        }

        /// <summary>
        /// Fortification probe: two 2.6-unit terrain tests from 0.55 above the point, along world
        /// +x and +z only; either reporting blocked marks the soldier fortified.
        /// </summary>
        private static bool NearCover(Unit soldier, Vector3 point)
        {
            Vector3 start = point + Vector3.up * 0.55f;
            return MelsavelInfantrySupport115.TerrainBlocked206(soldier, start, Vector3.right, 2.6f) ||
                   MelsavelInfantrySupport115.TerrainBlocked206(soldier, start, Vector3.forward, 2.6f);
        }

        // Unity's pathfinder and older native query results can hold the previous
        // support's foot height while battlefield terrain changes; converting that
        // height difference into horizontal movement can launch a whole column.
        private static Vector3 GroundOrigin209(Unit soldier)
        {
            // Route origin at foot level: the contact height when grounded, else the transform
            // height, then snapped to nearby ground; if nothing is found within 2 units the
            // unsnapped height is kept.
            Vector3 point = Center(soldier);
            point.y = soldier.data.isGrounded ? soldier.data.groundPosition.y : soldier.transform.position.y;
            SnapRetreatFoot212(soldier, ref point);
            return point;
        }


        // 0.6.330: a once-per-frame ownership veto does not replace a consuming
        // Unified 0.2.8 BatchedFixedUpdate. Disable only its footwork/throttle during
        // MORALE; every original capture, look, death and disposal path remains intact.
        private static void SuspendUnifiedWalker219(State s)
        {
            // Does nothing when a walker is already held, when ConnectUnified found no walker
            // type, or without a soldier. Only the first matching component in the hierarchy,
            // inactive ones included, is recorded; unifiedPaused219 counts those this code
            // actually disabled.
            if (s.UnifiedWalker219 != null || unifiedWalkerType219 == null || s.Soldier == null) return;
            MonoBehaviour[] walkers = s.Soldier.GetComponentsInChildren<MonoBehaviour>(true);
            for (int w = 0; w < walkers.Length; w++)
            {
                MonoBehaviour walker = walkers[w];
                if (walker == null || !unifiedWalkerType219.IsInstanceOfType(walker)) continue;
                s.UnifiedWalker219 = walker;
                s.UnifiedWasEnabled219 = walker.enabled;
                if (walker.enabled) { walker.enabled = false; unifiedPaused219++; }
                return;
            }
        }

        /// <summary>
        /// Re-enables only a walker that was enabled before suspension and whose soldier is alive,
        /// then clears the record either way, so repeated calls or calls on a state with no walker
        /// do nothing further.
        /// </summary>
        private static void ResumeUnifiedWalker219(State s)
        {
            if (s == null) return;
            MonoBehaviour walker = s.UnifiedWalker219;
            if (walker != null && s.UnifiedWasEnabled219 && Alive(s.Soldier))
            {
                walker.enabled = true;
                if (unifiedPaused219 > 0) unifiedPaused219--;
            }
            s.UnifiedWalker219 = null;
            s.UnifiedWasEnabled219 = false;
        }

        /// <summary>
        /// Hands a blocked retreater to normal navigation for 4.5 s: it stays Retreating, but
        /// Recovery363 makes OwnsStride false, routes and return fire are cleared, and no plan is
        /// made before the window ends. Only valid from Retreating when not already recovering.
        /// </summary>
        private static void BeginRecovery363(State s)
        {
            if (s.Recovery363 || s.Mode != Phase.Retreating) return;
            s.Recovery363 = true;
            // Give Unified Infantry AI a normal tactical decision window while its
            // non-owning walk-API calls are ignored. Only then may it take movement back.
            s.RecoveryUntil363 = Time.time + 4.5f;
            s.RecoveryOrigin363 = Center(s.Soldier);
            s.HasGoal = s.HasWaypoint = false;
            s.ReturnFireUntil = 0f; s.ReturnFireTarget = null;
            s.EscapeUntil = 0f; s.NextRoute = s.RecoveryUntil363;
            s.RouteStatus = "normal navigation recovery window";
            // 0.6.331: normal AI must really walk, not merely regain a per-frame
            // facing veto while Morale's checked motor remains active.
            ResumeUnifiedWalker219(s);
            if (Diagnostics) Debug.Log("[MelsavelMorale363][YIELD] id=" + s.Soldier.GetInstanceID() + " morale=" + s.Morale.ToString("F1") + " failures=" + s.RouteFailures + " window=4.5");
        }

        /// <summary>
        /// Called once PlanRetreat206 has found a goal after recovery. Resets failure counters,
        /// delays return fire by 2 s and suspends the companion walker again so this controller
        /// drives the new route.
        /// </summary>
        private static void EndRecovery363(State s)
        {
            s.Recovery363 = false; s.RecoveryUntil363 = 0f; s.RouteFailures = 0;
            // Keep the existing half-saturation protection for the infantry displaced
            // by the transient walker override; then hand the stance back to Morale.
            s.PoorProgressWindows219 = 0;
            s.NextFacingCommand220 = 0f;
            s.NextReturnFire = Time.time + 2f;
            SuspendUnifiedWalker219(s);
            if (Diagnostics) Debug.Log("[MelsavelMorale363][REACQUIRE] id=" + s.Soldier.GetInstanceID() + " goal=" + s.Goal.ToString("F1"));
        }

        /// <summary>
        /// The one place phases change. Every change clears recovery and return fire and restarts
        /// phase and calm timers; the branch for the new phase sets its own timers and route state,
        /// and the companion walker is suspended for Retreating and Regrouping and resumed
        /// otherwise.
        /// </summary>
        private static void ChangeMode(State state, Phase next, string reason)
        {
            if (next == state.Mode) return;
            if (Diagnostics) Debug.Log("[MelsavelMorale270][STATE] id=" + state.Soldier.GetInstanceID() + " t=" + Time.time.ToString("F2") + " sample=" + state.SampleNumber270 + " state=" + state.Mode + " -> " + next + " score=" + state.PreviousDisplayedMorale270.ToString("F1") + " -> " + state.Morale.ToString("F1") + " reason=" + reason);
            state.Mode = next; state.Recovery363 = false; state.RecoveryUntil363 = 0f; state.ReturnFireTarget = null; state.ReturnFireUntil = 0f;
            state.PhaseSince216 = Time.time; state.CalmSince216 = 0f;
            state.TransitionReason = reason;
            if (next == Phase.Retreating)
            {
                state.HoldUntil = Time.time + 4.8f;
                // Forces a fresh plan: no goal or waypoint, failures reset, and NextRoute 0 lets
                // PlanRetreat206 run on the next engaged tick, subject to the three-per-frame
                // budget.
                state.NextRoute = 0f; state.RouteFailures = 0; state.HasWaypoint = false; state.HasGoal = false;
                // This distinct window starts now but may not complete an evaluation until
                // the normal 0.65-4.38s stagger with another independent goal-radius test.
                state.NextProgress = Time.time + 1.8f; state.LastPosition = Center(state.Soldier);
                state.LastWalkRequests209 = state.NativeWalkRequests;
                // RetreatStartRange records the range at entry. The safe range set below is that
                // range plus 12, clamped to 26..55: 30.5 gives 42.5, 8 gives 26, and no enemy
                // (1000) gives 26.
                state.RetreatStartRange = state.NearestEnemy;
                // 0.6.314: the threat that triggered withdrawal is the local displacement
                // origin. The safe/rally anchor is the opposing rally regardless of
                // whichever direction later becomes the immediate walk route.
                state.RetreatAnchor219 = Center(state.Soldier);
                // Caches the hand weapon for return fire, preferring the right hand; no range
                // weapon or no ShootPosition leaves the cache null, which prevents a pause from
                // starting.
                state.RetreatHandler = state.Soldier.GetComponentInChildren<WeaponHandler>();
                state.RetreatWeapon = state.RetreatHandler == null ? null : (state.RetreatHandler.rightWeapon as RangeWeapon) ?? (state.RetreatHandler.leftWeapon as RangeWeapon);
                ShootPosition shootPoint = state.RetreatWeapon == null ? null : state.RetreatWeapon.GetComponentInChildren<ShootPosition>();
                state.RetreatMuzzle = shootPoint == null ? null : shootPoint.transform;
                // First give Lots-at-Stake one genuine target-selection cycle.
                state.NextReturnFire = Time.time + 1.5f + state.Determination;
                // 0.6.317: real retreats track danger at 12-56u GridX. Require useful
                // separation, but never demand 38u standoff which strands a unit that
                // entered withdrawal 30.5u away with its only outward ground 27u blocked.
                state.RetreatSafeRange219 = state.NearestEnemy < 100f ? Mathf.Clamp(state.NearestEnemy + 12f, 26f, 55f) : 26f;
                state.PoorProgressWindows219 = 0; state.RejectedAssists = 0;
                state.NextFacingCommand220 = 0f; state.RotationSamples = state.RedirectedLooks220 = 0;
                state.SideSpeed = state.ForwardSpeed = state.FacingDot = 0f; state.NextProgressLog209 = Time.time;
                // Do not displace diagnostic capacity from the species under current
                // investigation when another squad broke first this tick.
                state.RouteStatus = "waiting for route budget";
                if (Diagnostics && (watched == null || !Alive(watched.Soldier) || watched.Mode == Phase.Confident || watched.Mode == Phase.Pressured)) watched = state;
            }
            else if (next == Phase.Regrouping)
            {
                // Marks the soldier as rallied, enabling the RallyPressure341 check in
                // UpdateResolve227 from now on; the hold and 9.5 s cooldown keep it from breaking
                // again at once.
                state.HasRallied341 = true; state.RallyPressure341 = 0f;
                state.HoldUntil = Time.time + 4.5f; state.HasGoal = false; state.NextRoute = 0f; state.RouteStatus = "holding at rally"; state.ResumeCooldown = Time.time + 9.5f;
                state.HasWaypoint = false;
            }
            else if (next == Phase.Pressured)
            {
                // Drops any route so native combat AI is left alone while Pressured.
                state.HasWaypoint = state.HasGoal = false; state.RouteStatus = "combat AI";
                state.PressureDuration210 = 0f; state.NextPressureLog210 = Time.time + 1.25f;
            }
            else if (next == Phase.Confident)
                state.ResumeCooldown = Mathf.Max(state.ResumeCooldown, Time.time + 6.5f);

            // Entering a non-normal stance absorbs one consistent walker override.
            if (next == Phase.Retreating || next == Phase.Regrouping) SuspendUnifiedWalker219(state);
            else ResumeUnifiedWalker219(state);
            if (Diagnostics && next == Phase.Retreating) Debug.Log("[MelsavelMorale219][MOTOR] id=" + state.Soldier.GetInstanceID() + " unifiedWalkerFound=" + (state.UnifiedWalker219 != null) + " unifiedWalkerPaused=" + (state.UnifiedWalker219 != null && !state.UnifiedWalker219.enabled) + " requestedSafeRange=" + state.RetreatSafeRange219.ToString("F1"));

            // 0.6.290: do not let the default diagnostic visibility flag
            // silence behaviour transitions after the stance has already changed.
            if (Diagnostics || next == Phase.Retreating || next == Phase.Regrouping) Log206("id=" + state.Soldier.GetInstanceID() + " " + state.Soldier.name + " -> " + next + " M=" + state.Morale.ToString("F0") + " (" + reason + ")");
        }

        /// <summary>
        /// Close-range census for each tick: infantry within 22 flat units (5 by 5 cells), the
        /// average position of friends within 17 as the rally point, and tanks within 27. The
        /// nearest enemy soldier or tank sets nearestEnemy and danger; with none, nearestEnemy
        /// stays 1000 and danger and support stay at the zero vector, which callers read as none.
        /// </summary>
        private static void CountNearby206(State s, out int friends, out int enemies, out int friendlyTanks, out int enemyTanks,
                                           out float nearestEnemy, out Vector3 danger, out Vector3 support)
        {
            Vector3 c = Center(s.Soldier);
            friends = 0; enemies = 0; friendlyTanks = 0; enemyTanks = 0; nearestEnemy = 1000f;
            danger = Vector3.zero; support = Vector3.zero;
            int nearFriends = 0, gx = GridX(c.x), gz = GridX(c.z);
            for (int ix = -2; ix <= 2; ix++)
                for (int iz = -2; iz <= 2; iz++)
                {
                    List<Unit> list; if (!cells.TryGetValue(CellKey(gx + ix, gz + iz), out list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Unit u = list[i]; if (!Alive(u) || u == s.Soldier) continue;
                        float d = FlatDistance(c, Center(u)); if (d > 22f) continue;
                        if (u.Team == s.Soldier.Team) { friends++; if (d < 17f) { support += Center(u); nearFriends++; } }
                        else { enemies++; if (d < nearestEnemy) { nearestEnemy = d; danger = Center(u); } }
                    }
                }
            if (nearFriends > 0) support /= nearFriends;
            for (int ix = -2; ix <= 2; ix++)
                for (int iz = -2; iz <= 2; iz++)
                {
                    List<Unit> list; if (!tankCells.TryGetValue(CellKey(gx + ix, gz + iz), out list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Unit u = list[i]; if (!Alive(u)) continue;
                        float d = FlatDistance(c, Center(u)); if (d > 27f) continue;
                        if (u.Team == s.Soldier.Team) friendlyTanks++;
                        else { enemyTanks++; if (d < nearestEnemy) { nearestEnemy = d; danger = Center(u); } }
                    }
                }
        }

        /// <summary>
        /// Adds 8 to a retreat candidate when the terrain test from 0.65 above the enemy toward it,
        /// over its length minus one unit, reports blocked. A zero enemy vector (no danger) or a
        /// candidate within 2 flat units of the enemy scores 0.
        /// </summary>
        private static float CoverScore206(Unit soldier, Vector3 enemy, Vector3 candidate)
        {
            if (enemy.sqrMagnitude < 0.01f) return 0f;
            Vector3 to = candidate - enemy; to.y = 0f;
            if (to.sqrMagnitude < 4f) return 0f;
            // Prefer a candidate with terrain between it and the enemy (+8), but do not
            // let unresolved diagonal cover outweigh another 2.2u of expanding instead
            // of revisiting its own cell.
            return MelsavelInfantrySupport115.TerrainBlocked206(soldier, enemy + Vector3.up * 0.65f, to, to.magnitude - 1f) ? 8f : 0f;
        }


        /// <summary>
        /// Recognises colliders matching one narrow signature: enabled, solid, named "Sphere" on
        /// layer 18, sphere or mesh, not part of a Unit and not a dynamic body, with near-cubic
        /// bounds in one of two size bands, centred on a living infantry soldier's body or feet.
        /// Route checks skip such colliders instead of treating them as obstacles. Results are
        /// cached per frame.
        /// </summary>
        internal static bool IsDetachedInfantryTargetSphere217(Collider collider)
        {
            Collider c = collider;
            // 0.6.328: the manufacturer prefab is disabled; deployed Detachments
            // instantiate it enabled. The singleton is necessarily a non-trigger
            // player hit target on Units before 0.6.323 and raw Default afterward.
            // IL2CPP does not preserve IL verification's sealed-SphereCollider
            // branch proof, so accept the same non-trigger target on the
            // layer-neutral hemisphere/cone pods. `!layer.IsUnitLayer` is not a
            // discriminator: in release 0.6.271 it selected the unit's own
            // kinematic capsule.
            if (c == null || !c.enabled || c.isTrigger || c.name != "Sphere" || c.gameObject.layer != 18 ||
                (!(c is SphereCollider) && !(c is MeshCollider)) ||
                c.GetComponentInParent<Unit>() != null ||
                (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)) return false;
            // 0.6.270: cast-hit walls can be face triangles on the same large sphere.
            // Render exceptions by target-sphere GameObject InstanceID. Dead weak
            // references fall through to the same deterministic proof lifecycle as
            // a unit ID being reused; a device live at Awake is not separately
            // rejected solely because a later Deactivate stops receiving messages.
            if (proxyFrame217 != Time.frameCount) { proxyFrame217 = Time.frameCount; proxyLookup217.Clear(); }
            // Lookup by instance ID; the stored collider must match, so a reused ID within the
            // same frame is recomputed.
            int key = c.GetInstanceID();
            ProxyLookup217 cached;
            if (proxyLookup217.TryGetValue(key, out cached) && cached.Collider == c) return cached.Verified;
            // guarded is the mean bounds size; each axis must lie within 8 percent of it.
            Bounds b = c.bounds; Vector3 size = b.size;
            float guarded = (size.x + size.y + size.z) / 3f;
            // Do not classify arbitrary scenery simply because its extents are
            // sphere-like. Its center must also coincide with a currently living
            // infantry target location: within 3.45u of that player's center, or
            // 2.3u of the weak-code foot root on large terrain contacts.
            bool verified = false;
            // 0.6.328: non-convex device meshes can have bullet centers displaced
            // during the hemisphere raise. Shared extents alone remain too broad
            // for arbitrary scenery, so retain strict limits rather than exact
            // radial equality. Both body center and weak-code foot are accepted.
            bool seriousGuard = guarded >= 0.8f && guarded <= 3.4f &&
                Mathf.Abs(size.x - guarded) <= guarded * 0.08f &&
                Mathf.Abs(size.y - guarded) <= guarded * 0.08f &&
                Mathf.Abs(size.z - guarded) <= guarded * 0.08f;
            // Large band 4.5..7.6: bounds of 6 x 6 x 6 give a match radius of min(3.45, 3 + 0.65)
            // = 3.45. Sizes between the bands never verify.
            bool pylonGuard = guarded >= 4.5f && guarded <= 7.6f &&
                Mathf.Abs(size.x - guarded) <= guarded * 0.08f &&
                Mathf.Abs(size.y - guarded) <= guarded * 0.08f &&
                Mathf.Abs(size.z - guarded) <= guarded * 0.08f;
            if (seriousGuard || pylonGuard)
            {
                Vector3 center = b.center;
                float guardRadius = pylonGuard ? Mathf.Min(3.45f, b.extents.x + 0.65f) : Mathf.Min(2.3f, 1.15f + b.extents.x);
                float guardRadiusSqr = guardRadius * guardRadius;
                // Only the infantry grid is searched, in the 3 by 3 cells around the bounds
                // center, so tanks can never verify a collider.
                int gx = GridX(center.x), gz = GridX(center.z);
                for (int ix = -1; ix <= 1 && !verified; ix++)
                    for (int iz = -1; iz <= 1 && !verified; iz++)
                    {
                        List<Unit> list;
                        if (!cells.TryGetValue(CellKey(gx + ix, gz + iz), out list)) continue;
                        for (int li = 0; li < list.Count; li++)
                        {
                            Unit u = list[li];
                            if (!Alive(u)) continue;
                            Vector3 upperBody = Center(u);
                            // Pawns stand on a weak-code foot root, not ground level.
                            Vector3 foot = u.transform.position;
                            float dxBody = upperBody.x - center.x, dzBody = upperBody.z - center.z;
                            float dxFoot = foot.x - center.x, dzFoot = foot.z - center.z;
                            // The smaller horizontal and the smaller vertical gap are taken
                            // independently, so body center and foot root may each supply one;
                            // vertical must be within 3.7.
                            float horizontal = Mathf.Min(dxBody * dxBody + dzBody * dzBody,
                                                         dxFoot * dxFoot + dzFoot * dzFoot);
                            float vertical = Mathf.Min(Mathf.Abs(upperBody.y - center.y), Mathf.Abs(foot.y - center.y));
                            if (horizontal <= guardRadiusSqr && vertical <= 3.7f) { verified = true; break; }
                        }
                    }
            }
            // Unverified results are cached too, so a collider hit many times in one frame is
            // classified once.
            proxyLookup217[key] = new ProxyLookup217 { Collider = c, Verified = verified };
            return verified;
        }
        // 0.6.318 records the selected motion's actual numeric refusal. A handle is never a diagnostic.
        private static bool RejectLeg(State s, string reason, Collider collider = null)
        {
            // Records why a leg failed and which collider blocked it, then always returns false so
            // checks can end with return RejectLeg(...). The long blocker description is built
            // only for the watched state with Diagnostics on.
            s.LastRouteVeto = reason; s.BlockerId = collider != null ? collider.GetInstanceID() : 0;
            if (collider != null && Diagnostics && s == watched) s.BlockerName216 =
                collider.name + " layer=" + collider.gameObject.layer + " root=" + collider.transform.root.name + " bounds=" + collider.bounds.size.ToString("F1") +
                " detachedProxy=" + IsDetachedInfantryTargetSphere217(collider) + " type=" + collider.GetType().Name + " parent=" + (collider.transform.parent == null ? "none" : collider.transform.parent.name) +
                " rb=" + (collider.attachedRigidbody == null ? "none" : collider.attachedRigidbody.isKinematic ? "kinematic" : "dynamic") + " center=" + collider.bounds.center.ToString("F1");
            return false;
        }

        // 0.6.210/0.6.212: phase/range proxy, PhysX and spacing all supplement
        // the InstanceID floor. Converging soldiers do not move away together by
        // independent bearings, so one leg's width covers the body plus one
        // regular footstep; the reduced final-goal test matches melee range.
        private static bool RetreatCorridorClear212(State s, Vector3 from, Vector3 to)
        {
            // Walks the leg in steps of at most 1.3 units, each snapped to ground except the last
            // (callers snap the end), with at most 1.05 height change, sphere-casting radius 0.29
            // from 0.96 above the previous step. Then a 0.28 sphere at body height on arrival must
            // overlap nothing relevant. Legs under 0.15 are accepted without checks.
            Unit self = s.Soldier;
            float distance = FlatDistance(from, to);
            if (distance < 0.15f) return true;
            // A 4-unit leg gives ceil(4 / 1.3) = 4 steps of 1 unit each.
            int steps = Mathf.CeilToInt(distance / 1.30f);
            Vector3 lastPoint = from;
            for (int i = 1; i <= steps; i++)
            {
                // 0.6.331: heightmaps from several unrelated TerrainData instances
                // exist. Keep each step checkable before ignoring an oscillating
                // final-position Transform read.
                Vector3 point = Vector3.Lerp(from, to, i / (float)steps);
                if (i < steps && !SnapRetreatFoot212(self, ref point)) return RejectLeg(s, "missing intermediate footing");
                if (Mathf.Abs(point.y - lastPoint.y) > 1.05f) return RejectLeg(s, "step height exceeded");

                Vector3 movement = point - lastPoint;
                // 0.6.328: large spike pylons stay inside a normal short soldier
                // sweep while an enemy 3.2-4.2u away falls outside it. Use a long
                // 0.055u diameter cylinder cast, then rank survivors by handle-body
                // closest point. Order cheap elimination checks before selecting a
                // meaningful survivor so a detached proxy cannot create a disabler.
                int hitCount = Physics.SphereCastNonAlloc(lastPoint + Vector3.up * 0.96f, 0.29f, movement.normalized, retreatRays212, movement.magnitude, -5, QueryTriggerInteraction.Ignore);
                // A full buffer could hide a relevant hit, so the leg is refused.
                if (hitCount >= retreatRays212.Length) return RejectLeg(s, "corridor hit buffer full");
                for (int h = 0; h < hitCount; h++)
                {
                    RaycastHit h1 = retreatRays212[h];
                    Collider c = h1.collider;
                    // Ignored: own body parts, any unit, and surfaces whose normal y is 0.57 or
                    // more, which count as walkable.
                    if (c == null || c.transform.IsChildOf(self.transform) || c.GetComponentInParent<Unit>() != null || h1.normal.y >= 0.57f) continue;
                    // Dynamic bodies are skipped; only static or kinematic colliders can block.
                    if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;
                    if (IsDetachedInfantryTargetSphere217(c)) { proxiesFiltered217++; continue; }
                    // 0.6.331: detached/rolling weapon items and occasional
                    // default-layer spike hemispheres may be cast-hit proxies,
                    // not terrain. Keep normally-wide factory spike plates. Only
                    // their own collider body never yields a non-terrain disabler;
                    // restore the projectile's meaningful line-of-travel deflection.
                    if (c.GetComponentInParent<WeaponItem>() != null && c.attachedRigidbody != null)
                    {
                        // Weapon items with a rigidbody that are thinner than 0.42 horizontally
                        // and lower than 1.1 are passed over; larger ones still block.
                        if (Mathf.Min(c.bounds.size.x, c.bounds.size.z) < 0.42f) { if (c.bounds.size.y < 1.1f) continue; }
                    }
                    // 0.6.331: a hostile infantry capsule displaced with a falsely
                    // horizontal rolling-prefab cast normal is still not terrain.
                    // Its own collider's point-to-point separation is immutable;
                    // keep matched obstacles outside the infantry's 0.11u footstep.
                    if (h1.distance < 0.12f) { Vector3 probe = point + Vector3.up * 0.96f; if ((c.ClosestPoint(probe) - probe).sqrMagnitude > 0.1156f) continue; }
                    // Any hit reaching here ends the leg, including very close hits that survived
                    // the closest-point test above (within 0.34, since 0.1156 is 0.34 squared).
                    return RejectLeg(s, "body clearance", c);
                }
                lastPoint = point;
            }

            // Arrival check: a 0.28 sphere at 1.06 above the leg end.
            Vector3 bodyCenter = to + Vector3.up * 1.06f;
            int overlapCount = Physics.OverlapSphereNonAlloc(bodyCenter, 0.28f, retreatEnd212, -5, QueryTriggerInteraction.Ignore);
            if (overlapCount >= retreatEnd212.Length) return RejectLeg(s, "arrival hit buffer full");
            for (int i = 0; i < overlapCount; i++)
            {
                Collider c = retreatEnd212[i];
                if (c == null || c.transform.IsChildOf(self.transform) || c.GetComponentInParent<Unit>() != null) continue;
                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;
                // Colliders whose top is more than 0.18 below the sphere center, under 0.88 above
                // the leg end, are treated as ground and allowed.
                if (c.bounds.max.y < bodyCenter.y - 0.18f) continue;
                if (IsDetachedInfantryTargetSphere217(c)) { proxiesFiltered217++; continue; }
                return RejectLeg(s, "arrival occupied", c);
            }
            return true;
        }

        /// <summary>
        /// Casts down from 3.2 above over 6.2 units, keeps hits with normal y of at least 0.55 that
        /// are not units, dynamic bodies or proxies, and picks the one nearest in height within 2.
        /// Requested y 10 with hits at 11.5 and 9.2 picks 9.2. Returns false, leaving the point
        /// unchanged, when nothing qualifies or the buffer fills.
        /// </summary>
        private static bool SnapRetreatFoot212(Unit soldier, ref Vector3 candidate)
        {
            int count = Physics.RaycastNonAlloc(candidate + Vector3.up * 3.2f, Vector3.down, retreatGround207, 6.2f, -5, QueryTriggerInteraction.Ignore);
            if (count >= retreatGround207.Length) return false;
            float requested = candidate.y, best = float.PositiveInfinity, finalY = candidate.y; bool found = false;
            for (int h = 0; h < count; h++)
            {
                RaycastHit h1 = retreatGround207[h];
                Collider c = h1.collider;
                if (c == null || c.transform.IsChildOf(soldier.transform) || c.GetComponentInParent<Unit>() != null ||
                    (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) ||
                    h1.normal.y < 0.55f || IsDetachedInfantryTargetSphere217(c)) continue;
                float delta = Mathf.Abs(h1.point.y - requested);
                if (delta > 2f || delta >= best) continue;
                best = delta; finalY = h1.point.y; found = true;
            }
            if (found) candidate.y = finalY;
            return found;
        }

        /// <summary>
        /// Full leg check used by every planner: failed-leg memory first, then infantry and tank
        /// spacing, and only then the physics corridor, so grid tests run before casts.
        /// </summary>
        private static bool SafeLeg(State s, Vector3 from, Vector3 to)
        {
            Vector3 bearing = to - from; bearing.y = 0f;
            // A dot above 0.86 means the bearings differ by less than about 31 degrees.
            if (s.FailedLegs != null)
                foreach (FailedLeg f in s.FailedLegs)
                    if (Time.time < f.Until && FlatDistance(from, f.Origin) < 2f && Vector3.Dot(bearing.normalized, f.Bearing) > 0.86f)
                        return RejectLeg(s, "recent stalled bearing");
            if (!CrowdClear(s, from, bearing, cells, 1.45f)) return RejectLeg(s, "infantry spacing");
            if (!CrowdClear(s, from, bearing, tankCells, 2.8f)) return RejectLeg(s, "tank spacing");
            return RetreatCorridorClear212(s, from, to);
        }

        /// <summary>
        /// Checks units in every cell touched by the leg's bounding box grown by radius, ignoring
        /// those more than 4 units above or below. A unit blocks when its squared distance to the
        /// leg is under the limit squared and, plus 0.03, still below its squared distance to the
        /// start, so units level with or behind the start do not block.
        /// </summary>
        private static bool CrowdClear(State s, Vector3 from, Vector3 leg, Dictionary<long, List<Unit>> grid, float radius)
        {
            Vector3 to = from + leg;
            int minX = GridX(Mathf.Min(from.x, to.x) - radius), maxX = GridX(Mathf.Max(from.x, to.x) + radius);
            int minZ = GridX(Mathf.Min(from.z, to.z) - radius), maxZ = GridX(Mathf.Max(from.z, to.z) + radius);
            for (int ix = minX; ix <= maxX; ix++)
                for (int iz = minZ; iz <= maxZ; iz++)
                {
                    List<Unit> list; if (!grid.TryGetValue(CellKey(ix, iz), out list)) continue;
                    foreach (Unit u in list)
                    {
                        if (!Alive(u) || u == s.Soldier) continue;
                        Vector3 rel = Center(u) - from; if (Mathf.Abs(rel.y) > 4f) continue; rel.y = 0f;
                        // Same-team infantry are tested only at the leg end with a 0.52 limit;
                        // everything else is tested at the closest point on the leg with the full
                        // radius.
                        bool need = grid == cells && u.Team == s.Soldier.Team;
                        float progress = need ? 1f : Mathf.Clamp01(Vector3.Dot(rel, leg) / Mathf.Max(leg.sqrMagnitude, 0.001f));
                        float passingTime = (rel - leg * progress).sqrMagnitude;
                        // 0.6.275: withdrawing units deliberately converge. Only a
                        // standing ally's approaching lane vetoes another retreater.
                        float limit = need ? 0.52f : radius;
                        // An enemy 1 unit ahead on a 4-unit leg projects at 0.25 of the leg, lies
                        // on it (0 below 1.45 squared) and is nearer than its start distance of 1,
                        // so the leg is refused.
                        if (passingTime < limit * limit && passingTime + 0.03f < rel.sqrMagnitude) return false;
                    }
                }
            return true;
        }

        // 0.6.211: raycast hits, terrain fit and crowd spacing may each reject a
        // bearing. Do not leave a dense melee with no platoon motion when any
        // checked bearing exists; one short step buys at most another 1.3u.
        private static bool TryShortEscape211(State s, Vector3 from, Vector3 away, Vector3 threat, out Vector3 escape)
        {
            // Last-resort short steps: three distances (1.35, 2.1, 2.9) and 13 bearings fanning
            // out by 25 degrees to 150 on each side. A candidate may lose at most 0.15 of threat
            // range; the best one at the shortest distance with any success is returned.
            escape = from;
            float currentRange = FlatDistance(from, threat);
            float bestScore = float.NegativeInfinity; bool found = false;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                float distance = attempt == 0 ? 1.35f : (attempt == 1 ? 2.1f : 2.9f);
                for (int i = 0; i < 13; i++)
                {
                    // Angles run 0, +25, -25, +50, -50 and so on to -150 at i = 12.
                    float angle = i == 0 ? 0f : ((i % 2 == 1 ? 1f : -1f) * ((i + 1) / 2) * 25f);
                    Vector3 bearing = Quaternion.AngleAxis(angle, Vector3.up) * away;
                    Vector3 candidate = from + bearing * distance;
                    float openness = FlatDistance(candidate, threat) - currentRange; if (openness < -0.15f) continue;
                    if (!SnapRetreatFoot212(s.Soldier, ref candidate) || !SafeLeg(s, from, candidate)) continue;
                    // Score favours range gained, adds a little for longer steps and subtracts
                    // 0.003 per degree off the outward bearing.
                    float score = openness + distance * 0.045f - Mathf.Abs(angle) * 0.003f;
                    if (!found || score > bestScore) { found = true; bestScore = score; escape = candidate; }
                }
                if (found) return true;
            }
            return found;
        }

        /// <summary>
        /// Plans one retreat route in stages, stopping at the first success: ranked long, medium
        /// and short candidates with a side-step detour, short outward steps, TryShortEscape211,
        /// tiny footholds, and finally a sideways step with an outward continuation. It is
        /// rate-limited per soldier (2.75 s) and to three plans per frame; success fills Goal,
        /// Waypoint and the progress window, failure adds to RouteFailures.
        /// </summary>
        private static void PlanRetreat206(State s, Vector3 threat, Vector3 friendCenter)
        {
            if (s.HasGoal || Time.time < s.NextRoute) return;
            if (routeFrame != Time.frameCount) { routeFrame = Time.frameCount; plansThisFrame = 0; }
            if (plansThisFrame >= 3) return;
            plansThisFrame++;
            s.LastRouteVeto = "no corridor tested"; s.BlockerId = 0; s.BlockerName216 = "none";
            // 0.6.317: route budget/terrain-check outcome is not a 12+ unit stall.
            // Preserve consecutive stalls while debug reports keep fresh diagnostics.
            s.NextRoute = Time.time + 2.75f;
            // Away is flat from threat to foot; if the threat is within 1 unit, the soldier's
            // forward direction is used instead.
            Vector3 origin = GroundOrigin209(s.Soldier), away = origin - threat; away.y = 0f;
            if (away.sqrMagnitude < 1f) away = s.Soldier.transform.forward; away.y = 0f; away.Normalize();
            if (friendCenter.sqrMagnitude > 0.1f)
            {
                Vector3 rally = friendCenter - origin; rally.y = 0f;
                // When the friend center is more than about 2.24 units away (5 squared), the
                // outward direction is bent 22 percent toward it.
                if (rally.sqrMagnitude > 5f) { Vector3 blend = away * 0.78f + rally.normalized * 0.22f; away = blend.normalized; }
            }
            float best = float.NegativeInfinity; bool found = false;
            int veto = 0, spaceVeto = 0, groundVeto = 0, detourVeto = 0;
            Vector3 goal = origin, waypoint = origin;
            bool usedWaypoint = false;
            // 27 candidates: 9 bearings (0, then +/-27, +/-54, +/-81, +/-108 degrees) at 11.5, 7
            // and 3.5 units.
            for (int n = 0; n < 27; n++)
            {
                int slot = n % 9;
                Vector3 bearing = Quaternion.AngleAxis(slot == 0 ? 0f : (slot % 2 == 1 ? 1f : -1f) * ((slot + 1) / 2) * 27f, Vector3.up) * away;
                float distance = n < 9 ? 11.5f : (n < 18 ? 7f : 3.5f);
                Vector3 candidate = origin + bearing * distance;
                // Candidates that do not add at least 0.55 of threat range are discarded.
                if (FlatDistance(candidate, threat) < FlatDistance(origin, threat) + 0.55f) { veto++; continue; }
                // 0.65 per unit of threat range plus 0.4 per unit the candidate lies inside 18 of
                // the friend center. Straight out 11.5 from a threat 10 away, with no friends,
                // scores 21.5 x 0.65 = 13.98.
                float score = FlatDistance(candidate, threat) * 0.65f + (friendCenter.sqrMagnitude > 0.1f ? (18f - Mathf.Min(18f, FlatDistance(candidate, friendCenter))) * 0.4f : 0f);
                // Cover adds at most 8, so a candidate 8 or more below the best cannot win and is
                // skipped before any raycast.
                if (score + 8f <= best) continue;
                if (!SnapRetreatFoot212(s.Soldier, ref candidate)) { groundVeto++; continue; }
                score += CoverScore206(s.Soldier, threat, candidate);
                if (score <= best) continue;
                bool direct = SafeLeg(s, origin, candidate);
                Vector3 plannedWaypoint = origin; bool planned = false;
                if (!direct)
                {
                    spaceVeto++;
                    // The detour waypoint sits 2.9 units to one side, the first side alternating
                    // by candidate index; both sides are tried and both legs must pass SafeLeg.
                    Vector3 side = Vector3.Cross(Vector3.up, bearing).normalized * (n % 2 == 0 ? 2.9f : -2.9f);
                    bool detourFound = false;
                    for (int sideIndex = 0; sideIndex < 2 && !detourFound; sideIndex++)
                    {
                        plannedWaypoint = origin + (sideIndex == 0 ? side : -side);
                        detourFound = SnapRetreatFoot212(s.Soldier, ref plannedWaypoint) &&
                            SafeLeg(s, origin, plannedWaypoint) && SafeLeg(s, plannedWaypoint, candidate);
                    }
                    if (!detourFound) { detourVeto++; continue; }
                    planned = true;
                }
                // A two-leg route costs 3 points against a direct one.
                if (planned) score -= 3f;
                if (score > best)
                { found = true; best = score; goal = candidate; waypoint = plannedWaypoint; usedWaypoint = planned; }
            }
            // Fallback: seven bearings at 33-degree steps, 2.5 units out, needing 0.4 more range;
            // the first passing one is taken unranked.
            if (!found)
                for (int n = 0; n < 7 && !found; n++)
                {
                    Vector3 bearing = Quaternion.AngleAxis(n == 0 ? 0f : (n % 2 == 1 ? 1f : -1f) * ((n + 1) / 2) * 33f, Vector3.up) * away;
                    Vector3 candidate = origin + bearing * 2.5f;
                    if (FlatDistance(candidate, threat) < FlatDistance(origin, threat) + 0.4f) continue;
                    if (!SnapRetreatFoot212(s.Soldier, ref candidate) || !SafeLeg(s, origin, candidate)) continue;
                    goal = candidate; waypoint = origin; usedWaypoint = false; found = true;
                }
            Vector3 escape;
            if (!found && TryShortEscape211(s, origin, away, threat, out escape))
            { found = true; goal = escape; waypoint = origin; usedWaypoint = false; }
            // Footholds of 0.70 then 1.05 units over 13 bearings; the only range rule is not
            // ending more than 0.05 closer.
            for (int bandIndex = 0; bandIndex < footholdLengths216.Length && !found; bandIndex++)
                for (int n = 0; n < 13 && !found; n++)
                {
                    float angle = n == 0 ? 0f : ((n % 2 == 1 ? 1f : -1f) * ((n + 1) / 2) * 25f);
                    Vector3 candidate = origin + Quaternion.AngleAxis(angle, Vector3.up) * away * footholdLengths216[bandIndex];
                    if (FlatDistance(candidate, threat) + 0.05f < FlatDistance(origin, threat)) continue;
                    if (!SnapRetreatFoot212(s.Soldier, ref candidate) || !SafeLeg(s, origin, candidate)) continue;
                    found = true; goal = candidate; waypoint = origin; usedWaypoint = false;
                }
            // 0.6.331: a close but valid step may legitimately be genuinely
            // lateral at the threat range when all outward strides are blocked.
            // Never above the pre-step range, and do not demand another meter
            // of escape: rolling meshes and sloped spike facets can make that
            // nonexistent code margin stall Regrouping forever. The ranked and
            // short-escape candidates still resume the preferred outward bearing.
            for (int n = 0; n < 8 && !found; n++)
            {
                // Last stage: a 1.5-unit step at +/-90, 115, 140 or 165 degrees that stays at
                // least 3 from the threat, then a 3.5-unit continuation straight out or 45 degrees
                // off that must end 0.55 beyond the starting range; the step becomes the waypoint.
                float perpendicular = (n % 2 == 0 ? 1f : -1f) * (90f + (n / 2) * 25f);
                Vector3 candidate = origin + Quaternion.AngleAxis(perpendicular, Vector3.up) * away * 1.5f;
                if (FlatDistance(candidate, threat) < 3f) continue;
                if (!SnapRetreatFoot212(s.Soldier, ref candidate) || !SafeLeg(s, origin, candidate)) continue;
                for (int case337 = 0; case337 < 3 && !found; case337++)
                {
                    float outward = case337 == 1 ? 45f : (case337 == 2 ? -45f : 0f);
                    Vector3 continuation = candidate + Quaternion.AngleAxis(outward, Vector3.up) * away * 3.5f;
                    if (FlatDistance(continuation, threat) < FlatDistance(origin, threat) + 0.55f) continue;
                    if (!SnapRetreatFoot212(s.Soldier, ref continuation) || !SafeLeg(s, candidate, continuation)) continue;
                    waypoint = candidate; goal = continuation; usedWaypoint = found = true;
                }
            }
            // Success starts the progress window (first check after 1.8 s) and measures the
            // remaining distance to the first leg end.
            if (found) { acceptedRoutes217++; s.StartPoint = origin; s.Goal = goal; s.HasGoal = true; s.Waypoint = waypoint; s.HasWaypoint = usedWaypoint; s.LastPosition = origin; s.NextProgress = Time.time + 1.8f; s.LastProgressDistance = FlatDistance(origin, s.HasWaypoint ? s.Waypoint : s.Goal); s.LastWalkRequests209 = s.NativeWalkRequests; s.RouteStatus = usedWaypoint ? "two checked legs" : "checked direct leg";
                if (Diagnostics && s == watched) Debug.Log("[MelsavelMorale219][ROUTE] id=" + s.Soldier.GetInstanceID() + " " + (usedWaypoint ? "two-leg" : (FlatDistance(origin,goal) < 3.05f ? "short-step" : "direct")) + " start=" + origin.ToString("F1") + " goal=" + goal.ToString("F1") + " dist=" + FlatDistance(origin,goal).ToString("F1") + " failed=" + s.RouteFailures); }
            else { failedRoutes217++; s.RouteFailures++;
                // With no goal left, two such failures make Observe206 start the recovery handoff.
                if (Diagnostics && s == watched) Debug.Log("[MelsavelMorale219][ROUTE] id=" + s.Soldier.GetInstanceID() + " no reachable route; failed=" + s.RouteFailures + " rejectedThreat=" + veto + " rejectedGround=" + groundVeto + " rejectedDetour=" + detourVeto + " blockedDirect=" + spaceVeto + " lastLegVeto=" + s.LastRouteVeto + " colliderId=" + s.BlockerId + " blocker=" + s.BlockerName216 + " foot=" + origin.ToString("F1")); s.RouteStatus = "no checked exit; awaiting recovery handoff"; }
        }

        /// <summary>
        /// Checks a withdrawing soldier against its route: switches from waypoint to goal, detects
        /// arrival, and every 1.65 s judges whether it closed on the leg end. Two poor windows in a
        /// row, or one window with no native stride request, count as a failure: the bearing is
        /// remembered for 9 s and a replan is allowed after 0.25 s.
        /// </summary>
        private static void MonitorProgress206(State s)
        {
            if (s.Mode != Phase.Retreating && s.Mode != Phase.Regrouping) return;
            Vector3 p = Center(s.Soldier);
            if (!s.HasGoal) return;
            Vector3 nearestTarget = s.HasWaypoint ? s.Waypoint : s.Goal;
            // Within 0.55 of the waypoint the second leg starts with a fresh 1.4 s window.
            if (FlatDistance(p, nearestTarget) < 0.55f && s.HasWaypoint)
            {
                s.HasWaypoint = false; s.LastProgressDistance = FlatDistance(p, s.Goal);
                s.NextProgress = Time.time + 1.4f; ResetMovementWindow212(s, p, s.LastProgressDistance);
            }
            // 0.6.331: a short checked step legitimately turns away from its
            // weak-code alignment vector. That outcome is final, not an oscillating
            // horizontal slide; arrival must not wait for the old long-run 2.15u.
            if (FlatDistance(p, s.Goal) < (FlatDistance(s.StartPoint, s.Goal) < 3.1f ? 0.30f : 2.15f) && !s.HasWaypoint)
            { s.HasGoal = false; s.PoorProgressWindows219 = 0; s.NextRoute = s.Mode == Phase.Regrouping ? float.PositiveInfinity : 0f; s.RouteStatus = s.Mode == Phase.Regrouping ? "holding at rally" : "leg complete"; if (s.Mode == Phase.Retreating && Time.time >= s.HoldUntil && FlatDistance(p,s.RetreatAnchor219) >= 12f && s.NearestEnemy >= s.RetreatSafeRange219) ChangeMode(s,Phase.Regrouping,"completed sustained withdrawal"); return; }
            // Arrival is handled before this point: 0.30 for routes shorter than 3.1, 2.15
            // otherwise. Regrouping then stops planning, while Retreating may plan again at once
            // and becomes Regrouping if the hold is over, the anchor is 12 or more away and the
            // enemy is beyond the safe range.
            if (Time.time < s.NextProgress) return;
            s.NextProgress = Time.time + 1.65f;
            float moved = FlatDistance(p, s.LastPosition), remaining = FlatDistance(p, s.HasWaypoint ? s.Waypoint : s.Goal);
            // Closing is how much nearer the leg end got during the window; strides is how many
            // native walk requests AdjustStride saw.
            float closing = s.LastProgressDistance - remaining;
            int strides = s.NativeWalkRequests - s.LastWalkRequests209;
            s.LastMoved = moved; s.LastClosing = closing; s.LastMotorSamples = strides;
            if (Diagnostics && s == watched && Time.time >= s.NextProgressLog209)
            {
                s.NextProgressLog209 = Time.time + 2.7f;
                Debug.Log("[MelsavelMorale219][PROGRESS] id=" + s.Soldier.GetInstanceID() + " state=" + s.Mode + " delta=" + moved.ToString("F2") + " goalClosing=" + closing.ToString("F2") + " strides=" + strides + " retreatDistance=" + FlatDistance(p,s.RetreatAnchor219).ToString("F1") + " safeRange=" + s.RetreatSafeRange219.ToString("F1") + " threatRange=" + s.NearestEnemy.ToString("F1") + " motorSuspended=" + (s.UnifiedWalker219 != null && !s.UnifiedWalker219.enabled) + " rotationTargetReads=" + s.RotationSamples + " torsoRouteDot=" + s.FacingDot.ToString("F2") + " torsoForwardSpeed=" + s.ForwardSpeed.ToString("F2") + " torsoSideSpeed=" + s.SideSpeed.ToString("F2") + " lookRedirects=" + s.RedirectedLooks220 + " unifiedFiltered=" + s.RejectedAssists + " goal=" + s.Goal.ToString("F1"));
            }
            // Under 0.28 units of closing is a poor window: going from 2.0 to 1.8 remaining closes
            // 0.2 and counts.
            if (closing < 0.28f)
            {
                // 0.6.329: the original 1.38u expectation could be read during
                // a legitimate leg transition or startup integration and burn
                // a valid watched actor's whole route budget. Confirm a closing
                // leg, but treat zero walk requests as a stalled decision window.
                s.PoorProgressWindows219++;
                if (s.PoorProgressWindows219 >= 2 || strides == 0)
                {
                    s.RouteFailures++;
                    if (s.FailedLegs == null) s.FailedLegs = new FailedLeg[3];
                    // The stored bearing is the flat direction from the current position to the
                    // leg end, with slots used round-robin over three entries.
                    s.FailedLegs[s.NextFailedLeg] = new FailedLeg { Origin = p, Bearing = Vector3.ProjectOnPlane(nearestTarget - p, Vector3.up).normalized, Until = Time.time + 9f };
                    s.NextFailedLeg = (s.NextFailedLeg + 1) % s.FailedLegs.Length;
                    s.HasWaypoint = s.HasGoal = false; s.NextRoute = Time.time + 0.25f;
                    s.RouteStatus = strides == 0 ? "no native stride seen; retrying" : "two stalled movement windows; replanning";
                    s.PoorProgressWindows219 = 0;
                }
                else s.RouteStatus = "correcting drift on checked route";
            }
            else { s.RouteFailures = 0; s.PoorProgressWindows219 = 0; }
            // 0.6.329: the immutable goal loses this controller's travel vector
            // when Unified's assist filter calls the native step instead.
            ResetMovementWindow212(s, p, FlatDistance(p, s.HasWaypoint ? s.Waypoint : s.Goal));
        }
        // 0.6.329: every checked step starts a fresh progress judgment.
        private static void ResetMovementWindow212(State s, Vector3 at, float remaining)
        {
            // Starts a new progress window at the given position and remaining distance.
            s.LastPosition = at; s.LastProgressDistance = remaining; s.LastWalkRequests209 = s.NativeWalkRequests;
        }


        /// <summary>
        /// Decides whether a Pressured soldier retreats now. Conditions hold when it did not just
        /// enter Pressured this tick, is in engaged contact and resolve is below threshold; they
        /// must last the dwell time, and the resume cooldown must have passed. With dwell 2.8 and
        /// ticks about 1.2 s apart, the third qualifying tick reaches 3.6 and triggers.
        /// </summary>
        private static bool AccumulateRetreat227(State s, bool justPressured, bool danger, float dt, float resolve,
                                                 float threshold, float dwell, float now)
        {
            bool immediate = !justPressured && danger && resolve < threshold;
            // Two seconds of uncertainty forces 4.8 seconds of safety. Four seconds
            // of contrary observations preempts the bounded verified route without
            // cancelling an already checked leg.
            s.PressureDuration210 = immediate
                ? Mathf.Min(12f, s.PressureDuration210 + dt)
                : Mathf.Max(0f, s.PressureDuration210 - 2f * dt);
            // The duration above gains dt while conditions hold (capped at 12) and loses 2 x dt
            // otherwise, never going below zero.
            return immediate && s.PressureDuration210 >= dwell && now > s.ResumeCooldown;
        }

        // 0.6.227: localized momentum and recorded support bridge nearby deaths.
        // Friendly strength loss is a small correction; danger itself and armor remain supreme.
        private static void UpdateResolve227(State s, FightingLine line, float hp, float losses, float hits, int blasts,
                                             float range, bool armor, float dt, out float recovery, out float stress,
                                             out float resolve, out float threshold, out float dwell, out float ratio,
                                             out bool danger)
        {
            // Support is not an instantaneous census: comrades may be moving on
            // an unchecked route, focused by armor, or catching each other up.
            s.RememberedSupport = Mathf.Max(line.FriendlyStrength, s.RememberedSupport * Mathf.Exp(-dt / 3f));
            // Support is the larger of current strength and the decaying remembered strength;
            // ratio divides enemy strength by it, with a floor of 1.
            float support = s.RememberedSupport;
            ratio = line.EnemyStrength / Mathf.Max(1f, support);
            // Unsupported when standing enemies outnumber standing friends, self included.
            bool unsupported = line.StandingEnemies > line.StandingFriends;
            bool collapsed = support < 2.6f && unsupported && ratio > 1.30f;
            bool contact = range <= 56f;
            // Hurt: under 32 percent health, under 50 percent with a fresh wound, or a larger
            // fresh wound while unsupported, targeted by two or more, or facing armor.
            bool hurt = hp < 0.32f || (hp < 0.50f && s.RecentWound > 0.12f) || (s.RecentWound > 0.20f && (unsupported || line.EnemiesAimingHere >= 2 || armor));
            bool focused = line.EnemiesAimingHere >= 2 && (s.RecentWound > 0.05f || range < 12f);
            bool attacked = hits > 0.35f || s.RecentWound > 0.05f || line.EnemiesAimingHere >= 2;
            // Outmatched above ratio 1.7, above 1.3 when attacked, or above 0.85 when standing
            // enemies outnumber friends 1.7 to 1, number at least four, and the soldier is
            // attacked.
            bool outmatched = ratio > 1.70f || (ratio > 1.30f && attacked) || (ratio > 0.85f && line.StandingEnemies > 1.7f * line.StandingFriends && line.StandingEnemies >= 4f && attacked);
            // At most two blasts count per tick.
            s.BlastExposure = Mathf.Min(4f, s.BlastExposure * Mathf.Exp(-dt / 4f) + Mathf.Min(2, blasts));
            bool suppressed = s.BlastExposure > 1.65f;
            // Heavy loss needs at least 2 weighted losses making up over 27 percent of support
            // plus losses.
            bool heavyLoss = losses >= 2f && losses / (support + losses) > 0.27f;
            // 0.6.303 supersedes 0.6.295's drain-on-dt. A local death is real
            // in the first moments but progressively less diagnostic with
            // distance; one close approved mortar salvo may exceed the
            // immediate-retreat threshold while a distant same-position
            // ambient kill sequence is absorbed by the existing fight.
            float casualtyEffect = 5f + 18f / (1f + support * 0.45f);
            // Shock drains 2.4 per second, then adds losses times casualtyEffect, 5 + 18 / (1 +
            // 0.45 x support). Support 2 gives about 14.47; one full-weight loss at Determination
            // 0.5 adds 14.47 x 0.98, about 14.2, cut by 20 percent when fortified.
            s.CasualtyShock = Mathf.Min(40f, Mathf.Max(0f, s.CasualtyShock - dt * 2.4f) +
                losses * casualtyEffect * (1.12f - 0.28f * s.Determination) *
                (s.Fortified ? 0.8f : 1f));
            // Unmistakable contact: within 56 and hit, wounded, blasted, taking heavy losses, with
            // an enemy inside 12, or armor inside 22. It cancels the rallied exemption below.
            bool unmistakable = contact && (hits > 0.35f || s.RecentWound > 0.05f || blasts > 0 || heavyLoss || range < 12f || (armor && range < 22f));
            // 0.6.338 restores the infantry culling armor exemption as a
            // proximity-scaled threat estimate. One bazooka re-approaches while
            // its Bazooka reload and visible aiming window both expire; distant
            // armor is never free to pin a healthy infantry squad in place.
            // Its threat is still distinct from enemy infantry aiming.
            bool underFire = contact && (line.EnemiesAimingHere >= 2 || (outmatched && (range < 28f || ratio > 2.5f)) || (armor && range < 32f));
            // 0.6.341: one timestamp is sufficient local memory that attackers
            // have stopped pressing this soldier. Resume normal aggression while
            // that memory holds; ignore its own friendly-fire simulation, motion
            // and blasts so those effects do not create an exercise-only lock.
            if (s.HasRallied341 && s.Mode != Phase.Retreating) s.RallyPressure341 = underFire ? s.RallyPressure341 + dt : 0f;
            // A rallied soldier outside Retreating that has been under fire for less than 3.5 s
            // keeps danger and stress at zero until something unmistakable happens.
            bool approaching = s.HasRallied341 && s.Mode != Phase.Retreating && !unmistakable && s.RallyPressure341 < 3.5f;
            // <72 health: no other feedback is needed to begin nearest-cover
            // withdrawal or re-entry to REGROUPING. Contact alone cannot refill
            // morale: cohesion, armor, approach and intact health lacked judgment.
            danger = contact && (outmatched || hurt || focused || armor || suppressed ||
                                (collapsed && (line.EnemyStrength >= 1f || s.RecentWound > 0.04f)) ||
                                (s.CasualtyShock > 18f &&
                                             (heavyLoss || support < 4f ||
                                              ratio > 1.05f)));
            // Stress adds a fixed amount per condition while in contact; outmatched adds 5.5 plus
            // the ratio up to 3. Outmatched at ratio 2 and hurt gives 7.5 + 4.1 = 11.6.
            stress = contact ? (outmatched ? 5.5f + Mathf.Min(3f, ratio) : 0f) +
                (suppressed ? 4.2f : 0f) + (armor ? 5.2f : 0f) + (hurt ? 4.1f : 0f) +
                (focused ? 2.8f : 0f) + (collapsed ? 3.8f : 0f) +
                (range < 12f ? 1.2f : 0f) : 0f;
            // The first matching condition in this order names the reason, reused in the retreat
            // log and as the transition reason.
            s.PressureReason = !contact ? "no contact" :
                armor ? "unsupported armor" :
                hurt ? "wounded under threat" :
                outmatched ? "outmatched" :
                focused ? "focused engagement" :
                suppressed ? "repeated blasts" :
                collapsed ? "isolated" :
                s.CasualtyShock > 18f && danger ? "casualties under pressure" :
                "holding";
            // A healthy, unwounded soldier with few hits, no losses, little shock, no armor and
            // little blast exposure is never in danger, whatever the strength numbers.
            if (hp >= 0.8f && s.RecentWound < 0.05f && hits <= 0.35f && losses <= 0f && s.CasualtyShock < 7f && !armor &&
                s.BlastExposure < 0.5f)
            { danger = false; stress = 0f; s.PressureReason = "holding on approach"; }
            if (approaching) { danger = false; stress = 0f; s.PressureReason = "rallied; no confirmed pressure"; }
            if (s.Fortified) stress *= 0.8f;
            // While withdrawing, threats beyond 12u weigh far less.
            if (s.Mode == Phase.Retreating && range > 12f) stress *= 0.32f;

            // Recovery per second is 5.8 out of contact, 1.1 in danger, else 3.4; below it gains 2
            // in Regrouping with support of 2 or more and no armor, and 3 while Retreating.
            recovery = !contact ? 5.8f : (danger ? 1.1f : 3.4f);
            // 0.6.273: real rally hysteresis. A fully cohesive squad (standing support
            // outnumbering the current danger by four) recovers morale far faster
            // during REGROUPING/holding; ordinary holding remains the base rate.
            if (s.Mode == Phase.Regrouping && support >= 2f && !armor)
                recovery += 2f;
            // 0.6.322: the old 0.6.218 UNDER ATTACK HUD's 10 deaths/20s threshold becomes
            // a live recovery curse. Infantry must retain a little morale while broken
            // or casualty memory can leave it below 12 forever and deadlock spacing.
            float retreatFloor = s.Mode == Phase.Retreating ? 3f : 0f;
            recovery += retreatFloor;
            // Event impact is subtracted once per tick: 3 per weighted hit over the square root of
            // support (at least 1), plus 2 per blast, capped at 9. One hit with support 4 costs
            // 1.5.
            float impact = Mathf.Min(9f, hits * 3f / Mathf.Sqrt(Mathf.Max(1f, support)) + blasts * 2f);
            float old = s.Morale;
            // In Pressured with stress 11.6, recovery 1.1, dt 1.2 and impact 1.5, the meter drops
            // (11.6 - 1.1) x 1.2 + 1.5 = 14.1.
            s.Morale = Mathf.Clamp(s.Morale + (recovery - stress) * dt - impact, 0f, 100f);
            if (s.Mode == Phase.Retreating)
            {
                // Retreating time accumulates across ticks; at 20 s the meter is set to 100 once,
                // and leaving Retreating resets both the timer and the one-time flag.
                s.ArcadeRetreatElapsed273 += Mathf.Max(0f, dt);
                if (!s.ArcadeRefillUsed273 && s.ArcadeRetreatElapsed273 >= 20f)
                {
                    float beforeRefill = s.Morale;
                    s.Morale = 100f;
                    s.ArcadeRefillUsed273 = true;
                    Debug.Log("[MelsavelMorale273][REFILL] id=" + s.Soldier.GetInstanceID() + " elapsed=" + s.ArcadeRetreatElapsed273.ToString("F2") + " before=" + beforeRefill.ToString("F2") + " after=100.00");
                }
            }
            else { s.ArcadeRetreatElapsed273 = 0f; s.ArcadeRefillUsed273 = false; }
            // 0.6.272: expose every deterministic phase/time term independently so
            // FEEL of MORALE can be separated from exercise actors and strategic AI.
            if (Diagnostics && (watched == s || Mathf.Abs(s.Morale - old) >= 5f))
                Debug.Log("[MelsavelMorale272][METER] id=" + s.Soldier.GetInstanceID() + " t=" + Time.time.ToString("F2") +
                    " state=" + s.Mode + " before=" + old.ToString("F2") + " after=" + s.Morale.ToString("F2") +
                    " elapsed=" + dt.ToString("F2") + " recovery=" + (recovery * dt).ToString("F2") +
                    " ongoingDeduction=" + (stress * dt).ToString("F2") + " eventDeduction=" + impact.ToString("F2") +
                    " arcadeBonus=" + (retreatFloor * dt).ToString("F2"));
            // Resolve subtracts casualty shock, up to 14 for missing health and 12 times the
            // recent wound from the meter. Morale 70, shock 10, half health and wound 0.1 give 70
            // - 10 - 7 - 1.2 = 51.8.
            resolve = s.Morale - s.CasualtyShock - 14f * (1f - hp) - 12f * s.RecentWound;
            // Threshold lies between 52 and 64, lower for determined soldiers and 4.5 lower when
            // fortified; Determination 0.5 gives 58, so the 51.8 above is under it. Dwell is 1.45
            // or 2.8 s plus up to 1.4.
            threshold = 52f + (1f - s.Determination) * 12f - (s.Fortified ? 4.5f : 0f);
            // Armor and wounds catch up immediately; ordinary pressure needs a longer bell.
            dwell = ((hurt || armor || ratio > 2f) ? 1.45f : 2.8f) + 1.4f * s.Determination;
        }

        /// <summary>
        /// Per-soldier tick, called often but acting only after NextTick. The first call creates
        /// the State and returns; later calls gather nearby counts, wounds and new events, update
        /// the meter through UpdateResolve227, and then drive phase changes, return fire, progress
        /// checks and route planning.
        /// </summary>
        internal static void Observe206(Unit soldier)
        {
            if (!hooksActive || !Alive(soldier)) return;
            int id = soldier.GetInstanceID();
            State existing;
            // The throttle check comes before Eligible so skipped calls stay cheap.
            if (states.TryGetValue(id, out existing) && Time.time < existing.NextTick) return;
            if (!Eligible(soldier)) { return; }
            State s;
            if (!states.TryGetValue(id, out s))
            {
                // The ID times a fixed constant, wrapped to 32 bits and divided by 2^32, gives a
                // repeatable value in [0,1) for each unit.
                float determination = (float)(unchecked((uint)(id * 0x9E3779B1)) / 4294967296.0);
                s = new State { Soldier = soldier, Determination = determination,
                                PhaseSince216 = Time.time,
                                LastHealthFraction = Mathf.Clamp01(soldier.data.health / Mathf.Max(0.1f, soldier.data.maxHealth)),
                                Morale = 78f + determination * 20f,
                                LastEvent = eventSequence, StartPoint = Center(soldier), Mode = Phase.Confident, LastPosition = Center(soldier),
                                NextCoverCheck = Time.time + 3f + determination, PreviousTick = Time.time,
                                NextTick = Time.time + determination * 0.65f, Fortified = NearCover(soldier, Center(soldier)) };
                s.PreviousDisplayedMorale270 = s.Morale;
                states.Add(id, s);
                if (Diagnostics) Debug.Log("[MelsavelMorale270][INIT] id=" + id + " t=" + Time.time.ToString("F2") + " score=" + s.Morale.ToString("F1"));
                // The creating call does no evaluation; the first real tick comes within 0.65 s.
                return;
            }
            s.PreviousDisplayedMorale270 = s.Morale;
            s.SampleNumber270++;
            // dt is capped at 3 s so a long gap between ticks cannot apply more than three seconds
            // of recovery or stress.
            float dt = Mathf.Clamp(Time.time - s.PreviousTick, 0f, 3f);
            s.PreviousTick = Time.time;
            s.NextTick = Time.time + 1.1f + s.Determination * 0.32f;

            int friends, enemies, eTanks, fTanks; float nearestEnemy; Vector3 danger, support;
            // The third out value is friendly tanks and the fourth enemy tanks, in the callee's
            // order.
            CountNearby206(s, out friends, out enemies, out fTanks, out eTanks, out nearestEnemy, out danger, out support);
            s.NearestEnemy = nearestEnemy;
            FightingLine line = AssessFightingLine(s);
            float health = Mathf.Clamp01(soldier.data.health / Mathf.Max(0.1f, soldier.data.maxHealth));
            // A wound is only a drop in health fraction since the last tick; healing yields zero,
            // not a negative value.
            float wound = Mathf.Max(0f, s.LastHealthFraction - health);
            s.LastHealthFraction = health;
            s.RecentWound = Mathf.Clamp01(s.RecentWound * Mathf.Exp(-dt / 5f) + wound);
            float losses = 0f, hits = 0f; int lossEvents = 0, hitEvents = 0, blasts = 0; Vector3 ownBlast = Center(soldier), losingBlast = Vector3.zero;
            // Walks events from newest to oldest and stops at the first one already consumed;
            // events pruned by Refresh206 before this tick are never seen.
            for (int e = events206.Count - 1; e >= 0; e--)
            {
                BattlefieldEvent ev = events206[e];
                if (ev.Sequence <= s.LastEvent) break;
                float d = FlatDistance(ownBlast, ev.Position);
                if (d > 22f) continue;
                // Blasts count when the 3D distance is within their radius plus 1.5, regardless of
                // team; the first one's position is kept as a fallback danger point.
                if (ev.BlastRadius > 0f)
                {
                    // 0.6.303 activated: this accepted mortar/grenade/rocket
                    // detonation is explosive shrapnel no matter whether its
                    // owning grid cell is the soldier's own or an adjacent one.
                    // Do not let a close local death blind the suppression path
                    // from seeing an equally local explosion.
                    if (Vector3.Distance(ownBlast, ev.Position) <= ev.BlastRadius + 1.5f)
                    { if (blasts == 0) losingBlast = ev.Position; blasts++; }
                }
                else if (ev.Team == soldier.Team.GetHashCode())
                {
                    // 0.6.227: the distant central heavyLoss flag is current Chaos armor
                    // calibration evidence. Continue accumulating local trauma only.
                    float local = Mathf.Lerp(1f, 0.18f, d / 22f);
                    // Own-team losses and hits are weighted from 1 at the soldier down to 0.18 at
                    // 22 units, so 11 units gives 0.59. Enemy-team losses and hits are ignored.
                    if (ev.Loss) { lossEvents++; losses += local; }
                    else { hitEvents++; hits += local; }
                }
            }
            // Marks every event up to now as consumed, including those skipped for distance.
            s.LastEvent = eventSequence;
            // Cover is rechecked every 3 + Determination seconds.
            if (Time.time >= s.NextCoverCheck) { s.NextCoverCheck = Time.time + 3f + s.Determination; s.Fortified = NearCover(soldier, ownBlast); }
            // 0.6.217: Total visible threat includes mobile firing units. The danger
            // location is estimated attacker slightly behind the soldier on the same
            // violent vector, rather than another location in local trauma.
            DataHandler target = soldier.data.targetData;
            // The soldier's own hostile target within 56 becomes the danger point when closer than
            // the grid's nearest enemy.
            if (target != null && Alive(target.unit) && target.unit.Team != soldier.Team)
            {
                Vector3 targetPoint = Center(target.unit);
                float targetRange = FlatDistance(ownBlast, targetPoint);
                if (targetRange <= 56f && targetRange < nearestEnemy) { nearestEnemy = targetRange; danger = targetPoint; }
            }
            s.NearestEnemy = nearestEnemy;
            // Armor pressure means more enemy than friendly tanks within 27, unless the soldier
            // carries an anti-tank weapon.
            bool armor = eTanks > fTanks && !MelsavelInfantryATWeapon204.CarriedBy(soldier);
            // Any fresh loss, hit or blast this tick. When no enemy was found but such evidence
            // exists (or a wound, shock, aimers or blast exposure), danger falls back to the
            // fighting line's nearest enemy within 56, or to the first blast.
            bool blasted = lossEvents + hitEvents + blasts > 0;
            // 0.6.303 activated: a close accepted blast or accuracy simulation
            // may precede the iterator's first target by a physics frame. Keep
            // the position that contributed to blast memory so it can open the
            // same local emergency even before target_data becomes visible.
            if (nearestEnemy >= 1000f && (blasted || s.RecentWound > 0.04f || s.CasualtyShock >= 7f || line.EnemiesAimingHere > 0 || s.BlastExposure > 0.5f))
            { if (line.NearestEnemyDistance <= 56f) { danger = line.NearestEnemyPosition; nearestEnemy = line.NearestEnemyDistance; } else if (blasts > 0) { danger = losingBlast; nearestEnemy = FlatDistance(ownBlast, danger); } s.NearestEnemy = nearestEnemy; }
            {
                // 0.6.303: accepted mortar/AH-1 blast evidence activates even
                // without taking a wound. The pass-through before 0.6.295 was
                // only proof that the module linked at idle.
                float recovery, stress, resolve, threshold, dwell, ratio; bool underFire;
                // The last out value is UpdateResolve227's danger flag, held here as underFire; it
                // drives both pressure entry and engaged contact.
                UpdateResolve227(s, line, health, losses, hits, blasts, nearestEnemy, armor, dt,
                                 out recovery, out stress, out resolve, out threshold, out dwell, out ratio, out underFire);
                if (Diagnostics && (watched == s || Mathf.Abs(s.Morale - s.PreviousDisplayedMorale270) >= 10f))
                    Debug.Log("[MelsavelMorale270][SCORE] id=" + id + " t=" + Time.time.ToString("F2") +
                        " sample=" + s.SampleNumber270 + " dt=" + dt.ToString("F2") +
                        " score=" + s.PreviousDisplayedMorale270.ToString("F1") + " -> " + s.Morale.ToString("F1"));
                // Armor/cover/health thresholds conclusively summarise the other
                // explicit panic drivers; morale stays one timestamped phase check.
                float panic = 58f + (1f - s.Determination) * 8f;
                // Confident turns Pressured when under fire, when blasted with resolve under 74,
                // or when resolve is under 59.
                bool pressuredState = underFire || (blasted && resolve < 74f) || resolve < 59f;
                // Engaged means an enemy or fallback danger point was found, not the 1000 default.
                bool engaged = nearestEnemy < 1000f;
                bool engagedContact = engaged && underFire;
                // A blocked retreater with no route that has fully recovered (morale 95 or more,
                // resolve 8 over threshold, hold over, no blasts or armor) drops back to Pressured
                // with a 9.5 s cooldown.
                if (s.Mode == Phase.Retreating && !s.HasGoal && ((s.Recovery363 || s.RouteFailures >= 2)))
                { if (Time.time >= s.HoldUntil && s.Morale >= 95f && resolve >= threshold + 8f && !blasted && !armor) { if (Diagnostics) Debug.Log("[MelsavelMorale363][RECOVERED_EXIT] id=" + id + " morale=" + s.Morale.ToString("F1") + " failures=" + s.RouteFailures); s.ResumeCooldown = Mathf.Max(s.ResumeCooldown, Time.time + 9.5f); ChangeMode(s, Phase.Pressured, "recovered morale; blocked withdrawal released"); return; } }
                // During the recovery window native AI moves the soldier. Afterwards, with no
                // enemy, no blasts and the hold over, it returns to Pressured; otherwise, with an
                // enemy present, one replan is tried, success ends recovery, and any other outcome
                // opens another 4.5 s window.
                if (s.Mode == Phase.Retreating && s.Recovery363)
                {
                    if (Time.time < s.RecoveryUntil363) return;
                    if (!engaged && !blasted && Time.time >= s.HoldUntil)
                    { s.ResumeCooldown = Mathf.Max(s.ResumeCooldown, Time.time + 9.5f); ChangeMode(s, Phase.Pressured, "blocked withdrawal; local danger cleared"); return; }
                    if (engaged) PlanRetreat206(s, danger, support);
                    if (s.HasGoal) { EndRecovery363(s); return; }
                    if (Diagnostics) Debug.Log("[MelsavelMorale363][RETRY] id=" + id + " moved=" + FlatDistance(ownBlast, s.RecoveryOrigin363).ToString("F2") + " failures=" + s.RouteFailures);
                    s.RecoveryOrigin363 = ownBlast; s.RecoveryUntil363 = Time.time + 4.5f;
                    s.NextRoute = Mathf.Max(s.NextRoute, s.RecoveryUntil363);
                    s.RouteStatus = "normal navigation recovery; retry pending";
                    return;
                }
                // startRetreat only moves Confident to Pressured; AccumulateRetreat227 ignores
                // that tick, so retreat needs at least one more.
                bool startRetreat = s.Mode == Phase.Confident && pressuredState;
                if (startRetreat) ChangeMode(s, Phase.Pressured, "sustained local pressure");
                if (s.Mode == Phase.Pressured)
                {
                    bool immediate = AccumulateRetreat227(s, startRetreat, engagedContact, dt, resolve,
                                                          threshold, dwell, Time.time);
                    // Decision lines are logged at most every 4 s per soldier, for the watched
                    // soldier or, with none watched, for IDs divisible by 17.
                    bool logThis = Diagnostics && Time.time >= s.NextPressureLog210 &&
                                   ((watched == s) || (watched == null && (id % 17) == 0));
                    if (immediate || logThis)
                    {
                        s.NextPressureLog210 = Time.time + 4.0f;
                        string line227 = "[DECISION227] id=" + id +
                            " enter=" + immediate + " reason=" + s.PressureReason +
                            " hp=" + health.ToString("F2") + " standing=" + line.StandingFriends + "/" + line.StandingEnemies +
                            " support=" + line.FriendlyStrength.ToString("F1") + " opposition=" + line.EnemyStrength.ToString("F1") +
                            " withdrawingClose=" + line.WithdrawingFriendsClose + " aimedAt=" + line.EnemiesAimingHere +
                            " losses=" + lossEvents +
                            " shock=" + s.CasualtyShock.ToString("F1") + " M=" + s.Morale.ToString("F1") + " resolve=" + resolve.ToString("F1") + " threshold=" + threshold.ToString("F1") +
                            " danger=" + engagedContact + " supportMemory=" + s.RememberedSupport.ToString("F1") +
                            " wound=" + s.RecentWound.ToString("F2") + " armor=" + armor + " blastExposure=" + s.BlastExposure.ToString("F1") +
                            " range=" + nearestEnemy.ToString("F1") + " dwell=" + s.PressureDuration210.ToString("F1") + "/" + dwell.ToString("F1");
                        // Once the exact reason is known, this is the
                        // unconditional one-line WHY WITHDRAWAL grep tier.
                        if (Diagnostics && immediate) Debug.Log(line227);
                        else Log206(line227);
                    }
                    // From Pressured, Confident needs a calm streak (not pressured, no engaged
                    // contact, no fresh events, shock under 4) of 4.8 s, a meter of 82 or more and
                    // 6.5 s in the phase; any non-calm tick restarts the streak.
                    if (immediate) ChangeMode(s, Phase.Retreating, s.PressureReason);
                    else if (!pressuredState && !engagedContact && !blasted && s.CasualtyShock < 4f)
                    {
                        // 0.6.221: local cohesion can process the immediate casualty;
                        // confidence still requires visible contact to end.
                        if (s.CalmSince216 <= 0f) s.CalmSince216 = Time.time;
                        if (s.Morale >= 82f && Time.time - s.CalmSince216 >= 4.8f && Time.time - s.PhaseSince216 >= 6.5f)
                            ChangeMode(s, Phase.Confident, "sustained calm");
                    }
                    else s.CalmSince216 = 0f;
                }
                else if (s.Mode == Phase.Retreating || s.Mode == Phase.Regrouping)
                {
                    // Return fire may start or continue first; while a pause is active, progress
                    // checks are skipped so standing still is not judged as stalling.
                    ConsiderReturnFire(s, health, eTanks);
                    if (!ReturningFire(s)) MonitorProgress206(s);
                    if (s.Mode == Phase.Retreating && !ReturningFire(s) && !engaged && !blasted && Time.time >= s.HoldUntil)
                    {
                        // Retreating becomes Regrouping when no enemy or blast is present and the
                        // hold is over, once 8 units from the anchor or 5 s after the hold.
                        if (FlatDistance(ownBlast, s.RetreatAnchor219) >= 8f || Time.time >= s.HoldUntil + 5f) ChangeMode(s, Phase.Regrouping, "local danger cleared after withdrawal");
                    }
                    // 0.6.221: REGROUPING may not become a permanent resume latch.
                    // Direct fire and blasts can return it to withdrawal.
                    if (s.Mode == Phase.Regrouping && engagedContact && resolve < threshold && (nearestEnemy < 9f ||
                        armor || Time.time >= s.HoldUntil))
                    { if (Diagnostics) Debug.Log("[DECISION227] id=" + id + " rally threatened: " + s.PressureReason + " resolve=" + resolve.ToString("F1") + " threshold=" + threshold.ToString("F1") + " ratio=" + ratio.ToString("F2") + " distance=" + nearestEnemy.ToString("F1"));
                        // Regrouping returns to Retreating in engaged contact with resolve below
                        // threshold and either an enemy within 9, armor, or the hold over.
                        ChangeMode(s, Phase.Retreating, "rally position threatened"); }

                    // panic lies between 58 and 66 by Determination. Regrouping resumes combat
                    // once held and at that meter level, if contact has ended or is limited: no
                    // blast or armor, nearest enemy 13 or more, stress not above recovery.
                    if (s.Mode == Phase.Regrouping && Time.time >= s.HoldUntil && s.Morale >= panic)
                    { if (!engagedContact || (!blasted && !armor && nearestEnemy >= 13f && stress <= recovery))
                        { s.ResumeCooldown = Time.time + 6.5f; ChangeMode(s, Phase.Pressured, "regrouped; combat resumed"); } }
                }

                // With an enemy present the current leg is revalidated from the current foot
                // position: a goal more than 1 unit closer to the danger than the soldier is, or a
                // leg failing SafeLeg, drops the route and counts a failure.
                if (s.Mode == Phase.Retreating && engaged)
                {
                    if (s.HasGoal)
                    {
                        Vector3 currentFoot = GroundOrigin209(soldier);
                        Vector3 legEnd = s.HasWaypoint ? s.Waypoint : s.Goal;
                        if (FlatDistance(s.Goal, danger) < nearestEnemy - 1f || !SafeLeg(s, currentFoot, legEnd)) { s.HasGoal = s.HasWaypoint = false; s.NextRoute = 0f; s.RouteStatus = "leg obstructed or threat moved"; s.RouteFailures++; }
                    }
                    // Two failures without a route start recovery; otherwise a plan is attempted
                    // within the rate limits, and a failed plan can start recovery in the same
                    // tick.
                    if (!s.HasGoal && s.RouteFailures >= 2) BeginRecovery363(s);
                    else { PlanRetreat206(s, danger, support); if (!s.HasGoal && s.RouteFailures >= 2) BeginRecovery363(s); }
                }
                // Regrouping drops a rally leg that no longer passes SafeLeg, leaving the soldier
                // holding, and while NextRoute is still 0 tries one step toward the nearby friend
                // centroid.
                if (s.Mode == Phase.Regrouping)
                {
                    Vector3 sourceFoot = GroundOrigin209(soldier);
                    // A target hidden behind a growing mesh can become invalid after its leg
                    // validated. Replace an unsafe in-progress rally leg immediately.
                    if (s.HasGoal && !SafeLeg(s, sourceFoot, s.Goal)) { s.HasGoal = false; s.RouteStatus = "rally leg blocked; holding"; }
                    // NextRoute moves 4.5 s ahead before the check, so a rejected rally leg is not
                    // retried until it returns to 0. Friends must be more than 3 away, the step is
                    // capped at 4, and it may lose at most 0.4 of threat range.
                    if (s.NextRoute == 0f && !s.HasGoal && friends > 0 && support != Vector3.zero)
                    {
                        s.NextRoute = Time.time + 4.5f;
                        Vector3 inward = Vector3.ProjectOnPlane(support - sourceFoot, Vector3.up);
                        Vector3 goal = sourceFoot + Vector3.ClampMagnitude(inward, 4f);
                        if (inward.magnitude > 3f && (!engaged || FlatDistance(goal, danger) >= nearestEnemy - 0.4f) && SnapRetreatFoot212(s.Soldier, ref goal) && SafeLeg(s, sourceFoot, goal)) { s.Goal = goal; s.StartPoint = sourceFoot; s.HasGoal = true; s.RouteStatus = "checked rally leg"; s.NextProgress = Time.time + 1.65f; ResetMovementWindow212(s,sourceFoot,FlatDistance(sourceFoot,goal)); }
                    }
                }
            }
        }

        /// <summary>
        /// Companion walker component type, set by ConnectUnified only when the expected plugin is
        /// present; while null, SuspendUnifiedWalker219 does nothing.
        /// </summary>
        private static Type unifiedWalkerType219 = null;
        private static int unifiedPaused219;
        /// <summary>
        /// ConnectUnified runs at most once, on the first Refresh206 after install.
        /// </summary>
        private static bool checkedUnified = false;
        /// <summary>
        /// Set only when every return-fire hook installed; MayShoot234 and CheckDelayedShot234
        /// stand aside while it is false.
        /// </summary>
        private static bool returnFireReady = false;

        /// <summary>
        /// Looks up the companion infantry plugin by its plugin ID, requires the exact version
        /// checked below, loads its walker type by name (throwing if absent), and hooks its route
        /// builder with UnifiedGoal and its walk-direction check with FilterUnifiedStep. Any
        /// exception is logged and leaves the integration off.
        /// </summary>
        private static void ConnectUnified()
        {
            checkedUnified = true;
            try
            {
                PluginInfo unified;
                if (!Chainloader.PluginInfos.TryGetValue("melsavel.tabs.unifiedinfantryai", out unified)) return;
                // 0.6.317 lesson: exact visible version is necessary but not sufficient.
                Version unifiedVersion = unified.Metadata.Version;
                // Any other version logs a warning and leaves the companion walker untouched.
                if (unifiedVersion != new Version(0, 2, 8))
                {
                    Debug.LogWarning("[MelsavelMorale219] Unified Infantry AI version " + unifiedVersion + " has no verified compatibility hook.");
                    return;
                }
                // The walker type is recorded only if it derives from MonoBehaviour; the two hooks
                // below are applied either way.
                Type type = unified.Instance.GetType().Assembly.GetType("VallaTec.WalkerDetourAgent", true);
                if (typeof(MonoBehaviour).IsAssignableFrom(type)) unifiedWalkerType219 = type;
                MethodInfo route = AccessTools.Method(type, "TryBuildRoute", new[] { typeof(Vector3), typeof(Vector3) });
                MethodInfo step = AccessTools.Method(type, "SafeWalkDirection", new[] { typeof(Vector3), typeof(Vector3), typeof(float) });
                if (route == null || step == null) throw new MissingMethodException("Unified 0.2.8 navigation API");
                harmony.Patch(step, postfix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "FilterUnifiedStep"));
                harmony.Patch(route, prefix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "UnifiedGoal"));
                Debug.Log("[MelsavelMorale219] Connected Unified Infantry AI 0.2.8 route and clearance hooks.");
            }
            catch (Exception e) { Debug.LogWarning("[MelsavelMorale219] Unified integration: " + e.Message); }
        }

        // Replace the confined waypoint only while the active score owns the
        // soldier. Fixed base goals remain intact for rally and ordinary actors.
        private static void UnifiedGoal(Unit ___unit, ref Vector3 __1)
        {
            // Prefix on the companion route builder: while this controller owns the soldier and
            // has a goal, the second target argument becomes the current leg end, so the
            // companion's path heads the same way.
            State s;
            if (OwnsStride(___unit, out s) && s.HasGoal) __1 = s.HasWaypoint ? s.Waypoint : s.Goal;
        }

        // Allow assistance and gratuitous side/backward movement. Any actual
        // outward/lateral component is what ProtectCrowdEscape 0.2.8 restores.
        private static void FilterUnifiedStep(Unit ___unit, float ___crowdEscapeUntil, Vector3 __0, Vector3 __1, float __2, ref bool __result)
        {
            // Postfix on the companion walk-direction check; acts only on approved steps with the
            // third argument exactly 0.9 for owned soldiers. While retreating it first allows the
            // companion's crowd escape for at most 0.8 s, no more than once every 2 s; otherwise,
            // with a route, a retreater's step is refused outright and a regrouper's only when it
            // points away from the leg end.
            State s;
            if (!__result || __2 != 0.9f || !OwnsStride(___unit, out s)) return;
            float now = Time.time;
            if (s.Mode == Phase.Retreating && ___crowdEscapeUntil > now)
            {
                if (now >= s.EscapeAgainAt)
                {
                    // 0.6.39 hook: 0.2.8 spends 0.98s. Cap the stolen authority so
                    // the 0.4-0.7s checked retreat leg at 0.9u/s remains visible.
                    s.EscapeUntil = Mathf.Min(___crowdEscapeUntil, now + 0.8f);
                    s.EscapeAgainAt = now + 2f;
                }
                // Inside the escape window the companion's step stands; AdjustStride also stops
                // while EscapeUntil is ahead.
                if (now < s.EscapeUntil) return;
            }
            // 0.6.362: during a real local retreat do not preserve Unified's
            // former infinite chaperone assistance simply because it conflicts
            // with the checked route direction. That toggle into Unified made
            // 0.6.361 split the identical large column again. During waiting,
            // battle cohesion and regrouping Unified still owns unchecked motion.
            if (s.Mode == Phase.Retreating && s.HasGoal) { __result = false; s.RejectedAssists++; return; }
            if (!s.HasGoal) return;
            Vector3 forward = (s.HasWaypoint ? s.Waypoint : s.Goal) - __0; forward.y = 0f;
            if (Vector3.Dot(forward, __1) <= 0f) { __result = false; s.RejectedAssists++; }
        }

        /// <summary>
        /// Transpiler for MovementHandler.BatchedFixedUpdate. It finds exactly one spot where
        /// inputDirection's magnitude is read and followed by multiply, load local 2, multiply,
        /// load local 0, and inserts a call after the magnitude getter: the magnitude becomes
        /// AdjustStride's first argument, local 0 is passed by address as the heading, and the
        /// handler's data field supplies the DataHandler. No match or two matches throw, which
        /// aborts Install.
        /// </summary>
        private static IEnumerable<CodeInstruction> PatchStride(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo inputDirection = AccessTools.Field(typeof(GeneralInput), "inputDirection");
            MethodInfo magnitude = AccessTools.PropertyGetter(typeof(Vector3), "magnitude");
            FieldInfo data = AccessTools.Field(typeof(MovementHandler), "data");
            int strideIndex = -1;
            for (int i = 1; i + 5 < code.Count; i++)
                if (Equals(code[i - 1].operand, inputDirection) && Equals(code[i].operand, magnitude) &&
                    code[i + 1].opcode == OpCodes.Mul && code[i + 2].opcode == OpCodes.Ldloc_2 &&
                    code[i + 3].opcode == OpCodes.Mul && code[i + 4].opcode == OpCodes.Ldloc_0)
                {
                    if (strideIndex >= 0) throw new InvalidOperationException("Ambiguous native stride calculation");
                    strideIndex = i;
                }
            if (strideIndex < 0 || data == null) throw new MissingMethodException("Unsupported native stride calculation");
            code.InsertRange(strideIndex + 1, new[] {
                new CodeInstruction(OpCodes.Ldloca_S, (byte)0),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, data),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MelsavelInfantryMorale206), "AdjustStride"))});
            return code;
        }

        /// <summary>
        /// Query for other code: true while this controller owns the soldier's movement.
        /// </summary>
        internal static bool OwnsRetreatTarget320(Unit soldier)
        {
            State owned;
            return OwnsStride(soldier, out owned);
        }

        // The capped 0.6.261-style native call never lets the body remain against
        // a dense retreat lane. Hold impulse until a checked route and intended
        // torso alignment both permit displacement.
        private static bool OwnsStride(Unit soldier, out State state)
        {
            // Ownership needs a non-zero retreat count, a State for the same object in Retreating
            // or Regrouping and not recovering, and a body that is alive, not in a static
            // animation or fall, with a non-kinematic main rig, not ridden, remote-controlled or
            // possessed, and tilted less than about 68 degrees from upright (up dot 0.38).
            state = null;
            if (!hooksActive || activeRetreats == 0 || soldier == null || !states.TryGetValue(soldier.GetInstanceID(), out state) ||
                state.Soldier != soldier || (state.Mode != Phase.Retreating && state.Mode != Phase.Regrouping) || state.Recovery363) return false;
            DataHandler body = soldier.data;
            if (body == null || body.Dead || body.playingStaticAnim || body.fallTime > 0f || body.mainRig == null || body.mainRig.isKinematic ||
                soldier.IsRider || soldier.IsRemotelyControlled || soldier.api == null || soldier.api.IsPossessed ||
                Vector3.Dot(body.mainRig.transform.up, Vector3.up) < 0.38f) return false;
            return true;
        }

        // 0.6.308: prefix state lifetime begins at the first native attack gate, not
        // at charge end. State utilization exposes the high-stagger SMG dry fire that
        // remained after 0.6.307's IL-offset correction.
        private static void InstallReturnFire()
        {
            // Adds the attack gates and the shot observer. Any exception leaves returnFireReady
            // false; gates patched before it pass everything through, because MayShoot234 returns
            // true without it.
            try
            {
                // A native ExecuteAttack coroutine remains cached beyond the
                // method prefix; paths requests its enumerator and consumes it only
                // after the gate. Patch the final composition point instead.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(WeaponHandler), "Attack"),
                    prefix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "ReadyAttack234"));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(RangeWeapon), "Attack"),
                    prefix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "ReadyShot234"));
                // 0.6.307 V1 passed but its exercise created no delayed burst cycle.
                // Contain every live DelayShoot in the prefix state lifetime and stop
                // at the next injected fixed-update gate while path movement allows.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(RangeWeapon), "DelayShoot"),
                    postfix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "CheckDelayedShot234"));
                // 0.6.308: the bound difficulty multiplier applies opposite fire-rate
                // signs to SMGs (0.97-1.03) and bazookas (1.03-0.97). The prefix-known
                // absolute value makes wall-clock +/-3% and stagger multiples inert.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(RangeWeapon), "SetProjectileStats"),
                    postfix: new HarmonyMethod(typeof(MelsavelInfantryMorale206), "ObserveRetreatShot"));
                returnFireReady = true;
                Debug.Log("[MelsavelMorale234] Retreat return fire active.");
            }
            catch (Exception e) { Debug.LogWarning("[MelsavelMorale234] Return fire unavailable: " + e.Message); }
        }

        // Observation only: exact +1/-1 natives differ after the no-event byte.
        private static void ObserveRetreatShot(RangeWeapon __instance, GameObject __0, Rigidbody __3)
        {
            // Postfix on SetProjectileStats, with __0 the projectile and __3 the target body. When
            // the owned soldier's cached weapon first fires at the paused target, the pause is cut
            // to end within 0.32 s and the next progress check comes 1.65 s after that.
            State s; if (activeRetreats == 0 || __0 == null || !OwnsStride(__instance.connectedData == null ? null : __instance.connectedData.unit, out s) ||
                !ReturningFire(s) || s.FiredDuringPause || s.ReturnFireTarget != __3 || s.RetreatWeapon != __instance) return;
            // A native shot can resolve in the same frame. Preserve its proven
            // recoil/terrain effect, but pull the next checked movement step
            // forward only by the artificial 0.32s pause wait.
            s.FiredDuringPause = true;
            s.ReturnFireUntil = Mathf.Min(s.ReturnFireUntil, Time.time + 0.32f);
            s.NextProgress = s.ReturnFireUntil + 1.65f;
            if (Diagnostics) Debug.Log("[MelsavelRetreat308] Fired while withdrawing id=" + s.Soldier.GetInstanceID());
        }

        private static bool ReturningFire(State s)
        {
            // A pause counts only in Retreating, before its end time, while the soldier still
            // targets the same rigidbody and that target is not dead.
            return s.Mode == Phase.Retreating && Time.time < s.ReturnFireUntil && s.ReturnFireTarget != null &&
                   s.Soldier.data.targetMainRig == s.ReturnFireTarget && s.Soldier.data.targetData != null && !s.Soldier.data.targetData.Dead;
        }

        /// <summary>
        /// Runs each retreat tick. Any pause is cancelled when an enemy is within 6, health is
        /// under 18 percent, enemy tanks are near, or no live hostile target exists. During a pause
        /// it sends attack requests at most every 0.4 s while the weapon is ready and aimed;
        /// otherwise it may start a pause once cooldowns allow.
        /// </summary>
        private static void ConsiderReturnFire(State s, float health, int enemyArmor)
        {
            if (!returnFireReady || s.Mode != Phase.Retreating) return;
            DataHandler data = s.Soldier.data; Rigidbody target = data.targetMainRig;
            if (s.NearestEnemy < 6f || health < 0.18f || enemyArmor > 0 || target == null || data.targetData == null ||
                !Alive(data.targetData.unit) || data.targetData.unit.Team == s.Soldier.Team)
            { s.ReturnFireUntil = 0f; return; }
            if (ReturningFire(s))
            {
                // Requests are sent only before any shot is seen, and only when the target is
                // within maxRange and passes the Visible check; the hand is forced to whichever
                // side holds RetreatWeapon.
                if (s.FiredDuringPause || s.RetreatHandler == null || !s.RetreatHandler.isActiveAndEnabled ||
                    s.RetreatWeapon == null || s.RetreatWeapon.IsOnCooldown() || Time.time < s.NextFireRequest ||
                    !MayShoot234(data, target, s.RetreatMuzzle)) return;
                // 0.6.310 restored the actual retreat-fire request. 0.6.307 supplied
                // the required stagger filter and the live water-disk threshold.
                s.NextFireRequest = Time.time + 0.4f;
                // GridX's larger Unified grid is only a lookup neighborhood. Reject
                // only the exact endpoint the native refusal would reject.
                if (Vector3.Distance(data.mainRig.position, target.position) <= s.RetreatWeapon.maxRange &&
                    MelsavelAntiAir.Visible(Center(s.Soldier), target.position, s.Soldier, data.targetData.unit))
                    s.RetreatHandler.Attack(target.position, target, Vector3.zero, s.RetreatHandler.rightWeapon == s.RetreatWeapon ? WeaponHandler.ForceWeapon.RIGHT : WeaponHandler.ForceWeapon.LEFT);
                return;
            }
            // A new pause also waits out NextReturnFire and any companion crowd-escape window, and
            // needs the target in range and passing the Visible check.
            if (Time.time < s.NextReturnFire || s.RetreatWeapon == null || s.RetreatMuzzle == null ||
                s.RetreatWeapon.IsOnCooldown() || s.EscapeUntil > Time.time ||
                Vector3.Distance(data.mainRig.position, target.position) > s.RetreatWeapon.maxRange ||
                !MelsavelAntiAir.Visible(Center(s.Soldier), target.position, s.Soldier, data.targetData.unit)) return;
            // Pause length is 3.5 plus spawnDelay clamped to 3.5..5, and the next pause may start
            // 4 + 2 x Determination after it ends: spawnDelay 0.5 and Determination 0.5 give a 4 s
            // pause and a next chance 9 s from now.
            s.ReturnFireTarget = target; s.FiredDuringPause = false; s.NextFireRequest = Time.time;
            // Pause exactly during native charge, including 100% stagger and gunItem.float.
            s.ReturnFireUntil = Time.time + Mathf.Clamp(3.5f + s.RetreatWeapon.spawnDelay, 3.5f, 5f);
            s.NextReturnFire = s.ReturnFireUntil + 4f + 2f * s.Determination;
            // The resumed step follows this same range/target/weapon validation.
            s.NextProgress = s.ReturnFireUntil + 1.65f;
            // Progress is judged from 1.65 s after the pause, starting at the current position.
            ResetMovementWindow212(s, Center(s.Soldier), FlatDistance(Center(s.Soldier), s.HasWaypoint ? s.Waypoint : s.Goal));
        }

        // Re-check at DelayShoot/trigger apply time. The Debug Visual State node
        // emits Crouch/Dance immediately after WeaponHandler.Attack, before charge.
        private static bool MayShoot234(DataHandler data, Rigidbody target, Transform muzzle = null)
        {
            // Aim gate shared by the attack hooks. Soldiers this controller does not own are
            // always allowed; owned ones need a live hostile target, a torso within about 26
            // degrees of it (dot 0.9) and, when a muzzle is given, a muzzle within about 41
            // degrees (dot 0.75).
            State s; if (!returnFireReady || data == null || !OwnsStride(data.unit, out s)) return true; // preserve friendlies
            if (target == null || data.targetData == null || data.targetData.Dead || data.targetData.unit == null || data.targetData.unit.Team == data.unit.Team) return false;
            Transform body = data.torso != null ? data.torso.transform : data.mainRig.transform;
            Vector3 forward = Vector3.ProjectOnPlane(body.forward, Vector3.up).normalized;
            Vector3 toTarget = Vector3.ProjectOnPlane(target.position - body.position, Vector3.up).normalized;
            // Required body wheel: native's generous 74.5 degrees is not retreat fire.
            if (Vector3.Dot(forward, toTarget) < 0.9f) return false;
            // Prevent a proven post-wheel torso offset only in the release class.
            return muzzle == null || Vector3.Dot(muzzle.forward, (target.position - muzzle.position).normalized) > 0.75f;
        }
        /// <summary>
        /// Prefix on WeaponHandler.Attack: returning false skips the attack. Handlers holding any
        /// non-range weapon, and all handlers while the retreat count is zero, are left alone.
        /// </summary>
        private static bool ReadyAttack234(WeaponHandler __instance, DataHandler ___data, Rigidbody __1)
        {
            if (activeRetreats == 0 || (__instance.leftWeapon != null && !(__instance.leftWeapon is RangeWeapon)) || (__instance.rightWeapon != null && !(__instance.rightWeapon is RangeWeapon))) return true;
            return MayShoot234(___data, __1);
        }

        /// <summary>
        /// Prefix on RangeWeapon.Attack applying the same aim gate.
        /// </summary>
        private static bool ReadyShot234(RangeWeapon __instance, Rigidbody __1)
        {
            return activeRetreats == 0 || MayShoot234(__instance.connectedData, __1);
        }

        /// <summary>
        /// Postfix on DelayShoot that wraps the returned enumerator for any soldier with a morale
        /// State, so each burst step is rechecked.
        /// </summary>
        private static void CheckDelayedShot234(RangeWeapon __instance, Rigidbody __1, Transform ___shootPosition,
                                                ref System.Collections.IEnumerator __result)
        {
            if (!returnFireReady || __result == null) return;
            DataHandler data = __instance.connectedData;
            if (data != null && data.unit != null && states.ContainsKey(data.unit.GetInstanceID()))
                __result = CheckedBurst234(__result, data, __1, ___shootPosition);
        }

        /// <summary>
        /// Forwards the original enumerator step by step. A burst begun during a return-fire pause
        /// ends when the pause ends, changes target or has fired, and waits a frame while aim is
        /// off; any other burst ends at the first failed aim check, which unowned soldiers always
        /// pass. The finally block disposes the original so its own cleanup runs when stopped
        /// early.
        /// </summary>
        private static System.Collections.IEnumerator CheckedBurst234(System.Collections.IEnumerator original,
                                                                      DataHandler data, Rigidbody target, Transform muzzle)
        {
            try
            {
                // Decided once, when the wrapper first runs, not when DelayShoot returned.
                State s; bool pauseShot = data != null && OwnsStride(data.unit, out s) && ReturningFire(s);
                while (data != null)
                {
                    if (pauseShot)
                    {
                        State paused;
                        if (!OwnsStride(data.unit, out paused) || !ReturningFire(paused) || paused.ReturnFireTarget != target || paused.FiredDuringPause) yield break;
                        if (!MayShoot234(data, target, muzzle)) { yield return null; continue; }
                    }
                    else if (!MayShoot234(data, data.targetMainRig != null ? data.targetMainRig : target, muzzle)) yield break;
                    if (!original.MoveNext()) yield break;
                    yield return original.Current;
                }
            }
            finally { IDisposable disposable = original as IDisposable; if (disposable != null) disposable.Dispose(); }
        }
        /// <summary>
        /// Prefix on SetLookDirection: for owned soldiers a non-zero request is replaced by the
        /// route or return-fire bearing; zero requests and unowned soldiers pass through.
        /// </summary>
        private static void ForwardLookPrefix220(Unit ___m_unit, ref Vector3 __0)
        {
            if (__0.sqrMagnitude < 0.001f || activeRetreats == 0) return;
            State s; if (!OwnsStride(___m_unit, out s)) return;
            Vector3 bearing; if (!ForwardBearing220(s, out bearing)) return;
            __0 = bearing.normalized; s.RedirectedLooks220++;
        }

        /// <summary>
        /// Bearing toward the return-fire target while paused, else toward the current leg end,
        /// flattened; fails with no goal or when the leg end is within about 0.26 units (0.07
        /// squared).
        /// </summary>
        private static bool ForwardBearing220(State s, out Vector3 bearing)
        {
            bearing = Vector3.zero;
            if (ReturningFire(s)) { bearing = Vector3.ProjectOnPlane(s.ReturnFireTarget.position - s.Soldier.data.mainRig.position, Vector3.up); return bearing.sqrMagnitude > 0.01f; }
            if (!s.HasGoal || s.Soldier == null || s.Soldier.data == null || s.Soldier.data.mainRig == null) return false;
            bearing = (s.HasWaypoint ? s.Waypoint : s.Goal) - s.Soldier.data.mainRig.position; bearing.y = 0f;
            return bearing.sqrMagnitude > 0.07f;
        }

        // 0.6.326: retreat's route bearing reaches the native body-aim argument
        // without being turned into the weapon's cursor vector. Grammar-verified
        // alternatives: rotation.data.character_forward_object and
        // rotation.data.grounded_movement_direction_object.
        private static IEnumerable<CodeInstruction> PatchRotationTargets(IEnumerable<CodeInstruction> instructions)
        {
            // Transpiler for RotationHandler.BatchedFixedUpdate: after each Transform.forward read
            // from DataHandler's characterForwardObject and groundedMovementDirectionObject, it
            // inserts a call to RetreatRotationTarget with the handler's data, so owned soldiers
            // turn toward the route. Each field must be found exactly once, or Install aborts.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo data = AccessTools.Field(typeof(RotationHandler), "data");
            MethodInfo forward = AccessTools.PropertyGetter(typeof(Transform), "forward");
            FieldInfo rotationForward = AccessTools.Field(typeof(DataHandler), "characterForwardObject");
            FieldInfo movementForward = AccessTools.Field(typeof(DataHandler), "groundedMovementDirectionObject");
            bool foundRotationForward = false, foundMovementForward = false;
            for (int i = 1; i < code.Count; i++)
            {
                if (!Equals(code[i].operand, forward)) continue;
                bool rotation = Equals(code[i - 1].operand, rotationForward);
                bool movement = Equals(code[i - 1].operand, movementForward);
                if (!rotation && !movement) continue;
                if ((rotation && foundRotationForward) || (movement && foundMovementForward)) throw new InvalidOperationException("Ambiguous native rotation target");
                foundRotationForward |= rotation; foundMovementForward |= movement;
                code.InsertRange(i + 1, new[] {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, data),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MelsavelInfantryMorale206), "RetreatRotationTarget"))});
            }
            if (!foundRotationForward || !foundMovementForward || data == null) throw new MissingMethodException("Unsupported native rotation targets");
            return code;
        }

        /// <summary>
        /// Returns the native direction unless the soldier is owned and has a bearing. When the
        /// torso faces within about 8 degrees of straight away from the bearing (dot below -0.99),
        /// the target is turned 15 degrees so the turn direction is fixed.
        /// </summary>
        private static Vector3 RetreatRotationTarget(Vector3 native, DataHandler data)
        {
            State s; Vector3 bearing;
            if (!OwnsStride(data.unit, out s) || !ForwardBearing220(s, out bearing)) return native;
            bearing.Normalize(); s.RotationSamples++;
            if (data.torso != null)
            {
                // 0.6.322: an exactly opposite route (target just behind the
                // soldier) makes the native signed yaw non-deterministic: the
                // measured class alternated refresh-to-refresh between +21 and
                // -21 degree wheels, continuously resetting the torso ray cast.
                // Choose retreat's 15 degree offset only within the already-owned
                // exact-180 case; normal and oblique routes remain native source.
                if (Vector3.Dot(Vector3.ProjectOnPlane(data.torso.transform.forward, Vector3.up).normalized, bearing) < -0.99f)
                    return Quaternion.AngleAxis(15f, Vector3.up) * bearing;
            }
            return bearing;
        }

        // MovementHandler.BatchedFixedUpdate seam: called after native gates and
        // immediately before magnitude normalization. An out-of-cone move intent
        // yields a zero sample instead of starting an undirectable walk. Weapon
        // charge deliberately uses the same zero sample so the body stops before
        // turning the torso to face the checked note/pod.
        private static float AdjustStride(float throttle, ref Vector3 heading, DataHandler data)
        {
            // Called inside BatchedFixedUpdate with the input magnitude; unowned soldiers keep the
            // native value. During a return-fire pause it returns 0 and aims the look at the
            // target every 0.12 s. Otherwise each call counts as a walk request; with no goal the
            // native value stays, during a crowd escape it is 0.
            State s; if (!OwnsStride(data.unit, out s)) return throttle;
            if (ReturningFire(s))
            {
                if (Time.time >= s.NextFacingCommand220) { Vector3 bearing; if (ForwardBearing220(s, out bearing)) s.Soldier.api.SetLookDirection(bearing.normalized, false); s.NextFacingCommand220 = Time.time + 0.12f; }
                return 0f;
            }
            // Counted before the goal check, so MonitorProgress206 sees requests even while no
            // route exists.
            s.NativeWalkRequests++;
            if (!s.HasGoal) return throttle;
            if (s.EscapeUntil > Time.time) return 0f;
            Vector3 desired;
            if (!ForwardBearing220(s, out desired)) return 0f;
            desired.Normalize();
            // Look commands toward the leg end go out at most every 0.12 s.
            if (Time.time >= s.NextFacingCommand220) { s.NextFacingCommand220 = Time.time + 0.12f; s.Soldier.api.SetLookDirection(desired, false); }
            Transform body = data.torso == null ? data.mainRig.transform : data.torso.transform;
            Vector3 torso = Vector3.ProjectOnPlane(body.forward, Vector3.up).normalized;
            float align = Vector3.Dot(torso, desired);
            if (Diagnostics && s == watched)
            {
                // 0.6.304: distinguish route heading from the torso's actual horizontal
                // velocity. Their large difference falsifies the 0.6.302/0.6.303
                // mechanism (47/216 native requests) observed in the 6.2 dossier.
                // 0.6.333: a Unified step patched on this overload can precede Move's
                // mechanically enforced movement-facing direction. Keep route alignment
                // above; measure actual motion along the direction that evidence decides.
                s.FacingDot = align;
                Vector3 velocity = Vector3.ProjectOnPlane(data.mainRig.velocity, Vector3.up);
                s.ForwardSpeed = Vector3.Dot(velocity, torso);
                s.SideSpeed = Vector3.Dot(velocity, Vector3.Cross(Vector3.up, torso));
            }
            // The heading becomes the torso's own forward on the ground plane, so the body walks
            // where it faces. Throttle is 0 at alignment 0.94 or below (about 20 degrees off) and
            // full at 0.995 (about 6 degrees); 0.9675 gives half, and Regrouping scales it by
            // 0.82.
            heading = Vector3.ProjectOnPlane(torso, data.groundNormal).normalized;
            // 0.6.322: a 15 degree correction is only 17.4 percent of 0.9u/s.
            // The old 0.94 gate left normal soldiers in a stationary 27-second
            // re-wheel loop with both feet planted. Any native request must move;
            // side/backward motion remains bounded by Move's confidence multiplier.
            return Mathf.InverseLerp(0.94f, 0.995f, align) * (s.Mode == Phase.Retreating ? 1f : 0.82f);
        }


        // 0.6.253 diagnosis was right about the outcome: 0.6.252's Update postfix
        // either never ran in this tick or arrived after MovementHandler had already
        // read the confidence scalar. BatchedFixedUpdate overwrites globalCapability
        // immediately before its inputSpeed calculation; its 0.15 floor is the
        // remaining useful body movement when torso alignment is incomplete.
        private static void SpeedPrefix206(Unit ___m_unit, ref float __0)
        {
            // Prefix on SetMovementSpeed: owned soldiers get speed 0 during a return-fire pause
            // and, with a goal, 1 when retreating or 0.82 when regrouping; otherwise the requested
            // speed passes through.
            State s; if (!OwnsStride(___m_unit, out s)) return;
            if (ReturningFire(s)) { __0 = 0f; return; }
            if (s.HasGoal) __0 = s.Mode == Phase.Retreating ? 1f : 0.82f;
        }

    }
}
