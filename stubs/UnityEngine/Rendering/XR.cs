// Stand-in for Unity's XR (UnityEngine.XR: XRSettings, XRDisplaySubsystem, InputDevices, CommonUsages,
// UnityEngine.SubsystemManager) and SRP core's XR passes (UnityEngine.Experimental.Rendering: XRPass, XRLayout,
// XRSystem). The headset follows EngineHost: one display render pass with two eyes (texture array slices 0 and 1),
// a head device with presence and rotation; HDRP gives each eye camera one multipass XRPass per eye
// (or one single-pass XRPass with both views, XRSettings.SinglePass).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.XR;

namespace UnityEngine.XR
{
    public enum XRNode { Head = 3 }

    public static class XRSettings
    {
        /// <summary>Stand-in only: the per-eye size the headset asks for, before eyeTextureResolutionScale.</summary>
        public static Vector2Int DeviceEyeSize = new Vector2Int(1024, 1024);
        /// <summary>Stand-in only: the headset draws both eyes in one pass (single-pass instanced), not a pass per eye.</summary>
        public static bool SinglePass;

        public static bool isDeviceActive => EngineHost.XrDeviceActive;
        public static string loadedDeviceName => EngineHost.XrDeviceName;
        /// <summary>
        /// Here the value is only stored and read back. In Unity it decides whether the headset's
        /// view is mirrored to the main window.
        /// </summary>
        public static bool showDeviceView { get; set; } = true;
        public static float eyeTextureResolutionScale { get; set; } = 1f;
        public static int eyeTextureWidth => isDeviceActive ? Mathf.RoundToInt(DeviceEyeSize.x * eyeTextureResolutionScale) : 0;
        public static int eyeTextureHeight => isDeviceActive ? Mathf.RoundToInt(DeviceEyeSize.y * eyeTextureResolutionScale) : 0;
    }

    public class XRDisplaySubsystem
    {
        internal static readonly XRDisplaySubsystem Instance = new XRDisplaySubsystem();

        /// <summary>The eye textures, the slices of the display's texture array.</summary>
        private readonly RenderTexture[] _eyes = new RenderTexture[2];

        public bool running => EngineHost.XrDeviceActive;

        public bool TryGetDisplayRefreshRate(out float refreshRate)
        {
            refreshRate = running ? EngineHost.HeadsetRefreshRate : 0f;
            return refreshRate > 0f;
        }

        public int GetRenderPassCount() => running ? 1 : 0;

        public void GetRenderPass(int renderPassIndex, out XRRenderPass renderPass)
        {
            if (renderPassIndex < 0 || renderPassIndex >= GetRenderPassCount())
            {
                throw new ArgumentOutOfRangeException(nameof(renderPassIndex));
            }
            int width = Math.Max(1, XRSettings.eyeTextureWidth), height = Math.Max(1, XRSettings.eyeTextureHeight);
            for (int i = 0; i < _eyes.Length; i++)
            {
                if (_eyes[i] == null || _eyes[i].width != width || _eyes[i].height != height)
                {
                    if (_eyes[i] != null)
                    {
                        _eyes[i].Release();
                        Object.Destroy(_eyes[i]);
                    }
                    _eyes[i] = new RenderTexture(width, height, 24) { name = "XR eye " + i, hideFlags = HideFlags.HideAndDontSave };
                    _eyes[i].Create();
                }
            }
            renderPass = new XRRenderPass { renderTarget = new RenderTargetIdentifier(_eyes[0], _eyes) };
        }

        public struct XRRenderPass
        {
            public RenderTargetIdentifier renderTarget;

            public int GetRenderParameterCount() => renderTarget.Slices?.Length ?? 0;

            /// <summary>Eye 0 (left) or 1 (right) of the camera, turned by the head.</summary>
            public void GetRenderParameter(Camera camera, int renderParameterIndex, out XRRenderParameter renderParameter)
            {
                if (renderParameterIndex < 0 || renderParameterIndex >= GetRenderParameterCount())
                {
                    throw new ArgumentOutOfRangeException(nameof(renderParameterIndex));
                }
                renderParameter = new XRRenderParameter
                {
                    view = camera.EyeView(renderParameterIndex),
                    projection = camera.EyeProjection(),
                    textureArraySlice = renderParameterIndex,
                };
            }
        }

        public struct XRRenderParameter
        {
            public Matrix4x4 view;
            public Matrix4x4 projection;
            /// <summary>
            /// Nothing here sets this, so it stays null. A real display can supply the headset's
            /// occlusion mesh in it.
            /// </summary>
            public Mesh occlusionMesh;
            public int textureArraySlice;
        }
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName) => name = usageName;

        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> userPresence = new InputFeatureUsage<bool>("UserPresence");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
        public static readonly InputFeatureUsage<Quaternion> centerEyeRotation = new InputFeatureUsage<Quaternion>("CenterEyeRotation");
    }

    /// <summary>The headset, valid while the XR device is active.</summary>
    public struct InputDevice
    {
        private readonly bool _head;

        internal InputDevice(bool head) => _head = head;

        public bool isValid => _head && EngineHost.XrDeviceActive;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            bool? worn = EngineHost.HeadsetWorn;
            value = worn ?? false;
            // Features are matched by name, and only userPresence can succeed here. A real headset
            // reports whatever bool features it supports.
            return isValid && usage.name == CommonUsages.userPresence.name && worn.HasValue;
        }

        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value)
        {
            bool known = isValid && (usage.name == CommonUsages.deviceRotation.name || usage.name == CommonUsages.centerEyeRotation.name);
            value = known ? EngineHost.HeadRotation : default;
            return known;
        }
    }

    public static class InputDevices
    {
        public static void GetDevicesAtXRNode(XRNode node, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            if (node == XRNode.Head && EngineHost.XrDeviceActive)
            {
                inputDevices.Add(new InputDevice(true));
            }
        }
    }
}

namespace UnityEngine
{
    public static class SubsystemManager
    {
        /// <summary>The XR display while the XR device is active.</summary>
        public static void GetInstances<T>(List<T> subsystems)
        {
            subsystems.Clear();
            // Only the XR display is ever listed, and only while the device is active. Unity's
            // SubsystemManager lists every subsystem instance of type T.
            if (EngineHost.XrDeviceActive && XRDisplaySubsystem.Instance is T display)
            {
                subsystems.Add(display);
            }
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public class XRPass
    {
        private readonly Matrix4x4[] _views, _projections;

        internal XRPass(int multipassId, RenderTargetIdentifier renderTarget, int slice, Matrix4x4[] views, Matrix4x4[] projections)
        {
            this.multipassId = multipassId;
            RenderTarget = renderTarget;
            Slice = slice;
            _views = views;
            _projections = projections;
        }

        internal readonly RenderTargetIdentifier RenderTarget;
        internal readonly int Slice;

        public bool enabled => _views.Length > 0;
        public bool singlePassEnabled => _views.Length > 1;
        public int multipassId { get; private set; }

        public Matrix4x4 GetViewMatrix(int viewIndex = 0) => _views[viewIndex];
        public Matrix4x4 GetProjMatrix(int viewIndex = 0) => _projections[viewIndex];
    }

    public class XRLayout
    {
        private readonly List<(Camera, XRPass)> _passes = new List<(Camera, XRPass)>();

        internal void AddCamera(Camera camera, XRPass xrPass) => _passes.Add((camera, xrPass));

        internal void Clear() => _passes.Clear();

        public List<(Camera, XRPass)> GetActivePasses() => _passes;
    }

    public static class XRSystem
    {
        /// <summary>The pass of a camera that does not render to the headset.</summary>
        internal static readonly XRPass emptyPass = new XRPass(0, default, 0, new Matrix4x4[0], new Matrix4x4[0]);

        private static readonly List<XRDisplaySubsystem> s_Displays = new List<XRDisplaySubsystem>();

        internal static XRLayout s_Layout = new XRLayout();

        /// <summary>
        /// Lays out the frame's passes in camera order: one per eye for a camera with a stereo target eye that renders
        /// to the screen while a display runs (numbered by their place in the layout), the empty pass for others.
        /// </summary>
        internal static void SetupFrame(List<Camera> cameras)
        {
            s_Layout.Clear();
            SubsystemManager.GetInstances(s_Displays);
            XRDisplaySubsystem display = s_Displays.Count > 0 && s_Displays[0].running ? s_Displays[0] : null;
            foreach (Camera camera in cameras)
            {
                if (display == null || camera.stereoTargetEye == StereoTargetEyeMask.None || camera.targetTexture != null)
                {
                    s_Layout.AddCamera(camera, emptyPass);
                    continue;
                }
                for (int p = 0; p < display.GetRenderPassCount(); p++)
                {
                    display.GetRenderPass(p, out XRDisplaySubsystem.XRRenderPass pass);
                    int eyes = pass.GetRenderParameterCount();
                    var views = new Matrix4x4[eyes];
                    var projections = new Matrix4x4[eyes];
                    for (int eye = 0; eye < eyes; eye++)
                    {
                        pass.GetRenderParameter(camera, eye, out XRDisplaySubsystem.XRRenderParameter parameter);
                        views[eye] = parameter.view;
                        projections[eye] = parameter.projection;
                        if (!XRSettings.SinglePass)
                        {
                            s_Layout.AddCamera(camera, new XRPass(s_Layout.GetActivePasses().Count, pass.renderTarget,
                                parameter.textureArraySlice, new[] { parameter.view }, new[] { parameter.projection }));
                        }
                    }
                    if (XRSettings.SinglePass)
                    {
                        s_Layout.AddCamera(camera, new XRPass(s_Layout.GetActivePasses().Count, pass.renderTarget, 0, views, projections));
                    }
                }
            }
        }
    }
}
