/*
 * Counts every collision enter and stay event on its object, keeps the latest impulse and
 * collider, and forwards the collision to Owner when both Owner and HeldObject are set.
 */
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class ZippyGunContact : MonoBehaviour
    {
        internal ZippyHarness Owner;
        internal FVRPhysicalObject HeldObject;
        internal int ContactsObserved;
        internal Vector3 LastImpulse;
        internal Collider LastSurface;

        private void OnCollisionEnter(Collision collision) { Contact(collision); }
        private void OnCollisionStay(Collision collision) { Contact(collision); }

        private void Contact(Collision collision)
        {
            // Stay events repeat every physics step, so a lasting contact keeps raising this
            // count.
            ContactsObserved++;
            LastImpulse = collision.impulse;
            LastSurface = collision.collider;
            if (Owner != null && HeldObject != null) Owner.GunContact(HeldObject, collision);
        }
    }
}
