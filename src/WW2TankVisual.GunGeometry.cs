/*
 * Holds the per-tank gun and hull geometry for WW2TankVisual. It prepares a shared test model and
 * checks whether its visual barrel is blocked. It groups barrel meshes under a recoil slide and
 * drives that slide when the main gun fires. It answers shell-hit tests against box approximations
 * of the hull and turret, and works out main-gun muzzle positions and the barrel axis. It also
 * adds a rear machine-gun socket to the KV-1 turret. The barrel-axis query reads the main slide's
 * current offset, so it measures the barrel where it would sit with no recoil.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using SergeantSandbox;
using System.Linq;
namespace VallaTec
{
 public partial class WW2TankVisual:MonoBehaviour
 {
  public WW2TankKind Kind;
  public WeaponHandler Handler;
  bool sharedTestModel380;
  float nextBarrelBlockLog405;
  MelsavelTestTankLoops399 testAudioLoops399;
  bool preparedTestModel382;
  BoxCollider testFlatHull384;
  bool testF2Model403;
  bool testEasyEight417;
  string publicLabel011;
  GameObject model;
  Transform turret;
  /// <summary>
  /// The recoil slide's pivot and Offset429 are read by TryGetCannonAxis094 to undo the recoil
  /// displacement; RecoilMainGun321 fires it.
  /// </summary>
  CannonSlide321 mainSlide321;
  CannonSlide321 hullSlide321;
  MelsavelTrackVisual423 runningGear423;
  Transform hullMGPivot072;
  Transform hullMGMuzzle072;
  Transform kv1RearTurretMGPivot275;
  Transform kv1RearTurretMGMuzzle275;
  /// <summary>
  /// Filled on the first TryGetCannonAxis094 call and kept afterwards, even when it ends up empty.
  /// </summary>
  Renderer[] cannonRenderers094;
  Transform sourceRoot;
  Transform followAnchor;
  MonoBehaviour sourceUnit;
  Transform enemy;
  Transform nativeGunAim;
  Transform visualCannonMuzzle0931253;
  Unit visualCannonTarget0931253;
  float visualCannonNextShot0931253;
  float nativeYawOffset;
  float lastNativeYaw;
  float nativeAimMovingUntil;
  float nextNativeGunScan;
  bool nativeYawCalibrated;
  float nextAimCheck;
  bool heightInitialized;
  float smoothedGroundY;
  float groundVelocity;
  float hullLength;
  float hullWidth;
  Vector3 offsetFromAnchor;
  bool spawnerYawCorrected174;
  bool spawnerPositionCalibrated175;
  float spawnerPositionRetryAt175;
  float spawnerTagWaitUntil174;
  const float VisualRearShift082=.75f;
  bool tiltInitialized;
  Material basePaint;
  Material lightPaint;
  Material darkPaint;
  Material trackRubber;
  Material wheelMetal;
  Material metal;
  Material black;
  Material exhaust;
  bool wrecked;
  Transform stugMuzzle;
  Unit stugGunTarget276;
  float nextStugShot;
  Transform charB1Hull75Muzzle0931250;
  float charB1NextHull75Shot0931250;
  const float CharB1Hull75Reload0931250=9f;
  const float CharB1Hull75Damage0931250=1050f;
  Transform panzerIIMuzzle0931245;
  float panzerIINextShot0931245;
  int panzerIIBurstShots0931245;
  const int PanzerIIBurstSize0931245=10;
  const float PanzerIIShotSpacing0931245=.2f;
  const float PanzerIIReloadPause0931245=5f;
  Transform panzerIICoaxMuzzle0931248;
  Unit panzerIISelected0931248;
  Unit panzerIICoaxTarget0931248;
  float panzerIICoaxScanAt0931248;
  float panzerIICoaxNextShot0931248;
  const int PanzerIICoaxMagazine0931248=100;
  const float PanzerIICoaxSpacing0931248=.1f;
  const float PanzerIICoaxReload0931248=10f;
  bool ventWreckEffect398;
  float yaw424,pitch424;
  Transform elevation424;
  Transform[] parts424=new Transform[0];
  RaycastHit[] sightHits424;
  List<WW2TankVisual> armor424;
  float nextArmorScan424;
  float nextTigerIIFireTrace162;
  Unit upperAimTarget246;
  /// <summary>
  /// Marking the model as shared is what turns on the barrel-block test in
  /// TestVisualBarrelBlocked405.
  /// </summary>
  internal void AdoptTestModel380(GameObject existing){model=existing;sharedTestModel380=true;}
  /// <summary>
  /// Sweeps a capsule of radius .04 from basePoint to tip. It returns false unless a shared test
  /// model exists and the source unit is a Unit.
  /// </summary>
  internal bool TestVisualBarrelBlocked405(Vector3 basePoint,Vector3 tip){
   if(!sharedTestModel380||model==null)return false;
   Unit owner=sourceUnit as Unit;if(owner==null)return false;
   Melsavel251Transport0931298 transport=owner.GetComponent<Melsavel251Transport0931298>();
   int found=Physics.OverlapCapsuleNonAlloc(basePoint,tip,.04f,barrelOverlap405,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
   Collider[] ring=barrelOverlap405;
   // A full buffer may mean some overlaps were cut off, so the query is repeated with the
   // allocating overload to get every collider.
   if(found==ring.Length){ring=Physics.OverlapCapsule(basePoint,tip,.04f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);found=ring.Length;}
   for(int i=0;i<found;i++){Collider c=ring[i];
    // Ignores placement helpers, the tank's own model and unit, any other unit, and infantry
    // proxies of the transport. The first collider that is left counts as a block.
    if(c==null||MelsavelTankMovementHooks.IsCursorPlacementHelper060(c)||c.transform.IsChildOf(model.transform)||c.transform.IsChildOf(owner.transform)||c.GetComponentInParent<Unit>()!=null)continue;
    if(transport!=null&&transport.TestInfantryProxy405(c))continue;
    // Logging is limited to one message every 3 seconds so a barrel held against a wall does not
    // flood the console.
    if(Time.time>=nextBarrelBlockLog405){nextBarrelBlockLog405=Time.time+3f;Debug.Log("[MelsavelBarrel405] blocked visual barrel: "+c.name+"; owner="+owner.GetInstanceID());}
    return true;
   }return false;}
  internal void SetTestFlatHull384(BoxCollider hull){testFlatHull384=hull;}
  internal GameObject PrepareTestModel382(out float width,out float length,bool f2Model403=false,bool easyEight417=false,string label011=null){
   testF2Model403=f2Model403;testEasyEight417=easyEight417;publicLabel011=label011;
   // With no label, the F2 model scales by 1.1935 and other models by 1; with a label, the catalog
   // supplies the scale.
   publicScale011=label011==null?(f2Model403?1.1935f:1f):MelsavelTestTankCatalog382.PublicScale011(label011);
   sourceRoot=transform;
   FindUnit();CreateModel();
   if(model!=null)model.transform.localScale*=publicScale011;
   // The width and length reported out are the hull values as they stand and are not multiplied by
   // publicScale011.
   width=hullWidth;length=hullLength;
   sharedTestModel380=true;preparedTestModel382=true;
   return model;
  }
  /// <summary>
  /// Moves two kinds of node into a new VisualCannonSlide321 under frame, keeping their world pose.
  /// The first kind is any descendant of geometry whose name ends in "__GunSlide321". The second is
  /// a direct child of frame whose name matches one of the listed barrel or muzzle names. It
  /// returns null when nothing matches. Reparenting inside the loop works because
  /// GetComponentsInChildren returns an array fixed before the loop starts.
  /// </summary>
  static Transform CreateCannonSlide321(Transform frame,Transform geometry){
   if(frame==null||geometry==null)return null;Transform result=null;
   foreach(Transform child in geometry.GetComponentsInChildren<Transform>(true)){
    if(child==geometry)continue;string n=child.name;
    bool marked=n.EndsWith("__GunSlide321",StringComparison.Ordinal);
    bool library=child.parent==frame&&(n.EndsWith("Barrel",StringComparison.Ordinal)||n.Contains("MuzzleBrake")||n.Contains("PlainMuzzle")||n=="MuzzleRing"||n=="MuzzleDarkHole"||n=="BT7ThinMuzzleLip"||n=="Long75mmGun"||n=="T34_85LongGun"||n=="BrakePort");
    if(!marked&&!library)continue;
    if(result==null){result=new GameObject("VisualCannonSlide321").transform;result.SetParent(frame,false);}
    child.SetParent(result,true);
   }
   return result;
  }
  void RecoilMainGun321(){
   // Heavier guns get larger Fire values; any kind not listed uses .24/.32.
   switch(Kind){
   case WW2TankKind.PanzerII: mainSlide321.Fire(.085f,.14f);break;
   case WW2TankKind.Panzer38t: case WW2TankKind.CharB1Bis: case WW2TankKind.MatildaII: case WW2TankKind.BT7: mainSlide321.Fire(.15f,.23f);break;
   case WW2TankKind.IS2: case WW2TankKind.TigerII: case WW2TankKind.KV2: mainSlide321.Fire(.38f,.44f);break;
   case WW2TankKind.Panther: case WW2TankKind.TigerI: case WW2TankKind.Firefly: mainSlide321.Fire(.31f,.37f);break;
   default: mainSlide321.Fire(.24f,.32f);break;
   }
  }
  public Transform HullMGPivot072=>hullMGPivot072;
  public Transform HullMGMuzzle072=>hullMGMuzzle072;
  public Transform KV1RearTurretMGPivot275=>kv1RearTurretMGPivot275;
  public Transform KV1RearTurretMGMuzzle275=>kv1RearTurretMGMuzzle275;
  public bool IsArcadeFrontZone257(Vector3 point){
   if(model==null)return false;
   Vector3 L=model.transform.InverseTransformPoint(point);
   // Accepts a 90-degree wedge ahead of the hull. A local point (1,0,2) passes because 2>1, while
   // (2,0,1) fails.
   return L.z>.01f&&L.z>Mathf.Abs(L.x);
  }
  // v0.9.57+: a hit point on the adopted model's visual armor, with a safe fallback for non-F2 units.
  public bool TryGetHittableAim195(out Vector3 point){
   point=Vector3.zero;
   if(model==null||hullWidth<1f||hullLength<1f)return false;
   // A fixed local point about 1.04 up and slightly forward of the hull center; tanks under 1 unit
   // wide or long report no point.
   point=model.transform.TransformPoint(new Vector3(0f,1.04f,.08f));
   return true;
  }
  // Read-only visual-OBB ray queries; helper code never touches unit HP (v0.9.44/v0.9.80).
  static bool SegmentBoxHit195(Vector3 start,Vector3 direction,float limit,Transform frame,Vector3 localCenter,Vector3 half,out float distance){
   // A slab test in the box's local space. The segment parameter starts as [0,limit], and each
   // axis narrows it to the span where the ray is inside that slab. A ray running parallel to an
   // axis misses at once if it lies outside that slab. Because the direction is transformed
   // together with the start point, distance stays a multiple of the caller's direction. Example:
   // local z of -5, slope 1 and extent 1 give an entry at 4 and an exit at 6.
   distance=0f;if(frame==null||limit<=0f)return false;
   Vector3 local=frame.InverseTransformPoint(start)-localCenter,ray=frame.InverseTransformVector(direction);
   float near=0f,far=limit;
   for(int axis=0;axis<3;axis++){
    float origin=axis==0?local.x:axis==1?local.y:local.z;
    float slope=axis==0?ray.x:axis==1?ray.y:ray.z;
    float extent=axis==0?half.x:axis==1?half.y:half.z;
    if(Mathf.Abs(slope)<1e-5f){if(Mathf.Abs(origin)>extent)return false;continue;}
    float measure1=(-extent-origin)/slope,measure2=(extent-origin)/slope;
    if(measure1>measure2){float swap=measure1;measure1=measure2;measure2=swap;}
    near=Mathf.Max(near,measure1);far=Mathf.Min(far,measure2);if(far<near)return false;
   }
   // If start is already inside the box, near stays 0 and the hit distance is 0.
   distance=near;return near<=limit&&far>=0f;
  }
  public bool TryVisualShellHit195(Vector3 start,Vector3 direction,float maxDistance,out float hitDistance,out string part){
   // The miss result sits just beyond maxDistance and "none" marks no part hit; any direction too
   // short to normalize is rejected.
   hitDistance=maxDistance+1f;part="none";
   if(model==null||hullWidth<1f||hullLength<1f||direction.sqrMagnitude<.1f)return false;
   Vector3 forward=direction.normalized;float distance;
   // The half extents are 46% of width and length, with floors of .7 and 1.15. For example, width
   // 3 and length 6 give (1.38,1.03,2.76) around a center at height 1.02.
   Vector3 hullHalf=new Vector3(Mathf.Max(.7f,hullWidth*.46f),1.03f,Mathf.Max(1.15f,hullLength*.46f));
   if(SegmentBoxHit195(start,forward,maxDistance,model.transform,new Vector3(0f,1.02f,0f),hullHalf,out distance)){hitDistance=distance;part="hull";}
   // The turret box replaces the hull result only when it is closer. StuG III has no separate
   // turret box, and KV-2 uses a larger fixed box.
   if(turret!=null&&Kind!=WW2TankKind.StuGIII){
    Vector3 half=Kind==WW2TankKind.KV2?new Vector3(1.42f,1.04f,1.34f):new Vector3(Mathf.Clamp(hullWidth*.37f,.78f,1.48f),.67f,Mathf.Clamp(hullLength*.2f,.75f,1.48f));
    Vector3 center=Kind==WW2TankKind.KV2?new Vector3(0f,.69f,0f):new Vector3(0f,.28f,0f);
    if(SegmentBoxHit195(start,forward,maxDistance,turret,center,half,out distance)&&distance<hitDistance){hitDistance=distance;part="turret";}
   }
   return part!="none";
  }
  public bool TryGetAmmoRackFrame0931240(out Transform hull,out float length,out float width){
   hull=model!=null?model.transform:null;length=hullLength;width=hullWidth;return hull!=null&&length>1f&&width>1f;
  }
 /// <summary>
 /// Returns the marker position unless the target lies within 30 degrees of turret forward in the
 /// hull plane and is less than .6 ahead of the marker along that forward. In that case the muzzle
 /// would be at or past the target, so it falls back to a point .12 forward and .18 up from the
 /// turret center.
 /// </summary>
 Vector3 ResolveMainGunOrigin0931259(Transform marker,Vector3 point){
  if(marker==null)return Vector3.zero;Vector3 origin=marker.position;if(turret==null||model==null)return origin;
  Vector3 cross=Vector3.ProjectOnPlane(point-turret.position,model.transform.up);
  if(cross.sqrMagnitude>.01f&&Vector3.Angle(turret.forward,cross.normalized)>30f)return origin;
  if(Vector3.Dot(point-origin,turret.forward)>=.6f)return origin;
  return turret.position+turret.forward*.12f+model.transform.up*.18f;
 }
 /// <summary>
 /// Only a Panzer II exposes its selected target here; every other kind returns null.
 /// </summary>
 internal Unit PanzerIIFiringTarget0931259=>Kind==WW2TankKind.PanzerII?panzerIISelected0931248:null;
 internal Unit VisualMainGunTarget162=>visualCannonTarget0931253;
 internal bool TryStuGMuzzle322(out Vector3 position){position=stugMuzzle!=null?stugMuzzle.position:Vector3.zero;return stugMuzzle!=null;}
 public bool TryGetMainGunHoldMuzzle0931259(Vector3 targetPoint,out Vector3 position){
  Transform muzzle=Kind==WW2TankKind.PanzerII?panzerIIMuzzle0931245:visualCannonMuzzle0931253;
  position=muzzle!=null?ResolveMainGunOrigin0931259(muzzle,targetPoint):Vector3.zero;return muzzle!=null;
 }
 internal static Vector3 MainGunAim230(WW2TankKind kind,Unit target){
  Vector3 point=MelsavelStuGTargeting.StuGFireAimPoint(target);
  // A Tiger II firing at a tank aims at least 1.15 above the target's base, lifting the aim off
  // low points.
  if(kind==WW2TankKind.TigerII&&MelsavelStuGTargeting.IsTank(target))point.y=Mathf.Max(point.y,target.transform.position.y+1.15f);
  return point;
 }
 /// <summary>
 /// Predicts where the muzzle will be once the turret has turned to the aim. It rotates the
 /// muzzle's offset from the turret about hull up by the signed yaw between the two. Pitch is not
 /// changed. An aim almost straight above or below the turret center gives no yaw, so the method
 /// fails.
 /// </summary>
 internal bool TryGetAimedMainGunMuzzle230(Vector3 aim,out Vector3 position){
  position=Vector3.zero;Transform muzzle=Kind==WW2TankKind.PanzerII?panzerIIMuzzle0931245:visualCannonMuzzle0931253;
  if(muzzle==null||turret==null||model==null)return false;Vector3 up=model.transform.up;
  Vector3 cross=Vector3.ProjectOnPlane(aim-turret.position,up);if(cross.sqrMagnitude<.01f)return false;
  float signed=Vector3.SignedAngle(turret.forward,cross,up);
  position=turret.position+Quaternion.AngleAxis(signed,up)*(muzzle.position-turret.position);return true;
 }
 public bool TryGetMainGunHoldMuzzle0931254(out Vector3 position){
  // Unlike the other hold-muzzle overload, this one returns the marker position without any
  // target-based adjustment.
  Transform muzzle=Kind==WW2TankKind.PanzerII?panzerIIMuzzle0931245:visualCannonMuzzle0931253;
  position=muzzle!=null?muzzle.position:Vector3.zero;return muzzle!=null;
 }
 // Geometry axis of the actual protruding barrel, not the historical muzzle marker.
 public bool TryGetCannonAxis094(out Vector3 origin,out Vector3 direction,out float length){
  origin=direction=Vector3.zero;length=0f;if(turret==null)return false;
  // Only renderers under the turret whose names contain "barrel" or "muzzle" are cached; particle
  // renderers are skipped.
  if(cannonRenderers094==null){
   List<Renderer> found=new List<Renderer>();
   foreach(Renderer renderer in turret.GetComponentsInChildren<Renderer>(true)){
    if(renderer==null||renderer is ParticleSystemRenderer)continue;string lower=renderer.name.ToLowerInvariant();
    if(lower.Contains("barrel")||lower.Contains("muzzle"))found.Add(renderer);
   }
   cannonRenderers094=found.ToArray();
  }
  if(cannonRenderers094.Length==0)return false;
  // Turret forward is taken as the barrel direction; "up" is only the name of the projection axis.
  Vector3 up=turret.forward;
  if(up.sqrMagnitude<.01f)return false;
  up.Normalize();Renderer barrel=null;float front=float.NegativeInfinity;
  Transform recoilPivot=mainSlide321.Pivot;
  // The current recoil displacement in world space is taken off bounds under the slide, so the
  // axis reflects the barrel at rest.
  Vector3 recoilOffset=recoilPivot==null?Vector3.zero:recoilPivot.parent.TransformVector(mainSlide321.Offset429);
  for(int i=0;i<cannonRenderers094.Length;i++){
   Renderer r=cannonRenderers094[i];if(r==null)continue;
   // Starts with the first renderer and switches to the first whose name contains "barrel" if the
   // current choice does not.
   if(barrel==null||(r.name.ToLowerInvariant().Contains("barrel")&&!barrel.name.ToLowerInvariant().Contains("barrel")))barrel=r;
   Bounds bounds=r.bounds;
   if(recoilPivot!=null&&r.transform.IsChildOf(recoilPivot))bounds.center-=recoilOffset;
   // Projects all eight corners of each world-aligned bounds box onto the forward axis and keeps
   // the farthest value as the barrel front.
   for(int corner=0;corner<8;corner++){
    Vector3 world=new Vector3((corner&1)==0?bounds.min.x:bounds.max.x,(corner&2)==0?bounds.min.y:bounds.max.y,(corner&4)==0?bounds.min.z:bounds.max.z);
    front=Mathf.Max(front,Vector3.Dot(world,up));
   }
  }
  if(barrel==null)return false;origin=barrel.bounds.center;
  if(recoilPivot!=null&&barrel.transform.IsChildOf(recoilPivot))origin-=recoilOffset;
  // Length is the front projection minus the origin projection, at least .5. For example, 4.6
  // minus 2.0 gives 2.6.
  direction=up;length=Mathf.Max(.5f,front-Vector3.Dot(origin,up));return true;
 }
 void CreateKV1RearTurretMG275(){
  // Runs once per KV-1 that has a turret; a pivot that already exists stops any repeat.
  if(Kind!=WW2TankKind.KV1||turret==null||kv1RearTurretMGPivot275!=null)return;
  // When the imported turret mesh already has a rear MG part, the socket is placed on it and no
  // procedural barrel is built.
  bool hasStockMgPart=turret.Find("TurretMesh/kv-1_back_head_mg_part0")!=null;
  GameObject pivot=new GameObject("KV1_RearTurretMG_Pivot275");
  pivot.transform.SetParent(turret,false);
  pivot.transform.localPosition=hasStockMgPart?new Vector3(0f,.424f,-1.3f):new Vector3(0f,.51f,-1.17f);
   // Rotated 180 degrees so the pivot's local forward points out of the turret's rear.
   pivot.transform.localRotation=Quaternion.Euler(0f,180f,0f);
  kv1RearTurretMGPivot275=pivot.transform;
  if(!hasStockMgPart){
   GameObject barrel=GameObject.CreatePrimitive(PrimitiveType.Cylinder);
   barrel.name="KV1_RearTurretMG_Barrel_NoCollider275";
   barrel.transform.SetParent(pivot.transform,false);
   barrel.transform.localRotation=Quaternion.Euler(90f,0f,0f);
   barrel.transform.localPosition=new Vector3(0f,0f,.17f);
   barrel.transform.localScale=new Vector3(.075f,.2f,.075f);
   // The collider is disabled first because Destroy only takes effect at the end of the frame, and
   // this keeps the thin barrel from blocking hits until then.
   Collider c=barrel.GetComponent<Collider>();if(c!=null){c.enabled=false;UnityEngine.Object.Destroy(c);}
   MeshRenderer mr=barrel.GetComponent<MeshRenderer>();
   // The metal material is created once and shared through the metal field.
   if(mr!=null){if(metal==null)metal=MakeMaterial(new Color(.24f,.25f,.24f),.35f);mr.sharedMaterial=metal;}
  }
  GameObject muzzle=new GameObject("KV1_RearTurretMG_Muzzle275");
  muzzle.transform.SetParent(pivot.transform,false);
  // The muzzle sits along the pivot's forward, toward the rear of the turret, just past the barrel
  // tip.
  muzzle.transform.localPosition=hasStockMgPart?new Vector3(0f,0f,.47f):new Vector3(0f,0f,.4f);
  kv1RearTurretMGMuzzle275=muzzle.transform;
  Debug.Log("[MelsavelKV1MG275] Rear turret socket ready; "+(hasStockMgPart?"existing imported MG mesh":"procedural port")+"; Soviet arcade MG cadence.");
 }
}
}
