/*
 * Plain mutable structs carrying rail and rope-node step values; they hold only fields, with no
 * methods or checks.
 */
namespace quaternion.MrZippy.Core {
    public struct RailStep {
        public V3 PlayerVelocity;
        public float Position;
        public float Speed;
    }

    public struct RopeNodeStep {
        public V3 PlayerVelocity;
        public V3 Point;
        public V3 PointVelocity;
        public float RailPosition;
        public float RailSpeed;
    }

    public struct RopeRail {
        /// <summary>
        /// Enabled defaults to false, so a default RopeRail starts disabled.
        /// </summary>
        public bool Enabled;
        public V3 Axis;
        public float Length;
        public float Position;
        public float Speed;
        public float Mass;
    }
}
