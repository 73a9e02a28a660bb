// Stand-in for the Unity engine (UnityEngine): meshes, materials and property blocks as name-keyed
// values, shaders, textures, renderers. The renderer itself is not rebuilt: Graphics.Blit and
// textures carry no pixels.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }

    public partial class Mesh : Object
    {
        public Mesh() { }
        /// <summary>
        /// A new Mesh starts with these fixed bounds here, centred at (0, 1, 0) with size (1, 2,
        /// 0.5); in Unity a new Mesh has zero-sized bounds at the origin.
        /// </summary>
        public Bounds bounds { get; set; } = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.5f));
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int vertexCount { get; set; }
        /// <summary>
        /// This always gives true here; in Unity it depends on the mesh's import settings.
        /// </summary>
        public bool isReadable => true;
    }

    public partial struct Matrix4x4 { }

    public partial class Shader : Object
    {
        /// <summary>The shaders the running game provides (the host registers them).</summary>
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        public Shader() { }
        /// <summary>Stand-in helper: makes a shader that Shader.Find can return.</summary>
        public static Shader Register(string name)
        {
            if (!Known.TryGetValue(name, out Shader s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>Stand-in helper: a shader carried by an asset (e.g. a bundle's own shader), not findable.</summary>
        public static Shader Carried(string name) => new Shader { name = name };
        /// <summary>
        /// Only shaders that were handed to Register are found; a shader made by Carried or new
        /// Shader() is never returned, and a null name gives null.
        /// </summary>
        public static Shader Find(string name) => name != null && Known.TryGetValue(name, out Shader s) && s != null ? s : null;
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        internal static string NameOfId(int id) => Ids.FirstOrDefault(p => p.Value == id).Key ?? id.ToString();
        public bool isSupported => true;
    }

    /// <summary>Name-keyed property values, shared by Material and MaterialPropertyBlock.</summary>
    public class PropertyValues
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal PropertyValues Copy() { var p = new PropertyValues(); foreach (var kv in Values) p.Values[kv.Key] = kv.Value; return p; }
        public IEnumerable<KeyValuePair<string, object>> All => Values;
    }

    public partial class Material : Object
    {
        private Shader _shader;
        /// <summary>Properties that the material's shader declares (set by whoever built it).</summary>
        internal readonly HashSet<string> Declared = new HashSet<string>();
        internal PropertyValues Props = new PropertyValues();

        public Material(Shader shader) { _shader = shader; name = shader != null ? shader.name : string.Empty; }
        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            Props = source.Props.Copy();
            Declared.UnionWith(source.Declared);
            renderQueue = source.renderQueue;
        }
        public Shader shader { get { return _shader; } set { _shader = value; } }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get; set; } = new string[0];

        /// <summary>Stand-in helper: declares properties that this material's shader has.</summary>
        public Material Declare(params string[] names) { Declared.UnionWith(names); return this; }
        public IEnumerable<KeyValuePair<string, object>> Properties => Props.Values;

        /// <summary>
        /// This is also true for any name that has only been set on the material, whereas Unity
        /// answers from the shader's declared properties alone.
        /// </summary>
        public bool HasProperty(string n) => Declared.Contains(n) || Props.Values.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.NameOfId(id));
        public void SetColor(string n, Color c) => Props.Values[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOfId(id), c);
        public Color GetColor(string n) => Props.Values.TryGetValue(n, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOfId(id));
        public void SetFloat(string n, float f) => Props.Values[n] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOfId(id), f);
        public float GetFloat(string n) => Props.Values.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOfId(id));
        public void SetInt(string n, int i) => Props.Values[n] = (float)i;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetVector(string n, Vector4 v) => Props.Values[n] = v;
        public Vector4 GetVector(string n) => Props.Values.TryGetValue(n, out object v) && v is Vector4 x ? x : default;
        public void SetTexture(string n, Texture t) => Props.Values[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOfId(id), t);
        public Texture GetTexture(string n) => Props.Values.TryGetValue(n, out object v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOfId(id));
        public void SetTextureScale(string n, Vector2 v) => Props.Values[n + "_ST.scale"] = v;
        public Vector2 GetTextureScale(string n) => Props.Values.TryGetValue(n + "_ST.scale", out object v) && v is Vector2 x ? x : Vector2.one;
        public void SetTextureOffset(string n, Vector2 v) => Props.Values[n + "_ST.offset"] = v;
        public Vector2 GetTextureOffset(string n) => Props.Values.TryGetValue(n + "_ST.offset", out object v) && v is Vector2 x ? x : Vector2.zero;
        public bool enableInstancing { get; set; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public void EnableKeyword(string k) { if (!shaderKeywords.Contains(k)) shaderKeywords = shaderKeywords.Concat(new[] { k }).ToArray(); }
        public void DisableKeyword(string k) => shaderKeywords = shaderKeywords.Where(x => x != k).ToArray();
        public bool IsKeywordEnabled(string k) => shaderKeywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) { Props = m.Props.Copy(); Declared.UnionWith(m.Declared); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertyValues Props = new PropertyValues();
        public bool isEmpty => Props.Values.Count == 0;
        public IEnumerable<KeyValuePair<string, object>> Properties => Props.Values;
        public void Clear() => Props.Values.Clear();
        public void SetColor(string n, Color c) => Props.Values[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOfId(id), c);
        public Color GetColor(string n) => Props.Values.TryGetValue(n, out object v) && v is Color c ? c : default;
        public Color GetColor(int id) => GetColor(Shader.NameOfId(id));
        public void SetFloat(string n, float f) => Props.Values[n] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOfId(id), f);
        public float GetFloat(string n) => Props.Values.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOfId(id));
        public void SetVector(string n, Vector4 v) => Props.Values[n] = v;
        public void SetTexture(string n, Texture t) => Props.Values[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOfId(id), t);
        public Texture GetTexture(string n) => Props.Values.TryGetValue(n, out object v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOfId(id));
        public bool HasTexture(string n) => Props.Values.TryGetValue(n, out object v) && v is Texture;
        public bool HasColor(string n) => Props.Values.TryGetValue(n, out object v) && v is Color;
    }

    public partial class Texture : Object
    {
        [field: SerializeField] public virtual int width { get; set; }
        [field: SerializeField] public virtual int height { get; set; }
        [field: SerializeField] public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        [field: SerializeField] public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// The format and mipChain arguments are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// This always gives true here; in Unity it depends on the texture's import settings.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// This body is empty: no pixels exist, whereas Unity uploads the texture's pixel data to
        /// the GPU.
        /// </summary>
        public void Apply() { }
    }

    public partial class RenderTexture : Texture
    {
        private bool _created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.format = format; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTextureFormat format { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// Only a flag is set here and no GPU resource is allocated; Create always reports success.
        /// </summary>
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() { _created = false; }
        public static RenderTexture active { get; set; }
        /// <summary>Stand-in helper: what has been drawn into it with Graphics.Blit, in order.</summary>
        public readonly List<string> Blits = new List<string>();
    }

    public static partial class Graphics
    {
        /// <summary>
        /// Nothing is drawn: the source's name is appended to dest.Blits, and a null dest does
        /// nothing here, whereas Unity draws to the screen when dest is null.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => dest?.Blits.Add(source != null ? source.name : "null");
        public static void Blit(Texture source, RenderTexture dest, Material mat) => dest?.Blits.Add((source != null ? source.name : "null") + " via " + (mat?.shader != null ? mat.shader.name : "null"));
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        /// <summary>
        /// The pivot argument is ignored here, and the sprite takes the texture's name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : string.Empty };
    }

    public partial class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        [field: SerializeField] public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { if (sharedMaterials.Length == 0) sharedMaterials = new[] { value }; else { var m = sharedMaterials.ToArray(); m[0] = value; sharedMaterials = m; } }
        }
        private bool _instanced;
        /// <summary>Unity hands out a per-renderer copy on first access.</summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    sharedMaterials = sharedMaterials.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray();
                    _instanced = true;
                }
                return sharedMaterials.ToArray();
            }
            set { sharedMaterials = value.ToArray(); _instanced = true; }
        }
        public Material material
        {
            get { Material[] m = materials; return m.Length > 0 ? m[0] : null; }
            set { sharedMaterial = value; _instanced = true; }
        }
        private PropertyValues _block;
        public void SetPropertyBlock(MaterialPropertyBlock block) => _block = block?.Props.Copy();
        /// <summary>
        /// The materialIndex is ignored here, so one block covers every material slot; Unity keeps
        /// a separate block for each index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) => SetPropertyBlock(block);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Props = _block != null ? _block.Copy() : new PropertyValues(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
        public bool HasPropertyBlock() => _block != null && _block.Values.Count > 0;
        /// <summary>Unity: visible to some camera. Here a renderer is seen while it is drawn.</summary>
        public bool isVisible => _enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// The base renderer's bounds are always a unit cube at the transform's position here;
        /// Unity derives a renderer's bounds from its mesh and transform.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        /// <summary>
        /// Only the shared mesh's bounds, shifted by the transform's position, are used here;
        /// rotation, scale and bones are ignored.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + (sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero), sharedMesh != null ? sharedMesh.bounds.size : Vector3.one);
    }

    public partial class MeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// The getter hands back the shared mesh itself here, whereas Unity's mesh getter makes and
        /// returns a per-filter copy on first access.
        /// </summary>
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    /// <summary>Cloth simulation: a bare component here (nothing is simulated).</summary>
    public partial class Cloth : Component { }

    public partial class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
    }

    public partial class Canvas : Behaviour
    {
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public bool overrideSorting { get; set; }
    }
}
