/*
 * Reads the local player's active interaction modes from the game through reflection, as a flags
 * value, and answers whether a turret or one of the ship's outside camera views is in use. Resolve
 * runs once and builds bit masks from the names of the enum members that this game version
 * defines; InVehicleView and InTurret test those masks against the value that TryGetModes reads.
 * Any exception while reading sets _broken, and from then on every query reports no modes and no
 * player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    // The player's current interaction mode (LocalPlayerInteractionState.ActiveModes): what the
    // player is doing beyond moving around, which changes what head aim and the screen UI do.
    internal static class PlayerModes
    {
        private static bool _resolved;
        private static bool _broken;
        private static PropertyInfo _localPlayer;
        private static PropertyInfo _interactionState;
        private static PropertyInfo _activeModes;
        /// <summary>
        /// Built once in Resolve from the mode names that exist; a name the game lacks adds no
        /// bits, so that view is simply never detected.
        /// </summary>
        private static long _vehicleViewMask;
        private static long _turretMask;
        private static readonly string[] VehicleViewModes =
        {
            "ControllingTurret",
            "ShipThirdPerson",
            "UsingPeriscope"
        };

        // True in a turret or the ship's outside cameras.
        public static bool InVehicleView()
        {
            long modes;
            // For example, a mode value that has ControllingTurret set among other flags gives a
            // nonzero AND with both masks, so this and InTurret both return true.
            return TryGetModes(out modes) && (modes & _vehicleViewMask) != 0;
        }

        // True only in a turret.
        public static bool InTurret()
        {
            long modes;
            return TryGetModes(out modes) && (modes & _turretMask) != 0;
        }

        // The game's LocalPlayer instance (CG.Game.Player.LocalPlayer's static I), as a Unity
        // object so the caller gets null for a destroyed player's object too.
        public static UnityEngine.Object LocalPlayer()
        {
            if (_broken || !Resolve()) return null;
            try
            {
                var player = _localPlayer.GetValue(null, null) as UnityEngine.Object;
                // The Unity == turns a destroyed player's object into a plain null here.
                return player != null ? player : null;
            }
            catch (Exception e)
            {
                _broken = true;
                Log.Failure("Finding the local player", e);
                return null;
            }
        }

        public static bool TryGetModes(out long modes)
        {
            modes = 0;
            if (_broken || !Resolve()) return false;
            try
            {
                var player = _localPlayer.GetValue(null, null) as UnityEngine.Object;
                if (player == null) return false;
                object state = _interactionState.GetValue(player, null);
                if (state == null) return false;
                // Convert.ToInt64 takes the boxed enum of any underlying integer type, so the
                // masks can be tested on a long.
                modes = Convert.ToInt64(_activeModes.GetValue(state, null));
                return true;
            }
            catch (Exception e)
            {
                _broken = true;
                Log.Failure("Reading the player's interaction mode (turrets keep head aim)", e);
                return false;
            }
        }

        public static string Describe()
        {
            long modes;
            if (!TryGetModes(out modes))
                return !_broken && (!_resolved || _activeModes != null) ? "no player" : "unknown (not found in this game version)";
            var names = new List<string>();
            foreach (object mode in Enum.GetValues(_activeModes.PropertyType))
            {
                long flag = Convert.ToInt64(mode);
                // Zero-valued members are skipped, and a member that combines several bits is
                // listed only when all of its bits are set.
                if (flag != 0 && (modes & flag) == flag) names.Add(mode.ToString());
            }

            return (names.Count > 0 ? string.Join(", ", names.ToArray()) : "none")
                + ((modes & _vehicleViewMask) != 0 ? " (turret or ship camera view)" : "");
        }

        private static bool Resolve()
        {
            // _activeModes is set last in a successful resolution, so it doubles as the success
            // flag on every later call.
            if (_resolved) return _activeModes != null;
            _resolved = true;
            Type playerType = AccessTools.TypeByName("CG.Game.Player.LocalPlayer");
            Type stateType = AccessTools.TypeByName("CG.Client.Player.LocalPlayerInteractionState");
            _localPlayer = playerType != null ? AccessTools.Property(playerType, "I") : null;
            _interactionState = playerType != null
                ? AccessTools.Property(playerType, "InteractionState") : null;
            PropertyInfo modes = stateType != null ? AccessTools.Property(stateType, "ActiveModes") : null;
            // A non-enum ActiveModes is refused, since the mask building below parses its member
            // names.
            if (_localPlayer == null || _interactionState == null || modes == null
                || !modes.PropertyType.IsEnum)
            {
                Log.Warn("The game's player interaction modes were not found (the game may have "
                    + "been updated); head aim and the UI screen stay as they are in turrets "
                    + "and the ship's outside cameras.");
                return false;
            }

            foreach (string name in VehicleViewModes)
            {
                if (Enum.IsDefined(modes.PropertyType, name))
                    _vehicleViewMask |= Convert.ToInt64(Enum.Parse(modes.PropertyType, name));
                else
                    Log.Verbose("Interaction mode '" + name + "' not found in this game version.");
            }

            // Without a ControllingTurret member the turret mask stays zero and InTurret is always
            // false.
            if (Enum.IsDefined(modes.PropertyType, "ControllingTurret"))
                _turretMask = Convert.ToInt64(Enum.Parse(modes.PropertyType, "ControllingTurret"));
            _activeModes = modes;
            return true;
        }
    }
}
