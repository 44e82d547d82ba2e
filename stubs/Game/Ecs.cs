// Stand-in for the game's ECS targeting (EzECS.Barriers, Landfall.TABS.AI.Components): each unit's entity holds its target data.
using Unity.Entities;
using Unity.Mathematics;

namespace Landfall.TABS.AI.Components
{
    public struct PredictedPosition : IComponentData { public float3 Value; }
    public struct Range : IComponentData { public float AttackRange; public float PreferredRange; }
    public struct TargetData : IComponentData
    {
        public float DistanceToTarget;
        public byte TargetInAttackRange;
        public byte TargetInPreferredRange;
    }
    public struct AttackThickness : IComponentData { public float Value; }
}

namespace Landfall.TABS.AI.Components.Tags
{
    public struct HasTargetTag : IComponentData { public Entity Target; }
    public struct IsInPool : IComponentData { }
}

namespace EzECS.Barriers
{
    /// <summary>A sync point of the AI's systems; the game runs each barrier once a fixed step.</summary>
    public abstract class BarrierSystem : ComponentSystemBase
    {
        protected override void OnUpdate() { }
    }

    /// <summary>Runs after targets are chosen and before units act on them.</summary>
    public class PreUpdateBarrier : BarrierSystem { }
}
