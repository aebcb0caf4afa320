/*
 * Holds a chamber's support shell anchor and eject nesting depth, destroying the anchor with it.
 */
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class SupportShellChamber : MonoBehaviour
    {
        internal SupportShellAnchor Anchor;
        internal int EjectDepth;
        private void OnDestroy()
        {
            if (Anchor != null) Destroy(Anchor.gameObject);
        }
    }
}
