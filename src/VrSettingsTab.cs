using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Configuration;
using CG.Client;
using UI;
using UI.Core;
using UI.Core.Audio;
using UI.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Adds a "VR" tab to the game's own Settings menu with this mod's settings and some of UUVR's.
    ///
    /// Each row is one of the game's own setting rows (boolean, slider and dropdown), so it gets
    /// the same widget, sounds and tooltips the game itself uses. Changes are written straight to
    /// the mod's config (or UUVR's) as soon as a row's value changes. The hotkey row uses its own
    /// button that waits for the next key press.
    /// Restoring the defaults asks first through the game's confirmation popup.
    /// </summary>
    internal static class VrSettingsTab
    {
        private const string PanelName = "VoidCrewVRUIFix_VRSettingsPanel";

        internal const string Degrees = "0°";

        /// <summary>How dark the backdrop can get. The slider shows this range as its 0-100% range.</summary>
        private const float MaxBackdropOpacity = 0.80f;

        /// <summary>
        /// A setting row for a key, bound to a hotkey in this mod's config file (the same
        /// <c>ConfigEntry&lt;Key&gt;</c> the mod reads). It looks like the game's key bindings list:
        /// a name column with the tooltip box, and a button in the row's input column that
        /// waits for the next key press.
        /// </summary>
        private sealed class KeyRow : SettingEntryVE
        {
            private Button _keyButton;

            public event Action Clicked;

            public string KeyText
            {
                set { if (_keyButton != null) _keyButton.text = value; }
            }

            protected override void SetupContainers()
            {
                base.SetupContainers();

                AddToClassList("settings-entry-type__key-bind");
                _keyButton = VEFactoryHelper.SetupVE<Button>(inputContainer, "KeyBindButton", "settings-key-bind");
                UIAudioProvider.AddSound(_keyButton, UIAudioEventRef.ESoundType.Hover, "list");
                UIAudioProvider.AddSound(_keyButton, UIAudioEventRef.ESoundType.Click, "list");
                // The button goes at index 1 of the input column, like the game's own key-bind
                // buttons.
                inputContainer.Insert(1, _keyButton);

                _keyButton.clicked += () =>
                {
                    // The event is copied to a local first, so a handler removed in between cannot
                    // leave a null to call.
                    Action handler = Clicked;
                    if (handler != null) handler();
                };
                // Makes the button the row's active element, which the base row uses for focus and
                // navigation.
                activeElement = _keyButton;
            }

            // The row is not bound to an ISetting: the base class' binding and reload have
            // nothing to do with it, so they are no-ops (the bound key is refreshed through the
            // panel's refresh list, see AddKey).
            public override void Init(ISetting setting) { }
            public override void Reload() { }
        }
        /// <summary>
        /// What re-reading the panel refreshes after settings are imported or restored to defaults.
        /// Registered per settings menu root, as there can be more than one settings menu.
        /// </summary>
        private static readonly Dictionary<VisualElement, List<Action>> Refreshers = new Dictionary<VisualElement, List<Action>>();

        /// <summary>
        /// Adds the tab once. Safe to call at any time; does nothing if the tab already exists.
        /// </summary>
        public static void Install(MonoBehaviour settingsScreen)
        {
            UIDocument document = settingsScreen.GetComponent<UIDocument>();
            VisualElement root = document != null ? document.rootVisualElement : null;
            // The panel name marks the tab as already added, so calling Install again for the same
            // document does nothing.
            if (root == null || root.Q(PanelName) != null) return;

            TabsRibbon tabs = root.Q<TabsRibbon>();
            VisualElement graphicsPanel = root.Q("GraphicsSettingsPanel");
            VisualElement generalPanel = root.Q("GeneralSettingsPanel");
            if (tabs == null || graphicsPanel == null || generalPanel == null || graphicsPanel.parent == null)
            {
                Log.Warn("The game's Settings menu layout has changed; the VR settings tab was not added. " +
                         "Use the config file or Config Manager (F5) instead.");
                return;
            }

            // The panels are children of the same container.
            VisualElement container = tabs.TabContainer ?? graphicsPanel.parent;

            // The tab copies General's structure, so its panel is taken from the same depth
            // below its top-level tab as the General panel.
            VisualElement generalTopLevel = TopLevelTab(container, generalPanel);
            VisualElement graphicsTopLevel = TopLevelTab(container, graphicsPanel);
            if (generalTopLevel == null || graphicsTopLevel == null)
            {
                Log.Warn("The game's Settings tabs are laid out differently than expected; the VR settings tab was not added.");
                return;
            }
            // Depth of the General panel below its top-level tab, counted in parent steps (0 when
            // the panel is itself the top-level tab). CreatePanel walks up the same number of
            // steps in the fresh clone, so the new tab has the same wrapper elements around its
            // rows as General has.
            int generalPanelDepth = Depth(generalPanel, generalTopLevel);
            int graphicsTabIndex = container.hierarchy.IndexOf(graphicsTopLevel);

            VisualElement rows;
            VisualElement panel = CreatePanel(document, generalPanel, generalPanelDepth, out rows);
            panel.name = PanelName;
            // Hidden at first like the other inactive panels. The tab ribbon shows it when its
            // header is selected.
            panel.style.display = DisplayStyle.None;

            List<Action> refreshers = new List<Action>();
            // The editor is attached above the ribbon when it has a parent, or to the root
            // otherwise.
            UiEditorWindow editor = new UiEditorWindow(tabs.parent ?? root);
            AddModifyUiButton(rows, editor);
            AddRows(rows, refreshers);

            // Runs before the new list is stored, so menus whose root has left its panel stop
            // holding their rows and closures alive. A root that is built again gets its entry
            // replaced by the line below.
            ForgetClosedMenus();
            Refreshers[root] = refreshers;

            // The panel goes right after the Graphics top-level tab, and the header goes at the
            // same index in the ribbon's Headers list. Tab selection works by header index, so
            // panel order and header order have to match.
            container.hierarchy.Insert(graphicsTabIndex + 1, panel);
            // Inserted after the panel. AddHeader uses graphicsTabIndex + 1 as the place in
            // Headers, so the header immediately follows the Graphics header.
            AddHeader(tabs, graphicsTabIndex + 1);
            AnnounceForLocalisation(panel, root.panel);

            Log.Info("Added the VR tab to the game's Settings menu.");
        }

        /// <summary>
        /// Puts every value on the VR tab back to its default, after asking first. The tab's rows
        /// reload to the new values.
        /// </summary>
        /// <returns>False if the tab is not the menu's current panel.</returns>
        public static bool TryRestore(MonoBehaviour settingsScreen)
        {
            UIDocument document = settingsScreen.GetComponent<UIDocument>();
            VisualElement root = document != null ? document.rootVisualElement : null;
            VisualElement panel = root != null ? root.Q(PanelName) : null;
            // Restore only acts while the VR panel is on screen. Otherwise it returns false so the
            // caller can handle the request some other way.
            if (panel == null || !IsShowing(panel)) return false;

            MenuScreenController.Instance.ShowConfirmationPopup(
                "RESTORE VR SETTINGS?",
                "Puts every setting on the VR tab, the UI screen and every piece in Modify UI back to the defaults. " +
                "Your other settings and key bindings stay as they are.",
                () =>
                {
                    Settings.RestoreVrDefaults();
                    UuvrCompat.ApplyDefaults(true);
                    List<Action> refreshers;
                    // The refresh list is looked up by the same root visual element it was stored
                    // under in Install. A menu whose tab was never added has no entry and skips
                    // the row reload.
                    if (Refreshers.TryGetValue(root, out refreshers))
                    {
                        foreach (Action refresh in refreshers) refresh();
                    }
                    UiEditorWindow.RefreshAll();
                    Log.Info("VR tab: RESTORE put the VR settings, the UI screen and the Modify UI pieces back to their defaults.");
                });
            return true;
        }

        /// <summary>
        /// Re-reads the panel's settings from the mod's config. Called when the game imports
        /// settings or restores defaults.
        /// </summary>
        public static void Refresh(MonoBehaviour settingsScreen)
        {
            // The editor windows are closed before anything else, even when this menu has no VR
            // tab, so they do not keep showing values that the import or restore replaced.
            UiEditorWindow.CloseAll();

            UIDocument document = settingsScreen.GetComponent<UIDocument>();
            List<Action> refreshers;
            if (document == null || document.rootVisualElement == null || !Refreshers.TryGetValue(document.rootVisualElement, out refreshers)) return;
            foreach (Action refresh in refreshers) refresh();
        }

        /// <summary>
        /// Drops the refresh lists of menus that are no longer part of a live UI, so the
        /// dictionary does not keep one list per menu that was ever built.
        /// </summary>
        private static void ForgetClosedMenus()
        {
            List<VisualElement> closed = new List<VisualElement>();
            foreach (VisualElement root in Refreshers.Keys)
            {
                if (root.panel == null) closed.Add(root);
            }
            foreach (VisualElement root in closed) Refreshers.Remove(root);
        }

        /// <summary>The direct child of <paramref name="container"/> that <paramref name="element"/> lives in.</summary>
        private static VisualElement TopLevelTab(VisualElement container, VisualElement element)
        {
            while (element != null && element.hierarchy.parent != container) element = element.hierarchy.parent;
            return element;
        }

        private static int Depth(VisualElement element, VisualElement ancestor)
        {
            int depth = 0;
            while (element != null && element != ancestor)
            {
                depth++;
                element = element.hierarchy.parent;
            }
            return depth;
        }

        /// <summary>
        /// Builds a panel the same shape as <paramref name="generalPanel"/>. The usual route is to
        /// instantiate the menu's document again and take its General panel, emptied of its rows:
        /// it carries every stylesheet and USS class the rows reference. Falls back to a plain scroll view
        /// with the General panel's classes if that fails.
        /// </summary>
        private static VisualElement CreatePanel(UIDocument document, VisualElement generalPanel, int panelDepth, out VisualElement rows)
        {
            VisualTreeAsset treeAsset = document.visualTreeAsset;
            VisualElement panel = treeAsset != null
                ? treeAsset.Instantiate().Q("GeneralSettingsPanel")
                : null;
            // Climbs from the clone's General panel to the element that stands where General's
            // top-level tab stands. If the clone's tree is shallower than that, panel becomes null
            // here and the fallback scroll view is used.
            for (int i = 0; panel != null && i < panelDepth; i++) panel = panel.hierarchy.parent;

            if (panel != null)
            {
                panel.RemoveFromHierarchy();
                SettingEntryVE anyRow = panel.Q<SettingEntryVE>();
                // Rows go where the existing setting rows were, which can be deeper than the
                // panel's content container. Clear empties that one element; the two queries below
                // also take out rows and text fields that sit elsewhere in the clone.
                rows = anyRow != null ? anyRow.parent : panel.contentContainer;
                rows.Clear();
                foreach (VisualElement settingRow in panel.Query<VisualElement>(classes: "settings-entry").ToList()) settingRow.RemoveFromHierarchy();
                foreach (TextField field in panel.Query<TextField>().ToList()) field.RemoveFromHierarchy();
                // The game's own elements use the same names, so the clone's copies are renamed
                // to tell them apart. Unity's internal names are skipped.
                foreach (VisualElement clonedElement in panel.Query<VisualElement>().ToList())
                {
                    // Without the "VR_" prefix, root.Q("GeneralSettingsPanel") and similar lookups
                    // could find the clone's element instead of the game's. Names starting with
                    // "unity-" are kept so the built-in controls still find their parts.
                    if (!string.IsNullOrEmpty(clonedElement.name) && !clonedElement.name.StartsWith("unity-")) clonedElement.name = "VR_" + clonedElement.name;
                }
                return panel;
            }

            ScrollView fallback = new ScrollView(ScrollViewMode.Vertical);
            foreach (string className in generalPanel.GetClasses()) fallback.AddToClassList(className);
            rows = fallback.contentContainer;
            return fallback;
        }

        /// <summary>
        /// Adds the tab's header to the ribbon, styled like the first existing header, and makes
        /// it select its panel when clicked.
        /// </summary>
        private static void AddHeader(TabsRibbon tabs, int index)
        {
            VisualElement template = tabs.Headers != null && tabs.Headers.Count > 0 ? tabs.Headers[0] : null;
            Label header = new Label("VR") // Label, not LocalizedTextElement: no translation to look up
            {
                name = "VoidCrewVRUIFix_VRTab"
            };
            header.focusable = true;
            if (template != null)
            {
                foreach (string className in template.GetClasses())
                {
                    if (className != "tabs-header__selected") header.AddToClassList(className);
                }
            }
            header.AddToClassList("tabs-header");

            // Headers[index - 1] is the header the new one follows, which needs at least index
            // headers. If there are fewer, the header goes at the end of the container.
            VisualElement after = tabs.Headers != null && tabs.Headers.Count >= index ? tabs.Headers[index - 1] : null;
            VisualElement headerContainer = tabs.HeaderContainer ?? tabs.contentContainer;
            int position = after != null ? headerContainer.IndexOf(after) + 1 : headerContainer.childCount;
            if (tabs.SpacingObjects)
            {
                VisualElement spacing = new VisualElement { name = "SpacingObject" };
                spacing.AddToClassList("tabs-spacing-object");
                // The spacing object goes in before the header and position moves on by one, so
                // the pair keeps the same spacer-then-header order as the existing headers.
                headerContainer.Insert(position++, spacing);
            }
            headerContainer.Insert(position, header);

            if (tabs.Headers != null)
            {
                tabs.Headers.Insert(index, header);
                // The index is looked up on every click and not stored, because a later insertion
                // into Headers can shift it.
                header.AddUnfilteredClickable(new Clickable(() => tabs.SelectHeader(tabs.Headers.IndexOf(header))), MouseButton.LeftMouse);
                UIAudioProvider.AddSounds(header, "tabs");
            }
        }

        private static void AddRows(VisualElement rows, List<Action> refreshers)
        {
            AddToggle(rows, refreshers, "VR ON / OFF (THIS SESSION)",
                "Turns VR off or back on without restarting, like UUVR's F3 key. The game always starts in VR, so this isn't remembered after a restart.",
                () => XrState.IsActive,
                on =>
                {
                    // UUVR is only asked to switch when the requested state differs from the
                    // current one, so a refresh-driven SetValue cannot toggle VR by mistake.
                    if (on != XrState.IsActive && !UuvrCompat.ToggleVr())
                    {
                        Log.Warn("Could not switch VR " + (on ? "on" : "off") + " (UUVR not found). Use UUVR's F3 key instead.");
                    }
                });

            AddDropdown(rows, refreshers, "VR SYSTEM (NEEDS RESTART)",
                "Which VR system UUVR uses. OpenVR (SteamVR, the default) is recommended: it lets the UI be shown as a sharp SteamVR overlay. Restart the game after changing this.",
                new[] { "OpenXR", "OpenVR (SteamVR)" },
                () => UuvrCompat.VrApi == "OpenVr" ? 1 : 0,
                choice => UuvrCompat.SetSetting("PreferredVrApi", choice == 1 ? "OpenVr" : "OpenXr"));

            AddDropdown(rows, refreshers, "UI SHOWN AS",
                "How menus and the HUD reach your headset. SteamVR overlay (default): SteamVR draws the UI on its own floating screen, the sharpest option (with OpenXR the UI is drawn into the game image instead). Automatic uses the SteamVR overlay when it can. Drawn into the game image: also works with OpenXR, but is a little softer. F7 switches this too.",
                new[] { "Automatic (best)", "SteamVR overlay (sharpest)", "Drawn into the game image" },
                () => (int)Settings.DisplayMode.Value,
                choice => Settings.DisplayMode.Value = (UiDisplayMode)choice);

            AddToggle(rows, refreshers, "AIM WITH YOUR HEAD",
                "On (default): while you play, the crosshair stays in the middle of your view, and your weapons, tools and 'press E' interactions aim where you look. Your body still turns with the mouse. In a turret, the turret turns to wherever you look and the mouse turns your view. Menus and terminals stay put in front of you. Off: you aim with the mouse only.",
                () => Settings.AimWithHead.Value,
                on => Settings.AimWithHead.Value = on);

            AddSlider(rows, refreshers, "DARKEN WORLD BEHIND MENUS",
                "While a menu or terminal is open, puts a dark layer over the game world behind it, which can make menu text easier to read (default 0%, off). Menus that already darken the screen, like Settings, only get slightly darker.",
                0f, MaxBackdropOpacity, SliderFloatSettingEntryVE.NumberDisplayMode.Percentile, "F0",
                () => Settings.MenuBackdropOpacity.Value,
                value => Settings.MenuBackdropOpacity.Value = Mathf.Round(value * 20f) / 20f);

            AddSlider(rows, refreshers, "VR MOUSE POINTER SIZE",
                "Size of the mouse pointer drawn on the UI screen in VR (default " + ((float)Settings.CursorScale.DefaultValue).ToString("0.0") + "X).",
                0.5f, 4f, SliderFloatSettingEntryVE.NumberDisplayMode.NonlocalizedFloat, "0.0",
                () => Settings.CursorScale.Value,
                value => Settings.CursorScale.Value = Mathf.Round(value * 10f) / 10f);

            AddToggle(rows, refreshers, "KEEP HORIZON LEVEL (UUVR)",
                "A UUVR setting. On: the game only turns you left and right, and you look up and down with your head, which some people find more comfortable. Off (default): the mouse tilts the view up and down as usual.",
                () => UuvrCompat.GetSetting("AlignCameraToHorizon") == "True",
                on => UuvrCompat.SetSetting("AlignCameraToHorizon", on ? "True" : "False"));

            AddToggle(rows, refreshers, "SHOW GAME ON MONITOR",
                "Shows the game in the game window on your monitor while you play in VR (default on). Off leaves the window black and skips drawing it, which saves a little graphics work: a small frame-rate gain, not a big one. The key below switches it too.",
                () => Settings.DesktopViewOn.Value,
                on => Settings.DesktopViewOn.Value = on);
            AddKey(rows, refreshers, "SHOW GAME ON MONITOR KEY",
                "The key that turns the game picture on your monitor on and off while you play in VR (default F11). Click, then press the key you want. Backspace or Delete removes the key, Escape cancels.",
                Settings.KeyDesktopView);

            AddToggle(rows, refreshers, "SHOW GAME ON MONITOR WHEN HEADSET IS OFF",
                "When the monitor picture is off, shows it again while the headset is taken off (using the headset's proximity sensor), and turns it off again when you put the headset back on (default on).",
                () => Settings.DesktopViewWhenHeadsetOff.Value,
                on => Settings.DesktopViewWhenHeadsetOff.Value = on);

            AddDropdown(rows, refreshers, "MONITOR WINDOW SHOWS",
                "What the game window on your monitor shows while you play in VR. Headset view with UI: what you see in the headset, menus included (default). Headset view, no UI: Unity's plain mirror of one eye. UI only: just the menus and HUD on black.",
                new[] { "Headset view with UI", "Headset view, no UI", "UI only" },
                () => (int)Settings.DesktopView.Value,
                choice => Settings.DesktopView.Value = (DesktopViewMode)choice);

            AddSlider(rows, refreshers, "MONITOR WINDOW VIEW WIDTH",
                "How much of the headset view the monitor window shows when it shows the headset view with UI (default " + ((float)Settings.DesktopViewWidth.DefaultValue).ToString("0") + "). Lower zooms in; higher shows more around the edges. Set it to the UI screen size to make the UI fill the window.",
                30f, 170f, SliderFloatSettingEntryVE.NumberDisplayMode.Integer, Degrees,
                () => Settings.DesktopViewWidth.Value,
                value => Settings.DesktopViewWidth.Value = Mathf.Round(value));

            AddSlider(rows, refreshers, "MONITOR WINDOW VIEW HEIGHT",
                "Aims the monitor window's view up or down (default 0, centred on the UI screen). Higher shows more of what's above the UI and moves the UI down the window; lower does the opposite.",
                -30f, 30f, SliderFloatSettingEntryVE.NumberDisplayMode.Integer, Degrees,
                () => Settings.DesktopViewHeight.Value,
                value => Settings.DesktopViewHeight.Value = Mathf.Round(value));

            AddToggle(rows, refreshers, "FPS COUNTER IN HEADSET",
                "Shows the game's frame rate in your view in the headset (default off; Modify UI places it). Green: the headset's full refresh rate. Yellow: half of it or more, so SteamVR is showing each frame twice. Red: lower than that.",
                () => Settings.ShowFpsCounter.Value,
                on => Settings.ShowFpsCounter.Value = on);

            AddToggle(rows, refreshers, "MONITOR V-SYNC OFF IN VR",
                "Turns off the monitor's V-Sync and the game's frame limit while you play in VR, so your monitor's refresh rate can never hold back the headset. SteamVR paces the frames instead. Your own settings come back when VR is turned off (default on).",
                () => Settings.MonitorVSyncOffInVr.Value,
                on => Settings.MonitorVSyncOffInVr.Value = on);

            AddToggle(rows, refreshers, "ALLOW DLSS (EXPERIMENTAL, NEEDS RESTART)",
                "Keeps DLSS in Graphics > Upscaling (default on). DLSS renders the game at a lower resolution and upscales it, which can raise the frame rate on NVIDIA RTX cards. It's experimental in VR: choose DLSS under Graphics > Upscaling to use it. Turn this off and restart the game if DLSS causes problems in VR.",
                () => !Settings.DisableDlss.Value,
                on => Settings.DisableDlss.Value = !on);

            AddToggle(rows, refreshers, "SHARPER DLSS (CAMERA JITTER)",
                "Gives DLSS the tiny per-frame camera jitter it needs to rebuild fine detail. HDRP leaves jitter out in VR, which makes DLSS blurry. Only used while DLSS is running (default on). Turn it off if edges shimmer.",
                () => Settings.DlssCameraJitter.Value,
                on => Settings.DlssCameraJitter.Value = on);

            AddToggle(rows, refreshers, "TESTING: CONTROL FROM STEAMVR VR VIEW",
                "Only for testing without a headset, using SteamVR's null driver. While SteamVR's VR View window is the focused window, your keyboard and mouse are passed to the game. Leave this off when you play with a real headset.",
                () => Settings.ControlFromVrView.Value,
                on => Settings.ControlFromVrView.Value = on);
        }

        /// <summary>
        /// The big button that opens the UI editor window, with a short note below it. Its look
        /// is set from C# here instead of in a stylesheet.
        /// </summary>
        private static void AddModifyUiButton(VisualElement rows, UiEditorWindow editor)
        {
            VisualElement holder = new VisualElement { name = "VoidCrewVRUIFix_ModifyUi" };
            holder.style.marginTop = 8;
            holder.style.marginBottom = 18;
            Button button = new Button(editor.Open)
            {
                text = "MODIFY UI",
                name = "VoidCrewVRUIFix_ModifyUiButton"
            };
            button.style.height = 72;
            button.style.fontSize = 30;
            button.style.unityFontStyleAndWeight = FontStyle.Bold;
            button.style.unityTextAlign = TextAnchor.MiddleCenter;
            button.style.color = Color.white;
            button.style.backgroundColor = new Color(0.12f, 0.42f, 0.60f, 1f);
            Color accent = new Color(0.39f, 0.75f, 0.93f, 1f);
            button.style.borderLeftWidth = button.style.borderRightWidth = button.style.borderTopWidth = button.style.borderBottomWidth = 3;
            button.style.borderLeftColor = button.style.borderRightColor = button.style.borderTopColor = button.style.borderBottomColor = accent;
            UIAudioProvider.AddSound(button, UIAudioEventRef.ESoundType.Hover, "list");
            UIAudioProvider.AddSound(button, UIAudioEventRef.ESoundType.Click, "list");
            holder.Add(button);
            Label note = new Label("Move, resize and lock to your head every piece of the HUD and the UI screen, with a picture of your view.");
            note.style.fontSize = 17;
            note.style.color = new Color(0.75f, 0.80f, 0.85f, 1f);
            note.style.whiteSpace = WhiteSpace.Normal;
            note.style.unityTextAlign = TextAnchor.MiddleCenter;
            note.style.marginTop = 6;
            holder.Add(note);
            rows.Add(holder);
        }

        internal static void AddToggle(VisualElement rows, List<Action> refreshers, string label, string help, Func<bool> read, Action<bool> write, string logName = null)
        {
            BooleanSettingsEntryVE row = new BooleanSettingsEntryVE();
            // The game's boolean row is driven by a 0..1 IntSetting. The config value is converted
            // to 1 or 0 here, and back to a bool in the change handler.
            IntSetting value = new IntSetting(read() ? 1 : 0, 0, 1, false);
            Prepare(row, label, help);
            row.Init(value);
            ShowToggleState(row, value.Value == 1);
            value.OnValueChanged += v => Apply(logName ?? label, v == 1 ? "on" : "off", () => write(v == 1));
            refreshers.Add(() =>
            {
                // The second argument to SetValue is true whenever the value comes from the config
                // and not from the user. Reload then redraws the row, and the toggle classes are
                // set again because Reload does not set them.
                value.SetValue(read() ? 1 : 0, true);
                row.Reload();
                ShowToggleState(row, value.Value == 1);
            });
            rows.Add(row);
        }

        /// <summary>
        /// Shows the toggle's on/off state through the row's classes.
        /// </summary>
        private static void ShowToggleState(VisualElement row, bool on)
        {
            row.EnableInClassList("settings-toggle__true", on);
            row.EnableInClassList("settings-toggle__false", !on);
        }

        internal static void AddSlider(VisualElement rows, List<Action> refreshers, string label, string help,
            float min, float max, SliderFloatSettingEntryVE.NumberDisplayMode mode, string format,
            Func<float> read, Action<float> write, string logName = null)
        {
            SliderFloatSettingEntryVE row = new SliderFloatSettingEntryVE();
            // The display mode, value format and range are set through reflection, because these
            // properties are not set in a plain way here. The ?. skips any property that does not
            // exist. The slider's own range is set directly below as well.
            AccessTools.Property(typeof(SliderFloatSettingEntryVE), "DisplayMode")?.SetValue(row, mode, null);
            AccessTools.Property(typeof(SliderFloatSettingEntryVE), "ValueCulture")?.SetValue(row, format, null);
            AccessTools.Property(typeof(SliderFloatSettingEntryVE), "LowValue")?.SetValue(row, min, null);
            AccessTools.Property(typeof(SliderFloatSettingEntryVE), "HighValue")?.SetValue(row, max, null);
            row.slider.lowValue = min;
            row.slider.highValue = max;
            // The config value is clamped into the slider range. For example, a stored cursor
            // scale of 6 shows as 4, and the config is only written with the clamped value when
            // the slider is moved.
            FloatSetting value = new FloatSetting(Mathf.Clamp(read(), min, max), min, max, false);
            Prepare(row, label, help);
            row.Init(value);
            // percentages are held as 0..1, so the log formats them as a percentage
            string logFormat = mode == SliderFloatSettingEntryVE.NumberDisplayMode.Percentile ? "0%" : format;
            value.OnValueChanged += v => Apply(logName ?? label, v.ToString(logFormat), () => write(v));
            refreshers.Add(() =>
            {
                value.SetValue(Mathf.Clamp(read(), min, max), true);
                row.Reload();
            });
            rows.Add(row);
        }

        private static void AddDropdown(VisualElement rows, List<Action> refreshers, string label, string help,
            string[] choices, Func<int> read, Action<int> write)
        {
            DropdownSettingEntryVE row = new DropdownSettingEntryVE();
            List<string> list = new List<string>(choices);
            // A stored index outside the list is clamped into 0..Count-1. An enum value of 5 shows
            // as the last choice.
            StringListSetting value = new StringListSetting(list, Mathf.Clamp(read(), 0, list.Count - 1), false);
            Prepare(row, label, help);
            row.Init(value);
            // The choice text is turned back into its index in the list, so the choice strings
            // must be unique.
            value.OnValueChanged += chosen => Apply(label, chosen, () => write(list.IndexOf(chosen)));
            refreshers.Add(() =>
            {
                value.SetValue(Mathf.Clamp(read(), 0, list.Count - 1), true);
                row.Reload();
            });
            rows.Add(row);
        }

        /// <summary>
        /// Adds a key-bind row (see <see cref="KeyRow"/>): click, then press any key.
        /// <paramref name="entry"/> is the mod's own config hotkey; the row shows its current key
        /// and the capture saves the new one through it, and the refresh list re-reads it.
        /// </summary>
        private static void AddKey(VisualElement rows, List<Action> refreshers, string label, string help, ConfigEntry<Key> entry)
        {
            KeyRow row = new KeyRow();
            Prepare(row, label, help);
            row.KeyText = HotkeyCapture.KeyName(entry.Value);

            // A repeat within one frame is the same press and ignored; real clicks are far
            // slower than that.
            int lastClick = -1;
            row.Clicked += () =>
            {
                // A second Clicked event in the same frame is dropped, so a single press that
                // fires twice does not start the capture and then cancel it right away.
                if (Time.frameCount == lastClick) return;
                lastClick = Time.frameCount;
                if (HotkeyCapture.IsWaitingFor(entry))
                {
                    // Second click cancels
                    HotkeyCapture.Cancel();
                    return;
                }
                row.KeyText = "PRESS A KEY";
                // The capture ends itself when the row is no longer shown (navigating away).
                HotkeyCapture.Begin(entry, () => row.KeyText = HotkeyCapture.KeyName(entry.Value), () => IsShowing(row));
            };

            refreshers.Add(() =>
            {
                // While waiting, the waiting text stays until the capture ends
                if (!HotkeyCapture.IsWaitingFor(entry)) row.KeyText = HotkeyCapture.KeyName(entry.Value);
            });
            rows.Add(row);
        }

        /// <summary>
        /// True if the element is in a panel and neither it nor any ancestor is hidden.
        /// </summary>
        internal static bool IsShowing(VisualElement element)
        {
            if (element.panel == null) return false;
            for (VisualElement current = element; current != null; current = current.hierarchy.parent)
            {
                IResolvedStyle style = current.resolvedStyle;
                // An opacity below 0.01 counts as hidden, in the same way as display None or
                // hidden visibility on any ancestor.
                if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden || style.opacity < 0.01f)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Prepare(SettingEntryVE row, string label, string help)
        {
            // The prefix keeps these names apart from the game's own setting names, because the
            // same name is used as the key in the shared tooltip dictionary.
            row.SettingName = "VoidCrewVRUIFix " + label;
            Label nameLabel = row.Q<Label>("SettingsLabel");
            if (nameLabel != null) nameLabel.text = label;
            SettingsTooltipsList.Tooltips[row.SettingName] = new DefaultableLocalizedString { FallBackString = help };
            row.AddOrUpdateTooltip(row.SettingName);
        }

        private static void Apply(string label, string shown, Action change)
        {
            try
            {
                change();
                // Debounced per label, so dragging a slider logs the final value and not every
                // step.
                Log.InfoDebounced("vr-tab:" + label, "VR tab: " + label + " set to " + shown + ".");
            }
            catch (Exception e)
            {
                // An exception from the write is logged, so one failing setting does not break the
                // row's event handling.
                Log.Failure("Changing the VR setting '" + label + "'", e);
            }
        }

        /// <summary>
        /// Publishes VEUpdatedInPanel for the tab's elements that need localising (texts starting
        /// with '#' and dropdowns), so the game localises them for the menu's panel.
        /// </summary>
        private static void AnnounceForLocalisation(VisualElement panel, IPanel targetPanel)
        {
            ViewEventBus bus = ViewEventBus.Instance;
            if (bus == null || targetPanel == null) return;
            foreach (VisualElement element in panel.Query<VisualElement>().ToList())
            {
                // Only texts starting with '#' and dropdowns are announced to the localisation
                // bus. The plain labels on this tab are shown exactly as written.
                if ((element is TextElement text && text.text != null && text.text.StartsWith("#")) || element is DropdownField)
                {
                    bus.VEUpdatedInPanel.Publish(element, targetPanel);
                }
            }
        }

    }
}
