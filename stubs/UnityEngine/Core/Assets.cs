// Stand-in for Unity's render assets (engine core): Material (keeps its shader and named properties),
// Shader (Find by name), Mesh (keeps its arrays), Sprite.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> p in source.Properties)
            {
                Properties[p.Key] = p.Value;
            }
        }

        internal Shader shader { get; set; }

        public Texture mainTexture
        {
            get => Properties.TryGetValue("_MainTex", out object t) ? (Texture)t : null;
            set => Properties["_MainTex"] = value;
        }

        /// <summary>_Color; white (the shaders' default) until set.</summary>
        public Color color
        {
            get => Properties.TryGetValue("_Color", out object c) ? (Color)c : Color.white;
            set => Properties["_Color"] = value;
        }

        public void SetColor(string name, Color value) => Properties[name] = value;
        public void SetInt(string name, int value) => Properties[name] = value;
        public void SetVector(string name, Vector4 value) => Properties[name] = value;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>Every shader name is taken to be part of the build.</summary>
        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out Shader s) || s == null)
            {
                s_Shaders[name] = s = new Shader { name = name, hideFlags = HideFlags.DontSave };
            }
            return s;
        }
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] Vertices = Array.Empty<Vector3>();
        internal Vector2[] Uv = Array.Empty<Vector2>();
        internal Color[] Colors = Array.Empty<Color>();
        internal int[] Triangles = Array.Empty<int>();
        private bool _readable = true;

        public Vector3[] vertices { get => _readable ? (Vector3[])Vertices.Clone() : Array.Empty<Vector3>(); set => Vertices = (Vector3[])value.Clone(); }
        /// <summary>
        /// Unity rejects uv or color arrays whose length differs from the vertex count, and
        /// triangle indices beyond it; these setters copy any array without checking.
        /// </summary>
        public Vector2[] uv { get => _readable ? (Vector2[])Uv.Clone() : Array.Empty<Vector2>(); set => Uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => _readable ? (Color[])Colors.Clone() : Array.Empty<Color>(); set => Colors = (Color[])value.Clone(); }
        public int[] triangles { get => _readable ? (int[])Triangles.Clone() : Array.Empty<int>(); set => Triangles = (int[])value.Clone(); }

        public int vertexCount => Vertices.Length;

        /// <summary>
        /// Unity also uploads the mesh to the GPU here; this stub only clears the readable flag
        /// that the four array getters check.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                _readable = false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
    }
}
