// Stand-in for the game's own player classes (Void Crew's Assembly-CSharp): the camera brain, the local player
// and its interaction modes, the character input, the first-person view and the interaction raycast.
// Written from how the plugin uses them; each does the plain thing its name says.
using System;
using System.Runtime.CompilerServices;
using CG.Client.Player;
using CG.Input;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Drives the player camera after everything else has moved: it takes the pose of the live view.</summary>
public class CinemachineBrainUpdater : MonoBehaviour
{
    public static CinemachineBrainUpdater Instance { get; private set; }

    /// <summary>The view the camera follows (a turret's feed camera while one is controlled); null leaves the camera be.</summary>
    public Transform LiveView { get; set; }

    public Camera GetCamera() => GetComponent<Camera>();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (LiveView == null)
        {
            return;
        }
        transform.position = LiveView.position;
        transform.rotation = LiveView.rotation;
    }
}

/// <summary>Keyboard navigation of a terminal's screen; it starts when the terminal is entered.</summary>
public class NavigatableUI
{
    public bool Entered { get; private set; }

    public void OnEnterUI() => Entered = true;
}

namespace CG.Game.Player
{
    public class LocalPlayer : MonoBehaviour
    {
        public static LocalPlayer I { get; private set; }

        public LocalPlayerInteractionState InteractionState { get; } = new LocalPlayerInteractionState();
        public bool IsInTerminal { get; set; }
        public Opsive.Shared.Input.PlayerInput PlayerInput => GetComponent<Opsive.Shared.Input.PlayerInput>();

        /// <summary>The turret ability while the player sits in a turret chair.</summary>
        public ControllingTurret TurretAbility { get; private set; }

        private void Awake()
        {
            I = this;
            // Playing locks the cursor unless something asks to show it.
            InputService.Instance.CursorVisibilityControl.Apply();
        }

        private void Update()
        {
            TurretAbility?.TrueUpdate();
        }

        /// <summary>Sits in the chair: the turret mode is on and the camera shows the turret's feed.</summary>
        public void EnterTurret(TurretChair chair)
        {
            TurretAbility = new ControllingTurret(chair);
            InteractionState.ActiveModes |= InteractionModes.ControllingTurret;
            if (CinemachineBrainUpdater.Instance != null)
            {
                CinemachineBrainUpdater.Instance.LiveView = chair.Turret.ActiveOutsideElementCollection.Scope.ControlFeedCamera.transform;
            }
        }
    }
}

namespace CG.Client.Player
{
    [Flags]
    public enum InteractionModes
    {
        ControllingTurret = 1,
        ShipThirdPerson = 2,
        UsingPeriscope = 4
    }

    public class LocalPlayerInteractionState
    {
        public InteractionModes ActiveModes { get; set; }
    }
}

namespace CG.Client.Player.Interactions
{
    /// <summary>Finds what the player can interact with, along the camera's forward.</summary>
    public class RaycastHandler : MonoBehaviour
    {
        /// <summary>The direction of the last search.</summary>
        public Vector3 LastDirection { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindInteractable()
        {
            Camera camera = Camera.main;
            if (camera != null)
            {
                LastDirection = camera.transform.forward;
            }
        }
    }
}

namespace CG.GameLoopStateMachine
{
    public class GameStateMachine : MonoBehaviour
    {
        public object CurrentState { get; set; }
    }
}

namespace Opsive.Shared.Input
{
    /// <summary>The character's input: look input is the mouse movement, and none while the game has lost focus.</summary>
    public class PlayerInput : MonoBehaviour
    {
        private bool m_Focus = true;
        private bool _hadFocus = true;

        private void Update()
        {
            // Like a focus-change message: only a change of the window's focus sets the flag.
            if (Application.isFocused != _hadFocus)
            {
                _hadFocus = Application.isFocused;
                m_Focus = _hadFocus;
            }
        }

        public Vector2 GetLookVector(bool smoothed)
        {
            Mouse mouse = Mouse.current;
            return m_Focus && mouse != null ? mouse.delta.ReadValue() : Vector2.zero;
        }
    }
}

namespace Opsive.UltimateCharacterController.FirstPersonController.Camera.ViewTypes
{
    /// <summary>The first-person view type. Its crosshairs sit in the middle of the view, so the aim is the camera's own.</summary>
    public class FirstPerson
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnityEngine.Quaternion GetCrosshairsDeltaRotation() => UnityEngine.Quaternion.identity;
    }
}
