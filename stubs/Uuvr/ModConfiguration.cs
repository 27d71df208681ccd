// Stand-in for UUVR's Uuvr.ModConfiguration: its settings, bound in the UUVR plugin's BepInEx config file.
using BepInEx.Configuration;

namespace Uuvr
{
    public class ModConfiguration
    {
        public enum VrApi
        {
            OpenVr,
            OpenXr,
        }

        public enum CameraTrackingMode
        {
            Absolute,
            RelativeTransform,
        }

        public enum UiPatchMode
        {
            CanvasRedirect,
        }

        public static ModConfiguration Instance;

        public readonly ConfigEntry<VrApi> PreferredVrApi;
        public readonly ConfigEntry<CameraTrackingMode> CameraTracking;
        public readonly ConfigEntry<UiPatchMode> PreferredUiPatchMode;
        public readonly ConfigEntry<bool> AlignCameraToHorizon;

        public ModConfiguration(ConfigFile config)
        {
            PreferredVrApi = config.Bind("General", "Preferred VR API", VrApi.OpenXr,
                "VR API to use when VR starts.");
            CameraTracking = config.Bind("Camera", "Camera Tracking Mode", CameraTrackingMode.RelativeTransform,
                "How the headset moves the game camera.\nRelativeTransform: a child camera of the game camera follows the headset.\n"
                + "Absolute: the game camera itself is the tracked camera.");
            AlignCameraToHorizon = config.Bind("Camera", "Align To Horizon", false,
                "Keeps the VR view level with the horizon when the game camera pitches or rolls.");
            PreferredUiPatchMode = config.Bind("UI", "Preferred UI Patch Mode", UiPatchMode.CanvasRedirect,
                "How UUVR brings the game's screen-space UI into VR.");
        }
    }
}
