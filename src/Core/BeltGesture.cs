/*
 * Names the belt gestures, with None as the zero default.
 */
namespace quaternion.MrZippy.Core {
    public enum BeltGesture {
        None,
        Detach,
        ToggleSlide,
        ToggleLock,
    }
}
