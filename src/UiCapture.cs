using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoidCrewVRUIFix;

internal sealed class UiCapture
{
    /// <summary>The frame of the last capture; at most one capture runs per frame.</summary>
    public int LastCaptureFrame { get; private set; } = -1;

    public void Start()
    {
        RenderPipelineManager.endContextRendering += OnEndContextRendering;
    }

    public void Stop()
    {
        RenderPipelineManager.endContextRendering -= OnEndContextRendering;
    }

    /// <summary>Frees the GPU textures.</summary>
    public void Release()
    {
        if (_sink != null)
        {
            _sink.Release();
            UnityEngine.Object.Destroy(_sink);
            _sink = null;
        }

        if (Texture == null)
        {
            return;
        }

        Texture.Release();
        UnityEngine.Object.Destroy(Texture);
        Texture = null;
    }

    private void OnEndContextRendering(ScriptableRenderContext context, List<Camera> cameras)
    {
        // The render pipeline raises this event for each context it renders, so the frame check
        // limits the work to one capture per frame.
        if (!Enabled || LastCaptureFrame == Time.frameCount)
        {
            return;
        }

        try
        {
            Capture(context, cameras);
        }
        catch (Exception caught)
        {
            Log.Failure("Capturing the UI", caught);
        }
    }

    private void Capture(ScriptableRenderContext context, List<Camera> cameras)
    {
        // Only the real on-screen camera.
        Camera screenCamera = null;
        for (int index = 0; index < cameras.Count; index++)
        {
            Camera candidate = cameras[index];
            // A game camera with no target texture draws to the screen. Cameras that render into
            // textures are skipped.
            if (candidate != null && candidate.cameraType == CameraType.Game && candidate.targetTexture == null)
            {
                screenCamera = candidate;
                break;
            }
        }

        if (screenCamera == null)
        {
            return;
        }

        // The frame is marked only once a screen camera is found, so a later context in the same
        // frame can still capture if this one had none.
        LastCaptureFrame = Time.frameCount;
        LastScreenCamera = screenCamera;

        // The desktop view comes first, before the UI draw below.
        if (FrameRendered != null)
        {
            try
            {
                FrameRendered(context, screenCamera);
            }
            catch (Exception caught)
            {
                Log.Failure("Drawing the desktop view", caught);
            }
        }

        if (!EnsureTexture())
        {
            // No output size (minimised window). Still bind the sink.
            BindSink(context);
            // Submit so the sink binding takes effect even though nothing was captured.
            // CaptureCount is not raised on this path.
            context.Submit();
            return;
        }

        _commands.Clear();
        _commands.SetRenderTarget(Texture);
        // The alpha of the clear colour is the backdrop opacity, clamped to 0..1. For example, 0.6
        // gives a 60% black backdrop, and 1.5 is clamped to 1.
        _commands.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, Mathf.Clamp01(BackdropOpacity)));
        context.ExecuteCommandBuffer(_commands);
        _commands.Clear();

        SupportedRenderingFeatures features = SupportedRenderingFeatures.active;
        // The pipeline's UI overlay flag is forced on only for the duration of this draw. The
        // finally block restores it even if the draw throws.
        bool previousUiOverlay = features != null && features.rendersUIOverlay;
        if (features != null)
        {
            features.rendersUIOverlay = true;
        }

        try
        {
            context.DrawUIOverlay(screenCamera);

            if (AfterCapture != null)
            {
                // Callbacks only record into the buffer. It runs in the next step, while the UI
                // texture is still bound.
                AfterCapture(_commands, Texture);
            }

            context.ExecuteCommandBuffer(_commands);
            _commands.Clear();

            // Point later draws at the sink rather than the UI texture.
            BindSink(context);
            context.Submit();
        }
        finally
        {
            if (features != null)
            {
                features.rendersUIOverlay = previousUiOverlay;
            }
        }

        CaptureCount++;
    }

    /// <summary>
    /// Binds a throwaway target the size of the game window, so draws issued after the
    /// capture don't land in the UI texture.
    /// </summary>
    private void BindSink(ScriptableRenderContext context)
    {
        // The sink is at least 1x1, so it can be created even when the window is minimised.
        int width = Mathf.Max(1, Screen.width);
        int height = Mathf.Max(1, Screen.height);
        if (_sink == null || _sink.width != width || _sink.height != height || !_sink.IsCreated())
        {
            if (_sink != null)
            {
                _sink.Release();
                UnityEngine.Object.Destroy(_sink);
            }

            _sink = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "VoidCrewVRUIFix_UnusedUiDraw",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _sink.Create();
        }

        _commands.Clear();
        _commands.SetRenderTarget(_sink);
        context.ExecuteCommandBuffer(_commands);
        _commands.Clear();
    }

    private bool EnsureTexture()
    {
        int width = Screen.width;
        int height = Screen.height;
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        if (Texture != null && Texture.width == width && Texture.height == height && Texture.IsCreated())
        {
            return true;
        }

        // This also destroys the sink. BindSink rebuilds it on the next call.
        Release();

        Texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name = "VoidCrewVRUIFix_UI",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        Texture.Create();

        Log.Info("Created the VR UI texture (" + width + "x" + height + ", the size of the game window).");

        // Listeners must rebind to the new texture, because the old one has already been
        // destroyed.
        if (TextureCreated != null)
        {
            TextureCreated(Texture);
        }

        return true;
    }

    private readonly CommandBuffer _commands = new CommandBuffer { name = "VoidCrewVRUIFix UI capture" };

    /// <summary>Throwaway target bound after each capture.</summary>
    private RenderTexture _sink;

    public RenderTexture Texture { get; private set; }

    public long CaptureCount { get; private set; }

    /// <summary>The real on-screen camera this frame. It issues the extra UI draw at the end of rendering.</summary>
    public Camera LastScreenCamera { get; private set; }

    /// <summary>Off by default. Nothing runs while the switch is off.</summary>
    public bool Enabled;

    public float BackdropOpacity;

    /// <summary>Re-created whenever the displayed window is resized.</summary>
    public Action<RenderTexture> TextureCreated;

    /// <summary>Runs inside the capture frame, after the extra UI draw. For overlay-only layers.</summary>
    public Action<CommandBuffer, RenderTexture> AfterCapture;

    /// <summary>
    /// Runs inside the capture frame, before the extra UI draw. The desktop view is drawn here.
    /// </summary>
    public Action<ScriptableRenderContext, Camera> FrameRendered;
}
