// Stand-in for Unity Input System's UnityEngine.InputSystem.LowLevel StateEvent and InputEventPtr: a state event
// is a copy of its device's whole state in a NativeArray, changed by the controls' WriteValueIntoEvent.
using System;
using Unity.Collections;

namespace UnityEngine.InputSystem.LowLevel
{
    public struct InputEventPtr
    {
        internal readonly InputDevice device;
        internal readonly NativeArray<byte> state;

        internal InputEventPtr(InputDevice device, NativeArray<byte> state)
        {
            this.device = device;
            this.state = state;
        }

        internal void WriteFloat(int offset, float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            NativeArray<byte> target = state;
            for (int i = 0; i < bytes.Length; i++)
            {
                target[offset + i] = bytes[i];
            }
        }
    }

    public struct StateEvent
    {
        /// <summary>Makes a state event holding the device's current state; the returned buffer is the event's memory.</summary>
        public static NativeArray<byte> From(InputDevice device, out InputEventPtr eventPtr, Allocator allocator = Allocator.Temp)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            var buffer = new NativeArray<byte>(device.state, allocator);
            eventPtr = new InputEventPtr(device, buffer);
            return buffer;
        }
    }
}
