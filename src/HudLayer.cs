using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// One panel of the game's HUD, carried into the world: its content is copied out of the
    /// screen-space UI texture each frame, shown as a head-locked picture at the chosen
    /// distance, and cut out of the screen-space UI so that it is not drawn twice.
    ///
    /// A panel is extracted only while it is enabled, the menu is not open, no full-screen
    /// layer is up and its content can be found on screen. For a few seconds after
    /// "Preview now", or while the placement is being edited, it is shown even without
    /// content: the last copy, or a placeholder with the layer's name.
    /// </summary>
    internal abstract class HudLayer
    {
        /// <summary>Contents no larger than this share of the screen are things to read, the
        /// rest is part of the scene.</summary>
        protected const float MaxShareOfScreen = 0.6f;

        /// <summary>For this long after "Preview now" the layer is shown even if its content
        /// is off screen.</summary>
        private const float PreviewSeconds = 6f;

        public readonly string Id;
        public readonly LayerPlacement Placement;
        private readonly string _placeholderLabel;
        private readonly Vector2 _placeholderShare;
        private readonly int _grid;      // the copy rectangle is snapped to this
        private readonly int _padding;

        private RectInt _pixelRect;      // the copy rectangle, screen pixels, y from the bottom
        private bool _extract;           // copy and cut out this frame
        private RenderTexture _texture;
        private bool _hasCopy;

        private Texture2D _placeholder;
        private Material _clearMaterial;
        private bool _clearLookupDone;
        private Mesh _quad;
        private float _previewUntil = -1f;

        protected HudLayer(string id, LayerPlacement placement, string placeholderLabel,
            Vector2 placeholderShare, int grid, int padding)
        {
            Id = id;
            Placement = placement;
            _placeholderLabel = placeholderLabel;
            _placeholderShare = placeholderShare;
            _grid = grid;
            _padding = padding;
        }

        /// <summary>True when this frame's Update decided the content is copied out and cut
        /// out.</summary>
        public bool Extracting => _extract;

        /// <summary>Where the panel's content is in the screen-space texture, as UVs (y from
        /// the bottom), snapped to the copy grid. Only meaningful while Extracting.</summary>
        public Rect UvRect
        {
            get
            {
                // Max(1, ...) keeps a zero-sized screen from dividing by zero.
                float w = Mathf.Max(1, Screen.width);
                float h = Mathf.Max(1, Screen.height);
                return new Rect(_pixelRect.x / w, _pixelRect.y / h, _pixelRect.width / w, _pixelRect.height / h);
            }
        }

        /// <summary>The texture the content is copied into, or null before the first copy
        /// rectangle.</summary>
        public Texture CopyTexture => _texture;

        /// <summary>True for a few seconds after StartPreview.</summary>
        public bool Previewing => Time.unscaledTime < _previewUntil;

        /// <summary>What the head-locked picture shows: the copy while extracting, the last
        /// copy or the placeholder while previewing or editing, otherwise nothing.</summary>
        public Texture DisplayTexture
        {
            get
            {
                if (!Placement.Enabled)
                {
                    return null;
                }
                if (_extract)
                {
                    return _texture;
                }
                if (!Previewing && !LayerPlacement.Editing)
                {
                    return null;
                }

                // A texture rebuilt since the last copy has _hasCopy false, so the placeholder is
                // shown instead of an empty texture.
                return _hasCopy && _texture != null ? _texture : Placeholder();
            }
        }

        /// <summary>The layer as a flat picture held on the head at the chosen distance.</summary>
        public HeadLockedPicture Picture()
        {
            var picture = new HeadLockedPicture
            {
                Texture = DisplayTexture,
                Flip = Settings.FlipVertically.Value,
                Alpha = Placement.Alpha,
            };
            // Position and rotation are written straight into the struct's fields through out,
            // which is why Place runs after the initializer.
            Placement.Place(out picture.Position, out picture.Rotation);
            picture.Size = SizeMeters();
            return picture;
        }

        /// <summary>Shows the layer for a few seconds whenever one of its settings changes, so
        /// that the change is seen even while the layer would otherwise be hidden.</summary>
        public void PreviewOnChange()
        {
            Placement.OnChanged(StartPreview);
        }

        /// <summary>Shows the layer for a while, even if its content is not on screen.</summary>
        public void StartPreview()
        {
            _previewUntil = Time.unscaledTime + PreviewSeconds;
        }

        /// <summary>Stops extracting until the next Update.</summary>
        public void Stop()
        {
            _extract = false;
        }

        /// <summary>One line about the layer's state.</summary>
        public string Describe()
        {
            if (!Placement.Enabled)
            {
                return "stays on the UI screen";
            }
            return DescribeSources()
                + (_extract
                    ? ", copied this frame from " + _pixelRect.width + "x" + _pixelRect.height
                      + " at " + _pixelRect.x + "," + _pixelRect.y
                    : "")
                + (Previewing ? ", previewing" : "")
                + " | " + Placement.Describe();
        }

        /// <summary>Where the content is on the screen, in pixels with y from the bottom, or
        /// false if it is not found.</summary>
        protected abstract bool TryGetContentBounds(out Rect bounds);

        /// <summary>What this layer's content comes from, for the details line.</summary>
        protected abstract string DescribeSources();

        /// <summary>
        /// Decides, before the frame renders, whether the panel is extracted this frame, and
        /// where its content is on the screen (snapped to the copy grid and kept on screen).
        /// </summary>
        public void Update(bool menuOpen, bool fullScreenLayer)
        {
            // Remembered before resetting, so the rectangle can keep growing only across frames
            // that extract without a break.
            bool wasExtracting = _extract;
            _extract = false;
            if (!Placement.Enabled || menuOpen || fullScreenLayer)
            {
                return;
            }
            // No content found or a rectangle under 8 pixels leaves _extract false, so nothing is
            // copied or cut this frame.
            if (!TryGetContentBounds(out Rect bounds) || !ToPixelRect(bounds, out RectInt pixelRect))
            {
                return;
            }
            // While extracting without a break, the rectangle only grows, so the texture is not
            // rebuilt whenever the content moves a little.
            if (wasExtracting && _texture != null)
            {
                // Union of the new and previous rectangles: content at 100..200 then 110..210
                // gives 100..210 rather than a new size.
                int left = Mathf.Min(pixelRect.xMin, _pixelRect.xMin);
                int top = Mathf.Min(pixelRect.yMin, _pixelRect.yMin);
                pixelRect = new RectInt(left, top,
                    Mathf.Max(pixelRect.xMax, _pixelRect.xMax) - left,
                    Mathf.Max(pixelRect.yMax, _pixelRect.yMax) - top);
            }
            _pixelRect = pixelRect;
            // A texture that cannot be created stops extraction, so the panel is never cut out
            // without a copy to show.
            _extract = EnsureTexture();
        }

        /// <summary>Copies the panel out of the screen UI texture into this layer's texture.</summary>
        public void Copy(CommandBuffer commands, RenderTexture ui)
        {
            if (!_extract || ui == null || _texture == null)
            {
                return;
            }
            Rect uv = UvRect;
            // Blit scale then offset picks the UV sub-rectangle: a rect at 0.25,0.5 of size
            // 0.5x0.25 copies only that part into the whole target.
            commands.Blit(ui, _texture, uv.size, uv.position);
            _hasCopy = true;
        }

        /// <summary>
        /// Clears the panel's area in the screen UI texture, so that the panel is shown only in
        /// the world.
        /// </summary>
        public void Cut(CommandBuffer commands, RenderTexture ui)
        {
            if (!_extract || ui == null || _texture == null || !EnsureClearMaterial())
            {
                return;
            }
            Rect uv = UvRect;
            commands.SetRenderTarget(ui);
            // An orthographic 0..1 projection lets the quad be placed directly in UV units.
            commands.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 1f));
            // The quad is centred at the rect's centre and scaled to its size, so it covers
            // exactly the copied area when its mesh spans one unit around the origin.
            commands.DrawMesh(_quad,
                Matrix4x4.TRS(new Vector3(uv.center.x, uv.center.y, 0f), Quaternion.identity,
                    new Vector3(uv.width, uv.height, 1f)),
                _clearMaterial, 0, 0);
        }

        /// <summary>The panel's size in metres: its share of the screen times the width the
        /// chosen panel angle spans at the placement's distance, scaled by the placement.
        /// </summary>
        private Vector2 SizeMeters()
        {
            Vector2 share = Share();
            // Panel width at distance d for angle a is 2d·tan(a/2): at 1 m and 90° that is 2 m;
            // the angle is clamped to 20..140°.
            float widthMeters = 2f * Placement.EffectiveDistance()
                * Mathf.Tan(Mathf.Clamp(Settings.PanelWidthDegrees.Value, 20f, 140f) * 0.5f * Mathf.Deg2Rad);
            // Height follows the panel layout's aspect, not the screen's.
            float heightMeters = widthMeters / PanelLayout.Aspect;
            return new Vector2(share.x * widthMeters * Placement.Scale, share.y * heightMeters * Placement.Scale);
        }

        /// <summary>The same size as an angle at the eye, in degrees.</summary>
        public Vector2 AngularSize()
        {
            Vector2 share = Share();
            float halfRange = Mathf.Tan(Mathf.Clamp(Settings.PanelWidthDegrees.Value, 20f, 140f) * 0.5f * Mathf.Deg2Rad);
            float halfHeight = halfRange / PanelLayout.Aspect;
            return new Vector2(
                2f * Mathf.Atan(share.x * Placement.Scale * halfRange) * Mathf.Rad2Deg,
                2f * Mathf.Atan(share.y * Placement.Scale * halfHeight) * Mathf.Rad2Deg);
        }

        private Vector2 Share()
        {
            // A layer without a copy yet is shown full size, the shape it was set up for.
            if (_texture == null || (!_extract && !_hasCopy))
            {
                return _placeholderShare;
            }
            return new Vector2((float)_pixelRect.width / Mathf.Max(1, Screen.width),
                (float)_pixelRect.height / Mathf.Max(1, Screen.height));
        }

        public void Release()
        {
            if (_texture != null)
            {
                // Release frees the GPU memory before the object is destroyed.
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
            if (_placeholder != null)
            {
                UnityEngine.Object.Destroy(_placeholder);
            }
            if (_clearMaterial != null)
            {
                UnityEngine.Object.Destroy(_clearMaterial);
            }
            if (_quad != null)
            {
                UnityEngine.Object.Destroy(_quad);
            }
            _placeholder = null;
            _clearMaterial = null;
            _quad = null;
            // The layers outlive the runtime, so a rebuilt one looks the cut-out shader up again.
            _clearLookupDone = false;
            // _texture and _hasCopy are reset, so a later Update builds the texture again from
            // scratch.
            _hasCopy = false;
        }

        /// <summary>
        /// The content's bounds in pixels, padded, snapped outward to the grid and kept on
        /// screen. Less than 8 pixels across is none.
        /// </summary>
        private bool ToPixelRect(Rect bounds, out RectInt rect)
        {
            rect = default;
            // Padding widens the content first, then edges snap outward: with grid 16 and padding
            // 6, xMin 37 becomes 31 then 16.
            int left = Mathf.Clamp(Snap(bounds.xMin - _padding, up: false), 0, Screen.width);
            int right = Mathf.Clamp(Snap(bounds.xMax + _padding, up: true), 0, Screen.width);
            int bottom = Mathf.Clamp(Snap(bounds.yMin - _padding, up: false), 0, Screen.height);
            int top = Mathf.Clamp(Snap(bounds.yMax + _padding, up: true), 0, Screen.height);
            // Rects narrower or shorter than 8 pixels, including ones pushed off screen by the
            // clamp, are treated as no content.
            if (right - left < 8 || top - bottom < 8)
            {
                return false;
            }
            rect = new RectInt(left, bottom, right - left, top - bottom);
            return true;
        }

        /// <summary>Rounds to the copy grid, up or down.</summary>
        private int Snap(float value, bool up)
        {
            return (up ? Mathf.CeilToInt(value / _grid) : Mathf.FloorToInt(value / _grid)) * _grid;
        }

        private bool EnsureTexture()
        {
            // IsCreated is checked too, since a render texture can lose its contents, and then it
            // is rebuilt even at the same size.
            if (_texture != null && _texture.width == _pixelRect.width && _texture.height == _pixelRect.height
                && _texture.IsCreated())
            {
                return true;
            }
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _texture = new RenderTexture(_pixelRect.width, _pixelRect.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "VoidCrewVRUIFix " + Id,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // A new texture holds nothing yet; the placeholder is shown until the next Copy.
            _hasCopy = false;
            if (!_texture.Create())
            {
                Log.WarnOnce("hud-texture-" + Id,
                    "Could not create the " + Placement.Title.ToLowerInvariant() + " texture; it stays on the UI screen.");
                return false;
            }
            Log.Verbose("The " + Placement.Title.ToLowerInvariant() + " texture is now " + _pixelRect.width + "x" + _pixelRect.height + ".");
            return true;
        }

        /// <summary>
        /// A material that writes transparent black over whatever is under it (blend One Zero,
        /// no depth test, no culling), and the quad it is drawn with. Looked up once.
        /// </summary>
        private bool EnsureClearMaterial()
        {
            if (_clearMaterial != null && _quad != null)
            {
                return true;
            }
            // The shader is looked for only once; if it was missing, cutting stays off without
            // warning again each frame.
            if (_clearLookupDone)
            {
                return false;
            }
            _clearLookupDone = true;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                Log.Warn("Unity's built-in colour shader was not found, so the " + Placement.Title.ToLowerInvariant() + " also stays on the UI screen.");
                return false;
            }
            _clearMaterial = new Material(shader)
            {
                name = "VoidCrewVRUIFix " + Id + " cut-out",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _clearMaterial.SetColor("_Color", new Color(0f, 0f, 0f, 0f));
            // One/Zero blending replaces the target with the colour, writing transparent black
            // rather than blending over the UI.
            _clearMaterial.SetInt("_SrcBlend", (int)BlendMode.One);
            _clearMaterial.SetInt("_DstBlend", (int)BlendMode.Zero);
            _clearMaterial.SetInt("_ZWrite", 0);
            _clearMaterial.SetInt("_ZTest", (int)CompareFunction.Always);
            _clearMaterial.SetInt("_Cull", (int)CullMode.Off);
            _quad = RenderUtil.CreateQuad(false);
            return true;
        }

        /// <summary>
        /// The default view before anything has been copied: the panel's shape with its
        /// name, dark with a light border.
        /// </summary>
        private Texture Placeholder()
        {
            if (_placeholder != null)
            {
                return _placeholder;
            }
            int height = 100;
            int width = Mathf.Max(PixelFont.Width(_placeholderLabel, 6) + 40,
                Mathf.RoundToInt(height * _placeholderShare.x / _placeholderShare.y * PanelLayout.Aspect));
            var pixels = new Color32[width * height];
            var fill = new Color32(10, 18, 26, 190);
            var frame = new Color32(230, 230, 230, 255);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool border = x < 3 || y < 3 || x >= width - 3 || y >= height - 3;
                    pixels[y * width + x] = border ? frame : fill;
                }
            }
            PixelFont.Draw(pixels, width, height, _placeholderLabel,
                (width - PixelFont.Width(_placeholderLabel, 6)) / 2, (height - 42) / 2,
                6, frame);
            _placeholder = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false, linear: false)
            {
                name = "VoidCrewVRUIFix " + Id + " placeholder",
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            _placeholder.SetPixels32(pixels);
            // Made unreadable after upload, so the CPU copy of the pixels is freed.
            _placeholder.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return _placeholder;
        }
    }

    /// <summary>One UI Toolkit document a layer's content is taken from, by its host script.</summary>
    internal sealed class UiToolkitSource
    {
        public readonly string TypeName;
        public readonly string[] ElementNames;
        public Type Type;
        public bool TypeLookupDone;
        /// <summary>
        /// Left null when the field is missing or not a UIDocument, so Document falls back to
        /// GetComponent.
        /// </summary>
        public FieldInfo DocumentField;     // the host's "Doc" field, when it is a UIDocument

        // The host component, looked for again while it is missing or inactive.
        public Component Component;

        // The element lookups are done once per document root and looked up again when the
        // root changes.
        public VisualElement CachedRoot;
        public readonly List<VisualElement> Elements = new List<VisualElement>();

        public UiToolkitSource(string typeName, params string[] elementNames)
        {
            TypeName = typeName;
            ElementNames = elementNames;
        }

        /// <summary>The host component's document: its "Doc" field, or else the UIDocument on
        /// the same GameObject.</summary>
        public UIDocument Document()
        {
            var document = DocumentField?.GetValue(Component) as UIDocument;
            // Component must be non-null here; callers check it before calling.
            return document != null ? document : Component.GetComponent<UIDocument>();
        }
    }

    /// <summary>A layer whose content is named elements of the game's UI Toolkit documents.</summary>
    internal sealed class UiToolkitHudLayer : HudLayer
    {
        /// <summary>Missing host components are looked for at most this often.</summary>
        private const float FindInterval = 1f;

        private readonly UiToolkitSource[] _sources;
        private float _nextFind;

        public UiToolkitHudLayer(string id, LayerPlacement placement, string placeholderLabel,
            Vector2 placeholderShare, params UiToolkitSource[] sources)
            : base(id, placement, placeholderLabel, placeholderShare, 16, 6)
        {
            _sources = sources;
        }

        protected override string DescribeSources()
        {
            var parts = new List<string>();
            foreach (UiToolkitSource source in _sources)
            {
                string state = source.Component != null
                    ? "found"
                    : source.TypeLookupDone && source.Type == null ? "missing from the game" : "not on screen";
                parts.Add(source.TypeName + " " + state);
            }
            return string.Join(", ", parts.ToArray());
        }

        protected override bool TryGetContentBounds(out Rect bounds)
        {
            bounds = default;
            if (!FindSources())
            {
                return false;
            }
            Rect total = default;
            bool found = false;
            foreach (UiToolkitSource source in _sources)
            {
                if (source.Component == null || !source.Component.gameObject.activeInHierarchy)
                {
                    continue;
                }
                UIDocument document = source.Document();
                VisualElement root = document != null ? document.rootVisualElement : null;
                if (root == null || root.panel == null)
                {
                    continue;
                }
                Rect panelRect = root.panel.visualTree.worldBound;
                // A panel with no size would make the scale below divide by zero.
                if (panelRect.width < 1f || panelRect.height < 1f)
                {
                    continue;
                }
                // Named elements are looked up again only when the document root object changes; a
                // name not found in that root stays missing until then.
                if (root != source.CachedRoot)
                {
                    source.CachedRoot = root;
                    source.Elements.Clear();
                    foreach (string name in source.ElementNames)
                    {
                        VisualElement element = root.Q(name);
                        if (element != null)
                        {
                            source.Elements.Add(element);
                        }
                    }
                }
                Rect content = default;
                bool any = false;
                foreach (VisualElement element in source.Elements)
                {
                    if (Visible(element))
                    {
                        AddContent(element, panelRect, ref content, ref any);
                    }
                }
                if (!any)
                {
                    continue;
                }
                // Panel coordinates to screen pixels, still y from the top.
                float scaleX = Screen.width / panelRect.width;
                float scaleY = Screen.height / panelRect.height;
                Rect scaled = Rect.MinMaxRect(
                    (content.xMin - panelRect.xMin) * scaleX, (content.yMin - panelRect.yMin) * scaleY,
                    (content.xMax - panelRect.xMin) * scaleX, (content.yMax - panelRect.yMin) * scaleY);
                // Content from several documents is merged into one rectangle.
                total = found
                    ? Rect.MinMaxRect(Mathf.Min(total.xMin, scaled.xMin), Mathf.Min(total.yMin, scaled.yMin),
                        Mathf.Max(total.xMax, scaled.xMax), Mathf.Max(total.yMax, scaled.yMax))
                    : scaled;
                found = true;
            }
            if (!found)
            {
                return false;
            }
            // The copy counts y from the bottom.
            bounds = Rect.MinMaxRect(total.xMin, Screen.height - total.yMax, total.xMax, Screen.height - total.yMin);
            return true;
        }

        /// <summary>True if neither the element nor any of its parents is hidden.</summary>
        private static bool Visible(VisualElement element)
        {
            // Walks up through hierarchy.parent, so an element hidden by any ancestor is skipped.
            for (VisualElement current = element; current != null; current = current.hierarchy.parent)
            {
                IResolvedStyle style = current.resolvedStyle;
                if (style.display == DisplayStyle.None || style.visibility != Visibility.Visible || style.opacity < 0.01f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Finds the host components that are missing, at most once per FindInterval.
        /// True if any host is present and active.</summary>
        private bool FindSources()
        {
            // The timer is shared by all sources, so missing ones are searched together at most
            // once a second.
            bool lookAgain = Time.unscaledTime >= _nextFind;
            if (lookAgain)
            {
                _nextFind = Time.unscaledTime + FindInterval;
            }
            bool anyFound = false;
            foreach (UiToolkitSource source in _sources)
            {
                // A present, active component is kept without searching; only missing or inactive
                // ones are looked for again.
                if (source.Component == null || !source.Component.gameObject.activeInHierarchy)
                {
                    if (!lookAgain)
                    {
                        continue;
                    }
                    if (!source.TypeLookupDone)
                    {
                        // The type lookup is done once; a type not found is never looked up again,
                        // and its source is skipped for good.
                        source.TypeLookupDone = true;
                        source.Type = AccessTools.TypeByName(source.TypeName);
                        if (source.Type == null)
                        {
                            Log.Warn("The game's " + source.TypeName + " HUD was not found (the game may have been updated); it stays on the UI screen.");
                        }
                        else
                        {
                            source.DocumentField = FindField(source.Type, "Doc");
                            if (source.DocumentField != null && source.DocumentField.FieldType != typeof(UIDocument))
                            {
                                source.DocumentField = null;
                            }
                        }
                    }
                    if (source.Type == null)
                    {
                        continue;
                    }
                    // FindObjectOfType skips inactive objects, so a host disabled for now is found
                    // again once it is active.
                    source.Component = UnityEngine.Object.FindObjectOfType(source.Type) as Component;
                    if (source.Component == null || !source.Component.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                }
                anyFound = true;
            }
            return anyFound;
        }

        /// <summary>A field of the type or of one of its base types, public or not.</summary>
        private static FieldInfo FindField(Type type, string name)
        {
            // GetField with DeclaredOnly does not see private fields of base types, so each base
            // type is searched in turn.
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name,
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        /// <summary>Adds the bounds of the element and its visible descendants that draw
        /// something and are smaller than MaxShareOfScreen of the panel.</summary>
        private static void AddContent(VisualElement element, Rect panelRect, ref Rect bounds, ref bool any)
        {
            IResolvedStyle style = element.resolvedStyle;
            if (style.display == DisplayStyle.None || style.visibility != Visibility.Visible || style.opacity < 0.01f)
            {
                return;
            }
            Rect box = element.worldBound;
            // Boxes of MaxShareOfScreen of the panel or more are taken as scene, not reading
            // content, and left out; children are still searched.
            if (box.width > 0.5f && box.height > 0.5f
                && box.width < panelRect.width * MaxShareOfScreen && box.height < panelRect.height * MaxShareOfScreen
                && Draws(element, style))
            {
                bounds = any
                    ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, box.xMin), Mathf.Min(bounds.yMin, box.yMin),
                        Mathf.Max(bounds.xMax, box.xMax), Mathf.Max(bounds.yMax, box.yMax))
                    : box;
                any = true;
            }
            for (int i = 0; i < element.hierarchy.childCount; i++)
            {
                AddContent(element.hierarchy[i], panelRect, ref bounds, ref any);
            }
        }

        /// <summary>True if the element draws anything itself: a background, a border or text.</summary>
        private static bool Draws(VisualElement element, IResolvedStyle style)
        {
            if (style.backgroundColor.a > 0.02f)
            {
                return true;
            }
            Background background = style.backgroundImage;
            if (background.texture != null || background.sprite != null
                || background.vectorImage != null || background.renderTexture != null)
            {
                return true;
            }
            if ((style.borderLeftWidth > 0f && style.borderLeftColor.a > 0.02f)
                || (style.borderTopWidth > 0f && style.borderTopColor.a > 0.02f)
                || (style.borderRightWidth > 0f && style.borderRightColor.a > 0.02f)
                || (style.borderBottomWidth > 0f && style.borderBottomColor.a > 0.02f))
            {
                return true;
            }
            var text = element as TextElement;
            // Only TextElement text counts; an element that draws just through custom rendering is
            // not found here.
            return text != null && !string.IsNullOrEmpty(text.text);
        }
    }
}
