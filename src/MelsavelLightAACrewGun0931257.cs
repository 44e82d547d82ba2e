/*
 * Builds and runs a crewed light anti-aircraft machine gun that a friendly soldier has to stand at
 * before it can fire. Create spawns the mount beside a starting soldier and either loads an
 * imported model or assembles one from primitives. Each LateUpdate, during the battle phase, the
 * mount keeps or recruits a live operator, rescans enemies every quarter second and slews its yaw
 * and pitch pivots toward a led aim point. Shots are gated by fire delay, magazine, reload and
 * burst-pause timers. When the phase leaves Battle, the gun releases its operator and destroys
 * itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    public sealed class MelsavelLightAACrewGun0931257 : MonoBehaviour
    {
        /// <summary>
        /// Ranges are world distances from the muzzle to the target point. Bullet velocity only
        /// feeds the lead calculation. Fire delay and reload are in seconds.
        /// </summary>
        private const float AirRange=105f, InfantryRange=46f, RecruitRange=5.3f, BulletVelocity=175f, FireDelay=0.16f, ReloadTime=4.5f;
        private const int MagazineCapacity=48;
        private Unit initialSoldier,operatorUnit,target;
        private MelsavelLightAAOrigin0931257 origin;
        private MelsavelLightAAGunner0931257 operatorMount;
        private int friendlyTeamId;
        private Transform traverse,elevation,seat;
        private Material olive,gunmetal,dark,wood;
        /// <summary>
        /// Every field here is an absolute Time.time stamp in seconds, compared against the current
        /// time in LateUpdate.
        /// </summary>
        private float nextShot,nextTargetScan,nextRecruitScan,reloadUntil,nextGroundScan,nextBurstEnd,lastPhaseOne;
        private int burstCount;
        /// <summary>
        /// Counts down one per shot. It is refilled only after reloadUntil has passed.
        /// </summary>
        private int rounds=MagazineCapacity;
        private bool battleStarted,groundSnapped;
        /// <summary>
        /// Registry of every live gun, filled in Create and emptied in OnDestroy, so other code can
        /// enumerate gun threats.
        /// </summary>
        internal static readonly List<MelsavelLightAACrewGun0931257> ActiveGuns=new List<MelsavelLightAACrewGun0931257>();

        /// <summary>
        /// True only while the component is enabled, the operator is alive and the battle phase is
        /// active. An unmanned gun therefore never counts.
        /// </summary>
        internal bool IsOperationalForAir203{get{return enabled&&Live(operatorUnit)&&MelsavelBattlePhase.Current==MelsavelBattlePhase.Battle;}}
        internal Unit Operator203{get{return operatorUnit;}}
        internal int TeamId203{get{return friendlyTeamId;}}
        internal Vector3 ThreatPosition203{get{return Muzzle;}}
        internal Vector3 OperatorPosition{get{return seat!=null?seat.position:transform.position;}}
        internal Quaternion OperatorRotation{get{return seat!=null?seat.rotation:transform.rotation;}}
        /// <summary>
        /// Grip points are fixed offsets in the elevation pivot's space, so the operator's hands
        /// follow the barrel as it traverses and elevates. Without an elevation pivot, both grips
        /// fall back to one unit above the operator position.
        /// </summary>
        internal Vector3 LeftGripPosition{get{return elevation!=null?elevation.TransformPoint(new Vector3(-.18f,-.245f,-.46f)):OperatorPosition+Vector3.up;}}
        internal Vector3 RightGripPosition{get{return elevation!=null?elevation.TransformPoint(new Vector3(.18f,-.245f,-.46f)):OperatorPosition+Vector3.up;}}
        /// <summary>
        /// The shot origin sits 1.76 units along the elevation pivot's forward axis, just past the
        /// muzzle ring placed at 1.67.
        /// </summary>
        private Vector3 Muzzle{get{return elevation!=null?elevation.TransformPoint(new Vector3(0f,.055f,1.76f)):transform.position+Vector3.up*1.5f;}}

        /// <summary>
        /// Both arguments must be non-null or nothing is spawned. The mount copies only the
        /// soldier's yaw, so it always stands upright. The marker's HasGun flag stays set until
        /// OnDestroy clears it.
        /// </summary>
        internal static void Create(Unit initial,MelsavelLightAAOrigin0931257 marker)
        {
            if(initial==null||marker==null)return;
            var mount=new GameObject("Melsavel_LightAA_Crew_IndependentMount");
            mount.transform.position=initial.transform.position;
            mount.transform.rotation=Quaternion.Euler(0f,initial.transform.eulerAngles.y,0f);
            var gun=mount.AddComponent<MelsavelLightAACrewGun0931257>();
            gun.initialSoldier=initial;
            gun.origin=marker;
            // The team enum is stored as an int so IsFriendly can compare teams with plain integer
            // equality.
            gun.friendlyTeamId=Convert.ToInt32(initial.Team);
            gun.ConstructModel();
            ActiveGuns.Add(gun);
            marker.HasGun=true;
            Debug.Log("[MelsavelAA203] Small AA registered; aircraft awareness and game-shot spread active.");
        }

        /// <summary>
        /// Falls back to the Diffuse shader when Standard cannot be found.
        /// </summary>
        private static Material MakeMaterial(Color c)
        {
            Shader shader=Shader.Find("Standard");
            if(shader==null)shader=Shader.Find("Diffuse");
            return new Material(shader){color=c};
        }

        /// <summary>
        /// The collider is disabled before Destroy because Destroy only takes effect at the end of
        /// the frame. This keeps the visual parts out of the raycasts in ClearLane,
        /// ClearRouteToMount and SnapToGround.
        /// </summary>
        private static Transform Shape(string label,Transform parent,PrimitiveType primitive,Vector3 localPosition,Vector3 localScale,Vector3 localEuler,Material material)
        {
            GameObject part=GameObject.CreatePrimitive(primitive);
            part.name=label;
            Collider col=part.GetComponent<Collider>();
            if(col!=null){col.enabled=false;UnityEngine.Object.Destroy(col);}
            part.transform.SetParent(parent,false);
            part.transform.localPosition=localPosition;
            part.transform.localRotation=Quaternion.Euler(localEuler);
            part.transform.localScale=localScale;
            part.GetComponent<Renderer>().sharedMaterial=material;
            return part.transform;
        }

        /// <summary>
        /// Tries the imported model first. It is accepted only if it contains both named pivots,
        /// the yaw pivot and the elevation pivot nested under it. Otherwise the model is destroyed
        /// and an equivalent rig is built from primitives. Either path sets the same three
        /// transforms and the same first-shot and ground-snap delays.
        /// </summary>
        private void ConstructModel()
        {
            GameObject model=MelsavelShermanObj.CreateLightAACrewModelInstance();
            if(model!=null)
            {
                model.transform.SetParent(transform,false);
                model.transform.localPosition=Vector3.zero;
                model.transform.localRotation=Quaternion.identity;
                traverse=model.transform.Find("LightAA_360DegreeTraverse");
                elevation=traverse!=null?traverse.Find("LightAA_Elevation"):null;
                if(traverse!=null&&elevation!=null)
                {
                    // The traverse pivot sits 1.43 above the base. An offset of -1.43 therefore
                    // puts the operator's standing point at ground level, 0.88 behind the gun, and
                    // it turns with the yaw pivot.
                    seat=new GameObject("StandingGunnerMount").transform;
                    seat.SetParent(traverse,false);
                    seat.localPosition=new Vector3(0f,-1.43f,-.88f);
                    seat.localRotation=Quaternion.identity;
                    nextShot=Time.time+.45f;
                    nextGroundScan=Time.time+.15f;
                    Debug.Log("[MelsavelLightAA] Imported visible 3D tripod, yaw mount and elevating MG.");
                    return;
                }
                UnityEngine.Object.Destroy(model);
                Debug.LogError("[MelsavelLightAA] Imported model had missing pivots; falling back to primitives.");
            }
            // These materials are created only on the primitive path, which is why OnDestroy
            // null-checks each one before destroying it.
            olive=MakeMaterial(new Color(.3f,.34f,.22f));
            gunmetal=MakeMaterial(new Color(.23f,.25f,.27f));
            dark=MakeMaterial(new Color(.1f,.11f,.12f));
            wood=MakeMaterial(new Color(.36f,.24f,.13f));
            Shape("TripodCenter",transform,PrimitiveType.Cylinder,new Vector3(0f,.22f,0f),new Vector3(.16f,.19f,.16f),Vector3.zero,gunmetal);
            for(int leg=0;leg<3;leg++)
            {
                // The feet sit at 30, 150 and 270 degrees, 120 degrees apart, each 0.46 from the
                // center and rotated to point outward.
                float angle=(leg*120f+30f)*Mathf.Deg2Rad;
                Shape("TripodFoot"+leg.ToString(),transform,PrimitiveType.Cube,new Vector3(Mathf.Sin(angle)*.46f,.11f,Mathf.Cos(angle)*.46f),new Vector3(.1f,.12f,1f),new Vector3(0f,leg*120f+30f,30f),gunmetal);
            }
            Shape("TripodStem",transform,PrimitiveType.Cylinder,new Vector3(0f,.81f,0f),new Vector3(.105f,.6f,.105f),Vector3.zero,olive);
            traverse=new GameObject("LightAA_360DegreeTraverse").transform;
            traverse.SetParent(transform,false);
            traverse.localPosition=new Vector3(0f,1.43f,0f);
            Shape("PivotCollar",traverse,PrimitiveType.Cylinder,Vector3.zero,new Vector3(.24f,.1f,.24f),Vector3.zero,gunmetal);
            elevation=new GameObject("LightAA_Elevation").transform;
            elevation.SetParent(traverse,false);
            elevation.localPosition=new Vector3(0f,.08f,.12f);
            Shape("Receiver",elevation,PrimitiveType.Cube,new Vector3(0f,.05f,.13f),new Vector3(.26f,.27f,.78f),Vector3.zero,gunmetal);
            Shape("Cover",elevation,PrimitiveType.Cube,new Vector3(0f,.22f,.02f),new Vector3(.29f,.09f,.55f),Vector3.zero,olive);
            Shape("Barrel",elevation,PrimitiveType.Cylinder,new Vector3(0f,.055f,1f),new Vector3(.055f,.67f,.055f),new Vector3(90f,0f,0f),dark);
            Shape("MuzzleRing",elevation,PrimitiveType.Cylinder,new Vector3(0f,.055f,1.67f),new Vector3(.091f,.115f,.091f),new Vector3(90f,0f,0f),gunmetal);
            Shape("AmmoFeedBox",elevation,PrimitiveType.Cube,new Vector3(-.33f,-.12f,.05f),new Vector3(.4f,.36f,.46f),Vector3.zero,olive);
            Shape("GripLeft",elevation,PrimitiveType.Cube,new Vector3(-.17f,-.21f,-.45f),new Vector3(.09f,.23f,.15f),new Vector3(18f,0f,0f),wood);
            Shape("GripRight",elevation,PrimitiveType.Cube,new Vector3(.17f,-.21f,-.45f),new Vector3(.09f,.23f,.15f),new Vector3(18f,0f,0f),wood);
            Shape("GunSights",elevation,PrimitiveType.Cube,new Vector3(0f,.31f,1.32f),new Vector3(.045f,.23f,.045f),Vector3.zero,gunmetal);
            seat=new GameObject("StandingGunnerMount").transform;
            seat.SetParent(traverse,false);
            seat.localPosition=new Vector3(0f,-1.43f,-.88f);
            seat.localRotation=Quaternion.identity;
            nextShot=Time.time+.45f;
            nextGroundScan=Time.time+.15f;
        }

        private static bool Live(Unit unit)
        {
            return unit!=null&&unit.data!=null&&!unit.data.Dead;
        }

        /// <summary>
        /// Matches on team number only. A null unit counts as not friendly.
        /// </summary>
        private bool IsFriendly(Unit unit)
        {
            return unit!=null&&Convert.ToInt32(unit.Team)==friendlyTeamId;
        }

        /// <summary>
        /// Excludes aircraft, tanks and any blueprint whose name contains one of the listed words,
        /// case-insensitively. A missing blueprint or entity also disqualifies the unit.
        /// </summary>
        private static bool IsInfantry(Unit unit)
        {
            if(!Live(unit)||MelsavelGroundTargeting.IsAircraft(unit)||MelsavelStuGTargeting.IsTank(unit))return false;
            if(unit.unitBlueprint==null||unit.unitBlueprint.Entity==null)return false;
            string name=unit.unitBlueprint.Entity.Name??"";
            return name.IndexOf("Melsavel",StringComparison.OrdinalIgnoreCase)<0
                &&name.IndexOf("Artillery",StringComparison.OrdinalIgnoreCase)<0
                &&name.IndexOf("Cannon",StringComparison.OrdinalIgnoreCase)<0
                &&name.IndexOf("Catapult",StringComparison.OrdinalIgnoreCase)<0
                &&name.IndexOf("Ballista",StringComparison.OrdinalIgnoreCase)<0;
        }

        private bool Eligible(Unit u)
        {
            // The initial soldier bypasses the infantry filter but must still be alive, friendly and
            // not mounted elsewhere.
            if(!Live(u)||!IsFriendly(u)||(u!=initialSoldier&&!IsInfantry(u)))return false;
            // A unit already mounted on another light AA gun or on a mortar crew cannot be
            // recruited.
            var gunner=u.GetComponent<MelsavelLightAAGunner0931257>();
            var crew=u.GetComponent<MelsavelMortarCrewMember0931260>();
            return (gunner==null||!gunner.Mounted)&&(crew==null||!crew.Mounted);
        }

        /// <summary>
        /// Casts from chest height on the candidate to chest height at the operator position. The
        /// candidate, the initial soldier and dead units do not block. Hits within 0.15 of the far
        /// end are ignored, so an object at the mount point itself does not count.
        /// </summary>
        private bool ClearRouteToMount(Unit candidate)
        {
            Vector3 from=candidate.transform.position+Vector3.up;
            Vector3 delta=OperatorPosition+Vector3.up-from;
            float dist=delta.magnitude;
            if(dist<.01f)return true;
            foreach(RaycastHit hit in Physics.RaycastAll(from,delta/dist,dist,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))
            {
                if(hit.collider==null)continue;
                Unit blocker=hit.collider.GetComponentInParent<Unit>();
                if(blocker==candidate||blocker==initialSoldier)continue;
                if(blocker!=null&&!Live(blocker))continue;
                if(hit.distance<dist-.15f)return false;
            }
            return true;
        }

        /// <summary>
        /// Runs at most every half second and only while the gun has no operator. It picks the
        /// nearest eligible unit strictly within 5.3 units.
        /// </summary>
        private void TryAcquireOperator()
        {
            if(operatorUnit!=null||Time.time<nextRecruitScan)return;
            nextRecruitScan=Time.time+.5f;
            Unit best=null;
            float bestSqr=RecruitRange*RecruitRange;
            foreach(Unit candidate in MelsavelUnitRoster.All())
            {
                if(!Eligible(candidate))continue;
                Vector3 offset=candidate.transform.position-transform.position;
                // Candidates more than 2.7 units above or below the mount are skipped.
                if(Mathf.Abs(offset.y)>2.7f)continue;
                float sqr=offset.sqrMagnitude;
                if(sqr>=bestSqr)continue;
                // The squared distance must be strictly smaller than the best so far, so on a tie
                // the earlier roster entry is kept. The initial soldier skips the line-of-route
                // check.
                if(candidate==initialSoldier||ClearRouteToMount(candidate)){best=candidate;bestSqr=sqr;}
            }
            if(best==null)return;
            var mount=best.GetComponent<MelsavelLightAAGunner0931257>();
            if(mount==null)mount=best.gameObject.AddComponent<MelsavelLightAAGunner0931257>();
            // If Attach refuses, the gun stays unmanned and the next scan happens half a second
            // later.
            if(mount.Attach(best,this))
            {
                operatorUnit=best;
                operatorMount=mount;
                nextShot=Time.time+.65f;
                Debug.Log("[MelsavelLightAA] "+best.name+" now operating light AA; enemy team="+friendlyTeamId.ToString());
            }
        }

        /// <summary>
        /// Reports to the mount component whether the operator died, then removes that component.
        /// It also clears the target and waits 1.1 seconds before recruiting again.
        /// </summary>
        private void LoseOperator()
        {
            bool died=!Live(operatorUnit);
            if(operatorMount!=null)
            {
                operatorMount.Release(died);
                UnityEngine.Object.Destroy(operatorMount);
            }
            operatorUnit=null;
            operatorMount=null;
            target=null;
            nextRecruitScan=Time.time+1.1f;
        }

        /// <summary>
        /// Runs once, 0.15 seconds after construction. The flag is set before the cast, so a miss
        /// is never retried.
        /// </summary>
        private void SnapToGround()
        {
            if(groundSnapped||Time.time<nextGroundScan)return;
            groundSnapped=true;
            // The ray starts 3 above the mount and travels 9 down, so it can find ground up to 6
            // below the base.
            RaycastHit[] hits=Physics.RaycastAll(transform.position+Vector3.up*3f,Vector3.down,9f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
            float nearest=float.PositiveInfinity;
            foreach(RaycastHit hit in hits)
            {
                // Only surfaces with normal.y of at least 0.65 are accepted, which means slopes up
                // to roughly 49 degrees. Units are skipped, and among valid hits the nearest one
                // wins.
                if(hit.collider==null||hit.normal.y<.65f||hit.distance>=nearest||hit.collider.GetComponentInParent<Unit>()!=null)continue;
                Rigidbody body=hit.collider.attachedRigidbody;
                // Moving physics bodies are not used as ground.
                if(body!=null&&!body.isKinematic)continue;
                nearest=hit.distance;
                transform.position=new Vector3(transform.position.x,hit.point.y+.05f,transform.position.z);
            }
        }

        /// <summary>
        /// A flying fighter is aimed at its aircraft position. Other units are aimed just above
        /// their main rig, or 1.15 above their root if there is no rig.
        /// </summary>
        private Vector3 TargetPoint(Unit candidate)
        {
            var fighter=candidate.GetComponent<MelsavelFighterAI>();
            if(fighter!=null&&fighter.IsFlying)return fighter.AircraftPosition;
            if(candidate.data==null||candidate.data.mainRig==null)return candidate.transform.position+Vector3.up*1.15f;
            return candidate.data.mainRig.position+Vector3.up*.22f;
        }

        /// <summary>
        /// Two passes refine the lead. Each pass uses the flight time to the previous estimate. For
        /// example, with the estimate at 87.5 units, the flight time is 87.5 / 175 = 0.5 s, so the
        /// aim moves half a second along the aircraft's velocity.
        /// </summary>
        private Vector3 PredictedAim(Unit candidate)
        {
            Vector3 aim=TargetPoint(candidate);
            var fighter=candidate.GetComponent<MelsavelFighterAI>();
            if(fighter==null||!fighter.IsFlying)return aim;
            for(int pass=0;pass<2;pass++)
                aim=fighter.AircraftPosition+fighter.AircraftVelocity*(Vector3.Distance(Muzzle,aim)/BulletVelocity);
            return aim;
        }

        /// <summary>
        /// Uses the same -28 to 79 degree pitch band as the clamp in LateUpdate. The horizontal
        /// distance is floored at 0.001 so a target straight overhead still gives a finite angle.
        /// </summary>
        private bool WithinArc(Vector3 aim)
        {
            Vector3 pivot=elevation!=null?elevation.position:transform.position+Vector3.up*1.5f;
            Vector3 delta=aim-pivot;
            float flat=new Vector2(delta.x,delta.z).magnitude;
            float pitch=Mathf.Atan2(delta.y,Mathf.Max(.001f,flat))*Mathf.Rad2Deg;
            return pitch>=-28f&&pitch<=79f;
        }

        /// <summary>
        /// Hits are sorted nearest first, so reaching the victim before any blocker counts as
        /// clear. The operator and aircraft are ignored. A blocker within 0.2 of the aim point does
        /// not block, and a range under 0.1 is never clear.
        /// </summary>
        private bool ClearLane(Unit victim,Vector3 aim)
        {
            Vector3 from=Muzzle;
            Vector3 delta=aim-from;
            float dist=delta.magnitude;
            if(dist<=.1f)return false;
            RaycastHit[] hits=Physics.RaycastAll(from,delta/dist,dist,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
            Array.Sort(hits,(x,y)=>x.distance.CompareTo(y.distance));
            foreach(RaycastHit hit in hits)
            {
                if(hit.collider==null)continue;
                Unit hitUnit=hit.collider.GetComponentInParent<Unit>();
                if(hitUnit==operatorUnit)continue;
                if(hitUnit!=null&&MelsavelGroundTargeting.IsAircraft(hitUnit))continue;
                if(hitUnit==victim)return true;
                if(hit.distance<dist-.2f)return false;
            }
            return true;
        }

        /// <summary>
        /// Scores every live enemy that is in range, excluding tanks and grounded fighters, and
        /// keeps the lowest score. Aircraft score distance × 0.7. Ground units under 13 units score
        /// distance × 0.6, and farther ones score distance + 23. A blocked lane adds 170, so a
        /// blocked target is chosen only when no clear one scores lower. For example, an aircraft
        /// at 60 scores 42, which beats infantry at 20 scoring 43.
        /// </summary>
        private void FindEnemy()
        {
            target=null;
            float bestScore=float.PositiveInfinity;
            foreach(Unit candidate in MelsavelUnitRoster.All())
            {
                if(!Live(candidate)||IsFriendly(candidate)||MelsavelStuGTargeting.IsTank(candidate))continue;
                bool air=MelsavelGroundTargeting.IsAircraft(candidate);
                var fighter=candidate.GetComponent<MelsavelFighterAI>();
                if(fighter!=null&&!fighter.IsFlying)continue;
                Vector3 point=TargetPoint(candidate);
                float dist=Vector3.Distance(Muzzle,point);
                if(dist>(air?AirRange:InfantryRange))continue;
                bool clear=ClearLane(candidate,point);
                float score=air?dist*.7f:dist<13f?dist*.6f:dist+23f;
                if(!clear)score+=170f;
                if(score>=bestScore)continue;
                bestScore=score;
                target=candidate;
            }
        }

        /// <summary>
        /// Order matters here. The gun snaps to the ground, checks the phase, makes the first
        /// battle-frame attachment and maintains its operator. It then retargets, validates the
        /// target, aims and finally applies the firing gates.
        /// </summary>
        private void LateUpdate()
        {
            SnapToGround();
            if(MelsavelBattlePhase.Current!=MelsavelBattlePhase.Battle)
            {
                // lastPhaseOne is refreshed on every battle frame. The gun is torn down only after
                // the phase has been non-battle for more than 0.18 seconds following a battle.
                // Before the first battle frame, it simply waits.
                if(battleStarted&&Time.time-lastPhaseOne>.18f)
                {
                    if(operatorUnit!=null)LoseOperator();
                    UnityEngine.Object.Destroy(gameObject);
                }
                return;
            }
            lastPhaseOne=Time.time;
            // On the first battle frame, the soldier the gun was spawned for is attached directly.
            // No range or route check is applied.
            if(!battleStarted)
            {
                battleStarted=true;
                if(Live(initialSoldier)&&operatorUnit==null)
                {
                    var mount=initialSoldier.GetComponent<MelsavelLightAAGunner0931257>();
                    if(mount==null)mount=initialSoldier.gameObject.AddComponent<MelsavelLightAAGunner0931257>();
                    if(mount.Attach(initialSoldier,this)){operatorUnit=initialSoldier;operatorMount=mount;}
                }
                nextShot=Time.time+.7f;
            }
            if(operatorUnit!=null&&!Live(operatorUnit))LoseOperator();
            if(operatorUnit==null)TryAcquireOperator();
            if(!Live(operatorUnit))return;
            if(operatorMount!=null)operatorMount.FaceGun();
            if(Time.time>=nextTargetScan)
            {
                nextTargetScan=Time.time+.25f;
                FindEnemy();
            }
            if(!Live(target)||target==operatorUnit){target=null;return;}
            var fighter=target.GetComponent<MelsavelFighterAI>();
            if(fighter!=null&&!fighter.IsFlying){target=null;return;}
            Vector3 aim=PredictedAim(target);
            float range=MelsavelGroundTargeting.IsAircraft(target)?AirRange:InfantryRange;
            // The range is rechecked against the unled target point, not the predicted aim.
            if(Vector3.Distance(Muzzle,TargetPoint(target))>range){target=null;return;}

            // Yaw is measured in the mount's own space because the traverse pivot rotates locally
            // under it.
            Vector3 local=transform.InverseTransformDirection(aim-traverse.position);
            float yaw=Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg;
            traverse.localRotation=Quaternion.RotateTowards(traverse.localRotation,Quaternion.Euler(0f,yaw,0f),175f*Time.deltaTime);
            // The aim is converted into traverse space and offset by the elevation pivot's
            // position, giving the pitch as seen from that pivot. The pitch is negated because
            // positive rotation about local X tips the barrel down.
            Vector3 toAim=traverse.InverseTransformPoint(aim)-elevation.localPosition;
            float flat=new Vector2(toAim.x,toAim.z).magnitude;
            float pitch=Mathf.Atan2(toAim.y,Mathf.Max(.001f,flat))*Mathf.Rad2Deg;
            elevation.localRotation=Quaternion.RotateTowards(elevation.localRotation,Quaternion.Euler(-Mathf.Clamp(pitch,-28f,79f),0f,0f),145f*Time.deltaTime);
            if(operatorMount!=null)operatorMount.FaceGun();

            // The gun still tracks targets outside the pitch band but does not fire at them.
            if(!WithinArc(aim))return;
            if(Time.time<nextShot||Time.time<reloadUntil||Time.time<nextBurstEnd)return;
            // This branch is reached only once reloadUntil has passed with an empty magazine. It
            // refills and adds a 0.1 second delay before the next shot.
            if(rounds<=0)
            {
                rounds=MagazineCapacity;
                nextShot=Time.time+.1f;
                return;
            }
            // The barrel must be within 5.5 degrees of the aim. This means the 175 and 145
            // degree-per-second slew rates limit how soon the gun can fire after a switch.
            if(Vector3.Angle(elevation.forward,aim-Muzzle)>5.5f)return;
            // Both the body point and the led point must be unobstructed, or the target is dropped
            // until the next scan.
            if(!ClearLane(target,TargetPoint(target))||!ClearLane(target,aim)){target=null;return;}
            nextShot=Time.time+FireDelay;
            rounds--;
            // A full magazine lasts 48 × 0.16 = 7.68 s plus burst pauses, followed by a 4.5 s
            // reload.
            if(rounds==0)reloadUntil=Time.time+ReloadTime;
            // Every 12 shots forces a 0.36 second pause. The counter resets here, so a magazine
            // holds exactly four bursts.
            if(++burstCount>=12)
            {
                burstCount=0;
                nextBurstEnd=Time.time+.36f;
            }
            Vector3 dir=(aim-Muzzle).normalized;
            // A fighter reaching this point is known to be flying. Spread grows with range and
            // shot count. At the full 105 range on the eleventh shot of a burst, the value is 1.65
            // + 1.4 + 0.88 = 3.93.
            if(fighter!=null)
            {
                float rangeFactor=Mathf.Clamp01(Vector3.Distance(Muzzle,aim)/AirRange);
                float spread=1.65f+rangeFactor*1.4f+burstCount*.08f;
                dir=MelsavelAAAim203.Spread(dir,spread);
                fighter.WarnOfAAFire();
            }
            else
            {
                // Ground targets get a small random yaw and pitch jitter of up to 0.65 degrees
                // each way instead.
                dir=Quaternion.Euler(UnityEngine.Random.Range(-.65f,.65f),UnityEngine.Random.Range(-.65f,.65f),0f)*dir;
            }
            MelsavelLightAABullet0931257.Fire(operatorUnit,target,Muzzle,dir);
        }

        /// <summary>
        /// Undoes what Create set up. It unregisters the gun, releases any operator, clears the
        /// marker flag and destroys materials that only the primitive model created.
        /// </summary>
        private void OnDestroy()
        {
            ActiveGuns.Remove(this);
            if(operatorUnit!=null)LoseOperator();
            if(origin!=null)origin.HasGun=false;
            if(olive!=null)UnityEngine.Object.Destroy(olive);
            if(gunmetal!=null)UnityEngine.Object.Destroy(gunmetal);
            if(dark!=null)UnityEngine.Object.Destroy(dark);
            if(wood!=null)UnityEngine.Object.Destroy(wood);
        }
    }
}
