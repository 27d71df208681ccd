/*
 * Forwards SteamVR overlay creation to SteamVrOverlayDisplay and returns its display and reason
 * unchanged.
 */
using System.Runtime.CompilerServices;

namespace VoidCrewVRUIFix;

internal static class SteamVrOverlayFactory
{
    /// <summary>
    /// Not inlined, so SteamVrOverlayDisplay is resolved only when this method first runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IUiDisplay TryCreate(out string reason)
    {
        return SteamVrOverlayDisplay.TryCreate(out reason);
    }
}
