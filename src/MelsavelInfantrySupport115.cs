/*
 * Runs infantry target selection during the battle phase and feeds tank targets into the game's
 * entity-based AI. Update walks the unit roster round-robin, keeps a SoldierState per soldier, and
 * scores enemies with PickTarget by distance, attacker crowding, line of sight and route
 * obstruction. ApplyTarget records the choice, keeps the per-target attacker counts in step, and
 * queues anti-tank riflemen aimed at tanks in TankOrders320. PublishTankOrders320 is patched as a
 * postfix on BarrierSystem.OnUpdate and writes those queued choices into each soldier's entity
 * every frame. Install must run first, because without the patch no tank orders are queued or
 * published.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Landfall.TABS;
using EzECS.Barriers;
using UnityEngine;
using Unity.Entities;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Unity.Mathematics;
namespace VallaTec
{
    /// <summary>
    /// All bookkeeping is static, so every instance of this behaviour shares the same soldier
    /// states and attacker counts, and each running instance advances the shared roundRobin cursor.
    /// </summary>
    public sealed class MelsavelInfantrySupport115 : MonoBehaviour
    {
        /// <summary>
        /// Used twice: as the search radius for tank targets in PickTarget, and as the distance
        /// cutoff in PublishTankOrders320, which checks it against both the rig positions and the
        /// entity predicted positions.
        /// </summary>
        private const float TankSearchRange320 = 120f;
        /// <summary>
        /// attempted makes Install run once. nativeTankOrders320 turns true only after the Harmony
        /// patch succeeds. roundRobin carries the roster position from one planning tick to the
        /// next.
        /// </summary>
        static Harmony harmony; static bool attempted, active, nativeTankOrders320; static int roundRobin;
        /// <summary>
        /// TankOrders320 holds the same SoldierState objects as States, keyed by soldier instance
        /// ID, but only for soldiers whose current target is a tank order. Attackers counts
        /// assigned soldiers per target instance ID. Removed is a scratch list so cleanup does not
        /// change States while iterating over it.
        /// </summary>
        static readonly Dictionary<int, SoldierState> States = new Dictionary<int,SoldierState>(); static readonly Dictionary<int, SoldierState> TankOrders320 = new Dictionary<int,SoldierState>(); static readonly Dictionary<int,int> Attackers = new Dictionary<int,int>(); static readonly List<int> Removed = new List<int>();
        /// <summary>
        /// Shared non-allocating hit buffers. Each query treats a full buffer as overflow and
        /// returns its cautious answer: no lane, corridor blocked, no ground, or solid ahead.
        /// </summary>
        static readonly RaycastHit[] sight = new RaycastHit[48], obstacle = new RaycastHit[32], route119 = new RaycastHit[24], ground119 = new RaycastHit[24];

        /// <summary>
        /// Per-soldier memory. LockedUntil holds a new target for 3.6 s, NavigationStalls ranges 0
        /// to 3, Published400 limits the publish log to once per target, and NextOrderWarning400
        /// spaces warnings at least 5 s apart.
        /// </summary>
        sealed class SoldierState
        {
            public Unit Soldier, Target; public int DetourSign = 1; public float LastDecision, LockedUntil, NextSteer, NextProgress, DetourUntil; public Vector3 LastPosition, Steer; public int Failures; public bool LastLos; public float NextOrderWarning400; public bool Published400; public int NavigationStalls;
        }
        /// <summary>
        /// Per-instance timers: target planning runs every 0.16 s and the stale-state sweep every 7
        /// s.
        /// </summary>
        float nextPlan, nextClean;

        /// <summary>
        /// Any failure, including a missing OnUpdate, lands in the catch and leaves
        /// nativeTankOrders320 false. ApplyTarget then queues nothing and the publish postfix
        /// returns at once.
        /// </summary>
        internal static void Install()
        {
            // Setting active to false makes LookDirectionPrefix return before doing anything.
            if (attempted) return; attempted=true; active=false;
            UnityEngine.Debug.Log("[MelsavelInf118] Native look-command steering disabled to prevent cross-controller direction jitter; target distribution retained.");
            try
            {
                // DeclaredMethod only finds an OnUpdate declared on BarrierSystem itself. A null
                // result is turned into an exception so the catch reports it.
                var barrierUpdate=AccessTools.DeclaredMethod(typeof(BarrierSystem),"OnUpdate"); if(barrierUpdate==null) throw new MissingMethodException("TABS AI barrier");
                harmony=new Harmony("melsavel.tabs.ww2tanks.infantry.at320");
                // The postfix fires after every BarrierSystem update, so PublishTankOrders320
                // narrows it to the PreUpdateBarrier instance.
                harmony.Patch(barrierUpdate,postfix:new HarmonyMethod(typeof(MelsavelInfantrySupport115),nameof(PublishTankOrders320)));
                nativeTankOrders320=true;
                UnityEngine.Debug.Log("[MelsavelUCAT400] Unit Creator game selection handoff active.");
            }catch(Exception ex){UnityEngine.Debug.LogWarning("[MelsavelUCAT320] Native tank target selection unavailable: "+ex.Message);} 
        }

        /// <summary>
        /// Accepts only a live, enabled, locally driven, unpossessed soldier with an active api and
        /// a non-kinematic main rig. A mounted rider component disqualifies it, and so does the
        /// morale system owning its retreat target.
        /// </summary>
        static bool CanOrderRifle320(Unit soldier)
        {
            if(!Alive(soldier)||!soldier.isActiveAndEnabled||soldier.IsRider||soldier.IsRemotelyControlled||soldier.api==null||soldier.api.IsPossessed||!soldier.api.Active||soldier.data.mainRig==null||soldier.data.mainRig.isKinematic)return false;
            var rider=soldier.GetComponent<Melsavel251Rider0931298>(); return(rider==null||!rider.Mounted)&&!MelsavelInfantryMorale206.OwnsRetreatTarget320(soldier);
        }

        /// <summary>
        /// Writes HasTargetTag and TargetData on the soldier's entity so the entity AI sees the
        /// tank as its target. Every condition is re-checked each call, because a soldier's queue
        /// entry is refreshed only every 0.65 s.
        /// </summary>
        static void PublishTankOrders320(BarrierSystem __instance)
        {
            if(!nativeTankOrders320||TankOrders320.Count==0||!(__instance is PreUpdateBarrier)||MelsavelBattlePhase.Current!=MelsavelBattlePhase.Battle)return;
            foreach(var state in TankOrders320.Values)
            {
                // Exceptions are caught per soldier so one bad entry does not stop the rest of the
                // loop.
                try
                {
                    Unit soldier=state.Soldier,target=state.Target;
                    if(!CanOrderRifle320(soldier)||!Alive(target)||!target.isActiveAndEnabled||target.Team==soldier.Team||target.data.mainRig==null||!MelsavelInfantryATWeapon204.EquippedForSelection400(soldier))continue;
                    // This is the world-space check between rig positions. The entity distance is
                    // checked again further down.
                    if(Vector3.Distance(Center(soldier),Center(target))>TankSearchRange320)continue;
                    MelsavelGroundTargeting.OverrideNativeTarget(soldier,target);
                    var soldierEntityComponent=soldier.api.GetComponent<GameObjectEntity>();
                    var targetEntityComponent=target.api==null?null:target.api.GetComponent<GameObjectEntity>();
                    if(soldierEntityComponent==null||targetEntityComponent==null)continue;
                    // The target's Entity handle only has meaning in the soldier's world, so both
                    // must share one EntityManager.
                    var entityManager=soldierEntityComponent.EntityManager;if(entityManager==null||targetEntityComponent.EntityManager!=entityManager)continue;
                    var entity=soldierEntityComponent.Entity;var targetEntity=targetEntityComponent.Entity;
                    // Pooled entities, or entities without the components read or written below,
                    // are skipped rather than given partial data.
                    if(!entityManager.Exists(entity)||!entityManager.Exists(targetEntity)||!entityManager.HasComponent<HasTargetTag>(entity)||entityManager.HasComponent<IsInPool>(entity)||entityManager.HasComponent<IsInPool>(targetEntity)||!entityManager.HasComponent<PredictedPosition>(entity)||!entityManager.HasComponent<Range>(entity)||!entityManager.HasComponent<TargetData>(entity)||!entityManager.HasComponent<AttackThickness>(targetEntity)||!entityManager.HasComponent<PredictedPosition>(targetEntity))continue;
                    var source=entityManager.GetComponentData<PredictedPosition>(entity);var destination=entityManager.GetComponentData<PredictedPosition>(targetEntity);var range=entityManager.GetComponentData<Range>(entity);var thickness=entityManager.GetComponentData<AttackThickness>(targetEntity);
                    // Worked example: with a distance of 20 and AttackThickness 2.5,
                    // targetDistance is 20 - 2.5 - 0.3 = 17.2. An AttackRange of 18 flags it in
                    // attack range, and a PreferredRange of 17.5 passes because 17.2 + 0.3 ≤ 17.5.
                    float distance=math.distance(source.Value,destination.Value);if(distance>TankSearchRange320)continue;float targetDistance=distance-thickness.Value-.3f;
                    entityManager.SetComponentData(entity,new HasTargetTag{Target=targetEntity});
                    entityManager.SetComponentData(entity,new TargetData{DistanceToTarget=targetDistance,TargetInAttackRange=(byte)(targetDistance<=range.AttackRange?1:0),TargetInPreferredRange=(byte)(targetDistance+.3f<=range.PreferredRange?1:0)});
                    // ApplyTarget clears Published400 on each new target, so this log appears once
                    // per soldier-target pairing.
                    if(!state.Published400){state.Published400=true;UnityEngine.Debug.Log("[MelsavelUCAT400] Native selection published for "+soldier.name+" -> "+target.unitBlueprint.Entity.Name);}
                }
                catch(Exception ex){ if(Time.time>=state.NextOrderWarning400){state.NextOrderWarning400=Time.time+5f;UnityEngine.Debug.LogWarning("[MelsavelUCAT400] Skipped one native selection update: "+ex.Message);}}
            }
        }

        /// <summary>
        /// Passes false so that a unit carrying only the anti-tank item, with no WeaponHandler,
        /// does not count as infantry here.
        /// </summary>
        internal static bool IsInfantry(Unit unit) { return IsInfantryForSelection400(unit, false); }

        /// <summary>
        /// Rejects dead units, vehicles, tanks, aircraft, gun emplacements, transports, and crew
        /// currently mounted on loaders, mortars or light AA guns. What remains needs a
        /// WeaponHandler somewhere in its children, inactive ones included, or, when allowUCItem is
        /// set, an equipped anti-tank item.
        /// </summary>
        static bool IsInfantryForSelection400(Unit unit, bool allowUCItem)
        {
            if(unit==null||unit.data==null||unit.data.Dead||MelsavelTacticsCompatibility.IsMelsavelVehicle(unit)||MelsavelStuGTargeting.IsTank(unit)||MelsavelGroundTargeting.IsAircraft(unit))return false;
            if(unit.GetComponent<MelsavelATGunEmplacement0931271>()!=null)return false;
            if(unit.GetComponent<Melsavel251Transport0931298>()!=null)return false;
            var loader=unit.GetComponent<MelsavelATGunLoader0931285>(); if(loader!=null&&loader.Mounted)return false;
            var mortarCrew=unit.GetComponent<MelsavelMortarCrewMember0931260>(); if(mortarCrew!=null&&mortarCrew.Mounted)return false;
            var lightAA=unit.GetComponent<MelsavelLightAAGunner0931257>(); return(lightAA==null||!lightAA.Mounted)&&(unit.GetComponentInChildren<WeaponHandler>(true)!=null||(allowUCItem&&MelsavelInfantryATWeapon204.EquippedForSelection400(unit)));
        }
        /// <summary>
        /// Thin wrappers for other classes. GroundSafe206 lifts the point 0.65 before probing, so
        /// it accepts ground from 0.5 above to 1.7 below the given location.
        /// </summary>
        internal static Vector3 UnitCenter206(Unit unit) { return Center(unit); }
        internal static bool TerrainBlocked206(Unit unit,Vector3 origin,Vector3 direction,float distance) { return WorldCorridorBlocked119(unit,origin,direction,distance); }
        internal static bool GroundSafe206(Unit unit,Vector3 location) { return GroundSupports119(unit,location + Vector3.up * .65f); }
        /// <summary>
        /// Without a main rig, the transform position raised by 1 stands in as the centre.
        /// </summary>
        static Vector3 Center(Unit unit) { return unit != null && unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position + Vector3.up; }
        static bool Alive(Unit unit) { return unit != null && unit.data != null && !unit.data.Dead; }

        /// <summary>
        /// Casts between points 0.45 above both centres. The mask -5 clears bit 2, which is Unity's
        /// Ignore Raycast layer. Hits on the owner or the target are skipped, but any other hit, a
        /// friendly unit included, blocks if it lies more than 0.25 short of the target. Centres
        /// closer than 0.1 count as clear.
        /// </summary>
        static bool ClearLane(Unit owner,Unit target)
        {
            Vector3 origin=Center(owner)+Vector3.up*.45f,delta=Center(target)+Vector3.up*.45f-origin;float distance=delta.magnitude;
            if(distance<.1f)return true;int count=Physics.RaycastNonAlloc(origin,delta/distance,sight,distance,-5,QueryTriggerInteraction.Ignore);
            if(count>=sight.Length)return false;
            for(int i=0;i<count;i++)
            {
                Collider collider=sight[i].collider; if(collider==null||collider.transform.IsChildOf(owner.transform)) continue;
                if(collider.GetComponentInParent<Unit>()==target) continue; if(sight[i].distance<distance-.25f)return false;
            }
            return true;
        }

        /// <summary>
        /// Sweeps a 0.36-radius sphere horizontally. It ignores own colliders, any unit, walkable
        /// surfaces with normal.y above 0.6, non-kinematic bodies, and low colliders touched at the
        /// start. Anything else blocks. A near-vertical direction or a distance of 0.1 or less
        /// reports clear.
        /// </summary>
        static bool WorldCorridorBlocked119(Unit owner,Vector3 origin,Vector3 direction,float distance)
        {
            Vector3 horizontal=Vector3.ProjectOnPlane(direction,Vector3.up);if(horizontal.sqrMagnitude<.04f||distance<=.1f)return false;
            int count=Physics.SphereCastNonAlloc(origin,.36f,horizontal.normalized,route119,distance,-5,QueryTriggerInteraction.Ignore);if(count>=route119.Length)return true;
            for(int i=0;i<count;i++)
            {
                Collider hit=route119[i].collider;if(hit==null||hit.transform.IsChildOf(owner.transform)||hit.GetComponentInParent<Unit>()!=null||route119[i].normal.y>.6f)continue;
                Rigidbody body=hit.attachedRigidbody;if(body!=null&&!body.isKinematic)continue;
                if(route119[i].distance<=.02f&&hit.bounds.max.y<origin.y+.20f)continue;return true;
            }
            return false;
        }

        /// <summary>
        /// The ray starts 1.0 above the sample and runs 3.6 down. It accepts a static or kinematic,
        /// non-unit surface with normal.y of at least 0.58 whose hit point lies 0.15 to 2.35 below
        /// the sample.
        /// </summary>
        static bool GroundSupports119(Unit owner,Vector3 sample)
        {
            int count=Physics.RaycastNonAlloc(sample+Vector3.up*1.0f,Vector3.down,ground119,3.6f,-5,QueryTriggerInteraction.Ignore);if(count>=ground119.Length)return false;
            for(int i=0;i<count;i++)
            {
                RaycastHit hit=ground119[i];Collider collider=hit.collider;if(collider==null||collider.transform.IsChildOf(owner.transform)||collider.GetComponentInParent<Unit>()!=null||hit.normal.y<.58f)continue;
                Rigidbody body=collider.attachedRigidbody;if(body!=null&&!body.isKinematic)continue;
                float drop=hit.point.y-sample.y;if(drop<=-.15f&&drop>=-2.35f)return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when the straight corridor is clear. Otherwise it returns 14 if a 1.85
        /// sidestep to either side is clear, has ground, and leaves 2.55 of clear run forward, and
        /// 38 if neither side works. Example: at 10 m the probe covers min(5.5, 8.8) = 5.5; at 4 m
        /// it covers 2.8; under 3.4 m there is no probe.
        /// </summary>
        static float RoutePenalty119(Unit owner,Unit target)
        {
            Vector3 from=Center(owner)+Vector3.up*.16f;Vector3 to=Center(target)-Center(owner);to.y=0;
            float distance=to.magnitude;if(distance<3.4f)return 0;Vector3 forward=to/distance;
            if(!WorldCorridorBlocked119(owner,from,forward,Mathf.Min(5.5f,distance-1.2f)))return 0;
            Vector3 lateral=Vector3.Cross(Vector3.up,forward).normalized;
            for(int sign=-1;sign<=1;sign+=2)
            {
                Vector3 offset=lateral*(sign*1.85f),sample=from+offset;
                if(!WorldCorridorBlocked119(owner,from,offset,1.85f)&&GroundSupports119(owner,sample)&&!WorldCorridorBlocked119(owner,sample,forward,2.55f))return 14f;
            }
            return 38f;
        }

        /// <summary>
        /// Samples every 1.85 s. Stalls count only while chasing an out-of-sight target more than 6
        /// m away and moving under 0.45 horizontally. The count resets above 0.75 or when not
        /// chasing, and is left unchanged in between. LastPosition and NextProgress are also
        /// rewritten by LookDirectionPrefix on a 1.15 s cycle.
        /// </summary>
        static void UpdateRouteProgress119(SoldierState state)
        {
            if(Time.time<state.NextProgress)return;Vector3 center=Center(state.Soldier);
            bool moving=Alive(state.Target)&&!state.LastLos&&Vector3.Distance(center,Center(state.Target))>6f;Vector3 travel=center-state.LastPosition;travel.y=0;
            if(moving&&travel.sqrMagnitude<.45f*.45f)state.NavigationStalls=Mathf.Min(3,state.NavigationStalls+1);
            else if(travel.sqrMagnitude>.75f*.75f||!moving)state.NavigationStalls=0;
            state.LastPosition=center;state.NextProgress=Time.time+1.85f;
        }
        static int ExistingCount(Unit target){int value;return target!=null&&Attackers.TryGetValue(target.GetInstanceID(),out value)?value:0;}
        /// <summary>
        /// Creates the entry if it is missing and never lets a count go below 0. A null target is
        /// ignored.
        /// </summary>
        static void ChangeCount(Unit target,int delta)
        {
            if(target==null)return;int id=target.GetInstanceID();int value;Attackers.TryGetValue(id,out value);Attackers[id]=Mathf.Max(0,value+delta);
        }

        /// <summary>
        /// Lower score wins. Example: an enemy 40 m away with two attackers scores 40 × 0.45 + 2 ×
        /// 8 = 34. Non-tank targets are limited to 88 m, tank orders to 120 m, and both to 9 m of
        /// height difference.
        /// </summary>
        static Unit PickTarget(SoldierState state,Unit[] units)
        {
            Unit soldier=state.Soldier;if(!Alive(soldier))return null;
            float bestScore=float.PositiveInfinity;Unit best=null;
            Unit second=null;
            float secondScore=float.PositiveInfinity;
            Unit old=Alive(state.Target)&&state.Target.Team!=soldier.Team?state.Target:null;Vector3 center=Center(soldier);
            bool rifleAT=MelsavelInfantryATWeapon204.EquippedForSelection400(soldier)&&CanOrderRifle320(soldier);
            bool committed=false;int lanesChecked=0;
            for(int i=0;i<units.Length;i++)
            {
                Unit target=units[i];if(!Alive(target)||target==soldier||target.Team==soldier.Team||MelsavelGroundTargeting.IsAircraft(target))continue;
                bool gun=target.GetComponent<MelsavelATGunEmplacement0931271>()!=null;
                bool melsavelVehicle=MelsavelTacticsCompatibility.IsMelsavelVehicle(target)&&!gun;
                bool tank=MelsavelTankArmorHooks.IsMelsavelTank(target);
                bool tankOrder=rifleAT&&tank;
                if(melsavelVehicle&&!tank)continue;
                if(tank&&!rifleAT)continue;
                // Once an anti-tank soldier has seen a tank in range, only tank orders are
                // considered for the rest of the loop.
                if(committed&&!tankOrder)continue;
                if(tankOrder&&(!target.isActiveAndEnabled||target.data.mainRig==null))continue;
                Vector3 delta=Center(target)-center;if(Mathf.Abs(delta.y)>9)continue;
                float distance=delta.magnitude;float range=tankOrder?TankSearchRange320:88f;if(distance>range||distance<.1f)continue;
                // Committing discards any non-tank candidates found earlier, so tanks are compared
                // only with each other.
                if(tankOrder&&!committed){committed=true;bestScore=float.PositiveInfinity;second=null;secondScore=float.PositiveInfinity;best=null;second=null;lanesChecked=0;}
                float score=distance*.45f+Mathf.Min(ExistingCount(target),8)*8f;
                // Staying on the current target earns 18. With two or more stalls it instead pays
                // a net 5, which lets the soldier switch away.
                if(target==old){score-=18f;if(state.NavigationStalls>=2)score+=23f;}
                if(gun){var emplacement=target.GetComponent<MelsavelATGunEmplacement0931271>();if(emplacement!=null&&emplacement.OperatorExposedTo115(soldier))score-=19f;else score+=24f;
                }
                // Candidates already 45 or more behind the best skip the costly lane check. Only
                // the first eight that reach it are raycast.
                if(score>=bestScore+45f)continue;
                if(lanesChecked<8){lanesChecked++;if(!ClearLane(soldier,target))score+=27f;}
                if(score<bestScore){second=best;secondScore=bestScore;bestScore=score;best=target;}
                else if(score<secondScore){secondScore=score;second=target;}
            }
            // With nothing found, the old target is kept. The exception is an anti-tank soldier
            // whose old target was a tank; that soldier gets null.
            if(best==null)return rifleAT&&MelsavelTankArmorHooks.IsMelsavelTank(old)?null:old;
            float routePenalty=RoutePenalty119(soldier,best);
            // Example: best 20 with penalty 38 against second 30 with penalty 0. The condition 30
            // < 67 holds, and 35 < 58 switches to the second.
            if(second!=null&&routePenalty>0&&secondScore<bestScore+routePenalty+9f)
            {
                float secondPenalty=RoutePenalty119(soldier,second);
                if(secondScore+secondPenalty+5f<bestScore+routePenalty)best=second;
            }
            bool tankPreference=rifleAT&&MelsavelTankArmorHooks.IsMelsavelTank(best)!=MelsavelTankArmorHooks.IsMelsavelTank(old);
            // During the 3.6 s lock the old target is kept unless the soldier is stalling, or an
            // anti-tank soldier would switch between tank and non-tank.
            if(old!=null&&best!=old&&Time.time<state.LockedUntil&&state.NavigationStalls<2&&!tankPreference)return old;
            return best;
        }

        void OnGUI() { MelsavelInfantryMorale206.DrawStatus(); }
        /// <summary>
        /// Outside battle, all targeting state and the cursor are dropped. In battle, each 0.16 s
        /// tick handles at most 12 roster entries, so large armies are covered over several ticks.
        /// </summary>
        void Update()
        {
            if(MelsavelBattlePhase.Current!=MelsavelBattlePhase.Battle){if(States.Count!=0){States.Clear();Attackers.Clear();}TankOrders320.Clear();roundRobin=0;MelsavelInfantryMorale206.OnNonBattle();return;}
            if(Time.time<nextPlan)return;nextPlan=Time.time+0.16f;
            Unit[] units=MelsavelUnitRoster.All();if(units==null)return;
            MelsavelInfantryMorale206.Refresh206(units);int count=Mathf.Min(12,units.Length);for(int n=0;n<count;n++)
            {
                Unit soldier=units[roundRobin++%units.Length];if(!IsInfantryForSelection400(soldier,true))continue;
                MelsavelInfantryMorale206.Observe206(soldier);
                // Skips soldiers tilted more than roughly 68° from upright, since the dot product
                // of up vectors is below 0.38.
                if(soldier.data.mainRig!=null&&Vector3.Dot(soldier.data.mainRig.transform.up,Vector3.up)<.38f)continue;
                int id=soldier.GetInstanceID();SoldierState state;
                // A new state delays its first progress sample by 1 s, measured from the current
                // centre.
                if(!States.TryGetValue(id,out state)){state=new SoldierState{Soldier=soldier,LastPosition=Center(soldier),NextProgress=Time.time+1.0f};States[id]=state;}
                UpdateRouteProgress119(state);
                // Target decisions are spaced at least 0.65 s apart per soldier, while progress
                // sampling above still runs every time the soldier is visited.
                if(Time.time<state.LastDecision+0.65f)continue;state.LastDecision=Time.time;
                Unit chosen=PickTarget(state,units);ApplyTarget(state,chosen);state.LastLos=chosen!=null&&ClearLane(soldier,chosen);
            }
            MelsavelInfantryMorale206.Recount206();

            // Removing a state first releases its attacker count, so dead soldiers stop crowding
            // their last target's score.
            if(Time.time<nextClean)return;nextClean=Time.time+7.0f;Removed.Clear();
            foreach(var pair in States)if(!Alive(pair.Value.Soldier)||!IsInfantryForSelection400(pair.Value.Soldier,true))Removed.Add(pair.Key);
            foreach(int key in Removed){ChangeCount(States[key].Target,-1);States.Remove(key);TankOrders320.Remove(key);}
        }
        /// <summary>
        /// Keeps TankOrders320 and Attackers in step with the choice. A change moves one count from
        /// the old target to the new one, clears Published400 and starts a 3.6 s lock.
        /// </summary>
        static void ApplyTarget(SoldierState state,Unit choice)
        {
            int key=state.Soldier.GetInstanceID();
            bool nativeTank=nativeTankOrders320&&MelsavelTankArmorHooks.IsMelsavelTank(choice)&&MelsavelInfantryATWeapon204.EquippedForSelection400(state.Soldier)&&CanOrderRifle320(state.Soldier);
            if(nativeTank)TankOrders320[key]=state;else TankOrders320.Remove(key);
            if(choice==null){ChangeCount(state.Target,-1);state.Target=null;return;}
            if(choice!=state.Target){
                ChangeCount(state.Target,-1);state.Target=choice;state.Published400=false;ChangeCount(choice,1);state.LockedUntil=Time.time+3.6f;
                if(nativeTank)UnityEngine.Debug.Log("[MelsavelUCAT400] "+state.Soldier.name+" selected "+choice.unitBlueprint.Entity.Name);
                MelsavelGroundTargeting.OverrideNativeTarget(state.Soldier,choice);
            }
            else if(!nativeTank&&MelsavelInfantryATWeapon204.EquippedForSelection400(state.Soldier))MelsavelGroundTargeting.OverrideNativeTarget(state.Soldier,choice);
        }

        /// <summary>
        /// Probes 1.85 ahead from 0.48 above the centre with a 0.31-radius sphere. Colliders whose
        /// top lies under origin + 0.30 are treated as steppable, and units and moving bodies are
        /// ignored.
        /// </summary>
        static bool SolidAhead(Unit unit,Vector3 direction)
        {
            Vector3 horizontal=Vector3.ProjectOnPlane(direction,Vector3.up);if(horizontal.sqrMagnitude<.01f)return false;
            Vector3 origin=Center(unit)+Vector3.up*.48f;
            int count=Physics.SphereCastNonAlloc(origin,.31f,horizontal.normalized,obstacle,1.85f,-5,QueryTriggerInteraction.Ignore);
            if(count>=obstacle.Length)return true;
            for(int i=0;i<count;i++)
            {
                Collider collider=obstacle[i].collider;
                if(collider==null||collider.transform.IsChildOf(unit.transform)||collider.GetComponentInParent<Unit>()!=null||collider.bounds.max.y<origin.y+.30f)continue;
                Rigidbody body=collider.attachedRigidbody;
                if(body==null||body.isKinematic)return true;
            }
            return false;
        }
        /// <summary>
        /// Harmony-style prefix that rewrites the look direction __0, but only while active, in
        /// battle, and when the soldier's target was out of sight at the last decision. Mounted
        /// crew are left untouched.
        /// </summary>
        static void LookDirectionPrefix(object __instance,ref Vector3 __0)
        {
            if(!active||MelsavelBattlePhase.Current!=MelsavelBattlePhase.Battle||__0.sqrMagnitude<.06f)return;
            var component=__instance as Component;if(component==null)return;
            Unit unit=component.GetComponentInParent<Unit>();if(unit==null)return;
            SoldierState state;
            if(!States.TryGetValue(unit.GetInstanceID(),out state)||!Alive(unit)||state.Target==null||!Alive(state.Target)||state.LastLos)return;
            var loader=unit.GetComponent<MelsavelATGunLoader0931285>();if(loader!=null&&loader.Mounted)return;
            var mortarCrew=unit.GetComponent<MelsavelMortarCrewMember0931260>();if(mortarCrew!=null&&mortarCrew.Mounted)return;
            var lightAA=unit.GetComponent<MelsavelLightAAGunner0931257>();if(lightAA!=null&&lightAA.Mounted)return;
            // Within 0.2 s of the last decision the stored steer is reused, so the direction does
            // not jitter between frames.
            if(Time.time<state.NextSteer){if(state.Steer.sqrMagnitude>.05f)__0=state.Steer;return;}
            state.NextSteer=Time.time+0.20f;state.Steer=Vector3.zero;Vector3 requested=Vector3.ProjectOnPlane(__0,Vector3.up);
            if(requested.sqrMagnitude<.02f)return;
            Vector3 local=unit.transform.TransformDirection(requested.normalized);
            bool blocked=SolidAhead(unit,local);
            if(Time.time>=state.NextProgress){
                Vector3 delta=Center(unit)-state.LastPosition;float movedSq=delta.sqrMagnitude;
                // Two slow, blocked samples in a row flip the detour side and hold the detour for
                // 2.6 s.
                if(movedSq<.55f*.55f&&blocked){state.Failures++;if(state.Failures>=2){state.DetourSign=-state.DetourSign;state.Failures=0;state.DetourUntil=Time.time+2.6f;}}
                else if(movedSq>.85f*.85f)state.Failures=0;
                state.LastPosition=Center(unit);state.NextProgress=Time.time+1.15f;
            }
            if(blocked||Time.time<state.DetourUntil){
                Vector3 left=Quaternion.AngleAxis(-58,Vector3.up)*local,right=Quaternion.AngleAxis(58,Vector3.up)*local;
                bool leftBlocked=SolidAhead(unit,left),rightBlocked=SolidAhead(unit,right);int sign=state.DetourSign;
                // An open side wins. When both sides are blocked the preferred side flips; when
                // both are open the stored side is kept.
                if(leftBlocked&&!rightBlocked)sign=1;else if(rightBlocked&&!leftBlocked)sign=-1;else if(leftBlocked&&rightBlocked)sign=-sign;
                state.DetourSign=sign; if(blocked&&Time.time>=state.DetourUntil)state.DetourUntil=Time.time+1.45f;
                // Rotates the request 58° to the chosen side and keeps its original magnitude.
                Vector3 output=Quaternion.AngleAxis(sign*58,Vector3.up)*requested;state.Steer=output.normalized*__0.magnitude;__0=state.Steer;return;
            }
            Vector3 push=Vector3.zero;Unit[] units=MelsavelUnitRoster.All();int nearby=0;
            for(int i=0;i<units.Length&&nearby<7;i++)
            {
                Unit other=units[i];if(other==unit||!Alive(other)||other.Team!=unit.Team)continue;
                Vector3 delta=Center(other)-Center(unit);delta.y=0;float distanceSq=delta.sqrMagnitude;
                // Only same-team infantry ahead, within √3 ≈ 1.73 m horizontally, is counted, and
                // at most seven of them.
                if(distanceSq>3f||distanceSq<.04f||Vector3.Dot(delta,local)<=0||!IsInfantry(other))continue;
                nearby++;push-=delta.normalized*(1.9f-Mathf.Sqrt(distanceSq));
            }
            if(push.sqrMagnitude>.06f)
            {
                // The side push is clamped to ±0.3 and scaled by 65, so the turn is at most 19.5°.
                // A teammate 1 m away at 45° ahead-right gives a side push of about -0.64, which
                // clamps to -0.3 and turns the soldier 19.5° away.
                Vector3 side=Vector3.Cross(Vector3.up,local);float strength=Mathf.Clamp(Vector3.Dot(push,side),-.3f,.3f);
                Vector3 output=Quaternion.AngleAxis(strength*65f,Vector3.up)*requested;state.Steer=output.normalized*__0.magnitude;__0=state.Steer;
            }
        }
    }
}
