// Stand-in for Unity's Transform and math types (Vector2, Vector3, Quaternion, Mathf, Random, Color, Bounds).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine;

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public float magnitude => MathF.Sqrt(x * x + y * y);
    public Vector2 normalized => magnitude > 1e-5f ? new Vector2(x / magnitude, y / magnitude) : new Vector2(0f, 0f);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    /// <summary>
    /// An index other than 0 or 1 reads z, and a set to an index outside 0 to 2 changes nothing,
    /// unlike Unity, which throws for an invalid index.
    /// </summary>
    public float this[int i]
    {
        get => i == 0 ? x : i == 1 ? y : z;
        set
        {
            x = i == 0 ? value : x;
            y = i == 1 ? value : y;
            z = i == 2 ? value : z;
        }
    }

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
    {
        float m = Distance(current, target);
        return m <= maxDistanceDelta || m == 0f ? target : current + (target - current) / m * maxDistanceDelta;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    // Unity compares vectors approximately: equal when closer than 1e-5.
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    // Unity applies Euler angles Z first, then X, then Y.
    public static Quaternion Euler(float x, float y, float z) => Normalize(AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward));

    public Vector3 eulerAngles
    {
        get
        {
            // Read back from the matrix of Ry * Rx * Rz; at gimbal lock Z is folded into Y.
            float m12 = 2f * (y * z - w * x);
            bool locked = MathF.Abs(m12) >= 0.99999f;
            float ex = locked ? MathF.CopySign(MathF.PI * 0.5f, -m12) : MathF.Asin(-m12);
            float ey = locked ? MathF.Atan2(2f * (w * y - x * z), 1f - 2f * (y * y + z * z)) : MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
            float ez = locked ? 0f : MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
            return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
        }
    }

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized;
        if (f == Vector3.zero)
        {
            Debug.Log("Look rotation viewing vector is zero");
            return identity;
        }

        // Yaw and pitch aim the forward axis; a roll about it then brings the up axis nearest to upwards.
        Quaternion aim = Euler(-MathF.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg, MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        Vector3 up = aim * Vector3.up;
        Vector3 wanted = upwards - f * Vector3.Dot(upwards, f);
        return aim * AngleAxis(MathF.Atan2(Vector3.Dot(Vector3.Cross(up, wanted), f), Vector3.Dot(up, wanted)) * Mathf.Rad2Deg, Vector3.forward);
    }

    public static float Angle(Quaternion a, Quaternion b)
    {
        float d = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
        return d > 0.999999f ? 0f : MathF.Acos(d) * 2f * Mathf.Rad2Deg;
    }

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float angle = Angle(from, to);
        if (angle == 0f)
        {
            return to;
        }

        // Spherical interpolation along the shorter arc.
        float t = MathF.Min(1f, maxDegreesDelta / angle);
        float d = Dot(from, to);
        float sign = d < 0f ? -1f : 1f;
        float theta = MathF.Acos(MathF.Min(MathF.Abs(d), 1f));
        float wa = MathF.Sin((1f - t) * theta) / MathF.Sin(theta);
        float wb = sign * MathF.Sin(t * theta) / MathF.Sin(theta);
        return Normalize(new Quaternion(from.x * wa + to.x * wb, from.y * wa + to.y * wb, from.z * wa + to.z * wb, from.w * wa + to.w * wb));
    }

    /// <summary>
    /// Internal in this stub, unlike Unity, where AngleAxis, Inverse and Normalize are public, so
    /// code outside this assembly cannot call them.
    /// </summary>
    internal static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        Vector3 n = axis.normalized * MathF.Sin(angle * Mathf.Deg2Rad * 0.5f);
        return new Quaternion(n.x, n.y, n.z, MathF.Cos(angle * Mathf.Deg2Rad * 0.5f));
    }

    internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    internal static Quaternion Normalize(Quaternion q) => Dot(q, q) < 1e-12f ? identity : Scale(q, 1f / MathF.Sqrt(Dot(q, q)));
    private static Quaternion Scale(Quaternion q, float s) => new Quaternion(q.x * s, q.y * s, q.z * s, q.w * s);
    private static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    private static float Wrap(float radians) => ((radians * Mathf.Rad2Deg) % 360f + 360f) % 360f;

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    // Unity treats rotations within a tiny angle of each other as equal.
    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public override bool Equals(object other) => other is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public const float Infinity = float.PositiveInfinity;

    public static float Abs(float f) => MathF.Abs(f);
    public static int Abs(int value) => Math.Abs(value);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Floor(float f) => MathF.Floor(f);
    public static float MoveTowards(float current, float target, float maxDelta) => MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
}

public static class Random
{
    private static System.Random _random = new();

    /// <summary>
    /// Reseeds a System.Random, so a given seed yields a different sequence than the same seed in
    /// Unity, whose generator uses another algorithm.
    /// </summary>
    public static void InitState(int seed) => _random = new System.Random(seed);

    // Both ends included, as in Unity.
    public static float value => _random.Next(0, 16777217) / 16777216f;
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : (int)_random.NextInt64(minInclusive, maxExclusive);

    // The square root keeps the points uniform over the disc.
    public static Vector2 insideUnitCircle
    {
        get
        {
            float angle = value * 2f * MathF.PI;
            float radius = MathF.Sqrt(value);
            return new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
        }
    }
}

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f);
    public static Color Lerp(Color a, Color b, float t) => new Color(Mathf.Lerp(a.r, b.r, t), Mathf.Lerp(a.g, b.g, t), Mathf.Lerp(a.b, b.b, t), Mathf.Lerp(a.a, b.a, t));
    public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
}

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        extents = size * 0.5f;
    }

    public Vector3 center { get; set; }
    public Vector3 extents { get; set; }
    public Vector3 size => extents * 2f;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

    public void Encapsulate(Vector3 point) => SetMinMax(
        new Vector3(MathF.Min(min.x, point.x), MathF.Min(min.y, point.y), MathF.Min(min.z, point.z)),
        new Vector3(MathF.Max(max.x, point.x), MathF.Max(max.y, point.y), MathF.Max(max.z, point.z)));

    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.min);
        Encapsulate(bounds.max);
    }

    internal void SetMinMax(Vector3 lo, Vector3 hi)
    {
        extents = (hi - lo) * 0.5f;
        center = lo + extents;
    }
}

public class Transform : Component
{
    private Vector3 _localPosition;
    private Quaternion _localRotation = Quaternion.identity;
    private Transform _parent;
    internal readonly List<Transform> _children = new();

    internal Transform()
    {
    }

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = Quaternion.Normalize(value); }
    public Vector3 localScale { get; set; } = Vector3.one;
    public Vector3 position { get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
    public Quaternion rotation { get => _parent == null ? _localRotation : _parent.rotation * _localRotation; set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
    // As in Unity, exact only while no parent mixes rotation with non-uniform scale.
    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Transform parent { get => _parent; set => SetParent(value, true); }
    public int childCount => _children.Count;

    public Transform GetChild(int index) => _children[index];
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 TransformPoint(Vector3 point) => ToParent(point, this);

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 v = Quaternion.Inverse(_localRotation) * ((_parent == null ? point : _parent.InverseTransformPoint(point)) - _localPosition);
        return new Vector3(Divide(v.x, localScale.x), Divide(v.y, localScale.y), Divide(v.z, localScale.z));
    }

    /// <summary>
    /// A root transform keeps its place in this stub, unlike Unity, which also reorders root
    /// objects within their scene.
    /// </summary>
    public void SetAsLastSibling()
    {
        if (_parent != null)
        {
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }
    }

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        if (p == _parent)
        {
            return;
        }

        for (Transform t = p; t != null; t = t._parent)
        {
            if (t == this)
            {
                Debug.LogError("Cannot make " + name + " a child of itself or of its own child.");
                return;
            }
        }

        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        Vector3 worldScale = lossyScale;
        bool wasActive = gameObject.activeInHierarchy;
        SetParentRaw(p);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Divide(worldScale.x, ps.x), Divide(worldScale.y, ps.y), Divide(worldScale.z, ps.z));
        }

        if (gameObject.activeInHierarchy != wasActive)
        {
            Engine.PropagateActive(gameObject, !wasActive);
        }
    }

    // Re-links without activation messages, for destruction and cloning.
    internal void SetParentRaw(Transform p)
    {
        _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
        if (p != null)
        {
            // A child joins its parent's scene, so under a DontDestroyOnLoad root it survives loads too.
            gameObject.SetSceneFlags(p.gameObject._dontDestroyOnLoad, p.gameObject._isAsset);
        }
    }

    internal void CopyLocalFrom(Transform other)
    {
        _localPosition = other._localPosition;
        _localRotation = other._localRotation;
        localScale = other.localScale;
    }

    private static Vector3 ToParent(Vector3 point, Transform t)
    {
        Vector3 p = t._localPosition + t._localRotation * Vector3.Scale(t.localScale, point);
        return t._parent == null ? p : ToParent(p, t._parent);
    }

    private static float Divide(float a, float b) => b == 0f ? 0f : a / b;
}
