/*
 * Face press kinds; None comes first, so default means no press.
 */
namespace quaternion.MrZippy.Core {
    public enum FacePress {
        None,
        Tap,
        Hold,
    }
}
