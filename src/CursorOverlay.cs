using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// The mouse pointer in VR: the game's cursor image drawn on a screen-space overlay canvas
    /// on top of the game's UI, so the UI capture takes it into the VR panel and the monitor
    /// picture. It follows the mouse and is hidden while the game shows no cursor.
    /// </summary>
    internal sealed class CursorOverlay
    {
        private const int PlaceholderSize = 32;

        private readonly Canvas _canvas;
        private readonly RawImage _image;
        private Texture2D _placeholder;
        private bool _shown;

        public CursorOverlay(Transform parent)
        {
            GameObject root = new GameObject("VoidCrewVRUIFix_Cursor");
            root.transform.SetParent(parent, false);
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above every canvas of the game's.
            _canvas.sortingOrder = short.MaxValue;
            _canvas.enabled = false;

            GameObject pointer = new GameObject("Pointer", typeof(RectTransform));
            pointer.transform.SetParent(root.transform, false);
            _image = pointer.AddComponent<RawImage>();
            // The pointer never takes clicks from the UI under it.
            _image.raycastTarget = false;
            RectTransform rect = (RectTransform)pointer.transform;
            // Anchored to the bottom-left corner, so its position is the mouse position in screen
            // pixels. The pivot is the image's top-left corner, the cursor's hot spot.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 1f);
        }

        public void Update(bool show)
        {
            Mouse mouse = Mouse.current;
            show = show && mouse != null;
            if (show != _shown)
            {
                _shown = show;
                _canvas.enabled = show;
            }
            if (!show)
            {
                return;
            }
            Texture texture = GamePatches.GameCursorTexture;
            if (texture == null)
            {
                texture = Placeholder();
            }
            if (_image.texture != texture)
            {
                _image.texture = texture;
            }
            RectTransform rect = _image.rectTransform;
            rect.sizeDelta = new Vector2(texture.width, texture.height) * Settings.CursorScale.Value;
            rect.anchoredPosition = mouse.position.ReadValue();
        }

        public string Describe()
        {
            if (!_shown)
            {
                return "hidden";
            }
            RectTransform rect = _image.rectTransform;
            return "shown at " + rect.anchoredPosition + ", " + rect.sizeDelta.x.ToString("0") + "x" + rect.sizeDelta.y.ToString("0")
                + " (x" + Settings.CursorScale.Value.ToString("0.0") + ", "
                + (_image.texture == _placeholder ? "plain arrow: the game's cursor image was not found" : "the game's cursor image") + ")";
        }

        /// <summary>A plain white arrow with a dark outline, for a game without a cursor image.</summary>
        private Texture2D Placeholder()
        {
            if (_placeholder != null)
            {
                return _placeholder;
            }
            var pixels = new Color32[PlaceholderSize * PlaceholderSize];
            var fill = new Color32(255, 255, 255, 255);
            var outline = new Color32(0, 0, 0, 255);
            for (int row = 0; row < 24; row++)
            {
                // Row 0 is the tip at the top; each row down is one pixel wider. SetPixels32
                // counts rows from the bottom.
                int y = PlaceholderSize - 1 - row;
                for (int x = 0; x <= row / 2 + 1; x++)
                {
                    bool edge = x == 0 || x == row / 2 + 1 || row == 23;
                    pixels[y * PlaceholderSize + x] = edge ? outline : fill;
                }
            }
            _placeholder = new Texture2D(PlaceholderSize, PlaceholderSize, TextureFormat.RGBA32, false)
            {
                name = "VoidCrewVRUIFix cursor",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _placeholder.SetPixels32(pixels);
            _placeholder.Apply(false, true);
            return _placeholder;
        }
    }
}
