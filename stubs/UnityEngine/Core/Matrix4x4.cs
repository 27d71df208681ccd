// Stand-in for Unity's UnityEngine.Matrix4x4 (engine core): real 4x4 math, mRC = row R, column C,
// column vectors (M * v), OpenGL-style projections as Unity builds them.
using System;

namespace UnityEngine
{
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        /// <summary>
        /// In this stub zero, both indexers, MultiplyPoint3x4, Scale and Perspective are internal.
        /// In Unity they are public.
        /// </summary>
        internal static Matrix4x4 zero => default;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        internal float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        internal float this[int index]
        {
            get => index switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public void SetColumn(int index, Vector4 column)
        {
            this[0, index] = column.x; this[1, index] = column.y; this[2, index] = column.z; this[3, index] = column.w;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
                }
            }
            return r;
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

        /// <summary>
        /// In this stub == is exact, component by component, the same as Equals. In Unity,
        /// Matrix4x4's == compares each column as a Vector4 within a small tolerance, so matrices
        /// that differ only by float rounding count as equal there but not here.
        /// </summary>
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.Equals(b);
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !a.Equals(b);

        public Vector3 MultiplyPoint(Vector3 p)
        {
            Vector4 r = this * new Vector4(p.x, p.y, p.z, 1f);
            return new Vector3(r.x / r.w, r.y / r.w, r.z / r.w);
        }

        internal Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        public Matrix4x4 transpose
        {
            get
            {
                var r = new Matrix4x4();
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        r[i, j] = this[j, i];
                    }
                }
                return r;
            }
        }

        public Matrix4x4 inverse => Inverse(this);

        private static Matrix4x4 Inverse(Matrix4x4 m)
        {
            // Gauss-Jordan with partial pivoting in double precision; a singular matrix gives zero.
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    a[i, j] = m[i, j];
                }
                a[i, 4 + i] = 1.0;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                {
                    if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                }
                if (Math.Abs(a[p, c]) < 1e-12)
                {
                    return zero;
                }
                for (int j = 0; j < 8; j++)
                {
                    (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                }
                double d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    if (f == 0.0) continue;
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            var result = new Matrix4x4();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    result[i, j] = (float)a[i, 4 + j];
                }
            }
            return result;
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            Matrix4x4 m = identity;
            m.SetColumn(0, q * Vector3.right);
            m.SetColumn(1, q * Vector3.up);
            m.SetColumn(2, q * Vector3.forward);
            return m;
        }

        internal static Matrix4x4 Scale(Vector3 s) => new Matrix4x4 { m00 = s.x, m11 = s.y, m22 = s.z, m33 = 1f };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 m = Rotate(q) * Scale(s);
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            Matrix4x4 m = identity;
            m.m00 = 2f / (right - left);
            m.m11 = 2f / (top - bottom);
            m.m22 = -2f / (zFar - zNear);
            m.m03 = -(right + left) / (right - left);
            m.m13 = -(top + bottom) / (top - bottom);
            m.m23 = -(zFar + zNear) / (zFar - zNear);
            return m;
        }

        internal static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float f = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad * 0.5f);
            var m = new Matrix4x4();
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = -(zFar + zNear) / (zFar - zNear);
            m.m23 = -2f * zFar * zNear / (zFar - zNear);
            m.m32 = -1f;
            return m;
        }

        public bool Equals(Matrix4x4 o)
        {
            for (int i = 0; i < 16; i++)
            {
                if (!this[i].Equals(o[i])) return false;
            }
            return true;
        }

        public override bool Equals(object o) => o is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => m00.GetHashCode() ^ (m11.GetHashCode() << 2) ^ (m22.GetHashCode() >> 2) ^ (m03.GetHashCode() >> 1) ^ m13.GetHashCode() ^ m23.GetHashCode();
        public override string ToString() =>
            $"{m00:F5}\t{m01:F5}\t{m02:F5}\t{m03:F5}\n{m10:F5}\t{m11:F5}\t{m12:F5}\t{m13:F5}\n{m20:F5}\t{m21:F5}\t{m22:F5}\t{m23:F5}\n{m30:F5}\t{m31:F5}\t{m32:F5}\t{m33:F5}\n";
    }
}
