// Stand-in for the game's own Settings menu (Void Crew's Assembly-CSharp): the menu behaviour with its UIDocument,
// the tab ribbon and the menu controller's confirmation popup. OnInitialize builds the menu's tree from its
// visualTreeAsset (tabs General, Graphics and Audio, each panel below a wrapper in the ribbon's tab container);
// selecting a header shows the panel at that index. Stand-in only: MenuScreenController.Confirm() answers the popup.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Input;
using UI;
using UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace CG.Client
{
    public class MenuScreenController : MonoBehaviour
    {
        private Action _confirm;

        public static MenuScreenController Instance { get; private set; }

        /// <summary>The popup waiting for an answer (null title: none).</summary>
        public string PopupTitle { get; private set; }

        private void Awake() => Instance = this;

        public void ShowConfirmationPopup(string title, string text, Action confirm)
        {
            PopupTitle = title;
            _confirm = confirm;
        }

        /// <summary>Stand-in only: the player confirms the popup.</summary>
        public void Confirm()
        {
            Action confirm = _confirm;
            _confirm = null;
            PopupTitle = null;
            confirm?.Invoke();
        }
    }
}

namespace UI.Core
{
    /// <summary>Tab headers over a tab container; the header at an index selects the container's child at that index.</summary>
    public class TabsRibbon : VisualElement
    {
        public TabsRibbon()
        {
            AddToClassList("tabs-ribbon");
            HeaderContainer = VEFactoryHelper.SetupVE<VisualElement>(this, "TabHeaders", "tabs-header-container");
            HeaderContainer.style.height = Length.Percent(8f);
            TabContainer = VEFactoryHelper.SetupVE<VisualElement>(this, "TabContainer", "tabs-container");
            TabContainer.style.top = Length.Percent(10f);
        }

        public List<VisualElement> Headers { get; } = new List<VisualElement>();
        public VisualElement HeaderContainer { get; }
        public VisualElement TabContainer { get; }
        public bool SpacingObjects { get; set; } = true;

        public void SelectHeader(int index)
        {
            for (int i = 0; i < Headers.Count; i++)
            {
                Headers[i].EnableInClassList("tabs-header__selected", i == index);
            }
            for (int i = 0; i < TabContainer.hierarchy.childCount; i++)
            {
                TabContainer.hierarchy[i].style.display = i == index ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        internal void AddTab(string title, VisualElement tab)
        {
            if (SpacingObjects && Headers.Count > 0)
            {
                VEFactoryHelper.SetupVE<VisualElement>(HeaderContainer, "SpacingObject", "tabs-spacing-object");
            }
            Label header = VEFactoryHelper.SetupVE<Label>(HeaderContainer, title + "Header", "tabs-header");
            header.text = title;
            header.AddManipulator(new Clickable(() => SelectHeader(Headers.IndexOf(header))));
            Headers.Add(header);
            TabContainer.Add(tab);
        }
    }
}

namespace UI.Settings
{
    /// <summary>The Settings menu: hidden until OnEnter, which shows it with the cursor; OnExit hides it again.</summary>
    public class SettingsUIPanel : MonoBehaviour
    {
        /// <summary>Stand-in: set when TryRestore restored the game's own settings.</summary>
        public bool Restored { get; private set; }

        private VisualElement Root => GetComponent<UIDocument>().rootVisualElement;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInitialize()
        {
            GetComponent<UIDocument>().visualTreeAsset = new VisualTreeAsset(Build);
            Root.style.display = DisplayStyle.None;
            Root.Q<TabsRibbon>()?.SelectHeader(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnter()
        {
            Root.style.display = DisplayStyle.Flex;
            foreach (SettingEntryVE row in Root.Query<SettingEntryVE>().ToList())
            {
                row.Reload();
            }
            InputService.Instance.CursorVisibilityControl.AddSource(this);
        }

        public void OnExit()
        {
            Root.style.display = DisplayStyle.None;
            InputService.Instance.CursorVisibilityControl.RemoveSource(this);
        }

        private void OnDestroy() => InputService.Instance.CursorVisibilityControl.RemoveSource(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryRestore()
        {
            Restored = true;
        }

        /// <summary>The menu's tree, as its visualTreeAsset holds it.</summary>
        private static void Build(VisualElement root)
        {
            VisualElement screen = VEFactoryHelper.SetupVE<VisualElement>(root, "SettingsScreen", "settings-screen");
            screen.style.backgroundColor = new Color(0.02f, 0.03f, 0.04f, 0.92f);
            TabsRibbon tabs = VEFactoryHelper.SetupVE<TabsRibbon>(screen, "SettingsTabs");

            ScrollView general = Panel(tabs, "GENERAL", "General");
            general.Add(Row(new BooleanSettingsEntryVE(), "SHOW SUBTITLES", "Shows subtitles for voice lines.", new IntSetting(1, 0, 1, true)));
            SliderFloatSettingEntryVE fov = new SliderFloatSettingEntryVE();
            fov.slider.lowValue = 60f;
            fov.slider.highValue = 110f;
            general.Add(Row(fov, "FIELD OF VIEW", "The camera's vertical field of view.", new FloatSetting(80f, 60f, 110f, true)));
            general.Add(Row(new DropdownSettingEntryVE(), "LANGUAGE", "The language of the game's texts.",
                new StringListSetting(new List<string> { "English", "Deutsch", "Français" }, 0, true)));

            var upscalers = new List<string> { "None" };
            if (SettingUpscaling.SupportsDLSS()) upscalers.Add("DLSS");
            if (SettingUpscaling.SupportsFSR3()) upscalers.Add("FSR3");
            ScrollView graphics = Panel(tabs, "GRAPHICS", "Graphics");
            graphics.Add(Row(new DropdownSettingEntryVE(), "UPSCALING", "Renders at a lower resolution and upscales the picture.",
                new StringListSetting(upscalers, 0, true)));

            Panel(tabs, "AUDIO", "Audio");
        }

        private static ScrollView Panel(TabsRibbon tabs, string title, string id)
        {
            VisualElement tab = new VisualElement { name = id + "Tab" };
            ScrollView panel = new ScrollView(ScrollViewMode.Vertical) { name = id + "SettingsPanel" };
            panel.AddToClassList("settings-panel");
            tab.Add(panel);
            tabs.AddTab(title, tab);
            return panel;
        }

        private static SettingEntryVE Row(SettingEntryVE row, string label, string tooltip, ISetting setting)
        {
            row.SettingName = label;
            row.Q<Label>("SettingsLabel").text = label;
            SettingsTooltipsList.Tooltips[label] = new DefaultableLocalizedString { FallBackString = tooltip };
            row.AddOrUpdateTooltip(label);
            row.Init(setting);
            return row;
        }
    }
}
