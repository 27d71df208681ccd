// Stand-in for Unity's UnityEngine.Camera (engine core): keeps what is set on it; projection math is real
// (perspective from fieldOfView/aspect/clip planes, view looking down -z as in Unity). With an XR device active,
// the Left/Right eye overloads use the head-turned eye view and the eye projection from EngineHost.
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left = 0, Right = 1, Mono = 2 }

        /// <summary>Distance between the eyes, metres.</summary>
        internal const float EyeSeparation = 0.064f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public CameraType cameraType { get; set; } = CameraType.Game;

        internal int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        internal int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect => (float)pixelWidth / Mathf.Max(1, pixelHeight);
        public Matrix4x4 worldToCameraMatrix => ViewOf(transform.position, transform.rotation);
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.Running && c.tag == "MainCamera");

        public static Camera[] allCameras => Live.OfType<Camera>().Where(c => c.Running).ToArray();

        /// <summary>Unity's view matrix of a pose: world to camera space, camera looking down -z.</summary>
        internal static Matrix4x4 ViewOf(Vector3 position, Quaternion rotation) =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(position, rotation, Vector3.one).inverse;

        private bool Stereo(MonoOrStereoscopicEye eye) =>
            eye != MonoOrStereoscopicEye.Mono && EngineHost.XrDeviceActive && stereoTargetEye != StereoTargetEyeMask.None;

        /// <summary>The view of an eye (0 left, 1 right): the camera turned by the head, eyes 0.064 m apart.</summary>
        internal Matrix4x4 EyeView(int eye)
        {
            Quaternion rot = transform.rotation * EngineHost.HeadRotation;
            Vector3 pos = transform.position + rot * new Vector3((eye == 0 ? -0.5f : 0.5f) * EyeSeparation, 0f, 0f);
            return ViewOf(pos, rot);
        }

        /// <summary>The projection of an eye: perspective with EngineHost.EyeFieldOfView, square.</summary>
        internal Matrix4x4 EyeProjection() =>
            Matrix4x4.Perspective(EngineHost.EyeFieldOfView, 1f, nearClipPlane, farClipPlane);

        private Matrix4x4 View(MonoOrStereoscopicEye eye) => Stereo(eye) ? EyeView((int)eye) : worldToCameraMatrix;
        private Matrix4x4 Projection(MonoOrStereoscopicEye eye) => Stereo(eye) ? EyeProjection() : projectionMatrix;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToViewportPoint(Vector3 position) => ToViewport(position, MonoOrStereoscopicEye.Mono);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToViewportPoint(Vector3 position, MonoOrStereoscopicEye eye) => ToViewport(position, eye);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToScreenPoint(Vector3 position) => ToScreen(position, MonoOrStereoscopicEye.Mono);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye) => ToScreen(position, eye);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 ScreenToWorldPoint(Vector3 position) => FromScreen(position, MonoOrStereoscopicEye.Mono);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 ScreenToWorldPoint(Vector3 position, MonoOrStereoscopicEye eye) => FromScreen(position, eye);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Ray ScreenPointToRay(Vector3 pos) => RayFromScreen(pos, MonoOrStereoscopicEye.Mono);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Ray ScreenPointToRay(Vector3 pos, MonoOrStereoscopicEye eye) => RayFromScreen(pos, eye);

        // Viewport: x, y in 0..1 across the view, z the distance in front of the camera (world units).
        private Vector3 ToViewport(Vector3 world, MonoOrStereoscopicEye eye)
        {
            Matrix4x4 view = View(eye);
            Vector3 v = view.MultiplyPoint3x4(world);
            Vector4 clip = Projection(eye) * new Vector4(v.x, v.y, v.z, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }

        private Vector3 ToScreen(Vector3 world, MonoOrStereoscopicEye eye)
        {
            Vector3 vp = ToViewport(world, eye);
            return new Vector3(vp.x * pixelWidth, vp.y * pixelHeight, vp.z);
        }

        // The view-space points on the near and far planes under a screen position.
        private void Unproject(Vector3 screen, MonoOrStereoscopicEye eye, out Vector3 near, out Vector3 far)
        {
            float nx = screen.x / Mathf.Max(1, pixelWidth) * 2f - 1f, ny = screen.y / Mathf.Max(1, pixelHeight) * 2f - 1f;
            Matrix4x4 inverse = Projection(eye).inverse;
            near = inverse.MultiplyPoint(new Vector3(nx, ny, -1f));
            far = inverse.MultiplyPoint(new Vector3(nx, ny, 1f));
        }

        private Vector3 FromScreen(Vector3 screen, MonoOrStereoscopicEye eye)
        {
            Unproject(screen, eye, out Vector3 near, out Vector3 far);
            // The point on the near-far line whose depth (-z in view space) is screen.z.
            float t = Mathf.Abs(far.z - near.z) < 1e-12f ? 0f : (-screen.z - near.z) / (far.z - near.z);
            Vector3 v = near + (far - near) * t;
            return View(eye).inverse.MultiplyPoint3x4(v);
        }

        private Ray RayFromScreen(Vector3 pos, MonoOrStereoscopicEye eye)
        {
            Unproject(pos, eye, out Vector3 near, out Vector3 far);
            Matrix4x4 toWorld = View(eye).inverse;
            Vector3 origin = toWorld.MultiplyPoint3x4(near);
            return new Ray(origin, toWorld.MultiplyPoint3x4(far) - origin);
        }
    }
}
