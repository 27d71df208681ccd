// Stand-in for the game's own ping and cursor classes (Void Crew's Assembly-CSharp): the ping wheel menu and its
// radial element, ping definitions and targets, the quick ping, the cursor's show sources and the cursor graphic.
// Pings look along the camera's forward (a ray against each PingComponent's sphere) and record the direction.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CG.Input;
using Gameplay;
using ResourceAssets;
using UI.Ping;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The ping wheel: opening it finds each definition's target and shows the wheel and the cursor; closing it pings the selected one.</summary>
public class PingMenu : MonoBehaviour
{
    public PingDefinitionRef[] Pings = new PingDefinitionRef[0];
    private readonly Dictionary<PingDefinition, PingComponent.PingTargetInfo> targets = new Dictionary<PingDefinition, PingComponent.PingTargetInfo>();
    private List<PingDefinition> pingDefs = new List<PingDefinition>();
    private RadialSelectionMenuVE radialMenu;
    private readonly WheelAbility wheel = new WheelAbility();

    public RadialSelectionMenuVE RadialMenu => radialMenu;

    /// <summary>The target the last close pinged (null when the selection had none).</summary>
    public PingComponent.PingTargetInfo SentPing { get; private set; }

    private void Awake()
    {
        UIDocument document = GetComponent<UIDocument>();
        radialMenu = document != null && document.rootVisualElement != null ? document.rootVisualElement.Q<RadialSelectionMenuVE>() : null;
    }

    private void OnDestroy() => InputService.Instance.CursorVisibilityControl.RemoveSource(wheel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        pingDefs = Pings.Where(p => p != null && p.Asset != null).Select(p => p.Asset).ToList();
        targets.Clear();
        for (int i = 0; i < pingDefs.Count; i++)
        {
            PingDefinition definition = pingDefs[i];
            PingComponent item = definition.GetTarget(out Vector3 position);
            targets[definition] = item == null ? null : new PingComponent.PingTargetInfo
            {
                Item = item,
                Position = position,
                PingDefinitionIndex = PingDefinitionContainer.Instance.FindIndexOf(definition)
            };
            if (radialMenu != null && i < radialMenu.manipulators.Count)
            {
                radialMenu.manipulators[i].SetActive(item != null);
            }
        }
        InputService.Instance.CursorVisibilityControl.AddSource(wheel);
        radialMenu?.Display();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        int selected = radialMenu != null ? radialMenu.selectedIndex : -1;
        SentPing = selected >= 0 && selected < pingDefs.Count && targets.TryGetValue(pingDefs[selected], out var info) ? info : null;
        radialMenu?.Hide();
        InputService.Instance.CursorVisibilityControl.RemoveSource(wheel);
    }
}

namespace Gameplay
{
    /// <summary>The ability that holds a wheel open; it is the cursor's show source meanwhile.</summary>
    public class WheelAbility
    {
    }
}

namespace ResourceAssets
{
    public class PingDefinitionContainer
    {
        private static PingDefinitionContainer s_Instance;

        public static PingDefinitionContainer Instance => s_Instance ?? (s_Instance = new PingDefinitionContainer());

        public List<PingDefinition> Definitions { get; } = new List<PingDefinition>();

        public int FindIndexOf(PingDefinition definition) => Definitions.IndexOf(definition);
    }
}

namespace UI.Ping
{
    /// <summary>Something that can be pinged: a sphere of <see cref="Radius"/> around its position.</summary>
    public class PingComponent : MonoBehaviour
    {
        public float Radius = 0.5f;

        public class PingTargetInfo
        {
            public PingComponent Item;
            public Vector3 Position;
            public int PingDefinitionIndex;
        }

        /// <summary>The nearest ping target the ray meets, and where it meets it.</summary>
        internal static PingComponent Raycast(Ray ray, out Vector3 point)
        {
            PingComponent best = null;
            float nearest = float.MaxValue;
            point = Vector3.zero;
            foreach (PingComponent target in FindObjectsOfType<PingComponent>())
            {
                Vector3 toTarget = target.transform.position - ray.origin;
                float along = Vector3.Dot(toTarget, ray.direction);
                if (along <= 0f || along >= nearest || (toTarget - ray.direction * along).sqrMagnitude > target.Radius * target.Radius)
                {
                    continue;
                }
                best = target;
                nearest = along;
                point = ray.origin + ray.direction * along;
            }
            return best;
        }
    }

    public class PingDefinition : ScriptableObject
    {
        /// <summary>The direction of the last search.</summary>
        public Vector3 LastDirection { get; private set; }

        /// <summary>The target along the main camera's forward, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PingComponent GetTarget(out Vector3 position)
        {
            position = Vector3.zero;
            Camera camera = Camera.main;
            if (camera == null)
            {
                return null;
            }
            LastDirection = camera.transform.forward;
            return PingComponent.Raycast(new Ray(camera.transform.position, LastDirection), out position);
        }
    }

    public class PingDefinitionRef
    {
        public PingDefinitionRef(PingDefinition asset)
        {
            Asset = asset;
        }

        public PingDefinition Asset { get; }
    }

    /// <summary>The quick ping: pings what the camera looks at, searching with its <see cref="Definition"/> (which it needs).</summary>
    public class PingAbility
    {
        public PingDefinition Definition;

        /// <summary>The direction of the last search.</summary>
        public Vector3 LastDirection { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PingComponent.PingTargetInfo GetPingInfo()
        {
            PingComponent item = Definition.GetTarget(out Vector3 point);
            LastDirection = Definition.LastDirection;
            return item == null ? null : new PingComponent.PingTargetInfo
            {
                Item = item,
                Position = point,
                PingDefinitionIndex = PingDefinitionContainer.Instance.FindIndexOf(Definition)
            };
        }
    }

    /// <summary>One option of the wheel.</summary>
    public class RadialOptionManipulator : Manipulator
    {
        public bool Enabled;

        public void SetActive(bool active)
        {
            Enabled = active;
            target?.EnableInClassList("radial-option--disabled", !active);
        }

        public void Highlight(bool highlight)
        {
            target?.EnableInClassList("radial-option--highlighted", highlight);
        }

        protected override void RegisterCallbacksOnTarget() { }
        protected override void UnregisterCallbacksFromTarget() { }
    }

    /// <summary>
    /// The wheel: a full-screen element over a full-screen background, darkened by the wheel's style sheet, with its
    /// options round the middle. Hidden until Display.
    /// </summary>
    public class RadialSelectionMenuVE : VisualElement
    {
        private static StyleSheet s_Sheet;

        public List<RadialOptionManipulator> manipulators = new List<RadialOptionManipulator>();
        public int selectedIndex;

        public RadialSelectionMenuVE(int options)
        {
            name = "RadialSelectionMenu";
            style.display = DisplayStyle.None;
            if (s_Sheet == null)
            {
                s_Sheet = ScriptableObject.CreateInstance<StyleSheet>();
                s_Sheet.AddRule("radial-menu__background", s => s.backgroundColor = new Color(0f, 0f, 0f, 0.6f));
            }
            styleSheets.Add(s_Sheet);
            VisualElement background = new VisualElement { name = "Background" };
            background.AddToClassList("radial-menu__background");
            Add(background);
            for (int i = 0; i < options; i++)
            {
                float angle = i * 2f * Mathf.PI / options;
                VisualElement option = new VisualElement { name = "Option" + i };
                option.AddToClassList("radial-option");
                option.style.left = Length.Percent(45f + 15f * Mathf.Sin(angle));
                option.style.top = Length.Percent(45f - 20f * Mathf.Cos(angle));
                option.style.width = Length.Percent(10f);
                option.style.height = Length.Percent(10f);
                option.style.backgroundColor = new Color(0.2f, 0.3f, 0.35f, 0.9f);
                Add(option);
                var manipulator = new RadialOptionManipulator();
                option.AddManipulator(manipulator);
                manipulators.Add(manipulator);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Display() => style.display = DisplayStyle.Flex;

        public void Hide() => style.display = DisplayStyle.None;
    }
}

namespace CG.Input
{
    public class InputService
    {
        private static InputService s_Instance;

        public static InputService Instance => s_Instance ?? (s_Instance = new InputService());

        public CursorVisibilityControl CursorVisibilityControl { get; } = new CursorVisibilityControl();
    }

    /// <summary>Shows the cursor (unlocked) while any source asks for it; otherwise hides and locks it.</summary>
    public class CursorVisibilityControl
    {
        private static readonly Dictionary<object, int> s_showSources = new Dictionary<object, int>();

        /// <summary>Shows the cursor for <paramref name="source"/>; the value kept is the frame it asked.</summary>
        public void AddSource(object source)
        {
            s_showSources[source] = Time.frameCount;
            Apply();
        }

        public void RemoveSource(object source)
        {
            s_showSources.Remove(source);
            Apply();
        }

        public void Apply()
        {
            bool show = s_showSources.Count > 0;
            Cursor.visible = show;
            Cursor.lockState = show ? CursorLockMode.None : CursorLockMode.Locked;
            MouseCursor.UpdateCursorGraphic(show, false);
        }
    }

    /// <summary>The game's cursor image, drawn as the Windows cursor while it is shown.</summary>
    public static class MouseCursor
    {
        private static Texture2D _mouseCursorTexture = Arrow();

        /// <summary>What the Windows cursor shows now (null: hidden).</summary>
        public static Texture2D CursorGraphic { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateCursorGraphic(bool showTexture, bool forceUpdate)
        {
            CursorGraphic = showTexture ? _mouseCursorTexture : null;
        }

        private static Texture2D Arrow()
        {
            const int size = 32;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Rows run bottom-up: the tip is at the top left.
                    int fromTop = size - 1 - y;
                    pixels[y * size + x] = x <= fromTop / 2 ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                }
            }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "MouseCursor" };
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
