using System;
using UnityEngine;
using UnityEngine.XR;

namespace VoidCrewVRUIFix
{
    // One place that knows what XR is actually doing: whether a device is active, which one is loaded,
    // and which camera is the headset's.
    internal static class XrState
    {
        public static bool IsActive
        {
            // Any exception while reading the XR settings counts as no active device.
            get { try { return XRSettings.isDeviceActive; } catch { return false; } }
        }

        public static string DeviceName
        {
            get { try { return XRSettings.loadedDeviceName ?? ""; } catch { return ""; } }
        }

        /// <summary>
        /// This is a case-insensitive substring match, so any loaded device name containing
        /// "OpenVR" counts.
        /// </summary>
        public static bool IsOpenVr => DeviceName.IndexOf("OpenVR", StringComparison.OrdinalIgnoreCase) >= 0;

        // The camera XR renders into: a real camera, enabled, a game camera, rendering straight to the
        // display (no target texture), with a stereo target eye, and not one of UUVR's own cameras.
        public static bool IsHeadsetCamera(Camera camera)
        {
            return camera != null
                && camera.isActiveAndEnabled
                && camera.cameraType == CameraType.Game
                && camera.targetTexture == null
                && camera.stereoTargetEye != StereoTargetEyeMask.None
                && !UuvrCompat.IsUuvrInternalCamera(camera);
        }

        // Camera.main if it qualifies, else the qualifying camera with the highest depth.
        public static Camera FindMainCamera()
        {
            Camera main = Camera.main;
            if (IsHeadsetCamera(main))
                return main;
            Camera best = null;
            foreach (Camera candidate in Camera.allCameras)
            {
                if (!IsHeadsetCamera(candidate))
                    continue;
                // Strictly greater, so on equal depth the camera listed first wins. It returns
                // null when no camera qualifies.
                if (best == null || candidate.depth > best.depth)
                    best = candidate;
            }
            return best;
        }
    }
}
