/*
 * Tests that start the game through Host with the headset on, drive the game's own methods (camera
 * projections, interaction and ping searches, turret aim, the ping wheel, terminals, the intro
 * video and the turret screen) and check what the plugin's patches make of them against the
 * panel's geometry. Each test begins with Host.Start, which ends the previous start first, so no
 * test relies on another's scene, runtime or patches. Tests that add a menu cursor source remove
 * it in a finally block.
 */
using System;
using System.Linq;
using CG.Client.Player.HUD;
using CG.Client.Player.Interactions;
using CG.Game.Player;
using CG.Input;
using Opsive.UltimateCharacterController.FirstPersonController.Camera.ViewTypes;
using UI.Ping;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.Video;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    /// <summary>
    /// The fixes that run when the game calls a patched method, with the headset on. The default panel is 51° wide
    /// at 1.2 m with its centre 0.1 m below the eyes, so the head aims 0.1/1.2 below where it looks.
    /// </summary>
    public class InGameFixesTests
    {
        /// <summary>
        /// Half the panel's width at 1.2 m for a 51° field: 1.2 × tan 25.5° ≈ 1.2 × 0.477 ≈ 0.572
        /// m.
        /// </summary>
        private static readonly float HalfWidth = 1.2f * Mathf.Tan(25.5f * Mathf.Deg2Rad);
        /// <summary>
        /// The 1920x1080 window's aspect gives the half height: 0.572 × 0.5625 ≈ 0.322 m.
        /// </summary>
        private static readonly float HalfHeight = HalfWidth * 1080f / 1920f;

        /// <summary>Where the head aims when turned <paramref name="yaw"/> degrees right: at the panel's centre.</summary>
        private static Vector3 Gaze(float yaw) => Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, -0.1f / 1.2f, 1f).normalized;

        /// <summary>
        /// Compares by the length of the difference, 1 cm by default, so small float error in
        /// projections passes.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
            Assert.True((expected - actual).magnitude < tolerance, $"expected {expected:F3}, got {actual:F3}");

        /// <summary>
        /// Queues a single relative mouse movement and runs one frame so the Input System delivers
        /// it; the tests below expect a delta of 10 across to turn the view 10°.
        /// </summary>
        private static void MoveMouse(Vector2 delta)
        {
            using (StateEvent.From(Mouse.current, out InputEventPtr e))
            {
                Mouse.current.delta.WriteValueIntoEvent(delta, e);
                InputSystem.QueueEvent(e);
            }
            EngineHost.RunFrame();
        }

        [Fact]
        public void MarkersScreenPointsAndMouseRaysOfThePlayerCameraAnswerForThePanel()
        {
            // With the head straight ahead the player camera answers as if it were the panel,
            // which spans ±HalfWidth across and HalfHeight above and below its centre 0.1 m down.
            Host.Start();
            Camera camera = Host.Camera;
            // The panel's top-left corner should land on viewport (0, 1) and screen (0, 1080),
            // keeping its 1.2 m depth.
            var topLeft = new Vector3(-HalfWidth, -0.1f + HalfHeight, 1.2f);
            Near(new Vector3(0f, 1f, 1.2f), camera.WorldToViewportPoint(topLeft));
            Near(new Vector3(0f, 1080f, 1.2f), camera.WorldToScreenPoint(topLeft), 0.5f);
            // The reverse mapping: screen (1920, 0) at depth 1.2 is the panel's bottom-right
            // corner.
            Near(new Vector3(HalfWidth, -0.1f - HalfHeight, 1.2f), camera.ScreenToWorldPoint(new Vector3(1920f, 0f, 1.2f)));
            // A ray through the window's centre leaves along Gaze(0), 0.1/1.2 below straight
            // ahead.
            Near(Gaze(0f), camera.ScreenPointToRay(new Vector3(960f, 540f, 0f)).direction);
        }

        [Fact]
        public void MarkersFollowTheHeadWhileOtherCamerasAndTheEyesKeepTheEnginesAnswer()
        {
            Host.Start();
            // Turning the head 30° carries the panel with it, so the turned panel centre is still
            // the viewport's centre.
            EngineHost.HeadRotation = Quaternion.Euler(0f, 30f, 0f);
            EngineHost.RunFrame();
            Near(new Vector3(0.5f, 0.5f, 1.2f), Host.Camera.WorldToViewportPoint(Quaternion.Euler(0f, 30f, 0f) * new Vector3(0f, -0.1f, 1.2f)));

            var ahead = new Vector3(0f, 0f, 2f);
            // A camera other than the player camera is left to the engine: a point 2 m straight
            // ahead is centred.
            Camera other = new GameObject("Other Camera").AddComponent<Camera>();
            Near(new Vector3(0.5f, 0.5f, 2f), other.WorldToViewportPoint(ahead));
            // The eye-specific overload also keeps the engine's answer; the panel's 0.1 m drop
            // would move y off 0.5.
            Assert.Equal(0.5f, Host.Camera.WorldToViewportPoint(ahead, Camera.MonoOrStereoscopicEye.Left).y, 3);
        }

        [Fact]
        public void SearchesAndTheWeaponsCrosshairPointWhereTheHeadLooksAndTheCameraIsTurnedBack()
        {
            Host.Start();
            EngineHost.HeadRotation = Quaternion.Euler(0f, 30f, 0f);
            EngineHost.RunFrame();
            // Both searches record the direction they cast in, so the test can read where the head
            // aim pointed them.
            var interactions = LocalPlayer.I.GetComponent<RaycastHandler>();
            interactions.FindInteractable();
            var quickPing = new PingAbility { Definition = ScriptableObject.CreateInstance<PingDefinition>() };
            quickPing.GetPingInfo();

            Near(Gaze(30f), interactions.LastDirection);
            Near(Gaze(30f), quickPing.LastDirection);
            Near(Gaze(30f), new FirstPerson().GetCrosshairsDeltaRotation() * Vector3.forward);
            // Each search turns the camera to the head's direction only for its own call;
            // afterwards it faces straight ahead again.
            Near(Vector3.forward, Host.Camera.transform.forward, 0.0001f);
        }

        [Fact]
        public void AGameSearchThatThrowsStillTurnsTheCameraBackAndAnOpenMenuStopsTheHeadAim()
        {
            Host.Start();
            EngineHost.HeadRotation = Quaternion.Euler(0f, 30f, 0f);
            EngineHost.RunFrame();
            var interactions = LocalPlayer.I.GetComponent<RaycastHandler>();

            // A quick ping without its definition throws inside the game's method.
            Assert.Throws<NullReferenceException>(() => new PingAbility().GetPingInfo());
            // The camera is turned back even though the game's method threw, and a later search
            // still aims with the head.
            Near(Vector3.forward, Host.Camera.transform.forward, 0.0001f);
            interactions.FindInteractable();
            Near(Gaze(30f), interactions.LastDirection);

            var menu = new object();
            // A cursor source stands for an open menu; while it is held, searches use the camera's
            // own forward.
            InputService.Instance.CursorVisibilityControl.AddSource(menu);
            try
            {
                EngineHost.RunFrame();
                interactions.FindInteractable();
                Near(Vector3.forward, interactions.LastDirection);
            }
            finally
            {
                InputService.Instance.CursorVisibilityControl.RemoveSource(menu);
            }
        }

        [Fact]
        public void TheTurretAimsThroughTheCrosshairWhereTheHeadLooksAndTheMouseTurnsTheView()
        {
            Host.Start();
            // The turret screen must exist for the crosshair layer to find it.
            GameScene.BuildTurretScreen();
            TurretChair chair = GameScene.BuildTurret(new Vector3(0f, 0f, 3f), Quaternion.identity);
            Transform pivot = chair.Turret.ActiveOutsideElementCollection.Pivot.transform;
            LocalPlayer.I.EnterTurret(chair);
            EngineHost.HeadRotation = Quaternion.Euler(0f, 30f, 0f);
            // The crosshair layer looks for the turret screen once a second; it sits 1° up from the view.
            Host.RunSeconds(1f);
            // Euler x of −1 tilts the pivot 1° up, matching the crosshair's offset, at the head's
            // 30° yaw.
            Near(Quaternion.Euler(-1f, 30f, 0f) * Vector3.forward, pivot.forward);
            Assert.True(TurretAim.Steering);

            // The view turns 10° with the mouse and the turret follows it.
            MoveMouse(new Vector2(10f, 0f));
            EngineHost.RunFrame();
            // The view alone turns 10° with the mouse; the head's 30° adds on top, so the pivot
            // ends at 40° across.
            Near(Quaternion.Euler(0f, 10f, 0f) * Vector3.forward, Host.Camera.transform.forward);
            Near(Quaternion.Euler(-1f, 40f, 0f) * Vector3.forward, pivot.forward);
        }

        [Fact]
        public void WithoutHeadAimTheGameAimsTheTurretWithTheMouse()
        {
            Host.Start();
            TurretChair chair = GameScene.BuildTurret(new Vector3(0f, 0f, 3f), Quaternion.identity);
            LocalPlayer.I.EnterTurret(chair);
            EngineHost.HeadRotation = Quaternion.Euler(0f, 30f, 0f);
            // With head aim off, the 30° head turn is ignored and the pivot follows only the 10°
            // mouse turn.
            Settings.AimWithHead.Value = false;
            EngineHost.RunFrames(2);
            MoveMouse(new Vector2(10f, 0f));
            Near(Quaternion.Euler(0f, 10f, 0f) * Vector3.forward, chair.Turret.ActiveOutsideElementCollection.Pivot.transform.forward);
        }

        [Fact]
        public void AHeldPingWheelFollowsTheGazeAndItsBackdropIsClearedUntilTheSettingIsTurnedOff()
        {
            Host.Start();
            PingComponent target = new GameObject("Target").AddComponent<PingComponent>();
            // The target sits 3 m along the gaze that the head turn below will produce.
            target.transform.position = Gaze(30f) * 3f;
            PingMenu menu = GameScene.BuildPingMenu(ScriptableObject.CreateInstance<PingDefinition>());
            VisualElement backdrop = menu.RadialMenu.Q("Background");
            menu.Open();
            EngineHost.RunFrame();
            // The wheel's first manipulator stays disabled until the head has been turned and a
            // quarter second has passed.
            Assert.False(menu.RadialMenu.manipulators[0].Enabled);
            Assert.True(HeadAim.Aiming);
            // The backdrop is cleared to alpha 0 while the wheel is held in VR.
            Assert.Equal(0f, backdrop.resolvedStyle.backgroundColor.a);

            EngineHost.HeadRotation = Quaternion.Euler(0f, 30f, 0f);
            Host.RunSeconds(0.25f);
            Assert.True(menu.RadialMenu.manipulators[0].Enabled);
            menu.Close();
            // Closing the wheel sends the ping to the object the gaze was on.
            Assert.Same(target, menu.SentPing.Item);

            Settings.HideWheelBackdrop.Value = false;
            // Turning the setting off restores the 0.6 alpha without running a frame.
            Assert.Equal(0.6f, backdrop.resolvedStyle.backgroundColor.a, 3);
        }

        [Fact]
        public void TheWheelsBackdropComesBackWhenVrStopsAndAWheelShownOutsideVrKeepsIt()
        {
            Host.Start();
            PingMenu menu = GameScene.BuildPingMenu(ScriptableObject.CreateInstance<PingDefinition>());
            VisualElement backdrop = menu.RadialMenu.Q("Background");
            menu.Open();
            EngineHost.RunFrame();
            Assert.Equal(0f, backdrop.resolvedStyle.backgroundColor.a);

            // Taking the headset off restores the backdrop, and a wheel opened again outside VR
            // keeps it for the following frames.
            EngineHost.XrDeviceActive = false;
            EngineHost.RunFrame();
            Assert.Equal(0.6f, backdrop.resolvedStyle.backgroundColor.a, 3);
            menu.Close();
            menu.Open();
            EngineHost.RunFrames(2);
            Assert.Equal(0.6f, backdrop.resolvedStyle.backgroundColor.a, 3);
        }

        [Fact]
        public void TerminalScreensStayOnTheirTerminalsWithTheUiPanelOnThem()
        {
            Host.Start();
            // Terminals 1 m ahead and 0.1 m up, level with the eyes rather than the panel's lower
            // centre.
            var terminal = GameScene.BuildTerminal(new Vector3(0f, 0.1f, 1f), Quaternion.identity);
            var shipTerminal = GameScene.BuildShipTerminal(new Vector3(0f, 0.1f, 1f), Quaternion.identity);
            shipTerminal.Enter();
            terminal.Enter();
            Host.RunSeconds(1f);

            Assert.Same(terminal.transform, terminal.worldSpaceUI.transform.parent);
            // The ship terminal's UI sits under an object named WorldUiPanel.
            Assert.Equal("WorldUiPanel", shipTerminal.GetComponentInChildren<CG.Client.UI.Terminals.WorldSpaceUI>().transform.parent.name);
            Assert.True(terminal.navigatableUI.Entered);
            Assert.True(terminal.Fov > 0f);
            // The 0.8 m wide screen 1 m ahead: the panel is 1 m away, 2 atan(0.4) wide.
            Assert.True(PanelLayout.OnTerminalScreen);
            Assert.Equal(1f, PanelLayout.Distance, 3);
            Assert.Equal(43.6f, PanelLayout.WidthDegrees, 1);
        }

        [Fact]
        public void TheHeadAnchoredPanelStaysOffTheScreenThePointerMeetsTheScreenAndLeavingTakesThePanelOff()
        {
            Host.Start();
            // With the panel anchored to the head it is not moved onto the terminal's screen.
            Settings.Anchor.Value = PanelAnchor.Head;
            var terminal = GameScene.BuildTerminal(new Vector3(0f, 0.1f, 1f), Quaternion.identity);
            terminal.Enter();
            Host.RunSeconds(1f);
            Assert.False(PanelLayout.OnTerminalScreen);

            // The window's centre shows 0.1/1.2 below ahead, which meets the screen 0.183 m below its centre:
            // 0.907 of its 1080 pixels down from its top (y counts up from the window's bottom edge).
            var pointer = new PointerEventData(EventSystem.current) { position = new Vector2(960f, 540f) };
            terminal.worldSpaceUI.TransformPointerEvent(pointer);
            // 0.907 of 1080 from the top leaves 1080 × 0.093 ≈ 100 pixels above the bottom edge.
            Near(new Vector3(960f, 100f, 0f), pointer.position, 0.5f);

            Settings.Anchor.Value = PanelAnchor.GameCamera;
            EngineHost.RunFrame();
            // Anchoring to the game camera puts the panel on the screen, and leaving the terminal
            // takes it off.
            Assert.True(PanelLayout.OnTerminalScreen);
            terminal.Exit();
            EngineHost.RunFrame();
            Assert.False(PanelLayout.OnTerminalScreen);
        }

        [Fact]
        public void TheIntroVideoIsShownOnThePanelWhilePlayingAndItsTextureFreedWhenThePlayerIsGone()
        {
            Host.Start();
            VideoSwitcher switcher = GameScene.BuildIntroVideo();
            VideoPlayer player = switcher.GetComponent<VideoPlayer>();
            // One frame lets the fix switch the player to a render texture and show it on its own
            // canvas.
            EngineHost.RunFrame();
            RenderTexture texture = player.targetTexture;
            // FindObjectsOfTypeAll also finds the canvas while it is disabled.
            Canvas canvas = Resources.FindObjectsOfTypeAll<Canvas>().Single(c => c.name == "VoidCrewVRUIFix_IntroVideo");
            RawImage image = canvas.GetComponentInChildren<RawImage>(true);
            Assert.Equal(VideoRenderMode.RenderTexture, player.renderMode);
            Assert.Same(texture, image.texture);
            Assert.True(canvas.enabled);

            player.Stop();
            EngineHost.RunFrame();
            // Stopping the video hides the canvas while the player still exists.
            Assert.False(canvas.enabled);
            UnityEngine.Object.Destroy(switcher.gameObject);
            // Destroy takes effect at the end of a frame, so two frames let the player go and its
            // texture be released.
            EngineHost.RunFrames(2);
            // Unity's overloaded == reports a destroyed texture as null, which Assert.Null would
            // not.
            Assert.True(texture == null);
            Assert.Null(image.texture);
        }

        [Fact]
        public void TheTurretScreensBorderIsHidden()
        {
            Host.Start();
            HUD_WeaponControlScreen screen = GameScene.BuildTurretScreen();
            // The turret screen's border group is faded to alpha 0 as soon as the screen is built.
            Assert.Equal(0f, screen.GetComponentInChildren<CanvasGroup>().alpha);
        }

        [Fact]
        public void FixesTurnedOffLeaveTheGameAlone()
        {
            Host.Start();
            // The three fixes are turned off before anything is built, so none of them acts on the
            // new objects.
            Settings.AlignMarkersToPanel.Value = false;
            Settings.FixIntroVideo.Value = false;
            Settings.HideTurretScreenBorder.Value = false;
            VideoSwitcher switcher = GameScene.BuildIntroVideo();
            EngineHost.RunFrame();

            // The engine's own projection centres a point 2 m ahead, with no shift for the panel.
            Near(new Vector3(0.5f, 0.5f, 2f), Host.Camera.WorldToViewportPoint(new Vector3(0f, 0f, 2f)));
            Assert.Equal(VideoRenderMode.CameraNearPlane, switcher.GetComponent<VideoPlayer>().renderMode);
            Assert.Equal(1f, GameScene.BuildTurretScreen().GetComponentInChildren<CanvasGroup>().alpha);
        }
    }
}
