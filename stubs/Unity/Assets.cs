// Stand-in for UnityEngine's asset and rendering-side types the mod touches: Texture/Texture2D
// (pixels kept in memory), Sprite, Resources.FindObjectsOfTypeAll, Canvas, CanvasGroup, Renderer and
// their enums, and ScreenCapture, which writes a blank (black) PNG of screen size at the end of the
// frame because there is no renderer. Not the real Unity engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine;

/// <summary>Base of textures: a size in pixels.</summary>
public abstract class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
}

/// <summary>A texture whose pixels are kept in memory.</summary>
public sealed class Texture2D : Texture
{
    byte[] _data;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        if (format != TextureFormat.RGBA32) throw new NotSupportedException("The stand-in keeps RGBA32 textures only.");
        this.width = width;
        this.height = height;
        _data = new byte[width * height * 4];
    }

    /// <summary>Takes raw RGBA32 pixel bytes, rows bottom-up as Unity stores them.</summary>
    public void LoadRawTextureData(NativeBytes data)
    {
        if (data == null || data.Length < _data.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
        for (int i = 0; i < _data.Length; i++) _data[i] = data[i];
    }

    /// <summary>A copy of the pixel bytes (what LoadRawTextureData took).</summary>
    public byte[] GetRawTextureData() => (byte[])_data.Clone();

    // Uploads to the GPU in Unity; the stand-in has no GPU and the bytes are already in place.
    public void Apply() { }
}

/// <summary>Texture pixel formats (the one the mod uses).</summary>
public enum TextureFormat
{
    RGBA32 = 4,
}

/// <summary>A named region of a texture.</summary>
public sealed class Sprite : Object
{
    Sprite() { }

    public Texture2D texture { get; private set; }
    public Rect textureRect { get; private set; }

    /// <summary>A sprite showing <paramref name="rect"/> of the texture (pixels).</summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
}

/// <summary>Asset queries.</summary>
public static class Resources
{
    /// <summary>Every live object of type T, inactive ones included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object
    {
        var found = new List<T>();
        foreach (var o in Object.Live.Values) if (o is T t) found.Add(t);
        return found.ToArray();
    }
}

/// <summary>The root of a UI: how it is drawn and in which order.</summary>
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}

/// <summary>How a Canvas is drawn.</summary>
public enum RenderMode
{
    ScreenSpaceOverlay = 0,
    ScreenSpaceCamera = 1,
    WorldSpace = 2,
}

/// <summary>Fades and blocks a UI subtree as one (menu screens show and hide through it).</summary>
public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
}

/// <summary>Something drawn in the world.</summary>
public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
}

/// <summary>Where children sit in a layout.</summary>
public enum TextAnchor
{
    UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight,
}

/// <summary>Screenshots. Without a renderer, a shot is a black image of screen size.</summary>
public static class ScreenCapture
{
    static readonly List<string> _pending = new List<string>();

    /// <summary>Writes a PNG to <paramref name="filename"/> at the end of the frame, as Unity does.</summary>
    public static void CaptureScreenshot(string filename) => _pending.Add(filename);

    internal static void WritePending()
    {
        foreach (var path in _pending.ToArray()) File.WriteAllBytes(path, BlankPng(StandIn.App.ScreenWidth, StandIn.App.ScreenHeight));
        _pending.Clear();
    }

    internal static void Reset() => _pending.Clear();

    /// <summary>An opaque black RGB image as PNG: signature, IHDR, zlib-compressed IDAT, IEND.</summary>
    static byte[] BlankPng(int w, int h)
    {
        var raw = new byte[(w * 3 + 1) * h];   // every row: filter byte 0, then black pixels
        var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, (uint)w);
        BigEndian(ihdr, 4, (uint)h);
        ihdr[8] = 8;   // bits per channel
        ihdr[9] = 2;   // colour type RGB
        Chunk(ms, "IHDR", ihdr);
        Chunk(ms, "IDAT", Zlib(raw));
        Chunk(ms, "IEND", new byte[0]);
        return ms.ToArray();
    }

    static byte[] Zlib(byte[] data)
    {
        var ms = new MemoryStream();
        ms.WriteByte(0x78);
        ms.WriteByte(0x9C);
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, true)) deflate.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
        var adler = new byte[4];
        BigEndian(adler, 0, (b << 16) | a);
        ms.Write(adler, 0, 4);
        return ms.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BigEndian(head, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head, 0, 8);
        s.Write(data, 0, data.Length);
        var crc = new byte[4];
        BigEndian(crc, 0, Crc32(head, 4, 4, data));
        s.Write(crc, 0, 4);
    }

    static uint Crc32(byte[] head, int offset, int count, byte[] data)
    {
        uint c = 0xFFFFFFFF;
        void Add(byte x)
        {
            c ^= x;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        for (int i = offset; i < offset + count; i++) Add(head[i]);
        foreach (var x in data) Add(x);
        return c ^ 0xFFFFFFFF;
    }

    static void BigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }
}
