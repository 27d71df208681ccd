/*
 * Drives the mod through the test host and checks how the VR UI is put on screen, using the host's
 * SteamVR overlays, the draw log, the log text and the saved config. Start resets the host with
 * the given config lines and head tracking off. StartVr then switches the XR device on and runs
 * two frames, so tests that pass vr: false can pick the graphics and XR device before VR begins.
 * Several tests change static host values (head pose, frame time, display frequency, frame
 * timings) and put them back in finally blocks. PngRows unpacks the F9 snapshot so its pixels can
 * be checked byte by byte.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Valve.VR;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    public class PanelTests
    {
        /// <summary>
        /// Overlay key of the main UI panel. Overlay() looks this key up by default, and the
        /// restart test creates a left-over overlay under it.
        /// </summary>
        private const string Panel = "voidcrew.vruifix.ui";

        /// <summary>Starts afresh with these config lines, SteamVR's headset untracked.</summary>
        private static void Start(string config = "", bool vr = true)
        {
            // HeadTracked is static host state, so it is cleared before every restart. The given
            // lines are written first and a [Debug] Settings Version = 4 line is appended after
            // them in every test's file.
            SteamVrHost.HeadTracked = false;
            Host.Start(game => Host.WriteConfig(game, config + "\n[Debug]\nSettings Version = 4\n"), vr);
        }

        /// <summary>Puts the headset on (VR starts) with this graphics device and XR device.</summary>
        private static void StartVr(GraphicsDeviceType device = GraphicsDeviceType.Direct3D11, string xrDevice = "OpenVR Display")
        {
            EngineHost.GraphicsDevice = device;
            EngineHost.XrDeviceName = xrDevice;
            EngineHost.XrDeviceActive = true;
            // Two frames after the XR device is marked active are what these tests run before
            // checking the display the mod built.
            EngineHost.RunFrames(2);
        }

        private static SteamVrOverlay Overlay(string key = Panel) => SteamVrHost.GetOverlay(key);

        private static void Near(Vector3 expected, SteamVrOverlay o)
        {
            // Only the position is compared: m3, m7 and m11 are the translation column of
            // SteamVR's row-major 3x4 matrix, and a distance under 2 mm passes.
            var actual = new Vector3(o.Transform.m3, o.Transform.m7, o.Transform.m11);
            Assert.True(Vector3.Distance(expected, actual) < 0.002f, "expected " + expected + ", got " + actual);
        }

        private static void OpenMenu(bool open)
        {
            // Imitates a game menu by the cursor state alone: visible and unlocked counts as open,
            // hidden and locked as closed. Callers close it again in finally so a failed assertion
            // does not leave the cursor unlocked.
            UnityEngine.Cursor.visible = open;
            UnityEngine.Cursor.lockState = open ? CursorLockMode.None : CursorLockMode.Locked;
        }

        [Fact]
        public void TheUiIsCapturedAndShownOnSteamVrOverlays()
        {
            Start();
            Assert.Contains("VR UI is shown with the SteamVR overlay", Host.Log);
            // 1920x1080 is the capture size expected here; the F9 test reads the same size back
            // from the PNG header.
            Assert.Contains("Created the VR UI texture (1920x1080", Host.Log);
            SteamVrOverlay panel = Overlay();
            Assert.True(panel.Shown);
            // The overlay must point at the capture texture itself, compared by native pointer.
            Assert.Equal(Host.Runtime.Capture.Texture.GetNativeTexturePtr(), panel.Texture.handle);
            // Premultiplied alpha with sort order 1 puts the panel above the fill (0) and below
            // the HUD layers (2) and the FPS counter (3), as the checks below confirm.
            Assert.Equal((VROverlayFlags.IsPremultiplied, 1u), (panel.Flags, panel.SortOrder));
            Assert.Equal(PanelLayout.WidthMeters, panel.WidthInMeters, 4);
            // Head-locked while the head aims: straight ahead along OpenVR's -z, at the height offset.
            Assert.Equal(SteamVrTransformKind.TrackedDeviceRelative, panel.TransformKind);
            // 1.2 m ahead along -z and 0.1 m down. Only the translation is checked, not the
            // rotation.
            Near(new Vector3(0f, -0.1f, -1.2f), panel);
            // The background fill below it, the FPS counter on top, the HUD layers between.
            Assert.Equal(0u, Overlay("voidcrew.vruifix.fill").SortOrder);
            Assert.Equal(3u, Overlay(HudLayers.FpsOverlayKey).SortOrder);
            Assert.All(HudLayers.All, layer => Assert.Equal(2u, Overlay(HudLayers.OverlayKey(layer)).SortOrder));
        }

        [Fact]
        public void EachFrameIsSubmittedOnceOnTheRenderThreadOrAtTheEndOfTheFrame()
        {
            Start();
            // Both submission paths are checked in turn. One frame lets the new setting take
            // effect, then three more frames must add exactly three submissions, so a doubled or
            // skipped submit in either mode fails.
            foreach (bool renderThread in new[] { true, false })
            {
                Settings.SubmitOverlayOnRenderThread.Value = renderThread;
                EngineHost.RunFrame();
                long submitted = Overlay().TextureSubmissions;
                EngineHost.RunFrames(3);
                Assert.Equal(submitted + 3, Overlay().TextureSubmissions);
                Assert.Contains(renderThread ? "(render thread)" : "(main thread)", Host.Runtime.Display.Status);
            }
        }

        [Fact]
        public void ARoomPanelFacesTheGameForwardAndStaysPutUntilRecentred()
        {
            // With vr: false the head pose can be set first, so it is already in place when
            // StartVr brings the display up.
            Start("[Aiming]\nAim With Your Head = false\n[UI Panel]\nMoves With Your Head Position = false\n", vr: false);
            // The head is turned 30° left in SteamVR's space while the game camera and UUVR's head tracking
            // look straight ahead: the game's forward is 30° left of the space's.
            float s = Mathf.Sin(15f * Mathf.Deg2Rad), c = Mathf.Cos(15f * Mathf.Deg2Rad);
            // Worked: sin 30° = 0.5 and cos 30° = √0.75 ≈ 0.866, so ahead = (-0.6, -0.1, -1.039),
            // which is 1.2 m along the turned forward and 0.1 m down. With the head at (0.5, 1.7,
            // 0.2) the panel is expected at (-0.1, 1.6, -0.839).
            Vector3 ahead = new Vector3(-0.5f, 0f, -Mathf.Sqrt(0.75f)) * 1.2f + new Vector3(0f, -0.1f, 0f);
            try
            {
                SteamVrHost.SetHeadPose(0.5f, 1.7f, 0.2f, 0f, s, 0f, c);
                StartVr();
                // A room panel is placed in absolute standing-space coordinates instead of
                // relative to the headset.
                Assert.Equal((SteamVrTransformKind.Absolute, ETrackingUniverseOrigin.TrackingUniverseStanding),
                    (Overlay().TransformKind, Overlay().TrackingOrigin));
                Near(new Vector3(0.5f, 1.7f, 0.2f) + ahead, Overlay());
                Assert.Contains("faces 30° to the left", Host.Log);

                // The head moves 1 m along x, but the panel stays where the first pose put it
                // until F8 recentres it on the new pose.
                SteamVrHost.SetHeadPose(1.5f, 1.7f, 0.2f, 0f, s, 0f, c);
                EngineHost.RunFrame();
                Near(new Vector3(0.5f, 1.7f, 0.2f) + ahead, Overlay());
                Host.Press(Key.F8);
                Near(new Vector3(1.5f, 1.7f, 0.2f) + ahead, Overlay());

                // With head-position following on, the panel follows the head's position each
                // frame, including the height change from 1.7 to 1.2.
                Settings.OverlayFollowsHeadPosition.Value = true;
                SteamVrHost.SetHeadPose(2f, 1.2f, 0.2f, 0f, s, 0f, c);
                EngineHost.RunFrame();
                Near(new Vector3(2f, 1.2f, 0.2f) + ahead, Overlay());
            }
            finally
            {
                // Clears tracking so the next test starts untracked even if an assertion above
                // failed.
                SteamVrHost.HeadTracked = false;
            }
        }

        [Fact]
        public void MenusAreDarkenedBehindThePanelAndBeyondIt()
        {
            Start("[UI Panel]\nMenu Backdrop Opacity = 0.4\n");
            RenderTexture ui = Host.Runtime.Capture.Texture;
            // Alpha of the first clear into the UI capture texture, where the menu backdrop lands.
            // It should be 0.4 from the config line while the menu is open and 0 after it closes.
            float Backdrop() => DrawLog.Calls.First(call => call.Kind == DrawKind.Clear && call.Target == ui).Color.a;
            OpenMenu(true);
            try
            {
                EngineHost.RunFrames(2);
                Assert.Equal(0.4f, Backdrop(), 3);
                // The fill overlay repeats the darkening in SteamVR.
                SteamVrOverlay fill = Overlay("voidcrew.vruifix.fill");
                Assert.True(fill.Shown);
                Assert.Equal(0.4f, fill.Alpha, 2);
                // -m11 is the fill's distance along -z, and it must exceed the panel's 1.2 m.
                Assert.True(-fill.Transform.m11 > 1.2f); // behind the panel
            }
            finally
            {
                OpenMenu(false);
            }
            // Two frames after the cursor is locked again are enough for the backdrop and the fill
            // to be cleared.
            EngineHost.RunFrames(2);
            Assert.Equal(0f, Backdrop());
            Assert.False(Overlay("voidcrew.vruifix.fill").Shown);
        }

        [Fact]
        public void TheInGamePanelDrawsTheUiInFrontOfTheGameCamera()
        {
            Start("[General]\nUI Display Mode = InGamePanel\n");
            Assert.Contains("VR UI is shown with the in-game panel", Host.Log);
            // The in-game panel uses no SteamVR overlays at all.
            Assert.Empty(SteamVrHost.Overlays);

            // Camera at (3, 2, 1), yawed 90°, so its forward is world +x. The expected centre is
            // (3, 2, 1) + (1.2, -0.1, 0) = (4.2, 1.9, 1).
            Host.Camera.transform.position = new Vector3(3f, 2f, 1f);
            Host.Camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            EngineHost.RunFrame();
            Assert.Equal(Time.frameCount, UiPanelPass.LastDrawnFrame);
            // Target != null keeps only draws into render targets and leaves out draws on the
            // window. Exactly two are expected, one per eye.
            DrawCall[] draws = DrawLog.Calls.Where(call => call.Kind == DrawKind.Mesh
                && call.Texture == Host.Runtime.Capture.Texture && call.Target != null).ToArray();
            Assert.Equal(2, draws.Length); // into each eye
            Vector3 centre = draws[0].Matrix.MultiplyPoint(Vector3.zero);
            Assert.True(Vector3.Distance(Host.Camera.transform.TransformPoint(new Vector3(0f, -0.1f, 1.2f)), centre) < 0.002f);
            // The length of the matrix's x axis is the panel's width, so the quad drawn is one
            // unit wide before scaling.
            Assert.Equal(PanelLayout.WidthMeters, draws[0].Matrix.MultiplyVector(new Vector3(1f, 0f, 0f)).magnitude, 3);
        }

        [Fact]
        public void WithoutDirect3D11OrOpenVrTheInGamePanelIsTheFallbackAndTheLogSaysWhy()
        {
            // Two fresh starts check the two fallback reasons apart. A non-Direct3D 11 device is
            // logged at Info level, a non-OpenVR XR device at Warning level, and both end on the
            // in-game panel.
            Start("[General]\nUI Display Mode = Auto\n", vr: false);
            StartVr(GraphicsDeviceType.Vulkan);
            Assert.IsType<InGamePanelDisplay>(Host.Runtime.Display);
            Assert.Empty(SteamVrHost.Overlays);
            Assert.Contains("[Info   :Void Crew VR UI Fix] SteamVR overlay not used: the game is running on Vulkan and the overlay"
                + " supports Direct3D 11 only. Using the in-game panel.", Host.Log);

            Start("", vr: false);
            StartVr(xrDevice: "OpenXR Display");
            Assert.IsType<InGamePanelDisplay>(Host.Runtime.Display);
            Assert.Contains("[Warning:Void Crew VR UI Fix] SteamVR overlay unavailable: UUVR is not using OpenVR"
                + " (VR device: 'OpenXR Display'). Using the in-game panel instead.", Host.Log);
        }

        [Fact]
        public void HotkeysFlipSwitchRecentreAndTurnTheMonitorPictureOffAndSaveIt()
        {
            Start();
            Host.Press(Key.F6);
            // F6 turns flipping on, which shows in the overlay's texture bounds as vMin = 0.
            Assert.Equal(0f, Overlay().TextureBounds.vMin);
            Host.Press(Key.F7);
            // Rebuilt on the very next frame, without the retry wait.
            Assert.IsType<InGamePanelDisplay>(Host.Runtime.Display);
            // Switching to the in-game panel removes the panel overlay, so the lookup returns
            // null.
            Assert.Null(Overlay());
            Host.Press(Key.F8);
            Host.Press(Key.F11);
            Assert.False(Host.Runtime.PictureShown);

            // Each hotkey's change is written to the config file on disk, not only held in memory.
            string saved = File.ReadAllText(Host.ConfigPath);
            Assert.Contains("Flip Vertically = true", saved);
            Assert.Contains("UI Display Mode = InGamePanel", saved);
            Assert.Contains("Desktop View On = false", saved);
            foreach (string line in new[] { "[F6] VR UI flip is now on", "[F7] Switching the VR UI display to InGamePanel",
                "[F8] VR UI panel recentred.", "[F11] Game picture on the monitor turned off" })
            {
                Assert.Contains(line, Host.Log);
            }
            // Pressing F7 again brings the overlay display back.
            Host.Press(Key.F7);
            Assert.True(Overlay().Shown);
        }

        [Fact]
        public void AKeySetToNoneOrJustCapturedForABindingDoesNotFire()
        {
            Start();
            // With the flip key set to None, pressing F6 must not flip anything.
            Settings.KeyFlip.Value = Key.None;
            Host.Press(Key.F6);
            Assert.False(Settings.FlipVertically.Value);

            // F11 pressed to bind "Recenter UI" goes to the binding, not to F11's own hotkey nor the new one.
            HotkeyCapture.Begin(Settings.KeyRecenter, null, null);
            Host.Press(Key.F11);
            Assert.Equal(Key.F11, Settings.KeyRecenter.Value);
            Assert.True(Settings.DesktopViewOn.Value);
            Assert.DoesNotContain("VR UI panel recentred", Host.Log);
        }

        /// <summary>The PNG's size and its rows (filter byte, then RGBA), inflated from its IDAT chunks.</summary>
        private static byte[] PngRows(byte[] png, out int width, out int height)
        {
            // The first eight bytes must equal the fixed PNG signature before any offsets are
            // read.
            Assert.Equal(new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8));
            // Reads a big-endian 32-bit integer. Width and height sit at bytes 16 and 20, just
            // past the signature and the IHDR chunk's length and type fields.
            int Int(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
            (width, height) = (Int(16), Int(20));
            var idat = new MemoryStream();
            // Walks the chunks: each is a 4-byte length, a 4-byte type, the data and a 4-byte CRC,
            // so the next chunk starts 12 + length bytes later.
            for (int at = 8; at < png.Length; at += 12 + Int(at))
            {
                if (System.Text.Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT")
                {
                    // Image data may be split over several IDAT chunks, so their data parts are
                    // joined into one zlib stream.
                    idat.Write(png, at + 8, Int(at));
                }
            }
            // Rewound so the decompressor starts at the first joined byte.
            idat.Position = 0;
            var rows = new MemoryStream();
            using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
            {
                zlib.CopyTo(rows);
            }
            // The result is raw scanlines, not yet unfiltered: each row is one filter byte
            // followed by four bytes per pixel.
            return rows.ToArray();
        }

        [Fact]
        public void F9WritesEverySectionAndSavesThePictureAsAPng()
        {
            Start("[UI Panel]\nMenu Backdrop Opacity = 0.4\n");
            OpenMenu(true);
            try
            {
                EngineHost.RunFrames(2);
                // F9 is pressed while the menu's backdrop is in the capture. The cursor is
                // restored in finally even if the press throws.
                Host.Press(Key.F9);
            }
            finally
            {
                OpenMenu(false);
            }
            foreach (string section in new[] { "Environment", "Performance", "VR UI", "Input", "Cameras (enabled first)",
                "Canvases (root)", "UI Toolkit documents", "Video players", "HDRP", "Recent warnings and errors" })
            {
                Assert.Contains("--- " + section + " ---", Host.Log);
            }
            Assert.Contains("Display: SteamVR overlay: handle 0x", Host.Log);

            string path = Path.Combine(EngineHost.PersistentDataPath, "VoidCrewVRUIFix", "vr-ui-snapshot.png");
            // The picture holds only the backdrop, which is counted as no UI, hence 0.0%.
            Assert.Contains("Saved the VR UI snapshot (0.0% of pixels contain UI) to " + path, Host.Log);
            byte[] rows = PngRows(File.ReadAllBytes(path), out int width, out int height);
            Assert.Equal((1920, 1080), (width, height));
            // Worked: 1080 rows × (1 + 1920 × 4) = 1080 × 7681 = 8,295,480 bytes. The first row
            // starts with filter byte 0, then black with alpha 0.4 × 255 = 102.
            Assert.Equal(height * (1 + width * 4), rows.Length);
            // The captured UI: cleared to the menu backdrop, black at 40%.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 102 }, rows.Take(5));
        }

        [Fact]
        public void F9WithoutACapturedPictureSavesNone()
        {
            // A minimised window has no size, so nothing is captured.
            Start(vr: false);
            Screen.SetResolution(0, 0, FullScreenMode.Windowed);
            StartVr();
            Host.Press(Key.F9);
            Assert.Contains("Capture: no texture", Host.Log);
            Assert.Contains("No VR UI texture exists yet, so no snapshot was saved.", Host.Log);
            // Nothing is saved, and the snapshot folder is not even created.
            Assert.False(Directory.Exists(Path.Combine(EngineHost.PersistentDataPath, "VoidCrewVRUIFix")));
        }

        [Fact]
        public void SteamVrTimingAveragesTheFinishedFramesAndReadsTheReprojectionFlags()
        {
            Start();
            // Index 0 is the frame in progress; 0x305: late on the CPU, throttled by 3; 0x00A: late on the GPU, smoothed.
            foreach (uint flags in new uint[] { 0xF0F, 0x305, 0x00A })
            {
                // Worked: the first entry (9 presents) is the frame in progress and is left out.
                // The two finished frames show 2 presents each, giving 2.0 times, and 90 Hz / 2 =
                // 45 FPS. One refresh is 1000 / 90 ≈ 11.1 ms, and their flags give one GPU-late
                // frame, one CPU-late frame and one smoothed frame.
                SteamVrHost.FrameTimings.Add(new Compositor_FrameTiming { m_nNumFramePresents = flags == 0xF0F ? 9u : 2u,
                    m_flTotalRenderGpuMs = 8f, m_flClientFrameIntervalMs = 22f, m_nReprojectionFlags = flags });
            }
            try
            {
                Assert.Equal("headset 90 Hz | each game frame shown 2.0 times = about 45 FPS, SteamVR throttling the game by up"
                    + " to 3 refreshes | game GPU time 8.0 ms per frame (one refresh is 11.1 ms), time between game frames 22.0 ms"
                    + " | late frames over the last 2: GPU 1, CPU 1, motion smoothing used on 1", SteamVrTiming.Describe());
                // Without a display frequency, the rate, the FPS and the refresh-length parts drop
                // out. Removing index 1 deletes the throttled, CPU-late frame, so only one
                // finished frame is counted.
                SteamVrHost.DisplayFrequency = null;
                SteamVrHost.FrameTimings.RemoveAt(1);
                Assert.Equal("headset refresh rate unknown | each game frame shown 2.0 times | game GPU time 8.0 ms per frame,"
                    + " time between game frames 22.0 ms | late frames over the last 1: GPU 1, CPU 0, motion smoothing used on 1",
                    SteamVrTiming.Describe());
                // Once SteamVR stops, Describe reports the compositor as unavailable instead of
                // any numbers.
                SteamVrHost.Stop();
                Assert.Equal("SteamVR's compositor is not available", SteamVrTiming.Describe());
            }
            finally
            {
                // Restores the static host values (90 Hz, no timings) so other tests see the
                // defaults.
                SteamVrHost.DisplayFrequency = 90f;
                SteamVrHost.FrameTimings.Clear();
            }
        }

        [Fact]
        public void VrStoppingShutsTheDisplayDownAndRestoresTheDesktopAndStartingAgainBringsItBack()
        {
            Start(vr: false);
            // A screen-space-camera canvas, used to check that the mod changes it while VR runs
            // and puts it back afterwards.
            var hud = new GameObject("Hud", typeof(RectTransform)).AddComponent<Canvas>();
            hud.renderMode = RenderMode.ScreenSpaceCamera;
            hud.worldCamera = Host.Camera;
            OpenMenu(true);
            try
            {
                StartVr();
                // With VR running and the monitor picture turned off by F11, the canvas is in
                // overlay mode and the cursor is reported as shown.
                Host.Press(Key.F11);
                Assert.Equal(RenderMode.ScreenSpaceOverlay, hud.renderMode);
                Assert.StartsWith("shown", Host.Runtime.Cursor.Describe());

                // Turning the XR device off for two frames must undo everything: no display and no
                // overlays, the canvas's mode and camera back, the cursor hidden, the monitor
                // picture back on and capture stopped.
                EngineHost.XrDeviceActive = false;
                EngineHost.RunFrames(2);
                Assert.Null(Host.Runtime.Display);
                Assert.Empty(SteamVrHost.Overlays);
                Assert.Equal((RenderMode.ScreenSpaceCamera, Host.Camera), (hud.renderMode, hud.worldCamera));
                Assert.Equal("hidden", Host.Runtime.Cursor.Describe());
                Assert.True(Host.Runtime.PictureShown);
                Assert.True(Host.Runtime.Capture.LastCaptureFrame < Time.frameCount);
                Assert.Contains("VR stopped. The normal desktop UI is restored.", Host.Log);

                // Turning it back on needs only one frame for the overlay and the capture to
                // return.
                EngineHost.XrDeviceActive = true;
                EngineHost.RunFrame();
                Assert.True(Overlay().Shown);
                Assert.Equal(Time.frameCount, Host.Runtime.Capture.LastCaptureFrame);
                // Split gives one more piece than there are matches, so the count minus 1 is the
                // number of 'VR started' lines.
                Assert.Equal(2, Host.Log.Split("VR started (OpenVR Display)").Length - 1);
            }
            finally
            {
                OpenMenu(false);
            }
        }

        [Fact]
        public void AfterASteamVrRestartTheOverlaysAreFoundOrCreatedInTheNewSession()
        {
            Start();
            // Starting the SteamVR host again while the mod runs makes its overlay stop working;
            // the next frame drops the display and logs the restart.
            SteamVrHost.Start();
            EngineHost.RunFrame();
            Assert.Contains("Restarting the SteamVR overlay because it stopped working", Host.Log);
            Assert.Null(Host.Runtime.Display);
            // An overlay with the panel's key is there already: it is taken, not refused as a key in use.
            ulong handle = 0UL;
            // A left-over overlay is created under the panel's key before the mod retries.
            OpenVR.Overlay.CreateOverlay(Panel, "left over", ref handle);
            // One 5 s frame passes the retry wait at once, and the frame time is set back to 1/90
            // s afterwards.
            EngineHost.FrameTime = 5f; // past the retry wait
            try
            {
                EngineHost.RunFrame();
            }
            finally
            {
                EngineHost.FrameTime = 1f / 90f;
            }
            // The left-over handle is reused for the panel.
            Assert.Equal(handle, Overlay().Handle);
            Assert.True(Overlay().Shown);
            Assert.Equal(Host.Runtime.Capture.Texture.GetNativeTexturePtr(), Overlay().Texture.handle);
            // The total is the panel, fill and FPS overlays plus one per HUD layer, the same keys
            // the first test checks.
            Assert.Equal(3 + HudLayers.All.Length, SteamVrHost.Overlays.Count);
        }
    }
}
