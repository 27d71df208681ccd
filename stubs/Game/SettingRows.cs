// Stand-in for the game's own Settings-menu rows and UI helpers (Void Crew's Assembly-CSharp): setting values,
// the rows that show them (a label named SettingsLabel, a tooltip box, an input column with the row's widget),
// tooltips, the element factory, click and sound helpers, the view event bus. A widget's value change sets the
// row's setting, which raises OnValueChanged. Sounds are not played here.
using System;
using System.Collections.Generic;
using System.Globalization;
using UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI
{
    public class DefaultableLocalizedString
    {
        public string FallBackString;
    }

    public class ViewEventBus
    {
        public static ViewEventBus Instance { get; } = new ViewEventBus();

        /// <summary>An element whose text needs localising went into a panel.</summary>
        public readonly ViewEvent<VisualElement, IPanel> VEUpdatedInPanel = new ViewEvent<VisualElement, IPanel>();
    }

    /// <summary>Nothing subscribes to it here, so publishing does nothing.</summary>
    public class ViewEvent<T1, T2>
    {
        public void Publish(T1 first, T2 second)
        {
        }
    }
}

namespace UI.Core
{
    public static class VEFactoryHelper
    {
        /// <summary>A new element with the name and classes, added to <paramref name="parent"/>.</summary>
        public static T SetupVE<T>(VisualElement parent, string name, params string[] classes) where T : VisualElement, new()
        {
            T element = new T { name = name };
            foreach (string className in classes)
            {
                element.AddToClassList(className);
            }
            parent?.Add(element);
            return element;
        }
    }

    public static class ClickableExtensions
    {
        /// <summary>Adds the clickable, answering the one mouse button.</summary>
        public static void AddUnfilteredClickable(this VisualElement element, Clickable clickable, MouseButton button)
        {
            clickable.activators.Clear();
            clickable.activators.Add(new ManipulatorActivationFilter { button = button });
            element.AddManipulator(clickable);
        }
    }
}

namespace UI.Core.Audio
{
    public enum AudioTableType
    {
        UI
    }

    public class UIAudioEventRef
    {
        public enum ESoundType
        {
            Hover,
            Click,
            OnMouseOver,
            OnMouseClick
        }
    }

    /// <summary>Gives elements the game's UI sounds. This machine plays no audio, so nothing is registered.</summary>
    public static class UIAudioProvider
    {
        public static void AddSound(VisualElement element, UIAudioEventRef.ESoundType type, string table) { }

        public static void AddSound(VisualElement element, UIAudioEventRef.ESoundType type, string table, AudioTableType tableType) { }

        public static void AddSounds(VisualElement element, string table) { }
    }
}

namespace UI.Settings
{
    public interface ISetting
    {
    }

    /// <summary>A setting value between bounds; SetValue with silent true (a load, not the player) raises nothing.</summary>
    public abstract class RangeSetting<T> : ISetting where T : IComparable<T>
    {
        protected RangeSetting(T value, T min, T max, bool persistent)
        {
            Min = min;
            Max = max;
            Value = Clamp(value);
        }

        public T Value { get; private set; }
        public T Min { get; }
        public T Max { get; }

        public event Action<T> OnValueChanged;

        public void SetValue(T value, bool silent)
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(value, Value))
            {
                return;
            }
            Value = value;
            if (!silent)
            {
                OnValueChanged?.Invoke(value);
            }
        }

        private T Clamp(T value) => value.CompareTo(Min) < 0 ? Min : value.CompareTo(Max) > 0 ? Max : value;
    }

    public class IntSetting : RangeSetting<int>
    {
        public IntSetting(int value, int min, int max, bool persistent) : base(value, min, max, persistent) { }
    }

    public class FloatSetting : RangeSetting<float>
    {
        public FloatSetting(float value, float min, float max, bool persistent) : base(value, min, max, persistent) { }
    }

    /// <summary>A choice from a list of strings; OnValueChanged gives the chosen string.</summary>
    public class StringListSetting : ISetting
    {
        public StringListSetting(List<string> options, int index, bool persistent)
        {
            Options = options;
            Index = Mathf.Clamp(index, 0, options.Count - 1);
        }

        public List<string> Options { get; }
        public int Index { get; private set; }
        public string Value => Index >= 0 && Index < Options.Count ? Options[Index] : null;

        public event Action<string> OnValueChanged;

        public void SetValue(int index, bool silent)
        {
            index = Mathf.Clamp(index, 0, Options.Count - 1);
            if (index == Index)
            {
                return;
            }
            Index = index;
            if (!silent)
            {
                OnValueChanged?.Invoke(Value);
            }
        }
    }

    public static class SettingsTooltipsList
    {
        public static readonly Dictionary<string, DefaultableLocalizedString> Tooltips = new Dictionary<string, DefaultableLocalizedString>();
    }

    /// <summary>One row of a settings panel: its name column (SettingsLabel and the tooltip box) and its input column.</summary>
    public class SettingEntryVE : VisualElement
    {
        public VisualElement inputContainer;
        public VisualElement activeElement;
        protected ISetting Setting;
        private Label _tooltip;

        public SettingEntryVE()
        {
            AddToClassList("settings-entry");
            SetupContainers();
        }

        public string SettingName { get; set; }

        protected virtual void SetupContainers()
        {
            VisualElement nameColumn = VEFactoryHelper.SetupVE<VisualElement>(this, "NameContainer", "settings-entry__name");
            VEFactoryHelper.SetupVE<Label>(nameColumn, "SettingsLabel", "settings-entry__label");
            _tooltip = VEFactoryHelper.SetupVE<Label>(nameColumn, "SettingsTooltip", "settings-entry__tooltip");
            _tooltip.style.display = DisplayStyle.None;
            inputContainer = VEFactoryHelper.SetupVE<VisualElement>(this, "InputContainer", "settings-entry__input");
        }

        public virtual void Init(ISetting setting)
        {
            Setting = setting;
            Reload();
        }

        public virtual void Reload() { }

        /// <summary>Puts the tooltip text kept for <paramref name="settingName"/> in the row's tooltip box.</summary>
        public void AddOrUpdateTooltip(string settingName)
        {
            _tooltip.text = SettingsTooltipsList.Tooltips.TryGetValue(settingName, out DefaultableLocalizedString text) && text != null
                ? text.FallBackString
                : "";
        }
    }

    /// <summary>An on/off row: a Toggle over a 0..1 IntSetting.</summary>
    public class BooleanSettingsEntryVE : SettingEntryVE
    {
        private Toggle _toggle;

        protected override void SetupContainers()
        {
            base.SetupContainers();
            AddToClassList("settings-entry-type__boolean");
            _toggle = VEFactoryHelper.SetupVE<Toggle>(inputContainer, "SettingsToggle", "settings-toggle");
            _toggle.RegisterValueChangedCallback(e =>
            {
                EnableInClassList("settings-toggle__true", e.newValue);
                EnableInClassList("settings-toggle__false", !e.newValue);
                (Setting as IntSetting)?.SetValue(e.newValue ? 1 : 0, false);
            });
            activeElement = _toggle;
        }

        public override void Reload()
        {
            if (Setting is IntSetting setting)
            {
                _toggle.SetValueWithoutNotify(setting.Value != 0);
            }
        }
    }

    /// <summary>A slider row over a FloatSetting, with the value shown beside the slider.</summary>
    public class SliderFloatSettingEntryVE : SettingEntryVE
    {
        public enum NumberDisplayMode
        {
            Normal,
            Integer,
            Percentile,
            NonlocalizedFloat,
            NoDecimal2
        }

        public Slider slider;
        private Label _valueLabel;

        public NumberDisplayMode DisplayMode { get; set; }
        /// <summary>The number format of the shown value.</summary>
        public string ValueCulture { get; set; } = "0.##";
        public float LowValue { get => slider.lowValue; set => slider.lowValue = value; }
        public float HighValue { get => slider.highValue; set => slider.highValue = value; }

        protected override void SetupContainers()
        {
            base.SetupContainers();
            AddToClassList("settings-entry-type__slider");
            slider = VEFactoryHelper.SetupVE<Slider>(inputContainer, "SettingsSlider", "settings-slider");
            _valueLabel = VEFactoryHelper.SetupVE<Label>(inputContainer, "SettingsSliderValue", "settings-slider__value");
            slider.RegisterValueChangedCallback(e =>
            {
                ShowValue(e.newValue);
                (Setting as FloatSetting)?.SetValue(e.newValue, false);
            });
            activeElement = slider;
        }

        public override void Reload()
        {
            if (Setting is FloatSetting setting)
            {
                slider.SetValueWithoutNotify(setting.Value);
                ShowValue(slider.value);
            }
        }

        private void ShowValue(float value)
        {
            bool percent = DisplayMode == NumberDisplayMode.Percentile;
            _valueLabel.text = (percent ? value * 100f : value).ToString(ValueCulture, CultureInfo.InvariantCulture) + (percent ? "%" : "");
        }
    }

    /// <summary>A dropdown row over a StringListSetting.</summary>
    public class DropdownSettingEntryVE : SettingEntryVE
    {
        private DropdownField _dropdown;

        protected override void SetupContainers()
        {
            base.SetupContainers();
            AddToClassList("settings-entry-type__dropdown");
            _dropdown = VEFactoryHelper.SetupVE<DropdownField>(inputContainer, "SettingsDropdown", "settings-dropdown");
            _dropdown.RegisterValueChangedCallback(e =>
            {
                if (Setting is StringListSetting setting)
                {
                    setting.SetValue(setting.Options.IndexOf(e.newValue), false);
                }
            });
            activeElement = _dropdown;
        }

        public override void Reload()
        {
            if (Setting is StringListSetting setting)
            {
                _dropdown.choices = setting.Options;
                _dropdown.SetValueWithoutNotify(setting.Value);
            }
        }
    }
}
