// Stand-in for the Unity engine (UnityEngine): only the members the mod calls, doing their part
// for real where the mod relies on it. No renderer, audio device or scene runs behind them; the
// host program advances the clock and reads what the objects hold.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine;

public enum HideFlags
{
    DontUnloadUnusedAsset = 32,
}

public class Object
{
    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    /// <summary>Scenes never change here, so every object already lives on.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    /// <summary>No native memory stands behind textures or call data here, so nothing is freed.</summary>
    public static void Destroy(Object target)
    {
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Rect
{
    public float x;
    public float y;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new(1f, 1f, 1f);
}

/// <summary>Pixels kept in memory, bottom row first as in Unity.</summary>
public class Texture2D : Object
{
    private Color[] _pixels;

    public Texture2D(int width, int height)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[width * height];
    }

    public int width { get; private set; }
    public int height { get; private set; }

    public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
    {
        if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
            throw new ArgumentException($"the block {x},{y} {blockWidth}x{blockHeight} lies outside the texture.");
        var block = new Color[blockWidth * blockHeight];
        for (var row = 0; row < blockHeight; row++)
            Array.Copy(_pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
        return block;
    }

    public void SetPixels(Color[] colors)
    {
        if (colors.Length != _pixels.Length)
            throw new ArgumentException($"{colors.Length} colours for {_pixels.Length} pixels.");
        Array.Copy(colors, _pixels, colors.Length);
    }

    /// <summary>No graphics card here: the pixels in memory are the texture.</summary>
    public void Apply()
    {
    }

    internal void Replace(int newWidth, int newHeight, Color[] colors)
    {
        width = newWidth;
        height = newHeight;
        _pixels = colors;
    }
}

/// <summary>PNG in and out of a texture, through the stb image ports.</summary>
public static class ImageConversion
{
    public static byte[] EncodeToPNG(this Texture2D tex)
    {
        var all = tex.GetPixels(0, 0, tex.width, tex.height);
        var rgba = new byte[all.Length * 4];
        for (var y = 0; y < tex.height; y++)
            for (var x = 0; x < tex.width; x++)
            {
                // PNG rows run top to bottom, Unity's bottom to top.
                var c = all[(tex.height - 1 - y) * tex.width + x];
                var i = (y * tex.width + x) * 4;
                rgba[i] = Byte(c.r);
                rgba[i + 1] = Byte(c.g);
                rgba[i + 2] = Byte(c.b);
                rgba[i + 3] = Byte(c.a);
            }
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(rgba, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
        return stream.ToArray();
    }

    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        var colors = new Color[image.Width * image.Height];
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var i = (y * image.Width + x) * 4;
                colors[(image.Height - 1 - y) * image.Width + x] = new Color(
                    image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
            }
        tex.Replace(image.Width, image.Height, colors);
        return true;
    }

    private static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
        new() { texture = texture, rect = rect };
}

public class Font : Object
{
}

public static class Resources
{
    public static T GetBuiltinResource<T>(string path) where T : Object, new() => new() { name = path };
}

/// <summary>The clock: the host moves it one frame at a time.</summary>
public static class Time
{
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }

    /// <summary>One frame of the given length; the keys pressed since the last frame count as down in it.</summary>
    public static void Step(float seconds)
    {
        time += seconds;
        unscaledTime += seconds;
        unscaledDeltaTime = seconds;
        Input.NextFrame();
    }
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);

    public static float MoveTowards(float current, float target, float maxDelta) =>
        Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
}

public enum KeyCode
{
    C,
    H,
    N,
    Y,
}

public static class Input
{
    private static readonly HashSet<KeyCode> _pressed = new();
    private static readonly HashSet<KeyCode> _down = new();

    public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

    /// <summary>The player presses a key; it is down during the next frame.</summary>
    public static void Press(KeyCode key) => _pressed.Add(key);

    internal static void NextFrame()
    {
        _down.Clear();
        _down.UnionWith(_pressed);
        _pressed.Clear();
    }
}

public class GameObject : Object
{
    /// <summary>Every object alive, for Find.</summary>
    internal static readonly List<GameObject> Scene = new();
    private readonly List<Component> _components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = Attach(new Transform());
        Scene.Add(this);
    }

    public Transform transform { get; private set; }
    public bool activeSelf { get; private set; } = true;

    public void SetActive(bool value) => activeSelf = value;

    /// <summary>A RectTransform takes the place of the plain transform, as on UI objects.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        var component = Attach(new T());
        if (component is Transform t)
        {
            _components.Remove(transform);
            transform = t;
        }
        return component;
    }

    public T GetComponent<T>() where T : Component => _components.Find(c => c is T) as T;

    /// <summary>An active root object by name.</summary>
    public static GameObject Find(string name) =>
        Scene.Find(g => g.name == name && g.activeSelf && g.transform.parent == null);

    private T Attach<T>(T component) where T : Component
    {
        component.gameObject = this;
        _components.Add(component);
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
}

public class Transform : Component
{
    private readonly List<Transform> _children = new();

    public Transform parent { get; private set; }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        parent?._children.Remove(this);
        parent = newParent;
        newParent?._children.Add(this);
    }

    public Transform Find(string childName) => _children.Find(c => c.gameObject.name == childName);
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 pivot { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }
}

public enum RenderMode
{
    ScreenSpaceOverlay,
}

public class Canvas : Component
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}

/// <summary>Samples in memory; nothing is sent to a sound card.</summary>
public class AudioClip : Object
{
    private float[] _samples;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, _samples = new float[lengthSamples * channels] };

    public bool SetData(float[] data, int offsetSamples)
    {
        if (offsetSamples < 0 || offsetSamples + data.Length > _samples.Length)
            return false;
        Array.Copy(data, 0, _samples, offsetSamples, data.Length);
        return true;
    }
}

/// <summary>No sound card: a clip counts as playing from Play until Stop.</summary>
public class AudioSource : Component
{
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public bool loop { get; set; }
    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = clip != null;

    public void Stop() => isPlaying = false;
}
