/*
 * Wraps the game's content database so that factions, units and weapons can be created by name.
 * CreateWeapon instantiates a stock weapon prefab under Storage's inactive holder, gives it a
 * renamed entity with a new ID and registers it. ModFaction.NewUnit clones a stock blueprint
 * through UnitCreator and keeps it in its list. ModUnit and ModWeapon write their setters straight
 * into the wrapped objects. Utilities resolves names through the same database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec.TABSSimp
{
    /// <summary>
    /// The mod's layer over the game's unit database: factions, units cloned from stock units and
    /// weapons cloned from stock weapons, all registered in the game's database.
    /// </summary>
    public class Mod
    {
        /// <summary>
        /// Here it only turns on the faction-creation log.
        /// </summary>
        public static bool DEV_MODE;

        /// <summary>
        /// Resolved on every access rather than cached.
        /// </summary>
        internal static LandfallContentDatabase Database => ContentDatabase.Instance().LandfallContentDatabase;

        public ModFaction CreateFaction(string name)
        {
            Faction faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = name;
            faction.Entity.Name = name;
            Database.AddFaction(faction);
            if (DEV_MODE) Debug.Log("[TABSSimp] Faction created: " + name);
            return new ModFaction(faction);
        }

        public static Sprite GetIcon(string unitName)
        {
            UnitBlueprint unit = Utilities.GetUnit(unitName);
            return unit != null ? unit.Entity.SpriteIcon : null;
        }

        public static ModWeapon CreateWeapon(string newName, string baseWeaponName)
        {
            GameObject source = Database.GetWeapon(baseWeaponName);
            // An unknown base weapon returns null before anything is instantiated.
            if (source == null) return null;
            // Parented under the inactive holder, the copy stays inactive, so its scripts do not
            // run.
            GameObject copy = UnityEngine.Object.Instantiate(source, Storage.Holder, false);
            copy.name = newName;
            // includeInactive must be true, because the copy sits under an inactive parent.
            WeaponItem item = copy.GetComponentInChildren<WeaponItem>(true);
            item.Entity = item.Entity.Clone();
            item.Entity.GenerateNewID();
            item.Entity.Name = newName;
            Database.AddWeapon(copy);
            return new ModWeapon(copy);
        }
    }

    /// <summary>Keeps the cloned prefabs inactive and alive across scenes.</summary>
    internal static class Storage
    {
        static GameObject holder;
        internal static Transform Holder
        {
            get
            {
                // Also true after the holder was destroyed, through Unity's null comparison; a new
                // holder is then made.
                if (holder == null)
                {
                    holder = new GameObject("TABSSimp_Prefabs");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                return holder.transform;
            }
        }
    }

    public class ModFaction
    {
        /// <summary>
        /// Holds only units made through NewUnit; Blueprints returns a new array on each read.
        /// </summary>
        private readonly List<UnitBlueprint> units = new List<UnitBlueprint>();

        internal ModFaction(Faction faction) { internalObject = faction; }

        public Faction internalObject { get; }
        public UnitBlueprint[] Blueprints => units.ToArray();
        public Sprite Icon { set { internalObject.Entity.SpriteIcon = value; } }
        public bool Visible { set { internalObject.m_displayFaction = value; } }

        /// <summary>Sets the faction's colour from "#RRGGBB".</summary>
        public void Color(string hex)
        {
            string digits = hex.TrimStart('#');
            // "#FF8000" parses to 0xFF8000 and gives (1, 0.502, 0) with alpha 1; text that is not
            // hex throws FormatException.
            int rgb = int.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            internalObject.m_displayColor = new UnityEngine.Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        }

        /// <summary>Clones the named stock unit under a new name into this faction, as the game's unit creator does.</summary>
        public ModUnit NewUnit(string name, string baseUnitName)
        {
            UnitBlueprint source = Utilities.GetUnit(baseUnitName);
            // An unknown base unit returns null and adds nothing to the faction.
            if (source == null) return null;
            UnitBlueprint copy = UnitCreator.Create(source, name, null, null);
            units.Add(copy);
            return new ModUnit(copy);
        }
    }

    public class ModUnit
    {
        /// <summary>
        /// Looked up once by reflection, since Riders is a non-public instance field.
        /// </summary>
        private static readonly FieldInfo RidersField = typeof(UnitBlueprint).GetField("Riders", BindingFlags.Instance | BindingFlags.NonPublic);

        internal ModUnit(UnitBlueprint blueprint) { internalObject = blueprint; }

        public UnitBlueprint internalObject { get; }
        public float Health { set { internalObject.health = value; } }
        public int Cost { set { internalObject.cost = value; } }
        public float Size { set { internalObject.sizeMultiplier = value; } }
        public Vector2 SizeRange { set { internalObject.sizeRange = value; } }
        public float Mass { set { internalObject.massMultiplier = value; } }
        public float Speed { get { return internalObject.movementSpeedMultiplier; } set { internalObject.movementSpeedMultiplier = value; } }
        /// <summary>
        /// Assigning null clears the weapon slot.
        /// </summary>
        public ModWeapon RightWeapon { set { internalObject.RightWeapon = value?.internalObject; } }
        public ModWeapon LeftWeapon { set { internalObject.LeftWeapon = value?.internalObject; } }
        public Sprite Icon { set { internalObject.Entity.SpriteIcon = value; } }
        public bool TwoHanded { set { internalObject.holdinigWithTwoHands = value; } }
        /// <summary>
        /// Sets both the object name and the entity name.
        /// </summary>
        public string Name { set { internalObject.name = value; internalObject.Entity.Name = value; } }
        /// <summary>The unit that rides this one; null leaves it without riders.</summary>
        public ModUnit Rider { set { RidersField.SetValue(internalObject, value == null ? new UnitBlueprint[0] : new[] { value.internalObject }); } }
    }

    public enum WeaponType { Melee, Ranged }

    public class ModWeapon
    {
        internal ModWeapon(GameObject prefab) { internalObject = prefab; }

        public GameObject internalObject { get; }
        /// <summary>
        /// Searched on every access, inactive children included, since the prefab sits under the
        /// inactive holder.
        /// </summary>
        private Weapon Weapon => internalObject.GetComponentInChildren<Weapon>(true);
        /// <summary>
        /// Anything that is not a RangeWeapon counts as Melee.
        /// </summary>
        public WeaponType Type => Weapon is RangeWeapon ? WeaponType.Ranged : WeaponType.Melee;
        /// <summary>
        /// A melee weapon gives null; each read makes a new wrapper over the same weapon.
        /// </summary>
        public RangedSettings Ranged { get { RangeWeapon range = Weapon as RangeWeapon; return range == null ? null : new RangedSettings(range); } }
        public float Cooldown { get { return Weapon.internalCooldown; } set { Weapon.internalCooldown = value; } }
        public float AttackRange { get { return Weapon.maxRange; } set { Weapon.maxRange = value; } }
        public bool StartCooldown { set { Weapon.startOnCooldown = value; } }

        public class RangedSettings
        {
            private readonly RangeWeapon weapon;
            internal RangedSettings(RangeWeapon weapon) { this.weapon = weapon; }
            public int ProjectileAmount { set { weapon.numberOfObjects = value; } }
            public float Spread { set { weapon.spread = value; } }
            public float Recoil { set { weapon.recoil = value; } }
        }
    }
}

namespace VallaTec
{
    public static class Utilities
    {
        public static UnitBlueprint GetUnit(string name) => VallaTec.TABSSimp.Mod.Database.GetUnitBlueprint(name);

        /// <summary>A unit name without a clone mark or a trailing version tag: "Musketeer (v1.2)(Clone)" gives "Musketeer".</summary>
        public static string GetProperName(string name)
        {
            // The clone mark is removed first. A version tag is cut only if " (v" is not at the
            // start and the text ends with ")". "Tank (v2) (B)" thus becomes "Tank", while "Tank
            // (v2) Mk" stays as it is.
            if (string.IsNullOrEmpty(name)) return name;
            string proper = name.Replace("(Clone)", "").Trim();
            int version = proper.LastIndexOf(" (v", StringComparison.Ordinal);
            if (version > 0 && proper.EndsWith(")")) proper = proper.Substring(0, version);
            return proper.Trim();
        }
    }
}
