// Stand-in for the game's run and level classes (RunManager, Level, LevelValuables, PrefabRef,
// LevelAmbience), written from the plugin's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Keeps one run manager across scene loads; it holds three built-in levels, registers a handgun
/// resource and tracks the current level. Changing level happens only on the master or in single
/// player. A completed, non-failed level raises the count, and a random level other than the
/// current one is picked if there is one. The load then runs locally or as a buffered RPC. Loading
/// finds the level by asset name and records a key of the count and name, such as "2:Level -
/// Office". In a room it also pauses the message queue and publishes the key as the "loaded"
/// property. When the "Level" scene arrives, the level's directors, generator (ViewID 902), UI and
/// camera are built.
/// </summary>
public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    private Level levelPrevious;
    public int levelsCompleted;

    private PhotonView _photonView;
    // Identifies the load this peer last made; peers compare it through the "loaded" player property.
    private string _loadKey = "";

    internal string LoadKey
    {
        get { return _loadKey; }
    }

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
        _photonView = gameObject.AddComponent<PhotonView>();
        _photonView.ViewID = 901;
        Resources.Register("Items/Item Gun Handgun", ItemGun.CreateHandgunPrefab());

        levels.Add(CreateLevel("Warehouse", new Color(0.1f, 0.09f, 0.08f), 8f, 40f, new Color(0.22f, 0.2f, 0.18f)));
        levels.Add(CreateLevel("Office", new Color(0.05f, 0.04f, 0.08f), 6f, 32f, new Color(0.16f, 0.12f, 0.2f)));
        levels.Add(CreateLevel("Laboratory", new Color(0.06f, 0.1f, 0.1f), 10f, 50f, new Color(0.15f, 0.25f, 0.25f)));
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private static Level CreateLevel(string narrativeName, Color fog, float fogStart, float fogEnd, Color ambient)
    {
        Level level = ScriptableObject.CreateInstance<Level>();
        level.name = "Level - " + narrativeName;
        level.NarrativeName = narrativeName;
        level.ModuleAmount = 6;
        level.PassageMaxAmount = 2;
        level.HasEnemies = true;
        level.ValuablePresets = new List<LevelValuables>();
        level.AmbiencePresets = new List<LevelAmbience>();
        level.FogColor = fog;
        level.FogStartDistance = fogStart;
        level.FogEndDistance = fogEnd;
        level.AmbientColor = ambient;
        level.AmbientColorAdaptation = ambient * 0.5f;
        level.ColorFilter = Color.white;
        level.BloomIntensity = 1f;
        level.BloomThreshold = 1f;
        level.VignetteColor = Color.black;
        level.VignetteIntensity = 0.2f;
        level.VignetteSmoothness = 0.5f;
        level.DiscordIcon = "level";
        return level;
    }

    // The game's own pick: any level but the current one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        var candidates = new List<Level>();
        foreach (Level level in levels)
        {
            if (level != null && level != levelCurrent)
            {
                candidates.Add(level);
            }
        }

        if (candidates.Count == 0)
        {
            return;
        }

        levelCurrent = candidates[Random.Range(0, candidates.Count)];
    }

    public void ChangeLevel(bool completedLevel, bool levelFailed)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // A failed level is not counted.
        if (completedLevel && !levelFailed)
        {
            levelsCompleted++;
        }

        levelPrevious = levelCurrent;
        SetRunLevel();
        if (levelCurrent == null)
        {
            Debug.LogWarning("[Game] No level to change to");
            return;
        }

        Debug.Log("[Game] Level change: " + levelCurrent.NarrativeName + " (level " + (levelsCompleted + 1) + ")");
        if (SemiFunc.IsMultiplayer())
        {
            // The previous level's buffered calls must not reach a later joiner.
            PhotonNetwork.RemoveBufferedRPCs();
            _photonView.RPC("LoadLevelRPC", RpcTarget.AllBuffered, levelCurrent.name, levelsCompleted);
        }
        else
        {
            LoadLevel(levelCurrent.name, levelsCompleted);
        }
    }

    [PunRPC]
    private void LoadLevelRPC(string levelName, int completed)
    {
        LoadLevel(levelName, completed);
    }

    private void LoadLevel(string levelName, int completed)
    {
        Level level = levels.Find(l => l != null && l.name == levelName);
        if (level == null)
        {
            Debug.LogWarning("[Game] Unknown level " + levelName);
            return;
        }

        if (level != levelCurrent)
        {
            levelPrevious = levelCurrent;
            levelCurrent = level;
        }

        levelsCompleted = completed;
        _loadKey = completed + ":" + levelName;
        bool multiplayer = SemiFunc.IsMultiplayer();
        if (multiplayer)
        {
            // The rest of the queue is for the new level; LevelGenerator resumes it once generated.
            PhotonNetwork.IsMessageQueueRunning = false;
        }

        SceneManager.LoadScene("Level");
        if (multiplayer)
        {
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { "loaded", _loadKey } });
        }

        Debug.Log("[Game] Loaded level " + level.NarrativeName);
    }

    // The level scene's objects, built the moment the scene is loaded.
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "Level")
        {
            return;
        }

        new GameObject("Game Director").AddComponent<GameDirector>();

        var generatorObject = new GameObject("Level Generator");
        PhotonView generatorView = generatorObject.AddComponent<PhotonView>();
        generatorView.ViewID = 902;
        NavMeshSurface surface = generatorObject.AddComponent<NavMeshSurface>();
        surface.collectObjects = CollectObjects.All;
        var levelParent = new GameObject("Level Parent");
        levelParent.transform.SetParent(generatorObject.transform, false);
        LevelGenerator generator = generatorObject.AddComponent<LevelGenerator>();
        generator.PhotonView = generatorView;
        generator.LevelParent = levelParent;

        var loadingObject = new GameObject("Loading UI");
        LoadingUI loading = loadingObject.AddComponent<LoadingUI>();
        loading.levelNumberText = CreateText(loadingObject.transform, "Level Number");
        loading.levelNameText = CreateText(loadingObject.transform, "Level Name");

        new GameObject("Environment Director").AddComponent<EnvironmentDirector>();
        new GameObject("Post Processing").AddComponent<PostProcessing>();
        new GameObject("Level Music").AddComponent<LevelMusic>();
        new GameObject("Constant Music").AddComponent<ConstantMusic>();
        new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        new GameObject("Round Director").AddComponent<RoundDirector>();

        var itemManagerObject = new GameObject("Item Manager");
        var iconLights = new GameObject("Item Icon Lights");
        iconLights.transform.SetParent(itemManagerObject.transform, false);
        ItemManager itemManager = itemManagerObject.AddComponent<ItemManager>();
        itemManager.itemIconLights = iconLights;

        new GameObject("Main Camera").AddComponent<Camera>();
    }

    private static TextMeshProUGUI CreateText(Transform parent, string name)
    {
        var textObject = new GameObject(name);
        textObject.transform.SetParent(parent, false);
        return textObject.AddComponent<TextMeshProUGUI>();
    }
}

public class Level : ScriptableObject
{
    public string NarrativeName;
    public int ModuleAmount;
    public int PassageMaxAmount;
    public bool HasEnemies;
    public List<LevelValuables> ValuablePresets;
    public List<LevelAmbience> AmbiencePresets;
    public Color FogColor;
    public float FogStartDistance;
    public float FogEndDistance;
    public Color AmbientColor;
    public Color AmbientColorAdaptation;
    public float ColorTemperature;
    public Color ColorFilter;
    public float BloomIntensity;
    public float BloomThreshold;
    public Color VignetteColor;
    public float VignetteIntensity;
    public float VignetteSmoothness;
    public string DiscordIcon;
    public Sprite LoadingGraphic01;
    public Sprite LoadingGraphic02;
    public Sprite LoadingGraphic03;
    public GameObject ConnectObject;
    public GameObject BlockObject;
}

// A level's valuable pool, by size.
public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny;
    public List<PrefabRef> small;
    public List<PrefabRef> medium;
    public List<PrefabRef> big;
    public List<PrefabRef> wide;
    public List<PrefabRef> tall;
    public List<PrefabRef> veryTall;
}

// An entry of a valuable pool; the plugin only builds empty lists of them.
public class PrefabRef
{
}

public class LevelAmbience : ScriptableObject
{
}
