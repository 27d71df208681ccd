/*
 * Tests the Testing > Control From VR View setting through User32Host, which holds windows, the
 * foreground window, key states and the cursor position. Start sets up three windows and launches
 * a copy of sleep named vrcompositor so that the VR View window belongs to a process with that
 * name, then starts the plugin with the setting on. Dispose kills that process, deletes its
 * folder, resets User32Host and restores the cursor lock. Tests move focus with Focus, set keys
 * and the cursor in User32Host, run frames and read the Input System devices.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using User32Stub;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    /// <summary>Testing > Control From VR View, on the user32 stand-in: SteamVR's VR View window (vrcompositor) in front.</summary>
    public class VrViewInputTests : IDisposable
    {
        /// <summary>
        /// Windows virtual-key codes for the A key and the left mouse button.
        /// </summary>
        private const int VkA = 0x41, VkLeftButton = 0x01;
        /// <summary>
        /// Handles for the three windows; the values only need to differ.
        /// </summary>
        private static readonly IntPtr GameWindow = (IntPtr)0x100, VrView = (IntPtr)0x200, Other = (IntPtr)0x300;

        /// <summary>
        /// Captured when xunit builds the instance for a test, and restored in Dispose.
        /// </summary>
        private readonly CursorLockMode _lock = Cursor.lockState;
        private Process _compositor;
        private string _folder;

        public void Dispose()
        {
            if (_compositor != null)
            {
                _compositor.Kill();
                // Waiting for exit makes sure the process has ended before its folder is deleted.
                _compositor.WaitForExit();
                _compositor.Dispose();
                Directory.Delete(_folder, true);
            }
            User32Host.Reset();
            Cursor.lockState = _lock;
        }

        /// <summary>
        /// Starts with the setting on: the game window in front (a 640x360 client area at 100,50 on the desktop, 320x180 in
        /// the game), SteamVR's VR View window owned by a process named vrcompositor, and another program's window.
        /// </summary>
        private void Start()
        {
            // A new GUID-named folder for each test, so runs do not clash over the vrcompositor
            // file.
            _folder = Path.Combine(Path.GetTempPath(), "VoidCrewVRUIFix.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            string compositor = Path.Combine(_folder, "vrcompositor");
            // The copy's file name gives a running process named vrcompositor that sleeps for 60
            // seconds unless it is killed.
            File.Copy("/bin/sleep", compositor);
            _compositor = Process.Start(compositor, "60");

            User32Host.Reset();
            // The arguments are the handle, the owning process, the outer rectangle and then the
            // client rectangle. The client area here spans 100..740 by 50..410, which is 640x360.
            User32Host.SetWindow(GameWindow, (uint)Environment.ProcessId, 92, 20, 748, 418, 100, 50, 740, 410);
            User32Host.SetWindow(VrView, (uint)_compositor.Id, 2000, 100, 3000, 700, 2008, 130, 2992, 692);
            // Owned by the test's own process rather than vrcompositor, so it must not count as
            // the VR View.
            User32Host.SetWindow(Other, (uint)Environment.ProcessId, 0, 0, 800, 600, 0, 0, 800, 600);
            User32Host.SetForegroundWindow(GameWindow);
            Host.Start(game => Host.WriteConfig(game, "[Testing]\nControl From VR View = true\n"));
            // A small game window keeps the frames quick.
            Screen.SetResolution(320, 180, FullScreenMode.FullScreenWindow);
            // Unlocked, so the cursor is passed on as an absolute position; the look check locks
            // it later.
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>Another window comes to the front: the game loses focus.</summary>
        private static void Focus(IntPtr window)
        {
            // Only the game window counts as focused, so any other window in front means the game
            // is in the background.
            EngineHost.Focused = window == GameWindow;
            User32Host.SetForegroundWindow(window);
        }

        [Fact]
        public void WithVrViewInFrontHeldKeysButtonsPointerAndLookReachTheGameUntilFocusMovesAway()
        {
            Start();
            // With the setting on, devices keep updating while the game is unfocused.
            Assert.Equal(InputSettings.BackgroundBehavior.IgnoreFocus, InputSystem.settings.backgroundBehavior);
            Focus(VrView);
            User32Host.SetKey(VkA, true);
            User32Host.SetKey(VkLeftButton, true);
            User32Host.SetCursorPos(340, 185);
            EngineHost.RunFrames(2);
            Assert.True(Keyboard.current[Key.A].isPressed);
            Assert.True(Mouse.current.leftButton.isPressed);
            // Cursor (340,185) is (240,135) inside the client area. Halved for the 320x180 game
            // this gives x 120, and y 67.5 from the top, which is 112.5 from the bottom and is
            // reported as 112.
            Assert.Equal(new Vector2(120f, 112f), Mouse.current.position.ReadValue());
            Assert.Contains("passing your keyboard and mouse to the game", Host.Log);

            Cursor.lockState = CursorLockMode.Locked;
            EngineHost.RunFrame();
            User32Host.GetCursorPos(out User32Host.Point centre);
            // A locked cursor is held at the centre of the VR View's outer rectangle:
            // (2000+3000)/2 = 2500 and (100+700)/2 = 400.
            Assert.Equal((2500, 400), (centre.X, centre.Y));
            User32Host.SetCursorPos(2507, 397);
            EngineHost.RunFrames(2);
            // Moving from (2500,400) to (2507,397) is 7 right and 3 up on screen, which is +3 in
            // Unity's upward y.
            Assert.Equal(new Vector2(7f, 3f), Mouse.current.delta.ReadValue());

            // Once another program is in front, the held key and button are released even though
            // User32Host still reports them down.
            Focus(Other);
            EngineHost.RunFrames(2);
            Assert.False(Keyboard.current[Key.A].isPressed);
            Assert.False(Mouse.current.leftButton.isPressed);

            Settings.ControlFromVrView.Value = false;
            EngineHost.RunFrame();
            // Turning the setting off puts back the behaviour that resets and disables
            // non-background devices when unfocused.
            Assert.Equal(InputSettings.BackgroundBehavior.ResetAndDisableNonBackgroundDevices, InputSystem.settings.backgroundBehavior);
        }

        [Fact]
        public void AnotherProgramInFrontGetsNothingAndKeysHeldInTheGameAreLetGo()
        {
            Start();
            // A is pressed through the game's own input, not through user32.
            Host.Send(Key.A, 1f);
            EngineHost.RunFrame();
            Assert.True(Keyboard.current[Key.A].isPressed);

            Focus(Other);
            // The button is down in user32, but with Other in front it must not reach the game.
            User32Host.SetKey(VkLeftButton, true);
            EngineHost.RunFrames(2);
            Assert.False(Keyboard.current[Key.A].isPressed);
            Assert.False(Mouse.current.leftButton.isPressed);
        }

        [Fact]
        public void ClickingBackIntoTheGameStopsPassingAndLetsGo()
        {
            Start();
            Focus(VrView);
            User32Host.SetKey(VkA, true);
            EngineHost.RunFrames(2);
            Assert.True(Keyboard.current[Key.A].isPressed);

            // Focus back in the game stops the pass-through and releases A, though user32 still
            // holds it.
            Focus(GameWindow);
            EngineHost.RunFrames(2);
            Assert.False(Keyboard.current[Key.A].isPressed);
        }
    }
}
