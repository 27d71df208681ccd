using UnityEngine;
using UnityEngine.Rendering;

namespace VoidCrewVRUIFix
{
    // How the UI is shown in VR: chosen automatically, as a SteamVR overlay, or on a panel in the game.
    internal enum UiDisplayMode
    {
        /// <summary>
        /// Auto leaves the choice between the two other modes to the plugin at run time.
        /// </summary>
        Auto,
        SteamVROverlay,
        InGamePanel
    }

    // What the desktop window shows.
    internal enum DesktopViewMode
    {
        PanelView,
        HeadsetMirror,
        UiOnly
    }

    // One interface for every backend that shows the UI in VR.
    internal interface IUiDisplay
    {
        string Name { get; }
        bool IsAlive { get; }
        string Status { get; }

        void SetTexture(RenderTexture texture);
        void Update(PanelState state);

        // Append this display's frame work to the given command buffer.
        void AppendSubmit(CommandBuffer commands);
        /// <summary>
        /// This is the counterpart of AppendSubmit for frame work done on the main thread instead
        /// of through a command buffer.
        /// </summary>
        void SubmitFromMainThread();
        void Recenter();
        string CheckHealth();
        void Shutdown();
    }
}
