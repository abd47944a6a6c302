// Stand-in for UnityEngine's rendering types: meshes, materials and shaders, renderers, textures, sprites, cameras and
// lights. Nothing is drawn: each object keeps the data it is given, and bounds are worked out from mesh vertices.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        /// <summary>
        /// The normals and triangles getters hand back the stored array itself, so changing the
        /// returned array changes the mesh, unlike Unity, which returns a copy; triangles also
        /// takes any indices here without checking them against the vertex count.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public bool isDynamic { get; private set; }

        public void MarkDynamic() => isDynamic = true;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>The built-in primitive's mesh as its box of corners (unit size; plane 10 x 10; capsule and cylinder 2 high).</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            // The mesh holds only the eight corners of the primitive's box, with no triangles or
            // normals, unlike Unity's primitives, which carry full geometry; only the bounds
            // match.
            Vector3 size = type switch
            {
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                _ => Vector3.one,
            };
            var half = size * 0.5f;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
            var mesh = new Mesh { name = type.ToString(), vertices = corners };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public class Shader : Object
    {
        // The shaders this stand-in knows, with the properties each declares.
        static readonly Dictionary<string, string[]> _known = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor", "_Smoothness", "_Metallic", "_Cull" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseColor", "_Cull" },
            ["Standard"] = new[] { "_Color", "_Glossiness", "_Metallic" },
            ["Sprites/Default"] = new[] { "_Color" },
        };
        static readonly Dictionary<string, Shader> _loaded = new Dictionary<string, Shader>();

        internal string[] properties = new string[0];

        /// <summary>The shader of that name, or null when there is none.</summary>
        public static Shader Find(string name)
        {
            if (name == null || !_known.TryGetValue(name, out var props)) return null;
            if (!_loaded.TryGetValue(name, out var shader) || shader == null)
                _loaded[name] = shader = new Shader { name = name, properties = props };
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) : this(source.shader)
        {
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public bool doubleSidedGI { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) =>
            (shader != null && System.Array.IndexOf(shader.properties, name) >= 0) || _colors.ContainsKey(name) || _floats.ContainsKey(name);

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.white;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh itself, unlike Unity, which gives this filter its own
        /// copy of a shared mesh, so changes made through mesh here reach every filter that shares
        /// it.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Reading material gives the shared material itself, unlike Unity, which clones a shared
        /// material for this renderer, so changes made through material here reach every renderer
        /// that shares it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>World bounds: the mesh's box carried through the transform, all eight corners.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds;
                var m = transform.localToWorldMatrix;
                Vector3 min = local.min, max = local.max;
                var world = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal Color[] pixels = new Color[0];
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;
        public bool IsCreated() => pixels.Length > 0;

        public bool Create()
        {
            if (!IsCreated()) pixels = new Color[width * height];
            return true;
        }

        public void Release() => pixels = new Color[0];
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The mipChain argument is ignored, so the texture has a single level.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public int appliedCount { get; private set; }

        /// <summary>
        /// Coordinates index the pixel array directly, so one outside the texture reads the wrong
        /// row or throws, unlike Unity, which clamps or repeats it by the wrap mode; SetPixel below
        /// does the same.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>Copies the active render texture's pixels in the source rect to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            if (from == null || !from.IsCreated()) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        /// <summary>
        /// Apply only counts its calls; the pixels are already what GetPixel reads, with no upload
        /// step.
        /// </summary>
        public void Apply() => appliedCount++;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
    }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>No renderer: only the clear reaches the target texture.</summary>
        public void Render()
        {
            var target = targetTexture;
            if (target == null || !target.IsCreated() || clearFlags != CameraClearFlags.SolidColor) return;
            for (int i = 0; i < target.pixels.Length; i++) target.pixels[i] = backgroundColor;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
