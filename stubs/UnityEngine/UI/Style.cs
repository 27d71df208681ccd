// Stand-in for Unity's UI Toolkit styles (UnityEngine.UIElements): the style value types with their conversions,
// the inline style (IStyle) an element keeps, style sheets of class rules, and the resolved style (IResolvedStyle)
// read back from them. A resolved value is the inline value, else the last matching class rule of the sheets on
// the element and its ancestors (nearest first), else the property's initial value. Visibility and opacity cannot
// be set here, so they resolve to Visible and 1. StyleKeyword.Null or Initial removes an inline value; other
// keywords override sheets.
// Stand-in only: a StyleSheet's rules are added with AddRule (the real one is imported from a .uss file).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Values are stored under the name of the IStyle property that set them, taken through
    /// CallerMemberName, so inline styles and the rules made by AddRule use the same keys, and
    /// ResolvedStyle looks them up with those same strings. Each StyleX struct pairs a value with a
    /// StyleKeyword, and a value counts as set only while its keyword is Undefined. A keyword such
    /// as None, stored inline or in a rule, therefore ends the search without a value, and the
    /// initial value is used. Class rules match only the class names on the element itself: sheets
    /// added to ancestors are searched too, but their rules are tested against the element's own
    /// classes.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Absolute }
    public enum FlexDirection { Column, Row }
    public enum Align { Center }
    public enum Justify { Center, FlexEnd }
    public enum Overflow { Hidden }
    public enum WhiteSpace { Normal }
    public enum PickingMode { Position, Ignore }

    internal interface IStyleValue
    {
        StyleKeyword keyword { get; }
    }

    public struct Length
    {
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
    }

    public struct StyleLength : IStyleValue
    {
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    public struct StyleFloat : IStyleValue
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor : IStyleValue
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = Color.clear; this.keyword = keyword; }
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> : IStyleValue where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct StyleBackground : IStyleValue
    {
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
    }

    /// <summary>A background image: one of a texture, render texture, sprite or vector image.</summary>
    public struct Background
    {
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
    }

    public sealed class VectorImage : ScriptableObject { }

    public interface IStyle
    {
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor color { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }

    /// <summary>An element's inline style: the values set through <c>element.style</c>, by property name.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private readonly Dictionary<string, IStyleValue> _values = new Dictionary<string, IStyleValue>();

        private T Get<T>(T unset, [CallerMemberName] string name = null) where T : struct, IStyleValue =>
            _values.TryGetValue(name, out IStyleValue v) ? (T)v : unset;

        private void Set<T>(T value, [CallerMemberName] string name = null) where T : struct, IStyleValue
        {
            if (value.keyword == StyleKeyword.Null || value.keyword == StyleKeyword.Initial) _values.Remove(name);
            else _values[name] = value;
        }

        internal bool Has(string name) => _values.ContainsKey(name);

        /// <summary>The inline value of a property when one is set as a value (not a keyword).</summary>
        internal bool TryGet<T>(string name, out T value) where T : struct, IStyleValue
        {
            bool set = _values.TryGetValue(name, out IStyleValue v) && v.keyword == StyleKeyword.Undefined;
            value = set ? (T)v : default;
            return set;
        }

        private static readonly StyleLength NoLength = StyleKeyword.Null;
        private static readonly StyleFloat NoFloat = StyleKeyword.Null;
        private static readonly StyleColor NoColor = StyleKeyword.Null;

        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(StyleKeyword.Null); set => Set(value); }
        public StyleLength left { get => Get(NoLength); set => Set(value); }
        public StyleLength top { get => Get(NoLength); set => Set(value); }
        public StyleLength right { get => Get(NoLength); set => Set(value); }
        public StyleLength bottom { get => Get(NoLength); set => Set(value); }
        public StyleLength width { get => Get(NoLength); set => Set(value); }
        public StyleLength height { get => Get(NoLength); set => Set(value); }
        public StyleLength minWidth { get => Get(NoLength); set => Set(value); }
        public StyleLength minHeight { get => Get(NoLength); set => Set(value); }
        public StyleLength marginLeft { get => Get(NoLength); set => Set(value); }
        public StyleLength marginTop { get => Get(NoLength); set => Set(value); }
        public StyleLength marginRight { get => Get(NoLength); set => Set(value); }
        public StyleLength marginBottom { get => Get(NoLength); set => Set(value); }
        public StyleLength paddingLeft { get => Get(NoLength); set => Set(value); }
        public StyleLength paddingTop { get => Get(NoLength); set => Set(value); }
        public StyleLength paddingRight { get => Get(NoLength); set => Set(value); }
        public StyleLength paddingBottom { get => Get(NoLength); set => Set(value); }
        public StyleFloat borderLeftWidth { get => Get(NoFloat); set => Set(value); }
        public StyleFloat borderTopWidth { get => Get(NoFloat); set => Set(value); }
        public StyleFloat borderRightWidth { get => Get(NoFloat); set => Set(value); }
        public StyleFloat borderBottomWidth { get => Get(NoFloat); set => Set(value); }
        public StyleColor borderLeftColor { get => Get(NoColor); set => Set(value); }
        public StyleColor borderTopColor { get => Get(NoColor); set => Set(value); }
        public StyleColor borderRightColor { get => Get(NoColor); set => Set(value); }
        public StyleColor borderBottomColor { get => Get(NoColor); set => Set(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(StyleKeyword.Null); set => Set(value); }
        public StyleFloat flexGrow { get => Get(NoFloat); set => Set(value); }
        public StyleFloat flexShrink { get => Get(NoFloat); set => Set(value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(StyleKeyword.Null); set => Set(value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(StyleKeyword.Null); set => Set(value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(StyleKeyword.Null); set => Set(value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(StyleKeyword.Null); set => Set(value); }
        public StyleColor backgroundColor { get => Get(NoColor); set => Set(value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(StyleKeyword.Null); set => Set(value); }
        public StyleColor color { get => Get(NoColor); set => Set(value); }
        public StyleLength fontSize { get => Get(NoLength); set => Set(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(StyleKeyword.Null); set => Set(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(StyleKeyword.Null); set => Set(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(StyleKeyword.Null); set => Set(value); }
    }

    public class StyleSheet : ScriptableObject
    {
        internal readonly List<(string className, InlineStyle values)> Rules = new List<(string, InlineStyle)>();

        /// <summary>Stand-in only: adds the rule <c>.className { ... }</c>, whose values <paramref name="declare"/> sets.</summary>
        public void AddRule(string className, Action<IStyle> declare)
        {
            var values = new InlineStyle();
            declare(values);
            Rules.Add((className, values));
        }
    }

    /// <summary>The style sheets added to an element; they apply to it and its descendants.</summary>
    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement _owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { _owner = owner; }

        public void Add(StyleSheet styleSheet)
        {
            if (!_owner.Sheets.Contains(styleSheet)) _owner.Sheets.Add(styleSheet);
        }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        float borderLeftWidth { get; }
        float borderTopWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        Color borderLeftColor { get; }
        Color borderTopColor { get; }
        Color borderRightColor { get; }
        Color borderBottomColor { get; }
    }

    /// <summary>The computed style of an element: inline values over the style sheets' over the initial ones.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _element;
        internal ResolvedStyle(VisualElement element) { _element = element; }

        /// <summary>
        /// Unlike Unity, where resolvedStyle holds the values computed by the last style and layout
        /// pass, this stub works out each value on every read. A change to a class, an inline value
        /// or a sheet therefore shows at once, without waiting for the next frame.
        /// </summary>
        internal bool TryGet<T>(string name, out T value) where T : struct, IStyleValue
        {
            if (_element.Inline.Has(name)) return _element.Inline.TryGet(name, out value);
            for (VisualElement e = _element; e != null; e = e.hierarchy.parent)
            {
                for (int i = e.Sheets.Count - 1; i >= 0; i--)
                {
                    var rules = e.Sheets[i].Rules;
                    for (int r = rules.Count - 1; r >= 0; r--)
                    {
                        if (_element.ClassListContains(rules[r].className) && rules[r].values.Has(name))
                        {
                            return rules[r].values.TryGet(name, out value);
                        }
                    }
                }
            }
            value = default;
            return false;
        }

        private float FloatOf(string name, float initial) => TryGet(name, out StyleFloat v) ? v.value : initial;
        private Color ColorOf(string name) => TryGet(name, out StyleColor v) ? v.value : Color.clear;

        public DisplayStyle display => TryGet("display", out StyleEnum<DisplayStyle> v) ? v.value : DisplayStyle.Flex;
        public Visibility visibility => Visibility.Visible;
        public float opacity => 1f;
        public Color backgroundColor => ColorOf("backgroundColor");
        public Background backgroundImage => TryGet("backgroundImage", out StyleBackground v) ? v.value : default;
        public float borderLeftWidth => FloatOf("borderLeftWidth", 0f);
        public float borderTopWidth => FloatOf("borderTopWidth", 0f);
        public float borderRightWidth => FloatOf("borderRightWidth", 0f);
        public float borderBottomWidth => FloatOf("borderBottomWidth", 0f);
        public Color borderLeftColor => ColorOf("borderLeftColor");
        public Color borderTopColor => ColorOf("borderTopColor");
        public Color borderRightColor => ColorOf("borderRightColor");
        public Color borderBottomColor => ColorOf("borderBottomColor");
    }
}
