/*
 * Builds and drives an editor panel in UI Toolkit for placing the headset UI: a list of pieces on
 * the left, and on the right a scaled angle map of the view, a description, and sliders or toggles
 * for the chosen piece. Each instance registers itself in a static list, so the static TickAll,
 * RefreshAll and CloseAll calls reach every window and AnyOpen can decide when editing mode ends.
 * Choosing a piece rebuilds its rows and points LayerPlacement.Selected at its placement. The
 * sliders write straight into Settings or the piece's LayerPlacement. UpdateView reads those
 * values back to move and restyle each piece's box, and its throttled tick keeps the map in step.
 */
using System.Collections.Generic;
using UI.Core.Audio;
using UI.Settings;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewVRUIFix
{
    /// <summary>The "Modify VR UI" window: pick a piece of the headset UI, then move it with sliders.
    /// The view on the left pretends to be what you see in the headset, with every piece drawn as a box that
    /// moves when it moves, and the one being edited picked out. The pieces take effect live, in the headset and here.</summary>
    internal sealed class UiEditorWindow
    {
        /// <summary>
        /// The view maps 120° of yaw and 70° of pitch onto 100% of its width and height, with 0°,0°
        /// at the centre; Place divides by these two constants.
        /// </summary>
        private const float ViewAcross = 120f;   // degrees across the simulated view
        private const float ViewUp = 70f;        // degrees up and down the simulated view
        private static readonly Color Background = new Color(0.035f, 0.06f, 0.08f, 0.97f);
        private static readonly Color ViewBackground = new Color(0.01f, 0.02f, 0.03f, 1f);
        private static readonly Color Accent = new Color(0.39f, 0.75f, 0.93f, 1f);
        private static readonly Color Gold = new Color(1f, 0.76f, 0.24f, 1f);
        private static readonly Color Text = new Color(0.93f, 0.95f, 0.97f, 1f);
        private static readonly Color Dim = new Color(0.62f, 0.68f, 0.74f, 1f);
        private static readonly Color Off = new Color(0.5f, 0.5f, 0.5f, 0.6f);
        /// <summary>
        /// Every window ever constructed, until TickAll finds its panel gone; the static members
        /// loop over it, so a window must be in here to be ticked, refreshed or closed.
        /// </summary>
        private static readonly List<UiEditorWindow> Windows = new List<UiEditorWindow>();
        /// <summary>
        /// Seconds of unscaled time between two redraws of the view map in TickAll.
        /// </summary>
        private const float RefreshInterval = 0.1f;

        private readonly VisualElement _window;
        private readonly VisualElement _list;
        private readonly VisualElement _view;
        private readonly VisualElement _rows;
        private readonly Label _aboutTitle;
        private readonly Label _about;
        private readonly List<Piece> _pieces = new List<Piece>();
        /// <summary>
        /// Handed to VrSettingsTab with each set of rows and cleared whenever the rows are rebuilt;
        /// run after a reset or from RefreshAll so the controls show values changed from elsewhere.
        /// </summary>
        private readonly List<System.Action> _refreshers = new List<System.Action>();
        private Piece _selected;
        private bool _open;
        /// <summary>
        /// Unscaled time before which TickAll skips redrawing this window.
        /// </summary>
        private float _nextRefresh;

        public UiEditorWindow(VisualElement host)
        {
            // The window starts hidden (display None) and is only shown by Open; inset 1.5% from
            // every edge of the host.
            _window = new VisualElement { name = "VoidCrewVRUIFix_ModifyUiWindow" };
            _window.style.position = Position.Absolute;
            _window.style.left = Length.Percent(1.5f);
            _window.style.right = Length.Percent(1.5f);
            _window.style.top = Length.Percent(1.5f);
            _window.style.bottom = Length.Percent(1.5f);
            _window.style.flexDirection = FlexDirection.Column;
            _window.style.backgroundColor = Background;
            _window.style.display = DisplayStyle.None;
            SetBorder(_window, 2f, new Color(Accent.r, Accent.g, Accent.b, 0.7f));
            SetPadding(_window, 18f);

            VisualElement header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.alignItems = Align.Center;
            header.style.marginBottom = 6f;
            Label title = new Label("MODIFY VR UI");
            title.style.fontSize = 34f;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = Text;
            title.style.flexGrow = 1f;
            header.Add(title);
            header.Add(MakeButton("DONE", Close, primary: true, width: 170f));
            _window.Add(header);

            Label intro = new Label("Choose a piece of the UI, then move it with the sliders. While this window is open, every piece shows in the headset: the chosen one solid, the others see-through. Left/right and up/down are angles of your view; forwards/backwards is the distance from your eyes, and pieces at the same distance sit on the same plane.");
            intro.style.fontSize = 17f;
            intro.style.color = Dim;
            intro.style.whiteSpace = WhiteSpace.Normal;
            intro.style.marginBottom = 12f;
            _window.Add(intro);

            VisualElement columns = new VisualElement();
            columns.style.flexDirection = FlexDirection.Row;
            columns.style.flexGrow = 1f;
            // A zero minimum height lets this flex row shrink below its content, so the scroll
            // view of rows gets the leftover space instead of pushing the layout past the window.
            columns.style.minHeight = 0f;
            _window.Add(columns);

            _list = new VisualElement();
            _list.style.width = Length.Percent(22f);
            _list.style.flexShrink = 0f;
            _list.style.marginRight = 16f;
            columns.Add(_list);

            VisualElement right = new VisualElement();
            right.style.flexGrow = 1f;
            right.style.flexDirection = FlexDirection.Column;
            right.style.minWidth = 0f;
            columns.Add(right);

            Label viewLabel = new Label("YOUR VIEW IN THE HEADSET (" + ViewAcross.ToString("0") + "° ACROSS) - CLICK A BOX TO CHOOSE IT");
            viewLabel.style.fontSize = 15f;
            viewLabel.style.color = Dim;
            viewLabel.style.marginBottom = 4f;
            right.Add(viewLabel);

            _view = new VisualElement();
            // 44% of the right column, but never under 260 px; overflow is hidden so boxes placed
            // beyond ±60° or ±35° are clipped at the edge.
            _view.style.height = Length.Percent(44f);
            _view.style.minHeight = 260f;
            _view.style.flexShrink = 0f;
            _view.style.backgroundColor = ViewBackground;
            _view.style.overflow = Overflow.Hidden;
            SetBorder(_view, 1f, new Color(0.3f, 0.42f, 0.5f, 1f));
            right.Add(_view);
            // Guides are added before any piece box, so the boxes draw on top of them.
            AddGuides(_view);

            _aboutTitle = new Label();
            _aboutTitle.style.fontSize = 24f;
            _aboutTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
            _aboutTitle.style.color = Gold;
            _aboutTitle.style.marginTop = 10f;
            right.Add(_aboutTitle);

            _about = new Label();
            _about.style.fontSize = 16f;
            _about.style.color = Dim;
            _about.style.whiteSpace = WhiteSpace.Normal;
            _about.style.marginBottom = 6f;
            right.Add(_about);

            ScrollView rowsScroll = new ScrollView(ScrollViewMode.Vertical);
            rowsScroll.style.flexGrow = 1f;
            right.Add(rowsScroll);
            // Rows go into the scroll view's content container, so BuildRows only has to clear and
            // refill this element.
            _rows = rowsScroll.contentContainer;

            VisualElement footer = new VisualElement();
            footer.style.flexDirection = FlexDirection.Row;
            footer.style.justifyContent = Justify.FlexEnd;
            footer.style.marginTop = 8f;
            footer.Add(MakeButton("RESET THIS PIECE", ResetSelected, width: 260f));
            right.Add(footer);

            // Needs _list and _view to exist already, since every piece adds a button and a box to
            // them.
            AddPieces();

            host.Add(_window);
            // Registering here is what lets TickAll, AnyOpen and the other static calls see this
            // window.
            Windows.Add(this);
        }

        public void Open()
        {
            _open = true;
            // Turned on by every Open but turned off by Close only when no window is left open, so
            // two windows can share the mode.
            LayerPlacement.Editing = true;
            _window.style.display = DisplayStyle.Flex;
            _window.BringToFront();
            // On first open nothing is selected yet, so it falls back to the first piece, which
            // AddPieces always makes the UI screen.
            Select(_selected ?? _pieces[0]);
            Log.Verbose("Modify UI window opened.");
        }

        public void Close()
        {
            _open = false;
            _window.style.display = DisplayStyle.None;
            // Must run after _open is cleared, or this window would still count as open and
            // editing would never end.
            if (!AnyOpen)
            {
                LayerPlacement.Editing = false;
                // Clearing the selection only when the last window closes keeps another open
                // window's choice in place.
                LayerPlacement.Selected = null;
            }
        }

        public static bool AnyOpen
        {
            get
            {
                for (int i = 0; i < Windows.Count; i++)
                    if (Windows[i]._open)
                        return true;
                return false;
            }
        }

        /// <summary>Keeps the open windows up to date, and forgets the ones whose panel was destroyed
        /// (when the game replaces its UI panel, the window goes with it).</summary>
        public static void TickAll()
        {
            // Walks backwards so RemoveAt(i) does not shift the entries still to be visited.
            for (int i = Windows.Count - 1; i >= 0; i--)
            {
                UiEditorWindow window = Windows[i];
                // A null panel means the element is no longer attached to any panel; the window is
                // closed first so editing mode is released, then dropped from the list.
                if (window._window.panel == null)
                {
                    if (window._open) window.Close();
                    Windows.RemoveAt(i);
                    continue;
                }
                if (!window._open) continue;
                // A window hidden by the settings tab is closed rather than left open unseen,
                // which also lets editing mode end.
                if (!VrSettingsTab.IsShowing(window._window))
                {
                    window.Close();
                    continue;
                }
                // Unscaled time keeps the throttle running while game time is paused or slowed;
                // with a 0.1 s interval the map is redrawn at most ten times a second per window.
                if (Time.unscaledTime < window._nextRefresh) continue;
                window._nextRefresh = Time.unscaledTime + RefreshInterval;
                window.UpdateView();
            }
        }

        public static void RefreshAll()
        {
            foreach (UiEditorWindow window in Windows)
            {
                if (!window._open) continue;
                // Re-reads the controls first so the sliders and the redrawn boxes show the same
                // values.
                foreach (System.Action refresher in window._refreshers) refresher();
                window.UpdateView();
            }
        }

        public static void CloseAll()
        {
            foreach (UiEditorWindow window in Windows)
                if (window._open) window.Close();
        }

        /// <summary>
        /// The UI screen goes in first so it is _pieces[0], the default pick in Open; then one
        /// piece per HUD layer in HudLayers.All order, and the FPS counter last.
        /// </summary>
        private void AddPieces()
        {
            AddPiece(new Piece
            {
                Title = "UI SCREEN",
                About = "The floating screen with the menus, markers and the rest of the HUD: how big it looks, how far away it is, how high it sits, and whether it follows your head.",
            });
            foreach (HudLayer layer in HudLayers.All)
            {
                AddPiece(new Piece
                {
                    Title = layer.Placement.Title,
                    About = layer.Placement.Description,
                    Placement = layer.Placement,
                    Layer = layer,
                });
            }
            // The FPS counter has a placement but no HudLayer, so IsFps steers UpdateView and
            // BuildRows to FpsAngularSize and the ShowFpsCounter setting.
            AddPiece(new Piece
            {
                Title = Settings.FpsPlacement.Title,
                About = "The frame-rate counter, always locked to your head.",
                Placement = Settings.FpsPlacement,
                IsFps = true,
            });
        }

        private void AddPiece(Piece piece)
        {
            // The list button and the box on the map both select the same piece, through the same
            // Select call.
            piece.ListButton = MakeButton(piece.Title, () => Select(piece));
            piece.ListButton.style.unityTextAlign = TextAnchor.MiddleLeft;
            piece.ListButton.style.marginBottom = 6f;
            _list.Add(piece.ListButton);

            piece.Box = new VisualElement();
            piece.Box.style.position = Position.Absolute;
            piece.Box.style.justifyContent = Justify.Center;
            // The label ignores picking so a click on the text still reaches the box and its
            // ClickEvent.
            piece.BoxLabel = new Label(piece.Title) { pickingMode = PickingMode.Ignore };
            piece.BoxLabel.style.fontSize = 13f;
            piece.BoxLabel.style.color = Text;
            piece.BoxLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            piece.BoxLabel.style.whiteSpace = WhiteSpace.Normal;
            piece.Box.Add(piece.BoxLabel);
            piece.Box.RegisterCallback<ClickEvent>(_ => Select(piece));
            _view.Add(piece.Box);
            _pieces.Add(piece);
        }

        /// <summary>
        /// Records the choice, highlights only its list button, fills the description, rebuilds the
        /// controls and redraws the map; redrawing is needed because the highlight and draw order
        /// of the boxes depend on _selected.
        /// </summary>
        private void Select(Piece piece)
        {
            _selected = piece;
            // Null for the UI screen, whose Placement is null, so then no layer is marked as
            // selected.
            LayerPlacement.Selected = piece.Placement;
            foreach (Piece p in _pieces)
            {
                bool chosen = ReferenceEquals(p, piece);
                p.ListButton.style.backgroundColor = chosen ? new Color(0.55f, 0.4f, 0.1f, 0.9f) : new Color(0.08f, 0.13f, 0.17f, 1f);
                SetBorder(p.ListButton, chosen ? 2f : 1f, chosen ? Gold : new Color(0.25f, 0.38f, 0.46f, 1f));
            }
            _aboutTitle.text = piece.Title;
            _about.text = piece.About;
            BuildRows(piece);
            UpdateView();
        }

        // ---------- rows for the piece being edited ----------

        private void BuildRows(Piece piece)
        {
            _rows.Clear();
            _refreshers.Clear();

            // The piece's title plus a space prefixes every control key, so the same label under
            // two pieces, such as "SIZE", gets two different keys.
            string key = piece.Title + " ";
            // The UI screen has no placement; its controls edit the global panel settings, and the
            // method returns before the per-layer controls are added.
            if (piece.Placement == null)
            {
                // Width is rounded to whole degrees when set, so a drag to 74.6 stores 75.
                VrSettingsTab.AddSlider(_rows, _refreshers, "SIZE",
                    "How wide the floating UI screen looks, as an angle of your view (default " + ((float)Settings.PanelWidthDegrees.DefaultValue).ToString("0") + "). Bigger is easier to read; smaller keeps the edges of menus in sight.",
                    30f, ViewAcross, SliderFloatSettingEntryVE.NumberDisplayMode.Normal, "0°",
                    () => Settings.PanelWidthDegrees.Value, v => Settings.PanelWidthDegrees.Value = Mathf.Round(v), key + "SIZE");
                // Stored in 0.1 m steps: 1.37 becomes round(13.7)/10 = 1.4 m.
                VrSettingsTab.AddSlider(_rows, _refreshers, "FORWARDS / BACKWARDS",
                    "How far away the UI screen floats (default " + ((float)Settings.PanelDistance.DefaultValue).ToString("0.0") + " m). It looks the same size at any distance, so this only changes how deep it sits compared with the game world.",
                    0.5f, 5f, SliderFloatSettingEntryVE.NumberDisplayMode.Normal, "0.0 m",
                    () => Settings.PanelDistance.Value, v => Settings.PanelDistance.Value = Mathf.Round(v * 10f) / 10f, key + "DISTANCE");
                // Stored in 0.05 m steps: 0.33 becomes round(6.6)/20 = 0.35 m.
                VrSettingsTab.AddSlider(_rows, _refreshers, "UP / DOWN",
                    "Moves the UI screen up or down, in metres (default " + ((float)Settings.PanelHeightOffset.DefaultValue).ToString("0.00") + " m; 0 is centred on your view).",
                    -1f, 1f, SliderFloatSettingEntryVE.NumberDisplayMode.Normal, "0.00 m",
                    () => Settings.PanelHeightOffset.Value, v => Settings.PanelHeightOffset.Value = Mathf.Round(v * 20f) / 20f, key + "HEIGHT");
                // The toggle shows on only for the Head anchor; switching it off always writes
                // GameCamera, whichever other anchor may have been stored before.
                VrSettingsTab.AddToggle(_rows, _refreshers, "FOLLOWS YOUR HEAD",
                    "On: the UI screen stays in front of your eyes wherever you look. Off (default): it stays in front of the game camera, so you can look around it, and markers and pings line up with the world. With Aim With Your Head it follows your head while you play.",
                    () => Settings.Anchor.Value == PanelAnchor.Head,
                    on => Settings.Anchor.Value = on ? PanelAnchor.Head : PanelAnchor.GameCamera,
                    key + "FOLLOWS YOUR HEAD");
                return;
            }

            LayerPlacement placement = piece.Placement;
            // The FPS piece gets an on/off toggle for the counter instead of the follows-head
            // toggle; the four sliders after this are shared by the FPS counter and every layer.
            if (piece.IsFps)
            {
                VrSettingsTab.AddToggle(_rows, _refreshers, "SHOW FPS COUNTER",
                    "Shows the game's frame rate in the headset (default off). Green: the headset's full refresh rate. Yellow: half of it or more. Red: lower than that.",
                    () => Settings.ShowFpsCounter.Value, on => Settings.ShowFpsCounter.Value = on, key + "ON");
            }
            else
            {
                VrSettingsTab.AddToggle(_rows, _refreshers, "FOLLOWS YOUR HEAD",
                    "On (default): this piece is locked to your head, so it stays in view wherever you look. Off: it stays on the UI screen where the game draws it.",
                    () => placement.FollowsHead.Value, on => placement.FollowsHead.Value = on, key + "FOLLOWS YOUR HEAD");
            }
            // Both angle sliders span ±60° in whole degrees, which is the whole width of the 120°
            // view map but more than its ±35° height, so boxes set near the top or bottom can
            // leave the map.
            VrSettingsTab.AddSlider(_rows, _refreshers, "LEFT / RIGHT",
                "Moves it left (negative) or right (positive) in your view, in degrees.",
                -60f, 60f, SliderFloatSettingEntryVE.NumberDisplayMode.Normal, "0°",
                () => placement.LeftRight.Value, v => placement.LeftRight.Value = Mathf.Round(v), key + "LEFT / RIGHT");
            VrSettingsTab.AddSlider(_rows, _refreshers, "UP / DOWN",
                "Moves it down (negative) or up (positive) in your view, in degrees.",
                -60f, 60f, SliderFloatSettingEntryVE.NumberDisplayMode.Normal, "0°",
                () => placement.UpDown.Value, v => placement.UpDown.Value = Mathf.Round(v), key + "UP / DOWN");
            VrSettingsTab.AddSlider(_rows, _refreshers, "FORWARDS / BACKWARDS",
                "How far in front of your eyes it floats, in metres. It is always kept nearer than the UI screen, so it is never hidden behind it; give pieces the same distance to put them on the same plane.",
                0.3f, 3f, SliderFloatSettingEntryVE.NumberDisplayMode.Normal, "0.0 m",
                () => placement.Distance.Value, v => placement.Distance.Value = Mathf.Round(v * 10f) / 10f, key + "DISTANCE");
            // Size is stored in 0.1 steps from 0.5 to 2, so 1.26 becomes 1.3.
            VrSettingsTab.AddSlider(_rows, _refreshers, "SIZE",
                "Its size (1.0X is as big as it looks on the UI screen).",
                0.5f, 2f, SliderFloatSettingEntryVE.NumberDisplayMode.NoDecimal2, "0.0",
                () => placement.Size.Value, v => placement.Size.Value = Mathf.Round(v * 10f) / 10f, key + "SIZE");
        }

        /// <summary>
        /// Only the selected piece is reset: a layer or the FPS counter through its placement, the
        /// UI screen by writing each of its four settings back to its default.
        /// </summary>
        private void ResetSelected()
        {
            if (_selected == null) return;
            if (_selected.Placement != null)
                _selected.Placement.ResetToDefaults();
            else
            {
                Settings.PanelWidthDegrees.Value = (float)Settings.PanelWidthDegrees.DefaultValue;
                Settings.PanelDistance.Value = (float)Settings.PanelDistance.DefaultValue;
                Settings.PanelHeightOffset.Value = (float)Settings.PanelHeightOffset.DefaultValue;
                Settings.Anchor.Value = (PanelAnchor)Settings.Anchor.DefaultValue;
            }
            // The settings were changed directly, so the refreshers pull the new values into the
            // sliders and toggles before the map is redrawn.
            foreach (System.Action refresher in _refreshers) refresher();
            UpdateView();
            Log.Info("Modify UI: " + _selected.Title.ToLowerInvariant() + " reset to its defaults.");
        }

        // ---------- the simulated headset view ----------

        private void UpdateView()
        {
            // Runs over every piece, not only the selected one, so each box reflects current
            // settings; the UI screen is handled separately because it has no placement.
            foreach (Piece piece in _pieces)
            {
                bool chosen = ReferenceEquals(piece, _selected);
                if (piece.Placement == null)
                {
                    // The UI screen: a box the size and distance that it floats at.
                    float width = Mathf.Clamp(Settings.PanelWidthDegrees.Value, 20f, 140f);
                    // The height keeps the screen's aspect in tangent space rather than in
                    // degrees: with a width of 90° and an aspect of 2, tan 45° = 1, divided by 2
                    // gives 0.5, and 2·atan(0.5) ≈ 53.1°.
                    float height = 2f * Mathf.Atan(Mathf.Tan(width * 0.5f * Mathf.Deg2Rad) / PanelLayout.Aspect) * Mathf.Rad2Deg;
                    // Turns the metre offset into an angle at the panel's distance: 0.5 m up at 1
                    // m gives atan2(0.5, 1) ≈ 26.6° up; the distance is clamped to 0.3–10 m first.
                    float drop = Mathf.Atan2(Settings.PanelHeightOffset.Value, Mathf.Clamp(Settings.PanelDistance.Value, 0.3f, 10f)) * Mathf.Rad2Deg;
                    Place(piece.Box, 0f, drop, width, height);
                    StyleBox(piece, chosen, true, new Color(0.75f, 0.78f, 0.8f, 0.7f));
                    piece.BoxLabel.text = "UI SCREEN";
                    piece.BoxLabel.style.unityTextAlign = TextAnchor.UpperLeft;
                    // Sent to the back when not chosen, so the smaller layer boxes drawn over it
                    // stay visible and clickable.
                    if (!chosen) piece.Box.SendToBack();
                    continue;
                }
                LayerPlacement p = piece.Placement;
                // A layer that does not follow the head is shown as off, drawn grey, and labelled
                // as sitting on the UI screen; the FPS counter's on state is its own setting.
                bool on = piece.IsFps ? Settings.ShowFpsCounter.Value : p.Enabled;
                Vector2 angular = piece.IsFps ? FpsAngularSize(p) : piece.Layer.AngularSize();
                Place(piece.Box, p.LeftRight.Value, p.UpDown.Value, angular.x, angular.y);
                StyleBox(piece, chosen, on, Accent);
                // A piece that is on shows its effective distance to two decimals, which can
                // differ from the slider value.
                piece.BoxLabel.text = piece.Title + "\n" + (on ? p.EffectiveDistance().ToString("0.00") + " m" : piece.IsFps ? "(OFF)" : "(ON UI SCREEN)");
                // Appends the same off state to the list button, so it is visible without opening
                // that piece.
                piece.ListButton.text = piece.Title + (on ? "" : piece.IsFps ? "  (OFF)" : "  (ON UI SCREEN)");
                // The chosen box is raised above the others so its gold outline is never covered.
                if (chosen) piece.Box.BringToFront();
            }
        }

        private static Vector2 FpsAngularSize(LayerPlacement placement)
        {
            // Width in degrees is 2·atan(0.13·Scale/2); at Scale 1 that is 2·atan(0.065) ≈ 7.4°.
            // The height follows from FpsCounter.Aspect.
            float width = 2f * Mathf.Atan(0.13f * placement.Scale * 0.5f) * Mathf.Rad2Deg;
            return new Vector2(width, width * FpsCounter.Aspect);
        }

        /// <summary>Puts a box on the simulated view: yaw/pitch is its centre, across/up its angular size.</summary>
        private static void Place(VisualElement box, float yaw, float pitch, float across, float up)
        {
            // Turns an angle into a percentage of the view: yaw 0 with a 30° width gives a left
            // edge of (0 − 15)/120·100 + 50 = 37.5% and a width of 25%.
            box.style.left = Length.Percent((yaw - across * 0.5f) / ViewAcross * 100f + 50f);
            // Screen y grows downwards, so the top edge comes from the box's highest pitch: pitch
            // 10 with height 14 gives 50 − 17/70·100 ≈ 25.7%.
            box.style.top = Length.Percent(50f - (pitch + up * 0.5f) / ViewUp * 100f);
            // Sizes are held to at least 1° so a very small piece still leaves a visible,
            // clickable box.
            box.style.width = Length.Percent(Mathf.Max(across, 1f) / ViewAcross * 100f);
            box.style.height = Length.Percent(Mathf.Max(up, 1f) / ViewUp * 100f);
        }

        /// <summary>
        /// Chosen boxes are gold with a 3 px border; otherwise the given colour when on, or grey
        /// when off; the fill reuses the border colour at 22%, 10% or 4% opacity.
        /// </summary>
        private static void StyleBox(Piece piece, bool chosen, bool on, Color colour)
        {
            Color border = chosen ? Gold : (on ? colour : Off);
            SetBorder(piece.Box, chosen ? 3f : 2f, border);
            piece.Box.style.backgroundColor = new Color(border.r, border.g, border.b, chosen ? 0.22f : (on ? 0.1f : 0.04f));
            piece.BoxLabel.style.color = chosen ? Gold : (on ? Text : Dim);
        }

        /// <summary>
        /// Draws a faint horizon and centre line at 0° pitch and 0° yaw, with a cross where they
        /// meet; each ignores picking so clicks fall through to the boxes.
        /// </summary>
        private static void AddGuides(VisualElement view)
        {
            VisualElement horizon = new VisualElement { pickingMode = PickingMode.Ignore };
            horizon.style.position = Position.Absolute;
            horizon.style.left = 0f;
            horizon.style.right = 0f;
            horizon.style.top = Length.Percent(50f);
            horizon.style.height = 1f;
            horizon.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
            view.Add(horizon);

            VisualElement meridian = new VisualElement { pickingMode = PickingMode.Ignore };
            meridian.style.position = Position.Absolute;
            meridian.style.top = 0f;
            meridian.style.bottom = 0f;
            meridian.style.left = Length.Percent(50f);
            meridian.style.width = 1f;
            meridian.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
            view.Add(meridian);

            Label cross = new Label("+") { pickingMode = PickingMode.Ignore };
            cross.style.position = Position.Absolute;
            cross.style.left = Length.Percent(50f);
            cross.style.top = Length.Percent(50f);
            // The negative margins pull the glyph back so the "+" is centred on the view's centre
            // rather than starting there.
            cross.style.marginLeft = -6f;
            cross.style.marginTop = -11f;
            cross.style.fontSize = 18f;
            cross.style.color = new Color(1f, 1f, 1f, 0.5f);
            view.Add(cross);
        }

        /// <summary>
        /// A width of zero or less, the default −1, leaves the button's width to the layout.
        /// </summary>
        private static Button MakeButton(string text, System.Action clicked, bool primary = false, float width = -1f)
        {
            Button button = new Button(clicked);
            button.text = text;
            IStyle s = button.style;
            s.height = 46f;
            if (width > 0f) s.width = width;
            s.fontSize = 19f;
            s.unityFontStyleAndWeight = FontStyle.Bold;
            s.color = Text;
            s.backgroundColor = primary ? new Color(0.12f, 0.42f, 0.6f, 1f) : new Color(0.08f, 0.13f, 0.17f, 1f);
            s.unityTextAlign = TextAnchor.MiddleCenter;
            s.marginLeft = 0f;
            s.marginRight = 0f;
            SetBorder(button, primary ? 2f : 1f, primary ? Accent : new Color(0.25f, 0.38f, 0.46f, 1f));
            SetPadding(button);
            // Game sounds on mouse-over and on click.
            UIAudioProvider.AddSound(button, UIAudioEventRef.ESoundType.OnMouseOver, "list", AudioTableType.UI);
            UIAudioProvider.AddSound(button, UIAudioEventRef.ESoundType.OnMouseClick, "list", AudioTableType.UI);
            return button;
        }

        private static void SetBorder(VisualElement element, float width, Color colour)
        {
            IStyle s = element.style;
            s.borderLeftWidth = width;
            s.borderRightWidth = width;
            s.borderTopWidth = width;
            s.borderBottomWidth = width;
            s.borderLeftColor = new StyleColor(colour);
            s.borderRightColor = new StyleColor(colour);
            s.borderTopColor = new StyleColor(colour);
            s.borderBottomColor = new StyleColor(colour);
        }

        private static void SetPadding(VisualElement element, float padding = 6f)
        {
            IStyle s = element.style;
            s.paddingLeft = padding;
            s.paddingRight = padding;
            s.paddingTop = padding;
            s.paddingBottom = padding;
        }

        /// <summary>
        /// One entry in the list and on the map, holding its settings links together with the three
        /// elements made for it in AddPiece.
        /// </summary>
        private sealed class Piece
        {
            public string Title;
            public string About;
            public LayerPlacement Placement;     // null for the UI screen itself
            public HudLayer Layer;               // null for the UI screen and the FPS counter
            /// <summary>
            /// Set only for the FPS counter; UpdateView and BuildRows check it before Layer, which
            /// is null in that case.
            /// </summary>
            public bool IsFps;
            public Button ListButton;
            public VisualElement Box;
            public Label BoxLabel;
        }
    }
}
