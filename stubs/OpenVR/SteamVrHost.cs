// Stand-in only (no such type in SteamVR): the host's control of the SteamVR runtime stand-in. It starts and stops
// the runtime, sets what the headset and compositor report, and keeps the overlay table the overlay calls edit.
using System.Collections.Generic;
using System.Linq;

namespace Valve.VR;

public enum SteamVrTransformKind
{
    None,
    Absolute,
    TrackedDeviceRelative,
}

/// <summary>One overlay as the runtime keeps it. The host gets copies, so reading one never races the render thread.</summary>
public sealed class SteamVrOverlay
{
    public string Key { get; internal set; }
    public ulong Handle { get; internal set; }
    /// <summary>The init token of the session that created it.</summary>
    public uint Owner { get; internal set; }
    /// <summary>The last texture set, and how many times SetOverlayTexture was called.</summary>
    public Texture_t Texture { get; internal set; }
    public long TextureSubmissions { get; internal set; }
    public SteamVrTransformKind TransformKind { get; internal set; }
    /// <summary>For an absolute transform.</summary>
    public ETrackingUniverseOrigin TrackingOrigin { get; internal set; }
    public HmdMatrix34_t Transform { get; internal set; }
    public float WidthInMeters { get; internal set; } = 1f;
    public VRTextureBounds_t TextureBounds { get; internal set; } = new VRTextureBounds_t { uMax = 1f, vMax = 1f };
    public VROverlayFlags Flags { get; internal set; }
    public uint SortOrder { get; internal set; }
    public float Alpha { get; internal set; } = 1f;
    public bool Shown { get; internal set; }

    internal SteamVrOverlay Copy() => (SteamVrOverlay)MemberwiseClone();
}

public static class SteamVrHost
{
    internal sealed class RuntimeSession
    {
        public readonly uint Token;
        public readonly CVROverlay Overlay;
        public readonly CVRSystem System = new CVRSystem();
        public readonly CVRCompositor Compositor = new CVRCompositor();

        public RuntimeSession(uint token)
        {
            Token = token;
            Overlay = new CVROverlay(token);
        }
    }

    internal static readonly object TableLock = new object();
    internal static readonly List<SteamVrOverlay> Table = new List<SteamVrOverlay>();
    internal static volatile RuntimeSession Session;
    private static uint _lastToken;
    private static ulong _lastHandle;

    /// <summary>Starts the runtime (restarts it if running) with a new init token and an empty overlay table.</summary>
    public static void Start()
    {
        lock (TableLock)
        {
            Stop();
            Session = new RuntimeSession(++_lastToken);
        }
    }

    /// <summary>Stops the runtime: the interfaces become null and the session's overlays are destroyed.</summary>
    public static void Stop()
    {
        lock (TableLock)
        {
            Session = null;
            Table.Clear();
        }
    }

    /// <summary>The headset's device-to-tracking-space transform (right-handed, metres); valid while HeadTracked.</summary>
    public static HmdMatrix34_t HeadPose { get; set; } = new HmdMatrix34_t { m0 = 1f, m5 = 1f, m10 = 1f };
    /// <summary>False (the default) until a pose is set: the headset's pose is reported as not valid.</summary>
    public static bool HeadTracked { get; set; }

    /// <summary>Sets HeadPose from a position and a unit rotation quaternion (OpenVR's right-handed space) and HeadTracked.</summary>
    public static void SetHeadPose(float x, float y, float z, float qx, float qy, float qz, float qw)
    {
        HeadPose = new HmdMatrix34_t
        {
            m0 = 1f - 2f * (qy * qy + qz * qz), m1 = 2f * (qx * qy - qz * qw), m2 = 2f * (qx * qz + qy * qw), m3 = x,
            m4 = 2f * (qx * qy + qz * qw), m5 = 1f - 2f * (qx * qx + qz * qz), m6 = 2f * (qy * qz - qx * qw), m7 = y,
            m8 = 2f * (qx * qz - qy * qw), m9 = 2f * (qy * qz + qx * qw), m10 = 1f - 2f * (qx * qx + qy * qy), m11 = z,
        };
        HeadTracked = true;
    }

    /// <summary>Prop_DisplayFrequency_Float in Hz; null: the headset does not provide it.</summary>
    public static float? DisplayFrequency { get; set; } = 90f;
    /// <summary>Prop_SecondsFromVsyncToPhotons_Float; null: not provided.</summary>
    public static float? SecondsFromVsyncToPhotons { get; set; } = 0.011f;
    /// <summary>What GetTimeSinceLastVsync reports.</summary>
    public static float SecondsSinceLastVsync { get; set; }
    public static ulong VsyncFrameCounter { get; set; }
    public static ETrackingUniverseOrigin TrackingSpace { get; set; } = ETrackingUniverseOrigin.TrackingUniverseStanding;
    /// <summary>The compositor's timing history: index n is n frames ago (0 = the frame in progress).</summary>
    public static List<Compositor_FrameTiming> FrameTimings { get; } = new List<Compositor_FrameTiming>();

    /// <summary>Copies of the current session's overlays, in creation order.</summary>
    public static IReadOnlyList<SteamVrOverlay> Overlays
    {
        get
        {
            lock (TableLock)
            {
                return Table.Select(o => o.Copy()).ToList();
            }
        }
    }

    /// <summary>A copy of the overlay with this key, or null.</summary>
    public static SteamVrOverlay GetOverlay(string key)
    {
        lock (TableLock)
        {
            return ByKey(key)?.Copy();
        }
    }

    // Callers hold TableLock.
    internal static SteamVrOverlay ByKey(string key) => Table.Find(o => o.Key == key);

    internal static SteamVrOverlay ByHandle(ulong handle) => Table.Find(o => o.Handle == handle && o.Owner == OpenVR.GetInitToken());

    internal static SteamVrOverlay Add(string key)
    {
        var o = new SteamVrOverlay { Key = key, Handle = ++_lastHandle, Owner = OpenVR.GetInitToken() };
        Table.Add(o);
        return o;
    }
}
