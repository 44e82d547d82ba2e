/*
 * Builds a random shot direction inside a cone around the muzzle direction by rotating it about a
 * random axis perpendicular to it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace VallaTec
{
    // Random aiming spread: tilts the muzzle direction by up to the given angle,
    // spread evenly over the cone's cross-section.
    internal static class MelsavelAAAim203
    {
        internal static Vector3 Spread(Vector3 muzzleDirection, float maximumDegrees)
        {
            Vector3 forward = muzzleDirection.normalized;
            // A zero or near-zero input has no usable direction, so world forward is returned with
            // no spread.
            if (forward.sqrMagnitude < 0.01f) { return Vector3.forward; }
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // When forward is almost parallel to world up that cross product collapses, so world
            // right is used as the reference instead.
            if (right.sqrMagnitude < 0.0001f) { right = Vector3.Cross(Vector3.right, forward); }
            right.Normalize();
            Vector3 up = Vector3.Cross(forward, right).normalized;
            float ring = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // A random value of 0.25 gives half the maximum angle.
            float spread = Mathf.Sqrt(UnityEngine.Random.value) * maximumDegrees;
            Vector3 spreadAxis = (right * Mathf.Cos(ring) + up * Mathf.Sin(ring)).normalized;
            return (Quaternion.AngleAxis(spread, spreadAxis) * forward).normalized;
        }
    }
}
