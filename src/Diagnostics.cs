/*
 * Builds a plain-text report of the plugin's view of the game, VR, HUD, input, cameras, canvases,
 * UI Toolkit documents, video players, HDRP and recent problems. It writes that report as a single
 * log entry, then asks the GPU for a copy of the VR UI texture and saves it as a PNG. Every
 * section goes through the Section and Line helpers, so all entries share one indented "label:
 * value" layout. The report is logged before the snapshot is requested, and the PNG is written
 * later from the readback callback. Hit lists are reused across calls, and the reflected game
 * state machine is looked up once and then cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UIElements;
using UnityEngine.XR;
using UnityEngine.Video;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Writes a dump of everything this plugin knows about the current state to the log.
    ///
    /// It also saves the composited VR UI frame as a PNG to the plugin's data folder, when the
    /// system supports reading textures back from the GPU.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// The path is rebuilt on every read, under a VoidCrewVRUIFix folder inside Unity's
        /// persistent data path, so SnapshotPath always names the same file and each snapshot
        /// overwrites the last.
        /// </summary>
        public static string SnapshotPath
        {
            get { return Path.Combine(Path.Combine(Application.persistentDataPath, "VoidCrewVRUIFix"), "vr-ui-snapshot.png"); }
        }

        /// <summary>
        /// runtime and runtime.Capture are read without null checks, so both must exist when this
        /// is called. Display and MainCamera may be null; those lines print "none" instead.
        /// </summary>
        public static void Write(VrUiRuntime runtime)
        {
            var report = new StringBuilder(8192);
            report.AppendLine();
            report.AppendLine("==================== Void Crew VR UI Fix diagnostics ====================");

            Section(report, "Environment");
            Line(report, "Plugin", Plugin.Version + " | Unity " + Application.unityVersion + " | " + SystemInfo.graphicsDeviceType + " | " + SystemInfo.graphicsDeviceName);
            // Frame rate is derived from the smoothed delta time. Max keeps the division finite:
            // 0.0125 s gives 80 FPS, and a delta of 0 would show 10000 instead of infinity.
            Line(report, "Window", Screen.width + "x" + Screen.height + " " + Screen.fullScreenMode + " | frame " + Time.frameCount + " | " + (1f / Mathf.Max(Time.smoothDeltaTime, 0.0001f)).ToString("0") + " FPS");
            Line(report, "VR", "active " + XrState.IsActive + ", device '" + XrState.DeviceName + "', eye texture " + XRSettings.eyeTextureWidth + "x" + XRSettings.eyeTextureHeight + ", desktop shows VR view " + XRSettings.showDeviceView);
            Line(report, "UUVR", UuvrCompat.Installed
                ? UuvrCompat.Version + ", VR API " + UuvrCompat.VrApi + ", camera tracking " + UuvrCompat.CameraTracking + ", UUVR UI mode " + UuvrCompat.UiPatchMode
                + " | UI handling turned off " + UuvrCompat.DisabledUiManagers + "x, helper cameras disabled " + UuvrCompat.DisabledHelperCameras + " (" + UuvrCompat.Mode + ")"
                : "not installed");
            Line(report, "Game state", GameStateName());

            Section(report, "Performance");
            // The same smoothed delta is shown as milliseconds too, so 0.0125 s reads as "80 FPS
            // (12.5 ms per frame)".
            Line(report, "Game", (1f / Mathf.Max(Time.smoothDeltaTime, 0.0001f)).ToString("0") + " FPS (" + (Time.smoothDeltaTime * 1000f).ToString("0.0") + " ms per frame) | VR render scale " + XRSettings.eyeTextureResolutionScale.ToString("0.00"));
            Line(report, "Monitor sync", VrPerformance.DescribeMonitorSync());
            Line(report, "FPS counter", Settings.ShowFpsCounter.Value ? "on, last shown " + runtime.Fps.LastFps + " FPS" : "off");
            Line(report, "Monitor picture", (runtime.PictureShown ? "on" : "off (window left black)") + " | setting " + (Settings.DesktopViewOn.Value ? "on" : "off")
                + ", hotkey " + Settings.KeyDesktopView.Value + ", headset " + HeadsetPresence.Describe() + (Settings.DesktopViewWhenHeadsetOff.Value ? " (picture comes back while it is off)" : ""));
            // SteamVR timing is only queried while XR is running on OpenVR. With any other runtime
            // the line is left out of the report.
            if (XrState.IsActive && XrState.IsOpenVr)
            {
                Line(report, "SteamVR", SteamVrTimingReport());
            }
            Line(report, "HDRP VR", VrPerformance.DescribeHdrpXr(runtime.MainCamera));
            Line(report, "DLSS", Settings.DisableDlss.Value ? "removed from the options (VR tab > Allow DLSS is off)" : "allowed, " + DlssEyes.Describe());

            Section(report, "VR UI");
            var display = runtime.Display;
            Line(report, "Display", display == null ? "none (VR inactive or still starting)" : display.Name + ": " + display.Status);
            Line(report, "Panel", PanelLayout.Describe() + ", flipped " + Settings.FlipVertically.Value);
            var capture = runtime.Capture;
            Line(report, "Capture", (capture.Texture != null ? "texture " + capture.Texture.width + "x" + capture.Texture.height : "no texture")
                + ", last captured frame " + capture.LastCaptureFrame + ", total captures " + capture.CaptureCount
                + ", screen camera '" + (capture.LastScreenCamera != null ? capture.LastScreenCamera.name : "none") + "', backdrop " + capture.BackdropOpacity.ToString("0.00"));
            Line(report, "Player camera", runtime.MainCamera != null ? Describe(runtime.MainCamera) : "none");
            foreach (var layer in HudLayers.All)
            {
                Line(report, PieceName(layer.Placement), layer.Describe());
            }
            Line(report, PieceName(Settings.FpsPlacement), (Settings.ShowFpsCounter.Value ? "on" : "off") + " | " + Settings.FpsPlacement.Describe());
            Line(report, "Modify UI window", UiEditorWindow.AnyOpen ? "open" : "closed");
            Line(report, "Turret aim", TurretAim.Describe());
            Line(report, "Wheels", PingWheel.Describe() + " | dark layer behind wheels " + WheelBackdrop.Describe());
            Line(report, "Aiming", (Settings.AimWithHead.Value ? "with your head" : "with the mouse") + " | aiming with the head now "
                + HeadAim.Aiming + ", UI screen follows the head now " + HeadAim.PanelFollowsHead
                + (HeadAim.InVehicleView ? ", turret or ship camera view (crosshair on the game camera's centre line)" : ""));
            Line(report, "Player modes", PlayerModes.Describe() + " | turret screen border "
                + (Settings.HideTurretScreenBorder.Value ? "hidden in VR" : "shown (game default)"));
            Line(report, "Cursor", runtime.Cursor.Describe() + " | game wants cursor " + UnityEngine.Cursor.visible + ", lock " + UnityEngine.Cursor.lockState);
            Line(report, "Desktop view", runtime.Desktop.Describe() + ", Unity mirror " + XRSettings.showDeviceView);
            Section(report, "Input");
            Line(report, "Game window focused", Application.isFocused + " (clicks only reach the game while its window is focused)");
            var system = EventSystem.current;
            Line(report, "Event system", system == null ? "none" : "'" + system.name + "' using " + (system.currentInputModule != null ? system.currentInputModule.GetType().Name : "no input module"));
            Line(report, "Mouse position", Mouse.current == null ? "no mouse" : Mouse.current.position.ReadValue().ToString());
            Line(report, "uGUI/panels under mouse", DescribeUiUnderMouse(5));
            Line(report, "UI Toolkit under mouse", DescribeUiToolkitUnderMouse());
            var devices = new List<string>();
            foreach (var device in InputSystem.devices)
            {
                devices.Add(device.displayName ?? device.name);
            }
            Line(report, "Input devices", string.Join(", ", devices.ToArray()));
            Line(report, "Canvases moved to panel", runtime.Canvases.MovedCount.ToString());
            Line(report, "Intro video", IntroVideo.Describe());
            Line(report, "Terminal screens", (Settings.KeepTerminalScreensInWorld.Value ? "kept on their terminals in VR" : "attached to the camera (game default)")
                + ", kept " + TerminalScreens.KeptInWorld + " time(s) this session" + (Settings.SnapUiToTerminalScreens.Value ? ", UI panel moves onto them" : "") + (PanelLayout.OnTerminalScreen ? " (it is on one now)" : ""));
            Line(report, "Marker alignment", MarkerAlignment.Active ? "on (camera '" + (MarkerAlignment.PlayerCamera != null ? MarkerAlignment.PlayerCamera.name : "none") + "')" : "off");

            var features = SupportedRenderingFeatures.active;
            Line(report, "UI overlay owner", features != null && features.rendersUIOverlay ? "render pipeline" : "Unity (normal for VR)");

            Section(report, "Cameras (enabled first)");
            // Cameras are walked twice so that enabled ones (" +") come before disabled ones ("
            // -"). FindObjectsOfTypeAll also returns prefabs and assets, and the scene validity
            // check drops those because they belong to no loaded scene.
            foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>())
            {
                if (camera.gameObject.scene.IsValid() && camera.isActiveAndEnabled)
                {
                    Line(report, " +", Describe(camera));
                }
            }
            foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>())
            {
                if (camera.gameObject.scene.IsValid() && !camera.isActiveAndEnabled)
                {
                    Line(report, " -", Describe(camera));
                }
            }

            Section(report, "Canvases (root)");
            // Passing true includes inactive canvases. Only root canvases are listed, because
            // nested canvases inherit their render mode and camera from the root.
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>(true))
            {
                if (canvas.isRootCanvas)
                {
                    Line(report, canvas.isActiveAndEnabled ? " +" : " -", PathOf(canvas.transform) + " | " + canvas.renderMode + " | order " + canvas.sortingOrder
                        + (canvas.worldCamera != null ? " | camera '" + canvas.worldCamera.name + "'" : ""));
                }
            }

            Section(report, "UI Toolkit documents");
            // Inactive documents are included here, and each one shows whether its panel draws to
            // the screen or into a named render texture.
            foreach (var document in UnityEngine.Object.FindObjectsOfType<UIDocument>(true))
            {
                var panel = document.panelSettings;
                Line(report, document.isActiveAndEnabled ? " +" : " -", PathOf(document.transform) + " | panel '" + (panel != null ? panel.name : "none") + "'"
                    + (panel != null ? " order " + panel.sortingOrder + (panel.targetTexture != null ? " -> texture '" + panel.targetTexture.name + "'" : " -> screen") : ""));
            }

            Section(report, "Video players");
            foreach (var player in UnityEngine.Object.FindObjectsOfType<VideoPlayer>(true))
            {
                Line(report, player.isActiveAndEnabled ? " +" : " -", PathOf(player.transform) + " | " + player.renderMode + " | playing " + player.isPlaying
                    + (player.targetCamera != null ? " | camera '" + player.targetCamera.name + "'" : ""));
            }

            Section(report, "HDRP");
            // The cast succeeds only for HDRP. With any other pipeline, the else branch prints the
            // pipeline's type name, or "none" when no pipeline asset is set.
            var asset = GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
            if (asset != null)
            {
                var settings = asset.currentPlatformRenderPipelineSettings;
                Line(report, "Asset", asset.name + ", colour buffer " + settings.colorBufferFormat + ", custom passes " + settings.supportCustomPass
                    + ", dynamic resolution " + settings.dynamicResolutionSettings.enabled + ", DLSS hardware " + HDDynamicResolutionPlatformCapabilities.DLSSDetected);
            }
            else
            {
                Line(report, "Asset", GraphicsSettings.currentRenderPipeline != null ? GraphicsSettings.currentRenderPipeline.GetType().Name : "none");
            }

            Section(report, "Recent warnings and errors");
            // The flag tracks whether either collection produced a line, so "none" appears only
            // when both the recent problems and the failure totals are empty.
            bool any = false;
            foreach (var problem in Log.RecentProblems)
            {
                report.AppendLine("  " + problem);
                any = true;
            }
            foreach (var failure in Log.FailureTotals)
            {
                report.AppendLine("  " + failure.Key + ": failed " + failure.Value + " time(s)");
                any = true;
            }
            if (!any)
            {
                report.AppendLine("  none");
            }

            report.Append("==================== end of diagnostics ====================");

            // Sending the report as a single entry keeps it together in the log, even if other
            // messages are logged at the same time.
            Log.Info(report.ToString());
            // This only starts the readback; the PNG and its log line come later, after the
            // diagnostics block has already been written.
            SaveSnapshot(capture.Texture, capture.BackdropOpacity);
        }

        private static string PieceName(LayerPlacement placement)
        {
            // The title is lowercased, "HUD" and "FPS" are restored, then the first letter is
            // capitalised. "TOP HUD" becomes "top hud", then "top HUD", then "Top HUD". Title must
            // be non-empty because title[0] is read.
            var title = placement.Title.ToLowerInvariant().Replace("hud", "HUD").Replace("fps", "FPS");
            return char.ToUpperInvariant(title[0]) + title.Substring(1);
        }

        /// <summary>
        /// The composited VR UI frame as a PNG. It is read back asynchronously, so the game
        /// does not stall here.
        /// </summary>
        private static void SaveSnapshot(RenderTexture texture, float backdrop)
        {
            if (texture == null)
            {
                Log.Info("No VR UI texture exists yet, so no snapshot was saved.");
                return;
            }
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                Log.Info("This system can't read textures back from the GPU, so no snapshot was saved.");
                return;
            }

            // The size is taken at request time so the callback builds its image to match the data
            // that was read back, whatever happens to the texture afterwards.
            var width = texture.width;
            var height = texture.height;
            // The backdrop opacity is clamped to 0..1 before scaling, so the byte cast cannot
            // wrap. An opacity of 0.5 gives 127.5, which rounds to 128.
            var backdropAlpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(backdrop) * 255f);
            // Mip level 0 is requested as RGBA32, so each pixel arrives as four bytes with alpha
            // last. The pixel counting and the Texture2D below both rely on that layout.
            AsyncGPUReadback.Request(texture, 0, TextureFormat.RGBA32, request =>
            {
                try
                {
                    if (request.hasError)
                    {
                        Log.Warn("Reading the VR UI texture back from the GPU failed, so no snapshot was saved.");
                        return;
                    }
                    var data = request.GetData<byte>();

                    // Count pixels that are more opaque than the backdrop alone would make them.
                    var uiPixels = 0;
                    // Starting at index 3 and stepping by 4 visits only alpha bytes. The +8 margin
                    // ignores small blending noise: with a backdrop alpha of 128, only alpha above
                    // 136 counts. With an opaque backdrop the limit is 263, so no pixel counts.
                    for (var i = 3; i < data.Length; i += 4)
                    {
                        if (data[i] > backdropAlpha + 8)
                        {
                            uiPixels++;
                        }
                    }

                    // The texture uses the same size and RGBA32 format as the readback, so the raw
                    // byte count matches what LoadRawTextureData expects.
                    var image = new Texture2D(width, height, TextureFormat.RGBA32, false);
                    image.LoadRawTextureData(data);
                    image.Apply(false);
                    var png = image.EncodeToPNG();
                    // The temporary texture is destroyed right after encoding, so repeated
                    // snapshots do not pile up textures in memory.
                    UnityEngine.Object.Destroy(image);

                    // CreateDirectory does nothing if the folder already exists, so it is called
                    // every time before writing.
                    Directory.CreateDirectory(Path.GetDirectoryName(SnapshotPath));
                    File.WriteAllBytes(SnapshotPath, png);
                    // Max(1, …) keeps the division defined for a zero-sized texture. On a
                    // 1920x1080 texture, 207,360 counted pixels out of 2,073,600 prints "10.0%".
                    Log.Info("Saved the VR UI snapshot (" + (100.0 * uiPixels / Math.Max(1, width * height)).ToString("0.0") + "% of pixels contain UI) to " + SnapshotPath);
                }
                catch (Exception exception)
                {
                    Log.Failure("Saving the VR UI snapshot", exception);
                }
            });
        }

        //------------------------------------------------------------------------------
        // What is under the mouse right now, as uGUI sees it and as UI Toolkit sees it.
        // UI Toolkit positions are converted with RuntimePanelUtils.ScreenToPanel.
        //------------------------------------------------------------------------------
        private static readonly List<RaycastResult> Hits = new List<RaycastResult>();

        /// <summary>
        /// A pointer at the current mouse position is raycast through every raycaster the event
        /// system knows. The first max hits are named in the order returned, which the event system
        /// sorts front to back. With max 5 and 7 hits, five paths are followed by " and 2 more".
        /// </summary>
        public static string DescribeUiUnderMouse(int max)
        {
            var eventSystem = EventSystem.current;
            var mouse = Mouse.current;
            if (eventSystem == null)
            {
                return "no event system";
            }
            if (mouse == null)
            {
                return "no mouse";
            }

            // Input System mouse positions are in screen pixels measured from the bottom-left
            // corner, the same space uGUI raycasts use.
            var pointer = new PointerEventData(eventSystem) { position = mouse.position.ReadValue() };
            Hits.Clear();
            eventSystem.RaycastAll(pointer, Hits);
            if (Hits.Count == 0)
            {
                return "nothing";
            }
            var described = new StringBuilder();
            for (var i = 0; i < Hits.Count && i < max; i++)
            {
                var hit = Hits[i];
                if (i > 0)
                {
                    described.Append(" > ");
                }
                described.Append('\'').Append(hit.gameObject != null ? PathOf(hit.gameObject.transform) : "?").Append("' (")
                    .Append(hit.module != null ? hit.module.GetType().Name : "?").Append(')');
            }
            if (Hits.Count > max)
            {
                described.Append(" and ").Append(Hits.Count - max).Append(" more");
            }
            return described.ToString();
        }

        /// <summary>
        /// Unlike the report's document list, this search skips inactive documents, since an
        /// inactive document has no live panel to pick from.
        /// </summary>
        private static string DescribeUiToolkitUnderMouse()
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return "no mouse";
            }
            var screen = mouse.position.ReadValue();

            var found = new List<string>();
            foreach (var document in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            {
                var root = document.rootVisualElement;
                var panel = root != null ? root.panel : null;
                if (panel == null)
                {
                    continue;
                }
                // The mouse y is flipped so it is measured from the top of the screen before the
                // panel conversion. With a screen height of 1080, a mouse y of 1000 becomes 80.
                var local = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
                var picked = panel.Pick(local);
                // A pick that lands only on the document's root is not reported, so a document
                // whose root fills the screen does not appear on every line.
                if (picked != null && picked != root)
                {
                    found.Add(document.name + ": " + picked.GetType().Name + (string.IsNullOrEmpty(picked.name) ? "" : " '" + picked.name + "'"));
                }
            }
            return found.Count == 0 ? "nothing" : string.Join(" | ", found.ToArray());
        }

        /// <summary>
        /// Each camera becomes one line: hierarchy path, depth, render target, stereo eyes and
        /// culling mask. HDRP settings are added when HDAdditionalCameraData is attached, and any
        /// components whose namespace starts with "Uuvr" are named at the end.
        /// </summary>
        private static string Describe(Camera camera)
        {
            var sb = new StringBuilder();
            sb.Append(PathOf(camera.transform));
            sb.Append(" | depth ").Append(camera.depth);
            sb.Append(" | ").Append(camera.targetTexture != null ? "texture '" + camera.targetTexture.name + "' " + camera.targetTexture.width + "x" + camera.targetTexture.height : "screen/headset");
            sb.Append(" | eyes ").Append(camera.stereoTargetEye);
            // The culling mask is printed as eight hex digits, so a camera that renders every
            // layer shows 0xFFFFFFFF.
            sb.Append(" | mask 0x").Append(camera.cullingMask.ToString("X8"));
            var hd = camera.GetComponent<HDAdditionalCameraData>();
            if (hd != null)
            {
                sb.Append(" | clear ").Append(hd.clearColorMode);
                sb.Append(", AA ").Append(hd.antialiasing);
                sb.Append(", DLSS ").Append(hd.allowDeepLearningSuperSampling);
                sb.Append(", dyn-res ").Append(hd.allowDynamicResolution);
            }
            foreach (var behaviour in camera.GetComponents<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.GetType().Namespace != null && behaviour.GetType().Namespace.StartsWith("Uuvr"))
                {
                    sb.Append(" | UUVR ").Append(behaviour.GetType().Name);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any exception from the timing query becomes text in the report, so the rest of the
        /// diagnostics still gets written.
        /// </summary>
        private static string SteamVrTimingReport()
        {
            try
            {
                return SteamVrTiming.Describe();
            }
            catch (Exception exception)
            {
                return "unavailable (" + exception.GetType().Name + ": " + exception.Message + ")";
            }
        }

        /// <summary>
        /// These cache the reflected game state machine between reports. The type and property are
        /// looked up once; the instance is searched for again whenever it is missing or has been
        /// destroyed.
        /// </summary>
        private static Type _stateMachineType;
        private static PropertyInfo _currentStateProperty;
        private static UnityEngine.Object _stateMachine;

        private static string GameStateName()
        {
            try
            {
                if (_stateMachineType == null)
                {
                    // If the type cannot be found, the field stays null, so the next report tries
                    // the lookup again.
                    _stateMachineType = AccessTools.TypeByName("CG.GameLoopStateMachine.GameStateMachine");
                    if (_stateMachineType == null)
                    {
                        return "unknown";
                    }
                    _currentStateProperty = AccessTools.Property(_stateMachineType, "CurrentState");
                }
                if (_stateMachine == null)
                {
                    // Unity's null check is also true for a destroyed object, so this finds a new
                    // instance after a scene change.
                    _stateMachine = UnityEngine.Object.FindObjectOfType(_stateMachineType);
                }
                var state = _stateMachine != null && _currentStateProperty != null ? _currentStateProperty.GetValue(_stateMachine, null) : null;
                // Only the type name of the current state is reported; "none" covers both a
                // missing instance and a null state.
                return state != null ? state.GetType().Name : "none";
            }
            catch (Exception exception)
            {
                return "unknown (" + exception.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Parent names are added one at a time to the front of the path, so a button under Panel
        /// under Canvas reads "Canvas/Panel/Button".
        /// </summary>
        private static string PathOf(Transform transform)
        {
            var path = transform.name;
            for (var parent = transform.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            return path;
        }

        private static void Section(StringBuilder report, string title)
        {
            report.AppendLine("--- " + title + " ---");
        }

        private static void Line(StringBuilder report, string label, string value)
        {
            // Every entry is indented by two spaces as "label: value", which lines entries up
            // under their section headers.
            report.Append("  ").Append(label).Append(": ").AppendLine(value);
        }
    }
}
