using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Alranix.REPO.SuperHotArena
{
    /// <summary>
    /// Arms the arena's players. The host or singleplayer gives each living player one gun through
    /// the game's item spawn and says whose it is; every side keeps the batteries of its guns full.
    /// </summary>
    internal sealed class ArenaWeaponService
    {
        private const string GunPrefabPath = "Items/Item Gun Handgun";
        // A full handgun battery.
        private const int FullBatteryLife = 6;
        /// <summary>
        /// Maps a player's Steam id to the gun it was given in this arena.
        /// </summary>
        private readonly Dictionary<string, ItemGun> _gunsByPlayer = new Dictionary<string, ItemGun>();
        private bool _active;

        public void Activate()
        {
            _active = true;
        }

        public void Update()
        {
            if (!_active)
            {
                return;
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                ArmPlayers();
            }

            RefillBatteries();
        }

        public void Reset()
        {
            _active = false;
            _gunsByPlayer.Clear();
        }

        private void ArmPlayers()
        {
            // Guns are handed out once the players can act, not while the game still holds input.
            PlayerController controller = PlayerController.instance;
            if ((bool)controller && ArenaAccess.GetInputDisableTimer(controller) > 0f)
            {
                return;
            }

            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
            {
                if ((bool)avatar == false || ArenaAccess.GetIsDisabled(avatar) || ArenaAccess.GetDeadSet(avatar))
                {
                    continue;
                }

                // A player whose gun still exists is not given another, so a late joiner is armed
                // without arming everyone again.
                string steamId = ArenaAccess.GetSteamId(avatar);
                if (_gunsByPlayer.TryGetValue(steamId, out ItemGun held) && (bool)held)
                {
                    continue;
                }

                ItemGun gun = SpawnGun(avatar.transform);
                if ((bool)gun == false)
                {
                    continue;
                }

                _gunsByPlayer[steamId] = gun;
                AssignGun(avatar, gun);
                MelnoTecPlugin.Log.LogInfo("Arena gun " + ArenaAccess.GetItemInstanceName(gun.GetComponent<ItemAttributes>())
                    + " given to player " + steamId + ".");
            }
        }

        private static ItemGun SpawnGun(Transform body)
        {
            Vector3 position = body.position + Vector3.up * 1.4f + body.forward * 0.5f;
            GameObject gunObject;
            if (SemiFunc.IsMultiplayer())
            {
                // A room object exists on every side under one PhotonView id, which the gun-assigned
                // message names.
                gunObject = PhotonNetwork.InstantiateRoomObject(GunPrefabPath, position, body.rotation);
            }
            else
            {
                GameObject prefab = Resources.Load<GameObject>(GunPrefabPath);
                gunObject = prefab ? Object.Instantiate(prefab, position, body.rotation) : null;
            }

            return gunObject ? gunObject.GetComponent<ItemGun>() : null;
        }

        private static void AssignGun(PlayerAvatar avatar, ItemGun gun)
        {
            PhysGrabObject grab = gun.GetComponent<PhysGrabObject>();
            if (!SemiFunc.IsMultiplayer())
            {
                // Singleplayer has only the local player, and no message to carry the assignment.
                ArenaRuntime runtime = ArenaRuntime.Instance;
                if ((bool)runtime && ArenaAccess.GetIsLocal(avatar))
                {
                    runtime.AssignLocalGun(grab);
                }

                return;
            }

            PhotonView gunView = gun.GetComponent<PhotonView>();
            if ((bool)avatar.photonView && (bool)gunView)
            {
                MelnoTecPlugin.RaiseGunAssigned(avatar.photonView.ViewID, gunView.ViewID);
            }
        }

        private static void RefillBatteries()
        {
            // Each player's Shoot uses the battery of the copy on its own side, so every side refills
            // the guns it has.
            foreach (ItemGun gun in Object.FindObjectsOfType<ItemGun>())
            {
                ArenaAccess.SetItemBatteryLifeInt(ArenaAccess.GetGunBattery(gun), FullBatteryLife);
            }
        }
    }
}
