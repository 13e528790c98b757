// Stand-in for Unity's navigation (UnityEngine.AI, Unity.AI.Navigation): a navmesh baked on a grid, A* paths and agents.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI;

public enum NavMeshCollectGeometry
{
    RenderMeshes = 0,
    PhysicsColliders = 1
}

public enum NavMeshPathStatus
{
    PathComplete = 0,
    PathPartial = 1,
    PathInvalid = 2
}

public enum ObstacleAvoidanceType
{
    NoObstacleAvoidance = 0,
    LowQualityObstacleAvoidance = 1,
    MedQualityObstacleAvoidance = 2,
    GoodQualityObstacleAvoidance = 3,
    HighQualityObstacleAvoidance = 4
}

/// <summary>
/// NavMeshHit here carries only position, distance and hit, while Unity's struct also has normal
/// and mask.
/// </summary>
public struct NavMeshHit
{
    public Vector3 position { get; set; }
    public float distance { get; set; }
    public bool hit { get; set; }
}

public sealed class NavMeshPath
{
    internal readonly List<Vector3> _corners = new();
    private NavMeshPathStatus _status;

    // A path without corners is invalid; the status is only read from a filled path.
    public NavMeshPathStatus status { get => _corners.Count == 0 ? NavMeshPathStatus.PathInvalid : _status; internal set => _status = value; }
    public Vector3[] corners => _corners.ToArray();
}

// Carving is not simulated: an obstacle only holds its enabled state.
public class NavMeshObstacle : Behaviour
{
}

public static class NavMesh
{
    public const int AllAreas = -1;
    // How far a point may lie from the mesh and still count as on it: path ends, Warp and agent placement.
    internal const float QueryRange = 2f;
    internal static readonly List<NavGrid> Grids = new();

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        bool found = Locate(sourcePosition, maxDistance, areaMask, out _, out _, out Vector3 point);
        hit = found ? new NavMeshHit { position = point, distance = Vector3.Distance(sourcePosition, point), hit = true } : default;
        return found;
    }

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path._corners.Clear();
        return Locate(sourcePosition, QueryRange, areaMask, out NavGrid grid, out int span, out Vector3 start) && grid.FindPath(span, start, targetPosition, areaMask, path);
    }

    internal static bool Locate(Vector3 position, float maxDistance, int areaMask, out NavGrid grid, out int span, out Vector3 point)
    {
        grid = null;
        span = -1;
        point = position;
        foreach (NavGrid g in Grids)
        {
            if (g.Locate(position, maxDistance, areaMask, out int s, out Vector3 p))
            {
                maxDistance = Vector3.Distance(position, p);
                (grid, span, point) = (g, s, p);
            }
        }

        return grid != null;
    }
}

public class NavMeshAgent : Behaviour
{
    private readonly List<Vector3> _corners = new();
    private NavGrid _grid;
    private int _corner;
    private bool _isStopped;
    private Vector3 _destination;
    private float _currentSpeed;

    /// <summary>
    /// Only speed, acceleration, angularSpeed, stoppingDistance, baseOffset, the update flags and
    /// autoBraking affect movement in this stub. Radius, height, obstacle avoidance and
    /// avoidancePriority just hold their values, so agents never steer around each other, unlike
    /// Unity's local avoidance. autoRepath and autoTraverseOffMeshLink change nothing either.
    /// </summary>
    public float speed { get; set; } = 3.5f;
    public float acceleration { get; set; } = 8f;
    public float angularSpeed { get; set; } = 120f;
    public float stoppingDistance { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public float baseOffset { get; set; }
    public bool updatePosition { get; set; } = true;
    public bool updateRotation { get; set; } = true;
    public bool updateUpAxis { get; set; } = true;
    public bool autoBraking { get; set; } = true;
    public bool autoRepath { get; set; } = true;
    public bool autoTraverseOffMeshLink { get; set; } = true;
    public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
    public int avoidancePriority { get; set; } = 50;

    public bool isOnNavMesh => isActiveAndEnabled && Bound();
    public bool hasPath => _corners.Count > 0 && isOnNavMesh;
    public Vector3 destination { get => _destination; set => SetDestination(value); }
    /// <summary>
    /// Velocity can only be read in this stub. In Unity it can also be set to override the agent's
    /// movement.
    /// </summary>
    public Vector3 velocity { get; private set; }
    public Vector3 steeringTarget => _corner < _corners.Count ? _corners[_corner] : Position;
    public float remainingDistance => Ready("remainingDistance") ? Remaining(Position) : 0f;
    public Vector3 desiredVelocity => hasPath ? (steeringTarget - Position).normalized * DesiredSpeed(Remaining(Position)) : Vector3.zero;

    public bool isStopped
    {
        get => Ready("isStopped") && _isStopped;
        set => _isStopped = Ready("isStopped") ? value : _isStopped;
    }

    private Vector3 Position => transform.position - Vector3.up * baseOffset;

    public bool Warp(Vector3 newPosition)
    {
        if (!isActiveAndEnabled || !NavMesh.Locate(newPosition, NavMesh.QueryRange, NavMesh.AllAreas, out NavGrid grid, out _, out Vector3 point))
        {
            return false;
        }

        _grid = grid;
        transform.position = point + Vector3.up * baseOffset;
        ClearPath();
        return true;
    }

    /// <summary>
    /// The path is computed and applied at once, with no pathPending, unlike Unity, where
    /// SetDestination only requests a path that can arrive on a later frame. When the agent is off
    /// the mesh, the logged error names CalculatePath, not SetDestination as in Unity.
    /// </summary>
    public bool SetDestination(Vector3 target)
    {
        var path = new NavMeshPath();
        return CalculatePath(target, path) && SetPath(path);
    }

    public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
    {
        path._corners.Clear();
        return Ready("CalculatePath") && NavMesh.CalculatePath(Position, targetPosition, NavMesh.AllAreas, path);
    }

    public bool SetPath(NavMeshPath path)
    {
        if (!Ready("SetPath") || path.status == NavMeshPathStatus.PathInvalid)
        {
            return false;
        }

        ClearPath();
        _corners.AddRange(path._corners);
        // The first corner is where the path was computed from; the agent heads for the next one.
        _corner = 1;
        _destination = _corners[_corners.Count - 1];
        return true;
    }

    public void ResetPath()
    {
        if (Ready("ResetPath"))
        {
            ClearPath();
        }
    }

    // An agent enabled near the mesh is placed on it; otherwise it stays off the mesh, with Unity's warning.
    internal override void EngineEnable()
    {
        if (!NavMesh.Locate(Position, NavMesh.QueryRange, NavMesh.AllAreas, out _grid, out _, out Vector3 point))
        {
            Debug.LogWarning("Failed to create agent because it is not close enough to the NavMesh");
        }
        else if (updatePosition)
        {
            transform.position = point + Vector3.up * baseOffset;
        }
    }

    internal override void EngineDisable() => OnCloned();

    internal override void OnCloned()
    {
        _grid = null;
        ClearPath();
    }

    // Run by Engine.Step after Update: walks the path at its speed, with acceleration and braking.
    internal void Move(float dt)
    {
        if (!updatePosition || !Bound())
        {
            return;
        }

        Vector3 position = Position;
        if (_grid.SpanAt(position, NavGrid.StepHeight) < 0)
        {
            // Something moved the transform off the mesh: the agent is held to the nearest point on it.
            _grid.Locate(position, NavMesh.QueryRange, NavMesh.AllAreas, out _, out position);
        }

        float remaining = Remaining(position);
        _currentSpeed = _corners.Count == 0 ? 0f : Mathf.MoveTowards(_currentSpeed, DesiredSpeed(remaining), acceleration * dt);
        float travel = Mathf.Min(_currentSpeed * dt, Mathf.Max(0f, remaining - stoppingDistance));
        Vector3 start = position;
        while (travel > 0f && _corner < _corners.Count)
        {
            float distance = Vector3.Distance(position, _corners[_corner]);
            position = Vector3.MoveTowards(position, _corners[_corner], travel);
            travel -= distance;
            _corner += travel >= 0f ? 1 : 0;
        }

        // The height follows the baked surface under the agent.
        int span = _grid.SpanAt(position, NavGrid.StepHeight * 2f);
        position.y = span >= 0 ? _grid.Y(span) : position.y;
        velocity = dt > 0f ? (position - start) / dt : Vector3.zero;
        if (_corners.Count > 0 && _corner >= _corners.Count)
        {
            ClearPath();
        }

        transform.position = position + Vector3.up * baseOffset;
        var flat = new Vector3(velocity.x, 0f, velocity.z);
        if (updateRotation && flat.sqrMagnitude > 1e-4f)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat, Vector3.up), angularSpeed * dt);
        }
    }

    // With braking: the fastest speed from which the agent can still stop at the stopping distance.
    private float DesiredSpeed(float remaining)
    {
        float toStop = remaining - stoppingDistance;
        return _isStopped ? 0f : autoBraking ? Mathf.Min(speed, MathF.Sqrt(2f * acceleration * Mathf.Max(0f, toStop))) : toStop > 0f ? speed : 0f;
    }

    private float Remaining(Vector3 position)
    {
        float total = 0f;
        for (int i = _corner; i < _corners.Count; i++)
        {
            total += Vector3.Distance(i == _corner ? position : _corners[i - 1], _corners[i]);
        }

        return total;
    }

    private void ClearPath()
    {
        _corners.Clear();
        _corner = 0;
        velocity = Vector3.zero;
        _currentSpeed = 0f;
    }

    private bool Bound()
    {
        if (_grid != null && !NavMesh.Grids.Contains(_grid))
        {
            // The mesh under the agent was rebaked or removed: it re-maps onto whatever is there now.
            NavMesh.Locate(Position, NavMesh.QueryRange, NavMesh.AllAreas, out _grid, out _, out _);
            ClearPath();
        }

        return _grid != null;
    }

    private bool Ready(string member)
    {
        if (!isOnNavMesh)
        {
            Debug.LogError("\"" + member + "\" can only be called on an active agent that has been placed on a NavMesh.");
        }

        return isOnNavMesh;
    }
}

// A baked navmesh: walkable spans on a square grid, each linked to its 8 neighbours within the step height.
internal sealed class NavGrid
{
    /// <summary>
    /// The bake always uses Unity's default agent settings: step height 0.4, radius 0.5, height 2
    /// and a 45 degree slope. No per-agent-type settings are available.
    /// </summary>
    public const float StepHeight = 0.4f;
    private const float AgentRadius = 0.5f;
    private const float AgentHeight = 2f;
    private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
    // The link index for a step of (di, dj), at (di + 1) * 3 + dj + 1.
    private static readonly int[] Direction = { 7, 1, 6, 3, -1, 2, 5, 0, 4 };
    private readonly float _cell = 0.25f;
    private readonly float _minX;
    private readonly float _minZ;
    private readonly int _w;
    private readonly int _h;
    private readonly int _area;
    private int[] _cellStart;
    private float[] _y;
    private int[] _cellOf;
    private int[] _links;
    private float[] _g;
    private int[] _from;
    private int[] _seen;
    private int _generation;

    public NavGrid(List<Shape> shapes, int area)
    {
        _area = area;
        var all = new Bounds();
        for (int i = 0; i < shapes.Count; i++)
        {
            if (i == 0)
            {
                all = shapes[0].Bounds();
            }

            all.Encapsulate(shapes[i].Bounds());
        }

        // Cells of 0.25 m, or 0.5 m over very large areas.
        _cell = all.size.x * all.size.z > 62500f ? 0.5f : 0.25f;
        (_minX, _minZ) = (all.min.x, all.min.z);
        _w = Math.Max(1, (int)MathF.Ceiling(all.size.x / _cell));
        _h = Math.Max(1, (int)MathF.Ceiling(all.size.z / _cell));

        // Each column gathers the vertical extent of every collider that crosses it, and whether its top faces up.
        var columns = new List<(float Lo, float Hi, bool Up)>[_w * _h];
        foreach (Shape shape in shapes)
        {
            Bounds b = shape.Bounds();
            for (int j = Math.Max(0, Cell(b.min.z, _minZ)); j <= Math.Min(_h - 1, Cell(b.max.z, _minZ)); j++)
            {
                for (int i = Math.Max(0, Cell(b.min.x, _minX)); i <= Math.Min(_w - 1, Cell(b.max.x, _minX)); i++)
                {
                    var below = new Vector3(_minX + (i + 0.5f) * _cell, b.min.y - 1f, _minZ + (j + 0.5f) * _cell);
                    var above = new Vector3(below.x, b.max.y + 1f, below.z);
                    if (shape.Sweep(below, Vector3.up, 0f, out float up) && shape.Sweep(above, Vector3.down, 0f, out float down))
                    {
                        // Up to 45 degrees of slope is walkable, as with Unity's default agent.
                        bool upward = shape.Normal(new Vector3(below.x, above.y - down, below.z)).y >= 0.7071f;
                        (columns[j * _w + i] ??= new List<(float, float, bool)>()).Add((below.y + up, above.y - down, upward));
                    }
                }
            }
        }

        // A top is walkable when nothing fills the agent's height above it.
        var spans = new List<(int Cell, float Y)>();
        for (int index = 0; index < columns.Length; index++)
        {
            var tops = new SortedSet<float>();
            foreach ((float _, float top, bool upward) in columns[index] ?? new List<(float, float, bool)>())
            {
                if (upward && !columns[index].Exists(o => o.Lo < top + AgentHeight && o.Hi > top + 0.01f) && tops.GetViewBetween(top - 0.01f, top + 0.01f).Count == 0)
                {
                    tops.Add(top);
                }
            }

            foreach (float top in tops)
            {
                spans.Add((index, top));
            }
        }

        Build(spans);
        Erode();
    }

    public float Y(int span) => _y[span];

    public int SpanAt(Vector3 p, float tolerance)
    {
        int i = Cell(p.x, _minX);
        int j = Cell(p.z, _minZ);
        return i >= 0 && j >= 0 && i < _w && j < _h ? Nearest(j * _w + i, p.y, tolerance) : -1;
    }

    // The nearest point of the walkable area within maxDistance.
    public bool Locate(Vector3 p, float maxDistance, int areaMask, out int span, out Vector3 point)
    {
        span = -1;
        point = p;
        float best = maxDistance * maxDistance;
        for (int j = Math.Max(0, Cell(p.z - maxDistance, _minZ)); (areaMask & (1 << _area)) != 0 && j <= Math.Min(_h - 1, Cell(p.z + maxDistance, _minZ)); j++)
        {
            for (int i = Math.Max(0, Cell(p.x - maxDistance, _minX)); i <= Math.Min(_w - 1, Cell(p.x + maxDistance, _minX)); i++)
            {
                // The closest spot of the cell's square, kept a hair inside it.
                float x = Mathf.Clamp(p.x, _minX + i * _cell + 1e-3f, _minX + (i + 1) * _cell - 1e-3f);
                float z = Mathf.Clamp(p.z, _minZ + j * _cell + 1e-3f, _minZ + (j + 1) * _cell - 1e-3f);
                for (int s = _cellStart[j * _w + i]; s < _cellStart[j * _w + i + 1]; s++)
                {
                    float d = (x - p.x) * (x - p.x) + (z - p.z) * (z - p.z) + (_y[s] - p.y) * (_y[s] - p.y);
                    if (d <= best)
                    {
                        (best, span, point) = (d, s, new Vector3(x, _y[s], z));
                    }
                }
            }
        }

        return span >= 0;
    }

    // A* over the spans, then corners cut by line of sight. An unreachable target gives a partial path.
    public bool FindPath(int start, Vector3 startPoint, Vector3 target, int areaMask, NavMeshPath path)
    {
        if (!Locate(target, NavMesh.QueryRange, areaMask, out int goal, out Vector3 goalPoint))
        {
            return false;
        }

        _generation += 2;
        var open = new PriorityQueue<int, float>();
        (_g[start], _seen[start], _from[start]) = (0f, _generation, -1);
        open.Enqueue(start, 0f);
        int closest = start;
        while (open.TryDequeue(out int s, out _) && closest != goal)
        {
            if (_seen[s] == _generation + 1)
            {
                continue;
            }

            _seen[s] = _generation + 1;
            closest = Vector3.Distance(Center(s), goalPoint) < Vector3.Distance(Center(closest), goalPoint) || s == goal ? s : closest;
            for (int k = 0; k < 8; k++)
            {
                int n = _links[s * 8 + k];
                float cost = n < 0 ? 0f : _g[s] + (k < 4 ? _cell : _cell * 1.41421356f) + MathF.Abs(_y[n] - _y[s]);
                if (n >= 0 && (_seen[n] < _generation || (_seen[n] == _generation && cost < _g[n])))
                {
                    (_g[n], _seen[n], _from[n]) = (cost, _generation, s);
                    // Octile distance less one cell never overestimates what is left.
                    float dx = MathF.Abs(Center(n).x - goalPoint.x);
                    float dz = MathF.Abs(Center(n).z - goalPoint.z);
                    open.Enqueue(n, cost + MathF.Max(0f, MathF.Max(dx, dz) + 0.41421356f * MathF.Min(dx, dz) - _cell));
                }
            }
        }

        if (closest != goal)
        {
            // A partial path ends at the spot of the nearest reachable cell that is closest to the target.
            Vector3 c = Center(closest);
            goalPoint = new Vector3(Mathf.Clamp(goalPoint.x, c.x - _cell * 0.499f, c.x + _cell * 0.499f), c.y, Mathf.Clamp(goalPoint.z, c.z - _cell * 0.499f, c.z + _cell * 0.499f));
        }

        var chain = new List<int>();
        for (int s = closest; s >= 0; s = _from[s])
        {
            chain.Insert(0, s);
        }

        if (chain.Count == 1)
        {
            chain.Add(start);
        }

        var points = chain.ConvertAll(Center);
        (points[0], points[points.Count - 1]) = (startPoint, goalPoint);
        path._corners.Add(startPoint);
        for (int anchor = 0, next = 1; anchor < points.Count - 1; anchor = next, next++)
        {
            while (next + 1 < points.Count && LineOfSight(points[anchor], chain[anchor], points[next + 1], chain[next + 1]))
            {
                next++;
            }

            path._corners.Add(points[next]);
        }

        path.status = closest == goal ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
        return true;
    }

    private int Cell(float coordinate, float min) => (int)MathF.Floor((coordinate - min) / _cell);
    private Vector3 Center(int span) => new Vector3(_minX + (_cellOf[span] % _w + 0.5f) * _cell, _y[span], _minZ + (_cellOf[span] / _w + 0.5f) * _cell);

    private void Build(List<(int Cell, float Y)> spans)
    {
        int count = spans.Count;
        (_cellStart, _y, _cellOf, _links) = (new int[_w * _h + 1], new float[count], new int[count], new int[count * 8]);
        (_g, _from, _seen, _generation) = (new float[count], new int[count], new int[count], 0);
        for (int s = 0; s < count; s++)
        {
            (_cellOf[s], _y[s]) = spans[s];
            _cellStart[spans[s].Cell + 1]++;
        }

        for (int c = 0; c < _w * _h; c++)
        {
            _cellStart[c + 1] += _cellStart[c];
        }

        for (int s = 0; s < count * 8; s++)
        {
            int k = s % 8;
            int i = _cellOf[s / 8] % _w + Dx[k];
            int j = _cellOf[s / 8] / _w + Dz[k];
            // A diagonal step needs both of its straight steps, so paths never cut a blocked corner.
            bool allowed = i >= 0 && j >= 0 && i < _w && j < _h && (k < 4 || (_links[s - k + (Dx[k] > 0 ? 0 : 1)] >= 0 && _links[s - k + (Dz[k] > 0 ? 2 : 3)] >= 0));
            _links[s] = allowed ? Nearest(j * _w + i, _y[s / 8], StepHeight) : -1;
        }
    }

    private int Nearest(int cell, float y, float tolerance)
    {
        int best = -1;
        for (int s = _cellStart[cell]; s < _cellStart[cell + 1]; s++)
        {
            if (MathF.Abs(_y[s] - y) <= tolerance)
            {
                (best, tolerance) = (s, MathF.Abs(_y[s] - y));
            }
        }

        return best;
    }

    // Drops every span nearer than the agent radius to an edge of the walkable area (walls, pillars, ledges).
    private void Erode()
    {
        var distance = new float[_y.Length];
        var queue = new PriorityQueue<int, float>();
        for (int s = 0; s < _y.Length; s++)
        {
            distance[s] = Array.IndexOf(_links, -1, s * 8, 8) >= 0 ? _cell * 0.5f : float.MaxValue;
            queue.Enqueue(s, distance[s]);
        }

        while (queue.TryDequeue(out int s, out float d))
        {
            for (int k = 0; k < 8 && d <= distance[s]; k++)
            {
                int n = _links[s * 8 + k];
                float nd = d + (k < 4 ? _cell : _cell * 1.41421356f);
                if (n >= 0 && nd < distance[n])
                {
                    distance[n] = nd;
                    queue.Enqueue(n, nd);
                }
            }
        }

        var kept = new List<(int, float)>();
        for (int s = 0; s < _y.Length; s++)
        {
            if (distance[s] >= AgentRadius - 1e-4f)
            {
                kept.Add((_cellOf[s], _y[s]));
            }
        }

        Build(kept);
    }

    // Walks the segment in quarter-cell steps, following links from span to span.
    private bool LineOfSight(Vector3 a, int span, Vector3 b, int to)
    {
        int steps = Math.Max(1, (int)MathF.Ceiling(new Vector3(b.x - a.x, 0f, b.z - a.z).magnitude / (_cell * 0.25f)));
        for (int k = 1; k <= steps && span >= 0; k++)
        {
            int di = Cell(a.x + (b.x - a.x) * k / steps, _minX) - _cellOf[span] % _w;
            int dj = Cell(a.z + (b.z - a.z) * k / steps, _minZ) - _cellOf[span] / _w;
            if (di != 0 || dj != 0)
            {
                int direction = Math.Abs(di) > 1 || Math.Abs(dj) > 1 ? -1 : Direction[(di + 1) * 3 + dj + 1];
                span = direction < 0 ? -1 : _links[span * 8 + direction];
            }
        }

        return span == to;
    }
}
