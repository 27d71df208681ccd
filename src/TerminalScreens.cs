using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Terminal screens in VR: the game attaches a terminal's screen to the camera,
    /// which made it follow your head; here it stays on its terminal. While you use a
    /// terminal, the VR UI panel (mouse pointer and button hints) is moved onto the
    /// terminal's screen, and pointer events are mapped onto the screen's own pixels.
    /// </summary>
    internal static class TerminalScreens
    {
        /// <summary>
        /// Counts every terminal whose screen was kept in the world this session; it is never
        /// reset.
        /// </summary>
        public static int KeptInWorld { get; private set; }

        /// <summary>Whether the terminal screens feature is in use right now.</summary>
        public static bool Applies => XrState.IsActive && Settings.KeepTerminalScreensInWorld.Value;

        /// <summary>
        /// Stands in for the game's setup of a terminal's screen, which would put the
        /// screen on the camera: the field of view and keyboard navigation are still set
        /// up, and the screen is remembered for the VR UI panel.
        /// </summary>
        public static IEnumerator EnterTerminalScreen(MonoBehaviour terminal)
        {
            // Counted and logged before anything can fail, so the status shows the screen was kept
            // even if a later step throws.
            Kept(terminal);
            // The terminal's members are looked up only for the first terminal type seen; later
            // types reuse them.
            Resolve(terminal.GetType());
            // Each step runs on its own guard, so one failing step doesn't stop the ones after it.
            Run("Updating the terminal camera's field of view", () =>
                _recalculateFov?.Invoke(terminal, null));

            // Steps after this wait run once the game has had time to set the screen up.
            yield return new WaitForSeconds(GameDelay);

            Run("Starting keyboard navigation on the terminal", () =>
                (_navigatableUi?.GetValue(terminal) as NavigatableUI)?.OnEnterUI());

            // Only remembered after the delay, so the panel stays put until the screen exists.
            Run("Finding the terminal's screen", () =>
                _activeScreen = FindScreen(terminal, "worldSpaceUI"));
        }

        /// <summary>The same for ship terminals, whose screen is kept in another field.</summary>
        public static IEnumerator EnterShipTerminal(MonoBehaviour terminal)
        {
            Kept(terminal);

            yield return new WaitForSeconds(GameDelay);

            Run("Finding the ship terminal's screen", () =>
                _activeScreen = FindScreen(terminal, "worldUiPanel"));
        }

        /// <summary>
        /// Moves the VR UI panel onto the screen of the terminal in use (at the screen's
        /// distance, as wide as the screen looks from the camera), or back where the
        /// settings put it when there is none or it is out of reach.
        /// </summary>
        public static void PlacePanel(Vector3 cameraPosition, Quaternion cameraRotation)
        {
            // Only a panel anchored to the game camera follows the screen; a head-anchored panel
            // stays where the settings put it.
            Transform screen = Settings.SnapUiToTerminalScreens.Value && Settings.Anchor.Value == PanelAnchor.GameCamera
                ? CurrentScreen()
                : null;
            if (screen == null)
            {
                if (PanelLayout.LeaveTerminal())
                {
                    Log.Verbose("The VR UI panel is back where the settings put it.");
                }
                return;
            }

            // The screen's position in camera space: z is how far ahead it is, y how far above or
            // below.
            Vector3 local = Quaternion.Inverse(cameraRotation) * (screen.position - cameraPosition);
            // Measured along the screen's own scaled axes, so this is half the world width of its
            // unit rectangle.
            float halfWidth = (screen.TransformPoint(0.5f, 0f, 0f) - screen.position).magnitude;
            float halfHeight = (screen.TransformPoint(0f, 0.5f, 0f) - screen.position).magnitude;
            // Screens behind, closer than 0.15 m, farther than 6 m or almost flat to the view are
            // left alone.
            if (local.z < 0.15f || local.z > 6f || halfWidth < 0.01f || halfHeight < 0.01f)
            {
                PanelLayout.LeaveTerminal();
                return;
            }

            // The side that needs the wider angle wins, with the height scaled to the panel's
            // aspect. A 0.5 m half width at 1 m gives tangent 0.5, about 53° wide.
            float tangent = Mathf.Max(halfWidth / local.z, halfHeight / local.z * PanelLayout.Aspect);
            // Kept between 20° and 140° so the panel is never a sliver nor wraps round the view.
            float widthDegrees = Mathf.Clamp(2f * Mathf.Atan(tangent) * Mathf.Rad2Deg, 20f, 140f);
            // Logged only when the panel really moved, so the verbose log doesn't repeat every
            // frame.
            if (PanelLayout.PlaceOnTerminal(local.z, widthDegrees, local.y))
            {
                Log.InfoOnce("terminal-panel", "While you use a terminal, the VR UI panel (mouse pointer and button hints) sits on the terminal's screen.");
                Log.Verbose(string.Format("VR UI panel moved onto the terminal screen: {0:0.00} m away, {1:0}° wide.", local.z, widthDegrees));
            }
        }

        /// <summary>
        /// A screen the feature is speaking for now: from when its terminal is set up
        /// to when you leave it (see <see cref="CurrentScreen"/>).
        /// </summary>
        static Component _activeScreen;

        /// <summary>The screen of the terminal in use, forgotten once it is hidden or you have left the terminal.</summary>
        static Transform CurrentScreen()
        {
            if (_activeScreen == null)
            {
                return null;
            }

            // Forgotten for good once hidden or left, so an old screen can't take the panel back
            // later.
            if (!_activeScreen.gameObject.activeInHierarchy || !PlayerIsInTerminal())
            {
                _activeScreen = null;
                return null;
            }
            return _activeScreen.transform;
        }

        /// <summary>The game's own terminal flag on the local player.</summary>
        static bool PlayerIsInTerminal()
        {
            // Looked up only once; if the lookup fails the flag stays false and no lookup is tried
            // again.
            if (!_playerLookupDone)
            {
                _playerLookupDone = true;
                Type localPlayerType = AccessTools.TypeByName("CG.Game.Player.LocalPlayer");
                _localPlayer = localPlayerType != null ? AccessTools.Property(localPlayerType, "I") : null;
                _isInTerminal = localPlayerType != null ? AccessTools.Property(localPlayerType, "IsInTerminal") : null;
                if (_localPlayer == null || _isInTerminal == null)
                {
                    Log.Warn("The game's terminal flag was not found (the game may have been updated); the VR UI panel won't move onto terminal screens.");
                }
            }

            if (_localPlayer == null || _isInTerminal == null)
            {
                return false;
            }

            UnityEngine.Object player = _localPlayer.GetValue(null, null) as UnityEngine.Object;
            // With no local player, such as between scenes, you are taken to be out of the
            // terminal.
            return player != null && (bool)_isInTerminal.GetValue(player, null);
        }

        /// <summary>The terminal keeps the screen in a field of its own; the world-space UI is found below it.</summary>
        static Component FindScreen(MonoBehaviour terminal, string fieldName)
        {
            if (terminal == null)
            {
                return null;
            }

            // Found once; with a null type no screen is ever found, and the panel stays where it
            // is.
            if (_worldSpaceUiType == null)
            {
                _worldSpaceUiType = AccessTools.TypeByName("CG.Client.UI.Terminals.WorldSpaceUI");
            }

            FieldInfo field = AccessTools.Field(terminal.GetType(), fieldName);
            Component holder = field != null ? field.GetValue(terminal) as Component : null;
            if (holder == null || _worldSpaceUiType == null)
            {
                return null;
            }

            // The true argument also finds screens on inactive objects, which may not be shown yet
            // after the delay.
            Component screen = holder.GetComponentInChildren(_worldSpaceUiType, true);
            if (screen == null)
            {
                Log.Verbose("Terminal '" + terminal.name + "' has no world-space screen; the VR UI panel stays where it is.");
            }
            return screen;
        }

        /// <summary>
        /// Maps a pointer event onto the screen's pixels: the ray from the camera through
        /// the pointer is met with the screen's plane, so clicks land where the screen
        /// really is. Returns false where the game's own calculation has to be used.
        /// </summary>
        public static bool TransformPointerEvent(MonoBehaviour worldSpaceUi, PointerEventData eventData)
        {
            // Returning false hands the event back to the game's own mapping, which happens only
            // when the size fields are missing.
            if (!ResolveScreenSize(worldSpaceUi.GetType()))
            {
                return false;
            }

            CinemachineBrainUpdater updater = CinemachineBrainUpdater.Instance;
            Camera camera = updater != null ? updater.GetCamera() : null;
            if (camera == null)
            {
                // Returning true without changing the event drops the game's own calculation too,
                // leaving the position as it is.
                return true;
            }

            Transform cameraTransform = camera.transform;
            Transform screen = worldSpaceUi.transform;
            Vector3 pointer = eventData.position;
            // A depth of 1 gives a world point one unit ahead along the pointer's ray, used only
            // for its direction.
            pointer.z = 1f;
            Vector3 direction = camera.ScreenToWorldPoint(pointer) - cameraTransform.position;
            Vector3 screenCentre = screen.position - cameraTransform.position;
            // The ray and plane are measured from the camera, so the camera sits at the origin.
            Ray ray = new Ray(Vector3.zero, direction);
            // Fails when the ray runs parallel to the screen or points away from it; the event is
            // then left unchanged.
            if (!new Plane(screen.forward, screenCentre).Raycast(ray, out float distance))
            {
                return true;
            }

            // Local units run from -0.5 to 0.5 across the screen; the shifts below move them to 0
            // to 1 from the left and 0 to -1 down from the top.
            Vector3 onScreen = screen.InverseTransformVector(ray.GetPoint(distance) - screenCentre);
            onScreen.x += 0.5f;
            onScreen.y -= 0.5f;
            onScreen = Vector3.Scale(onScreen, new Vector3((int)_panelWidth.GetValue(worldSpaceUi),
                                                           (int)_panelHeight.GetValue(worldSpaceUi), 1f));
            // The top edge is moved to Screen.height. For a 1920 by 1080 panel, the screen's
            // centre ends up at (960, Screen.height - 540).
            onScreen.y += Screen.height;
            eventData.position = onScreen;
            // RaycastResult is a struct, so each copy is changed and then stored back.
            RaycastResult raycast = eventData.pointerCurrentRaycast;
            raycast.screenPosition = onScreen;
            eventData.pointerCurrentRaycast = raycast;
            raycast = eventData.pointerPressRaycast;
            raycast.screenPosition = onScreen;
            eventData.pointerPressRaycast = raycast;
            return true;
        }

        static bool ResolveScreenSize(Type worldSpaceUiType)
        {
            if (!_screenSizeResolved)
            {
                _screenSizeResolved = true;
                _panelWidth = AccessTools.Field(worldSpaceUiType, "_panelWidth");
                _panelHeight = AccessTools.Field(worldSpaceUiType, "_panelHeight");
                // Both fields have to be int, or the casts above would throw; on any mismatch both
                // are cleared.
                if (_panelWidth == null || _panelHeight == null ||
                    _panelWidth.FieldType != typeof(int) || _panelHeight.FieldType != typeof(int))
                {
                    _panelWidth = null;
                    _panelHeight = null;
                    Log.Warn("The terminal screen size fields were not found (the game may have been updated); terminal clicks use the game's own calculation.");
                }
            }
            // After one failed lookup this stays false for the whole session.
            return _panelWidth != null;
        }

        static void Kept(MonoBehaviour terminal)
        {
            KeptInWorld++;
            Log.InfoOnce("terminal-screens", "Terminal screens stay on their terminals in VR (the game attaches them to the camera, which made them follow your head).");
            Log.Verbose("Kept the screen of terminal '" + (terminal != null ? terminal.name : "?") + "' in the world.");
        }

        #region Game internals

        /// <summary>How long the game takes to set up a terminal's screen before it is looked at.</summary>
        const float GameDelay = 0.75f;

        /// <summary>Until the terminal's own calls have been found.</summary>
        static bool _resolved;
        static MethodInfo _recalculateFov;
        static FieldInfo _navigatableUi;

        /// <summary>Until the screen sizes have been found.</summary>
        static bool _screenSizeResolved;
        static FieldInfo _panelWidth, _panelHeight;
        static Type _worldSpaceUiType;

        /// <summary>Until the local player's terminal flag has been found.</summary>
        static bool _playerLookupDone;
        static PropertyInfo _localPlayer, _isInTerminal;

        static void Resolve(Type terminalType)
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;
            _recalculateFov = AccessTools.Method(terminalType, "RecalculateFov");
            _navigatableUi = AccessTools.Field(terminalType, "navigatableUI");
            if (_recalculateFov == null || _navigatableUi == null)
            {
                Log.Warn("Some terminal screen internals were not found (the game may have been updated); terminals may not respond to keyboard navigation in VR.");
            }
        }

        static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.Failure(what, e);
            }
        }

        #endregion
    }
}
