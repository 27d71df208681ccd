using UnityEngine;

namespace VoidCrewVRUIFix
{
    // Projects world positions onto the panel for the world-space HUD markers: the panel occupies
    // the whole view, so a world position's screen position is its ray's intersection with the
    // panel plane. Only applies to the player camera.
    internal static class MarkerAlignment
    {
        // The game's player camera.
        public static Camera PlayerCamera;

        public static bool Active;

        public static bool Applies(Camera camera, Camera.MonoOrStereoscopicEye eye)
        {
            // Stereo eye renders keep the engine's own projection; only the mono pass is remapped.
            return Active && eye == Camera.MonoOrStereoscopicEye.Mono && camera == PlayerCamera
                && camera != null;
        }

        public static Vector3 WorldToViewport(Camera camera, Vector3 worldPosition)
        {
            Transform t = camera.transform;
            // The view's own rotation, which is the head direction while the panel follows the
            // head, not the camera's own rotation.
            Vector3 local = Quaternion.Inverse(ViewRotation(camera)) * (worldPosition - t.position);
            float z = local.z;
            // Keeps the division finite for points in the eye's plane while keeping the side of
            // the plane, so points behind stay behind.
            if (Mathf.Abs(z) < 0.0001f) z = z < 0 ? -0.0001f : 0.0001f;
            float px = local.x / z;
            // The panel is raised by HeightOffset, so a point straight ahead lands below centre.
            // Example: offset 0.2 m at 2 m shifts by 0.1.
            float py = local.y / z - PanelLayout.HeightOffset / PanelLayout.Distance;
            // Returns the signed forward depth in z, negative for points behind the view.
            return new Vector3(0.5f + px / (2f * PanelLayout.TanHalfWidth),
                0.5f + py / (2f * PanelLayout.TanHalfHeight), local.z);
        }

        // Screen position: x right 0..width, y up 0..height, with the camera-relative depth kept
        // in the z component.
        public static Vector3 WorldToScreen(Camera camera, Vector3 worldPosition)
        {
            Vector3 vp = WorldToViewport(camera, worldPosition);
            return new Vector3(vp.x * Screen.width, vp.y * Screen.height, vp.z);
        }

        // Follows the ray out from the camera through the screen position, screen.z along it.
        public static Vector3 ScreenToWorld(Camera camera, Vector3 screen)
        {
            Transform t = camera.transform;
            return t.position + ViewRotation(camera) * (ScreenDirection(screen) * screen.z);
        }

        public static Ray ScreenToRay(Camera camera, Vector3 screen)
        {
            Transform t = camera.transform;
            Vector3 direction = ViewRotation(camera) * ScreenDirection(screen);
            // The ray starts on the near plane, as Unity's own ScreenPointToRay does.
            return new Ray(t.position + direction * camera.nearClipPlane, direction.normalized);
        }

        private static Quaternion ViewRotation(Camera camera)
        {
            // Must match WorldToViewport so a round trip returns the same point.
            return HeadAim.PanelFollowsHead ? HeadAim.ViewRotation(camera) : camera.transform.rotation;
        }

        // The direction through a screen position, in the same panel terms.
        private static Vector3 ScreenDirection(Vector3 screen)
        {
            // Max(1, …) avoids dividing by zero on a zero-sized screen.
            float nx = (screen.x / Mathf.Max(1, Screen.width)) * 2f - 1f;
            float ny = (screen.y / Mathf.Max(1, Screen.height)) * 2f - 1f;
            float px = nx * PanelLayout.TanHalfWidth;
            // Adds back the offset WorldToViewport took off, keeping the two inverse to each
            // other.
            float py = ny * PanelLayout.TanHalfHeight + PanelLayout.HeightOffset / PanelLayout.Distance;
            return new Vector3(px, py, 1f);
        }
    }
}
