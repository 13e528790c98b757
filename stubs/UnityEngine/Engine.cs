// Stand-in for Unity's player loop, Time and coroutines; the host steps frames through Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.AI;

namespace UnityEngine;

public static class Time
{
    private static float _timeScale = 1f;
    // Kept in double so that WaitForSeconds does not drift over long runs.
    internal static double _time;
    internal static double _unscaledTime;

    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float time => (float)_time;
    public static float unscaledTime => (float)_unscaledTime;
    public static int frameCount { get; private set; }

    public static float timeScale
    {
        get => _timeScale;
        set
        {
            if (value < 0f || value > 100f)
            {
                Debug.LogError("Time.timeScale is out of range. Needs to be between 0 and 100.");
            }
            else
            {
                _timeScale = value;
            }
        }
    }

    internal static void BeginFrame(float dt)
    {
        frameCount++;
        unscaledDeltaTime = dt;
        // The host's frame time is used as given in this stub, unlike Unity, which caps deltaTime
        // at Time.maximumDeltaTime.
        deltaTime = dt * _timeScale;
        _time += deltaTime;
        _unscaledTime += dt;
    }
}

public class YieldInstruction
{
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float _seconds;

    public WaitForSeconds(float seconds)
    {
        _seconds = seconds;
    }
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour _owner;
    // A yielded IEnumerator runs inside the same coroutine, innermost on top.
    internal readonly Stack<IEnumerator> _stack = new();
    internal double _resumeAt = -1.0;
    internal Coroutine _waitFor;
    internal int _lastFrame;
    internal bool _done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        _owner = owner;
        _stack.Push(routine);
    }
}

// EXTRA: the host drives the frame loop through this class.
public static class Engine
{
    private static readonly List<GameObject> _gameObjects = new();
    private static readonly List<MonoBehaviour> _behaviours = new();
    private static readonly List<Object> _pendingDestroy = new();
    private static readonly List<Coroutine> _coroutines = new();
    internal static readonly List<Collider> Colliders = new();
    internal static readonly List<NavMeshAgent> Agents = new();

    // EXTRA: one frame: Start of new behaviours, Update, coroutines, agent movement, LateUpdate, then Destroys.
    public static void Step(float deltaTime)
    {
        Time.BeginFrame(deltaTime);
        // Snapshots: what is added during the frame runs from the next frame on; what is destroyed is skipped.
        MonoBehaviour[] behaviours = _behaviours.ToArray();
        foreach (MonoBehaviour b in behaviours)
        {
            if (!b._started && b.isActiveAndEnabled)
            {
                b._started = true;
                Messages.Send(b, Messages.Start);
            }
        }

        // No FixedUpdate or physics step runs in this stub; behaviours get only Start, Update and
        // LateUpdate, unlike Unity's loop, which runs FixedUpdate and physics before Update.
        Array.ForEach(behaviours, b => Send(b, Messages.Update));
        foreach (Coroutine c in _coroutines.ToArray())
        {
            // The small tolerance keeps float rounding of frame times from costing a frame.
            if (!c._done && c._lastFrame != Time.frameCount && (c._waitFor != null ? c._waitFor._done : Time._time + 1e-6 >= c._resumeAt))
            {
                Advance(c);
            }
        }

        foreach (NavMeshAgent agent in Agents.ToArray())
        {
            if (agent.isActiveAndEnabled)
            {
                agent.Move(Time.deltaTime);
            }
        }

        Array.ForEach(behaviours, b => Send(b, Messages.LateUpdate));
        while (_pendingDestroy.Count > 0)
        {
            Object[] pending = _pendingDestroy.ToArray();
            _pendingDestroy.Clear();
            Array.ForEach(pending, DestroyNow);
        }

        Compact();
    }

    // EXTRA: destroys every object, DontDestroyOnLoad ones too, for a fresh world.
    public static void Reset()
    {
        UnloadScene(true);
        _pendingDestroy.Clear();
        Time.timeScale = 1f;
    }

    internal static void UnloadScene(bool everything)
    {
        foreach (GameObject go in _gameObjects.ToArray())
        {
            // HideFlags.DontSave objects are not part of the scene either, so a load leaves them.
            bool kept = go._dontDestroyOnLoad || (go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave;
            if (go.transform.parent == null && (everything || !kept))
            {
                DestroyNow(go);
            }
        }

        NavMesh.Grids.Clear();
        Compact();
    }

    internal static void RegisterGameObject(GameObject go) => _gameObjects.Add(go);

    internal static void RegisterComponent(Component c)
    {
        if (c is MonoBehaviour b)
        {
            _behaviours.Add(b);
        }
        else if (c is Collider collider)
        {
            Colliders.Add(collider);
        }
        else if (c is NavMeshAgent agent)
        {
            Agents.Add(agent);
        }
    }

    internal static void Activate(Component c)
    {
        if (!c._awoken)
        {
            c._awoken = true;
            c.EngineAwake();
        }

        if (c._alive && c.EnabledForMessages && c.gameObject.activeInHierarchy)
        {
            c.EngineEnable();
        }
    }

    // Sends Awake/OnEnable or OnDisable through a hierarchy whose activeInHierarchy just changed.
    internal static void PropagateActive(GameObject go, bool active)
    {
        foreach (Component c in go._components.ToArray())
        {
            if (!c._alive || go.activeInHierarchy != active)
            {
                continue;
            }

            if (active)
            {
                Activate(c);
                continue;
            }

            if (c._awoken && c.EnabledForMessages)
            {
                c.EngineDisable();
            }

            StopCoroutines(c as MonoBehaviour);
        }

        foreach (Transform child in go.transform._children.ToArray())
        {
            if (child.gameObject._activeSelf)
            {
                PropagateActive(child.gameObject, active);
            }
        }
    }

    internal static void QueueDestroy(Object obj)
    {
        if (obj && !_pendingDestroy.Contains(obj))
        {
            _pendingDestroy.Add(obj);
        }
    }

    internal static void DestroyNow(Object obj)
    {
        if (!obj)
        {
            return;
        }

        if (obj is GameObject go)
        {
            if (go.activeInHierarchy)
            {
                PropagateActive(go, false);
            }

            go.transform.SetParentRaw(null);
            DestroyTree(go);
            return;
        }

        if (obj is Transform)
        {
            Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead.");
            return;
        }

        if (obj is Component c)
        {
            if (c._awoken && c.EnabledForMessages && c.gameObject.activeInHierarchy)
            {
                c.EngineDisable();
            }

            StopCoroutines(c as MonoBehaviour);
            if (c._awoken)
            {
                c.EngineDestroy();
            }

            c.gameObject._components.Remove(c);
        }

        obj._alive = false;
    }

    private static void DestroyTree(GameObject go)
    {
        foreach (Component c in go._components.ToArray())
        {
            StopCoroutines(c as MonoBehaviour);
            // Only components that were ever awake get OnDestroy, as in Unity.
            if (c._alive && c._awoken)
            {
                c.EngineDestroy();
            }

            c._alive = false;
        }

        Array.ForEach(go.transform._children.ToArray(), child => DestroyTree(child.gameObject));
        go._alive = false;
    }

    private static void Send(MonoBehaviour b, int message)
    {
        if (b._started && b.isActiveAndEnabled)
        {
            Messages.Send(b, message);
        }
    }

    private static void Compact()
    {
        _gameObjects.RemoveAll(o => !o._alive);
        _behaviours.RemoveAll(o => !o._alive);
        Colliders.RemoveAll(o => !o._alive);
        Agents.RemoveAll(o => !o._alive);
        _coroutines.RemoveAll(c => c._done || !c._owner._alive);
    }

    internal static List<T> FindObjects<T>(bool firstOnly) where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in _gameObjects)
        {
            if (go.activeInHierarchy && (!firstOnly || found.Count == 0))
            {
                found.AddRange(go is T self ? new[] { self } : go.GetComponents<T>());
            }
        }

        return found;
    }

    // Object.Instantiate: copies a hierarchy, then wakes the copy once every field is in place.
    internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
    {
        if (!original)
        {
            throw new ArgumentException("The Object you want to instantiate is null.");
        }

        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null)
        {
            // A material copy must not share its property table with the original.
            Object copy = original is Material material ? new Material(material) : original.ShallowCopy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component From, Component To)>();
        GameObject root = CloneTree(source, map, pairs);
        root.name = source.name + "(Clone)";
        bool rootActive = root._activeSelf;
        root._activeSelf = false;
        root.transform.SetParent(parent, false);
        if (position.HasValue || parent == null || worldPositionStays)
        {
            root.transform.position = position ?? source.transform.position;
            root.transform.rotation = rotation ?? source.transform.rotation;
        }

        foreach ((Component from, Component to) in pairs)
        {
            // A shallow copy of the component's fields; references into the copied hierarchy point at the copies.
            for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                // Every instance field is copied in this stub, private unserialized ones too,
                // except those declared on MonoBehaviour itself, unlike Unity's Instantiate, which
                // copies only serialized fields and leaves the others at their initial values.
                foreach (FieldInfo field in type == typeof(MonoBehaviour) ? Array.Empty<FieldInfo>() : type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(from);
                    field.SetValue(to, value is Object reference && map.TryGetValue(reference, out Object copy) ? copy : value);
                }
            }

            to.OnCloned();
            RegisterComponent(to);
        }

        root._activeSelf = rootActive;
        if (root.activeInHierarchy)
        {
            PropagateActive(root, true);
        }

        return map[original];
    }

    private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var go = new GameObject(source.name) { layer = source.layer, hideFlags = source.hideFlags, _activeSelf = source._activeSelf };
        go.transform.CopyLocalFrom(source.transform);
        map[source] = go;
        map[source.transform] = go.transform;
        foreach (Component c in source._components)
        {
            if (c._alive && !(c is Transform))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = go;
                go._components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
        }

        foreach (Transform child in source.transform._children)
        {
            CloneTree(child.gameObject, map, pairs).transform.SetParentRaw(go.transform);
        }

        return go;
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (!owner.gameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
            return null;
        }

        var coroutine = new Coroutine(owner, routine ?? throw new NullReferenceException("routine is null"));
        _coroutines.Add(coroutine);
        Advance(coroutine);
        return coroutine;
    }

    internal static void StopCoroutine(Coroutine coroutine)
    {
        if (coroutine != null)
        {
            coroutine._done = true;
        }
    }

    internal static void StopCoroutines(MonoBehaviour owner) => _coroutines.ForEach(c => c._done |= owner != null && ReferenceEquals(c._owner, owner));

    private static void Advance(Coroutine c)
    {
        c._lastFrame = Time.frameCount;
        c._resumeAt = -1.0;
        c._waitFor = null;
        while (c._stack.Count > 0)
        {
            IEnumerator top = c._stack.Peek();
            try
            {
                if (!top.MoveNext())
                {
                    c._stack.Pop();
                    continue;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                c._done = true;
            }

            object yielded = top.Current;
            if (c._done)
            {
                return;
            }

            if (yielded is Coroutine { _done: true })
            {
                continue;
            }

            if (yielded is IEnumerator nested)
            {
                c._stack.Push(nested);
                continue;
            }

            // WaitForSeconds waits on scaled time, a Coroutine until it ends; null or anything else one frame.
            c._resumeAt = yielded is WaitForSeconds wait ? Time._time + wait._seconds : -1.0;
            c._waitFor = yielded as Coroutine;
            return;
        }

        c._done = true;
        // Whoever waits on this coroutine resumes at once, in the same frame.
        foreach (Coroutine waiter in _coroutines.ToArray())
        {
            if (waiter._waitFor == c && !waiter._done)
            {
                Advance(waiter);
            }
        }
    }
}
