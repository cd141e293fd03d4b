// Stand-in for the Unity engine's meshes, renderers, materials, shaders, textures, sprites,
// colliders and particle systems. Nothing is drawn: these hold what the plug-in sets and measure
// what it asks, such as a renderer's bounds in the world.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];

        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; }
        public Bounds bounds { get; set; }

        // Setting the vertices recalculates the bounds, as in the engine.
        public Vector3[] vertices
        {
            get { return m_vertices; }
            set
            {
                m_vertices = value ?? new Vector3[0];
                RecalculateBounds();
            }
        }

        public int vertexCount => m_vertices.Length;

        public void RecalculateBounds()
        {
            Bounds b = default(Bounds);
            for (int i = 0; i < m_vertices.Length; i++)
            {
                if (i == 0)
                {
                    b = new Bounds(m_vertices[0], Vector3.zero);
                }
                b.Encapsulate(m_vertices[i]);
            }
            bounds = b;
        }

        // Each vertex takes the sum of the face normals of its triangles.
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            }
            normals = sums.Select(n => n.normalized).ToArray();
        }
    }

    public class MeshFilter : Component
    {
        [field: SerializeField]
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// Unlike Unity, where reading mesh makes and assigns a copy of the shared mesh, this
        /// returns the shared mesh itself, so edits reach every filter that shares it.
        /// </summary>
        public Mesh mesh
        {
            get { return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public class Renderer : Component
    {
        [SerializeField]
        private Material[] m_materials = new Material[0];

        [field: SerializeField]
        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { m_materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return m_materials; }
            set { m_materials = value ?? new Material[0]; }
        }

        internal virtual Mesh DrawnMesh => null;

        public Bounds localBounds => DrawnMesh != null ? DrawnMesh.bounds : default(Bounds);

        // The world box around the mesh's box carried through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Bounds world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    /// <summary>
    /// With no drawn mesh, bounds here is a zero-size box at the object's origin, unlike Unity,
    /// which measures the skinned mesh; there is also no sharedMesh property.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
    }

    /// <summary>
    /// Its bounds here are likewise a zero-size box at the object's origin, not the space the
    /// particles fill.
    /// </summary>
    public class ParticleSystemRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        internal static readonly List<Shader> s_shaders = new List<Shader>();
        internal readonly HashSet<string> m_properties;

        // The game makes its shaders; Find sees only those.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = new HashSet<string>(properties);
            s_shaders.Add(this);
        }

        public static Shader Find(string name)
        {
            return s_shaders.FirstOrDefault(s => Alive(s) && s.name == name);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture2D> m_textures = new Dictionary<string, Texture2D>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_textures = new Dictionary<string, Texture2D>(source.m_textures);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture2D mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public bool HasProperty(string name) => shader != null && shader.m_properties.Contains(name);

        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color value) ? value : Color.white;
        public void SetTexture(string name, Texture2D value) => m_textures[name] = value;
        public Texture2D GetTexture(string name) => m_textures.TryGetValue(name, out Texture2D value) ? value : null;

        // Nothing turns a keyword on, so there is none to turn off.
        public void DisableKeyword(string keyword)
        {
        }
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// format and mipChain are ignored and no pixel storage is made, unlike Unity, which
        /// allocates the pixels, so pixels can never be read back.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG bytes into the texture, which takes the image's size.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            bool jpeg = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg)
            {
                return false;
            }
            try
            {
                // The decoded pixels are thrown away and only the width and height are kept,
                // whereas Unity loads the pixels into the texture.
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Sprite : Object
    {
    }

    public class Collider : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField]
        public Vector3 center { get; set; }

        [field: SerializeField]
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class ParticleSystem : Component
    {
        private bool m_playing;

        // It plays only while its object is active.
        public bool isPlaying => m_playing && gameObject.activeInHierarchy;

        /// <summary>
        /// There is no Stop or Pause, so once played a system counts as playing again whenever its
        /// object is active in the hierarchy.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                system.m_playing = true;
            }
        }
    }
}
