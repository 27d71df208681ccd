/*
 * Finds the game's turret screen by type name and measures the screen area its listed pieces
 * currently draw, so that area can be placed as a layer. FindScreen runs the search and
 * CollectGraphics at most once per second of unscaled time, rebuilding the cached Graphic list
 * from the piece paths. TryGetContentBounds then checks those graphics on every call and unions
 * the rectangles of the visible ones. The counters filled in by both steps feed DescribeSources.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// A HUD layer made of named pieces of the game's turret screen, a screen-space uGUI
    /// canvas. It measures the screen rectangle that the pieces' visible graphics cover.
    /// With a fixed canvas size, the layer instead covers that size, scaled by the canvas,
    /// around the middle of the screen whenever any piece draws. The layer shows nothing
    /// while the player is not at a turret.
    /// </summary>
    internal sealed class UguiHudLayer : HudLayer
    {
        /// <summary>
        /// Unscaled seconds between searches, so searching continues while the game's time scale is
        /// zero.
        /// </summary>
        private const float FindInterval = 1f;
        private const string ScreenTypeName = "CG.Client.Player.HUD.HUD_WeaponControlScreen";

        /// <summary>
        /// Paths relative to the turret screen's transform, in the form Transform.Find takes.
        /// </summary>
        private readonly string[] _pieces;
        /// <summary>
        /// Vector2.zero means the measured bounds are returned as they are.
        /// </summary>
        private readonly Vector2 _fixedCanvasSize;

        private Type _screenType;
        private bool _typeLookupDone;
        private Component _screen;
        private Canvas _canvas;
        private float _nextFind;

        private readonly List<Graphic> _graphics = new List<Graphic>();
        /// <summary>
        /// Scratch list refilled by each GetComponentsInChildren call before its contents are
        /// copied into _graphics.
        /// </summary>
        private readonly List<Graphic> _found = new List<Graphic>();
        private readonly Vector3[] _corners = new Vector3[4];
        private int _piecesFound;
        private int _drawing;

        public UguiHudLayer(string id, LayerPlacement placement, string placeholderLabel, Vector2 placeholderShare,
                            string[] pieces, Vector2 fixedCanvasSize)
            : base(id, placement, placeholderLabel, placeholderShare, 8, 4)
        {
            _pieces = pieces;
            _fixedCanvasSize = fixedCanvasSize;
        }

        protected override string DescribeSources()
        {
            // A failed type lookup is reported before the not-found case, since the screen can
            // then never be found.
            if (_typeLookupDone && _screenType == null)
            {
                return "the game's turret screen is missing from the game";
            }
            if (_screen == null)
            {
                return "turret screen not found yet";
            }
            return "turret screen found, " + _piecesFound + " of " + _pieces.Length
                + " parts, " + _drawing + " drawing";
        }

        protected override bool TryGetContentBounds(out Rect bounds)
        {
            bounds = default(Rect);
            // Reset first, so a call that returns false early reports zero drawing graphics.
            _drawing = 0;
            // Only while the player is at the turret.
            if (!PlayerModes.InTurret() || !FindScreen())
            {
                return false;
            }

            Canvas rootCanvas = _canvas != null ? _canvas.rootCanvas : null;
            // Only overlay canvases count, because for them world corners are screen pixels, which
            // the size limits and bounds below assume.
            if (rootCanvas == null || rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                return false;
            }

            // MaxShareOfScreen is a fraction, so 0.6 on a 1920-wide screen rejects graphics wider
            // than 1152 pixels.
            float maxWidth = Screen.width * MaxShareOfScreen;
            float maxHeight = Screen.height * MaxShareOfScreen;
            bool foundAny = false;
            foreach (Graphic graphic in _graphics)
            {
                if (graphic == null || !graphic.isActiveAndEnabled)
                {
                    continue;
                }
                CanvasRenderer renderer = graphic.canvasRenderer;
                // Culled and nearly invisible graphics are skipped; an inherited alpha of 0.5
                // times a colour alpha of 0.03 gives 0.015, below the 0.02 cut.
                if (renderer == null || renderer.cull || renderer.GetInheritedAlpha() * graphic.color.a < 0.02f)
                {
                    continue;
                }

                graphic.rectTransform.GetWorldCorners(_corners);
                // Taking the min and max over all four corners gives an axis-aligned box even for
                // rotated graphics.
                float left = Mathf.Min(Mathf.Min(_corners[0].x, _corners[1].x), Mathf.Min(_corners[2].x, _corners[3].x));
                float right = Mathf.Max(Mathf.Max(_corners[0].x, _corners[1].x), Mathf.Max(_corners[2].x, _corners[3].x));
                float bottom = Mathf.Min(Mathf.Min(_corners[0].y, _corners[1].y), Mathf.Min(_corners[2].y, _corners[3].y));
                float top = Mathf.Max(Mathf.Max(_corners[0].y, _corners[1].y), Mathf.Max(_corners[2].y, _corners[3].y));
                if (right - left < 0.5f || top - bottom < 0.5f || right - left > maxWidth || top - bottom > maxHeight)
                {
                    continue; // Empty graphics and those stretched over most of the screen do not count.
                }
                // The first accepted graphic starts the rectangle; later ones widen it.
                bounds = foundAny
                    ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, left), Mathf.Min(bounds.yMin, bottom),
                                      Mathf.Max(bounds.xMax, right), Mathf.Max(bounds.yMax, top))
                    : Rect.MinMaxRect(left, bottom, right, top);
                foundAny = true;
                _drawing++;
            }

            // With a fixed canvas size, the layer covers that size, scaled by the canvas,
            // around the middle of the screen.
            if (foundAny && _fixedCanvasSize != Vector2.zero)
            {
                // The canvas scale factor has a floor of 0.01. For 780 by 440 at scale 1.5 on a
                // 1920 by 1080 screen, half is 585 by 330, giving x from 375 to 1545 and y from
                // 210 to 870.
                Vector2 half = _fixedCanvasSize * 0.5f * Mathf.Max(0.01f, rootCanvas.scaleFactor);
                Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                bounds = Rect.MinMaxRect(center.x - half.x, center.y - half.y, center.x + half.x, center.y + half.y);
            }
            // With nothing visible this stays false even when a fixed size is set.
            return foundAny;
        }

        private bool FindScreen()
        {
            if (Time.unscaledTime >= _nextFind)
            {
                _nextFind = Time.unscaledTime + FindInterval;
                // Searches again only while no screen is held; Unity's null check turns a
                // destroyed screen into null.
                if (_screen == null)
                {
                    if (!_typeLookupDone)
                    {
                        _typeLookupDone = true;
                        _screenType = AccessTools.TypeByName(ScreenTypeName);
                        if (_screenType == null)
                        {
                            Log.WarnOnce("turret-screen", "The game's turret screen was not found (the game may have been updated); its pieces stay on the UI screen.");
                        }
                    }
                    if (_screenType != null)
                    {
                        // FindObjectOfType finds only active objects, so a hidden turret screen is
                        // picked up on a later search.
                        _screen = UnityEngine.Object.FindObjectOfType(_screenType) as Component;
                    }
                }
                // Rebuilt on every interval even once the screen is found, so pieces that appear
                // or vanish are noticed within a second.
                CollectGraphics();
            }
            return _screen != null && _graphics.Count > 0;
        }

        private void CollectGraphics()
        {
            _graphics.Clear();
            _piecesFound = 0;
            // Set before the null check, so losing the screen also clears the canvas.
            _canvas = _screen != null ? _screen.GetComponentInParent<Canvas>() : null;
            if (_screen == null)
            {
                return;
            }
            Transform screen = _screen.transform;
            foreach (string name in _pieces)
            {
                // A path with slashes walks down child by child; a plain name matches direct
                // children only.
                Transform piece = screen.Find(name);
                if (piece == null)
                {
                    continue;
                }
                _piecesFound++;
                // Inactive graphics are collected too; TryGetContentBounds checks whether each is
                // active on every call.
                piece.GetComponentsInChildren<Graphic>(true, _found);
                _graphics.AddRange(_found);
            }
            // Warns once per layer when none of its paths match.
            if (_piecesFound == 0)
            {
                Log.WarnOnce("turret-pieces-" + Id, "The turret screen's " + Placement.Title.ToLowerInvariant()
                    + " was not found (the game may have been updated); it stays on the UI screen.");
            }
        }
    }
}
