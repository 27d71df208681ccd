// Stand-in for the SteamVR runtime's C# API (Valve.VR, openvr_api.cs): the structs and enums the plugin uses,
// with the real names, field names and numeric values.
using System;
using System.Runtime.InteropServices;

namespace Valve.VR;

[StructLayout(LayoutKind.Sequential)]
public struct Texture_t
{
    public IntPtr handle;
    public ETextureType eType;
    public EColorSpace eColorSpace;
}

[StructLayout(LayoutKind.Sequential)]
public struct VRTextureBounds_t
{
    public float uMin;
    public float vMin;
    public float uMax;
    public float vMax;
}

/// <summary>Row-major 3×4 transform (rotation in m0..m2/m4..m6/m8..m10, translation in m3/m7/m11), right-handed.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct HmdMatrix34_t
{
    public float m0, m1, m2, m3;
    public float m4, m5, m6, m7;
    public float m8, m9, m10, m11;
}

[StructLayout(LayoutKind.Sequential)]
public struct HmdVector3_t
{
    public float v0, v1, v2;
}

/// <summary>
/// Unlike the real struct, this one lacks vVelocity, eTrackingResult and bDeviceIsConnected.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TrackedDevicePose_t
{
    public HmdMatrix34_t mDeviceToAbsoluteTracking;
    public HmdVector3_t vAngularVelocity;
    public bool bPoseIsValid;
}

/// <summary>
/// Only five of the real struct's fields are kept, so its size and layout differ from the
/// runtime's.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Compositor_FrameTiming
{
    public uint m_nSize;
    public uint m_nNumFramePresents;
    public uint m_nReprojectionFlags;
    public float m_flTotalRenderGpuMs;
    public float m_flClientFrameIntervalMs;
}

public enum EVROverlayError
{
    None = 0,
    UnknownOverlay = 10,
    InvalidHandle = 11,
    KeyInUse = 17,
    RequestFailed = 23,
}

public enum VROverlayFlags
{
    IsPremultiplied = 1 << 21,
}

public enum ETrackingUniverseOrigin
{
    TrackingUniverseStanding = 1,
}

public enum ETextureType
{
    DirectX = 0,
}

public enum EColorSpace
{
    Auto = 0,
}

public enum ETrackedPropertyError
{
    TrackedProp_Success = 0,
    TrackedProp_InvalidDevice = 5,
    TrackedProp_ValueNotProvidedByDevice = 7,
}

public enum ETrackedDeviceProperty
{
    Prop_SecondsFromVsyncToPhotons_Float = 2001,
    Prop_DisplayFrequency_Float = 2002,
}
