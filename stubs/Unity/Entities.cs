// Stand-in for Unity's ECS packages (Unity.Entities, Unity.Mathematics, Unity.Collections): entities holding component data.
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    /// <summary>
    /// Entities are keys in one dictionary that maps each entity to its components keyed by type,
    /// so every component call looks up the entity first and then the type.
    /// </summary>
    public interface IComponentData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
        public bool Equals(Entity o) => o.Index == Index && o.Version == Version;
        public override bool Equals(object o) => o is Entity e && Equals(e);
        public override int GetHashCode() => Index * 397 ^ Version;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => "Entity(" + Index + ":" + Version + ")";
    }

    public class EntityManager
    {
        readonly Dictionary<Entity, Dictionary<Type, object>> store = new Dictionary<Entity, Dictionary<Type, object>>();
        int next;
        public Entity CreateEntity()
        {
            // Indices only count up from 1 and Version is always 1, so a destroyed entity's index
            // is never reused, whereas Unity recycles indices and raises the version.
            var e = new Entity { Index = ++next, Version = 1 };
            store[e] = new Dictionary<Type, object>();
            return e;
        }
        public void DestroyEntity(Entity e) => store.Remove(e);
        public bool Exists(Entity e) => store.ContainsKey(e);
        public bool HasComponent<T>(Entity e) => store.TryGetValue(e, out var c) && c.ContainsKey(typeof(T));
        public T GetComponentData<T>(Entity e) where T : struct, IComponentData =>
            store.TryGetValue(e, out var c) && c.TryGetValue(typeof(T), out object v) ? (T)v : throw new ArgumentException("Entity does not have component " + typeof(T).Name);
        public void SetComponentData<T>(Entity e, T data) where T : struct, IComponentData
        {
            if (!HasComponent<T>(e)) throw new ArgumentException("Entity does not have component " + typeof(T).Name);
            store[e][typeof(T)] = data;
        }
        public bool AddComponentData<T>(Entity e, T data) where T : struct, IComponentData
        {
            if (!store.TryGetValue(e, out var c)) throw new ArgumentException("Entity does not exist");
            bool added = !c.ContainsKey(typeof(T));
            c[typeof(T)] = data;
            return added;
        }
        public bool RemoveComponent<T>(Entity e) => store.TryGetValue(e, out var c) && c.Remove(typeof(T));
    }

    public class World
    {
        public static World DefaultGameObjectInjectionWorld { get; set; } = new World();
        public static World Active => DefaultGameObjectInjectionWorld;
        public EntityManager EntityManager { get; } = new EntityManager();
    }

    /// <summary>Gives its game object an entity in the default world while it lives.</summary>
    public class GameObjectEntity : UnityEngine.MonoBehaviour
    {
        public EntityManager EntityManager { get; private set; }
        public Entity Entity { get; private set; }
        void Awake()
        {
            EntityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            Entity = EntityManager.CreateEntity();
        }
        void OnDestroy() { EntityManager?.DestroyEntity(Entity); }
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; } = World.DefaultGameObjectInjectionWorld;
        public EntityManager EntityManager => World.EntityManager;
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Update calls OnUpdate even when Enabled is false, whereas in Unity a disabled system
        /// skips OnUpdate.
        /// </summary>
        public virtual void Update() => OnUpdate();
        protected abstract void OnUpdate();
    }
}

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static class math
    {
        public static float distance(float3 a, float3 b) => (float)Math.Sqrt(lengthsq(a - b));
        public static float lengthsq(float3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
        public static float length(float3 v) => (float)Math.Sqrt(lengthsq(v));
    }
}

namespace Unity.Collections
{
    /// <summary>The mod imports this namespace and uses nothing from it.</summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
