using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UIElements;
using UnityEngine.Video;
using CameraEye = UnityEngine.Camera.MonoOrStereoscopicEye;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Installs every fix through Harmony. Each hook is looked up by name, so a game update that
    /// renames something only disables that one fix, never the others.
    /// </summary>
    static class GamePatches
    {
        // Harmony finds the patch methods below by name, so don't rename them.

        // The game's mouse cursor texture and the method that redraws it, looked up by name.
        static FieldInfo _cursorTextureField;
        static MethodInfo _updateCursorGraphic;

        // The texture the game draws the cursor with, or null when it can't be read.
        public static Texture2D GameCursorTexture =>
            _cursorTextureField == null ? null : _cursorTextureField.GetValue(null) as Texture2D;

        public static void Apply(Harmony harmony)
        {
            // Labels of the fixes that hooked and of those that didn't, with the reason for each,
            // for the summary logged at the end.
            var applied = new List<string>();
            var skipped = new List<string>();

            // Hide the DLSS and FSR3 options.
            Patch(harmony, "SettingUpscaling", "SupportsDLSS", "HideDlss", null, "DLSS option",
                applied, skipped);
            Patch(harmony, "SettingUpscaling", "SupportsFSR3", "HideFsr3", null, "FSR3 option",
                applied, skipped);

            // Watch for the intro video playing and show it in VR.
            Patch(harmony, "VideoSwitcher", "SetupAndPlayVideo", null, "RedirectIntroVideo",
                "intro video", applied, skipped);

            // Keep the game from drawing the Windows cursor graphic in VR.
            Patch(harmony, "CG.Input.MouseCursor", "UpdateCursorGraphic",
                "HideHardwareCursorGraphic", null, "Windows cursor", applied, skipped);

            // VR tab in the Settings menu.
            Patch(harmony, "UI.Settings.SettingsUIPanel", "OnInitialize",
                null, "SettingsMenuCreated", "VR settings tab", applied, skipped);
            Patch(harmony, "UI.Settings.SettingsUIPanel", "OnEnter",
                null, "SettingsMenuOpened", "VR settings tab refresh", applied, skipped);
            Patch(harmony, "UI.Settings.SettingsUIPanel", "TryRestore",
                "SettingsRestoreClicked", null, "VR settings tab restore", applied, skipped);

            // Terminal screens and the mouse on them.
            Patch(harmony, "Gameplay.Terminals.TerminalScreen", "DelayedParentWorldUiPanel",
                "TerminalScreenEntered", null, "terminal screens", applied, skipped);
            Patch(harmony, "CG.Client.Ship.Modules.Mediators.TerminalModuleMediator", "DelayedParentWorldUiPanel",
                "ShipTerminalEntered", null, "ship terminal screens", applied, skipped);
            Patch(harmony, "CG.Client.UI.Terminals.WorldSpaceUI", "TransformPointerEvent",
                "TerminalScreenPointer", null, "terminal screen clicks", applied, skipped);

            // Dark border around the turret screen.
            Patch(harmony, "CG.Client.Player.HUD.WeaponControlScreenBorder", "PlaySequence",
                "HideTurretBorder", null, "turret screen border", applied, skipped);

            // Head-look aim. For the interaction and ping searches a prefix swings the
            // camera towards the gaze and a finalizer swings it back.
            Patch(harmony, "Opsive.UltimateCharacterController.FirstPersonController.Camera.ViewTypes.FirstPerson",
                "GetCrosshairsDeltaRotation", null, "AimWhereYouLook",
                "head aim (weapons)", applied, skipped);
            // These go through PatchLookWithHead so the camera is always turned back by a
            // finalizer, even when the game's search throws.
            PatchLookWithHead(harmony, "CG.Client.Player.Interactions.RaycastHandler",
                "FindInteractable", "head aim (interactions)", applied, skipped);
            PatchLookWithHead(harmony, "UI.Ping.PingAbility", "GetPingInfo",
                "head aim (quick ping)", applied, skipped);
            PatchLookWithHead(harmony, "UI.Ping.PingDefinition", "GetTarget",
                "head aim (ping wheel)", applied, skipped);
            // Turret aim is patched as a pair and sets TurretAim.Hooked itself.
            PatchTurretAim(harmony, applied, skipped);

            // Ping wheel in VR.
            Patch(harmony, "PingMenu", "Open",
                null, "PingWheelOpened", "head aim (ping wheel opened)", applied, skipped);
            Patch(harmony, "PingMenu", "Close",
                "PingWheelClosing", null, "head aim (ping wheel let go)", applied, skipped);
            Patch(harmony, "UI.Ping.RadialSelectionMenuVE", "Display",
                null, "WheelShown", "wheel backdrop", applied, skipped);

            // Also skipped quietly when the DLSS internals can't be resolved; the reason ends up
            // in the skipped list.
            PatchDlssEyes(harmony, applied, skipped);
            // The UUVR start-up hooks are only attempted when UUVR is present, so their absence
            // isn't reported as a failure.
            if (UuvrCompat.Installed)
                PatchUuvrStartup(harmony, applied, skipped);

            // Markers, screen points and mouse rays for the player camera, in both the
            // mono and the per-eye overloads.
            Type[] monoParameters = { typeof(Vector3) };
            // The per-eye overloads need their own patches, because calling the mono overload does
            // not pass through them.
            Type[] eyeParameters = { typeof(Vector3), typeof(CameraEye) };

            PatchMethod(harmony, AccessTools.Method(typeof(Camera), "WorldToViewportPoint", monoParameters),
                "WorldToViewportMono", null, "marker alignment", applied, skipped);
            PatchMethod(harmony, AccessTools.Method(typeof(Camera), "WorldToViewportPoint", eyeParameters),
                "WorldToViewport", null, "marker alignment (eye)", applied, skipped);
            PatchMethod(harmony, AccessTools.Method(typeof(Camera), "WorldToScreenPoint", monoParameters),
                "WorldToScreenMono", null, "screen alignment", applied, skipped);
            PatchMethod(harmony, AccessTools.Method(typeof(Camera), "WorldToScreenPoint", eyeParameters),
                "WorldToScreen", null, "screen alignment (eye)", applied, skipped);
            PatchMethod(harmony, AccessTools.Method(typeof(Camera), "ScreenToWorldPoint", monoParameters),
                "ScreenToWorldMono", null, "terminal mouse aim", applied, skipped);
            PatchMethod(harmony, AccessTools.Method(typeof(Camera), "ScreenToWorldPoint", eyeParameters),
                "ScreenToWorld", null, "terminal mouse aim (eye)", applied, skipped);
            PatchMethod(harmony, AccessTools.Method(typeof(Camera), "ScreenPointToRay", monoParameters),
                "ScreenPointToRayMono", null, "mouse rays", applied, skipped);
            PatchMethod(harmony, AccessTools.Method(typeof(Camera), "ScreenPointToRay", eyeParameters),
                "ScreenPointToRay", null, "mouse rays (eye)", applied, skipped);

            // Looked up after patching and independently of it, so the cursor refresh can still
            // work even if hiding the cursor graphic failed to patch.
            var cursorType = AccessTools.TypeByName("CG.Input.MouseCursor");
            if (cursorType != null)
            {
                _cursorTextureField = AccessTools.Field(cursorType, "_mouseCursorTexture");
                _updateCursorGraphic = AccessTools.Method(cursorType, "UpdateCursorGraphic");
            }

            // One summary line, so that a partly broken install is visible in the log without
            // failing the whole mod.
            Log.Info("Patched: " + string.Join(", ", applied.ToArray()) + ".");
            if (skipped.Count > 0)
                Log.Warn("Could not apply: " + string.Join("; ", skipped.ToArray()) +
                    ". The game may have been updated; those fixes are inactive, everything else still works.");
        }

        // The pass id DlssUseEyeNumber swapped out, put back by DlssRestorePassId.
        static int _dlssPassIdToRestore = -1;

        // Makes the game redraw its cursor, if it has one.
        public static void RefreshHardwareCursor()
        {
            // Without the field or the method, or when the game has no cursor texture, there is
            // nothing to redraw.
            if (_updateCursorGraphic == null || GameCursorTexture == null)
                return;

            try
            {
                // The two arguments match the parameters of the game's UpdateCursorGraphic, which
                // is static, hence the null target.
                _updateCursorGraphic.Invoke(null, new object[] { true, true });
            }
            catch (Exception e)
            {
                Log.Failure("Updating the Windows cursor", e);
            }
        }

        /// <summary>
        /// Resolves the type and the method declared on it; inherited methods are not matched.
        /// Every outcome adds one entry, to either applied or skipped.
        /// </summary>
        static void Patch(Harmony harmony, string typeName, string methodName,
            string prefix, string postfix, string label, List<string> applied, List<string> skipped)
        {
            MethodInfo target;
            try
            {
                var type = AccessTools.TypeByName(typeName);
                // A null type falls through to the "not found" entry below, rather than throwing.
                target = type == null ? null : AccessTools.DeclaredMethod(type, methodName);
            }
            catch (Exception e)
            {
                // A type that fails to load is skipped like a missing method.
                skipped.Add(label + " (" + e.GetType().Name + ": " + e.Message + ")");
                return;
            }

            if (target == null)
            {
                skipped.Add(label + " (" + typeName + "." + methodName + " not found)");
                return;
            }

            PatchMethod(harmony, target, prefix, postfix, label, applied, skipped);
        }

        // Same as Patch, with the head-aim prefix and a finalizer that swings the camera back.
        static void PatchLookWithHead(Harmony harmony, string typeName, string methodName,
            string label, List<string> applied, List<string> skipped)
        {
            MethodInfo target;
            try
            {
                var type = AccessTools.TypeByName(typeName);
                target = type == null ? null : AccessTools.DeclaredMethod(type, methodName);
            }
            catch (Exception e)
            {
                skipped.Add(label + " (" + e.GetType().Name + ": " + e.Message + ")");
                return;
            }

            if (target == null)
            {
                skipped.Add(label + " (" + typeName + "." + methodName + " not found)");
                return;
            }

            // The prefix stores the turned-from rotation in __state, and the finalizer gets it
            // even when the target throws, so the camera can't stay turned.
            PatchMethod(harmony, target, "LookWithHead", null, label, applied, skipped, "LookWithHeadEnd");
        }

        // Turret aiming needs both patches; it only counts as hooked when both applied.
        static void PatchTurretAim(Harmony harmony, List<string> applied, List<string> skipped)
        {
            var before = applied.Count;
            Patch(harmony, "ControllingTurret", "TrueUpdate", "TurretControls", null,
                "head aim (turret controls)", applied, skipped);
            Patch(harmony, "CinemachineBrainUpdater", "LateUpdate", null, "TurretCamera",
                "head aim (turret camera)", applied, skipped);
            // Exactly two new entries means that both patches applied. If only one did, the fix
            // stays off, so the controls are never taken over without the camera patch.
            TurretAim.Hooked = applied.Count - before == 2;
        }

        /// <summary>
        /// A null target, for example a missing overload, is logged as skipped instead of throwing.
        /// </summary>
        static void PatchMethod(Harmony harmony, MethodBase target, string prefix, string postfix,
            string label, List<string> applied, List<string> skipped, string finalizer = null)
        {
            if (target == null)
            {
                skipped.Add(label + " (method not found)");
                return;
            }

            try
            {
                // The label is added to applied only once Patch() has returned without throwing.
                ApplyPatch(harmony, target, prefix, postfix, finalizer);
                applied.Add(label);
            }
            catch (Exception e)
            {
                skipped.Add(label + " (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        // Kept out of line so that a failure while loading it is caught by PatchMethod.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ApplyPatch(Harmony harmony, MethodBase target, string prefix, string postfix, string finalizer)
        {
            // Each patch method is found on GamePatches by name. A misspelled name throws here and
            // ends up in the skipped list.
            var processor = harmony.CreateProcessor(target);
            if (prefix != null)
                processor.AddPrefix(new HarmonyMethod(typeof(GamePatches), prefix));
            if (postfix != null)
                processor.AddPostfix(new HarmonyMethod(typeof(GamePatches), postfix));
            if (finalizer != null)
                processor.AddFinalizer(new HarmonyMethod(typeof(GamePatches), finalizer));
            processor.Patch();
        }

        // DLSS in VR: lets DLSS work with the eye being rendered, and puts the pass id
        // back afterwards. Skipped when DlssEyes can't find what it needs.
        static void PatchDlssEyes(Harmony harmony, List<string> applied, List<string> skipped)
        {
            string missing;
            try
            {
                missing = DlssEyes.Resolve();
            }
            catch (Exception e)
            {
                // An exception from Resolve counts as a missing part, so DLSS support is skipped
                // rather than aborting Apply.
                missing = e.GetType().Name + ": " + e.Message;
            }

            if (missing != null)
            {
                skipped.Add("DLSS in VR (" + missing + ")");
                return;
            }

            // A nested type, named with '+'. If the type or the method is missing, PatchMethod
            // records it as skipped.
            var cameraStateType = AccessTools.TypeByName("UnityEngine.Rendering.HighDefinition.DLSSPass+CameraState");
            PatchMethod(harmony, cameraStateType == null ? null : AccessTools.DeclaredMethod(cameraStateType, "SubmitCommands"),
                "DlssUseEyeNumber", null, "DLSS in VR", applied, skipped, "DlssRestorePassId");
        }

        // Hooks the start-up of UUVR's UI manager and camera; UuvrCompat only counts as
        // hooked when both patches applied.
        static void PatchUuvrStartup(Harmony harmony, List<string> applied, List<string> skipped)
        {
            var before = applied.Count;
            Patch(harmony, "Uuvr.VrUi.VrUiManager", "Start", null,
                "UuvrUiManagerStarted", "UUVR UI start-up", applied, skipped);
            Patch(harmony, "Uuvr.VrCamera.VrCamera", "Start", null,
                "UuvrCameraStarted", "UUVR camera start-up", applied, skipped);
            // Marked as hooked only when both start-ups are patched. With one missing, UUVR's own
            // UI and camera handling would be left half on.
            if (applied.Count - before == 2)
                UuvrCompat.MarkHooked();
        }

        /// <summary>
        /// Each UUVR hook catches its own errors, so a failure in UUVR's Start can't be caused by
        /// us.
        /// </summary>
        static void UuvrUiManagerStarted(MonoBehaviour __instance)
        {
            try
            {
                UuvrCompat.TurnOffUiManager(__instance);
            }
            catch (Exception e)
            {
                Log.Failure("Turning off UUVR's UI handling", e);
            }
        }

        static void UuvrCameraStarted(MonoBehaviour __instance)
        {
            try
            {
                UuvrCompat.DisableHelperCamera(__instance);
            }
            catch (Exception e)
            {
                Log.Failure("Disabling UUVR's helper camera", e);
            }
        }

        // Under UUVR, reports DLSS as unsupported so the option is hidden, unless DLSS
        // is allowed in the VR settings. Returning false skips the game's own check.
        static bool HideDlss(ref bool __result)
        {
            if (!UuvrCompat.Installed)
                return true;

            // Allowed DLSS leaves the game's check alone, and logs the warning once.
            if (!Settings.DisableDlss.Value)
            {
                Log.InfoOnce("dlss-allowed", "DLSS is allowed in VR (experimental). If the game crashes or the image " +
                    "breaks with DLSS on, switch Graphics > Upscaling back to None, or turn off " +
                    "'Allow DLSS' in the VR tab.");
                return true;
            }

            // Patched onto the Supports check, so the option is hidden and a saved DLSS choice
            // can't be applied.
            __result = false;
            Log.InfoOnce("dlss", "DLSS removed from the graphics options because it breaks VR rendering. " +
                "A saved DLSS setting falls back to 'None'.");
            return false;
        }

        // Under UUVR, reports FSR3 as unsupported when it is disabled in the VR settings.
        static bool HideFsr3(ref bool __result)
        {
            // Both conditions must hold; outside UUVR, FSR3 stays as the game reports it.
            if (!Settings.DisableFsr3.Value || !UuvrCompat.Installed)
                return true;

            __result = false;
            Log.InfoOnce("fsr3", "FSR3 removed from the graphics options because it is not built for VR rendering.");
            return false;
        }

        static void DlssUseEyeNumber(HDCamera camera)
        {
            // The replaced pass id is kept here until the finalizer runs. -1 means there is
            // nothing to restore.
            _dlssPassIdToRestore = DlssEyes.UseEyeNumber(camera);
        }

        static void DlssRestorePassId(HDCamera camera)
        {
            // Reset before Restore, so a stale id is never reused if Restore throws.
            var passId = _dlssPassIdToRestore;
            _dlssPassIdToRestore = -1;
            DlssEyes.Restore(camera, passId);
        }

        // Runs our own coroutine in place of the game's when terminal screens are handled.
        static bool TerminalScreenEntered(MonoBehaviour __instance, ref System.Collections.IEnumerator __result)
        {
            if (!TerminalScreens.Applies)
                return true;

            // Our coroutine replaces the game's; returning false stops the game's version from
            // running as well.
            __result = TerminalScreens.EnterTerminalScreen(__instance);
            return false;
        }

        static bool ShipTerminalEntered(MonoBehaviour __instance, ref System.Collections.IEnumerator __result)
        {
            if (!TerminalScreens.Applies)
                return true;

            __result = TerminalScreens.EnterShipTerminal(__instance);
            return false;
        }

        // Turns the weapons' crosshair rotation from the camera's view to where the
        // head aims.
        static void AimWhereYouLook(ref Quaternion __result)
        {
            if (!HeadAim.Aiming)
                return;

            var camera = MarkerAlignment.PlayerCamera;
            if (camera == null)
                return;

            // The game expects the crosshair rotation relative to the camera. Un-rotating by the
            // camera and applying the aim moves it to the gaze. With an identity aim relative to
            // the camera, the result is unchanged.
            __result = Quaternion.Inverse(camera.transform.rotation) *
                HeadAim.AimRotation(camera) * __result;
        }

        // Swing the camera towards the gaze around the call and put it back afterwards.
        static void LookWithHead(ref Quaternion? __state)
        {
            // Null means the camera wasn't turned, so the finalizer does nothing.
            __state = HeadAim.TurnCamera();
        }

        static void LookWithHeadEnd(Quaternion? __state)
        {
            HeadAim.TurnCameraBack(__state);
        }

        // Returning false skips the game's turret input while we take it over.
        static bool TurretControls(object __instance)
        {
            // TakeOverInput returning true makes this return false, and the game's TrueUpdate is
            // skipped for that frame.
            return !TurretAim.TakeOverInput(__instance);
        }

        // After the camera update, while steering a turret.
        static void TurretCamera(CinemachineBrainUpdater __instance)
        {
            if (TurretAim.Steering)
                TurretAim.AfterCameraUpdate(__instance);
        }

        static void PingWheelOpened(MonoBehaviour __instance)
        {
            PingWheel.Opened(__instance);
        }

        static void PingWheelClosing(MonoBehaviour __instance)
        {
            PingWheel.Closing(__instance);
        }

        static void WheelShown(VisualElement __instance)
        {
            // Only in VR.
            if (XrState.IsActive)
                WheelBackdrop.Shown(__instance);
        }

        // Returning false means the pointer event was mapped onto the terminal screen.
        static bool TerminalScreenPointer(MonoBehaviour __instance, PointerEventData eventData)
        {
            if (!TerminalScreens.Applies)
                return true;

            try
            {
                // Any exception falls back to the game's own mapping instead of losing the click.
                return !TerminalScreens.TransformPointerEvent(__instance, eventData);
            }
            catch (Exception e)
            {
                Log.Failure("Mapping the mouse onto a terminal screen", e);
                return true;
            }
        }

        // Hides the turret screen's border in VR.
        static void HideTurretBorder(ref float alpha, CanvasGroup ___canvasGroup)
        {
            if (!XrState.IsActive || !Settings.HideTurretScreenBorder.Value)
                return;

            // Both the argument and the canvas group are zeroed, so the border stays hidden even
            // if PlaySequence sets the alpha some other way.
            alpha = 0f;
            if (___canvasGroup != null)
                ___canvasGroup.alpha = 0f;
            Log.InfoOnce("turret-border", "The turret screen's dark border is hidden in VR (it showed as a dark box around the UI).");
        }

        // Shows the intro video in VR.
        static void RedirectIntroVideo(MonoBehaviour __instance)
        {
            if (!Settings.FixIntroVideo.Value || !XrState.IsActive)
                return;

            // GetComponent may return null here, in which case Redirect receives null.
            IntroVideo.Redirect(__instance.GetComponent<VideoPlayer>());
        }

        // An exception here can only stop the VR tab, never crash the game.
        static void SettingsMenuCreated(MonoBehaviour __instance)
        {
            try
            {
                InstallVrSettingsTab(__instance);
            }
            catch (Exception e)
            {
                Log.Warn("Could not add the VR tab to the Settings menu (the game may have been updated): " +
                    e.GetType().Name + ": " + e.Message);
            }
        }

        static void SettingsMenuOpened(MonoBehaviour __instance)
        {
            try
            {
                RefreshVrSettingsTab(__instance);
            }
            catch (Exception e)
            {
                Log.Failure("Refreshing the VR settings tab", e);
            }
        }

        /// <summary>
        /// True from TryRestore means the VR tab handled the restore, and the game's restore is
        /// skipped.
        /// </summary>
        static bool SettingsRestoreClicked(MonoBehaviour __instance)
        {
            try
            {
                return !RestoreVrSettingsTab(__instance);
            }
            catch (Exception e)
            {
                Log.Failure("Restoring the VR settings", e);
                return true;
            }
        }

        // Kept out of line so that a game update changing the Settings UI's internals
        // can't break the rest of the mod.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void InstallVrSettingsTab(MonoBehaviour settingsScreen)
        {
            VrSettingsTab.Install(settingsScreen);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RefreshVrSettingsTab(MonoBehaviour settingsScreen)
        {
            VrSettingsTab.Refresh(settingsScreen);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool RestoreVrSettingsTab(MonoBehaviour settingsScreen)
        {
            return VrSettingsTab.TryRestore(settingsScreen);
        }

        // Keeps the Windows cursor graphic hidden in VR while the VR cursor is shown.
        static void HideHardwareCursorGraphic(ref bool showTexture)
        {
            // Only hidden when the VR cursor is shown instead, so the player is never left without
            // a cursor.
            if (!XrState.IsActive || !Settings.HideHardwareCursor.Value || !Settings.ShowVrCursor.Value)
                return;

            showTexture = false;
        }

        // The mono overloads go through the per-eye ones. The original method runs
        // whenever MarkerAlignment doesn't apply to the camera and eye.
        static bool WorldToViewportMono(Camera __instance, Vector3 position, ref Vector3 __result)
        {
            return WorldToViewport(__instance, position, CameraEye.Mono, ref __result);
        }

        static bool WorldToViewport(Camera __instance, Vector3 position, CameraEye eye, ref Vector3 __result)
        {
            // Applies decides for each camera and eye. Other cameras, such as UI or per-eye ones,
            // keep Unity's own projection.
            if (!MarkerAlignment.Applies(__instance, eye))
                return true;

            __result = MarkerAlignment.WorldToViewport(__instance, position);
            return false;
        }

        static bool WorldToScreenMono(Camera __instance, Vector3 position, ref Vector3 __result)
        {
            return WorldToScreen(__instance, position, CameraEye.Mono, ref __result);
        }

        static bool WorldToScreen(Camera __instance, Vector3 position, CameraEye eye, ref Vector3 __result)
        {
            if (!MarkerAlignment.Applies(__instance, eye))
                return true;

            __result = MarkerAlignment.WorldToScreen(__instance, position);
            return false;
        }

        static bool ScreenToWorldMono(Camera __instance, Vector3 position, ref Vector3 __result)
        {
            return ScreenToWorld(__instance, position, CameraEye.Mono, ref __result);
        }

        static bool ScreenToWorld(Camera __instance, Vector3 position, CameraEye eye, ref Vector3 __result)
        {
            if (!MarkerAlignment.Applies(__instance, eye))
                return true;

            __result = MarkerAlignment.ScreenToWorld(__instance, position);
            return false;
        }

        static bool ScreenPointToRayMono(Camera __instance, Vector3 pos, ref Ray __result)
        {
            return ScreenPointToRay(__instance, pos, CameraEye.Mono, ref __result);
        }

        static bool ScreenPointToRay(Camera __instance, Vector3 pos, CameraEye eye, ref Ray __result)
        {
            if (!MarkerAlignment.Applies(__instance, eye))
                return true;

            __result = MarkerAlignment.ScreenToRay(__instance, pos);
            return false;
        }
    }
}
