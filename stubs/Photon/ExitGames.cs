// Stand-in for Photon PUN (ExitGames.Client.Photon: Hashtable, SendOptions, EventData).
using System.Collections.Generic;

namespace ExitGames.Client.Photon;

public class Hashtable : Dictionary<object, object>
{
    // Photon's table answers null for a missing key instead of throwing.
    public new object this[object key]
    {
        get => TryGetValue(key, out object value) ? value : null;
        set => base[key] = value;
    }
}

public struct SendOptions
{
    public bool Reliability;

    public static SendOptions SendReliable => new SendOptions { Reliability = true };
    public static SendOptions SendUnreliable => new SendOptions { Reliability = false };
}

public class EventData
{
    public byte Code { get; internal set; }
    public object CustomData { get; internal set; }
    public int Sender { get; internal set; }
}
