/*
 * Xunit tests of how the plugin works with UUVR's ModConfiguration, its VrUiManager and its
 * per-camera helper camera. Each test drives the engine frame by frame with EngineHost.RunFrames,
 * using frame counts sized to the plugin's periodic checks. Results are read from UUVR's settings,
 * from UuvrCompat counters and queries, from the log and from the rows of the game's settings
 * menu. ModConfiguration.Instance is static, so tests that change its tracking or horizon settings
 * restore them in finally blocks.
 */
using System.IO;
using System.Linq;
using UI.Settings;
using UnityEngine;
using UnityEngine.UIElements;
using Uuvr;
using Uuvr.VrUi;
using Xunit;
using Api = Uuvr.ModConfiguration.VrApi;
using Tracking = Uuvr.ModConfiguration.CameraTrackingMode;

namespace VoidCrewVRUIFix.Tests
{
    /// <summary>UUVR: its first-start default, its UI manager and helper camera turned off, its tracking read, the VR tab's UUVR rows.</summary>
    public class UuvrTests
    {
        // Maintenance runs twice a second; UUVR's tracking settings and helper camera are re-read once a second.
        private const int Maintenance = 50;
        private const int Second = 100;

        /// <summary>
        /// Expression-bodied, so it is read again on every use and follows whatever instance is
        /// current after each Host.Start.
        /// </summary>
        private static ModConfiguration Uuvr => ModConfiguration.Instance;

        /// <summary>UUVR's preferred VR API before the plugin loads (UUVR's own default is OpenXr).</summary>
        private static void PreferOpenXr()
        {
            // Instance can be null before UUVR has loaded, and the preference is then left unset.
            if (Uuvr != null)
            {
                Uuvr.PreferredVrApi.Value = Api.OpenXr;
            }
        }

        /// <summary>
        /// UUVR's helper is found as the child named VrChildCamera under the main camera.
        /// </summary>
        private static Camera Helper() => Host.Camera.transform.Find("VrChildCamera").GetComponent<Camera>();

        /// <summary>
        /// Uses the absolute dot product, so q and -q (the same rotation) both pass. A dot product
        /// above 0.99999 allows an angle of about 0.5 degrees, since 2·acos(0.99999) ≈ 0.009 rad.
        /// </summary>
        private static void AssertNear(Quaternion expected, Quaternion actual) =>
            Assert.True(Mathf.Abs(expected.x * actual.x + expected.y * actual.y + expected.z * actual.z + expected.w * actual.w) > 0.99999f,
                expected + " vs " + actual);

        /// <summary>
        /// Picks the one settings row whose SettingName is the plugin name, a space and the label,
        /// then returns its first descendant of type T. Single throws if no row or more than one
        /// row matches.
        /// </summary>
        private static T Row<T>(VisualElement root, string label) where T : VisualElement =>
            root.Query<SettingEntryVE>().ToList().Single(row => row.SettingName == "VoidCrewVRUIFix " + label).Q<T>();

        [Fact]
        public void TheFirstStartSwitchesUuvrToOpenVrAndLaterStartsLeaveItAlone()
        {
            // UUVR is set to OpenXr before the plugin loads, so a switch to OpenVr can only come
            // from the plugin's first-start step.
            Host.Start(game => PreferOpenXr());
            Assert.Equal(Api.OpenVr, Uuvr.PreferredVrApi.Value);
            Assert.Contains("Changed UUVR's 'Preferred VR API' setting to OpenVr.", Host.Log);
            Assert.Contains("First start with the plugin: UUVR now uses OpenVR", Host.Log);

            string saved = File.ReadAllText(Host.ConfigPath);
            // Putting back the first start's saved config makes this a later start, so the plugin
            // has to leave the re-applied OpenXr alone.
            Host.Start(game =>
            {
                Host.WriteConfig(game, saved);
                PreferOpenXr();
            });
            Assert.Equal(Api.OpenXr, Uuvr.PreferredVrApi.Value);
            Assert.DoesNotContain("First start", Host.Log);
        }

        [Fact]
        public void UuvrsUiManagerIsTurnedOffAtItsStartOrByTheScanTheSettingAsksForOnce()
        {
            Host.Start();
            // FindObjectsOfTypeAll also returns inactive objects, which FindObjectOfType skips.
            // The check passes if any manager found is inactive.
            Assert.Contains(Resources.FindObjectsOfTypeAll<VrUiManager>(), m => !m.gameObject.activeSelf);

            Host.Start(game => Host.WriteConfig(game, "[Fixes]\nDisable UUVR UI = false\n"));
            VrUiManager manager = Object.FindObjectOfType<VrUiManager>();
            Assert.True(manager.gameObject.activeSelf);
            // The counter is read before the change, so the assertion checks for an increase of
            // exactly one.
            int before = UuvrCompat.DisabledUiManagers;
            Settings.DisableUuvrUi.Value = true;
            // Two maintenance periods, 100 frames or one second, leave room for the single scan
            // that the setting change asks for.
            EngineHost.RunFrames(2 * Maintenance);
            Assert.False(manager.gameObject.activeSelf);
            Assert.Equal(before + 1, UuvrCompat.DisabledUiManagers);
        }

        [Fact]
        public void TheHelperCameraIsDisabledInRelativeTransformTrackingOnlyAndTheSettingAsksForAScan()
        {
            Host.Start(game => Host.WriteConfig(game, "[Fixes]\nDisable UUVR Helper Cameras = false\n"));
            Assert.True(Helper().enabled);
            Settings.DisableUuvrHelperCameras.Value = true;
            // The setting change asks for a scan, so one maintenance period is enough without
            // waiting for the once-a-second re-read.
            EngineHost.RunFrames(Maintenance);
            Assert.False(Helper().enabled);
            Assert.Contains("Disabled UUVR's tracking helper camera for 'Main Camera'.", Host.Log);

            Host.Start(vr: false);
            // In Absolute tracking the helper must stay enabled once the XR device is active
            // again, even with the disable setting at its default.
            Uuvr.CameraTracking.Value = Tracking.Absolute;
            try
            {
                EngineHost.XrDeviceActive = true;
                EngineHost.RunFrames(Maintenance);
                Assert.True(Helper().enabled);
            }
            finally
            {
                // Puts back RelativeTransform, which the other tests expect, even when an
                // assertion fails.
                Uuvr.CameraTracking.Value = Tracking.RelativeTransform;
            }
        }

        [Fact]
        public void TheHelperCameraGivesTheHeadAndViewRotationAndAlignToHorizonTheCamerasTilt()
        {
            Host.Start();
            Quaternion head = Quaternion.Euler(-20f, 30f, 0f);
            // Camera pitch 30 and yaw 90, head pitch -20 and yaw 30. A full second of frames lets
            // the once-a-second tracking read take effect.
            Host.Camera.transform.rotation = Quaternion.Euler(30f, 90f, 0f);
            EngineHost.HeadRotation = head;
            EngineHost.RunFrames(Second);
            Assert.True(UuvrCompat.TryGetHeadRotation(Host.Camera, out Quaternion read));
            AssertNear(head, read);
            Assert.True(UuvrCompat.TryGetViewRotation(Host.Camera, out Quaternion view));
            // The view rotation is the camera's world rotation followed by the head's local turn,
            // so it is the camera rotation times head.
            AssertNear(Host.Camera.transform.rotation * head, view);
            // In RelativeTransform mode the camera sits unrotated in tracking space.
            Assert.Equal(Quaternion.identity, UuvrCompat.CameraInTrackingSpace(Host.Camera));

            Uuvr.AlignCameraToHorizon.Value = true;
            Uuvr.CameraTracking.Value = Tracking.Absolute;
            try
            {
                EngineHost.RunFrames(Second);
                // With horizon alignment and Absolute tracking, the camera in tracking space keeps
                // only the camera's 30-degree pitch and drops its 90-degree yaw.
                AssertNear(Quaternion.Euler(30f, 0f, 0f), UuvrCompat.CameraInTrackingSpace(Host.Camera));
                // No head rotation is reported in Absolute mode, yet the view rotation is still
                // read and equals the camera's own rotation.
                Assert.False(UuvrCompat.TryGetHeadRotation(Host.Camera, out _));
                Assert.True(UuvrCompat.TryGetViewRotation(Host.Camera, out view));
                AssertNear(Host.Camera.transform.rotation, view);
            }
            finally
            {
                Uuvr.AlignCameraToHorizon.Value = false;
                Uuvr.CameraTracking.Value = Tracking.RelativeTransform;
            }
        }

        [Fact]
        public void TheVrTabsUuvrRowsToggleVrAndChangeUuvrsSettings()
        {
            Host.Start();
            // Builds the game's settings panel and initialises it, which adds the plugin's rows to
            // the VR tab.
            SettingsUIPanel menu = GameScene.BuildSettingsMenu();
            menu.OnInitialize();
            VisualElement root = menu.GetComponent<UIDocument>().rootVisualElement;
            try
            {
                Row<Toggle>(root, "VR ON / OFF (THIS SESSION)").value = false;
                Assert.False(EngineHost.XrDeviceActive);
                // The VR system choice goes to UUVR's preferred API. Switching VR back on then
                // brings up the OpenXR display, as the device name shows.
                Row<DropdownField>(root, "VR SYSTEM (NEEDS RESTART)").value = "OpenXR";
                Assert.Equal(Api.OpenXr, Uuvr.PreferredVrApi.Value);
                Row<Toggle>(root, "VR ON / OFF (THIS SESSION)").value = true;
                Assert.Equal("OpenXR Display", EngineHost.XrDeviceName);
                Row<Toggle>(root, "KEEP HORIZON LEVEL (UUVR)").value = true;
                Assert.True(Uuvr.AlignCameraToHorizon.Value);
            }
            finally
            {
                // Always restores horizon alignment so that later tests start level.
                Uuvr.AlignCameraToHorizon.Value = false;
            }
        }
    }
}
