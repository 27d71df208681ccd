// Stand-in only (no such class in the game): lays out the game's objects as its scenes and prefabs would, for the
// example and the tests. Every UI Toolkit document shares one PanelSettings (one screen-sized panel).
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Client;
using CG.Client.Player.HUD;
using CG.Client.Player.Interactions;
using CG.Client.Ship.Modules.Mediators;
using CG.Client.UI.Terminals;
using CG.Game.Player;
using Gameplay.CompositeWeapons;
using Gameplay.Terminals;
using Opsive.Shared.Input;
using ResourceAssets;
using UI.MainHUD;
using UI.Ping;
using UI.PilotHUD;
using UI.Settings;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.Video;

public static class GameScene
{
    private static PanelSettings s_PanelSettings;

    /// <summary>The HUD hosts' named elements: left, top, width and height in % of the screen.</summary>
    private static readonly Dictionary<Type, (string Name, float Left, float Top, float Width, float Height)[]> HudLayouts =
        new Dictionary<Type, (string, float, float, float, float)[]>
        {
            [typeof(PlayerHUD)] = new[] { ("LocalPlayerContainer", 2f, 78f, 18f, 18f), ("KeybindsContainer", 2f, 70f, 18f, 7f) },
            [typeof(ClassAbilityDisplay)] = new[] { ("ClassAbilityContainer", 21f, 86f, 6f, 10f) },
            [typeof(ShipInfoHUD)] = new[] { ("ShipInfo", 2f, 3f, 16f, 8f) },
            [typeof(MissionListUIController)] = new[] { ("MissionListContainer", 81f, 20f, 17f, 25f) },
            [typeof(WeaponHUD)] = new[] { ("ModifierContainer", 84f, 50f, 14f, 28f) },
        };

    /// <summary>The turret screen's pieces: path, centre offset from the screen's middle and size, in pixels.</summary>
    private static readonly (string Path, float X, float Y, float Width, float Height)[] TurretPieces =
    {
        ("_HitReticle", 0f, 0f, 64f, 64f),
        ("_FeederRenderer", -300f, 0f, 40f, 300f),
        ("_WeaponControlFrameAnimation", 0f, 0f, 700f, 400f),
        ("_WeaponControlStatRenderer", 300f, 0f, 40f, 300f),
        ("_IndependentTurretHealth", 0f, -180f, 300f, 20f),
        ("_MagazineRenderer/HeatSinkMagazineGizmo/_EmergencyCooling_CycleThroughChildren", 0f, 150f, 200f, 24f),
        ("Fluff and flavor", 0f, 190f, 400f, 20f),
        ("_MagazineRenderer/HeatSinkMagazineGizmo/TemperatureBar", -500f, -470f, 300f, 24f),
        ("_MagazineRenderer/HeatSinkMagazineGizmo/_HeatSinkWarningBarGroup", -500f, -440f, 300f, 20f),
        ("_MagazineRenderer/PowerDrainMagazineGizmo/ChargeBar", -150f, -470f, 300f, 24f),
        ("_MagazineRenderer/BulletMagazineGizmo_AmmoInfo", 150f, -470f, 200f, 40f),
        ("_MagazineRenderer/BatteryMagazineGizmo", 350f, -470f, 160f, 40f),
        ("_MagazineRenderer/WeaponDataGizmo", 550f, -470f, 240f, 40f),
        ("_WeaponControlRelativeDirection", 0f, -400f, 120f, 60f),
    };

    /// <summary>The panel settings every game document uses.</summary>
    public static PanelSettings PanelSettings
    {
        get
        {
            if (s_PanelSettings == null)
            {
                s_PanelSettings = ScriptableObject.CreateInstance<PanelSettings>();
                s_PanelSettings.name = "GamePanelSettings";
            }
            return s_PanelSettings;
        }
    }

    /// <summary>The local player, with the camera brain on <paramref name="camera"/>'s object.</summary>
    public static LocalPlayer SpawnPlayer(Camera camera)
    {
        if (camera.GetComponent<CinemachineBrainUpdater>() == null)
        {
            camera.gameObject.AddComponent<CinemachineBrainUpdater>();
        }
        GameObject player = new GameObject("LocalPlayer");
        player.AddComponent<PlayerInput>();
        player.AddComponent<RaycastHandler>();
        return player.AddComponent<LocalPlayer>();
    }

    /// <summary>A turret chair whose turret stands 2 m above it: mount, pivot, scope and the scope's feed camera (not rendered).</summary>
    public static TurretChair BuildTurret(Vector3 position, Quaternion rotation)
    {
        TurretChair chair = new GameObject("TurretChair").AddComponent<TurretChair>();
        chair.transform.position = position;
        chair.transform.rotation = rotation;
        CompositeWeaponModule module = Child<CompositeWeaponModule>(chair.transform, "Turret", new Vector3(0f, 2f, 0f));
        Transform mount = Child<Transform>(module.transform, "Mount", Vector3.zero);
        WeaponPivot pivot = Child<WeaponPivot>(mount, "Pivot", new Vector3(0f, 0.5f, 0f));
        WeaponScope scope = Child<WeaponScope>(pivot.transform, "Scope", new Vector3(0f, 0.3f, 0.5f));
        scope.ControlFeedCamera = Child<Camera>(scope.transform, "FeedCamera", Vector3.zero);
        scope.ControlFeedCamera.enabled = false;
        module.ActiveOutsideElementCollection = new CompositeWeaponModule.CompositeWeaponOutsideElements { Pivot = pivot, Scope = scope };
        chair.Turret = module;
        return chair;
    }

    /// <summary>The ping wheel with one option per definition (added to the game's definition container).</summary>
    public static PingMenu BuildPingMenu(params PingDefinition[] definitions)
    {
        foreach (PingDefinition definition in definitions)
        {
            if (!PingDefinitionContainer.Instance.Definitions.Contains(definition))
            {
                PingDefinitionContainer.Instance.Definitions.Add(definition);
            }
        }
        GameObject menu = new GameObject("PingMenu");
        UIDocument document = menu.AddComponent<UIDocument>();
        document.panelSettings = PanelSettings;
        document.visualTreeAsset = new VisualTreeAsset(root => root.Add(new RadialSelectionMenuVE(definitions.Length)));
        PingMenu pingMenu = menu.AddComponent<PingMenu>();
        pingMenu.Pings = definitions.Select(d => new PingDefinitionRef(d)).ToArray();
        return pingMenu;
    }

    /// <summary>A terminal whose 0.8 x 0.45 m screen is at the position, facing along the rotation (the viewer looks along its forward).</summary>
    public static TerminalScreen BuildTerminal(Vector3 screenPosition, Quaternion screenRotation)
    {
        TerminalScreen terminal = new GameObject("Terminal").AddComponent<TerminalScreen>();
        terminal.worldSpaceUI = WorldScreen(terminal.transform, screenPosition, screenRotation);
        return terminal;
    }

    /// <summary>A ship terminal: the same screen, below its worldUiPanel.</summary>
    public static TerminalModuleMediator BuildShipTerminal(Vector3 screenPosition, Quaternion screenRotation)
    {
        TerminalModuleMediator terminal = new GameObject("ShipTerminal").AddComponent<TerminalModuleMediator>();
        terminal.worldUiPanel = Child<Transform>(terminal.transform, "WorldUiPanel", Vector3.zero);
        WorldScreen(terminal.worldUiPanel, screenPosition, screenRotation);
        return terminal;
    }

    /// <summary>The Settings menu (call OnInitialize once, as the game does), and the menu controller if there is none.</summary>
    public static SettingsUIPanel BuildSettingsMenu()
    {
        if (MenuScreenController.Instance == null)
        {
            new GameObject("MenuScreenController").AddComponent<MenuScreenController>();
        }
        GameObject menu = new GameObject("SettingsMenu");
        menu.AddComponent<UIDocument>().panelSettings = PanelSettings;
        return menu.AddComponent<SettingsUIPanel>();
    }

    /// <summary>
    /// A UI Toolkit HUD host (PlayerHUD, ClassAbilityDisplay, ShipInfoHUD, MissionListUIController or WeaponHUD) with its
    /// named elements on screen, each a dark box holding a label.
    /// </summary>
    public static T BuildHud<T>() where T : MonoBehaviour
    {
        var layout = HudLayouts[typeof(T)];
        GameObject host = new GameObject(typeof(T).Name);
        UIDocument document = host.AddComponent<UIDocument>();
        document.panelSettings = PanelSettings;
        document.visualTreeAsset = new VisualTreeAsset(root =>
        {
            foreach (var (name, left, top, width, height) in layout)
            {
                VisualElement element = new VisualElement { name = name };
                element.style.left = Length.Percent(left);
                element.style.top = Length.Percent(top);
                element.style.width = Length.Percent(width);
                element.style.height = Length.Percent(height);
                element.style.backgroundColor = new Color(0.05f, 0.1f, 0.12f, 0.6f);
                element.Add(new Label(name));
                root.Add(element);
            }
        });
        return host.AddComponent<T>();
    }

    /// <summary>The turret screen on its own screen-space overlay canvas: every piece a RawImage, under a dark border.</summary>
    public static HUD_WeaponControlScreen BuildTurretScreen()
    {
        GameObject canvas = new GameObject("HUD_WeaponControl", typeof(RectTransform));
        canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        RectTransform screen = Node(canvas.transform, "HUD_WeaponControlScreen");
        RectTransform border = Node(screen, "_Border");
        border.gameObject.AddComponent<RawImage>().color = new Color(0f, 0f, 0f, 0.8f);
        border.gameObject.AddComponent<CanvasGroup>();
        border.gameObject.AddComponent<WeaponControlScreenBorder>();
        foreach (var (path, x, y, width, height) in TurretPieces)
        {
            RectTransform piece = screen;
            foreach (string part in path.Split('/'))
            {
                piece = piece.Find(part) as RectTransform ?? Node(piece, part);
            }
            piece.anchorMin = piece.anchorMax = new Vector2(0.5f, 0.5f);
            piece.anchoredPosition = new Vector2(x, y);
            piece.sizeDelta = new Vector2(width, height);
            piece.gameObject.AddComponent<RawImage>().color = new Color(0.6f, 0.9f, 1f, 0.9f);
        }
        return screen.gameObject.AddComponent<HUD_WeaponControlScreen>();
    }

    /// <summary>The intro video's switcher with its VideoPlayer; it plays when it starts (the next frame).</summary>
    public static VideoSwitcher BuildIntroVideo()
    {
        return new GameObject("IntroVideo", typeof(VideoPlayer)).AddComponent<VideoSwitcher>();
    }

    private static WorldSpaceUI WorldScreen(Transform parent, Vector3 position, Quaternion rotation)
    {
        WorldSpaceUI screen = Child<WorldSpaceUI>(parent, "WorldSpaceUI", Vector3.zero);
        screen.transform.position = position;
        screen.transform.rotation = rotation;
        screen.transform.localScale = new Vector3(0.8f, 0.45f, 1f);
        return screen;
    }

    private static T Child<T>(Transform parent, string name, Vector3 localPosition) where T : Component
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return typeof(T) == typeof(Transform) ? (T)(Component)child.transform : child.AddComponent<T>();
    }

    /// <summary>A child RectTransform stretched over its parent.</summary>
    private static RectTransform Node(Transform parent, string name)
    {
        RectTransform node = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        node.SetParent(parent, false);
        node.anchorMin = Vector2.zero;
        node.anchorMax = Vector2.one;
        node.offsetMin = node.offsetMax = Vector2.zero;
        return node;
    }
}
