// Stand-in for Unity's UI Toolkit runtime documents (UnityEngine.UIElements): UIDocument, PanelSettings,
// VisualTreeAsset, RuntimePanelUtils. Each PanelSettings owns one panel, the size of the screen. An enabled
// UIDocument builds a fresh root (a TemplateContainer holding its visualTreeAsset's clone) and adds it to its
// PanelSettings' panel, in the order the documents attach; disabling it takes the root away (rootVisualElement is
// null then). Stand-in only: a VisualTreeAsset is made from a builder, new VisualTreeAsset(root => { ... }),
// which each Instantiate/CloneTree runs on the new container.
using System;

namespace UnityEngine.UIElements
{
    public sealed class UIDocument : MonoBehaviour
    {
        private PanelSettings _panelSettings;
        private VisualTreeAsset _visualTreeAsset;

        public VisualElement rootVisualElement { get; private set; }

        public PanelSettings panelSettings
        {
            get => _panelSettings;
            set
            {
                _panelSettings = value;
                if (rootVisualElement != null) Attach();
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                if (isActiveAndEnabled) Build();
            }
        }

        private void OnEnable() => Build();

        private void OnDisable()
        {
            rootVisualElement?.RemoveFromHierarchy();
            rootVisualElement = null;
        }

        private void Build()
        {
            rootVisualElement?.RemoveFromHierarchy();
            rootVisualElement = new TemplateContainer { name = gameObject.name + "-container" };
            if (_visualTreeAsset != null) _visualTreeAsset.CloneTree(rootVisualElement);
            Attach();
        }

        private void Attach()
        {
            rootVisualElement.RemoveFromHierarchy();
            if (_panelSettings != null) _panelSettings.Panel.visualTree.hierarchy.Add(rootVisualElement);
        }
    }

    public class PanelSettings : ScriptableObject
    {
        private Panel _panel;
        internal Panel Panel => _panel ?? (_panel = new Panel(name + " panel"));

        public float sortingOrder { get; set; }
        public RenderTexture targetTexture { get; set; }
    }

    public class VisualTreeAsset : ScriptableObject
    {
        private readonly Action<VisualElement> _build;

        /// <summary>Stand-in only: the asset's content is whatever <paramref name="build"/> adds to the element it is given.</summary>
        public VisualTreeAsset(Action<VisualElement> build) { _build = build; }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target) => _build?.Invoke(target);
    }

    public static class RuntimePanelUtils
    {
        /// <summary>A screen position (origin top-left) in the panel's coordinates.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            Rect tree = panel.visualTree.worldBound;
            return new Vector2(tree.x + screenPosition.x * tree.width / Mathf.Max(1, Screen.width),
                tree.y + screenPosition.y * tree.height / Mathf.Max(1, Screen.height));
        }
    }
}
