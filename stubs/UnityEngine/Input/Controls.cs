// Stand-in for Unity Input System's controls (UnityEngine.InputSystem.Controls): axis, button, key and 2D vector.
using System;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal AxisControl(string name, string displayName, InputDevice device, int stateOffset)
            : base(name, displayName, device, stateOffset)
        {
        }

        internal override float ReadFrom(byte[] state) => BitConverter.ToSingle(state, stateOffset);
        internal override void WriteInto(InputEventPtr eventPtr, float value) => eventPtr.WriteFloat(stateOffset, value);
    }

    public class ButtonControl : AxisControl
    {
        // The Input System's default press point.
        internal const float PressPoint = 0.5f;

        internal ButtonControl(string name, string displayName, InputDevice device, int stateOffset)
            : base(name, displayName, device, stateOffset)
        {
        }

        /// <summary>
        /// The press point is fixed at 0.5 here; Unity reads the control's own pressPoint and falls
        /// back to InputSettings.defaultButtonPressPoint.
        /// </summary>
        public bool isPressed => ReadValue() >= PressPoint;

        /// <summary>Down now and up before this frame's InputSystem.Update applied its events.</summary>
        public bool wasPressedThisFrame => isPressed && ReadFrom(device.previousState) < PressPoint;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, InputDevice device, int stateOffset)
            : base(char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1), key.ToString(), device, stateOffset)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string name, string displayName, InputDevice device, int stateOffset)
            : base(name, displayName, device, stateOffset)
        {
        }

        internal override Vector2 ReadFrom(byte[] state) =>
            new Vector2(BitConverter.ToSingle(state, stateOffset), BitConverter.ToSingle(state, stateOffset + 4));

        internal override void WriteInto(InputEventPtr eventPtr, Vector2 value)
        {
            eventPtr.WriteFloat(stateOffset, value.x);
            eventPtr.WriteFloat(stateOffset + 4, value.y);
        }
    }
}
