/*
 * Each test starts the host, moves the mouse by queuing Input System state events and running a
 * frame, then checks the VR pointer's overlay canvas or the render mode of camera canvases.
 * Stopping VR is always done by clearing EngineHost.XrDeviceActive and running a frame. Settings,
 * EngineHost and MouseCursor are static, so a test that changes the game's private cursor image
 * puts it back in a finally block.
 */
using System.Reflection;
using CG.Input;
using UI.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    /// <summary>The VR mouse pointer (CursorOverlay) and the camera canvases moved onto the panel (CanvasMover).</summary>
    public class CursorTests
    {
        /// <summary>
        /// Runs one engine frame after queuing, so the position can be taken up and the pointer
        /// moved before the caller asserts.
        /// </summary>
        private static void MoveMouse(float x, float y)
        {
            // StateEvent.From gives a temporary event buffer that the using block frees, so the
            // event is written and queued inside it.
            using (StateEvent.From(Mouse.current, out InputEventPtr e))
            {
                Mouse.current.position.WriteValueIntoEvent(new Vector2(x, y), e);
                InputSystem.QueueEvent(e);
            }
            EngineHost.RunFrame();
        }

        /// <summary>
        /// OnEnter shows the pointer overlay in the first test, and OnExit hides it again after a
        /// frame.
        /// </summary>
        private static SettingsUIPanel OpenMenu()
        {
            SettingsUIPanel menu = GameScene.BuildSettingsMenu();
            menu.OnEnter();
            return menu;
        }

        /// <summary>The pointer's rectangle in screen pixels, y up.</summary>
        private static Rect ScreenRect(RawImage pointer)
        {
            var corners = new Vector3[4];
            pointer.rectTransform.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 give the rectangle's min and max with y up.
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        /// <summary>
        /// The canvas is drawn in front of the given camera, which is the kind of canvas the mover
        /// looks for.
        /// </summary>
        private static Canvas CameraCanvas(string name, Camera camera)
        {
            Canvas canvas = new GameObject(name).AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            return canvas;
        }

        [Fact]
        public void ThePointerFollowsTheMouseAtTheScaledSizeAndHidesWhenTheCursorIsLockedOrVrStops()
        {
            Host.Start();
            Settings.CursorScale.Value = 2f;
            SettingsUIPanel menu = OpenMenu();
            MoveMouse(400f, 300f);

            // The overlay is taken as the first Canvas under the plugin's runtime object.
            Canvas overlay = Host.Runtime.GetComponentInChildren<Canvas>();
            RawImage pointer = overlay.GetComponentInChildren<RawImage>();
            Assert.True(overlay.enabled);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, overlay.renderMode);
            Assert.Same(GamePatches.GameCursorTexture, pointer.texture);
            // The image's top-left corner, its hot spot, on the mouse, at twice the image's 32 pixels.
            Assert.Equal(new Rect(400f, 236f, 64f, 64f), ScreenRect(pointer));
            // The game's cursor graphic is null while the VR pointer shows, and is set again once
            // VR stops.
            Assert.Null(MouseCursor.CursorGraphic);
            // At (1000, 700) the bottom edge is 700 − 64 = 636.
            MoveMouse(1000f, 700f);
            Assert.Equal(new Rect(1000f, 636f, 64f, 64f), ScreenRect(pointer));

            menu.OnExit();
            EngineHost.RunFrame();
            Assert.False(overlay.enabled);

            menu.OnEnter();
            EngineHost.RunFrame();
            Assert.True(overlay.enabled);
            // With the device flag cleared, the next frame stops VR and hides the overlay even
            // though the menu is open.
            EngineHost.XrDeviceActive = false;
            EngineHost.RunFrame();
            Assert.False(overlay.enabled);
            // The Windows cursor is back.
            Assert.NotNull(MouseCursor.CursorGraphic);
        }

        [Fact]
        public void WithoutTheGamesCursorImageAPlainArrowIsShownAndShowVrCursorOffHidesIt()
        {
            // Saves the game's private static cursor image, then clears it so that the pointer has
            // to fall back to its own image.
            FieldInfo image = typeof(MouseCursor).GetField("_mouseCursorTexture", BindingFlags.NonPublic | BindingFlags.Static);
            object gameImage = image.GetValue(null);
            try
            {
                image.SetValue(null, null);
                Host.Start();
                Settings.CursorScale.Value = 1f;
                OpenMenu();
                MoveMouse(400f, 300f);

                Canvas overlay = Host.Runtime.GetComponentInChildren<Canvas>();
                RawImage pointer = overlay.GetComponentInChildren<RawImage>();
                Assert.True(overlay.enabled);
                Assert.NotNull(pointer.texture);
                // At scale 1 the image keeps its 32 pixels, so its bottom edge is 300 − 32 = 268.
                Assert.Equal(new Rect(400f, 268f, 32f, 32f), ScreenRect(pointer));
                Assert.Contains("plain arrow", Host.Runtime.Cursor.Describe());

                // Turning the setting off hides the overlay on the next frame while the menu stays
                // open.
                Settings.ShowVrCursor.Value = false;
                EngineHost.RunFrame();
                Assert.False(overlay.enabled);
            }
            finally
            {
                image.SetValue(null, gameImage);
            }
        }

        [Fact]
        public void ACameraCanvasIsMovedOntoThePanelOnceVrRunsAndPutBackAsItWasWhenVrStops()
        {
            // VR starts only after the canvas exists, so the canvas is moved when VR starts, with
            // no wait for a later scan.
            Host.Start(vr: false);
            Canvas hud = CameraCanvas("HUD", Host.Camera);
            Host.StartVr();
            Assert.Equal(RenderMode.ScreenSpaceOverlay, hud.renderMode);
            Host.Press(Key.F9);
            Assert.Contains("Canvases moved to panel: 1", Host.Log);

            // Stopping VR gives the canvas back both its render mode and its camera.
            EngineHost.XrDeviceActive = false;
            EngineHost.RunFrame();
            Assert.Equal(RenderMode.ScreenSpaceCamera, hud.renderMode);
            Assert.Same(Host.Camera, hud.worldCamera);
        }

        [Fact]
        public void OnlyCanvasesInFrontOfTheViewAreMovedOnlyWithTheSettingOnAndDestroyedOnesAreDropped()
        {
            Host.Start(vr: false);
            Canvas hud = CameraCanvas("HUD", Host.Camera);
            Camera feed = new GameObject("Feed").AddComponent<Camera>();
            // A disabled camera that renders into a 64×64 texture, whose canvas has to stay where
            // it is.
            feed.enabled = false;
            feed.targetTexture = new RenderTexture(64, 64, 0);
            Canvas screen = CameraCanvas("Feed screen", feed);
            // With the setting off when VR starts, the HUD stays on its camera.
            Settings.MoveCameraCanvasesToPanel.Value = false;
            Host.StartVr();
            Assert.Equal(RenderMode.ScreenSpaceCamera, hud.renderMode);

            // The next scans, every 1.5 seconds, take it once the setting is on.
            Settings.MoveCameraCanvasesToPanel.Value = true;
            // Two seconds are more than one 1.5-second scan interval, so at least one scan runs
            // with the setting on.
            Host.RunSeconds(2f);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, hud.renderMode);
            // A canvas in front of a camera that renders into a texture is not in front of the player's view.
            Assert.Equal(RenderMode.ScreenSpaceCamera, screen.renderMode);
            Assert.Equal(1, Host.Runtime.Canvases.MovedCount);

            // Object.Destroy takes effect at the end of a frame, so a frame runs before the count
            // drops to zero.
            Object.Destroy(hud.gameObject);
            EngineHost.RunFrame();
            Assert.Equal(0, Host.Runtime.Canvases.MovedCount);
        }
    }
}
