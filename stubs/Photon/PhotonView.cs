// Stand-in for Photon PUN (Photon.Pun: PhotonView, RPC attribute and targets, message info, prefab pool).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

[AttributeUsage(AttributeTargets.Method)]
public class PunRPCAttribute : Attribute
{
}

/// <summary>
/// RpcTarget in this stub stops at OthersBuffered, unlike PUN, whose RpcTarget also has
/// AllViaServer and AllBufferedViaServer.
/// </summary>
public enum RpcTarget
{
    All,
    Others,
    MasterClient,
    AllBuffered,
    OthersBuffered,
}

public struct PhotonMessageInfo
{
    internal PhotonMessageInfo(Player sender, double sentServerTime, PhotonView view)
    {
        Sender = sender;
        SentServerTime = sentServerTime;
        photonView = view;
    }

    public Player Sender { get; }

    public PhotonView photonView { get; }

    public double SentServerTime { get; }
}

public interface IPunPrefabPool
{
    GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);

    void Destroy(GameObject gameObject);
}

internal sealed class DefaultPool : IPunPrefabPool
{
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = Resources.Load<GameObject>(prefabId);
        if (prefab == null)
        {
            Debug.LogError("DefaultPool: no prefab '" + prefabId + "' in Resources.");
            return null;
        }
        GameObject clone = UnityEngine.Object.Instantiate(prefab, position, rotation);
        // The clone is handed back active in this stub, unlike PUN's DefaultPool, which returns it
        // inactive so that PhotonNetwork can set up its PhotonViews before enabling it; the prefab
        // is also loaded from Resources on every call instead of being cached.
        clone.SetActive(true);
        return clone;
    }

    public void Destroy(GameObject gameObject)
    {
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class PhotonView : MonoBehaviour
{
    private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();

    private int _viewId;

    public List<Component> ObservedComponents = new List<Component>();

    public int ViewID
    {
        get => _viewId;
        set
        {
            Unregister();
            _viewId = value;
            if (value != 0)
            {
                _views[value] = this;
            }
        }
    }

    // Ids below 1000 belong to the room (room objects 1..899, scene views 900+); above, to actor id / 1000.
    public bool IsRoomView => _viewId / 1000 == 0;

    /// <summary>
    /// Ownership in this stub always follows the view id, so no view ever changes owner, unlike
    /// PUN, where TransferOwnership can hand a view to another player.
    /// </summary>
    public bool IsMine => !PhotonNetwork.InRoom
        || _viewId / 1000 == PhotonNetwork.LocalPlayer.ActorNumber
        || (IsRoomView && PhotonNetwork.IsMasterClient);

    public Player Owner => !PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer
        : IsRoomView ? null : PhotonNetwork.FindPlayer(_viewId / 1000);

    public static PhotonView Find(int viewID)
    {
        return _views.TryGetValue(viewID, out PhotonView view) ? view : null;
    }

    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        PhotonNetwork.SendRpc(this, methodName, target, parameters ?? Array.Empty<object>());
    }

    private void OnDestroy()
    {
        Unregister();
    }

    private void Unregister()
    {
        if (_viewId != 0 && _views.TryGetValue(_viewId, out PhotonView view) && ReferenceEquals(view, this))
        {
            _views.Remove(_viewId);
        }
    }

    // Calls the first fitting [PunRPC] method of that name, searched up the class hierarchy so private
    // ones of base classes count, on every component of the object.
    internal void Invoke(string methodName, object[] args, Player sender, double sentTime)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.DeclaredOnly;
        object[] withInfo = args.Append(new PhotonMessageInfo(sender, sentTime, this)).ToArray();
        bool found = false;
        foreach (Component component in GetComponents<Component>())
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethods(flags).FirstOrDefault(m => m.Name == methodName
                    && m.IsDefined(typeof(PunRPCAttribute)) && (Fits(m, args) || Fits(m, withInfo)));
                if (method != null)
                {
                    found = true;
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, Fits(method, args) ? args : withInfo, null);
                    break;
                }
            }
        }
        if (!found)
        {
            Debug.LogError("PhotonView " + _viewId + ": no [PunRPC] " + methodName + " fits those " + args.Length + " arguments.");
        }
    }

    private static bool Fits(MethodInfo method, object[] args)
    {
        ParameterInfo[] parameters = method.GetParameters();
        return parameters.Length == args.Length && parameters.Select((p, i) => args[i] == null
            ? !p.ParameterType.IsValueType
            : p.ParameterType.IsInstanceOfType(args[i])).All(fits => fits);
    }
}
