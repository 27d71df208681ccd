/*
 * Builds the two GPU resources the UI panel is drawn with: a flat quad mesh whose UVs cover the
 * whole texture, optionally upside down, and a copy of Unity's default canvas material set to draw
 * regardless of depth. Both are created with HideAndDontSave, so the caller owns them and must
 * destroy them.
 */
using UnityEngine;

namespace VoidCrewVRUIFix
{
    internal static class RenderUtil
    {
        // A unit quad with UV spanning the whole texture (flipped when the screenshot is vertically
        // inverted).
        public static Mesh CreateQuad(bool flipped)
        {
            // Swapping the top and bottom V values flips the image without moving any vertex.
            float vBottom = flipped ? 1f : 0f;
            float vTop = flipped ? 0f : 1f;

            Mesh mesh = new Mesh
            {
                name = flipped ? "VoidCrewVRUIFix Quad (flipped)" : "VoidCrewVRUIFix Quad",
                hideFlags = HideFlags.HideAndDontSave
            };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0),
                new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0),
                new Vector3(-0.5f, 0.5f, 0)
            };
            mesh.uv = new[]
            {
                new Vector2(0, vBottom),
                new Vector2(1, vBottom),
                new Vector2(1, vTop),
                new Vector2(0, vTop)
            };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Both triangles wind clockwise as seen from the quad's -z side, which Unity treats as
            // the front face.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Passing true frees the CPU copy of the mesh data, so the mesh can no longer be read
            // or edited afterwards.
            mesh.UploadMeshData(true);
            return mesh;
        }

        // A default-canvas-material clone with GUIZTestMode = Always, and a zeroed
        // _TextureSampleAdd so white vertex colors sample the texture unmodified.
        public static Material CreateUiMaterial(string name)
        {
            Material material = new Material(Canvas.GetDefaultCanvasMaterial())
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave
            };
            // Always draws the UI over scene geometry whatever the depth buffer holds.
            material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            material.SetVector("_TextureSampleAdd", Vector4.zero);
            return material;
        }
    }
}
