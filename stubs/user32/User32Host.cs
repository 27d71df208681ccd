// Setters of the user32 stand-in (user32.c), for the host and tests; the plugin calls the user32 functions themselves.
using System;
using System.Runtime.InteropServices;

namespace User32Stub
{
    public static class User32Host
    {
        /// <summary>Adds or replaces a window owned by process <paramref name="processId"/>; both rectangles are in screen pixels.</summary>
        [DllImport("user32.dll", EntryPoint = "StubSetWindow")]
        public static extern void SetWindow(IntPtr window, uint processId, int left, int top, int right, int bottom,
            int clientLeft, int clientTop, int clientRight, int clientBottom);

        [DllImport("user32.dll", EntryPoint = "StubSetForegroundWindow")]
        public static extern void SetForegroundWindow(IntPtr window);

        /// <summary>Holds or releases a Windows virtual key (0x01 left mouse button, 0x41 'A', ...).</summary>
        [DllImport("user32.dll", EntryPoint = "StubSetKey")]
        public static extern void SetKey(int virtualKey, bool down);

        [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
        public static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        public static extern bool GetCursorPos(out Point point);

        /// <summary>Forgets every window and held key and puts the cursor at (0,0).</summary>
        [DllImport("user32.dll", EntryPoint = "StubReset")]
        public static extern void Reset();

        public struct Point
        {
            public int X;
            public int Y;
        }
    }
}
