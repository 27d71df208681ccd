// Stand-in for Unity Input System's InputSystem and InputSettings: one keyboard and one mouse; queued state events
// are applied in Update(), which the engine's frame loop calls at the start of each frame (EngineHost.RunFrame).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputSettings
    {
        public BackgroundBehavior backgroundBehavior { get; set; } = BackgroundBehavior.ResetAndDisableNonBackgroundDevices;

        /// <summary>What happens when the game window loses focus. The keyboard and mouse are not background
        /// devices, so ResetAndDisableNonBackgroundDevices resets and disables them; focus coming back enables
        /// them again.</summary>
        public enum BackgroundBehavior
        {
            ResetAndDisableNonBackgroundDevices = 0,
            IgnoreFocus = 2,
        }
    }

    public static class InputSystem
    {
        private static readonly InputDevice[] s_Devices = { Keyboard.current, Mouse.current };
        private static readonly List<KeyValuePair<InputDevice, byte[]>> s_Queue = new List<KeyValuePair<InputDevice, byte[]>>();
        private static bool s_Focused = true;

        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(s_Devices);

        public static InputSettings settings { get; } = new InputSettings();

        public static void EnableDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            device.enabled = true;
            device.disabledInBackground = false;
        }

        /// <summary>Queues a copy of the event; it is applied by the next Update().</summary>
        public static void QueueEvent(InputEventPtr eventPtr)
        {
            if (eventPtr.device == null) throw new ArgumentException("Received a null event pointer", nameof(eventPtr));
            s_Queue.Add(new KeyValuePair<InputDevice, byte[]>(eventPtr.device, eventPtr.state.ToArray()));
        }

        /// <summary>Applies the queued events. While the game window is unfocused and the background behaviour is not
        /// IgnoreFocus, events are dropped; a disabled device takes none.</summary>
        public static void Update()
        {
            bool focused = EngineHost.Focused;
            bool ignoreFocus = settings.backgroundBehavior == InputSettings.BackgroundBehavior.IgnoreFocus;
            foreach (InputDevice device in s_Devices)
            {
                Buffer.BlockCopy(device.state, 0, device.previousState, 0, device.state.Length);
                device.OnNextUpdate();
                if (!focused && s_Focused && !ignoreFocus && device.enabled)
                {
                    Array.Clear(device.state, 0, device.state.Length);
                    device.enabled = false;
                    device.disabledInBackground = true;
                }
                else if (focused && !s_Focused && device.disabledInBackground)
                {
                    EnableDevice(device);
                }
            }
            s_Focused = focused;

            foreach (KeyValuePair<InputDevice, byte[]> queued in s_Queue)
            {
                if (queued.Key.enabled && (focused || ignoreFocus))
                {
                    Buffer.BlockCopy(queued.Value, 0, queued.Key.state, 0, queued.Value.Length);
                }
            }
            s_Queue.Clear();
        }
    }
}
