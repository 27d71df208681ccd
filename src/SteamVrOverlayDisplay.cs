/*
 * Shows the game's UI through SteamVR overlays: a main panel, an optional background fill behind
 * it, and head-locked overlays (slot 0 for an FPS counter, then one per HUD layer). TryCreate
 * checks for Direct3D 11 and OpenVR, finds or creates each overlay by key and builds the display.
 * Each frame, Update pushes bounds, width, placement, visibility, fill and head-locked pictures,
 * sending only values that changed. Textures then reach SteamVR either through
 * SubmitFromMainThread or through a render-thread plugin event queued by AppendSubmit. That
 * callback is static, so it reads copies of the state from static fields guarded by SubmitLock.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Valve.VR;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Shows the UI on a SteamVR overlay: a textured quad composited by the SteamVR compositor on
    /// top of the game (simulated frames included) and placed as an absolute quad in the room, or
    /// turned into a fixed view quad relative to the head.
    /// </summary>
    internal sealed class SteamVrOverlayDisplay : IUiDisplay
    {
        /// <summary>
        /// Overlay keys are looked up with FindOverlay before CreateOverlay, so an overlay already
        /// registered under the same key is reused rather than created again.
        /// </summary>
        private const string OverlayKey = "voidcrew.vruifix.ui";
        private const string FillKey = "voidcrew.vruifix.fill";

        /// <summary>
        /// How far the background fill extends beyond the panel's own footprint, in metres of
        /// distance from the viewer.
        /// </summary>
        private const float FillHeadroom = 1f;
        /// <summary>
        /// Half of the horizontal angle the fill covers as seen from the head. The width is
        /// 2·d·tan(80°) ≈ 11.34·d, so a fill 3 m away is about 34 m wide.
        /// </summary>
        private const float FillHalfAngle = 80f;
        /// <summary>
        /// Head angular speed in degrees per second below which MeasureSpaceFrame counts the head
        /// as still.
        /// </summary>
        private const float StillTurnSpeed = 10f;
        /// <summary>
        /// Seconds MeasureSpaceFrame waits for a still head before it takes a rough measurement,
        /// used only while no measurement exists yet.
        /// </summary>
        private const float StillWaitSeconds = 3f;

        /// <summary>
        /// These static fields are the copy of state the render-thread callback reads, because that
        /// callback has no instance; the main thread writes them under SubmitLock.
        /// </summary>
        private static CVROverlay _submitOverlay;
        private static ulong _submitHandle;
        private static Texture_t _submitTexture;
        private static ulong _submitFillHandle;
        private static Texture_t _submitFillTexture;
        private static bool _submitFillActive;
        /// <summary>
        /// OpenVR init token captured with the submit state; the callback skips submission when the
        /// current session no longer matches it.
        /// </summary>
        private static uint _submitInitToken;
        /// <summary>
        /// Written by either submit path without the lock and read by ReportRenderThreadProblems on
        /// the main thread, hence volatile; _submitCount goes through Interlocked instead.
        /// </summary>
        private static volatile int _submitError;
        private static volatile string _submitException;
        private static long _submitCount;

        private readonly CVROverlay _overlay;
        private readonly ulong _handle;
        private readonly ulong _fillHandle;
        /// <summary>
        /// Indexed like the slot arrays; an entry stays null when its overlay could not be found or
        /// created.
        /// </summary>
        private readonly HeadLockedOverlay[] _headLocked;
        /// <summary>
        /// Small texture whose whole content is the fill colour, written by a clear in
        /// AppendSubmit; null when there is no fill overlay.
        /// </summary>
        private readonly RenderTexture _fillTexture;
        private readonly uint _initToken;
        /// <summary>
        /// Last visibility sent to SteamVR, so Show/Hide is called only on a change.
        /// </summary>
        private bool _shown;
        private bool _fillShown;
        private Color _fillColour;
        private Vector3 _center;
        private Vector3 _headPosition;
        /// <summary>
        /// False until a real head pose has been captured; until then PlaceInRoom uses a default
        /// head position.
        /// </summary>
        private bool _headKnown;
        /// <summary>
        /// Results of the last MeasureSpaceFrame run, kept for Status: yaw and tilt in degrees, and
        /// the head turn speed at that moment.
        /// </summary>
        private bool _frameMeasured;
        private bool _frameStill;
        private float _frameYaw;
        private float _frameTilt;
        private float _frameTurnSpeed;
        /// <summary>
        /// Cached together with _displayFrequency; -1 there means the headset properties have not
        /// been read yet.
        /// </summary>
        private float _vsyncToPhotons;
        private Camera _camera;
        /// <summary>
        /// Layout distance and height offset at the last recentre; when either changes and the
        /// panel does not follow the head, PlaceInRoom recentres.
        /// </summary>
        private float _centerDistance;
        private float _centerOffset;
        private PanelAnchor _appliedAnchor;
        private int _reportedError;
        private string _reportedException;
        /// <summary>
        /// Fields named applied hold the last value sent to SteamVR. They start at values no real
        /// setting equals (-1, or NaN, which never compares equal), so the first Update always
        /// sends them.
        /// </summary>
        private float _appliedFillAlpha = -1f;
        private float _appliedFillDistance = -1f;

        /// <summary>
        /// Both flags start true, so the first room placement reads the tracking space, captures
        /// the head and measures the frame; Recenter sets them again.
        /// </summary>
        private bool _needsRecenter = true;
        private Matrix4x4 _spaceFrame = Matrix4x4.identity;
        private bool _needsFrame = true;
        /// <summary>
        /// Time at which waiting for a still head began, or -1 when no wait is running.
        /// </summary>
        private float _frameWaitStart = -1f;
        private Matrix4x4 _frame = Matrix4x4.identity;
        private float _displayFrequency = -1f;
        private Matrix4x4 _appliedRotation = Matrix4x4.identity;
        /// <summary>
        /// Tracking space the absolute transform is expressed in, read from the compositor on each
        /// recentre.
        /// </summary>
        private ETrackingUniverseOrigin _origin = ETrackingUniverseOrigin.TrackingUniverseStanding;
        private float _appliedWidth = -1f;
        private int _appliedFlip = -1;
        private Vector3 _appliedPosition = new Vector3(float.NaN, 0f, 0f);

        /// <summary>
        /// The main overlay is set to premultiplied alpha and sort order 1, and is kept hidden
        /// until Update shows it. The fill gets sort order 0 and the head-locked overlays get 2 or
        /// 3, so the fill sits under the panel and the FPS counter sits highest. The slot arrays
        /// must be sized before the HeadLockedOverlay constructors run, because each of them writes
        /// its own entry in HeadLockedSlots.
        /// </summary>
        private SteamVrOverlayDisplay(CVROverlay overlay, ulong handle, ulong fillHandle, ulong[] headLockedHandles, string[] headLockedLabels)
        {
            _overlay = overlay;
            _handle = handle;
            _fillHandle = fillHandle;
            _initToken = OpenVR.GetInitToken();
            Check(_overlay.SetOverlayFlag(handle, VROverlayFlags.IsPremultiplied, true), "SetOverlayFlag(IsPremultiplied)");
            Check(_overlay.SetOverlaySortOrder(handle, 1), "SetOverlaySortOrder");
            _overlay.HideOverlay(handle);
            if (fillHandle != 0UL)
            {
                // Only a single colour is ever needed, so a 4×4 sRGB target is enough; it is
                // filled by a clear on the render thread.
                _fillTexture = new RenderTexture(4, 4, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB)
                {
                    name = "VoidCrewVRUIFix_Fill",
                    hideFlags = HideFlags.HideAndDontSave
                };
                _fillTexture.Create();
                Check(_overlay.SetOverlaySortOrder(fillHandle, 0), "SetOverlaySortOrder(fill)");
                _overlay.HideOverlay(fillHandle);
                IntPtr fillPixels = _fillTexture.GetNativeTexturePtr();
                lock (SubmitLock)
                {
                    _submitFillHandle = fillHandle;
                    // The fill's submit slot is registered inactive; UpdateFill turns it on only
                    // while the fill is shown.
                    _submitFillTexture = new Texture_t { handle = fillPixels, eType = ETextureType.DirectX, eColorSpace = EColorSpace.Auto };
                    _submitFillActive = false;
                }
            }
            lock (SubmitLock)
            {
                // Both arrays have the same length. The main thread writes HeadLockedSlots; the
                // callback copies it into RenderThreadSlots under the lock and reads that copy
                // after releasing the lock.
                HeadLockedSlots = new SubmitSlot[headLockedHandles.Length];
                RenderThreadSlots = new SubmitSlot[headLockedHandles.Length];
            }
            _headLocked = new HeadLockedOverlay[headLockedHandles.Length];
            for (int i = 0; i < headLockedHandles.Length; i++)
            {
                if (headLockedHandles[i] != 0UL)
                {
                    // Slot 0 is the FPS counter and gets sort order 3; every HUD layer gets 2.
                    _headLocked[i] = new HeadLockedOverlay(this, headLockedHandles[i], i, headLockedLabels[i], (uint)(i == 0 ? 3 : 2));
                }
            }
        }

        public string Name { get { return "SteamVR overlay"; } }
        /// <summary>
        /// OpenVR hands out a new init token when it is shut down and started again, so overlay
        /// handles from an earlier session are stale; Update, SubmitFromMainThread and Shutdown
        /// check this before using them.
        /// </summary>
        public bool IsAlive { get { return OpenVR.GetInitToken() == _initToken; } }

        /// <summary>
        /// Diagnostic summary. The submit count is read with Interlocked because the render thread
        /// increments it.
        /// </summary>
        public string Status
        {
            get
            {
                return "handle 0x" + _handle.ToString("X") +
                    ", shown " + _shown +
                    ", tracking space " + _origin +
                    ", centre " + _center + " (" + (Settings.OverlayFollowsHeadPosition.Value ? "moves with your head's position" : "fixed in the room where it was centred") + ")" +
                    (_frameMeasured
                        ? ", game forward " + Mathf.Abs(_frameYaw).ToString("0") + "° to the " + (_frameYaw < 0f ? "left" : "right") +
                          " of the space's forward (" + (_frameStill ? "measured with the head still" : "rough, measuring again once the head is still") +
                          ", " + _frameTilt.ToString("0.0") + "° off level, head turning " + _frameTurnSpeed.ToString("0") + "°/s)"
                        : ", game forward not measured yet") +
                    ", frames submitted " + Interlocked.Read(ref _submitCount) + " (" + (Settings.SubmitOverlayOnRenderThread.Value ? "render thread" : "main thread") + ")" +
                    ", last SteamVR error " + (EVROverlayError)_submitError +
                    ", background fill " + (_fillShown ? "shown " + _appliedFillDistance.ToString("0.0") + " m away" : "hidden") +
                    (_submitException != null ? ", last exception " + _submitException : "");
            }
        }

        /// <summary>
        /// Returns advice when the panel is shown but neither submit path has reached its increment
        /// of _submitCount yet; otherwise returns null.
        /// </summary>
        public string CheckHealth()
        {
            if (_shown && Interlocked.Read(ref _submitCount) == 0L)
            {
                return "No UI frames have reached SteamVR yet. If the headset shows no UI, set 'Submit Overlay On Render Thread' to false, or 'UI Display Mode' to InGamePanel, in the config and restart the game.";
            }
            return null;
        }

        /// <summary>
        /// Checks run in order and each failure sets reason. A failure to create the main overlay
        /// aborts. The fill and head-locked overlays are optional: a failure leaves handle 0 and
        /// the display runs without that overlay. The Direct3D 11 check matters because every
        /// Texture_t built here declares ETextureType.DirectX.
        /// </summary>
        public static IUiDisplay TryCreate(out string reason)
        {
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
            {
                reason = "the game is running on " + SystemInfo.graphicsDeviceType + " and the overlay supports Direct3D 11 only";
                return null;
            }
            if (!XrState.IsOpenVr)
            {
                reason = "UUVR is not using OpenVR (VR device: '" + XrState.DeviceName + "')";
                return null;
            }
            CVROverlay overlay = OpenVR.Overlay;
            if (overlay == null)
            {
                reason = "the OpenVR overlay interface is not available";
                return null;
            }
            ulong handle = 0UL;
            if (overlay.FindOverlay(OverlayKey, ref handle) != EVROverlayError.None || handle == 0UL)
            {
                // FindOverlay may have written into handle, so it is reset before CreateOverlay
                // fills it.
                handle = 0UL;
                EVROverlayError error = overlay.CreateOverlay(OverlayKey, "Void Crew UI", ref handle);
                if (error != EVROverlayError.None)
                {
                    reason = "SteamVR refused to create the overlay (" + overlay.GetOverlayErrorNameFromEnum(error) + ")";
                    return null;
                }
            }
            ulong fillHandle = 0UL;
            if (overlay.FindOverlay(FillKey, ref fillHandle) != EVROverlayError.None || fillHandle == 0UL)
            {
                fillHandle = 0UL;
                if (overlay.CreateOverlay(FillKey, "Void Crew UI background", ref fillHandle) != EVROverlayError.None)
                {
                    fillHandle = 0UL;
                }
            }
            // Slot order is fixed: 0 is the FPS counter, and 1..n follow HudLayers.All. Update
            // passes state.Pictures[i] to slot i, so the pictures must use the same indexing.
            HudLayer[] layers = HudLayers.All;
            ulong[] headLockedHandles = new ulong[1 + layers.Length];
            string[] headLockedLabels = new string[1 + layers.Length];
            headLockedHandles[0] = FindOrCreate(overlay, HudLayers.FpsOverlayKey, "Void Crew FPS counter");
            headLockedLabels[0] = "fps";
            for (int i = 0; i < layers.Length; i++)
            {
                headLockedHandles[i + 1] = FindOrCreate(overlay, HudLayers.OverlayKey(layers[i]), "Void Crew " + layers[i].Placement.Title.ToLowerInvariant());
                headLockedLabels[i + 1] = layers[i].Id;
            }
            reason = null;
            return new SteamVrOverlayDisplay(overlay, handle, fillHandle, headLockedHandles, headLockedLabels);
        }

        /// <summary>
        /// Returns 0 when the overlay can neither be found nor created, which callers treat as no
        /// overlay.
        /// </summary>
        private static ulong FindOrCreate(CVROverlay overlay, string key, string name)
        {
            ulong handle = 0UL;
            if (overlay.FindOverlay(key, ref handle) == EVROverlayError.None && handle != 0UL)
            {
                return handle;
            }
            ulong created = 0UL;
            return overlay.CreateOverlay(key, name, ref created) == EVROverlayError.None ? created : 0UL;
        }

        /// <summary>
        /// Takes the native pointer on the main thread and publishes it, with the overlay, handle
        /// and token, for the callback. A null texture stores a zero pointer: the callback then
        /// skips submission, and the next Update hides the panel.
        /// </summary>
        public void SetTexture(RenderTexture texture)
        {
            IntPtr nativeTexture = texture != null ? texture.GetNativeTexturePtr() : IntPtr.Zero;
            lock (SubmitLock)
            {
                _submitOverlay = _overlay;
                _submitHandle = _handle;
                _submitInitToken = _initToken;
                _submitTexture = new Texture_t
                {
                    handle = nativeTexture,
                    eType = ETextureType.DirectX,
                    eColorSpace = EColorSpace.Auto
                };
            }
        }

        /// <summary>
        /// Runs once per frame on the main thread. It does nothing after the OpenVR session has
        /// changed. Each step sends a value only when it differs from the applied one. Head-locked
        /// overlays get a default picture while the panel is hidden, which hides them too.
        /// </summary>
        public void Update(PanelState state)
        {
            if (!IsAlive)
            {
                return;
            }
            _camera = state.Camera;
            int flip = Settings.FlipVertically.Value ? 1 : 0;
            if (flip != _appliedFlip)
            {
                // With flip off, the bounds run v from 1 to 0, drawing the texture upside down
                // relative to raw v; FlipVertically sets 0 to 1 instead.
                VRTextureBounds_t bounds = new VRTextureBounds_t { uMin = 0f, uMax = 1f, vMin = flip == 1 ? 0f : 1f, vMax = flip == 1 ? 1f : 0f };
                Check(_overlay.SetOverlayTextureBounds(_handle, ref bounds), "SetOverlayTextureBounds");
                _appliedFlip = flip;
            }
            float width = PanelLayout.WidthMeters;
            // A 0.1 mm threshold keeps float noise in the layout from resending the width every
            // frame.
            if (Mathf.Abs(width - _appliedWidth) > 0.0001f)
            {
                Check(_overlay.SetOverlayWidthInMeters(_handle, width), "SetOverlayWidthInMeters");
                _appliedWidth = width;
            }
            ApplyPlacement();
            // Shown needs both the caller's visibility and a texture set through SetTexture.
            bool shown = state.Visible && _submitTexture.handle != IntPtr.Zero;
            if (shown != _shown)
            {
                Check(shown ? _overlay.ShowOverlay(_handle) : _overlay.HideOverlay(_handle), shown ? "ShowOverlay" : "HideOverlay");
                _shown = shown;
            }
            // Color.clear has alpha 0, below UpdateFill's threshold, so hiding the panel hides the
            // fill as well.
            UpdateFill(shown ? state.Fill : Color.clear);
            HeadLockedPicture[] pictures = state.Pictures;
            for (int i = 0; i < _headLocked.Length; i++)
            {
                if (_headLocked[i] != null)
                {
                    // A slot beyond the pictures array gets a default picture, whose null texture
                    // hides that overlay.
                    _headLocked[i].Update(shown && pictures != null && i < pictures.Length ? pictures[i] : default(HeadLockedPicture));
                }
            }
            // Errors recorded by either submit path are logged here on the main thread, once per
            // distinct value.
            ReportRenderThreadProblems();
        }

        /// <summary>
        /// The fill is a head-relative quad placed straight ahead and kept beyond the panel. Alpha
        /// above 0.003 counts as visible. The colour is stored for AppendSubmit, while the opacity
        /// goes to SteamVR through SetOverlayAlpha. A change in visibility also flips
        /// _submitFillActive under the lock, so the callback submits the fill texture only while it
        /// is shown.
        /// </summary>
        private void UpdateFill(Color fill)
        {
            if (_fillHandle == 0UL)
            {
                return;
            }
            bool shown = fill.a > 0.003f;
            if (shown)
            {
                float distance = FillDistance();
                if (Mathf.Abs(distance - _appliedFillDistance) > 0.001f)
                {
                    // Identity rotation with translation -distance on z: OpenVR looks down -z, so
                    // this puts the quad straight ahead of the headset.
                    HmdMatrix34_t transform = new HmdMatrix34_t { m0 = 1f, m5 = 1f, m10 = 1f, m11 = -distance };
                    Check(_overlay.SetOverlayTransformTrackedDeviceRelative(_fillHandle, OpenVR.k_unTrackedDeviceIndex_Hmd, ref transform), "SetOverlayTransformTrackedDeviceRelative(fill)");
                    // Example: distance 3 m gives a width of 2·3·tan(80°) ≈ 34 m.
                    Check(_overlay.SetOverlayWidthInMeters(_fillHandle, 2f * distance * Mathf.Tan(FillHalfAngle * Mathf.Deg2Rad)), "SetOverlayWidthInMeters(fill)");
                    _appliedFillDistance = distance;
                }
                if (Mathf.Abs(fill.a - _appliedFillAlpha) > 0.002f)
                {
                    Check(_overlay.SetOverlayAlpha(_fillHandle, fill.a), "SetOverlayAlpha(fill)");
                    _appliedFillAlpha = fill.a;
                }
                _fillColour = fill;
            }
            if (shown != _fillShown)
            {
                Check(shown ? _overlay.ShowOverlay(_fillHandle) : _overlay.HideOverlay(_fillHandle), shown ? "ShowOverlay(fill)" : "HideOverlay(fill)");
                _fillShown = shown;
                lock (SubmitLock)
                {
                    _submitFillActive = shown;
                }
            }
        }

        /// <summary>
        /// Distance of the background fill from the head: just beyond the panel's farthest corner,
        /// plus FillHeadroom, so the fill stays behind the panel.
        /// </summary>
        private static float FillDistance()
        {
            // Example: distance 1.5, width 1.6 and height 0.9 with no offset give sqrt(2.25 + 0.64
            // + 0.2025) ≈ 1.76, plus 1 m of headroom ≈ 2.76 m. Adding |HeightOffset| to the
            // half-height covers the corner moved farthest by the offset.
            float ahead = PanelLayout.Distance;
            float halfWidth = PanelLayout.WidthMeters * 0.5f;
            float halfHeight = PanelLayout.HeightMeters * 0.5f + Mathf.Abs(PanelLayout.HeightOffset);
            return Mathf.Sqrt(ahead * ahead + halfWidth * halfWidth + halfHeight * halfHeight) + FillHeadroom;
        }

        /// <summary>
        /// Called with a command buffer that runs on the render thread. The fill clear is queued
        /// before the submit event, so the fill texture already holds its colour when the callback
        /// sends it.
        /// </summary>
        public void AppendSubmit(CommandBuffer commands)
        {
            if (_fillShown && _fillTexture != null)
            {
                Color c = _fillColour.linear;
                commands.SetRenderTarget(_fillTexture);
                // Alpha is forced to 1 here because the fill's transparency is applied through
                // SetOverlayAlpha in UpdateFill.
                commands.ClearRenderTarget(false, true, new Color(c.r, c.g, c.b, 1f));
            }
            if (Settings.SubmitOverlayOnRenderThread.Value && _shown)
            {
                // The native function pointer makes Unity call SubmitOnRenderThread on the render
                // thread when the buffer reaches this point.
                commands.IssuePluginEventAndData(SubmitCallbackPtr, 0, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Used only when render-thread submission is off. It submits the panel, the fill and the
        /// head-locked textures, just as the callback does, but reads the fields directly. Only the
        /// main panel's error is kept for ReportRenderThreadProblems.
        /// </summary>
        public void SubmitFromMainThread()
        {
            if (Settings.SubmitOverlayOnRenderThread.Value || !_shown || !IsAlive)
            {
                return;
            }
            Texture_t texture = _submitTexture;
            EVROverlayError error = _overlay.SetOverlayTexture(_handle, ref texture);
            if (error != EVROverlayError.None)
            {
                _submitError = (int)error;
            }
            if (_fillShown)
            {
                Texture_t fillTexture = _submitFillTexture;
                _overlay.SetOverlayTexture(_fillHandle, ref fillTexture);
            }
            foreach (HeadLockedOverlay overlay in _headLocked)
            {
                if (overlay != null)
                {
                    overlay.SubmitFromMainThread();
                }
            }
            Interlocked.Increment(ref _submitCount);
        }

        /// <summary>
        /// Makes the next PlaceInRoom re-read the tracking space, capture the head again and
        /// measure the frame again. Resetting the wait restarts the 3 s timer. _frameMeasured stays
        /// true, so while the head keeps turning the old frame is kept until the head is still.
        /// </summary>
        public void Recenter()
        {
            _needsRecenter = true;
            _needsFrame = true;
            _frameWaitStart = -1f;
        }

        /// <summary>
        /// Shared submit state is cleared under the lock first, so a callback that is already
        /// queued finds a null overlay and returns. Overlays are hidden and destroyed only if the
        /// session that created them is still running. The fill texture is released either way.
        /// </summary>
        public void Shutdown()
        {
            lock (SubmitLock)
            {
                _submitHandle = 0UL;
                _submitOverlay = null;
                _submitTexture = default(Texture_t);
                _submitFillHandle = 0UL;
                _submitFillTexture = default(Texture_t);
                _submitFillActive = false;
                Array.Clear(HeadLockedSlots, 0, HeadLockedSlots.Length);
            }
            if (IsAlive)
            {
                _overlay.HideOverlay(_handle);
                _overlay.DestroyOverlay(_handle);
                if (_fillHandle != 0UL)
                {
                    _overlay.HideOverlay(_fillHandle);
                    _overlay.DestroyOverlay(_fillHandle);
                }
                foreach (HeadLockedOverlay overlay in _headLocked)
                {
                    if (overlay != null)
                    {
                        overlay.Destroy();
                    }
                }
            }
            if (_fillTexture != null)
            {
                _fillTexture.Release();
                UnityEngine.Object.Destroy(_fillTexture);
            }
        }

        /// <summary>
        /// Head anchor: a fixed offset from the headset, Distance ahead on OpenVR's -z and
        /// HeightOffset up. Game-camera anchor: an absolute pose in the tracking space from
        /// PlaceInRoom. Nothing is sent when anchor, position and rotation all match the last
        /// applied values.
        /// </summary>
        private void ApplyPlacement()
        {
            PanelAnchor anchor = HeadAim.PanelFollowsHead ? PanelAnchor.Head : PanelAnchor.GameCamera;
            Vector3 position;
            Matrix4x4 rotation = Matrix4x4.identity;
            if (anchor == PanelAnchor.Head)
            {
                position = new Vector3(0f, PanelLayout.HeightOffset, -PanelLayout.Distance);
            }
            else
            {
                PlaceInRoom(out position, out rotation);
            }
            if (anchor == _appliedAnchor && position == _appliedPosition && rotation == _appliedRotation)
            {
                return;
            }
            // HmdMatrix34_t is a row-major 3×4 matrix: the rotation rows fill the first three
            // columns and the position fills the fourth.
            HmdMatrix34_t transform = new HmdMatrix34_t
            {
                m0 = rotation.m00, m1 = rotation.m01, m2 = rotation.m02, m3 = position.x,
                m4 = rotation.m10, m5 = rotation.m11, m6 = rotation.m12, m7 = position.y,
                m8 = rotation.m20, m9 = rotation.m21, m10 = rotation.m22, m11 = position.z
            };
            if (anchor == PanelAnchor.Head)
            {
                Check(_overlay.SetOverlayTransformTrackedDeviceRelative(_handle, OpenVR.k_unTrackedDeviceIndex_Hmd, ref transform), "SetOverlayTransformTrackedDeviceRelative");
            }
            else
            {
                Check(_overlay.SetOverlayTransformAbsolute(_handle, _origin, ref transform), "SetOverlayTransformAbsolute");
            }
            _appliedAnchor = anchor;
            _appliedPosition = position;
            _appliedRotation = rotation;
        }

        /// <summary>
        /// Places the panel in the real room, in SteamVR's tracking space.
        /// <para>
        /// Once centred it stays where it was put unless it is set to follow the head's position,
        /// and the forward the space is expressed in is measured against the game's camera
        /// rotation (see MeasureSpaceFrame).
        /// </para>
        /// </summary>
        private void PlaceInRoom(out Vector3 position, out Matrix4x4 rotation)
        {
            // In follow mode the head position is refreshed every frame with photon prediction.
            // Otherwise it is captured only on a recentre, and a change in distance or height
            // offset forces one. Without a pose yet, the head defaults to 1.6 m high in standing
            // space or to the origin otherwise. The panel frame is the measured space frame times
            // the game camera's rotation, converted to OpenVR handedness.
            bool follow = Settings.OverlayFollowsHeadPosition.Value;
            if (!follow && (_centerDistance != PanelLayout.Distance || _centerOffset != PanelLayout.HeightOffset))
            {
                _needsRecenter = true;
            }
            if (_needsRecenter)
            {
                CVRCompositor compositor = OpenVR.Compositor;
                _origin = compositor != null ? compositor.GetTrackingSpace() : ETrackingUniverseOrigin.TrackingUniverseStanding;
            }
            Vector3 headPosition;
            Matrix4x4 spaceRotation;
            float turnSpeed;
            // Prediction is applied only when following, since only then does the panel move with
            // the head each frame.
            bool trackingKnown = TryGetHeadPose(_origin, follow ? PredictedSecondsToPhotons() : 0f, out headPosition, out spaceRotation, out turnSpeed);
            if (trackingKnown && _needsFrame)
            {
                MeasureSpaceFrame(spaceRotation, turnSpeed);
            }
            if (trackingKnown && (follow || _needsRecenter))
            {
                _headPosition = headPosition;
                _headKnown = true;
            }
            else if (!_headKnown)
            {
                _headPosition = new Vector3(0f, _origin == ETrackingUniverseOrigin.TrackingUniverseStanding ? 1.6f : 0f, 0f);
            }
            if (_needsRecenter)
            {
                // The recentre stays pending until a real pose arrives, so it is retried every
                // frame until then.
                _needsRecenter = !trackingKnown;
                _centerDistance = PanelLayout.Distance;
                _centerOffset = PanelLayout.HeightOffset;
                Log.Verbose("SteamVR overlay centred around " + _headPosition + " in " + _origin +
                    (trackingKnown ? "" : " (headset pose not available yet, using a default height)") +
                    (follow ? ", moving with the head's position" : ", fixed in the room"));
            }
            // The camera rotation is converted to OpenVR handedness by MirrorZ and then turned by
            // the measured yaw between the game's forward and the tracking space.
            _frame = _spaceFrame * MirrorZ(Matrix4x4.Rotate(UuvrCompat.CameraInTrackingSpace(_camera)));
            // The offset (0, HeightOffset, -Distance) is taken in the frame's axes, so the panel
            // sits Distance ahead along the game's forward.
            _center = _headPosition + _frame.MultiplyVector(new Vector3(0f, PanelLayout.HeightOffset, -PanelLayout.Distance));
            position = _center;
            rotation = _frame;
        }

        /// <summary>
        /// Finds the orientation of the Unity camera rotation in SteamVR's tracking space: the one
        /// unknown in the panel's own frame, which otherwise comes from SteamVR alone.
        /// <para>
        /// Measured with the head still; if the head keeps turning, a rough measurement is taken
        /// after a wait and repeated once the head is still.
        /// </para>
        /// </summary>
        private void MeasureSpaceFrame(Matrix4x4 headRotation, float turnSpeed)
        {
            // A turning head first starts the wait timer. If a measurement already exists, it is
            // kept and this returns; otherwise a rough measurement is taken once StillWaitSeconds
            // have passed. A still head is always measured.
            bool still = turnSpeed < StillTurnSpeed;
            if (!still)
            {
                if (_frameWaitStart < 0f)
                {
                    _frameWaitStart = Time.unscaledTime;
                }
                if (_frameMeasured || Time.unscaledTime - _frameWaitStart < StillWaitSeconds)
                {
                    return;
                }
            }
            Quaternion uuvrHead;
            // UUVR's head rotation is tried first, then HeadAim's estimate. If both fail,
            // _needsFrame stays set and the measurement is retried next frame.
            if (!UuvrCompat.TryGetHeadRotation(_camera, out uuvrHead) && !HeadAim.TryGetHeadRelativeToGameCamera(_camera, out uuvrHead))
            {
                return;
            }
            // The transpose of a rotation is its inverse, so this is SteamVR's head rotation times
            // the inverse of the game's head rotation, in OpenVR handedness: it maps game
            // directions into the tracking space.
            Matrix4x4 headToSpace = headRotation * MirrorZ(Matrix4x4.Rotate(uuvrHead)).transpose;
            Vector3 forward = headToSpace.MultiplyVector(new Vector3(0f, 0f, -1f));
            // Yaw is 0 when game forward is -z. For example, a forward of (0.707, 0, -0.707) gives
            // atan2(0.707, 0.707) = 45°, to the right. Tilt is the angle between the two up axes,
            // from m11, clamped so Acos stays defined.
            _frameYaw = Mathf.Atan2(forward.x, -forward.z) * Mathf.Rad2Deg;
            _frameTilt = Mathf.Acos(Mathf.Clamp(headToSpace.m11, -1f, 1f)) * Mathf.Rad2Deg;
            _frameTurnSpeed = turnSpeed;
            Matrix4x4 frame = Matrix4x4.identity;
            Vector3 flat = new Vector3(forward.x, 0f, forward.z);
            // Below 0.5° of yaw, or with a near-vertical forward, the identity is kept. Otherwise
            // a yaw-only rotation is built with columns right, up and back. A flat forward of (0,
            // 0, -1) gives back (0, 0, 1) and right = up × back = (1, 0, 0), which is the
            // identity.
            if (flat.sqrMagnitude > 1e-6f && Mathf.Abs(_frameYaw) >= 0.5f)
            {
                Vector3 back = -flat.normalized;
                Vector3 right = Vector3.Cross(Vector3.up, back);
                frame.SetColumn(0, new Vector4(right.x, right.y, right.z, 0f));
                frame.SetColumn(1, new Vector4(0f, 1f, 0f, 0f));
                frame.SetColumn(2, new Vector4(back.x, back.y, back.z, 0f));
            }
            _spaceFrame = frame;
            _frameMeasured = true;
            _frameStill = still;
            // A rough result leaves _needsFrame set. Because _frameMeasured is now true, turning
            // frames return early, so the next measurement happens only once the head is still.
            _needsFrame = !still;
            _frameWaitStart = -1f;
            if (Mathf.Abs(_frameYaw) > 5f)
            {
                Log.InfoOnce("overlay-frame", "SteamVR's tracking space faces " + Mathf.Abs(_frameYaw).ToString("0") + "° to the " + (_frameYaw < 0f ? "left" : "right") +
                    " of the game's forward (UUVR's head tracking); the UI panel is turned to match. Press the recentre key (" + Settings.KeyRecenter.Value + ") to measure it again.");
            }
            Log.Verbose("SteamVR's tracking space measured: game forward " + _frameYaw.ToString("0.0") + "° yaw, " + _frameTilt.ToString("0.0") +
                "° off level, head turning " + turnSpeed.ToString("0") + "°/s" + (still ? "" : " (rough: the head kept turning; measuring again once it is still)") + ".");
        }

        /// <summary>
        /// How far beyond the last vsync the frame being composited will be shown, from the display
        /// frequency and the headset's vsync-to-photons delay: the prediction SteamVR uses for device
        /// poses, applied to the panel so that a moving head does not drag it behind.
        /// </summary>
        private float PredictedSecondsToPhotons()
        {
            // Display frequency and vsync-to-photons are read once and cached, and each falls back
            // to 0 on error. A frequency below 1 Hz turns prediction off. Example: at 90 Hz a
            // frame lasts 11.1 ms; with 4 ms since vsync and 11 ms to photons, the result is 11.1
            // - 4 + 11 = 18.1 ms. The result is clamped to 0–50 ms.
            CVRSystem system = OpenVR.System;
            if (system == null)
            {
                return 0f;
            }
            if (_displayFrequency < 0f)
            {
                ETrackedPropertyError error = ETrackedPropertyError.TrackedProp_Success;
                _displayFrequency = system.GetFloatTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd, ETrackedDeviceProperty.Prop_DisplayFrequency_Float, ref error);
                if (error != ETrackedPropertyError.TrackedProp_Success)
                {
                    _displayFrequency = 0f;
                }
                error = ETrackedPropertyError.TrackedProp_Success;
                _vsyncToPhotons = system.GetFloatTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd, ETrackedDeviceProperty.Prop_SecondsFromVsyncToPhotons_Float, ref error);
                if (error != ETrackedPropertyError.TrackedProp_Success)
                {
                    _vsyncToPhotons = 0f;
                }
            }
            if (_displayFrequency < 1f)
            {
                return 0f;
            }
            float secondsSinceVsync = 0f;
            ulong frame = 0UL;
            if (!system.GetTimeSinceLastVsync(ref secondsSinceVsync, ref frame))
            {
                return 0f;
            }
            return Mathf.Clamp(1f / _displayFrequency - secondsSinceVsync + _vsyncToPhotons, 0f, 0.05f);
        }

        /// <summary>
        /// Negates the terms of a rotation that mix z with x or y, converting it between Unity's
        /// left-handed and OpenVR's right-handed convention.
        /// </summary>
        private static Matrix4x4 MirrorZ(Matrix4x4 m)
        {
            // Conjugating by a z flip: for a rotation of θ about y, m02 = sin θ becomes -sin θ,
            // giving the rotation of -θ that looks the same once z points the other way.
            m.m02 = -m.m02; m.m12 = -m.m12;
            m.m20 = -m.m20; m.m21 = -m.m21;
            return m;
        }

        /// <summary>
        /// Poses has one element, so only device index 0, the headset, is filled. Reusing the array
        /// avoids an allocation each frame. Angular velocity comes in radians per second and is
        /// returned as a magnitude in degrees per second. The rotation stays in OpenVR convention;
        /// callers mirror the Unity rotations instead.
        /// </summary>
        private static bool TryGetHeadPose(ETrackingUniverseOrigin origin, float predictSeconds, out Vector3 position, out Matrix4x4 rotation, out float turnSpeed)
        {
            position = Vector3.zero;
            rotation = Matrix4x4.identity;
            turnSpeed = 0f;
            CVRSystem system = OpenVR.System;
            if (system == null)
            {
                return false;
            }
            system.GetDeviceToAbsoluteTrackingPose(origin, predictSeconds, Poses);
            if (!Poses[0].bPoseIsValid)
            {
                return false;
            }
            HmdVector3_t spin = Poses[0].vAngularVelocity;
            turnSpeed = Mathf.Sqrt(spin.v0 * spin.v0 + spin.v1 * spin.v1 + spin.v2 * spin.v2) * Mathf.Rad2Deg;
            HmdMatrix34_t m = Poses[0].mDeviceToAbsoluteTracking;
            position = new Vector3(m.m3, m.m7, m.m11);
            rotation.m00 = m.m0; rotation.m01 = m.m1; rotation.m02 = m.m2;
            rotation.m10 = m.m4; rotation.m11 = m.m5; rotation.m12 = m.m6;
            rotation.m20 = m.m8; rotation.m21 = m.m9; rotation.m22 = m.m10;
            return true;
        }

        /// <summary>
        /// Each new error or exception text is logged once. _submitError is never reset to None, so
        /// the same error repeating is not logged again.
        /// </summary>
        private void ReportRenderThreadProblems()
        {
            int error = _submitError;
            if (error != (int)EVROverlayError.None && error != _reportedError)
            {
                _reportedError = error;
                Log.Warn("SteamVR rejected the UI image: " + _overlay.GetOverlayErrorNameFromEnum((EVROverlayError)error));
            }
            string exception = _submitException;
            if (exception != null && exception != _reportedException)
            {
                _reportedException = exception;
                Log.Error("Sending the UI image to SteamVR threw " + exception);
            }
        }

        /// <summary>
        /// WarnOnce is keyed by call and error, so each distinct failure of each call is logged
        /// only once.
        /// </summary>
        private void Check(EVROverlayError error, string call)
        {
            if (error != EVROverlayError.None)
            {
                Log.WarnOnce("overlay-" + call + "-" + error, "SteamVR overlay call " + call + " failed: " + _overlay.GetOverlayErrorNameFromEnum(error));
            }
        }

        /// <summary>
        /// Signature of the callback that IssuePluginEventAndData invokes: an event id and a data
        /// pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RenderEventCallback(int eventId, IntPtr data);

        /// <summary>
        /// Submit state for one head-locked overlay: its handle, its texture and whether it is
        /// currently shown.
        /// </summary>
        private struct SubmitSlot
        {
            public ulong Handle;
            public Texture_t Texture;
            public bool Active;
        }

        /// <summary>
        /// Guards the static submit fields and the contents of HeadLockedSlots, which the main
        /// thread writes and the render thread copies.
        /// </summary>
        private static readonly object SubmitLock = new object();

        private static SubmitSlot[] HeadLockedSlots = new SubmitSlot[0];
        private static SubmitSlot[] RenderThreadSlots = new SubmitSlot[0];

        /// <summary>
        /// The delegate is held in a static readonly field so it stays reachable while native code
        /// holds the function pointer made from it.
        /// </summary>
        private static readonly RenderEventCallback SubmitCallback = SubmitOnRenderThread;
        private static readonly IntPtr SubmitCallbackPtr = Marshal.GetFunctionPointerForDelegate(SubmitCallback);
        private static readonly TrackedDevicePose_t[] Poses = new TrackedDevicePose_t[1];
        /// <summary>
        /// Runs on the render thread. It copies all state under the lock and calls SteamVR outside
        /// it. It returns without submitting when there is no overlay or texture, or when the
        /// OpenVR session has changed. Exceptions are stored as text for the main thread to log.
        /// </summary>
        private static void SubmitOnRenderThread(int eventId, IntPtr data)
        {
            try
            {
                CVROverlay overlay;
                ulong handle;
                Texture_t texture;
                ulong fillHandle;
                Texture_t fillTexture;
                bool fillActive;
                SubmitSlot[] headLockedSlots;
                uint initToken;
                lock (SubmitLock)
                {
                    overlay = _submitOverlay;
                    handle = _submitHandle;
                    texture = _submitTexture;
                    fillHandle = _submitFillHandle;
                    fillTexture = _submitFillTexture;
                    fillActive = _submitFillActive;
                    headLockedSlots = RenderThreadSlots;
                    // Copies into the preallocated buffer, so no array is allocated per frame;
                    // both arrays are created together with the same length.
                    Array.Copy(HeadLockedSlots, headLockedSlots, Math.Min(HeadLockedSlots.Length, headLockedSlots.Length));
                    initToken = _submitInitToken;
                }
                if (overlay == null || handle == 0UL || texture.handle == IntPtr.Zero)
                {
                    return;
                }
                if (OpenVR.GetInitToken() != initToken)
                {
                    return; // the overlay belongs to an earlier OpenVR session
                }
                EVROverlayError error = overlay.SetOverlayTexture(handle, ref texture);
                if (error != EVROverlayError.None)
                {
                    _submitError = (int)error;
                }
                if (fillActive && fillHandle != 0UL && fillTexture.handle != IntPtr.Zero)
                {
                    overlay.SetOverlayTexture(fillHandle, ref fillTexture);
                }
                for (int i = 0; i < headLockedSlots.Length; i++)
                {
                    if (headLockedSlots[i].Active && headLockedSlots[i].Handle != 0UL && headLockedSlots[i].Texture.handle != IntPtr.Zero)
                    {
                        // Passes the texture from the copied slot by ref, so the shared array is
                        // never touched outside the lock.
                        overlay.SetOverlayTexture(headLockedSlots[i].Handle, ref headLockedSlots[i].Texture);
                    }
                }
                // Counts every callback that gets past the early returns, even when
                // SetOverlayTexture reported an error.
                Interlocked.Increment(ref _submitCount);
            }
            catch (Exception ex)
            {
                _submitException = ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// One head-relative overlay in a numbered slot. The constructor builds the call names used
        /// as Check keys, sets sort order, alpha 1 and inverted v bounds, hides the overlay and
        /// registers its handle in HeadLockedSlots. Update mirrors each picture into SteamVR,
        /// sending only changes, and publishes texture and visibility into the slot.
        /// </summary>
        private sealed class HeadLockedOverlay
        {
            private readonly SteamVrOverlayDisplay _display;
            private readonly ulong _handle;
            private readonly int _slot;
            private readonly string _transformCall;
            private readonly string _widthCall;
            private readonly string _boundsCall;
            private readonly string _showCall;
            private readonly string _hideCall;
            private Texture _texture;
            private bool _shown;
            private Vector3 _appliedPosition = new Vector3(float.NaN, 0f, 0f);
            private Quaternion _appliedRotation;
            private float _appliedWidth = -1f;
            /// <summary>
            /// Starts at 0 and alpha at 1, matching the bounds and alpha the constructor sets, so
            /// the first Update sends neither again.
            /// </summary>
            private int _appliedFlip;
            private float _appliedAlpha = 1f;
            private readonly string _alphaCall;
            public HeadLockedOverlay(SteamVrOverlayDisplay display, ulong handle, int slot, string label, uint sortOrder)
            {
                _display = display;
                _handle = handle;
                _slot = slot;
                _transformCall = "SetOverlayTransformTrackedDeviceRelative(" + label + ")";
                _widthCall = "SetOverlayWidthInMeters(" + label + ")";
                _boundsCall = "SetOverlayTextureBounds(" + label + ")";
                _showCall = "ShowOverlay(" + label + ")";
                _hideCall = "HideOverlay(" + label + ")";
                _alphaCall = "SetOverlayAlpha(" + label + ")";
                CVROverlay overlay = display._overlay;
                display.Check(overlay.SetOverlaySortOrder(handle, sortOrder), "SetOverlaySortOrder(" + label + ")");
                display.Check(overlay.SetOverlayAlpha(handle, 1f), _alphaCall);
                VRTextureBounds_t bounds = new VRTextureBounds_t { uMin = 0f, uMax = 1f, vMin = 1f, vMax = 0f };
                display.Check(overlay.SetOverlayTextureBounds(handle, ref bounds), _boundsCall);
                overlay.HideOverlay(handle);
                lock (SubmitLock)
                {
                    HeadLockedSlots[slot] = new SubmitSlot { Handle = handle };
                }
            }

            public void Update(HeadLockedPicture picture)
            {
                CVROverlay overlay = _display._overlay;
                // Visible only with a texture and a width above 1 mm.
                bool shown = picture.Texture != null && picture.Size.x > 0.001f;
                if (shown)
                {
                    // The native pointer is fetched again only when a different texture object
                    // arrives.
                    if (!ReferenceEquals(picture.Texture, _texture))
                    {
                        _texture = picture.Texture;
                        IntPtr texture = picture.Texture.GetNativeTexturePtr();
                        lock (SubmitLock)
                        {
                            HeadLockedSlots[_slot].Texture = new Texture_t
                            {
                                handle = texture,
                                eType = ETextureType.DirectX,
                                eColorSpace = EColorSpace.Auto
                            };
                        }
                    }
                    if (picture.Position != _appliedPosition || picture.Rotation != _appliedRotation)
                    {
                        // Unity left-handed (x right, y up, z forward) to OpenVR right-handed (x
                        // right, y up, z back).
                        Matrix4x4 rotation = Matrix4x4.Rotate(picture.Rotation);
                        // Same z mirroring as MirrorZ, and the position's z is negated to move
                        // from Unity's forward +z to OpenVR's -z.
                        HmdMatrix34_t transform = new HmdMatrix34_t
                        {
                            m0 = rotation.m00, m1 = rotation.m01, m2 = -rotation.m02, m3 = picture.Position.x,
                            m4 = rotation.m10, m5 = rotation.m11, m6 = -rotation.m12, m7 = picture.Position.y,
                            m8 = -rotation.m20, m9 = -rotation.m21, m10 = rotation.m22, m11 = -picture.Position.z
                        };
                        _display.Check(overlay.SetOverlayTransformTrackedDeviceRelative(_handle, OpenVR.k_unTrackedDeviceIndex_Hmd, ref transform), _transformCall);
                        _appliedPosition = picture.Position;
                        _appliedRotation = picture.Rotation;
                    }
                    if (Mathf.Abs(picture.Size.x - _appliedWidth) > 0.0005f)
                    {
                        _display.Check(overlay.SetOverlayWidthInMeters(_handle, picture.Size.x), _widthCall);
                        _appliedWidth = picture.Size.x;
                    }
                    int flip = picture.Flip ? 1 : 0;
                    if (flip != _appliedFlip)
                    {
                        VRTextureBounds_t bounds = new VRTextureBounds_t { uMin = 0f, uMax = 1f, vMin = flip == 1 ? 0f : 1f, vMax = flip == 1 ? 1f : 0f };
                        _display.Check(overlay.SetOverlayTextureBounds(_handle, ref bounds), _boundsCall);
                        _appliedFlip = flip;
                    }
                    if (Mathf.Abs(picture.Alpha - _appliedAlpha) > 0.01f)
                    {
                        // The value sent is clamped to 0–1, while the value stored for the 0.01
                        // comparison is unclamped.
                        _display.Check(overlay.SetOverlayAlpha(_handle, Mathf.Clamp01(picture.Alpha)), _alphaCall);
                        _appliedAlpha = picture.Alpha;
                    }
                }
                if (shown != _shown)
                {
                    _display.Check(shown ? overlay.ShowOverlay(_handle) : overlay.HideOverlay(_handle), shown ? _showCall : _hideCall);
                    _shown = shown;
                    lock (SubmitLock)
                    {
                        HeadLockedSlots[_slot].Active = shown;
                    }
                }
            }

            /// <summary>
            /// Copies the slot texture under the lock, because SetTexture-like updates from Update
            /// also go through the lock.
            /// </summary>
            public void SubmitFromMainThread()
            {
                if (!_shown)
                {
                    return;
                }
                Texture_t texture;
                lock (SubmitLock)
                {
                    texture = HeadLockedSlots[_slot].Texture;
                }
                if (texture.handle != IntPtr.Zero)
                {
                    _display._overlay.SetOverlayTexture(_handle, ref texture);
                }
            }

            /// <summary>
            /// Called only from Shutdown after the session check, so the handle belongs to the
            /// current session.
            /// </summary>
            public void Destroy()
            {
                _display._overlay.HideOverlay(_handle);
                _display._overlay.DestroyOverlay(_handle);
            }
        }
    }
}
