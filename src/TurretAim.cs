/*
 * Lets the head aim a turret. While steering, the camera is set each frame from the turret's
 * mount, turned by a stored yaw and pitch that the mouse's look input changes. The turret chair is
 * then sent aim-move input towards a point far along the head's aim. The game's turret members are
 * found by reflection once, and a missing member or any failure while steering turns the feature
 * off for the session. TakeOverInput records the ability and frame as the game reads turret input;
 * InTurret depends on that record being recent, and AfterCameraUpdate runs the steering after the
 * camera has updated.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Turrets aim where you look: while you are in a turret, the mouse turns your view
    /// relative to the turret's mount, and the turret is sent aim input towards a point
    /// straight along your aim, so it follows the crosshair.
    /// </summary>
    internal static class TurretAim
    {
        /// <summary>How far along the aim the turret's target point lies.</summary>
        const float AimDistance = 1000f;

        /// <summary>How far the view may tilt up or down from the turret's mount.</summary>
        const float MaxPitch = 85f;

        /// <summary>Until the game's turret internals are found.</summary>
        static bool _resolved;
        /// <summary>
        /// Set by a failed lookup or a failure while steering, and not cleared again by the code
        /// here, so the mouse keeps control afterwards.
        /// </summary>
        static bool _broken;
        /// <summary>
        /// These reflected members are only used by Steer, which runs only while Steering is true,
        /// and that requires Resolve to have succeeded.
        /// </summary>
        static PropertyInfo _chairProperty, _allowInputProperty, _turretProperty;
        static MethodInfo _sendInput;
        static object _aimMove;
        static PropertyInfo _outsideProperty;
        static FieldInfo _pivotField, _scopeField, _zoomField;
        static MethodInfo _deltaToTarget;
        static FieldInfo _feedCameraField;
        static PropertyInfo _playerInputProperty;
        static MethodInfo _lookVector;

        /// <summary>The turret ability in use, and the frame it last asked for input.</summary>
        static object _ability;
        /// <summary>
        /// Starts far enough back that the two-frame window is closed before any ability has been
        /// seen.
        /// </summary>
        static int _abilityFrame = -10;

        /// <summary>The pivot the view angles below are measured for.</summary>
        static Component _pivot;
        /// <summary>
        /// Either identity or a 180° roll about z, chosen when the turret's feed camera is upside
        /// down relative to the mount.
        /// </summary>
        static Quaternion _frame = Quaternion.identity;
        /// <summary>
        /// Yaw wraps to [-180, 180); pitch stays within ±MaxPitch.
        /// </summary>
        static float _yaw, _pitch;

        /// <summary>
        /// Argument arrays are reused every frame to avoid allocating; their slots are overwritten
        /// on each call.
        /// </summary>
        static readonly object[] NotSmoothed = { false };
        static readonly object[] TargetArgument = new object[1];
        static readonly object[] InputArguments = new object[2];

        public static bool Hooked { get; set; }

        public static bool Steering { get; private set; }

        /// <summary>
        /// True while the ability has asked for input within the last two frames. For example, last
        /// seen at frame 100, it is true through frame 102.
        /// </summary>
        public static bool InTurret => _ability != null && Time.frameCount - _abilityFrame <= 2;

        public static void SetSteering(bool steering)
        {
            // Resolve comes last, so the reflection lookup only happens once the other conditions
            // already allow steering.
            steering = steering && Hooked && InTurret && Resolve();
            // Repeated calls with the same result neither change state nor log.
            if (steering == Steering)
            {
                return;
            }

            Steering = steering;
            if (steering)
            {
                Log.InfoOnce("turret-aim", "Turrets aim where you look: the mouse turns your view and the turret follows the crosshair.");
                return;
            }
            Log.Verbose("The turret is aimed with the mouse again.");
        }

        /// <summary>
        /// Clearing the pivot makes the next Steer measure the view angles afresh.
        /// </summary>
        public static void Stop()
        {
            Steering = false;
            _ability = null;
            _pivot = null;
        }

        public static string Describe()
        {
            if (!Hooked)
            {
                return "unavailable (the game's turret controls could not be patched), turrets aim with the mouse";
            }
            if (_broken)
            {
                return "unavailable (turret internals not found), turrets aim with the mouse";
            }
            if (!InTurret)
            {
                return "not in a turret";
            }
            if (!Steering)
            {
                return "turret aimed with the mouse (" +
                       (Settings.AimWithHead.Value ? "a menu is open" : "Aim With Your Head is off") + ")";
            }
            return string.Format("the turret follows your view; view turned {0:0}° and tilted {1:0}° from the turret's mount", _yaw, _pitch);
        }

        /// <summary>
        /// Called with the game's turret ability as it reads input; returns whether the
        /// game's own turret input is to be skipped. A new or stale ability measures the
        /// view afresh.
        /// </summary>
        public static bool TakeOverInput(object ability)
        {
            // A different ability, or one silent for more than two frames, drops the pivot so
            // Steer measures the view again from the turret's feed camera.
            if (ability != _ability || Time.frameCount - _abilityFrame > 2)
            {
                _pivot = null;
            }
            _ability = ability;
            _abilityFrame = Time.frameCount;
            // True tells the caller to skip the game's own turret input for this frame.
            return Steering;
        }

        public static void AfterCameraUpdate(CinemachineBrainUpdater updater)
        {
            if (!Steering || _broken || updater == null)
            {
                return;
            }

            try
            {
                Steer(updater.GetCamera());
            }
            catch (Exception e)
            {
                // Any exception disables head aiming until the session ends, rather than failing
                // again every frame.
                _broken = true;
                Steering = false;
                Log.Failure("Aiming the turret with your head (turrets are aimed with the mouse for the rest of this session)", e);
            }
        }

        static void Steer(Camera camera)
        {
            if (camera == null || _ability == null || !PlayerModes.InTurret())
            {
                return;
            }

            // Each lookup stops the chain on null. The pivot's parent is used as the mount that
            // the angles are measured from.
            object chair = _chairProperty.GetValue(_ability, null);
            object turret = chair != null ? _turretProperty.GetValue(chair, null) : null;
            object outside = turret != null ? _outsideProperty.GetValue(turret, null) : null;
            Component pivot = outside != null ? _pivotField.GetValue(outside) as Component : null;
            Component scope = outside != null ? _scopeField.GetValue(outside) as Component : null;
            Component feedCamera = scope != null ? _feedCameraField.GetValue(scope) as Component : null;
            Transform mount = pivot != null ? pivot.transform.parent : null;
            if (mount == null || feedCamera == null)
            {
                return;
            }

            // On a new pivot the view starts where the turret's feed camera points, so taking over
            // doesn't jerk the view.
            if (!ReferenceEquals(pivot, _pivot))
            {
                _pivot = pivot;
                Transform feed = feedCamera.transform;
                _frame = Vector3.Dot(feed.up, mount.up) < 0f ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;
                Vector3 forward = Quaternion.Inverse(mount.rotation * _frame) * feed.forward;
                // Yaw is atan2(x, z) of the forward direction in the mount's frame. Pitch is the
                // negated arcsine of y, so forward.y = 0.5 gives -30°, which is a tilt upwards in
                // Unity's x rotation.
                _yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                _pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg, -MaxPitch, MaxPitch);
                Log.Verbose(string.Format("Turret view starts {0:0}° turned and {1:0}° tilted from the turret's mount.", _yaw, _pitch));
            }

            // The zoom modifier scales both the look input and, below, the sent aim delta; Resolve
            // has checked that it is a float.
            float zoom = (float)_zoomField.GetValue(pivot);
            UnityEngine.Object player = PlayerModes.LocalPlayer();
            // Look input is only read while the cursor is locked; otherwise the view angles hold
            // still.
            object input = player != null && Cursor.lockState == CursorLockMode.Locked
                ? _playerInputProperty.GetValue(player, null)
                : null;
            if (input != null)
            {
                Vector2 look = (Vector2)_lookVector.Invoke(input, NotSmoothed);
                // The yaw wraps around: 175° plus 10° gives Repeat(365, 360) - 180 = 5 - 180 =
                // -175°.
                _yaw = Mathf.Repeat(_yaw + look.x * zoom + 180f, 360f) - 180f;
                _pitch = Mathf.Clamp(_pitch - look.y * zoom, -MaxPitch, MaxPitch);
            }

            Transform cameraTransform = camera.transform;
            // Composed as mount, then flip, then yaw about the mount's up axis, then pitch about
            // the turned x axis.
            cameraTransform.rotation = mount.rotation * _frame * Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(_pitch, 0f, 0f);
            // The view still turns when the game withholds turret input; only the aim input is
            // skipped.
            if (!(bool)_allowInputProperty.GetValue(_ability, null))
            {
                return;
            }

            Quaternion aim = HeadAim.AimRotation(camera);
            // The target lies AimDistance metres from the camera along the head's aim.
            TargetArgument[0] = cameraTransform.position + aim * Vector3.forward * AimDistance;
            Vector2 delta = (Vector2)_deltaToTarget.Invoke(pivot, TargetArgument);
            // A squared magnitude under 1e-6 means a delta shorter than 0.001, which is not sent.
            if (delta.sqrMagnitude < 1e-6f)
            {
                return;
            }

            InputArguments[0] = _aimMove;
            // The delta is divided by zoom unless zoom is nearly zero. For example, a delta of
            // (0.2, 0) at zoom 0.5 sends (0.4, 0).
            InputArguments[1] = zoom > 0.001f ? delta / zoom : delta;
            _sendInput.Invoke(chair, InputArguments);
        }

        static bool Resolve()
        {
            // Resolution happens once; later calls return the cached outcome.
            if (_resolved)
            {
                return !_broken;
            }

            // Marked resolved before the lookups, so a throwing lookup is not retried on every
            // call.
            _resolved = true;
            // Every absent member is gathered so that one warning names them all.
            var missing = new List<string>();
            try
            {
                Type controllingTurret = AccessTools.TypeByName("ControllingTurret");
                Type turretChair = AccessTools.TypeByName("TurretChair");
                Type weaponModule = AccessTools.TypeByName("Gameplay.CompositeWeapons.CompositeWeaponModule");
                // The nested type is looked up with both public and non-public binding flags.
                Type outsideElements = weaponModule != null
                    ? weaponModule.GetNestedType("CompositeWeaponOutsideElements", BindingFlags.Public | BindingFlags.NonPublic)
                    : null;
                Type weaponPivot = AccessTools.TypeByName("Gameplay.CompositeWeapons.WeaponPivot");
                Type weaponScope = AccessTools.TypeByName("Gameplay.CompositeWeapons.WeaponScope");
                Type actionType = AccessTools.TypeByName("Gameplay.CompositeWeapons.WeaponActionType");
                Type localPlayer = AccessTools.TypeByName("CG.Game.Player.LocalPlayer");

                _chairProperty = Find(controllingTurret != null ? AccessTools.Property(controllingTurret, "TurretChair") : null,
                    "ControllingTurret.TurretChair", missing);
                _allowInputProperty = Find(controllingTurret != null ? AccessTools.Property(controllingTurret, "AllowTurretInput") : null,
                    "ControllingTurret.AllowTurretInput", missing);
                _turretProperty = Find(turretChair != null ? AccessTools.Property(turretChair, "Turret") : null,
                    "TurretChair.Turret", missing);
                // SendInput is matched by its exact parameter types, the action enum and object,
                // so overloads are not confused.
                _sendInput = Find(turretChair != null && actionType != null
                        ? AccessTools.Method(turretChair, "SendInput", new[] { actionType, typeof(object) })
                        : null,
                    "TurretChair.SendInput", missing);
                // IsDefined is checked first, so Parse is never called with a name the enum lacks.
                _aimMove = actionType != null && Enum.IsDefined(actionType, "AimMove") ? Enum.Parse(actionType, "AimMove") : null;
                if (_aimMove == null)
                {
                    missing.Add("WeaponActionType.AimMove");
                }
                _outsideProperty = Find(weaponModule != null ? AccessTools.Property(weaponModule, "ActiveOutsideElementCollection") : null,
                    "CompositeWeaponModule.ActiveOutsideElementCollection", missing);
                _pivotField = Find(outsideElements != null ? AccessTools.Field(outsideElements, "Pivot") : null,
                    "CompositeWeaponOutsideElements.Pivot", missing);
                _scopeField = Find(outsideElements != null ? AccessTools.Field(outsideElements, "Scope") : null,
                    "CompositeWeaponOutsideElements.Scope", missing);
                _zoomField = Find(weaponPivot != null ? AccessTools.Field(weaponPivot, "RotationZoomModifier") : null,
                    "WeaponPivot.RotationZoomModifier", missing);
                _deltaToTarget = Find(weaponPivot != null
                        ? AccessTools.Method(weaponPivot, "GetPerspectiveDeltaToTarget", new[] { typeof(Vector3) })
                        : null,
                    "WeaponPivot.GetPerspectiveDeltaToTarget", missing);
                _feedCameraField = Find(weaponScope != null ? AccessTools.Field(weaponScope, "ControlFeedCamera") : null,
                    "WeaponScope.ControlFeedCamera", missing);
                _playerInputProperty = Find(localPlayer != null ? AccessTools.Property(localPlayer, "PlayerInput") : null,
                    "LocalPlayer.PlayerInput", missing);
                // GetLookVector is searched on the declared type of the PlayerInput property.
                _lookVector = Find(_playerInputProperty != null
                        ? AccessTools.Method(_playerInputProperty.PropertyType, "GetLookVector", new[] { typeof(bool) })
                        : null,
                    "PlayerInput.GetLookVector", missing);

                // These type checks guard the unboxing casts in Steer; a mismatch counts as
                // missing.
                if (_allowInputProperty != null && _allowInputProperty.PropertyType != typeof(bool))
                {
                    missing.Add("ControllingTurret.AllowTurretInput (not a bool)");
                }
                if (_zoomField != null && _zoomField.FieldType != typeof(float))
                {
                    missing.Add("WeaponPivot.RotationZoomModifier (not a float)");
                }
                if (_deltaToTarget != null && _deltaToTarget.ReturnType != typeof(Vector2))
                {
                    missing.Add("WeaponPivot.GetPerspectiveDeltaToTarget (not a Vector2)");
                }
                if (_lookVector != null && _lookVector.ReturnType != typeof(Vector2))
                {
                    missing.Add("PlayerInput.GetLookVector (not a Vector2)");
                }
            }
            catch (Exception e)
            {
                // An exception is recorded like a missing member, so it also disables the feature.
                missing.Add(e.GetType().Name + ": " + e.Message);
            }

            if (missing.Count > 0)
            {
                _broken = true;
                Log.Warn("Turrets can't aim where you look, so they are aimed with the mouse: the game's " +
                         string.Join(", ", missing.ToArray()) + " was not found (the game may have been updated).");
            }
            return !_broken;
        }

        /// <summary>
        /// Records the name when the member is null and returns the member unchanged, so each
        /// lookup stays a single assignment.
        /// </summary>
        static T Find<T>(T member, string name, List<string> missing) where T : MemberInfo
        {
            if (member == null)
            {
                missing.Add(name);
            }
            return member;
        }
    }
}
