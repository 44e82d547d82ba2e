/*
 * Runs the per-frame life of a tank's visual model. LateUpdate follows the unit, turns the model
 * into a wreck when the unit dies, and advances the running gear and two recoil slides. When
 * player possession owns the unit it hands aiming over to the player path; otherwise it re-chooses
 * a gun target every 0.2 seconds, turns the turret toward it each frame and fires. Target choice
 * branches on the shared test model flag and on Kind, and each branch ends by storing an aim
 * transform in enemy. OnDestroy stops test audio, wrecks or destroys the model and destroys every
 * material listed in madeMaterials.
 */
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.Environment;
using UnityEngine;
using UnityEngine.Audio;

namespace VallaTec
{
    public partial class WW2TankVisual : MonoBehaviour
    {
        private readonly List<Material> madeMaterials = new List<Material>();
        private int panzerIICoaxRounds0931248 = 100;
        private float trackBottom = 0.045f;
        private Quaternion rotationFromAnchor = Quaternion.identity;
        private Quaternion smoothedHullTilt = Quaternion.identity;
        /// <summary>
        /// Fixed-size reusable arrays of 32 entries each.
        /// </summary>
        private RaycastHit[] groundHits = new RaycastHit[32];
        private readonly Collider[] barrelOverlap405 = new Collider[32];
        private float publicScale011 = 1.0f;
        /// <summary>
        /// One selection latch shared by every targeting branch below; the StuG branch resets it
        /// when it takes the AI's own choice.
        /// </summary>
        private readonly MelsavelSelectionLatch325 visualSelection325 = new MelsavelSelectionLatch325();

        /// <summary>
        /// Recoil animation for a gun pivot: Fire pushes the pivot backwards along local -Z and
        /// Tick brings it home over the given time.
        /// </summary>
        struct CannonSlide321
        {
            internal Transform Pivot;
            float started, travel, duration;
            bool active;
            Vector3 rest429;                // pivot's rest position
            bool restReady429;
            /// <summary>
            /// Records the pivot's current local position as rest and stops any running motion;
            /// call it while the pivot is at rest.
            /// </summary>
            internal void Rebase429() { active = false; if (Pivot != null) { rest429 = Pivot.localPosition; restReady429 = true; } }
            /// <summary>
            /// Offset from the recorded rest; before any rebase it is measured from the local
            /// origin.
            /// </summary>
            internal Vector3 Offset429 => Pivot == null ? Vector3.zero
                : Pivot.localPosition - (restReady429 ? rest429 : Vector3.zero);
            internal void Fire(float distance, float seconds)
            {
                if (Pivot == null) return;
                // Without a recorded rest, Tick and Reset would treat the local origin as rest.
                if (!restReady429) Rebase429();                       // last chance before the first kick
                started = Time.time;
                travel = distance;
                duration = seconds;
                active = true;
                // Places the pivot for age 0 straight away, at 35 percent of travel.
                Tick();
            }

            internal void Tick()
            {
                if (!active || Pivot == null) return;
                float age = Time.time - started;
                // The first 15 percent of duration is the kick; during it age is below kick, so t
                // clamps to 0 and the slide cannot end early.
                float kick = duration * 0.15f;
                // Worked example: duration 0.4 gives kick 0.06; at age 0.03 phase is Lerp(0.35, 1,
                // 0.5) = 0.675; at age 0.23, t = 0.17 / 0.34 = 0.5 and phase = 1 - SmoothStep =
                // 0.5; from age 0.4 the slide resets.
                float t = Mathf.Clamp01((age - kick) / (duration - kick));
                if (t >= 1f) { Reset(); return; }
                // The shot carries the slide backwards, then it eases home.
                float phase = age < kick
                    ? Mathf.Lerp(0.35f, 1f, age / kick)
                    : 1f - Mathf.SmoothStep(0f, 1f, t);
                Pivot.localPosition = rest429 + (Vector3.back * (travel * phase));
            }

            internal void Reset()
            {
                active = false;
                // Falls back to the local origin when no rest was ever recorded.
                if (Pivot != null) Pivot.localPosition = restReady429 ? rest429 : Vector3.zero;
            }
        }

        struct HullRing
        {
            public float y, width, length, z, corner;
            public HullRing(float py, float pw, float pl, float pz, float pc)
            {
                y = py; width = pw; length = pl; z = pz; corner = pc;
            }
        }

        void LateUpdate()
        {
            // A wrecked model gets no further updates.
            if (wrecked) return;
            if (sourceUnit == null) FindUnit();

            // A dead unit becomes a wreck before any pose, aiming or firing work; the shared test
            // model skips body following and only takes terrain tilt.
            if (!sharedTestModel380) FollowDrivenTankBody();
            if (UnitIsDead()) { MakeWreck(); return; }
            if (!sharedTestModel380) UpdateModelPose(false);
            else UpdateTestTerrainTilt384();

            if (runningGear423 != null) runningGear423.Tick();
            mainSlide321.Tick();
            hullSlide321.Tick();

            // With a player in control the automatic aiming and firing below, hull gun included,
            // are skipped entirely.
            if (MelsavelPossession424.Owns(sourceUnit as Unit))
            {
                var possession = MelsavelPossession424.Active;
                PlayerGun424(possession);
                if (possession && possession.CommanderLooking429)
                    possession.SyncCommanderCamera430();
                return;
            }

            // The hull gun runs before the turret check, so it is still called on a model with no
            // turret.
            FireCharB1Hull75mm0931250();
            if (turret == null) return;
            if (sourceUnit == null) FindUnit();
            if (sourceUnit == null) return;

            // Targets are re-chosen only every 0.2 seconds. The turret
            // keeps turning toward the cached enemy every frame.
            if (Time.time >= nextAimCheck)
            {
                nextAimCheck = Time.time + .2f;
                var ownerUnit = sourceUnit as Unit;
                // All range checks in this block measure from the model's position, or from this
                // transform when there is no model.
                Vector3 visualMuzzle = model != null ? model.transform.position : transform.position;
                // The test model takes its target from the transport runtime's TestSelection394
                // and drops it when out of range, skipping the latch.
                if (sharedTestModel380)
                {
                    var runtime = ownerUnit != null ? ownerUnit.GetComponent<Melsavel251Transport0931298>() : null;
                    var selected = runtime != null ? runtime.TestSelection394 : null;
                    float range = MelsavelTankRanges.ForVehicle(Kind, ownerUnit);
                    // The range check uses the range that MelsavelTankRanges gives for this Kind
                    // and unit.
                    bool visibleTarget = MelsavelSelectionLatch325.InLocalRange326(
                        ownerUnit, selected, visualMuzzle, range);
                    if (!visibleTarget) selected = null;
                    upperAimTarget246 = null;
                    if (Kind == WW2TankKind.StuGIII)
                        stugGunTarget276 = selected;
                    else if (Kind == WW2TankKind.PanzerII)
                        panzerIISelected0931248 = selected;
                    else
                    {
                        visualCannonTarget0931253 = selected;
                        if (selected != null) HasGunSolution245(ownerUnit, selected, range);
                    }
                    enemy = MelsavelGroundTargeting.AimTransform(selected);
                }
                else if (Kind == WW2TankKind.StuGIII)
                {
                    var aiStuG = ownerUnit != null ? ownerUnit.GetComponent<WW2TankStandOffAI>() : null;
                    var visualStuG = aiStuG != null ? aiStuG.StuGSelectedTarget : null;
                    bool visualStuGValid = false;
                    if (visualStuG != null && visualStuG.data != null && !visualStuG.data.Dead)
                    {
                        var aim = MelsavelGroundTargeting.AimTransform(visualStuG);
                        // Compares squared distances to avoid a square root: with range 60 the
                        // target must be within 3600 squared units.
                        visualStuGValid = aim != null &&
                            (aim.position - visualMuzzle).sqrMagnitude <=
                            MelsavelTankRanges.ForVehicle(Kind, sourceUnit as Unit) *
                            MelsavelTankRanges.ForVehicle(Kind, sourceUnit as Unit);
                    }

                    // An AI choice that is alive and in range wins outright, and the latch is
                    // reset.
                    if (visualStuGValid)
                    {
                        visualSelection325.Reset();
                        stugGunTarget276 = visualStuG;
                    }
                    else
                    {
                        var best = MelsavelStuGTargeting.FindEnemyUnit(ownerUnit, visualMuzzle,
                            MelsavelTankRanges.ForVehicle(Kind, sourceUnit as Unit),
                            movementTarget: false);
                        // The current target counts as usable only if the latch accepts it and its
                        // aim point is still in range.
                        bool current = MelsavelSelectionLatch325.Valid(ownerUnit, stugGunTarget276);
                        Transform aim = current ? MelsavelGroundTargeting.AimTransform(stugGunTarget276) : null;
                        current = aim != null && (aim.position - visualMuzzle).sqrMagnitude <=
                            MelsavelTankRanges.ForVehicle(Kind, sourceUnit as Unit) *
                            MelsavelTankRanges.ForVehicle(Kind, sourceUnit as Unit);
                        bool localPriority = MelsavelSelectionLatch325.LocalPriorityChange326(
                            ownerUnit, stugGunTarget276, best, visualMuzzle,
                            MelsavelTankRanges.ForVehicle(Kind, sourceUnit as Unit), true);
                        // The latch chooses between keeping the current target and switching to
                        // best, with localPriority marking a priority change near the gun.
                        stugGunTarget276 = visualSelection325.Filter(
                            stugGunTarget276,
                            best,
                            current,
                            Time.time,
                            localPriority);
                    }
                    enemy = MelsavelGroundTargeting.AimTransform(stugGunTarget276);
                }
                else
                {
                    var ai = ownerUnit != null ? ownerUnit.GetComponent<WW2TankStandOffAI>() : null;
                    if (Kind == WW2TankKind.PanzerII)
                    {
                        // The Panzer II always works at a fixed 48-unit reach, not the per-vehicle
                        // range.
                        Unit best = PickPanzerIITarget0931248(ownerUnit, visualMuzzle);
                        // If the chosen target is not of the priority class, a priority-class
                        // ground enemy within 48 units takes its place.
                        if (!MelsavelSelectionLatch325.IsPriorityClass326(best))
                        {
                            var local = MelsavelGroundTargeting.NearestGroundEnemy(ownerUnit, visualMuzzle, 48f);
                            if (MelsavelSelectionLatch325.IsPriorityClass326(local)) best = local;
                        }
                        bool current = MelsavelSelectionLatch325.Valid(ownerUnit, panzerIISelected0931248)
                            && VisualGunCanReach230(panzerIISelected0931248, 48f);
                        bool localPriority = MelsavelSelectionLatch325.LocalPriorityChange326(
                            ownerUnit, panzerIISelected0931248, best, visualMuzzle, 48f);
                        panzerIISelected0931248 = visualSelection325.Filter(
                            panzerIISelected0931248, best, current, Time.time, localPriority);
                        enemy = MelsavelGroundTargeting.AimTransform(panzerIISelected0931248);
                    }
                    else
                    {
                        Unit previousSelected = visualCannonTarget0931253;
                        Unit previousUpper = upperAimTarget246;
                        // Fallback chain: keep a previous tank the gun can still solve; else the
                        // AI's selected ground target; else the range-fire witness, the AI's
                        // alternative, the previous target, or the nearest ground enemy when the
                        // AI target is out of reach.
                        Unit english = ai != null ? ai.SelectedGroundTarget0931218 : null;
                        float range = MelsavelTankRanges.ForVehicle(Kind, sourceUnit as Unit);
                        if (previousSelected != null && MelsavelStuGTargeting.IsTank(previousSelected) &&
                            HasGunSolution245(ownerUnit, previousSelected, range))
                            visualCannonTarget0931253 = previousSelected;
                        else if (HasGunSolution245(ownerUnit, english, range))
                            visualCannonTarget0931253 = english;
                        else
                        {
                            Unit witness = ai != null ? ai.RangeFireWitness322 : null;
                            // The witness is only tried when it differs from both the AI target
                            // and the previous target.
                            Unit alternative = witness != english && witness != previousSelected &&
                                HasGunSolution245(ownerUnit, witness, range)
                                ? witness : null;
                            if (alternative == null && ai != null)
                                alternative = ai.AlternativeGunTarget246(
                                    this, ownerUnit, english, previousSelected, range);
                            if (alternative == null && previousSelected != english &&
                                HasGunSolution245(ownerUnit, previousSelected, range))
                                alternative = previousSelected;
                            if (alternative == null && !VisualGunCanReach230(english, range))
                                alternative = MelsavelGroundTargeting.NearestGroundEnemy(
                                    ownerUnit, visualMuzzle, range);
                            // With no alternative, the AI target is used only if the visual gun
                            // can reach it, otherwise there is no target.
                            visualCannonTarget0931253 = alternative != null ? alternative
                                : (VisualGunCanReach230(english, range) ? english : null);
                        }

                        Unit best = visualCannonTarget0931253;
                        // A nearby priority-class enemy overrides a non-priority pick and clears
                        // the upper aim target.
                        if (!MelsavelSelectionLatch325.IsPriorityClass326(best))
                        {
                            var local = MelsavelGroundTargeting.NearestGroundEnemy(
                                ownerUnit, visualMuzzle, range);
                            if (MelsavelSelectionLatch325.IsPriorityClass326(local))
                            {
                                best = local;
                                upperAimTarget246 = null;
                            }
                        }
                        bool currentUsable = MelsavelSelectionLatch325.Valid(ownerUnit, previousSelected)
                            && VisualGunCanReach230(previousSelected, range);
                        bool localPriorityChanged = MelsavelSelectionLatch325.LocalPriorityChange326(
                            ownerUnit, previousSelected, best, visualMuzzle, range);
                        // The latch compares against the previous target, not the chain result, so
                        // one chain result alone does not flip the gun.
                        visualCannonTarget0931253 = visualSelection325.Filter(
                            previousSelected, best, currentUsable, Time.time,
                            localPriorityChanged);
                        // When the latch keeps the previous target despite a different best, the
                        // upper aim target it had is restored, undoing the clear above.
                        if (visualCannonTarget0931253 == previousSelected &&
                            best != previousSelected)
                            upperAimTarget246 = previousUpper;
                        // A near-gun priority change is always logged; other debounced switches
                        // are logged only in verbose mode.
                        if (localPriorityChanged &&
                            visualCannonTarget0931253 != previousSelected)
                            Debug.Log("[MelsavelSelection-v326] " + Kind +
                                " visual local priority changed");
                        else if (MelsavelDiagnostics.Verbose && currentUsable &&
                            visualCannonTarget0931253 != previousSelected)
                            Debug.Log("[MelsavelSelection-v326] " + Kind +
                                " visual selection changed after debounce");
                        enemy = MelsavelGroundTargeting.AimTransform(visualCannonTarget0931253);
                    }
                }
            }
            // With no target or no model the turret stays where it is and nothing fires.
            if (enemy == null || model == null)
            {
                if (sharedTestModel380)
                    TraceTigerIIFire162(model == null ? "v389 NO MODEL" : "v389 NO VISUAL TARGET", null);
                return;
            }
            // The StuG handles its own aiming and never reaches the turret code below.
            if (Kind == WW2TankKind.StuGIII) { AimStuG(); return; }

            Vector3 aimPoint = enemy.position;
            Unit aimTarget = Kind == WW2TankKind.PanzerII ? panzerIISelected0931248 : visualCannonTarget0931253;
            // A selected unit is aimed at through GunAim246, not at the raw transform position.
            if (aimTarget != null) aimPoint = GunAim246(aimTarget);
            Vector3 localTarget = model.transform.InverseTransformDirection(aimPoint - turret.position);
            // The direction is put into model space and flattened, so the turret turns only in yaw
            // about the hull's up axis.
            localTarget.y = 0f;
            // A horizontal offset under about 0.14 units gives LookRotation no usable heading, so
            // the turret is not turned, but the guns are still fired.
            if (localTarget.sqrMagnitude < 0.02f)
            {
                if (Kind == WW2TankKind.PanzerII)
                {
                    FirePanzerII20mm0931245();
                    FirePanzerIICoax0931248();
                }
                else
                    FireVisualMainGun0931253();
                return;
            }

            Quaternion wanted = Quaternion.LookRotation(localTarget.normalized, Vector3.up);
            // Turning is capped per frame: at 30 degrees per second and a 0.02 second frame the
            // turret moves at most 0.6 degrees.
            turret.localRotation = Quaternion.RotateTowards(turret.localRotation, wanted, VisibleTurretYawSpeed194() * Time.deltaTime);
            // Firing is called every frame once a target exists, whether or not the turret is on
            // target yet.
            if (Kind == WW2TankKind.PanzerII)
            {
                FirePanzerII20mm0931245();
                FirePanzerIICoax0931248();
            }
            else
                FireVisualMainGun0931253();
        }

        void OnDestroy()
        {
            if (testAudioLoops399 != null) testAudioLoops399.End();
            if (!sharedTestModel380)
            {
                // A unit found dead at teardown still leaves a wreck.
                if (!wrecked && UnitIsDead()) MakeWreck();
                // The model is destroyed only while wrecked is false, so a wrecked model outlives
                // this component.
                if (model != null && !wrecked) Destroy(model);
            }
            else if (!wrecked && MelsavelBattlePhase.Current == MelsavelBattlePhase.Battle && UnitIsDead())
                PreserveTestWreck383();
            // Materials made by this component are destroyed here; destroying the model alone does
            // not destroy them.
            foreach (Material m in madeMaterials) if (m != null) Destroy(m);
        }
    }
}
