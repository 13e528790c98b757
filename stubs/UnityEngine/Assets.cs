// Stand-in for Unity's assets, audio and rendering holders: AssetBundle, AudioClip/AudioSource, Material, Shader, Renderer, Light, Camera, RenderSettings, Animator, TMPro text.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    private readonly List<(string Line, Object Asset)> _entries = new List<(string, Object)>();

    private AssetBundle()
    {
    }

    // The placeholder format: one asset path a line; audio files load as clips, anything else as an empty prefab.
    public static AssetBundle LoadFromFile(string path)
    {
        if (!File.Exists(path))
        {
            Debug.LogError("Unable to open archive file: " + path);
            return null;
        }

        var bundle = new AssetBundle { name = Path.GetFileName(path) };
        foreach (string line in Array.ConvertAll(File.ReadAllLines(path), l => l.Trim()))
        {
            string file = Path.GetFileNameWithoutExtension(line);
            bool audio = Array.IndexOf(new[] { ".wav", ".ogg", ".mp3" }, Path.GetExtension(line).ToLowerInvariant()) >= 0;
            if (line.Length > 0)
            {
                bundle._entries.Add((line, audio ? new AudioClip { name = file } : new GameObject(file, true) { _activeSelf = false }));
            }
        }

        return bundle;
    }

    public T LoadAsset<T>(string name) where T : Object => _entries.Find(e => e.Asset is T
        && (string.Equals(e.Line, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(e.Line), name, StringComparison.OrdinalIgnoreCase))).Asset as T;

    public string[] GetAllAssetNames() => _entries.ConvertAll(e => e.Line.ToLowerInvariant()).ToArray();
}

public sealed class AudioClip : Object
{
    internal AudioClip()
    {
    }

    // Placeholder clips carry no samples, so they last no time at all.
    public float length => 0f;
}

public class AudioSource : Behaviour
{
    private bool _playing;
    private double _startedAt;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public int priority { get; set; } = 128;
    // Audio runs on real time: a clip that is not looping stops once its length has passed.
    public bool isPlaying => _playing && isActiveAndEnabled && clip && (loop || Time._unscaledTime - _startedAt < clip.length);

    public void Play()
    {
        if (!isActiveAndEnabled)
        {
            Debug.LogWarning("Can not play a disabled audio source");
            return;
        }

        _playing = clip;
        _startedAt = Time._unscaledTime;
    }

    public void Stop() => _playing = false;

    // The stand-in has no sound output, so a one-shot clip plays nothing.
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
    {
    }

    internal override void EngineEnable()
    {
        if (playOnAwake && clip)
        {
            Play();
        }
    }

    internal override void EngineDisable() => _playing = false;
}

public sealed class Shader : Object
{
    private static readonly Shader Standard = new Shader
    {
        name = "Standard",
        _defaults = { ["_Color"] = Color.white, ["_EmissionColor"] = Color.black, ["_Metallic"] = 0f, ["_Glossiness"] = 0.5f }
    };

    internal readonly Dictionary<string, object> _defaults = new();

    private Shader()
    {
    }

    /// <summary>
    /// Only "Standard" is known to this stub and any other name gives null, unlike Unity, which
    /// finds every shader included in the build.
    /// </summary>
    public static Shader Find(string name) => name == Standard.name ? Standard : null;
}

public class Material : Object
{
    private static Material _default;
    private readonly Dictionary<string, object> _values;
    private readonly HashSet<string> _keywords;

    public Material(Shader shader)
    {
        this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        _values = new Dictionary<string, object>();
        _keywords = new HashSet<string>();
    }

    public Material(Material source)
    {
        (shader, name) = (source.shader, source.name);
        _values = new Dictionary<string, object>(source._values);
        _keywords = new HashSet<string>(source._keywords);
    }

    internal static Material DefaultMaterial => _default ? _default : _default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    /// <summary>
    /// Only the four properties seeded in the Standard shader's table count here, so names such as
    /// _MainTex give false in this stub, unlike Unity's Standard shader, which has them.
    /// </summary>
    public bool HasProperty(string name) => shader._defaults.ContainsKey(name);
    public void SetColor(string name, Color value) => _values[name] = value;
    public Color GetColor(string name) => (_values.TryGetValue(name, out object v) || shader._defaults.TryGetValue(name, out v)) && v is Color c ? c : default;
    public void SetFloat(string name, float value) => _values[name] = value;
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
}

public class Renderer : Component
{
    internal Bounds _localBounds;
    private Material[] _materials = new Material[1];
    // Which slots already hold this renderer's own copy, so that .material copies each slot only once.
    private bool[] _instanced = new bool[1];

    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get => _materials[0]; set => (_materials[0], _instanced[0]) = (value, false); }
    public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => (_materials, _instanced) = ((Material[])value.Clone(), new bool[value.Length]); }

    public Material material
    {
        get => materials[0];
        set => (_materials[0], _instanced[0]) = (value, true);
    }

    public Material[] materials
    {
        get
        {
            for (int i = 0; i < _materials.Length; i++)
            {
                _materials[i] = _instanced[i] || !_materials[i] ? _materials[i] : new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                _instanced[i] = true;
            }

            return (Material[])_materials.Clone();
        }
        set => (_materials, _instanced) = ((Material[])value.Clone(), Array.ConvertAll(value, _ => true));
    }

    // The world box around the renderer's local bounds under its transform.
    public Bounds bounds
    {
        get
        {
            var result = new Bounds(transform.TransformPoint(_localBounds.min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                Vector3 e = _localBounds.extents;
                result.Encapsulate(transform.TransformPoint(_localBounds.center + new Vector3((corner & 1) != 0 ? e.x : -e.x, (corner & 2) != 0 ? e.y : -e.y, (corner & 4) != 0 ? e.z : -e.z)));
            }

            return result;
        }
    }

    internal override void OnCloned() => (_materials, _instanced) = ((Material[])_materials.Clone(), new bool[_materials.Length]);
}

public class MeshRenderer : Renderer
{
}

public class TrailRenderer : Renderer
{
    public float time { get; set; } = 5f;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
}

public enum LightType
{
    Spot = 0,
    Directional = 1,
    Point = 2
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
}

public class Camera : Behaviour
{
    /// <summary>
    /// Any enabled camera on an active object qualifies in this stub, unlike Unity, which returns
    /// only the first enabled camera tagged "MainCamera".
    /// </summary>
    public static Camera main => Engine.FindObjects<Camera>(false).Find(c => c.enabled);
    public Color backgroundColor { get; set; }
    public float farClipPlane { get; set; } = 1000f;
}

public static class RenderSettings
{
    public static bool fog { get; set; }
    public static Color fogColor { get; set; }
    public static float fogStartDistance { get; set; }
    public static float fogEndDistance { get; set; } = 300f;
    public static Color ambientLight { get; set; }
}

public sealed class Sprite : Object
{
}

public enum AnimatorControllerParameterType
{
    Float = 1,
    Int = 3,
    Bool = 4,
    Trigger = 9
}

public enum AnimatorCullingMode
{
    AlwaysAnimate = 0,
    CullUpdateTransforms = 1,
    CullCompletely = 2
}

public enum AnimatorUpdateMode
{
    Normal = 0,
    AnimatePhysics = 1,
    UnscaledTime = 2
}

public class AnimatorControllerParameter
{
    public string name { get; set; }
    public AnimatorControllerParameterType type { get; set; }
}

public class RuntimeAnimatorController : Object
{
    internal readonly AnimatorControllerParameter[] _parameters;

    // EXTRA: a controller is otherwise made in Unity's editor; here it is just its parameter list.
    public RuntimeAnimatorController(params AnimatorControllerParameter[] parameters)
    {
        _parameters = parameters;
    }
}

// No state machine runs in the stand-in: the animator holds its settings and its parameters' values.
public class Animator : Behaviour
{
    private Dictionary<string, object> _values = new();

    public float speed { get; set; } = 1f;
    public bool applyRootMotion { get; set; }
    public AnimatorCullingMode cullingMode { get; set; }
    public AnimatorUpdateMode updateMode { get; set; }
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? (AnimatorControllerParameter[])runtimeAnimatorController._parameters.Clone() : new AnimatorControllerParameter[0];

    public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
    public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
    public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
    /// <summary>
    /// Reading a name that is not a parameter quietly gives 0 here, or false from GetBool, unlike
    /// Unity, which also logs that the parameter does not exist.
    /// </summary>
    public float GetFloat(string name) => _values.TryGetValue(name, out object v) ? (float)v : 0f;
    public bool GetBool(string name) => _values.TryGetValue(name, out object v) && (bool)v;
    // Rebind returns every parameter to its default.
    public void Rebind() => _values.Clear();

    // With no states or transitions there is nothing to advance: the parameters keep their values.
    public void Update(float deltaTime)
    {
    }

    internal override void OnCloned() => _values = new Dictionary<string, object>(_values);

    private void Set(string name, AnimatorControllerParameterType type, object value)
    {
        if (Array.Exists(parameters, p => p.name == name && p.type == type))
        {
            _values[name] = value;
        }
        else
        {
            Debug.LogWarning("Parameter '" + name + "' does not exist.");
        }
    }
}
