/*
 * Harness states; Docked comes first, so a default value is Docked.
 */
namespace quaternion.MrZippy {
    public enum HarnessState {
        Docked,
        Placing,
        Flying,
        Attached,
        Returning,
    }
}
