// Stand-in for Unity's High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition): custom pass
// volumes and passes run by RenderLoop, HDCamera, the camera's HD data, the asset and its settings structs, and
// DLSS's per-camera submit, which records the XR pass number it saw.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>
    /// Only two of HDRP's injection points exist here; HDRP also has points before rendering, after
    /// opaque depth and normals, before pre-refraction and before post-processing.
    /// </summary>
    public enum CustomPassInjectionPoint { BeforeTransparent = 1, AfterPostProcess = 3 }

    public struct CustomPassContext
    {
        public readonly ScriptableRenderContext renderContext;
        public readonly CommandBuffer cmd;
        public readonly HDCamera hdCamera;

        internal CustomPassContext(ScriptableRenderContext renderContext, CommandBuffer cmd, HDCamera hdCamera)
        {
            this.renderContext = renderContext;
            this.cmd = cmd;
            this.hdCamera = hdCamera;
        }
    }

    [Serializable]
    public abstract class CustomPass
    {
        private bool _isSetup;

        public string name { get; set; } = "Custom Pass";

        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
        }

        protected abstract void Execute(CustomPassContext ctx);

        protected virtual void Cleanup()
        {
        }

        /// <summary>Setup on the first run after a cleanup, then Execute.</summary>
        internal void Run(CustomPassContext ctx)
        {
            if (!_isSetup)
            {
                _isSetup = true;
                Setup(ctx.renderContext, ctx.cmd);
            }
            Execute(ctx);
        }

        internal void RunCleanup()
        {
            if (_isSetup)
            {
                _isSetup = false;
                Cleanup();
            }
        }
    }

    public class CustomPassVolume : MonoBehaviour
    {
        internal static readonly List<CustomPassVolume> Enabled = new List<CustomPassVolume>();

        public bool isGlobal = true;
        public float priority;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        public List<CustomPass> customPasses = new List<CustomPass>();
        public Camera targetCamera;

        private void OnEnable() => Enabled.Add(this);

        private void OnDisable()
        {
            Enabled.Remove(this);
            foreach (CustomPass pass in customPasses)
            {
                RenderLoop.Guard(() => pass?.RunCleanup());
            }
        }
    }

    public class HDCamera
    {
        private static readonly Dictionary<Camera, HDCamera> s_Cameras = new Dictionary<Camera, HDCamera>();

        public Camera camera;
        /// <summary>The size the camera renders at.</summary>
        public int actualWidth, actualHeight;

        internal XRPass xr { get; set; } = XRSystem.emptyPass;

        internal readonly DLSSPass.CameraState Dlss = new DLSSPass.CameraState();

        internal static HDCamera GetOrCreate(Camera camera)
        {
            if (!s_Cameras.TryGetValue(camera, out HDCamera hd))
            {
                s_Cameras.Add(camera, hd = new HDCamera { camera = camera });
            }
            return hd;
        }

        /// <summary>Drops the HDCameras of destroyed cameras.</summary>
        internal static void Prune()
        {
            foreach (Camera camera in new List<Camera>(s_Cameras.Keys))
            {
                if (camera == null)
                {
                    s_Cameras.Remove(camera);
                }
            }
        }
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky }
        public enum AntialiasingMode { None }

        public ClearColorMode clearColorMode;
        public AntialiasingMode antialiasing;
        public bool allowDeepLearningSuperSampling;
        public bool allowDynamicResolution;
    }

    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>
        /// These settings are fixed, and nothing in the stub changes them, so dynamic resolution
        /// and both XR flags stay false. In HDRP they come from the asset as edited in the
        /// inspector.
        /// </summary>
        private RenderPipelineSettings m_RenderPipelineSettings = new RenderPipelineSettings
        {
            colorBufferFormat = RenderPipelineSettings.ColorBufferFormat.R11G11B10,
            supportCustomPass = true,
        };

        public RenderPipelineSettings currentPlatformRenderPipelineSettings => m_RenderPipelineSettings;
    }

    public struct RenderPipelineSettings
    {
        public enum ColorBufferFormat { R11G11B10 = 74 }

        public ColorBufferFormat colorBufferFormat;
        public bool supportCustomPass;
        public GlobalDynamicResolutionSettings dynamicResolutionSettings;
        public GlobalXRSettings xrSettings;
    }

    public struct GlobalXRSettings
    {
        public bool occlusionMesh;
        public bool cameraJitter;
    }

    public struct GlobalDynamicResolutionSettings
    {
        public bool enabled;
    }

    public static class HDDynamicResolutionPlatformCapabilities
    {
        /// <summary>Whether the GPU can run DLSS; the host sets it (stand-in: settable, false by default).</summary>
        public static bool DLSSDetected { get; set; }
    }

    public class DLSSPass
    {
        /// <summary>Stand-in only: each DLSS submit of the last rendered frame, with the XR pass number it saw.</summary>
        public static readonly List<(Camera camera, int multipassId)> Submitted = new List<(Camera camera, int multipassId)>();

        public class CameraState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SubmitCommands(HDCamera camera, CommandBuffer cmdBuffer)
            {
                // Nothing goes into cmdBuffer here. The stub only records the camera and its XR
                // pass number, while HDRP's DLSS pass adds the upscaling commands to the buffer.
                Submitted.Add((camera.camera, camera.xr.multipassId));
            }
        }
    }
}
