/*
 * Builds the six head-up layers once and keeps them in static properties and in All, in a fixed
 * order. Each layer gets an id, its placement from Settings, a label, a share vector and where its
 * content comes from. UiToolkitHudLayer takes named sources with element names, and UguiHudLayer
 * takes child paths under the turret screen plus a fixed canvas size. OverlayKey builds each
 * layer's key from the same prefix that FpsOverlayKey uses, followed by the layer's Id.
 */
using HarmonyLib;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// The game's head-up screens, each a layer with its own configurable placement:
    ///
    /// - Player HUD: the local player's panel, keybinds and class ability.
    /// - Ship status: the ship info.
    /// - Objectives: the mission list.
    /// - Turret crosshair and turret readouts: pieces of the turret screen.
    /// - Weapon stats: the weapon modifiers.
    /// </summary>
    internal static class HudLayers
    {
        /// <summary>
        /// Uses the same prefix as OverlayKey, so a layer with the id fps would get this same key.
        /// </summary>
        public const string FpsOverlayKey = "voidcrew.vruifix.fps";

        public static HudLayer PlayerHud { get; private set; }
        public static HudLayer ShipStatus { get; private set; }
        public static HudLayer Objectives { get; private set; }

        public static HudLayer TurretCrosshair { get; private set; }
        public static HudLayer TurretReadouts { get; private set; }
        public static HudLayer WeaponStats { get; private set; }

        /// <summary>
        /// Starts as an empty array rather than null, so callers can loop over it before Create
        /// runs, and Create treats a non-empty array as already built.
        /// </summary>
        public static HudLayer[] All { get; private set; } = new HudLayer[0];

        public static void Create()
        {
            // On a second call this returns early, keeping the existing layer instances instead of
            // building new ones.
            if (All.Length != 0)
            {
                return;
            }

            PlayerHud = new UiToolkitHudLayer("hud", Settings.PlayerHud, "HUD",
                new Vector2(0.27f, 0.20f),
                new[]
                {
                    new UiToolkitSource("UI.MainHUD.PlayerHUD",
                        new[] { "LocalPlayerContainer", "KeybindsContainer" }),
                    new UiToolkitSource("ClassAbilityDisplay", new[] { "ClassAbilityContainer" })
                });

            ShipStatus = new UiToolkitHudLayer("shipstatus", Settings.ShipStatus, "SHIP",
                new Vector2(0.17f, 0.09f),
                new[] { new UiToolkitSource("UI.MainHUD.ShipInfoHUD", new[] { "ShipInfo" }) });

            Objectives = new UiToolkitHudLayer("objectives", Settings.Objectives, "OBJECTIVES",
                new Vector2(0.18f, 0.22f),
                new[] { new UiToolkitSource("MissionListUIController", new[] { "MissionListContainer" }) });

            // A non-zero fixed canvas size: whenever any listed piece draws, the layer's bounds
            // become 780 by 440 scaled by the canvas, centred on the screen. Paths with slashes
            // are looked up below the turret screen.
            TurretCrosshair = new UguiHudLayer("crosshair", Settings.TurretCrosshair, "CROSSHAIR",
                new Vector2(0.40f, 0.40f),
                new[] { "_HitReticle", "_FeederRenderer", "_WeaponControlFrameAnimation",
                        "_WeaponControlStatRenderer", "_IndependentTurretHealth",
                        "_MagazineRenderer/HeatSinkMagazineGizmo/_EmergencyCooling_CycleThroughChildren",
                        "Fluff and flavor" },
                new Vector2(780f, 440f));
            // Vector2.zero turns the fixed size off, so this layer's bounds are the measured union
            // of its pieces' visible graphics.
            TurretReadouts = new UguiHudLayer("turrethud", Settings.TurretReadouts, "TURRET",
                new Vector2(0.48f, 0.11f),
                new[] { "_MagazineRenderer/HeatSinkMagazineGizmo/TemperatureBar",
                        "_MagazineRenderer/HeatSinkMagazineGizmo/_HeatSinkWarningBarGroup",
                        "_MagazineRenderer/PowerDrainMagazineGizmo/ChargeBar",
                        "_MagazineRenderer/BulletMagazineGizmo_AmmoInfo",
                        "_MagazineRenderer/BatteryMagazineGizmo",
                        "_MagazineRenderer/WeaponDataGizmo",
                        "_WeaponControlRelativeDirection" },
                Vector2.zero);
            WeaponStats = new UiToolkitHudLayer("weaponstats", Settings.WeaponStats, "STATS",
                new Vector2(0.15f, 0.30f),
                new[] { new UiToolkitSource("UI.PilotHUD.WeaponHUD", new[] { "ModifierContainer" }) });

            // Assigned last, so if a constructor above throws, All stays empty and the next Create
            // call builds everything again.
            All = new[] { PlayerHud, ShipStatus, Objectives, TurretCrosshair, TurretReadouts, WeaponStats };
        }

        public static string OverlayKey(HudLayer layer)
        {
            // For example, ShipStatus with id shipstatus gets voidcrew.vruifix.shipstatus.
            return "voidcrew.vruifix." + layer.Id;
        }
    }
}
