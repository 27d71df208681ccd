// The start: does the host's part and no more. It lays a minimal scene (the player camera), starts
// SteamVR, loads UUVR and the plugin the way BepInEx does, puts the headset on and runs a few seconds
// of frames, pressing the diagnostics and monitor picture hotkeys on the way. The log shows what the
// plugin did.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using Valve.VR;

// A fresh game folder each run, so every run is the first start with the plugin.
string game = Path.Combine(System.AppContext.BaseDirectory, "game");
if (Directory.Exists(game))
{
    Directory.Delete(game, true);
}
Paths.SetGameRootPath(game);
EngineHost.PersistentDataPath = Path.Combine(game, "PersistentData");

// The engine as the game runs it: Direct3D 11 in a 1920x1080 window.
EngineHost.GraphicsDevice = GraphicsDeviceType.Direct3D11;
Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);

// The game's scene: the player and the camera the player looks through.
var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
Camera camera = cameraObject.AddComponent<Camera>();
camera.stereoTargetEye = StereoTargetEyeMask.Both;
GameScene.SpawnPlayer(camera);

// SteamVR is running; BepInEx loads UUVR, then the plugin.
SteamVrHost.Start();
Chainloader.LoadPlugin(typeof(Uuvr.UuvrPlugin));
Chainloader.LoadPlugin(typeof(VoidCrewVRUIFix.Plugin));

// The game starts in VR: the headset's XR device is active.
EngineHost.XrDeviceActive = true;
EngineHost.XrDeviceName = "OpenVR Display";
EngineHost.RunFrames(180);

Press(Key.F9);
EngineHost.RunFrames(30);
Press(Key.F11);
EngineHost.RunFrames(30);
Press(Key.F11);
EngineHost.RunFrames(90);

// Presses and lets go of a key, one frame each, the way the Input System receives it.
static void Press(Key key)
{
    Send(key, 1f);
    EngineHost.RunFrame();
    Send(key, 0f);
    EngineHost.RunFrame();
}

static void Send(Key key, float value)
{
    using (StateEvent.From(Keyboard.current, out InputEventPtr e))
    {
        Keyboard.current[key].WriteValueIntoEvent(value, e);
        InputSystem.QueueEvent(e);
    }
}
