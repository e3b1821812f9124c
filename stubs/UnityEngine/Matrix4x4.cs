// Stand-in for the Unity engine: Matrix4x4 (column vectors, fields mRC) with real math.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Matrix4x4
    {
        // column-major, as Unity stores them
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        /// <summary>
        /// Row and column are not range-checked here, unlike Unity, which throws
        /// IndexOutOfRangeException for an index outside 0..3.
        /// </summary>
        public unsafe float this[int row, int col]
        {
            get { fixed (float* p = &m00) return p[row + col * 4]; }
            set { fixed (float* p = &m00) p[row + col * 4] = value; }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 c0 = q * new Vector3(s.x, 0f, 0f), c1 = q * new Vector3(0f, s.y, 0f), c2 = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = c0.x, m10 = c0.y, m20 = c0.z,
                m01 = c1.x, m11 = c1.y, m21 = c1.z,
                m02 = c2.x, m12 = c2.y, m22 = c2.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f,
            };
        }

        // inverse of TRS(pos, q, s): S^-1 R^-1 T^-1
        internal static Matrix4x4 InverseTRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 inv = new Vector3(s.x != 0f ? 1f / s.x : 0f, s.y != 0f ? 1f / s.y : 0f, s.z != 0f ? 1f / s.z : 0f);
            return Scale(inv) * TRS(Vector3.zero, Quaternion.Inverse(q), Vector3.one) * TRS(-pos, Quaternion.identity, Vector3.one);
        }

        /// <summary>
        /// Private in this stub, unlike Unity, where Matrix4x4.Scale is public.
        /// </summary>
        static Matrix4x4 Scale(Vector3 s) => new Matrix4x4 { m00 = s.x, m11 = s.y, m22 = s.z, m33 = 1f };

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);
    }
}
