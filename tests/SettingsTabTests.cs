/*
 * Exercises the VR tab the mod adds to the game's Settings menu. It calls the menu's own lifecycle
 * methods (OnInitialize, OnEnter, OnExit, TryRestore) and sends UI Toolkit click events, then
 * reads the rows, the log, the SteamVR overlays and the saved config. OpenVrTab must run before
 * any helper that uses Root, since it is what sets _menu. Rows and buttons are found by their
 * visible text, so changing a label breaks the lookup. Saved parses the config file line by line
 * to see exactly what reached the disk at each step.
 */
using System.IO;
using System.Linq;
using CG.Client;
using UI.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Valve.VR;
using Xunit;

namespace VoidCrewVRUIFix.Tests
{
    /// <summary>The VR tab in the game's Settings menu, key capture and the Modify UI window, driven by the game's calls.</summary>
    public class SettingsTabTests
    {
        /// <summary>
        /// The Settings menu of the current test. Each test builds its own through OpenVrTab, and
        /// Root and the lifecycle calls go through it.
        /// </summary>
        private SettingsUIPanel _menu;

        private VisualElement Root => _menu.GetComponent<UIDocument>().rootVisualElement;

        /// <summary>The game builds its Settings menu, opens it and the player clicks the VR header.</summary>
        private VisualElement OpenVrTab()
        {
            _menu = GameScene.BuildSettingsMenu();
            _menu.OnInitialize();
            _menu.OnEnter();
            // The VR header is clicked as a player would, and the panel is then looked up by name
            // in the same document.
            Click(Root.Q("VoidCrewVRUIFix_VRTab"));
            return Root.Q("VoidCrewVRUIFix_VRSettingsPanel");
        }

        private static void Click(VisualElement element)
        {
            // The event comes from UI Toolkit's pool and is released by the using block. Its
            // target is set before sending so the element's click handlers receive it.
            using (ClickEvent click = ClickEvent.GetPooled())
            {
                click.target = element;
                element.SendEvent(click);
            }
        }

        /// <summary>
        /// Single throws when no row, or more than one row, has the label, so a missing or
        /// duplicated row fails right here.
        /// </summary>
        private static T Row<T>(VisualElement within, string label) where T : SettingEntryVE =>
            within.Query<T>().ToList().Single(row => row.Q<Label>("SettingsLabel").text == label);

        private static Button KeyButton(VisualElement panel) => Row<SettingEntryVE>(panel, "SHOW GAME ON MONITOR KEY").Q<Button>("KeyBindButton");

        /// <summary>
        /// Unlike Row, duplicate texts are allowed here: the earliest button with that text wins.
        /// </summary>
        private static Button Button(VisualElement within, string text) => within.Query<Button>().ToList().First(b => b.text == text);

        /// <summary>The value saved in the file for the section's key.</summary>
        private static string Saved(string file, string section, string key)
        {
            // Tracks the current section from each [Header] line and returns the text after 'key =
            // '. For example, under [Aiming], 'Aim With Your Head = false' yields 'false'. A key
            // found only under another section gives null.
            string current = null;
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
            }
            return null;
        }

        /// <summary>A copy of the HUD piece's head-locked overlay as SteamVR holds it now.</summary>
        private static SteamVrOverlay Overlay(string id) => SteamVrHost.GetOverlay("voidcrew.vruifix." + id);

        /// <summary>
        /// The desktop view hotkey as written in the [Hotkeys] section, the value the key-capture
        /// tests check.
        /// </summary>
        private static string SavedHotkey() => Saved(Host.ConfigPath, "Hotkeys", "Desktop View On/Off");

        [Fact]
        public void TheVrTabFollowsGraphicsWithEveryRowAndSavesWhatTheRowsChange()
        {
            Host.Start();
            VisualElement panel = OpenVrTab();

            var tabs = Root.Q<UI.Core.TabsRibbon>();
            // The VR tab sits third, between GRAPHICS and AUDIO, and its panel is the third child
            // of the tab container, matching the header order.
            Assert.Equal(new[] { "GENERAL", "GRAPHICS", "VR", "AUDIO" }, tabs.Headers.Select(h => ((Label)h).text));
            Assert.Same(panel, tabs.TabContainer.hierarchy[2]);
            Assert.Equal(DisplayStyle.Flex, panel.resolvedStyle.display);
            Assert.NotNull(panel.Q<Button>("VoidCrewVRUIFix_ModifyUiButton"));
            // Every row label in order; adding, removing or reordering a row must update this
            // list.
            Assert.Equal(new[]
            {
                "VR ON / OFF (THIS SESSION)", "VR SYSTEM (NEEDS RESTART)", "UI SHOWN AS", "AIM WITH YOUR HEAD",
                "DARKEN WORLD BEHIND MENUS", "VR MOUSE POINTER SIZE", "KEEP HORIZON LEVEL (UUVR)", "SHOW GAME ON MONITOR",
                "SHOW GAME ON MONITOR KEY", "SHOW GAME ON MONITOR WHEN HEADSET IS OFF", "MONITOR WINDOW SHOWS",
                "MONITOR WINDOW VIEW WIDTH", "MONITOR WINDOW VIEW HEIGHT", "FPS COUNTER IN HEADSET", "MONITOR V-SYNC OFF IN VR",
                "ALLOW DLSS (EXPERIMENTAL, NEEDS RESTART)", "SHARPER DLSS (CAMERA JITTER)", "TESTING: CONTROL FROM STEAMVR VR VIEW",
            }, panel.Query<SettingEntryVE>().ToList().Select(row => row.Q<Label>("SettingsLabel").text));

            Row<BooleanSettingsEntryVE>(panel, "AIM WITH YOUR HEAD").Q<Toggle>().value = false;
            // 2.34 comes out as 2.3 in both the file and the log.
            Row<SliderFloatSettingEntryVE>(panel, "VR MOUSE POINTER SIZE").slider.value = 2.34f;
            // Index 2 is the in-game panel option: it is shown as 'Drawn into the game image' and
            // saved as InGamePanel.
            Row<DropdownSettingEntryVE>(panel, "UI SHOWN AS").Q<DropdownField>().index = 2;
            // This row is inverted on disk: unticking 'allow DLSS' saves Disable DLSS = true.
            Row<BooleanSettingsEntryVE>(panel, "ALLOW DLSS (EXPERIMENTAL, NEEDS RESTART)").Q<Toggle>().value = false;
            EngineHost.RunFrames(90);

            Assert.Equal("false", Saved(Host.ConfigPath, "Aiming", "Aim With Your Head"));
            Assert.Equal("2.3", Saved(Host.ConfigPath, "Cursor", "Cursor Scale"));
            Assert.Equal("InGamePanel", Saved(Host.ConfigPath, "General", "UI Display Mode"));
            Assert.Equal("true", Saved(Host.ConfigPath, "Fixes", "Disable DLSS"));
            Assert.Contains("VR tab: VR MOUSE POINTER SIZE set to 2.3.", Host.Log);
            Assert.Contains("VR tab: UI SHOWN AS set to Drawn into the game image.", Host.Log);
            Assert.Contains("VR UI is shown with the in-game panel", Host.Log);
        }

        [Fact]
        public void RestoreOnTheVrTabAsksThenResetsAndSavesOnceWhileOtherTabsLeaveItToTheGame()
        {
            Host.Start();
            VisualElement panel = OpenVrTab();
            Toggle aim = Row<BooleanSettingsEntryVE>(panel, "AIM WITH YOUR HEAD").Q<Toggle>();
            aim.value = false;
            Settings.PanelDistance.Value = 2.5f;
            Settings.PlayerHud.LeftRight.Value = 20f;
            string fileWhileResetting = null;
            // Copies the file at the moment the panel distance resets, to show whether saving
            // happened during the reset.
            Settings.PanelDistance.SettingChanged += (sender, args) => fileWhileResetting = File.ReadAllText(Host.ConfigPath);

            // On the VR tab, Restore asks first: a popup opens, the menu is not marked restored,
            // and the file is unchanged.
            _menu.TryRestore();
            Assert.Equal("RESTORE VR SETTINGS?", MenuScreenController.Instance.PopupTitle);
            Assert.False(_menu.Restored);
            Assert.Equal("false", Saved(Host.ConfigPath, "Aiming", "Aim With Your Head"));

            // Confirming resets every VR entry, including those set outside the tab such as the
            // panel distance and the HUD offset.
            MenuScreenController.Instance.Confirm();
            // Saving is held while the entries reset: the file still had the earlier reset's old value.
            Assert.Contains("Aim With Your Head = false", fileWhileResetting);
            Assert.Equal("true", Saved(Host.ConfigPath, "Aiming", "Aim With Your Head"));
            // 1.2 and -8 are the defaults read back from the file after the reset.
            Assert.Equal("1.2", Saved(Host.ConfigPath, "UI Panel", "Distance"));
            Assert.Equal("-8", Saved(Host.ConfigPath, "Player HUD", "Left/Right (degrees)"));
            Assert.True(aim.value);
            Assert.Contains("VR tab: RESTORE put the VR settings", Host.Log);
            // Saving on each change is back on.
            Row<SliderFloatSettingEntryVE>(panel, "VR MOUSE POINTER SIZE").slider.value = 3f;
            Assert.Equal("3", Saved(Host.ConfigPath, "Cursor", "Cursor Scale"));

            // On another tab, TryRestore goes straight to the game's own restore: no popup, and
            // Restored is set.
            Click(Root.Q("GENERALHeader"));
            _menu.TryRestore();
            Assert.True(_menu.Restored);
            Assert.Null(MenuScreenController.Instance.PopupTitle);
        }

        [Fact]
        public void OpeningTheMenuAgainReReadsTheRowsAndClosesTheModifyUiWindow()
        {
            Host.Start();
            VisualElement panel = OpenVrTab();
            Click(Root.Q("VoidCrewVRUIFix_ModifyUiButton"));
            // These settings change behind the menu while the Modify UI window is open.
            Settings.AimWithHead.Value = false;
            Settings.DesktopView.Value = DesktopViewMode.UiOnly;
            Settings.KeyDesktopView.Value = Key.F10;

            // Closing and reopening the menu must re-read every row from the settings and close
            // the Modify UI window.
            _menu.OnExit();
            _menu.OnEnter();
            Assert.False(Row<BooleanSettingsEntryVE>(panel, "AIM WITH YOUR HEAD").Q<Toggle>().value);
            Assert.Equal("UI only", Row<DropdownSettingEntryVE>(panel, "MONITOR WINDOW SHOWS").Q<DropdownField>().value);
            Assert.Equal("F10", KeyButton(panel).text);
            Assert.Equal(DisplayStyle.None, Root.Q("VoidCrewVRUIFix_ModifyUiWindow").resolvedStyle.display);
        }

        [Fact]
        public void TheKeyRowSavesTheNextKeyPressedWithoutFiringThatKeysHotkey()
        {
            Host.Start();
            Button key = KeyButton(OpenVrTab());
            Assert.Equal("F11", key.text);

            // Clicking starts capture and shows PRESS A KEY. F8, the recentre key, is then taken
            // as the new binding and saved, and its own hotkey does not fire.
            Click(key);
            Assert.Equal("PRESS A KEY", key.text);
            Host.Press(Key.F8);
            Assert.Equal("F8", key.text);
            Assert.Equal("F8", SavedHotkey());
            Assert.Contains("Hotkey 'Desktop View On/Off' set to F8 (saved to the config).", Host.Log);
            Assert.DoesNotContain("recentred", Host.Log);

            // After capture has ended, F8 fires the new binding and turns the monitor picture off.
            Host.Press(Key.F8);
            Assert.Contains("[F8] Game picture on the monitor turned off", Host.Log);
        }

        [Fact]
        public void EscapeKeepsTheKeyDeleteClearsItAndASecondClickCancels()
        {
            Host.Start();
            Button key = KeyButton(OpenVrTab());

            // Escape ends capture without changing the key.
            Click(key);
            Host.Press(Key.Escape);
            Assert.Equal("F11", key.text);
            Assert.Equal("F11", SavedHotkey());

            Click(key);
            // Delete clears the key, which is shown as NONE and saved as None.
            Host.Press(Key.Delete);
            Assert.Equal("NONE", key.text);
            Assert.Equal("None", SavedHotkey());

            // A second click, one frame later, cancels capture, so the later F5 press is not
            // bound.
            Click(key);
            EngineHost.RunFrame();
            Click(key);
            Assert.Equal("NONE", key.text);
            Host.Press(Key.F5);
            Assert.Equal("None", SavedHotkey());
        }

        [Fact]
        public void TheKeyCaptureGivesUpAfterTenSecondsOrWhenItsRowIsHidden()
        {
            Host.Start();
            Button key = KeyButton(OpenVrTab());

            Click(key);
            // A single 10.1 s frame passes the ten-second limit, so capture ends and F5 is
            // ignored. The frame time is reset right after.
            EngineHost.FrameTime = 10.1f;
            EngineHost.RunFrame();
            EngineHost.FrameTime = 1f / 90f;
            Assert.Equal("F11", key.text);
            Host.Press(Key.F5);
            Assert.Equal("F11", SavedHotkey());

            Click(key);
            // Switching to the GENERAL tab hides the key row, so after one frame capture has ended
            // and F5 is ignored again.
            Click(Root.Q("GENERALHeader"));
            EngineHost.RunFrame();
            Assert.Equal("F11", key.text);
            Host.Press(Key.F5);
            Assert.Equal("F11", SavedHotkey());
        }

        [Fact]
        public void ModifyUiEditsTheChosenPieceResetsOnlyItAndClosesWithDone()
        {
            Host.Start();
            OpenVrTab();
            Click(Root.Q("VoidCrewVRUIFix_ModifyUiButton"));
            VisualElement window = Root.Q("VoidCrewVRUIFix_ModifyUiWindow");
            Assert.Equal(DisplayStyle.Flex, window.resolvedStyle.display);

            // The UI screen is chosen first; its rows edit the panel's settings.
            Row<BooleanSettingsEntryVE>(window, "FOLLOWS YOUR HEAD").Q<Toggle>().value = true;
            Assert.Equal("Head", Saved(Host.ConfigPath, "UI Panel", "Anchor"));
            EngineHost.RunFrames(2);
            // While the window is open the HUD pieces' overlays are shown, and a piece not being
            // edited is at 0.45 alpha.
            Assert.True(Overlay("hud").Shown && Overlay("shipstatus").Shown);
            Assert.Equal(0.45f, Overlay("hud").Alpha, 2);

            Click(Button(window, "PLAYER HUD"));
            // 20.4 on the slider is saved as 20. Choosing the player HUD makes it the full-alpha
            // piece, while the ship status stays at 0.45.
            Row<SliderFloatSettingEntryVE>(window, "LEFT / RIGHT").slider.value = 20.4f;
            EngineHost.RunFrames(2);
            Assert.Equal(1f, Overlay("hud").Alpha, 2);
            Assert.Equal(0.45f, Overlay("shipstatus").Alpha, 2);
            // The layers keep the placements of the process' first start, whose file this is.
            string hudFile = HudLayers.PlayerHud.Placement.LeftRight.ConfigFile.ConfigFilePath;
            Assert.Equal("20", Saved(hudFile, "Player HUD", "Left/Right (degrees)"));

            // Reset puts only this piece back to -8, in the file and on the slider; the panel's
            // Anchor stays Head.
            Click(Button(window, "RESET THIS PIECE"));
            Assert.Equal("-8", Saved(hudFile, "Player HUD", "Left/Right (degrees)"));
            Assert.Equal(-8f, Row<SliderFloatSettingEntryVE>(window, "LEFT / RIGHT").slider.value);
            Assert.Equal("Head", Saved(Host.ConfigPath, "UI Panel", "Anchor"));
            Assert.Contains("Modify UI: player hud reset to its defaults.", Host.Log);

            // DONE hides the window, and two frames later the HUD overlays are hidden too.
            Click(Button(window, "DONE"));
            EngineHost.RunFrames(2);
            Assert.Equal(DisplayStyle.None, window.resolvedStyle.display);
            Assert.False(Overlay("shipstatus").Shown);
        }

        [Fact]
        public void ModifyUiClosesWhenTheMenuIsCoveredOrItsPanelIsGone()
        {
            Host.Start();
            OpenVrTab();
            Click(Root.Q("VoidCrewVRUIFix_ModifyUiButton"));
            EngineHost.RunFrames(2);
            Assert.True(Overlay("shipstatus").Shown);

            // Leaving the menu closes the window and hides the overlays within two frames.
            _menu.OnExit();
            EngineHost.RunFrames(2);
            Assert.Equal(DisplayStyle.None, Root.Q("VoidCrewVRUIFix_ModifyUiWindow").resolvedStyle.display);
            Assert.False(Overlay("shipstatus").Shown);

            _menu.OnEnter();
            Click(Root.Q("VoidCrewVRUIFix_VRTab"));
            Click(Root.Q("VoidCrewVRUIFix_ModifyUiButton"));
            EngineHost.RunFrames(2);
            Assert.True(Overlay("shipstatus").Shown);
            // After the window is reopened, the menu's object is destroyed; three frames later the
            // overlays are hidden.
            Object.Destroy(_menu.gameObject);
            EngineHost.RunFrames(3);
            Assert.False(Overlay("shipstatus").Shown);
        }
    }
}
