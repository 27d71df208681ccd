// Stand-in for Unity's Scriptable Render Pipeline core (UnityEngine.Rendering: ScriptableRenderContext,
// RenderPipelineManager, SupportedRenderingFeatures, GraphicsSettings, RenderPipelineAsset, CoreUtils,
// DynamicResolutionHandler, AsyncGPUReadback) and UnityEngine.GL: a context queues command buffers and runs
// them on Submit; readbacks complete at the end of the frame's render with the texture's RGBA32 bytes.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
        private readonly RenderState _state;

        internal ScriptableRenderContext(RenderState state) => _state = state;

        /// <summary>Queues a copy of the buffer's commands; they run on Submit.</summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) =>
            _state.Queue(commandBuffer.name, commandBuffer.Commands.ToArray());

        /// <summary>Records the camera's screen-space UI drawn into the current target, when the pipeline draws UI.</summary>
        public void DrawUIOverlay(Camera camera)
        {
            if (SupportedRenderingFeatures.active != null && SupportedRenderingFeatures.active.rendersUIOverlay)
            {
                _state.Queue("UI overlay", new Action<RenderState>[] { s => DrawLog.Add(s, DrawKind.UiOverlay) });
            }
        }

        public void Submit() => _state.Run();
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;

        internal static void EndContextRendering(ScriptableRenderContext context, List<Camera> cameras)
        {
            foreach (Delegate handler in endContextRendering?.GetInvocationList() ?? new Delegate[0])
            {
                RenderLoop.Guard(() => ((Action<ScriptableRenderContext, List<Camera>>)handler)(context, cameras));
            }
        }
    }

    public class SupportedRenderingFeatures
    {
        public static SupportedRenderingFeatures active { get; set; } = new SupportedRenderingFeatures();

        public bool rendersUIOverlay { get; set; }
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        private static RenderPipelineAsset s_Asset;

        /// <summary>
        /// Always gives an HDRenderPipelineAsset, made on first read; Unity's currentRenderPipeline
        /// is null when no pipeline asset is assigned.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline =>
            s_Asset ?? (s_Asset = CreateAsset());

        private static RenderPipelineAsset CreateAsset()
        {
            var asset = ScriptableObject.CreateInstance<HDRenderPipelineAsset>();
            asset.name = "HDRenderPipelineAsset";
            return asset;
        }
    }

    public static class CoreUtils
    {
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                // Always Object.Destroy in this stub; Unity's CoreUtils.Destroy uses
                // DestroyImmediate outside Play mode in the Editor.
                Object.Destroy(obj);
            }
        }
    }

    public class DynamicResolutionHandler
    {
        public static DynamicResolutionHandler instance { get; } = new DynamicResolutionHandler();

        /// <summary>The output size of the camera being rendered.</summary>
        public Vector2Int finalViewport { get; internal set; }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal sealed class Result
        {
            internal byte[] Data;
            internal bool Done;
        }

        private readonly Result _result;

        internal AsyncGPUReadbackRequest(Result result) => _result = result;

        public bool hasError => _result.Done && _result.Data == null;

        internal void Complete() => _result.Done = true;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
            new NativeArray<T>(MemoryMarshal.Cast<byte, T>(_result.Data).ToArray(), Allocator.None);
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)> s_Pending =
            new List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)>();

        /// <summary>Reads the texture now; the callback runs at the end of this frame's render. RGBA32 only.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat,
            Action<AsyncGPUReadbackRequest> callback) =>
            Queue(dstFormat == TextureFormat.RGBA32 && mipIndex == 0 ? Pixels.ReadRgba32(src) : null, callback);

        internal static AsyncGPUReadbackRequest Queue(byte[] data, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest(new AsyncGPUReadbackRequest.Result { Data = data });
            s_Pending.Add((request, callback));
            return request;
        }

        internal static void CompleteAll()
        {
            var pending = s_Pending.ToArray();
            s_Pending.Clear();
            foreach ((AsyncGPUReadbackRequest request, Action<AsyncGPUReadbackRequest> callback) in pending)
            {
                request.Complete();
                if (callback != null)
                {
                    RenderLoop.Guard(() => callback(request));
                }
            }
        }
    }
}

namespace UnityEngine
{
    public static class GL
    {
        /// <summary>Clears RenderTexture.active, or the window when it is null.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            // clearDepth and depth are ignored in this stub, which keeps no depth buffer; Unity's
            // GL.Clear also clears depth when clearDepth is true.
            if (clearColor)
            {
                Rendering.Pixels.Clear(RenderTexture.active, backgroundColor);
            }
        }
    }
}
