// Stand-in for Photon PUN (the room: a loopback TCP star in which the master client relays and caches).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static partial class PhotonNetwork
{
    // Master only: the admitted peers and the room cache (buffered RPCs, room objects, cached events) in order.
    private static readonly Dictionary<int, Link> _links = new Dictionary<int, Link>();
    private static readonly List<(object[] Message, byte[] Frame)> _cache = new List<(object[], byte[])>();
    private static TcpListener _listener;
    private static int _nextActor;

    // Client only.
    private static Link _masterLink;

    // EXTRA: become the master client (actor 1) of a new room listening on 127.0.0.1:port.
    public static bool CreateRoom(int port)
    {
        if (_inRoom)
        {
            return false;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException e)
        {
            Debug.LogError("CreateRoom: cannot listen on port " + port + ": " + e.Message);
            return false;
        }
        lock (_lock)
        {
            ResetRoom(true);
            _listener = listener;
            _nextActor = MasterActorNumber + 1;
            LocalPlayer.ActorNumber = MasterActorNumber;
            _players[MasterActorNumber] = LocalPlayer;
            _isMaster = true;
            _inRoom = true;
        }
        new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "Photon accept" }.Start();
        EnsureHandler();
        return true;
    }

    // EXTRA: join the room whose master listens on 127.0.0.1:port; returns once the player list is known.
    public static bool JoinRoom(int port)
    {
        if (_inRoom)
        {
            return false;
        }
        var client = new TcpClient();
        Link link;
        object[] welcome;
        try
        {
            client.Connect(IPAddress.Loopback, port);
            link = new Link(client);
            link.Send(Wire.Encode(new object[] { KindHello, 0, LocalPlayer.NickName, LocalPlayer.CustomProperties }));
            client.ReceiveTimeout = 10000;
            welcome = link.Receive();
            client.ReceiveTimeout = 0;
            if ((byte)welcome[0] != KindWelcome)
            {
                throw new InvalidDataException("no welcome");
            }
        }
        catch (Exception e) when (e is SocketException || e is IOException || e is InvalidDataException)
        {
            client.Close();
            Debug.LogError("JoinRoom: no room on port " + port + ": " + e.Message);
            return false;
        }
        lock (_lock)
        {
            ResetRoom(true);
            LocalPlayer.ActorNumber = (int)welcome[2];
            foreach (object[] entry in (object[])welcome[3])
            {
                AddPlayer((int)entry[0], (string)entry[1], (Hashtable)entry[2]);
            }
            _masterLink = link;
            _inRoom = true;
        }
        // The room cache follows the welcome on the same connection.
        link.Start(OnClientReceive, () => OnMasterLost(link));
        EnsureHandler();
        return true;
    }

    // EXTRA: leave the room; the master's leaving closes it for everybody.
    public static void Disconnect()
    {
        lock (_lock)
        {
            _listener?.Stop();
            _masterLink?.Close();
            foreach (Link link in _links.Values)
            {
                link.Close();
            }
            ResetRoom(true);
        }
    }

    // Master only; cached events stay.
    public static void RemoveBufferedRPCs()
    {
        lock (_lock)
        {
            if (IsMasterClient)
            {
                _cache.RemoveAll(c => (byte)c.Message[0] != KindEvent);
            }
        }
    }

    private static void ResetRoom(bool dropQueued)
    {
        _inRoom = false;
        _isMaster = false;
        _listener = null;
        _masterLink = null;
        _links.Clear();
        _cache.Clear();
        _players.Clear();
        _lastRoomViewId = 0;
        LocalPlayer.ActorNumber = -1;
        if (dropQueued)
        {
            _incoming.Clear();
        }
    }

    private static void AddPlayer(int actor, string nickName, Hashtable properties)
    {
        _players[actor] = actor == LocalPlayer.ActorNumber ? LocalPlayer : new Player(actor, nickName, properties);
    }

    // Encodes first, so content that cannot cross the wire fails before anything runs locally.
    private static byte[] Send(params object[] message)
    {
        byte[] frame = Wire.Encode(message);
        if (_isMaster)
        {
            lock (_lock)
            {
                Route(message, frame);
            }
        }
        else
        {
            _masterLink?.Send(frame);
        }
        return frame;
    }

    private static void AcceptLoop(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var link = new Link(listener.AcceptTcpClient());
                link.Start(message => OnMasterReceive(link, message), () => OnPeerLost(link));
            }
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            // The listener was stopped.
        }
    }

    private static void OnMasterReceive(Link link, object[] message)
    {
        lock (_lock)
        {
            if (!_isMaster)
            {
                return;
            }
            if (link.Actor == 0 && (byte)message[0] == KindHello)
            {
                Admit(link, (string)message[2], (Hashtable)message[3]);
            }
            else if (link.Actor != 0)
            {
                // The master vouches for the sender's actor number.
                message[1] = link.Actor;
                Route(message, Wire.Encode(message));
            }
        }
    }

    // Under _lock, so no frame routed meanwhile can fall between the cache replay and the new link.
    private static void Admit(Link link, string nickName, Hashtable properties)
    {
        int actor = link.Actor = _nextActor++;
        _players[actor] = new Player(actor, nickName, properties);
        object[] players = _players.Values
            .Select(p => (object)new object[] { p.ActorNumber, p.NickName, p.CustomProperties })
            .ToArray();
        link.Send(Wire.Encode(new object[] { KindWelcome, 0, actor, players }));
        _cache.ForEach(cached => link.Send(cached.Frame));
        Broadcast(KindJoined, 0, actor, nickName, properties);
        _links[actor] = link;
    }

    private static void OnPeerLost(Link link)
    {
        lock (_lock)
        {
            if (link.Actor != 0 && _links.TryGetValue(link.Actor, out Link known) && known == link)
            {
                _links.Remove(link.Actor);
                _players.Remove(link.Actor);
                Broadcast(KindLeft, 0, link.Actor);
            }
        }
    }

    private static void Broadcast(params object[] message)
    {
        byte[] frame = Wire.Encode(message);
        foreach (Link link in _links.Values)
        {
            link.Send(frame);
        }
    }

    private static void OnMasterLost(Link link)
    {
        lock (_lock)
        {
            if (_masterLink == link)
            {
                Debug.LogWarning("Photon: the master client closed the room.");
                // What arrived before the close still gets dispatched.
                ResetRoom(false);
            }
        }
    }

    // Player changes apply at once; RPCs, events and room objects wait for the frame loop.
    private static void OnClientReceive(object[] message)
    {
        lock (_lock)
        {
            switch ((byte)message[0])
            {
                case KindJoined:
                    AddPlayer((int)message[2], (string)message[3], (Hashtable)message[4]);
                    break;
                case KindLeft:
                    _players.Remove((int)message[2]);
                    break;
                case KindProperties:
                    FindPlayer((int)message[2])?.Merge((Hashtable)message[3]);
                    break;
                default:
                    _incoming.Enqueue(message);
                    break;
            }
        }
    }

    // Master, under _lock: hands a frame to its receivers and keeps it in the room cache when asked.
    // The sender never gets its own frame back: it has run or queued its local part already.
    private static void Route(object[] message, byte[] frame)
    {
        byte kind = (byte)message[0];
        int sender = (int)message[1];
        IEnumerable<int> everybody = _links.Keys.Prepend(MasterActorNumber);
        int[] master = { MasterActorNumber };
        IEnumerable<int> receivers = everybody;
        bool keep = kind == KindInstantiate;
        if (kind == KindRpc)
        {
            var target = (RpcTarget)(byte)message[4];
            receivers = target == RpcTarget.MasterClient ? master : everybody;
            keep = target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered;
        }
        else if (kind == KindEvent)
        {
            var caching = (EventCaching)(byte)message[6];
            if (caching == EventCaching.RemoveFromRoomCache)
            {
                // The sender's cached events of that code; only those with equal content unless it is null.
                byte[] content = message[3] == null ? null : Wire.Encode(message[3]);
                _cache.RemoveAll(c => (byte)c.Message[0] == KindEvent && (int)c.Message[1] == sender
                    && (byte)c.Message[2] == (byte)message[2]
                    && (content == null || Wire.Encode(c.Message[3]).SequenceEqual(content)));
                return;
            }
            receivers = message[5] as int[]
                ?? ((ReceiverGroup)(byte)message[4] == ReceiverGroup.MasterClient ? master : everybody);
            keep = caching == EventCaching.AddToRoomCache;
        }
        foreach (int actor in receivers)
        {
            if (actor == sender)
            {
                continue;
            }
            if (actor == MasterActorNumber)
            {
                OnClientReceive((object[])Wire.Decode(frame));
            }
            else if (_links.TryGetValue(actor, out Link link))
            {
                link.Send(frame);
            }
        }
        if (keep)
        {
            _cache.Add((message, frame));
        }
    }
}
