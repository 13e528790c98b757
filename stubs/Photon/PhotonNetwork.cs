// Stand-in for Photon PUN (PhotonNetwork: room state, RPC/event sending and frame-loop dispatch).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Photon.Pun;

public static partial class PhotonNetwork
{
    private const byte KindHello = 1;
    private const byte KindWelcome = 2;
    private const byte KindJoined = 3;
    private const byte KindLeft = 4;
    private const byte KindProperties = 5;
    private const byte KindRpc = 6;
    private const byte KindEvent = 7;
    private const byte KindInstantiate = 8;

    // The room never migrates its master: the process that created it is actor 1 until it leaves.
    internal const int MasterActorNumber = 1;

    private static readonly object _lock = new object();
    private static readonly SortedDictionary<int, Player> _players = new SortedDictionary<int, Player>();
    private static readonly ConcurrentQueue<object[]> _incoming = new ConcurrentQueue<object[]>();
    private static volatile bool _inRoom;
    private static volatile bool _isMaster;
    private static GameObject _handler;
    private static int _lastRoomViewId;

    public static bool InRoom => _inRoom;

    public static bool IsMasterClient => _inRoom && _isMaster;

    public static Player LocalPlayer { get; } = new Player(-1, "", null);

    public static Player[] PlayerList
    {
        get
        {
            lock (_lock)
            {
                return _inRoom ? _players.Values.ToArray() : new Player[0];
            }
        }
    }

    public static Player MasterClient => _inRoom ? FindPlayer(MasterActorNumber) : null;

    // Read and set on the frame loop only.
    public static bool IsMessageQueueRunning { get; set; } = true;

    public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

    public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

    // Seconds on the machine's monotonic clock, which every process of the room shares.
    private static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    internal static Player FindPlayer(int actorNumber)
    {
        lock (_lock)
        {
            return _players.TryGetValue(actorNumber, out Player player) ? player : null;
        }
    }

    public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
        SendOptions sendOptions)
    {
        // This stub sends any event code while in a room; PUN refuses codes of 200 and above,
        // which it reserves, and returns false for them.
        if (!_inRoom)
        {
            return false;
        }
        RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
        int local = LocalPlayer.ActorNumber;
        byte[] frame = Send(KindEvent, local, eventCode, eventContent, (byte)options.Receivers,
            options.TargetActors, (byte)options.CachingOption);
        bool reachesLocal = options.TargetActors != null
            ? Array.IndexOf(options.TargetActors, local) >= 0
            : options.Receivers == ReceiverGroup.All
                || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
        if (reachesLocal && options.CachingOption != EventCaching.RemoveFromRoomCache)
        {
            // A decoded copy, so the local receiver sees what the others see.
            _incoming.Enqueue((object[])Wire.Decode(frame));
        }
        return true;
    }

    internal static void SendRpc(PhotonView view, string methodName, RpcTarget target, object[] args)
    {
        bool runsHere = target == RpcTarget.All || target == RpcTarget.AllBuffered
            || (target == RpcTarget.MasterClient && (!_inRoom || _isMaster));
        if (_inRoom && !(target == RpcTarget.MasterClient && _isMaster))
        {
            Send(KindRpc, LocalPlayer.ActorNumber, view.ViewID, methodName, (byte)target, args, Now);
        }
        if (runsHere)
        {
            view.Invoke(methodName, args, LocalPlayer, Now);
        }
    }

    /// <summary>
    /// group and data are ignored here; PUN puts the new view in the given interest group and hands
    /// data to it as its instantiation data.
    /// </summary>
    public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation,
        byte group = 0, object[] data = null)
    {
        if (!IsMasterClient)
        {
            Debug.LogError("InstantiateRoomObject(" + prefabName + "): only the master client in a room can.");
            return null;
        }
        // Room objects take ids 1..899, counting on from the last one and skipping those still alive.
        int viewId = Enumerable.Range(_lastRoomViewId, 899).Select(i => i % 899 + 1)
            .FirstOrDefault(id => PhotonView.Find(id) == null);
        if (viewId == 0)
        {
            Debug.LogError("InstantiateRoomObject(" + prefabName + "): all room view ids are in use.");
            return null;
        }
        _lastRoomViewId = viewId;
        GameObject instance = Spawn(prefabName, position, rotation, viewId);
        if (instance != null)
        {
            Send(KindInstantiate, LocalPlayer.ActorNumber, prefabName, position, rotation, viewId);
        }
        return instance;
    }

    private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int viewId)
    {
        GameObject instance = PrefabPool.Instantiate(prefabName, position, rotation);
        if (instance == null)
        {
            return null;
        }
        PhotonView view = instance.GetComponent<PhotonView>();
        if (view == null)
        {
            Debug.LogError("Prefab " + prefabName + " has no PhotonView on its root.");
            PrefabPool.Destroy(instance);
            return null;
        }
        view.ViewID = viewId;
        return instance;
    }

    internal static void SetPlayerProperties(Player player, Hashtable changes)
    {
        lock (_lock)
        {
            player.Merge(changes);
        }
        if (_inRoom)
        {
            Send(KindProperties, LocalPlayer.ActorNumber, player.ActorNumber, changes);
        }
    }

    // Called by the handler's Update on the frame loop.
    private static void DispatchIncoming()
    {
        while (IsMessageQueueRunning && _incoming.TryDequeue(out object[] message))
        {
            try
            {
                Dispatch(message);
            }
            catch (Exception e)
            {
                Debug.LogError("Photon: a received message's handler threw: " + e);
            }
        }
    }

    private static void Dispatch(object[] message)
    {
        int sender = (int)message[1];
        switch ((byte)message[0])
        {
            case KindRpc:
            {
                int viewId = (int)message[2];
                PhotonView view = PhotonView.Find(viewId);
                if (view == null)
                {
                    Debug.LogWarning("Received RPC " + message[3] + " for view " + viewId
                        + " which does not exist here; dropped.");
                    return;
                }
                // A buffered RPC may come from a player who has left since.
                Player player = FindPlayer(sender) ?? new Player(sender, "", null);
                view.Invoke((string)message[3], (object[])message[5], player, (double)message[6]);
                break;
            }
            case KindEvent:
                NetworkingClient.OnEvent(new EventData { Code = (byte)message[2], CustomData = message[3], Sender = sender });
                break;
            case KindInstantiate:
                Spawn((string)message[2], (Vector3)message[3], (Quaternion)message[4], (int)message[5]);
                break;
        }
    }

    private static void EnsureHandler()
    {
        if (_handler == null)
        {
            _handler = new GameObject("PhotonMono");
            _handler.hideFlags = HideFlags.HideInHierarchy;
            UnityEngine.Object.DontDestroyOnLoad(_handler);
            _handler.AddComponent<PhotonHandler>();
        }
    }

    private sealed class PhotonHandler : MonoBehaviour
    {
        private void Update()
        {
            DispatchIncoming();
        }
    }
}
