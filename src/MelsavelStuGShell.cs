/*
 * Flies a StuG III cannon shell with no collider, moved by hand each physics step. Fire builds a
 * small coloured sphere and sets its type, velocity, 2.5 s expiry, range budget and tracer. It
 * also picks an intended target for AP rounds. FixedUpdate raycasts each clamped step, ignoring
 * cursor helpers, the owner and aircraft. An AP round may instead hit its intended target's visual
 * body if that hit is nearer. HE impacts go to MelsavelArcadeHE276.Apply. AP impacts go through
 * validity checks and a possible deflection before damage. After impact the shell becomes a brief
 * flash, destroyed 0.12 s later. The tracer is ended at the impact or released in OnDestroy.
 */
using System;
using UnityEngine;
using Landfall.TABS;

namespace VallaTec
{
    public class MelsavelStuGShell : MonoBehaviour
    {
        /// <summary>
        /// Must stay alive: FixedUpdate removes the shell when it is null, and the AP code reads
        /// owner.Team.
        /// </summary>
        private Unit owner;
        private Unit intendedAPTarget195;
        private Vector3 velocity;
        private float expires;
        /// <summary>
        /// Travel budget that each step spends; it also caps the last step.
        /// </summary>
        private float remainingDistance;
        private bool highExplosive;
        /// <summary>
        /// EndTracer321 clears this, so OnDestroy only releases a tracer that was never ended.
        /// </summary>
        private VallaTec.MelsavelTankTracer321 tracer321;
        private static Material apMaterial;
        private static Material heMaterial;
        private static Material impactMaterial;

        internal static void Fire(Unit source, Vector3 origin, Vector3 direction, bool useHE, Unit selectedGunTarget276 = null)
        {
            GameObject projectile = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            projectile.name = useHE ? "StuG_HE_GameShell" : "StuG_AP_GameShell";
            // The collider is removed so the shell's raycasts, which start at its centre, cannot
            // hit itself. It is disabled first because Destroy is deferred.
            Collider primitiveCollider = projectile.GetComponent<Collider>(); if (primitiveCollider != null) { primitiveCollider.enabled=false; UnityEngine.Object.Destroy(primitiveCollider);}
            projectile.transform.position = origin;
            projectile.transform.localScale = Vector3.one * (useHE ? 0.29f : 0.23f);
            if (apMaterial == null)
            {
                apMaterial = new Material(Shader.Find("Sprites/Default"));
                apMaterial.color = new Color(1f, 0.67f, 0.15f);
            }
            if (heMaterial == null)
            {
                heMaterial = new Material(Shader.Find("Sprites/Default"));
                heMaterial.color = new Color(1f, 0.34f, 0.09f);
            }
            projectile.GetComponent<Renderer>().sharedMaterial = useHE ? heMaterial : apMaterial;
            MelsavelStuGShell shell = projectile.AddComponent<MelsavelStuGShell>();
            shell.owner = source;
            WW2TankStandOffAI sourceAI = source != null ? source.GetComponent<WW2TankStandOffAI>() : null;
            // HE never tracks a target. An explicit target wins. Otherwise the AI's selection is
            // used, but not when MelsavelPossession424.Owns(source).
            shell.intendedAPTarget195 = useHE ? null
                : selectedGunTarget276 != null ? selectedGunTarget276
                : (!MelsavelPossession424.Owns(source) && sourceAI != null) ? sourceAI.StuGSelectedTarget : null;
            shell.highExplosive = useHE;
            // 95 m/s with a 2.5 s expiry allows at most 237.5 m, unless the range budget is
            // smaller.
            shell.velocity = direction.normalized * 95f;
            shell.expires = Time.time + 2.5f;
            shell.remainingDistance = MelsavelPossession424.GameRange429(source, WW2TankKind.StuGIII);
            shell.tracer321 = VallaTec.MelsavelTankTracer321.StartTrail(origin, false, useHE);
            if (MelsavelTestAudio399.IsTest(source)) MelsavelTestAudio399.Play(2, origin, 0.64f, 1f);
        }

        private void ApplyHEGameSplash(Vector3 position)
        {
            MelsavelTestAudio399.Contact(owner, null, position, 0.48f);
            MelsavelArcadeHE276.Apply(owner, position, WW2TankKind.StuGIII);
        }

        private void ApplyAPDamage195(Unit target, Vector3 contact)
        {
            // A null, own, friendly or dead target, or one that UsesNormalGameShell311 rejects,
            // only plays the contact sound and takes no damage.
            if (target == null || target == owner || target.Team == owner.Team || target.data == null || target.data.Dead ||
                !MelsavelStuGTargeting.UsesNormalGameShell311(target))
            {
                MelsavelTestAudio399.Contact(owner, target, contact, 0.48f); return;
            }

            Damagable targetHealth = target.data.healthHandler;
            if (targetHealth == null) { MelsavelTestAudio399.Contact(owner, target, contact, 0.48f); return; }

            // A deflection returns early, with no contact sound and no damage here.
            if (MelsavelTankArmorHooks.TryArcadeDeflection253(owner, target, contact)) return;
            MelsavelTestAudio399.Contact(owner, target, contact, 0.48f);
            // The point is resolved from the raw contact and the shell velocity. That resolved
            // point, not the raw one, is what gets recorded.
            Vector3 resolvedContact = MelsavelTankArmorHooks.ResolveSideHullContact0931262(target, contact, velocity);
            MelsavelTankArmorHooks.NoteDirectShellImpact0931240(owner, target, resolvedContact);
            // The amount comes from HalftrackShellHealth311, given the target and the owner's
            // cannon baseline.
            targetHealth.TakeDamage(
                MelsavelStuGTargeting.HalftrackShellHealth311(
                    target,
                    MelsavelTankArmorHooks.VisualCannonBaseline0931253(owner)),
                Vector3.zero,
                owner,
                global::DamageType.Bullet);
        }

        private void OnVisualAPImpact195(Unit target, Vector3 contact)
        {
            EndTracer321(contact);
            ApplyAPDamage195(target, contact);
            transform.position = contact;
            if (impactMaterial == null) { impactMaterial = new Material(Shader.Find("Sprites/Default")); impactMaterial.color = new Color(1f, .75f, .25f, .65f); }
            GetComponent<Renderer>().sharedMaterial = impactMaterial;
            transform.localScale = Vector3.one * .75f;
            // Disabling the component stops FixedUpdate, so the lingering flash neither moves nor
            // hits again.
            enabled = false; UnityEngine.Object.Destroy(gameObject, .12f);
        }

        private void OnImpact(RaycastHit hit)
        {
            EndTracer321(hit.point);
            // GetComponentInParent lets a hit on a unit's child collider count as that unit.
            Unit target = hit.collider != null ? hit.collider.GetComponentInParent<Unit>() : null;
            if (highExplosive) ApplyHEGameSplash(hit.point); else ApplyAPDamage195(target, hit.point);

            transform.position = hit.point;
            if (impactMaterial == null)
            {
                impactMaterial = new Material(Shader.Find("Sprites/Default"));
                impactMaterial.color = new Color(1f, 0.75f, 0.25f, 0.65f);
            }
            GetComponent<Renderer>().sharedMaterial = impactMaterial;
            // HE flashes larger (1.7) than AP (0.75).
            transform.localScale = Vector3.one * (highExplosive ? 1.7f : 0.75f);
            enabled = false;
            UnityEngine.Object.Destroy(gameObject, 0.12f);
        }

        private void FixedUpdate()
        {
            if (owner == null || Time.time >= expires || remainingDistance <= 0f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            // A step is 95 × dt, 1.9 m at dt 0.02. With 0.7 m of range left, the move is cut to
            // 0.7 m.
            Vector3 move = Vector3.ClampMagnitude(velocity * Time.fixedDeltaTime, remainingDistance);
            // A zero-length step cannot be normalised, so the shell is removed instead.
            if (move.sqrMagnitude < 0.000001f) { UnityEngine.Object.Destroy(gameObject); return; }
            RaycastHit best = new RaycastHit();
            float bestDistance = float.PositiveInfinity;
            // The mask ~4 leaves out layer 2, Unity's Ignore Raycast layer.
            RaycastHit[] terrainAndGameObjects = Physics.RaycastAll(transform.position,
                move.normalized, move.magnitude, ~4, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit candidate in terrainAndGameObjects)
            {
                if (candidate.collider == null) continue;
                // Cursor placement helpers are neither armour nor terrain,
                // so they must not consume a shell.
                if (MelsavelTankMovementHooks.IsCursorPlacementHelper060(candidate.collider))
                {
                    continue;
                }
                Unit candidateUnit = candidate.collider.GetComponentInParent<Unit>();
                if (candidateUnit == owner) continue;

                // Cannon shells pass through aircraft.
                if (candidateUnit != null && MelsavelGroundTargeting.IsAircraft(candidateUnit))
                    continue;

                // Keeps the nearest hit that passed the filters.
                if (candidate.distance < bestDistance)
                {
                    bestDistance = candidate.distance;
                    best = candidate;
                }
            }

            // An AP round aimed at a chosen target may strike that target's
            // visual body before any collider along this step.
            if (!highExplosive && intendedAPTarget195 != null &&
                intendedAPTarget195.data != null && !intendedAPTarget195.data.Dead &&
                intendedAPTarget195.Team != owner.Team)
            {
                // Used only when TryVisualShellHit195 reports a body hit on this step that is
                // nearer than any collider hit. The impact point is placed that distance along the
                // step.
                WW2TankVisual targetVisual = intendedAPTarget195.GetComponent<WW2TankVisual>();
                float bodyDistance;
                string bodyPart;
                if (targetVisual != null &&
                    targetVisual.TryVisualShellHit195(transform.position, move.normalized, move.magnitude,
                        out bodyDistance, out bodyPart) && bodyDistance < bestDistance)
                {
                    OnVisualAPImpact195(intendedAPTarget195, transform.position + move.normalized * bodyDistance);
                    return;
                }
            }

            if (bestDistance < float.PositiveInfinity) OnImpact(best);
            else
            {
                transform.position += move;
                // The budget falls by the distance actually moved, and the tracer follows the new
                // position.
                remainingDistance -= move.magnitude;
                if (tracer321 != null) tracer321.Follow(transform.position);
                // A small tolerance absorbs float rounding. The tracer is ended at the final point
                // before removal.
                if (remainingDistance <= 0.0001f) {
                    EndTracer321(transform.position);
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }

        private void EndTracer321(Vector3 point)
        {
            // Clearing the reference makes later calls do nothing and stops OnDestroy from
            // releasing an ended tracer.
            if (tracer321 == null) return;
            tracer321.EndAt(point);
            tracer321 = null;
        }

        private void OnDestroy()
        {
            // Covers removals that skip EndTracer321, such as expiry, owner loss or a zero-length
            // step.
            if (tracer321 != null) tracer321.Release();
        }
    }

}
