// Stand-in for the Unity engine's cameras, textures and materials (UnityEngine Camera/Texture2D/RenderTexture/Graphics), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
namespace UnityEngine;

/// <summary>
/// Imitates Unity's textures and cameras on the CPU: textures hold Color32 arrays, Blit and
/// ReadPixels copy between them through RenderTexture.active, JPEG encoding and decoding go through
/// ImageSharp, and Camera.Render paints a plain picture into its target texture.
/// </summary>
public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size { get => extents * 2; set => extents = value * 0.5f; }
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
}

public struct Ray
{
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
}

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14 }
public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

// Pixels are kept as Color32, rows from the bottom up.
public class Texture : Object
{
    internal Color32[] px = new Color32[0];
    internal int w, h;
    public virtual int width { get => w; set => Resize(value, h); }
    public virtual int height { get => h; set => Resize(w, value); }
    internal void Resize(int nw, int nh) { w = Math.Max(1, nw); h = Math.Max(1, nh); px = new Color32[w * h]; }
    internal Color32 At(float u, float v) => px[Mathf.Clamp((int)(v * h), 0, h - 1) * w + Mathf.Clamp((int)(u * w), 0, w - 1)];
}

public sealed class Texture2D : Texture
{
    public TextureFormat format { get; private set; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Resize(width, height); }
    /// <summary>
    /// Apply does nothing in this stub because the pixels are only ever kept in the array; Unity
    /// uses it to upload the CPU pixels to the GPU.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    /// <summary>Copies pixels from RenderTexture.active (source rect, bottom-left origin) to (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        var src = RenderTexture.active;
        // This stub throws when no RenderTexture is active; Unity instead reads from the screen in
        // that case.
        if (src == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture in this stand-in.");
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                if (sx < src.w && sy < src.h && dx < w && dy < h && sx >= 0 && sy >= 0) px[dy * w + dx] = src.px[sy * src.w + sx];
            }
    }
    Image<Rgba32> ToImage()
    {
        var img = new Image<Rgba32>(w, h);
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) { var c = px[(h - 1 - y) * w + x]; img[x, y] = new Rgba32(c.r, c.g, c.b, c.a); }
        return img;
    }
    public byte[] EncodeToJPG(int quality = 75)
    {
        using var img = ToImage(); using var ms = new MemoryStream();
        img.Save(ms, new JpegEncoder { Quality = Mathf.Clamp(quality, 1, 100) });
        return ms.ToArray();
    }
    /// <summary>Decodes a JPEG or PNG into this texture, taking the image's size; false if the data is no image.</summary>
    public bool LoadImage(byte[] data, bool markNonReadable = false)
    {
        // On data that is no image this stub returns false and leaves the texture as it was; Unity
        // also returns false but replaces the texture with its small placeholder image.
        try
        {
            using var img = SixLabors.ImageSharp.Image.Load<Rgba32>(data);
            Resize(img.Width, img.Height);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) { var c = img[x, y]; px[(h - 1 - y) * w + x] = new Color32(c.R, c.G, c.B, c.A); }
            return true;
        }
        catch (Exception e) when (e is UnknownImageFormatException || e is InvalidImageContentException || e is NotSupportedException || e is ArgumentException) { return false; }
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }
    public int depth { get; set; }
    public RenderTextureFormat format { get; set; }
    bool created;
    public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.depth = depth; this.format = format; Resize(width, height); }
    public bool Create() => created = true;
    public void Release() => created = false;
}

public static class Graphics
{
    /// <summary>Copies a texture into a render texture, scaled (nearest pixel).</summary>
    public static void Blit(Texture source, RenderTexture dest)
    {
        if (source == null || dest == null) return;
        for (int y = 0; y < dest.h; y++) for (int x = 0; x < dest.w; x++) dest.px[y * dest.w + x] = source.At((x + .5f) / dest.w, (y + .5f) / dest.h);
    }
}

public sealed class Shader : Object
{
    /// <summary>
    /// Any name gives a new Shader in this stub; Unity returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };
}

public class Material : Object { }



// A perspective (or orthographic) camera. Render draws a plain picture into targetTexture: the background colour,
// then every active non-UI object in view as a square sized by distance, coloured from its name (far ones first).
public sealed class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5;
    public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0);
    public RenderTexture targetTexture { get; set; }
    public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
    public float aspect => (float)pixelWidth / pixelHeight;
    /// <summary>
    /// When no enabled camera is tagged MainCamera, this stub falls back to any other enabled
    /// camera; Unity returns null in that case.
    /// </summary>
    public static Camera main => FindObjectsOfType<Camera>().Where(c => c.enabled).OrderBy(c => c.CompareTag("MainCamera") ? 0 : 1).FirstOrDefault();
    float HalfHeight(float z) => orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
    public Vector3 WorldToViewportPoint(Vector3 p)
    {
        var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
        float hh = HalfHeight(l.z); if (Mathf.Abs(hh) < 1e-6f) hh = 1e-6f;
        return new Vector3(l.x / (hh * aspect) * 0.5f + 0.5f, l.y / hh * 0.5f + 0.5f, l.z);
    }
    public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
    public Vector3 ViewportToWorldPoint(Vector3 v)
    {
        float hh = HalfHeight(v.z);
        return transform.position + transform.rotation * new Vector3((v.x - 0.5f) * 2 * hh * aspect, (v.y - 0.5f) * 2 * hh, v.z);
    }
    public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
    public Ray ScreenPointToRay(Vector3 s)
    {
        var near = ScreenToWorldPoint(new Vector3(s.x, s.y, 1));
        return orthographic ? new Ray(near - transform.forward, transform.forward) : new Ray(transform.position, near - transform.position);
    }
    /// <summary>Draws the plain picture into targetTexture (nothing without one).</summary>
    public void Render()
    {
        var t = targetTexture; if (t == null) return;
        Color32 bg = backgroundColor; bg.a = 255;
        for (int i = 0; i < t.px.Length; i++) t.px[i] = bg;
        var seen = FindObjectsOfType<Transform>()
            .Where(x => x is not RectTransform && x.gameObject != gameObject && !x.IsChildOf(transform))
            .Select(x => (x, v: WorldToViewportPoint(x.position)))
            .Where(p => p.v.z > nearClipPlane && p.v.z < farClipPlane && p.v.x >= 0 && p.v.x <= 1 && p.v.y >= 0 && p.v.y <= 1)
            .OrderByDescending(p => p.v.z);
        foreach (var (x, v) in seen)
        {
            int half = Math.Max(1, (int)(0.25f / HalfHeight(v.z) * t.h)), cx = (int)(v.x * t.w), cy = (int)(v.y * t.h);
            uint hash = 2166136261; foreach (var ch in x.name) hash = (hash ^ ch) * 16777619;
            var c = new Color32((byte)(64 + (hash & 191)), (byte)(64 + (hash >> 8 & 191)), (byte)(64 + (hash >> 16 & 191)), 255);
            for (int y = Math.Max(0, cy - half); y < Math.Min(t.h, cy + half); y++)
                for (int xx = Math.Max(0, cx - half); xx < Math.Min(t.w, cx + half); xx++) t.px[y * t.w + xx] = c;
        }
    }
}
