// Stand-in for the SteamVR runtime's C# API (Valve.VR, openvr_api.cs): the OpenVR entry points and the overlay,
// system and compositor interfaces. Overlays live in SteamVrHost's table; the rest answers from the host's state.
using System;
using System.Runtime.InteropServices;

namespace Valve.VR;

public static class OpenVR
{
    public const uint k_unTrackedDeviceIndex_Hmd = 0;

    /// <summary>Null unless the runtime runs (SteamVrHost.Start).</summary>
    public static CVROverlay Overlay => SteamVrHost.Session?.Overlay;
    public static CVRSystem System => SteamVrHost.Session?.System;
    public static CVRCompositor Compositor => SteamVrHost.Session?.Compositor;

    /// <summary>The token of the current session (new on every start); 0 while the runtime is stopped.</summary>
    public static uint GetInitToken() => SteamVrHost.Session?.Token ?? 0u;
}

public class CVROverlay
{
    private readonly uint _token;

    internal CVROverlay(uint token)
    {
        _token = token;
    }

    /// <summary>An interface from an earlier session (or a stopped runtime) finds nothing and creates nothing.</summary>
    private bool Current => _token == OpenVR.GetInitToken();

    public EVROverlayError FindOverlay(string pchOverlayKey, ref ulong pOverlayHandle)
    {
        lock (SteamVrHost.TableLock)
        {
            SteamVrOverlay o = Current ? SteamVrHost.ByKey(pchOverlayKey) : null;
            pOverlayHandle = o?.Handle ?? 0UL;
            return o != null ? EVROverlayError.None : EVROverlayError.UnknownOverlay;
        }
    }

    public EVROverlayError CreateOverlay(string pchOverlayKey, string pchOverlayName, ref ulong pOverlayHandle)
    {
        lock (SteamVrHost.TableLock)
        {
            if (!Current || SteamVrHost.ByKey(pchOverlayKey) != null)
            {
                pOverlayHandle = 0UL;
                return Current ? EVROverlayError.KeyInUse : EVROverlayError.RequestFailed;
            }
            pOverlayHandle = SteamVrHost.Add(pchOverlayKey, pchOverlayName).Handle;
            return EVROverlayError.None;
        }
    }

    public EVROverlayError DestroyOverlay(ulong ulOverlayHandle)
    {
        lock (SteamVrHost.TableLock)
        {
            SteamVrOverlay o = Current ? SteamVrHost.ByHandle(ulOverlayHandle) : null;
            if (o == null)
            {
                return EVROverlayError.InvalidHandle;
            }
            SteamVrHost.Table.Remove(o);
            return EVROverlayError.None;
        }
    }

    public EVROverlayError ShowOverlay(ulong ulOverlayHandle) => Change(ulOverlayHandle, o => o.Shown = true);

    public EVROverlayError HideOverlay(ulong ulOverlayHandle) => Change(ulOverlayHandle, o => o.Shown = false);

    public EVROverlayError SetOverlayTexture(ulong ulOverlayHandle, ref Texture_t pTexture)
    {
        Texture_t texture = pTexture;
        return Change(ulOverlayHandle, o =>
        {
            o.Texture = texture;
            o.TextureSubmissions++;
        });
    }

    public EVROverlayError SetOverlayTextureBounds(ulong ulOverlayHandle, ref VRTextureBounds_t pOverlayTextureBounds)
    {
        VRTextureBounds_t bounds = pOverlayTextureBounds;
        return Change(ulOverlayHandle, o => o.TextureBounds = bounds);
    }

    public EVROverlayError SetOverlayWidthInMeters(ulong ulOverlayHandle, float fWidthInMeters) =>
        Change(ulOverlayHandle, o => o.WidthInMeters = fWidthInMeters);

    public EVROverlayError SetOverlayTransformAbsolute(ulong ulOverlayHandle, ETrackingUniverseOrigin eTrackingOrigin, ref HmdMatrix34_t pmatTrackingOriginToOverlayTransform)
    {
        HmdMatrix34_t transform = pmatTrackingOriginToOverlayTransform;
        return Change(ulOverlayHandle, o =>
        {
            o.TransformKind = SteamVrTransformKind.Absolute;
            o.TrackingOrigin = eTrackingOrigin;
            o.Transform = transform;
        });
    }

    public EVROverlayError SetOverlayTransformTrackedDeviceRelative(ulong ulOverlayHandle, uint unTrackedDevice, ref HmdMatrix34_t pmatTrackedDeviceToOverlayTransform)
    {
        HmdMatrix34_t transform = pmatTrackedDeviceToOverlayTransform;
        return Change(ulOverlayHandle, o =>
        {
            o.TransformKind = SteamVrTransformKind.TrackedDeviceRelative;
            o.DeviceIndex = unTrackedDevice;
            o.Transform = transform;
        });
    }

    public EVROverlayError SetOverlayFlag(ulong ulOverlayHandle, VROverlayFlags eOverlayFlag, bool bEnabled) =>
        Change(ulOverlayHandle, o => o.Flags = bEnabled ? o.Flags | eOverlayFlag : o.Flags & ~eOverlayFlag);

    public EVROverlayError SetOverlaySortOrder(ulong ulOverlayHandle, uint unSortOrder) =>
        Change(ulOverlayHandle, o => o.SortOrder = unSortOrder);

    public EVROverlayError SetOverlayAlpha(ulong ulOverlayHandle, float fAlpha) =>
        Change(ulOverlayHandle, o => o.Alpha = fAlpha);

    /// <summary>The runtime's name for the error, e.g. "VROverlayError_KeyInUse".</summary>
    public string GetOverlayErrorNameFromEnum(EVROverlayError error) => "VROverlayError_" + error;

    private EVROverlayError Change(ulong handle, Action<SteamVrOverlay> change)
    {
        lock (SteamVrHost.TableLock)
        {
            SteamVrOverlay o = Current ? SteamVrHost.ByHandle(handle) : null;
            if (o == null)
            {
                return EVROverlayError.InvalidHandle;
            }
            change(o);
            return EVROverlayError.None;
        }
    }
}

public class CVRSystem
{
    internal CVRSystem() { }

    public float GetFloatTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError)
    {
        if (unDeviceIndex != OpenVR.k_unTrackedDeviceIndex_Hmd)
        {
            pError = ETrackedPropertyError.TrackedProp_InvalidDevice;
            return 0f;
        }
        float? value = prop switch
        {
            ETrackedDeviceProperty.Prop_DisplayFrequency_Float => SteamVrHost.DisplayFrequency,
            ETrackedDeviceProperty.Prop_SecondsFromVsyncToPhotons_Float => SteamVrHost.SecondsFromVsyncToPhotons,
            _ => null,
        };
        pError = value.HasValue ? ETrackedPropertyError.TrackedProp_Success : ETrackedPropertyError.TrackedProp_ValueNotProvidedByDevice;
        return value ?? 0f;
    }

    /// <summary>
    /// Fills index 0 with the headset's pose (turned on by its angular velocity over the prediction time); other
    /// devices are not connected. The host gives the pose in the tracking space, so every origin gets the same one.
    /// </summary>
    public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
    {
        Array.Clear(pTrackedDevicePoseArray, 0, pTrackedDevicePoseArray.Length);
        if (pTrackedDevicePoseArray.Length == 0 || !SteamVrHost.HeadTracked)
        {
            return;
        }
        HmdVector3_t w = SteamVrHost.HeadAngularVelocity;
        pTrackedDevicePoseArray[0] = new TrackedDevicePose_t
        {
            mDeviceToAbsoluteTracking = Predict(SteamVrHost.HeadPose, w, fPredictedSecondsToPhotonsFromNow),
            vAngularVelocity = w,
            bPoseIsValid = true,
        };
    }

    public bool GetTimeSinceLastVsync(ref float pfSecondsSinceLastVsync, ref ulong pulFrameCounter)
    {
        pfSecondsSinceLastVsync = SteamVrHost.SecondsSinceLastVsync;
        pulFrameCounter = SteamVrHost.VsyncFrameCounter;
        return true;
    }

    /// <summary>Rotates the pose's rotation by the angle-axis w·t (Rodrigues), keeping its position.</summary>
    private static HmdMatrix34_t Predict(HmdMatrix34_t m, HmdVector3_t w, float t)
    {
        float speed = (float)Math.Sqrt(w.v0 * w.v0 + w.v1 * w.v1 + w.v2 * w.v2);
        float angle = speed * t;
        if (angle == 0f)
        {
            return m;
        }
        float x = w.v0 / speed, y = w.v1 / speed, z = w.v2 / speed;
        float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle), k = 1f - c;
        float[] r =
        {
            c + x * x * k, x * y * k - z * s, x * z * k + y * s,
            y * x * k + z * s, c + y * y * k, y * z * k - x * s,
            z * x * k - y * s, z * y * k + x * s, c + z * z * k,
        };
        float[] a = { m.m0, m.m1, m.m2, m.m4, m.m5, m.m6, m.m8, m.m9, m.m10 };
        float P(int i, int j) => r[i * 3] * a[j] + r[i * 3 + 1] * a[3 + j] + r[i * 3 + 2] * a[6 + j];
        return new HmdMatrix34_t
        {
            m0 = P(0, 0), m1 = P(0, 1), m2 = P(0, 2), m3 = m.m3,
            m4 = P(1, 0), m5 = P(1, 1), m6 = P(1, 2), m7 = m.m7,
            m8 = P(2, 0), m9 = P(2, 1), m10 = P(2, 2), m11 = m.m11,
        };
    }
}

public class CVRCompositor
{
    internal CVRCompositor() { }

    public ETrackingUniverseOrigin GetTrackingSpace() => SteamVrHost.TrackingSpace;

    /// <summary>
    /// Copies SteamVrHost.FrameTimings[unFramesAgo] (0 = the frame in progress), or the oldest one when asked
    /// further back than the history; false with no history or when m_nSize is not the struct's size.
    /// </summary>
    public bool GetFrameTiming(ref Compositor_FrameTiming pTiming, uint unFramesAgo)
    {
        var history = SteamVrHost.FrameTimings;
        // Frames further back than the history hold no timing.
        if (pTiming.m_nSize != (uint)Marshal.SizeOf(typeof(Compositor_FrameTiming)) || unFramesAgo >= history.Count)
        {
            return false;
        }
        uint size = pTiming.m_nSize;
        pTiming = history[(int)unFramesAgo];
        pTiming.m_nSize = size;
        return true;
    }
}
