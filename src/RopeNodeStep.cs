using UnityEngine;
using quaternion.MrZippy.Core;

namespace quaternion.MrZippy
{
    /// <summary>
    /// Output of TwoSegmentRope.Step. RailPosition and RailSpeed run along the carriage rail.
    /// </summary>
    public struct RopeNodeStep
    {
        public V3 PlayerVelocity;
        public V3 Point;
        public V3 PointVelocity;
        public float RailPosition;
        public float RailSpeed;
    }
}
