/*
 * Lets the desktop keyboard and mouse drive the game while the foreground window belongs to the
 * vrcompositor process and the game itself lacks focus. Update must run each frame. It keeps Input
 * System devices running in the background while the config option is on, then checks the
 * foreground window, and while active it reads Win32 key, button and cursor state. That state is
 * queued as Input System state events on Keyboard.current and Mouse.current. With the cursor
 * locked, mouse movement is measured from the window's centre and the cursor is recentred.
 * Otherwise the cursor is mapped into the game window. Leaving VR View or losing focus to another
 * window sends an all-released event, and Shutdown restores the background behaviour.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace VoidCrewVRUIFix
{
    // Passes the desktop keyboard and mouse to the game while SteamVR's VR View window has focus.
    internal sealed class VrViewInput
    {
        /// <summary>
        /// Win32 virtual-key codes for the mouse buttons, read through GetAsyncKeyState like the
        /// keyboard keys.
        /// </summary>
        private const int VkLeftButton = 0x01;
        private const int VkRightButton = 0x02;
        private const int VkMiddleButton = 0x04;
        /// <summary>
        /// Seconds between scans for character input objects, since FindObjectsOfType searches the
        /// whole scene.
        /// </summary>
        private const float CharacterInputSearchInterval = 1f;

        /// <summary>
        /// Built once. Each entry pairs an Input System key with the Win32 virtual-key code that is
        /// polled for it.
        /// </summary>
        private static readonly KeyValuePair<Key, int>[] KeyMap = BuildKeyMap();
        /// <summary>
        /// Boxed once, so setting the focus flag on every object each frame doesn't box a new bool.
        /// </summary>
        private static readonly object BoxedTrue = true;

        /// <summary>
        /// The last foreground window checked and its result; the process lookup runs only when the
        /// foreground handle changes.
        /// </summary>
        private IntPtr _checkedWindow;
        private bool _checkedWindowIsVrView;
        private bool _active;
        private bool _keepingDevices;
        private InputSettings.BackgroundBehavior _previousBehaviour;
        /// <summary>
        /// False until the cursor has been recentred once, so the first look frame reports no
        /// movement instead of a jump.
        /// </summary>
        private bool _lookCaptured;
        /// <summary>
        /// The foreground window seen while the game had focus, taken as the game's window for
        /// pointer mapping.
        /// </summary>
        private IntPtr _gameWindow;
        /// <summary>
        /// Starts true so the first unfocused frame counts as a loss of focus.
        /// </summary>
        private bool _wasFocused = true;
        private bool _characterInputResolved;
        private Type _characterInputType;
        private FieldInfo _characterInputFocus;
        private float _nextCharacterInputSearch;
        /// <summary>
        /// Filled by the periodic scan; entries may be destroyed between scans and are skipped
        /// then.
        /// </summary>
        private UnityEngine.Object[] _characterInputs = new UnityEngine.Object[0];

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr window, ref NativePoint point);

        public bool Active => _active;

        public void Update()
        {
            bool wanted = Settings.ControlFromVrView.Value;
            // This runs before the early return, so turning the option off also restores the saved
            // background behaviour.
            if (wanted != _keepingDevices)
            {
                KeepDevicesWhileUnfocused(wanted);
            }
            if (!wanted)
            {
                if (_active)
                {
                    Stop();
                }
                return;
            }

            bool focused = Application.isFocused;
            if (focused)
            {
                // Recorded only while focused, because then the foreground window is the game's
                // own.
                _gameWindow = GetForegroundWindow();
            }

            // VR View only counts when the game lacks focus; when the game regains focus, this
            // turns false and Stop releases input.
            bool vrViewInFront = !focused && IsVrViewInFront();
            if (vrViewInFront != _active)
            {
                if (vrViewInFront)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
            else if (_wasFocused && !focused && !_active)
            {
                // Another window took focus: let go of anything still held.
                ReleaseAll();
            }
            _wasFocused = focused;

            if (!_active)
            {
                return;
            }

            try
            {
                // Devices are enabled again each frame if disabled, then look focus is kept, then
                // keyboard and mouse state are queued. An exception is logged, and the next frame
                // tries again.
                EnableDevice(Keyboard.current);
                EnableDevice(Mouse.current);
                KeepCharacterLookActive();
                SendKeyboard(false);
                SendMouse(false);
            }
            catch (Exception e)
            {
                Log.Failure("Passing VR View input to the game", e);
            }
        }

        public void Shutdown()
        {
            if (_active)
            {
                // Stop runs first, so its release events are queued while the background behaviour
                // still keeps devices running.
                Stop();
            }
            if (_keepingDevices)
            {
                KeepDevicesWhileUnfocused(false);
            }
        }

        /// <summary>
        /// Called only when the option changes, so each true call is followed by one false call
        /// that restores the saved behaviour.
        /// </summary>
        private void KeepDevicesWhileUnfocused(bool keep)
        {
            _keepingDevices = keep;
            if (keep)
            {
                _previousBehaviour = InputSystem.settings.backgroundBehavior;
                // IgnoreFocus keeps devices running and receiving events while the application is
                // in the background.
                InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                return;
            }
            InputSystem.settings.backgroundBehavior = _previousBehaviour;
        }

        private void Start()
        {
            _active = true;
            Log.Info("SteamVR's VR View window is focused: passing your keyboard and mouse to the game (Testing > Control From VR View).");
        }

        private void Stop()
        {
            _active = false;
            _lookCaptured = false;
            ReleaseAll();
            Log.Verbose("Stopped passing VR View input to the game.");
        }

        /// <summary>
        /// Queues events with every mapped key and mouse button at zero and zero movement, so
        /// nothing stays held in the game.
        /// </summary>
        private void ReleaseAll()
        {
            try
            {
                SendKeyboard(true);
                SendMouse(true);
            }
            catch (Exception e)
            {
                Log.Failure("Releasing VR View input", e);
            }
        }

        private static void EnableDevice(InputDevice device)
        {
            if (device != null && !device.enabled)
            {
                InputSystem.EnableDevice(device);
            }
        }

        // The character controller drops look input when the game loses focus; keep its focus flag set.
        private void KeepCharacterLookActive()
        {
            // Resolved once by type name. The focus field must exist and be a bool, or the feature
            // stays off and the warning is logged once.
            if (!_characterInputResolved)
            {
                _characterInputResolved = true;
                _characterInputType = AccessTools.TypeByName("Opsive.Shared.Input.PlayerInput");
                _characterInputFocus = _characterInputType != null ? AccessTools.Field(_characterInputType, "m_Focus") : null;
                if (_characterInputFocus == null || _characterInputFocus.FieldType != typeof(bool))
                {
                    _characterInputFocus = null;
                    Log.WarnOnce("vrview-look", "Control From VR View: the game's character input was not found, so mouse-look may stop while VR View is focused.");
                }
            }
            if (_characterInputFocus == null)
            {
                return;
            }

            if (Time.unscaledTime >= _nextCharacterInputSearch)
            {
                _nextCharacterInputSearch = Time.unscaledTime + CharacterInputSearchInterval;
                _characterInputs = UnityEngine.Object.FindObjectsOfType(_characterInputType);
            }
            foreach (UnityEngine.Object input in _characterInputs)
            {
                // Unity's overloaded == treats destroyed objects as null, so objects destroyed
                // since the last scan are skipped.
                if (input != null)
                {
                    _characterInputFocus.SetValue(input, BoxedTrue);
                }
            }
        }

        private static void SendKeyboard(bool releaseAll)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.enabled)
            {
                return;
            }

            InputEventPtr eventPtr;
            // StateEvent.From starts from the keyboard's current state, so keys not in KeyMap keep
            // their present value in the event.
            using (NativeArray<byte> buffer = StateEvent.From(keyboard, out eventPtr, Allocator.Temp))
            {
                foreach (KeyValuePair<Key, int> entry in KeyMap)
                {
                    bool pressed = !releaseAll && IsDown(entry.Value);
                    keyboard[entry.Key].WriteValueIntoEvent(pressed ? 1f : 0f, eventPtr);
                }
                InputSystem.QueueEvent(eventPtr);
            }
        }

        private void SendMouse(bool releaseAll)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || !mouse.enabled)
            {
                return;
            }

            // Locked cursor means mouse-look, so movement is sent as delta and the pointer
            // position is not written; otherwise delta is zero.
            bool looking = !releaseAll && Cursor.lockState == CursorLockMode.Locked;
            Vector2 delta = looking ? CaptureLookMovement() : Vector2.zero;
            if (!looking)
            {
                // Reset so that when the cursor locks again, the first frame only recentres.
                _lookCaptured = false;
            }

            InputEventPtr eventPtr;
            using (NativeArray<byte> buffer = StateEvent.From(mouse, out eventPtr, Allocator.Temp))
            {
                Vector2 pointer;
                if (!releaseAll && !looking && TryGetPointerInGameWindow(out pointer))
                {
                    mouse.position.WriteValueIntoEvent(pointer, eventPtr);
                }
                mouse.leftButton.WriteValueIntoEvent(!releaseAll && IsDown(VkLeftButton) ? 1f : 0f, eventPtr);
                mouse.rightButton.WriteValueIntoEvent(!releaseAll && IsDown(VkRightButton) ? 1f : 0f, eventPtr);
                mouse.middleButton.WriteValueIntoEvent(!releaseAll && IsDown(VkMiddleButton) ? 1f : 0f, eventPtr);
                mouse.delta.WriteValueIntoEvent(delta, eventPtr);
                // Scroll is always sent as zero, because the wheel is not read.
                mouse.scroll.WriteValueIntoEvent(Vector2.zero, eventPtr);
                InputSystem.QueueEvent(eventPtr);
            }
        }

        // Maps the desktop cursor onto the game window's client area, in Unity screen coordinates.
        private bool TryGetPointerInGameWindow(out Vector2 position)
        {
            position = Vector2.zero;
            if (_gameWindow == IntPtr.Zero)
            {
                // Falls back to the process's main window when the game never had focus.
                using (Process process = Process.GetCurrentProcess())
                {
                    _gameWindow = process.MainWindowHandle;
                }
            }

            NativePoint cursor;
            NativeRect client;
            if (_gameWindow == IntPtr.Zero || !GetCursorPos(out cursor) || !ScreenToClient(_gameWindow, ref cursor) || !GetClientRect(_gameWindow, out client))
            {
                return false;
            }

            int width = client.Right - client.Left;
            int height = client.Bottom - client.Top;
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            // Client coordinates run top-down and Unity's run bottom-up, so y is flipped. For a
            // 1920x1080 client and screen, cursor (100, 50) becomes (100, 1029). A cursor outside
            // the client area is clamped to the edge.
            float x = Mathf.Clamp(cursor.X, 0, width - 1) * (float)Screen.width / width;
            float y = (height - 1 - Mathf.Clamp(cursor.Y, 0, height - 1)) * (float)Screen.height / height;
            position = new Vector2(x, y);
            return true;
        }

        // Reads how far the cursor moved from the focused window's centre, then recentres it.
        private Vector2 CaptureLookMovement()
        {
            NativeRect window;
            NativePoint cursor;
            // The foreground window here is the VR View window, since this runs only while active.
            if (!GetWindowRect(GetForegroundWindow(), out window) || !GetCursorPos(out cursor))
            {
                return Vector2.zero;
            }

            int centreX = (window.Left + window.Right) / 2;
            int centreY = (window.Top + window.Bottom) / 2;
            Vector2 movement = Vector2.zero;
            if (_lookCaptured)
            {
                // Y is inverted so that up is positive. With window (0,0)-(800,600) the centre is
                // (400,300), and cursor (410,290) gives movement (10,10).
                movement = new Vector2(cursor.X - centreX, centreY - cursor.Y);
            }
            SetCursorPos(centreX, centreY);
            _lookCaptured = true;
            return movement;
        }

        private bool IsVrViewInFront()
        {
            IntPtr window = GetForegroundWindow();
            if (window == IntPtr.Zero)
            {
                return false;
            }
            // Same window as last time, so the cached answer is returned without looking up its
            // process.
            if (window == _checkedWindow)
            {
                return _checkedWindowIsVrView;
            }

            _checkedWindow = window;
            _checkedWindowIsVrView = false;
            // Any failure in the process lookup leaves the result false and cached for this handle
            // until the foreground window changes.
            try
            {
                uint processId;
                GetWindowThreadProcessId(window, out processId);
                using (Process process = Process.GetProcessById((int)processId))
                {
                    _checkedWindowIsVrView = string.Equals(process.ProcessName, "vrcompositor", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
            }
            return _checkedWindowIsVrView;
        }

        private static bool IsDown(int virtualKey)
        {
            // The high bit of GetAsyncKeyState is set while the key is down right now.
            return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        }

        private static KeyValuePair<Key, int> Entry(Key key, int virtualKey)
        {
            return new KeyValuePair<Key, int>(key, virtualKey);
        }

        private static Key ParseKey(string name)
        {
            return (Key)Enum.Parse(typeof(Key), name);
        }

        private static KeyValuePair<Key, int>[] BuildKeyMap()
        {
            List<KeyValuePair<Key, int>> map = new List<KeyValuePair<Key, int>>();
            // The char code of an uppercase letter is its virtual-key code, so 'A' maps to 0x41.
            // Enum.Parse throws for a name missing from Key, and this runs in the static
            // initialiser.
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                map.Add(Entry(ParseKey(letter.ToString()), letter));
            }
            for (int digit = 0; digit <= 9; digit++)
            {
                // Example: digit 3 gives Digit3 with 0x33 and Numpad3 with 0x63.
                map.Add(Entry(ParseKey("Digit" + digit), 0x30 + digit));
                map.Add(Entry(ParseKey("Numpad" + digit), 0x60 + digit));
            }
            for (int function = 1; function <= 12; function++)
            {
                // F1 maps to 0x70 and F12 to 0x7B.
                map.Add(Entry(ParseKey("F" + function), 0x6F + function));
            }

            map.Add(Entry(Key.Space, 0x20));
            map.Add(Entry(Key.Enter, 0x0D));
            map.Add(Entry(Key.Escape, 0x1B));
            map.Add(Entry(Key.Tab, 0x09));
            map.Add(Entry(Key.Backspace, 0x08));
            map.Add(Entry(Key.LeftShift, 0xA0));
            map.Add(Entry(Key.RightShift, 0xA1));
            map.Add(Entry(Key.LeftCtrl, 0xA2));
            map.Add(Entry(Key.RightCtrl, 0xA3));
            map.Add(Entry(Key.LeftAlt, 0xA4));
            map.Add(Entry(Key.RightAlt, 0xA5));
            map.Add(Entry(Key.LeftArrow, 0x25));
            map.Add(Entry(Key.UpArrow, 0x26));
            map.Add(Entry(Key.RightArrow, 0x27));
            map.Add(Entry(Key.DownArrow, 0x28));
            map.Add(Entry(Key.Insert, 0x2D));
            map.Add(Entry(Key.Delete, 0x2E));
            map.Add(Entry(Key.Home, 0x24));
            map.Add(Entry(Key.End, 0x23));
            map.Add(Entry(Key.PageUp, 0x21));
            map.Add(Entry(Key.PageDown, 0x22));
            map.Add(Entry(Key.CapsLock, 0x14));
            map.Add(Entry(Key.Backquote, 0xC0));
            map.Add(Entry(Key.Minus, 0xBD));
            map.Add(Entry(Key.Equals, 0xBB));
            map.Add(Entry(Key.LeftBracket, 0xDB));
            map.Add(Entry(Key.RightBracket, 0xDD));
            map.Add(Entry(Key.Backslash, 0xDC));
            map.Add(Entry(Key.Semicolon, 0xBA));
            map.Add(Entry(Key.Quote, 0xDE));
            map.Add(Entry(Key.Comma, 0xBC));
            map.Add(Entry(Key.Period, 0xBE));
            map.Add(Entry(Key.Slash, 0xBF));
            map.Add(Entry(Key.NumpadPlus, 0x6B));
            map.Add(Entry(Key.NumpadMinus, 0x6D));
            map.Add(Entry(Key.NumpadMultiply, 0x6A));
            map.Add(Entry(Key.NumpadDivide, 0x6F));
            map.Add(Entry(Key.NumpadPeriod, 0x6E));
            return map.ToArray();
        }

        /// <summary>
        /// Laid out as two sequential ints to match the Win32 POINT passed to the cursor calls;
        /// NativeRect likewise matches RECT.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
