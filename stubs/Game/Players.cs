// Stand-in for the game's player classes (GameDirector, PlayerAvatar, PlayerHealth, PlayerController,
// PhysGrabber), written from the plugin's calls.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Keeps a list of player avatars that matches the room. Outside a room it makes one local avatar.
/// In a room it destroys avatars whose actor (ViewID divided by 1000) has gone, and creates one for
/// each new actor, handing late arrivals to the level generator to spawn. Each avatar is a
/// kinematic capsule parked 1000 units down with ViewID actor*1000+1, so actor 3 gets 3001, which
/// maps back to 3. The local avatar also gets the controller and grabber. Damage is applied only on
/// the avatar's owner. Reaching zero calls the death RPC, which each copy acts on once. The grabber
/// drops its object when its unscaled timer runs out.
/// </summary>
public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Start,
        Main,
        Outro,
    }

    public static GameDirector instance;

    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake()
    {
        instance = this;
        SyncPlayers();
    }

    private void Update()
    {
        SyncPlayers();
    }

    // One avatar per player: the local one alone, or one per player of the room.
    private void SyncPlayers()
    {
        PlayerList.RemoveAll(avatar => avatar == null);
        if (!PhotonNetwork.InRoom)
        {
            if (PlayerList.Count == 0)
            {
                PlayerList.Add(CreateAvatar(1, PhotonNetwork.LocalPlayer.NickName, true));
            }
            return;
        }

        Player[] players = PhotonNetwork.PlayerList;
        for (int i = PlayerList.Count - 1; i >= 0; i--)
        {
            int actor = PlayerList[i].photonView.ViewID / 1000;
            if (System.Array.Find(players, p => p.ActorNumber == actor) == null)
            {
                Destroy(PlayerList[i].gameObject);
                PlayerList.RemoveAt(i);
            }
        }

        foreach (Player player in players)
        {
            if (PlayerList.Exists(avatar => avatar.photonView.ViewID / 1000 == player.ActorNumber))
            {
                continue;
            }

            PlayerAvatar avatar = CreateAvatar(player.ActorNumber, player.NickName, player.IsLocal);
            PlayerList.Add(avatar);
            if (LevelGenerator.Instance)
            {
                LevelGenerator.Instance.SpawnLateAvatar(avatar);
            }
        }
    }

    private static PlayerAvatar CreateAvatar(int actor, string nickName, bool isLocal)
    {
        string playerName = string.IsNullOrEmpty(nickName) ? actor.ToString() : nickName;
        var go = new GameObject("Player " + playerName);
        go.layer = LayerMask.NameToLayer("Player");
        // Off the floor area until the generator spawns it.
        go.transform.position = new Vector3(actor * 3f, -1000f, 0f);
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        capsule.height = 2f;
        capsule.radius = 0.4f;
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 1;

        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerName = "Player " + playerName;
        avatar.isLocal = isLocal;
        avatar.steamID = "7656119" + (8000000000L + actor);
        PlayerHealth health = go.AddComponent<PlayerHealth>();
        avatar.playerHealth = health;
        if (isLocal)
        {
            go.AddComponent<PlayerController>().playerAvatarScript = avatar;
            go.AddComponent<PhysGrabber>();
        }

        return avatar;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public string playerName;
    public bool isLocal;
    public string steamID;
    private bool isDisabled;
    private bool deadSet;

    // In a room every copy of the avatar moves, the owner's included.
    public void Spawn(Vector3 position, Quaternion rotation)
    {
        if (SemiFunc.IsMultiplayer())
        {
            // Buffered, so that a player who joins later sees the others where they stand.
            photonView.RPC("SpawnRPC", RpcTarget.AllBuffered, position, rotation);
        }
        else
        {
            SpawnRPC(position, rotation);
        }
    }

    [PunRPC]
    private void SpawnRPC(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (isLocal && PlayerController.instance)
        {
            // No input while the player is being put in place.
            PlayerController.instance.InputDisable(0.5f);
        }
    }

    internal void PlayerDeath()
    {
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("PlayerDeathRPC", RpcTarget.All);
        }
        else
        {
            PlayerDeathRPC();
        }
    }

    [PunRPC]
    private void PlayerDeathRPC()
    {
        if (deadSet)
        {
            return;
        }

        deadSet = true;
        isDisabled = true;
        playerHealth.health = 0;
        Collider body = GetComponent<Collider>();
        if (body != null)
        {
            body.enabled = false;
        }

        Debug.Log("[Game] " + playerName + " died");
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    private PlayerAvatar _avatar;

    private void Awake()
    {
        _avatar = GetComponent<PlayerAvatar>();
    }

    // Health lives with the avatar's owner; anyone else asks the owner to apply the damage.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool extraFlag)
    {
        if (!SemiFunc.IsMultiplayer() || _avatar.photonView.IsMine)
        {
            Hurt(damage);
        }
        else
        {
            _avatar.photonView.RPC("HurtOtherRPC", RpcTarget.All, damage);
        }
    }

    [PunRPC]
    private void HurtOtherRPC(int damage)
    {
        if (_avatar.photonView.IsMine)
        {
            Hurt(damage);
        }
    }

    private void Hurt(int damage)
    {
        if (health <= 0 || damage <= 0)
        {
            return;
        }

        health = Mathf.Max(0, health - damage);
        Debug.Log("[Game] " + _avatar.playerName + " hurt by " + damage + ", health " + health);
        if (health == 0)
        {
            _avatar.PlayerDeath();
        }
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;
    private float InputDisableTimer;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
    }

    internal void InputDisable(float time)
    {
        InputDisableTimer = Mathf.Max(InputDisableTimer, time);
    }
}

// The local player's hands: holds one object in front of the avatar.
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public PhysGrabObject grabbedObject;

    private float _grabTimer;

    private void Awake()
    {
        instance = this;
    }

    // Holds the target for the given time; a later call renews it.
    public void OverrideGrab(PhysGrabObject target, float time, bool extraFlag)
    {
        grabbedObject = target;
        _grabTimer = time;
        Hold();
    }

    private void LateUpdate()
    {
        if (grabbedObject == null)
        {
            grabbedObject = null;
            return;
        }

        _grabTimer -= Time.unscaledDeltaTime;
        if (_grabTimer <= 0f)
        {
            grabbedObject = null;
            return;
        }

        Hold();
    }

    // 1.4 up and 0.5 ahead, turned as the avatar is, so the held object points where the player looks.
    private void Hold()
    {
        if (grabbedObject == null)
        {
            return;
        }

        Transform body = transform;
        grabbedObject.transform.position = body.position + Vector3.up * 1.4f + body.forward * 0.5f;
        grabbedObject.transform.rotation = body.rotation;
    }
}
