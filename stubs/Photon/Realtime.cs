// Stand-in for Photon PUN (Photon.Realtime: Player, event options, LoadBalancingClient).
using System;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime;

public class Player
{
    internal Player(int actorNumber, string nickName, Hashtable properties)
    {
        ActorNumber = actorNumber;
        NickName = nickName ?? "";
        CustomProperties = properties ?? new Hashtable();
    }

    public int ActorNumber { get; internal set; }

    public string NickName { get; set; }

    public bool IsLocal => ReferenceEquals(this, PhotonNetwork.LocalPlayer);

    public bool IsMasterClient => PhotonNetwork.InRoom && ActorNumber == PhotonNetwork.MasterActorNumber;

    // Replaced as a whole on every change, so a reader on the frame loop never sees a half-merged table
    // while a network thread applies an update.
    public Hashtable CustomProperties { get; internal set; }

    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
        if (propertiesToSet == null)
        {
            return false;
        }
        PhotonNetwork.SetPlayerProperties(this, propertiesToSet);
        return true;
    }

    // A null value removes the key.
    internal void Merge(Hashtable changes)
    {
        var merged = new Hashtable();
        foreach (var pair in CustomProperties)
        {
            merged[pair.Key] = pair.Value;
        }
        foreach (var pair in changes)
        {
            if (pair.Value == null)
            {
                merged.Remove(pair.Key);
            }
            else
            {
                merged[pair.Key] = pair.Value;
            }
        }
        CustomProperties = merged;
    }
}

public enum ReceiverGroup : byte
{
    Others = 0,
    All = 1,
    MasterClient = 2,
}

public enum EventCaching : byte
{
    DoNotCache = 0,
    AddToRoomCache = 1,
    RemoveFromRoomCache = 2,
}

public class RaiseEventOptions
{
    public ReceiverGroup Receivers;
    public EventCaching CachingOption;
    public int[] TargetActors;
}

public class LoadBalancingClient
{
    public event Action<EventData> EventReceived;

    internal void OnEvent(EventData eventData)
    {
        EventReceived?.Invoke(eventData);
    }
}
