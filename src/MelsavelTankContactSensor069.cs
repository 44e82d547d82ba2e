/*
 * Listens for physics collisions on its object and forwards up to eight contacts per collision to
 * its owning tank AI. It forwards a contact only when exactly one of the two colliders belongs to
 * the owner's hierarchy, and passes the owner's collider first.
 */
using UnityEngine;

namespace VallaTec
{
    // Passive physical sensor: it reports real contacts to the owner and
    // changes no navigation or collider state itself.
    public class MelsavelTankContactSensor069 : MonoBehaviour
    {
        public WW2TankStandOffAI Owner;
        private void OnCollisionEnter(Collision collision) { Record(collision); }
        private void OnCollisionStay(Collision collision) { Record(collision); }

        private void Record(Collision collision)
        {
            if (Owner == null || collision == null) return;
            // Contacts are capped at eight per collision to bound the work done per physics
            // callback.
            for (int i = 0, n = Mathf.Min(collision.contactCount, 8); i < n; i++)
            {
                var contact = collision.GetContact(i);
                Collider thisC = contact.thisCollider, otherC = contact.otherCollider;
                if (thisC == null || otherC == null) continue;
                bool thisIsOurs = thisC.transform == Owner.transform || thisC.transform.IsChildOf(Owner.transform);
                bool otherIsOurs = otherC.transform == Owner.transform || otherC.transform.IsChildOf(Owner.transform);
                // Skips contacts between two of the tank's own parts and contacts between two
                // foreign objects.
                if (thisIsOurs == otherIsOurs) continue;
                Owner.ReportPhysicsContact069(thisIsOurs ? thisC : otherC, thisIsOurs ? otherC : thisC, contact.point, contact.normal);
            }
        }
    }
}
