// Stand-in for Unity's UI Toolkit controls and manipulators (UnityEngine.UIElements): TextElement, Label, Button,
// ScrollView, TemplateContainer, BaseField<T> (TextField, Slider, Toggle, DropdownField), Clickable.
// Setting a field's value raises ChangeEvent<T> (when the field is in a panel, as in Unity). A ClickEvent sent to
// an element (or bubbling up from a child) runs the Clickable on it: Button.clicked, and a Toggle flips its value.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        private Clickable _clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => _clickable;
            set
            {
                this.RemoveManipulator(_clickable);
                _clickable = value;
                this.AddManipulator(value);
            }
        }

        public event Action clicked
        {
            add
            {
                if (_clickable == null) clickable = new Clickable(null);
                _clickable.clicked += value;
            }
            remove
            {
                if (_clickable != null) _clickable.clicked -= value;
            }
        }
    }

    public class TemplateContainer : VisualElement { }

    public enum ScrollViewMode { Vertical }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        /// <summary>
        /// The mode argument is ignored, and only the content container is built. Unity's
        /// ScrollView also builds a viewport and scrollers around the content.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode) => hierarchy.Add(_content);

        public override VisualElement contentContainer => _content;
    }

    /// <summary>
    /// This interface is empty here. Unity's version declares value and SetValueWithoutNotify.
    /// </summary>
    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                using (ChangeEvent<TValueType> e = ChangeEvent<TValueType>.GetPooled(_value, value))
                {
                    e.target = this;
                    SetValueWithoutNotify(value);
                    SendEvent(e);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public class TextField : BaseField<string> { }

    /// <summary>A float slider; its value is kept between lowValue and highValue.</summary>
    public class Slider : BaseField<float>
    {
        private float _low, _high = 10f;

        public float lowValue { get => _low; set { _low = value; this.value = base.value; } }
        public float highValue { get => _high; set { _high = value; this.value = base.value; } }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, Mathf.Min(_low, _high), Mathf.Max(_low, _high)); }

        public override void SetValueWithoutNotify(float newValue) =>
            base.SetValueWithoutNotify(Mathf.Clamp(newValue, Mathf.Min(_low, _high), Mathf.Max(_low, _high)));
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() => this.AddManipulator(new Clickable(() => value = !value));
    }

    /// <summary>A dropdown of strings: value is the chosen string, index its place in choices.</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField() => choices = new List<string>();

        public virtual List<string> choices { get; set; }

        public int index
        {
            get => choices != null ? choices.IndexOf(value) : -1;
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        private VisualElement _target;

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();

        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button;
    }

    public abstract class MouseManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();
    }

    /// <summary>Runs <c>clicked</c> when a ClickEvent with one of its activators' buttons reaches its target.</summary>
    public class Clickable : MouseManipulator
    {
        public event Action clicked;

        public Clickable(Action handler)
        {
            clicked = handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        /// <summary>
        /// Only ClickEvent is listened for here. Unity's Clickable tracks pointer or mouse down and
        /// up on its target and fires on release.
        /// </summary>
        protected override void RegisterCallbacksOnTarget() => target.RegisterCallback<ClickEvent>(OnClick);
        protected override void UnregisterCallbacksFromTarget() => target.UnregisterCallback<ClickEvent>(OnClick);

        private void OnClick(ClickEvent e)
        {
            if (activators.Count == 0 || activators.Exists(a => (int)a.button == e.button)) clicked?.Invoke();
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = null;
        }
    }
}
