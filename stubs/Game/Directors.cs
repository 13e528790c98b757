// Stand-in for the game's level directors, music and loading screen (LoadingUI, EnvironmentDirector,
// PostProcessing, LevelMusic, ConstantMusic, ValuableDirector, RoundDirector), written from the
// plugin's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;

    public TextMeshProUGUI levelNumberText;
    public TextMeshProUGUI levelNameText;
    private bool levelAnimationCompleted;
    private bool _levelAnimationPlaying;
    private float _levelAnimationTimer;

    private void Awake()
    {
        instance = this;
    }

    // Shows the floor number and the level's name; the screen goes away when the animation ends.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelAnimationStart()
    {
        RunManager run = RunManager.instance;
        Level level = LevelGenerator.Instance ? LevelGenerator.Instance.Level : null;
        levelNumberText.text = "LEVEL " + (run ? run.levelsCompleted + 1 : 1);
        levelNameText.text = level ? level.NarrativeName : "";
        levelAnimationCompleted = false;
        _levelAnimationPlaying = true;
        _levelAnimationTimer = 0f;
    }

    private void Update()
    {
        if (!_levelAnimationPlaying)
        {
            return;
        }

        _levelAnimationTimer += Time.unscaledDeltaTime;
        if (_levelAnimationTimer < 1f)
        {
            return;
        }

        _levelAnimationPlaying = false;
        levelAnimationCompleted = true;
        Debug.Log("[Game] Loading screen: " + levelNumberText.text + " - " + levelNameText.text);
        gameObject.SetActive(false);
    }
}

public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;

    private bool SetupDone;
    private Camera MainCamera;
    // Current, New and Previous: the values in use and the two ends of a change between levels' lighting.
    private Color AmbientColor;
    private Color AmbientColorNew;
    private Color AmbientColorPrevious;
    private Color AmbientColorAdaptation;
    private Color AmbientColorAdaptationNew;
    private Color AmbientColorAdaptationPrevious;
    // How far the ambient light leans toward the adaptation colour.
    private float DarkAdaptationLerp;
    private Color FogColor;
    private Color FogColorNew;
    private Color FogColorPrevious;
    private float FogStartDistance;
    private float FogStartDistanceNew;
    private float FogStartDistancePrevious;
    private float FogEndDistance;
    private float FogEndDistanceNew;
    private float FogEndDistancePrevious;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        Level level = LevelGenerator.Instance ? LevelGenerator.Instance.Level : null;
        if (!level)
        {
            return;
        }

        FogColor = FogColorNew = FogColorPrevious = level.FogColor;
        FogStartDistance = FogStartDistanceNew = FogStartDistancePrevious = level.FogStartDistance;
        FogEndDistance = FogEndDistanceNew = FogEndDistancePrevious = level.FogEndDistance;
        AmbientColor = AmbientColorNew = AmbientColorPrevious = level.AmbientColor;
        AmbientColorAdaptation = AmbientColorAdaptationNew = AmbientColorAdaptationPrevious = level.AmbientColorAdaptation;
        DarkAdaptationLerp = 0f;

        RenderSettings.fog = true;
        RenderSettings.fogColor = FogColor;
        RenderSettings.fogStartDistance = FogStartDistance;
        RenderSettings.fogEndDistance = FogEndDistance;
        RenderSettings.ambientLight = Color.Lerp(AmbientColor, AmbientColorAdaptation, DarkAdaptationLerp);
        MainCamera = Camera.main;
        if (MainCamera)
        {
            MainCamera.backgroundColor = FogColor;
        }

        SetupDone = true;
    }
}

// Keeps the level's grading values for the camera's effects.
public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;

    private Level _level;
    private float _colorTemperature;
    private float _bloomIntensity;
    private float _vignetteIntensity;

    private void Awake()
    {
        Instance = this;
    }

    public void Setup()
    {
        _level = LevelGenerator.Instance ? LevelGenerator.Instance.Level : null;
        if (_level)
        {
            _colorTemperature = _level.ColorTemperature;
            _bloomIntensity = _level.BloomIntensity;
            _vignetteIntensity = _level.VignetteIntensity;
        }
    }
}

// The level's own music; the stand-in plays no sound, it only knows which level it belongs to.
public class LevelMusic : MonoBehaviour
{
    public static LevelMusic instance;

    private Level _level;

    private void Awake()
    {
        instance = this;
    }

    public void Setup()
    {
        _level = LevelGenerator.Instance ? LevelGenerator.Instance.Level : null;
    }
}

// Background music that runs under the whole level; no sound in the stand-in.
public class ConstantMusic : MonoBehaviour
{
    public static ConstantMusic instance;

    private Level _level;

    private void Awake()
    {
        instance = this;
    }

    public void Setup()
    {
        _level = LevelGenerator.Instance ? LevelGenerator.Instance.Level : null;
    }
}

// Places the level's valuables once it is generated; the plain levels have no valuable volumes.
public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    private bool setupComplete;
    private bool valuablesSpawned;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (setupComplete || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
        {
            return;
        }

        valuablesSpawned = true;
        setupComplete = true;
    }
}

// Counts the level's extraction points.
public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    private int extractionPoints;
    private int extractionPointsCompleted;
    private List<GameObject> extractionPointList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }
}
