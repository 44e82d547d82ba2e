// Stand-in for the game's prone behaviour (the game's global types): machine guns and the "Lay Down" move make their holder lie down while firing.
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// While its unit has a target within its weapons' reach, the unit lies flat on the ground, head
/// toward the target, and does not walk. It runs after the battle's AI step and before the unit's
/// movement and rotation.
/// </summary>
[DefaultExecutionOrder(-50)]
public class LayDownWhileShooting : MonoBehaviour
{
    static readonly HashSet<Unit> lying = new HashSet<Unit>();
    Unit unit;

    void FixedUpdate()
    {
        if (unit == null) unit = GetComponentInParent<Unit>();
        if (unit == null || unit.data == null || unit.data.mainRig == null || unit.data.input == null) return;
        DataHandler data = unit.data;
        if (data.Dead) { lying.Remove(unit); return; }
        Vector3 to = data.targetMainRig != null ? Vector3.ProjectOnPlane(data.targetMainRig.position - data.mainRig.position, Vector3.up) : Vector3.zero;
        bool prone = data.targetMainRig != null && unit.WeaponHandler != null && to.sqrMagnitude > 1e-4f &&
                     to.magnitude <= unit.WeaponHandler.MaxRange + 0.5f;
        if (!prone) { GetUp(); return; }
        if (lying.Add(unit)) Debug.Log("[Game] " + unit.name + " lies down to fire.");
        data.input.inputDirection = Vector3.zero;
        data.mainRig.rotation = Quaternion.LookRotation(to) * Quaternion.Euler(90f, 0f, 0f);
        // The held weapons rest on the ground in front of the head, pointing at the target.
        foreach (Weapon w in new[] { unit.WeaponHandler.rightWeapon, unit.WeaponHandler.leftWeapon })
        {
            if (w == null || data.torso == null) continue;
            if (!held.ContainsKey(w)) held[w] = (w.transform.localPosition, w.transform.localRotation);
            w.transform.SetPositionAndRotation(data.torso.position + to.normalized * 0.3f + Vector3.up * 0.25f, Quaternion.LookRotation(to));
        }
    }

    readonly Dictionary<Weapon, (Vector3, Quaternion)> held = new Dictionary<Weapon, (Vector3, Quaternion)>();

    void GetUp()
    {
        foreach (var pose in held) if (pose.Key != null) { pose.Key.transform.localPosition = pose.Value.Item1; pose.Key.transform.localRotation = pose.Value.Item2; }
        held.Clear();
        if (unit != null && lying.Remove(unit)) Debug.Log("[Game] " + unit.name + " gets up.");
    }

    void OnDisable() { GetUp(); }
}
