// Stand-in for the game's unit building and battle AI (Landfall.TABS): a unit's body from its blueprint, target choice through the ECS barrier, walking and attacking.
using System.Collections.Generic;
using System.Linq;
using EzECS.Barriers;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.GameState;
using Unity.Entities;
using UnityEngine;
using AiRange = Landfall.TABS.AI.Components.Range;

namespace Landfall.TABS
{
    /// <summary>
    /// Builds a unit object from its blueprint: a capsule body on one rigidbody, with torso, head,
    /// feet and hands. The root, which is the main rig, rides at hip height, 0.5 above the ground;
    /// the body reaches 1.8 up, so aim points a metre or so above the root meet the chest.
    /// </summary>
    public static class UnitFactory
    {
        public static Unit Build(UnitBlueprint blueprint, Vector3 position, Quaternion rotation, Team team, float size)
        {
            float scale = size * blueprint.sizeMultiplier;
            var root = new GameObject(blueprint.Entity.Name);
            root.transform.SetPositionAndRotation(new Vector3(position.x, Mathf.Max(position.y, 0f) + 0.5f * scale, position.z), Quaternion.Euler(0f, rotation.eulerAngles.y, 0f));
            root.transform.localScale = Vector3.one * scale;

            Rigidbody rig = root.AddComponent<Rigidbody>();
            rig.mass = 80f * blueprint.massMultiplier * scale;
            rig.constraints = RigidbodyConstraints.FreezeRotation;
            rig.drag = 0.5f;
            var body = root.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.4f, 0f);
            body.height = 1.8f;
            body.radius = 0.3f;

            Transform Part(string name, Transform parent, Vector3 local)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.transform.localPosition = local;
                return go.transform;
            }
            Transform torso = Part("Torso", root.transform, new Vector3(0f, 0.75f, 0f));
            torso.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.6f, 0.3f);
            Transform head = Part("Head", torso, new Vector3(0f, 0.5f, 0f));
            head.gameObject.AddComponent<SphereCollider>().radius = 0.15f;
            Transform footLeft = Part("FootLeft", root.transform, new Vector3(-0.15f, -0.45f, 0f));
            Transform footRight = Part("FootRight", root.transform, new Vector3(0.15f, -0.45f, 0f));
            Transform handRight = Part("HandRight", torso, new Vector3(0.3f, 0.05f, 0.3f));
            handRight.gameObject.AddComponent<HandRight>();
            Transform handLeft = Part("HandLeft", torso, new Vector3(-0.3f, 0.05f, 0.3f));

            if (blueprint.UnitBase != null)
            {
                GameObject look = Object.Instantiate(blueprint.UnitBase, root.transform, false);
                look.name = blueprint.UnitBase.name;
                look.SetActive(true);
            }

            var input = root.AddComponent<GeneralInput>();
            var data = root.AddComponent<DataHandler>();
            data.mainRig = rig;
            data.torso = torso;
            data.head = head;
            data.footLeft = footLeft;
            data.footRight = footRight;
            data.input = input;
            data.characterForwardObject = Part("CharacterForward", root.transform, Vector3.zero);
            data.groundedMovementDirectionObject = Part("MovementDirection", root.transform, Vector3.zero);
            data.maxHealth = data.health = blueprint.health;
            data.baseHeight = 0.5f;

            var unit = root.AddComponent<Unit>();
            unit.unitBlueprint = blueprint;
            unit.Team = team;
            unit.RigType = blueprint.rigType;
            unit.data = data;
            data.unit = unit;
            data.healthHandler = root.AddComponent<HealthHandler>();
            root.AddComponent<MovementHandler>().data = data;
            if (blueprint.wheeled) { rig.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ; root.AddComponent<WheelMovementHandler>().data = data; }
            else root.AddComponent<RotationHandler>().data = data;
            var weapons = root.AddComponent<WeaponHandler>();
            weapons.data = data;
            data.weaponHandler = unit.WeaponHandler = weapons;
            weapons.rightWeapon = Arm(blueprint.RightWeapon, handRight, data);
            weapons.leftWeapon = Arm(blueprint.LeftWeapon, handLeft, data);

            var ai = new GameObject("AI");
            ai.transform.SetParent(root.transform, false);
            var entity = ai.AddComponent<GameObjectEntity>();
            unit.api = ai.AddComponent<UnitAPI>();
            EntityManager manager = entity.EntityManager;
            manager.AddComponentData(entity.Entity, new HasTargetTag());
            manager.AddComponentData(entity.Entity, new PredictedPosition { Value = rig.position });
            manager.AddComponentData(entity.Entity, new AiRange { AttackRange = weapons.MaxRange, PreferredRange = PreferredRange(blueprint, weapons) });
            manager.AddComponentData(entity.Entity, new TargetData());
            manager.AddComponentData(entity.Entity, new AttackThickness { Value = 0.3f * scale });
            return unit;
        }

        static Weapon Arm(GameObject prefab, Transform hand, DataHandler data)
        {
            if (prefab == null) return null;
            GameObject weapon = Object.Instantiate(prefab, hand, false);
            weapon.name = prefab.name;
            weapon.SetActive(true);
            Weapon w = weapon.GetComponentInChildren<Weapon>(true);
            if (w != null) w.connectedData = data;
            return w;
        }

        /// <summary>Ranged units stop where their KeepRangedDistance says, or at most of their reach; others close in.</summary>
        static float PreferredRange(UnitBlueprint blueprint, WeaponHandler weapons)
        {
            foreach (IMovementComponent c in blueprint.MovementComponents ?? new List<IMovementComponent>())
                if (c is KeepRangedDistance keep) return keep.WaitingDistance;
            return weapons.HasRangedWeapon ? weapons.MaxRange * 0.8f : 0.8f;
        }
    }

    /// <summary>
    /// The battle's AI step, once a fixed step before the units move: every unit gets its nearest
    /// enemy as ECS target, the pre-update barrier runs, then each unit walks, turns and attacks.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class BattleSystems : MonoBehaviour
    {
        readonly PreUpdateBarrier barrier = new PreUpdateBarrier();
        readonly Dictionary<Unit, Unit> handed = new Dictionary<Unit, Unit>();

        void FixedUpdate()
        {
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            bool battle = state != null && state.GameState == GameState.GameState.BattleState;
            Unit[] units = Unit.All.Where(u => u != null && u.isActiveAndEnabled && u.api != null).ToArray();
            var byEntity = new Dictionary<Entity, Unit>();
            foreach (Unit u in units)
            {
                GameObjectEntity e = u.api.GetComponent<GameObjectEntity>();
                if (e != null) byEntity[e.Entity] = u;
            }
            if (battle) foreach (Unit u in units) ChooseTarget(u, units);
            barrier.Update();
            foreach (Unit u in units)
            {
                if (u.Dead) continue;
                GameObjectEntity e = u.api.GetComponent<GameObjectEntity>();
                Unit target = null;
                if (battle && e != null && e.EntityManager.Exists(e.Entity))
                    byEntity.TryGetValue(e.EntityManager.GetComponentData<HasTargetTag>(e.Entity).Target, out target);
                if (target != null && target.Dead) target = null;
                // The AI hands the unit a new target when its choice changes; in between, the unit keeps the target its data holds.
                handed.TryGetValue(u, out Unit before);
                Unit held = u.data.targetMainRig != null ? u.data.targetMainRig.GetComponentInParent<Unit>() : null;
                handed[u] = target;
                if (target == before && held != null && !held.Dead && held.Team != u.Team) target = held;
                u.data.targetData = target?.data;
                u.data.targetMainRig = target?.data.mainRig;
                Act(u, target, e);
            }
        }

        static void ChooseTarget(Unit u, Unit[] units)
        {
            if (u.Dead || u.data.mainRig == null) return;
            Vector3 from = u.data.mainRig.position;
            Unit best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (Unit other in units)
            {
                if (other.Team == u.Team || other.Dead || other.data.mainRig == null || other.IsRider) continue;
                float d = (other.data.mainRig.position - from).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = other; }
            }
            GameObjectEntity e = u.api.GetComponent<GameObjectEntity>();
            GameObjectEntity te = best != null ? best.api.GetComponent<GameObjectEntity>() : null;
            if (e == null) return;
            EntityManager m = e.EntityManager;
            m.SetComponentData(e.Entity, new PredictedPosition { Value = from });
            m.SetComponentData(e.Entity, new HasTargetTag { Target = te != null ? te.Entity : Entity.Null });
            if (te == null) return;
            m.SetComponentData(te.Entity, new PredictedPosition { Value = best.data.mainRig.position });
            AiRange range = m.GetComponentData<AiRange>(e.Entity);
            float thickness = m.GetComponentData<AttackThickness>(te.Entity).Value;
            float distance = Mathf.Sqrt(bestDistance) - thickness;
            m.SetComponentData(e.Entity, new TargetData
            {
                DistanceToTarget = distance,
                TargetInAttackRange = (byte)(distance <= range.AttackRange ? 1 : 0),
                TargetInPreferredRange = (byte)(distance <= range.PreferredRange ? 1 : 0)
            });
        }

        static void Act(Unit u, Unit target, GameObjectEntity e)
        {
            GeneralInput input = u.data.input;
            if (u.api.IsPossessed || !u.api.Active || u.data.mainRig.isKinematic) return;
            u.api.SetMovementSpeed(1f, false);
            if (target == null) { input.inputDirection = Vector3.zero; return; }
            Vector3 to = target.data.mainRig.position - u.data.mainRig.position;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            AiRange range = e.EntityManager.GetComponentData<AiRange>(e.Entity);
            float distance = flat.magnitude - e.EntityManager.GetComponentData<AttackThickness>(e.Entity).Value;
            input.inputDirection = distance > range.PreferredRange ? flat.normalized : Vector3.zero;
            if (flat.sqrMagnitude > 1e-4f) u.data.groundedMovementDirectionObject.rotation = Quaternion.LookRotation(flat);
            u.api.SetLookDirection(flat, false);
            // A disabled weapon handler does not attack (its own update would not run).
            if (distance <= range.AttackRange + 0.5f && u.WeaponHandler.enabled)
                u.WeaponHandler.Attack(target.data.mainRig.worldCenterOfMass, target.data.mainRig, Vector3.zero);
        }
    }
}
