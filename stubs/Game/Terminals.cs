// Stand-in for the game's own terminal classes (Void Crew's Assembly-CSharp): a terminal, a ship terminal and the
// world-space screen they show. Entering a terminal runs the game's DelayedParentWorldUiPanel coroutine, which
// after a delay parents the screen to the camera, in front of it; the screen maps pointer events the plain way.
using System.Collections;
using System.Runtime.CompilerServices;
using CG.Client.UI.Terminals;
using CG.Game.Player;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CG.Client.UI.Terminals
{
    /// <summary>A terminal's screen: its transform's unit square (x, y from -0.5 to 0.5) shows a panel of _panelWidth x _panelHeight pixels.</summary>
    public class WorldSpaceUI : MonoBehaviour
    {
        private int _panelWidth = 1920;
        private int _panelHeight = 1080;

        /// <summary>The screen as the game shows it, parented in front of the camera and filling the view: window pixels scale to panel pixels.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransformPointerEvent(PointerEventData eventData)
        {
            Vector2 scale = new Vector2((float)_panelWidth / Screen.width, (float)_panelHeight / Screen.height);
            eventData.position = Vector2.Scale(eventData.position, scale);
        }

        /// <summary>Where the game puts the screen on the camera: ahead, as high as the view at that distance.</summary>
        internal void ParentToCamera()
        {
            Camera camera = CinemachineBrainUpdater.Instance != null ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
            if (camera == null)
            {
                return;
            }
            float height = 2f * TerminalParenting.CameraDistance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            transform.SetParent(camera.transform, false);
            transform.localPosition = new Vector3(0f, 0f, TerminalParenting.CameraDistance);
            transform.localRotation = Quaternion.identity;
            transform.localScale = new Vector3(height * _panelWidth / _panelHeight, height, 1f);
        }
    }

    internal static class TerminalParenting
    {
        internal const float Delay = 0.5f;
        internal const float CameraDistance = 0.5f;

        internal static void SetInTerminal(bool inTerminal)
        {
            if (LocalPlayer.I != null)
            {
                LocalPlayer.I.IsInTerminal = inTerminal;
            }
        }
    }
}

namespace Gameplay.Terminals
{
    public class TerminalScreen : MonoBehaviour
    {
        public NavigatableUI navigatableUI = new NavigatableUI();
        public WorldSpaceUI worldSpaceUI;

        /// <summary>The vertical angle the screen spans from the camera, set by RecalculateFov.</summary>
        public float Fov { get; private set; }

        /// <summary>The player uses the terminal.</summary>
        public void Enter()
        {
            TerminalParenting.SetInTerminal(true);
            StartCoroutine(DelayedParentWorldUiPanel());
        }

        public void Exit() => TerminalParenting.SetInTerminal(false);

        public void RecalculateFov()
        {
            Camera camera = Camera.main;
            if (camera == null || worldSpaceUI == null)
            {
                return;
            }
            Transform screen = worldSpaceUI.transform;
            float distance = Vector3.Distance(camera.transform.position, screen.position);
            Fov = 2f * Mathf.Atan(screen.lossyScale.y * 0.5f / Mathf.Max(distance, 0.01f)) * Mathf.Rad2Deg;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator DelayedParentWorldUiPanel()
        {
            RecalculateFov();
            yield return new WaitForSeconds(TerminalParenting.Delay);
            if (worldSpaceUI != null)
            {
                worldSpaceUI.ParentToCamera();
            }
            navigatableUI?.OnEnterUI();
        }
    }
}

namespace CG.Client.Ship.Modules.Mediators
{
    /// <summary>A ship terminal; its screen is a WorldSpaceUI below the worldUiPanel transform.</summary>
    public class TerminalModuleMediator : MonoBehaviour
    {
        public Transform worldUiPanel;

        public void Enter()
        {
            TerminalParenting.SetInTerminal(true);
            StartCoroutine(DelayedParentWorldUiPanel());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator DelayedParentWorldUiPanel()
        {
            yield return new WaitForSeconds(TerminalParenting.Delay);
            WorldSpaceUI screen = worldUiPanel != null ? worldUiPanel.GetComponentInChildren<WorldSpaceUI>(true) : null;
            if (screen != null)
            {
                screen.ParentToCamera();
            }
        }
    }
}
