/*
 * Holds every plugin setting as a static BepInEx config entry, bound once by Bind from the
 * plugin's config file; until Bind runs, all the fields are null. Bind first records whether the
 * file already existed, then binds each section in turn, builds the per-layer HUD placements
 * through BindPlacement, and finally runs Migrate, which rewrites values and drops lines left by
 * older settings versions. Describe turns the current values into one log line, and
 * RestoreVrDefaults resets the settings changed in VR while saving the file only once. A stored
 * settings version number ties the migration steps to CurrentSettingsVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VoidCrewVRUIFix
{
    internal static class Settings
    {
        /// <summary>
        /// Each entry is null until Bind has run, so .Value can only be read after that.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<UiDisplayMode> DisplayMode;
        public static ConfigEntry<float> PanelDistance;
        public static ConfigEntry<float> PanelWidthDegrees;
        public static ConfigEntry<float> PanelHeightOffset;
        public static ConfigEntry<PanelAnchor> Anchor;
        public static ConfigEntry<bool> OverlayFollowsHeadPosition;
        public static ConfigEntry<float> MenuBackdropOpacity;
        public static ConfigEntry<bool> FlipVertically;
        public static ConfigEntry<bool> AimWithHead;
        /// <summary>
        /// Bind sets these Hud* entries, and the TurretHud* ones below, to the same ConfigEntry
        /// objects held by PlayerHud and TurretReadouts, so both names read and write one setting.
        /// </summary>
        public static ConfigEntry<bool> HudFollowsHead;
        public static ConfigEntry<float> HudLeftRight;
        public static ConfigEntry<float> HudUpDown;
        public static ConfigEntry<float> HudDistance;
        public static ConfigEntry<float> HudSize;
        public static ConfigEntry<bool> TurretHudFollowsHead;
        public static ConfigEntry<float> TurretHudLeftRight;
        public static ConfigEntry<float> TurretHudUpDown;
        public static ConfigEntry<float> TurretHudDistance;
        public static ConfigEntry<float> TurretHudSize;
        /// <summary>
        /// Built by BindPlacement, one config section each.
        /// </summary>
        public static LayerPlacement PlayerHud;
        public static LayerPlacement ShipStatus;
        public static LayerPlacement Objectives;
        public static LayerPlacement TurretReadouts;
        public static LayerPlacement TurretCrosshair;
        public static LayerPlacement WeaponStats;
        public static LayerPlacement FpsPlacement;
        public static ConfigEntry<bool> ShowVrCursor;
        public static ConfigEntry<float> CursorScale;
        public static ConfigEntry<bool> HideHardwareCursor;
        public static ConfigEntry<bool> AlignMarkersToPanel;
        public static ConfigEntry<bool> MoveCameraCanvasesToPanel;
        public static ConfigEntry<bool> FixIntroVideo;
        public static ConfigEntry<bool> KeepTerminalScreensInWorld;
        public static ConfigEntry<bool> SnapUiToTerminalScreens;
        public static ConfigEntry<bool> HideTurretScreenBorder;
        public static ConfigEntry<bool> HideWheelBackdrop;
        public static ConfigEntry<bool> DisableDlss;
        public static ConfigEntry<bool> DisableFsr3;
        public static ConfigEntry<bool> DisableUuvrUi;
        public static ConfigEntry<bool> DisableUuvrHelperCameras;
        public static ConfigEntry<DesktopViewMode> DesktopView;
        public static ConfigEntry<float> DesktopViewWidth;
        public static ConfigEntry<float> DesktopViewHeight;
        public static ConfigEntry<bool> DesktopViewOn;
        public static ConfigEntry<bool> DesktopViewWhenHeadsetOff;
        public static ConfigEntry<bool> ClearDesktopEachFrame;
        public static ConfigEntry<bool> MonitorVSyncOffInVr;
        public static ConfigEntry<bool> DlssCameraJitter;
        public static ConfigEntry<bool> ShowFpsCounter;
        public static ConfigEntry<Key> KeyFlip;
        public static ConfigEntry<Key> KeyDisplayMode;
        public static ConfigEntry<Key> KeyRecenter;
        public static ConfigEntry<Key> KeyDiagnostics;
        public static ConfigEntry<Key> KeyDesktopView;
        public static ConfigEntry<bool> ControlFromVrView;
        public static ConfigEntry<bool> SubmitOverlayOnRenderThread;
        public static ConfigEntry<bool> VerboseLogging;

        private static ConfigEntry<int> _settingsVersion;
        /// <summary>
        /// Migrate runs its steps for any file whose stored version is below this number and then
        /// stores this number, which lives in the file under Debug &gt; Settings Version.
        /// </summary>
        private const int CurrentSettingsVersion = 4;

        /// <summary>Read before Settings.Bind creates the file: true on the first start with the plugin.</summary>
        public static bool FirstStart { get; private set; }

        /// <summary>
        /// Sections are bound in the order General, UI Panel, Aiming, the HUD placements, Cursor,
        /// Fixes, Performance, Hotkeys, Testing and Debug; the settings-version entry and Migrate
        /// come last.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Checked before the first config.Bind, because binding entries can write the file;
            // checked afterwards it would read false on the first start too.
            FirstStart = !File.Exists(config.ConfigFilePath);

            // The plugin reads Enabled right after Bind; when it is false, none of the plugin's
            // steps start.
            Enabled = config.Bind("General", "Enabled", true,
                "Master switch for the whole plugin.");
            DisplayMode = config.Bind("General", "UI Display Mode", UiDisplayMode.SteamVROverlay,
                "How the game UI is shown in the headset.\n"
                + "Auto: SteamVR overlay when UUVR uses OpenVR, otherwise the in-game panel.\n"
                + "SteamVROverlay: sharpest result, drawn by SteamVR on top of the game (OpenVR only; with OpenXR the in-game panel is used instead).\n"
                + "InGamePanel: drawn into the game image (works with OpenVR and OpenXR).");

            // AcceptableValueRange makes BepInEx clamp values outside the range, so a hand-edited
            // distance of 10 is read as 5 m.
            PanelDistance = config.Bind("UI Panel", "Distance", 1.2f,
                new ConfigDescription("Distance of the UI panel from your eyes, in metres.",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            PanelWidthDegrees = config.Bind("UI Panel", "Width (degrees)", 51f,
                new ConfigDescription("How much of your view the UI panel covers horizontally. World markers and pings"
                    + " are re-projected so they still line up with objects.",
                    new AcceptableValueRange<float>(30f, 120f)));
            // The default of -0.10 puts the panel 10 cm lower.
            PanelHeightOffset = config.Bind("UI Panel", "Height Offset", -0.10f,
                new ConfigDescription("Moves the panel up (positive) or down (negative), in metres.",
                    new AcceptableValueRange<float>(-1f, 1f)));
            Anchor = config.Bind("UI Panel", "Anchor", PanelAnchor.GameCamera,
                "GameCamera: the panel stays in front of the in-game view direction, so you can look around it"
                + " and markers line up with the world.\nHead: the panel is locked to your head and always stays in front of your eyes.");
            OverlayFollowsHeadPosition = config.Bind("UI Panel", "Moves With Your Head Position", true,
                "SteamVR overlay only, while the panel stays in front of the game camera. UUVR draws the game world"
                + " with your head's turning but not its movement, so the world moves along when you lean, and"
                + " even when you only turn your head (your eyes swing round your neck). On: the panel moves along"
                + " too, so the mouse pointer stays on the button it points at, which matters most on terminal"
                + " screens. Off: the panel stays where it was centred in the room.");
            // The default 0 is the same value Migrate writes when it resets older saved values.
            MenuBackdropOpacity = config.Bind("UI Panel", "Menu Backdrop Opacity", 0f,
                new ConfigDescription("Darkens the game world behind menus and terminals while one is open (shown as"
                    + " 'Darken World Behind Menus' in the VR tab). 0 = off. Try 0.3 if menu text is hard to read against"
                    + " bright scenes. At 1 the world behind menus is completely black; the VR tab stops at 0.8.",
                    new AcceptableValueRange<float>(0f, 1f)));
            FlipVertically = config.Bind("UI Panel", "Flip Vertically", false,
                "Turn on if the UI appears upside down in the headset. Can also be toggled in game with the Flip UI hotkey.");

            AimWithHead = config.Bind("Aiming", "Aim With Your Head", true,
                "While you play (no menu or terminal open), the UI screen follows your head so the crosshair stays in the"
                + " middle of your view, and weapons, tools and 'press E' interactions aim where you look. Your body"
                + " still turns with the mouse. In a turret, the turret turns to wherever you look and the mouse turns"
                + " your view. Off: you aim with the mouse only and the crosshair stays in front of the game camera.");
            // Player HUD defaults: 8° left, 21° down, 0.6 m away, 1.5 times its size on the UI
            // screen, following the head.
            PlayerHud = BindPlacement(config, "Player HUD", "PLAYER HUD",
                "the player status HUD (portrait, health, oxygen, temperature, key hints and the class ability)",
                followsHead: true, leftRight: -8f, upDown: -21f, distance: 0.6f, size: 1.5f);
            // These copies must come after BindPlacement, because before it PlayerHud is still
            // null.
            HudFollowsHead = PlayerHud.FollowsHead;
            HudLeftRight = PlayerHud.LeftRight;
            HudUpDown = PlayerHud.UpDown;
            HudDistance = PlayerHud.Distance;
            HudSize = PlayerHud.Size;
            // Positive Left/Right values put a layer on the right, so ship status at 24° and
            // objectives at 17° sit right of centre, while the player HUD at -8° sits left.
            ShipStatus = BindPlacement(config, "Ship Status", "SHIP STATUS",
                "the ship's status (hull, power, alloys and biomass)",
                followsHead: true, leftRight: 24f, upDown: -6f, distance: 0.5f, size: 1.9f);
            Objectives = BindPlacement(config, "Objectives", "OBJECTIVES",
                "the mission objectives", followsHead: true, leftRight: 17f, upDown: -19f, distance: 0.6f, size: 1.7f);
            TurretCrosshair = BindPlacement(config, "Turret Crosshair", "TURRET CROSSHAIR",
                "a turret's crosshair and aiming frame while you control it, with the warnings next to it."
                + " With Aim With Your Head, the turret aims through it",
                followsHead: true, leftRight: 0f, upDown: 1f, distance: 0.6f, size: 2f);
            // The turret crosshair and readouts both sit at 0° left/right, at 1° up and 13° down,
            // so they stack in the middle of the view.
            TurretReadouts = BindPlacement(config, "Turret HUD", "TURRET AMMO AND RANGE",
                "a turret's readouts while you control it (heat or charge, ammo, range, spread and the turret's direction)",
                followsHead: true, leftRight: 0f, upDown: -13f, distance: 0.6f, size: 1.7f);
            TurretHudFollowsHead = TurretReadouts.FollowsHead;
            TurretHudLeftRight = TurretReadouts.LeftRight;
            TurretHudUpDown = TurretReadouts.UpDown;
            TurretHudDistance = TurretReadouts.Distance;
            TurretHudSize = TurretReadouts.Size;
            WeaponStats = BindPlacement(config, "Weapon Stats", "WEAPON STATS",
                "a turret's weapon stats list while you control it (damage, fire rate, range and its mods)",
                followsHead: true, leftRight: 17f, upDown: 5f, distance: 0.5f, size: 1.9f);
            // Passing null for followsHead binds no 'Follows Your Head' entry here, so the FPS
            // counter's LayerPlacement gets a null follow entry.
            FpsPlacement = BindPlacement(config, "FPS Counter", "FPS COUNTER",
                "the frame-rate counter (Performance > FPS Counter In Headset turns it on)",
                followsHead: null, leftRight: -17f, upDown: 15f, distance: 0.6f, size: 1.2f);

            ShowVrCursor = config.Bind("Cursor", "Show VR Cursor", true,
                "Draws the mouse cursor on the UI panel whenever the game shows a cursor (menus, terminals).");
            // Clamped to 0.5–4; the default 1.8 is also what RestoreVrDefaults returns to.
            CursorScale = config.Bind("Cursor", "Cursor Scale", 1.8f,
                new ConfigDescription("Size multiplier for the VR cursor.", new AcceptableValueRange<float>(0.5f, 4f)));
            HideHardwareCursor = config.Bind("Cursor", "Hide Windows Cursor", true,
                "Hides the normal Windows cursor while in VR so you don't see two cursors on the desktop window.");

            AlignMarkersToPanel = config.Bind("Fixes", "Align Markers To Panel", true,
                "Re-projects pings, objective markers and interaction prompts so they line up with world objects"
                + " on the VR UI panel.");
            MoveCameraCanvasesToPanel = config.Bind("Fixes", "Move Camera Canvases To Panel", true,
                "Moves HUD canvases that the game renders in front of the camera onto the VR UI panel, instead of"
                + " a flat sheet stuck to your face.");
            FixIntroVideo = config.Bind("Fixes", "Fix Intro Video", true,
                "Shows the start-up intro video on the VR UI panel. The game normally draws it on the camera near plane,"
                + " which breaks in VR.");
            KeepTerminalScreensInWorld = config.Bind("Fixes", "Keep Terminal Screens In World", true,
                "Keeps a terminal's screen on the terminal while you use it. The game attaches it to the camera,"
                + " which in VR makes it follow your head and slide through the terminal and walls.");
            SnapUiToTerminalScreens = config.Bind("Fixes", "UI On Terminal Screens", true,
                "While you use a terminal, the VR UI panel (mouse pointer and button hints) moves onto the terminal's"
                + " screen, at its distance and size, so the pointer sits on the screen itself. Only when the UI panel"
                + " stays in front of the game camera (not when it follows your head).");
            HideTurretScreenBorder = config.Bind("Fixes", "Hide Turret Screen Border", true,
                "Hides the dark border the game fades in along the screen edges while you control a turret"
                + " (black bars when you zoom in). On a monitor it frames the picture; in VR it showed as a"
                + " dark box around the UI.");
            HideWheelBackdrop = config.Bind("Fixes", "Hide Wheel Backdrop", true,
                "Hides the dark layer the game puts over the whole screen while the ping wheel (or another wheel)"
                + " is held open. On a monitor it dims the world; in VR it made the UI screen and the head-locked"
                + " HUDs dark boxes.");
            DisableDlss = config.Bind("Fixes", "Disable DLSS", false,
                "Removes DLSS from the graphics options while UUVR is installed. False (default): DLSS stays in"
                + " Graphics > Upscaling, experimental in VR, and only runs on the player camera. Set to true and"
                + " restart the game if DLSS causes problems in VR.");
            // The defaults differ: DLSS stays (Disable DLSS is false) while FSR3 is removed
            // (Disable FSR3 is true).
            DisableFsr3 = config.Bind("Fixes", "Disable FSR3", true,
                "Removes FSR3 from the graphics options while UUVR is installed. FSR3 is not built for VR rendering.");
            DisableUuvrUi = config.Bind("Fixes", "Disable UUVR UI", true,
                "Turns off UUVR's own UI handling at runtime (its config file is not changed). Required: UUVR's UI"
                + " modes conflict with this plugin in HDRP games like Void Crew.");
            DisableUuvrHelperCameras = config.Bind("Fixes", "Disable UUVR Helper Cameras", true,
                "Turns off the hidden helper cameras UUVR creates for head tracking. HDRP renders each one as a full"
                + " extra VR camera, which costs a lot of FPS. Only applied when UUVR's Camera Tracking Mode is"
                + " RelativeTransform (the default).");
            DesktopView = config.Bind("Fixes", "Desktop View", DesktopViewMode.PanelView,
                "What the game window on your monitor shows while in VR.\n"
                + "PanelView: what the headset shows (right eye), with the UI panel and cursor drawn where"
                + " they appear in VR. You can play from it.\n"
                + "HeadsetMirror: Unity's own mirror of the right eye (zoomed in, no UI).\n"
                + "UiOnly: just the UI and cursor, full size, on black.");
            DesktopViewWidth = config.Bind("Fixes", "Desktop View Width (degrees)", 100f,
                new ConfigDescription("How wide a view the game window shows in PanelView mode. Limited to what"
                    + " the headset renders.", new AcceptableValueRange<float>(30f, 170f)));
            // Range -30° to 30°; at 0 the UI panel is centred in the game window.
            DesktopViewHeight = config.Bind("Fixes", "Desktop View Height (degrees)", 0f,
                new ConfigDescription("Aims the game window's view up (positive) or down (negative) in PanelView"
                    + " mode. At 0 the view is centred on the UI panel. Aiming up moves the UI down the window.",
                    new AcceptableValueRange<float>(-30f, 30f)));
            DesktopViewOn = config.Bind("Fixes", "Desktop View On", true,
                "Shows the game in the game window on your monitor while in VR. Off leaves the window black and saves"
                + " a little graphics work. The Desktop View On/Off hotkey switches it.");
            DesktopViewWhenHeadsetOff = config.Bind("Fixes", "Desktop View When Headset Is Off", true,
                "While Desktop View On is off, shows the game on the monitor again whenever the headset is taken off"
                + " (using its proximity sensor), and hides it again when the headset is put back on.");
            ClearDesktopEachFrame = config.Bind("Fixes", "Clear Desktop Each Frame", true,
                "Clears the game window every frame. Stops old UI images being left behind as 'ghosts' or trails"
                + " on the desktop.");
            MonitorVSyncOffInVr = config.Bind("Performance", "Monitor V-Sync Off In VR", true,
                "Turns off the monitor's V-Sync and the game's frame limit while VR is on, so they can't hold back"
                + " the headset's frame rate (SteamVR paces the frames). The game's own settings come back when VR"
                + " is turned off.");
            ShowFpsCounter = config.Bind("Performance", "FPS Counter In Headset", false,
                "Shows the game's frame rate in your view in the headset (top left; the Modify UI window moves it)."
                + " Green: the headset's full refresh rate. Yellow: half of it or more. Red: lower.");
            DlssCameraJitter = config.Bind("Performance", "DLSS Camera Jitter", true,
                "Gives DLSS the tiny per-frame camera jitter it needs to rebuild fine detail. HDRP turns jitter off in"
                + " VR, which makes DLSS blurry. Only used while DLSS is running. Turn off if edges shimmer.");

            // Values are Input System Key values; the description treats None as turning the
            // hotkey off.
            KeyFlip = config.Bind("Hotkeys", "Flip UI", Key.F6,
                "Flips the VR UI panel upside down (use if it appears inverted). Set to None to disable.");
            KeyDisplayMode = config.Bind("Hotkeys", "Switch Display Mode", Key.F7,
                "Switches between the SteamVR overlay and the in-game panel.");
            KeyRecenter = config.Bind("Hotkeys", "Recenter UI", Key.F8,
                "Moves the UI panel back in front of you.");
            KeyDiagnostics = config.Bind("Hotkeys", "Write Diagnostics", Key.F9,
                "Writes a detailed diagnostics report to the BepInEx log and saves a picture of the VR UI texture."
                + " Include both when reporting a problem.");
            KeyDesktopView = config.Bind("Hotkeys", "Desktop View On/Off", Key.F11,
                "Turns the game picture on your monitor on or off while in VR (Fixes > Desktop View On). Can also"
                + " be changed in the VR tab.");

            ControlFromVrView = config.Bind("Testing", "Control From VR View", false,
                "Testing only, for SteamVR's null driver (no headset). While SteamVR's VR View window is the focused window,"
                + " pass your keyboard, mouse and mouse-look to the game. Leave this off when you play with a real headset.");

            SubmitOverlayOnRenderThread = config.Bind("Debug", "Submit Overlay On Render Thread", true,
                "Advanced. Sends the UI image to SteamVR from Unity's render thread (correct ordering). Turn off only"
                + " if the game crashes when the SteamVR overlay is used.");
            VerboseLogging = config.Bind("Debug", "Verbose Logging", false,
                "Logs extra detail about every change the plugin makes, and what is under the mouse on every click."
                + " Leave off unless you are diagnosing a problem.");
            // Bound last, right before Migrate reads it. A new file, or one from before this entry
            // existed, reads 0 here, so every migration step is checked.
            _settingsVersion = config.Bind("Debug", "Settings Version", 0,
                "Used by the plugin to update settings saved by older versions. Don't change it.");

            // Must follow all the other Bind calls, because its steps read and write bound entries
            // such as MenuBackdropOpacity.
            Migrate(config);
        }

        /// <summary>
        /// Fills 15 placeholders in order. For example, width 51 and distance 1.2 print as '51°
        /// wide at 1.2 m', and a backdrop of 0.3 prints as '30%'. DLSS prints 'off' when Disable
        /// DLSS is true and 'allowed' otherwise, the reverse of the setting's own value.
        /// </summary>
        public static string Describe()
        {
            return string.Format("UI {0:0}° wide at {1:0.0} m (anchor {2}, height {3:0.00} m), display {4}, darken behind menus {5:0%}, cursor x{6:0.0},"
                + " game window {7} {8} {9:0}° wide aimed {10:0}°, monitor V-Sync off in VR {11}, DLSS {12} (jitter {13}),"
                + " control from VR View {14}",
                PanelWidthDegrees.Value, PanelDistance.Value, Anchor.Value, PanelHeightOffset.Value, DisplayMode.Value,
                MenuBackdropOpacity.Value, CursorScale.Value,
                DesktopViewOn.Value ? "on" : "off", DesktopView.Value, DesktopViewWidth.Value, DesktopViewHeight.Value,
                OnOff(MonitorVSyncOffInVr.Value),
                DisableDlss.Value ? "off" : "allowed", OnOff(DlssCameraJitter.Value), OnOff(ControlFromVrView.Value));
        }

        /// <summary>
        /// Sets the settings the player tweaks in VR back to their defaults and saves the file once.
        /// </summary>
        public static void RestoreVrDefaults()
        {
            // Requires Bind to have run, since the file is reached through the Enabled entry.
            var file = Enabled.ConfigFile;
            // The earlier flag is kept so that a caller who had turned saving off finds it off
            // again afterwards.
            bool wasSaving = file.SaveOnConfigSet;
            // With save-on-set off, the resets below don't each write the whole file; the finally
            // restores the flag and saves once, even if a reset throws.
            file.SaveOnConfigSet = false;
            try
            {
                // Entries not listed here, such as FlipVertically, the other hotkeys and most
                // Fixes switches, keep their values.
                ConfigEntryBase[] vrSettings =
                {
                    DisplayMode, AimWithHead, MenuBackdropOpacity, CursorScale, DesktopViewOn, KeyDesktopView,
                    DesktopViewWhenHeadsetOff, DesktopView, DesktopViewWidth, DesktopViewHeight, ShowFpsCounter,
                    MonitorVSyncOffInVr, DisableDlss, DlssCameraJitter, ControlFromVrView,
                    PanelWidthDegrees, PanelDistance, PanelHeightOffset, Anchor,
                };
                foreach (var entry in vrSettings)
                {
                    // Setting BoxedValue works for any entry type, so one loop resets bools,
                    // floats, enums and keys alike.
                    entry.BoxedValue = entry.DefaultValue;
                }
                // Placements go through their own ResetToDefaults call instead of the loop above.
                LayerPlacement[] placements =
                {
                    PlayerHud, ShipStatus, Objectives, TurretCrosshair, TurretReadouts, WeaponStats, FpsPlacement,
                };
                foreach (var placement in placements)
                {
                    placement.ResetToDefaults();
                }
            }
            finally
            {
                file.SaveOnConfigSet = wasSaving;
                file.Save();
            }
        }

        /// <summary>
        /// Binds the same keys in the given section (five, or four when followsHead is null), so
        /// placements are told apart only by section name. The description is built from what with
        /// its first letter capitalised, so 'the mission objectives' becomes 'The mission
        /// objectives.'; what must be non-empty or what[0] throws.
        /// </summary>
        private static LayerPlacement BindPlacement(ConfigFile config, string section, string title, string what,
            bool? followsHead, float leftRight, float upDown, float distance, float size)
        {
            var follows = followsHead == null
                ? null
                : config.Bind(section, "Follows Your Head", followsHead.Value,
                    "Shows " + what + " locked to your head, so it stays in view wherever you look."
                    + " Off: it stays on the UI screen.");
            // Left/Right and Up/Down are clamped to ±60°, Distance to 0.3–3 m and Size to 0.5–2.
            var left = config.Bind(section, "Left/Right (degrees)", leftRight,
                new ConfigDescription("Where it sits in your view, left (negative) or right (positive).",
                    new AcceptableValueRange<float>(-60f, 60f)));
            var up = config.Bind(section, "Up/Down (degrees)", upDown,
                new ConfigDescription("Where it sits in your view, down (negative) or up (positive).",
                    new AcceptableValueRange<float>(-60f, 60f)));
            var dist = config.Bind(section, "Distance", distance,
                new ConfigDescription("How far in front of your eyes it floats (forwards and backwards), in"
                    + " metres. It is always kept nearer than the UI screen; pieces at the same distance sit on"
                    + " the same plane.", new AcceptableValueRange<float>(0.3f, 3f)));
            var scale = config.Bind(section, "Size", size,
                new ConfigDescription("Its size: 1 is as big as it looks on the UI screen.", new AcceptableValueRange<float>(0.5f, 2f)));
            return new LayerPlacement(title, char.ToUpper(what[0]) + what.Substring(1) + ".", follows, left, up, dist, scale);
        }

        private static string OnOff(bool on)
        {
            return on ? "on" : "off";
        }

        /// <summary>
        /// Brings values saved by older plugin versions up to date. Defaults only reach new installs, so otherwise
        /// a saved old default stays put long after the default moves on.
        /// </summary>
        private static void Migrate(ConfigFile config)
        {
            // A new file also reads 0 here, but its defaults already match, so the steps below
            // change nothing except the stored version.
            int saved = _settingsVersion.Value;
            // A file with a higher stored number, written by a newer version, is also left
            // untouched.
            if (saved >= CurrentSettingsVersion)
            {
                return;
            }

            // The darken fade moved from 0.5 to off; an untouched 0.5 came from an older version.
            if (saved < 2 && MenuBackdropOpacity.Value == 0.5f)
            {
                MenuBackdropOpacity.Value = 0f;
                Log.Info("Settings updated from an older version: Menu Backdrop Opacity 0.5 -> 0 (new default).");
            }

            // At 1 the darken fade read as fully black.
            if (saved < 3 && MenuBackdropOpacity.Value >= 0.95f)
            {
                MenuBackdropOpacity.Value = 0f;
                Log.Info("Settings updated from an older version: Menu Backdrop Opacity 1 -> 0."
                    + " At 100% the world behind menus was completely black.");
            }

            // Two settings no longer exist; their lines are taken off the file.
            if (saved < 4)
            {
                // Both definitions go in one call, so the file is saved at most once for them.
                RemoveObsolete(config, new ConfigDefinition("Performance", "Single-Pass Stereo (Experimental)"),
                    new ConfigDefinition("Fixes", "Show VR View On Desktop"));
            }

            // Stored last, so on later starts Migrate returns at the check above and none of the
            // steps run again.
            _settingsVersion.Value = CurrentSettingsVersion;
        }

        /// <summary>
        /// Takes entries that no longer exist off the config file. BepInEx keeps any line it cannot match to a
        /// setting as "orphaned" and writes those back on every save, so removing a setting is not enough on its own.
        /// </summary>
        private static void RemoveObsolete(ConfigFile config, params ConfigDefinition[] keys)
        {
            try
            {
                // OrphanedEntries is read by reflection through Harmony's AccessTools. If the
                // property isn't found or isn't a dictionary of definitions to strings, nothing is
                // removed.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(config, null) as IDictionary<ConfigDefinition, string>;
                if (orphans == null)
                {
                    return;
                }
                // The keys of removed entries are collected only for the log line.
                var removed = new List<string>();
                foreach (var key in keys)
                {
                    // Matching is by ConfigDefinition, section plus key, so each definition
                    // removes only that one line.
                    if (orphans.Remove(key))
                    {
                        removed.Add(key.Key);
                    }
                }
                // Saving only when something was removed avoids a needless write on starts where
                // no old lines exist.
                if (removed.Count == 0)
                {
                    return;
                }
                // Saved straight away, so the removed lines are gone from disk even before the
                // next setting change.
                config.Save();
                Log.Info("Removed settings that no longer exist from the config file: " + string.Join(", ", removed.ToArray()) + ".");
            }
            catch (Exception ex)
            {
                // A failure here only leaves an old line in the file, so it is logged at verbose
                // level and startup continues.
                Log.Verbose("Could not remove old settings from the config file: " + ex.Message);
            }
        }
    }
}
