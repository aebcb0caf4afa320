/*
 * Keeps a rope from a to b wrapped around environment colliders as an ordered list of rests on
 * collider edges. Each Update drops rests whose colliders became ineligible and unwraps when a
 * path has stayed clear long enough. It also slides rests along their edges toward the shortest
 * path and inserts one detour at the first segment blocked by an eligible collider. A detour
 * collects candidate points on the hit collider's edges, precomputed for boxes and meshes and
 * probed along faces otherwise, then runs a shortest-path search over them. Every physics query
 * spends from a per-Update budget, and an empty budget makes the checks report blocked or no hit.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class ZippyRopeSegment : FVRInteractiveObject
    {
        public ZippyRopeGrip Owner;
        public CapsuleCollider Volume;

        /// <summary>
        /// Can be grabbed only while its grip is interactable and its capsule volume is assigned
        /// and enabled.
        /// </summary>
        public override bool IsInteractable()
        {
            return Owner != null && Owner.IsInteractable() && Volume != null
                && Volume.enabled;
        }
    }

    internal sealed class ZippyRopeRoute
    {
        /// <summary>
        /// Clearance radius for sweeps, and the base for how far rests sit off surfaces.
        /// </summary>
        internal const float Skin = 0.009f;
        /// <summary>
        /// Seconds a path must stay clear without a break before a rest, or the whole wrap, is
        /// released, so a single clear frame does not release it.
        /// </summary>
        private const float UnwrapDelay = 0.065f;
        internal static readonly int EnvironmentMask =
            LayerMask.GetMask("Environment");
        private readonly ZippyHarness owner;
        /// <summary>
        /// Physics queries left for the current Update. Update resets it to 192, and a detour that
        /// has to probe faces adds 320.
        /// </summary>
        private int budget;
        private float directClearTime;
        /// <summary>
        /// Shared result buffers. The cast helpers replace them with doubled arrays when they fill,
        /// so callers must read Hits and Overlaps after each call instead of keeping an old
        /// reference.
        /// </summary>
        internal RaycastHit[] Hits = new RaycastHit[16];
        internal Collider[] Overlaps = new Collider[16];
        internal readonly List<RopeRest> Rests = new List<RopeRest>();
        private readonly List<RopeRest> candidates = new List<RopeRest>();
        internal ZippyRopeRoute(ZippyHarness kit) { owner = kit; }
        internal void Clear() { Rests.Clear(); directClearTime = 0; }
        /// <summary>
        /// Full rope length from a through every rest to b. FixedLength is the same sum without the
        /// final leg to b.
        /// </summary>
        internal float Length(Vector3 a, Vector3 b)
        {
            float length = 0f;
            foreach (RopeRest rest in Rests) {
                Vector3 point = rest.Point;
                length += Vector3.Distance(a, point);
                a = point;
            }
            return length + Vector3.Distance(a, b);
        }
        internal Vector3 Last(Vector3 a)
        { return Rests.Count == 0 ? a : Rests[Rests.Count - 1].Point; }
        internal float FixedLength(Vector3 a)
        {
            float length = 0f;
            foreach (RopeRest rest in Rests) {
                Vector3 point = rest.Point;
                length += Vector3.Distance(a, point);
                a = point;
            }
            return length;
        }
        /// <summary>
        /// Only active, enabled, non-trigger colliders on the Environment layer count. Parts of the
        /// harness, carabiners, harness points, anything the anchor owns, hands, the player body
        /// and any physical object are all excluded.
        /// </summary>
        internal bool Eligible(Collider c)
        {
            if (c == null || (EnvironmentMask &
                    (1 << c.gameObject.layer)) == 0 || !c.enabled || c.isTrigger
                || !c.gameObject.activeInHierarchy) return false;
            if (c.transform.IsChildOf(owner.transform)
                || c.GetComponentInParent<ZippyCarabiner>() != null
                || c.GetComponentInParent<PlayerHarnessPoint>() != null)
                return false;
            if (owner.AnchorOwns(c)) return false;
            if (c.GetComponentInParent<FVRViveHand>() != null) return false;
            if (GM.CurrentPlayerBody != null && c.transform.IsChildOf(
                GM.CurrentPlayerBody.transform)) return false;
            return c.GetComponentInParent<FVRPhysicalObject>() == null;
        }
        /// <summary>
        /// A full buffer may mean hits were dropped. Each helper therefore repeats the query with a
        /// doubled array until the count is below its length, and keeps the larger array for later
        /// calls.
        /// </summary>
        internal int SphereCast(Vector3 origin, float radius, Vector3 direction,
            float length)
        {
            int count;
            while ((count = Physics.SphereCastNonAlloc(origin, radius, direction,
                    Hits, length, EnvironmentMask,
                    QueryTriggerInteraction.Ignore)) == Hits.Length)
                Hits = new RaycastHit[Hits.Length * 2];
            return count;
        }
        internal int CapsuleCast(Vector3 a, Vector3 b, float radius,
            Vector3 direction, float length)
        {
            int count;
            while ((count = Physics.CapsuleCastNonAlloc(a, b, radius, direction,
                    Hits, length, EnvironmentMask,
                    QueryTriggerInteraction.Ignore)) == Hits.Length)
                Hits = new RaycastHit[Hits.Length * 2];
            return count;
        }
        internal int OverlapSphere(Vector3 center, float radius)
        {
            int count;
            while ((count = Physics.OverlapSphereNonAlloc(center, radius,
                    Overlaps, EnvironmentMask,
                    QueryTriggerInteraction.Ignore)) == Overlaps.Length)
                Overlaps = new Collider[Overlaps.Length * 2];
            return count;
        }
        /// <summary>
        /// Sweeps a sphere of radius padding from a to b. A hit blocks only if it is eligible and
        /// lies more than 0.001 before b. Segments under 0.0002 are clear, and an empty budget
        /// reports blocked, so rests are kept rather than dropped.
        /// </summary>
        private bool Clear(Vector3 a, Vector3 b, float padding)
        {
            if (--budget < 0) return false;
            Vector3 delta = b - a;
            float length = delta.magnitude;
            if (length < 0.0002f) return true;
            int count = SphereCast(a, padding, delta / length, length);
            for (int i = 0; i < count; i++)
                if (Hits[i].distance < length - 0.001f &&
                    Eligible(Hits[i].collider)) return false;
            return true;
        }
        internal void Update(Vector3 a, Vector3 b, float dt)
        {
            budget = 192;
            for (int i = Rests.Count - 1; i >= 0; i--)
                if (!Eligible(Rests[i].Edge.Collider)) Rests.RemoveAt(i);
            // Clear timing uses dt clamped to 0.05, so one long frame cannot release a rest at
            // once.
            float elapsed = Mathf.Clamp(dt, 0f, 0.05f);
            // Requires more than one rest. A single rest is released by its own check below, which
            // tests the same a–b segment.
            if (Rests.Count > 1 && Clear(a, b, Skin + 0.00315f)) {
                directClearTime += elapsed;
                if (directClearTime >= UnwrapDelay) { Clear(); return; }
            } else directClearTime = 0f;
            for (int i = 0; i < Rests.Count; i++) {
                RopeRest rest = Rests[i];
                Vector3 before = i == 0 ? a : Rests[i - 1].Point;
                Vector3 after = i + 1 == Rests.Count ? b : Rests[i + 1].Point;
                if (dt > 0f) rest.Track(dt);
                Vector3 axis = rest.Edge.World(1f) - rest.Edge.World(0f);
                Vector3 point = rest.Point;
                if (dt > 0f && axis.sqrMagnitude > 0.000001f) {
                    // The sum of unit vectors toward both neighbours, projected on the edge, is
                    // near zero when the rope already crosses at its shortest point. Above 0.12,
                    // the rest moves toward Minimum by at most min(0.075, 2·dt) world units,
                    // divided by the edge length to give a step in T. With dt 0.016 and an edge
                    // 0.5 long, T moves at most 0.032 / 0.5 = 0.064.
                    float asymmetry = Vector3.Dot((before - point).normalized +
                        (after - point).normalized, axis.normalized);
                    if (Mathf.Abs(asymmetry) > 0.12f) {
                        float target = Minimum(rest.Edge, before, after);
                        rest.T = Mathf.MoveTowards(rest.T, target,
                            Mathf.Min(0.075f, Mathf.Max(0f, dt) * 2f) /
                            axis.magnitude);
                    }
                }
                // Tests the neighbour-to-neighbour segment that would exist without this rest.
                // Clear time grows only while that segment stays clear.
                if (Clear(before, after, Skin + 0.00315f))
                    rest.ClearTime += elapsed;
                else rest.ClearTime = 0f;
                if (dt > 0f) rest.Remember();
                if (rest.ClearTime >= UnwrapDelay) {
                    // i-- keeps the index on the rest that shifts into this slot. That rest then
                    // takes the removed rest's predecessor as its before point.
                    Rests.RemoveAt(i--);
                    continue;
                }
            }
            // Walks the segments a→rest→…→b, inserts a detour at the first blocked one, then
            // stops. At most one detour is added per Update; the new segments are tested on later
            // calls.
            Vector3 start = a;
            for (int i = 0; i <= Rests.Count && budget > 0; i++) {
                Vector3 end = i == Rests.Count ? b : Rests[i].Point;
                RaycastHit hit;
                if (FirstHit(start, end, out hit)) {
                    List<RopeRest> detour = Detour(hit.collider, start, end,
                        hit.point, hit.normal);
                    if (detour != null && detour.Count > 0) {
                        Rests.InsertRange(i, detour);
                        break;
                    }
                }
                start = end;
            }
        }
        /// <summary>
        /// Finds the nearest eligible hit of a Skin-radius sweep, ignoring hits within 0.001 of b.
        /// Returns false for segments under 0.001 or when the budget is spent.
        /// </summary>
        private bool FirstHit(Vector3 a, Vector3 b, out RaycastHit first)
        {
            first = new RaycastHit();
            if (--budget < 0) return false;
            Vector3 delta = b - a;
            float length = delta.magnitude;
            if (length < 0.001f) return false;
            float nearest = float.PositiveInfinity;
            int count = SphereCast(a, Skin, delta / length, length);
            for (int i = 0; i < count; i++) {
                RaycastHit hit = Hits[i];
                if (hit.distance < length - 0.001f &&
                    hit.distance < nearest && Eligible(hit.collider)) {
                    nearest = hit.distance;
                    first = hit;
                }
            }
            return nearest < float.PositiveInfinity;
        }
        /// <summary>
        /// Ternary search for the T on the edge that minimises |a−p| + |b−p|, which is convex along
        /// a line. Each of the 18 rounds keeps two thirds of the interval, leaving (2/3)^18 ≈
        /// 0.00068 of the edge.
        /// </summary>
        private static float Minimum(RopeEdge edge, Vector3 a, Vector3 b)
        {
            float low = 0f, high = 1f;
            Vector3 origin = edge.World(0f);
            Vector3 span = edge.World(1f) - origin;
            for (int i = 0; i < 18; i++) {
                float first = (low * 2f + high) / 3f;
                float second = (low + high * 2f) / 3f;
                Vector3 p = origin + span * first;
                Vector3 q = origin + span * second;
                if (Vector3.Distance(a, p) + Vector3.Distance(b, p) <
                    Vector3.Distance(a, q) + Vector3.Distance(b, q))
                    high = second; else low = first;
            }
            return (low + high) * 0.5f;
        }
        private List<RopeRest> Detour(Collider c, Vector3 a, Vector3 b,
            Vector3 impact, Vector3 normal)
        {
            candidates.Clear();
            List<RopeEdge> edges = RopeEdges.Get(c, impact);
            // With no precomputed edges, edges are probed on the entered face and also on the exit
            // face, found by a ray cast back from b toward a against c. The extra 320 budget pays
            // for these probes.
            if (edges.Count == 0) {
                budget += 320;
                edges = ProbeEdges(c, impact, normal, a, b);
                Vector3 span = a - b;
                RaycastHit exit;
                if (--budget >= 0 && c.Raycast(new Ray(b,
                        span.normalized), out exit, span.magnitude))
                    edges.AddRange(ProbeEdges(c, exit.point, exit.normal, b, a));
            }
            // Each edge offers its shortest-path point, plus each endpoint that is not within 0.02
            // of it, so corners can be reached too.
            foreach (RopeEdge edge in edges) {
                float minimum = Minimum(edge, a, b);
                candidates.Add(new RopeRest { Edge = edge, T = minimum });
                if (minimum > 0.02f) candidates.Add(new RopeRest
                    { Edge = edge, T = 0f });
                if (minimum < 0.98f) candidates.Add(new RopeRest
                    { Edge = edge, T = 1f });
            }
            // Ranked by Cost and cut to 36, so the search below works on at most 38 nodes.
            candidates.Sort(delegate(RopeRest x, RopeRest y) {
                return Cost(x.Point, a, b, impact).CompareTo(
                    Cost(y.Point, a, b, impact)); });
            if (candidates.Count > 36)
                candidates.RemoveRange(36, candidates.Count - 36);
            // Node 0 is a, the last node is b, and node i in between is candidate i − 1.
            int count = candidates.Count + 2;
            Vector3[] nodes = new Vector3[count];
            nodes[0] = a; nodes[count - 1] = b;
            for (int i = 1; i < count - 1; i++) nodes[i] = candidates[i - 1].Point;
            float[] distance = new float[count];
            int[] previous = new int[count];
            bool[] done = new bool[count];
            for (int i = 0; i < count; i++) { distance[i] = float.PositiveInfinity;
                previous[i] = -1; }
            distance[0] = 0f;
            // Dijkstra over straight links between nodes; a link exists only if LocalClear finds
            // it clear of c. The search stops once b is the closest unsettled node, nothing
            // reachable remains, or the budget runs out.
            for (int pass = 0; pass < count && budget > 0; pass++) {
                int current = -1;
                float best = float.PositiveInfinity;
                for (int i = 0; i < count; i++) if (!done[i] &&
                    distance[i] < best) { best = distance[i]; current = i; }
                if (current < 0) break;
                if (current == count - 1) break;
                done[current] = true;
                for (int next = count - 1; next >= 1 && budget > 0; next--) {
                    if (done[next] || next == current) continue;
                    float cost = distance[current] +
                        Vector3.Distance(nodes[current], nodes[next]);
                    if (cost >= distance[next] || !LocalClear(c,
                            nodes[current], nodes[next])) continue;
                    distance[next] = cost; previous[next] = current;
                }
            }
            // Returns null when b was never reached. Otherwise it follows the previous links back
            // from b, collects the candidates but not a or b, and reverses them into a-to-b order.
            if (previous[count - 1] < 0) return null;
            List<RopeRest> route = new List<RopeRest>();
            int node = previous[count - 1];
            while (node > 0) { route.Add(candidates[node - 1]);
                node = previous[node]; }
            route.Reverse();
            return route;
        }
        /// <summary>
        /// Tests a segment against collider c only. Boxes use a slab test in box space, each slab
        /// widened by Skin · 0.88 = 0.00792 world units. The segment is clear if it misses, or if
        /// its overlap begins at its end or ends at its start; box rests sit 0.0144 out, beyond
        /// this widening.
        /// </summary>
        private bool LocalClear(Collider c, Vector3 a, Vector3 b)
        {
            if (--budget < 0) return false;
            Vector3 delta = b - a;
            float length = delta.magnitude;
            if (length < 0.00001f) return true;
            var box = c as BoxCollider;
            if (box != null) {
                Vector3 origin = box.transform.InverseTransformPoint(a) - box.center;
                Vector3 direction = box.transform.InverseTransformVector(delta);
                Vector3 half = box.size * 0.5f;
                Vector3 scale = box.transform.lossyScale;
                float enter = 0f, exit = 1f;
                for (int i = 0; i < 3; i++) {
                    float limit = half[i] + Skin * 0.88f /
                        Mathf.Max(0.00001f, Mathf.Abs(scale[i]));
                    if (Mathf.Abs(direction[i]) < 0.000001f) {
                        if (Mathf.Abs(origin[i]) > limit) return true;
                    } else {
                        float t1 = (-limit - origin[i]) / direction[i];
                        float t2 = (limit - origin[i]) / direction[i];
                        if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                        enter = Mathf.Max(enter, t1);
                        exit = Mathf.Min(exit, t2);
                        if (enter > exit) return true;
                    }
                }
                return exit < 0.00001f || enter > 1f - 0.00001f;
            }
            // Other colliders get five parallel rays, stopping 0.001 short of b: a centre ray and
            // four offset 0.00792 sideways and up or down. The helper axis switches to right when
            // forward is nearly vertical, so the cross product does not collapse.
            Vector3 forward = delta / length;
            Vector3 side = Vector3.Cross(forward, Mathf.Abs(forward.y) < 0.8f ?
                Vector3.up : Vector3.right).normalized * Skin * 0.88f;
            Vector3 up = Vector3.Cross(forward, side);
            foreach (Vector3 shifted in new[] { Vector3.zero, side, -side, up, -up }) {
                RaycastHit hit;
                if (c.Raycast(new Ray(a + shifted, forward), out hit,
                        length - 0.001f)) return false;
            }
            return true;
        }
        /// <summary>
        /// Casts 0.06 down from 0.025 above point. It succeeds only if it hits c with a normal
        /// within dot 0.95 of the given one, meaning point is still over the same flat face.
        /// </summary>
        private bool ProbeFace(Collider c, Vector3 point, Vector3 normal,
            out RaycastHit hit)
        {
            hit = new RaycastHit();
            if (--budget < 0) return false;
            return c.Raycast(new Ray(point + normal * 0.025f, -normal), out hit,
                0.06f) && Vector3.Dot(hit.normal, normal) > 0.95f;
        }
        /// <summary>
        /// Finds the distance along axis at which the face ends. Probe distances double from 0.025
        /// until one fails or reach is passed, then 10 bisection steps refine the result. If the
        /// face ends at 0.07, the probes at 0.025 and 0.05 pass and 0.1 fails, and bisection
        /// narrows [0.05, 0.1] to within 0.05 / 1024. A face that never ends gives a value
        /// approaching reach.
        /// </summary>
        private float Boundary(Collider c, Vector3 origin, Vector3 normal,
            Vector3 axis, float reach)
        {
            float inside = 0f, outside = 0.025f;
            RaycastHit hit;
            while (outside < reach && budget > 0 && ProbeFace(c, origin +
                    axis * outside, normal, out hit)) { inside = outside;
                outside *= 2f; }
            outside = Mathf.Min(outside, reach);
            for (int i = 0; i < 10 && budget > 0; i++) {
                float middle = (inside + outside) * 0.5f;
                if (ProbeFace(c, origin + axis * middle, normal, out hit))
                    inside = middle; else outside = middle;
            }
            return inside;
        }
        /// <summary>
        /// Approximates a collider's edges from one hit, in four directions on the hit face: toward
        /// and away from b, and both ways across. In each it finds where the face ends and takes
        /// the adjacent face's normal from a ray cast back at that boundary. It then measures how
        /// far the edge runs each way from a point 0.003 inside. Edges are returned in the
        /// collider's local space.
        /// </summary>
        private List<RopeEdge> ProbeEdges(Collider c, Vector3 impact,
            Vector3 normal, Vector3 a, Vector3 b)
        {
            var result = new List<RopeEdge>();
            Vector3 toward = Vector3.ProjectOnPlane(b - a, normal).normalized;
            // When the rope meets the face head-on the projected direction vanishes, so any
            // direction in the face plane is used.
            if (toward.sqrMagnitude < 0.5f) toward = Vector3.Cross(normal,
                Mathf.Abs(normal.y) < 0.8f ? Vector3.up : Vector3.right).normalized;
            Vector3 along = Vector3.Cross(normal, toward).normalized;
            // Reach is capped at 1.25 times the harness's maximum length and at the collider's
            // bounds diagonal plus 0.1.
            float reach = Mathf.Min(owner.MaximumLength * 1.25f, c.bounds.size.magnitude + 0.1f);
            foreach (Vector3 axis in new[] { toward, -toward, along, -along }) {
                // Each direction needs many probes, so the remaining directions are skipped once
                // fewer than 48 queries remain.
                if (budget < 48) break;
                float distance = Boundary(c, impact, normal, axis, reach);
                if (distance >= reach - 0.005f) continue;
                Vector3 boundary = impact + axis * distance;
                RaycastHit after;
                Vector3 inward = axis;
                if (--budget >= 0 && c.Raycast(new Ray(boundary + axis * 0.04f -
                        normal * 0.015f, -axis), out after, 0.085f))
                    inward = after.normal;
                // The edge runs along the cross product of the face normal and the adjacent
                // normal. If the back-cast missed, inward stays equal to axis; the fallback covers
                // an adjacent normal parallel to the face normal.
                Vector3 outward = Vector3.Cross(normal, inward).normalized;
                if (outward.sqrMagnitude < 0.5f) outward = Vector3.Cross(normal, axis).normalized;
                Vector3 mouth = boundary - axis * 0.003f;
                float positive = Boundary(c, mouth, normal, outward, reach);
                float negative = Boundary(c, mouth, normal, -outward, reach);
                // The offset points along the bisector of the two normals, scaled so its height
                // above the face is Skin + 0.0036 = 0.0126. The 0.25 floor caps its length at
                // 0.0504 when the bisector is nearly flat.
                Vector3 offset = (normal + inward).normalized;
                offset *= (Skin + 0.0036f) /
                    Mathf.Max(0.25f, Vector3.Dot(offset, normal));
                result.Add(new RopeEdge { Collider = c,
                    A = c.transform.InverseTransformPoint(boundary - outward * negative + offset),
                    B = c.transform.InverseTransformPoint(boundary + outward * positive + offset) });
            }
            return result;
        }
        /// <summary>
        /// Path length through p plus a small pull toward the impact. With a and b 1 apart, a point
        /// on the segment 0.2 from the impact costs 1 + 0.01 = 1.01.
        /// </summary>
        private static float Cost(Vector3 p, Vector3 a, Vector3 b, Vector3 impact)
        { return Vector3.Distance(a, p) + Vector3.Distance(p, b) +
            0.05f * Vector3.Distance(p, impact); }
    }
}
