/*
 * Builds a one-line summary of how the game keeps up with the headset, from SteamVR's compositor
 * frame timing and the headset's display frequency. Describe reads up to the last thirty frames.
 * It sums presents, GPU time and frame interval, counts the frames whose reprojection flags carry
 * the CPU, GPU or motion bits, and keeps the largest throttle value. Averages divide by the number
 * of frames actually read. With no compositor, or no timing yet, it returns a short message
 * instead.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Valve.VR;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// SteamVR's view of how the game keeps up with the headset, averaged over the
    /// last frames: how often each game frame is shown, GPU time, and late frames.
    /// </summary>
    internal static class SteamVrTiming
    {
        /// <summary>
        /// Upper bound only: the loop stops early at the first frame SteamVR can't report.
        /// </summary>
        const uint FramesToAverage = 30;
        /// <summary>
        /// Single-bit masks tested against the reprojection flags; one frame can carry several bits
        /// and is then counted under each.
        /// </summary>
        const uint ReprojectionReasonCpu = 1, ReprojectionReasonGpu = 2, ReprojectionMotion = 8;

        /// <summary>The bits of the reprojection flags that hold how many refreshes SteamVR throttles by.</summary>
        const uint ThrottleMask = 0xF00;

        /// <summary>
        /// Kept out of callers, so the OpenVR types used here are only loaded by the JIT when this
        /// method itself runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Describe()
        {
            CVRCompositor compositor = OpenVR.Compositor;
            if (compositor == null)
            {
                return "SteamVR's compositor is not available";
            }

            // Zero means the refresh rate is unknown; the refresh and FPS parts of the summary are
            // left out for it.
            float refreshHz = 0f;
            CVRSystem system = OpenVR.System;
            if (system != null)
            {
                ETrackedPropertyError error = ETrackedPropertyError.TrackedProp_Success;
                refreshHz = system.GetFloatTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd,
                    ETrackedDeviceProperty.Prop_DisplayFrequency_Float, ref error);
                if (error != ETrackedPropertyError.TrackedProp_Success)
                {
                    refreshHz = 0f;
                }
            }

            // OpenVR checks m_nSize against the struct layout it expects, so it must be set before
            // GetFrameTiming is called.
            var timing = new Compositor_FrameTiming
            {
                m_nSize = (uint)Marshal.SizeOf(typeof(Compositor_FrameTiming))
            };
            int frames = 0, cpuLate = 0, gpuLate = 0, motionSmoothed = 0;
            uint presents = 0, maxThrottle = 0;
            float gpuMs = 0f, intervalMs = 0f;
            // The loop breaks on the first failure, so frames counts only consecutive frames back
            // from the newest one asked for.
            for (uint framesAgo = 1; framesAgo <= FramesToAverage; framesAgo++)
            {
                if (!compositor.GetFrameTiming(ref timing, framesAgo))
                {
                    break;
                }
                frames++;
                presents += timing.m_nNumFramePresents;
                gpuMs += timing.m_flTotalRenderGpuMs;
                intervalMs += timing.m_flClientFrameIntervalMs;
                if ((timing.m_nReprojectionFlags & ReprojectionReasonCpu) != 0)
                {
                    cpuLate++;
                }
                if ((timing.m_nReprojectionFlags & ReprojectionReasonGpu) != 0)
                {
                    gpuLate++;
                }
                if ((timing.m_nReprojectionFlags & ReprojectionMotion) != 0)
                {
                    motionSmoothed++;
                }
                // For flags 0x302, (0x302 & 0xF00) >> 8 gives a throttle of 3, and the GPU bit (2)
                // is also set.
                uint throttle = (timing.m_nReprojectionFlags & ThrottleMask) >> 8;
                if (throttle > maxThrottle)
                {
                    maxThrottle = throttle;
                }
            }

            string headset = refreshHz > 0f
                ? "headset " + refreshHz.ToString("0") + " Hz"
                : "headset refresh rate unknown";
            // Returning here keeps the divisions by frames below from dividing by zero.
            if (frames == 0)
            {
                return headset + ", no frame timing from SteamVR yet";
            }

            // With no presents reported it falls back to 1, so FPS equals the refresh rate. For
            // example, 60 presents over 30 frames gives 2.0, and at 90 Hz that is about 45 FPS.
            float presentsPerFrame = presents > 0 ? (float)presents / frames : 1f;
            float gpuPerFrame = gpuMs / frames;
            string refresh = refreshHz > 0f
                ? " (one refresh is " + (1000f / refreshHz).ToString("0.0") + " ms)"
                : "";
            string fps = refreshHz > 0f
                ? " = about " + (refreshHz / presentsPerFrame).ToString("0") + " FPS"
                : "";
            // The throttle clause appears only when some frame reported a nonzero throttle.
            return headset + " | each game frame shown " + presentsPerFrame.ToString("0.0") + " times" + fps +
                   (maxThrottle > 0 ? ", SteamVR throttling the game by up to " + maxThrottle + " refreshes" : "") +
                   " | game GPU time " + gpuPerFrame.ToString("0.0") + " ms per frame" + refresh +
                   ", time between game frames " + (intervalMs / frames).ToString("0.0") +
                   " ms | late frames over the last " + frames + ": GPU " + gpuLate + ", CPU " + cpuLate +
                   ", motion smoothing used on " + motionSmoothed;
        }
    }
}
