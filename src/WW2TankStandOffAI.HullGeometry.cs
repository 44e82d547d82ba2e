/*
 * Decides whether an AI tank may drive a short lane ahead and nudges its rigidbody when it is
 * stuck or climbing, using ground-height samples, sphere casts and overlap boxes sized to its
 * measured hull. Ground probes sample a centre line and two track lines ahead of the anchor and
 * reject steps, drops and cross-slopes beyond fixed limits. Three assist methods (uphill traction,
 * clear-ground fallback, low-speed traction) check drive mode, target, blockers and friendly
 * traffic, then add capped velocity changes along the flattened heading. Their raycast-heavy lane
 * checks are cached behind timestamps of about 0.22 to 0.24 s. The footprint behind every
 * clearance test comes from MeasureNativeHull0934, which RefreshSettledHull340 re-runs on a still
 * tank and which drops the current route when any extent shifts by 0.25 or more.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Sirenix.Serialization;
using UnityEngine;

namespace VallaTec
{
    public partial class WW2TankStandOffAI : MonoBehaviour
    {
        /// <summary>
        /// Rate-limited to one probe every 0.22 s; the result is read by ApplyUphillTraction on
        /// later physics steps.
        /// </summary>
        private void RefreshUphillTraction()
        {
            if (Time.time < nextSlopeProbe) return;
            nextSlopeProbe = Time.time + 0.22f;
            // Cleared before the gates, so any early return leaves traction off until the next
            // probe.
            uphillTraction = 0f;
            if (mode != DriveMode.Advance || recoveryActive || !hasTarget || anchor == null || body == null || !terrainKnown || Time.time < escapeRetryAt) return;
            Vector3 facing = Horizontal(anchor.forward), route = Horizontal(desiredDirection);
            if (facing.sqrMagnitude < .01f || route.sqrMagnitude < .01f || Vector3.Angle(facing, route) > DrivingAlignmentDegrees090) return;
            float baseY;
            if (!GroundY(anchor.position, out baseY, false)) return;
            float previousY = baseY, maximumRise = 0f;
            Vector3 side = Vector3.Cross(Vector3.up, facing).normalized;
            float baseLeftY, baseRightY;
            // Track lines sit at 0.8 of EffectiveHalfWidth either side; a missing ground sample on
            // any line cancels the probe.
            if (!GroundY(anchor.position + side * EffectiveHalfWidth * .8f, out baseLeftY, false) || !GroundY(anchor.position - side * EffectiveHalfWidth * .8f, out baseRightY, false)) return;
            float previousLeftY = baseLeftY, previousRightY = baseRightY;
            // Six rows spaced 0.425 apart cover 2.55 ahead of the anchor.
            for (int n = 1; n <= 6; n++)
            {
                Vector3 probe = anchor.position + facing * (n * .425f);
                float forward, left, right;
                if (!GroundY(probe, out forward, false) || !GroundY(probe + side * EffectiveHalfWidth * .8f, out left, false) || !GroundY(probe - side * EffectiveHalfWidth * .8f, out right, false)) return;
                // Against the previous row, a step up above 0.76 or down above 0.55 counts as an
                // obstacle, not a slope, and so does a track line more than 0.78 off the centre.
                if (forward - previousY > .76f || previousY - forward > .55f || Mathf.Abs(left - forward) > .78f || Mathf.Abs(right - forward) > .78f) return;
                if (left - previousLeftY > .76f || previousLeftY - left > .55f || right - previousRightY > .76f || previousRightY - right > .55f) return;
                // Rise is measured on each line against its own starting sample, so a steady climb
                // accumulates instead of being judged row by row.
                maximumRise = Mathf.Max(maximumRise, Mathf.Max(forward - baseY, Mathf.Max(left - baseLeftY, right - baseRightY)));
                previousY = forward;
                previousLeftY = left;
                previousRightY = right;
            }
            float rise = maximumRise;
            if (rise < .06f || rise > 1.16f) return;
            // Example: a rise of 0.3 gives 0.38/0.74 ≈ 0.51; a rise of 0.06 gives ≈0.19, raised to
            // 0.2; rises of 0.66 or more give 1.
            uphillTraction = Mathf.Clamp((rise + .08f) / .74f, .2f, 1f);
        }
        /// <summary>
        /// Adds only the missing forward speed, capped per step at (2.5 + 5 × traction) ×
        /// fixedDeltaTime, e.g. 0.15 at traction 1 and a 0.02 s step.
        /// </summary>
        private void ApplyUphillTraction(Vector3 facing, Vector3 flatVelocity, float targetForwardSpeed)
        {
            if (uphillTraction <= .001f || mode != DriveMode.Advance || recoveryActive || forwardBlocked || !hasTarget || FriendlyInLane(Horizontal(facing), 6.5f, .65f) != null) return;
            Vector3 forward = Horizontal(facing);
            if (forward.sqrMagnitude < .01f || Vector3.Angle(forward, Horizontal(desiredDirection)) > DrivingAlignmentDegrees090) return;
            float measured = Vector3.Dot(flatVelocity, forward);
            float shortfall = Mathf.Max(0f, targetForwardSpeed - measured);
            if (shortfall <= 0f) return;
            float forceLimit = (2.5f + 5f * uphillTraction) * Time.fixedDeltaTime;
            body.AddForce(forward * Mathf.Min(shortfall, forceLimit), ForceMode.VelocityChange);
            // Near-stalled hulls also get an upward acceleration scaled by traction to help them
            // over the crest.
            if (measured < 1.1f) body.AddForce(Vector3.up * (1.2f * uphillTraction), ForceMode.Acceleration);
        }
        /// <summary>
        /// Keeps only the pass/fail result of SampleTrackGrade322 and discards the grade.
        /// </summary>
        private bool DrivableShortGround079(Vector3 forward)
        {
            float grade; return SampleTrackGrade322(forward, out grade);
        }


        /// <summary>
        /// Probe spacing and the side offset both scale with travel's horizontal length, because
        /// side is not normalized; a unit vector gives rows 0.85 apart and tracks at 0.75 of
        /// EffectiveHalfWidth.
        /// </summary>
        private bool SampleTrackGrade322(Vector3 travel, out float grade)
        {
            grade = 0f;
            if (!terrainKnown || anchor == null || travel.sqrMagnitude < .01f) return false;
            Vector3 pivot = anchor.position; float y; if (!GroundY(pivot,out y,true)) return false;
            float leftY,rightY; Vector3 side=Vector3.Cross(Vector3.up,travel)*(EffectiveHalfWidth*.75f); pivot.y=y;
            if (!GroundY(pivot-side,out leftY,true)||!GroundY(pivot+side,out rightY,true)) return false;
            float last=y;
            for(int n=1;n<=3;n++)
            {
                // The previous centre height is written into the probe point before GroundY
                // samples it.
                Vector3 t=pivot+travel*(n*.85f); t.y=last;
                // Each line must pass TrackGradeAllows322 over a 0.85 run against its own previous
                // row, and each track must stay within 0.82 × TerrainEase067 of the centre.
                float center,left,right; if(!GroundY(t,out center,true)||!GroundY(t-side,out left,true)||!GroundY(t+side,out right,true)||!TrackGradeAllows322(center-last,.85f)||!TrackGradeAllows322(left-leftY,.85f)||!TrackGradeAllows322(right-rightY,.85f)||Mathf.Abs(left-center)>.82f*TerrainEase067||Mathf.Abs(right-center)>.82f*TerrainEase067) return false;
                // Only the second row sets grade: (centre − pivot height) / 1.7, so 0.34 above the
                // pivot gives 0.2; the three previous heights update on every row.
                if(n==2)grade=(center-y)/(n*.85f);last=center;leftY=left;rightY=right;
            }
            return true;
        }
        /// <summary>
        /// Each exit writes forwardFallbackStatus0938 so the reason the assist is idle can be read
        /// back for diagnostics.
        /// </summary>
        private void ApplyClearGroundMotorFallback0938(Vector3 forward, Vector3 flatVelocity)
        {
            // The per-kind target speed is set before any gate, so it stays current even when the
            // assist does not run.
            forwardFallbackTarget0938=Kind==WW2TankKind.Panzer38t?3.15f:Kind==WW2TankKind.CharB1Bis?2.05f:Kind==WW2TankKind.MatildaII?2f:Kind==WW2TankKind.PanzerII?3.65f:Kind==WW2TankKind.KV1?2.15f:Kind==WW2TankKind.KV2?1.75f:Kind==WW2TankKind.PanzerIII?3.12f:Kind==WW2TankKind.T34||Kind==WW2TankKind.T34L11?3.25f:Kind==WW2TankKind.Sherman||Kind==WW2TankKind.Sherman76||Kind==WW2TankKind.Firefly?3.05f:Kind==WW2TankKind.IS2?1.95f:Kind==WW2TankKind.TigerII?2.05f:Kind==WW2TankKind.TigerI?2.4f:Kind==WW2TankKind.Panther?2.8f:2.75f;
            // Also stands down within 0.7 s of the last motor decision while motorCommand0935 is
            // below 0.5, within 1.35 s of a wall contact, or while a friendly is in the lane.
            if(body==null||anchor==null||!hasTarget||enemy==null||mode!=DriveMode.Advance||recoveryActive||forwardBlocked||turningLaneBlocked0935||holdingForShot||Time.time<escapeRetryAt||Time.time-recentWallTime077<1.35f||(Time.time-lastMotorDecision0935<.7f&&motorCommand0935<.5f)||FriendlyInLane(forward,6.5f,.65f)!=null||desiredDirection.sqrMagnitude<.01f){forwardFallbackStatus0938="inactive: motor/state/traffic";return;}
            if(Vector3.Angle(forward,Horizontal(desiredDirection))>42f){forwardFallbackStatus0938="pivoting before forward drive";return;}
            float measured=Vector3.Dot(flatVelocity,forward);
            // Example: a Panzer II targets 3.65, so 3.5 forward is close enough and needs no push;
            // total flat speed above target + 0.7 also ends the assist.
            if(measured>=forwardFallbackTarget0938-.18f||flatVelocity.magnitude>forwardFallbackTarget0938+.7f){forwardFallbackStatus0938="moving; no assist needed";return;}
            if(measured<-.45f){forwardFallbackStatus0938="backwards movement: assist paused";return;}
            // Cached lane check: ground must be drivable and a 3.25 corridor clear of hits, then
            // either a clear hull pose at WaypointRadius, or 2.5 s since a wall contact, a clear
            // departure and no friendly within 7.
            if(Time.time>=nextForwardFallbackProbe0938){nextForwardFallbackProbe0938=Time.time+.22f;var probe=anchor.position+forward*3.25f;bool ground=DrivableShortGround079(forward)&&CorridorClear(anchor.position,probe,false);bool proof=ground&&HullPoseClear(anchor.position+forward*WaypointRadius,forward);forwardFallbackLaneSafe0938=proof||(ground&&Time.time-recentWallTime077>2.5f&&ContactDepartureClear077(forward,2.85f)&&FriendlyInLane(forward,7f,.65f)==null);}
            if(!forwardFallbackLaneSafe0938){forwardFallbackStatus0938="blocked: full hull/ground check";return;}
            // The push is capped at 4.6 × fixedDeltaTime, e.g. 0.092 per 0.02 s step.
            float shortfall=Mathf.Min(Mathf.Max(0f,forwardFallbackTarget0938-measured),4.6f*Time.fixedDeltaTime);
            if(shortfall>.001f)body.AddForce(forward*shortfall,ForceMode.VelocityChange);
            forwardFallbackStatus0938="ACTIVE: native motor idle, clear lane";
        }
        /// <summary>
        /// Requires heading within 23° of the route and, except for the StuGIII, throttle of at
        /// least 0.5 sampled within 0.6 s; any failed gate resets the slow-terrain timer.
        /// </summary>
        private void ApplyLowSpeedTraction079(Vector3 forward, Vector3 flatVelocity, float assistSpeed)
        {
            if (body==null || anchor==null || !hasTarget || recoveryActive || mode!=DriveMode.Advance || forwardBlocked || Time.time<escapeRetryAt || Time.time-recentWallTime077<1.1f || FriendlyInLane(forward,6.5f,.65f)!=null || desiredDirection.sqrMagnitude<.01f || (Kind!=WW2TankKind.StuGIII && (currentThrottle<.5f || Time.time-lastThrottleSample>0.6f)) || Vector3.Angle(forward,Horizontal(desiredDirection))>23f){ slowTerrainSince079=-1f; return; }
            float measured=Vector3.Dot(flatVelocity,forward);
            // Outside −0.7..1.35 forward speed the tank is either moving well or reversing, so the
            // timer resets.
            if(measured>1.35f||measured<-.7f){ slowTerrainSince079=-1f; return; }
            if(slowTerrainSince079<0f)slowTerrainSince079=Time.time;
            // The assist waits until forward speed has stayed in the slow band for 0.45 s.
            if(Time.time-slowTerrainSince079<.45f) return;
            // The lane check is cached for 0.24 s and skips the terrain profile in CorridorClear.
            if(Time.time>=nextTerrainProbe079){ nextTerrainProbe079=Time.time+.24f; terrainLaneSafe079=DrivableShortGround079(forward) && CorridorClear(anchor.position,anchor.position+forward*2.5f,false); }
            // Status strings are held for 0.4 s so diagnostics can show them between calls.
            if(!terrainLaneSafe079){ tractionStatus079="lane unsafe"; tractionStatusUntil079=Time.time+.4f; return; }
            float shortfall=Mathf.Max(0f,assistSpeed-measured);
            if(shortfall<=0f)return;
            // Per-step push capped at 6.5 × fixedDeltaTime.
            body.AddForce(forward*Mathf.Min(shortfall,6.5f*Time.fixedDeltaTime),ForceMode.VelocityChange);
            tractionStatus079="low-speed assist"; tractionStatusUntil079=Time.time+.4f;
        }
        /// <summary>
        /// The two-argument form always includes the high pass and the terrain profile.
        /// </summary>
        private bool CorridorClear(Vector3 from, Vector3 to)
        => CorridorClear(from,to,true);
        /// <summary>
        /// Casts three spheres along the centre and both track edges, optionally a high sphere,
        /// then samples the ground profile every 1.9 or less.
        /// </summary>
        private bool CorridorClear(Vector3 from, Vector3 to, bool checkTerrain)
        {
            Vector3 flat = to - from; flat.y = 0f; float distance = flat.magnitude;
            // Targets under 0.1 away horizontally are treated as reachable without probing.
            if (distance < .1f) return true;
            Vector3 forward = flat / distance;
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            float fromY = from.y;
            // Cast heights start from the ground under the start point when terrain checks are on,
            // otherwise from its own y.
            if (terrainKnown && checkTerrain && GroundY(from, out float fromGroundY, false)) fromY = fromGroundY;
            // Outer tracks use the native hull half-width; centerline alone
            // could slide through a wall.
            for (int lane = -1; lane <= 1; lane++)
            {
                int hitCount = Physics.SphereCastNonAlloc(new Vector3(from.x, fromY + .88f, from.z) + side * (lane * EffectiveHalfWidth), ProbeRadius, forward, rayHits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                // A full hit buffer may have dropped hits, so it is read as blocked.
                if (hitCount >= rayHits.Length) return false;
                for (int n = 0; n < hitCount; n++)
                {
                    var hit = rayHits[n];
                    // Skips ignored and pushable colliders and floor-like faces whose normal.y is
                    // at least 0.66 (about 49° or flatter).
                    if (IgnoreNavCollider329(hit.collider) || IsPushableBody(hit.collider) || hit.normal.y >= .66f) continue;
                    // A static obstacle within 3 that CanClimbLowGround accepts counts as
                    // climbable.
                    if (hit.collider.attachedRigidbody == null && hit.distance <= 3f && CanClimbLowGround(hit.point, forward)) continue;
                    NoteHullReject150("TRACK CORRIDOR", hit.collider); return false;
                }
            }
            if (checkTerrain)
            {
                // An upper pass catches walls and large stationary debris.
                int highCount = Physics.SphereCastNonAlloc(new Vector3(from.x,fromY+1.85f,from.z),.42f,forward,rayHits,distance,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
                // The high pass has no climbable exemption: any steep static face at 1.85 blocks
                // the corridor.
                if(highCount>=rayHits.Length)return false; for(int n=0;n<highCount;n++) if(!IgnoreNavCollider329(rayHits[n].collider) && !IsPushableBody(rayHits[n].collider) && !(rayHits[n].normal.y>=.66f)){NoteHullReject150("HIGH CORRIDOR", rayHits[n].collider);return false;}
            }
            if (!checkTerrain || !terrainKnown) return true;
            // Without a ground height at the start, the profile check is skipped and the corridor
            // passes.
            if (!GroundY(from, out float fromHeight, false)) return true;

            float lastHeight = fromHeight;
            // Example: a distance of 5 gives ceil(2.63) = 3 samples about 1.67 apart; at least one
            // sample is always taken.
            int samples = Mathf.Max(1, Mathf.CeilToInt(distance / 1.9f));
            for (int n = 1; n <= samples; n++)
            {
                Vector3 point = Vector3.Lerp(from, to, n / (float)samples);
                if (!GroundY(point, out float centerHeight, false)) return false;
                // The grade is judged between consecutive centre samples over one sample spacing.
                if (!TrackGradeAllows322(centerHeight-lastHeight,distance/samples)) return false;
                for (int edge = -1; edge <= 1; edge += 2)
                {
                    // A missing ground sample under either track rejects the corridor.
                    if (!GroundY(point + side * (edge * EffectiveHalfWidth), out float sideHeight, false)) return false;
                    // Limit only left-to-right lift, not the sampling order.
                    // A natural crown may descend from one track edge to the
                    // other without being treated as a wedging obstacle.
                    if (Mathf.Abs(sideHeight - centerHeight) > .82f*TerrainEase067) return false;
                }
                lastHeight = centerHeight;
            }
            return true;
        }
        /// <summary>
        /// Terrain and static colliders whose top is within 0.48 of ground count as floor; a
        /// rigidbody never does; otherwise a downward ray from 2.6 above ground must hit a face
        /// with normal.y above 0.78 within 0.38 of ground.
        /// </summary>
        private bool IsSupportingFloor(Collider c, Vector3 at, float ground)
        { if(c is TerrainCollider || (c.attachedRigidbody==null && c.bounds.max.y<=ground+.48f)) return true; if(c.attachedRigidbody!=null)return false; RaycastHit h; Ray r=new Ray(new Vector3(at.x,ground+2.6f,at.z),Vector3.down); return c.Raycast(r,out h,3.3f)&&h.normal.y>.78f&&Mathf.Abs(h.point.y-ground)<.38f; }

        /// <summary>
        /// Climbs from the collider toward the tank root and rejects it if any name contains a
        /// weapon, projectile or visual keyword; the walk ends at this transform or the scene root.
        /// </summary>
        private bool IsStructuralExtentCollider0934(Collider col)
        {
            if(!DebugHasSolidCollider069(col))return false;
            for(Transform t=col.transform;t!=null;t=t.parent)
            {
                string n=(t.name??"").ToLowerInvariant();
                if(n.Contains("barrel")||n.Contains("muzzle")||n.Contains("projectile")||n.Contains("shell")||n.Contains("bullet")||n.Contains("weapon")||n.Contains("cannon")||n.Contains("gunpivot")||n.Contains("visual"))return false;
                if(t==transform)break;
            }
            return true;
        }

        /// <summary>
        /// Always records the latest blocker and time; logging needs the inspector or verbose mode
        /// and the debug-focus tank, and happens at most once every 2.5 s.
        /// </summary>
        private void NoteHullReject150(string context,Collider obstacle)
        {
            if(obstacle==null)return;
            lastHullCollider263=obstacle;
            lastHullContext263=context;
            lastHullBlockerAt150=Time.time;
            if(!(InspectorOpen150||MelsavelDiagnostics.Verbose))return;
            if(Time.time<nextHullBlockerLog150||!IsDebugFocusTank087(this))return;
            nextHullBlockerLog150=Time.time+2.5f;
            Debug.Log("[MelsavelNav150] "+Kind+" route rejected by "+lastHullBlocker150+" | nav footprint W="+(EffectiveHalfWidth*2f).ToString("F2")+" F="+HullFront68.ToString("F2")+" R="+HullRear68.ToString("F2"));
        }

        /// <summary>
        /// Reports the horizontal centre of the structural colliders' bounds in the anchor's yaw
        /// frame, with height zeroed; inactive children are included.
        /// </summary>
        public bool TryGetNativeHullVisualOffset175(out Vector3 localOffset)
        {
            localOffset=Vector3.zero;
            if(anchor==null)return false;
            // Only yaw is undone, so hull pitch or roll cannot rotate the measured extents.
            Quaternion inverseYaw=Quaternion.Inverse(Quaternion.Euler(0f,anchor.eulerAngles.y,0f));
            bool found=false;Vector3 min=Vector3.zero,max=Vector3.zero;
            Collider[] colliders=GetComponentsInChildren<Collider>(true);
            for(int i=0;i<colliders.Length;i++)
                if(IsStructuralExtentCollider0934(colliders[i]))
                    AccumulateCollider069(colliders[i],anchor.position,inverseYaw,ref found,ref min,ref max);
            if(!found)return false;
            localOffset=new Vector3((min.x+max.x)*.5f,0f,(min.z+max.z)*.5f);
            return true;
        }

        /// <summary>
        /// Runs once, unless re-entered through RefreshSettledHull340, and at most once every 1.4
        /// s; it sets the footprint and layer masks used by the clearance checks.
        /// </summary>
        private void MeasureNativeHull0934()
        {
            if((nativeMeasured0934 && !refreshingHull340) || anchor==null || Time.time<nextNativeMeasure0934)return;
            nextNativeMeasure0934=Time.time+1.4f;
            Quaternion yaw=Quaternion.Inverse(Quaternion.Euler(0f,anchor.eulerAngles.y,0f));
            bool found=false;Vector3 min=Vector3.zero,max=Vector3.zero;
            Collider[] colliders=GetComponentsInChildren<Collider>(true);
            int layers=0;
            chassisLayers329=0;
            for(int i=0;i<colliders.Length;i++)
            {
                // The full layer mask includes every solid collider, weapons too, while
                // chassisLayers329 takes structural ones only.
                if(DebugHasSolidCollider069(colliders[i]))layers|=1<<colliders[i].gameObject.layer;
                // Only physical chassis extent may scale navigation. Native
                // turret/gun colliders, even enabled or parented under the
                // tank, must not grow F/R/W2.
                if(IsStructuralExtentCollider0934(colliders[i]))
                {
                    chassisLayers329|=1<<colliders[i].gameObject.layer;
                    AccumulateCollider069(colliders[i],anchor.position,yaw,ref found,ref min,ref max);
                }
            }
            if(!found)return;nativeLayerMask340=layers;nonCollidingLayers340=0;
            // Marks every layer that none of the tank's layers collides with in the physics
            // matrix.
            for(int l=0;l<32 && layers!=0;l++)
            {
                bool collides=false;
                for(int r=0;r<32;r++) if((layers&(1<<r))!=0 && !Physics.GetIgnoreLayerCollision(r,l)) collides=true;
                if(!collides)nonCollidingLayers340|=(1<<l);
            }
            bool refresh=nativeMeasured0934;
            float oldFront=nativeFront0934,oldRear=nativeRear0934,oldHalf=nativeHalfWidth0934;
            nativeRawLength0937=Mathf.Max(0f,max.z-min.z);
            nativeRawWidth0937=Mathf.Max(0f,max.x-min.x);
            // Front is the forward reach, rear the backward reach, half-width the wider side; each
            // is clamped at 0 when the hull lies entirely on one side of the anchor.
            nativeFront0934=Mathf.Max(0f,max.z);
            nativeRear0934=Mathf.Max(0f,-min.z);
            nativeHalfWidth0934=Mathf.Max(0f,Mathf.Max(-min.x,max.x));
            nativeMeasured0934=true;
            if(refresh)
            {
                // Example: front growing from 2.6 to 2.9 gives a change of 0.3, which invalidates
                // the route.
                float change=Mathf.Max(Mathf.Abs(oldFront-nativeFront0934),Mathf.Max(Mathf.Abs(oldRear-nativeRear0934),Mathf.Abs(oldHalf-nativeHalfWidth0934)));
                if(change>=.25f)
                {
                    // Waypoints, planning timers and cached ground samples are cleared so every
                    // later plan uses the new footprint; a tank with a target waits for a new
                    // path.
                    CancelGlobalRoute121(true);
                    waypoints.Clear();waypointIndex=0;lastPlanTime=-10f;nextAllowedPlanTime=0f;nextProbe=0f;
                    globalRetryAt121=nextGlobalSearchStart121=0f;failedGridUntil242=0f;
                    InvalidateGroundSample265();
                    if(hasTarget && enemy!=null){SetMode(DriveMode.WaitPath,0f);pathWaitStarted=Time.time;}
                    Debug.Log("[MelsavelNav340] "+Kind+" #"+GetInstanceID()+" hull refreshed F/R/W2="+oldFront.ToString("F2")+"/"+oldRear.ToString("F2")+"/"+oldHalf.ToString("F2")+" -> "+nativeFront0934.ToString("F2")+"/"+nativeRear0934.ToString("F2")+"/"+nativeHalfWidth0934.ToString("F2")+"; route invalidated, physical colliders unchanged");
                }
                // A refresh returns here, so the first-measurement logs and the audit run only
                // once.
                return;
            }
            Vector3 gap330Pivot=HullPivotLocal180();
            Debug.Log("[MelsavelNav233] "+Kind+" #"+GetInstanceID()+" measured physical hull F="+nativeFront0934.ToString("F2")+" R="+nativeRear0934.ToString("F2")+" W/2="+nativeHalfWidth0934.ToString("F2")+" COM-offset="+gap330Pivot.ToString("F2")+"; v180 yaw paths pivot about COM, not displaced root.");
            Debug.Log("[MelsavelNav0934] "+Kind+" native solid hull extents F="+nativeFront0934.ToString("F2")+" R="+nativeRear0934.ToString("F2")+" W/2="+nativeHalfWidth0934.ToString("F2")+". Native barrel geometry excluded; visual meshes unchanged.");
            // Logging only: lists up to ten structural Sherman colliders, longest forward or rear
            // reach first.
            if(Kind==WW2TankKind.Sherman)
            {
                var reaches=new List<KeyValuePair<float,string>>();
                for(int i=0;i<colliders.Length;i++)
                {
                    Collider c=colliders[i];
                    if(!IsStructuralExtentCollider0934(c))continue;
                    bool ok=false;Vector3 a=Vector3.zero,b=Vector3.zero;
                    AccumulateCollider069(c,anchor.position,yaw,ref ok,ref a,ref b);
                    if(!ok)continue;
                    float reach=Mathf.Max(Mathf.Abs(a.z),Mathf.Abs(b.z));
                    string measured=c.transform.name+" ["+c.GetType().Name+"] localZ="+a.z.ToString("F2")+".."+b.z.ToString("F2")+" localX="+a.x.ToString("F2")+".."+b.x.ToString("F2")+" rigidbody="+(c.attachedRigidbody!=null?c.attachedRigidbody.name:"static");
                    reaches.Add(new KeyValuePair<float,string>(reach,measured));
                }
                reaches.Sort((a,b)=>b.Key.CompareTo(a.Key));
                Debug.Log("[MelsavelNav78] SHERMAN COLLIDER AUDIT: "+reaches.Count+" structural solid collider(s); largest forward/rear reach listed first. NOTHING resized.");
                for(int i=0;i<Mathf.Min(10,reaches.Count);i++)Debug.Log("[MelsavelNav78] #"+(i+1)+" "+reaches[i].Value);
            }
        }

        private void RefreshSettledHull340()
        {
            // Refreshes only a measured tank that is nearly still (flat speed squared ≤ 0.3,
            // angular ≤ 0.12), not holding and not under navigation hull control.
            if(!nativeMeasured0934 || anchor==null || body==null || NavigationOwnsHull251() || holdingForShot || mode==DriveMode.Hold || Time.time<nextHullRefresh340 || Time.time<nextNativeMeasure0934 || (new Vector2(body.velocity.x,body.velocity.z).sqrMagnitude>.3f || body.angularVelocity.sqrMagnitude>.12f))return;
            // Every 5 s plus 0 to 0.91 s from the instance id's low three bits, which staggers
            // tanks.
            nextHullRefresh340=Time.time+5f+(GetInstanceID()&7)*.13f;
            refreshingHull340=true;
            // The finally block clears the refresh flag even if measurement throws, so later calls
            // keep their once-only guard.
            try{MeasureNativeHull0934();}finally{refreshingHull340=false;}
        }
        /// <summary>
        /// One half-length serves as both front and rear until the hull is measured.
        /// </summary>
        private float HullFallbackHalfLength68 { get { return Kind==WW2TankKind.TigerII?3.28f:Kind==WW2TankKind.KV2?3.35f:Kind==WW2TankKind.KV1?2.89f:Kind==WW2TankKind.TigerI?2.75f:Kind==WW2TankKind.StuGIII?2.4f:2.5f; } }
        private float HullFront68 { get { return nativeMeasured0934?nativeFront0934:HullFallbackHalfLength68; } }
        private float HullRear68 { get { return nativeMeasured0934?nativeRear0934:HullFallbackHalfLength68; } }

        /// <summary>
        /// A static mesh the pose box sinks into by 0.16 or less with an upward normal (y ≥ 0.80)
        /// is treated as ground under the hull, not an obstacle.
        /// </summary>
        private bool MeshSupportsPose329(MeshCollider mesh, Vector3 center, Quaternion pose, Vector3 half)
        {
            if(mesh.attachedRigidbody!=null || mesh.sharedMesh==null)return false;
            Vector3 normal;float depth;
            bool measured=PosePenetration329(mesh,center,pose,half,out normal,out depth);
            return measured&&normal.y>=.80f&&depth<=.16f;
        }
        /// <summary>
        /// A hidden, inactive box collider is created lazily and reused as the query shape; its
        /// size is rewritten on each call.
        /// </summary>
        private bool PosePenetration329(Collider obstacle,Vector3 center,Quaternion pose,Vector3 half,out Vector3 normal,out float depth)
        {
            if(footprintQuery329==null)
            {
                var go=new GameObject("Melsavel navigation query");
                go.SetActive(false);go.hideFlags=HideFlags.HideAndDontSave;
                footprintQuery329=go.AddComponent<BoxCollider>();
            }
            footprintQuery329.size=half*2f;
            return Physics.ComputePenetration(footprintQuery329,center,pose,obstacle,obstacle.transform.position,obstacle.transform.rotation,out normal,out depth);
        }
        private bool HullPoseClear(Vector3 at, Vector3 travel) { return HullPoseClearWithMargin0931282(at,travel,0f); }
        private bool HullPoseClearWithMargin0931282(Vector3 at, Vector3 travel, float extraClearance)
        {
            Vector3 heading=Horizontal(travel); if(heading.sqrMagnitude<.01f)return false;
            // With no ground sample, known terrain rejects the pose; otherwise the point's own
            // height stands in.
            float ground; if(!GroundY(at,out ground,true)){ if(terrainKnown) return false; ground=at.y; }
            float front=HullFront68+.13f+extraClearance, rear=HullRear68+.13f+extraClearance;
            float length=(front+rear)*.5f;
            Vector3 footprint = heading;
            // On known terrain, TrackFootprintSupported299 must pass and may tilt the box to
            // follow the supporting ground.
            if(terrainKnown && !TrackFootprintSupported299(at,heading,ground,out footprint,extraClearance)) return false;
            Quaternion pose=Quaternion.LookRotation(footprint,Vector3.up);
            // The box centre sits 1.1 above ground and is shifted by (front − rear)/2, e.g. front
            // 3.0 and rear 2.0 move it 0.5 forward with a half-length of 2.5.
            Vector3 center=new Vector3(at.x,ground,at.z)+pose*new Vector3(0f,1.1f,(front-rear)*.5f);
            // Each half-extent adds 0.13 plus the extra clearance; the 0.72 half-height spans
            // about 0.38 to 1.82 above ground.
            Vector3 query=new Vector3(EffectiveHalfWidth+.13f+extraClearance,.72f,length);
            int count=Physics.OverlapBoxNonAlloc(center,query,clearanceHits,pose,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
            // A full overlap buffer may hide hits, so the pose is rejected.
            if(count>=clearanceHits.Length)return false;
            // Floor-like colliders are skipped, as are static meshes that only support the pose;
            // any other hit is logged and rejects it.
            for(int i=0;i<count;i++){Collider c=clearanceHits[i]; if(IgnoreNavCollider329(c)||IsPushableBody(c)||IsSupportingFloor(c,at,ground))continue;
                MeshCollider mesh=c as MeshCollider;
                if(mesh!=null&&MeshSupportsPose329(mesh,center,pose,query))continue;
                NoteHullReject150("HULL POSE",c); return false;}
            return true;
        }
    }
}
