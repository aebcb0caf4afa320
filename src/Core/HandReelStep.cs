/*
 * Plain data holding a hand reel step's length, speed and force.
 */
namespace quaternion.MrZippy.Core {
    public struct HandReelStep {
        public float Length;
        public float Speed;
        public float RemainingForce;
    }
}
