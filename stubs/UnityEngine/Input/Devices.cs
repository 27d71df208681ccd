// Stand-in for Unity Input System's InputDevice, Keyboard and Mouse: each device keeps its state as bytes
// (the current state and the one before this frame's InputSystem.Update); its controls read it.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal readonly byte[] state;
        internal readonly byte[] previousState;
        internal bool disabledInBackground;

        internal InputDevice(string name, int stateSize) : base(name, name, null, 0)
        {
            state = new byte[stateSize];
            previousState = new byte[stateSize];
        }

        public bool enabled { get; internal set; } = true;

        /// <summary>Called at the start of each InputSystem.Update, before queued events are applied.</summary>
        internal virtual void OnNextUpdate()
        {
        }
    }

    public class Keyboard : InputDevice
    {
        private const int KeyCount = (int)Key.F12;
        private readonly KeyControl[] _keys = new KeyControl[KeyCount];

        private Keyboard() : base("Keyboard", KeyCount * 4)
        {
            for (int i = 0; i < KeyCount; i++)
            {
                _keys[i] = new KeyControl((Key)(i + 1), this, i * 4);
            }
        }

        public static Keyboard current { get; } = new Keyboard();

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(_keys);

        public KeyControl this[Key key]
        {
            get
            {
                int index = (int)key - 1;
                if (index < 0 || index >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return _keys[index];
            }
        }
    }

    public class Mouse : InputDevice
    {
        private Mouse() : base("Mouse", 36)
        {
            position = new Vector2Control("position", "Position", this, 0);
            delta = new Vector2Control("delta", "Delta", this, 8);
            scroll = new Vector2Control("scroll", "Scroll", this, 16);
            leftButton = new ButtonControl("leftButton", "Left Button", this, 24);
            rightButton = new ButtonControl("rightButton", "Right Button", this, 28);
            middleButton = new ButtonControl("middleButton", "Middle Button", this, 32);
        }

        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; }
        /// <summary>Movement in this frame: back to zero at the next update unless an event sets it again.</summary>
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        internal override void OnNextUpdate() => Array.Clear(state, delta.stateOffset, 16);
    }
}
