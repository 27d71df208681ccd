/*
 * Starts the plugin under BepInEx. Awake sets up logging, binds the settings and then runs a chain
 * of named steps: resolve UUVR and log versions, apply the Harmony game patches, log the hotkeys,
 * and create a hidden GameObject that survives scene loads and carries the VR UI runtime
 * component. Each step runs through Step, which turns an exception into a logged error and a false
 * result, so later steps still run when an earlier one fails. Update then watches the runtime
 * object and recreates it if it disappears while the plugin is running.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(UuvrCompat.UuvrGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.user.voidcrew.vruifix";
        public const string Name = "Void Crew VR UI Fix";
        public const string Version = "3.14.1";

        private GameObject _runtime;
        private bool _running;

        private void Awake()
        {
            // Logging is set up first so every later failure, including an unreadable settings
            // file, can be reported.
            Log.Init(Logger);

            try
            {
                Settings.Bind(Config);
            }
            catch (Exception ex)
            {
                // Without bound settings every static entry in Settings stays null, so nothing
                // else may run; this return leaves the plugin inactive.
                Log.Error(Name + " " + Version + " could not read its settings file (" + Config.ConfigFilePath
                    + "), so it is not running. Delete that file and start the game again. Details: " + ex);
                return;
            }

            if (!Settings.Enabled.Value)
            {
                Log.Info(Name + " " + Version + " is turned off in its config (General > Enabled).");
                return;
            }

            Step("Reading UUVR and the plugin settings", () =>
            {
                UuvrCompat.Resolve();
                Log.Info(Name + " " + Version
                    + " | Unity " + Application.unityVersion
                    + " | " + SystemInfo.graphicsDeviceType
                    + " | UUVR " + UuvrCompat.Version + (UuvrCompat.Installed
                        ? " (VR API " + UuvrCompat.VrApi + ", camera tracking " + UuvrCompat.CameraTracking + ")"
                        : string.Empty)
                    + " | BepInEx " + typeof(BaseUnityPlugin).Assembly.GetName().Version
                    + ", Harmony " + typeof(Harmony).Assembly.GetName().Version);
                Log.Info("VR settings loaded from " + Config.ConfigFilePath + ": " + Settings.Describe() + ".");

                // The return below only leaves this step's lambda; the patch, hotkey and runtime
                // steps after it still run.
                if (!UuvrCompat.Installed)
                {
                    Log.Warn("UUVR is not installed, so the game will not run in VR and this plugin will stay idle."
                        + " Install UUVR for Void Crew with Rai Pal.");
                    return;
                }

                // The && short-circuits, so UuvrCompat.ApplyDefaults is only called on the first
                // start, when no config file existed before Settings.Bind.
                if (Settings.FirstStart && UuvrCompat.ApplyDefaults(false))
                {
                    Log.Info("First start with the plugin: UUVR now uses OpenVR (SteamVR), so the UI is shown as a"
                        + " sharp SteamVR overlay. Settings > VR > VR system changes it back.");
                }
            });
            Step("Applying the game patches", () => GamePatches.Apply(new Harmony(Guid)));
            Step("Listing the hotkeys", () => Log.Info("Hotkeys: "
                + Settings.KeyRecenter.Value + " recentre UI, "
                + Settings.KeyDiagnostics.Value + " diagnostics, "
                + Settings.KeyDisplayMode.Value + " switch UI display, "
                + Settings.KeyFlip.Value + " flip UI, "
                + Settings.KeyDesktopView.Value + " monitor picture on/off."));
            // Only the runtime step's result sets _running; failures in the earlier steps are
            // logged but don't stop it.
            _running = Step("Starting the VR UI runtime", CreateRuntime);

            if (_running)
            {
                Log.Info(Name + " " + Version + " is running.");
            }
        }

        private void Update()
        {
            // Unity's overloaded == treats a destroyed GameObject as null, so this catches the
            // game destroying it. If recreating fails, _running becomes false and no retry is made
            // on later frames.
            if (_running && _runtime == null)
            {
                Log.Warn("The plugin's runtime object was destroyed by the game; recreating it.");
                _running = Step("Restarting the VR UI runtime", CreateRuntime);
            }
        }

        /// <summary>
        /// Each part of the plugin is its own step. A failure is logged with the step's name and the plugin
        /// carries on, so one broken part doesn't stop the rest (and the log says what failed).
        /// </summary>
        private static bool Step(string what, Action step)
        {
            try
            {
                step();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(what + " failed, so part of the plugin may not work."
                    + " Please send BepInEx\\LogOutput.log with a bug report. Details: " + ex);
                return false;
            }
        }

        private void CreateRuntime()
        {
            // DontDestroyOnLoad keeps the object across scene loads, and HideAndDontSave keeps it
            // out of the hierarchy and out of saved scenes.
            _runtime = new GameObject("VoidCrewVRUIFix");
            DontDestroyOnLoad(_runtime);
            _runtime.hideFlags = HideFlags.HideAndDontSave;
            _runtime.AddComponent<VrUiRuntime>();
        }
    }
}
