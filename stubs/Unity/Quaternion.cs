// Stand-in for Unity's UnityEngine.Quaternion (the host engine); not part of the plugin.
using System;
using System.Globalization;

namespace UnityEngine;

/// <summary>
/// Quaternion math in Unity's conventions: angles are in degrees, and eulerAngles comes back
/// wrapped into [0, 360). Inverse and eulerAngles both normalize first, and a near-zero quaternion
/// normalizes to identity.
/// </summary>
public struct Quaternion : IEquatable<Quaternion>
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        double len = Math.Sqrt((double)axis.x * axis.x + (double)axis.y * axis.y + (double)axis.z * axis.z);
        if (len < 1e-12) return identity;
        double half = angle * Math.PI / 360.0;
        double s = Math.Sin(half) / len;
        return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
    }

    // Unity order: z first, then x, then y (extrinsic), i.e. Y * X * Z.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public static Quaternion Inverse(Quaternion rotation)
    {
        Quaternion n = rotation.normalized;
        return new Quaternion(-n.x, -n.y, -n.z, n.w);
    }

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static float Angle(Quaternion a, Quaternion b)
    {
        float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
        return dot > 0.999999f ? 0f : (float)(Math.Acos(dot) * 2.0 * 180.0 / Math.PI);
    }

    public Quaternion normalized
    {
        get
        {
            float m = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            return m < float.Epsilon ? identity : new Quaternion(x / m, y / m, z / m, w / m);
        }
    }

    public Vector3 eulerAngles
    {
        get
        {
            Quaternion q = normalized;
            double qx = q.x, qy = q.y, qz = q.z, qw = q.w;
            double m00 = 1 - 2 * (qy * qy + qz * qz);
            double m02 = 2 * (qx * qz + qw * qy);
            double m10 = 2 * (qx * qy + qw * qz);
            double m12 = 2 * (qy * qz - qw * qx);
            double m20 = 2 * (qx * qz - qw * qy);
            double m22 = 1 - 2 * (qx * qx + qy * qy);
            // R = Ry * Rx * Rz: m12 = -sin(x), (m02, m22) = cos(x) * (sin(y), cos(y)).
            double cx = Math.Sqrt(m02 * m02 + m22 * m22);
            double ex = Math.Atan2(-m12, cx);
            double ey = cx > 1e-6 ? Math.Atan2(m02, m22) : Math.Atan2(-m20, m00);
            // Take z from what remains after undoing y and x, so the result stays exact near gimbal lock.
            double sxa = Math.Sin(ex), cxa = Math.Cos(ex), sya = Math.Sin(ey), cya = Math.Cos(ey);
            double ez = Math.Atan2(sya * sxa * m00 + cxa * m10 + cya * sxa * m20, cya * m00 - sya * m20);
            return new Vector3(Wrap360(ex), Wrap360(ey), Wrap360(ez));
        }
    }

    private static float Wrap360(double radians)
    {
        double deg = radians * 180.0 / Math.PI;
        deg %= 360.0;
        if (deg < 0) deg += 360.0;
        float f = (float)deg;
        return f >= 360f ? 0f : f;
    }

    // Builds a rotation whose local x, y, z axes map to the given orthonormal columns.
    internal static Quaternion FromBasis(Vector3 c0, Vector3 c1, Vector3 c2)
    {
        double m00 = c0.x, m10 = c0.y, m20 = c0.z;
        double m01 = c1.x, m11 = c1.y, m21 = c1.z;
        double m02 = c2.x, m12 = c2.y, m22 = c2.z;
        double trace = m00 + m11 + m22;
        double qx, qy, qz, qw, s;
        if (trace > 0)
        {
            s = Math.Sqrt(trace + 1.0) * 2.0;
            qw = 0.25 * s; qx = (m21 - m12) / s; qy = (m02 - m20) / s; qz = (m10 - m01) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
            qw = (m21 - m12) / s; qx = 0.25 * s; qy = (m01 + m10) / s; qz = (m02 + m20) / s;
        }
        else if (m11 > m22)
        {
            s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
            qw = (m02 - m20) / s; qx = (m01 + m10) / s; qy = 0.25 * s; qz = (m12 + m21) / s;
        }
        else
        {
            s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
            qw = (m10 - m01) / s; qx = (m02 + m20) / s; qy = (m12 + m21) / s; qz = 0.25 * s;
        }
        return new Quaternion((float)qx, (float)qy, (float)qz, (float)qw).normalized;
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v' = v + 2w(u x v) + 2 u x (u x v), u = (x, y, z)
        float tx = 2f * (q.y * v.z - q.z * v.y);
        float ty = 2f * (q.z * v.x - q.x * v.z);
        float tz = 2f * (q.x * v.y - q.y * v.x);
        return new Vector3(
            v.x + q.w * tx + (q.y * tz - q.z * ty),
            v.y + q.w * ty + (q.z * tx - q.x * tz),
            v.z + q.w * tz + (q.x * ty - q.y * tx));
    }

    public bool Equals(Quaternion other) =>
        x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
    public override bool Equals(object obj) => obj is Quaternion other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
}
