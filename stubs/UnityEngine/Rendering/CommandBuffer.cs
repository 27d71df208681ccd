// Stand-in for Unity's UnityEngine.Rendering.CommandBuffer, RenderTargetIdentifier and the render-state enums
// (engine core): records commands that ScriptableRenderContext runs. Clear and Blit move real pixels
// (nearest-neighbour), draws are recorded in the DrawLog, plugin events call their function pointer.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BuiltinRenderTextureType { CameraTarget = 2 }
    public enum BlendMode { Zero = 0, One = 1 }
    public enum CompareFunction { Always = 8 }
    public enum CullMode { Off = 0 }

    /// <summary>A render target: a texture, the XR display's eye texture array, or the window (CameraTarget).</summary>
    public struct RenderTargetIdentifier
    {
        internal readonly Texture Texture;
        /// <summary>The slices of a texture array (the XR eye textures), else null.</summary>
        internal readonly RenderTexture[] Slices;

        internal RenderTargetIdentifier(Texture texture, RenderTexture[] slices)
        {
            Texture = texture;
            Slices = slices;
        }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex, null);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => default;

        /// <summary>The texture at an array slice, or null for the window.</summary>
        internal Texture At(int slice) => Slices != null ? Slices[Mathf.Clamp(slice, 0, Slices.Length - 1)] : Texture;
    }

    public class CommandBuffer
    {
        internal readonly List<Action<RenderState>> Commands = new List<Action<RenderState>>();

        public string name { get; set; } = "";

        public void Clear() => Commands.Clear();

        public void Release() => Commands.Clear();

        public void SetRenderTarget(RenderTargetIdentifier rt) => Commands.Add(s => s.Target = rt.At(0) as RenderTexture);

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Commands.Add(s =>
        {
            s.View = view;
            s.Projection = proj;
        });

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) => Commands.Add(s =>
        {
            if (clearColor)
            {
                Pixels.Clear(s.Target, backgroundColor);
                DrawLog.Add(s, DrawKind.Clear).Color = backgroundColor;
            }
        });

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1) => Commands.Add(s =>
        {
            DrawCall call = DrawLog.Add(s, DrawKind.Mesh);
            call.Matrix = matrix;
            call.Material = material;
            call.Texture = material != null ? material.mainTexture : null;
            call.Color = material != null ? material.color : Color.white;
        });

        public void Blit(Texture source, RenderTargetIdentifier dest) => Blit(source, dest, Vector2.one, Vector2.zero, 0, 0);

        public void Blit(Texture source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset) =>
            Blit(source, dest, scale, offset, 0, 0);

        /// <summary>Copies source into dest: dest UV (u, v) reads source UV (u, v) * scale + offset. Dest becomes the target.</summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset,
            int sourceDepthSlice, int destDepthSlice) => Commands.Add(s =>
        {
            Texture from = source.At(sourceDepthSlice);
            s.Target = dest.At(destDepthSlice) as RenderTexture;
            Pixels.Blit(from, s.Target, scale, offset);
            DrawCall call = DrawLog.Add(s, DrawKind.Blit);
            call.Source = from;
            call.Scale = scale;
            call.Offset = offset;
        });

        /// <summary>Calls the native function (int eventId, void* data) when the buffer runs.</summary>
        public unsafe void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) => Commands.Add(s =>
            ((delegate* unmanaged[Stdcall]<int, IntPtr, void>)callback)(eventID, data));

        public void RequestAsyncReadback(Texture src, Action<AsyncGPUReadbackRequest> callback) => Commands.Add(s =>
            AsyncGPUReadback.Queue(Pixels.ReadRgba32(src), callback));
    }
}
