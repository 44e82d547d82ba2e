/*
 * Keeps allied tanks that share the static liveTanks list from pushing into each other. They
 * yield, pass to one side, back off or reroute instead. UpdateFriendlyTraffic makes the decision
 * on each call. It first answers any room request (TryMakeSpace243), then finds the nearest ally
 * ahead with FriendlyInLane, and then follows it, takes a side passage (TryPassFriend), holds,
 * backs off under a pairing from YieldsTo251, or replans. Tanks coordinate by writing into each
 * other's fields: spaceRequester243/spaceRequestUntil243 for room requests and
 * pairedTank251/yielding251/pairUntil251 for head-on pairs. Start registers the tank in liveTanks
 * and OnDestroy removes it, so every scan only sees tanks between those two calls.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Returns the living same-team tank whose hull edge is nearest ahead along travel, within
        /// ahead units, inside a lane as wide as this tank's half-width plus the ally's projected
        /// half-width plus addedWidth. Each ally is treated as a rectangle that may be rotated, and
        /// its half-extents are projected onto this tank's travel and lateral axes. Returns null if
        /// no ally qualifies.
        /// </summary>
        private WW2TankStandOffAI FriendlyInLane(Vector3 travel, float ahead, float addedWidth = 0.65f)
        {
            Unit owner=unit as Unit;
            Vector3 forward=Horizontal(travel);
            // A non-Unit owner, a missing anchor or a travel vector with almost no horizontal part
            // gives null straight away.
            if(owner==null||anchor==null||forward.sqrMagnitude<0.01f)return null;
            Vector3 lateral=Vector3.Cross(Vector3.up,forward).normalized;
            WW2TankStandOffAI selected=null;
            // Starting one unit past the limit lets the first qualifying ally always be taken;
            // after that only a strictly closer hull replaces it.
            float selectedAhead=ahead+1f;
            for(int n=0;n<liveTanks.Count;n++)
            {
                WW2TankStandOffAI other=liveTanks[n];
                if(other==null||other==this||other.anchor==null||other.dead)continue;
                Unit ally=other.unit as Unit;
                if(ally==null||ally.data==null||ally.data.Dead||ally.Team!=owner.Team)continue;
                Vector3 ah=Horizontal(other.anchor.forward), al=Vector3.Cross(Vector3.up,ah);
                // Points from this anchor to the ally's hull centre, which sits halfway between
                // its front and rear extents. With front 3 and rear 2 the centre is 0.5 ahead of
                // its anchor and the half-length is 2.5.
                Vector3 offset=other.anchor.position+ah*((other.HullFront68-other.HullRear68)*.5f)-anchor.position;
                float length=(other.HullFront68+other.HullRear68)*.5f;
                // Projected half-extent of a rotated rectangle on one axis: |dot with heading|
                // times half-length plus |dot with side| times half-width. The next line does the
                // same for the lateral axis.
                float travelSpan=Mathf.Abs(Vector3.Dot(ah,forward))*length+Mathf.Abs(Vector3.Dot(al,forward))*other.EffectiveHalfWidth;
                float lateralSpan=Mathf.Abs(Vector3.Dot(ah,lateral))*length+Mathf.Abs(Vector3.Dot(al,lateral))*other.EffectiveHalfWidth;
                float gap=Vector3.Dot(offset,forward);
                // Allies whose far edge reaches no more than 0.55 ahead of this anchor are behind
                // or beside it and are ignored.
                if(gap+travelSpan<=.55f)continue;
                // Distance from this anchor to the ally's near edge, clamped at zero once they
                // overlap. With gap 6 and travelSpan 2, hullGap is 4.
                float hullGap=Mathf.Max(0f,gap-travelSpan);
                // Rejects allies at or beyond range, no closer than the current pick, outside the
                // lane sideways, or more than 5 units apart in height.
                if(hullGap>=ahead||hullGap>=selectedAhead||Mathf.Abs(Vector3.Dot(offset,lateral))>=EffectiveHalfWidth+lateralSpan+addedWidth||Mathf.Abs(offset.y)>5f)continue;
                selected=other;selectedAhead=hullGap;
            }
            return selected;
        }

        /// <summary>
        /// Route cost for passing through point near other tanks; the team is not compared. The
        /// clearance is measured to each tank's hull rectangle, using its front extent ahead of it
        /// and its rear extent behind. Each tank adds 6 per unit of clearance below own half-width
        /// plus 4, and the total is capped at 48. Example: half-width 1.5 and gap 2 add (5.5 - 2) *
        /// 6 = 21.
        /// </summary>
        private float FriendlyNodePenalty(Vector3 point)
        {
            Unit owner=unit as Unit;
            if(owner==null)return 0f;
            float cost=0f;
            for(int n=0;n<liveTanks.Count;n++)
            {
                WW2TankStandOffAI other=liveTanks[n];
                if(other==null||other==this||other.anchor==null||other.dead)continue;
                Unit ally=other.unit as Unit;
                if(ally==null||ally.data==null||ally.data.Dead)continue;
                Vector3 local=point-other.anchor.position;
                // Tanks more than 5 units higher or lower, or over 30 units away (squared 900),
                // add nothing.
                if(Mathf.Abs(local.y)>=5f||local.sqrMagnitude>900f)continue;
                Vector3 forward=Horizontal(other.anchor.forward);
                float longitudinal=Vector3.Dot(local,forward);
                float alongExtent=longitudinal>=0f?other.HullFront68:other.HullRear68;
                float alongClearance=Mathf.Max(0f,Mathf.Abs(longitudinal)-alongExtent);
                float lateralClearance=Mathf.Max(0f,Mathf.Abs(Vector3.Dot(local,Vector3.Cross(Vector3.up,forward)))-other.EffectiveHalfWidth);
                float gap=Mathf.Sqrt(alongClearance*alongClearance+lateralClearance*lateralClearance);
                cost+=Mathf.Max(0f,EffectiveHalfWidth+4f-gap)*6f;
            }
            return Mathf.Min(48f,cost);
        }

        /// <summary>
        /// Plans a two-waypoint detour around other: partialPass steps sideways and pass81 lies
        /// beyond the other's far edge. Up to four side candidates are tried. On success it writes
        /// the waypoints, opens a 10-second pass window, switches to Advance and returns true.
        /// Returns false when every candidate fails.
        /// </summary>
        private bool TryPassFriend(WW2TankStandOffAI other)
        {
            if(other==null||other.anchor==null||anchor==null||enemy==null)return false;
            Vector3 forward=Horizontal(anchor.forward);if(forward.sqrMagnitude<.01f)return false;
            Vector3 right=Vector3.Cross(Vector3.up,forward).normalized;
            Vector3 otherForward=Horizontal(other.anchor.forward), otherRight=Vector3.Cross(Vector3.up,otherForward);
            float otherLong=(other.HullFront68+other.HullRear68)*.5f;
            Vector3 offset=other.anchor.position-anchor.position+otherForward*((other.HullFront68-other.HullRear68)*.5f);
            float projectedWidth=Mathf.Abs(Vector3.Dot(right,otherForward))*otherLong+Mathf.Abs(Vector3.Dot(right,otherRight))*other.EffectiveHalfWidth;
            float projectedDepth=Mathf.Abs(Vector3.Dot(forward,otherForward))*otherLong+Mathf.Abs(Vector3.Dot(forward,otherRight))*other.EffectiveHalfWidth;
            // Sideways distance between centres needed to clear: own half-width plus the other's
            // projected half-width plus 1.35.
            float side=EffectiveHalfWidth+projectedWidth+1.35f;
            // Forward length of the detour: the other's centre distance plus its projected depth,
            // plus own rear extent plus 1, never less than 7. With 6 + 2.5 + 2 + 1 it is 11.5.
            float clear=Mathf.Max(7f,Vector3.Dot(offset,forward)+projectedDepth+HullRear68+1f);
            for(int attempt=0;attempt<4;attempt++)
            {
                // Attempts 0 and 2 go to the turnPreference side, 1 and 3 to the other; attempts 2
                // and 3 widen the offset by two own half-widths plus TankHalfWidth.
                int sign=(attempt&1)==0?turnPreference:-turnPreference, pass=sign;
                float lateral=Vector3.Dot(offset,right)+pass*(side+(attempt>=2?EffectiveHalfWidth*2f+TankHalfWidth:0f));
                // The side step starts at most 5 ahead, and no later than where own front would
                // meet the other's near edge.
                float partStart=Mathf.Clamp(Vector3.Dot(offset,forward)-projectedDepth-HullFront68,0f,5f);
                Vector3 partialPass=anchor.position+right*lateral+forward*partStart;
                Vector3 pass81=anchor.position+right*lateral+forward*clear;
                // A candidate is dropped if its first leg heads into range or either corner leg
                // (start to partialPass, partialPass to pass81) is not clear.
                if(WouldDriveIntoRange230(Horizontal(partialPass-anchor.position),false)||
                   !CornerLeg242(anchor.position,forward,partialPass)||
                   !CornerLeg242(partialPass,Horizontal(partialPass-anchor.position),pass81))continue;
                // With a global route active, the pass points are spliced in. Up to five upcoming
                // waypoints are scanned for the first one reachable from pass81; waypoints more
                // than 1.45 behind pass81 or within WaypointRadius of it are skipped.
                bool refreshing346=globalRouteActive121; int refreshFrom346=waypointIndex;
                if(refreshing346)
                {
                    int refreshTo346=Mathf.Min(waypoints.Count,waypointIndex+5);
                    for(;refreshFrom346<refreshTo346;refreshFrom346++)
                    {
                        if(Vector3.Dot(waypoints[refreshFrom346]-pass81,forward)<-1.45f)continue;
                        if(FlatDistance(pass81,waypoints[refreshFrom346])<WaypointRadius)continue;
                        if(CornerLeg242(pass81,Horizontal(pass81-partialPass),waypoints[refreshFrom346]))break;
                    }
                    // If none of the scanned waypoints can be reached, the candidate is abandoned
                    // and the next side is tried.
                    if(refreshFrom346==refreshTo346)continue;
                    // Removes the waypoints that the detour jumps over.
                    waypoints.RemoveRange(waypointIndex,refreshFrom346-waypointIndex);
                }
                // Inserting partialPass second at the same index puts it in front of pass81.
                if(refreshing346){waypoints.Insert(waypointIndex,pass81);waypoints.Insert(waypointIndex,partialPass);}
                else{waypoints.Clear();waypoints.Add(partialPass);waypoints.Add(pass81);waypointIndex=0;}
                // UpdateFriendlyTraffic returns early while trafficPassUntil lies ahead and
                // waypoints remain, so these values shield the detour from re-evaluation.
                lastTargetPosition=enemy.position;lastPlanTime=Time.time;trafficPassFriendId=other.GetInstanceID();nextPassPivot329=0f;trafficPassUntil=Time.time+10f;trafficYieldSince=-1f;trafficBlocker=null;
                trafficStatus=pass>0?"passing right":"passing left";SetMode(DriveMode.Advance,0f);desiredDirection=Horizontal(partialPass-anchor.position);NavEvent("Friendly traffic: taking a clear side passage");return true;
            }
            return false;
        }

        // Compound queue: a yielding nose cannot help if that nose is
        // itself mechanically stopped nose-to-nose with its own blocker.
        private bool StoppedQueueNeedsRoom331(WW2TankStandOffAI front)
        {
            // Walks up to six tanks along the chain of blockers. A stationary link that is
            // recovering or in WaitPath gives true. A moving, firing, targetless or non-owning
            // link gives false, as does a yield younger than 1.4s or a blocker that is not ahead,
            // not on the same level or not within bumper distance plus 10. Running out of depth
            // also gives false.
            for(int depth=0;depth<6;depth++)
            {
                if(front==null||front==this||front.body==null||front.anchor==null||!front.OwnsNavigation243()||front.holdingForShot||!front.hasTarget||new Vector2(front.body.velocity.x,front.body.velocity.z).sqrMagnitude>=.35f)return false;
                if(front.recoveryActive||front.mode==DriveMode.WaitPath)return true;
                if(front.mode!=DriveMode.Yield||front.trafficYieldSince<0f||Time.time-front.trafficYieldSince<1.4f)return false;
                WW2TankStandOffAI blocker=front.trafficBlocker;
                if(blocker==null||blocker.anchor==null||!SameRouteLevel369(blocker.anchor.position,front.anchor.position)||Vector3.Dot(Horizontal(blocker.anchor.position-front.anchor.position),Horizontal(front.anchor.forward))<.4f||FlatDistance(blocker.anchor.position,front.anchor.position)>front.HullFront68+blocker.HullRear68+10f)return false;
                front=blocker;
            }
            return false;
        }
        /// <summary>
        /// Asks the first ally found within the given length plus own rear extent in the back
        /// direction to make room for 3 seconds. Allies that are recovering, firing, not owning
        /// navigation or without a target are not asked.
        /// </summary>
        private void AskAllyForRearSpace243(Vector3 back,float length)
        {
            WW2TankStandOffAI blocker=FriendlyInLane(back,length+HullRear68,0.65f);
            if(blocker==null||blocker.recoveryActive||blocker.holdingForShot||!blocker.OwnsNavigation243()||!blocker.hasTarget)return;
            // An unexpired request from a tank with a lower instance ID is kept, so among
            // competing requesters the lowest ID wins.
            if(Time.time<blocker.spaceRequestUntil243&&blocker.spaceRequester243!=null&&blocker.spaceRequester243.GetInstanceID()<GetInstanceID())return;
            blocker.spaceRequester243=this;blocker.spaceRequestUntil243=Time.time+3f;
        }

        /// <summary>
        /// Answers a pending room request by moving away from the requester, either backing or
        /// driving forward along facing. Returns true once a movement has been started.
        /// </summary>
        private bool TryMakeSpace243(Vector3 facing)
        {
            WW2TankStandOffAI requester=spaceRequester243;
            // Requests are ignored once expired, during the 2.5s response cooldown, while either
            // tank is firing, or while this tank moves faster than about 0.8 horizontally (squared
            // 0.65).
            if(requester==null||requester.dead||requester.anchor==null||!requester.OwnsNavigation243()||requester.holdingForShot||Time.time>=spaceRequestUntil243||Time.time<nextSpaceResponse243||holdingForShot||body==null||new Vector2(body.velocity.x,body.velocity.z).sqrMagnitude>.65f)return false;
            // The request only counts if this tank is still the first ally in the requester's rear
            // lane.
            if(requester.FriendlyInLane(-Horizontal(requester.anchor.forward),requester.HullRear68+7f,0.65f)!=this)return false;
            nextSpaceResponse243=Time.time+2.5f;Vector3 toRequester=Horizontal(anchor.position-requester.anchor.position);
            // Backing is chosen when reversing takes this tank away from the requester (dot above
            // 0.4); otherwise it must drive forward.
            bool backOut=Vector3.Dot(-facing,toRequester)>.4f;
            Vector3 travel=backOut?-facing:facing;if(Vector3.Dot(travel,toRequester)<=.4f||StalledHere242(travel)||(!backOut&&WouldDriveIntoRange230(travel,false)))return false;
            float length=0f;
            // Uses the first length from trafficRoomLengths331 that StageLane242 accepts. Forward
            // moves skip lengths under 3.5.
            for(int n=0;n<trafficRoomLengths331.Length;n++){float candidate331=trafficRoomLengths331[n];if(!backOut&&candidate331<3.5f)continue;if(StageLane242(facing,backOut,candidate331)){length=candidate331;break;}}
            // If no lane is staged while backing, and a third tank sits behind facing the same
            // way, the request is passed down the queue to it.
            if(length<=0f)
            {
                WW2TankStandOffAI rearBlocker=backOut
                    ?FriendlyInLane(-facing,HullRear68+3.5f,0.65f):null;
                if(rearBlocker!=null&&rearBlocker!=requester&&
                   Vector3.Dot(Horizontal(rearBlocker.anchor.forward),facing)>.65f&&
                   Vector3.Dot(rearBlocker.anchor.position-anchor.position,-facing)>1f)
                    AskAllyForRearSpace243(-facing,3.5f);
                return false;
            }
            CancelGlobalRoute121(true);
            if(backOut)BeginTrafficReverse243(facing,length);
            else
            {
                waypoints.Clear();waypointIndex=0;waypoints.Add(anchor.position+facing*length);lastTargetPosition=enemy.position;lastPlanTime=Time.time;
                trafficPassUntil=Time.time+3f;trafficPassFriendId=requester.GetInstanceID();desiredDirection=facing;forwardBlocked=turningLaneBlocked0935=false;SetMode(DriveMode.Advance,0f);
            }
            // The request is consumed only on success; on failure it stays until it expires and is
            // retried after the cooldown.
            spaceRequester243=null;TraceNavigation243("making room for #"+requester.GetInstanceID()+(backOut?" by backing":" on checked forward lane")+" length="+length.ToString("F2")+" [v331]");return true;
        }

        /// <summary>
        /// Starts a traffic reverse through the recovery state. It clears waypoints and the global
        /// route, resets the recovery samples, and sets reverseGoal to length with
        /// trafficBacking228 raised so paired tanks hold still.
        /// </summary>
        private void BeginTrafficReverse243(Vector3 forward,float length)
        {
            recoveryBeganAt0931235=Time.time;recoveryActive=true;escapingWall=false;stugHoldingPosition=false;waypoints.Clear();waypointIndex=0;globalRouteActive121=false;
            reverseHeading=forward;recoveryOrigin=recoverySamplePosition=anchor.position;recoverySampleTime=Time.time;rearUnstickRetries=0;trafficBacking228=true;reverseGoal=length;
            jamStatus0937="yielding backward for recovering teammate";currentThrottle=blockedSeconds=0f;rearClear=true;nextRearProbe=Time.time;trafficYieldSince=-1f;
            trafficStatus="backing to free ally";trafficBackouts09311++;cornerTrafficStatus09311="friendly traffic: checked rear clearance";
            SetMode(DriveMode.Reverse,5.5f);
        }

        /// <summary>
        /// Clears this pairing, and the partner's only if it still points back here, so a partner
        /// that has paired with a third tank keeps that pairing.
        /// </summary>
        private void ClearTrafficPair265()
        {
            WW2TankStandOffAI partner=pairedTank251;
            pairedTank251=null;pairUntil251=0f;yielding251=false;
            if(partner!=null&&partner.pairedTank251==this)
            {
                partner.pairedTank251=null;partner.pairUntil251=0f;partner.yielding251=false;
            }
        }
        private bool CanGiveGround340()
        {
            // A tank that is firing, recovering or not owning navigation cannot give ground.
            if(anchor==null||body==null||holdingForShot||recoveryActive||!OwnsNavigation243())return false;
            Vector3 forward=Horizontal(anchor.forward);
            // The tank can give ground if it can reverse 2.6, 1.2 or 0.85 and
            // is not stalled backward.
            return !StalledHere242(-forward)&&(SafeReverse(forward,2.6f,false,false)||SafeReverse(forward,1.2f,false,false)||SafeReverse(forward,0.85f,false,false));
        }
        /// <summary>
        /// Decides which of two tanks yields and stores the result on both for 4 seconds, so both
        /// reach the opposite answer. If exactly one can give ground, that one yields; otherwise
        /// the higher instance ID yields. With IDs 10 and 12 both able, 12 yields.
        /// </summary>
        private bool YieldsTo251(WW2TankStandOffAI other)
        {
            if(pairedTank251==other&&other.pairedTank251==this&&Time.time<pairUntil251)return yielding251;
            bool iCanGive=CanGiveGround340(),theyCanGive=other.CanGiveGround340();
            // The ability checks run first, then any pairing either tank held with a third tank is
            // dropped.
            ClearTrafficPair265();other.ClearTrafficPair265();
            yielding251=iCanGive!=theyCanGive?iCanGive:GetInstanceID()>other.GetInstanceID();
            other.yielding251=!yielding251;pairedTank251=other;other.pairedTank251=this;
            pairUntil251=other.pairUntil251=Time.time+4f;return yielding251;
        }
        /// <summary>
        /// Returns true when traffic handling controls the tank this call (holding, yielding or
        /// backing) and false to let normal driving run. Recovery, reverse, contact relief and
        /// pre-wall manoeuvres skip it entirely.
        /// </summary>
        private bool UpdateFriendlyTraffic()
        {
            if(anchor==null||!hasTarget||enemy==null||recoveryActive||mode==DriveMode.ContactRelief||mode==DriveMode.Reverse||preWallBacking0931239||preWallTurning0931238)return false;
            // While a pass window is open and waypoints remain, the detour is left alone; once
            // they are used up the window closes.
            if(trafficPassUntil>Time.time)
            {
                if(waypointIndex<waypoints.Count)return false;
                trafficPassUntil=0f;trafficPassFriendId=0;
            }
            Vector3 forward=Horizontal(anchor.forward);
            // A partner that is disabled, dead or no longer owning navigation ends the pairing.
            if(pairedTank251!=null&&(!pairedTank251.isActiveAndEnabled||pairedTank251.dead||!pairedTank251.OwnsNavigation243()))ClearTrafficPair265();
            // When the partner is the one yielding and is already backing, this tank holds still
            // so it does not close the gap.
            if(pairedTank251!=null&&pairedTank251.pairedTank251==this&&Time.time<pairUntil251&&!yielding251&&pairedTank251.trafficBacking228)
            {
                if(mode!=DriveMode.Yield)SetMode(DriveMode.Yield,0f);
                return true;
            }
            if(TryMakeSpace243(forward))return true;
            // Looks ahead at least 9.5, or front extent plus 8.
            WW2TankStandOffAI front=FriendlyInLane(forward,Mathf.Max(9.5f,HullFront68+8f),0.65f);
            if(front==null)
            {
                trafficBlocker=null;trafficYieldSince=-1f;trafficStatus="clear";
                if(mode==DriveMode.Yield){SetMode(DriveMode.Advance,0f);nextProbe=0f;nextStuGNavProbe=0f;NavEvent("Friendly lane clear; advancing");}
                return false;
            }
            // Changing blocker restarts the yield timer.
            if(trafficBlocker!=front)trafficYieldSince=-1f;trafficBlocker=front;
            // After more than 1.4s of yielding, with a wall contact recorded within 1.5s and
            // within 1 unit of where it happened, a nearly stopped tank tries a short backout, at
            // most every 2s.
            if(!holdingForShot&&trafficYieldSince>=0f&&Time.time-trafficYieldSince>1.4f&&Time.time>=nextTrafficMakeRoom0934&&Time.time-recentWallTime077<1.5f&&body!=null&&
               FlatDistance(anchor.position,recentWallTankPosition0931288)<1f)
            {
                if(new Vector2(body.velocity.x,body.velocity.z).sqrMagnitude<.25f){nextTrafficMakeRoom0934=Time.time+2f;if(TryShortBackout0939("verified scenery contact while yielding",false)){return true;}}
            }
            // An ally over 7 ahead that is advancing faster than 1.1 forward, within 0.45 of
            // cruise speed, is followed instead of yielded to.
            if(Vector3.Dot(front.anchor.position-anchor.position,forward)>7f&&front.mode==DriveMode.Advance&&front.body!=null&&body!=null&&Vector3.Dot(front.body.velocity,forward)>1.1f&&UnifiedCruiseSpeed09310()-Vector3.Dot(front.body.velocity,forward)<.45f){trafficYieldSince=-1f;trafficStatus="following moving ally";if(mode==DriveMode.Yield)SetMode(DriveMode.Advance,0f);return false;}
            bool facesMe=Vector3.Dot(forward,Horizontal(front.anchor.forward))<-.5f;
            bool mutualQueue=front.trafficBlocker==this&&(front.mode==DriveMode.Yield||front.mode==DriveMode.WaitPath)&&!front.holdingForShot;
            // canPass is true only in a head-on or mutual queue where YieldsTo251 makes this tank
            // the yielder. Otherwise a side passage is tried at most every 1.35s, and success
            // returns false so the new waypoints are driven.
            bool canPass=(facesMe||mutualQueue)&&YieldsTo251(front);
            if(!canPass&&Time.time>=nextTrafficPassTry){nextTrafficPassTry=Time.time+1.35f;if(TryPassFriend(front))return false;}
            if(trafficYieldSince<0f)trafficYieldSince=Time.time;
            if(mode!=DriveMode.Yield&&mode!=DriveMode.WaitPath)SetMode(DriveMode.Yield,0f);
            trafficStatus=canPass?"yield head-on":"yield behind ally";NavEvent("Friendly tank ahead: holding instead of pushing");currentThrottle=0f;forwardBlocked=false;blockedSeconds=0f;
            // The front tank counts as recovering when its reverse or contact-relief travel points
            // toward this tank (dot above 0.38).
            bool recovering=front.recoveryActive&&(front.mode==DriveMode.Reverse||front.mode==DriveMode.ContactRelief)&&Vector3.Dot(Horizontal(anchor.position-front.anchor.position),front.mode==DriveMode.Reverse?-front.reverseHeading:front.contactReliefTravel077)>.38f;
            bool queuedBehindWaiter=mutualQueue&&canPass&&front.trafficBlocker==this&&!front.holdingForShot;
            bool waitingFrontYields=front.mode==DriveMode.WaitPath&&front.body!=null&&new Vector2(front.body.velocity.x,front.body.velocity.z).sqrMagnitude<.35f&&!front.holdingForShot&&(!facesMe||canPass)&&FlatDistance(anchor.position,front.anchor.position)<HullFront68+front.HullRear68+3f&&Vector3.Dot(Horizontal(anchor.position-front.anchor.position),-Horizontal(front.anchor.forward))>.5f;
            bool compoundFrontYields=!facesMe&&Vector3.Dot(forward,Horizontal(front.anchor.forward))>.65f&&Vector3.Dot(Horizontal(anchor.position-front.anchor.position),-Horizontal(front.anchor.forward))>.5f&&StoppedQueueNeedsRoom331(front);
            // Any of these cases makes this tank back off, provided the front tank is nearly
            // stopped, this tank has yielded over 1.4s, and 3s have passed since the last attempt.
            if((recovering||queuedBehindWaiter||waitingFrontYields||compoundFrontYields)&&front.body!=null&&new Vector2(front.body.velocity.x,front.body.velocity.z).sqrMagnitude<.35f&&Time.time-trafficYieldSince>1.4f&&Time.time>=nextTrafficMakeRoom0934)
            {
                nextTrafficMakeRoom0934=Time.time+3f;
                // Use the longest reverse that is verified safe, trying 4.5, then 2.6, then 1.6,
                // then 0.85. Use 0 if the tank is stalled going backward.
                float rearRoom=StalledHere242(-forward)?0f:SafeReverse(forward,4.5f,false,false)?4.5f:SafeReverse(forward,2.6f,false,false)?2.6f:SafeReverse(forward,1.6f,false,false)?1.6f:SafeReverse(forward,0.85f,false,false)?0.85f:0f;
                // With no rear room and not head-on, the request passes to the tank behind.
                if(rearRoom<=.01f&&!facesMe)AskAllyForRearSpace243(-forward,3.5f);
                if(rearRoom>.01f)
                {
                    BeginTrafficReverse243(forward,rearRoom);NavEvent("Backing away so recovering ally can reverse");TraceNavigation243("[v331] checked traffic withdrawal "+rearRoom.ToString("F2")+"u; front #"+front.GetInstanceID());return true;
                }
                // With no straight rear room, a short backout is tried as the last option.
                if(rearRoom<=.01f&&TryShortBackout0939("friendly bottleneck",false))
                {
                    trafficBackouts09311++;trafficBacking228=true;trafficStatus="diagonal backout to free ally";cornerTrafficStatus09311="friendly bottleneck: alternate rear exit";return true;
                }
            }
            // When not the head-on yielder and held for over 2.5s, a path toward the enemy is
            // replanned at most every 3s. Success opens a 9s pass window.
            if(!canPass&&Time.time-trafficYieldSince>2.5f&&Time.time>=trafficNextFallback)
            {
                trafficNextFallback=Time.time+3f;Vector3 enemyDirection=Horizontal(enemy.position-anchor.position);
                if(enemyDirection.sqrMagnitude>.01f&&PlanPath(enemyDirection,FlatDistance(anchor.position,enemy.position),true)&&waypoints.Count>0)
                {
                    trafficPassUntil=Time.time+9f;trafficPassFriendId=front.GetInstanceID();trafficStatus="rerouting around ally";SetMode(DriveMode.Advance,0f);desiredDirection=Horizontal(waypoints[0]-anchor.position);return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when any ally lies within distance plus own rear extent behind along backward.
        /// </summary>
        private bool FriendlyBlocksRear(Vector3 backward,float distance)
        {
            return FriendlyInLane(backward,distance+HullRear68,0.65f)!=null;
        }

        /// <summary>
        /// The Unit component is found by type name. The heaviest non-kinematic rigidbody becomes
        /// body, and its transform the anchor. Instance-ID parity sets turnPreference, and the tank
        /// joins liveTanks. Static flags limit the startup logs to one per session.
        /// </summary>
        private void Start()
        {
            MonoBehaviour[] all=GetComponents<MonoBehaviour>();
            foreach(MonoBehaviour item in all)if(item!=null&&item.GetType().Name=="Unit"){unit=item;break;}
            nativeStride232=GetComponent<MovementHandler>();nativeWheels232=GetComponent<WheelMovementHandler>();
            anchor=transform;Rigidbody[] bodies=GetComponentsInChildren<Rigidbody>(true);float mass=-1f;
            foreach(Rigidbody item in bodies)if(item!=null&&!item.isKinematic&&item.mass>mass){body=item;mass=item.mass;}
            if(body!=null)anchor=body.transform;turnPreference=((GetInstanceID()&1)==0)?1:-1;lastPosition=anchor.position;watchdogPosition=anchor.position;watchdogTime=Time.time;lastSample=Time.time;liveTanks.Add(this);
            if(!nav369StartupLogged){nav369StartupLogged=true;UnityEngine.Debug.Log("[MelsavelTrack369] Navigation refinements loaded; local turn observation and floor-aware route memory; existing motor retained.");}
            float groundY;terrainKnown=GroundY(anchor.position,out groundY,false);ScanSolidColliders069();
            Debug.Log("[MelsavelNav190] "+Kind+" EXPERIMENTAL narrow-phase static hull overlap classification loaded; zero-motor jams use existing physical recovery, free lanes use route replanning.");
            Debug.Log("[MelsavelNav068] "+Kind+" unified recovery, non-blocking cannon and friendly traffic control active; body="+(body==null?"none":body.name));
            Debug.Log("[MelsavelNav82] "+Kind+" planned corners use 0.55-0.65u clearance margin; physics and v74 hooks unchanged.");
            {if(!firingHoldStartupLogged178){firingHoldStartupLogged178=true;Debug.Log("[MelsavelHold-v178] Firing-range Hold uses temporary X/Z physics parking for non-StuG tanks.");}if(!ai179StartupLogged){ai179StartupLogged=true;Debug.Log("[MelsavelAI-v179] EXPERIMENTAL zero-throttle turn/corridor deadlock watchdog active; v178 firing parking unchanged.");}}
        }

        /// <summary>
        /// Releases navigation ownership, pairing, route, native drive and parking locks. Removal
        /// from liveTanks happens only in OnDestroy.
        /// </summary>
        private void OnDisable()
        {
            navigationOwned243=false;ResetMeasuredStall368(false);ResetPanzerIIMobile290();ClearTrafficPair265();InvalidateGroundSample265();ResetMotorObservation265();lastHullCollider263=null;lastHullContext263=null;lastHullBlockerAt150=-100f;CancelGlobalRoute121(true);RestoreNativeDrive232();rangeBrake232=false;ReleaseFiringHoldXZ178();ReleaseStuGParkingLock0931216();
        }
        private void OnDestroy()
        {
            ClearTrafficPair265();RestoreNativeDrive232();ReleaseFiringHoldXZ178();ReleaseStuGParkingLock0931216();
            // The footprint query helper is a separate GameObject, so it is destroyed here along
            // with the tank.
            if(footprintQuery329!=null)UnityEngine.Object.Destroy(footprintQuery329.gameObject);
            liveTanks.Remove(this);
        }

        /// <summary>
        /// Repeated identical messages are dropped; a new one records its time and is logged only
        /// when diagnostics are verbose.
        /// </summary>
        private void NavEvent(string message)
        {
            if(lastNavAction==message)return;
            lastNavAction=message;lastNavActionAt=Time.time;
            if(MelsavelDiagnostics.Verbose)Debug.Log("[MelsavelNav066] "+Kind+": "+message);
        }
        private void RecoveryRejected0931235(string action,string reason)
        {
            // An identical action and reason within 0.65s returns early without refreshing the
            // timestamp.
            if(lastRejectedAction0931235==action&&lastRejectedReason0931235==reason&&Time.time-lastRejectedAt0931235<.65f)return;
            lastRejectedAction0931235=action;lastRejectedReason0931235=reason;lastRejectedAt0931235=Time.time;
        }
        private bool IsRecentFailedPivot0931235(Vector3 heading)
        {
            // True for 12s after a failed pivot when the tank is within 3.8 of that spot and
            // heading nearly the same way (dot above 0.91).
            return anchor!=null&&heading.sqrMagnitude>.01f&&Time.time-failedPivotAt0931235<12f&&FlatDistance(anchor.position,failedPivotSpot0931235)<3.8f&&Vector3.Dot(heading.normalized,failedPivotHeading0931235)>.91f;
        }
        public static void CycleColliderFocus069()
        {
            // Advances the focus index cyclically; with 3 tanks, index 2 wraps to 0.
            if(liveTanks.Count==0)return;debugFocusIndex069=(debugFocusIndex069+1)%liveTanks.Count;
            WW2TankStandOffAI selected=SelectedColliderTank069();if(selected!=null)Debug.Log("[MelsavelCollider069] F10 selected "+selected.Kind+" ("+(debugFocusIndex069+1)+"/"+liveTanks.Count+").");
        }
        public static bool IsDebugFocusTank087(WW2TankStandOffAI tank){return tank!=null&&SelectedColliderTank069()==tank;}
    }
}
