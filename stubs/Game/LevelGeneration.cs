// Stand-in for the game's level generation classes (LevelGenerator, Module, StartRoom, RoomVolume,
// SpawnPoint, LevelPoint), written from the plugin's calls.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

public class LevelGenerator : MonoBehaviour
{
    public enum LevelState
    {
        Start,
        Modules,
        PlayerPosition,
        PlayerPointSetup,
        Generated,
    }

    public static LevelGenerator Instance;

    public PhotonView PhotonView;
    public GameObject LevelParent;
    public Level Level;
    public LevelState State;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;

    private bool AllPlayersReady;
    private bool EnemyReady;
    private int ModulesSpawned;
    private int playerSpawned;
    // Set once PlayerSpawn has run, so that a player who joins later is placed at once.
    private bool _playersPlaced;
    private bool _reachedGenerated;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        StartCoroutine(Generate());
    }

    private void Update()
    {
        if (!SemiFunc.IsMultiplayer())
        {
            return;
        }

        if (!AllPlayersReady && RunManager.instance != null && EveryPlayerLoaded(RunManager.instance.LoadKey))
        {
            AllPlayersReady = true;
        }

        if (State == LevelState.Generated || Generated)
        {
            _reachedGenerated = true;
        }

        // The messages held back during the load belong to the level, so they wait until it is built.
        if (_reachedGenerated && !PhotonNetwork.IsMessageQueueRunning)
        {
            PhotonNetwork.IsMessageQueueRunning = true;
        }
    }

    private static bool EveryPlayerLoaded(string key)
    {
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            ExitGames.Client.Photon.Hashtable properties = player.CustomProperties;
            if (properties == null || !properties.TryGetValue("loaded", out object value) || (value as string) != key)
            {
                return false;
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Generate()
    {
        yield return new WaitForSeconds(0.2f);
        if (!SemiFunc.IsMultiplayer())
        {
            AllPlayersReady = true;
        }

        while (!AllPlayersReady)
        {
            State = LevelState.Start;
            yield return new WaitForSeconds(0.1f);
        }

        Level = RunManager.instance.levelCurrent;
        State = LevelState.Modules;
        BuildPlainLevel();
        EnemyReady = true;
        State = LevelState.Generated;
        if (EnvironmentDirector.Instance)
        {
            EnvironmentDirector.Instance.Setup();
        }
        if (PostProcessing.Instance)
        {
            PostProcessing.Instance.Setup();
        }
        if (LevelMusic.instance)
        {
            LevelMusic.instance.Setup();
        }
        if (ConstantMusic.instance)
        {
            ConstantMusic.instance.Setup();
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            NavMeshSetup();
            yield return null;
            PlayerSpawn();
            while (playerSpawned < GameDirector.instance.PlayerList.Count)
            {
                State = LevelState.PlayerPointSetup;
                yield return new WaitForSeconds(0.1f);
            }

            if (SemiFunc.IsMultiplayer())
            {
                PhotonView.RPC("GenerateDone", RpcTarget.AllBuffered);
            }
            else
            {
                GenerateDone(default(PhotonMessageInfo));
            }
        }
        else
        {
            while (!Generated)
            {
                yield return new WaitForSeconds(0.1f);
            }
        }
    }

    // One flat room: a 30 x 30 floor with its top at y 0, spawn points near one side, one path point.
    private void BuildPlainLevel()
    {
        Transform parent = LevelParent.transform;
        var moduleObject = new GameObject("Module - Start Room");
        moduleObject.transform.SetParent(parent, false);
        moduleObject.AddComponent<Module>();
        moduleObject.AddComponent<StartRoom>();
        RoomVolume room = moduleObject.AddComponent<RoomVolume>();

        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "Floor";
        floor.layer = LayerMask.NameToLayer("Default");
        floor.transform.SetParent(moduleObject.transform, false);
        floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
        floor.transform.localScale = new Vector3(30f, 1f, 30f);
        ModulesSpawned = 1;

        for (int i = 0; i < 4; i++)
        {
            var spawnObject = new GameObject("Spawn Point");
            spawnObject.transform.SetParent(moduleObject.transform, false);
            spawnObject.transform.localPosition = new Vector3(-3f + i * 2f, 0f, -10f);
            spawnObject.AddComponent<SpawnPoint>();
        }

        var pointObject = new GameObject("Level Point");
        pointObject.transform.SetParent(moduleObject.transform, false);
        pointObject.transform.localPosition = new Vector3(0f, 0f, -8f);
        LevelPoint point = pointObject.AddComponent<LevelPoint>();
        point.Room = room;
        point.Truck = true;
        point.inStartRoom = true;
        LevelPathPoints = new List<LevelPoint> { point };
        LevelPathTruck = point;
    }

    public void NavMeshSetup()
    {
        GetComponent<NavMeshSurface>().BuildNavMesh();
    }

    public void PlayerSpawn()
    {
        _playersPlaced = true;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            SpawnAvatar(avatar);
        }
    }

    // Puts an avatar on the next spawn point, in the order the spawn points were made.
    internal void SpawnAvatar(PlayerAvatar avatar)
    {
        SpawnPoint[] points = FindObjectsOfType<SpawnPoint>();
        if (points.Length == 0 || avatar == null)
        {
            return;
        }

        Transform point = points[playerSpawned % points.Length].transform;
        avatar.Spawn(point.position, point.rotation);
        playerSpawned++;
    }

    // A player who joins after PlayerSpawn is placed by the master as soon as its avatar exists.
    internal void SpawnLateAvatar(PlayerAvatar avatar)
    {
        if (_playersPlaced && SemiFunc.IsMasterClientOrSingleplayer())
        {
            SpawnAvatar(avatar);
        }
    }

    [PunRPC]
    private void GenerateDone(PhotonMessageInfo info)
    {
        Generated = true;
        State = LevelState.Generated;
        if (LoadingUI.instance)
        {
            LoadingUI.instance.LevelAnimationStart();
        }
        if (GameDirector.instance)
        {
            GameDirector.instance.currentState = GameDirector.gameState.Main;
        }

        Debug.Log("[Game] Level generated");
    }
}

public class Module : MonoBehaviour
{
    private bool SetupDone;
    private bool StartRoom;
    private int GridX;
    private int GridY;
    // What a module checks off before it counts as set up: its connections, its level points, its lights.
    private bool _connectionsChecked;
    private bool _levelPointsChecked;
    private bool _lightsChecked;

    private void SetAllChecklist()
    {
        _connectionsChecked = true;
        _levelPointsChecked = true;
        _lightsChecked = true;
    }
}

// Marks a module as the room the players start in.
public class StartRoom : MonoBehaviour
{
}

// The space of a room; level points say which room they are in.
public class RoomVolume : MonoBehaviour
{
}

// Where the generator places a player.
public class SpawnPoint : MonoBehaviour
{
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom;
    public bool Truck;
    public bool ModuleConnect;
    public RoomVolume Room;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();

    private void Start()
    {
        StartCoroutine(NavMeshCheck());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator NavMeshCheck()
    {
        yield return null;
        // Only the master bakes the navmesh.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            yield break;
        }

        if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 0.5f, NavMesh.AllAreas))
        {
            Debug.LogWarning("[Game] Level point " + name + " at " + transform.position + " is off the navmesh");
        }
    }
}
