// Stand-in for the SteamVR runtime's C# API (Valve.VR, openvr_api.cs): the OpenVR entry points and the overlay,
// system and compositor interfaces. Overlays live in SteamVrHost's table; the rest answers from the host's state.
using System;
using System.Runtime.InteropServices;

namespace Valve.VR;

/// <summary>
/// Answers the Valve.VR calls from SteamVrHost's state: the three interfaces come from the host's
/// current session, and overlay calls read and edit the host's overlay table under its lock, acting
/// only when the interface belongs to the current session.
/// </summary>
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
            pOverlayHandle = SteamVrHost.Add(pchOverlayKey).Handle;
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

    /// <summary>
    /// unTrackedDevice is ignored in this stub: the overlay keeps only the matrix and the kind,
    /// unlike the runtime, which attaches the overlay to that device.
    /// </summary>
    public EVROverlayError SetOverlayTransformTrackedDeviceRelative(ulong ulOverlayHandle, uint unTrackedDevice, ref HmdMatrix34_t pmatTrackedDeviceToOverlayTransform)
    {
        HmdMatrix34_t transform = pmatTrackedDeviceToOverlayTransform;
        return Change(ulOverlayHandle, o =>
        {
            o.TransformKind = SteamVrTransformKind.TrackedDeviceRelative;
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
    /// Fills index 0 with the headset's pose; other devices are not connected. The host gives the pose in the
    /// tracking space, so every origin gets the same one.
    /// </summary>
    public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
    {
        Array.Clear(pTrackedDevicePoseArray, 0, pTrackedDevicePoseArray.Length);
        if (pTrackedDevicePoseArray.Length == 0 || !SteamVrHost.HeadTracked)
        {
            return;
        }
        // Unlike the runtime, which predicts the pose fPredictedSecondsToPhotonsFromNow ahead in
        // the given origin, this stub ignores both arguments and sets only the matrix and the
        // valid flag.
        pTrackedDevicePoseArray[0] = new TrackedDevicePose_t
        {
            mDeviceToAbsoluteTracking = SteamVrHost.HeadPose,
            bPoseIsValid = true,
        };
    }

    public bool GetTimeSinceLastVsync(ref float pfSecondsSinceLastVsync, ref ulong pulFrameCounter)
    {
        pfSecondsSinceLastVsync = SteamVrHost.SecondsSinceLastVsync;
        pulFrameCounter = SteamVrHost.VsyncFrameCounter;
        return true;
    }
}

public class CVRCompositor
{
    internal CVRCompositor() { }

    public ETrackingUniverseOrigin GetTrackingSpace() => SteamVrHost.TrackingSpace;

    /// <summary>
    /// Copies SteamVrHost.FrameTimings[unFramesAgo] (0 = the frame in progress); false when asked as far back
    /// as the history's length or further (so also with no history), or when m_nSize is not the struct's size.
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
