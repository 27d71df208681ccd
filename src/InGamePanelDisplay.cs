/*
 * Draws the UI render texture as a flat panel inside HDRP's frame for the gameplay camera.
 * InGamePanelDisplay owns a hidden, persistent GameObject with a global custom pass volume holding
 * one UiPanelPass. Its Update copies each frame's panel state into the pass's public fields, and
 * Execute reads them while HDRP renders. The submit and recenter calls do nothing because drawing
 * happens inside the render loop. Execute stamps the static LastDrawnFrame, which Status and
 * CheckHealth read to tell whether the pass is still running.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// The in-game copy of the UI panel: an HDRP custom pass on a global volume, injected
    /// after post-processing into the gameplay camera, so the panel is drawn as part of the
    /// game's own frame.
    /// </summary>
    internal sealed class InGamePanelDisplay : IUiDisplay
    {
        private readonly GameObject _root;
        private readonly CustomPassVolume _volume;
        private readonly UiPanelPass _pass;

        public InGamePanelDisplay()
        {
            // The object starts inactive so the volume's OnEnable runs only at the SetActive(true)
            // below, after the pass is already in its list.
            _root = new GameObject("VoidCrewVRUIFix_Panel");
            _root.SetActive(false);
            // Kept across scene loads and hidden from the hierarchy; Shutdown destroys it.
            Object.DontDestroyOnLoad(_root);
            _root.hideFlags = HideFlags.HideAndDontSave;

            _volume = _root.AddComponent<CustomPassVolume>();
            _volume.isGlobal = true;
            // After post-processing, so the panel's pixels are not run through the scene's post
            // effects.
            _volume.injectionPoint = CustomPassInjectionPoint.AfterPostProcess;
            _volume.priority = 1000f;
            _pass = new UiPanelPass { name = "VoidCrewVRUIFix UI Panel" };
            _volume.customPasses.Add(_pass);
            _root.SetActive(true);
        }

        public string Name => "in-game panel";
        /// <summary>
        /// Unity's overloaded null check makes this false once the root has been destroyed.
        /// </summary>
        public bool IsAlive => _root != null;

        public string Status => string.Format("target camera '{0}', last drawn frame {1} (current {2})",
            _volume.targetCamera != null ? _volume.targetCamera.name : "none",
            UiPanelPass.LastDrawnFrame, Time.frameCount);

        public void SetTexture(RenderTexture texture)
        {
            _pass.Texture = texture;
        }

        public void Update(PanelState state)
        {
            if (_volume.targetCamera != state.Camera)
            {
                _volume.targetCamera = state.Camera;
            }

            // All three must hold for the panel to show; for example, SetTexture(null) hides the
            // panel even while the state asks for it to be visible.
            _pass.Visible = state.Visible && state.Camera != null && _pass.Texture != null;
            _pass.FlipVertically = Settings.FlipVertically.Value;
            _pass.HeadLocked = HeadAim.PanelFollowsHead;
            // Camera-space placement: the quad is scaled to the panel's width and height and moved
            // Distance forward and HeightOffset up, so this matrix's m23 entry equals Distance,
            // which Execute uses to place the fill.
            _pass.PanelInCamera = Matrix4x4.TRS(
                new Vector3(0f, PanelLayout.HeightOffset, PanelLayout.Distance),
                Quaternion.identity,
                new Vector3(PanelLayout.WidthMeters, PanelLayout.HeightMeters, 1f));
            // Camera pose captured now; Execute uses it only while the panel is not head-locked.
            _pass.GameCameraToWorld = Matrix4x4.TRS(state.CameraPosition, state.CameraRotation, Vector3.one);
            _pass.Fill = state.Fill;
            _pass.Pictures = state.Pictures;
        }

        public void AppendSubmit(CommandBuffer commands)
        {
            // The pass draws inside HDRP's render loop; there is nothing to submit.
        }

        public void SubmitFromMainThread()
        {
            // The pass draws inside HDRP's render loop; there is nothing to submit.
        }

        public void Recenter()
        {
            // Placed relative to the camera; there is nothing to recenter.
        }

        public string CheckHealth()
        {
            // Checked only while the pass should draw, because Execute returns without stamping
            // the frame when hidden. At frame 500, a last drawn frame of 379 reports the problem
            // and 380 does not.
            if (_pass.Visible
                && UiPanelPass.LastDrawnFrame < Time.frameCount - 120)
            {
                return "The in-game UI panel is not being drawn. HDRP custom passes may be "
                     + "disabled for camera '" + (_volume.targetCamera != null ? _volume.targetCamera.name : "none")
                     + "'. Press F9 and include the diagnostics in a bug report.";
            }
            return null;
        }

        public void Shutdown()
        {
            if (_root != null)
            {
                Object.Destroy(_root);
            }
        }
    }

    /// <summary>
    /// Draws the flat panel, an optional background fill and the head-locked pictures into
    /// the gameplay camera. Where HDRP's XR pass is enabled, its view and projection
    /// matrices are used.
    /// </summary>
    [System.Serializable]
    internal sealed class UiPanelPass : CustomPass
    {
        /// <summary>
        /// Written by InGamePanelDisplay.Update on the main thread and read by Execute during
        /// rendering.
        /// </summary>
        public Texture Texture;
        public bool Visible;
        public bool FlipVertically;
        public bool HeadLocked;
        public Matrix4x4 PanelInCamera = Matrix4x4.identity;
        public Matrix4x4 GameCameraToWorld = Matrix4x4.identity;
        public Color Fill;
        public HeadLockedPicture[] Pictures;

        /// <summary>
        /// The fill is a square FillExtraDistance behind the panel, wide enough to reach
        /// FillHalfAngle on each side of straight ahead. With a panel 1.5 m away it sits at 1.75 m
        /// and is 2 × 1.75 × tan 80°, about 19.85 m, wide.
        /// </summary>
        private const float FillExtraDistance = 0.25f;
        private const float FillHalfAngle = 80f;

        private Material _material;
        private Material _fillMaterial;
        private Mesh _quad;
        private Mesh _flippedQuad;

        private static System.Func<HDCamera, UnityEngine.Experimental.Rendering.XRPass> _getXrPass;
        private static bool _xrLookupDone;

        protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
            _material = RenderUtil.CreateUiMaterial("VoidCrewVRUIFix Panel");
            _fillMaterial = RenderUtil.CreateUiMaterial("VoidCrewVRUIFix Panel Fill");
            _fillMaterial.mainTexture = Texture2D.whiteTexture;
            _quad = RenderUtil.CreateQuad(false);
            _flippedQuad = RenderUtil.CreateQuad(true);
        }

        protected override void Execute(CustomPassContext ctx)
        {
            if (!Visible || Texture == null || _material == null)
            {
                return;
            }

            Matrix4x4 view, projection;
            // With an enabled XR pass, eye 0's matrices replace the current ones; otherwise HDRP's
            // own camera matrices stay in place.
            if (TryGetEyeMatrices(ctx.hdCamera, out view, out projection))
            {
                ctx.cmd.SetViewProjectionMatrices(view, projection);
            }

            // The live camera pose at render time; head-locked panels use it so they move with the
            // camera in this very frame.
            Transform transform = ctx.hdCamera.camera.transform;
            Matrix4x4 gameCamera = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            Matrix4x4 cameraToWorld = HeadLocked ? gameCamera : GameCameraToWorld;

            // Nearly transparent fills are skipped; an alpha of 1/255, about 0.0039, still draws.
            if (Fill.a > 0.003f)
            {
                float fillDistance = PanelInCamera.m23 + FillExtraDistance;
                float fillSize = 2f * fillDistance * Mathf.Tan(FillHalfAngle * Mathf.Deg2Rad);
                _fillMaterial.color = Fill;
                // The fill always follows the live camera and is drawn before the panel, so the
                // panel lies over it.
                ctx.cmd.DrawMesh(_quad, gameCamera * Matrix4x4.TRS(new Vector3(0f, 0f, fillDistance),
                    Quaternion.identity, new Vector3(fillSize, fillSize, 1f)), _fillMaterial, 0, 0);
            }

            _material.mainTexture = Texture;
            ctx.cmd.DrawMesh(FlipVertically ? _flippedQuad : _quad,
                cameraToWorld * PanelInCamera, _material, 0, 0);

            // Head-locked pictures, placed relative to the game camera; the first one is drawn last.
            HeadLockedPicture[] pictures = Pictures;
            if (pictures != null && pictures.Length != 0)
            {
                // Index offset % length visits 1, 2, …, n-1 and then 0. With three pictures the
                // order is 1, 2, 0, and a single picture gives just index 0.
                for (int offset = 1; offset <= pictures.Length; offset++)
                {
                    DrawPicture(ctx.cmd, gameCamera, pictures, offset % pictures.Length);
                }
            }
            // Reached only when the panel itself was drawn, which is what CheckHealth relies on.
            LastDrawnFrame = Time.frameCount;
        }

        protected override void Cleanup()
        {
            CoreUtils.Destroy(_material);
            CoreUtils.Destroy(_fillMaterial);
            foreach (Material material in _pictureMaterials)
            {
                CoreUtils.Destroy(material);
            }
            _pictureMaterials.Clear();
            CoreUtils.Destroy(_quad);
            CoreUtils.Destroy(_flippedQuad);
        }

        /// <summary>
        /// One material per picture index, grown on demand. The recorded draws read material
        /// properties when the command buffer runs, so a single shared material would show the last
        /// picture's texture for all of them.
        /// </summary>
        private readonly System.Collections.Generic.List<Material> _pictureMaterials
            = new System.Collections.Generic.List<Material>();

        private void DrawPicture(CommandBuffer commands, Matrix4x4 head, HeadLockedPicture[] pictures, int index)
        {
            HeadLockedPicture picture = pictures[index];
            if (picture.Texture == null)
            {
                return;
            }
            // Grows the list up to index + 1 entries; for index 3 with one material, this creates
            // materials 1, 2 and 3.
            while (_pictureMaterials.Count <= index)
            {
                _pictureMaterials.Add(RenderUtil.CreateUiMaterial(
                    "VoidCrewVRUIFix head-locked picture " + _pictureMaterials.Count));
            }
            Material material = _pictureMaterials[index];
            material.mainTexture = picture.Texture;
            // Tints white and uses the picture's alpha, clamped to 0..1.
            material.color = new Color(1f, 1f, 1f, Mathf.Clamp01(picture.Alpha));
            commands.DrawMesh(picture.Flip ? _flippedQuad : _quad, head * Matrix4x4.TRS(
                picture.Position, picture.Rotation, new Vector3(picture.Size.x, picture.Size.y, 1f)),
                material, 0, 0);
        }

        private static bool TryGetEyeMatrices(HDCamera hdCamera, out Matrix4x4 view, out Matrix4x4 projection)
        {
            view = Matrix4x4.identity;
            projection = Matrix4x4.identity;
            // The reflection lookup runs once per process and is shared by all passes. A missing
            // xr property logs one warning and makes every later call return false.
            if (!_xrLookupDone)
            {
                _xrLookupDone = true;
                var property = AccessTools.Property(typeof(HDCamera), "xr");
                var getter = property != null ? property.GetGetMethod(true) : null;
                if (getter != null)
                {
                    // An open-instance delegate, so the cached getter can be called with any
                    // HDCamera.
                    _getXrPass = (System.Func<HDCamera, UnityEngine.Experimental.Rendering.XRPass>)
                        System.Delegate.CreateDelegate(typeof(System.Func<HDCamera, UnityEngine.Experimental.Rendering.XRPass>), getter);
                }
                else
                {
                    Log.Warn("Could not find HDRP's per-eye camera data; the in-game panel will rely on HDRP's own camera matrices.");
                }
            }
            if (_getXrPass == null)
            {
                return false;
            }

            UnityEngine.Experimental.Rendering.XRPass xr = _getXrPass(hdCamera);
            if (xr == null || !xr.enabled)
            {
                return false;
            }
            // Only view 0 of the XR pass is used.
            view = xr.GetViewMatrix(0);
            projection = xr.GetProjMatrix(0);
            return true;
        }

        /// <summary>
        /// Static, so all pass instances share it; it stays -1 until the first draw.
        /// </summary>
        public static int LastDrawnFrame = -1;
    }
}
