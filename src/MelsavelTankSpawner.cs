/*
 * Spawns tanks periodically from marker units. Register maps an entity name to a tank blueprint
 * and tier. MelsavelTankSpawnerActor172 on a unit finds its definition through that unit's entity
 * name. During the battle phase it pins the marker horizontally and waits five seconds. It then
 * repeatedly searches a ring around the marker for a flat, unoccupied spot and spawns the tank
 * there for the marker's team. Units of that tank created this way are tagged with
 * MelsavelSpawnerCreatedTank174. Leaving the battle phase, dying or disabling releases the pin,
 * and a new battle restarts the count and delay.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using TFBGames;

namespace VallaTec
{
    internal static class MelsavelTankSpawner172
    {
        internal sealed class SpawnDefinition
        {
            internal readonly UnitBlueprint Blueprint;
            internal readonly TankSpawnerTier Tier;
            /// <summary>
            /// The tier's underlying numeric value is the interval in seconds; a tier whose value
            /// is 45 gives a 45-second wait.
            /// </summary>
            internal float IntervalSeconds { get { return (float)Tier; } }
            internal SpawnDefinition(UnitBlueprint blueprint, TankSpawnerTier tier) { Blueprint = blueprint; Tier = tier; }
        }

        /// <summary>
        /// Keyed by entity name with ordinal comparison. Registering the same label again replaces
        /// the earlier definition.
        /// </summary>
        private static readonly Dictionary<string, SpawnDefinition> Targets = new Dictionary<string, SpawnDefinition>(StringComparer.Ordinal);

        internal static void Register(string label, UnitBlueprint tank, TankSpawnerTier tier)
        {
            if (string.IsNullOrEmpty(label) || tank == null) return;
            SpawnDefinition spawn = new SpawnDefinition(tank, tier);
            Targets[label] = spawn;
            Debug.Log("[MelsavelSpawner-v231] " + label + " | tier=" + spawn.Tier + " | interval=" + spawn.IntervalSeconds.ToString("F0") + "s");
        }

        internal static bool IsSpawner(Unit unit) { SpawnDefinition ignored; return TryGetDefinition(unit, out ignored); }

        internal static bool TryGetDefinition(Unit unit, out SpawnDefinition definition)
        {
            definition = null;
            // Matching is by entity name only, so every unit whose blueprint entity has a
            // registered name counts as a spawner.
            return unit != null && unit.unitBlueprint != null && unit.unitBlueprint.Entity != null && Targets.TryGetValue(unit.unitBlueprint.Entity.Name, out definition);
        }
    }

    /// <summary>
    /// Holds no data; its presence marks a unit as created by a spawner actor.
    /// </summary>
    public sealed class MelsavelSpawnerCreatedTank174 : MonoBehaviour { }

    public class MelsavelTankSpawnerActor172 : MonoBehaviour
    {
        private Unit marker;
        private MelsavelTankSpawner172.SpawnDefinition spawnDefinition;
        private bool battleStarted;
        private float nextSpawnAt;
        private float nextWarningAt;
        private int successfulSpawns;
        private Rigidbody anchoredBody;
        /// <summary>
        /// Saved so ReleaseSpawner restores exactly the constraints that were present before
        /// anchoring.
        /// </summary>
        private RigidbodyConstraints originalConstraints;

        private UnitBlueprint tank { get { return spawnDefinition.Blueprint; } }

        private void AnchorSpawner()
        {
            // Anchors at most once until released, and only when the marker has a main rigidbody.
            if (anchoredBody != null || marker == null || marker.data == null || marker.data.mainRig == null) return;
            anchoredBody = marker.data.mainRig;
            originalConstraints = anchoredBody.constraints;
            // Freezes horizontal movement and clears horizontal velocity, leaving Y free so the
            // marker can still settle vertically.
            anchoredBody.constraints |= RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            Vector3 velocity = anchoredBody.velocity;
            anchoredBody.velocity = new Vector3(0f, velocity.y, 0f);
        }

        private void ReleaseSpawner()
        {
            if (anchoredBody == null) return;
            anchoredBody.constraints = originalConstraints;
            anchoredBody = null;
        }

        /// <summary>
        /// Registration may not have happened yet when Awake runs, so Update keeps retrying the
        /// lookup.
        /// </summary>
        private void Awake() { marker = GetComponent<Unit>(); MelsavelTankSpawner172.TryGetDefinition(marker, out spawnDefinition); }
        private void OnDisable() { battleStarted = false; ReleaseSpawner(); }

        private void Update()
        {
            if (marker == null) marker = GetComponent<Unit>();
            // A missing, dead or inactive marker releases the anchor and does nothing else.
            if (marker == null || marker.data == null || marker.data.Dead || !marker.gameObject.activeInHierarchy) { ReleaseSpawner(); return; }
            if (spawnDefinition == null && !MelsavelTankSpawner172.TryGetDefinition(marker, out spawnDefinition)) return;
            if (MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle)
            {
                battleStarted = false;
                ReleaseSpawner();
                return;
            }
            AnchorSpawner();
            // First battle frame: reset the spawn count and schedule the first spawn five seconds
            // later.
            if (!battleStarted)
            {
                battleStarted = true;
                successfulSpawns = 0;
                nextSpawnAt = Time.time + 5f;
                return;
            }
            if (Time.time < nextSpawnAt) return;
            if (TrySpawnTank())
            {
                successfulSpawns++;
                nextSpawnAt = Time.time + spawnDefinition.IntervalSeconds;
                Debug.Log("[MelsavelSpawner-v172] SPAWNED " + tank.Entity.Name + " for " + marker.Team + "; count=" + successfulSpawns + "; next in " + spawnDefinition.IntervalSeconds.ToString("F0") + "s.");
            }
            else
            {
                // A failed attempt retries after three seconds, and the warning is limited to one
                // per twenty seconds.
                nextSpawnAt = Time.time + 3f;
                if (Time.time > nextWarningAt)
                {
                    nextWarningAt = Time.time + 20f;
                    Debug.LogWarning("[MelsavelSpawner-v172] No safe open tank spawn zone near " + marker.unitBlueprint.Entity.Name + "; retrying.");
                }
            }
        }

        private bool TrySpawnTank()
        {
            // Uses the rigidbody position when there is one, because the root transform may not
            // follow the physics body.
            Vector3 origin = marker.data.mainRig != null ? marker.data.mainRig.position : marker.transform.position;
            Vector3 best = marker.transform.forward;
            best.y = 0f;
            if (best.sqrMagnitude < 0.01f) best = Vector3.forward;
            best.Normalize();
            // Tries 12 directions 30° apart around the flattened forward vector. Each successful
            // spawn shifts the starting direction by three steps (90°), so after two spawns option
            // 0 uses index 6 (180°). Options 2, 5, 8 and 11 probe 12 units out; the others probe
            // 9.
            for (int option = 0; option < 12; option++)
            {
                int rotatedIndex = (option + successfulSpawns * 3) % 12;
                Vector3 direction = Quaternion.Euler(0f, rotatedIndex * 30f, 0f) * best;
                float distance = option % 3 == 2 ? 12.0f : 9.0f;
                // The ray starts 14 units above the candidate point and runs 32 down, so it finds
                // surfaces from 14 above to 18 below the origin's height.
                RaycastHit[] hits = Physics.RaycastAll(origin + direction * distance + Vector3.up * 14.0f, Vector3.down, 32.0f, ~0, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits unsorted; nearest-first makes the highest surface the
                // first one tried.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    // A normal.y below 0.72 rejects slopes steeper than about 44°.
                    if (hit.collider == null || hit.normal.y < 0.72f) continue;
                    // Landing on any unit is rejected, including the marker itself.
                    if (hit.collider.GetComponentInParent<Unit>() != null) continue;
                    Vector3 center = hit.point + Vector3.up * 0.16f;
                    Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
                    // The box is 4.2 wide, 2 tall and 6.2 long, aligned with the spawn direction
                    // and centred 1.45 above the point. Any collider that is not part of the
                    // marker blocks the spot.
                    Collider[] overlaps = Physics.OverlapBox(center + Vector3.up * 1.45f, new Vector3(2.1f, 1.0f, 3.1f), rotation, ~0, QueryTriggerInteraction.Ignore);
                    bool blocked = false;
                    foreach (Collider overlap in overlaps)
                    {
                        if (overlap == null) continue;
                        if (overlap.GetComponentInParent<Unit>() == marker) continue;
                        blocked = true;
                        break;
                    }
                    if (blocked) continue;
                    // An exception from Spawn ends the whole search with false, so the next
                    // attempt waits three seconds.
                    try
                    {
                        GameObject[] created = tank.Spawn(center, rotation, marker.Team, 1f);
                        if (created != null && created.Length > 0 && created[0] != null)
                        {
                            bool taggedSpawn = false;
                            foreach (GameObject root in created)
                            {
                                if (root == null) continue;
                                Unit[] units = root.GetComponentsInChildren<Unit>(true);
                                Unit rootUnit = root.GetComponentInParent<Unit>();
                                // The root's own unit and any child units with the tank's entity
                                // name are tagged, each only once.
                                if (rootUnit != null && rootUnit.unitBlueprint != null && rootUnit.unitBlueprint.Entity != null && rootUnit.unitBlueprint.Entity.Name == tank.Entity.Name)
                                {
                                    if (rootUnit.GetComponent<MelsavelSpawnerCreatedTank174>() == null) rootUnit.gameObject.AddComponent<MelsavelSpawnerCreatedTank174>();
                                    taggedSpawn = true;
                                }
                                foreach (Unit created_unit in units)
                                {
                                    if (created_unit == null || created_unit.unitBlueprint == null || created_unit.unitBlueprint.Entity == null || created_unit.unitBlueprint.Entity.Name != tank.Entity.Name) continue;
                                    if (created_unit.GetComponent<MelsavelSpawnerCreatedTank174>() == null) created_unit.gameObject.AddComponent<MelsavelSpawnerCreatedTank174>();
                                    taggedSpawn = true;
                                }
                            }
                            // Fallback when no unit shows the tank's name yet: tag the first
                            // spawned unit, unless it is itself a spawner.
                            if (!taggedSpawn)
                            {
                                Unit firstSpawnedUnit = created[0].GetComponent<Unit>();
                                if (firstSpawnedUnit == null) firstSpawnedUnit = created[0].GetComponentInChildren<Unit>(true);
                                if (firstSpawnedUnit != null && !MelsavelTankSpawner172.IsSpawner(firstSpawnedUnit))
                                {
                                    if (firstSpawnedUnit.GetComponent<MelsavelSpawnerCreatedTank174>() == null) firstSpawnedUnit.gameObject.AddComponent<MelsavelSpawnerCreatedTank174>();
                                    taggedSpawn = true;
                                    Debug.Log("[MelsavelSpawner-v174] Tagged primary spawn before blueprint metadata became available.");
                                }
                            }
                            if (!taggedSpawn)
                            {
                                Debug.LogWarning("[MelsavelSpawner-v174] Spawned " + tank.Entity.Name + " but could not locate its Unit for hull-yaw alignment; please report a sideways tank and this warning.");
                            }
                            // Counts as a success once Spawn returned an object, even if no unit
                            // could be tagged.
                            return true;
                        }
                    }
                    catch (Exception ex) { Debug.LogError("[MelsavelSpawner-v172] Native tank spawn failed: " + ex); return false; }
                }
            }
            // None of the 12 candidates yielded a flat, clear spot.
            return false;
        }
    }
}
