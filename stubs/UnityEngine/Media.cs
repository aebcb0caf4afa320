// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): renderers, meshes, materials, UI and audio that only keep what is set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The shared material is swapped for a copy whenever it differs from the copy last made here,
    /// so assigning another shared material makes the next read of material copy again.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private Material instanced;
        private MaterialPropertyBlock block;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        // Like the engine: the first use makes this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (instanced == null || sharedMaterial != instanced)
                    sharedMaterial = instanced = sharedMaterial == null ? new Material() : new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                return instanced;
            }
            set => sharedMaterial = instanced = value;
        }
        public bool HasPropertyBlock() => block != null;
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); block?.CopyTo(dest); }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock(); properties.CopyTo(block);
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, Vector3.forward };
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        private Mesh instanced;
        // Like the engine: the first use makes this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (instanced == null || sharedMesh != instanced)
                    sharedMesh = instanced = sharedMesh == null ? new Mesh() : new Mesh { name = sharedMesh.name + " Instance", vertices = sharedMesh.vertices, triangles = sharedMesh.triangles };
                return instanced;
            }
            set => sharedMesh = instanced = value;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private int[] tris = new int[0];
        public Mesh() { name = ""; }
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        // Setting vertices recomputes the bounds, as the engine does.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); } }
        /// <summary>
        /// No index is checked against vertexCount here, unlike Unity, which rejects triangles that
        /// point past the vertices.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set => tris = value == null ? new int[0] : (int[])value.Clone(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Material : Object
    {
        public Material() : this("New Material") { }
        public Material(string name) { this.name = name; }
        /// <summary>
        /// Only name, color and mainTextureScale are copied in this stub; Unity's copy constructor
        /// takes the shader and all other properties as well.
        /// </summary>
        public Material(Material source) { name = source.name; color = source.color; mainTextureScale = source.mainTextureScale; }
        public Color color { get; set; } = Color.white;
        public Vector2 mainTextureScale { get; set; } = new Vector2(1, 1);
    }

    // Values by property name; colours and vectors share one table, as in the engine.
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Vector4> values = new Dictionary<string, Vector4>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = new Vector4(value, 0, 0, 0);
        public Color GetColor(string name) => GetVector(name);
        public Vector4 GetVector(string name) => values.TryGetValue(name, out Vector4 v) ? v : Vector4.zero;
        public float GetFloat(string name) => GetVector(name).x;
        internal void CopyTo(MaterialPropertyBlock dest) { foreach (KeyValuePair<string, Vector4> p in values) dest.values[p.Key] = p.Value; }
    }

    public sealed class Sprite : Object { }

    public sealed class AudioClip : Object
    {
        // Stand-in only: the engine makes clips from asset files.
        public AudioClip(string name, float length) { this.name = name; this.length = length; }
        public float length { get; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip(name, (float)lengthSamples / frequency);
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>
        /// A started source stays playing here until Stop, even after a clip without loop has run
        /// its length, unlike Unity, which stops it then.
        /// </summary>
        private bool playing;
        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public float volume { get; set; } = 1f;
        // As in the engine, a disabled or inactive source, or one with no clip, does not play.
        public bool isPlaying => playing && isActiveAndEnabled;
        public void Play() { if (clip != null && isActiveAndEnabled) playing = true; }
        public void Stop() { playing = false; }
        // Stand-in only: how many one-shots played, and the last one.
        public int OneShots { get; set; }
        public AudioClip LastOneShot { get; set; }
        /// <summary>
        /// volumeScale is ignored in this stub and isPlaying is never set by a one-shot, whereas in
        /// Unity isPlaying is true while a one-shot sounds.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !isActiveAndEnabled) return;
            OneShots++; LastOneShot = clip;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        [field: SerializeField] public string text { get; set; } = "";
    }

    public class Image : MaskableGraphic
    {
        [field: SerializeField] public Sprite sprite { get; set; }
    }
}
