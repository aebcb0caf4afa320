// Stand-in for the Unity engine (UnityEngine): colliders, rigidbodies, joints and physics queries over real geometry.
using System;
using System.Collections.Generic;
using QTI = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's physics with a small solver. Each collider turns its transform into a
/// world-space Geo: a round segment, an oriented box or a triangle list. The Physics queries keep
/// only live colliders that pass the enabled, layer and trigger filters, then test those shapes.
/// Physics.Simulate runs once per fixed step. It integrates dynamic Rigidbody velocities, moves
/// bodies in sub-steps and pushes them out of solid colliders with Geo.Pen. It then lets
/// FixedJoints carry their bodies and sends collision messages, comparing against the previous
/// step's touching pairs to pick Enter or Stay.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
[Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
    FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    public Transform transform => collider != null ? collider.transform : null;
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
}

public struct ContactPoint
{
    internal ContactPoint(Vector3 point, Vector3 normal, Collider self, Collider other, float separation)
    { this.point = point; this.normal = normal; thisCollider = self; otherCollider = other; this.separation = separation; }
    public Vector3 point { get; }
    public Vector3 normal { get; }
    public Collider thisCollider { get; }
    public Collider otherCollider { get; }
    public float separation { get; }
}

public class Collision
{
    public Collider collider { get; internal set; }
    public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
    public Vector3 relativeVelocity { get; internal set; }
    public Vector3 impulse { get; internal set; }
    public GameObject gameObject => collider != null ? collider.gameObject : null;
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
}

public class Collider : Component
{
    [field: SerializeField] public bool enabled { get; set; } = true;
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public Bounds bounds
    {
        get { Geo g = Shape(); return g == null ? new Bounds(transform.position, Vector3.zero) : new Bounds((g.lo + g.hi) * 0.5f, g.hi - g.lo); }
    }
    /// <summary>The point itself when inside; otherwise the nearest point on the surface (a mesh is a surface).</summary>
    public Vector3 ClosestPoint(Vector3 position) { Geo g = Shape(); return g == null ? position : g.Closest(position); }
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = new RaycastHit();
        return enabled && gameObject.activeInHierarchy && Physics.RayOne(this, Shape(), ray.origin, ray.direction, maxDistance, out hitInfo);
    }
    internal Geo Shape() => ShapeAt(transform.position, transform.rotation);
    internal virtual Geo ShapeAt(Vector3 p, Quaternion q) => null;
    internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    internal override Geo ShapeAt(Vector3 p, Quaternion q)
    {
        Vector3 s = transform.lossyScale, c = p + q * Vector3.Scale(center, s);
        return Geo.Round(c, c, radius * MaxAbs(MaxAbs(s.x, s.y), s.z));
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    /// <summary>0, 1, 2: the X, Y or Z axis.</summary>
    public int direction = 1;
    internal override Geo ShapeAt(Vector3 p, Quaternion q)
    {
        Vector3 s = transform.lossyScale, c = p + q * Vector3.Scale(center, s);
        int d = Math.Clamp(direction, 0, 2);
        float r = radius * MaxAbs(s[(d + 1) % 3], s[(d + 2) % 3]);
        float half = Math.Max(0f, height * Math.Abs(s[d]) * 0.5f - r);
        Vector3 axis = Vector3.zero; axis[d] = 1f; axis = q * axis * half;
        return Geo.Round(c - axis, c + axis, r);
    }
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    internal override Geo ShapeAt(Vector3 p, Quaternion q)
    {
        Vector3 s = transform.lossyScale;
        return Geo.Box(p + q * Vector3.Scale(center, s), q,
            new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f);
    }
}

/// <summary>The mesh's triangles as a two-sided surface.</summary>
public class MeshCollider : Collider
{
    public Mesh sharedMesh;
    Geo cache; Mesh cm; Vector3 cp, cs; Quaternion cq; Bounds cb;
    internal override Geo ShapeAt(Vector3 p, Quaternion q)
    {
        Vector3 s = transform.lossyScale;
        if (cm == sharedMesh && cm != null && p == cp && s == cs && q.Equals(cq) && cb == cm.bounds) return cache;
        cm = sharedMesh; cp = p; cs = s; cq = q; cb = cm != null ? cm.bounds : default(Bounds);
        return cache = Build(p, q, s);
    }
    Geo Build(Vector3 p, Quaternion q, Vector3 s)
    {
        if (sharedMesh == null || sharedMesh.vertices == null || sharedMesh.triangles == null) return null;
        Vector3[] v = sharedMesh.vertices; int[] t = sharedMesh.triangles;
        var w = new List<Vector3>(t.Length);
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            Vector3 a = p + q * Vector3.Scale(v[t[i]], s), b = p + q * Vector3.Scale(v[t[i + 1]], s), c = p + q * Vector3.Scale(v[t[i + 2]], s);
            if (Vector3.Cross(b - a, c - a).sqrMagnitude > 1e-16f) { w.Add(a); w.Add(b); w.Add(c); }
        }
        return w.Count == 0 ? null : Geo.Mesh(w.ToArray());
    }
}

public class Rigidbody : Component
{
    public float mass = 1f;
    public bool isKinematic, useGravity = true;
    public RigidbodyConstraints constraints;
    /// <summary>
    /// Nothing in this stub reads this field, so every body uses the same sub-stepped motion. Unity
    /// uses the Continuous modes to sweep fast bodies against colliders.
    /// </summary>
    public CollisionDetectionMode collisionDetectionMode;
    Vector3 v, w, accel, dv, alpha, dw;
    public Vector3 velocity { get { return v; } set { v = value; } }
    public Vector3 angularVelocity { get { return w; } set { w = value; } }
    public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    /// <summary>
    /// This is always the transform position here. Unity derives the center of mass from the
    /// attached colliders by default.
    /// </summary>
    public Vector3 worldCenterOfMass => transform.position;
    /// <summary>
    /// This is always identity here. Unity computes this rotation from the shape of the body's
    /// colliders.
    /// </summary>
    public Quaternion inertiaTensorRotation => Quaternion.identity;
    /// <summary>Diagonal box inertia from the mass and the bounds of the body's colliders in its own frame.</summary>
    public Vector3 inertiaTensor
    {
        get
        {
            Vector3 lo = Vector3.one * float.MaxValue, hi = -lo;
            Quaternion iq = Quaternion.Inverse(rotation);
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.attachedRigidbody != this) continue;
                Bounds b = c.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 k = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    k = iq * (k - position); lo = Vector3.Min(lo, k); hi = Vector3.Max(hi, k);
                }
            }
            Vector3 s = lo.x > hi.x ? Vector3.one : hi - lo;
            float m = mass / 12f;
            return new Vector3(Math.Max(1e-6f, m * (s.y * s.y + s.z * s.z)), Math.Max(1e-6f, m * (s.x * s.x + s.z * s.z)),
                Math.Max(1e-6f, m * (s.x * s.x + s.y * s.y)));
        }
    }
    public Vector3 GetPointVelocity(Vector3 worldPoint) => v + Vector3.Cross(w, worldPoint - worldCenterOfMass);
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (mode == ForceMode.Force) accel += force / mass; else if (mode == ForceMode.Acceleration) accel += force;
        else if (mode == ForceMode.Impulse) dv += force / mass; else dv += force;
    }
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
    {
        if (mode == ForceMode.Force || mode == ForceMode.Impulse)
        {
            Quaternion q = rotation; Vector3 l = Quaternion.Inverse(q) * torque, i = inertiaTensor;
            torque = q * new Vector3(l.x / i.x, l.y / i.y, l.z / i.z);
        }
        if (mode == ForceMode.Force || mode == ForceMode.Acceleration) alpha += torque; else dw += torque;
    }
    /// <summary>
    /// These set the transform at once in this stub. In Unity, MovePosition and MoveRotation take
    /// effect during the next physics step.
    /// </summary>
    public void MovePosition(Vector3 p) { position = p; }
    public void MoveRotation(Quaternion q) { rotation = q; }
    /// <summary>
    /// WakeUp and Sleep do nothing, and IsSleeping always returns false, so bodies never sleep
    /// here. Unity puts resting bodies to sleep and IsSleeping reports it.
    /// </summary>
    public void WakeUp() { }
    public void Sleep() { }
    public bool IsSleeping() => false;

    internal bool Dynamic => !isKinematic && gameObject.activeInHierarchy;
    /// <summary>Applies gravity and the forces added since the last step, then the constraints.</summary>
    internal void Accelerate(float dt)
    {
        v += (accel + (useGravity ? Physics.gravity : Vector3.zero)) * dt + dv;
        w += alpha * dt + dw;
        accel = dv = alpha = dw = Vector3.zero;
        v = Freeze(v, 2); w = Freeze(w, 16);
    }
    internal void ClearForces() { accel = dv = alpha = dw = Vector3.zero; }
    internal Vector3 Freeze(Vector3 x, int first)
    {
        int c = (int)constraints;
        if ((c & first) != 0) x.x = 0; if ((c & first * 2) != 0) x.y = 0; if ((c & first * 4) != 0) x.z = 0;
        return x;
    }
    internal void Move(float dt)
    {
        position += v * dt;
        float rate = w.magnitude;
        if (rate * dt > 1e-7f)
        {
            Quaternion q = Quaternion.AngleAxis(rate * dt * Mathf.Rad2Deg, w / rate) * rotation;
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            rotation = new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }
}

public class Joint : Component
{
    public Vector3 anchor;
    public bool enableCollision;
    Rigidbody connected, frame; bool held; Vector3 relPos; Quaternion relRot;
    Vector3 P => frame != null ? frame.position : Vector3.zero;
    Quaternion Q => frame != null ? frame.rotation : Quaternion.identity;
    /// <summary>Setting it records the body's pose relative to the connected body (the world when null).</summary>
    public Rigidbody connectedBody { get { return connected; } set { connected = value; Record(); } }
    internal Rigidbody Connected => connected != null ? connected : null;
    void Record()
    {
        Rigidbody body = GetComponent<Rigidbody>(); held = body != null;
        if (!held) return;
        frame = Connected;
        relPos = Quaternion.Inverse(Q) * (body.position - P); relRot = Quaternion.Inverse(Q) * body.rotation;
    }
    /// <summary>FixedJoint: puts the body back at its recorded pose and gives it the connected body's motion.</summary>
    internal Rigidbody Follow()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        // Only a FixedJoint acts here. It snaps its own body to the recorded pose every step and
        // never moves the connected body, whereas Unity's joint solver acts on both bodies.
        if (body == null || !body.Dynamic || !(this is FixedJoint)) return null;
        if (!held || !ReferenceEquals(frame, Connected)) Record();
        body.position = P + Q * relPos; body.rotation = Q * relRot;
        body.velocity = frame != null ? frame.GetPointVelocity(body.position) : Vector3.zero;
        body.angularVelocity = frame != null ? frame.angularVelocity : Vector3.zero;
        return body;
    }
}

public class FixedJoint : Joint { }

public static class Physics
{
    public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
    public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    const float Far = 1e5f, Inf = float.PositiveInfinity;
    const QTI Global = QTI.UseGlobal;

    // ---- queries ----
    static List<Collider> Candidates(int mask, QTI q)
    {
        List<Collider> all = EngineLoop.Live<Collider>();
        // UseGlobal is handled like Collide here, because only Ignore drops triggers. Unity
        // resolves UseGlobal through Physics.queriesHitTriggers, which is true by default.
        all.RemoveAll(c => !c.enabled || !c.gameObject.activeInHierarchy || (mask & (1 << c.gameObject.layer)) == 0
            || (c.isTrigger && q == QTI.Ignore));
        return all;
    }
    internal static bool RayOne(Collider c, Geo g, Vector3 origin, Vector3 direction, float max, out RaycastHit hit)
    {
        hit = new RaycastHit();
        float len = direction.magnitude;
        if (g == null || len < 1e-12f || !g.Ray(origin, direction / len, max, out float t, out Vector3 n)) return false;
        hit = new RaycastHit { point = origin + direction / len * t, normal = n, distance = t, collider = c };
        return true;
    }
    static bool Nearest(IEnumerable<RaycastHit> all, out RaycastHit hit)
    {
        hit = new RaycastHit(); bool any = false;
        foreach (RaycastHit h in all) if (!any || h.distance < hit.distance) { hit = h; any = true; }
        return any;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
        int layerMask = DefaultRaycastLayers, QTI queryTriggerInteraction = Global)
        => Nearest(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers,
        QTI queryTriggerInteraction = Global) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    /// <summary>Every collider the ray enters (one hit each, unordered); a ray starting inside a solid misses it.</summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf,
        int layerMask = DefaultRaycastLayers, QTI queryTriggerInteraction = Global)
    {
        var hits = new List<RaycastHit>();
        foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            if (RayOne(c, c.Shape(), origin, direction, maxDistance, out RaycastHit h)) hits.Add(h);
        return hits.ToArray();
    }
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf,
        int layerMask = DefaultRaycastLayers, QTI queryTriggerInteraction = Global)
    { return Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray(); }
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf,
        int layerMask = DefaultRaycastLayers, QTI queryTriggerInteraction = Global)
    { return Fill(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results); }
    public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QTI queryTriggerInteraction = Global)
        => Nearest(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
    public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
        float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QTI queryTriggerInteraction = Global)
    { return Fill(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results); }
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QTI queryTriggerInteraction = Global)
    { return Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray(); }
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QTI queryTriggerInteraction = Global)
    { return Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results); }
    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
        QTI queryTriggerInteraction = Global)
    { return Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray(); }

    /// <summary>
    /// Minimal translation moving A (at its given pose) out of B (at its given pose). A sphere or capsule against any
    /// shape; box against box or mesh; a mesh only against a sphere or capsule.
    /// </summary>
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB,
        Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        direction = Vector3.zero; distance = 0f;
        if (colliderA == null || colliderB == null) return false;
        return Geo.Pen(colliderA.ShapeAt(positionA, rotationA), colliderB.ShapeAt(positionB, rotationB), out direction, out distance, out Vector3 _);
    }

    static int Fill<T>(List<T> found, T[] results)
    {
        int n = Math.Min(found.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = found[i];
        return n;
    }
    static List<Collider> Overlap(Vector3 a, Vector3 b, float r, int mask, QTI q)
    {
        var found = new List<Collider>();
        Vector3 lo = Vector3.Min(a, b) - Vector3.one * r, hi = Vector3.Max(a, b) + Vector3.one * r;
        foreach (Collider c in Candidates(mask, q))
        {
            Geo g = c.Shape();
            if (g != null && Geo.Touch(lo, hi, g.lo, g.hi) && g.SegDist(a, b, out Vector3 _, out Vector3 _) <= r) found.Add(c);
        }
        return found;
    }
    /// <summary>
    /// Sphere or capsule (segment a-b, radius r) swept along dir. Marches by the current separation (at least 1 mm) and
    /// bisects back when a step ends overlapping. A shape overlapping at the start is hit at distance 0.
    /// </summary>
    static List<RaycastHit> Sweep(Vector3 a, Vector3 b, float r, Vector3 dir, float max, int mask, QTI q)
    {
        var hits = new List<RaycastHit>();
        float len = dir.magnitude;
        if (len < 1e-12f) return hits;
        Vector3 d = dir / len; max = Math.Min(max, Far);
        Vector3 mid = (a + b) * 0.5f, ext = new Vector3(Math.Abs(b.x - a.x), Math.Abs(b.y - a.y), Math.Abs(b.z - a.z)) * 0.5f + Vector3.one * r;
        foreach (Collider c in Candidates(mask, q))
        {
            Geo g = c.Shape();
            if (g == null) continue;
            if (g.SegDist(a, b, out Vector3 _, out Vector3 _) <= r)
            {
                hits.Add(new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, collider = c });
                continue;
            }
            // Only the stretch where the swept box meets the collider's box can touch it.
            if (!Geo.Slab(mid, d, g.lo - ext, g.hi + ext, out float t, out float end, out int _) || end < 0f || t > max) continue;
            t = Math.Max(0f, t); end = Math.Min(end, max);
            Vector3 s = Vector3.zero, p = Vector3.zero;
            float gap = g.SegDist(a + d * t, b + d * t, out s, out p) - r;
            bool hit = gap <= 1e-5f;
            for (int i = 0; i < 100000 && !hit && t < end; i++)
            {
                float next = Math.Min(end, t + Math.Max(gap, 1e-3f));
                float nextGap = g.SegDist(a + d * next, b + d * next, out Vector3 s2, out Vector3 p2) - r;
                if (nextGap <= 0f)
                {
                    float lo = t, hi = next;
                    for (int k = 0; k < 30 && hi - lo > 1e-6f; k++)
                    {
                        float m = (lo + hi) * 0.5f;
                        if (g.SegDist(a + d * m, b + d * m, out Vector3 _, out Vector3 _) - r <= 0f) hi = m; else lo = m;
                    }
                    t = lo; g.SegDist(a + d * t, b + d * t, out s, out p); hit = true;
                }
                else { t = next; gap = nextGap; s = s2; p = p2; hit = gap <= 1e-5f; }
            }
            if (hit) hits.Add(new RaycastHit { point = p, normal = Geo.Unit(s - p, -d), distance = t, collider = c });
        }
        return hits;
    }

    // ---- the physics step ----
    static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

    /// <summary>
    /// One fixed step: dynamic bodies take gravity and forces, move (in sub-steps of at most 2 cm) and are pushed out of
    /// other objects' solid colliders, losing their speed into them; fixed joints carry their bodies; then each body's
    /// GameObject gets OnCollisionEnter (new contact) or OnCollisionStay.
    /// </summary>
    internal static void Simulate(float dt)
    {
        var solid = new List<Collider>(); var owner = new List<Rigidbody>();
        foreach (Collider c in EngineLoop.Live<Collider>())
            if (c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy) { solid.Add(c); owner.Add(c.attachedRigidbody); }
        List<Joint> joints = EngineLoop.Live<Joint>();
        var jointed = new HashSet<Rigidbody>();
        foreach (Joint j in joints) if (j is FixedJoint) { Rigidbody b = j.GetComponent<Rigidbody>(); if (b != null) jointed.Add(b); }
        var events = new List<(Rigidbody, Collider, Collider, Collision)>();
        var seen = new HashSet<(Collider, Collider)>();
        List<Rigidbody> bodies = EngineLoop.Live<Rigidbody>();
        foreach (Rigidbody b in bodies) if (b.Dynamic) b.Accelerate(dt); else b.ClearForces();
        foreach (Rigidbody b in bodies)
        {
            if (!b.Dynamic || jointed.Contains(b)) continue;
            int n = Math.Clamp((int)Math.Ceiling(b.velocity.magnitude * dt / 0.02f), 1, 32);
            for (int i = 0; i < n; i++) { b.Move(dt / n); Contacts(b, solid, owner, joints, events, seen); }
        }
        foreach (Joint j in joints) { Rigidbody b = j.Follow(); if (b != null) Contacts(b, solid, owner, joints, events, seen); }
        HashSet<(Collider, Collider)> before = touching; touching = seen;
        // Messages go only to the moving body's GameObject, and pairs that stop touching get no
        // OnCollisionExit. Unity also notifies the other collider's GameObject and sends
        // OnCollisionExit.
        foreach (var (body, self, other, collision) in events)
            if (body != null && body.gameObject.activeInHierarchy)
                EngineLoop.Send(body.gameObject, before.Contains((self, other)) ? "OnCollisionStay" : "OnCollisionEnter", collision);
    }

    static void Contacts(Rigidbody b, List<Collider> solid, List<Rigidbody> owner, List<Joint> joints,
        List<(Rigidbody, Collider, Collider, Collision)> events, HashSet<(Collider, Collider)> seen)
    {
        for (int i = 0; i < solid.Count; i++)
        {
            if (owner[i] != b) continue;
            Collider self = solid[i]; Geo A = self.Shape();
            for (int k = 0; k < solid.Count && A != null; k++)
            {
                Rigidbody ob = owner[k];
                if (ob == b || Ignored(b, ob, joints)) continue;
                Geo B = solid[k].Shape();
                if (B == null || !Geo.Touch(A.lo, A.hi, B.lo, B.hi)) continue;
                if (!Geo.Pen(A, B, out Vector3 n, out float depth, out Vector3 point)) continue;
                Vector3 other = ob != null ? ob.GetPointVelocity(point) : Vector3.zero, relative = other - b.velocity;
                float approach = Vector3.Dot(b.velocity - other, n);
                b.position += b.Freeze(n * depth, 2); A = self.Shape();
                if (approach < 0f) b.velocity = b.Freeze(b.velocity - n * approach, 2);
                if (!seen.Add((self, solid[k]))) continue;
                events.Add((b, self, solid[k], new Collision { collider = solid[k], relativeVelocity = relative,
                    impulse = n * (b.mass * Math.Max(0f, -approach)), contacts = new[] { new ContactPoint(point, n, self, solid[k], -depth) } }));
            }
        }
    }

    static bool Ignored(Rigidbody a, Rigidbody b, List<Joint> joints)
    {
        if (b == null) return false;
        foreach (Joint j in joints)
        {
            if (j == null || j.enableCollision) continue;
            Rigidbody self = j.GetComponent<Rigidbody>(), other = j.Connected;
            if ((self == a && other == b) || (self == b && other == a)) return true;
        }
        return false;
    }
}

/// <summary>A collider's shape in world space: a round shape (segment plus radius), an oriented box or a triangle list.</summary>
internal sealed class Geo
{
    int kind; // 0 round, 1 box, 2 mesh
    internal Vector3 a, b, c, h, lo, hi; internal float r; Quaternion q, iq; Vector3[] ax, t, tlo, thi;

    internal static Geo Round(Vector3 a, Vector3 b, float r)
    { return new Geo { kind = 0, a = a, b = b, r = r, lo = Vector3.Min(a, b) - Vector3.one * r, hi = Vector3.Max(a, b) + Vector3.one * r }; }
    internal static Geo Box(Vector3 c, Quaternion q, Vector3 h)
    {
        var g = new Geo { kind = 1, c = c, q = q, iq = Quaternion.Inverse(q), h = h, ax = new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward } };
        Vector3 e = Vector3.zero;
        for (int i = 0; i < 3; i++) for (int k = 0; k < 3; k++) e[k] += Math.Abs(g.ax[i][k]) * h[i];
        g.lo = c - e; g.hi = c + e;
        return g;
    }
    internal static Geo Mesh(Vector3[] t)
    {
        var g = new Geo { kind = 2, t = t, lo = t[0], hi = t[0], tlo = new Vector3[t.Length / 3], thi = new Vector3[t.Length / 3] };
        for (int i = 0; i < t.Length; i += 3)
        {
            g.tlo[i / 3] = Vector3.Min(t[i], Vector3.Min(t[i + 1], t[i + 2])); g.thi[i / 3] = Vector3.Max(t[i], Vector3.Max(t[i + 1], t[i + 2]));
            g.lo = Vector3.Min(g.lo, g.tlo[i / 3]); g.hi = Vector3.Max(g.hi, g.thi[i / 3]);
        }
        return g;
    }

    internal static Vector3 Unit(Vector3 v, Vector3 fallback) { float m = v.magnitude; return m > 1e-9f ? v / m : fallback; }
    internal static bool Touch(Vector3 lo, Vector3 hi, Vector3 lo2, Vector3 hi2)
    { return lo.x <= hi2.x && lo2.x <= hi.x && lo.y <= hi2.y && lo2.y <= hi.y && lo.z <= hi2.z && lo2.z <= hi.z; }

    Vector3 BoxPt(Vector3 p)
    {
        Vector3 l = iq * (p - c);
        return c + q * new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z));
    }
    Vector3[] Corners()
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = c + ax[0] * ((i & 1) == 0 ? -h.x : h.x) + ax[1] * ((i & 2) == 0 ? -h.y : h.y) + ax[2] * ((i & 4) == 0 ? -h.z : h.z);
        return v;
    }

    /// <summary>Nearest point of the solid (the point itself when inside); for a mesh, of its surface.</summary>
    internal Vector3 Closest(Vector3 p)
    {
        if (kind == 1) return BoxPt(p);
        if (kind == 0) { Vector3 s = SegPt(p, a, b), d = p - s; float m = d.magnitude; return m <= r ? p : s + d * (r / m); }
        Vector3 best = p; float bd = float.MaxValue;
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 x = TriPt(p, t[i], t[i + 1], t[i + 2]); float m = (x - p).sqrMagnitude;
            if (m < bd) { bd = m; best = x; }
        }
        return best;
    }

    /// <summary>Distance from segment p0-p1 to the shape (0 when they meet), with the closest points on each.</summary>
    internal float SegDist(Vector3 p0, Vector3 p1, out Vector3 onSeg, out Vector3 onShape)
    {
        if (kind == 0)
        {
            SegSeg(p0, p1, a, b, out onSeg, out Vector3 k);
            Vector3 v = onSeg - k; float m = v.magnitude;
            onShape = m <= r ? onSeg : k + v * (r / m);
            return Math.Max(0f, m - r);
        }
        if (kind == 1) return Tern(p0, p1, BoxPt, out onSeg, out onShape);
        float best = float.MaxValue; onSeg = p0; onShape = p0;
        Vector3 slo = Vector3.Min(p0, p1), shi = Vector3.Max(p0, p1);
        bool point = (p1 - p0).sqrMagnitude < 1e-14f;
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 gap = Vector3.Max(Vector3.zero, Vector3.Max(tlo[i / 3] - shi, slo - thi[i / 3]));
            if (gap.sqrMagnitude >= best * best) continue;
            Vector3 x = t[i], y = t[i + 1], z = t[i + 2], s = p0, g;
            float m = point ? ((g = TriPt(p0, x, y, z)) - p0).magnitude : Tern(p0, p1, p => TriPt(p, x, y, z), out s, out g);
            if (m < best) { best = m; onSeg = s; onShape = g; }
        }
        return best;
    }

    /// <summary>Analytic ray entry (unit direction); a ray starting inside a solid does not hit it. Normal faces the ray.</summary>
    internal bool Ray(Vector3 o, Vector3 d, float max, out float dist, out Vector3 n)
    {
        dist = float.MaxValue; n = -d;
        if (kind == 1)
        {
            if (!Slab(iq * (o - c), iq * d, -h, h, out float t0, out float t1, out int i) || t0 < 0f || t0 > max) return false;
            Vector3 l = Vector3.zero; l[i] = (iq * d)[i] > 0 ? -1f : 1f;
            dist = t0; n = q * l; return true;
        }
        if (kind == 0)
        {
            if ((o - SegPt(o, a, b)).sqrMagnitude <= r * r) return false;
            Sphere(o, d, a, ref dist); Sphere(o, d, b, ref dist);
            Vector3 axis = b - a; float len = axis.magnitude;
            if (len > 1e-7f)
            {
                axis /= len; Vector3 m = o - a, dp = d - axis * Vector3.Dot(d, axis), mp = m - axis * Vector3.Dot(m, axis);
                float A = dp.sqrMagnitude, B = Vector3.Dot(mp, dp), C = mp.sqrMagnitude - r * r, disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float t = (-B - (float)Math.Sqrt(disc)) / A, s = Vector3.Dot(m + d * t, axis);
                    if (t >= 0f && s >= 0f && s <= len && t < dist) dist = t;
                }
            }
            if (dist > max) return false;
            Vector3 p = o + d * dist; n = Unit(p - SegPt(p, a, b), -d); return true;
        }
        // Triangles are hit from either side here. Unity's mesh raycasts skip back faces unless
        // Physics.queriesHitBackfaces is turned on.
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 e1 = t[i + 1] - t[i], e2 = t[i + 2] - t[i], pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) < 1e-12f) continue;
            Vector3 tv = o - t[i]; float u = Vector3.Dot(tv, pv) / det;
            if (u < 0f || u > 1f) continue;
            Vector3 qv = Vector3.Cross(tv, e1); float w = Vector3.Dot(d, qv) / det;
            if (w < 0f || u + w > 1f) continue;
            float k = Vector3.Dot(e2, qv) / det;
            if (k >= 0f && k < dist) { dist = k; n = Unit(Vector3.Cross(e1, e2), -d); if (Vector3.Dot(n, d) > 0f) n = -n; }
        }
        return dist <= max;
    }
    void Sphere(Vector3 o, Vector3 d, Vector3 c, ref float best)
    {
        Vector3 m = o - c; float B = Vector3.Dot(m, d), disc = B * B - m.sqrMagnitude + r * r;
        if (disc < 0f) return;
        float t = -B - (float)Math.Sqrt(disc);
        if (t >= 0f && t < best) best = t;
    }

    /// <summary>Slab test of a ray against an axis-aligned box: entry, exit and the entry axis.</summary>
    internal static bool Slab(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float t0, out float t1, out int axis)
    {
        t0 = float.NegativeInfinity; t1 = float.PositiveInfinity; axis = 0;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
            float ta = (lo[i] - o[i]) / d[i], tb = (hi[i] - o[i]) / d[i];
            if (ta > tb) { float s = ta; ta = tb; tb = s; }
            if (ta > t0) { t0 = ta; axis = i; }
            t1 = Math.Min(t1, tb);
        }
        return t0 <= t1;
    }

    /// <summary>Penetration of A into B: unit direction moving A out, depth, and a contact point on B's surface.</summary>
    internal static bool Pen(Geo A, Geo B, out Vector3 dir, out float depth, out Vector3 point)
    {
        dir = Vector3.zero; depth = 0f; point = Vector3.zero;
        if (A == null || B == null) return false;
        if (A.kind == 0) return RoundPen(A.a, A.b, A.r, B, out dir, out depth, out point);
        if (B.kind == 0)
        {
            if (!RoundPen(B.a, B.b, B.r, A, out dir, out depth, out point)) return false;
            point -= dir * depth; dir = -dir; return true;
        }
        if (A.kind != 1) return false;
        Vector3[] va = A.Corners();
        if (B.kind == 1)
        {
            var axes = new List<Vector3>(A.ax); axes.AddRange(B.ax);
            foreach (Vector3 x in A.ax) foreach (Vector3 y in B.ax) axes.Add(Vector3.Cross(x, y));
            return Sat(va, 0f, B.Corners(), axes, out dir, out depth, out point);
        }
        bool any = false;
        for (int i = 0; i < B.t.Length; i += 3)
        {
            Vector3[] tri = { B.t[i], B.t[i + 1], B.t[i + 2] };
            var axes = new List<Vector3>(A.ax) { Vector3.Cross(tri[1] - tri[0], tri[2] - tri[0]) };
            foreach (Vector3 x in A.ax) for (int e = 0; e < 3; e++) axes.Add(Vector3.Cross(x, tri[(e + 1) % 3] - tri[e]));
            if (Sat(va, 0f, tri, axes, out Vector3 d, out float k, out Vector3 p) && k > depth) { any = true; dir = d; depth = k; point = p; }
        }
        return any;
    }

    static bool RoundPen(Vector3 a0, Vector3 a1, float r, Geo B, out Vector3 dir, out float depth, out Vector3 point)
    {
        dir = Vector3.zero; depth = 0f; point = Vector3.zero;
        if (B.kind == 0)
        {
            SegSeg(a0, a1, B.a, B.b, out Vector3 s, out Vector3 k);
            float m = (s - k).magnitude; depth = r + B.r - m;
            if (depth <= 0f) return false;
            dir = Unit(s - k, Unit(Perp(a1 - a0 + (B.b - B.a)), Vector3.up)); point = k + dir * B.r;
            return true;
        }
        if (B.kind == 1)
        {
            float m = B.SegDist(a0, a1, out Vector3 s, out Vector3 g);
            if (m > 1e-6f) { depth = r - m; dir = (s - g) / m; point = g; return depth > 0f; }
            var axes = new List<Vector3>(B.ax);
            foreach (Vector3 x in B.ax) axes.Add(Vector3.Cross(a1 - a0, x));
            return Sat(new[] { a0, a1 }, r, B.Corners(), axes, out dir, out depth, out point);
        }
        bool any = false;
        for (int i = 0; i < B.t.Length; i += 3)
        {
            Vector3 x = B.t[i], y = B.t[i + 1], z = B.t[i + 2];
            float m = Tern(a0, a1, p => TriPt(p, x, y, z), out Vector3 s, out Vector3 g);
            if (m >= r) continue;
            Vector3 d, p2; float k;
            if (m > 1e-6f) { d = (s - g) / m; k = r - m; p2 = g; }
            else
            {
                Vector3 n = Vector3.Cross(y - x, z - x);
                var axes = new List<Vector3> { n };
                for (int e = 0; e < 3; e++) { Vector3 edge = (e == 0 ? y - x : e == 1 ? z - y : x - z); axes.Add(Vector3.Cross(a1 - a0, edge)); axes.Add(Vector3.Cross(n, edge)); }
                if (!Sat(new[] { a0, a1 }, r, new[] { x, y, z }, axes, out d, out k, out p2)) continue;
            }
            if (k > depth) { any = true; dir = d; depth = k; point = p2; }
        }
        return any;
    }

    /// <summary>
    /// Separating-axis penetration of convex hull va (grown by ra) against hull vb. Returns the axis of least overlap,
    /// pointing from B toward A, and the average of A's deepest points moved onto B's surface.
    /// </summary>
    static bool Sat(Vector3[] va, float ra, Vector3[] vb, List<Vector3> axes, out Vector3 dir, out float depth, out Vector3 point)
    {
        dir = Vector3.zero; depth = float.MaxValue; point = Vector3.zero;
        foreach (Vector3 axis in axes)
        {
            float m = axis.magnitude;
            if (m < 1e-6f) continue;
            Vector3 n = axis / m;
            Span(va, n, out float aLo, out float aHi); Span(vb, n, out float bLo, out float bHi);
            float up = bHi - (aLo - ra), down = aHi + ra - bLo;
            if (up <= 0f || down <= 0f) return false;
            if (up < depth - 1e-6f) { depth = up; dir = n; }
            if (down < depth - 1e-6f) { depth = down; dir = -n; }
        }
        if (depth == float.MaxValue) return false;
        Span(va, dir, out float low, out float _);
        Vector3 sum = Vector3.zero; int count = 0;
        foreach (Vector3 v in va) if (Vector3.Dot(v, dir) <= low + 1e-4f) { sum += v; count++; }
        point = sum / count - dir * ra + dir * depth;
        return true;
    }
    static void Span(Vector3[] v, Vector3 n, out float lo, out float hi)
    {
        lo = float.MaxValue; hi = float.MinValue;
        foreach (Vector3 p in v) { float d = Vector3.Dot(p, n); lo = Math.Min(lo, d); hi = Math.Max(hi, d); }
    }
    static Vector3 Perp(Vector3 v)
    { return Vector3.Cross(v, Math.Abs(v.y) < 0.9f * v.magnitude ? Vector3.up : Vector3.right); }

    /// <summary>Distance from a segment to a convex set given by its closest-point map: ternary search (it is convex along the segment).</summary>
    static float Tern(Vector3 p0, Vector3 p1, Func<Vector3, Vector3> closest, out Vector3 s, out Vector3 g)
    {
        float lo = 0f, hi = 1f; Vector3 d = p1 - p0;
        if (d.sqrMagnitude > 1e-14f)
            for (int i = 0; i < 36; i++)
            {
                float m1 = (2f * lo + hi) / 3f, m2 = (lo + 2f * hi) / 3f;
                Vector3 x1 = p0 + d * m1, x2 = p0 + d * m2;
                if ((x1 - closest(x1)).sqrMagnitude <= (x2 - closest(x2)).sqrMagnitude) hi = m2; else lo = m1;
            }
        s = p0 + d * ((lo + hi) * 0.5f); g = closest(s);
        return (s - g).magnitude;
    }
    internal static Vector3 SegPt(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 d = b - a; float l = d.sqrMagnitude;
        return l < 1e-14f ? a : a + d * Math.Clamp(Vector3.Dot(p - a, d) / l, 0f, 1f);
    }
    static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
    {
        Vector3 d1 = q1 - p1, d2 = q2 - p2, w = p1 - p2;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, w), s = 0f, t = 0f;
        if (a <= 1e-14f) t = e <= 1e-14f ? 0f : Math.Clamp(f / e, 0f, 1f);
        else
        {
            float c = Vector3.Dot(d1, w);
            if (e <= 1e-14f) s = Math.Clamp(-c / a, 0f, 1f);
            else
            {
                float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                s = den > 1e-12f * a * e ? Math.Clamp((b * f - c * e) / den, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
            }
        }
        c1 = p1 + d1 * s; c2 = p2 + d2 * t;
    }
    static Vector3 TriPt(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return a;
        Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
        Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        float den = 1f / (va + vb + vc);
        return a + ab * (vb * den) + ac * (vc * den);
    }
}
