using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// The game's intro video, moved onto the UI panel.
    /// </summary>
    /// <remarks>
    /// The game draws the video on the camera's near plane, which doesn't show in VR. The
    /// video player is redirected into a texture that a screen-space canvas shows while the
    /// video plays.
    /// </remarks>
    internal static class IntroVideo
    {
        private static VideoPlayer _player;
        private static RenderTexture _texture;
        private static Canvas _canvas;
        private static RawImage _image;

        public static string Describe()
        {
            if (_player == null)
            {
                return "not active";
            }
            return string.Format("player '{0}', playing {1}, shown {2}",
                _player.name, _player.isPlaying, _canvas != null && _canvas.enabled);
        }

        /// <summary>Renders the player's video into the texture shown on the panel.</summary>
        public static void Redirect(VideoPlayer player)
        {
            if (player == null)
            {
                return;
            }
            // Only the latest player is tracked; an earlier one stays pointed at the shared
            // texture.
            _player = player;

            if (_texture == null)
            {
                // The size is fixed. FitInside letterboxes videos of other aspect ratios inside
                // it.
                _texture = new RenderTexture(1920, 1080, 0, RenderTextureFormat.ARGB32);
                _texture.name = "VoidCrewVRUIFix_IntroVideo";
                _texture.hideFlags = HideFlags.HideAndDontSave;
                _texture.Create();
            }
            player.renderMode = VideoRenderMode.RenderTexture;
            player.targetTexture = _texture;
            player.aspectRatio = VideoAspectRatio.FitInside;

            EnsureCanvas();
            _image.texture = _texture;
            Log.Info("Intro video moved onto the VR UI panel (the game draws it on the camera's near plane, which doesn't work in VR).");
        }

        /// <summary>Shows the canvas while the player is playing; releases the texture once the player is gone.</summary>
        public static void Update()
        {
            bool playing = _player != null && _player.isActiveAndEnabled && _player.isPlaying;
            if (_canvas != null && _canvas.enabled != playing)
            {
                _canvas.enabled = playing;
            }
            // A destroyed player compares equal to null, so the texture is released after the
            // player is gone, not when playback ends.
            if (_player == null && _texture != null)
            {
                _texture.Release();
                Object.Destroy(_texture);
                _texture = null;
                if (_image != null)
                {
                    _image.texture = null;
                }
            }
        }

        private static void EnsureCanvas()
        {
            if (_canvas != null)
            {
                return;
            }
            GameObject root = new GameObject("VoidCrewVRUIFix_IntroVideo");
            Object.DontDestroyOnLoad(root);
            root.hideFlags = HideFlags.HideAndDontSave;
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorted below the other overlay canvases.
            _canvas.sortingOrder = -1000;
            _canvas.enabled = false;

            GameObject child = new GameObject("Video", typeof(RectTransform));
            child.transform.SetParent(root.transform, false);
            _image = child.AddComponent<RawImage>();
            // The image never takes clicks from the UI under it.
            _image.raycastTarget = false;
            RectTransform rect = (RectTransform)child.transform;
            // Stretched anchors with zero offsets make the image fill the whole canvas.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
