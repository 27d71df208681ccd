// Stand-in for Unity's textures (engine core): Texture, Texture2D (keeps Color32 pixels, row 0 at the bottom),
// RenderTexture (size, create/release, a pixel buffer the rendering area reads and writes) and
// ImageConversion.EncodeToPNG writing a real PNG.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color32[] GpuPixels;

        public int width { get; private protected set; }
        public int height { get; private protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>What the GPU holds: width*height pixels, row 0 at the bottom (null before creation).</summary>
        internal virtual Color32[] Pixels => GpuPixels;

        /// <summary>A unique non-zero handle per texture.</summary>
        public IntPtr GetNativeTexturePtr() => new IntPtr(0x10000 + GetInstanceID() * 16L);
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_White;
        private Color32[] _cpu;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// mipChain and linear are ignored: the stub keeps no mip levels and no color space, and
        /// holds every format as Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _cpu = new Color32[width * height];
            GpuPixels = new Color32[width * height];
        }

        internal TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                    var white = new Color32[16];
                    Array.Fill(white, new Color32(255, 255, 255, 255));
                    s_White.SetPixels32(white);
                    s_White.Apply();
                }
                return s_White;
            }
        }

        private Color32[] Readable()
        {
            if (!_readable)
            {
                // Unity throws UnityException for a texture that is not readable; this stub throws
                // InvalidOperationException, so catch clauses written for Unity's type will not
                // match.
                throw new InvalidOperationException($"Texture '{name}' is not readable.");
            }
            return _cpu;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _cpu.Length)
            {
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            }
            Array.Copy(colors, Readable(), colors.Length);
        }

        public Color32[] GetPixels32() => (Color32[])Readable().Clone();

        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(data.Array.AsSpan(0, data.Length));
            // Only the formats named below are decoded as in Unity; any other format, compressed
            // ones included, is read as 4 bytes a pixel in RGBA order. Too little data gives
            // InvalidOperationException here, where Unity throws UnityException.
            int size = format switch { TextureFormat.Alpha8 => 1, TextureFormat.RGB24 => 3, _ => 4 };
            if (bytes.Length < _cpu.Length * size)
            {
                throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            Color32[] px = Readable();
            for (int i = 0; i < px.Length; i++)
            {
                Span<byte> p = bytes.Slice(i * size, size);
                px[i] = format switch
                {
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, p[0]),
                    TextureFormat.RGB24 => new Color32(p[0], p[1], p[2], 255),
                    TextureFormat.ARGB32 => new Color32(p[1], p[2], p[3], p[0]),
                    TextureFormat.BGRA32 => new Color32(p[2], p[1], p[0], p[3]),
                    _ => new Color32(p[0], p[1], p[2], p[3]),
                };
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Array.Copy(Readable(), GpuPixels, GpuPixels.Length);
            if (makeNoLongerReadable)
            {
                _readable = false;
                _cpu = null;
            }
        }

        internal Color32[] CpuPixels => Readable();
    }

    public sealed class RenderTexture : Texture
    {
        private bool _created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        /// <summary>
        /// readWrite is ignored and depth is only stored; no depth buffer or sRGB conversion backs
        /// the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>
        /// The GraphicsFormat given is dropped and the texture reports RenderTextureFormat.ARGB32,
        /// whatever format Unity would use.
        /// </summary>
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public static RenderTexture active { get; set; }
        internal int depth { get; }
        internal RenderTextureFormat format { get; }

        public bool Create()
        {
            if (!Alive || width <= 0 || height <= 0)
            {
                return false;
            }
            if (GpuPixels == null || GpuPixels.Length != width * height)
            {
                GpuPixels = new Color32[width * height];
            }
            _created = true;
            return true;
        }

        public bool IsCreated() => _created && GpuPixels != null && GpuPixels.Length == width * height;

        public void Release()
        {
            _created = false;
            GpuPixels = null;
        }

        /// <summary>The pixel buffer; using a texture that is not created creates it, as Unity does.</summary>
        internal override Color32[] Pixels
        {
            get
            {
                if (!IsCreated())
                {
                    Create();
                }
                return GpuPixels;
            }
        }

        internal override void DestroyNow()
        {
            Release();
            base.DestroyNow();
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            Color32[] px = tex.CpuPixels;
            int w = tex.width, h = tex.height;
            var raw = new byte[(w * 4 + 1) * h];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0; // filter: none
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
            {
                deflate.Write(raw, 0, raw.Length);
            }
            uint a = 1, b = 0;
            foreach (byte v in raw)
            {
                a = (a + v) % 65521;
                b = (b + a) % 65521;
            }
            WriteBE(zlib, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w);
            WriteBE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5); // 8-bit RGBA, deflate, no filter set, no interlace
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte[] part in new[] { t, data })
            {
                foreach (byte v in part)
                {
                    crc ^= v;
                    for (int k = 0; k < 8; k++)
                    {
                        crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                    }
                }
            }
            WriteBE(s, crc ^ 0xFFFFFFFF);
        }
    }
}
