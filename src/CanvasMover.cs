using System.Collections.Generic;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Moves the uGUI canvases that the game renders in front of a camera (Screen Space - Camera)
    /// onto the VR UI panel: drawn as screen-space overlays, the UI capture takes them into the
    /// panel's picture instead of a flat sheet stuck to the face. Each moved canvas remembers how
    /// it was, so it can be put back when VR stops.
    /// </summary>
    internal sealed class CanvasMover
    {
        private readonly Dictionary<Canvas, Camera> _moved = new Dictionary<Canvas, Camera>();

        /// <summary>How many canvases are on the panel now; destroyed ones are not counted.</summary>
        public int MovedCount
        {
            get
            {
                DropDestroyed();
                return _moved.Count;
            }
        }

        /// <summary>Moves every camera canvas not moved yet. With the setting off, nothing is moved.</summary>
        public void Scan()
        {
            DropDestroyed();
            if (!Settings.MoveCameraCanvasesToPanel.Value)
            {
                return;
            }
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>())
            {
                // Nested canvases take the root's render mode, so only roots are changed. A camera
                // that renders into a texture is not in front of the player's view.
                if (!canvas.isRootCanvas || canvas.renderMode != RenderMode.ScreenSpaceCamera || _moved.ContainsKey(canvas)
                    || (canvas.worldCamera != null && canvas.worldCamera.targetTexture != null))
                {
                    continue;
                }
                _moved.Add(canvas, canvas.worldCamera);
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                Log.InfoOnce("canvas-mover", "Moved the HUD canvases the game draws in front of the camera onto the VR UI panel.");
                Log.Verbose("Moved canvas '" + canvas.name + "' onto the VR UI panel.");
            }
        }

        /// <summary>Puts every moved canvas back in front of its camera.</summary>
        public void RestoreAll()
        {
            DropDestroyed();
            foreach (KeyValuePair<Canvas, Camera> moved in _moved)
            {
                moved.Key.renderMode = RenderMode.ScreenSpaceCamera;
                moved.Key.worldCamera = moved.Value;
            }
            if (_moved.Count > 0)
            {
                Log.Verbose("Put " + _moved.Count + " canvas(es) back in front of their cameras.");
            }
            _moved.Clear();
        }

        private void DropDestroyed()
        {
            List<Canvas> gone = null;
            foreach (Canvas canvas in _moved.Keys)
            {
                // A destroyed canvas compares equal to null.
                if (canvas == null)
                {
                    (gone ?? (gone = new List<Canvas>())).Add(canvas);
                }
            }
            if (gone != null)
            {
                foreach (Canvas canvas in gone)
                {
                    _moved.Remove(canvas);
                }
            }
        }
    }
}
