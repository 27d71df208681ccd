// Stand-in for the game's own turret classes (Void Crew's Assembly-CSharp): the turret ability, the chair, the
// weapon module with its pivot and scope, and the turret screen with its border. The pivot really turns, and
// its angles to a target are real.
using System.Runtime.CompilerServices;
using CG.Game.Player;
using Gameplay.CompositeWeapons;
using UnityEngine;

/// <summary>The player's turret ability: each update it reads the mouse look into the chair.</summary>
public class ControllingTurret
{
    public ControllingTurret(TurretChair chair)
    {
        TurretChair = chair;
    }

    public TurretChair TurretChair { get; }
    public bool AllowTurretInput { get; set; } = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrueUpdate()
    {
        LocalPlayer player = LocalPlayer.I;
        if (!AllowTurretInput || player == null || Cursor.lockState != CursorLockMode.Locked)
        {
            return;
        }
        Vector2 look = player.PlayerInput != null ? player.PlayerInput.GetLookVector(false) : Vector2.zero;
        if (look != Vector2.zero)
        {
            TurretChair.SendInput(WeaponActionType.AimMove, look);
        }
    }
}

public class TurretChair : MonoBehaviour
{
    public CompositeWeaponModule Turret { get; set; }

    /// <summary>AimMove turns the turret's pivot by a Vector2 of degrees (right, up), times its zoom modifier.</summary>
    public void SendInput(WeaponActionType action, object value)
    {
        if (action == WeaponActionType.AimMove && value is Vector2 delta && Turret != null)
        {
            Turret.ActiveOutsideElementCollection.Pivot.Turn(delta);
        }
    }
}

namespace Gameplay.CompositeWeapons
{
    public enum WeaponActionType
    {
        AimMove
    }

    public class CompositeWeaponModule : MonoBehaviour
    {
        public class CompositeWeaponOutsideElements
        {
            public WeaponPivot Pivot;
            public WeaponScope Scope;
        }

        public CompositeWeaponOutsideElements ActiveOutsideElementCollection { get; set; }
    }

    /// <summary>The turning part of a turret, on its mount (the parent transform).</summary>
    public class WeaponPivot : MonoBehaviour
    {
        public float RotationZoomModifier = 1f;

        /// <summary>Degrees to turn right (x) and up (y), measured on the mount, from the pivot's forward to the target.</summary>
        public Vector2 GetPerspectiveDeltaToTarget(Vector3 target)
        {
            Quaternion mount = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
            Angles(Quaternion.Inverse(mount) * transform.forward, out float yaw, out float up);
            Angles(Quaternion.Inverse(mount) * (target - transform.position), out float targetYaw, out float targetUp);
            return new Vector2(Mathf.DeltaAngle(yaw, targetYaw), targetUp - up);
        }

        internal void Turn(Vector2 delta)
        {
            Angles(transform.localRotation * Vector3.forward, out float yaw, out float up);
            yaw += delta.x * RotationZoomModifier;
            up = Mathf.Clamp(up + delta.y * RotationZoomModifier, -89f, 89f);
            transform.localRotation = Quaternion.Euler(-up, yaw, 0f);
        }

        private static void Angles(Vector3 direction, out float yaw, out float up)
        {
            direction = direction.normalized;
            yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            up = Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg;
        }
    }

    public class WeaponScope : MonoBehaviour
    {
        public Camera ControlFeedCamera;
    }
}

namespace CG.Client.Player.HUD
{
    /// <summary>The turret screen (on a screen-space overlay canvas); shown, it plays its border's fade-in.</summary>
    public class HUD_WeaponControlScreen : MonoBehaviour
    {
        private void OnEnable()
        {
            WeaponControlScreenBorder border = GetComponentInChildren<WeaponControlScreenBorder>(true);
            if (border != null)
            {
                border.PlaySequence(1f, 0.5f);
            }
        }
    }

    /// <summary>The dark border around the turret screen.</summary>
    public class WeaponControlScreenBorder : MonoBehaviour
    {
        private CanvasGroup canvasGroup;

        private void Awake() => canvasGroup = GetComponent<CanvasGroup>();

        /// <summary>Fades the border to <paramref name="alpha"/>; the stand-in sets it at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaySequence(float alpha, float duration)
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = alpha;
            }
        }
    }
}
