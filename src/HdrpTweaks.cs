/*
 * Turns DLSS off on every camera that has HDRP camera data, sparing the player camera only when
 * the VR settings allow DLSS, and logs each camera name the first time it is switched off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace VoidCrewVRUIFix
{
    static class HdrpTweaks
    {
        /// <summary>
        /// Names already logged, so repeated calls stay quiet; two cameras sharing a name are
        /// reported only once.
        /// </summary>
        static readonly HashSet<string> Reported = new HashSet<string>();

        // Turns DLSS off on every camera, except the player camera when DLSS is allowed.
        public static void DisableDlssOnCameras(Camera playerCamera)
        {
            var dlssAllowed = !Settings.DisableDlss.Value;
            foreach (var camera in Camera.allCameras)
            {
                if (dlssAllowed && camera == playerCamera)
                    continue;

                var data = camera.GetComponent<HDAdditionalCameraData>();
                // Cameras already without DLSS are skipped and never logged.
                if (data == null || !data.allowDeepLearningSuperSampling)
                    continue;

                data.allowDeepLearningSuperSampling = false;
                if (Reported.Add(camera.name))
                    Log.Info("Turned off DLSS on camera '" + camera.name + "'" +
                        (dlssAllowed ? " (DLSS is only allowed on the player camera)." : " (DLSS is disabled in VR)."));
            }
        }
    }
}
