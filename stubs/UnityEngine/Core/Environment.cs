// Stand-in for Unity's engine-wide state (engine core): Time, Screen, Application, Cursor, SystemInfo,
// QualitySettings and the UnityAction delegates. Values come from the frame loop and from EngineHost.
using System;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// In this stub time is internal, so code outside this assembly cannot read it. In Unity,
        /// Time.time is public and read-only.
        /// </summary>
        internal static float time { get; set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Application
    {
        /// <summary>
        /// In this stub the version is a fixed string. Unity reports the version of the engine that
        /// is running.
        /// </summary>
        public static string unityVersion => "2021.3.0f1-standin";
        public static bool isFocused => EngineHost.Focused;
        public static string persistentDataPath => EngineHost.PersistentDataPath;
        public static int targetFrameRate { get; set; } = -1;
        public static event UnityAction onBeforeRender;
        public static event Action quitting;

        internal static void RaiseBeforeRender() => EngineHost.Raise(onBeforeRender);
        internal static void RaiseQuitting() => EngineHost.Raise(quitting);
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => EngineHost.GraphicsDevice;
        public static string graphicsDeviceName => "Stand-in GPU (" + EngineHost.GraphicsDevice + ")";
        public static bool supportsAsyncGPUReadback =>
            EngineHost.GraphicsDevice != GraphicsDeviceType.Null && EngineHost.GraphicsDevice != GraphicsDeviceType.OpenGLES3;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
