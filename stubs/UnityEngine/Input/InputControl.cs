// Stand-in for Unity Input System's InputControl, InputControl<TValue> and InputControlExtensions.WriteValueIntoEvent:
// a control is a value at a fixed offset in its device's state (floats, little-endian as the machine keeps them).
using System;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl(string name, string displayName, InputDevice device, int stateOffset)
        {
            this.name = name;
            this.displayName = displayName;
            this.device = device ?? (InputDevice)this;
            this.stateOffset = stateOffset;
        }

        public string name { get; }
        public string displayName { get; }
        public InputDevice device { get; }
        internal int stateOffset { get; }

        public override string ToString() => device == this ? name : device.name + "/" + name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name, string displayName, InputDevice device, int stateOffset)
            : base(name, displayName, device, stateOffset)
        {
        }

        public TValue ReadValue() => ReadFrom(device.state);

        internal abstract TValue ReadFrom(byte[] state);
        internal abstract void WriteInto(InputEventPtr eventPtr, TValue value);
    }

    public static class InputControlExtensions
    {
        /// <summary>Writes the value into the state that the event carries (see StateEvent.From).</summary>
        public static void WriteValueIntoEvent<TValue>(this InputControl<TValue> control, TValue value, InputEventPtr eventPtr)
            where TValue : struct
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            if (eventPtr.device == null) throw new ArgumentNullException(nameof(eventPtr));
            if (eventPtr.device != control.device)
                throw new InvalidOperationException("The event holds the state of " + eventPtr.device.name + ", not of " + control);
            control.WriteInto(eventPtr, value);
        }
    }
}
