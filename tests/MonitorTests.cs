using System.Collections.Generic;
using System.Linq;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.XR;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    /// <summary>The monitor picture while in VR (DesktopView), read from what the engine drew on the window.</summary>
    public class MonitorTests
    {
        private static List<DrawCall> WindowDraws => DrawLog.Calls.Where(c => c.Target == null).ToList();

        /// <summary>Where a quad drawn on the window lands, in window fractions from the bottom-left corner.</summary>
        private static Rect WindowRect(Texture texture)
        {
            DrawCall draw = WindowDraws.Single(c => c.Kind == DrawKind.Mesh && c.Texture == texture);
            Matrix4x4 toClip = draw.Projection * draw.View * draw.Matrix;
            Vector3 min = toClip.MultiplyPoint(new Vector3(-0.5f, -0.5f, 0f)) * 0.5f + new Vector3(0.5f, 0.5f, 0f);
            Vector3 max = toClip.MultiplyPoint(new Vector3(0.5f, 0.5f, 0f)) * 0.5f + new Vector3(0.5f, 0.5f, 0f);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.002f, expected + 0.002f);

        private static void Near(Rect expected, Rect actual)
        {
            Near(expected.x, actual.x);
            Near(expected.y, actual.y);
            Near(expected.width, actual.width);
            Near(expected.height, actual.height);
        }

        private static DrawCall EyeBlit => WindowDraws.Single(c => c.Kind == DrawKind.Blit);

        [Fact]
        public void PanelViewPutsThePanelWherePanelLayoutAndTheTwoSettingsPutIt()
        {
            Host.Start();
            Settings.DesktopViewWidth.Value = 60f;
            Settings.DesktopViewHeight.Value = 10f;
            EngineHost.RunFrame();

            // The panel's centre seen from the right eye, 0.032 m right of the camera, as tangents.
            Vector2 panel = new Vector2(-0.032f, PanelLayout.HeightOffset) / PanelLayout.Distance;
            // The view: 60° wide in the window's shape, centred on the panel, aimed 10° above it.
            float halfWidth = Mathf.Tan(30f * Mathf.Deg2Rad), halfHeight = halfWidth / PanelLayout.Aspect;
            float viewY = Mathf.Tan(Mathf.Atan(panel.y) + 10f * Mathf.Deg2Rad);
            Near(new Rect(0.5f - PanelLayout.TanHalfWidth / (2f * halfWidth),
                    0.5f + (panel.y - viewY - PanelLayout.TanHalfHeight) / (2f * halfHeight),
                    PanelLayout.TanHalfWidth / halfWidth, PanelLayout.TanHalfHeight / halfHeight),
                WindowRect(Host.Runtime.Capture.Texture));

            // That part of the right eye's image fills the window.
            float eye = Mathf.Tan(EngineHost.EyeFieldOfView * 0.5f * Mathf.Deg2Rad);
            Assert.Equal("XR eye 1", EyeBlit.Source.name);
            Near(halfWidth / eye, EyeBlit.Scale.x);
            Near(halfHeight / eye, EyeBlit.Scale.y);
            Near((panel.x - halfWidth + eye) / (2f * eye), EyeBlit.Offset.x);
            Near((viewY - halfHeight + eye) / (2f * eye), EyeBlit.Offset.y);
        }

        [Fact]
        public void TheViewStaysWithinWhatTheHeadsetRenders()
        {
            Host.Start();
            float fieldOfView = EngineHost.EyeFieldOfView;
            try
            {
                EngineHost.EyeFieldOfView = 60f;
                Settings.DesktopViewWidth.Value = 170f;
                Settings.DesktopViewHeight.Value = 30f;
                EngineHost.RunFrame();

                // As wide as the eye's image, and aimed up only as far as its top edge.
                Near(1f, EyeBlit.Scale.x);
                Near(0f, EyeBlit.Offset.x);
                Near(1f, EyeBlit.Offset.y + EyeBlit.Scale.y);
                Near(PanelLayout.TanHalfWidth / Mathf.Tan(30f * Mathf.Deg2Rad), WindowRect(Host.Runtime.Capture.Texture).width);
            }
            finally
            {
                EngineHost.EyeFieldOfView = fieldOfView;
            }
        }

        [Fact]
        public void UiOnlyDrawsTheUiOverTheWholeWindowOnBlackAndTheInGamePanelsSceneImageIsNotDrawnOver()
        {
            Host.Start();
            Settings.DesktopView.Value = DesktopViewMode.UiOnly;
            // An open menu darkens behind it: a full-screen fill in the UI.
            Settings.MenuBackdropOpacity.Value = 0.6f;
            GameScene.BuildSettingsMenu().OnEnter();
            EngineHost.RunFrames(3);

            Texture ui = Host.Runtime.Capture.Texture;
            List<DrawCall> draws = WindowDraws;
            Assert.Equal(3, draws.Count);
            Assert.Equal(DrawKind.Clear, draws[0].Kind);
            Assert.Equal(Color.black, draws[0].Color);
            // The fill under the UI, as in the headset.
            Near(0.6f, draws[1].Color.a);
            Near(new Rect(0f, 0f, 1f, 1f), WindowRect(draws[1].Texture));
            Assert.Same(ui, draws[2].Texture);
            Near(new Rect(0f, 0f, 1f, 1f), WindowRect(ui));

            // The in-game panel draws the UI into the eye's image: PanelView shows it from there, UiOnly still needs it.
            Settings.DisplayMode.Value = UiDisplayMode.InGamePanel;
            EngineHost.RunFrames(2);
            Assert.IsType<InGamePanelDisplay>(Host.Runtime.Display);
            Assert.Contains(WindowDraws, c => c.Texture == ui);
            Settings.DesktopView.Value = DesktopViewMode.PanelView;
            EngineHost.RunFrame();
            Assert.Equal(DrawKind.Blit, WindowDraws.Single().Kind);
        }

        [Fact]
        public void F11TheHeadsetOffRuleAndHeadsetMirrorSwitchWhatTheWindowShows()
        {
            Host.Start();
            Settings.ClearDesktopEachFrame.Value = false;
            Host.Press(Key.F11);
            System.Array.Fill(BackBuffer.Pixels, new Color32(255, 255, 255, 255));
            EngineHost.RunFrame();
            Assert.False(Settings.DesktopViewOn.Value);
            Assert.Empty(WindowDraws);
            Assert.True(BackBuffer.Pixels.All(p => p.r + p.g + p.b == 0));

            // Taken off for two seconds, the picture comes back until the headset is worn again.
            EngineHost.HeadsetWorn = false;
            Host.RunSeconds(2.5f);
            Assert.NotEmpty(WindowDraws);
            EngineHost.HeadsetWorn = true;
            EngineHost.RunFrame();
            Assert.Empty(WindowDraws);

            Host.Press(Key.F11);
            Assert.True(Settings.DesktopViewOn.Value);
            Assert.NotEmpty(WindowDraws);
            Assert.False(XRSettings.showDeviceView);

            // HeadsetMirror hands the window to Unity's own mirror.
            Settings.DesktopView.Value = DesktopViewMode.HeadsetMirror;
            EngineHost.RunFrame();
            Assert.True(XRSettings.showDeviceView);
            Assert.Empty(WindowDraws);
        }

        [Fact]
        public void HudPiecesCutFromTheUiAreDrawnBackAtTheirPlacesOnThePanel()
        {
            Host.Start();
            GameScene.BuildHud<ShipInfoHUD>();
            // The layer looks for its source at most once a second.
            Host.RunSeconds(1.5f);

            HudLayer layer = HudLayers.ShipStatus;
            Assert.True(layer.Extracting);
            Rect panel = WindowRect(Host.Runtime.Capture.Texture);
            Rect uv = layer.UvRect;
            Near(new Rect(panel.x + uv.x * panel.width, panel.y + uv.y * panel.height, uv.width * panel.width, uv.height * panel.height),
                WindowRect(layer.CopyTexture));
        }
    }
}
