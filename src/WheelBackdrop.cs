using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewVRUIFix
{
    // The game puts a full-screen dark background behind the ping wheel, which in VR shows as dark boxes
    // around the UI. For the first frames after the wheel is shown, we find the elements holding that
    // background and clear it - the elements themselves and their content stay.
    internal static class WheelBackdrop
    {
        private const int ScanFrames = 10;
        /// <summary>
        /// An element counts as full-screen when it spans at least 90% of the panel in both
        /// directions. For example, on a 1920x1080 panel it must be at least 1728x972.
        /// </summary>
        private const float ScreenShare = 0.9f;

        private static VisualElement _shown;
        private static int _scanUntilFrame;
        /// <summary>
        /// Once set by a failure, it is never reset (Restore leaves it), so nothing is cleared
        /// again for the rest of the run.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// These are the elements whose inline background was overwritten. Restore undoes exactly
        /// these, and the Contains check keeps an element from being added twice over the scan
        /// frames.
        /// </summary>
        private static readonly List<VisualElement> Cleared = new List<VisualElement>();

        public static string Describe()
        {
            if (!Settings.HideWheelBackdrop.Value)
                return "shown (game default)";
            if (_broken)
                return "could not be hidden (see the log)";
            return Cleared.Count > 0
                ? $"hidden in VR ({Cleared.Count.ToString()} full-screen layer(s))"
                : "hidden in VR (no wheel opened yet)";
        }

        // The wheel just became visible: scan it for a few frames, so a background that shows up once its
        // style has settled is caught too.
        public static void Shown(VisualElement wheel)
        {
            _shown = wheel;
            _scanUntilFrame = Time.frameCount + ScanFrames;
        }

        public static void Update()
        {
            // The window is inclusive, so scanning runs through frame Shown+10 and then stops
            // until the next Shown.
            if (_shown == null || _broken || Time.frameCount > _scanUntilFrame ||
                !Settings.HideWheelBackdrop.Value)
                return;
            try
            {
                IPanel panel = _shown.panel;
                if (panel == null)
                    return;
                VisualElement root = panel.visualTree;
                Rect screen = root.worldBound;
                // A panel not laid out yet has zero size. Every element would then pass the 90%
                // test, so such frames are skipped.
                if (screen.width < 1f || screen.height < 1f)
                    return;
                // Only the wheel and what it holds are scanned; other screens on the panel keep their backgrounds.
                Clear(_shown, screen);
            }
            catch (System.Exception e)
            {
                _broken = true;
                Log.Failure("Hiding the dark layer behind the ping wheel", e);
            }
        }

        public static void Restore()
        {
            foreach (VisualElement element in Cleared)
            {
                // Un-setting the value hands the element back to the styles it came from.
                if (element == null)
                    continue;
                element.style.backgroundColor = StyleKeyword.Null;
                element.style.backgroundImage = StyleKeyword.Null;
            }
            if (Cleared.Count > 0)
                Log.Verbose("The wheels' dark backgrounds are shown again.");
            // Clearing _shown stops Update from scanning until the wheel is shown again.
            Cleared.Clear();
            _shown = null;
        }

        private static void Clear(VisualElement element, Rect screen)
        {
            IResolvedStyle style = element.resolvedStyle;
            // A hidden element's whole subtree is skipped, including any full-screen children.
            if (style.display == DisplayStyle.None)
                return;

            Rect bounds = element.worldBound;
            bool coversScreen = bounds.width >= screen.width * ScreenShare &&
                                bounds.height >= screen.height * ScreenShare;
            if (coversScreen && !Cleared.Contains(element))
            {
                // Nearly transparent colours are left alone; only a visible tint is cleared.
                bool hasColor = style.backgroundColor.a > 0.01f;
                Background image = style.backgroundImage;
                bool hasImage = image.texture != null || image.sprite != null ||
                                image.vectorImage != null || image.renderTexture != null;
                if (hasColor || hasImage)
                {
                    if (hasColor)
                        element.style.backgroundColor = new StyleColor(Color.clear);
                    if (hasImage)
                        element.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                    Cleared.Add(element);
                    Log.InfoOnce("wheel-backdrop",
                        "The dark layer the game puts behind the ping wheel is hidden in VR (it showed as " +
                        "dark boxes around the UI).");
                    Log.Verbose($"Cleared the full-screen background of wheel element '{element.name}' " +
                                $"({element.GetType().Name}).");
                }
            }

            // The recursion also walks under cleared elements, so nested full-screen layers are
            // cleared too.
            for (int i = 0; i < element.hierarchy.childCount; i++)
                Clear(element.hierarchy[i], screen);
        }
    }
}
