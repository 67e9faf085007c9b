// Stand-in for the Unity engine's rendering types: shaders and their properties, materials, textures read
// from PNG headers, sprites, renderers, meshes and particle colours. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureFormat { RGBA32 = 4 }

    public enum SkinQuality { Auto }

    public enum MaterialGlobalIlluminationFlags { None }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<string, Shader> Loaded = new();

        // The engine's shaders that the stand-in game and the placeholder bundles use, with their properties.
        private static readonly Dictionary<string, string[]> Builtin = new()
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic" },
            ["Custom/Creature"] = new[] { "_Color", "_MainTex", "_BumpMap" },
            ["Custom/Player"] = new[] { "_Color", "_MainTex", "_SkinColor", "_ChestTex", "_LegsTex" },
            ["Custom/Piece"] = new[] { "_Color", "_MainTex", "_BumpMap", "_StyleTex" }
        };

        internal string[] Properties;

        public static Shader Find(string name)
        {
            if (!Loaded.TryGetValue(name, out Shader shader) && Builtin.TryGetValue(name, out string[] properties))
            {
                shader = Loaded[name] = new Shader { name = name, Properties = properties };
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                Ids[name] = id = Ids.Count + 1;
            }
            return id;
        }

        internal static string NameOf(int id) => Ids.FirstOrDefault(pair => pair.Value == id).Key;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new();
        private readonly HashSet<string> _keywords = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => shader.Properties.Contains(name);

        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        /// <summary>
        /// A colour that was never set gives transparent black here, whereas Unity returns the
        /// default value that the material's shader gives the property.
        /// </summary>
        public Color GetColor(int id) => _values.TryGetValue(id, out object value) ? (Color)value : default;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int id, Color value) => _values[id] = value;

        public Texture GetTexture(string name) =>
            _values.TryGetValue(Shader.PropertyToID(name), out object value) ? (Texture)value : null;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int id, Texture value) => _values[id] = value;

        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly bool _mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _mipChain = mipChain;
        }

        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "UnityWhite" };

        public int mipmapCount => _mipChain ? (int)Math.Log2(Math.Max(width, height)) + 1 : 1;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public int anisoLevel { get; set; } = 1;

        // Reads the size from a PNG's header; anything else is refused, as the engine refuses it.
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
            {
                return false;
            }
            // Only the width and height are read from the header and no pixels are decoded, while
            // Unity decodes the PNG or JPG image data into the texture.
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }

        /// <summary>
        /// Does nothing here, whereas Unity uploads the texture's changed pixels to the GPU and can
        /// rebuild its mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot arguments are ignored here, while Unity uses them to set the sprite's
        /// area within the texture and its pivot point.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, name = texture.name };
    }

    public class Renderer : Component
    {
        [SerializeField]
        private Material[] m_Materials = new Material[0];
        private readonly HashSet<Material> _instances = new();

        [field: SerializeField]
        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        [field: SerializeField]
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Rendering.LightProbeUsage lightProbeUsage { get; set; }

        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_Materials.FirstOrDefault();
            set => m_Materials = new[] { value };
        }

        // The renderer's own copies of its shared materials, made on first use, as in the engine.
        public Material[] materials
        {
            get
            {
                for (int index = 0; index < m_Materials.Length; index++)
                {
                    Material shared = m_Materials[index];
                    if (shared != null && !_instances.Contains(shared))
                    {
                        m_Materials[index] = new Material(shared) { name = shared.name + " (Instance)" };
                        _instances.Add(m_Materials[index]);
                    }
                }
                return sharedMaterials;
            }
            set
            {
                sharedMaterials = value;
                _instances.UnionWith(value.Where(material => material != null));
            }
        }

        public Material material => materials.FirstOrDefault();
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField]
        public Mesh sharedMesh { get; set; }

        [field: SerializeField]
        public Transform[] bones { get; set; } = new Transform[0];

        [field: SerializeField]
        public Transform rootBone { get; set; }

        public SkinQuality quality { get; set; }

        public Bounds localBounds { get; set; }

        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class Mesh : Object
    {
        private readonly List<int[]> _submeshes = new();

        public Vector3[] vertices { get; set; } = new Vector3[0];

        public Vector3[] normals { get; set; } = new Vector3[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];

        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public bool isReadable { get; } = true;

        public int subMeshCount => _submeshes.Count;

        public int[] triangles
        {
            get => subMeshCount == 0 ? new int[0] : GetTriangles(0);
            set
            {
                _submeshes.Clear();
                _submeshes.Add(value);
            }
        }

        public int[] GetTriangles(int submesh) => _submeshes[submesh];

        // Bounds only matter to the engine's culling, which the stand-in has none of.
        public void RecalculateBounds()
        {
        }
    }

    public sealed class ParticleSystem : Component
    {
        [SerializeField]
        private Color m_StartColor = Color.white;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public MinMaxGradient startColor
            {
                get => _system.m_StartColor;
                // Only the single constant colour is kept, whereas Unity's MinMaxGradient can also
                // hold gradients and two-colour ranges, which this stub drops.
                set => _system.m_StartColor = value.color;
            }
        }

        public struct MinMaxGradient
        {
            public Color color;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off, BlendProbes }

    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine.SceneManagement
{
    // The mod imports this namespace; it calls nothing in it.
    public static class SceneManager
    {
    }
}
