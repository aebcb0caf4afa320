/*
 * Gives a physical hard-hat item the look of a native helmet. On Start a coroutine loads the
 * native object by ID and copies each mesh and its materials into a child hierarchy. It then
 * measures the copy, scales it to 0.24 units wide and centres it, and sizes the box collider to
 * match. The ready flag stops a later load from building the visual a second time.
 */
using System.Collections;
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class ZippyHardHat : FVRPhysicalObject
    {
        public const string ItemId = "quaternion_MrZippy_HardHat";
        public const string NativeId = "SosigConstructionHelmetYellow";
        public BoxCollider Solid;
        /// <summary>
        /// Set once the visual is built, so any later load that finishes exits without adding a
        /// duplicate copy.
        /// </summary>
        private bool ready;

        public override void Start()
        {
            base.Start();
            // The coroutine runs on the plugin instance rather than on this object, which is why
            // it checks afterwards whether the hat still exists.
            MrZippyPlugin.Instance.StartCoroutine(LoadVisual());
        }

        private IEnumerator LoadVisual()
        {
            FVRObject native;
            // An unknown ID leaves the hat with no visual and its collider at the serialized size.
            if (!IM.OD.TryGetValue(NativeId, out native)) yield break;
            var request = native.GetGameObjectAsync();
            while (request.keepWaiting) yield return null;
            // Unity's overloaded null check catches the hat being destroyed while the load was
            // pending.
            if (this == null || !request.IsCompleted || request.Result == null || ready) yield break;

            var visual = new GameObject("Native construction helmet").transform;
            visual.SetParent(transform, false);
            var parts = request.Result.GetComponentsInChildren<MeshFilter>();
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var renderer = part.GetComponent<MeshRenderer>();
                if (renderer == null || part.sharedMesh == null) continue;
                var patch = new GameObject(part.name).transform;
                patch.SetParent(visual, false);
                // Each part's pose is expressed relative to the loaded root, keeping the parts'
                // layout, and lossyScale becomes the local scale under the unscaled visual.
                patch.localPosition = request.Result.transform.InverseTransformPoint(part.transform.position);
                patch.localRotation = Quaternion.Inverse(request.Result.transform.rotation) * part.transform.rotation;
                patch.localScale = part.transform.lossyScale;
                patch.gameObject.AddComponent<MeshFilter>().sharedMesh = part.sharedMesh;
                patch.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }

            var rendered = visual.GetComponentsInChildren<MeshFilter>();
            if (rendered.Length == 0) yield break;
            // Bounds starts from the first corner rather than the default, so the origin is not
            // wrongly included.
            Bounds bounds = new Bounds(); bool initialized = false;
            foreach (var part in rendered)
            {
                Bounds local = part.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 choose the x, y and z signs; for example, corner 5 (binary
                    // 101) gives (+1, -1, +1).
                    Vector3 sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    Vector3 point = visual.InverseTransformPoint(part.transform.TransformPoint(local.center + Vector3.Scale(local.extents, sign)));
                    if (!initialized) { bounds = new Bounds(point, Vector3.zero); initialized = true; } else bounds.Encapsulate(point);
                }
            }
            // Normalizes the width to 0.24, so a 0.4 wide copy gets a scale of 0.6; the 0.001
            // floor prevents division by zero.
            float scale = 0.24f / Mathf.Max(0.001f, bounds.size.x);
            visual.localScale = Vector3.one * scale;
            // Moving by the negative scaled centre puts the bounds centre on the hat's origin.
            visual.localPosition = -bounds.center * scale;
            Solid.size = bounds.size * scale;
            ready = true;
        }
    }
}
