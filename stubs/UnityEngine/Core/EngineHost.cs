// Stand-in only (no Unity counterpart): the host's control of the engine stand-in. It runs the frame loop in
// Unity's order and holds what the engine would report (graphics device, XR device, headset, focus, paths).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<Object> PendingDestroys = new List<Object>();

        /// <summary>Seconds per frame.</summary>
        public static float FrameTime { get; set; } = 1f / 90f;
        public static GraphicsDeviceType GraphicsDevice { get; set; } = GraphicsDeviceType.Direct3D11;
        public static bool XrDeviceActive { get; set; }
        public static string XrDeviceName { get; set; } = "";
        /// <summary>Null: the headset does not report presence.</summary>
        public static bool? HeadsetWorn { get; set; }
        public static Quaternion HeadRotation { get; set; } = Quaternion.identity;
        /// <summary>0: not reported.</summary>
        public static float HeadsetRefreshRate { get; set; }
        /// <summary>Degrees, each eye's field of view.</summary>
        public static float EyeFieldOfView { get; set; } = 100f;
        public static bool Focused { get; set; } = true;
        public static string PersistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityStandIn", "PersistentData");

        public static void Quit() => Application.RaiseQuitting();

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame();
            }
        }

        public static void RunFrame()
        {
            // 1. Time.
            float dt = FrameTime;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.smoothDeltaTime = Time.frameCount == 1 ? dt : Time.smoothDeltaTime + (dt - Time.smoothDeltaTime) * 0.2f;

            // 2. Input.
            InputSystem.InputSystem.Update();

            // 3-5. Start, Update (then coroutines on null / WaitForSeconds), LateUpdate.
            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.Running && !b.Started)
                {
                    b.Started = true;
                    b.Message("Start");
                }
            }
            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.Running && b.Started)
                {
                    b.Message("Update");
                }
            }
            Coroutines.Resume(false);
            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.Running && b.Started)
                {
                    b.Message("LateUpdate");
                }
            }

            // 6-7. Before render, then the render pipeline with the enabled cameras by depth.
            Application.RaiseBeforeRender();
            List<Camera> cameras = Object.Live.OfType<Camera>().Where(c => c.Running).OrderBy(c => c.depth).ToList();
            RenderLoop.Render(cameras);

            // 8. End of frame.
            Coroutines.Resume(true);

            // 9. Destruction.
            while (PendingDestroys.Count > 0)
            {
                Object obj = PendingDestroys[0];
                PendingDestroys.RemoveAt(0);
                obj.DestroyNow();
            }
        }

        private static MonoBehaviour[] Behaviours() => Object.Live.OfType<MonoBehaviour>().ToArray();

        /// <summary>Calls each handler of an engine event; one that throws is logged and the rest still run.</summary>
        internal static void Raise(Delegate handlers, params object[] args)
        {
            foreach (Delegate d in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    d.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    LogException(e.InnerException ?? e, null, d.Method.Name);
                }
            }
        }

        /// <summary>What Unity does with an exception thrown by a script: log it and carry on.</summary>
        internal static void LogException(Exception e, Object context, string where)
        {
            Console.Error.WriteLine($"{e.GetType().FullName}: {e.Message} ({where}{(context is null ? "" : " of " + context.name)})\n{e.StackTrace}");
        }
    }
}
