/*
 * Runs a troop carrier's cycle: Update handles owner loss, enemy refresh, boarding at the spawn
 * point, gunner recruitment and the one-at-a-time unloading in DropNext, while FixedUpdate picks
 * one movement action per physics step. A delivery starts once Occupants() reaches
 * DepartureOccupants and departureAt has passed. It ends through TryBeginDropoff300 or a checked
 * relocation point, covers the drop, and then StartNextPickup304 resets the shared flags so
 * FindReinforcement and DriveToPickup301 can collect more soldiers. When testTank378 is set, the
 * component instead selects and engages targets through TickTestTank378 or player input.
 */
using System;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using BepInEx;
using HarmonyLib;
namespace VallaTec{public sealed partial class Melsavel251Transport0931298:MonoBehaviour{
/// <summary>
/// Releases at most one mounted passenger per call, with the next release 0.65s later, at the exit
/// slot chosen by the count in released. When the loop finds no mounted passenger, including when
/// every rider has died, the drop is marked complete.
/// </summary>
void DropNext(){
if(Time.time<nextDrop)return;
for(int i=0;i<passengers.Count;i++)if(passengers[i]!=null&&passengers[i].Mounted){
Vector3 d;
if(!TrySafeExitLocation(released,out d)){
// Do not discard the whole squad when one exit is occupied.
// After 4.5s of blocked exits, relocate with the seats intact to a supported
// point behind or beside the carrier.
if(firstBlockedExitAt117<=0f)firstBlockedExitAt117=Time.time;
// While the exit stays blocked, the check repeats every 0.75s, and the carrier keeps its riders.
nextDrop=Time.time+.75f;
if(Time.time-firstBlockedExitAt117>=4.5f){
// The five probes are in hull space: 4.8m straight back, 4.8m to either side, or 3.2m back and 3m
// to a side. The first probe with a supported footprint becomes dropPoint, and the rest are not
// tried.
Vector3[] backProbes={-transform.forward*4.8f,transform.right*4.8f,-transform.right*4.8f,
-transform.forward*3.2f+transform.right*3f,-transform.forward*3.2f-transform.right*3f};
for(int b=0;b<backProbes.Length;b++){Vector3 c=transform.position+backProbes[b];float y;
// Clearing dismounting halts DropNext; TryBeginDropoff300 restarts it once the carrier is within
// 3.5m of dropPoint, and safeExitRetryAfter holds that off for 2s.
if(FootprintSupported(c,transform.rotation,out y)){c.y=y+groundOffset;dropPoint=c;hasDropPoint=true;objectiveEnemy=null;relocatingWithPassengers117=true;dismounting=false;
safeExitRetryAfter=Time.time+2f;firstBlockedExitAt117=0f;departureAt=Time.time;
Debug.LogWarning(Log+"Relocating with "+(passengers.Count-released)+" remaining seats occupied: no safe rear exit yet.");return;}}}
// The notice is throttled to one every 4s so a long blockage does not flood the log.
if(Time.time>=nextBlockedExitNotice117){nextBlockedExitNotice117=Time.time+4f;Debug.LogWarning(Log+"Exit occupied/unsafe; keeping remaining "+(passengers.Count-released)+" riders aboard and retrying.");}
return;}
// A successful exit resets the blocked timer, so the 4.5s relocation window always measures one
// continuous blockage.
firstBlockedExitAt117=0f;
passengers[i].Leave(d);usedExits.Add(d);released++;if(released==1)Debug.Log("[Melsavel251Drop-v306] id="+GetInstanceID()+" first passenger released at "+d);nextDrop=Time.time+.65f;return;}
// Reached only when no passenger is still mounted.
dismounting=false;relocatingWithPassengers117=false;firstBlockedExitAt117=0f;
completedDrop=true;deliveredSquadBefore=true;dropCoverStarted304=Time.time;
// Do not carry a forward/reverse maneuver into the drop cover period.
reversingUntil=0f;recoveryTurnPending181=bypassCommitted=false;
blockedFor=bypassUntil=0f;
passengers.Clear();usedExits.Clear();Debug.Log("[Melsavel251-v304] Squad delivered; holding to cover the drop-off.");}
/// <summary>
/// Puts the carrier back into pickup mode, clearing delivery, unload, relocation, steering and idle
/// defence state. Idle defence is held off for 6s, and departureAt moves 4.5s ahead, which also
/// delays the gunner scan and firstCrewParked.
/// </summary>
void StartNextPickup304(){
// A zero delay makes any reserved reinforcement available to other carriers at once.
ReleasePickup(0f);
deliveryStarted304=false;nextPickupSearch301=Time.time;pickupSeeking301=supportUsed301=false;supportUntil301=0f;
completedDrop=false;dismounting=false;hasDropPoint=false;objectiveEnemy=null;
passengers.Clear();released=0;usedExits.Clear();safeExitRetryAfter=0f;relocatingWithPassengers117=false;firstBlockedExitAt117=0f;
bypassCommitted=false;reversingUntil=0f;recoveryTurnPending181=false;idleDefenseTarget=null;idleDefenseActive=false;nextPickupAvailabilityCheck=0f;
defenseSafeAfter=Time.time+6f;blockedFor=0f;bypassUntil=0f;
// Do not inherit the delivery leg's elapsed time or odometer. Give the
// returning vehicle a fresh watchdog baseline before it sees the next squad.
departureOrigin=transform.position;distanceTravelled=farthestDistanceFromOrigin=0f;
departureAt=Time.time+4.5f;lastProgressAt=Time.time;nextBoarding=Time.time;drivingStatus="returning for passengers";Debug.Log("[Melsavel251-v305] Pickup resumed after delivery; returning to spawn or collecting flag reinforcements.");}
void Update(){
if(testTank378)RefreshTestTankColliders381();
// For a test tank, the mesh is kept as a wreck only when the owner is dead and the visual agrees
// to preserve it. An ordinary carrier gets a blackened wreck only on death, and a missing owner
// just releases its riders.
if(!Live(owner)){
// A test tank keeps its wreck only when its owner actually died and the visual preserves it.
if(testTank378){bool deadOwner=owner!=null&&owner.data!=null&&owner.data.Dead;
if(testHullCollider381!=null)testHullCollider381.enabled=false;
// The mesh is destroyed only if it is parented under this carrier; the reference is dropped in
// either case.
if(!(deadOwner&&testVisual382!=null&&testVisual382.PreserveTestWreck383())&&mesh!=null&&mesh.transform.IsChildOf(base.transform))Destroy(mesh);mesh=null;enabled=false;return;}
// Blacken the carrier only after an actual destruction.
if(owner!=null&&owner.data!=null&&owner.data.Dead)
    CreateDestroyedWreck09312113(transform.position);
Debug.LogWarning(Log+"Owner dead or missing; releasing riders for cleanup. Net displacement="+farthestDistanceFromOrigin.ToString("F1"));ReleaseAll();enabled=false;return;}
// Everything below runs only during the battle phase, and a test tank's driving is handled in
// FixedUpdate.
if(MelsavelBattlePhase.Current!=MelsavelBattlePhase.Battle)return;
if(testTank378){return;}
// Reports a stall when a loaded delivery has gone more than 3s past departure with under 1 unit of
// farthest displacement.
if(deliveryStarted304&&!completedDrop&&!dismounting&&passengers.Count>0&&Time.time>departureAt+3f&&farthestDistanceFromOrigin<1f&&Time.time>=nextDriveNotice)ReportDriveProblem("no physical progress; last state="+drivingStatus);
// Enemies are refreshed every 0.25s while riders are aboard and not unloading, otherwise every
// 0.8s.
if(Time.time>=nextSearch){nextSearch=Time.time+(passengers.Count>0&&!dismounting?.25f:.8f);RefreshEnemies();}
// Set when the departure time passes without a full load, so FixedUpdate may let the partly crewed
// carrier defend itself.
if(!completedDrop&&!dismounting&&Occupants()<DepartureOccupants&& !deliveryStarted304 && Time.time>=departureAt)firstCrewParked=true;
// Recruits at spawn every 0.32s, but only while no delivery, drop, unload or pickup trip is under
// way.
if(Time.time>=nextBoarding&&!deliveryStarted304&&AtSpawn()&&!completedDrop&&!dismounting&&!pickupSeeking301){
 nextBoarding=Time.time+.32f;Recruit();}
if(mgTrace!=null&&mgTrace.enabled&&Time.time>=traceUntil)mgTrace.enabled=false;
// Searches a 5.5 radius for a gunner once per second, after departureAt, either at spawn or during
// or after a delivery. The missing-gunner message is logged only once.
if(Time.time>=nextGunnerScan&&Time.time>=departureAt&&!cleaned&&!pickupSeeking301&&(AtSpawn()||deliveryStarted304||completedDrop)&&(gunner==null||!gunner.Mounted||!gunner.Alive)){nextGunnerScan=Time.time+1f;
TryRecruitGunner(5.5f);
if(!reportedMissingGunner&&(gunner==null||!gunner.Mounted)){reportedMissingGunner=true;Debug.Log(Log+"MG is unmanned: no eligible friendly infantry near gun position.");}}
UpdateCrewMG();
// Last-resort guard for a wedged carrier: unload through the rear once it has made no progress for 12s.
if(deliveryStarted304&&!dismounting&&!completedDrop&&passengers.Count>0&&Time.time>departureAt+12f&&Time.time-lastProgressAt>12f){dismounting=true;nextDrop=Time.time+.1f;Debug.LogWarning(Log+"Emergency rear unload: carrier immobilized for 12s. Last obstruction="+lastObstacle+"; passengers="+passengers.Count);}
// Unloading is driven from Update only, because FixedUpdate returns early while dismounting is
// set.
if(dismounting)DropNext();}
/// <summary>
/// Counts passengers that are non-null, mounted and alive; released riders are not counted.
/// </summary>
int CountMountedPassengers304(){int n=0;foreach(var p in passengers)if(p!=null&&p.Mounted&&p.Alive)n++;return n;}
/// <summary>
/// Starts unloading either when the nearest enemy is within DismountDistance or, during a
/// relocation, when dropPoint is reached. For example, a carrier 3m from its relocation point
/// unloads even with no live enemy, because d is then infinite.
/// </summary>
bool TryBeginDropoff300(){
// Only a started delivery with riders aboard may unload.
if(!deliveryStarted304||completedDrop||CountMountedPassengers304()==0||Time.time<safeExitRetryAfter)return false;
// With no live enemy, d is infinite, so only a relocation can trigger unloading.
float d=Live(nearestEnemy)?HorizontalDistance(TransportTargetPosition300(nearestEnemy),transform.position):float.PositiveInfinity;
// A checked exit relocation is not a firing-range stop. Once the relocation point
// is reached, exit there regardless of the enemy distance.
bool reposReady=relocatingWithPassengers117&&hasDropPoint&&HorizontalDistance(transform.position,dropPoint)<=3.5f;
// The relocation flag is cleared only once unloading actually begins.
if(relocatingWithPassengers117?!reposReady:d>DismountDistance)return false;relocatingWithPassengers117=false;
// The first passenger leaves 0.05s later, and any reverse, bypass or recovery manoeuvre is
// cancelled so the hull stays put.
dismounting=true;nextDrop=Time.time+.05f;
reversingUntil=0f;recoveryTurnPending181=bypassCommitted=false;blockedFor=0f;Debug.Log("[Melsavel251Drop-v306] id="+GetInstanceID()+" unloading at "+d.ToString("F1")+"u; reason="+(reposReady?"checked exit relocation":DismountDistance+"u enemy range")+"; passengers="+(passengers.Count-released));return true;
}
/// <summary>
/// True only when the destination lies inside minimum of the threat and is closer than the start
/// point. For example, from 20 to 8 with minimum 10 gives true, but from 20 to 12 gives false.
/// </summary>
private static bool WouldDriveCloserInside301(Vector3 from,Vector3 to,Vector3 threat,float minimum){float oldD=HorizontalDistance(to,threat),before=HorizontalDistance(from,threat);return oldD<minimum&&oldD<before-.001f;}
bool AtSpawn(){return HorizontalDistance(transform.position,spawnPickup)<=3.4f;}
void ResetPickupSteering(){if(testTank378){ResetRecoveryProgress395();ClearWideRoute406();wideRouteRequested406=false;turnWatch404=false;}bypassCommitted=recoveryTurnPending181=false;reversingUntil=blockedFor=bypassUntil=recoveryWaitUntil303=routeCheckUntil=0f;terrainReverseDenied390=false;terrainEscapeRemaining390=nextTerrainEscapeProbe390=0f;}
/// <summary>
/// Frees the reservation only if this carrier holds it, setting RetryAt so no carrier takes that
/// soldier for retryDelay seconds.
/// </summary>
void ReleasePickup(float retryDelay){if(reinforcement!=null&&reinforcement.Carrier==this){reinforcement.Carrier=null;reinforcement.RetryAt=Time.time+retryDelay;}reinforcement=null;pickupSeeking301=false;ResetPickupSteering();}
bool SafePickupPosition(Vector3 position){
// A position is safe when there is no live enemy or it lies at least PickupThreatSpacing301 from
// the nearest one.
return !Live(nearestEnemy)||HorizontalDistance(position,TransportTargetPosition300(nearestEnemy))>=PickupThreatSpacing301;}
/// <summary>
/// Reserves the nearest soldier in the shared list that is unexpired, past RetryAt, unclaimed,
/// alive, active, eligible and in a safe position. Setting Carrier makes other carriers skip that
/// soldier. The deadline is twice the travel time plus 10s; for example, 50 units at MoveSpeed 5
/// gives 30s.
/// </summary>
void FindReinforcement(){
float best=float.PositiveInfinity;Melsavel251Reinforcements.Pickup reservedPickup=null;
foreach(var c in Melsavel251Reinforcements.Recent){Landfall.TABS.Unit s=c.Soldier;if(c.Until<Time.time||c.RetryAt>Time.time||c.Carrier!=null||!Live(s)||!s.gameObject.activeInHierarchy||!Eligible(s))continue;Vector3 target=TransportTargetPosition300(s);float d=HorizontalDistance(transform.position,target);
if(d<best&&SafePickupPosition(target)){best=d;reservedPickup=c;}}
if(reservedPickup==null)return;
ResetPickupSteering();
reinforcement=reservedPickup;reservedPickup.Carrier=this;pickupDeadline301=Time.time+(best/MoveSpeed*2f)+10f;nextPickupTracking=Time.time;
Debug.Log("[Melsavel251-v305] id="+GetInstanceID()+" collecting respawn id="+reservedPickup.Soldier.GetInstanceID()+" distance="+best.ToString("F1"));}
/// <summary>
/// Returns true while it is steering toward a soldier or back to spawn, and false once the carrier
/// is idle at spawn, so FixedUpdate can try idle defence. The search runs at most once per second
/// and tracking every 0.25s.
/// </summary>
bool DriveToPickup301(float dt){
if(reinforcement==null&&Time.time>=nextPickupSearch301){nextPickupSearch301=Time.time+1f;FindReinforcement();}
if(reinforcement!=null&&Time.time>=nextPickupTracking){
 nextPickupTracking=Time.time+.25f;Landfall.TABS.Unit s=reinforcement.Soldier;
 // Give up on an expired, ineligible or inactive soldier, or when the pickup deadline has passed.
 if(reinforcement.Until<Time.time||!Eligible(s)||!s.gameObject.activeInHierarchy||Time.time>=pickupDeadline301)ReleasePickup(5f);else{
  Vector3 target=TransportTargetPosition300(s);
  // An unsafe soldier is dropped with a 3s retry instead of 5s.
  if(!SafePickupPosition(target)){ReleasePickup(3f);}else{Vector3 local=transform.InverseTransformPoint(target);
  // Board when the soldier is within the local embarkation zone: local z -14m ... +8m
  // and within 11.5m of the point 0.7m behind the centre.
  if(Mathf.Abs(local.y)<=3.2f&&local.z<=8f&&local.z>=-14f&&(local.x*local.x+(local.z+.7f)*(local.z+.7f))<=132.25f){
   // An empty or dead gunner seat is filled first; otherwise the soldier becomes a passenger.
   if(gunner==null||!gunner.Mounted||!gunner.Alive)SeatGunner(s);else SeatPassenger(s);
   // Setting the search time to now lets the next soldier be sought on the following call.
   ReleasePickup(2f);nextPickupSearch301=Time.time;return true;}
  pickupGoal301=target;}}}
// With nothing reserved, the carrier heads back to spawnPickup and clears pickup mode on arrival.
if(reinforcement==null){if(AtSpawn()){if(pickupSeeking301)ReleasePickup(0f);return false;}pickupGoal301=spawnPickup;if(!pickupSeeking301)Debug.Log("[Melsavel251-v305] id="+GetInstanceID()+" returning to placement point");}
pickupSeeking301=true;Drive(dt);SyncNativeRig();return true;}
/// <summary>
/// Holds for up to 3s when the enemy is between DismountDistance and MGFiringRange301, the gunner
/// is mounted and alive, and the MG fired within the last 0.4s. supportUsed301 stops it from
/// triggering again until StartNextPickup304 clears it.
/// </summary>
bool HoldForCrewFire301(){
float d=Live(nearestEnemy)?HorizontalDistance(transform.position,TransportTargetPosition300(nearestEnemy)):float.PositiveInfinity;
if(d<=DismountDistance||d>MGFiringRange301||relocatingWithPassengers117||reversingUntil>Time.time||recoveryTurnPending181||gunner==null||!gunner.Mounted||!gunner.Alive)return false;
if(!supportUsed301&&Time.time-lastCrewShot301<.4f&&CanMGEngage(mountedMGTarget)){supportUsed301=true;supportUntil301=Time.time+3f;Debug.Log("[Melsavel251-v301] id="+GetInstanceID()+" holding for ranged MG fire");}
if(Time.time>=supportUntil301)return false;drivingStatus="holding for ranged MG fire";return true;}
/// <summary>
/// Before MinimumDropCover304 the carrier always covers the drop; after that, only until
/// MaximumDropCover304 and while the MG has fired within the last 4.5s.
/// </summary>
static bool ShouldCoverDrop304(float elapsed,float sinceShot){return elapsed<MinimumDropCover304||(elapsed<MaximumDropCover304&&sinceShot<4.5f);}
/// <summary>
/// Casts from 1.65m above the pivot to 0.25m above the goal, and falls back to RaycastAll when the
/// reusable buffer fills up, so no hit is missed.
/// </summary>
bool TestSceneryClear379(Vector3 goal,bool vehicleVisibility409=false){Vector3 eye=transform.position+Vector3.up*1.65f,toward=goal+Vector3.up*.25f-eye;float d=toward.magnitude;if(d<.15f)return true;int n=Physics.RaycastNonAlloc(eye,toward/d,mgSightHits,d,-5,QueryTriggerInteraction.Ignore);RaycastHit[] hits=mgSightHits;if(n==hits.Length){hits=Physics.RaycastAll(eye,toward/d,d,-5,QueryTriggerInteraction.Ignore);n=hits.Length;}
// Skips hits at the goal's own surface, this carrier's children, placement helpers and detached
// infantry spheres, and units never block. Any other collider blocks, unless vehicleVisibility409
// or testTank378 is set and the collider is a visibility proxy.
for(int i=0;i<n;i++){Collider c=hits[i].collider;if(c==null||MelsavelTankMovementHooks.IsCursorPlacementHelper060(c)||hits[i].distance>=d-.12f||c.transform.IsChildOf(transform)||DetachedInfantrySphere(c))continue;if(!vehicleVisibility409&&!testTank378||!TestVisibilityProxy409(c))if(c.GetComponentInParent<Landfall.TABS.Unit>()==null)return false;}return true;}
bool TestLocalVisible394(Landfall.TABS.Unit item,Vector3 origin,float range){if(!MelsavelSelectionLatch325.InLocalRange326(owner,item,origin,range))return false;return TestSceneryClear379(TransportTargetPosition300(item),MelsavelStuGTargeting.IsTank(item));}
/// <summary>
/// The current target is kept while it is visible within TestStopRange378 minus 0.05. The roster
/// search uses the tighter minus 0.35 limit and skips targets more than 17 above the origin. The
/// closest visible tank always wins, a non-tank replaces only a target that is no longer held, and
/// with nothing selected RefreshEnemies takes over.
/// </summary>
void RefreshTestSelection394(){Vector3 origin=mesh!=null?mesh.transform.position:transform.position;float tankDade=Mathf.Max(0f,TestStopRange378-.35f),otherDade=Mathf.Max(0f,TestStopRange378-.05f);Landfall.TABS.Unit current=testLocalSelection394;bool holdCurrent=TestLocalVisible394(current,origin,otherDade);Landfall.TABS.Unit selected=holdCurrent?current:null;if(!holdCurrent||!MelsavelStuGTargeting.IsTank(current)){Landfall.TABS.Unit tank=null,other=null;float td=tankDade*tankDade,hysteresis=td;
foreach(Landfall.TABS.Unit item in MelsavelUnitRoster.All()){if(!MelsavelSelectionLatch325.Valid(owner,item))continue;bool itemTank=MelsavelStuGTargeting.IsTank(item);if(holdCurrent&&!itemTank)continue;Vector3 d=TransportTargetPosition300(item)-origin;float score=d.sqrMagnitude;if(d.y>17f)continue;
if(score<(itemTank?td:hysteresis)&&TestLocalVisible394(item,origin,tankDade)){if(itemTank){tank=item;td=score;}else{other=item;hysteresis=score;}}}if(tank!=null)selected=tank;else if(!holdCurrent)selected=other;}
testLocalSelection394=selected;if(selected!=null){nearestEnemy=selected;nearestRange=HorizontalDistance(transform.position,TransportTargetPosition300(selected));}else RefreshEnemies();
if(current!=selected)Debug.Log(Log+"v394 selection owner="+owner.GetInstanceID()+" old="+(current!=null?current.GetInstanceID().ToString():"none")+" new="+(selected!=null?selected.GetInstanceID().ToString():"none")+" class="+(selected==null?"navigation fallback":MelsavelStuGTargeting.IsTank(selected)?"tank":"other"));}
/// <summary>
/// Used only by StuG III test tanks. During a recovery or reverse it just drives toward the goal
/// and reports that it has handled the step.
/// </summary>
bool AlignTestCasemate408(Vector3 goal,float dt){if(!testTank378||testEntry382==null||testEntry382.Kind!=WW2TankKind.StuGIII||testVisual382==null)return false;if(unsupportedPose392||recoveryTurnPending181||recoveryFallback395||recoveryEpisode395||Time.time<reversingUntil){testHolding378=false;dropPoint=goal;hasDropPoint=true;Drive(dt);return true;}
// A casemate gun is limited to a small arc around its mounted bearing. If the
// target drifts more than 7 degrees off the hull, rotate the hull onto the
// casemate bearing instead of merely traversing the gun. Only the StuG III does this.
Vector3 bearing=testVisual382.StuGDriveBearing250(transform.forward,nearestEnemy);bearing.y=0;
// Within 7 degrees the hull is already on the bearing, so the caller may hold.
if(bearing.sqrMagnitude<.01f||Vector3.Angle(transform.forward,bearing)<=7f)return false;
testHolding378=false;dropPoint=goal;hasDropPoint=true;
Quaternion wanted=Quaternion.LookRotation(bearing.normalized,Vector3.up);
Quaternion candidate=Quaternion.RotateTowards(transform.rotation,wanted,47f*PublicTurnFactor060()*dt);
// A rotation that would leave the footprint unsupported or fail the escape check is not applied,
// and nose recovery starts instead.
float y;if(!FootprintSupported(transform.position,candidate,out y)||!TestHullEscapePose387(transform.position,candidate)){StartNoseRecovery("v408 fixed-hull alignment blocked",dt);return true;}
transform.rotation=candidate;SaveCommandedPose();routeCheckUntil=0f;blockedFor=0f;drivingStatus="v408 fixed-hull alignment";return true;}
/// <summary>
/// The Jagdtiger label overrides its kind; light tanks turn faster and heavy tanks slower than the
/// default of 1.
/// </summary>
float PublicTurnFactor060(){if(!testTank378||testEntry382==null)return 1f;if(testEntry382.Label=="Jagdtiger")return .48f;switch(testEntry382.Kind){case WW2TankKind.PanzerII:case WW2TankKind.Panzer38t:case WW2TankKind.BT7:return 1.25f;case WW2TankKind.IS2:case WW2TankKind.TigerI:case WW2TankKind.TigerII:case WW2TankKind.KV1:case WW2TankKind.KV2:return .7f;default:return 1f;}}
/// <summary>
/// Steer and throttle come as signs. A rotation is applied only when the turned pose is supported,
/// and reverse throttle moves at 1.8.
/// </summary>
void DrivePlayer424(float dt){int steer=MelsavelPossession424.Steer,throttle=MelsavelPossession424.Throttle;
if(steer!=0){Quaternion candidate=Quaternion.AngleAxis(47f*PublicTurnFactor060()*dt*steer,Vector3.up)*transform.rotation;float y;if(FootprintSupported(transform.position,candidate,out y)&&TestHullEscapePose387(transform.position,candidate)){transform.rotation=candidate;lastSupportedRotation=candidate;SaveCommandedPose();}}
if(throttle!=0)AdvanceHull(transform.forward*throttle,throttle<0?1.8f:TestTankCruise381,dt,throttle<0,true);
}
void TickTestTank378(){
// The target is also re-chosen at once when the current one dies, not only on the 0.25s schedule.
if(Time.time>=nextSearch||(nearestEnemy!=null&&!Live(nearestEnemy))){nextSearch=Time.time+.25f;RefreshTestSelection394();}
if(!Live(nearestEnemy)){hasDropPoint=false;ResetPickupSteering();testHolding378=false;drivingStatus="no ground unit";SyncNativeRig();return;}
Vector3 goal=TransportTargetPosition300(nearestEnemy);float d=HorizontalDistance(transform.position,goal);
// Use the same 3D muzzle length as direct gun checks.
Vector3 scanOrigin=mesh!=null?mesh.transform.position:transform.position;
Vector3 toGoal=goal-scanOrigin;float scanDistance=toGoal.magnitude;
// The tighter margin applies before holding and the looser one while holding, so a target near the
// edge does not flicker. With TestStopRange378 at 10, holding starts at 9.65 and continues up to
// 9.95.
float scanLimit=Mathf.Max(0f,TestStopRange378-(testHolding378?.05f:.35f));
// A turreted tank facing a non-tank target also needs a real gun bearing;
// otherwise it keeps driving instead of squatting in the hold state.
bool rangeReady=d<=TestStopRange378&&scanDistance<=scanLimit;
if(rangeReady&&testVisual382!=null&&testVisual382.Kind!=WW2TankKind.StuGIII&&!MelsavelStuGTargeting.IsTank(nearestEnemy)&&!testVisual382.VisualGunCanReach230(nearestEnemy,TestStopRange378))rangeReady=false;
bool blocked=!rangeReady||(!TestSceneryClear379(goal,MelsavelStuGTargeting.IsTank(nearestEnemy))||HoldObstruction406(nearestEnemy));
// Leaving range clears the hold-obstruction tracking, so the next approach starts fresh.
if(!rangeReady){holdCheckUnit406=null;holdBlockedSince406=holdClearSince406=-1f;holdBlocked406=false;}
// In range with a clear line of sight, the tank holds or aligns its casemate; otherwise it drives
// toward the target.
if(rangeReady&&!blocked){if(!AlignTestCasemate408(goal,Time.fixedDeltaTime)){if(!testHolding378)ResetPickupSteering();testHolding378=true;drivingStatus="range hold";}}
else{testHolding378=false;dropPoint=goal;hasDropPoint=true;Drive(Time.fixedDeltaTime);}
SyncNativeRig();
if(Time.time>=testNoticeAt378){testNoticeAt378=Time.time+3;Debug.Log(Log+"state="+drivingStatus+" range="+d.ToString("F1")+" scenery="+(!rangeReady?"not_checked":blocked?"blocked":"clear")+" pos="+transform.position.ToString("F2")+" v389 scanDistance="+scanDistance.ToString("F2")+" scanLimit="+scanLimit.ToString("F2")+" owner="+owner.GetInstanceID()+" nearest="+nearestEnemy.GetInstanceID());}}
/// <summary>
/// Takes one movement action per physics step in priority order: test-tank control, starting a
/// drop-off, ground recovery, drop cover, pickup, departure, MG hold, then normal driving.
/// </summary>
void FixedUpdate(){
// Refresh the test tank's colliders in FixedUpdate as well as in Update.
if(testTank378)RefreshTestTankColliders381();
// Movement stops while riders are unloading.
if(!Live(owner)||MelsavelBattlePhase.Current!=MelsavelBattlePhase.Battle||dismounting)return;
if(testTank378){
 if(!EnsureBattleGround416())return;
 // A possessed hull keeps owning the controls even while its pose is unsupported.
 if(!MelsavelPossession424.Owns(owner)&&unsupportedPose392&&HandleUnsupportedPose392(Time.fixedDeltaTime)){SyncNativeRig();return;}
 if(MelsavelPossession424.Owns(owner)){if(!playerDriving424){ResetPickupSteering();playerDriving424=true;}DrivePlayer424(Time.fixedDeltaTime);SyncNativeRig();return;}
 // When possession ends, steering and the hold state are cleared and a new target search is
 // forced.
 if(playerDriving424){playerDriving424=false;ResetPickupSteering();hasDropPoint=testHolding378=false;nextSearch=0;}
 TickTestTank378();return;}
// The drop-off check runs before the ground check, so a carrier in range starts unloading even on
// an unsupported pose.
if(TryBeginDropoff300())return;
// Re-check ground support every 0.22s and restore the last supported pose when it is lost.
if(haveSupportedPose&&Time.time>=nextRoutineGroundCheck117){nextRoutineGroundCheck117=Time.time+.22f;float ry;if(!FootprintSupported(transform.position,transform.rotation,out ry)){RestoreSupportedPose("FixedUpdate found no ground under vehicle");return;}}
if(completedDrop){
 // Keep covering the drop while it is fresh or the gunner is still firing; otherwise retask for pickup.
 if(ShouldCoverDrop304(Time.time-dropCoverStarted304,Time.time-lastCrewShot301)){DefendWhileEmpty(Time.fixedDeltaTime,true);return;}StartNextPickup304();}
// Counted once here and reused by the pickup, departure and empty-carrier checks below.
int activeCount=CountMountedPassengers304();
if(!deliveryStarted304){
 // Below the departure load, the carrier collects soldiers or, once idle at spawn, may defend
 // itself.
 if(Occupants()<DepartureOccupants){
  if(DriveToPickup301(Time.fixedDeltaTime))return;
  // An empty carrier defends only after a completed delivery or an initial wait.
  if(activeCount==0&&(deliveredSquadBefore||firstCrewParked)&&haveSupportedPose&&Time.time>=defenseSafeAfter)DefendWhileEmpty(Time.fixedDeltaTime,false);
  if(Time.time>=nextParkedRigSync){nextParkedRigSync=Time.time+.3f;SyncNativeRig();}
  return;
 }
 if(Time.time<departureAt)return;
 // Departure resets the odometer and timers that the stall report and the 12s emergency unload
 // measure against.
 ReleasePickup(0);deliveryStarted304=true;departureOrigin=transform.position;farthestDistanceFromOrigin=distanceTravelled=0;departureAt=lastProgressAt=Time.time;RefreshEnemies();Debug.Log("[Melsavel251-v305] id="+GetInstanceID()+" departing with "+Occupants()+" aboard; passengers="+activeCount);
 // If an enemy is already within range at departure, the carrier unloads without driving.
 if(TryBeginDropoff300())return;
}
// Once every rider has left or died, the carrier goes straight back to pickup mode.
if(activeCount==0){StartNextPickup304();return;}
if(HoldForCrewFire301())return;
idleDefenseActive=false;idleDefenseTarget=null;Drive(Time.fixedDeltaTime);SyncNativeRig();
}
/// <summary>
/// The cleaned flag makes this run once. Passengers leave through exit slots numbered by their
/// index, and the gunner through slot 10.
/// </summary>
void ReleaseAll(){if(cleaned)return;ReleasePickup(0);cleaned=true;for(int i=0;i<passengers.Count;i++)if(passengers[i]!=null&&passengers[i].Mounted)passengers[i].Leave(ExitLocation(i));if(gunner!=null&&gunner.Mounted)gunner.Leave(ExitLocation(10));}
/// <summary>
/// The wreck is created once and only while a mesh exists, and the carrier then releases all riders
/// and stops updating.
/// </summary>
internal void OnDirectATGunHit09312113(Vector3 impact){if(mesh==null||wreckCreated09312113)return;Debug.Log("[Melsavel251-113] Direct anti-tank shell hit: carrier destroyed; leaving blackened wreck.");CreateDestroyedWreck09312113(impact);ReleaseAll();enabled=false;}
}}
