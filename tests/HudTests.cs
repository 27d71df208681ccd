using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CG.Client.Player.HUD;
using CG.Game.Player;
using CG.Input;
using UI.MainHUD;
using UI.PilotHUD;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Valve.VR;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    public class HudTests
    {
        private static readonly Color32 Green = new Color32(90, 230, 90, 255);
        private static readonly Color32 Yellow = new Color32(255, 210, 60, 255);
        private static readonly Color32 Red = new Color32(255, 80, 70, 255);
        private static readonly Color32 White = new Color32(240, 240, 240, 255);

        /// <summary>Starts with the given settings.</summary>
        private static void Start(string settings = "")
        {
            Host.Start(game => Host.WriteConfig(game, settings));
        }

        /// <summary>The game's HUD hosts and turret screen, optionally with the player at a turret, found by the layers.</summary>
        private static void BuildHud(bool inTurret, Action<PlayerHUD, HUD_WeaponControlScreen> change = null)
        {
            PlayerHUD hud = GameScene.BuildHud<PlayerHUD>();
            GameScene.BuildHud<ClassAbilityDisplay>();
            GameScene.BuildHud<ShipInfoHUD>();
            GameScene.BuildHud<MissionListUIController>();
            GameScene.BuildHud<WeaponHUD>();
            HUD_WeaponControlScreen screen = GameScene.BuildTurretScreen();
            change?.Invoke(hud, screen);
            if (inTurret)
            {
                LocalPlayer.I.EnterTurret(GameScene.BuildTurret(Vector3.zero, Quaternion.identity));
            }
            // The layers look for their hosts at most once a second.
            EngineHost.RunFrames(91);
        }

        private static RectInt CopyRect(HudLayer layer)
        {
            Rect uv = layer.UvRect;
            return new RectInt(Mathf.RoundToInt(uv.x * Screen.width), Mathf.RoundToInt(uv.y * Screen.height),
                Mathf.RoundToInt(uv.width * Screen.width), Mathf.RoundToInt(uv.height * Screen.height));
        }

        private static List<DrawCall> Copies(HudLayer layer) => DrawLog.Calls.Where(c => c.Kind == DrawKind.Blit
            && c.Source == Host.Runtime.Capture.Texture && c.Target != null && c.Target == layer.CopyTexture).ToList();

        private static SteamVrOverlay Overlay(HudLayer layer) => SteamVrHost.GetOverlay(HudLayers.OverlayKey(layer));

        private static Color32[] ReadBack(Texture texture)
        {
            Color32[] pixels = null;
            AsyncGPUReadback.Request(texture, 0, TextureFormat.RGBA32, r => pixels = r.GetData<Color32>().ToArray());
            EngineHost.RunFrame();
            return pixels;
        }

        [Fact]
        public void HudPiecesAreCopiedOutOfTheUiCutFromItAndShownHeadLocked()
        {
            Start();
            BuildHud(inTurret: true);

            HudLayer[] layers = HudLayers.All;
            Assert.All(layers, layer => Assert.True(layer.Extracting, layer.Id));
            // One copy per piece in the runtime's order, every copy before the first cut, one cut per piece.
            List<DrawCall> calls = DrawLog.Calls;
            List<DrawCall> copies = layers.SelectMany(Copies).ToList();
            Assert.Equal(layers.Select(l => l.CopyTexture), copies.Select(c => (Texture)c.Target));
            List<DrawCall> cuts = calls.Where(c => c.Kind == DrawKind.Mesh && c.Target == Host.Runtime.Capture.Texture
                && c.Material.name.EndsWith("cut-out")).ToList();
            Assert.Equal(layers.Length, cuts.Count);
            Assert.True(calls.IndexOf(copies.Last()) < calls.IndexOf(cuts.First()));

            // Ship status: the ShipInfo element (2%, 3% from the top, 16% x 8% of 1920x1080), padded 6 px and
            // snapped out to 16 px, is copied and cut over the same rectangle.
            var expected = new Rect(32f / 1920f, 944f / 1080f, 320f / 1920f, 112f / 1080f);
            DrawCall copy = Copies(HudLayers.ShipStatus).Single();
            Assert.Equal(expected, new Rect(copy.Offset.x, copy.Offset.y, copy.Scale.x, copy.Scale.y));
            // The cut is the unit quad (-0.5..0.5) moved to the rectangle's centre and scaled to its size.
            Matrix4x4 cut = cuts.Single(c => c.Material.name.Contains(" shipstatus ")).Matrix;
            Assert.Equal(expected.center, new Vector2(cut.m03, cut.m13));
            Assert.Equal(expected.size, new Vector2(cut.m00, cut.m11));

            // Each piece is its own head-locked overlay with its copy; ship status sits at its angles and
            // distance, as big as it looks on the panel times its size setting.
            foreach (HudLayer layer in layers)
            {
                SteamVrOverlay overlay = Overlay(layer);
                Assert.True(overlay.Shown, layer.Id);
                Assert.Equal(layer.CopyTexture.GetNativeTexturePtr(), overlay.Texture.handle);
            }
            LayerPlacement placement = HudLayers.ShipStatus.Placement;
            float d = placement.Distance.Value;
            float yaw = placement.LeftRight.Value * Mathf.Deg2Rad, pitch = placement.UpDown.Value * Mathf.Deg2Rad;
            HmdMatrix34_t pose = Overlay(HudLayers.ShipStatus).Transform;
            Assert.Equal(d * Mathf.Cos(pitch) * Mathf.Sin(yaw), pose.m3, 4);
            Assert.Equal(d * Mathf.Sin(pitch), pose.m7, 4);
            Assert.Equal(-d * Mathf.Cos(pitch) * Mathf.Cos(yaw), pose.m11, 4);
            Assert.Equal(320f / 1920f * placement.Size.Value * PanelLayout.WidthMeters / PanelLayout.Distance,
                Overlay(HudLayers.ShipStatus).WidthInMeters / d, 4);
        }

        [Fact]
        public void PiecesStayOnTheUiOutsideATurretInAMenuOrWithFollowsHeadOffAndTheCopyOnlyGrowsWhileUnbroken()
        {
            Start();
            BuildHud(inTurret: false);
            HudLayer ship = HudLayers.ShipStatus;
            Assert.True(ship.Extracting);
            Assert.False(HudLayers.TurretCrosshair.Extracting);
            Assert.False(HudLayers.TurretReadouts.Extracting);

            // Content that moves right while extracting widens the copy; moving back keeps it and its texture.
            RectInt before = CopyRect(ship);
            VisualElement info = UnityEngine.Object.FindObjectOfType<ShipInfoHUD>().Doc.rootVisualElement.Q("ShipInfo");
            info.style.left = Length.Percent(5f);
            EngineHost.RunFrame();
            RectInt grown = CopyRect(ship);
            Assert.Equal(before.xMin, grown.xMin);
            Assert.True(grown.xMax > before.xMax);
            Texture texture = ship.CopyTexture;
            info.style.left = Length.Percent(2f);
            EngineHost.RunFrame();
            Assert.Equal(grown, CopyRect(ship));
            Assert.Same(texture, ship.CopyTexture);

            var menu = new object();
            try
            {
                // A menu (the cursor shown and free) stops every piece; after it the copy starts afresh.
                InputService.Instance.CursorVisibilityControl.AddSource(menu);
                EngineHost.RunFrame();
                Assert.All(HudLayers.All, layer => Assert.False(layer.Extracting, layer.Id));
                Assert.DoesNotContain(DrawLog.Calls, c => c.Material != null && c.Material.name.EndsWith("cut-out"));
                InputService.Instance.CursorVisibilityControl.RemoveSource(menu);
                EngineHost.RunFrame();
                Assert.Equal(before, CopyRect(ship));

                ship.Placement.FollowsHead.Value = false;
                EngineHost.RunFrame();
                Assert.False(ship.Extracting);
                Assert.False(Overlay(ship).Shown);
            }
            finally
            {
                InputService.Instance.CursorVisibilityControl.RemoveSource(menu);
                ship.Placement.FollowsHead.Value = true;
            }
        }

        [Fact]
        public void ARuntimeRebuiltAfterTheGameDestroyedItStillCutsThePieces()
        {
            Start();
            BuildHud(inTurret: false);
            UnityEngine.Object.Destroy(Host.Runtime.gameObject);
            EngineHost.RunFrames(5);
            Assert.True(HudLayers.ShipStatus.Extracting);
            Assert.Contains(DrawLog.Calls, c => c.Material != null && c.Material.name == "VoidCrewVRUIFix shipstatus cut-out");
        }

        [Fact]
        public void OnlyVisibleReadableContentCountsAndTheCrosshairCoversItsFixedFrame()
        {
            Start();
            BuildHud(inTurret: true, change: (hud, screen) =>
            {
                // Hidden keybinds, a box over most of the screen, and a readout faded out by its canvas group.
                VisualElement root = hud.Doc.rootVisualElement;
                root.Q("KeybindsContainer").style.display = DisplayStyle.None;
                var scenery = new VisualElement();
                scenery.style.width = 1400f;
                scenery.style.height = 800f;
                scenery.style.backgroundColor = Color.black;
                root.Q("LocalPlayerContainer").Add(scenery);
                screen.transform.Find("_MagazineRenderer/WeaponDataGizmo").gameObject.AddComponent<CanvasGroup>().alpha = 0f;
            });

            // Player HUD: LocalPlayerContainer (2..20% across, 78..96% down) and ClassAbilityContainer (21..27%,
            // 86..96%), padded 6 px and snapped to 16 px.
            Assert.Equal(new RectInt(32, 32, 496, 224), CopyRect(HudLayers.PlayerHud));
            // Turret readouts: the pieces from 310 to 1390 px across (the weapon data, to 1630, is faded out) and
            // 50 to 170 px up, padded 4 px and snapped to 8 px.
            Assert.Equal(new RectInt(304, 40, 1096, 136), CopyRect(HudLayers.TurretReadouts));
            // Crosshair: the turret screen's 780x440 frame around the middle of the screen.
            Assert.Equal(new RectInt(560, 312, 800, 456), CopyRect(HudLayers.TurretCrosshair));
        }

        [Fact]
        public void AChangedPieceIsPreviewedForSixSecondsWithItsNamedPlaceholderNearerThanThePanel()
        {
            Start();
            HudLayer objectives = HudLayers.Objectives;
            LayerPlacement placement = objectives.Placement;
            float distance = placement.Distance.Value;
            try
            {
                // No objectives on screen: the change shows the placeholder, kept nearer than the panel.
                placement.Distance.Value = 3f;
                EngineHost.RunFrame();
                Assert.False(objectives.Extracting);
                Texture placeholder = objectives.DisplayTexture;
                SteamVrOverlay overlay = Overlay(objectives);
                Assert.True(overlay.Shown);
                Assert.Equal(placeholder.GetNativeTexturePtr(), overlay.Texture.handle);
                Vector3 at = new Vector3(overlay.Transform.m3, overlay.Transform.m7, overlay.Transform.m11);
                Assert.Equal(0.85f * PanelLayout.Distance, at.magnitude, 4);

                // Its name in light pixels, centred at scale 6 inside a light 3 px frame.
                Color32[] pixels = ReadBack(placeholder);
                int w = placeholder.width, h = placeholder.height;
                var label = new Color32[w * h];
                PixelFont.Draw(label, w, h, "OBJECTIVES", (w - PixelFont.Width("OBJECTIVES", 6)) / 2, (h - 42) / 2, 6,
                    new Color32(230, 230, 230, 255));
                for (int y = 3; y < h - 3; y++)
                {
                    for (int x = 3; x < w - 3; x++)
                    {
                        Assert.Equal(label[y * w + x].a != 0, pixels[y * w + x].r > 200);
                    }
                }
                Assert.Equal(230, pixels[1].r);

                placement.Distance.Value = distance;
                EngineHost.RunFrames(541);
                Assert.Null(objectives.DisplayTexture);
                Assert.False(Overlay(objectives).Shown);

                // While the Modify UI window edits a piece, every piece shows, the others dimmed.
                LayerPlacement.Editing = true;
                LayerPlacement.Selected = placement;
                EngineHost.RunFrame();
                Assert.Same(placeholder, objectives.DisplayTexture);
                Assert.Equal(1f, Overlay(objectives).Alpha);
                Assert.True(Overlay(HudLayers.WeaponStats).Shown);
                Assert.Equal(0.45f, Overlay(HudLayers.WeaponStats).Alpha);
            }
            finally
            {
                LayerPlacement.Editing = false;
                LayerPlacement.Selected = null;
                placement.Distance.Value = distance;
            }
        }

        [Fact]
        public void InTheInGamePanelThePicturesAreDrawnAfterThePanelWithTheFpsCounterOnTop()
        {
            Start("[General]\nUI Display Mode = InGamePanel\n[Performance]\nFPS Counter In Headset = true\n");
            BuildHud(inTurret: true);
            Assert.IsType<InGamePanelDisplay>(Host.Runtime.Display);

            // The first eye's pass: the panel, the six pieces in the runtime's order, and the counter last.
            List<DrawCall> pass = DrawLog.Calls.Where(c => c.Kind == DrawKind.Mesh && c.Buffer != null
                && c.Buffer.EndsWith("pass 0") && c.Material.name.StartsWith("VoidCrewVRUIFix")).ToList();
            var expected = new List<Texture> { Host.Runtime.Capture.Texture };
            expected.AddRange(HudLayers.All.Select(l => l.CopyTexture));
            expected.Add(Host.Runtime.Fps.Texture);
            Assert.Equal(expected, pass.Select(c => c.Texture));
        }

        [Fact]
        public void FpsCounterShowsTheMeasuredRateInTheColourItsRuleGives()
        {
            float frameTime = EngineHost.FrameTime;
            try
            {
                EngineHost.HeadsetRefreshRate = 120f;
                EngineHost.FrameTime = 1f / 60f;
                Start("[Performance]\nFPS Counter In Headset = true\n");
                // "-- FPS" in white until the first half second is measured, then 60 at 120 Hz: yellow.
                Assert.Equal(Drawn("-- FPS", White), ((Texture2D)Host.Runtime.Fps.Texture).GetPixels32());
                EngineHost.RunFrames(60);
                Assert.Equal(60, Host.Runtime.Fps.LastFps);
                Texture2D texture = (Texture2D)Host.Runtime.Fps.Texture;
                Assert.Equal(Drawn("60 FPS", Yellow), texture.GetPixels32());
                SteamVrOverlay overlay = SteamVrHost.GetOverlay(HudLayers.FpsOverlayKey);
                Assert.True(overlay.Shown);
                Assert.Equal(texture.GetNativeTexturePtr(), overlay.Texture.handle);
            }
            finally
            {
                EngineHost.FrameTime = frameTime;
                EngineHost.HeadsetRefreshRate = 0f;
            }
        }

        /// <summary>The counter's 176x40 texture: text centred at scale 4, 6 px up, on a plate 6 px wider each side.</summary>
        private static Color32[] Drawn(string text, Color32 colour)
        {
            var pixels = new Color32[176 * 40];
            int width = PixelFont.Width(text, 4), left = (176 - width) / 2;
            for (int i = 0; i < pixels.Length; i++)
            {
                int x = i % 176;
                pixels[i] = x >= left - 6 && x < left + width + 6 ? new Color32(0, 0, 0, 150) : new Color32(0, 0, 0, 0);
            }
            PixelFont.Draw(pixels, 176, 40, text, left, 6, 4, colour);
            return pixels;
        }

        [Fact]
        public void FpsColourIsJudgedAgainstTheHeadsetRefreshRateAndTheCounterHidesWhenOff()
        {
            float frameTime = EngineHost.FrameTime;
            try
            {
                Start("[Performance]\nFPS Counter In Headset = true\n");
                // Green from 90% of 100 Hz, yellow from 45%, red below; white when the rate is not reported.
                var cases = new (float Refresh, int Fps, Color32 Colour)[]
                {
                    (100f, 90, Green), (100f, 89, Yellow), (100f, 45, Yellow), (100f, 44, Red), (0f, 44, White),
                };
                foreach (var (refresh, fps, colour) in cases)
                {
                    EngineHost.HeadsetRefreshRate = refresh;
                    EngineHost.FrameTime = 1f / fps;
                    EngineHost.RunFrames(fps * 3 / 2);
                    Assert.Equal(fps, Host.Runtime.Fps.LastFps);
                    Color32[] pixels = ((Texture2D)Host.Runtime.Fps.Texture).GetPixels32();
                    Assert.Equal(colour, pixels.First(p => p.a == 255));
                }

                Settings.ShowFpsCounter.Value = false;
                EngineHost.RunFrame();
                Assert.Null(Host.Runtime.Fps.Texture);
                Assert.False(SteamVrHost.GetOverlay(HudLayers.FpsOverlayKey).Shown);
            }
            finally
            {
                EngineHost.FrameTime = frameTime;
                EngineHost.HeadsetRefreshRate = 0f;
            }
        }

        private static Color32[] Text(string text, int width, int height, int x = 0, int y = 0, int scale = 1)
        {
            var pixels = new Color32[width * height];
            PixelFont.Draw(pixels, width, height, text, x, y, scale, Green);
            return pixels;
        }

        [Fact]
        public void PixelFontFitsTheLongestCounterTextHasEveryCharacterItDrawsAndClipsAtTheEdges()
        {
            // "999 FPS" at scale 4 fills the counter's 176 px less 6 px padding each side.
            Assert.Equal(164, PixelFont.Width("999 FPS", 4));
            // Glyphs are 7 px tall and row 0 is the bottom: an F's bar is on the left over rows 1..7, its arm on top.
            Color32[] f = Text("F", 5, 9, y: 1);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, Enumerable.Range(0, 9).Where(y => f[y * 5].a != 0));
            Assert.All(Enumerable.Range(35, 5), i => Assert.NotEqual(0, f[i].a));
            Assert.Equal(0, f[9].a);

            // Every character of the counter and the placeholder names draws, each its own shape.
            var shapes = new HashSet<string>();
            foreach (char c in "0123456789-FPSHUDSHIPOBJECTIVESCROSSHAIRTURRETSTATS".Distinct())
            {
                string shape = new string(Text(c.ToString(), 5, 7).Select(p => p.a != 0 ? '#' : '.').ToArray());
                Assert.True(shape.Contains('#') && shapes.Add(shape), "'" + c + "' is blank or like another");
            }

            // A character the font lacks is a blank of the same width; text off the edges is clipped.
            Assert.Equal(Text("1 1", 20, 7), Text("1~1", 20, 7));
            Assert.Contains(Text("88", 8, 8, -3, -6, 2), p => p.a != 0);
            Assert.Contains(Text("88", 8, 8, 4, 6, 2), p => p.a != 0);
        }
    }
}
