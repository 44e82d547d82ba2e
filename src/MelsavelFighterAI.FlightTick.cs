/*
 * Advances one fighter by one fixed physics step, since every rate, timer and movement here is
 * scaled by Time.fixedDeltaTime. FlightTick327 first gates on the battle phase, then hands off to
 * a type-specific routine (bomber, strafe, test profile, jet, Fw190, Yak3) or runs a shared
 * pipeline. That pipeline picks a goal point, adds anti-air and near-miss avoidance, works out a
 * clamped target altitude and a wanted speed, turns and moves the aircraft, and clamps the result
 * to terrain-relative height limits. The helper methods below it compute duel speeds, aim points
 * and turn observations; ObserveBfTurn238 fills yakObservedBfYaw, which YakInterceptPoint237
 * reads.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using Sirenix.Serialization;
using UnityEngine;
namespace VallaTec {
public partial class MelsavelFighterAI : MonoBehaviour
{
private void FlightTick327()
{
// Phase 1 is the only phase that flies. Any other phase ends repetition and teamwork before the
// rest of the checks run.
int phase=MelsavelBattlePhase.Current;
if (phase!=1 && repetition374!=null) ResetVariation374("battle ended");
if (phase!=1 && teamwork372!=null) EndTeamwork372("battle ended");
// For a negative phase, a test-profile aircraft returns here and never reaches HoldInPlacement,
// while every other aircraft does.
if (phase<0 && testProfile!=null) return;
if (phase==0 || phase<0) { HoldInPlacement(); return; }
// Only phases above 1 reach this branch, and they stop effects instead of holding placement.
if (phase!=1) {
if (engineSmoke!=null && engineSmoke.isPlaying) StopEngineSmoke();
StopHitFeedback327();
return;
}
if (!flightStarted) BeginFlight();
// This runs before the crash check, so a damaged aircraft that has already crashed still restarts
// its smoke.
if (damageStage!=AircraftDamageStage.Healthy && engineSmoke!=null && !engineSmoke.isPlaying) engineSmoke.Play();
if (crashed) return;
// A dead aircraft crashes only once spawn protection has run out. Until then it simply returns
// each tick.
if (!Alive) {
if (Time.time>=spawnProtectionUntil) Crash();
return;
}
if (model==null) return;
RefreshDamageStage();
ReportFlightModifiers283();
if (IsDiveBomber) { FlyBomber(); return; }
if (testProfile!=null) UpdateTeamRoster372();
// Seeing an enemy aircraft anywhere, or an active hit reaction, cancels any ground strafe.
// Otherwise a strafe is tried only while visualLoopStart370 is negative.
if (EnemyAircraftAnywhere135() || HitReactionActive328) {
AbandonStrafe135();
} else if (visualLoopStart370<0f && TryFlyInfantryStrafe135()) {
if (repetition374!=null) PauseVariation374("ground run");
// During a ground run the formation spacing is zeroed so the strafing aircraft flies on its own.
if (testProfile!=null && teamwork372.Active) { teamwork372.Spacing=Vector3.zero; TeamReport372("independent ground run"); }
return;
}
if (testProfile!=null) { FlySharedBalance(); return; }
if (IsSpitfire) {
UpdateSpitfireRearThreat();
UpdateSpitfireIncomingThreat();
}
// Target search is throttled by nextTargetCheck. IsMe262 aircraft search with FindJetTarget
// instead of FindEnemy.
if (Time.time>=nextTargetCheck) {
if (IsMe262) FindJetTarget(); else FindEnemy();
}
if (IsMe262) { FlyJet(); return; }
if (IsFw190) { FlyFw190(); return; }
if (IsYak3) {
// Counts ticks where the transform has drifted more than 0.05 from flightPosition, and keeps the
// largest drift seen.
float poseError=Vector3.Distance(transform.position,flightPosition); if (poseError>.05f) diag283PoseMismatchCount++; diag283MaxPoseError=Mathf.Max(diag283MaxPoseError,poseError);
FlyYak3V183(); return;
}
if (IsSpitfire) {
UpdateSpitfireAttackPriority();
UpdateSpitfireManeuverChoices();
}
if (!IsSpitfire) UpdateBfThreat();
BfAdaptiveObserve();
if (target!=null && target.Alive && target.IsDiveBomber) { InterceptBomber(); return; }
// VerticalLoop is checked here and again after the response and decision updates, because those
// calls can switch into it during this same tick.
if (spitfireResponse==SpitfireResponse.VerticalLoop) { FlyBfVerticalLoop(); return; }
bool attacking=RefreshAttackWindow();
UpdateSpitfireResponse();
TryBfYakRealLoop193(attacking);
if (spitfireResponse!=SpitfireResponse.VerticalLoop) UpdateBfYakDecision196(attacking);
BfAdaptiveObserve();
if (spitfireResponse==SpitfireResponse.VerticalLoop) { FlyBfVerticalLoop(); return; }
// All five flags compare the same enum and need FacingSpitfire, so at most one of them is true.
bool completingLoop=FacingSpitfire && spitfireResponse==SpitfireResponse.LoopOver;
bool breakTurn=FacingSpitfire && spitfireResponse==SpitfireResponse.BreakTurn;
bool separating=FacingSpitfire && spitfireResponse==SpitfireResponse.Separate;
bool intercepting=FacingSpitfire && spitfireResponse==SpitfireResponse.Intercept;
bool counterattacking=FacingSpitfire && spitfireResponse==SpitfireResponse.Counterattack;
bool pursuing=PursuitTurn();
bool spitfireHunting=SpitfireHunting109;
bool duelObservation=ObserveSpitfireDuelTarget236();
bool duelTracking=BfYakArcadeMatch185;
// The final term makes an aircraft count as targeted for 12 of every 17 seconds, shifted by
// cruisePhase. For example, with cruisePhase 0 it is false at t=3 and true at t=10.
bool targeted=duelTracking||spitfireHunting||FacingSpitfire||attacking||pursuing
||(target!=null && target.Alive && Mathf.Repeat(Time.time+cruisePhase,17f)>=5f);
// The goal is chosen in priority order: duel tracking first, then the FacingSpitfire responses,
// then hunting (widen until the timer ends, then tail), then an attack lead of 0.06 s of the
// target's forward speed, and finally SteeringPoint.
Vector3 goal=duelTracking
?(BfYakDeparting237
?BfYakExtendPoint196():bfYakDecision196==BfYakDecision196.Reattack
?BfYakReturnPoint196():BfYakArcadeFollowPoint185())
:FacingSpitfire
?(separating
?Bf109SeparationPoint():intercepting
?Bf109InterceptPoint():counterattacking
?Bf109CounterattackPoint():completingLoop
?SpitfireCirclePoint():breakTurn
?Bf109BreakTurnPoint():Bf109AttackPoint())
:spitfireHunting
?
(Time.time<spitfireWidenUntil?SpitfireWidenPoint():SpitfireTailPoint(duelObservation))
:attacking&&target!=null&&target.Alive
?target.Center+target.Forward*target.speed*.06f
:SteeringPoint(targeted);
// During a gun commit the goal snaps to the target's centre plus 0.025 s of its velocity.
if (duelTracking && target!=null && target.Alive && Time.time<bfYakGunCommit196 && !BfYakDeparting237) goal=target.Center+target.AircraftVelocity*.025f;
bool bfDuel=BfDuelActive235;
if (bfDuel && !bfDuelLogged235) { bfDuelLogged235=true; Debug.Log("[MelsavelBf109-v235] Solo flight profile vs "+(target.IsYak3?"Yak-3.":"Spitfire.")); }
// A duel attack is ruled out while looping, break-turning or separating, and while departing in a
// tracked duel.
bool bfDuelAttack=bfDuel && !completingLoop && !breakTurn && !separating && (!duelTracking || !BfYakDeparting237);
Vector3 bfDuelOffset=bfDuelAttack?target.Center-Center:Vector3.zero;
float bfDuelGap=bfDuelOffset.magnitude;
// The gap is guarded before dividing. A zero direction gives a nose value of 0, which keeps
// gunHold false.
Vector3 bfDuelDirection=bfDuelGap>.01f?bfDuelOffset/bfDuelGap:Vector3.zero;
float bfDuelNose=Vector3.Dot(Forward,bfDuelDirection);
// A nose dot above 0.73 is roughly within 43 degrees of the target. The minimum range is 15 when
// duel tracking and 17 otherwise.
bool gunHold=bfDuelAttack && bfDuelGap>=(duelTracking?15f:17f)
&& bfDuelGap<=MaxFireDistance && bfDuelNose>.73f;
if (gunHold) goal=target.Center;
// If the target is off the nose but not dead ahead, within 15–84 units, and the gun cannot reach
// it, the aircraft aims for a crossing point instead.
if (duelTracking && bfDuelAttack && bfDuelNose>.05f && bfDuelNose<.99f && bfDuelGap>=15f && bfDuelGap<84f && !CanDuelGunReach237(bfDuelOffset,Forward)) {
goal=DuelCrossingPoint239(goal,bfDuelOffset,bfDuelGap);
}
Vector3 delta=goal-flightPosition+AvoidAntiAir();
// Any active extension is cancelled in every engaged mode.
if ((attacking||spitfireHunting||FacingSpitfire)||duelTracking) extendUntil=0f;
if (target!=null && target.Alive) {
Vector3 contact=target.Center-Center;
float gap=contact.magnitude;
if (gap>.01f) {
float nose=Vector3.Dot(Forward,contact/gap);
// The aircraft is trailing when it is targeted, within 85 units, the target is more than about 40
// degrees off the nose, and it is not already extending.
bool sustainedTrailing=(!spitfireHunting&&!FacingSpitfire)&&targeted&&gap<85f&&nose<.77f&&Time.time>=extendUntil;
if (duelTracking) { turnStallSeconds=0f; bfYakCurveUntil185=0f; bfYakNoProgress185=0f; }
else {
// The stall timer rises at 1x and decays at 2x. The threshold is 3 + cruisePhase*0.13; for
// example, cruisePhase 10 gives 4.3 s. After that, an extension replaces delta outright, dropping
// the anti-air offset.
if (sustainedTrailing) turnStallSeconds+=Time.fixedDeltaTime; else turnStallSeconds=Mathf.Max(0f,turnStallSeconds-Time.fixedDeltaTime*2f);
if (turnStallSeconds>3f+cruisePhase*.13f) { BeginExtension(); delta=extensionDirection*100f; }
}
}
}
Vector3 avoidance=PredictiveAvoidance(false);
if (avoidance.sqrMagnitude>.001f) {
// In duel modes the avoidance is capped at length 1 and scaled to at most 45. Otherwise it is
// normalized to a full 125 whatever its size.
delta+=(spitfireHunting||FacingSpitfire||duelTracking)?Vector3.ClampMagnitude(avoidance,1f)*45f:avoidance.normalized*125f;
if (Time.time>=nextAvoidanceLog) {
nextAvoidanceLog=Time.time+5;
if (MelsavelDiagnostics.Verbose) Debug.Log("[MelsavelFighter] Predictive near-miss maneuver active.");
}
}
float terrainHeight=GroundHeightAt(flightPosition,home.y);
// The floor is MinimumFlightHeight above the higher of home and terrain. The cruise goal is at
// least 7 above that floor.
float minimumY=Mathf.Max(home.y+MinimumFlightHeight,terrainHeight+MinimumFlightHeight);
float desiredY=Mathf.Max(home.y+PreferredCruiseHeight,minimumY+7f);
bool highAttackApproach=IsSpitfire && target!=null && target.Alive && target.IsFw190
&& spitfireFwClimbActive && !SpitfireHasImmediateRearThreat();
if (target!=null && target.Alive) {
// With duel observation but no current observation, the tracked height falls back to desiredY.
float trackedHeight=duelObservation
?(spitfireHasObservation?ObservedSpitfireContact236().y:desiredY)
:target.Center.y;
// Example: minimumY 20 and trackedHeight 60 give preferred 47 (clamped to 26–47). A desiredY of 30
// then lerps by 0.24 to about 34.1.
float preferred=Mathf.Clamp(trackedHeight,minimumY+6f,minimumY+27f);
desiredY=Mathf.Lerp(desiredY,preferred,.24f);
if (FacingSpitfire || spitfireHunting) desiredY=Mathf.Clamp(trackedHeight,minimumY+4f,terrainHeight+74f);
if (IsSpitfire && target.IsFw190) {
float fwPreferredHeight=Mathf.Lerp(Mathf.Max(home.y+PreferredCruiseHeight,minimumY+7f),
Mathf.Clamp(target.Center.y,minimumY+4f,terrainHeight+74f),.1f);
// A value of zero or below means unset, so it is seeded from the current height or the preferred
// height, whichever is higher.
if (spitfireFwPursuitHeight<=0f) spitfireFwPursuitHeight=Mathf.Max(flightPosition.y,fwPreferredHeight);
bool flyingHigh=target.Center.y>flightPosition.y+12f;
float wantedFwHeight=(!SpitfireHasImmediateRearThreat() && (highAttackApproach||flyingHigh))
?Mathf.Max(fwPreferredHeight,target.Center.y-7f):fwPreferredHeight;
// Climbs at 2.5 units per second and descends at a fixed 3.5 units per second.
float fwHeightRate=wantedFwHeight>spitfireFwPursuitHeight?2.5f:3.5f;
spitfireFwPursuitHeight=Mathf.MoveTowards(spitfireFwPursuitHeight,wantedFwHeight,fwHeightRate*Time.fixedDeltaTime);
desiredY=Mathf.Max(fwPreferredHeight,spitfireFwPursuitHeight);
if (SpitfireHasImmediateRearThreat() || Time.time<spitfireJinkUntil) desiredY=Mathf.Min(desiredY,flightPosition.y);
}
// The later assignments override the earlier ones, so the order of these lines sets which mode
// wins.
if (completingLoop) desiredY=goal.y;
if (breakTurn) desiredY=bfBreakHeightTarget;
if (separating) desiredY=flightPosition.y;
if (duelTracking && BfYakDeparting237) desiredY=bfYakExitHeight196;
else if (duelTracking && bfYakDecision196==BfYakDecision196.Reattack) desiredY=Mathf.Lerp(desiredY,Mathf.Clamp(target.Center.y,minimumY+6f,terrainHeight+66f),.55f);
if (duelTracking && Time.time<bfYakGunCommit196 && !BfYakDeparting237) desiredY=Mathf.Lerp(desiredY,target.Center.y,.75f);
}
// The group climb/dive offset is dropped while hunting or facing, and in duel tracking unless the
// decision is Engage.
float climbDiveOffset=(FacingSpitfire || spitfireHunting || (duelTracking && bfYakDecision196!=BfYakDecision196.Engage))?0f:GroupClimbDiveOffset();
if (Mathf.Abs(climbDiveOffset)>.01f && target!=null && target.Alive) {
Vector3 contact=target.Center-Center;
float gap=contact.magnitude;
if (gap>.001f && gap<130f) {
Vector3 direction=contact/gap;
float nose=Vector3.Dot(Forward,direction),targetNose=Vector3.Dot(target.Forward,-direction);
// The offset shrinks to 12% when attacking, or when the nose is on the target (dot above 0.9)
// while the target points away from us.
if (attacking || (nose>.9f && targetNose<-.12f)) climbDiveOffset*=.12f;
}
}
desiredY+=climbDiveOffset;
float wingmanAltitudeBonus=(spitfireHunting||FacingSpitfire)?MinimumFlightHeight:0f;
if (completingLoop) wingmanAltitudeBonus=MinimumFlightHeight;
float maximumY=Mathf.Max(minimumY+12f,Mathf.Min(home.y+MaximumHeightAboveHome+wingmanAltitudeBonus,terrainHeight+MaximumHeightAboveTerrain+wingmanAltitudeBonus));
maximumY=SpitfirePursuitCeiling(terrainHeight,minimumY,maximumY);
desiredY=Mathf.Clamp(desiredY,minimumY+6f,maximumY-4f);
Vector3 horizontal=Vector3.ProjectOnPlane(delta,Vector3.up);
// A near-zero horizontal is replaced by the flattened forward at length 40, so the slope limits
// below still scale from a nonzero base.
if (horizontal.sqrMagnitude<1f) horizontal=Vector3.ProjectOnPlane(Forward,Vector3.up).normalized*40f;
// Vertical correction is 2.8 times the height error. For example, 5 units low asks for 14 up,
// capped at -22 down and 22 up.
float verticalCorrection=Mathf.Clamp((desiredY-flightPosition.y)*2.8f,-22f,22f);
if (highAttackApproach) {
float qualifiedHeight=Mathf.Max(0f,desiredY-flightPosition.y);
float qualifiedDive=Mathf.Min(.1f,2f/Mathf.Max(18f,speed));
// This replaces the correction with a shallow, never-negative climb. Example: speed 30 gives
// factor 0.067; horizontal 40 and a 4-unit height gap give 40*0.067*0.5 ≈ 1.33.
verticalCorrection=horizontal.magnitude*qualifiedDive*Mathf.Clamp01(qualifiedHeight/8f);
}
bool preciseGunWindow=gunHold && avoidance.sqrMagnitude<=.001f && flightPosition.y>=minimumY+6f && goal.y>=minimumY+4f && goal.y<=maximumY-2f;
if (preciseGunWindow) verticalCorrection=goal.y-flightPosition.y;
if (flightPosition.y<minimumY+4f) verticalCorrection=Mathf.Max(verticalCorrection,16f);
bool separationCeilingReversal=IsSpitfire && target!=null && target.Alive && target.IsFw190 && spitfireFwPursuitHeight>flightPosition.y+2f
&& !SpitfireHasImmediateRearThreat();
if (separationCeilingReversal && verticalCorrection>0f && flightPosition.y>=minimumY+4f)
verticalCorrection=Mathf.Min(verticalCorrection,horizontal.magnitude*Mathf.Min(.1f,2f/Mathf.Max(18f,speed)));
// verticalBlend sets the largest climb or dive slope as a fraction of the horizontal. Example:
// horizontal 40 with the default 0.34 allows ±13.6.
float verticalBlend=horizontal.magnitude*(separationCeilingReversal?.14f:((completingLoop)?.85f
:(spitfireHunting || FacingSpitfire)?.65f:(duelTracking && Time.time<bfYakGunCommit196)?.46f:.34f));
if (preciseGunWindow) verticalBlend=horizontal.magnitude*.68f;
delta=horizontal+Vector3.up*Mathf.Clamp(verticalCorrection,-verticalBlend,verticalBlend);
// This keeps LookRotation from getting a zero vector.
if (delta.sqrMagnitude<.001f) delta=Forward;
delta=ApplyHitReaction328(delta);
Quaternion desired=Quaternion.LookRotation(delta.normalized,Vector3.up);
float horizontalError=Vector3.Cross(Forward,delta.normalized).y;
float wantedBank=IsBf109Visual186?Mathf.Clamp(-horizontalError*78f,-58f,58f)
:Mathf.Clamp(-horizontalError*40f,completingLoop?-43f:-33f,completingLoop?43f:33f);
bank=Mathf.MoveTowards(bank,wantedBank,(IsBf109Visual186?132f:85f)*Time.fixedDeltaTime);
Vector3 frameStartForward=Forward;
flightRotation=Quaternion.RotateTowards(flightRotation,desired,FighterTurnAuthority(EffectiveDogfightTurnRate)*Time.fixedDeltaTime);
// The achieved turn rate in degrees per second comes from Forward before and after the rotation
// step, and it feeds the speed physics.
float turnRate=Vector3.Angle(frameStartForward,Forward)/Mathf.Max(.001f,Time.fixedDeltaTime);
float wantedSpeed=IsSpitfire?CruiseSpeed:BfCruiseSpeed;
float pursuitWantedSpeed=IsSpitfire?PursuitSpeed:BfPursuitSpeed;
// The base speed comes in priority order: the loop uses BfPursuitSpeed, an extension uses 30, a
// targeted aircraft with a target uses pursuit speed, and anything else uses cruise.
float actualWantedSpeed=completingLoop?BfPursuitSpeed:UnityEngine.Time.time<extendUntil?30f:(target!=null)&&targeted?pursuitWantedSpeed:wantedSpeed;
if (spitfireHunting) {
Vector3 contact=duelObservation?(spitfireHasObservation?ObservedSpitfireContact236()-Center:Forward*75f):target.Center-Center;
Vector3 targetNose=duelObservation?spitfireObservedHeading:target.Forward;
float gap=contact.magnitude;
float nose=gap>.01f?Vector3.Dot(targetNose,-contact/gap):0f;
// A contact more than about 70 degrees off the nose slows to 24. When tail-chasing within 65,
// speed matches the target plus 0.2 per unit beyond 32; for example, speed 30 at gap 42 gives 32.
actualWantedSpeed=(gap>.01f?Vector3.Dot(Forward,contact/gap):1f)<0.35f?24f:32f;
if (nose<-.25f && gap<65f) actualWantedSpeed=Mathf.Clamp((duelObservation?spitfireObservedSpeed:target.speed)+(gap-32f)*.2f,20f,36f);
else if (gap>100f) actualWantedSpeed=36f;
if (Time.time<spitfireJinkUntil) actualWantedSpeed=30f;
}
// This if/else ladder is taken in order and the first match wins. The last line gives 32 +
// (40-30)*0.09 = 32.9 for a target at 32 and gap 40.
if (duelTracking && target!=null && target.Alive) {
Vector3 contact=target.Center-Center;
float gap=contact.magnitude,nose=gap>.01f?Vector3.Dot(Forward,contact/gap):1f;
if (bfYakDecision196==BfYakDecision196.CloseBreak) actualWantedSpeed=31f;
else if (bfYakDecision196==BfYakDecision196.Extend || bfYakDecision196==BfYakDecision196.Reposition) actualWantedSpeed=BfPursuitSpeed;
else if (bfYakDecision196==BfYakDecision196.Reattack) actualWantedSpeed=gap>78f?BfPursuitSpeed:nose>.82f?35f:38f;
else if (Time.time<bfYakGunCommit196) actualWantedSpeed=gap>80f?38f:Mathf.Clamp(target.EffectiveTravelSpeed+(gap-35f)*.09f,31f,36f);
else if (BfYakCurveActive185) actualWantedSpeed=34.5f;
else if (gap>135f) actualWantedSpeed=BfPursuitSpeed;
else if (gap>80f) actualWantedSpeed=nose<.3f?32.5f:38f;
else if (nose<.64f) actualWantedSpeed=36f;
else actualWantedSpeed=Mathf.Clamp(target.EffectiveTravelSpeed+(gap-30f)*.09f,29.5f,36f);
}
if (FacingSpitfire) {
float gap=Vector3.Distance(Center,target.Center);
Vector3 contact=target.Center-Center;
float nose=gap>.01f?Vector3.Dot(Forward,contact/gap):1f;
if (separating) actualWantedSpeed=29f;
else if (intercepting) actualWantedSpeed=gap>100f?40f:nose>.82f?Mathf.Clamp(target.speed+(gap-36f)*.1f,28f,35f):38f;
else if (completingLoop) { float loopProgress=Mathf.Clamp01((UnityEngine.Time.time-spitfireResponseStarts)/BfCircleDuration); actualWantedSpeed=Mathf.Lerp(BfPursuitSpeed,35f,Mathf.Clamp01((loopProgress-.65f)/0.35f)); }
else if (breakTurn) actualWantedSpeed=BfCruiseSpeed;
else if (counterattacking) actualWantedSpeed=gap>92f?38f:nose>.78f?Mathf.Clamp(target.speed+(gap-34f)*.1f,BfCruiseSpeed,34f):34f;
else if (spitfireResponse==SpitfireResponse.Reattack) {
actualWantedSpeed=gap>110f?41f:gap>85f?37f:32f;
if (gap<95f && nose<0.8f) actualWantedSpeed=36f;
else if (gap<85f && nose>=.7f) actualWantedSpeed=Mathf.Clamp(target.speed+(gap-35f)*.11f,BfCruiseSpeed,34f);
}
else if (gap<100f) actualWantedSpeed=nose<0.8f?36f:Mathf.Clamp(target.speed+(gap-35f)*.1f,BfCruiseSpeed,34f);
else actualWantedSpeed=BfPursuitSpeed;
}
// The duel speed replaces everything above it. The tail pacing applies only when the target points
// away (dot below -0.38), the nose dot exceeds 0.25 and the target is inside fire range.
if (bfDuel && bfDuelAttack) {
float targetAlongHeading=Vector3.Dot(target.Forward,-bfDuelDirection);
actualWantedSpeed=duelTracking && targetAlongHeading<-.38f && bfDuelNose>.25f && bfDuelGap<MaxFireDistance
?BfYakTailSpeed237(actualWantedSpeed,bfDuelGap,Vector3.Dot(target.AircraftVelocity,bfDuelDirection),
Vector3.Dot(AircraftVelocity-target.AircraftVelocity,bfDuelDirection),EffectiveTravelSpeed/Mathf.Max(1f,speed))
:BfDuelAttackSpeed235(actualWantedSpeed,bfDuelGap,bfDuelNose,targetAlongHeading,target.EffectiveTravelSpeed,duelTracking);
}
// In a tight turn the speed is capped smoothly from 23 at gap 12 to 36 at gap 32. For example, gap
// 22 gives 29.5.
if (duelTracking && bfDuel && bfDuelAttack && (bfYakDecision196==BfYakDecision196.Engage || bfYakDecision196==BfYakDecision196.Reattack)
&& bfDuelGap>6f && bfDuelGap<32f && bfDuelNose<0.35f
&& Time.time>=bfYakGunCommit196 && !attacking) {
float tightTurnPace=Mathf.Lerp(23f,36f,Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(12f,32f,bfDuelGap)));
float beforeTightTurn=actualWantedSpeed;
actualWantedSpeed=Mathf.Min(actualWantedSpeed,tightTurnPace);
if (beforeTightTurn-actualWantedSpeed>.5f && Time.time>=bfYakTightTurnNextLog285) { bfYakTightTurnNextLog285=Time.time+5; Debug.Log("[MelsavelBfTightTurn-v285] id="+GetInstanceID()+" gap="+bfDuelGap.ToString("F1")+" nose="+bfDuelNose.ToString("F2")+" request="+beforeTightTurn.ToString("F1")+" -> "+actualWantedSpeed.ToString("F1")+" motor="+speed.ToString("F1")); }
}
// Aircraft in a diving group get 2.5 extra speed.
if (groupDogfight && climbDiveOffset<-2f) actualWantedSpeed+=2.5f;
// Outside a bf duel, an Engage is capped toward BfCruiseSpeed at 40 units or closer, and left as
// it is at 80 or beyond.
if (duelTracking && !bfDuel && target!=null && target.Alive && bfYakDecision196==BfYakDecision196.Engage) {
float loopGap=Vector3.Distance(Center,target.Center);
float startCushion=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(40f,80f,loopGap));
float loopPace=Mathf.Lerp(BfCruiseSpeed,actualWantedSpeed,startCushion);
float beforeCushion=actualWantedSpeed;
actualWantedSpeed=Mathf.Min(actualWantedSpeed,loopPace);
if (beforeCushion-actualWantedSpeed>.5f && Time.time>=bfYakPacingNextLog282) { bfYakPacingNextLog282=Time.time+6; Debug.Log("[MelsavelBfPacing-v282] id="+GetInstanceID()+" gameGap="+loopGap.ToString("F1")+" request="+beforeCushion.ToString("F1")+" -> "+actualWantedSpeed.ToString("F1")+" motor="+speed.ToString("F1")); }
}
ApplyFighterSpeedPhysics(actualWantedSpeed,Time.fixedDeltaTime,turnRate,Forward.y);
flightPosition+=Forward*EffectiveTravelSpeed*Time.fixedDeltaTime;
// The limits are worked out again at the new position so the aircraft cannot end the move below
// terrain clearance.
float terrainAfterMove=GroundHeightAt(flightPosition,home.y);
float minimumAfterMove=Mathf.Max(home.y,terrainAfterMove)+MinimumFlightHeight;
float maximumAfterMove=Mathf.Max(minimumAfterMove+12f,Mathf.Min(home.y+MaximumHeightAboveHome+wingmanAltitudeBonus,terrainAfterMove+MaximumHeightAboveTerrain+wingmanAltitudeBonus));
maximumAfterMove=SpitfirePursuitCeiling(terrainAfterMove,minimumAfterMove,maximumAfterMove);
flightPosition.y=Mathf.Clamp(flightPosition.y,minimumAfterMove,maximumAfterMove);
transform.SetPositionAndRotation(flightPosition,flightRotation);
float visualRoll=Bf109VisualRollAngle186(Time.fixedDeltaTime,minimumAfterMove);
// Bank and visual roll go only to the model's local rotation, so the flight rotation stays level.
model.transform.localRotation=Quaternion.Euler(0,0,bank+visualRoll);
SeparateOverlappingPlanes();
}
/// <summary>
/// Only ever lowers the wanted speed. A negative closure counts as zero, and the turn cut distance
/// grows with the square of closure. The result never drops below 21.
/// </summary>
private static float BfYakTailSpeed237(float wanted,float gap,float targetAlong,float closure,float ownTravelScale)
{
// Example: closure 10 and scale 1 give a turn cut of 10*(0.35+10/8.8) ≈ 14.9. A gap of 60 then
// gives placement ≈ 3.7, and targetAlong 30 gives an allowance of ≈ 33.7.
float observedClosure=Mathf.Max(0f,closure);
float turnCutDistance=observedClosure*(0.35f+observedClosure/(8.8f*Mathf.Max(.1f,ownTravelScale)));
float placement=Mathf.Clamp((gap-turnCutDistance-34f)*.33f,-7f,12f);
float energyAllowance=Mathf.Max(21f,(targetAlong+placement)/Mathf.Max(.1f,ownTravelScale));
return Mathf.Min(wanted,energyAllowance);
}
/// <summary>
/// With the heading zeroed, the next ObserveBfTurn238 only stores a heading, and because the
/// next-sample time is 0 it samples straight away.
/// </summary>
private void ResetYakTracking237() { yakObservedBfHeading=Vector3.zero; yakObservedBfYaw=yakLastBfSample=yakNextBfSample=yakCutoffUntil=0f; }
private void ObserveBfTurn238()
{
// Samples at most every 0.1 s. The yaw rate is the signed heading change divided by the elapsed
// time, limited to the target's turn authority, and smoothed with a weight of 0.65.
if (Time.time<yakNextBfSample) return;
Vector3 heading=Vector3.ProjectOnPlane(target.Forward,Vector3.up);
float elapsed=Time.time-yakLastBfSample;
if (yakObservedBfHeading.sqrMagnitude>.01f && heading.sqrMagnitude>.01f && elapsed>.01f) {
float proven=target.FighterTurnAuthority(target.FlightTurnRate);
float signed=Vector3.SignedAngle(yakObservedBfHeading,heading,Vector3.up);
// Example: 9 degrees over 0.1 s is 90 degrees per second, clamped to proven before blending.
yakObservedBfYaw=Mathf.Lerp(yakObservedBfYaw,Mathf.Clamp(signed/elapsed,-proven,proven),.65f);
}
yakObservedBfHeading=heading;
yakLastBfSample=Time.time;
yakNextBfSample=Time.time+.1f;
}
private Vector3 DuelCrossingPoint239(Vector3 previousGoal,Vector3 offset,float gap)
{
Vector3 traffic=offset/gap;
Vector3 relativeVelocity=target.AircraftVelocity-AircraftVelocity;
Vector3 lateral=Vector3.ProjectOnPlane(relativeVelocity,traffic);
// The previous goal is kept unless the lateral relative speed is at least 6 and the target is
// closing along the line of sight.
if (lateral.sqrMagnitude<36f || Vector3.Dot(relativeVelocity,traffic)>=0f) return previousGoal;
// The time is the angle off the nose divided by the turn rate, clamped to 0.08–0.48 s. The lateral
// lead is capped at 36% of the gap; for example, a 50-unit gap caps it at 18.
float timeToTraffic=Vector3.Angle(Forward,traffic)/Mathf.Max(1f,FighterTurnAuthority(FlightTurnRate));
return target.Center+Vector3.ClampMagnitude(lateral*Mathf.Clamp(timeToTraffic,0.08f,.48f),gap*.36f);
}
private Vector3 YakInterceptPoint237(float lead)
{
// The target's velocity is rotated by the observed yaw rate over half the lead time, limited to
// ±35 degrees.
Vector3 predictedHeading=Quaternion.AngleAxis(Mathf.Clamp(yakObservedBfYaw*lead*.5f,-35,35f),Vector3.up)*target.AircraftVelocity;
return target.Center+predictedHeading*lead;
}
private Vector3 YakGroupFiringApproach317(float range,float nose,float dt,ref float wantedSpeed,ref float desiredY)
{
// Example: range 76 gives 0.4, and nose 0.795 halves that to 0.2. The lead reaches zero once the
// nose dot is 0.91 or more.
float lead=Mathf.Clamp(range/190f,.1f,.43f)*(1f-Mathf.InverseLerp(.68f,.91f,nose));
Vector3 predictedPoint=YakInterceptPoint237(lead);
Vector3 behindTarget=Vector3.ProjectOnPlane(target.Forward,Vector3.up).normalized;
// The offset puts the goal behind the target along its flattened heading. It fades in from range
// 19 to 42 and fades out as the nose dot goes from 0.6 to 0.86.
float lineOffset=Mathf.Clamp(range*.13f,2.5f,10.5f)*Mathf.InverseLerp(
19f,42f,range)*(1f-Mathf.InverseLerp(.6f,.86f,nose));
Vector3 desiredGoal=predictedPoint-behindTarget*lineOffset; desiredGoal.y=predictedPoint.y;
// The smoothed goal resets when the target changes. Otherwise it moves dt*5.5 of the way each
// call, which is 0.11 at dt 0.02.
if (yakGroupGoalTarget317!=target) { yakGroupGoalTarget317=target; yakGroupGoal317=desiredGoal; }
else yakGroupGoal317=Vector3.Lerp(yakGroupGoal317,desiredGoal,Mathf.Clamp01(dt*5.5f));
if (range<70f && nose<.77f) {
// Off the nose within 70 units, speed is capped from 26.5 at range 24 up to 31.5 at range 70.
float pace=Mathf.Lerp(26.5f,31.5f,Mathf.InverseLerp(24f,70f,range));
wantedSpeed=Mathf.Min(wantedSpeed,pace);
}
desiredY=yakGroupGoal317.y;
if (Time.time>=yakGroupNextGoalLog317) { yakGroupNextGoalLog317=Time.time+2f; Debug.Log("[MelsavelYakPursuit-v317] yak="+GetInstanceID()+" target="+target.GetInstanceID()+" gap="+range.ToString("F1")+" nose="+nose.ToString("F2")+" offset="+lineOffset.ToString("F1")+" goalGap="+Vector3.Distance(Center,yakGroupGoal317).ToString("F1")); }
return yakGroupGoal317;
}
private bool YakDuelClosingTurn236(float range,float nose,float dt)
{
// The turn counts as tightening when the target is within 16–96 units, the nose dot is below 0.82,
// and it is not improving faster than 0.19 per second. yakLastDuelNose updates on every call.
bool tightening=range>=16f && range<96f && nose<.82f && nose<=yakLastDuelNose+dt*.19f;
yakLastDuelNose=nose;
yakDuelStall=tightening?Mathf.Min(2f,yakDuelStall+dt):Mathf.Max(0f,yakDuelStall-dt*2f);
return yakDuelStall>=1.55f;
}
}
}
