// Stand-in for the game's own HUD hosts, intro video and upscaling setting (Void Crew's Assembly-CSharp). The HUD
// hosts are behaviours whose Doc is the UIDocument on their object; the intro video plays on the camera's near
// plane; the upscaling options answer from the engine's DLSS detection.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UIElements;
using UnityEngine.Video;

public class ClassAbilityDisplay : MonoBehaviour
{
    public UIDocument Doc;

    private void Awake() => Doc = GetComponent<UIDocument>();
}

public class MissionListUIController : MonoBehaviour
{
    public UIDocument Doc;

    private void Awake() => Doc = GetComponent<UIDocument>();
}

namespace UI.MainHUD
{
    public class PlayerHUD : MonoBehaviour
    {
        public UIDocument Doc;

        private void Awake() => Doc = GetComponent<UIDocument>();
    }

    public class ShipInfoHUD : MonoBehaviour
    {
        public UIDocument Doc;

        private void Awake() => Doc = GetComponent<UIDocument>();
    }
}

namespace UI.PilotHUD
{
    public class WeaponHUD : MonoBehaviour
    {
        public UIDocument Doc;

        private void Awake() => Doc = GetComponent<UIDocument>();
    }
}

/// <summary>Plays the intro video (the VideoPlayer on its object) on the main camera's near plane when it starts.</summary>
public class VideoSwitcher : MonoBehaviour
{
    private void Start() => SetupAndPlayVideo();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAndPlayVideo()
    {
        VideoPlayer player = GetComponent<VideoPlayer>();
        if (player == null)
        {
            return;
        }
        player.renderMode = VideoRenderMode.CameraNearPlane;
        player.targetCamera = Camera.main;
        player.Play();
    }
}

/// <summary>The Graphics > Upscaling setting: which upscalers the machine supports.</summary>
public class SettingUpscaling
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SupportsDLSS() => HDDynamicResolutionPlatformCapabilities.DLSSDetected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SupportsFSR3() => true;
}
