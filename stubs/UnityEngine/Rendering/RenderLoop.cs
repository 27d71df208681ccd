// Stand-in for the engine's render step with HDRP as the pipeline: per camera and XR pass, custom pass volumes
// and DLSS; then endContextRendering, the queued command buffers, and the frame's readbacks. The scene itself
// is not drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    internal static class RenderLoop
    {
        /// <summary>Renders one frame with the given cameras (enabled, on active objects, by depth).</summary>
        internal static void Render(List<Camera> cameras)
        {
            DrawLog.Calls.Clear();
            DLSSPass.Submitted.Clear();
            HDCamera.Prune();
            var context = new ScriptableRenderContext(new RenderState());
            var asset = GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
            bool customPasses = asset != null && asset.currentPlatformRenderPipelineSettings.supportCustomPass;

            XRSystem.SetupFrame(cameras);
            foreach ((Camera camera, XRPass pass) in XRSystem.s_Layout.GetActivePasses())
            {
                RenderPass(context, camera, pass, customPasses);
            }
            context.Submit();

            RenderPipelineManager.EndContextRendering(context, cameras);
            context.Submit();
            AsyncGPUReadback.CompleteAll();
        }

        /// <summary>Runs an action the way the engine runs user code: an exception is logged, the frame goes on.</summary>
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                EngineHost.LogException(e, null, "rendering");
            }
        }

        private static void RenderPass(ScriptableRenderContext context, Camera camera, XRPass pass, bool customPasses)
        {
            HDCamera hd = HDCamera.GetOrCreate(camera);
            hd.xr = pass;
            RenderTexture target = pass.enabled ? pass.RenderTarget.At(pass.Slice) as RenderTexture : camera.targetTexture;
            hd.actualWidth = target != null ? target.width : Screen.width;
            hd.actualHeight = target != null ? target.height : Screen.height;
            DynamicResolutionHandler.instance.finalViewport = new Vector2Int(hd.actualWidth, hd.actualHeight);

            var cmd = new CommandBuffer { name = "HDRP " + camera.name + (pass.enabled ? " pass " + pass.multipassId : "") };
            cmd.SetRenderTarget(target != null ? target : (RenderTargetIdentifier)BuiltinRenderTextureType.CameraTarget);
            cmd.SetViewProjectionMatrices(pass.enabled ? pass.GetViewMatrix() : camera.worldToCameraMatrix,
                pass.enabled ? pass.GetProjMatrix() : camera.projectionMatrix);

            if (customPasses)
            {
                RunCustomPasses(context, cmd, hd, false);
            }
            var data = camera.GetComponent<HDAdditionalCameraData>();
            if (data != null && data.allowDeepLearningSuperSampling && HDDynamicResolutionPlatformCapabilities.DLSSDetected)
            {
                Guard(() => hd.Dlss.SubmitCommands(hd, cmd));
            }
            if (customPasses)
            {
                RunCustomPasses(context, cmd, hd, true);
            }
            context.ExecuteCommandBuffer(cmd);
        }

        /// <summary>The global volumes for this camera, before or after post-processing, highest priority first.</summary>
        private static void RunCustomPasses(ScriptableRenderContext context, CommandBuffer cmd, HDCamera hd, bool afterPostProcess)
        {
            var volumes = CustomPassVolume.Enabled
                .Where(v => v != null && v.isActiveAndEnabled && v.isGlobal && (v.targetCamera == null || v.targetCamera == hd.camera)
                    && (v.injectionPoint == CustomPassInjectionPoint.AfterPostProcess) == afterPostProcess)
                .OrderByDescending(v => v.priority)
                .ToList();
            foreach (CustomPassVolume volume in volumes)
            {
                foreach (CustomPass pass in volume.customPasses.ToArray())
                {
                    if (pass != null)
                    {
                        Guard(() => pass.Run(new CustomPassContext(context, cmd, hd)));
                    }
                }
            }
        }
    }
}
