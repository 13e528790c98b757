// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61
}

/// <summary>
/// Only four primitives exist here; Unity also has Plane and Quad.
/// </summary>
public enum PrimitiveType
{
    Sphere = 0,
    Capsule = 1,
    Cylinder = 2,
    Cube = 3
}

public class Object
{
    private static int _nextInstanceId;
    // False in an object made without its constructor, so that one equals null too, as in Unity.
    internal bool _alive;
    private int _instanceId;

    public Object()
    {
        _alive = true;
        _instanceId = Interlocked.Increment(ref _nextInstanceId);
    }

    public virtual string name { get; set; } = string.Empty;
    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => _instanceId;
    public static void Destroy(Object obj) => Engine.QueueDestroy(obj);
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, position, rotation);
    public static T FindObjectOfType<T>() where T : Object => Engine.FindObjects<T>(true).Find(_ => true);
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjects<T>(false).ToArray();

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go && go.transform.parent != null)
        {
            Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
        }
        else if (go)
        {
            go.SetSceneFlags(true, go._isAsset);
        }
    }

    internal Object ShallowCopy()
    {
        var copy = (Object)MemberwiseClone();
        copy._instanceId = Interlocked.Increment(ref _nextInstanceId);
        return copy;
    }

    // A reference to a destroyed (or never constructed) object compares equal to null.
    private static bool Same(Object a, Object b) => a is null ? b is null || !b._alive : b is null ? !a._alive : ReferenceEquals(a, b);

    public static implicit operator bool(Object exists) => exists is not null && exists._alive;
    public static bool operator ==(Object a, Object b) => Same(a, b);
    public static bool operator !=(Object a, Object b) => !Same(a, b);
    public override bool Equals(object other) => other is Object o ? Same(this, o) : other == null && !_alive;
    public override int GetHashCode() => _instanceId;
    public override string ToString() => name + " (" + GetType().FullName + ")";
}

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new();
    internal bool _activeSelf = true;
    internal bool _dontDestroyOnLoad;
    // A prefab loaded from a bundle: outside every scene, never active, untouched by scene loads.
    internal bool _isAsset;
    private readonly Transform _transform = new();
    private int _layer;

    public GameObject(string name)
        : this(name, false)
    {
    }

    internal GameObject(string name, bool isAsset)
    {
        this.name = name;
        _isAsset = isAsset;
        _transform._gameObject = this;
        _components.Add(_transform);
        if (!isAsset)
        {
            Engine.RegisterGameObject(this);
        }
    }

    public Transform transform => _transform;
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _alive && !_isAsset && _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

    public int layer
    {
        get => _layer;
        set
        {
            if (value < 0 || value > 31)
            {
                Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
            }
            else
            {
                _layer = value;
            }
        }
    }

    public void SetActive(bool value)
    {
        bool wasActive = activeInHierarchy;
        _activeSelf = value;
        if (activeInHierarchy != wasActive)
        {
            Engine.PropagateActive(this, !wasActive);
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
        {
            Debug.LogError("AddComponent cannot add " + componentType + " to " + name + ".");
            return null;
        }

        // Unity honours RequireComponent and DisallowMultipleComponent when adding a component;
        // this stub ignores both, so required components are not added and duplicates are allowed.
        var component = (Component)Activator.CreateInstance(componentType, true);
        component._gameObject = this;
        _components.Add(component);
        Engine.RegisterComponent(component);
        if (activeInHierarchy)
        {
            Engine.Activate(component);
        }

        return component;
    }

    public T GetComponent<T>() => Collect<T>(true, false, true).Find(_ => true);
    public Component GetComponent(Type type) => _components.Find(c => c._alive && type.IsInstanceOfType(c));
    public T[] GetComponents<T>() => Collect<T>(true, false, false).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => Collect<T>(includeInactive, true, true).Find(_ => true);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect<T>(includeInactive, true, false).ToArray();

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = _transform; t != null; t = t.parent)
        {
            List<T> found = t.gameObject.Collect<T>(includeInactive, false, true);
            if (found.Count > 0)
            {
                return found[0];
            }
        }

        return default;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        // Unity's primitives also get a MeshFilter holding the mesh; here the renderer alone
        // carries fixed local bounds and there is no mesh.
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        bool tall = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder;
        renderer._localBounds = new Bounds(Vector3.zero, tall ? new Vector3(1f, 2f, 1f) : Vector3.one);
        renderer.sharedMaterial = Material.DefaultMaterial;
        // Each collider's defaults are Unity's unit sizes: box 1, sphere radius 0.5, capsule 0.5 x 2 along Y.
        go.AddComponent(type == PrimitiveType.Cube ? typeof(BoxCollider) : type == PrimitiveType.Sphere ? typeof(SphereCollider) : typeof(CapsuleCollider));
        return go;
    }

    internal void SetSceneFlags(bool dontDestroyOnLoad, bool isAsset)
    {
        _dontDestroyOnLoad = dontDestroyOnLoad;
        _isAsset = isAsset;
        _transform._children.ForEach(c => c.gameObject.SetSceneFlags(dontDestroyOnLoad, isAsset));
    }

    private List<T> Collect<T>(bool includeInactive, bool recurse, bool firstOnly, List<T> into = null)
    {
        into ??= new List<T>();
        if (includeInactive || activeInHierarchy)
        {
            foreach (Component c in _components)
            {
                if (c._alive && c is T match && (!firstOnly || into.Count == 0))
                {
                    into.Add(match);
                }
            }
        }

        for (int i = 0; recurse && i < _transform._children.Count && (!firstOnly || into.Count == 0); i++)
        {
            _transform._children[i].gameObject.Collect(includeInactive, true, firstOnly, into);
        }

        return into;
    }
}

public class Component : Object
{
    internal GameObject _gameObject;
    internal bool _awoken;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject?.transform;
    public override string name { get => _gameObject?.name; set => _gameObject.name = value; }

    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => _gameObject.GetComponent(type);
    public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

    // The engine's messages; built-in components override the ones they need.
    internal virtual bool EnabledForMessages => true;
    internal virtual void EngineAwake()
    {
    }

    internal virtual void EngineEnable()
    {
    }

    internal virtual void EngineDisable()
    {
    }

    internal virtual void EngineDestroy()
    {
    }

    // After Instantiate copied the fields: a component stops sharing mutable state with its original.
    internal virtual void OnCloned()
    {
    }
}

public class Behaviour : Component
{
    private bool _enabled = true;

    public bool isActiveAndEnabled => _enabled && _alive && _gameObject.activeInHierarchy;
    internal override bool EnabledForMessages => _enabled;

    public bool enabled
    {
        get => _enabled;
        set
        {
            bool wasActive = isActiveAndEnabled;
            _enabled = value;
            if (_awoken && isActiveAndEnabled != wasActive)
            {
                (value ? (Action)EngineEnable : EngineDisable)();
            }
        }
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool _started;

    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    public void StopAllCoroutines() => Engine.StopCoroutines(this);
    internal override void EngineAwake() => Messages.Send(this, Messages.Awake);
    internal override void EngineEnable() => Messages.Send(this, Messages.OnEnable);
    internal override void EngineDisable() => Messages.Send(this, Messages.OnDisable);
    internal override void EngineDestroy() => Messages.Send(this, Messages.OnDestroy);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var instance = (T)Activator.CreateInstance(typeof(T), true);
        Messages.Send(instance, Messages.Awake);
        Messages.Send(instance, Messages.OnEnable);
        return instance;
    }
}

// Finds Unity's message methods (private or public, no parameters) once per type and calls them.
internal static class Messages
{
    public const int Awake = 0;
    public const int OnEnable = 1;
    public const int Start = 2;
    public const int Update = 3;
    public const int LateUpdate = 4;
    public const int OnDisable = 5;
    public const int OnDestroy = 6;
    private static readonly string[] Names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
    private static readonly Dictionary<Type, MethodInfo[]> Cache = new();

    public static void Send(Object target, int message)
    {
        MethodInfo[] methods;
        lock (Cache)
        {
            if (!Cache.TryGetValue(target.GetType(), out methods))
            {
                methods = new MethodInfo[Names.Length];
                for (Type t = target.GetType(); t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    for (int i = 0; i < Names.Length; i++)
                    {
                        methods[i] ??= t.GetMethod(Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                }

                Cache[target.GetType()] = methods;
            }
        }

        try
        {
            // A Start that returns IEnumerator runs as a coroutine, as in Unity.
            if (methods[message]?.Invoke(target, null) is IEnumerator routine)
            {
                ((MonoBehaviour)target).StartCoroutine(routine);
            }
        }
        catch (TargetInvocationException e)
        {
            // Like Unity, a failing message is logged and the frame goes on.
            Debug.LogException(e.InnerException);
        }
    }
}

public static class Resources
{
    private static readonly Dictionary<string, Object> Assets = new(StringComparer.OrdinalIgnoreCase);

    public static T Load<T>(string path) where T : Object
    {
        lock (Assets)
        {
            return Assets.TryGetValue(path, out Object asset) && asset && asset is T match ? match : null;
        }
    }

    // EXTRA: how a stand-in ships an asset under a Resources path.
    public static void Register(string path, Object asset)
    {
        lock (Assets)
        {
            Assets[path] = asset;
        }
    }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
}
