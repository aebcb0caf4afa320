/*
 * Drives a small status display. Highlight tints the housing mesh, and Refresh maps lock,
 * attachment, brake, slide and reverse flags onto sprites, label text and colours.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaternion.MrZippy
{
    public sealed class ZippyStatusText : Text {}
    public sealed class ZippyStatusImage : Image {}
    public sealed class ZippyStatusDisplay : MonoBehaviour
    {
        public Image LineImage, RailImage, ReleaseImage, ReverseImage;
        public Text LineLabel, RailLabel;
        public Sprite Fixed, Automatic, Braked, Sliding;
        public Transform Dock, Feed;
        private Renderer housing;
        private MaterialPropertyBlock hover;
        /// <summary>
        /// Tints the first MeshRenderer found under this object through a property block, both
        /// looked up or created on first use; with no renderer the call does nothing.
        /// </summary>
        public void Highlight(bool highlighted)
        {
            if (housing == null) housing = GetComponentInChildren<MeshRenderer>();
            if (housing == null) return;
            if (hover == null) hover = new MaterialPropertyBlock();
            hover.SetColor("_Color", highlighted ? new Color(0.55f, 0.8f, 1f) : Color.white);
            housing.SetPropertyBlock(hover);
        }
        /// <summary>
        /// LineImage, RailImage and both labels must be assigned. Only ReleaseImage and
        /// ReverseImage may be left null.
        /// </summary>
        public void Refresh(bool active, bool attached, bool locked, bool braked, bool canSlide, bool reversing = false)
        {
            LineImage.sprite = locked ? Fixed : Automatic;
            RailImage.sprite = braked ? Braked : Sliding;
            LineLabel.text = locked ? "LOCKED" : "UNLOCKED";
            // When attached with canSlide false the label reads NO RAIL; when detached it still
            // shows the brake state.
            RailLabel.text = !attached || canSlide ? (braked ? "BRAKE ON" : "SLIDING") : "NO RAIL";
            Color line = attached ? Color.white : new Color(0.55f, 0.58f, 0.6f);
            Color rail = attached ? (canSlide ? Color.white : new Color(0.3f, 0.33f, 0.36f))
                : new Color(0.7f, 0.75f, 0.8f);
            LineImage.color = LineLabel.color = line; RailImage.color = RailLabel.color = rail;
            if (ReleaseImage != null) ReleaseImage.color = attached
                ? Color.white : new Color(0.3f, 0.33f, 0.36f);
            // While not reversing, the reverse icon follows the line colour.
            if (ReverseImage != null) ReverseImage.color = reversing ? new Color(1f, 0.6f, 0.2f) : line;
        }
    }
}
