using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// "Press a key to change it" for the tab hotkeys.
    ///
    /// Esc leaves the binding as it was; Backspace or Delete clears it.
    /// </summary>
    internal static class HotkeyCapture
    {
        /// <summary>The frame a key press last changed a hotkey.</summary>
        public static int CapturedFrame { get; private set; } = -1;

        /// <summary>No key press for this long gives up.</summary>
        private const float GiveUpAfter = 10f;

        private static ConfigEntry<Key> _entry;
        private static System.Action _finished;
        private static System.Func<bool> _stillWanted;
        private static float _giveUpAt;

        /// <summary>True while a key press is being listened for.</summary>
        public static bool Waiting => _entry != null;

        /// <summary>True if this entry is the one being listened for.</summary>
        public static bool IsWaitingFor(ConfigEntry<Key> entry) => _entry != null && _entry == entry;

        /// <summary>
        /// Starts listening. At most one thing can listen at a time: beginning again replaces
        /// the current one.
        /// </summary>
        public static void Begin(ConfigEntry<Key> entry, System.Action finished, System.Func<bool> stillWanted)
        {
            // Ending the current listener first runs its finished callback, so a row left waiting
            // is brought back before another takes over.
            Cancel();
            _entry = entry;
            _finished = finished;
            _stillWanted = stillWanted;
            // Unscaled time, so a paused or slowed game still gives up after ten real seconds.
            _giveUpAt = Time.unscaledTime + GiveUpAfter;
        }

        /// <summary>
        /// Stops listening without changing any key. The normal end of listening is a key press.
        /// </summary>
        public static void Cancel()
        {
            if (_entry == null)
            {
                return;
            }
            Finish();
        }

        /// <summary>Call once per frame.</summary>
        public static void Update()
        {
            if (_entry == null)
            {
                return;
            }
            // A throwing stillWanted counts as no longer wanted, so listening ends rather than
            // failing every frame.
            if (Time.unscaledTime > _giveUpAt || !StillWanted())
            {
                Finish();
                return;
            }

            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }
            // Only the first key pressed this frame is taken; any others pressed in the same frame
            // are ignored.
            foreach (KeyControl key in keyboard.allKeys)
            {
                if (key == null || !key.wasPressedThisFrame)
                {
                    continue;
                }
                Key pressed = key.keyCode;
                if (pressed != Key.Escape)
                {
                    // Backspace and Delete map to Key.None, so those two keys can never be bound
                    // themselves; Escape falls through to Finish unchanged.
                    _entry.Value = pressed == Key.Backspace || pressed == Key.Delete ? Key.None : pressed;
                    // Recorded so that other code can tell this frame's key press was used for the
                    // binding.
                    CapturedFrame = Time.frameCount;
                    Log.Info("Hotkey '" + _entry.Definition.Key + "' set to " + _entry.Value + " (saved to the config).");
                }
                Finish();
                return;
            }
        }

        /// <summary>A key's name in the same form a pressed key is shown in.</summary>
        public static string KeyName(Key key)
        {
            return key == Key.None ? "NONE" : key.ToString().ToUpperInvariant();
        }

        private static bool StillWanted()
        {
            try
            {
                return _stillWanted == null || _stillWanted();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Stops listening and brings the row back to its label and value.</summary>
        private static void Finish()
        {
            // The fields are cleared before the callback runs, so a callback that calls Begin
            // again starts a fresh listener that is not wiped out afterwards.
            System.Action finished = _finished;
            _entry = null;
            _finished = null;
            _stillWanted = null;
            if (finished == null)
            {
                return;
            }
            try
            {
                // The callback's exception is caught and logged, so a failing row update cannot
                // leave listening stuck on.
                finished();
            }
            catch (System.Exception exception)
            {
                Log.Failure("Updating the VR tab hotkey row", exception);
            }
        }
    }
}
