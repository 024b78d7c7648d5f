// Stand-in for Unity's UnityEngine (rendering): a plain replacement so the mod can run off the game; not Unity's code.
// Shaders (only those the game registers), materials, textures, meshes, renderers, fonts, text meshes and lights as plain
// data that keep what is set on them; renderer bounds and visibility against the main camera. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum LightType { Spot, Directional, Point }
public enum LightShadows { None, Hard, Soft }

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> registry = new();
    internal string[] properties = Array.Empty<string>(), passes = Array.Empty<string>();
    internal Shader(string name) => this.name = name;
    /// <summary>
    /// Any shader that has not been destroyed counts as supported here. Unity checks it against the
    /// running graphics hardware.
    /// </summary>
    public bool isSupported => !destroyed;
    /// <summary>
    /// Only names given to Register are found and others give null. Unity finds any shader included
    /// in the build.
    /// </summary>
    public static Shader Find(string name) => registry.TryGetValue(name, out var s) && s != null ? s : null;
    public static void Register(string name, string[] properties, string[] passes) =>
        registry[name] = new Shader(name) { properties = properties.ToArray(), passes = passes.ToArray() };
    internal static void Reset() => registry.Clear();
}

public class Material : Object
{
    static Material defaultMaterial;
    readonly Dictionary<string, object> values = new();
    readonly HashSet<string> keywords = new();
    readonly Dictionary<string, string> tags = new();
    int queue = -1;

    public Material(Shader shader) => this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
    public Material(Material source)
    {
        shader = source.shader; name = source.name; queue = source.queue;
        values = new(source.values); keywords = new(source.keywords); tags = new(source.tags);
    }

    // The material Unity gives new primitives.
    internal static Material Default => defaultMaterial != null ? defaultMaterial
        : defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? new Shader("Hidden/InternalErrorShader")) { name = "Default-Material" };
    internal static void Reset() => defaultMaterial = null;

    public Shader shader { get; set; }
    /// <summary>
    /// With no queue set, the getter gives Geometry whatever the shader, where Unity reports the
    /// shader's own queue.
    /// </summary>
    public int renderQueue { get => queue >= 0 ? queue : (int)RenderQueue.Geometry; set => queue = value; }
    public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
    public int FindPass(string pass) => shader == null ? -1 : Array.IndexOf(shader.passes, pass);
    public void SetColor(string name, Color value) => values[name] = value;
    public void SetFloat(string name, float value) => values[name] = value;
    public void SetInt(string name, int value) => values[name] = (float)value;
    public void SetTexture(string name, Texture value) => values[name] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public void SetOverrideTag(string tag, string value) => tags[tag] = value;
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<string, object> values = new();
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public sealed class Texture2D : Texture
{
    static Texture2D white;
    Color[] pixels, uploaded;
    /// <summary>
    /// The format and mipChain arguments are ignored here: pixels are kept as Color values with no
    /// mip levels, unlike Unity, which allocates storage in the requested format.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
    {
        this.width = width; this.height = height;
        pixels = new Color[width * height];
        uploaded = (Color[])pixels.Clone();
    }
    public static Texture2D whiteTexture
    {
        get
        {
            if (white != null) return white;
            white = new Texture2D(4, 4) { name = "UnityWhite" };
            white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            white.Apply();
            return white;
        }
    }
    internal static void Reset() => white = null;
    public void SetPixels(Il2CppStructArray<Color> colors)
    {
        if (colors.Length != pixels.Length) throw new ArgumentException($"SetPixels: {colors.Length} colors for a {width}x{height} texture");
        colors.items.CopyTo(pixels, 0);
    }
    public void Apply() => uploaded = (Color[])pixels.Clone();
}

public sealed class Mesh : Object
{
    Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
    List<int[]> subs = new() { Array.Empty<int>() };

    /// <summary>
    /// Every mesh reports readable here. In Unity a mesh imported without read/write access does
    /// not, and its vertex data cannot be read from script.
    /// </summary>
    public bool isReadable => true;
    public int vertexCount => verts.Length;
    public Bounds bounds { get; set; }
    public Il2CppStructArray<Vector3> vertices { get => verts; set => verts = (Vector3[])value.items.Clone(); }
    public Il2CppStructArray<int> triangles
    {
        get => subs.SelectMany(s => s).ToArray();
        set { subs = new() { Array.Empty<int>() }; SetTriangles(value, 0); }
    }
    public int subMeshCount
    {
        get => subs.Count;
        set
        {
            while (subs.Count < value) subs.Add(Array.Empty<int>());
            if (value >= 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value);
        }
    }
    public Il2CppStructArray<int> GetTriangles(int submesh) => subs[submesh];

    public void SetTriangles(Il2CppStructArray<int> indices, int submesh, bool calculateBounds = true)
    {
        if (submesh < 0 || submesh >= subs.Count) { Console.WriteLine($"Failed setting triangles. Submesh index {submesh} is out of bounds."); return; }
        if (indices.Length % 3 != 0 || indices.Any(i => i < 0 || i >= verts.Length)) { Console.WriteLine($"Failed setting triangles. Some indices are referencing out of bounds vertices (mesh {name})."); return; }
        subs[submesh] = (int[])indices.items.Clone();
        if (calculateBounds) RecalculateBounds();
    }

    public void RecalculateBounds()
    {
        if (verts.Length == 0) { bounds = default; return; }
        var b = new Bounds(verts[0], Vector3.zero);
        foreach (var v in verts) b.Encapsulate(v);
        bounds = b;
    }

    public void RecalculateNormals()
    {
        norms = new Vector3[verts.Length];
        foreach (var s in subs)
            for (int i = 0; i + 2 < s.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                norms[s[i]] += n; norms[s[i + 1]] += n; norms[s[i + 2]] += n;
            }
        for (int i = 0; i < norms.Length; i++) norms[i] = norms[i].normalized;
    }

    internal void CopyTo(Mesh m)
    {
        m.verts = (Vector3[])verts.Clone(); m.norms = (Vector3[])norms.Clone();
        m.subs = subs.Select(s => (int[])s.Clone()).ToList(); m.bounds = bounds;
    }
    internal Mesh Copy() { var m = new Mesh { name = name + "(Clone)" }; CopyTo(m); return m; }

    // Unity's primitive meshes: unit cube, sphere of diameter 1, capsule and cylinder 1 wide and 2 tall.
    internal static Mesh Primitive(PrimitiveType type)
    {
        // These meshes carry only positions, normals and triangles, with no UVs or tangents. Round
        // shapes use 16 segments with one ring per profile point, so their vertex counts differ
        // from Unity's built-in primitives.
        var v = new List<Vector3>(); var t = new List<int>();
        if (type == PrimitiveType.Cube)
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 n = default, u = default, w = default;
                    n[axis] = sign * .5f; u[(axis + 1) % 3] = .5f; w[(axis + 2) % 3] = .5f * sign;
                    int k = v.Count;
                    v.AddRange(new[] { n - u - w, n + u - w, n + u + w, n - u + w });
                    t.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
                }
        else
        {
            var profile = new List<Vector2>();
            if (type == PrimitiveType.Cylinder) profile.AddRange(new Vector2[] { new(0, -1), new(.5f, -1), new(.5f, 1), new(0, 1) });
            else
                for (int i = 0; i <= 16; i++)
                {
                    float phi = MathF.PI * i / 16, shift = type == PrimitiveType.Capsule ? (i < 8 ? -.5f : i > 8 ? .5f : 0) : 0;
                    profile.Add(new(.5f * MathF.Sin(phi), -.5f * MathF.Cos(phi) + shift));
                    if (i == 8 && type == PrimitiveType.Capsule) { profile[^1] = new(.5f, -.5f); profile.Add(new(.5f, .5f)); }
                }
            const int seg = 16;
            foreach (var p in profile)
                for (int s = 0; s <= seg; s++)
                {
                    float a = 2 * MathF.PI * s / seg;
                    v.Add(new Vector3(p.x * MathF.Cos(a), p.y, p.x * MathF.Sin(a)));
                }
            for (int r = 0; r + 1 < profile.Count; r++)
                for (int s = 0; s < seg; s++)
                {
                    int k = r * (seg + 1) + s, up = k + seg + 1;
                    t.AddRange(new[] { k, up, k + 1, k + 1, up, up + 1 });
                }
        }
        var m = new Mesh { name = type.ToString(), verts = v.ToArray() };
        m.subs[0] = t.ToArray();
        m.RecalculateBounds(); m.RecalculateNormals();
        return m;
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    Material[] mats = Array.Empty<Material>();
    MaterialPropertyBlock block = new();
    bool instanced;
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;

    public Il2CppReferenceArray<Material> sharedMaterials { get => mats; set => mats = (Material[])value.items.Clone(); }
    public Material sharedMaterial
    {
        get => mats.Length > 0 ? mats[0] : null;
        set { mats = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; mats[0] = value; instanced = false; }
    }
    // As in Unity, reading .material gives this renderer its own copy of the first material.
    public Material material
    {
        get
        {
            if (!instanced && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; instanced = true; }
            return sharedMaterial;
        }
        set { sharedMaterial = value; instanced = true; }
    }

    public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.values = new(block.values);
    public void SetPropertyBlock(MaterialPropertyBlock source) => block = new MaterialPropertyBlock { values = new(source.values) };

    internal virtual Mesh SourceMesh => GetComponent<MeshFilter>()?.sharedMesh;
    public Bounds bounds
    {
        get
        {
            var mesh = SourceMesh;
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            var m = transform.localToWorldMatrix; var b = mesh.bounds;
            Vector3 e = default;
            for (int r = 0; r < 3; r++) e[r] = Math.Abs(m[r, 0]) * b.extents.x + Math.Abs(m[r, 1]) * b.extents.y + Math.Abs(m[r, 2]) * b.extents.z;
            return new Bounds(m.MultiplyPoint3x4(b.center), e * 2);
        }
    }
    public bool isVisible
    {
        get
        {
            // Only the main camera's culling mask and frustum decide visibility here. Unity's
            // isVisible is true while any camera, including scene views and shadow rendering,
            // draws the object.
            var cam = Camera.main;
            return enabled && !forceRenderingOff && gameObject.activeInHierarchy && cam != null && (cam.cullingMask & (1 << gameObject.layer)) != 0
                && GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cam), bounds);
        }
    }
}

public sealed class MeshRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    internal override Mesh SourceMesh => sharedMesh;
    // No bones move here, so the baked pose is the shared mesh as it is.
    public void BakeMesh(Mesh mesh) => sharedMesh?.CopyTo(mesh);
}

public sealed class Font : Object
{
    Material fontMaterial;
    public Material material => fontMaterial != null ? fontMaterial : fontMaterial = new Material(new Shader("GUI/Text Shader")) { name = "Font Material" };
}

public sealed class TextMesh : Component
{
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; }
    public float characterSize { get; set; } = 1;
    public TextAnchor anchor { get; set; }
    public Color color { get; set; } = Color.white;
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1;
    public float range { get; set; } = 10;
    public LightShadows shadows { get; set; }
}

public static class RenderSettings
{
    public static Light sun { get; set; }
}
