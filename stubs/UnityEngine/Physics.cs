// Stand-in for Unity's physics queries: colliders, Rigidbody, LayerMask, Physics.Raycast/SphereCast.
using System;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2
}

public struct LayerMask
{
    /// <summary>
    /// Layer names come from this fixed table in this stub, unlike Unity, where they come from the
    /// project settings; slots holding null count as unnamed.
    /// </summary>
    private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Player", "Enemy", "Other", "PhysGrabObject" };

    public int value { get; set; }

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] ?? string.Empty : string.Empty;
    public static int GetMask(params string[] layerNames) => Array.ConvertAll(layerNames, NameToLayer).Aggregate(0, (mask, layer) => layer >= 0 ? mask | 1 << layer : mask);
}

public struct RaycastHit
{
    public Collider collider { get; set; }
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    /// <summary>
    /// Always the collider's transform in this stub, unlike Unity, which gives the transform of the
    /// attached Rigidbody when there is one.
    /// </summary>
    public Transform transform => collider?.transform;
}

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public Vector3 velocity { get; set; }
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    /// <summary>
    /// Computed even for a disabled collider or an inactive object, unlike Unity, which returns an
    /// empty box in those cases.
    /// </summary>
    public Bounds bounds => GetShape().Bounds();

    internal abstract Shape GetShape();

    // A collider's own scale: the transform's lossy scale, made positive.
    internal Vector3 Scale(Vector3 size)
    {
        Vector3 s = Vector3.Scale(size, transform.lossyScale);
        return new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z));
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override Shape GetShape() => Shape.Box(transform.TransformPoint(center), transform.rotation, Scale(size) * 0.5f);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    // Unity keeps a sphere round under non-uniform scale, using the largest axis.
    internal override Shape GetShape()
    {
        Vector3 s = Scale(Vector3.one);
        Vector3 c = transform.TransformPoint(center);
        return Shape.Capsule(c, c, radius * MathF.Max(s.x, MathF.Max(s.y, s.z)));
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;

    // The height scales with the axis, the radius with the larger of the other two axes.
    internal override Shape GetShape()
    {
        Vector3 s = Scale(Vector3.one);
        var axis = new Vector3();
        axis[direction] = 1f;
        float r = radius * MathF.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
        Vector3 half = transform.rotation * axis * MathF.Max(0f, height * s[direction] * 0.5f - r);
        Vector3 c = transform.TransformPoint(center);
        return Shape.Capsule(c - half, c + half, r);
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, MathF.Max(0f, radius), direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    // The nearest enabled collider of an active object in the mask; triggers count unless ignored.
    private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
    {
        // This stub handles UseGlobal the same as Collide, unlike Unity, which reads
        // Physics.queriesHitTriggers for it; that setting is true by default there.
        hitInfo = default;
        Vector3 d = direction.normalized;
        float best = maxDistance;
        foreach (Collider c in Engine.Colliders)
        {
            if (c._alive && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)
                && d != Vector3.zero && c.GetShape().Sweep(origin, d, radius, out float t) && t <= best)
            {
                best = t;
                hitInfo.collider = c;
            }
        }

        if (hitInfo.collider == null)
        {
            return false;
        }

        Shape shape = hitInfo.collider.GetShape();
        Vector3 point = radius > 0f ? shape.ClosestPoint(origin + d * best) : origin + d * best;
        hitInfo = new RaycastHit { collider = hitInfo.collider, distance = best, point = point, normal = shape.Normal(point) };
        return true;
    }
}

// A collider in world space: an oriented box, or a capsule (a sphere when A == B).
internal struct Shape
{
    public bool IsBox;
    public Vector3 Center;
    public Quaternion Rotation;
    public Vector3 Half;
    public Vector3 A;
    public Vector3 B;
    public float Radius;

    public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) => new Shape { IsBox = true, Center = center, Rotation = rotation, Half = half };
    public static Shape Capsule(Vector3 a, Vector3 b, float radius) => new Shape { A = a, B = b, Radius = radius };

    public Bounds Bounds()
    {
        var bounds = new Bounds();
        if (IsBox)
        {
            Vector3 x = Rotation * new Vector3(Half.x, 0f, 0f);
            Vector3 y = Rotation * new Vector3(0f, Half.y, 0f);
            Vector3 z = Rotation * new Vector3(0f, 0f, Half.z);
            bounds.center = Center;
            bounds.extents = new Vector3(MathF.Abs(x.x) + MathF.Abs(y.x) + MathF.Abs(z.x), MathF.Abs(x.y) + MathF.Abs(y.y) + MathF.Abs(z.y), MathF.Abs(x.z) + MathF.Abs(y.z) + MathF.Abs(z.z));
        }
        else
        {
            bounds.center = A;
            bounds.Encapsulate(B);
            bounds.extents += new Vector3(Radius, Radius, Radius);
        }

        return bounds;
    }

    public Vector3 ClosestPoint(Vector3 p)
    {
        if (IsBox)
        {
            Vector3 local = Quaternion.Inverse(Rotation) * (p - Center);
            return Center + Rotation * new Vector3(Mathf.Clamp(local.x, -Half.x, Half.x), Mathf.Clamp(local.y, -Half.y, Half.y), Mathf.Clamp(local.z, -Half.z, Half.z));
        }

        Vector3 q = OnSegment(A, B, p);
        return (p - q).sqrMagnitude <= Radius * Radius ? p : q + (p - q).normalized * Radius;
    }

    public Vector3 Normal(Vector3 surfacePoint)
    {
        if (!IsBox)
        {
            return (surfacePoint - OnSegment(A, B, surfacePoint)).normalized;
        }

        // The face whose plane the point lies on, measured against the box's half size.
        Vector3 local = Quaternion.Inverse(Rotation) * (surfacePoint - Center);
        int axis = 0;
        for (int i = 1; i < 3; i++)
        {
            axis = MathF.Abs(local[i]) * Half[axis] > MathF.Abs(local[axis]) * Half[i] ? i : axis;
        }

        var n = new Vector3();
        n[axis] = MathF.Sign(local[axis]);
        return Rotation * n;
    }

    // First contact of a sphere of the given radius (0 for a ray) moving from o along the unit vector d.
    public bool Sweep(Vector3 o, Vector3 d, float radius, out float t)
    {
        t = float.PositiveInfinity;
        // As in Unity, a shape that already overlaps the start is not reported.
        if ((ClosestPoint(o) - o).sqrMagnitude <= radius * radius)
        {
            return false;
        }

        if (!IsBox)
        {
            return RayCapsule(o, d, A, B, Radius + radius, ref t);
        }

        // The box grown by the radius is the union of three slabs and twelve edge capsules.
        Vector3 lo = Quaternion.Inverse(Rotation) * (o - Center);
        Vector3 ld = Quaternion.Inverse(Rotation) * d;
        for (int axis = 0; axis < 3; axis++)
        {
            Vector3 h = Half;
            h[axis] += radius;
            RayBox(lo, ld, h, ref t);
            for (int corner = 0; corner < 4 && radius > 0f; corner++)
            {
                Vector3 a = Half;
                a[(axis + 1) % 3] *= (corner & 1) == 0 ? -1f : 1f;
                a[(axis + 2) % 3] *= (corner & 2) == 0 ? -1f : 1f;
                Vector3 b = a;
                a[axis] = -Half[axis];
                RayCapsule(lo, ld, a, b, radius, ref t);
            }
        }

        return t < float.PositiveInfinity;
    }

    private static void RayBox(Vector3 o, Vector3 d, Vector3 h, ref float t)
    {
        float near = 0f;
        float far = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float t1 = (-h[i] - o[i]) / d[i];
            float t2 = (h[i] - o[i]) / d[i];
            // Parallel to a slab: inside it for all t, or never.
            near = MathF.Max(near, d[i] == 0f ? (MathF.Abs(o[i]) <= h[i] ? 0f : float.PositiveInfinity) : MathF.Min(t1, t2));
            far = MathF.Min(far, d[i] == 0f ? float.PositiveInfinity : MathF.Max(t1, t2));
        }

        t = near <= far && near < t ? near : t;
    }

    private static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, ref float t)
    {
        float before = t;
        RaySphere(o, d, a, r, ref t);
        RaySphere(o, d, b, r, ref t);
        Vector3 ba = b - a;
        float length = ba.magnitude;
        if (length > 1e-6f)
        {
            // The cylinder's side: solved in the plane across its axis.
            Vector3 n = ba / length;
            Vector3 dp = d - n * Vector3.Dot(d, n);
            Vector3 op = o - a - n * Vector3.Dot(o - a, n);
            float qa = Vector3.Dot(dp, dp);
            float qb = Vector3.Dot(op, dp);
            float disc = qb * qb - qa * (Vector3.Dot(op, op) - r * r);
            float tc = (-qb - MathF.Sqrt(disc)) / qa;
            float along = Vector3.Dot(o - a + d * tc, n);
            t = qa > 1e-12f && disc >= 0f && tc >= 0f && along >= 0f && along <= length && tc < t ? tc : t;
        }

        return t < before;
    }

    private static void RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, ref float t)
    {
        float b = Vector3.Dot(o - c, d);
        float disc = b * b - (o - c).sqrMagnitude + r * r;
        float ts = -b - MathF.Sqrt(disc);
        t = disc >= 0f && ts >= 0f && ts < t ? ts : t;
    }

    internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        float sq = (b - a).sqrMagnitude;
        return sq < 1e-12f ? a : a + (b - a) * Mathf.Clamp01(Vector3.Dot(p - a, b - a) / sq);
    }
}
