// The host's part: level pieces the rope meets in the world (obstacles, a loose box, sliding rails, a gun to hold),
// built on demand by tests and Program, which place them around x = 10, clear of the level's wall and grab point.
using FistVR;
using UnityEngine;

namespace Example
{
    public static class WorldItems
    {
        /// <summary>
        /// A plain grab point the clip can go onto: a small trigger sphere on the Interactable layer.
        /// </summary>
        public static FVRHandGrabPoint GrabPoint(string name, Vector3 position)
        {
            return Grab<SphereCollider>(name, position, Quaternion.identity, v => v.radius = 0.1f);
        }

        private static FVRHandGrabPoint Grab<T>(string name, Vector3 position, Quaternion rotation, System.Action<T> shape) where T : Collider
        {
            GameObject grab = new GameObject(name) { layer = LayerMask.NameToLayer("Interactable") };
            grab.transform.SetPositionAndRotation(position, rotation);
            T volume = grab.AddComponent<T>();
            volume.isTrigger = true; shape(volume);
            return grab.AddComponent<FVRHandGrabPoint>();
        }

        /// <summary>
        /// Level geometry given as a readable mesh (a box's twelve triangles) under a MeshCollider.
        /// </summary>
        public static GameObject MeshBox(string name, Vector3 position, Vector3 size)
        {
            GameObject box = new GameObject(name) { layer = LayerMask.NameToLayer("Environment") };
            box.transform.position = position;
            box.AddComponent<MeshCollider>().sharedMesh = Items.BoxMesh(size);
            return box;
        }

        /// <summary>
        /// A loose box of level geometry with a dynamic Rigidbody.
        /// </summary>
        public static Rigidbody LooseBox(string name, Vector3 position, Vector3 size, float mass)
        {
            Rigidbody body = Host.Box(name, position, size).AddComponent<Rigidbody>();
            body.mass = mass;
            return body;
        }

        /// <summary>
        /// Two slide-capable rails end to end, from start over two equal steps; the first's end is the second's base.
        /// </summary>
        public static FVRHandGrabPoint[] Rails(Vector3 start, Vector3 step)
        {
            FVRHandGrabPoint first = Rail("Rail 1", start, step), second = Rail("Rail 2", start + step, step);
            first.ConnectedGrabPoint_End = second;
            second.ConnectedGrabPoint_Base = first;
            return new[] { first, second };
        }

        private static FVRHandGrabPoint Rail(string name, Vector3 start, Vector3 step)
        {
            FVRHandGrabPoint rail = Grab<BoxCollider>(name, start + step * 0.5f, Quaternion.LookRotation(step), v => v.size = new Vector3(0.06f, 0.06f, step.magnitude));
            rail.CanSlideOn = true;
            rail.SlidePoint0 = Host.Child(rail.transform, "SlidePoint0", new Vector3(0f, 0f, -step.magnitude * 0.5f));
            rail.SlidePoint1 = Host.Child(rail.transform, "SlidePoint1", new Vector3(0f, 0f, step.magnitude * 0.5f));
            return rail;
        }

        /// <summary>
        /// A gun to hold: a physical object with a Rigidbody and a box collider.
        /// </summary>
        public static FVRPhysicalObject Gun(Vector3 position)
        {
            GameObject gun = new GameObject("Gun") { layer = LayerMask.NameToLayer("Interactable") };
            gun.transform.position = position;
            gun.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.12f, 0.3f);
            gun.AddComponent<Rigidbody>().mass = 1.5f;
            FVRPhysicalObject physical = gun.AddComponent<FVRPhysicalObject>();
            physical.Size = FVRPhysicalObject.FVRPhysicalObjectSize.Medium;
            return physical;
        }
    }
}
