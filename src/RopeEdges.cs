/*
 * Builds the edges a rope can wrap around on a collider, in the collider's local space. Get
 * chooses the source by collider type. Box colliders give their twelve edges pushed outward by a
 * margin. Readable mesh colliders with up to 5000 vertices give crease and border edges, extracted
 * once per shared mesh and cached, and the nearest 48 to the impact are shifted off the surface
 * along their averaged face normal. Anything else gives an empty list. The cache lasts until
 * ClearCache is called.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaternion.MrZippy
{
    internal static class RopeEdges
    {
        /// <summary>
        /// Keyed by shared mesh, so every MeshCollider using one mesh reuses a single extraction.
        /// Cached edges hold mesh-space points and a normal but no Collider; Get sets the Collider
        /// on the copies it returns.
        /// </summary>
        private static readonly Dictionary<Mesh, List<RopeEdge>> meshCache =
            new Dictionary<Mesh, List<RopeEdge>>();
        internal static void ClearCache() { meshCache.Clear(); }
        internal static List<RopeEdge> Get(Collider c, Vector3 impact)
        {
            var box = c as BoxCollider;
            if (box != null) return Box(c, box.center, box.size * 0.5f, false);
            var mesh = c as MeshCollider;
            // Meshes that are unreadable or over 5000 vertices fall through to the empty result,
            // and the router then probes the surface instead.
            if (mesh != null && mesh.sharedMesh != null &&
                mesh.sharedMesh.isReadable && mesh.sharedMesh.vertexCount <= 5000) {
                List<RopeEdge> edges;
                if (!meshCache.TryGetValue(mesh.sharedMesh, out edges)) {
                    edges = Mesh(mesh.sharedMesh); meshCache[mesh.sharedMesh] = edges;
                }
                Vector3 near = c.transform.InverseTransformPoint(impact);
                // A copy is sorted so the cached list keeps its order. The comparator uses squared
                // distance, which ranks the same as distance.
                List<RopeEdge> ordered = new List<RopeEdge>(edges);
                ordered.Sort(delegate(RopeEdge x, RopeEdge y) {
                    return DistanceToEdge(x, near).CompareTo(
                        DistanceToEdge(y, near)); });
                List<RopeEdge> result = new List<RopeEdge>();
                // The inverse transpose maps normals correctly under non-uniform scale, where
                // transforming them as ordinary vectors would tilt them off the surface.
                Matrix4x4 normalMatrix = c.transform.localToWorldMatrix.inverse.transpose;
                for (int i = 0; i < Mathf.Min(48, ordered.Count); i++) {
                    RopeEdge source = ordered[i];
                    Vector3 normal = normalMatrix.MultiplyVector(source.NormalA).normalized;
                    // The offset is built in world units and converted back to local space, so the
                    // edge ends up Skin + 0.00675 = 0.01575 world units off the surface whatever
                    // the collider's scale.
                    Vector3 world = normal * (ZippyRopeRoute.Skin + 0.00675f);
                    Vector3 local = c.transform.InverseTransformVector(world);
                    result.Add(new RopeEdge { Collider = c,
                        A = source.A + local, B = source.B + local });
                }
                if (result.Count > 0) return result;
            }
            return new List<RopeEdge>();
        }
        /// <summary>
        /// Squared distance from p to segment A–B. t is the projection of p onto the segment,
        /// clamped to 0..1, and a segment shorter than 0.001 is treated as the point A to avoid
        /// dividing by nearly zero.
        /// </summary>
        private static float DistanceToEdge(RopeEdge edge, Vector3 p)
        {
            Vector3 span = edge.B - edge.A;
            float t = span.sqrMagnitude <= 0.000001f ? 0f : Mathf.Clamp01(
                Vector3.Dot(p - edge.A, span) / span.sqrMagnitude);
            return (p - edge.A - span * t).sqrMagnitude;
        }
        /// <summary>
        /// Returns the box's twelve edges inflated by Skin + 0.0054 = 0.0144. With world false, the
        /// margin is divided by the absolute lossy scale on each axis (floored at 0.00001), so it
        /// comes out as 0.0144 world units after scaling. With world true, the margin is uniform
        /// and the corners go through InverseTransformPoint.
        /// </summary>
        private static List<RopeEdge> Box(Collider c, Vector3 center,
            Vector3 half, bool world)
        {
            Transform t = c.transform;
            Vector3 scale = t.lossyScale;
            Vector3 margin = world ? Vector3.one * (ZippyRopeRoute.Skin + 0.0054f) :
                new Vector3((ZippyRopeRoute.Skin + 0.0054f) /
                    Mathf.Max(0.00001f, Mathf.Abs(scale.x)),
                    (ZippyRopeRoute.Skin + 0.0054f) /
                    Mathf.Max(0.00001f, Mathf.Abs(scale.y)),
                    (ZippyRopeRoute.Skin + 0.0054f) /
                    Mathf.Max(0.00001f, Mathf.Abs(scale.z)));
            half += margin;
            var result = new List<RopeEdge>();
            // Three axes times two signs times two signs give 12 edges. Each edge runs along axis
            // from -half to +half while the other two coordinates sit at a corner; for example,
            // axis 0, a = -1, b = 1 gives the x-parallel edge at y = -half.y, z = +half.z.
            for (int axis = 0; axis < 3; axis++) for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2) {
                    int first = (axis + 1) % 3;
                    int second = (axis + 2) % 3;
                    Vector3 local = center;
                    Vector3 far = center;
                    local[axis] -= half[axis];
                    far[axis] += half[axis];
                    local[first] += a * half[first];
                    far[first] += a * half[first];
                    local[second] += b * half[second];
                    far[second] += b * half[second];
                    result.Add(new RopeEdge { Collider = c,
                        A = world ? t.InverseTransformPoint(local) : local,
                        B = world ? t.InverseTransformPoint(far) : far });
                }
            return result;
        }
        /// <summary>
        /// Gathers one welded edge while the triangles are scanned. Normal is the first triangle's
        /// face normal, Other the most recent other triangle's normal, and Count the number of
        /// triangles sharing the edge.
        /// </summary>
        private sealed class MeshEdge
        {
            internal int A, B;
            internal Vector3 Normal, Other;
            internal int Count;
        }
        private static List<RopeEdge> Mesh(Mesh mesh)
        {
            Vector3[] source = mesh.vertices;
            int[] triangles = mesh.triangles;
            // Vertices are welded by exact position, so copies split for normals or UVs count as
            // one point; without this, every hard seam would look like an open border.
            var unique = new Dictionary<Vector3, int>();
            var map = new int[source.Length];
            var points = new List<Vector3>();
            for (int i = 0; i < source.Length; i++) {
                int found;
                if (!unique.TryGetValue(source[i], out found)) {
                    found = points.Count; unique[source[i]] = found;
                    points.Add(source[i]);
                }
                map[i] = found;
            }
            var edges = new Dictionary<long, MeshEdge>();
            for (int i = 0; i < triangles.Length; i += 3) {
                int a = map[triangles[i]], b = map[triangles[i + 1]],
                    c = map[triangles[i + 2]];
                Vector3 normal = Vector3.Cross(points[b] - points[a],
                    points[c] - points[a]).normalized;
                for (int pair = 0; pair < 3; pair++) {
                    int first = pair == 0 ? a : pair == 1 ? b : c;
                    int second = pair == 0 ? b : pair == 1 ? c : a;
                    if (first > second) {
                        int swap = first; first = second; second = swap;
                    }
                    // Packs the sorted index pair into one key with the smaller index in the high
                    // 32 bits, so both windings of a shared edge land on the same entry.
                    long key = ((long)first << 32) | (uint)second;
                    MeshEdge edge;
                    if (!edges.TryGetValue(key, out edge)) {
                        edges[key] = new MeshEdge { A = first, B = second,
                            Normal = normal, Count = 1 };
                    } else {
                        // An edge met by three or more triangles keeps only the latest extra
                        // normal in Other.
                        edge.Other = normal; edge.Count++;
                    }
                }
            }
            var result = new List<RopeEdge>();
            foreach (var item in edges) {
                MeshEdge edge = item.Value;
                // Open borders and creases are routable.
                if (edge.Count > 1 && Vector3.Dot(edge.Normal,
                        edge.Other) > 0.985f) continue;
                // For a border edge, Other is still zero, so the sum is just Normal. For faces
                // folded nearly back onto each other the sum is short, and the first face's normal
                // is used instead.
                Vector3 normal = (edge.Normal + edge.Other).normalized;
                if (normal.sqrMagnitude < 0.5f) normal = edge.Normal;
                result.Add(new RopeEdge { A = points[edge.A],
                    B = points[edge.B], NormalA = normal });
            }
            return result;
        }
    }
}
