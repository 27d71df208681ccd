using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Works out where the head aims, and turns the player camera towards it while a game system
    /// reads it.
    /// </summary>
    static class HeadAim
    {
        // Swing the camera to where the head points while a game system reads it, and
        // put it back. While it is turned, the view it had is kept here.
        static bool _turned;
        static Quaternion _turnedView;

        // Whether the panel is moving around with the head right now: either the panel is
        // anchored to the head or the aim is on, outside the turret or ship camera views.
        public static bool PanelFollowsHead { get; private set; }

        // The aim being on, while it is allowed to take over: off when head aiming is
        // switched off, while a menu is open, on a terminal screen and in the turret or
        // ship camera views.
        public static bool Aiming { get; private set; }
        public static bool InVehicleView { get; private set; }

        // 'vrActive' is whether VR is on at all; 'menuOpen' is whether the game itself is
        // blocking the camera with a menu or screen in front.
        public static void Update(bool vrActive, bool menuOpen)
        {
            // Steering is worked out first, because the vehicle-view check below depends on it.
            TurretAim.SetSteering(vrActive && Settings.AimWithHead.Value && !menuOpen
                && TurretAim.InTurret);

            // Over a turret or a ship that we don't steer, the head aim steps aside.
            var inVehicle = vrActive && !TurretAim.Steering && PlayerModes.InVehicleView();
            if (inVehicle != InVehicleView)
            {
                InVehicleView = inVehicle;
                Log.Verbose(inVehicle
                    ? "Turret or ship camera view: the UI screen stays in front of the game camera, crosshair on its centre line."
                    : "Left the turret or ship camera view.");
            }

            // Aiming also implies PanelFollowsHead, since a panel not following the head would
            // show the aim offset wrongly.
            Aiming = vrActive && Settings.AimWithHead.Value && !menuOpen && !PanelLayout.OnTerminalScreen && !inVehicle;
            PanelFollowsHead = vrActive && !inVehicle && (Settings.Anchor.Value == PanelAnchor.Head || Aiming);
        }

        public static void Stop()
        {
            Aiming = false;
            PanelFollowsHead = false;
            InVehicleView = false;
            TurretAim.Stop();
        }

        // Where the aim points: the view rotation, pitched by the UI panel's height
        // offset over its distance.
        public static Quaternion AimRotation(Camera camera)
        {
            // While steering a turret, follow the turret crosshair's placement.
            var crosshair = HudLayers.TurretCrosshair;
            if (TurretAim.Steering && crosshair != null && crosshair.Extracting)
                return ViewRotation(camera) * crosshair.Placement.Rotation;

            // Tilts the forward direction by the panel's vertical offset over its distance. For
            // example, a height offset of -0.2 at a distance of 2 gives (0, -0.1, 1), about 5.7°
            // below straight ahead. Distance must not be zero.
            var direction = new Vector3(0f, PanelLayout.HeightOffset / PanelLayout.Distance, 1f);
            return ViewRotation(camera) * Quaternion.LookRotation(direction);
        }

        // Where the player camera looks with the headset: the view kept while the camera
        // is turned, UUVR's view rotation, or the camera's rotation times the headset's.
        public static Quaternion ViewRotation(Camera camera)
        {
            // While the camera is turned, its transform holds the aim, so it has to use the view
            // saved before the turn.
            if (_turned)
                return _turnedView;

            Quaternion snapshot;
            if (UuvrCompat.TryGetViewRotation(camera, out snapshot))
                return snapshot;

            return camera.transform.rotation * HeadsetRotation();
        }

        // Returns the camera's rotation before turning it, or null when it wasn't turned.
        public static Quaternion? TurnCamera()
        {
            // Nesting is refused: only the outermost call turns the camera and restores it.
            if (!Aiming || _turned)
                return null;

            var camera = MarkerAlignment.PlayerCamera;
            if (camera == null)
                return null;

            var transform = camera.transform;
            var aim = AimRotation(camera);
            // The view is saved before the transform changes, because ViewRotation reads the
            // transform.
            _turnedView = ViewRotation(camera);
            _turned = true;
            var original = transform.rotation;
            transform.rotation = aim;

            return original;
        }

        public static void TurnCameraBack(Quaternion? original)
        {
            if (!original.HasValue)
                return;

            // The flag is cleared even when the camera is gone, so later turns aren't blocked.
            _turned = false;
            var camera = MarkerAlignment.PlayerCamera;
            if (camera != null)
                camera.transform.rotation = original.Value;
        }

        // The headset angle relative to the game camera.
        public static bool TryGetHeadRelativeToGameCamera(Camera camera, out Quaternion relative)
        {
            relative = Quaternion.identity;
            if (camera == null)
                return false;

            Quaternion snapshot;
            if (UuvrCompat.TryGetViewRotation(camera, out snapshot))
            {
                // UUVR's view rotation is world-space, so it is converted here into the camera's
                // local frame.
                relative = Quaternion.Inverse(camera.transform.rotation) * snapshot;
                return true;
            }

            // Without UUVR, the headset's own rotation.
            Heads.Clear();
            InputDevices.GetDevicesAtXRNode(XRNode.Head, Heads);
            if (Heads.Count == 0)
                return false;

            relative = HeadsetRotation();
            return true;
        }

        static readonly List<InputDevice> Heads = new List<InputDevice>();

        // The headset's own orientation.
        static Quaternion HeadsetRotation()
        {
            // Uses the first valid head that reports a rotation. With none, it returns identity,
            // which means looking straight along the camera.
            Heads.Clear();
            InputDevices.GetDevicesAtXRNode(XRNode.Head, Heads);
            foreach (var head in Heads)
            {
                if (!head.isValid)
                    continue;

                Quaternion rotation;
                if (head.TryGetFeatureValue(CommonUsages.centerEyeRotation, out rotation) ||
                    head.TryGetFeatureValue(CommonUsages.deviceRotation, out rotation))
                {
                    return rotation;
                }
            }

            return Quaternion.identity;
        }
    }
}
