using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// The game window's picture while VR runs. PanelView shows what the headset shows (the right
    /// eye), cropped to the chosen width and aimed at the UI panel, with the UI drawn where the
    /// panel appears in the headset; UiOnly shows the UI full size on black.
    /// </summary>
    /// <remarks>
    /// The view is worked out in the eye's tangent space (x and y over the distance ahead), where
    /// the eye image, the window's view and the panel are all rectangles.
    /// </remarks>
    internal sealed class DesktopView
    {
        private readonly CommandBuffer _commands = new CommandBuffer { name = "VoidCrewVRUIFix desktop view" };
        private readonly List<XRDisplaySubsystem> _displays = new List<XRDisplaySubsystem>();
        private readonly List<Material> _layerMaterials = new List<Material>();
        private Material _uiMaterial;
        private Material _fillMaterial;
        private Mesh _quad;
        private Color _fill;
        private bool _uiInSceneImage;
        // Where the panel is on the window, 0..1 from the bottom-left corner.
        private Rect _panel = new Rect(0f, 0f, 1f, 1f);
        // The window's view in the eye's tangent space, for the F9 report.
        private Rect _view;

        /// <summary>The full-screen colour the UI draws over everything; drawn under the UI, as in the headset.</summary>
        public Color Fill { set { _fill = value; } }

        /// <summary>True while the in-game panel already draws the UI into the scene image.</summary>
        public bool UiInSceneImage { set { _uiInSceneImage = value; } }

        public int LastDrawnFrame { get; private set; } = -1;

        /// <summary>Why the picture could not be drawn, or null.</summary>
        public string Problem { get; private set; }

        /// <summary>Draws the scene part of the window's picture, before the UI is drawn.</summary>
        public void DrawScene(ScriptableRenderContext context, Camera camera)
        {
            _commands.Clear();
            _commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            if (Settings.DesktopView.Value == DesktopViewMode.UiOnly)
            {
                _panel = new Rect(0f, 0f, 1f, 1f);
                _commands.ClearRenderTarget(true, true, Color.black);
                Problem = null;
            }
            else if (!DrawRightEye(camera))
            {
                _commands.ClearRenderTarget(true, true, Color.black);
            }
            context.ExecuteCommandBuffer(_commands);
            _commands.Clear();
        }

        /// <summary>
        /// Draws the UI texture where the panel appears, and the HUD layers that were cut out of
        /// it back at their places. Runs after the layers were copied and cut.
        /// </summary>
        public void Composite(CommandBuffer commands, RenderTexture ui, HudLayer[] layers)
        {
            if (ui == null)
            {
                return;
            }
            EnsureResources();
            // The in-game panel already puts the UI, its fill and the HUD pictures into the scene
            // image that PanelView shows.
            if (Settings.DesktopView.Value == DesktopViewMode.UiOnly || !_uiInSceneImage)
            {
                commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                // A 0..1 orthographic projection puts quads straight into window fractions.
                commands.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 1f));
                if (_fill.a > 0.003f)
                {
                    _fillMaterial.color = _fill;
                    Draw(commands, new Rect(0f, 0f, 1f, 1f), _fillMaterial);
                }
                _uiMaterial.mainTexture = ui;
                Draw(commands, _panel, _uiMaterial);
                for (int i = 0; i < layers.Length; i++)
                {
                    HudLayer layer = layers[i];
                    if (!layer.Extracting || layer.CopyTexture == null)
                    {
                        continue;
                    }
                    // One material per layer, because every draw in the buffer needs its own texture.
                    while (_layerMaterials.Count <= i)
                    {
                        _layerMaterials.Add(RenderUtil.CreateUiMaterial("VoidCrewVRUIFix desktop layer " + _layerMaterials.Count));
                    }
                    _layerMaterials[i].mainTexture = layer.CopyTexture;
                    Rect uv = layer.UvRect;
                    Draw(commands, new Rect(_panel.x + uv.x * _panel.width, _panel.y + uv.y * _panel.height,
                        uv.width * _panel.width, uv.height * _panel.height), _layerMaterials[i]);
                }
            }
            // A frame without the eye's image does not count as drawn, so the health check warns
            // with the Problem.
            if (Problem == null)
            {
                LastDrawnFrame = Time.frameCount;
            }
        }

        public string Describe()
        {
            DesktopViewMode mode = Settings.DesktopView.Value;
            string what = mode == DesktopViewMode.PanelView
                ? string.Format("PanelView: the right eye, {0:0}° wide aimed {1:0}°, view {2:0.00}..{3:0.00} x {4:0.00}..{5:0.00} (tangents)",
                    Settings.DesktopViewWidth.Value, Settings.DesktopViewHeight.Value, _view.xMin, _view.xMax, _view.yMin, _view.yMax)
                : mode.ToString();
            return what + string.Format(", UI at {0:0.00},{1:0.00} size {2:0.00}x{3:0.00} of the window{4}, last drawn frame {5}",
                    _panel.x, _panel.y, _panel.width, _panel.height, _uiInSceneImage ? " (in the scene image)" : "", LastDrawnFrame)
                + (Problem != null ? ", problem: " + Problem : "");
        }

        public void Release()
        {
            _commands.Release();
            if (_quad == null)
            {
                return;
            }
            Object.Destroy(_uiMaterial);
            Object.Destroy(_fillMaterial);
            foreach (Material material in _layerMaterials)
            {
                Object.Destroy(material);
            }
            _layerMaterials.Clear();
            Object.Destroy(_quad);
            _uiMaterial = null;
            _fillMaterial = null;
            _quad = null;
        }

        /// <summary>
        /// Blits the part of the right eye's image that the window shows, and works out where the
        /// panel falls on the window. False, with Problem set, when there is no eye to show.
        /// </summary>
        private bool DrawRightEye(Camera camera)
        {
            XRDisplaySubsystem.XRRenderPass eyePass;
            XRDisplaySubsystem.XRRenderParameter eye;
            if (!TryGetRightEye(camera, out eyePass, out eye))
            {
                Problem = "no running VR display to take the right eye's image from";
                return false;
            }
            // The eye's frustum as tangents: right and up positive, left and down as distances.
            Matrix4x4 projection = eye.projection;
            float right = (1f + projection.m02) / projection.m00;
            float left = (1f - projection.m02) / projection.m00;
            float up = (1f + projection.m12) / projection.m11;
            float down = (1f - projection.m12) / projection.m11;

            // The view is as wide as the setting says, limited to what the headset renders, with
            // the window's shape.
            float halfWidth = Mathf.Min(Mathf.Tan(Settings.DesktopViewWidth.Value * 0.5f * Mathf.Deg2Rad), (left + right) * 0.5f);
            float halfHeight = halfWidth / PanelLayout.Aspect;
            if (halfHeight > (down + up) * 0.5f)
            {
                halfHeight = (down + up) * 0.5f;
                halfWidth = halfHeight * PanelLayout.Aspect;
            }

            // The panel's centre seen from the eye. The eye looks down its view space's -z.
            Quaternion panelRotation = HeadAim.PanelFollowsHead ? HeadAim.ViewRotation(camera) : camera.transform.rotation;
            Vector3 centre = eye.view.MultiplyPoint(camera.transform.position
                + panelRotation * new Vector3(0f, PanelLayout.HeightOffset, PanelLayout.Distance));
            Vector2 panel = centre.z < -0.01f ? new Vector2(centre.x / -centre.z, centre.y / -centre.z) : Vector2.zero;

            // Centred on the panel and aimed up by the height setting, then kept inside the eye's image.
            float aimUp = Mathf.Tan(Mathf.Atan(panel.y) + Settings.DesktopViewHeight.Value * Mathf.Deg2Rad);
            float viewLeft = Mathf.Clamp(panel.x - halfWidth, -left, right - 2f * halfWidth);
            float viewBottom = Mathf.Clamp(aimUp - halfHeight, -down, up - 2f * halfHeight);
            _view = new Rect(viewLeft, viewBottom, 2f * halfWidth, 2f * halfHeight);
            _panel = new Rect(
                (panel.x - PanelLayout.TanHalfWidth - viewLeft) / _view.width,
                (panel.y - PanelLayout.TanHalfHeight - viewBottom) / _view.height,
                2f * PanelLayout.TanHalfWidth / _view.width,
                2f * PanelLayout.TanHalfHeight / _view.height);

            // Blit scale then offset pick the view's part of the eye image, in its UVs.
            Vector2 scale = new Vector2(_view.width / (left + right), _view.height / (down + up));
            Vector2 offset = new Vector2((viewLeft + left) / (left + right), (viewBottom + down) / (down + up));
            _commands.Blit(eyePass.renderTarget, BuiltinRenderTextureType.CameraTarget, scale, offset, eye.textureArraySlice, 0);
            Problem = null;
            return true;
        }

        /// <summary>The right eye: the second of the running display's eyes, or its only one.</summary>
        private bool TryGetRightEye(Camera camera, out XRDisplaySubsystem.XRRenderPass eyePass, out XRDisplaySubsystem.XRRenderParameter eye)
        {
            eyePass = default(XRDisplaySubsystem.XRRenderPass);
            eye = default(XRDisplaySubsystem.XRRenderParameter);
            bool found = false;
            int eyes = 0;
            _displays.Clear();
            SubsystemManager.GetInstances(_displays);
            foreach (XRDisplaySubsystem display in _displays)
            {
                if (!display.running)
                {
                    continue;
                }
                // Eyes come in order, left then right, whether both share a pass or each has its own.
                for (int p = 0; p < display.GetRenderPassCount() && eyes < 2; p++)
                {
                    XRDisplaySubsystem.XRRenderPass pass;
                    display.GetRenderPass(p, out pass);
                    for (int i = 0; i < pass.GetRenderParameterCount() && eyes < 2; i++, eyes++)
                    {
                        eyePass = pass;
                        pass.GetRenderParameter(camera, i, out eye);
                        found = true;
                    }
                }
                if (found)
                {
                    return true;
                }
            }
            return false;
        }

        private void Draw(CommandBuffer commands, Rect rect, Material material)
        {
            commands.DrawMesh(_quad, Matrix4x4.TRS(new Vector3(rect.center.x, rect.center.y, 0f), Quaternion.identity,
                new Vector3(rect.width, rect.height, 1f)), material, 0, 0);
        }

        private void EnsureResources()
        {
            if (_quad != null)
            {
                return;
            }
            _quad = RenderUtil.CreateQuad(false);
            _uiMaterial = RenderUtil.CreateUiMaterial("VoidCrewVRUIFix desktop UI");
            _fillMaterial = RenderUtil.CreateUiMaterial("VoidCrewVRUIFix desktop fill");
            _fillMaterial.mainTexture = Texture2D.whiteTexture;
        }
    }
}
