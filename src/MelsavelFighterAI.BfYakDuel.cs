/*
 * Runs a per-aircraft one-on-one duel against the current target as a small state machine: Engage,
 * Extend, CloseBreak, Reattack and Reposition, held in bfYakDecision196. UpdateBfYakDecision196
 * samples the geometry on each call. It keeps a smoothed target yaw rate, a rear-threat timer, a
 * gun-commit deadline and a turn-pressure accumulator, and it moves between states through
 * BeginBfYakExtend196 and StartBfYakReturn237. Both of those stamp bfYakDecisionStarted196, which
 * every state's age check reads. BfYakExtendPoint196, BfYakReturnPoint196 and the two arcade point
 * methods turn the stored headings, arc side and cached aim into a world point to fly toward.
 * UpdateBfYakArcade185 separately samples nose progress every 0.6 s and opens short curve windows.
 * BeginExtension sets its own extension direction and deadline.
 */
using Landfall.TABS;
using UnityEngine;

namespace VallaTec
{
    /// <summary>
    /// Authored, deterministic fighter control. Command layers decide WHAT a
    /// squad should do; this layer decides HOW an aircraft moves frame by frame.
    /// </summary>
    public partial class MelsavelFighterAI : MonoBehaviour
    {
        /// <summary>
        /// Returns every duel-decision field to Engage with no recorded target. It runs when the
        /// match flag is off or the target changes. It leaves the arcade fields bfYakCurveUntil185
        /// and bfYakNoProgress185 alone; BeginBfYakExtend196 and UpdateBfYakArcade185 clear those.
        /// </summary>
        private void ResetBfYakDecision196()
        {
            bfYakDecision196 = BfYakDecision196.Engage;
            bfYakDecisionTarget196 = null;
            // A default DuelPasses239 starts the missed-pass observation from scratch.
            bfPasses239 = default(DuelPasses239);
            bfSetupReady239 = 0f;
            bfYakDecisionStarted196 = 0f;
            bfYakNextEscape196 = 0f;
            bfYakLastThreatSample196 = 0f;
            bfYakLastMeasuredNose196 = 0f;
            bfYakTurnPressure196 = 0f;
            bfYakGunCommit196 = 0f;
            bfYakExitHeight196 = 0f;
            bfYakExitHeading196 = Vector3.zero;
            bfYakArcStart202 = Vector3.zero;
            bfYakArcSide202 = 0f;
            bfYakArcSampleLogged202 = false;
            bfYakReturnAim196 = Vector3.zero;
            bfYakReturnNextAim196 = 0f;
            bfYakDecisionNextLog196 = 0f;
            bfYakPreviousYakHeading198 = Vector3.zero;
            bfYakSmoothedYakYaw198 = 0f;
            bfYakRearThreatTime198 = 0f;
            bfYakReturnNoHeadway198 = 0f;
            bfYakReturnLastNose198 = 0f;
            bfYakReturnLastGap198 = 0f;
            bfYakNextLaneCheck = 0f;
            bfYakLaneVisible = false;
        }
        /// <summary>
        /// Starts a departure, Extend or, with closeBreak, CloseBreak. It picks the turn hand away
        /// from the target's horizontal side, stores the arc start and side for
        /// BfYakExtendPoint196, and sets the exit height. It also blocks the next optional escape
        /// for 8 s and clears the counters that could re-trigger a departure or a curve.
        /// </summary>
        private void BeginBfYakExtend196(bool threatened, float range, float nose, bool closeBreak = false)
        {
            // The horizontal heading falls back from Forward to the flight rotation's forward and
            // then to world forward, so it is never zero before Normalize.
            Vector3 outward = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (outward.sqrMagnitude < .1f) outward = Vector3.ProjectOnPlane(flightRotation * Vector3.forward, Vector3.up);
            if (outward.sqrMagnitude < .1f) outward = Vector3.forward;
            outward.Normalize();
            // In Unity's left-handed frame, up × forward gives the horizontal right-hand vector of
            // outward.
            Vector3 bfRight = Vector3.Cross(Vector3.up, outward).normalized;
            Vector3 toBf = Vector3.ProjectOnPlane(target.Center - Center, Vector3.up);
            if (BfDuelActive235)
            {
                // In a duel, the side test uses where the target will be about 0.32 s later rather
                // than where it is now.
                toBf += Vector3.ProjectOnPlane(target.AircraftVelocity, Vector3.up) * .32f;
            }
            // side > 0 means the target lies to the right, so turn becomes -1 and the arc yaws
            // left, away from it. For example, side = 10 gives turn = -1.
            float side = Vector3.Dot(bfRight, toBf);
            float turn;
            // Exact edge-on cases pick their hand from the instance ID parity
            // instead of a fixed start.
            if (Mathf.Abs(side) < 3f)
                turn = ((GetInstanceID() & 1) == 0 ? 1f : -1f);
            else
                turn = side > 0f ? -1f : 1f;
            // The exit heading leans 0.22 toward the turn side, about 12° off straight ahead.
            bfYakExitHeading196 = (outward + bfRight * turn * .22f).normalized;
            bfYakArcStart202 = outward;
            bfYakArcSide202 = turn;
            bfYakArcSampleLogged202 = false;
            bfPasses239 = default(DuelPasses239);
            bfYakDecision196 = closeBreak ? BfYakDecision196.CloseBreak : BfYakDecision196.Extend;
            bfYakDecisionStarted196 = Time.time;
            // The exit height is 7 units lower when the target sits more than 5 units above,
            // otherwise 8 units higher. For example, a target 10 units above gives
            // flightPosition.y - 7.
            bfYakExitHeight196 = flightPosition.y + (target.Center.y > Center.y + 5f ? -7f : 8f);
            // Both the Engage and Reattack branches of UpdateBfYakDecision196 refuse another
            // departure until this time.
            bfYakNextEscape196 = Time.time + 8f;
            bfYakTurnPressure196 = 0f;
            // The arcade curve, no-progress and loop pressure values are zeroed here so that the
            // departure starts without them carried over.
            bfYakCurveUntil185 = 0f;
            bfYakNoProgress185 = 0f;
            bfYakLoopPressure193 = 0f;
                bfYakReturnNoHeadway198 = 0f;
            Debug.Log((closeBreak
                ? "[MelsavelBfYak-v237] CLOSE BREAK: "
                : "[MelsavelBfYak-v196] EXTEND: ")
                + (threatened ? "Yak gun threat" : "losing sustained turn")
                + " gap=" + range.ToString("F0")
                + " nose=" + nose.ToString("F2"));
        }
        /// <summary>
        /// Returns a steering point for the departure states, always as a horizontal offset from
        /// flightPosition, so the point keeps the current altitude. Reposition flies straight along
        /// the stored exit heading. CloseBreak sweeps quickly away at short range. Extend follows
        /// an arc that yaws away from the fixed arcStart over time.
        /// </summary>
        private Vector3 BfYakExtendPoint196()
        {
            if (bfYakDecision196 == BfYakDecision196.Reposition)
            {
                // Leave the actual second gun lane instead of levelling about
                // where the pass happened.
                return flightPosition + bfYakExitHeading196 * 65f;
            }
            // The arc is measured from the heading stored when the departure began, not from the
            // current nose. That keeps the requested yaw absolute for the whole phase.
            Vector3 arcStart = bfYakArcStart202;
            if (arcStart.sqrMagnitude < .01f) arcStart = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (arcStart.sqrMagnitude < .01f) arcStart = Vector3.forward;
            arcStart.Normalize();
            // elapsed is floored at zero, so a start time in the future cannot give a negative
            // phase.
            float elapsed = Mathf.Max(0f, Time.time - bfYakDecisionStarted196);

            // Close-range break: a pursuit arc cannot survive an already-smaller
            // radius.  It yaws the Fw away from the Yak promptly and briefly,
            // then normal reacquisition resumes.  No horizontal thrust/speed.
            if (bfYakDecision196 == BfYakDecision196.CloseBreak)
            {
                // The angle grows from 38° to 82° over 0.78 s and then holds. At 0.39 s it is 60°,
                // and with arc side -1 that becomes -60°, a left turn.
                float sharp = Mathf.Lerp(38f, 82f,
                    Mathf.Clamp01(elapsed / .78f));
                Vector3 h = Quaternion.AngleAxis(
                    bfYakArcSide202 * sharp, Vector3.up) * arcStart;
                // The point sits 44 units out, closer than the 80 units used by the normal arc.
                return flightPosition + h * 44f;
            }

            // progress reaches 1 after 1.85 s in a duel and after 2.5 s otherwise.
            float progress = Mathf.Clamp01(elapsed / (BfDuelActive235
                ? 1.85f : 2.5f));
            // exitSpeed is used here as extra degrees of yaw. In a duel the arc stops at 12 + 58 =
            // 70°.
            float exitSpeed = BfDuelActive235
                ? 58f : 98f;
            // A zero arc side defaults to a right turn. The yaw grows from 12° to 12° plus
            // exitSpeed degrees; outside a duel that is 110° over 2.5 s.
            float yaw = (Mathf.Abs(bfYakArcSide202) < .5f
                ? 1f : Mathf.Sign(bfYakArcSide202)) *
                (12f + exitSpeed * Mathf.SmoothStep(0f, 1f, progress));
            // Positive yaw about world up turns right in Unity, so arc side -1 gives a left arc.
            Vector3 heading = Quaternion.AngleAxis(yaw, Vector3.up) * arcStart;
            // This logs once per departure, 1.15 s in, comparing the requested yaw with the actual
            // horizontal yaw from arcStart. BeginBfYakExtend196 clears the flag. The Reposition
            // and CloseBreak paths return earlier, so only Extend reaches it.
            if (!bfYakArcSampleLogged202 && elapsed >= 1.15f)
            {
                bfYakArcSampleLogged202 = true;
                Vector3 actual = Vector3.ProjectOnPlane(Forward, Vector3.up);
                float actualYaw = actual.sqrMagnitude > .01f
                    ? Vector3.SignedAngle(arcStart, actual, Vector3.up) : 0f;
                Debug.Log("[MelsavelBfYak-v202] ARC midway: requestedYaw=" +
                    yaw.ToString("F0") + " actualYaw=" + actualYaw.ToString("F0") +
                    " phaseSeconds=" + elapsed.ToString("F2") +
                    " (turn request is not a flight-stat increase)");
            }
            // The Extend point is 80 units along the arc heading.
            return flightPosition + heading.normalized * 80f;
        }
        /// <summary>
        /// Aim point for Reattack. With no live target it points 50 units ahead. Within 126 units,
        /// with the nose on or a gun commitment still running, it leads the target by 0.035 s.
        /// Otherwise it returns a predicted intercept point that is cached and refreshed at most
        /// every 0.3 s.
        /// </summary>
        private Vector3 BfYakReturnPoint196()
        {
            if (target == null || !target.Alive) return flightPosition + Forward * 50f;
            Vector3 rel = target.Center - Center;
            float r = rel.magnitude;
            // nose is the cosine between this aircraft's forward and the line to the target; a
            // near-zero gap counts as dead ahead.
            float nose = r > .1f ? Vector3.Dot(Forward, rel / r) : 1f;

            // Closed to gun range, cut the predicted corner: aim slightly ahead
            // of the Yak instead of pointing at its old tail.
            if (r < 126f && (nose > .69f || Time.time < bfYakGunCommit196))
                return target.Center + target.AircraftVelocity * .035f;

            // Between refreshes the same stored point is returned even though the target moves.
            // StartBfYakReturn237 zeroes the timer, so the first call in each Reattack recomputes
            // it.
            if (Time.time >= bfYakReturnNextAim196)
            {
                // Non-circular corner cut: ask where the Yak heading and the Fw
                // track can meet.  A straight Yak gets a straight aim; an
                // actively turning Yak gets an aim shifted into that turn.
                float closing = Mathf.Max(85f, EffectiveTravelSpeed + target.EffectiveTravelSpeed);
                // Lead time is gap divided by closing speed, clamped to 0.12–0.57 s; for example,
                // 200 units at 400 gives 0.5 s. Flooring the closing speed at 85 keeps
                // the lead from growing when both aircraft are slow.
                float lead = Mathf.Clamp(r / closing, .12f, .57f);
                // The target heading is flattened for the turn prediction, falling back to this
                // aircraft's heading and then world forward.
                Vector3 yakHeading = Vector3.ProjectOnPlane(target.Forward, Vector3.up);
                if (yakHeading.sqrMagnitude < .01f)
                    yakHeading = Vector3.ProjectOnPlane(Forward, Vector3.up);
                if (yakHeading.sqrMagnitude < .01f) yakHeading = Vector3.forward;
                yakHeading.Normalize();
                // The predicted heading turns by half the smoothed target yaw rate times the lead,
                // capped at ±38°. For example, 60°/s with a 0.5 s lead gives 15°.
                Vector3 predictedYak = Quaternion.AngleAxis(
                    Mathf.Clamp(bfYakSmoothedYakYaw198 * lead * .5f, -38f, 38f),
                    Vector3.up) * yakHeading;
                // The blend is 65% predicted heading and 35% raw target.Forward. Because
                // target.Forward is not flattened, the blend keeps some of the target's climb or
                // dive.
                Vector3 blendedHeading = Vector3.Lerp(
                    target.Forward, predictedYak, .65f).normalized;
                // The aim is placed lead seconds along the blended heading. For example, speed 120
                // with a 0.5 s lead puts it 60 units ahead of the target.
                bfYakReturnAim196 = target.Center +
                    blendedHeading * target.EffectiveTravelSpeed * lead;
                bfYakReturnNextAim196 = Time.time + .3f;
            }
            return bfYakReturnAim196;
        }
        /// <summary>
        /// True in the three states that fly away from the target. Engage and Reattack count as not
        /// departing, so the missed-pass reposition check is only fed in those two states.
        /// </summary>
        private bool BfYakDeparting237
        {
            get
            {
                return bfYakDecision196 == BfYakDecision196.Extend
                    || bfYakDecision196 == BfYakDecision196.CloseBreak
                    || bfYakDecision196 == BfYakDecision196.Reposition;
            }
        }
        /// <summary>
        /// victimFromCenter runs from the shooter's center to the victim. Subtracting 4.7 units
        /// along the heading re-bases it at a point ahead of the center. The shot counts when that
        /// distance lies between 10 and MaxFireDistance and, for a unit heading, the cosine to the
        /// victim is at least NoseDotThreshold.
        /// </summary>
        private static bool CanDuelGunReach237(Vector3 victimFromCenter,
            Vector3 muzzleHeading)
        {
            Vector3 muzzle = victimFromCenter - muzzleHeading * 4.7f;
            float d = muzzle.magnitude;
            return d >= 10f && d <= MaxFireDistance &&
                Vector3.Dot(muzzleHeading, muzzle) >= d * NoseDotThreshold;
        }
        /// <summary>
        /// Reports whether the target's gun reaches this aircraft now (aligned) and whether it will
        /// shortly (imminent). Both are cleared unless a ClearShot lane check, cached for 0.12 s,
        /// finds the lane open.
        /// </summary>
        private void AssessYakGun237(Vector3 toBf, float yakGun,
            out bool aligned, out bool imminent)
        {
            aligned = CanDuelGunReach237(toBf, target.Forward);
            // The predicted target heading turns by 0.3 s of its smoothed yaw rate, capped by its
            // turn authority. For example, 90°/s with an authority of 60 gives 18°.
            float authority = target.FighterTurnAuthority(target.FlightTurnRate);
            Vector3 predictedYakHeading = Quaternion.AngleAxis(
                .3f * Mathf.Clamp(bfYakSmoothedYakYaw198, -authority, authority),
                Vector3.up) * target.Forward;
            // This aircraft is moved 0.3 s ahead. The target is moved by 0.15 × (velocity +
            // predicted heading × speed), which is the average of the two velocities over 0.3 s.
            Vector3 victimFromYakMuzzle = toBf +
                AircraftVelocity * .3f -
                (target.AircraftVelocity + predictedYakHeading * target.EffectiveTravelSpeed) *
                .15f;
            // Imminent also requires yakGun, the target's nose cosine toward this aircraft, to be
            // at least 0.76.
            imminent = yakGun >= 0.76f &&
                CanDuelGunReach237(victimFromYakMuzzle, predictedYakHeading);
            // With no gun geometry, the lane timer is zeroed so the next alignment triggers a
            // fresh ClearShot at once instead of reusing an old result.
            if (!aligned && !imminent) { bfYakNextLaneCheck = 0f; return; }
            if (Time.time >= bfYakNextLaneCheck)
            {
                bfYakNextLaneCheck = Time.time + .12f;
                // The lane is traced from the target's nose point to this aircraft's center, and
                // the result is reused until the 0.12 s timer expires.
                bfYakLaneVisible = ClearShot(
                    target.Center + target.Forward * 4.7f, Center,
                    target.unit, unit);
            }
            aligned &= bfYakLaneVisible;
            imminent &= bfYakLaneVisible;
        }
        /// <summary>
        /// Enters Reattack. It forces an immediate aim refresh in BfYakReturnPoint196 and seeds the
        /// last gap and nose, so the first headway comparison measures change from this moment.
        /// </summary>
        private void StartBfYakReturn237(float range, float nose, string reason)
        {
            bfYakDecision196 = BfYakDecision196.Reattack;
            bfYakDecisionStarted196 = Time.time;
            bfYakReturnNextAim196 = 0f;
            bfYakReturnNoHeadway198 = 0f;
            bfYakReturnLastGap198 = range;
            bfYakReturnLastNose198 = nose;
            Debug.Log("[MelsavelBfYak-v198] " + reason + " gap=" + range.ToString("F0"));
        }

        // One BF-versus-Yak duel: Engage, Extend or Close Break away from a
        // threat, Reattack, and Reposition after repeated missed passes.
        private void UpdateBfYakDecision196(bool attackOpportunity)
        {
            // This duel is deliberate BF solo behaviour, never squad doctrine.
            if (!BfYakArcadeMatch185)
            {
                // The reset runs only when something is set, so repeated calls with the flag off
                // do not rewrite the fields.
                if (bfYakDecisionTarget196 != null || bfYakDecision196 != BfYakDecision196.Engage)
                    ResetBfYakDecision196();
                return;
            }
            // The first call for a new target only seeds state. It sets the sample time and
            // previous heading so that the next call's dt and yaw difference are valid, then
            // returns without deciding.
            if (bfYakDecisionTarget196 != target)
            {
                ResetBfYakDecision196();
                bfYakDecisionTarget196 = target;
                // A short patience window prevents reading a merely overlapping
                // flight path as a threat.
                bfYakNextEscape196 = Time.time + 1.5f;
                bfYakLastThreatSample196 = Time.time;
                bfYakPreviousYakHeading198 = target.Forward;
                bfYakDecisionNextLog196 = Time.time + 4f;
                return;
            }

            Vector3 rel = target.Center - Center;
            float range = rel.magnitude;
            // Skipping gaps under 1 unit avoids dividing by a near-zero range.
            if (range < 1f) return;
            Vector3 toBf = rel / range;
            // nose and threatNose are cosines: 1 means this aircraft, or the target, points
            // straight at the other.
            float nose = Vector3.Dot(Forward, toBf);
            float threatNose = Vector3.Dot(target.Forward, -toBf);
            // dt is capped at 0.12 s, so a long pause between calls cannot jump the timers and
            // accumulators.
            float dt = Mathf.Clamp(Time.time - bfYakLastThreatSample196, 0, .12f);
            bfYakLastThreatSample196 = Time.time;

            // Track the Yak's smoothed yaw rate for gun-lane prediction.
            Vector3 prevYak = Vector3.ProjectOnPlane(bfYakPreviousYakHeading198, Vector3.up);
            Vector3 yakNow = Vector3.ProjectOnPlane(target.Forward, Vector3.up);
            // The yaw rate is skipped when either heading is near vertical or dt is under 0.004 s,
            // which would inflate the raw rate.
            if (prevYak.sqrMagnitude > .01f && yakNow.sqrMagnitude > .01f && dt > .004f)
            {
                float raw = Vector3.SignedAngle(prevYak, yakNow, Vector3.up) / dt;
                // The raw rate is capped at ±120°/s and blended with weight 4·dt. A 0.02 s sample
                // therefore moves the estimate 8% toward the new reading.
                bfYakSmoothedYakYaw198 =
                    Mathf.Lerp(bfYakSmoothedYakYaw198,
                        Mathf.Clamp(raw, -120f, 120f), Mathf.Clamp01(dt * 4));
            }
            bfYakPreviousYakHeading198 = target.Forward;
            // This is this aircraft's position relative to the target 0.42 s ahead. adverseNose
            // checks whether the target's nose points at that future position.
            Vector3 adverseRelativeVelocity =
                (Center - target.Center) +
                (Forward * EffectiveTravelSpeed -
                 target.Forward * target.EffectiveTravelSpeed) * .42f;
            float adverseClosure = adverseRelativeVelocity.magnitude;
            float adverseNose = adverseClosure > 1f
                ? Vector3.Dot(target.Forward, adverseRelativeVelocity / adverseClosure)
                : -1f;

            // Outside a duel, a rear threat needs the target to be off this aircraft's nose and
            // within 116 units, plus one of three conditions: the target's nose is on this
            // aircraft, the predicted position is close and in front of it, or a Yak threat is
            // aiming. The timer below fills at 1 per second up to 1.5 and drains at 2.5 per
            // second. threatened needs at least 0.32 s of it.
            bool rearThreat = nose < 0.38f && range < 116f &&
                (threatNose > .76f ||
                 (adverseClosure < 112f && adverseNose > .83f) ||
                 (bfThreat != null && bfThreat.IsYak3 &&
                  (bfThreatHasAim || bfThreatApproachingAim)));
            // A close Yak pointed almost straight at the Fw while the Fw's nose
            // is turned away is an immediate close threat, not a pass.
            bool closingAirToAir = nose < .06f && range < 82f && threatNose > .92f;
            bool currentShotLane = false;
            if (BfDuelActive235)
            {
                bool alignedNow, imminentNow;
                // -rel runs from the target to this aircraft, the victim vector AssessYakGun237
                // expects. In a duel its gun results replace the nose-only tests.
                AssessYakGun237(-rel, threatNose, out alignedNow, out imminentNow);
                rearThreat = nose < 0.38f && (alignedNow || imminentNow);
                closingAirToAir = nose < .06f && range < 82f && alignedNow;
                currentShotLane = alignedNow;
            }
            // Deliberately softer than the observer: one frame is not a chase.
            bfYakRearThreatTime198 = rearThreat
                ? Mathf.Min(1.5f, bfYakRearThreatTime198 + dt)
                : Mathf.Max(0f, bfYakRearThreatTime198 - dt * 2.5f);
            // A sustained rear threat, or a close head-on gun line, justifies
            // leaving the fight.
            bool threatened = closingAirToAir ||
                (bfYakRearThreatTime198 >= .32f && (!BfDuelActive235 || rearThreat));
            // shot is this aircraft's own firing solution. It feeds the gun commitment, Reattack
            // arrival and several exits.
            bool shot = HasFighterShot();
            // Continue the BF's own lead-corrected gun line through a slower
            // Yak's outer weave.
            bool near = range >= 14f && range < 124f &&
                nose > 0.86f && (attackOpportunity || nose > 0.91f || shot);
            // A shot keeps the commitment for at least 0.95 s and a near approach for 0.65 s. Max
            // keeps any later deadline already set.
            if (shot || near)
                bfYakGunCommit196 = Mathf.Max(bfYakGunCommit196,
                    Time.time + (shot ? .95f : .65f));
            // In a duel, a live shot always commits. Otherwise the deadline commits unless a close
            // head-on threat overrides it.
            bool committed = (BfDuelActive235 && shot) ||
                (Time.time < bfYakGunCommit196 && !closingAirToAir);

            // Without an active duel, any departure state is cancelled to Engage and the
            // accumulators are zeroed on every call, with a log at most every 12 s.
            if (!BfDuelActive235)
            {
                if (bfYakDecision196 != BfYakDecision196.Engage)
                {
                    Debug.Log("[MelsavelBfGroup-v281] optional state cancelled: " +
                        bfYakDecision196 + " id=" + GetInstanceID());
                    bfYakDecision196 = BfYakDecision196.Engage;
                    bfYakDecisionStarted196 = Time.time;
                }
                bfYakCurveUntil185 = 0f; bfYakNoProgress185 = 0f; bfYakTurnPressure196 = 0f;
                bfYakReturnNoHeadway198 = 0f; bfYakLastMeasuredNose196 = nose;
                if (Time.time >= bfYakDecisionNextLog196)
                {
                    bfYakDecisionNextLog196 = Time.time + 12f;
                    Debug.Log("[MelsavelBfGroup-v281] group Engage active; optional departures disabled; id=" +
                        GetInstanceID());
                }
                return;
            }

            // Measure the exact radius/gap condition that makes the optional
            // fly-through or separation branch legal (fair-duel-v237).
            bool extensionFollowerPhase =
                BfDuelActive235 && range >= BfYakExtendMinRange237;
            // closure is relative velocity along the line of sight; positive means the gap is
            // shrinking.
            if (BfDuelActive235 && Time.time >= nextDuelSample238)
            {
                nextDuelSample238 = Time.time + 6f;
                Debug.Log("[MelsavelDuel238] phase=" + bfYakDecision196 +
                    " gap=" + range.ToString("F1") +
                    " closure=" + Vector3.Dot(
                        AircraftVelocity - target.AircraftVelocity, toBf).ToString("F1") +
                    " bfNose=" + nose.ToString("F2") +
                    " yakGun=" + threatNose.ToString("F2") +
                    " bfShotLane=" + shot +
                    " yakShotLane=" + currentShotLane +
                    " bfStage=" + damageStage +
                    " yakStage=" + target.damageStage);
            }

            // Inside the extension range, a live Yak gun lane with the Fw's
            // nose turned away calls for a close break instead.
            bool closeExitUnsafe = BfDuelActive235 &&
                !extensionFollowerPhase && currentShotLane &&
                nose < .06f;
            // A missed-pass reposition ends after a short run, a shot, a threat
            // or enough separation, then hands over to the intercept.
            if (bfYakDecision196 == BfYakDecision196.Reposition)
            {
                // Reposition ends after 2.2 s, on a shot, on a rear threat or beyond 76 units.
                // Until then the method returns here, so no other branch runs.
                float age = Time.time - bfYakDecisionStarted196;
                bool outsideAttack = age >= 2.2f || !BfDuelActive235 ||
                    shot || rearThreat || range >= 76f;
                if (outsideAttack)
                    StartBfYakReturn237(range, nose, "end missed-pass setup -> intercept");
                return;
            }
            // After repeated missed passes, reposition along an outward heading
            // before the next attack.
            if (BfDuelActive235 && !BfYakDeparting237 &&
                Time.time >= bfSetupReady239)
            {
                // Observe gets range, closure and time on each qualifying sample. Its true result
                // starts a reposition only without a shot or rear threat and with the nose below
                // 0.72.
                float closureNow = Vector3.Dot(AircraftVelocity - target.AircraftVelocity, toBf);
                if (bfPasses239.Observe(range, closureNow, Time.time) && !shot &&
                    !rearThreat && nose < .72f)
                {
                    // Subtracting 0.55 of the line to the target bends the exit away from it. With
                    // the target abeam, that is about 29° off the nose. When the flattened result
                    // is too small, no reposition starts.
                    Vector3 ex = Vector3.ProjectOnPlane(Forward - toBf * .55f, Vector3.up);
                    if (ex.sqrMagnitude > .01f)
                    {
                        bfYakExitHeading196 = ex.normalized;
                        // Reposition holds the current altitude, unlike an extend's ±7/8 offset.
                        bfYakExitHeight196 = flightPosition.y;
                        bfYakDecision196 = BfYakDecision196.Reposition;
                        bfYakDecisionStarted196 = Time.time;
                        bfYakCurveUntil185 = bfYakTurnPressure196 = bfYakGunCommit196 = 0f;
                        // Passes are not observed again for 8 s, and the counter restarts from
                        // zero.
                        bfSetupReady239 = Time.time + 8f;
                        bfPasses239 = default(DuelPasses239);
                        Debug.Log("[MelsavelDuel239] repeated missed passes -> reposition, gap=" +
                            range.ToString("F1"));
                        return;
                    }
                }
            }
            // CloseBreak lasts at least 0.38 s unless a shot appears. It then ends once the rear
            // threat clears, and at 0.92 s in any case.
            if (bfYakDecision196 == BfYakDecision196.CloseBreak)
            {
                float age = Time.time - bfYakDecisionStarted196;
                bool disengaged = !BfDuelActive235 || shot || (age >= .38f &&
                    (!rearThreat || age >= .92f));
                if (disengaged)
                    StartBfYakReturn237(range, nose, "CLOSE BREAK->REATTACK");
                return;
            }
            if (bfYakDecision196 == BfYakDecision196.Extend)
            {
                float age = Time.time - bfYakDecisionStarted196;
                // A directed break may complete once the BF has a real shot.
                // Otherwise keep the established far-side break, and only after
                // a real separation hand off to the steering Reattack state.
                bool t4Joins = age > 0.35f && shot && !rearThreat;
                bool separated = age >= 1.75f && range > 110f &&
                    !threatened;
                // cleared allows a return after 2.3 s when the gap exceeds 66 or no threat
                // remains.
                bool cleared = age >= 2.3f && (range > 66f || !threatened);
                // A real gun lane goes straight back to Engage and skips Reattack.
                if (t4Joins)
                {
                    bfYakDecision196 = BfYakDecision196.Engage;
                    bfYakDecisionStarted196 = Time.time;
                    bfYakCurveUntil185 = 0f;
                    Debug.Log("[MelsavelBfYak-v198] EXTEND->ENGAGE: actual gun lane");
                    return;
                }
                // In a duel the extend ends as soon as the gap falls below the extension range,
                // after 1.85 s, or after 1.15 s with no rear threat. 2.55 s is the absolute cap.
                if (separated || cleared ||
                    (BfDuelActive235 && (!extensionFollowerPhase ||
                        age >= 1.85f || (age >= 1.15f && !rearThreat)) ||
                     age >= 2.55f))
                {
                    StartBfYakReturn237(range, nose, separated
                        ? "EXTEND->REATTACK: separation"
                        : "EXTEND->REATTACK: bounded return");
                }
                return;
            }
            if (bfYakDecision196 == BfYakDecision196.Reattack)
            {
                float age = Time.time - bfYakDecisionStarted196;
                // Measure real gap decay and nose gain; time without headway
                // accumulates.
                bool gainedHeading = nose > bfYakReturnLastNose198 + .012f ||
                    range < bfYakReturnLastGap198 - .6f;
                // Headway means a nose gain over 0.012 or a gap drop over 0.6 since the previous
                // call. Time without it builds up to 5 and drains twice as fast as it builds.
                bfYakReturnNoHeadway198 = gainedHeading
                    ? Mathf.Max(0f, bfYakReturnNoHeadway198 - dt * 2f)
                    : Mathf.Min(5f, bfYakReturnNoHeadway198 + dt);
                bfYakReturnLastGap198 = range;
                bfYakReturnLastNose198 = nose;

                // Arrival needs a shot, a near approach, or being within 94 units with the nose
                // above 0.78 and no threat.
                bool arrived = shot || near || (range < 94f &&
                    nose > 0.78f && !threatened);
                if (arrived)
                {
                    bfYakDecision196 = BfYakDecision196.Engage;
                    bfYakDecisionStarted196 = Time.time;
                    bfYakTurnPressure196 = 0f; bfYakLastMeasuredNose196 = nose;
                    bfYakCurveUntil185 = 0f;
                    Debug.Log("[MelsavelBfYak-v198] REATTACK->ENGAGE: reachable approach");
                    return;
                }
                else if ((threatened && age > .65f) ||
                    (!BfDuelActive235 && bfYakReturnNoHeadway198 > 2.7f &&
                     age > 2.6f))
                {
                    // A departure starts only after the escape cooldown, without a gun commitment,
                    // and either beyond the extension range or in the close unsafe case. Otherwise
                    // the aircraft stays in Reattack.
                    if (Time.time >= bfYakNextEscape196 && !committed &&
                        (extensionFollowerPhase || closeExitUnsafe))
                    {
                        BeginBfYakExtend196(threatened, range, nose, closeExitUnsafe);
                        return;
                    }
                }
                // The timer fallback enters Engage with turn pressure 1 instead of 0. That needs
                // only 1.7 s more falling to reach the 2.7 sustained-pass level.
                if (age >= 7.3f) // fail-safe only
                {
                    bfYakDecision196 = BfYakDecision196.Engage;
                    bfYakDecisionStarted196 = Time.time;
                    bfYakTurnPressure196 = 1f; bfYakLastMeasuredNose196 = nose;
                    bfYakCurveUntil185 = 0f;
                    Debug.Log("[MelsavelBfYak-v198] REATTACK->ENGAGE: timer fallback");
                }
                return;
            }

            // Engaged nose-low flight is the missed combat pass we care about.
            bool falling = range < 112f && range > 8f && nose < 0.67f &&
                nose <= bfYakLastMeasuredNose196 + dt * .13f;
            // Pressure builds 1 per second while the nose is below 0.67 within 8–112 units and
            // rising no faster than 0.13 per second, uncommitted, up to 4.5. It drains 1.8 per
            // second.
            bfYakTurnPressure196 = falling && !committed
                ? Mathf.Min(4.5f, bfYakTurnPressure196 + dt)
                : Mathf.Max(0f, bfYakTurnPressure196 - dt * 1.8f);
            bfYakLastMeasuredNose196 = nose;
            // Only a complete, hysteresis-true pass may create an optional
            // exit.
            if (!committed && Time.time >= bfYakNextEscape196)
            {
                // 2.7 means about 2.7 s of uninterrupted falling from zero.
                bool sustainedPass = bfYakTurnPressure196 >= 2.7f;
                // The priority order is: the close unsafe case gives CloseBreak; being beyond the
                // extension range while threatened gives Extend; otherwise a sustained pass
                // without a rear threat resets to Reattack.
                if (closeExitUnsafe ||
                    (extensionFollowerPhase &&
                        (threatened || (!BfDuelActive235 && sustainedPass))))
                    BeginBfYakExtend196(threatened, range, nose, closeExitUnsafe);
                else if (BfDuelActive235 && sustainedPass && !rearThreat)
                {
                    // Reset pressure and intercept immediately.
                    bfYakTurnPressure196 = 0f;
                    // Under 18 units the stall is also logged as a close orbit.
                    if (range < 18f)
                        Debug.Log("[MelsavelBfTightTurn-v285] close-orbit stalled: entering existing Reattack, gap=" +
                            range.ToString("F1") + " nose=" + nose.ToString("F2"));
                    StartBfYakReturn237(range, nose, "stalled approach -> intercept");
                }
            }
            // The verbose phase log fires at most every 4 s. Duel-only fields are added only when
            // the duel is active.
            if (MelsavelDiagnostics.Verbose && Time.time >= bfYakDecisionNextLog196)
            {
                bfYakDecisionNextLog196 = Time.time + 4f;
                Debug.Log("[MelsavelBfYak-v198] phase=" + bfYakDecision196 +
                    " range=" + range.ToString("F0") + " nose=" + nose.ToString("F2") +
                    " yakGun=" + threatNose.ToString("F2") +
                    (BfDuelActive235
                        ? " closure=" + Vector3.Dot(AircraftVelocity -
                            target.AircraftVelocity, toBf).ToString("F1") +
                          " liveLane=" + currentShotLane
                        : "") +
                    " rearTime=" + bfYakRearThreatTime198.ToString("F2") +
                    " shot=" + shot + " near=" + near +
                    " commit=" + committed);
            }
        }
        /// <summary>
        /// Leads the target by a time that grows with distance, (d − 22) / 230 seconds, clamped to
        /// 0.035–0.20. For example, 45 units gives 0.1 s and 68 units or more gives 0.2 s. With no
        /// live target it uses SteeringPoint(true).
        /// </summary>
        private Vector3 BfYakArcadeFollowPoint185()
        {
            if (target == null || !target.Alive) return SteeringPoint(true);
            // Keep the pursuit pivot close enough that the commanded turn can
            // reach and sustain a usable radius.
            float aheadSeconds = Mathf.Clamp((Vector3.Distance(Center, target.Center) - 22f) / 230f, .035f, .20f);
            return target.Center + target.Forward * target.EffectiveTravelSpeed * aheadSeconds;
        }
        /// <summary>
        /// A point 92 units ahead on the horizontal and 35 units to the side chosen by
        /// bfYakCurveSign185; -1 places it to the left.
        /// </summary>
        private Vector3 BfYakArcadeCurvePoint185()
        {
            Vector3 outward = Vector3.ProjectOnPlane(Forward, Vector3.up);
            if (outward.sqrMagnitude < .001f) outward = Vector3.forward;
            Vector3 right = Vector3.ProjectOnPlane(flightRotation * Vector3.right, Vector3.up);
            if (right.sqrMagnitude < .001f) right = Vector3.right;
            return Center + outward.normalized * 92f + right.normalized * (bfYakCurveSign185 * 35f);
        }
        /// <summary>
        /// Counts time with the nose not coming round while close. After about 2.4 s of that, it
        /// opens a 1.35 s curve toward the side away from the target, then waits 3 s before another
        /// can start.
        /// </summary>
        private void UpdateBfYakArcade185(float range, float nose)
        {
            if (!BfYakArcadeMatch185)
            {
                bfYakObservedTarget185 = null; bfYakNoProgress185 = 0f;
                bfYakCurveUntil185 = 0f; bfYakLastSample185 = 0f;
                return;
            }
            // A new target seeds the nose and sample time and blocks any curve for 2 s.
            if (bfYakObservedTarget185 != target)
            {
                bfYakObservedTarget185 = target;
                bfYakLastNose185 = nose; bfYakLastSample185 = Time.time;
                bfYakNoProgress185 = 0f; bfYakCurveUntil185 = 0f;
                bfYakCurveReadyAt185 = Time.time + 2f;
                bfYakNextLog185 = Time.time + 5f;
                return;
            }
            // Sampling is limited to every 0.6 s. dt is then clamped to 0.1–1, so a long gap
            // counts as at most 1 s.
            if (Time.time - bfYakLastSample185 < .6f) return;

            float dt = Mathf.Clamp(Time.time - bfYakLastSample185, .1f, 1f);
            bool inside = range < 105f && nose < 0.42f;
            // No progress means within 105 units with the nose below 0.42, and a nose gain under
            // 0.10 since the last sample. At 0.6 s spacing, about four such samples reach 2.4.
            bool primitiveNoProgress = inside && nose < bfYakLastNose185 + 0.10f;
            bfYakNoProgress185 = primitiveNoProgress
                ? bfYakNoProgress185 + dt
                : Mathf.Max(0f, bfYakNoProgress185 - dt * 2f);
            bfYakLastNose185 = nose;
            bfYakLastSample185 = Time.time;

            // Only sustained lack of nose progress starts a curve reset.
            if (bfYakNoProgress185 >= 2.4f && Time.time >= bfYakCurveReadyAt185 && !BfYakCurveActive185)
            {
                Vector3 right = Vector3.ProjectOnPlane(flightRotation * Vector3.right, Vector3.up);
                // A target to the right gives sign -1, so the curve point moves left, away from
                // it.
                bfYakCurveSign185 = Vector3.Dot(right, target.Center - Center) >= 0f ? -1f : 1f;
                bfYakCurveUntil185 = Time.time + 1.35f;
                // The next reset may start no earlier than 3 s after this curve ends.
                bfYakCurveReadyAt185 = bfYakCurveUntil185 + 3f;
                bfYakNoProgress185 = 0f; bfYakCurveCount185++;
                if (MelsavelDiagnostics.Verbose)
                    Debug.Log("[MelsavelBfYak-v185] CURVE RESET " + bfYakCurveCount185 +
                        " range=" + range.ToString("F0") + " nose=" + nose.ToString("F2") +
                        " (legacy straight extension disabled)");
            }

            if (MelsavelDiagnostics.Verbose && Time.time >= bfYakNextLog185)
            {
                bfYakNextLog185 = Time.time + 5f;
                Debug.Log("[MelsavelBfYak-v185] range=" + range.ToString("F0") +
                    " nose=" + nose.ToString("F2") + " speed=" + speed.ToString("F1") +
                    " curve=" + BfYakCurveActive185 + " resets=" + bfYakCurveCount185);
            }
        }

        /// <summary>
        /// Sets a horizontal extension heading of forward plus 0.23 of right, about 13° off, with
        /// the hand chosen by instance ID parity. The duration is 2.5 s plus 0, 0.28 or 0.56 s from
        /// the ID modulo 3. For example, ID 7 gives a left lean and 2.78 s.
        /// </summary>
        private void BeginExtension()
        {
            float toward = GetInstanceID() % 2 == 0 ? 1f : -1f;
            Vector3 alongThreat = Forward;
            Vector3 turnInstead = flightRotation * Vector3.right * toward * 0.23f;
            extensionDirection = Vector3.ProjectOnPlane(alongThreat + turnInstead, Vector3.up).normalized;
            extendUntil = Time.time + 2.5f +
                Mathf.Abs(GetInstanceID()) % 3 * 0.28f;
            turnStallSeconds = 0f;
            if (MelsavelDiagnostics.Verbose)
                Debug.Log("[MelsavelFighter] Breaking orbit: extending before another approach.");
        }

    }
}
