// Stand-in for Unity's UI Toolkit element tree (UnityEngine.UIElements): VisualElement with its hierarchy, classes,
// inline style, panel, queries (Q/Query) and event callbacks. The tree is kept as Unity keeps it; layout is not
// Unity's flexbox but this simple rule:
//   * every element is placed inside its parent's worldBound by its own inline style: left/top/right/bottom/
//     width/height in px or % of the parent's size. An unset width spans the parent between left and right (0 when
//     unset); with a width set and no left, right places it from the parent's right edge. Height works the same
//     with top/bottom. Flex flow, position, margins, padding and borders move nothing, so siblings overlap.
//   * a panel's visualTree is the screen's size at (0,0) (Screen.width x Screen.height), so a UIDocument's root,
//     a child of the visualTree, fills its panel. A tree that is not in a panel lays out in a 0x0 rectangle.
// Events are dispatched at once to the target and then up through its ancestors (every event bubbles), and only
// while the target is in a panel, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private List<(Type type, Delegate callback, Action<EventBase> invoke)> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            _callbacks = _callbacks ?? new List<(Type, Delegate, Action<EventBase>)>();
            if (!_callbacks.Exists(c => c.type == typeof(TEventType) && c.callback.Equals(callback)))
            {
                _callbacks.Add((typeof(TEventType), callback, e => callback((TEventType)e)));
            }
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            _callbacks?.RemoveAll(c => c.type == typeof(TEventType) && c.callback.Equals(callback));
        }

        internal void Invoke(EventBase e)
        {
            if (_callbacks == null) return;
            foreach (var c in _callbacks.ToArray())
            {
                if (c.type == e.GetType()) c.invoke(e);
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>A runtime panel: the screen-sized tree the documents of one PanelSettings are drawn in.</summary>
    internal sealed class Panel : IPanel
    {
        internal Panel(string name)
        {
            visualTree = new VisualElement { name = name, pickingMode = PickingMode.Ignore, OwnPanel = this };
        }

        public VisualElement visualTree { get; }

        /// <summary>The topmost element under the point: later children are above earlier ones and their parent.</summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        private static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
            {
                VisualElement hit = Pick(e.hierarchy[i], point);
                if (hit != null) return hit;
            }
            bool pickable = e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible;
            return pickable && e.worldBound.Contains(point) ? e : null;
        }
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private VisualElement _parent, _logicalParent;
        private ResolvedStyle _resolved;
        internal readonly InlineStyle Inline = new InlineStyle();
        internal readonly List<StyleSheet> Sheets = new List<StyleSheet>();
        internal Panel OwnPanel;

        public string name { get; set; } = "";
        public PickingMode pickingMode { get; set; }
        public IStyle style => Inline;
        public IResolvedStyle resolvedStyle => _resolved ?? (_resolved = new ResolvedStyle(this));
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        /// <summary>The logical parent: for an element added to a ScrollView, the ScrollView, not its content container.</summary>
        public VisualElement parent => _logicalParent;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;

        public IPanel panel
        {
            get
            {
                VisualElement e = this;
                while (e._parent != null) e = e._parent;
                return e.OwnPanel;
            }
        }

        // The children of the content container, as Unity's VisualElement.Add/Insert/IndexOf/childCount see them.
        public void Add(VisualElement child) => Insert(contentContainer.hierarchy.childCount, child);
        public void Insert(int index, VisualElement child)
        {
            contentContainer.hierarchy.Insert(index, child);
            child._logicalParent = this;
        }
        public int IndexOf(VisualElement element) => contentContainer.hierarchy.IndexOf(element);
        public int childCount => contentContainer.hierarchy.childCount;

        public void Clear()
        {
            foreach (VisualElement child in contentContainer._children.ToArray()) child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            _parent?._children.Remove(this);
            _parent = _logicalParent = null;
        }

        public void BringToFront() => Move(true);
        public void SendToBack() => Move(false);

        private void Move(bool front)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(front ? _parent._children.Count : 0, this);
        }

        public IEnumerable<string> GetClasses() => _classes.ToArray();
        public void AddToClassList(string className)
        {
            if (!_classes.Contains(className)) _classes.Add(className);
        }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        /// <summary>The element's rectangle in panel coordinates (see the layout rule at the top of this file).</summary>
        public Rect worldBound
        {
            get
            {
                Rect outer = _parent != null ? _parent.worldBound
                    : OwnPanel != null ? new Rect(0f, 0f, Screen.width, Screen.height) : default;
                Axis(outer.x, outer.width, Inline.left, Inline.right, Inline.width, out float x, out float w);
                Axis(outer.y, outer.height, Inline.top, Inline.bottom, Inline.height, out float y, out float h);
                return new Rect(x, y, w, h);
            }
        }

        private static void Axis(float start, float size, StyleLength near, StyleLength far, StyleLength length, out float pos, out float extent)
        {
            float? a = Px(near, size), b = Px(far, size), l = Px(length, size);
            extent = l ?? size - (a ?? 0f) - (b ?? 0f);
            pos = start + (a ?? (b.HasValue && l.HasValue ? size - b.Value - l.Value : 0f));
        }

        private static float? Px(StyleLength s, float parentSize)
        {
            if (s.keyword != StyleKeyword.Undefined) return null;
            return s.value.unit == LengthUnit.Percent ? parentSize * s.value.value / 100f : s.value.value;
        }

        /// <summary>Dispatches the event to its target (this element if none is set) and then up its ancestors.</summary>
        public void SendEvent(EventBase e)
        {
            if (e == null || panel == null) return;
            if (e.target == null) e.target = this;
            for (VisualElement current = e.target as VisualElement ?? this; current != null; current = current._parent)
            {
                current.Invoke(e);
            }
        }

        public struct Hierarchy
        {
            private readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }

            public VisualElement parent => _owner._parent;
            public int childCount => _owner._children.Count;
            public VisualElement this[int key] => _owner._children[key];
            public int IndexOf(VisualElement element) => _owner._children.IndexOf(element);
            public void Add(VisualElement child) => Insert(_owner._children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == _owner) throw new ArgumentException("Cannot insert an element into itself");
                if (child._parent == _owner && _owner._children.IndexOf(child) < index) index--;
                child.RemoveFromHierarchy();
                _owner._children.Insert(index, child);
                child._parent = child._logicalParent = _owner;
            }
        }
    }

    /// <summary>The element query: matches by type, name and classes, the element itself first, then depth-first.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string[] _classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            _root = root;
            _name = name;
            _classes = classes ?? Array.Empty<string>();
        }

        public List<T> ToList()
        {
            var found = new List<T>();
            Collect(_root, found, false);
            return found;
        }

        public T First()
        {
            var found = new List<T>();
            Collect(_root, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        private void Collect(VisualElement e, List<T> found, bool firstOnly)
        {
            if (e is T match && (_name == null || e.name == _name) && Array.TrueForAll(_classes, e.ClassListContains))
            {
                found.Add(match);
                if (firstOnly) return;
            }
            for (int i = 0; i < e.hierarchy.childCount && !(firstOnly && found.Count > 0); i++)
            {
                Collect(e.hierarchy[i], found, firstOnly);
            }
        }
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes).First();
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => e.Query<T>(name, classes).First();
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, classes);
    }
}
