/*
 * Tests of the graphics fixes. Each test starts the host, runs frames, then checks DLSS
 * submissions, XR pass numbers, camera data, quality settings or HDRP's XR settings. Maintenance
 * is 50 frames, a little more than the 45-frame interval, so a run of that many frames contains at
 * least one maintenance pass. xUnit makes a new instance for each test and calls Dispose after it,
 * which resets the static DLSS, single-pass and jitter state the tests change.
 */
using System;
using System.Linq;
using HarmonyLib;
using UI.Settings;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UIElements;
using UnityEngine.XR;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    /// <summary>The graphics fixes: upscaling options, DLSS per eye and per camera, HDRP's VR settings, monitor V-Sync.</summary>
    public class GraphicsTests : IDisposable
    {
        // Maintenance runs twice a second, every 45 frames.
        private const int Maintenance = 50;

        public void Dispose()
        {
            HDDynamicResolutionPlatformCapabilities.DLSSDetected = false;
            XRSettings.SinglePass = false;
            SetXr(jitter: false);
        }

        /// <summary>The choices of Graphics > Upscaling in a Settings menu the game builds now.</summary>
        private static string[] Upscalers()
        {
            // The menu is new on each call, so the choices reflect the settings as they are at
            // that moment. The first DropdownField under the graphics panel is the one read.
            SettingsUIPanel menu = GameScene.BuildSettingsMenu();
            menu.OnInitialize();
            return menu.GetComponent<UIDocument>().rootVisualElement.Q("GraphicsSettingsPanel").Q<DropdownField>().choices.ToArray();
        }

        /// <summary>Another camera drawn into the headset.</summary>
        private static Camera HeadsetCamera(string name, float depth)
        {
            var camera = new GameObject(name).AddComponent<Camera>();
            // A camera with a lower depth is drawn earlier, so a depth of −1 puts it ahead of the
            // player camera.
            camera.depth = depth;
            camera.stereoTargetEye = StereoTargetEyeMask.Both;
            return camera;
        }

        /// <summary>The machine has DLSS and the player chose it for the player camera.</summary>
        private static void UseDlss()
        {
            HDDynamicResolutionPlatformCapabilities.DLSSDetected = true;
            Host.Camera.gameObject.AddComponent<HDAdditionalCameraData>().allowDeepLearningSuperSampling = true;
        }

        private static bool AllowsDlss(Camera camera) => camera.GetComponent<HDAdditionalCameraData>().allowDeepLearningSuperSampling;

        /// <summary>
        /// The multipass ids of each DLSS submission for the camera, in submission order.
        /// </summary>
        private static int[] Submitted(Camera camera) =>
            DLSSPass.Submitted.Where(s => s.camera == camera).Select(s => s.multipassId).ToArray();

        /// <summary>The numbers of the camera's passes in the last frame's XR layout.</summary>
        private static int[] Passes(Camera camera)
        {
            // The layout is private and static in XRSystem, so it is read by reflection.
            var layout = (XRLayout)AccessTools.Field(typeof(XRSystem), "s_Layout").GetValue(null);
            return layout.GetActivePasses().Where(p => p.Item1 == camera).Select(p => p.Item2.multipassId).ToArray();
        }

        private static GlobalXRSettings Xr =>
            ((HDRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).currentPlatformRenderPipelineSettings.xrSettings;

        /// <summary>Changes HDRP's VR settings the way the engine keeps them, in the asset.</summary>
        private static void SetXr(bool? mask = null, bool? jitter = null)
        {
            var asset = (HDRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
            var field = AccessTools.Field(typeof(HDRenderPipelineAsset), "m_RenderPipelineSettings");
            // RenderPipelineSettings is a struct, so the value is changed on a copy and written
            // back to the asset with SetValue. A null argument keeps the current value.
            var settings = (RenderPipelineSettings)field.GetValue(asset);
            settings.xrSettings.occlusionMesh = mask ?? settings.xrSettings.occlusionMesh;
            settings.xrSettings.cameraJitter = jitter ?? settings.xrSettings.cameraJitter;
            field.SetValue(asset, settings);
        }

        [Fact]
        public void UnderUuvrTheUpscalingOptionsFollowTheFixesSettings()
        {
            Host.Start();
            HDDynamicResolutionPlatformCapabilities.DLSSDetected = true;
            // With DLSS detected and default settings, DLSS is offered and FSR3 is not. With DLSS
            // disabled and FSR3 enabled, FSR3 takes its place.
            Assert.Equal(new[] { "None", "DLSS" }, Upscalers());

            Settings.DisableDlss.Value = true;
            Settings.DisableFsr3.Value = false;
            Assert.Equal(new[] { "None", "FSR3" }, Upscalers());
        }

        [Fact]
        public void DlssSeesEyeNumbersWhenAnotherCameraIsDrawnFirstAndTheF9ReportSaysSo()
        {
            Host.Start();
            // The sky camera takes XR passes 0 and 1, so the player camera's passes are 2 and 3.
            // DLSS still receives 0 and 1 as eye numbers, while the layout keeps 2 and 3.
            HeadsetCamera("Sky Camera", -1f);
            UseDlss();
            EngineHost.RunFrame();
            Assert.Equal(new[] { 0, 1 }, Submitted(Host.Camera));
            Assert.Equal(new[] { 2, 3 }, Passes(Host.Camera));

            Host.Press(Key.F9);
            Assert.Contains("DLSS: allowed, running on 'Main Camera' for 2 eyes per frame, rendering 1024x1024 per eye", Host.Log);
            Assert.Contains("(last: 'Main Camera' pass 3 -> eye 1)", Host.Log);
        }

        /// <summary>
        /// Used as a Harmony prefix with Priority.Last, so it runs after prefixes of higher
        /// priority and keeps SubmitCommands itself from running.
        /// </summary>
        private static void Throw() => throw new IndexOutOfRangeException("DLSS failed");

        [Fact]
        public void APassGetsItsOwnNumberBackWhenDlssThrows()
        {
            Host.Start();
            HeadsetCamera("Sky Camera", -1f);
            UseDlss();
            // RenumberedPasses is static and counts across tests, so the test checks the increase
            // from its value here.
            int before = DlssEyes.RenumberedPasses;
            var harmony = new Harmony("tests.dlss-throws");
            harmony.Patch(AccessTools.Method(typeof(DLSSPass.CameraState), "SubmitCommands"),
                prefix: new HarmonyMethod(typeof(GraphicsTests), nameof(Throw)) { priority = Priority.Last });
            try
            {
                EngineHost.RunFrame();
            }
            finally
            {
                // Unpatching in finally keeps the throwing prefix out of later tests even when the
                // frame fails.
                harmony.UnpatchAll("tests.dlss-throws");
            }
            Assert.Empty(Submitted(Host.Camera));
            // Both passes were renumbered, and despite the exception the layout holds 2 and 3
            // again.
            Assert.Equal(before + 2, DlssEyes.RenumberedPasses);
            Assert.Equal(new[] { 2, 3 }, Passes(Host.Camera));
        }

        [Fact]
        public void MatchingAndSinglePassPassesAreLeftAlone()
        {
            Host.Start();
            UseDlss();
            int before = DlssEyes.RenumberedPasses;
            EngineHost.RunFrame();
            // With no other camera, the player camera's passes are already 0 and 1, so none are
            // renumbered.
            Assert.Equal(new[] { 0, 1 }, Submitted(Host.Camera));

            // In single pass each camera has one pass. The sky camera takes 0, and the player
            // camera's pass 1 is submitted as it is, so the counter stays unchanged.
            XRSettings.SinglePass = true;
            HeadsetCamera("Sky Camera", -1f);
            EngineHost.RunFrame();
            Assert.Equal(new[] { 1 }, Submitted(Host.Camera));
            Assert.Equal(before, DlssEyes.RenumberedPasses);
        }

        [Fact]
        public void DlssIsTurnedOffOnEveryOtherCameraAndLoggedOnce()
        {
            Host.Start();
            UseDlss();
            // The unique name makes the matching log line belong to this test alone.
            string name = "Scope Camera " + Guid.NewGuid().ToString("N");
            Camera scope = HeadsetCamera(name, 1f);
            scope.gameObject.AddComponent<HDAdditionalCameraData>().allowDeepLearningSuperSampling = true;
            EngineHost.RunFrames(Maintenance);
            Assert.False(AllowsDlss(scope));
            Assert.True(AllowsDlss(Host.Camera));

            // DLSS allowed again on the scope camera is turned off at the next maintenance, but no
            // second log line is written.
            scope.GetComponent<HDAdditionalCameraData>().allowDeepLearningSuperSampling = true;
            EngineHost.RunFrames(Maintenance);
            Assert.False(AllowsDlss(scope));
            string line = "Turned off DLSS on camera '" + name + "' (DLSS is only allowed on the player camera).";
            Assert.Single(Host.Log.Split('\n'), l => l.Contains(line));
        }

        [Fact]
        public void DisableDlssTurnsItOffOnThePlayerCameraToo()
        {
            Host.Start();
            UseDlss();
            // With the setting on, even the player camera loses DLSS.
            Settings.DisableDlss.Value = true;
            EngineHost.RunFrames(Maintenance);
            Assert.False(AllowsDlss(Host.Camera));
        }

        [Fact]
        public void MonitorVSyncAndFrameLimitAreOffInVrAndTheGamesComeBackWhenVrStops()
        {
            Host.Start(vr: false);
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = 72;
            // Starting VR saves the game's V-Sync count and frame limit, then sets them to 0 and
            // −1. Stopping VR restores the saved values and logs them.
            Host.StartVr();
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.Equal(-1, Application.targetFrameRate);

            EngineHost.XrDeviceActive = false;
            EngineHost.RunFrame();
            Assert.Equal(1, QualitySettings.vSyncCount);
            Assert.Equal(72, Application.targetFrameRate);
            Assert.Contains("back to the game's settings (V-Sync 1, frame limit 72)", Host.Log);
        }

        [Fact]
        public void DisplaySettingsTheGameAppliesAgainAreTurnedOffAgainAndGivenBackWhenTheSettingGoesOff()
        {
            Host.Start(vr: false);
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = 72;
            Host.StartVr();
            // Values the game applies again during VR are overridden at the next maintenance. With
            // the setting turned off, the values given back are these later ones, 2 and 60, not 1
            // and 72.
            QualitySettings.vSyncCount = 2;
            Application.targetFrameRate = 60;
            EngineHost.RunFrames(Maintenance);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.Equal(-1, Application.targetFrameRate);

            Settings.MonitorVSyncOffInVr.Value = false;
            EngineHost.RunFrames(Maintenance);
            Assert.Equal(2, QualitySettings.vSyncCount);
            Assert.Equal(60, Application.targetFrameRate);
        }

        [Fact]
        public void TheHiddenAreaMaskIsTurnedOnWhenFoundOff()
        {
            Host.Start();
            // HDRP's hidden-area mask, occlusionMesh, is switched off here. Maintenance turns it
            // back on.
            SetXr(mask: false);
            EngineHost.RunFrames(Maintenance);
            Assert.True(Xr.occlusionMesh);
        }

        [Fact]
        public void CameraJitterFollowsDlssForNinetyFramesAndJitterThatWasOnStaysOn()
        {
            Host.Start();
            SetXr(jitter: false);
            UseDlss();
            // Jitter is switched on while DLSS is detected. Once DLSS is lost, 50 frames are fewer
            // than the 90-frame hold, so jitter stays on, and after 150 frames it is off.
            EngineHost.RunFrames(Maintenance);
            Assert.True(Xr.cameraJitter);
            HDDynamicResolutionPlatformCapabilities.DLSSDetected = false;
            EngineHost.RunFrames(Maintenance);
            Assert.True(Xr.cameraJitter);
            EngineHost.RunFrames(2 * Maintenance);
            Assert.False(Xr.cameraJitter);

            // Jitter that was on before DLSS came is left on, even 150 frames after DLSS goes.
            SetXr(jitter: true);
            HDDynamicResolutionPlatformCapabilities.DLSSDetected = true;
            EngineHost.RunFrames(Maintenance);
            HDDynamicResolutionPlatformCapabilities.DLSSDetected = false;
            EngineHost.RunFrames(3 * Maintenance);
            Assert.True(Xr.cameraJitter);
        }
    }
}
