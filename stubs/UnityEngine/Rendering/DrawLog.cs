// Stand-in only (no Unity counterpart): what the last rendered frame drew, the game window's back buffer, and
// the pixel work behind Clear, Blit and readbacks. Pixels are Color32, bottom row first, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum DrawKind { Clear, Blit, Mesh, UiOverlay }

    /// <summary>One recorded draw, with the render state in force when it ran.</summary>
    public sealed class DrawCall
    {
        public DrawKind Kind;
        /// <summary>Name of the command buffer it came from.</summary>
        public string Buffer;
        /// <summary>The render target; null is the window.</summary>
        public RenderTexture Target;
        public Matrix4x4 View, Projection;
        public Matrix4x4 Matrix;
        public Material Material;
        /// <summary>The material's texture and colour when the draw ran; the colour of a Clear.</summary>
        public Texture Texture;
        public Color Color;
        /// <summary>Blit: the source (null is the window), scale and offset.</summary>
        public Texture Source;
        public Vector2 Scale, Offset;
    }

    public static class DrawLog
    {
        /// <summary>The draws of the last rendered frame, in order; cleared when a new frame renders.</summary>
        public static readonly List<DrawCall> Calls = new List<DrawCall>();

        internal static DrawCall Add(RenderState state, DrawKind kind)
        {
            var call = new DrawCall
            {
                Kind = kind, Buffer = state.Buffer, Target = state.Target, View = state.View, Projection = state.Projection,
            };
            Calls.Add(call);
            return call;
        }
    }

    /// <summary>The game window's back buffer, sized like the screen.</summary>
    public static class BackBuffer
    {
        private static Color32[] s_Pixels = new Color32[0];

        public static int Width { get { Fit(); return s_Width; } }
        public static int Height { get { Fit(); return s_Height; } }
        public static Color32[] Pixels { get { Fit(); return s_Pixels; } }

        private static int s_Width, s_Height;

        private static void Fit()
        {
            int width = Math.Max(0, Screen.width), height = Math.Max(0, Screen.height);
            if (width != s_Width || height != s_Height)
            {
                s_Width = width;
                s_Height = height;
                s_Pixels = new Color32[width * height];
            }
        }
    }

    /// <summary>Where command buffers run: the current target and matrices, and the buffers waiting for Submit.</summary>
    internal sealed class RenderState
    {
        internal RenderTexture Target;
        internal Matrix4x4 View = Matrix4x4.identity, Projection = Matrix4x4.identity;
        internal string Buffer;
        private readonly List<(string, Action<RenderState>[])> _queued = new List<(string, Action<RenderState>[])>();

        internal void Queue(string buffer, Action<RenderState>[] commands) => _queued.Add((buffer, commands));

        internal void Run()
        {
            // Commands may queue more (nothing does today); take what is there.
            var queued = _queued.ToArray();
            _queued.Clear();
            foreach ((string buffer, Action<RenderState>[] commands) in queued)
            {
                Buffer = buffer;
                foreach (Action<RenderState> command in commands)
                {
                    command(this);
                }
            }
        }
    }

    internal static class Pixels
    {
        /// <summary>The pixels of a texture (the window for null); writable for render textures and the window.</summary>
        private static Color32[] Of(Texture texture, out int width, out int height)
        {
            if (texture is null)
            {
                width = BackBuffer.Width;
                height = BackBuffer.Height;
                return BackBuffer.Pixels;
            }
            width = texture.width;
            height = texture.height;
            return texture.Pixels;
        }

        internal static void Clear(RenderTexture target, Color color)
        {
            Color32[] pixels = Of(target, out _, out _);
            if (pixels == null)
            {
                return;
            }
            Array.Fill(pixels, (Color32)color);
        }

        /// <summary>Nearest-neighbour copy: dest UV (u, v) reads source UV (u, v) * scale + offset, clamped.</summary>
        internal static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            Color32[] from = Of(source, out int sw, out int sh);
            Color32[] to = Of(dest, out int dw, out int dh);
            if (from == null || to == null || sw <= 0 || sh <= 0)
            {
                return;
            }
            if (ReferenceEquals(from, to))
            {
                from = (Color32[])from.Clone();
            }
            // The source column of each destination column is the same on every row.
            var columns = new int[dw];
            for (int x = 0; x < dw; x++)
            {
                columns[x] = Mathf.Clamp((int)Math.Floor(((x + 0.5f) / dw * scale.x + offset.x) * sw), 0, sw - 1);
            }
            for (int y = 0; y < dh; y++)
            {
                int row = Mathf.Clamp((int)Math.Floor(((y + 0.5f) / dh * scale.y + offset.y) * sh), 0, sh - 1) * sw;
                for (int x = 0; x < dw; x++)
                {
                    to[y * dw + x] = from[row + columns[x]];
                }
            }
        }

        /// <summary>A texture's pixels as RGBA32 bytes, bottom row first, or null when there is no texture.</summary>
        internal static byte[] ReadRgba32(Texture texture)
        {
            if (texture == null)
            {
                return null;
            }
            Color32[] pixels = Of(texture, out _, out _);
            if (pixels == null)
            {
                return null;
            }
            var bytes = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                bytes[i * 4] = pixels[i].r;
                bytes[i * 4 + 1] = pixels[i].g;
                bytes[i * 4 + 2] = pixels[i].b;
                bytes[i * 4 + 3] = pixels[i].a;
            }
            return bytes;
        }
    }
}
