// Stand-in for the Unity engine (UnityEngine): objects, transforms, the lifecycle, frames and time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() { return valid; }
    }
}

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }
        private static bool Alive(Object o) { return (object)o != null && !o.destroyed; }
        public static bool operator ==(Object a, Object b) { bool la = Alive(a), lb = Alive(b); return la && lb ? ReferenceEquals(a, b) : la == lb; }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }
        public static void Destroy(Object obj) { if (Alive(obj)) EngineLoop.pendingDestroys.Add(obj); }
        public static void DestroyImmediate(Object obj) { EngineLoop.DestroyNow(obj); }
        public static T Instantiate<T>(T original) where T : Object { return (T)EngineLoop.Clone(original); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            (copy is GameObject g ? g.transform : ((Component)(Object)copy).transform).SetParent(parent, false);
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        private bool active = true;
        public int layer;
        /// <summary>
        /// Any string is accepted and compared here, unlike Unity, which throws on setting a tag
        /// not defined in the project and logs an error when CompareTag is given one.
        /// </summary>
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            asset = EngineLoop.AssetMode;
            Transform t = new Transform(); t.go = this; components.Add(t);
        }
        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        internal bool InScene { get { return !destroyed && !transform.root.gameObject.asset; } }
        public Scene scene { get { return new Scene(InScene); } }
        public bool CompareTag(string value) { return tag == value; }
        public void SetActive(bool value)
        {
            if (value == active) return;
            List<Behaviour> before = EngineLoop.Running(this);
            active = value;
            EngineLoop.Activate(this, before);
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.go = this; components.Add(c);
            EngineLoop.Added(c);
            return c;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (Transform child in g.transform.children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (c is T found) return found;
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awakened, started;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public override string name { get { return go.name; } set { go.name = value; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public bool CompareTag(string value) { return go.tag == value; }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return go.GetComponentInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get { return on; }
            set
            {
                if (value == on) return;
                bool running = EngineLoop.IsRunning(this);
                on = value;
                if (!running && EngineLoop.IsRunning(this) && awakened) EngineLoop.Call(this, "OnEnable");
                else if (running && !EngineLoop.IsRunning(this)) EngineLoop.Call(this, "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return on && !destroyed && go.activeInHierarchy && go.InScene; } }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal int Frame = Time.frameCount;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The first step runs even on an inactive object, and whatever the routine yields is
        /// ignored, so every step resumes one frame later; Unity refuses to start on an inactive
        /// object and honours waits such as WaitForSeconds.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { Owner = this, Routine = routine };
            if (EngineLoop.Advance(c)) EngineLoop.coroutines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { EngineLoop.coroutines.Remove(routine); }
        public void StopAllCoroutines() { EngineLoop.coroutines.RemoveAll(c => c.Owner == this); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value.normalized; } }
        public Vector3 localScale = Vector3.one;
        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale { get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
        public Vector3 InverseTransformVector(Vector3 v) { return worldToLocalMatrix.MultiplyVector(v); }
        public Vector3 TransformDirection(Vector3 v) { return rotation * v; }
        public Vector3 InverseTransformDirection(Vector3 v) { return Quaternion.Inverse(rotation) * v; }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void Translate(Vector3 v) { position += v; }
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void SetParent(Transform newParent) { SetParent(newParent, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            List<Behaviour> before = EngineLoop.Running(go);
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays)
            {
                rotation = r; position = p;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            EngineLoop.Activate(go, before);
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub; in Unity it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
        public static void LogException(Exception e) { EngineLoop.Errors.Add(e); Console.Error.WriteLine(e); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// The stub defaults to 1/90 s, while Unity's project default is 0.02 s.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 90f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Not applied in this stub: RunFrame never scales deltaTime or the fixed steps by it,
        /// whereas Unity does.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public struct LayerMask
    {
        private static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[8] = "Interactable"; names[9] = "NoCol"; names[10] = "NoSelfCol"; names[11] = "Environment";
        }
        public int value;
        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
        public static int NameToLayer(string layerName) { return Array.IndexOf(names, layerName); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? names[layer] ?? "" : ""; }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    /// <summary>
    /// Stand-in only: runs frames for the host's part, the lifecycle, Instantiate and Destroy.
    /// </summary>
    public static class EngineLoop
    {
        public static bool AssetMode { get; set; }
        /// <summary>Exceptions thrown by lifecycle calls, logged and skipped as Unity does.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Component> live = new List<Component>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        private static int suspended;
        private static float accumulator;

        internal static List<T> Live<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (Component c in live) if (c is T t && !c.destroyed && c.go.InScene) found.Add(t);
            return found;
        }

        public static void RunFrame(float dt)
        {
            dt = Math.Max(0f, dt);
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt; Time.realtimeSinceStartup += dt;
            float frameTime = Time.time + dt;
            RunStarts();
            accumulator += dt;
            // Every owed fixed step runs here, with no cap such as Unity's Time.maximumDeltaTime,
            // so a dt of 1 s at 1/90 runs about 90 FixedUpdate calls in one frame.
            while (accumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                accumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime; Time.deltaTime = Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.time = frameTime; Time.deltaTime = dt;
            RunStarts();
            Broadcast("Update");
            foreach (Coroutine c in coroutines.ToList())
                if (coroutines.Contains(c) && c.Frame != Time.frameCount && (!c.Owner || !c.Owner.gameObject.activeInHierarchy || !Advance(c))) coroutines.Remove(c);
            Broadcast("LateUpdate");
            FlushDestroys();
        }

        public static void Reset()
        {
            foreach (Component c in live.ToList()) if (!c.destroyed && c.go.transform.parent == null) DestroyNow(c.go);
            live.Clear(); pendingDestroys.Clear(); coroutines.Clear(); Errors.Clear();
            accumulator = 0f;
            Time.time = Time.deltaTime = Time.fixedTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0; Time.fixedDeltaTime = 1f / 90f;
        }

        private static void RunStarts()
        {
            foreach (Component c in live.ToList())
                if (!c.started && c is MonoBehaviour m && m.isActiveAndEnabled) { c.started = true; Call(c, "Start"); }
        }

        private static void Broadcast(string message)
        {
            foreach (Component c in live.ToList())
                if (c.started && c is MonoBehaviour m && m.isActiveAndEnabled) Call(c, message);
        }

        internal static void Send(GameObject go, string message, object arg)
        {
            foreach (Component c in go.components.ToList())
                if (c is MonoBehaviour m && m.isActiveAndEnabled) Call(c, message, arg);
        }

        internal static bool Advance(Coroutine c)
        {
            try { return c.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }

        private static MethodInfo Find(Type type, string name, int count)
        {
            if (methods.TryGetValue((type, name, count), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Component) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == count);
            return methods[(type, name, count)] = found;
        }

        internal static void Call(Component c, string message, params object[] args)
        {
            MethodInfo m = Find(c.GetType(), message, args.Length);
            if (m == null) return;
            try { m.Invoke(c, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static bool IsRunning(Behaviour b) { return b.isActiveAndEnabled && b.awakened; }

        internal static List<Behaviour> Running(GameObject go)
        {
            return go.GetComponentsInChildren<Behaviour>(true).Where(IsRunning).ToList();
        }

        /// <summary>Awake and OnEnable for what became active, OnDisable for what stopped.</summary>
        internal static void Activate(GameObject go, List<Behaviour> before)
        {
            if (suspended > 0) return;
            foreach (Behaviour b in before) if (!IsRunning(b)) Call(b, "OnDisable");
            if (go.InScene && go.activeInHierarchy) Wake(go, before);
        }

        private static void Wake(GameObject go, List<Behaviour> before)
        {
            foreach (GameObject g in go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList())
                foreach (Component c in g.components.ToList())
                {
                    if (c.destroyed) continue;
                    if (!live.Contains(c)) live.Add(c);
                    if (!g.activeInHierarchy) continue;
                    if (!c.awakened) { c.awakened = true; Call(c, "Awake"); }
                    if (c is Behaviour b && IsRunning(b) && (before == null || !before.Contains(b))) Call(b, "OnEnable");
                }
        }

        internal static void Added(Component c)
        {
            if (suspended > 0 || !c.go.InScene) return;
            live.Add(c);
            if (!c.go.activeInHierarchy) return;
            c.awakened = true;
            Call(c, "Awake");
            if (c is Behaviour b && IsRunning(b)) Call(b, "OnEnable");
        }

        internal static void FlushDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                List<Object> batch = pendingDestroys.ToList();
                pendingDestroys.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if ((object)o == null || o.destroyed) return;
            // A Transform is treated as its GameObject here, so destroying it removes the whole
            // object; Unity refuses to destroy a Transform and logs an error.
            if (o is Transform t) o = t.gameObject;
            if (o is GameObject g)
            {
                List<Component> all = g.GetComponentsInChildren<Component>(true).ToList();
                foreach (Component c in all) if (c is Behaviour b && IsRunning(b)) Call(b, "OnDisable");
                foreach (Component c in all) if (c.awakened && !c.destroyed) Call(c, "OnDestroy");
                foreach (Transform child in g.GetComponentsInChildren<Transform>(true)) child.go.destroyed = true;
                foreach (Component c in all) { c.destroyed = true; live.Remove(c); }
                if (g.transform.parent != null) g.transform.parent.children.Remove(g.transform);
                coroutines.RemoveAll(c => all.Contains(c.Owner));
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && IsRunning(b)) Call(b, "OnDisable");
                if (c.awakened) Call(c, "OnDestroy");
                c.destroyed = true; live.Remove(c); c.go.components.Remove(c);
                coroutines.RemoveAll(r => r.Owner == c);
            }
            else o.destroyed = true;
        }

        internal static Object Clone(Object original)
        {
            // Only GameObjects and components can be cloned here; any other Object, such as a
            // Material or a ScriptableObject, fails this cast, while Unity can instantiate them.
            GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            bool asset = AssetMode;
            AssetMode = false; suspended++;
            GameObject copy;
            try
            {
                copy = CopyTree(source, map);
                copy.transform.localPosition = source.transform.position;
                copy.transform.localRotation = source.transform.rotation;
                copy.transform.localScale = source.transform.lossyScale;
                foreach (KeyValuePair<Object, Object> pair in map)
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            }
            finally { suspended--; AssetMode = asset; }
            copy.asset = asset;
            if (copy.InScene) Wake(copy, null);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            // Copies keep the source's name in this stub, unlike Unity, which adds "(Clone)" to
            // the name of an instantiated object.
            GameObject copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
                if (!(c is Transform)) map[c] = copy.AddComponent(c.GetType());
            foreach (Transform child in source.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// Values are copied as they are, apart from Object references and from arrays or generic
        /// lists, which are rebuilt with references into the copied tree remapped; other class
        /// instances, dictionaries included, end up shared by original and copy, whereas Unity's
        /// serialization gives the clone its own instances of serializable classes and does not
        /// copy types it cannot serialize.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array)
            {
                Array result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) result.SetValue(Remap(array.GetValue(i), map), i);
                return result;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList result = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) result.Add(Remap(item, map));
                return result;
            }
            return value;
        }
    }
}
