/*
 * Builds the casemate tank visuals (an imported SU-85 model with a primitive fallback, and a StuG
 * III made from primitives) and runs their fixed-gun aiming and firing. Each builder sets the hull
 * size fields, the gun mount in turret and the muzzle point in stugMuzzle, and holds the first
 * shot back two seconds through nextStugShot. AimStuG then slews the mount within ±10° of yaw and
 * -18..10° of pitch. It checks the shared gates in GetStuGFireStatus and fires through
 * LaunchCasemate424, which resets the timer. Because the mount's yaw is so limited,
 * StuGDriveBearing250 turns the hull itself toward the target, and CreateRingMesh lofts
 * eight-sided HullSection rings into the capped hull shells.
 */
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Sirenix.Serialization;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
namespace VallaTec
{
    public partial class WW2TankVisual : MonoBehaviour
    {
        /// <summary>
        /// Tries the imported SU-85 model first and falls back to primitives. Both paths leave
        /// turret named "SU85_LimitedGunMount" with a "StuG_Muzzle" child, so the aiming and firing
        /// code works the same on either one.
        /// </summary>
        void CreateSU85Visual333()
        {
            // A null result means the model could not be created, and control drops through to the
            // primitive fallback below.
            var imported = MelsavelShermanObj.CreateSU85Original334();
            if (imported != null)
            {
                // With worldPositionStays set to false, the imported model keeps its authored
                // local pose relative to model.
                imported.transform.SetParent(model.transform, false);
                // The mount and muzzle are found by child name, so the imported hierarchy has to
                // use exactly these names for aiming to find them.
                turret = imported.transform.Find("SU85_LimitedGunMount");
                stugMuzzle = turret.Find("StuG_Muzzle");
                // Authored scale-up only; the native unit keeps its collider.
                imported.transform.localScale = Vector3.one * 1.20f;
                // These size values are set directly for the 1.20x scaled model and are not
                // measured from the mesh.
                hullLength = 5.82f;
                hullWidth = 2.865397f;
                trackBottom = -0.04f;
                // Gives this instance its own copies of the imported materials, so changing one
                // tank's paint does not change other tanks that share the originals.
                PrepareIndependentMaterials(imported);
                // AimStuG will not fire while Time.time is below nextStugShot, so a fresh tank
                // waits at least two seconds.
                nextStugShot = Time.time + 2f;
                Debug.Log("[MelsavelSU85-v339] Original SU-85 visual uniformly scaled 1.20x; " +
                    "hull W=2.865 L=5.82; native collider unchanged.");
                // Returning here skips the whole primitive fallback.
                return;
            }
            Debug.LogWarning("[MelsavelSU85-v334] Using v333 fallback visual; reinstall v334 model files.");
            // Fallback built from primitives.
            hullLength = 4.85f;
            hullWidth = 2.72f;
            trackBottom = 0.04f;
            Transform p = model.transform;

            // ---------- v323 self-contained SU-85: no mesh is copied from
            // KV1/StuG/Sherman.  Its broad slab sides, full-width flat front,
            // short rear and low armored casemate are its own geometry. ----------
            CreateRingMesh("SU85_LowerHull", p, new HullRing[]{
                new HullRing(0.40f,1.94f,4.35f,-0.05f,0.14f),
                new HullRing(0.94f,2.20f,4.72f,0f,0.14f),
                new HullRing(1.21f,2.34f,4.04f,-0.12f,0.12f)}, basePaint);
            // The casemate rings narrow from 2.34 to 1.90 wide as they go up, which gives the
            // sloped fixed superstructure.
            CreateRingMesh("SU85_SlopedFixedCasemate", p, new HullRing[]{
                new HullRing(1.08f,2.34f,2.98f,0.49f,0.09f),
                new HullRing(1.82f,1.92f,1.94f,0.27f,0.07f),
                new HullRing(1.88f,1.90f,1.90f,0.26f,0.06f)}, basePaint);

            // side takes only -1 and then 1, so every part in this loop is mirrored left and
            // right.
            for (int side=-1;side<=1;side+=2)
            {
                float x=side*1.16f;
                var track=new GameObject(side<0?"SU85_LeftTrack":"SU85_RightTrack");
                track.transform.SetParent(p,false);
                track.transform.localPosition=new Vector3(x,0f,0f);
                // One track loop is parented to each side's track object, which sits at x = ±1.16.
                MakeTrackLoop(track.transform, 0.49f, 1.88f, 0.45f, 0.075f);

                // SU-85 running gear: five dished road-wheel visual centres
                // plus a trailing idler/sprocket drum at each end.
                for (int i=0;i<5;i++)
                {
                    // With i from 0 to 4, z is -1.44, -0.72, 0, 0.72 and 1.44, so the wheels are
                    // centred along the hull.
                    float z=(i-2)*0.72f;
                    Cylinder("SU85_RoadWheel", p, new Vector3(x,0.46f,z), 0.345f, 0.32f, trackRubber);
                    // The disc and hub are pushed outward by side (0.17 and 0.20) so they sit on
                    // the outer face of each road wheel.
                    Cylinder("SU85_WheelDisc", p, new Vector3(x+side*0.17f,0.46f,z), 0.285f, 0.042f, basePaint);
                    Cylinder("SU85_WheelHub", p, new Vector3(x+side*0.20f,0.46f,z), 0.12f, 0.045f, darkPaint);
                    for(int s=0;s<6;s++)
                    {
                        // a steps by 60°, so six recesses ring the hub at radius 0.20 in the y–z
                        // plane of the wheel face.
                        float a=s*Mathf.PI/3f;
                        Cylinder("SU85_WheelRecess", p,
                            new Vector3(x+side*0.20f,0.46f+Mathf.Sin(a)*0.20f,z+Mathf.Cos(a)*0.20f),
                            0.038f, 0.022f, darkPaint);
                    }
                }
                // There is one end drum at each of z = -1.88 and z = 1.88.
                for(int end=-1;end<=1;end+=2)
                    Cylinder("SU85_EndWheel", p, new Vector3(x,0.52f,end*1.88f), 0.29f, 0.32f, wheelMetal);
                // grouser links along the top run of the track.
                for(int seg=0;seg<23;seg++)
                    SolidBox("SU85_TrackLink", p, new Vector3(x,0.94f,-1.86f+seg*0.169f),
                        new Vector3(0.36f,0.028f,0.045f), wheelMetal);
                // The fender spans 4.54 in length, a little longer than the track's end wheels.
                SolidBox("SU85_Fender", p, new Vector3(x,1.03f,0f), new Vector3(0.48f,0.075f,4.54f), basePaint);
                // two external side cylinders, each with a rim at both ends
                for(int hatch=0;hatch<2;hatch++)
                {
                    // The two cylinders on each side sit at z = -1.05 and z = -1.80.
                    float z=-1.05f-hatch*.75f;
                    // These cylinders are placed at side*1.26 rather than offset from x, so they
                    // sit just outside the track centre line.
                    Cylinder("SU85_ExternalCylinder",p,new Vector3(side*1.26f,1.36f,z),0.17f,0.64f,basePaint,true);
                    for(int seal=-1;seal<=1;seal+=2)
                        Cylinder("SU85_CylinderRim",p,new Vector3(side*1.26f,1.36f,z+seal*0.27f),0.182f,0.055f,darkPaint,true);
                }
                Cylinder("SU85_Headlamp",p,new Vector3(side*0.91f,1.24f,1.92f),0.085f,0.11f,metal,true);
                SolidBox("SU85_RearExhaust", p, new Vector3(side*0.63f,0.98f,-2.28f), new Vector3(0.2f,0.18f,0.15f),exhaust);
            }

            // SU-85 casemate deck: fixed low superstructure, no competing
            // turret ring; rear engine intake; separate front roof hatches.
            SolidBox("SU85_EngineDeck", p, new Vector3(0,1.22f,-1.36f), new Vector3(1.89f,0.08f,1.35f), basePaint);
            // Eight louvers step 0.13 from z = -1.87 to -0.96, inside the engine deck, which spans
            // about -2.04 to -0.69.
            for(int i=0;i<8;i++)
                SolidBox("SU85_DeckLouver", p, new Vector3(0,1.28f,-1.87f+i*0.13f), new Vector3(1.48f,0.032f,0.055f), black);
            SolidBox("SU85_LeftRoofHatch", p, new Vector3(-0.47f,1.91f,0.46f), new Vector3(0.57f,0.06f,0.58f), lightPaint);
            SolidBox("SU85_RightRoofHatch", p, new Vector3(0.45f,1.91f,0.16f), new Vector3(0.55f,0.06f,0.64f), lightPaint);
            // The -49° tilt about x lays the driver hatch along the sloped front plate.
            SolidBox("SU85_DriverHatch", p, new Vector3(-0.6f,1.48f,1.69f), new Vector3(0.57f,0.07f,0.68f), lightPaint, Quaternion.Euler(-49f,0,0));
            SolidBox("SU85_ObservationBlock", p, new Vector3(-0.48f,1.98f,0.62f), new Vector3(0.25f,0.12f,0.2f), darkPaint);

            // Fixed gun mount: rounded mantlet, protected sleeve and a
            // straight 85 mm tube.
            turret = new GameObject("SU85_LimitedGunMount").transform;
            // Passing false to SetParent makes localPosition relative to the hull, which puts the
            // mount pivot at the front of the casemate.
            turret.SetParent(p,false);
            turret.localPosition=new Vector3(0,1.48f,1.63f);
            Primitive("SU85_RoundedMantlet", PrimitiveType.Sphere, turret,
                new Vector3(0,0,0.05f),Quaternion.identity,new Vector3(0.70f,0.64f,0.48f),darkPaint);
            Cylinder("SU85_GunSleeve", turret, new Vector3(0,0,0.36f), 0.165f, 0.53f, basePaint, true);
            // A barrel centred at 1.61 with length 2.30 runs from about 0.46 to 2.76, so the
            // muzzle ring at 2.765 caps its end.
            Cylinder("SU85_VisualBarrel", turret, new Vector3(0,0,1.61f), 0.079f, 2.30f, basePaint, true);
            Cylinder("PlainMuzzle", turret, new Vector3(0,0,2.765f), 0.094f, 0.10f, metal, true);
            Cylinder("MuzzleDarkHole",turret,new Vector3(0,0,2.82f),0.061f,0.012f,black,true);
            stugMuzzle = new GameObject("StuG_Muzzle").transform;
            stugMuzzle.SetParent(turret,false);
            // The muzzle point at 2.85 sits just past the dark hole at 2.82, so shells and range
            // checks start beyond the barrel tip.
            stugMuzzle.localPosition=new Vector3(0,0,2.85f);
            nextStugShot=Time.time+2f;
            Debug.Log("[MelsavelSU85-v333] Original green casemate visual ready; " +
                "shared StuG controller.");
        }
        /// <summary>
        /// Builds the StuG III entirely from primitives and sets the same turret, stugMuzzle and
        /// nextStugShot fields that the shared aiming code reads.
        /// </summary>
        void CreateStuG()
        {
            hullLength = 4.45f; hullWidth = 2.55f; trackBottom = 0.04f;
            CreateRingMesh("StuG_LowerHull", model.transform, new HullRing[] {
                new HullRing(0.45f,1.95f,4.25f,0f,0.12f), new HullRing(0.95f,2.15f,4.35f,0f,0.12f),
                new HullRing(1.16f,2.08f,3.85f,-0.1f,0.16f)}, basePaint);
            CreateRingMesh("FixedCasemate", model.transform, new HullRing[] {
                new HullRing(1.05f,2.10f,2.45f,0.4f,0.1f), new HullRing(1.83f,1.70f,1.95f,0.22f,0.1f)}, basePaint);
            for (int side=-1;side<=1;side+=2) {
                float x=side*1.13f;
                SolidBox("TrackBottom", model.transform, new Vector3(x,0.15f,0), new Vector3(0.48f,0.22f,3.95f), trackRubber);
                SolidBox("TrackTop", model.transform, new Vector3(x,0.89f,0), new Vector3(0.48f,0.15f,3.95f), trackRubber);
                // Six road wheels per side, spaced 0.58 apart, run from z = -1.45 to 1.45.
                for(int i=0;i<6;i++) { float z=-1.45f+i*0.58f; Cylinder("RoadWheel",model.transform,new Vector3(x,0.46f,z),0.57f,0.44f,trackRubber); Cylinder("WheelHub",model.transform,new Vector3(x+side*0.24f,0.46f,z),0.35f,0.05f,basePaint); }
                for(int end=-1;end<=1;end+=2) Cylinder("TrackEnd",model.transform,new Vector3(x,0.51f,end*1.91f),0.75f,0.46f,wheelMetal);
                // 24 tread plates spaced 0.167 apart cover z = -1.92 to about 1.92 along the
                // bottom run.
                for(int seg=0;seg<24;seg++) SolidBox("TrackTread",model.transform,new Vector3(x,0.04f,-1.92f+seg*0.167f),new Vector3(0.5f,0.065f,0.06f),wheelMetal);
                SolidBox("Fender",model.transform,new Vector3(x,1.04f,0),new Vector3(0.65f,0.09f,4.42f),basePaint);
                // Skirt plates alternate basePaint and lightPaint by index, starting and ending
                // with basePaint.
                for(int i=0;i<5;i++) SolidBox("SideSkirt",model.transform,new Vector3(side*1.49f,0.92f,-1.68f+i*0.8f),new Vector3(0.055f,0.82f,0.77f),i%2==0?basePaint:lightPaint);
                SolidBox("RearExhaust",model.transform,new Vector3(side*0.65f,0.85f,-2.18f),new Vector3(0.45f,0.28f,0.23f),exhaust);
            }
            // Seven grille slats spaced 0.2 apart are centred on x = 0, covering -0.6 to 0.6.
            for(int i=0;i<7;i++) SolidBox("EngineGrille",model.transform,new Vector3((i-3)*0.2f,1.2f,-1.38f),new Vector3(0.09f,0.035f,0.73f),black);
            Primitive("CommanderCupola",PrimitiveType.Cylinder,model.transform,new Vector3(-0.53f,1.94f,-0.12f),Quaternion.identity,new Vector3(0.6f,0.12f,0.6f),darkPaint);
            // Six vision blocks ring the cupola at radius 0.28, one every 60°.
            for(int i=0;i<6;i++) { float a=i*Mathf.PI/3f; SolidBox("VisionBlock",model.transform,new Vector3(-0.53f+Mathf.Sin(a)*0.28f,1.97f,-0.12f+Mathf.Cos(a)*0.28f),new Vector3(0.12f,0.08f,0.08f),black); }
            SolidBox("LoaderHatch",model.transform,new Vector3(0.43f,1.86f,0.15f),new Vector3(0.53f,0.055f,0.6f),lightPaint);
            turret=new GameObject("LimitedGunMount").transform; turret.SetParent(model.transform,false); turret.localPosition=new Vector3(0,1.45f,1.34f);
            SolidBox("GunMantlet",turret,new Vector3(0,0,0.13f),new Vector3(0.75f,0.55f,0.55f),darkPaint);
            Cylinder("GunSleeve",turret,new Vector3(0,0,0.57f),0.29f,0.65f,basePaint,true);
            Cylinder("Long75mmGun",turret,new Vector3(0,0,1.65f),0.16f,1.9f,basePaint,true);
            Cylinder("MuzzleBrake",turret,new Vector3(0,0,2.7f),0.28f,0.33f,metal,true);
            SolidBox("BrakePort",turret,new Vector3(0,0,2.73f),new Vector3(0.3f,0.09f,0.1f),black);
            // The muzzle point at 2.91 lies past the muzzle brake, which spans about 2.54 to 2.87.
            stugMuzzle=new GameObject("StuG_Muzzle").transform; stugMuzzle.SetParent(turret,false); stugMuzzle.localPosition=new Vector3(0,0,2.91f); nextStugShot=Time.time+2f;
        }
        /// <summary>
        /// Rotates the drive direction about world up by the target's bearing in hull space. For
        /// example, a target at local (1, 0, 1) from the gun pivot gives 45°, so the drive
        /// direction turns 45° right; once the target is dead ahead the bearing is 0 and
        /// driveForward comes back unchanged.
        /// </summary>
        internal Vector3 StuGDriveBearing250(Vector3 driveForward, Unit target)
        {
            // If the model, mount or target is missing, the caller's direction is used as it is.
            if (model == null || turret == null || target == null)return driveForward;
            // Aim from the gun pivot so the hull turns onto the
            // cannon line.
            Vector3 localTarget=model.transform.InverseTransformDirection(
                MelsavelStuGTargeting.StuGFireAimPoint(target)-turret.position);
            return Quaternion.AngleAxis(
                Mathf.Atan2(localTarget.x,localTarget.z)*Mathf.Rad2Deg,Vector3.up
            )*driveForward;
        }
        /// <summary>
        /// Only a StuGIII kind can be in range here. reserve shrinks the allowed distance: with a
        /// range of 100 and a reserve of 10, the aim point must be within 90 of the muzzle.
        /// </summary>
        public bool IsStuGInMuzzleRange208(Unit target,float reserve)
        {
            if(Kind!=WW2TankKind.StuGIII || stugMuzzle==null || target==null ||
                target.data==null || target.data.Dead)return false;
            Vector3 aim=MelsavelStuGTargeting.StuGFireAimPoint(target);
            return Vector3.Distance(stugMuzzle.position,aim)<=
                MelsavelTankRanges.ForVehicle(Kind,sourceUnit as Unit)-reserve;
        }
        // Diagnostic view of the same gates AimStuG fires through, sharing the
        // target filter.
        internal string GetStuGFireStatus(Unit target)
        {
            // The note is cleared on every call, so an early return never leaves a blocker note
            // from an earlier check.
            StuGBlockerNote0931211="";
            // The gates run in a fixed order and the first one that fails sets the status, so a
            // blocked shot shows as "CANNON BLOCKED" only after range and angles have passed.
            if(Kind!=WW2TankKind.StuGIII||model==null||turret==null||stugMuzzle==null||
                target==null||target.data==null||target.data.Dead)return "NO TARGET";
            if(MelsavelGroundTargeting.AimTransform(target)==null)return "NO TARGET";
            Vector3 aim=MelsavelStuGTargeting.StuGFireAimPoint(target);
            Vector3 offset=aim-stugMuzzle.position;
            // A target closer than 1 m is also reported as out of range.
            if(offset.magnitude<1f||offset.magnitude>
                MelsavelTankRanges.ForVehicle(Kind,sourceUnit as Unit))return "OUT OF RANGE";
            Vector3 localTarget=model.transform.InverseTransformDirection(
                aim-turret.position);
            float wanted=Mathf.Atan2(localTarget.x,localTarget.z)*Mathf.Rad2Deg;
            // The pitch is negated to match Unity's x rotation, where a negative angle raises the
            // barrel, so a target above the pivot gives a negative wantedPitch.
            float wantedPitch=-Mathf.Atan2(localTarget.y,new Vector2(
                localTarget.x,localTarget.z).magnitude)*Mathf.Rad2Deg;
            // These limits match the clamp in AimStuG, so a target the mount can never reach in
            // pitch is reported instead of waiting for the gun to arrive.
            if(wantedPitch<-18f||wantedPitch>10f)return "ELEVATION LIMIT";
            // A bearing beyond ±10° is outside the mount's yaw range, so only turning the hull can
            // bring the gun onto it.
            if(Mathf.Abs(wanted)>10f)return "TURNING HULL";
            string note;
            // Checks the lane from the muzzle along the aim line for the full distance, and
            // returns a note that is kept for display.
            bool baseClear=MelsavelStuGTargeting.ClearMuzzleLane(
                sourceUnit as Unit,target,stugMuzzle.position,
                offset.normalized,offset.magnitude,out note);
            StuGBlockerNote0931211=note;
            if(!baseClear)return "CANNON BLOCKED";
            // The gun has to point within 6° of the aim line. Since AimStuG slews gradually, this
            // gate holds fire until the mount has caught up.
            if(Vector3.Angle(stugMuzzle.forward,offset)>6f)return "AIMING GUN";
            return "READY TO FIRE";
        }
        /// <summary>
        /// Slew rates are in degrees per second scaled by Time.deltaTime, so the mount moves
        /// smoothly over repeated calls.
        /// </summary>
        void AimStuG()
        {
            if(enemy==null||model==null||turret==null)return;
            Unit owner=sourceUnit as Unit;
            if(owner!=null)owner.GetComponent<WW2TankStandOffAI>();
            // The gun aims at stugGunTarget276, not at enemy; enemy only has to be non-null for
            // aiming to start.
            Unit realTarget=stugGunTarget276;
            if(realTarget==null||realTarget.data==null||realTarget.data.Dead)return;
            // Key off the same aim point the firing path uses.
            if(MelsavelGroundTargeting.AimTransform(realTarget)==null)return;
            Vector3 aim=MelsavelStuGTargeting.StuGFireAimPoint(realTarget);
            Vector3 local=model.transform.InverseTransformDirection(aim-turret.position);
            float wanted=Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg;
            float wantedPitch=-Mathf.Atan2(local.y,new Vector2(local.x,local.z).magnitude)*Mathf.Rad2Deg;
            // DeltaAngle maps Unity's 0..360 Euler angles to signed values, so 350° becomes -10°
            // before clamping and MoveTowardsAngle run.
            float y=Mathf.DeltaAngle(0f,turret.localEulerAngles.y),p=Mathf.DeltaAngle(0f,turret.localEulerAngles.x);
            // Targets are clamped to the mount limits, so against an off-axis target the gun rests
            // at ±10° while the hull turns.
            float ny=Mathf.MoveTowardsAngle(y,Mathf.Clamp(wanted,-10f,10f),VisibleTurretYawSpeed194()*Time.deltaTime), np=Mathf.MoveTowardsAngle(p,Mathf.Clamp(wantedPitch,-18f,10f),40f*Time.deltaTime);
            turret.localRotation=Quaternion.Euler(np,ny,0);
            // Aiming goes on during the cooldown; only the shot waits for nextStugShot.
            if(owner==null||stugMuzzle==null||Time.time<nextStugShot)return;
            // Firing uses the same gate sequence as the displayed status, so the two cannot
            // disagree.
            if(GetStuGFireStatus(realTarget)!="READY TO FIRE")return;
            Vector3 shot=aim-stugMuzzle.position;
            // Targets that take the normal game shell are fired on with
            // AP; all others get HE.
            bool he=!MelsavelStuGTargeting.UsesNormalGameShell311(realTarget);
            if(MelsavelStuGTargeting.IsHalftrack311(realTarget))
                Debug.Log("[MelsavelHalftrackShell-v311] StuGIII selected normal game shell for transport.");
            // A further check that nothing blocks the barrel between the pivot and the muzzle,
            // which the lane check from the muzzle does not cover.
            if(TestVisualBarrelBlocked405(turret.position,stugMuzzle.position))return;
            LaunchCasemate424(owner,realTarget,stugMuzzle.position,shot,he);
            Debug.Log("[MelsavelGun246] "+(IsSU85Visual333()?"SU85#":"StuGIII#")+GetInstanceID()+" fired "+(he?"HE":"AP")+" range="+shot.magnitude.ToString("F1")+" target="+realTarget.GetInstanceID());
        }
        /// <summary>
        /// Picks the shell path by whether MelsavelPossession424 owns the shooter, applies recoil,
        /// and sets the reload: 18 s for a Jagdtiger owner and 6 s for any other.
        /// </summary>
        void LaunchCasemate424(Unit owner,Unit target,Vector3 muzzle,Vector3 shot,bool he)
        {
            // The owned path gets a normalized direction and a range from GameRange429; the other
            // path takes its direction from CannonDirection245.
            if(MelsavelPossession424.Owns(owner))MelsavelVisualTankShell0931253.Fire(owner,target,muzzle,shot.normalized,MelsavelPossession424.GameRange429(owner,Kind),he);
            else MelsavelStuGShell.Fire(owner,muzzle,CannonDirection245(shot),he,target);
            RecoilMainGun321();
            nextStugShot=Time.time+(MelsavelTestTankCatalog382.IsJagdtiger060(owner)?18f:6f);
        }
        /// <summary>
        /// Passing true to GetComponentsInChildren includes inactive children too. Null material
        /// slots stay null, and every copy made is added to madeMaterials.
        /// </summary>
        void PrepareIndependentMaterials(GameObject importedModel) {
            foreach(Renderer renderer in importedModel.GetComponentsInChildren<Renderer>(true)) {
                if(renderer==null) continue;
                Material[] shared=renderer.sharedMaterials; if(shared==null||shared.Length==0) continue;
                Material[] copies=new Material[shared.Length];
                for(int i=0;i<shared.Length;i++) {
                    Material copy=shared[i]!=null?new Material(shared[i]):null;
                    copies[i]=copy; if(copy!=null) madeMaterials.Add(copy);
                }
                renderer.sharedMaterials=copies;
            }
        }
        /// <summary>
        /// Returns eight points of a rectangle with its corners cut by corner, at height y and
        /// centred at z, in order around the outline from front-left. With width 2, length 4 and
        /// corner 0.1, the first point is (-0.9, y, z+2).
        /// </summary>
        Vector3[] HullSection(HullRing r) {
            float w = r.width /2, l = r.length/2, c = r.corner;
            return new Vector3[] {
                new Vector3(-w+c,r.y,r.z+l), new Vector3(w-c,r.y,r.z+l), new Vector3(w,r.y,r.z+l-c), new Vector3(w,r.y,r.z-l+c),
                new Vector3(w-c,r.y,r.z-l), new Vector3(-w+c,r.y,r.z-l), new Vector3(-w,r.y,r.z-l+c), new Vector3(-w,r.y,r.z+l-c)};
        }
        void CreateHull(float roof) {
            // w is hullWidth narrowed by 0.25; the KV1 and BT7 rings below use fixed sizes and
            // ignore the hull fields.
            float w = hullWidth - 0.25f, l = 0.54f;
            HullRing[] rings;
            // roof sets the top ring for every kind, and also the heights of the deck vent parts
            // below.
            if (Kind == WW2TankKind.PanzerIII) rings = new HullRing[] {
                new HullRing(l,w - 0.14f,hullLength - 0.08f,0f,0.08f), new HullRing(0.98f,w + 0.01f,hullLength - 0.06f,-0.02f,0.09f), new HullRing(roof,w - 0.06f,hullLength - 0.42f,-0.18f,0.08f)};
            else if (Kind == WW2TankKind.Sherman) rings = new HullRing[] {
                new HullRing(0.53f,w-0.17f,hullLength-0.15f,0f,0.21f), new HullRing(1.11f,w+0.03f,hullLength-0.11f,0f,0.31f), new HullRing(1.50f,w-0.1f,hullLength-0.38f,-0.1f,0.26f), new HullRing(roof,w-0.18f,hullLength-0.88f,-0.32f,0.28f)};
            else if(Kind==WW2TankKind.KV1)rings=new HullRing[]{new HullRing(0.44f,2.38f,5.48f,0,0.16f),new HullRing(0.94f,2.54f,5.52f,0,0.19f),new HullRing(1.33f,2.47f,5.00f,-0.08f,0.24f),new HullRing(roof,2.32f,4.33f,-0.3f,0.23f)};
            else if(Kind==WW2TankKind.BT7)rings=new HullRing[]{new HullRing(0.46f,1.74f,4.47f,0,0.12f),new HullRing(0.92f,1.79f,4.37f,-0.035f,0.1f),new HullRing(roof,1.39f,3.52f,-0.25f,0.13f)};
            else if(Kind==WW2TankKind.T34 || Kind==WW2TankKind.T34L11)rings=new HullRing[]{new HullRing(0.48f,w-0.18f,hullLength-0.13f,0,0.14f),new HullRing(0.87f,w+0.03f,hullLength-0.1f,-0.03f,0.16f),new HullRing(roof,w-0.52f,hullLength-0.75f,-0.24f,0.17f)};
            else rings = new HullRing[] {
                new HullRing(l,w - 0.28f,hullLength - 0.12f,0.04f,0.19f), new HullRing(1.03f,w + 0.03f,hullLength - 0.14f,-0.05f,0.25f), new HullRing(roof,w - 0.34f,hullLength - 1.04f,-0.26f,0.37f)};
            CreateRingMesh("ShapedArmorHull", model.transform, rings, basePaint);
            SolidBox("Belly", model.transform, new Vector3(0,0.58f,0), new Vector3(hullWidth - 0.7f,0.2f,hullLength - 0.42f), darkPaint);
            SolidBox("FrontArmorTrim", model.transform, new Vector3(0, 1.01f, hullLength * 0.465f), new Vector3(hullWidth - 0.77f,0.07f,0.1f), darkPaint);
            SolidBox("DeckVentHousing",model.transform,new Vector3(0,roof+0.045f,-hullLength*0.3f),new Vector3(hullWidth-0.91f,0.1f,0.6f),darkPaint);
            // Five vent slats spaced 0.205 apart cover x = -0.41 to 0.41, each 0.11 above roof.
            for(int i=0;i<5;i++)SolidBox("EngineVent_"+i.ToString(),model.transform,new Vector3((i-2)*0.205f,roof+0.11f,-hullLength*0.3f),new Vector3(0.055f,0.035f,0.47f),black);
        }
        /// <summary>
        /// Ring r's eight points take indices r*8 to r*8+7, and the two cap centres come last. With
        /// three rings that gives 26 vertices, 16 side quads (32 triangles) and 16 cap triangles.
        /// </summary>
        void CreateRingMesh(string name, Transform parent, HullRing[] rings, Material material) {
            const int sides = 8; var vertices = new Vector3[rings.Length * sides + 2];
            for (int ring = 0; ring < rings.Length; ring++) {
                var section = HullSection(rings[ring]);
                for (int i = 0; i < sides; i++) vertices[ring * sides + i] = section[i];
            }
            var centerFront = Vector3.zero; var centerBack = Vector3.zero;
            // Each cap centre is the average of the eight points of the first or last ring.
            for (int i = 0; i < sides; i++) { centerFront += vertices[i]; centerBack += vertices[(rings.Length - 1) * sides + i]; }
            vertices[vertices.Length - 2] = centerFront / sides; vertices[vertices.Length - 1] = centerBack / sides;
            var triangles = new List<int>();
            for (int ring = 0; ring < rings.Length - 1; ring++) for (int i = 0; i < sides; i++) {
                // a and b lie on this ring and c and d on the next; the modulo wraps side 7 back
                // to side 0 to close the loop.
                int a = ring * sides + i, b = ring * sides + (i + 1) % sides;
                int c = (ring + 1) * sides + (i + 1) % sides, d = (ring + 1) * sides + i;
                Quad(triangles, a,b,c,d);
            }
            for (int i = 0; i < sides; i++) {
                // The two caps use opposite winding, so they face opposite ways at the two ends.
                Triangle(triangles, vertices.Length - 2, (i+1)%sides, i);
                Triangle(triangles, vertices.Length - 1, (rings.Length-1)*sides+i, (rings.Length-1)*sides+(i+1)%sides);
            }
            CreateMeshObject(name, parent, vertices, triangles.ToArray(), material);
        }
        static void Triangle(List<int> triangles, int a, int b, int c) { triangles.Add(a); triangles.Add(b); triangles.Add(c); }
        /// <summary>
        /// Each quad is split along its a–c diagonal into two triangles with the same winding.
        /// </summary>
        static void Quad(List<int> triangles, int a, int b, int c, int d) { Triangle(triangles,a,b,c); Triangle(triangles,a,c,d); }
        /// <summary>
        /// Normals are computed from the triangles and the bounds are refreshed before the new mesh
        /// is assigned to the new object.
        /// </summary>
        GameObject CreateMeshObject(string name, Transform parent, Vector3[] vertices, int[] triangles, Material material) {
            var meshObject = new GameObject(name); meshObject.transform.SetParent(parent,false);
            var filter = meshObject.AddComponent<MeshFilter>(); var renderer = meshObject.AddComponent<MeshRenderer>();
            var mesh = new Mesh { name = "Melsavel_" + name }; mesh.vertices = vertices; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            filter.sharedMesh = mesh; renderer.sharedMaterial = material; return meshObject;
        }
    }
}
