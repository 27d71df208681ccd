// Stand-in for Unity's small math types (engine core): Mathf, Rect, RectInt, Color, Color32, Ray, Plane.
// Math is real.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }

        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    }

    public struct Rect : IEquatable<Rect>
    {
        private readonly float _x, _y, _w, _h;
        /// <summary>
        /// In this stub a Rect is immutable once built. In Unity, x, y, width, height, position,
        /// size and the min/max edges all have setters.
        /// </summary>
        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _w = width; _h = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float x => _x;
        public float y => _y;
        public float width => _w;
        public float height => _h;
        /// <summary>
        /// With a negative width or height these edges are swapped so that xMin is the smaller
        /// value. Unity's Rect instead gives xMin as x and xMax as x + width. Contains here
        /// therefore also accepts points inside a rect with a negative width, e.g. x 10, width -4
        /// covers 6 to 10, where Unity returns false.
        /// </summary>
        public float xMin => Math.Min(_x, _x + _w);
        public float yMin => Math.Min(_y, _y + _h);
        public float xMax => Math.Max(_x, _x + _w);
        public float yMax => Math.Max(_y, _y + _h);
        public Vector2 position => new Vector2(_x, _y);
        public Vector2 center => new Vector2(_x + _w / 2f, _y + _h / 2f);
        public Vector2 size => new Vector2(_w, _h);
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => _x.Equals(o._x) && _y.Equals(o._y) && _w.Equals(o._w) && _h.Equals(o._h);
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => _x.GetHashCode() ^ (_w.GetHashCode() << 2) ^ (_y.GetHashCode() >> 2) ^ (_h.GetHashCode() >> 1);
        public override string ToString() => $"(x:{_x:F2}, y:{_y:F2}, width:{_w:F2}, height:{_h:F2})";
    }

    public struct RectInt : IEquatable<RectInt>
    {
        public int x, y, width, height;
        public RectInt(int xMin, int yMin, int width, int height) { x = xMin; y = yMin; this.width = width; this.height = height; }
        public int xMin => Math.Min(x, x + width);
        public int yMin => Math.Min(y, y + height);
        public int xMax => Math.Max(x, x + width);
        public int yMax => Math.Max(y, y + height);
        public bool Equals(RectInt o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is RectInt r && Equals(r);
        public override int GetHashCode() => x ^ (y << 4) ^ (width << 8) ^ (height << 12);
        public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        /// <summary>The colour with r, g, b taken from sRGB to linear (the sRGB transfer curve).</summary>
        public Color linear => new Color(ToLinear(r), ToLinear(g), ToLinear(b), a);
        private static float ToLinear(float c) =>
            c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4);
        /// <summary>
        /// In this stub == is exact, the same as Equals. In Unity, Color's == compares the colours
        /// as Vector4s within a small tolerance, so colours that differ only by float rounding
        /// count as equal there.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public static implicit operator Color32(Color c) => new Color32(To8(c.r), To8(c.g), To8(c.b), To8(c.a));
        private static byte To8(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => r | (g << 8) | (b << 16) | (a << 24);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Ray
    {
        private readonly Vector3 _origin, _direction;
        public Ray(Vector3 origin, Vector3 direction) { _origin = origin; _direction = direction.normalized; }
        public Vector3 origin => _origin;
        public Vector3 direction => _direction;
        public Vector3 GetPoint(float distance) => _origin + _direction * distance;
        public override string ToString() => $"Origin: {_origin}, Dir: {_direction}";
    }

    public struct Plane
    {
        private readonly Vector3 _normal;
        private readonly float _distance;
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            _normal = inNormal.normalized;
            _distance = -Vector3.Dot(_normal, inPoint);
        }
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, _normal);
            float ndot = -Vector3.Dot(ray.origin, _normal) - _distance;
            if (Math.Abs(vdot) < float.Epsilon)
            {
                enter = 0f;
                return false;
            }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }
}
