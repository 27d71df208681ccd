using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Valve.VR;
using Xunit;

// The tests share the engine's and the plugin's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoidCrewVRUIFix.Tests
{
    /// <summary>
    /// Does the host's part for the tests, as the example does: a fresh game folder, the scene with
    /// the player camera, SteamVR, UUVR and the plugin loaded the way BepInEx loads them, and the
    /// headset on.
    /// </summary>
    internal static class Host
    {
        private static Plugin _plugin;

        /// <summary>The game folder of the current start.</summary>
        public static string Game { get; private set; }

        public static Camera Camera { get; private set; }

        public static string ConfigPath => Path.Combine(Game, "BepInEx", "config", Plugin.Guid + ".cfg");

        /// <summary>What the plugin has logged since the current start.</summary>
        public static string Log => File.ReadAllText(Path.Combine(Game, "BepInEx", "LogOutput.log"));

        public static VrUiRuntime Runtime => UnityEngine.Object.FindObjectOfType<VrUiRuntime>();

        /// <summary>
        /// Starts the game and the plugin afresh. <paramref name="prepare"/> runs on the new game
        /// folder before the plugin loads; with <paramref name="vr"/> the headset is on and a few
        /// frames run.
        /// </summary>
        public static void Start(Action<string> prepare = null, bool vr = true)
        {
            Stop();
            Game = Path.Combine(Path.GetTempPath(), "VoidCrewVRUIFix.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Game);
            Paths.SetGameRootPath(Game);
            EngineHost.PersistentDataPath = Path.Combine(Game, "PersistentData");
            prepare?.Invoke(Game);

            EngineHost.GraphicsDevice = GraphicsDeviceType.Direct3D11;
            EngineHost.HeadRotation = Quaternion.identity;
            EngineHost.HeadsetWorn = null;
            EngineHost.Focused = true;
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            SceneManager.LoadScene("Test");
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera = cameraObject.AddComponent<Camera>();
            Camera.stereoTargetEye = StereoTargetEyeMask.Both;
            GameScene.SpawnPlayer(Camera);

            SteamVrHost.Start();
            // UUVR stays loaded for the whole run, as the plugin finds it once.
            if (!Chainloader.PluginInfos.ContainsKey(UuvrCompat.UuvrGuid))
            {
                Chainloader.LoadPlugin(typeof(Uuvr.UuvrPlugin));
            }
            _plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
            if (vr)
            {
                StartVr();
            }
        }

        /// <summary>Puts the headset on: SteamVR's XR device is active, and a few frames run.</summary>
        public static void StartVr()
        {
            EngineHost.XrDeviceName = "OpenVR Display";
            EngineHost.XrDeviceActive = true;
            EngineHost.RunFrames(3);
        }

        /// <summary>Writes the plugin's settings file into a game folder, as the player would have left it.</summary>
        public static void WriteConfig(string game, string text)
        {
            string folder = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, Plugin.Guid + ".cfg"), text);
        }

        /// <summary>Ends the current start as a game quit would: the plugin, its runtime and its patches go.</summary>
        private static void Stop()
        {
            EngineHost.XrDeviceActive = false;
            if (_plugin != null)
            {
                UnityEngine.Object.Destroy(_plugin);
            }
            if (Runtime != null)
            {
                UnityEngine.Object.Destroy(Runtime.gameObject);
            }
            EngineHost.RunFrame();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        }

        /// <summary>Runs the frames of <paramref name="seconds"/> of game time, a quarter of a second each.</summary>
        public static void RunSeconds(float seconds)
        {
            float frameTime = EngineHost.FrameTime;
            EngineHost.FrameTime = 0.25f;
            try
            {
                EngineHost.RunFrames(Mathf.CeilToInt(seconds / 0.25f));
            }
            finally
            {
                EngineHost.FrameTime = frameTime;
            }
        }

        /// <summary>Presses a key and lets it go, a frame each, as the Input System receives it.</summary>
        public static void Press(Key key)
        {
            Send(key, 1f);
            EngineHost.RunFrame();
            Send(key, 0f);
            EngineHost.RunFrame();
        }

        public static void Send(Key key, float value)
        {
            using (StateEvent.From(Keyboard.current, out InputEventPtr e))
            {
                Keyboard.current[key].WriteValueIntoEvent(value, e);
                InputSystem.QueueEvent(e);
            }
        }
    }
}
