// Stand-in for the game's unit creator and unit menu (Landfall.TABS): custom units cloned from stock units, and the placement menu's unit list.
using System.Collections.Generic;
using System.Linq;
using DM;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>The unit creator: a custom unit is a stock unit under a new name, with its own health and weapon.</summary>
    public static class UnitCreator
    {
        public static UnitBlueprint Create(UnitBlueprint source, string name, float? health, GameObject rightWeapon)
        {
            UnitBlueprint copy = Object.Instantiate(source);
            copy.name = name;
            copy.Entity = source.Entity.Clone();
            copy.Entity.GenerateNewID();
            copy.Entity.Name = name;
            copy.MovementComponents = new List<IMovementComponent>(source.MovementComponents);
            copy.objectsToSpawnAsChildren = (GameObject[])source.objectsToSpawnAsChildren.Clone();
            if (health.HasValue) copy.health = health.Value;
            if (rightWeapon != null) copy.RightWeapon = rightWeapon;
            ContentDatabase.Instance().LandfallContentDatabase.AddUnit(copy);
            return copy;
        }
    }

    /// <summary>The placement screen's unit list: a faction's units, cheapest first.</summary>
    public class UnitSelectionMenu
    {
        public UnitBlueprint[] UnitsOf(Faction faction) =>
            (faction.Units ?? new UnitBlueprint[0]).Where(u => u != null).OrderBy(u => u.GetUnitCost(true)).ToArray();
    }
}
