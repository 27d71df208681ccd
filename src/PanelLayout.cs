using UnityEngine;

namespace VoidCrewVRUIFix
{
    // Where the UI quad sits in front of the eye, and how large it is.
    internal static class PanelLayout
    {
        // The terminal layer's panel, laid over a screen mesh: fixed values for that view.
        private static bool _onTerminal;
        private static float _terminalDistance;
        private static float _terminalWidthDegrees;
        private static float _terminalHeightOffset;

        public static bool OnTerminalScreen { get { return _onTerminal; } }

        public static float Distance
        {
            get
            {
                // Terminal values are used as given, without the clamps applied to the settings.
                return _onTerminal ? _terminalDistance
                    : Mathf.Clamp(Settings.PanelDistance.Value, 0.3f, 10f);
            }
        }

        public static float WidthDegrees
        {
            get
            {
                return _onTerminal ? _terminalWidthDegrees
                    : Mathf.Clamp(Settings.PanelWidthDegrees.Value, 20f, 140f);
            }
        }

        // In turrets and the ship's outside cameras the panel is centred on the view (no height
        // offset).
        public static float HeightOffset
        {
            get { return _onTerminal ? _terminalHeightOffset : (HeadAim.InVehicleView ? 0f : Settings.PanelHeightOffset.Value); }
        }

        // True when the placement changed (a terminal screen panel started being used).
        public static bool PlaceOnTerminal(float distance, float widthDegrees, float heightOffset)
        {
            // Small differences count as the same placement so per-frame jitter in the measured
            // screen doesn't rewrite the values.
            if (_onTerminal
                && Mathf.Abs(distance - _terminalDistance) < 0.01f
                && Mathf.Abs(widthDegrees - _terminalWidthDegrees) < 0.25f
                && Mathf.Abs(heightOffset - _terminalHeightOffset) < 0.01f) return false;
            // Only the switch onto a terminal reports a change; new values while already on one
            // are stored but return false.
            bool changed = !_onTerminal;
            _onTerminal = true;
            _terminalDistance = distance;
            _terminalWidthDegrees = widthDegrees;
            _terminalHeightOffset = heightOffset;
            return changed;
        }

        // True when the terminal panel had been in use.
        public static bool LeaveTerminal()
        {
            bool changed = _onTerminal;
            _onTerminal = false;
            return changed;
        }

        public static float Aspect
        {
            get
            {
                // Guards a zero-height screen; falls back to 16:9.
                return Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;
            }
        }

        // Tangents of the panel's half angles.
        public static float TanHalfWidth
        {
            get { return Mathf.Tan(WidthDegrees * 0.5f * Mathf.Deg2Rad); }
        }

        public static float TanHalfHeight
        {
            // Height follows the screen's aspect. Example: 90° wide gives tan 1.0, and at 16:9 a
            // half-height tangent of 0.5625.
            get { return TanHalfWidth / Aspect; }
        }

        public static float WidthMeters
        {
            // Example: 2 m away and 90° wide gives 2 × 2 × 1.0 = 4 m wide, 2.25 m high at 16:9.
            get { return 2f * Distance * TanHalfWidth; }
        }

        public static float HeightMeters
        {
            get { return WidthMeters / Aspect; }
        }

        public static string Describe()
        {
            return string.Format("{0:0}° wide ({1:0.00} x {2:0.00} m) at {3:0.0} m, anchor {4}, "
                + "height offset {5:0.00} m{6}",
                WidthDegrees, WidthMeters, HeightMeters, Distance, Settings.Anchor.Value, HeightOffset,
                _onTerminal ? ", on a terminal screen"
                : (HeadAim.InVehicleView ? ", centred on the turret or ship camera" : ""));
        }
    }
}
