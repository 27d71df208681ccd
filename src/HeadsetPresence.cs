using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace VoidCrewVRUIFix
{
    // The headset's "worn" state, so a panel can be hidden when the player takes it off.
    static class HeadsetPresence
    {
        // How long the user presence has to stay off before we count it as actually
        // taken off, rather than a blink or a momentary tracking hiccup.
        const float RemovedAfter = 2f;

        static readonly List<InputDevice> Heads = new List<InputDevice>();

        /// <summary>
        /// Time the headset first reported not worn, or -1 while worn or unknown.
        /// </summary>
        static float _notWornSince = -1f;

        // Whether the headset reports user presence at all. Headsets without it
        // leave this false and the taken-off behaviour does nothing.
        public static bool Supported { get; private set; }

        public static bool Removed { get; private set; }

        public static void Update()
        {
            bool worn;
            // When presence can't be read, any taken-off state is cleared, so the panel is never
            // left hidden.
            if (!TryReadWorn(out worn))
            {
                Supported = false;
                Removed = false;
                _notWornSince = -1f;
                return;
            }

            Supported = true;

            if (worn)
            {
                _notWornSince = -1f;
                Removed = false;
                return;
            }

            // Unscaled time, so a paused game or a changed time scale doesn't delay the detection.
            if (_notWornSince < 0f)
                _notWornSince = Time.unscaledTime;

            // For example, taken off at 10.0 s, it counts as removed from 12.0 s; putting it back
            // on at any point resets this at once.
            if (Time.unscaledTime - _notWornSince >= RemovedAfter)
                Removed = true;
        }

        // Leaving VR: there's no taken-off state to carry over to the next session.
        public static void Reset()
        {
            Supported = false;
            Removed = false;
            _notWornSince = -1f;
        }

        public static string Describe()
        {
            if (!Supported)
                return "unknown (the headset or VR runtime doesn't report it)";
            return Removed ? "taken off" : "worn";
        }

        // True only when a valid head device is actually reporting the feature.
        static bool TryReadWorn(out bool worn)
        {
            // Defaults to worn, so the out value never claims the headset was taken off when
            // nothing was read.
            worn = true;

            Heads.Clear();
            InputDevices.GetDevicesAtXRNode(XRNode.Head, Heads);
            foreach (var head in Heads)
            {
                if (!head.isValid)
                    continue;

                if (head.TryGetFeatureValue(CommonUsages.userPresence, out worn))
                    return true;
            }

            return false;
        }
    }
}
