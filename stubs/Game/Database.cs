// Stand-in for the game's content database (Landfall.TABS, DM): stock units, weapons, projectiles and factions, and unit spawning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DM;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Modifiers;
using Stitcher;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS
{
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_ID;
        public int m_modID;
        public DatabaseID(int id, int modID) { m_ID = id; m_modID = modID; }
        public bool Equals(DatabaseID o) => o.m_ID == m_ID && o.m_modID == m_modID;
        public override bool Equals(object o) => o is DatabaseID d && Equals(d);
        public override int GetHashCode() => m_ID * 397 ^ m_modID;
        public override string ToString() => m_modID + "/" + m_ID;
    }

    /// <summary>A database entry's name, id and icon.</summary>
    [Serializable]
    public class DatabaseEntity
    {
        static int nextID = 1000;
        public string Name;
        public DatabaseID GUID;
        public Sprite SpriteIcon;
        public string UnlockKey;
        public DatabaseEntity() { GenerateNewID(); }
        public void GenerateNewID() { GUID = new DatabaseID(++nextID, 0); }
        public DatabaseEntity Clone() => (DatabaseEntity)MemberwiseClone();
    }

    /// <summary>What a unit's movement does besides walking at its target.</summary>
    public interface IMovementComponent { }

    /// <summary>The database entry on a weapon prefab.</summary>
    public class WeaponItem : MonoBehaviour
    {
        public DatabaseEntity Entity = new DatabaseEntity();
    }

    /// <summary>The database entry on a projectile prefab.</summary>
    public class ProjectileEntity : MonoBehaviour
    {
        public DatabaseEntity Entity = new DatabaseEntity();
    }

    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public UnitBlueprint[] Units = new UnitBlueprint[0];
        public Color m_displayColor = Color.white;
        public bool m_displayFaction = true;
        public int index;
    }

    /// <summary>A unit type: its stats, weapons and body, and the way to spawn it.</summary>
    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public float health = 100f;
        public int cost = 100;
        public float sizeMultiplier = 1f;
        public Vector2 sizeRange = Vector2.one;
        public float massMultiplier = 1f;
        public float movementSpeedMultiplier = 1f;
        public float turnSpeed = 360f;
        public TransformCatalog.RigType rigType = TransformCatalog.RigType.Humanoid;
        public GameObject UnitBase;
        public GameObject RightWeapon;
        public GameObject LeftWeapon;
        public bool holdinigWithTwoHands;
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        public GameObject[] m_props = new GameObject[0];
        public List<IMovementComponent> MovementComponents = new List<IMovementComponent>();
        UnitBlueprint[] Riders = new UnitBlueprint[0];
        /// <summary>A wheeled body yaws freely and is steered by its WheelMovementHandler instead of a RotationHandler.</summary>
        internal bool wheeled;

        public int GetUnitCost(bool includeRiders = true) => cost + (includeRiders ? Riders.Where(r => r != null).Sum(r => r.GetUnitCost(true)) : 0);

        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float size = 1f)
        {
            return Spawn(position, rotation, team, out Unit _, size);
        }

        /// <summary>Builds a unit: body, health, weapons and AI, then its riders.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit, float size = 1f)
        {
            unit = UnitFactory.Build(this, position, rotation, team, size);
            var created = new List<GameObject> { unit.gameObject };
            TrySpawnAdditionalObjects(unit.gameObject, unit, team);
            foreach (UnitBlueprint rider in Riders)
            {
                if (rider == null) continue;
                GameObject[] more = rider.Spawn(position + Vector3.up * 1.5f, rotation, team, out Unit riderUnit, size);
                riderUnit.IsRider = true;
                created.AddRange(more);
            }
            return created.ToArray();
        }

        /// <summary>Adds the blueprint's extra objects (moves, props) under the unit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrySpawnAdditionalObjects(GameObject root, Unit unit, Team team)
        {
            if (objectsToSpawnAsChildren == null) return;
            foreach (GameObject prefab in objectsToSpawnAsChildren)
            {
                if (prefab == null) continue;
                GameObject copy = Instantiate(prefab, unit.transform);
                copy.SetActive(true);
            }
        }
    }
}

namespace Landfall.TABS.UnitEditor
{
    /// <summary>A move or ability a unit can carry.</summary>
    public class SpecialAbility : MonoBehaviour
    {
        public DatabaseEntity Entity = new DatabaseEntity();
    }
}

namespace Landfall.TABS.AI.Components.Modifiers
{
    /// <summary>Makes a ranged unit stop at a distance from its target.</summary>
    public struct KeepRangedDistance : IMovementComponent
    {
        public float WaitingDistance;
    }

    /// <summary>Makes a unit keep running at its target.</summary>
    public struct NeverStopRunning : IMovementComponent { }
}

namespace Landfall.TABS
{
    /// <summary>The stock units, weapons, projectiles and factions.</summary>
    public class LandfallContentDatabase
    {
        readonly Dictionary<DatabaseID, GameObject> m_weapons = new Dictionary<DatabaseID, GameObject>();
        readonly Dictionary<DatabaseID, GameObject> m_projectiles = new Dictionary<DatabaseID, GameObject>();
        readonly Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        readonly List<Faction> m_factions = new List<Faction>();

        public IEnumerable<GameObject> GetWeapons() => m_weapons.Values;
        public IEnumerable<Faction> GetFactions() => m_factions;
        public void AddUnit(UnitBlueprint blueprint) { m_unitBlueprints[blueprint.Entity.GUID] = blueprint; }
        public void AddFaction(Faction faction) { if (!m_factions.Contains(faction)) m_factions.Add(faction); }
        public void AddWeapon(GameObject weapon) { m_weapons[weapon.GetComponent<WeaponItem>().Entity.GUID] = weapon; }
        public void AddProjectile(GameObject projectile) { m_projectiles[projectile.GetComponent<ProjectileEntity>().Entity.GUID] = projectile; }
        public UnitBlueprint GetUnitBlueprint(string name) =>
            m_unitBlueprints.Values.FirstOrDefault(b => b.Entity.Name == name) ??
            m_unitBlueprints.Values.FirstOrDefault(b => string.Equals(b.Entity.Name, name, StringComparison.OrdinalIgnoreCase));
        public GameObject GetWeapon(string name) =>
            m_weapons.Values.FirstOrDefault(w => w.GetComponent<WeaponItem>().Entity.Name == name) ??
            m_weapons.Values.FirstOrDefault(w => string.Equals(w.GetComponent<WeaponItem>().Entity.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Holds every asset the database hands out.</summary>
    public class AssetLoader
    {
        readonly Dictionary<DatabaseID, UnityEngine.Object> m_nonStreamableAssets = new Dictionary<DatabaseID, UnityEngine.Object>();
        public void Add(DatabaseID id, UnityEngine.Object asset) { m_nonStreamableAssets[id] = asset; }
        public UnityEngine.Object Get(DatabaseID id) => m_nonStreamableAssets.TryGetValue(id, out UnityEngine.Object a) ? a : null;
    }
}

namespace DM
{
    using Landfall.TABS;

    public class ContentDatabase
    {
        static ContentDatabase instance;
        public static ContentDatabase Instance() => instance ?? (instance = new ContentDatabase());
        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();
        public AssetLoader AssetLoader { get; } = new AssetLoader();
        ContentDatabase() { }
        /// <summary>Fills the database with the stock content once the engine runs.</summary>
        public static void Load() => StockContent.Fill(Instance());
    }
}
