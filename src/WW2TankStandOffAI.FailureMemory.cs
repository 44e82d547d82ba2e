/*
 * Decides whether a tank should stay parked because a target is already within main-gun range, and
 * remembers places and headings where movement failed so later route choices can avoid them.
 * CanHoldAtGameRange288 rescans for an in-range witness on a short, staggered timer and caches the
 * answer in the rangeHold fields. WouldDriveIntoRange230 reads those fields, together with
 * InStandOffBand230, to refuse drive directions that push further into range. EnterClearShotHold
 * and ExitClearShotHold move the tank in and out of Hold through SetMode. The failedApproaches
 * list is filled by the Remember methods and read by FailurePenalty, StalledAt329 and
 * KnownFailedCornerAhead0931219; new entries go to the end, and the first entry is dropped once
 * ten are stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Returns whether the hull may stay parked for a shot, and leaves rangeHoldUnit288 set to
        /// the witness or blocker behind that answer.
        /// </summary>
        private bool CanHoldAtGameRange288()
        {
            // Any of these cases wipes the cached hold state and sets nextRangeRoster288 to zero,
            // so the next call that passes this check starts a fresh scan at once.
            if (Kind == WW2TankKind.StuGIII || (recoveryActive && (mode == DriveMode.ContactRelief || mode == DriveMode.Reverse)) || MelsavelBattlePhase.Current != MelsavelBattlePhase.Battle || dead || !hasTarget || enemy == null || anchor == null)
            {
                nextRangeRoster288 = 0f;
                rangeHoldAvailable289 = false;
                rangeHoldUnit288 = null;
                rangeHoldBlocker312 = null;
                rangeHoldLastOpen312 = float.NegativeInfinity;
                rangeHoldSceneBlockedSince289 = -1f;
                SetRangeSceneBlocked289(false);
                return false;
            }
            Unit firing = unit as Unit;
            float range = MelsavelTankRanges.ForVehicle(Kind, unit as Unit);
            Unit focus = rangeHoldUnit288;
            // The cached answer is reused until the timer runs out, but only while it is a
            // negative answer without a static block, or while the remembered unit is still a live
            // contact; otherwise the scan runs early.
            if (Time.time < nextRangeRoster288 && ((!rangeHoldAvailable289 && !rangeHoldStaticBlocked289) || LiveRangeContact312(focus, firing)))
            {
                return rangeHoldAvailable289;
            }
            // The interval is 0.25 s plus 0.025 s for each step of the instance ID modulo 5. For
            // example, an ID of 1237 gives 1237 % 5 = 2, so the interval is 0.30 s; tanks with
            // different IDs rescan on different frames.
            nextRangeRoster288 = Time.time + 0.25f + (Mathf.Abs(GetInstanceID()) % 5) * 0.025f;
            Unit currentCandidate = CurrentFiringHoldTarget0931259();
            Unit blocker = null;
            rangeHoldUnit288 = null;
            rangeHoldBlocker312 = null;
            // The cheapest candidates are tried first: the previous focus, then the current firing
            // target, then the ground target, skipping any unit already tried. blocker is passed
            // by ref through every attempt, so whatever the last failing check stored is what
            // remains.
            bool witnessed = TryRangeWitness289(focus, firing, range, ref blocker) ||
                (currentCandidate != focus && TryRangeWitness289(currentCandidate, firing, range, ref blocker)) ||
                (groundTargetUnit != currentCandidate && groundTargetUnit != focus && TryRangeWitness289(groundTargetUnit, firing, range, ref blocker));
            if (!witnessed)
            {
                // The whole roster is scanned only when none of the three favoured units
                // qualified, and the scan stops at the first unit that does.
                foreach (Unit candidate in MelsavelUnitRoster.All())
                {
                    if (candidate != currentCandidate && candidate != groundTargetUnit && candidate != focus &&
                        TryRangeWitness289(candidate, firing, range, ref blocker))
                    {
                        witnessed = true;
                        break;
                    }
                }
            }
            if (witnessed)
            {
                rangeHoldBlocker312 = null;
                // Recording the open time here starts the 0.9 s grace window used below when a
                // later scan finds nothing.
                rangeHoldLastOpen312 = Time.time;
                rangeHoldAvailable289 = RangeSceneAllowsHold289(false, holdingForShot);
                return rangeHoldAvailable289;
            }
            // When no blocker was reported and the tank is already holding, the hold survives a
            // failed scan for up to 0.9 s if the old focus is still within range plus 2.5 units.
            if (blocker == null && holdingForShot && Time.time - rangeHoldLastOpen312 < 0.9f &&
                InGameRange288(focus, firing, range + 2.5f, out _, out _))
            {
                rangeHoldUnit288 = focus;
                rangeHoldAvailable289 = true;
                return true;
            }
            // The blocker, possibly null, becomes the remembered unit. With no blocker the scene
            // check still runs with both flags false, but its result is thrown away and the hold
            // is refused.
            rangeHoldUnit288 = blocker;
            if (blocker != null)
            {
                rangeHoldAvailable289 = RangeSceneAllowsHold289(true, holdingForShot);
            }
            else
            {
                RangeSceneAllowsHold289(false, false);
                rangeHoldAvailable289 = false;
            }
            return rangeHoldAvailable289;
        }
        /// <summary>
        /// Logs only when the parked state changes, so repeated calls with the same value write one
        /// line.
        /// </summary>
        private void ReportRangeHold288(bool parked)
        {
            if (rangeHoldLogged288 == parked) return;
            rangeHoldLogged288 = parked;
            Debug.Log("[MelsavelRangeHold-v312] " + Kind + "#" + GetInstanceID() +
                (parked ? " PARKED: firing range" : " RELEASED: range hold unavailable") +
                " witness=" + (rangeHoldUnit288 != null ? rangeHoldUnit288.GetInstanceID().ToString() : "none") +
                " staticSceneBlocked=" + rangeHoldStaticBlocked289 +
                " blocker=" + (rangeHoldBlocker312 != null ? rangeHoldBlocker312.name : "none") +
                " recovery=" + recoveryActive);
        }
        /// <summary>
        /// True when a live enemy ground unit's gun aim point is within main-gun range of the
        /// muzzle, with inward set to the flat direction from anchor to aim point. A target on the
        /// same team, a dead target, an aircraft, a target more than range plus 10 from the anchor,
        /// or an aim point almost straight overhead all return false.
        /// </summary>
        private bool InStandOffBand230(Unit target,out Vector3 inward)
        {
            inward=Vector3.zero;
            Unit firing=unit as Unit;
            if(target==null||firing==null||target.Team==firing.Team||target.data==null||target.data.Dead||MelsavelGroundTargeting.IsAircraft(target)) return false;
            Vector3 aim=cannonVisual094!=null?cannonVisual094.GunAim246(target):WW2TankVisual.MainGunAim230(Kind,target);
            float maxRange=MelsavelTankRanges.ForVehicle(Kind, unit as Unit);
            if(Vector3.Distance(anchor.position,aim)>maxRange+10f) return false;
            inward=Horizontal(aim-anchor.position);
            if(inward.sqrMagnitude<0.01f) return false;
            if(cannonVisual094==null) cannonVisual094=GetComponent<WW2TankVisual>();
            Vector3 muzzle;
            // A parked tank gets the smaller margin, so it stays parked near the edge of range
            // instead of toggling. For example, with a range of 50 a moving tank needs the muzzle
            // within 48.75, while a holding one only needs 49.65.
            float shotMargin = holdingForShot ? 0.35f : 1.25f;
            // The hold muzzle pose is tried first; if it is out of range, the aimed muzzle pose
            // gets a second chance. With no visual, a point one unit above the anchor is tested
            // against a fixed 3-unit margin instead.
            if (cannonVisual094!=null && cannonVisual094.TryGetMainGunHoldMuzzle0931259(aim,out muzzle))
            {
                if(Vector3.Distance(muzzle,aim)<=maxRange-shotMargin) return true;
                return cannonVisual094.TryGetAimedMainGunMuzzle230(aim,out muzzle) &&
                    Vector3.Distance(muzzle,aim)<=maxRange-shotMargin;
            }
            return Vector3.Distance(anchor.position+Vector3.up,aim)<=maxRange-3f;
        }
        /// <summary>
        /// True for non-StuG tanks when the last scan ended statically blocked and its remembered
        /// unit is still a live contact; WouldDriveIntoRange230 then uses its covered-range rule.
        /// </summary>
        private bool CoveredRange312()
        {
            return Kind != WW2TankKind.StuGIII && rangeHoldStaticBlocked289 &&
                LiveRangeContact312(rangeHoldUnit288, unit as Unit);
        }
        private bool WouldDriveIntoRange230(Vector3 direction,bool allowRecoveryCheck=false)
        {
            // Returning false here means the direction is allowed. Recovery suppresses the check
            // only when the caller did not pass allowRecoveryCheck.
            if(NavigationOwnsHull251()||Kind==WW2TankKind.StuGIII||dead||!hasTarget||PanzerIIMobileActive290()||anchor==null||enemy==null||(recoveryActive&&!allowRecoveryCheck)) return false;
            if (CoveredRange312())
            {
                // Driving toward an active tactical waypoint more than 1.2 units away, with a dot
                // product above 0.92, is never refused.
                if (tacticalWaypointActive0931217 && waypointIndex < waypoints.Count &&
                    FlatDistance(anchor.position, tacticalPoint0931217) > 1.2f &&
                    Vector3.Dot(direction, Horizontal(tacticalPoint0931217 - anchor.position)) > 0.92f) return false;
                Transform aim = MelsavelGroundTargeting.AimTransform(rangeHoldUnit288);
                if (aim == null) return false;
                Vector3 towardCover = aim.position - anchor.position;
                towardCover.y = 0f;
                // Probes one CoveredRangeProbe312 step along direction. The move is refused only
                // if the remaining flat offset to the covered unit would fall inside
                // CoveredRangeFraction312 of weapon range, and the step also shrinks that offset's
                // squared length by more than 0.04. A step away from the unit is therefore always
                // allowed.
                Vector3 coveredRemaining = towardCover - direction * CoveredRangeProbe312;
                float coveredLimit = MelsavelTankRanges.ForVehicle(Kind, unit as Unit) *
                    CoveredRangeFraction312;
                return coveredRemaining.sqrMagnitude < coveredLimit * coveredLimit &&
                    coveredRemaining.sqrMagnitude + 0.04f < towardCover.sqrMagnitude;
            }
            Unit current=CurrentFiringHoldTarget0931259();
            // A dot product above 0.035 means almost any component toward an in-range target
            // counts as driving into range. The three candidates are checked in turn, skipping
            // duplicates.
            if(InStandOffBand230(current,out var v) && Vector3.Dot(direction,v)>0.035f) return true;
            if(groundTargetUnit!=current && InStandOffBand230(groundTargetUnit,out v) && Vector3.Dot(direction,v)>0.035f) return true;
            return nearbyVisibleArmor230!=current && nearbyVisibleArmor230!=groundTargetUnit && InStandOffBand230(nearbyVisibleArmor230,out v) && Vector3.Dot(direction,v)>0.035f;
        }
        private void EnterClearShotHold(Vector3 towardsEnemy)
        {
            ResetMeasuredStall368(false);
            // The full teardown runs only on first entry or when the mode drifted from Hold; later
            // calls just refresh facing and clear the route state below. recoveryActive is cleared
            // first for non-StuG tanks, so only a recovering StuG skips the brake.
            if(!holdingForShot||mode!=DriveMode.Hold)
            {
                if(Kind!=WW2TankKind.StuGIII && recoveryActive)
                {
                    recoveryActive=escapingWall=forwardBlocked=false;
                    escapeRetryAt=0f;
                }
                CancelGlobalRoute121(true);
                CancelPreWallManeuver0931239();
                turnStageActive0931300=false;
                ai179GlobalPlanPending=false;
                SetMode(DriveMode.Hold,0f);
                if(body!=null&&!body.isKinematic&&!recoveryActive) BrakeHorizontalMotion();
            }
            holdingForShot=true;
            // A tactical flank route ends when its own firing lane exists.
            if(Kind!=WW2TankKind.StuGIII && tacticalWaypointActive0931217)
            {
                tacticalWaypointActive0931217=false;
                tacticalStatus0931217="firing lane secured";
            }
            NavEvent("Game range hold: hull stationary");
            desiredDirection=towardsEnemy;
            currentThrottle=0f;
            // Dropping waypoints and pushing lastPlanTime 10 s into the past leaves no route, so
            // movement after the hold has to plan anew.
            waypoints.Clear(); waypointIndex=0; planDeferred=false; lastPlanTime=-10f; noProgress=0f; blockedSeconds=0f;
        }
        private void ExitClearShotHold()
        {
            // Does nothing unless a hold is active, so calling it repeatedly is harmless.
            if(!holdingForShot) return;
            holdingForShot=false;
            NavEvent("Game range hold released: reassessing movement");
            stugHoldingPosition=false;
            // Returns to Advance only if not recovering and still in Hold; a StuG that has reached
            // its stand-off position stays in Hold.
            if(!recoveryActive&&mode==DriveMode.Hold)
            {
                if(Kind!=WW2TankKind.StuGIII || !stugStandOffReached0931210)
                    SetMode(DriveMode.Advance,0f);
            }
            nextProbe=0f;
            nextStuGNavProbe=0f;
            lastPlanTime=-10f;
            noProgress=0f;
        }
        private void ClearContactStage262(string reason)
        {
            contactRoute242=cornerExitActive309=cornerExitLaneClear309=false;
            cornerReturning310=cornerPivotClear310=false;
            noYawContactSlide173=false;
            stagedRearApproved150=0f;contactExtension0931=false;
            // The reason is written to the status only when a verified deadlock exit was actually
            // running.
            if(verifiedDeadlockExitActive192) verifiedDeadlockExitStatus192="ended: "+reason;
            verifiedDeadlockExitActive192=false;
        }
        private void InvalidateGroundSample265()
        {
            unifiedMotorNextLaneProbe09310=0f;unifiedMotorLaneClear09310=false;unifiedMotorLaneReason0931273="not sampled";
        }
        private void SetMode(DriveMode next,float seconds=0f)
        {
            // A real mode change discards the cached lane sample and the contact-route flags.
            if(next!=mode)
            {
                InvalidateGroundSample265();
                contactRoute242=cornerContactBackout299=false;
            }
            // This runs even when the mode is re-entered unchanged, so any mode except
            // ContactRelief clears the contact stage.
            if(next!=DriveMode.ContactRelief) ClearContactStage262("mode "+next);
            mode=next;
            // Every call restarts the mode timer and the progress baseline, including a call that
            // re-enters the same mode.
            modeStarted=Time.time;
            modeUntil=Time.time+seconds;
            lastPosition=anchor!=null?anchor.position:Vector3.zero;
            lastSample=Time.time;noProgress=0f;lastGoalDistance=-1f;lastGoalWaypointIndex=-1;
        }
        private void RememberBlockedReturn0931227(string reason)
        {
            if(anchor==null) return;
            // A jam remembered within 13 flat units, and still inside its 27 s window, is not
            // overwritten.
            if(Time.time<blockedReturnUntil0931227 && FlatDistance(anchor.position,blockedReturnPoint0931227)<13f) return;
            Vector3 heading=Horizontal(desiredDirection);
            if(heading.sqrMagnitude<0.01f) heading=Horizontal(anchor.forward);
            if(heading.sqrMagnitude<0.01f) return;
            // If a wall was touched within the last 1.7 s and the heading points away from it (dot
            // below 0.35), the into-wall direction replaces the heading.
            if(Time.time-recentWallTime077<1.7f && recentWallAway077.sqrMagnitude>0.01f)
            {
                Vector3 wallHeading=-recentWallAway077.normalized;
                if(Vector3.Dot(heading,wallHeading)<0.35f) heading=wallHeading;
            }
            blockedReturnHeading0931227=heading;
            blockedReturnPoint0931227=anchor.position+heading*3.2f;
            blockedReturnUntil0931227=Time.time+27f;
            blockedReturnStatus0931227="remembered jam: "+reason;
            NavEvent("Avoiding original blocked return lane after reverse");
        }
        private bool BlockedReturnLaneAhead0931227(Vector3 origin,Vector3 travel)
        {
            // True when travel runs along the remembered jam heading (dot at least 0.52) and the
            // jam point lies between 1.4 units behind and 20 ahead of origin. Its sideways offset
            // must also be under the larger of 2.2 half-widths and 4.5; for example, a half-width
            // of 1.5 gives 3.3, so 4.5 is used.
            if(Time.time>=blockedReturnUntil0931227 || blockedReturnHeading0931227.sqrMagnitude<0.01f || travel.sqrMagnitude<0.01f) return false;
            Vector3 direction=Horizontal(travel);
            if(Vector3.Dot(direction,blockedReturnHeading0931227)<0.52f) return false;
            Vector3 toJam=blockedReturnPoint0931227-origin; toJam.y=0f;
            float along=Vector3.Dot(toJam,direction);
            if(along<-1.4f || along>20f) return false;
            return (toJam-direction*along).magnitude<Mathf.Max(EffectiveHalfWidth*2.2f,4.5f);
        }
        private bool RouteRepeatsBlockedReturn0931227(Vector3 start)
        {
            if(Time.time>=blockedReturnUntil0931227) return false;
            Vector3 from=start;
            // Walks each route leg from start. A leg is flagged only if the jam point projects no
            // further along it than the leg length plus a half-width, so a jam beyond the leg's
            // end is left for later legs.
            for(int i=0;i<waypoints.Count;i++)
            {
                Vector3 to=waypoints[i];
                Vector3 travel=to-from;
                float length=FlatDistance(from,to);
                if(length>0.01f)
                {
                    Vector3 heading=Horizontal(travel);
                    if(BlockedReturnLaneAhead0931227(from,heading))
                    {
                        Vector3 toJam=blockedReturnPoint0931227-from; toJam.y=0f;
                        if(Vector3.Dot(toJam,heading)<=length+EffectiveHalfWidth) return true;
                    }
                }
                from=to;
            }
            return false;
        }
        private void TraceBlockedReturn0931227(string reason)
        {
            blockedReturnStatus0931227=reason;
            // The status updates on every call, but a log line is written at most once every 3 s.
            if(Time.time>=nextBlockedReturnLog0931227)
            {
                nextBlockedReturnLog0931227=Time.time+3f;
                NavEvent("Post-reverse route: "+reason);
            }
        }
        /// <summary>
        /// Points more than 5 units apart in height are never matched with each other.
        /// </summary>
        private static bool SameRouteLevel369(Vector3 a,Vector3 b) { return Mathf.Abs(a.y-b.y)<=5f; }
        private void RememberFailedApproach(string reason)
        {
            if(anchor==null) return;
            Vector3 heading=Horizontal(desiredDirection);
            if(heading.sqrMagnitude<0.01f) heading=Horizontal(anchor.forward);
            Vector3 place=anchor.position+heading*3.2f;
            // Iterates backwards so RemoveAt does not skip entries. Expired entries are pruned up
            // to the first match, which gains a strike (capped at 4) and a 42 s lifetime. With no
            // match, a new entry starts at one strike and 30 s.
            for(int i=failedApproaches.Count-1;i>=0;i--)
            {
                FailedApproach f=failedApproaches[i];
                if(f.ExpiresAt<Time.time) { failedApproaches.RemoveAt(i); continue; }
                if(SameRouteLevel369(f.Position,place) && FlatDistance(f.Position,place)<6f && Vector3.Dot(f.Heading,heading)>0.55f)
                {
                    f.Strikes=Mathf.Min(4,f.Strikes+1);
                    f.ExpiresAt=Time.time+42f;
                    failedApproaches[i]=f;
                    NavEvent("Avoiding failed approach ("+reason+")");
                    return;
                }
            }
            if(failedApproaches.Count>=10) failedApproaches.RemoveAt(0);
            failedApproaches.Add(new FailedApproach{ Position=place,Heading=heading,ExpiresAt=Time.time+30f,Strikes=1 });
            NavEvent("Remembered blocked approach ("+reason+")");
        }
        /// <summary>
        /// Like RememberFailedApproach, but it needs a closer heading match (0.7), gives at least 2
        /// strikes and sets a 5 s hard window. A nonzero translation also stores a 15 s physical
        /// record that StalledAt329 reads.
        /// </summary>
        private void RememberConfirmedStall150(Vector3 direction,string reason,Vector3 translation=default(Vector3))
        {
            if(anchor==null) return;
            Vector3 heading=Horizontal(direction);
            if(heading.sqrMagnitude<0.01f) return;
            Vector3 place=anchor.position+heading*3.2f;
            for(int i=failedApproaches.Count-1;i>=0;i--)
            {
                FailedApproach f=failedApproaches[i];
                if(f.ExpiresAt<=Time.time) { failedApproaches.RemoveAt(i); continue; }
                if(SameRouteLevel369(f.Position,place) && FlatDistance(f.Position,place)<6f && Vector3.Dot(f.Heading,heading)>0.7f)
                {
                    f.Strikes=Mathf.Min(4,Mathf.Max(2,f.Strikes+1));
                    f.ExpiresAt=Time.time+32f;
                    f.hardUntil251=Time.time+5f;
                    if (translation.sqrMagnitude>0.01f)
                    {
                        f.physicalUntil242=Time.time+15f;
                        f.physicalOrigin242=anchor.position;
                        f.physicalHeading242=Horizontal(translation);
                    }
                    failedApproaches[i]=f;
                    NavEvent("Physical exit failure memorized: "+reason);
                    return;
                }
            }
            if(failedApproaches.Count>=10) failedApproaches.RemoveAt(0);
            // A new entry stores origin and heading even for a zero translation, but
            // physicalUntil242 is then 0, so StalledAt329 ignores it.
            failedApproaches.Add(new FailedApproach
            {
                Position=place,
                Heading=heading,
                Strikes=2,
                physicalUntil242=translation.sqrMagnitude>0.01f ? Time.time+15f:0f,
                physicalOrigin242=anchor.position,physicalHeading242=Horizontal(translation),
                hardUntil251=Time.time+5f,
                ExpiresAt=Time.time+32f
            });
            NavEvent("Physical exit failure memorized: "+reason);
        }
        private bool StalledHere242(Vector3 travel) { return StalledAt329(anchor.position,travel); }
        /// <summary>
        /// True if any live physical record on the same level started within TankHalfWidth of at,
        /// and travel dotted with its recorded heading exceeds 0.82.
        /// </summary>
        private bool StalledAt329(Vector3 at,Vector3 travel)
        {
            for (int i=0;i<failedApproaches.Count;i++)
            {
                FailedApproach f=failedApproaches[i];
                if (f.physicalUntil242>Time.time &&
                    SameRouteLevel369(at,f.physicalOrigin242) &&
                    FlatDistance(at,f.physicalOrigin242)<TankHalfWidth &&
                    Vector3.Dot(travel,f.physicalHeading242)>0.82f)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Sums over live same-level entries within 11 units. Each entry adds a linear distance
        /// falloff, times 10 plus 15 for a matching direction, times its strikes, times its
        /// remaining life over 24 s (capped at 1). For example, d=5.5, dot 1, 2 strikes and 30 s
        /// left gives 0.5×25×2×1=25. The total is capped at 110.
        /// </summary>
        private float FailurePenalty(Vector3 place,Vector3 travel)
        {
            float penalty=0f;
            Vector3 heading=Horizontal(travel);
            for(int i=0;i<failedApproaches.Count;i++)
            {
                FailedApproach f=failedApproaches[i];
                if(f.ExpiresAt<=Time.time || !SameRouteLevel369(place,f.Position)) continue;
                float d=FlatDistance(place,f.Position);
                if(d>=11f) continue;
                float sameDirection=Mathf.Max(0f,Vector3.Dot(heading,f.Heading));
                penalty+=(1f-d/11f)*(10f+15f*sameDirection)*f.Strikes*Mathf.Clamp01((f.ExpiresAt-Time.time)/24f);
            }
            return Mathf.Min(110f,penalty);
        }
        /// <summary>
        /// Marks a corner as a predicted risk: a match within 6 units with dot above 0.65 gains a
        /// strike and 38 s; otherwise a new entry gets 1 strike and 32 s.
        /// </summary>
        private void RememberPredictedCorner0931219(Vector3 place,Vector3 direction)
        {
            Vector3 heading=Horizontal(direction);
            if(heading.sqrMagnitude<0.01f) return;
            for(int i=failedApproaches.Count-1;i>=0;i--)
            {
                FailedApproach f=failedApproaches[i];
                if(f.ExpiresAt<=Time.time) { failedApproaches.RemoveAt(i); continue; }
                if(SameRouteLevel369(f.Position,place) && FlatDistance(f.Position,place)<6f && Vector3.Dot(f.Heading,heading)>0.65f)
                {
                    f.Strikes=Mathf.Min(4,f.Strikes+1);
                    f.ExpiresAt=Time.time+38f;f.PredictedCorner0931219=true;
                    failedApproaches[i]=f; NavEvent("Predicted corner: avoiding repeated approach"); return;
                }
            }
            if(failedApproaches.Count>=10) failedApproaches.RemoveAt(0);
            failedApproaches.Add(new FailedApproach{Position=place,Heading=heading,ExpiresAt=Time.time+32f,Strikes=1,PredictedCorner0931219=true});
            NavEvent("Predicted corner: remembered blocked turn");
        }
        /// <summary>
        /// Only predicted-corner entries on the same level, 2.5 to 15 flat units away, lying ahead
        /// of toward and sharing its heading, count as known corners.
        /// </summary>
        private bool KnownFailedCornerAhead0931219(Vector3 toward)
        {
            if(Kind==WW2TankKind.StuGIII || anchor==null || toward.sqrMagnitude<0.01f) return false;
            for(int i=0;i<failedApproaches.Count;i++)
            {
                FailedApproach f=failedApproaches[i];
                if(f.ExpiresAt<=Time.time || !f.PredictedCorner0931219 || !SameRouteLevel369(anchor.position,f.Position)) continue;
                Vector3 toCorner=f.Position-anchor.position;toCorner.y=0f;
                float distance=toCorner.magnitude;
                if(distance<2.5f || distance>15f) continue;
                if(Vector3.Dot(toCorner/distance,toward)>0.74f && Vector3.Dot(f.Heading,toward)>0.68f) return true;
            }
            return false;
        }
        private bool TryEarlyCornerReroute0931219(Vector3 towardEnemy,float enemyDistance)
        {
            // Runs only while advancing along a route. It is throttled to one look every 0.48 s
            // and to one reroute every 3.4 s.
            if(Kind==WW2TankKind.StuGIII || !AdvancedNavigationEnabled || anchor==null || enemy==null || recoveryActive || mode!=DriveMode.Advance || waypointIndex>=waypoints.Count || Time.time<nextCornerLookahead0931219 || Time.time<nextCornerReroute0931219) return false;
            nextCornerLookahead0931219=Time.time+0.48f;
            Vector3 corner=waypoints[waypointIndex];
            float distance=FlatDistance(anchor.position,corner);
            if(distance<3.5f || distance>14f) return false;
            Vector3 inbound=Horizontal(corner-anchor.position);
            Vector3 outbound;
            // The outbound leg is the next waypoint. At the last waypoint it points toward the
            // enemy, but only off a tactical route and when the enemy is more than 10 units from
            // the corner.
            if(waypointIndex+1<waypoints.Count)
                outbound=Horizontal(waypoints[waypointIndex+1]-corner);
            else if(!tacticalWaypointActive0931217 && FlatDistance(enemy.position,corner)>10f)
                outbound=Horizontal(enemy.position-corner);
            else return false;
            if(inbound.sqrMagnitude<0.01f || outbound.sqrMagnitude<0.01f) return false;
            float bend=Vector3.Angle(inbound,outbound);
            // Only real turns are considered: bends under 38° are treated as straight, and bends
            // over 157° are not handled here.
            if(bend<38f || bend>157f) return false;
            Vector3 predicted=Horizontal(inbound+outbound);
            if(predicted.sqrMagnitude<0.01f) return false;
            // A prediction is not a failure while the rigid hull pose at the
            // corner remains clear.
            if(HullPoseClear(corner,predicted))
            {
                watchedCornerHits0931219=0;
                return false;
            }
            // Tests a corridor from 3.2 units before the corner to 4.2 units past it.
            Vector3 from=corner-inbound*3.2f;
            Vector3 to=corner+outbound*4.2f;
            if(CorridorClear(from,to,false)) return false;
            // Needs two risky samples at the same corner, within 4.5 units of each other and under
            // 2 s apart, before it acts.
            if(FlatDistance(watchedCorner0931219,corner)<4.5f && Time.time-watchedCornerAt0931219<2.0f)
                watchedCornerHits0931219++;
            else watchedCornerHits0931219=1;
            watchedCorner0931219=corner;watchedCornerAt0931219=Time.time;
            cornerLookaheadStatus0931219="corner risk "+watchedCornerHits0931219+"/2";
            if(watchedCornerHits0931219<2) return false;
            if(Time.time<nextAllowedPlanTime || Time.time<nextGlobalPlanTime)
            {cornerLookaheadStatus0931219="corner risk; planner busy";return false;}
            watchedCornerHits0931219=0;
            nextCornerReroute0931219=Time.time+3.4f;
            RememberPredictedCorner0931219(corner,inbound);
            // The old route is saved so that failed planning and a failed side detour restore it;
            // the corner stays remembered either way.
            var old=new List<Vector3>(waypoints);int oldIndex=waypointIndex;
            bool found=PlanPath(towardEnemy,enemyDistance,obstructedTarget);
            if(!found && !planDeferred) found=TrySideDetour(towardEnemy);
            if(!found) { waypoints.Clear();waypoints.AddRange(old);waypointIndex=oldIndex; }
            if(found && waypointIndex<waypoints.Count)
            {
                cornerLookaheadStatus0931219="early corner reroute";
                NavEvent("Corner predicted: chose safer route before contact");
                return true;
            }
            cornerLookaheadStatus0931219=planDeferred ? "corner remembered; planner cooldown":"corner remembered; old route retained";
            return false;
        }
        private bool PreWallYawSweepClear0931238(Vector3 facing,Vector3 exit)
        {
            return anchor!=null && PreWallYawSweepAt0931239(anchor.position,facing,exit);
        }
        private bool PreWallYawSweepAt0931239(Vector3 at,Vector3 facing,Vector3 exit)
        {
            return PlannedYawSweepWithMargin0931282(at,facing,exit,0f);
        }
        /// <summary>
        /// Returns the centre of mass in flat hull-local coordinates, clamped to the hull
        /// footprint, or zero without a body.
        /// </summary>
        private Vector3 HullPivotLocal180()
        {
            if(anchor==null || body==null) return Vector3.zero;
            Vector3 heading=Horizontal(anchor.forward);
            if(heading.sqrMagnitude<0.01f) return Vector3.zero;
            Vector3 local=Quaternion.Inverse(Quaternion.LookRotation(heading,Vector3.up))*(body.worldCenterOfMass-anchor.position);
            local.y=0f;
            local.x=Mathf.Clamp(local.x,-EffectiveHalfWidth,EffectiveHalfWidth);
            local.z=Mathf.Clamp(local.z,-HullRear68,HullFront68);
            return local;
        }
        private bool PlannedYawSweepWithMargin0931282(Vector3 at,Vector3 facing,Vector3 exit,float extraClearance)
        {
            Vector3 from=Horizontal(facing),to=Horizontal(exit);
            if(from.sqrMagnitude<0.01f || to.sqrMagnitude<0.01f) return false;
            // A turn under 0.05° is treated as no turn, so only the current pose is tested.
            if(Vector3.Angle(from,to)<0.05f) return HullPoseClearWithMargin0931282(at,from,extraClearance);
            // Evaluating only the endpoint misses a hull touching a wall on
            // the way round. Sweep a rigid hull model in small yaw steps.
            if(!HullPoseClearWithMargin0931282(at,from,extraClearance)) return false;
            Vector3 localPivot=HullPivotLocal180();
            Quaternion startRotation=Quaternion.LookRotation(from,Vector3.up);
            Vector3 pivot=at+startRotation*localPivot;
            float signedAngle=Vector3.SignedAngle(from,to,Vector3.up);
            float maxOffset=EffectiveHalfWidth+Mathf.Abs(localPivot.x);
            float maxRadius=Mathf.Max(HullFront68-localPivot.z,HullRear68+localPivot.z);
            float hullRadius=Mathf.Sqrt(maxOffset*maxOffset+maxRadius*maxRadius);
            // Rigid-hull rotational error is bounded by radius*deltaYaw.
            float yawSample=Mathf.Min(6f,2f*(0.13f+extraClearance)*Mathf.Rad2Deg/Mathf.Max(1f,hullRadius));
            int steps=Mathf.Max(1,Mathf.CeilToInt(Mathf.Abs(signedAngle)/yawSample));
            for(int i=1;i<=steps;i++)
            {
                Vector3 facingStep=Horizontal(Quaternion.AngleAxis(signedAngle*((float)i/steps),Vector3.up)*from);
                Quaternion steppedRotation=Quaternion.LookRotation(facingStep,Vector3.up);
                // The hull turns about the centre of mass, so its centre moves; height stays
                // pinned to at.y.
                Vector3 hullCenter=pivot-steppedRotation*localPivot;hullCenter.y=at.y;
                if(!HullPoseClearWithMargin0931282(hullCenter,facingStep,extraClearance)) return false;
            }
            return true;
        }
        private bool DepartureClear228(Vector3 at,Vector3 facing,Vector3 goal,float margin)
        {
            Vector3 desired=Horizontal(goal-at);
            if(!PlannedYawSweepWithMargin0931282(at,facing,desired,margin)) return false;
            Vector3 localPivot=HullPivotLocal180();
            // Gives the hull centre after pivoting about the centre of mass. If it moved less than
            // 0.25 units, the turn alone is enough; otherwise the lane from the new spot is swept
            // and checked again.
            Vector3 afterTurn=at+Quaternion.LookRotation(facing,Vector3.up)*localPivot-Quaternion.LookRotation(desired,Vector3.up)*localPivot;
            if(FlatDistance(afterTurn,at)<0.25f) return true;
            Vector3 lane=Horizontal(goal-afterTurn);
            return lane.sqrMagnitude>0.01f &&
                PlannedYawSweepWithMargin0931282(afterTurn,desired,lane,margin) &&
                CorridorClear(afterTurn,goal,true) && HullLinkClear(afterTurn,goal);
        }
    }
}
