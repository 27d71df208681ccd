/*
 * Keeps SteamVR from being held back by the monitor and tunes HDRP's VR settings while in VR.
 * Maintain turns off the monitor's V-Sync and frame limit and saves the game's values so
 * OnVrStopped or the config can restore them. It also gives DLSS camera jitter while DLSS has run
 * recently and switches on HDRP's hidden-area mask. HDRP settings are read through the current
 * pipeline asset and written back by reflection. The Describe methods and CheckHdrp only build
 * status text from the same state.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.XR;

namespace VoidCrewVRUIFix
{
    // Monitor sync, HDRP's hidden-area mask and DLSS camera jitter while in VR.
    internal static class VrPerformance
    {
        /// <summary>
        /// Passed to DlssEyes.RanWithin; jitter is wanted only while that call returns true for
        /// this many frames.
        /// </summary>
        private const int DlssIdleFrames = 90;

        /// <summary>
        /// Reused buffer for SubsystemManager.GetInstances; it is cleared before each fill, so no
        /// list is allocated per call.
        /// </summary>
        private static readonly List<XRDisplaySubsystem> Displays = new List<XRDisplaySubsystem>();

        /// <summary>
        /// Null both before the lookup and after a failed one; _hdrpLookupDone tells the two cases
        /// apart, so a failed lookup is not retried.
        /// </summary>
        private static FieldInfo _hdrpSettingsField;
        private static bool _hdrpLookupDone;
        /// <summary>
        /// True while the plugin holds V-Sync at 0 and the frame limit at -1; _gameVSync and
        /// _gameFrameLimit then hold the values to restore.
        /// </summary>
        private static bool _syncOverridden;
        private static int _gameVSync;
        private static int _gameFrameLimit;
        /// <summary>
        /// _jitterOn says jitter has been handed to DLSS; _jitterWasOff says the plugin switched it
        /// on itself, so turning jitter off only undoes the plugin's own change.
        /// </summary>
        private static bool _jitterOn;
        private static bool _jitterWasOff;
        /// <summary>
        /// Only stops the mask message from being logged more than once.
        /// </summary>
        private static bool _maskTurnedOn;

        public static void Maintain()
        {
            // The monitor settings are handled before the HDRP settings; the two steps don't
            // depend on each other.
            UpdateMonitorSync(Settings.MonitorVSyncOffInVr.Value);
            UpdateHdrpXr();
        }

        public static void OnVrStopped()
        {
            // Passing false restores the game's values whatever the config says. The hidden-area
            // mask is left on.
            UpdateMonitorSync(false);
            if (_jitterOn)
            {
                SetCameraJitter(false);
            }
        }

        private static void UpdateMonitorSync(bool wanted)
        {
            // With the option off, values are restored only if they were overridden, so the game's
            // own changes are never overwritten.
            if (!wanted)
            {
                if (!_syncOverridden)
                {
                    return;
                }
                _syncOverridden = false;
                QualitySettings.vSyncCount = _gameVSync;
                Application.targetFrameRate = _gameFrameLimit;
                Log.Info("Monitor V-Sync and frame limit are back to the game's settings (V-Sync " + _gameVSync + ", frame limit " + (_gameFrameLimit > 0 ? _gameFrameLimit.ToString() : "none") + ").");
                return;
            }

            int vSync = QualitySettings.vSyncCount;
            int frameLimit = Application.targetFrameRate;
            // Once overridden, the values read here are 0 and -1, so this return also keeps
            // repeated calls from saving the plugin's own values as the game's.
            if (vSync == 0 && frameLimit <= 0)
            {
                return;
            }

            // The game re-applying its display settings brings them back; turn them off again.
            bool again = _syncOverridden;
            // Example: the game sets V-Sync 1 and limit 60; both are saved, set to 0 and -1, and
            // restored as 1 and 60 later. If the game re-applies other values, those replace the
            // saved ones.
            _gameVSync = vSync;
            _gameFrameLimit = frameLimit;
            _syncOverridden = true;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            string what = "monitor's V-Sync (was " + vSync + ") and frame limit (was " + (frameLimit > 0 ? frameLimit.ToString() : "none") + ")";
            if (again)
            {
                Log.Verbose("The game applied its display settings again; turned off the " + what + " again.");
                return;
            }
            Log.Info("Turned off the " + what + " while in VR, so they can't hold back the headset. SteamVR paces the frames.");
        }

        private static void UpdateHdrpXr()
        {
            // Jitter is wanted only if the config allows it, DLSS isn't disabled and DLSS ran
            // recently; a change in either direction calls SetCameraJitter.
            bool jitterWanted = Settings.DlssCameraJitter.Value && !Settings.DisableDlss.Value && DlssEyes.RanWithin(DlssIdleFrames);
            if (jitterWanted != _jitterOn)
            {
                SetCameraJitter(jitterWanted);
            }

            HDRenderPipelineAsset asset;
            GlobalXRSettings xr;
            // The mask is written only while it is off; if SetXrSettings returns false, it stays
            // off and the next call tries again.
            if (!TryGetXrSettings(out asset, out xr) || xr.occlusionMesh)
            {
                return;
            }

            xr.occlusionMesh = true;
            if (SetXrSettings(asset, xr) && !_maskTurnedOn)
            {
                _maskTurnedOn = true;
                Log.Info("Turned on HDRP's hidden-area mask, so the pixels the headset's lenses can't show aren't drawn.");
            }
        }

        private static void SetCameraJitter(bool on)
        {
            // When the settings can't be read, jitter counts as off, so the next call that wants
            // it tries again.
            HDRenderPipelineAsset asset;
            GlobalXRSettings xr;
            if (!TryGetXrSettings(out asset, out xr))
            {
                _jitterOn = false;
                return;
            }

            if (on)
            {
                // Remembered so that turning jitter off later leaves HDRP's own setting alone if
                // it was already on.
                _jitterWasOff = !xr.cameraJitter;
                if (_jitterWasOff)
                {
                    xr.cameraJitter = true;
                    if (!SetXrSettings(asset, xr))
                    {
                        // Returns before _jitterOn is set, so UpdateHdrpXr calls again on the next
                        // call.
                        return;
                    }
                    Log.InfoOnce("dlss-jitter", "DLSS is running: gave it camera jitter (HDRP turns it off in VR), which lets DLSS rebuild fine detail. Performance > DLSS Camera Jitter turns this off.");
                }
                _jitterOn = true;
                return;
            }

            _jitterOn = false;
            // Reverts only a change the plugin made, and only if the setting is still on.
            if (_jitterWasOff && xr.cameraJitter)
            {
                xr.cameraJitter = false;
                SetXrSettings(asset, xr);
            }
            _jitterWasOff = false;
        }

        public static string DescribeMonitorSync()
        {
            string current = "V-Sync " + QualitySettings.vSyncCount + ", frame limit " + (Application.targetFrameRate > 0 ? Application.targetFrameRate.ToString() : "none");
            if (!Settings.MonitorVSyncOffInVr.Value)
            {
                return current + " (the plugin leaves them alone: Performance > Monitor V-Sync Off In VR is off)";
            }
            // The game's saved values are shown only while the override is active.
            return current + (_syncOverridden
                ? " (turned off for VR; the game's own: V-Sync " + _gameVSync + ", frame limit " + (_gameFrameLimit > 0 ? _gameFrameLimit.ToString() : "none") + ")"
                : "");
        }

        public static string DescribeHdrpXr(Camera camera)
        {
            HDRenderPipelineAsset asset;
            GlobalXRSettings xr;
            if (!TryGetXrSettings(out asset, out xr))
            {
                return "HDRP's VR settings could not be read";
            }

            // There are three notes: turned off in config, given to DLSS now, or waiting for DLSS
            // to run.
            string jitterNote = Settings.DlssCameraJitter.Value
                ? (_jitterOn ? " (given to DLSS while it runs)" : " (only while DLSS runs)")
                : " (DLSS jitter turned off in the config)";
            return "hidden-area mask " + (xr.occlusionMesh ? "on" : "off") + ", " + DescribeHeadsetMask(camera)
                + " | camera jitter " + (xr.cameraJitter ? "on" : "off") + jitterNote;
        }

        private static string DescribeHeadsetMask(Camera camera)
        {
            if (camera == null)
            {
                return "no player camera to check the headset's mask";
            }

            // Reports on the first running display that has a render pass and a render parameter.
            // It reads pass 0 and parameter 0 for the given camera and skips the other displays.
            Displays.Clear();
            SubsystemManager.GetInstances(Displays);
            foreach (XRDisplaySubsystem display in Displays)
            {
                if (!display.running || display.GetRenderPassCount() == 0)
                {
                    continue;
                }

                XRDisplaySubsystem.XRRenderPass pass;
                display.GetRenderPass(0, out pass);
                if (pass.GetRenderParameterCount() == 0)
                {
                    continue;
                }

                XRDisplaySubsystem.XRRenderParameter parameter;
                pass.GetRenderParameter(camera, 0, out parameter);
                if (parameter.occlusionMesh == null)
                {
                    return "the headset supplies none (normal for SteamVR's null driver)";
                }
                return "the headset supplies one (" + parameter.occlusionMesh.vertexCount + " vertices per eye)";
            }
            return "no running VR display";
        }

        private static bool TryGetXrSettings(out HDRenderPipelineAsset asset, out GlobalXRSettings xr)
        {
            // On failure, xr is left at its default and asset is null.
            xr = default(GlobalXRSettings);
            asset = GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
            if (asset == null)
            {
                return false;
            }
            xr = asset.currentPlatformRenderPipelineSettings.xrSettings;
            return true;
        }

        // The settings struct is returned by value, so write it back through the asset's private field.
        private static bool SetXrSettings(HDRenderPipelineAsset asset, GlobalXRSettings xr)
        {
            // The field is looked up and checked only once; on failure the warning is logged once
            // and every later write returns false.
            if (!_hdrpLookupDone)
            {
                _hdrpLookupDone = true;
                _hdrpSettingsField = AccessTools.Field(typeof(HDRenderPipelineAsset), "m_RenderPipelineSettings");
                if (_hdrpSettingsField == null || _hdrpSettingsField.FieldType != typeof(RenderPipelineSettings))
                {
                    _hdrpSettingsField = null;
                    Log.Warn("Could not find HDRP's VR settings (HDRP may have been updated); DLSS camera jitter and the hidden-area mask check are off.");
                }
            }
            if (_hdrpSettingsField == null)
            {
                return false;
            }

            // GetValue gives a boxed copy. Its xrSettings is replaced, and the whole struct is
            // written back with SetValue.
            RenderPipelineSettings settings = (RenderPipelineSettings)_hdrpSettingsField.GetValue(asset);
            settings.xrSettings = xr;
            _hdrpSettingsField.SetValue(asset, settings);
            return true;
        }

        public static string CheckHdrp()
        {
            // This lookup is done on its own, apart from the cache. It returns null when the field
            // exists with the expected type and a message otherwise.
            FieldInfo field = AccessTools.Field(typeof(HDRenderPipelineAsset), "m_RenderPipelineSettings");
            if (field == null)
            {
                return "HDRenderPipelineAsset.m_RenderPipelineSettings not found";
            }
            if (field.FieldType != typeof(RenderPipelineSettings))
            {
                return "m_RenderPipelineSettings is a " + field.FieldType.Name;
            }
            return null;
        }
    }
}
