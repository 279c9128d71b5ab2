// Stand-in for Unity's textures and their GPU side: pixels are RGBA floats in unmanaged memory,
// reachable by native code through GetNativeTexturePtr() as { int width; int height; float *rgba; }.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, RGHalf = 13, RFloat = 14, ARGBFloat = 11, R8 = 16, RHalf = 15 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>The unmanaged block native code reads: width, height, then a pointer to width*height RGBA floats, row 0 at the bottom.</summary>
    internal sealed unsafe class PixelBuffer : IDisposable
    {
        internal readonly IntPtr Block;
        internal PixelBuffer(int width, int height)
        {
            Block = Marshal.AllocHGlobal(16);
            int* header = (int*)Block;
            header[0] = width; header[1] = height;
            *(float**)(header + 2) = (float*)Marshal.AllocHGlobal(width * height * 16);
            Fill(new Color(0, 0, 0, 0));
        }
        internal int Width => ((int*)Block)[0];
        internal int Height => ((int*)Block)[1];
        internal float* Data => *(float**)((int*)Block + 2);
        internal Color this[int x, int y]
        {
            get { float* p = Data + (y * Width + x) * 4; return new Color(p[0], p[1], p[2], p[3]); }
            set { float* p = Data + (y * Width + x) * 4; p[0] = value.r; p[1] = value.g; p[2] = value.b; p[3] = value.a; }
        }
        internal void Fill(Color color) => FillRows(0, Height, color);
        internal void FillRows(int from, int to, Color color)
        {
            for (float* p = Data + from * Width * 4, end = Data + to * Width * 4; p < end; p += 4) { p[0] = color.r; p[1] = color.g; p[2] = color.b; p[3] = color.a; }
        }
        /// <summary>Resamples source (bilinear) over the whole of this buffer.</summary>
        internal void CopyFrom(PixelBuffer source)
        {
            if (source == null || source == this) return;
            if (source.Width == Width && source.Height == Height) { Buffer.MemoryCopy(source.Data, Data, Width * Height * 16L, Width * Height * 16L); return; }
            int sw = source.Width, sh = source.Height;
            float* from = source.Data, to = Data;
            for (int y = 0; y < Height; y++)
            {
                float fy = Mathf.Clamp((y + 0.5f) * sh / Height - 0.5f, 0, sh - 1);
                int y0 = (int)fy, y1 = Math.Min(y0 + 1, sh - 1);
                float ty = fy - y0;
                for (int x = 0; x < Width; x++)
                {
                    float fx = Mathf.Clamp((x + 0.5f) * sw / Width - 0.5f, 0, sw - 1);
                    int x0 = (int)fx, x1 = Math.Min(x0 + 1, sw - 1);
                    float tx = fx - x0;
                    float* a = from + (y0 * sw + x0) * 4, b = from + (y0 * sw + x1) * 4, c = from + (y1 * sw + x0) * 4, d = from + (y1 * sw + x1) * 4;
                    for (int k = 0; k < 4; k++) *to++ = (a[k] * (1 - tx) + b[k] * tx) * (1 - ty) + (c[k] * (1 - tx) + d[k] * tx) * ty;
                }
            }
        }
        public void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)Data);
            Marshal.FreeHGlobal(Block);
        }
    }

    public class Texture : Object
    {
        internal PixelBuffer Pixels;
        internal int TextureWidth, TextureHeight;
        public virtual int width { get => TextureWidth; set => TextureWidth = value; }
        public virtual int height { get => TextureHeight; set => TextureHeight = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public float mipMapBias { get; set; }
        public IntPtr GetNativeTexturePtr() => Pixels?.Block ?? IntPtr.Zero;
        internal void FreePixels() { Pixels?.Dispose(); Pixels = null; }
        internal override void DestroyNow() { FreePixels(); base.DestroyNow(); }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            TextureWidth = width; TextureHeight = height; format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            Pixels = new PixelBuffer(width, height);
        }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active ? RenderTexture.active.Pixels : Player.Display.Pixels;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.Width && sy < from.Height && dx < width && dy < height) Pixels[dx, dy] = from[sx, sy];
                }
        }
        /// <summary>
        /// Empty in this stub, because native code reads the same pixel buffer directly. In Unity,
        /// Apply uploads the texture's CPU-side pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public Color[] GetPixels()
        {
            var result = new Color[width * height];
            for (int i = 0; i < result.Length; i++) result[i] = Pixels[i % width, i / width];
            return result;
        }
        internal void Resize(int newWidth, int newHeight) { FreePixels(); TextureWidth = newWidth; TextureHeight = newHeight; Pixels = new PixelBuffer(newWidth, newHeight); }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new List<RenderTexture>();
        internal PixelBuffer DepthPixels;
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        { TextureWidth = width; TextureHeight = height; this.depth = depth; this.format = format; }

        public bool Create()
        {
            if (Pixels != null) return true;
            // The size limit here is a fixed 16384. In Unity it is the GPU's, as
            // SystemInfo.maxTextureSize reports.
            if (width < 1 || height < 1 || width > 16384 || height > 16384) return false;
            Pixels = new PixelBuffer(width, height);
            if (depth > 0) DepthPixels = new PixelBuffer(width, height);
            return true;
        }
        public bool IsCreated() => Pixels != null;
        public void Release() { FreePixels(); DepthPixels?.Dispose(); DepthPixels = null; }
        internal override void DestroyNow() { Release(); base.DestroyNow(); }
        /// <summary>Unity creates a render texture on first use.</summary>
        internal PixelBuffer Use() { Create(); return Pixels; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Matching here ignores readWrite, and textures returned to the pool keep their memory
            // for the rest of the run. Unity frees pooled temporary textures that go unused for a
            // few frames.
            var found = pool.FirstOrDefault(t => t && t.width == width && t.height == height && t.format == format && t.depth == depthBuffer);
            if (found != null) { pool.Remove(found); return found; }
            var texture = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + width + "x" + height };
            texture.Create();
            return texture;
        }
        public static void ReleaseTemporary(RenderTexture texture) { if (texture && !pool.Contains(texture)) pool.Add(texture); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped in this stub; Unity keeps it as the sprite's pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Texture> globalTextures = new Dictionary<int, Texture>();
        private static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();
        internal readonly string[] Passes;
        /// <summary>Stand-in host API: a shader named by the game with its pass names (each pass's LightMode tag is its name).</summary>
        public Shader(string name, params string[] passes) { this.name = name; Passes = passes; }
        /// <summary>
        /// Always true here. In Unity it depends on whether the shader can run on the current GPU.
        /// </summary>
        public bool isSupported => true;
        public int passCount => Passes.Length;
        public static int PropertyToID(string name) { lock (ids) return ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1; }
        public static Texture GetGlobalTexture(int id) => globalTextures.TryGetValue(id, out var t) ? t : null;
        public static void SetGlobalTexture(int id, Texture texture) => globalTextures[id] = texture;
        public static void SetGlobalTexture(string name, Texture texture) => SetGlobalTexture(PropertyToID(name), texture);
        public static Vector4 GetGlobalVector(int id) => globalVectors.TryGetValue(id, out var v) ? v : Vector4.zero;
        public static void SetGlobalVector(int id, Vector4 value) => globalVectors[id] = value;
        public ShaderTagId FindPassTagValue(int pass, ShaderTagId tag) => tag.name == "LightMode" && pass < Passes.Length ? new ShaderTagId(Passes[pass]) : ShaderTagId.none;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public int passCount => shader?.passCount ?? 0;
        public int FindPass(string passName) => Array.IndexOf(shader?.Passes ?? Array.Empty<string>(), passName);
        public string GetPassName(int pass) => shader.Passes[pass];
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public static class Graphics
    {
        /// <summary>Resamples source into destination; a null destination is the display. No shader runs, so a material blit copies too.</summary>
        public static void Blit(Texture source, RenderTexture destination) => Blit(source, destination, null);
        public static void Blit(Texture source, RenderTexture destination, Material material, int pass = -1)
        {
            var target = destination ? destination.Use() : Player.Display.Use();
            if (source is RenderTexture rt) rt.Use();
            target.CopyFrom(source?.Pixels);
            RenderTexture.active = destination;
        }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute(Player.RenderingCamera);
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1)
        {
            var target = RenderTexture.active ? RenderTexture.active : Player.Display;
            if (clearColor) target.Use().Fill(backgroundColor);
            if (clearDepth) target.DepthPixels?.Fill(new Color(SystemInfo.usesReversedZBuffer ? 0 : 1, 0, 0, 0));
        }
        /// <summary>D3D conventions: clip z remapped to 0..1 (reversed, near = 1), Y flipped when rendering into a texture.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 projection, bool renderIntoTexture)
        {
            var result = projection;
            for (int column = 0; column < 4; column++)
            {
                float z = projection[2, column], w = projection[3, column];
                result[2, column] = SystemInfo.usesReversedZBuffer ? (w - z) * 0.5f : (z + w) * 0.5f;
                if (renderIntoTexture) result[1, column] = -projection[1, column];
            }
            return result;
        }
    }

    /// <summary>PNG encoding of RGBA8 images, and reading a PNG's size.</summary>
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            int width = texture.width, height = texture.height;
            var raw = new byte[(width * 4 + 1) * height];
            for (int row = 0, i = 0; row < height; row++)
            {
                raw[i++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var c = texture.Pixels[x, height - 1 - row];
                    foreach (float channel in new[] { c.r, c.g, c.b, c.a }) raw[i++] = (byte)Math.Round(Mathf.Clamp01(float.IsNaN(channel) ? 0 : channel) * 255);
                }
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            WriteBig(header, 0, (uint)width); WriteBig(header, 4, (uint)height);
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", Zlib(raw));
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }
        /// <summary>Takes the image's size from its PNG header; false when the data is not a PNG.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            // Unity's LoadImage also accepts JPEG data and decodes the pixels into the texture.
            // This stub never decodes, so the resized texture stays cleared.
            if (data == null || data.Length < 24 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int Big(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.Resize(Big(16), Big(20));
            return true;
        }
        private static byte[] Zlib(byte[] raw)
        {
            using var output = new MemoryStream();
            output.WriteByte(0x78); output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true)) deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte value in raw) { a = (a + value) % 65521; b = (b + a) % 65521; }
            var adler = new byte[4];
            WriteBig(adler, 0, b << 16 | a);
            output.Write(adler, 0, 4);
            return output.ToArray();
        }
        private static void Chunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBig(length, 0, (uint)data.Length);
            stream.Write(length, 0, 4);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            stream.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte value in body)
            {
                crc ^= value;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var check = new byte[4];
            WriteBig(check, 0, ~crc);
            stream.Write(check, 0, 4);
        }
        private static void WriteBig(byte[] buffer, int at, uint value)
        { buffer[at] = (byte)(value >> 24); buffer[at + 1] = (byte)(value >> 16); buffer[at + 2] = (byte)(value >> 8); buffer[at + 3] = (byte)value; }
    }
}
