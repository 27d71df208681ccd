/*
 * Connects this plugin to another VR plugin, UUVR, which it reaches only through reflection and by
 * name, and drives the VR UI on every frame. UuvrCompat finds UUVR's assembly once and reads or
 * writes its config entries. It also switches off UUVR's UI manager and helper cameras, and reads
 * the rotations UUVR aims its cameras with. VrUiRuntime wires the capture callbacks in Awake and
 * starts capture, the before-render hook and an end-of-frame coroutine in OnEnable. Tick then
 * notices VR starting or stopping, and while VR is on it runs Maintain every half second and keeps
 * a UI display started. OnBeforeRender feeds the display the camera pose each frame, and the
 * end-of-frame loop submits the finished image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using Object = UnityEngine.Object;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Every access to UUVR goes through string names and reflection, so the class keeps working,
    /// with features dropping out, when the assembly or any looked-up type or field is absent.
    /// </summary>
    internal static class UuvrCompat
    {
        /// <summary>
        /// Key looked up in BepInEx's Chainloader.PluginInfos to read the installed version.
        /// </summary>
        public const string UuvrGuid = "raicuparta.uuvr-modern";

        /// <summary>
        /// Set to true by either the chainloader entry or the assembly lookup, and never set back
        /// to false.
        /// </summary>
        public static bool Installed { get; private set; }
        public static string Version { get; private set; } = "not installed";
        /// <summary>
        /// Set before any lookup, so Resolve searches only on its first call; the types and field
        /// found then are reused afterwards.
        /// </summary>
        private static bool _resolved;

        private static Type _vrUiManagerType;
        private static Type _vrCameraType;
        private static FieldInfo _childCameraField;
        private static Type _configType;
        /// <summary>
        /// UUVR's ModConfiguration.Instance, fetched lazily in GetEntry and cached only once it is
        /// non-null, so a missing instance is looked for again on the next call.
        /// </summary>
        private static object _config;

        public static int DisabledUiManagers { get; private set; }
        public static int DisabledHelperCameras { get; private set; }

        private static bool _hooked;
        /// <summary>
        /// The camera the cached helper was last resolved for; ViewHelper looks the helper up again
        /// when a different camera is passed.
        /// </summary>
        private static Camera _viewCamera;
        private static Camera _viewHelper;
        /// <summary>
        /// Unscaled time before which a helper that was not found is not searched for again.
        /// </summary>
        private static float _nextViewLookup;

        public static string Mode => _hooked ? "hooked into UUVR's start-up" : "searching the scene twice a second";

        public static string VrApi => GetSetting("PreferredVrApi") ?? "?";
        public static string CameraTracking => GetSetting("CameraTracking") ?? "?";
        public static string UiPatchMode => GetSetting("PreferredUiPatchMode") ?? "?";

        /// <summary>
        /// Safe to call from every entry point, since after the first call it returns at once.
        /// </summary>
        public static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;

            if (Chainloader.PluginInfos.TryGetValue(UuvrGuid, out PluginInfo info))
            {
                Installed = true;
                Version = info.Metadata.Version.ToString();
            }

            // Matches the assembly by its simple name "Uuvr". If only the chainloader entry is
            // found, Installed is true but every type below stays null.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Uuvr");
            if (assembly == null) return;
            Installed = true;

            _vrUiManagerType = assembly.GetType("Uuvr.VrUi.VrUiManager");
            _vrCameraType = assembly.GetType("Uuvr.VrCamera.VrCamera");
            _configType = assembly.GetType("Uuvr.ModConfiguration");
            // _childCamera is a private field, hence AccessTools rather than plain reflection.
            if (_vrCameraType != null) _childCameraField = AccessTools.Field(_vrCameraType, "_childCamera");

            if (_vrUiManagerType == null)
                Log.Warn("UUVR's UI manager type was not found. UUVR's own UI handling cannot be turned off and may conflict with this plugin.");
            if (_childCameraField == null)
                Log.Verbose("UUVR's helper camera field was not found; helper cameras will be left alone.");
        }

        /// <summary>
        /// Returns the entry's boxed value as text, or null when the setting cannot be reached. A
        /// bool entry gives "True" or "False", which is why callers compare against those strings.
        /// </summary>
        public static string GetSetting(string fieldName)
        {
            ConfigEntryBase entry = GetEntry(fieldName);
            return entry?.BoxedValue?.ToString();
        }

        /// <summary>
        /// Converts the text to the entry's own type with BepInEx's TOML converter (for example
        /// "False" to a bool false, or "OpenVr" to the enum) and assigns it through BoxedValue.
        /// </summary>
        public static bool SetSetting(string fieldName, string value)
        {
            ConfigEntryBase entry = GetEntry(fieldName);
            if (entry == null)
            {
                Log.Warn("Could not change UUVR's '" + fieldName + "' setting (not found in this UUVR version).");
                return false;
            }
            entry.BoxedValue = TomlTypeConverter.ConvertToValue(value, entry.SettingType);
            Log.Info("Changed UUVR's '" + entry.Definition.Key + "' setting to " + value + ".");
            return true;
        }

        /// <summary>
        /// Switches UUVR's preferred VR API to OpenVR and, when asked, turns off its horizon
        /// alignment. Returns whether any setting was changed.
        /// </summary>
        public static bool ApplyDefaults(bool horizonToo)
        {
            // Without UUVR there are no settings to change.
            if (!Installed) return false;
            bool changed = false;
            string api = GetSetting("PreferredVrApi");
            // A null result means the setting does not exist, and it is then left alone rather
            // than created.
            if (api != null && api != "OpenVr") changed |= SetSetting("PreferredVrApi", "OpenVr");
            if (horizonToo && GetSetting("AlignCameraToHorizon") == "True")
                changed |= SetSetting("AlignCameraToHorizon", "False");
            return changed;
        }

        /// <summary>
        /// Walks UuvrCore, then its live instance, then its _vrTogglerManager field, then that
        /// object's ToggleVr method. If any link in the chain is missing, nothing is invoked and
        /// false is returned.
        /// </summary>
        public static bool ToggleVr()
        {
            Resolve();
            // UuvrCore is looked for in the same assembly as ModConfiguration, so this needs the
            // config type to have resolved.
            Type core = _configType != null ? _configType.Assembly.GetType("Uuvr.UuvrCore") : null;
            Object coreInstance = core != null ? Object.FindObjectOfType(core) : null;
            FieldInfo managerField = core != null ? AccessTools.Field(core, "_vrTogglerManager") : null;
            object manager = coreInstance != null && managerField != null ? managerField.GetValue(coreInstance) : null;
            MethodInfo toggle = manager != null ? AccessTools.Method(manager.GetType(), "ToggleVr") : null;
            if (toggle == null) return false;
            toggle.Invoke(manager, null);
            return true;
        }

        /// <summary>
        /// Any reflection failure, including one inside Resolve, is swallowed and turned into null.
        /// GetSetting and SetSetting therefore treat a broken lookup exactly like a setting this
        /// UUVR version lacks.
        /// </summary>
        private static ConfigEntryBase GetEntry(string fieldName)
        {
            try
            {
                Resolve();
                if (_configType == null) return null;
                if (_config == null)
                {
                    FieldInfo instance = AccessTools.Field(_configType, "Instance");
                    _config = instance != null ? instance.GetValue(null) : null;
                    if (_config == null) return null;
                }
                FieldInfo field = AccessTools.Field(_configType, fieldName);
                return field != null ? field.GetValue(_config) as ConfigEntryBase : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// After this call, Maintain stops searching on every call and searches only when
        /// RequestScan has asked for it.
        /// </summary>
        public static void MarkHooked()
        {
            _hooked = true;
        }

        /// <summary>
        /// Starts true so the first Maintain after hooking still does one full search.
        /// </summary>
        private static bool _scanPending = true;

        public static void RequestScan()
        {
            _scanPending = true;
        }

        /// <summary>
        /// Called from VrUiRuntime.Maintain every half second. Until the start-up is hooked, every
        /// call searches the whole scene for UUVR's UI managers and VR cameras.
        /// </summary>
        public static void Maintain()
        {
            Resolve();
            if (!Installed) return;

            // Once UUVR's start-up is hooked, the scene is only searched when a scan was asked for.
            if (_hooked && !_scanPending) return;
            // Cleared before the search, so a RequestScan made during the search runs again on the
            // next call.
            _scanPending = false;

            if (Settings.DisableUuvrUi.Value && _vrUiManagerType != null)
                foreach (Object manager in Object.FindObjectsOfType(_vrUiManagerType))
                    TurnOffUiManager(manager as Component);

            if (Settings.DisableUuvrHelperCameras.Value && _vrCameraType != null)
                foreach (Object camera in Object.FindObjectsOfType(_vrCameraType))
                    DisableHelperCamera(camera as Component);
        }

        /// <summary>
        /// Deactivates the manager's whole GameObject. The activeSelf check keeps a manager that is
        /// already off from being counted or logged a second time when the periodic scan finds it
        /// again.
        /// </summary>
        public static void TurnOffUiManager(Component manager)
        {
            if (manager == null || !Settings.DisableUuvrUi.Value) return;
            if (!manager.gameObject.activeSelf) return;
            manager.gameObject.SetActive(false);
            DisabledUiManagers++;
            Log.Info("Turned off UUVR's built-in UI handling (UI mode was '" + UiPatchMode + "'). This plugin draws the UI instead.");
            // The hardware cursor is re-evaluated because whether UUVR handles the UI has just
            // changed.
            GamePatches.RefreshHardwareCursor();
        }

        /// <summary>
        /// Only an enabled helper is disabled and counted. If UUVR turns it back on, a later scan
        /// disables it again and the counter goes up again.
        /// </summary>
        public static void DisableHelperCamera(Component vrCamera)
        {
            if (vrCamera == null || _childCameraField == null || !Settings.DisableUuvrHelperCameras.Value) return;
            // Only in UUVR's RelativeTransform tracking mode.
            if (CameraTracking != "RelativeTransform") return;

            Camera child = _childCameraField.GetValue(vrCamera) as Camera;
            if (child == null || !child.enabled) return;
            child.enabled = false;
            DisabledHelperCameras++;
            Log.Info("Disabled UUVR's tracking helper camera for '" + vrCamera.name + "'. HDRP was rendering it as a full extra VR camera every frame.");
        }

        /// <summary>
        /// The orientation UUVR aims the VR cameras in: the game camera's own in Absolute tracking
        /// mode, otherwise the helper camera's, which follows the headset.
        /// </summary>
        public static bool TryGetViewRotation(Camera camera, out Quaternion rotation)
        {
            rotation = Quaternion.identity;
            if (camera == null || _vrCameraType == null) return false;

            // Tracking is re-read at most once a second, so a mode change in UUVR takes up to a
            // second to show here.
            if (Tracking() == "Absolute")
            {
                rotation = camera.transform.rotation;
                return true;
            }

            // Outside Absolute mode the result depends on finding an active helper camera; without
            // one the caller gets false and identity.
            Camera helper = ViewHelper(camera);
            if (helper == null) return false;
            rotation = helper.transform.rotation;
            return true;
        }

        /// <summary>
        /// The headset orientation that UUVR's helper camera applies relative to the game camera.
        /// false when tracking is Absolute or there is no helper camera to read it from.
        /// </summary>
        public static bool TryGetHeadRotation(Camera camera, out Quaternion head)
        {
            head = Quaternion.identity;
            if (camera == null || _vrCameraType == null || Tracking() == "Absolute") return false;
            Camera helper = ViewHelper(camera);
            if (helper == null) return false;
            head = helper.transform.localRotation; // the helper is a child of the game camera
            return true;
        }

        /// <summary>
        /// Whether UUVR's AlignCameraToHorizon setting is on. Re-read at most once a second.
        /// </summary>
        private static bool KeepsHorizonLevel()
        {
            // Shares the once-a-second refresh with Tracking, so both values always come from the
            // same read.
            RefreshTrackingSettings();
            return _horizonLevel;
        }

        /// <summary>
        /// The game camera's rotation relative to its own level heading, or identity when UUVR
        /// does not keep the horizon level.
        /// </summary>
        public static Quaternion CameraInTrackingSpace(Camera camera)
        {
            // Worked example: a camera at yaw 90 and pitch 30 (Euler 30, 90, 0). Its forward
            // projected onto the ground still points along yaw 90. LookRotation of that is a pure
            // yaw of 90, and removing it leaves a rotation of pitch 30 with no yaw. Roll is kept
            // as well.
            if (camera == null || !KeepsHorizonLevel()) return Quaternion.identity;
            Quaternion cockpit = camera.transform.rotation;
            Vector3 ahead = Vector3.ProjectOnPlane(cockpit * Vector3.forward, Vector3.up);
            if (ahead.sqrMagnitude < 1e-6f) return Quaternion.identity; // straight up or down
            return Quaternion.Inverse(Quaternion.LookRotation(ahead, Vector3.up)) * cockpit;
        }

        private static string _tracking;
        private static bool _horizonLevel;
        private static float _nextTrackingCheck;

        private static string Tracking()
        {
            RefreshTrackingSettings();
            return _tracking;
        }

        /// <summary>
        /// Driven by unscaled time so the refresh keeps running while the game's time scale is
        /// zero. Because _nextTrackingCheck starts at 0, the very first call always reads the
        /// settings.
        /// </summary>
        private static void RefreshTrackingSettings()
        {
            // Both _tracking and _horizonLevel are refreshed together, so they cannot come from
            // different reads.
            if (Time.unscaledTime < _nextTrackingCheck) return;
            _nextTrackingCheck = Time.unscaledTime + 1f;
            _tracking = CameraTracking;
            _horizonLevel = GetSetting("AlignCameraToHorizon") == "True";
        }

        private static Camera ViewHelper(Camera camera)
        {
            // Looked up again only when the camera changes, or at most once a second while none
            // has been found.
            if (_childCameraField == null) return null;
            if (camera != _viewCamera || (_viewHelper == null && Time.unscaledTime >= _nextViewLookup))
            {
                _viewCamera = camera;
                _nextViewLookup = Time.unscaledTime + 1f;
                Component vrCamera = camera.GetComponent(_vrCameraType);
                _viewHelper = vrCamera != null ? _childCameraField.GetValue(vrCamera) as Camera : null;
            }
            // A helper that is cached but inactive is reported as missing without clearing the
            // cache. A destroyed helper compares equal to null, which lets the timed lookup above
            // run again.
            return _viewHelper != null && _viewHelper.gameObject.activeInHierarchy ? _viewHelper : null;
        }

        /// <summary>
        /// Identified purely by GameObject name, so any camera with one of these four names counts
        /// as UUVR's own.
        /// </summary>
        public static bool IsUuvrInternalCamera(Camera camera)
        {
            string name = camera.gameObject.name;
            return name == "VrChildCamera" || name == "UuvrPoseDriver" || name == "VrUiCaptureCamera" || name == "VrUiManager";
        }
    }

    /// <summary>
    /// Per-frame work.
    /// </summary>
    internal sealed class VrUiRuntime : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time between Maintain passes.
        /// </summary>
        private const float MaintenanceInterval = 0.5f;
        /// <summary>
        /// Seconds after VR starts, and after the monitor picture is turned on, before CheckHealth
        /// may warn.
        /// </summary>
        private const float HealthCheckDelay = 5f;
        /// <summary>
        /// With the half-second interval, a canvas scan without any trigger comes every third pass,
        /// roughly every 1.5 seconds.
        /// </summary>
        private const int CanvasScanEvery = 3;

        private readonly UiCapture _capture = new UiCapture();
        private readonly DesktopView _desktop = new DesktopView();
        private readonly FullscreenFill _fill = new FullscreenFill();
        private readonly FpsCounter _fps = new FpsCounter();
        /// <summary>
        /// Slot 0 holds the FPS counter and each further slot holds one HUD layer. Awake resizes
        /// the array once HudLayers exist, and the same array is refilled every frame instead of
        /// being reallocated.
        /// </summary>
        private HeadLockedPicture[] _pictures = new HeadLockedPicture[1];
        private readonly CanvasMover _canvases = new CanvasMover();
        private readonly VrViewInput _vrViewInput = new VrViewInput();

        /// <summary>Asked for in the next Maintain call rather than rescanning every frame.</summary>
        private bool _canvasScanDue = true;
        /// <summary>
        /// Created in Awake because it needs this component's transform.
        /// </summary>
        private CursorOverlay _cursor;
        private IUiDisplay _display;
        private Camera _mainCamera;
        /// <summary>
        /// The VR state as last seen by Tick; comparing it with XrState.IsActive detects the start
        /// and stop transitions.
        /// </summary>
        private bool _vrActive;
        private Quaternion _cameraRotation = Quaternion.identity;
        private float _vrStartedAt;
        private float _nextMaintenance;
        private float _nextDisplayAttempt;
        private Vector3 _cameraPosition;
        /// <summary>
        /// Static and set from Application.quitting, so OnVrStopped can skip restoring the desktop
        /// UI while the application exits.
        /// </summary>
        private static bool _quitting;
        /// <summary>
        /// Set by the DisplayMode SettingChanged handler and consumed in Tick, so the display
        /// restart happens inside the regular update rather than in the event callback.
        /// </summary>
        private bool _displayModeChanged;
        private int _maintenanceCount;
        /// <summary>
        /// The game's own picture is being shown because the headset has been taken off. Tracked
        /// separately from the setting.
        /// </summary>
        private bool _pictureForHeadsetOff;
        /// <summary>
        /// Unscaled time when the monitor picture last went from hidden to shown; the desktop
        /// health check waits HealthCheckDelay from this moment.
        /// </summary>
        private float _pictureOnAt;
        /// <summary>
        /// Starts true, and OnVrStopped sets it back to true, so outside VR the monitor picture
        /// counts as shown.
        /// </summary>
        private bool _pictureShown = true;

        public UiCapture Capture => _capture;
        public IUiDisplay Display => _display;
        public Camera MainCamera => _mainCamera;
        public CursorOverlay Cursor => _cursor;
        public CanvasMover Canvases => _canvases;
        public DesktopView Desktop => _desktop;
        public FpsCounter Fps => _fps;
        /// <summary>Whether the game's own picture is currently on the monitor.</summary>
        public bool PictureShown => _pictureShown;

        /// <summary>
        /// Subscribes to settings, scene and quit events and installs the capture callbacks.
        /// HudLayers.Create must run before the picture array is sized from HudLayers.All.
        /// </summary>
        private void Awake()
        {
            _cursor = new CursorOverlay(transform);
            Application.quitting += () => _quitting = true;
            Settings.DisplayMode.SettingChanged += (sender, args) => _displayModeChanged = true;
            Settings.DisableUuvrUi.SettingChanged += (sender, args) => UuvrCompat.RequestScan();
            Settings.DisableUuvrHelperCameras.SettingChanged += (sender, args) => UuvrCompat.RequestScan();
            SceneManager.sceneLoaded += (scene, mode) => _canvasScanDue = true;

            HudLayers.Create();
            foreach (HudLayer layer in HudLayers.All)
                layer.PreviewOnChange();
            _pictures = new HeadLockedPicture[1 + HudLayers.All.Length];
            Settings.HideWheelBackdrop.SettingChanged += (sender, args) =>
            {
                if (!Settings.HideWheelBackdrop.Value) WheelBackdrop.Restore();
            };

            // Hands each new capture texture to the current display. StartDisplay also passes the
            // existing texture, so the texture arrives whichever of the two happens first.
            _capture.TextureCreated = texture =>
            {
                if (_display != null) _display.SetTexture(texture);
            };
            // The scene is drawn for the monitor only while the picture is shown and the mirror
            // mode is not in use, because in mirror mode XRSettings.showDeviceView supplies the
            // picture.
            _capture.FrameRendered = (context, camera) =>
            {
                if (_pictureShown && Settings.DesktopView.Value != DesktopViewMode.HeadsetMirror)
                    _desktop.DrawScene(context, camera);
            };
            // Records, in this order, every HUD layer's copy, then every layer's cut, then the
            // fill sample, then the desktop composite and lastly the display submit. All copies
            // are recorded before any cut, and the fill that is sampled is stored before
            // compositing reads it.
            _capture.AfterCapture = (commands, ui) =>
            {
                foreach (HudLayer layer in HudLayers.All)
                    layer.Copy(commands, ui);
                foreach (HudLayer layer in HudLayers.All)
                    layer.Cut(commands, ui);
                _fill.Sample(commands, ui);
                _desktop.Fill = _fill.Current;
                if (_pictureShown && Settings.DesktopView.Value != DesktopViewMode.HeadsetMirror)
                    _desktop.Composite(commands, ui, HudLayers.All);
                if (_display != null) _display.AppendSubmit(commands);
            };
        }

        /// <summary>
        /// Paired with OnDisable, which stops capture and removes the before-render hook.
        /// </summary>
        private void OnEnable()
        {
            _capture.Start();
            Application.onBeforeRender += OnBeforeRender;
            StartCoroutine(EndOfFrameLoop());
        }

        /// <summary>
        /// Ending VR here makes the next Tick after re-enabling treat VR as freshly started.
        /// </summary>
        private void OnDisable()
        {
            _capture.Stop();
            Application.onBeforeRender -= OnBeforeRender;
            if (_vrActive) OnVrStopped();
        }

        /// <summary>
        /// Releases the GPU resources held by the helpers and the HUD layers.
        /// </summary>
        private void OnDestroy()
        {
            _capture.Release();
            _desktop.Release();
            _fill.Release();
            _fps.Release();
            foreach (HudLayer layer in HudLayers.All)
                layer.Release();
        }

        /// <summary>
        /// Any exception from Tick is reported through Log.Failure, and the next frame calls Tick
        /// again.
        /// </summary>
        private void Update()
        {
            Log.FlushDebounced();
            try { Tick(); }
            catch (Exception e) { Log.Failure("Per-frame update", e); }
        }

        /// <summary>
        /// The hotkey capture and editor windows run even without VR. Everything after the early
        /// return runs only while VR is active.
        /// </summary>
        private void Tick()
        {
            HotkeyCapture.Update();
            UiEditorWindow.TickAll();

            bool active = XrState.IsActive;
            if (active != _vrActive)
            {
                if (active) OnVrStarted(); else OnVrStopped();
            }
            if (!active) return;

            // Must come before the device-view check below, which reads _pictureShown.
            UpdateMonitorPicture();
            _fps.Update(Settings.ShowFpsCounter.Value);

            bool wantsDeviceView = _pictureShown && Settings.DesktopView.Value == DesktopViewMode.HeadsetMirror;
            // Assigned only when it differs, so the XR setting is not written every frame.
            if (XRSettings.showDeviceView != wantsDeviceView) XRSettings.showDeviceView = wantsDeviceView;

            if (Time.unscaledTime >= _nextMaintenance)
            {
                _nextMaintenance = Time.unscaledTime + MaintenanceInterval;
                Maintain();
            }

            if (_displayModeChanged)
            {
                _displayModeChanged = false;
                StopDisplay("the UI display setting changed to " + Settings.DisplayMode.Value);
                // Zeroing the retry time lets the check below start the new display in this same
                // frame.
                _nextDisplayAttempt = 0f;
            }
            // A dead display is dropped but restarted only when the retry time set by the last
            // StartDisplay has passed. For example, a display started at t=10 that dies at t=12
            // comes back at t=15.
            if (_display != null && !_display.IsAlive)
                StopDisplay("it stopped working (was VR restarted?)");
            if (_display == null && Time.unscaledTime >= _nextDisplayAttempt)
                StartDisplay();

            // The menu counts as open while the OS cursor is visible and not locked. A cursor used
            // only for the ping wheel does not trigger menu drawing.
            bool menuOpen = UnityEngine.Cursor.visible && UnityEngine.Cursor.lockState != CursorLockMode.Locked;
            bool drawMenu = menuOpen && !PingWheel.CursorOnlyForWheel();
            // The backdrop stays transparent when no menu is drawn or when the panel sits on a
            // terminal screen.
            _capture.BackdropOpacity = drawMenu && !PanelLayout.OnTerminalScreen ? Settings.MenuBackdropOpacity.Value : 0f;
            foreach (HudLayer layer in HudLayers.All)
                layer.Update(drawMenu, _fill.Current.a > 0.003f);
            HeadAim.Update(true, drawMenu);
            PingWheel.Update();
            WheelBackdrop.Update();
            // Tells the desktop view whether the UI is already part of the rendered scene, which
            // is the case when the in-game panel is the display.
            _desktop.UiInSceneImage = _display is InGamePanelDisplay;
            _cursor.Update(Settings.ShowVrCursor.Value && menuOpen);
            IntroVideo.Update();
            MarkerAlignment.PlayerCamera = _mainCamera;
            MarkerAlignment.Active = Settings.AlignMarkersToPanel.Value;
            _vrViewInput.Update();
            HandleHotkeys();
            CheckHealth();

            if (Settings.VerboseLogging.Value) LogClicks();
        }

        /// <summary>
        /// Logs the position and UI target of each left click; Tick calls it only with verbose
        /// logging on.
        /// </summary>
        private static void LogClicks()
        {
            var mouse = Mouse.current; if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
            Log.Verbose("Click at " + mouse.position.ReadValue() + ", game window focused " + Application.isFocused
                + ", UI under the mouse: " + Diagnostics.DescribeUiUnderMouse(3));
        }

        /// <summary>
        /// Runs just before the VR cameras render for the frame, so the panel follows the game
        /// camera's current position and rotation.
        /// </summary>
        private void OnBeforeRender()
        {
            // Hooked for the whole time the component is enabled, so it checks for VR itself.
            if (!_vrActive) return;
            try
            {
                // While the picture is hidden, the window is cleared every frame so it stays
                // black.
                if (Settings.ClearDesktopEachFrame.Value || !_pictureShown) ClearDesktop();
                if (_mainCamera != null)
                {
                    Transform t = _mainCamera.transform;
                    _cameraPosition = t.position;
                    _cameraRotation = t.rotation;
                    TerminalScreens.PlacePanel(_cameraPosition, _cameraRotation);
                }
                // A new PanelState is built each frame, but Pictures refills and returns the same
                // shared array each time.
                if (_display != null)
                    _display.Update(new PanelState
                    {
                        Visible = _capture.Texture != null,
                        Camera = _mainCamera,
                        CameraPosition = _cameraPosition,
                        CameraRotation = _cameraRotation,
                        Fill = _fill.Current,
                        Pictures = Pictures()
                    });
            }
            catch (Exception e) { Log.Failure("Updating the VR UI panel", e); }
        }

        private HeadLockedPicture[] Pictures()
        {
            _pictures[0] = _fps.Picture();
            HudLayer[] layers = HudLayers.All;
            // Guarded by both lengths so a mismatch can never write out of range.
            for (int i = 0; i < layers.Length && i + 1 < _pictures.Length; i++)
                _pictures[i + 1] = layers[i].Picture();
            return _pictures;
        }

        /// <summary>
        /// Sends the finished UI image to SteamVR at the end of each frame.
        /// </summary>
        private IEnumerator EndOfFrameLoop()
        {
            var endOfFrame = new WaitForEndOfFrame();
            while (true)
            {
                yield return endOfFrame;
                if (_vrActive && _display != null)
                {
                    try { _display.SubmitFromMainThread(); }
                    catch (Exception e) { Log.Failure("Sending the UI image to SteamVR", e); }
                }
            }
        }

        private void OnVrStarted()
        {
            // Zeroing both timers makes the first Tick in VR run Maintain and StartDisplay
            // straight away.
            _vrActive = true;
            _vrStartedAt = Time.unscaledTime;
            _nextMaintenance = 0f;
            _nextDisplayAttempt = 0f;
            _canvasScanDue = true;
            _capture.Enabled = true;
            HeadsetPresence.Reset();
            UuvrCompat.RequestScan();
            Log.Info("VR started (" + XrState.DeviceName + "). Game window shows: "
                + (Settings.DesktopViewOn.Value
                    ? Settings.DesktopView.Value.ToString()
                    : "nothing (monitor picture off, " + Settings.KeyDesktopView.Value + " turns it on)") + ".");
            GamePatches.RefreshHardwareCursor();
        }

        /// <summary>
        /// Turns off capture, the display, input and the HUD helpers first, because these run even
        /// during quit. The desktop canvases and cursor come after the quitting check.
        /// </summary>
        private void OnVrStopped()
        {
            _vrActive = false;
            _capture.Enabled = false;
            StopDisplay(null);
            MarkerAlignment.Active = false;
            _vrViewInput.Shutdown();
            HeadsetPresence.Reset();
            _pictureShown = true;
            _pictureForHeadsetOff = false;
            VrPerformance.OnVrStopped();
            PanelLayout.LeaveTerminal();
            foreach (HudLayer layer in HudLayers.All)
                layer.Stop();
            HeadAim.Stop();
            PingWheel.Stop();
            WheelBackdrop.Restore();
            // While quitting, nothing else is restored.
            if (_quitting) return;
            _canvases.RestoreAll();
            _cursor.Update(false);
            GamePatches.RefreshHardwareCursor();
            Log.Info("VR stopped. The normal desktop UI is restored.");
        }

        /// <summary>
        /// Runs every half second in this order: UUVR's scan, the player camera lookup, the canvas
        /// scan, then the DLSS and performance upkeep for the current camera.
        /// </summary>
        private void Maintain()
        {
            UuvrCompat.Maintain();
            Camera camera = XrState.FindMainCamera();
            if (camera != _mainCamera)
            {
                _mainCamera = camera;
                _canvasScanDue = true;
                if (camera != null) Log.Info("Player camera is now '" + camera.name + "'."); else Log.Verbose("No player camera right now (loading?).");
            }
            // Scene loads and a new camera ask for an immediate scan; otherwise every few passes.
            if (_canvasScanDue || ++_maintenanceCount % CanvasScanEvery == 0)
            {
                _canvasScanDue = false;
                _canvases.Scan();
            }
            HdrpTweaks.DisableDlssOnCameras(_mainCamera);
            VrPerformance.Maintain();
        }

        /// <summary>
        /// Decides whether the monitor shows the game picture: when the setting is on, or when the
        /// headset has been taken off and that option is enabled.
        /// </summary>
        private void UpdateMonitorPicture()
        {
            HeadsetPresence.Update();

            // The headset-off picture applies only when the setting itself is off; with the
            // setting on, the picture is already shown.
            bool wanted = !Settings.DesktopViewOn.Value && Settings.DesktopViewWhenHeadsetOff.Value && HeadsetPresence.Removed;
            if (wanted != _pictureForHeadsetOff)
            {
                _pictureForHeadsetOff = wanted;
                if (wanted) Log.Info("Headset taken off: the game shows on the monitor until it is put back on.");
                else if (!HeadsetPresence.Removed && !Settings.DesktopViewOn.Value)
                    Log.Info("Headset back on: the monitor picture is off again.");
            }

            bool shown = Settings.DesktopViewOn.Value || wanted;
            if (shown && !_pictureShown) _pictureOnAt = Time.unscaledTime;
            _pictureShown = shown;
        }

        /// <summary>
        /// The retry time is set first, so a failed attempt, including one that throws, waits 5
        /// seconds before the next try.
        /// </summary>
        private void StartDisplay()
        {
            _nextDisplayAttempt = Time.unscaledTime + 5f;
            UiDisplayMode mode = Settings.DisplayMode.Value;
            // Any mode other than InGamePanel tries the SteamVR overlay first. Only an explicit
            // SteamVROverlay choice logs the fallback as a warning.
            if (mode != UiDisplayMode.InGamePanel)
            {
                string why;
                try { _display = SteamVrOverlayFactory.TryCreate(out why); }
                catch (Exception e)
                {
                    why = "UUVR's OpenVR library could not be used (" + e.GetType().Name + ": " + e.Message + ")";
                }
                if (_display == null)
                {
                    if (mode == UiDisplayMode.SteamVROverlay) Log.Warn("SteamVR overlay unavailable: " + why + ". Using the in-game panel instead.");
                    else Log.Info("SteamVR overlay not used: " + why + ". Using the in-game panel.");
                }
            }
            if (_display == null)
            {
                // If the panel cannot be created either, the method returns with no display and
                // Tick tries again after the retry time.
                try { _display = new InGamePanelDisplay(); }
                catch (Exception e) { Log.Failure("Creating the in-game UI panel", e); return; }
            }
            if (_capture.Texture != null) _display.SetTexture(_capture.Texture);
            Log.Info("VR UI is shown with the " + _display.Name + ": " + PanelLayout.Describe() + ".");
        }

        /// <summary>
        /// A null reason shuts the display down silently. _display is cleared even if Shutdown
        /// throws, so a broken display is never kept.
        /// </summary>
        private void StopDisplay(string reason)
        {
            if (_display == null) return;
            if (reason != null) Log.Info("Restarting the " + _display.Name + " because " + reason + ".");
            try { _display.Shutdown(); }
            catch (Exception e) { Log.Failure("Shutting down the " + _display.Name, e); }
            _display = null;
        }

        private void HandleHotkeys()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Skips the frame in which a key was just captured, so that key does not also trigger a hotkey.
            if (HotkeyCapture.Waiting || HotkeyCapture.CapturedFrame == Time.frameCount) return;

            // Assigning a ConfigEntry's Value raises SettingChanged, which is how the toggles here
            // reach the handlers subscribed in Awake.
            if (Pressed(keyboard, Settings.KeyDesktopView))
            {
                Settings.DesktopViewOn.Value = !Settings.DesktopViewOn.Value;
                Log.Info("[" + Settings.KeyDesktopView.Value + "] Game picture on the monitor turned "
                    + (Settings.DesktopViewOn.Value ? "on" : "off") + " (saved to the config).");
            }
            if (Pressed(keyboard, Settings.KeyRecenter))
            {
                if (_display != null) _display.Recenter();
                Log.Info("[" + Settings.KeyRecenter.Value + "] VR UI panel recentred.");
            }
            if (Pressed(keyboard, Settings.KeyFlip))
            {
                Settings.FlipVertically.Value = !Settings.FlipVertically.Value;
                Log.Info("[" + Settings.KeyFlip.Value + "] VR UI flip is now "
                    + (Settings.FlipVertically.Value ? "on" : "off") + " (saved to the config).");
            }
            if (Pressed(keyboard, Settings.KeyDisplayMode))
            {
                // The choice depends on the display actually running, not on the setting. If the
                // overlay fell back to the panel, the key asks for the overlay again, and the
                // DisplayMode handler then restarts the display on the next Tick.
                Settings.DisplayMode.Value = _display is InGamePanelDisplay ? UiDisplayMode.SteamVROverlay : UiDisplayMode.InGamePanel;
                Log.Info("[" + Settings.KeyDisplayMode.Value + "] Switching the VR UI display to "
                        + Settings.DisplayMode.Value + " (saved to the config).");
            }
            if (Pressed(keyboard, Settings.KeyDiagnostics)) Diagnostics.Write(this);
        }

        /// <summary>
        /// Key.None means the hotkey is unset. A key that the keyboard indexer rejects with
        /// ArgumentException counts as not pressed instead of throwing.
        /// </summary>
        private static bool Pressed(Keyboard keyboard, ConfigEntry<Key> entry)
        {
            Key key = entry.Value;
            if (key == Key.None) return false;
            try { return keyboard[key].wasPressedThisFrame; }
            catch (ArgumentException) { return false; }
        }

        private void CheckHealth()
        {
            // Nothing is checked during the first 5 seconds of VR or while there is no player
            // camera.
            if (Time.unscaledTime - _vrStartedAt < HealthCheckDelay || _mainCamera == null) return;
            // Without capturing there is no texture for the panel, so the panel stops updating.
            if (_capture.LastCaptureFrame < Time.frameCount - 120) Log.WarnOnce("health-capture",
                "The UI has not been captured for a while, so the VR UI panel is not updating. Press F9 and include the diagnostics in a bug report.");
            string problem = _display == null ? null : _display.CheckHealth();
            // Keyed by display name, so each display type can warn once on its own.
            if (problem != null) Log.WarnOnce("health-" + _display.Name, problem);
            // A monitor picture that is switched on but has not been drawn for a while means the
            // compositing step is not reaching the game window.
            if (_pictureShown && Time.unscaledTime - _pictureOnAt > HealthCheckDelay
                && Settings.DesktopView.Value == DesktopViewMode.PanelView
                && _desktop.LastDrawnFrame < Time.frameCount - 120)
                Log.WarnOnce("health-desktop", "The game window isn't showing the VR view ("
                    + (_desktop.Problem ?? "unknown reason") + "). Set 'Desktop View' to HeadsetMirror in the config as a workaround, and press F9 for a bug report.");
        }

        /// <summary>
        /// Clears the game window's back buffer, colour and depth, to black.
        /// </summary>
        private static void ClearDesktop()
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = null;
            GL.Clear(clearDepth: true, clearColor: true, backgroundColor: Color.black);
            RenderTexture.active = previous;
        }
    }
}
