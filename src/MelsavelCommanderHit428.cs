/*
 * Converts projectile trigger hits into damage on the linked State, only while it is Exposed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VallaTec
{
    public sealed class MelsavelCommanderHit428 : MonoBehaviour
    {
        internal MelsavelCommander428 State;
        private readonly HashSet<int> seen = new HashSet<int>();

        private void OnTriggerEnter(Collider other)
        {
            if (!State || !State.Exposed || !other) return;
            var hit = other.GetComponentInParent<ProjectileHit>();
            // Falls back to the collider's rigidbody when no ProjectileHit is found among the
            // collider's parents.
            if (!hit && other.attachedRigidbody) hit = other.attachedRigidbody.GetComponentInChildren<ProjectileHit>();
            // Add returns false for an already seen projectile, and the set is never cleared, so
            // each projectile damages once.
            if (!hit || !seen.Add(hit.GetInstanceID())) return;
            State.Hurt(hit.damage);
        }
    }
}
