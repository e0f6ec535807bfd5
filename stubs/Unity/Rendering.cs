// Stand-in for Unity's engine (UnityEngine): renderers, materials, shaders, textures, sprites, camera and other components.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

public enum TextureWrapMode { Repeat, Clamp }

public enum FilterMode { Bilinear }

public class Renderer : Component
{
    internal Material[] mats = Array.Empty<Material>();

    // The mesh's own box; a unit cube unless set.
    public Bounds localBounds { get; set; } = new(Vector3.zero, Vector3.one);

    public Bounds bounds => transform.WorldBox(localBounds.center, localBounds.size);

    public Material sharedMaterial
    {
        get => mats.Length > 0 ? mats[0] : null;
        set
        {
            if (mats.Length == 0) mats = new Material[1];
            mats[0] = value;
        }
    }

    public Material[] sharedMaterials
    {
        get => (Material[])mats.Clone();
        set => mats = (Material[])value.Clone();
    }

    // The first read makes this renderer its own copy of the material.
    public Material material
    {
        get => mats.Length > 0 ? Own(0) : null;
        set => sharedMaterial = value;
    }

    public Material[] materials
    {
        get
        {
            for (int i = 0; i < mats.Length; i++) Own(i);
            return (Material[])mats.Clone();
        }
        set => sharedMaterials = value;
    }

    Material Own(int i)
    {
        var m = mats[i];
        if (m is not null && !ReferenceEquals(m.owner, this))
        {
            mats[i] = m = new Material(m) { name = m.name + " (Instance)", owner = this };
        }
        return m;
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
}

public class TrailRenderer : Renderer
{
}

public class Material : Object
{
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    internal Renderer owner;
    readonly Dictionary<int, Color> colors;
    readonly HashSet<string> keywords;

    public Material(Shader shader)
    {
        this.shader = shader;
        colors = new Dictionary<int, Color> { [ColorId] = Color.white };
        keywords = new HashSet<string>();
    }

    public Material(Material source)
    {
        shader = source.shader;
        _name = source.name;
        colors = new Dictionary<int, Color>(source.colors);
        keywords = new HashSet<string>(source.keywords);
    }

    public Shader shader { get; set; }

    public Color color
    {
        get => GetColor(ColorId);
        set => SetColor(ColorId, value);
    }

    public void SetColor(int nameID, Color value) => colors[nameID] = value;

    public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;

    /// <summary>
    /// Returns true for these three ids on every shader, where Unity answers from the shader's
    /// actual properties.
    /// </summary>
    public bool HasProperty(int nameID) => nameID == ColorId || nameID == EmissionColorId || nameID == BaseColorId;

    public void EnableKeyword(string keyword) => keywords.Add(keyword);

    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> Loaded = new();
    static readonly Dictionary<string, int> Ids = new();

    Shader(string name) => _name = name;

    public static Shader Find(string name)
    {
        // Any name gives a shader, made on first request, while Unity's Shader.Find returns null
        // for a name it cannot find.
        if (!Loaded.TryGetValue(name, out var shader)) Loaded[name] = shader = new Shader(name);
        return shader;
    }

    public static int PropertyToID(string name)
    {
        if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
        return id;
    }
}

public class Texture : Object
{
    public int width { get; protected set; }

    public int height { get; protected set; }

    public TextureWrapMode wrapMode { get; set; }

    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
}

public class Texture2D : Texture
{
    static Texture2D white;
    readonly Color[] pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        pixels = new Color[width * height];
    }

    public static Texture2D whiteTexture
    {
        get
        {
            if (white is not null) return white;
            white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            Array.Fill(white.pixels, Color.white);
            return white;
        }
    }

    // Row by row from the bottom left, as in Unity.
    public void SetPixels(Color[] colors)
    {
        if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size.");
        colors.CopyTo(pixels, 0);
    }

    public Color GetPixel(int x, int y) => pixels[Index(x, y)];

    // Nothing to upload: there is no GPU.
    public void Apply(bool updateMipmaps = true)
    {
    }

    int Index(int x, int y)
    {
        if (wrapMode == TextureWrapMode.Clamp)
        {
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
        }
        else
        {
            x = ((x % width) + width) % width;
            y = ((y % height) + height) % height;
        }
        return y * width + x;
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }

    public Rect rect { get; private set; }

    public Vector2 pivot { get; private set; }

    /// <summary>
    /// The pivot is stored as passed; Unity's Create takes it normalized to the rect, while
    /// Sprite.pivot reports it in pixels.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
        new() { texture = texture, rect = rect, pivot = pivot };
}

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
}

public class Canvas : Behaviour
{
}

public class ParticleSystem : Component
{
}

public class AudioSource : Behaviour
{
}
