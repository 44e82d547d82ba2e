/*
 * Keeps a carrier hull pinned to ground-supported poses, fills its machine-gun seat and passenger
 * seats from nearby friendly units, picks a dismount point short of the enemy, and runs the crew
 * machine gun. LateUpdate compares the commanded pose with the last pose whose footprint had
 * ground. It snaps back through RestoreSupportedPose when the commanded pose lacks ground, and it
 * overwrites any outside displacement. Recruit tries TryRecruitGunner and then SeatPassenger seat
 * by seat, with both filtered through Eligible, while RefreshEnemies chooses an objective that
 * SetDropGoal turns into a supported drop point. UpdateCrewMG and DefendWhileEmpty share the
 * gunner, the mgSightHits buffer and the target fields; UpdateCrewMG scans, checks the sight line
 * with ClearMGShot, fires through TraceMGRound and draws a tracer.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public sealed partial class Melsavel251Transport0931298 : MonoBehaviour
    {
        /// <summary>
        /// Counts each denied ground step and adds one physics step to blockedFor. The warning
        /// shares its 3.5 s throttle with RestoreSupportedPose through nextGroundDiagnostic, so
        /// either warning can hold back the other.
        /// </summary>
        private void GroundDenied(string reason)
        {
            deniedGroundSteps++;
            blockedFor += Time.fixedDeltaTime;
            if (Time.time < nextGroundDiagnostic) return;
            nextGroundDiagnostic = Time.time + 3.5f;
            float center;
            // The centre ground probe feeds only the log text and is printed as "none" when no
            // ground is found.
            bool hasCenter = GroundAt(transform.position, out center);
            Debug.LogWarning(Log + "GROUND GUARD: " + reason + "; position=" + transform.position.ToString("F2") +
                "; centerGround=" + (hasCenter ? center.ToString("F2") : "none") + "; homeGround=" + homeGroundHeight.ToString("F2") +
                "; deniedSteps=" + deniedGroundSteps + "; passengers=" + passengers.Count);
        }

        /// <summary>
        /// Does nothing until a supported pose has been recorded. Otherwise it writes that pose
        /// into the commanded fields and the transform, so LateUpdate's next pass finds commanded
        /// and supported poses equal. Like every direct transform write in this file, it is
        /// followed by SyncNativeRig.
        /// </summary>
        private void RestoreSupportedPose(string reason)
        {
            if (!haveSupportedPose) return;
            if (Time.time >= nextGroundDiagnostic)
            {
                nextGroundDiagnostic = Time.time + 3.5f;
                // The phase label checks conditions in order: pickup seeking wins over unloading,
                // and unloading wins over the empty or carrying choice made from the passenger
                // count.
                Debug.LogWarning(Log + "GROUND RECOVERY: " + reason +
                    "; current=" + transform.position.ToString("F2") + "; restored=" + lastSupportedPosition.ToString("F2") +
                    "; phase=" + (pickupSeeking301 ? "seeking pickup" : (dismounting ? "unloading" : (passengers.Count == 0 ? "empty/loading" : "carrying"))) +
                    "; yaw=" + transform.eulerAngles.y.ToString("F1"));
            }
            commandedPosition = lastSupportedPosition;
            commandedRotation = lastSupportedRotation;
            transform.SetPositionAndRotation(commandedPosition, commandedRotation);
            SyncNativeRig();
        }

        private void LateUpdate()
        {
            // Pose pinning runs only in the battle phase and once a commanded pose exists. In
            // test mode it also waits for battle ground.
            if (!Live(owner) || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || !hasCommandedPose) return;
            if (testTank378 && !battleGroundReady416) return;
            // Native movement isolation reruns at most every 0.75 s, not every frame.
            if (Time.time >= nextMotionIsolation)
            {
                nextMotionIsolation = Time.time + 0.75f;
                IsolateNativeMovement();
            }
            // Poses within 0.08 units (0.0064 is 0.08 squared) and 1.2 degrees of the last
            // supported pose skip the footprint probe. For example, an offset of (0.05, 0, 0.05)
            // gives 0.005 and counts as the same pose.
            bool sameCommandedPose = haveSupportedPose && (commandedPosition - lastSupportedPosition).sqrMagnitude < 0.0064f &&
                Quaternion.Angle(commandedRotation, lastSupportedRotation) < 1.2f;
            if (!sameCommandedPose)
            {
                float groundY;
                bool commandedSupported = FootprintSupported(commandedPosition, commandedRotation, out groundY);
                // Outside test mode, an unsupported commanded pose always triggers a restore when
                // a supported pose exists. In test mode the restore happens only if the old pose
                // still has ground; otherwise the record is dropped and unsupportedPose392 is set.
                if (haveSupportedPose && !commandedSupported)
                {
                    float validationGround;
                    if (!testTank378 || FootprintSupported(lastSupportedPosition, lastSupportedRotation, out validationGround))
                    {
                        RestoreSupportedPose("commanded position has no wheel/track ground");
                        return;
                    }
                    // With the record cleared and commandedSupported false, nothing below updates
                    // the supported pose, and the hull is pinned to the unsupported commanded
                    // position.
                    haveSupportedPose = false;
                    unsupportedPose392 = true;
                }
                if (commandedSupported)
                {
                    // Height is taken from the ground plus groundOffset, whatever y was commanded,
                    // before the pose is saved as supported.
                    commandedPosition.y = groundY + groundOffset;
                    lastSupportedPosition = commandedPosition;
                    lastSupportedRotation = commandedRotation;
                    haveSupportedPose = true;
                }
            }
            Vector3 displacement = transform.position - commandedPosition;
            // Drift under about 0.16 units (0.025 squared) and 3 degrees is tolerated; larger
            // outside moves are undone.
            if (displacement.sqrMagnitude > 0.025f || Quaternion.Angle(transform.rotation, commandedRotation) > 3f)
            {
                if (Mathf.Abs(displacement.y) > 1f && Time.time >= lastHeightWarning)
                {
                    // lastHeightWarning holds the earliest time for the next warning, so vertical
                    // jumps over 1 unit are logged at most every 4 s.
                    lastHeightWarning = Time.time + 4f;
                    Debug.LogWarning(Log + "External pose displacement stopped: " + displacement.ToString("F2"));
                }
                transform.SetPositionAndRotation(commandedPosition, commandedRotation);
                SyncNativeRig();
            }
        }

        /// <summary>
        /// A unit qualifies only if it is live, is on the owner's team, is not the owner, and is
        /// not a rider, remotely controlled, possessed, a tank or an aircraft. It must also have a
        /// blueprint entity. The null checks come before Name is read.
        /// </summary>
        private bool Eligible(Landfall.TABS.Unit unit)
        {
            if (!Live(unit) || unit == owner || unit.Team != owner.Team || unit.IsRider || unit.IsRemotelyControlled ||
                (unit.api != null && unit.api.IsPossessed) || MelsavelStuGTargeting.IsTank(unit) || MelsavelGroundTargeting.IsAircraft(unit) ||
                unit.unitBlueprint == null || unit.unitBlueprint.Entity == null) return false;
            // A null name becomes "", so no term matches and the unit passes the name filter.
            string unitName = unit.unitBlueprint.Entity.Name ?? "";
            // Other carriers, and names containing any listed gun term in any letter case, are
            // refused.
            if (unit.GetComponent<Melsavel251Transport0931298>() != null || unitName.IndexOf("Cannon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                unitName.IndexOf("Mortar", StringComparison.OrdinalIgnoreCase) >= 0 || unitName.IndexOf("Artillery", StringComparison.OrdinalIgnoreCase) >= 0 ||
                unitName.IndexOf("17-Pounder", StringComparison.OrdinalIgnoreCase) >= 0 ||
                unitName.IndexOf("17 Pounder", StringComparison.OrdinalIgnoreCase) >= 0 ||
                unitName.IndexOf("PaK 40", StringComparison.OrdinalIgnoreCase) >= 0 ||
                unitName.IndexOf("Anti Tank Gun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                unitName.IndexOf("Anti-Tank Gun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                unitName.IndexOf("AA Gun", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            Melsavel251Rider0931298 passenger = unit.GetComponent<Melsavel251Rider0931298>();
            // A unit without a rider component passes here; SeatGunner or SeatPassenger adds one
            // later.
            if (passenger != null && (passenger.Mounted || !passenger.CanBoardNow)) return false;
            MelsavelMortarCrewMember0931260 mortarCrew = unit.GetComponent<MelsavelMortarCrewMember0931260>();
            if (mortarCrew != null && mortarCrew.Mounted) return false;
            MelsavelATGunLoader0931285 atCrew = unit.GetComponent<MelsavelATGunLoader0931285>();
            if (atCrew != null && atCrew.Mounted) return false;
            MelsavelLightAAGunner0931257 aaCrew = unit.GetComponent<MelsavelLightAAGunner0931257>();
            if (aaCrew != null && aaCrew.Mounted) return false;
            return true;
        }

        /// <summary>
        /// Returns early while the current gunner is mounted and alive. The candidate is the
        /// nearest eligible unit by horizontal distance to the gun point (0, 0.8, 0.35 local),
        /// within 3 units vertically. The comparison is strict, so with Recruit's radius of 13 a
        /// unit must be under 169 squared units.
        /// </summary>
        private void TryRecruitGunner(float radius)
        {
            if (gunner != null && gunner.Mounted && gunner.Alive) return;
            Landfall.TABS.Unit chosen = null;
            float chosenSq = radius * radius;
            Vector3 mg = transform.TransformPoint(new Vector3(0f, 0.8f, 0.35f));
            foreach (Landfall.TABS.Unit unit in MelsavelUnitRoster.All())
            {
                if (!Live(unit)) continue;
                Vector3 o = TransportTargetPosition300(unit) - mg; if (Mathf.Abs(o.y) > 3f) continue;
                float sq = o.x * o.x + o.z * o.z;
                // Eligible is evaluated only for units closer than the current best.
                if (sq < chosenSq && Eligible(unit)) { chosenSq = sq; chosen = unit; }
            }
            if (chosen != null) SeatGunner(chosen);
        }

        /// <summary>
        /// Reuses or adds a rider component and boards it with index -1 and the true flag. On
        /// failure the old gunner field stays as it was. On success the magazine is set to 55
        /// rounds and fire waits 0.25 s through mgReloadUntil.
        /// </summary>
        private void SeatGunner(Landfall.TABS.Unit candidate)
        {
            Melsavel251Rider0931298 component = candidate.GetComponent<Melsavel251Rider0931298>();
            if (component == null) component = candidate.gameObject.AddComponent<Melsavel251Rider0931298>();
            if (!component.Board(candidate, this, -1, true)) return;
            gunner = component; mgAmmo = 55; mgReloadUntil = Time.time + 0.25f; reportedMissingGunner = false;
            Debug.Log(Log + "MG gunner assigned from nearby friendly infantry: " + candidate.name);
        }

        private void Recruit()
        {
            // Recruiting stops while the owner is dead, the drop is done, or the hull is
            // dismounting or seeking pickup.
            if (!Live(owner) || completedDrop || dismounting || pickupSeeking301) return;
            // Occupants includes the gunner, so a live, mounted gunner takes one of the
            // DepartureOccupants places. passengerRadius bounds the loop to five seating attempts
            // per call.
            if (Occupants() >=DepartureOccupants) return; int passengerRadius=5; TryRecruitGunner(13f);
            for (int seat = 0; seat < passengerRadius; seat++)
            {
                if (Occupants() >= DepartureOccupants) break;
                Landfall.TABS.Unit chosen = null; float chosenSq = float.PositiveInfinity;
                foreach (Landfall.TABS.Unit unit in MelsavelUnitRoster.All())
                {
                    if (!Live(unit) || (gunner != null && unit == gunner.Soldier)) continue;
                    Vector3 local = transform.InverseTransformPoint(TransportTargetPosition300(unit));
                    // Candidates must fall inside a hull-local box: |x| ≤ 12.8, z from -14 to 8,
                    // and |y| ≤ 3.2.
                    if (Mathf.Abs(local.x) > 12.8f) continue; if (local.z < -14f || local.z > 8f) continue;
                    if (Mathf.Abs(local.y) > 3.2f) continue;
                    // The circle test centres on local z = -0.7 with radius 11.5 (132.25 is 11.5
                    // squared). A unit at local (0, 0, -12) gives 127.69 and is kept; one at (0,
                    // 0, -13) gives 151.29 and is rejected.
                    Vector3 lateral = new Vector3(local.x, 0f, local.z+0.7f); float sq=lateral.sqrMagnitude; if (sq > 132.25f || sq >= chosenSq) continue;
                    if (!Eligible(unit)) continue; chosen = unit; chosenSq = sq;
                }
                // If no candidate remains, the remaining seats are left for a later call.
                if (chosen == null) break;
                SeatPassenger(chosen);
            }
            // passengers.Count is the list length, not the number of mounted riders. Mathf.Min
            // keeps an already earlier departure time.
            if (passengers.Count >=10) departureAt = Mathf.Min(departureAt, Time.time + 0.35f);
        }

        /// <summary>
        /// Counts mounted passengers plus one for a gunner who is both mounted and alive.
        /// </summary>
        private int Occupants() { return CountMountedPassengers304() + ((gunner != null && gunner.Mounted && gunner.Alive)?1:0); }

        private bool SeatPassenger(Landfall.TABS.Unit unit)
        {
            // The first null or unmounted slot is reused. For example, [mounted, unmounted,
            // mounted] gives index 1. Ten slots is the cap.
            int index = 0; while (index < passengers.Count && passengers[index] != null && passengers[index].Mounted) index++;
            if (index >= 10) return false;
            Melsavel251Rider0931298 component = unit.GetComponent<Melsavel251Rider0931298>();
            if (component == null) component = unit.gameObject.AddComponent<Melsavel251Rider0931298>();
            // If Board refuses, the list is unchanged and false is returned.
            if (!component.Board(unit, this, index, false)) return false;
            if (index == passengers.Count) passengers.Add(component); else passengers[index] = component;
            Debug.Log(Log + "Passenger boarded: " + unit.name + " (occupants=" + Occupants() + ")");
            return true;
        }

        /// <summary>
        /// a and b are value copies, so flattening them leaves the callers' vectors unchanged.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b) { a.y=0; b.y=0; return Vector3.Distance(a,b); }
        private static Vector3 TransportTargetPosition300(Landfall.TABS.Unit enemyUnit)
        {
            // The main rig position is used when present and the transform otherwise; every
            // distance test in this file goes through this method.
            return enemyUnit.data.mainRig != null ? enemyUnit.data.mainRig.position : enemyUnit.transform.position;
        }

        private void SetDropGoal(Landfall.TABS.Unit chosen)
        {
            // A dead or missing target clears the drop point rather than keeping a stale one.
            if (!Live(chosen))
            {
                hasDropPoint = false;
                return;
            }
            // The target position at planning time is stored so RefreshEnemies can tell later
            // whether the objective moved.
            objectiveBodyAtPlan300 = TransportTargetPosition300(chosen);
            Vector3 toEnemy = objectiveBodyAtPlan300 - transform.position;
            toEnemy.y = 0;
            float distance = toEnemy.magnitude;
            // Beyond DismountDistance, the anchor sits 26.6 units short of the target on the flat
            // line; an enemy 60 units away gives an anchor 33.4 units ahead. Closer in, the anchor
            // is the current position.
            Vector3 objectiveInfantryAnchor = distance > DismountDistance
                ? objectiveBodyAtPlan300 - (toEnemy / distance) * 26.6f
                : transform.position;
            objectiveInfantryAnchor.y = transform.position.y;

            // If toEnemy is zero, its normalized value is zero, so every side and back candidate
            // collapses onto the anchor.
            Vector3 side = Vector3.Cross(Vector3.up, toEnemy.normalized);
            Vector3[] candidates = new[]
            {
                objectiveInfantryAnchor,
                objectiveInfantryAnchor + side * 6f,
                objectiveInfantryAnchor - side * 6f,
                objectiveInfantryAnchor + side * 11f,
                objectiveInfantryAnchor - side * 11f,
                objectiveInfantryAnchor - toEnemy.normalized * 7f,
                transform.position
            };
            // If no candidate has ground, the drop point stays at the current position with its
            // current height, and hasDropPoint is still set.
            dropPoint = transform.position;
            for (int i = 0; i < candidates.Length; i++)
            {
                // Candidates are tried in array order at the current hull rotation, and the first
                // one with footprint ground wins.
                if (FootprintSupported(candidates[i], transform.rotation, out float localGround))
                {
                    dropPoint = candidates[i];
                    dropPoint.y = localGround + groundOffset;
                    break;
                }
            }
            hasDropPoint = true;
            nextGoalRefresh = Time.time + 2.5f;
            Debug.Log(Log + "Frontline objective locked; enemy distance=" + distance.ToString("F1") + ", dropoff distance=" + HorizontalDistance(dropPoint, transform.position).ToString("F1"));
        }

        private void RefreshEnemies()
        {
            // The nearest enemy is tracked separately from the selected objective.
            nearestRange = float.PositiveInfinity;
            nearestEnemy = null;
            Landfall.TABS.Unit selected = null;
            float selectedScore = float.PositiveInfinity;
            foreach (Landfall.TABS.Unit unit in MelsavelUnitRoster.All())
            {
                if (!Live(unit) || unit == owner || unit.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(unit)) continue;
                float distance = HorizontalDistance(TransportTargetPosition300(unit), transform.position);
                if (distance < nearestRange) { nearestRange = distance; nearestEnemy = unit; }
                // Tanks get a 26-unit penalty, so infantry is preferred unless a tank is more than
                // 26 units closer. A tank at 20 scores 46 and loses to infantry at 40.
                float score = distance + (MelsavelStuGTargeting.IsTank(unit) ? 26f : 0f);
                if (score < selectedScore) { selectedScore = score; selected = unit; }
            }
            // Enemy ranges are always refreshed, but the objective is replanned only during
            // delivery and not while relocating, dismounting or seeking pickup.
            if (!deliveryStarted304 || relocatingWithPassengers117 || dismounting || pickupSeeking301) return;
            // The objective counts as lost if it is dead or has moved more than 8 horizontal units
            // from its planned position.
            bool objectiveLostOrMoved = !Live(objectiveEnemy) ||
                HorizontalDistance(TransportTargetPosition300(objectiveEnemy), objectiveBodyAtPlan300) > 8f;
            // With no drop point, the plan is made at once. Otherwise replanning waits for the
            // refresh time and needs a lost or moved objective, or arrival within 3.5 units of the
            // drop point while every enemy is still beyond DismountDistance, which pushes the goal
            // forward.
            if (!hasDropPoint || (Time.time >= nextGoalRefresh &&
                (objectiveLostOrMoved || (nearestRange > DismountDistance && HorizontalDistance(dropPoint, transform.position) < 3.5f))))
            {
                objectiveEnemy = selected;
                SetDropGoal(objectiveEnemy);
            }
        }

        private Vector3 MountedMuzzle()
        {
            return transform.TransformPoint(new Vector3(0f, 1.9f, 1.50f));
        }

        private static Vector3 MGTargetCenter(Landfall.TABS.Unit u)
        {
            // The aim point is 0.2 above the main rig when present, otherwise 0.85 above the
            // unit's transform.
            if (u != null && u.data != null && u.data.mainRig != null) return u.data.mainRig.position + Vector3.up * 0.2f;
            return u.transform.position + Vector3.up * 0.85f;
        }

        private bool CanMGEngage(Landfall.TABS.Unit u)
        {
            // Friendly units, the owner, aircraft and tanks are never machine-gun targets.
            if (!Live(u) || u.Team == owner.Team || u == owner || MelsavelGroundTargeting.IsAircraft(u) || MelsavelStuGTargeting.IsTank(u)) return false;
            Vector3 toTarget = MGTargetCenter(u) - MountedMuzzle();
            float sq = toTarget.sqrMagnitude;
            // The range band runs from about 1.41 units (square root of 2) to 62 units.
            if (sq < 2f || sq > 62f * 62f) return false;
            Vector3 local = transform.InverseTransformDirection(toTarget.normalized);
            // The arc is 85 degrees either side of hull forward. The vertical part of the unit
            // direction must lie between -0.6 and 0.85, which is roughly 37 degrees down to 58
            // degrees up.
            return Mathf.Abs(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg) <= 85f && local.y > -0.6f && local.y < 0.85f;
        }

        private bool ClearMGShot(Landfall.TABS.Unit victim, out Vector3 aim)
        {
            aim = MGTargetCenter(victim);
            Vector3 origin = MountedMuzzle();
            Vector3 delta = aim - origin;
            float limit = delta.magnitude;
            if (limit < 0.1f) return false;
            Vector3 direction = delta / limit;
            // Mask -5 covers every layer except layer 2, and triggers are ignored.
            int hitCount = Physics.RaycastNonAlloc(origin, direction, mgSightHits, limit, -5,
                QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = mgSightHits;
            // A full buffer may mean results were dropped, so the query is repeated with
            // RaycastAll.
            if (hitCount == hits.Length)
            {
                hits = Physics.RaycastAll(origin, direction, limit, -5, QueryTriggerInteraction.Ignore);
                hitCount = hits.Length;
            }
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hits[i];
                // Hits within 0.12 units of the aim point and colliders under this hull do not
                // block.
                if (hit.collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(hit.collider) || hit.distance >= limit - 0.12f ||
                    hit.collider.transform.IsChildOf(transform)) continue;
                Landfall.TABS.Unit blocker = hit.collider.GetComponentInParent<Landfall.TABS.Unit>();
                // Any hit that survives these skips blocks the shot; hit order does not matter,
                // because one blocker is enough. gunner is dereferenced here, and UpdateCrewMG
                // checks it before calling.
                if (blocker == owner || blocker == gunner.Soldier || blocker == victim || (blocker == null &&
                    (MelsavelInfantryMorale206.IsDetachedInfantryTargetSphere217(hit.collider) ||
                    MelsavelStuGTargeting.IsVerifiedEnemyInfantrySphere0931212(hit.collider, owner, victim)))) continue;
                return false;
            }
            return true;
        }

        private void DrawMGTracer(Vector3 from, Vector3 to)
        {
            // The material and the child LineRenderer are created once and reused for every shot.
            if (mountedMGTracerMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Standard");
                mountedMGTracerMaterial = new Material(shader);
            }
            if (mgTrace == null)
            {
                GameObject tracerGo = new GameObject("Melsavel251_CrewMG_Tracer");
                tracerGo.transform.SetParent(transform, false);
                mgTrace = tracerGo.AddComponent<LineRenderer>();
            }
            LineRenderer line = mgTrace;
            line.enabled = true; line.sharedMaterial = mountedMGTracerMaterial; line.positionCount = 2; line.useWorldSpace = true;
            line.SetPosition(0, from); line.SetPosition(1, to); line.startWidth = 0.034f; line.endWidth = 0.010f;
            line.startColor = new Color(1f, 0.88f, 0.56f, 0.9f); line.endColor = new Color(1f, 0.61f, 0.19f, 0.25f);
            // Only traceUntil marks the 0.09 s lifetime; this method never disables the line.
            traceUntil = Time.time + 0.09f;
        }

        private bool TroopsAvailableForPickup()
        {
            // The result is cached for 0.35 s between scans.
            if (Time.time < nextPickupAvailabilityCheck) return pickupAvailableCached;
            nextPickupAvailabilityCheck = Time.time + 0.35f;
            pickupAvailableCached = false;
            foreach (Landfall.TABS.Unit unit in MelsavelUnitRoster.All())
            {
                if (!Eligible(unit) || (gunner != null && unit == gunner.Soldier)) continue;
                Vector3 local = transform.InverseTransformPoint(TransportTargetPosition300(unit));
                // These are the same box and 11.5-unit circle that Recruit uses, so a true result
                // means Recruit could find a candidate.
                if (Mathf.Abs(local.y) > 3.2f || Mathf.Abs(local.x) > 12.8f || local.z < -14f || local.z > 8f) continue;
                Vector3 lateralPlane = new Vector3(local.x, 0f, local.z + 0.7f);
                if (lateralPlane.sqrMagnitude > 132.25f) continue;
                pickupAvailableCached = true;
                return true;
            }
            return false;
        }

        private void DefendWhileEmpty(float dt, bool coveringDrop = false)
        {
            // The hull stands down without a live, mounted gunner. Unless it is covering a drop,
            // it also stands down when troops are waiting to be picked up.
            if (gunner == null || !gunner.Mounted || !gunner.Alive || (!coveringDrop && TroopsAvailableForPickup()))
            {
                idleDefenseActive = false;
                idleDefenseTarget = null;
                return;
            }
            if (Time.time >= nextIdleDefenseScan)
            {
                nextIdleDefenseScan = Time.time + 0.85f;
                // Every 0.85 s the nearest non-tank, non-aircraft enemy within 62 horizontal units
                // is found.
                Landfall.TABS.Unit best = null; float bestSq = 62f * 62f;
                foreach (Landfall.TABS.Unit unit in MelsavelUnitRoster.All())
                {
                    if (!Live(unit) || unit == owner || unit.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(unit) || MelsavelStuGTargeting.IsTank(unit)) continue;
                    Vector3 o = TransportTargetPosition300(unit) - transform.position; float sq = o.x * o.x + o.z * o.z;
                    if (sq < bestSq) { best = unit; bestSq = sq; }
                }
                // Hysteresis prevents sub-degree yaw corrections between two equally
                // distant nearby footmen. A sufficiently better threat still wins.
                if (Live(idleDefenseTarget))
                {
                    Vector3 held = TransportTargetPosition300(idleDefenseTarget) - transform.position;
                    float heldSq = held.x * held.x + held.z * held.z;
                    // The held target is kept unless the new best is more than 1.30 times closer
                    // in squared distance, about 14 percent in distance. With the best at 20, a
                    // held target at 22 (484 ≤ 520) stays, but one at 23 (529) is dropped.
                    if (heldSq < 62f * 62f && (best == null || heldSq <= bestSq * 1.30f)) best = idleDefenseTarget;
                }
                idleDefenseTarget = best;
            }
            if (!Live(idleDefenseTarget))
            {
                idleDefenseActive = false;
                drivingStatus = "empty and holding pickup point";
                return;
            }
            Vector3 to = TransportTargetPosition300(idleDefenseTarget) - transform.position; to.y = 0f;
            // Targets less than about 0.32 units away give no usable heading.
            if (to.sqrMagnitude < 0.1f) return;
            // Within 2 degrees the hull counts as facing the target, and no rotation is made.
            if (Vector3.Angle(transform.forward, to) < 2f)
            {
                idleDefenseActive = true;
                return;
            }
            if (!FootprintSupported(transform.position, transform.rotation, out float supportedGround))
            {
                idleDefenseActive = false;
                drivingStatus = "idle defense skipped: marginal terrain";
                return;
            }
            Quaternion target = Quaternion.LookRotation(to.normalized, Vector3.up);
            // The turn rate is 43 degrees per second, scaled by PublicTurnFactor060 and dt.
            float maxTurn = 43f * PublicTurnFactor060() * dt;
            Quaternion desiredIdle = Quaternion.RotateTowards(transform.rotation, target, maxTurn);
            // Both the current and the turned footprint must have ground. Drop cover also requires
            // RecoveryYawFree181 for the new yaw.
            if (!FootprintSupported(transform.position, desiredIdle, out float idleGround) ||
                (coveringDrop && !RecoveryYawFree181(desiredIdle)))
            {
                drivingStatus = "defensive turn blocked by terrain or hull clearance";
                return;
            }
            transform.rotation = desiredIdle;
            SaveCommandedPose();
            // The turned pose is recorded as the supported pose, so LateUpdate keeps it instead of
            // restoring the old heading.
            lastSupportedPosition = transform.position;
            lastSupportedRotation = desiredIdle;
            haveSupportedPose = true;
            SyncNativeRig();
            drivingStatus = "empty carrier defending with mounted MG";
            // The log appears when defense first activates and then at most every 12 s.
            if (!idleDefenseActive || Time.time >= nextIdleDefenseNotice)
            {
                idleDefenseActive = true;
                nextIdleDefenseNotice = Time.time + 12f;
                Debug.Log(Log + "Empty defense: facing enemy infantry " + Mathf.Sqrt(to.sqrMagnitude).ToString("F1") + "u away; gunner retained; holding at pickup area.");
            }
        }

        private void UpdateCrewMG()
        {
            if (gunner == null || !gunner.Mounted || !gunner.Alive || Time.time < mgReloadUntil) return;
            // After the 4 s reload an empty magazine refills to 55 rounds, with a 0.10 s delay. A
            // full magazine at one round per 0.17 s lasts about 9.35 s.
            if (mgAmmo <= 0)
            {
                mgAmmo = 55; nextMGShot = Time.time + 0.10f;
            }
            if (Time.time >= nextMGScan)
            {
                // The rescan every 0.38 s picks the nearest engageable target with a clear line;
                // ClearMGShot runs only for candidates closer than the current best.
                nextMGScan = Time.time + 0.38f;
                mountedMGTarget = null;
                float best = float.PositiveInfinity;
                Vector3 ignored;
                foreach (Landfall.TABS.Unit candidate in MelsavelUnitRoster.All())
                {
                    if (!CanMGEngage(candidate)) continue;
                    float sq = (MGTargetCenter(candidate) - MountedMuzzle()).sqrMagnitude;
                    if (sq >= best || !ClearMGShot(candidate, out ignored)) continue;
                    mountedMGTarget = candidate; best = sq;
                }
            }
            // The target is rechecked before each shot, since it may have moved or died since the
            // scan.
            if (Time.time < nextMGShot || !CanMGEngage(mountedMGTarget) || !ClearMGShot(mountedMGTarget, out Vector3 aim)) return;
            lastCrewShot301=Time.time; nextMGShot = Time.time + 0.17f; mgAmmo--;
            // mgShots293 counts every shot, but only the first one is logged.
            if (++mgShots293 == 1) Debug.Log(Log + "v293 mounted MG opened fire on " + mountedMGTarget.name);
            if (mgAmmo <= 0) mgReloadUntil = Time.time + 4f;
            Vector3 muzzle = MountedMuzzle(); Vector3 normal = (aim - muzzle).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, normal).normalized;
            Vector3 up = Vector3.Cross(normal, side);
            // A spread radius of 0.018 on a unit direction gives a cone of about 1 degree.
            Vector2 spread = UnityEngine.Random.insideUnitCircle * 0.018f;
            Vector3 direction = (normal + side * spread.x + up * spread.y).normalized;
            // The round is traced separately, so it may strike something other than the aimed
            // target.
            Landfall.TABS.Unit victim = TraceMGRound(muzzle, direction, out Vector3 impact);
            DrawMGTracer(muzzle, impact);
            if (!Live(victim) || victim.Team == owner.Team || MelsavelGroundTargeting.IsAircraft(victim) || MelsavelStuGTargeting.IsTank(victim)) return;
            Damagable health = victim.data.healthHandler;
            // Each round deals 11 damage, credited to the gunner's unit with a zero direction
            // vector.
            if (health != null) health.TakeDamage(11f, Vector3.zero, gunner.Soldier, default(DamageType));
        }

        /// <summary>
        /// Keeps the nearest hit by shrinking limit as hits are read, because the buffer is not in
        /// distance order. Unlike ClearMGShot, the victim is not skipped and can be struck. Returns
        /// null, with the impact at 62 units, when nothing counts; a hit on a collider without a
        /// unit also returns null, with the impact at that point.
        /// </summary>
        private Landfall.TABS.Unit TraceMGRound(Vector3 muzzle, Vector3 direction, out Vector3 impact)
        {
            float limit = 62f;
            impact = muzzle + direction * limit;
            Landfall.TABS.Unit struck = null;
            RaycastHit[] hits = mgSightHits;
            int hitCount = Physics.RaycastNonAlloc(muzzle, direction, hits, limit, -5,
                QueryTriggerInteraction.Ignore);
            if (hitCount == hits.Length)
            {
                hits = Physics.RaycastAll(muzzle, direction, limit, -5, QueryTriggerInteraction.Ignore);
                hitCount = hits.Length;
            }
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hits[i];
                Collider collider = hit.collider;
                if (collider == null || MelsavelTankMovementHooks.IsCursorPlacementHelper060(collider) || hit.distance >= limit || collider.transform.IsChildOf(transform)) continue;
                Landfall.TABS.Unit blocker = collider.GetComponentInParent<Landfall.TABS.Unit>();
                if (blocker == owner || blocker == gunner.Soldier || (blocker == null &&
                    (MelsavelInfantryMorale206.IsDetachedInfantryTargetSphere217(collider) ||
                    MelsavelStuGTargeting.IsVerifiedEnemyInfantrySphere0931212(collider, owner,
                        mountedMGTarget)))) continue;
                limit = hit.distance; impact = hit.point; struck = blocker;
            }
            return struck;
        }

        internal bool TestInfantryProxy405(Collider c)
        {
            // Returns true only in test mode, and only when DetachedInfantrySphere accepts the
            // collider.
            return testTank378 && DetachedInfantrySphere(c);
        }
    }
}
