using System.IO;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace Alranix.REPO.SuperHotArena
{
    /// <summary>
    /// The class BepInEx loads. It reads the settings, loads the bundles, registers the arena level,
    /// applies every Harmony patch of this assembly and carries the arena's network messages.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class MelnoTecPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "alranix.repo.superhotarena";
        public const string PluginName = "Alranix SuperHot Arena";
        public const string PluginVersion = "1.0.0";

        // Photon keeps the codes from 200 up for itself.
        private const byte ArenaSpawnEventCode = 171;
        private const byte ArenaTransformsEventCode = 172;
        private const byte ArenaDeathEventCode = 173;
        private const byte HitRequestEventCode = 174;
        private const byte GunAssignedEventCode = 175;
        private static bool _photonEventHooked;

        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Null until the plugin has loaded.
        /// </summary>
        internal static ArenaSettings Settings { get; private set; }
        internal static Level ArenaLevel { get; private set; }

        private void Awake()
        {
            Log = Logger;
            Settings = new ArenaSettings(Config);
            string pluginDirectory = Path.GetDirectoryName(Info.Location);
            ArenaAssets.Initialize(pluginDirectory, Log);
            ArenaAssets.InitializeMusic(pluginDirectory, Log);
            ArenaLevel = ArenaLevelRegistry.RegisterArenaLevel();
            new Harmony(PluginGuid).PatchAll(typeof(MelnoTecPlugin).Assembly);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        internal static bool IsArenaLevel(Level level)
        {
            // A destroyed or missing level is never the arena, even before the arena is registered.
            return (bool)level && level == ArenaLevel;
        }

        internal static void EnsurePhotonEventHooked()
        {
            if (_photonEventHooked)
            {
                return;
            }

            _photonEventHooked = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
        }

        internal static void RaiseArenaSpawn(int spawnToken, int[] ids, float[] positions, float[] rotations, byte[] kinds)
        {
            // Kept in the room cache, so a player who joins late still builds the current wave.
            Raise(ArenaSpawnEventCode, new object[] { spawnToken, ids, positions, rotations, kinds },
                ReceiverGroup.Others, EventCaching.AddToRoomCache, SendOptions.SendReliable);
        }

        internal static void RaiseArenaTransforms(int spawnToken, int[] ids, float[] data, byte[] flags)
        {
            // Sent about 14 times a second, so a lost one is soon replaced.
            Raise(ArenaTransformsEventCode, new object[] { spawnToken, ids, data, flags },
                ReceiverGroup.Others, EventCaching.DoNotCache, SendOptions.SendUnreliable);
        }

        internal static void RaiseArenaDeath(int spawnToken, int id, float dirX, float dirZ)
        {
            // Cached beside the spawn, so a late joiner does not see the wave's dead standing.
            Raise(ArenaDeathEventCode, new object[] { spawnToken, id, dirX, dirZ },
                ReceiverGroup.Others, EventCaching.AddToRoomCache, SendOptions.SendReliable);
        }

        internal static void RaiseHitRequest(int spawnToken, int id, float dirX, float dirZ)
        {
            // Only the master client owns the enemies, so only it resolves hits.
            Raise(HitRequestEventCode, new object[] { spawnToken, id, dirX, dirZ },
                ReceiverGroup.MasterClient, EventCaching.DoNotCache, SendOptions.SendReliable);
        }

        internal static void RaiseGunAssigned(int avatarViewId, int gunViewId)
        {
            // Everyone, the sender too, records whose gun is whose; each player then grabs its own.
            Raise(GunAssignedEventCode, new object[] { avatarViewId, gunViewId },
                ReceiverGroup.All, EventCaching.DoNotCache, SendOptions.SendReliable);
        }

        /// <summary>
        /// Removes the previous wave's spawn and deaths from the room cache.
        /// </summary>
        internal static void ClearArenaPhotonCache()
        {
            Raise(ArenaSpawnEventCode, null, ReceiverGroup.Others, EventCaching.RemoveFromRoomCache, SendOptions.SendReliable);
            Raise(ArenaDeathEventCode, null, ReceiverGroup.Others, EventCaching.RemoveFromRoomCache, SendOptions.SendReliable);
        }

        private static void Raise(byte code, object content, ReceiverGroup receivers, EventCaching caching, SendOptions sendOptions)
        {
            var options = new RaiseEventOptions { Receivers = receivers, CachingOption = caching };
            PhotonNetwork.RaiseEvent(code, content, options, sendOptions);
        }

        /// <summary>
        /// Hands each arena message to its ArenaRuntime method, with its fields in the order in which
        /// they were raised. Other codes and short messages are ignored.
        /// </summary>
        private static void OnPhotonEvent(EventData photonEvent)
        {
            ArenaRuntime runtime = ArenaRuntime.Instance;
            object[] data = photonEvent.CustomData as object[];
            if ((bool)runtime == false || data == null)
            {
                return;
            }

            switch (photonEvent.Code)
            {
                case ArenaSpawnEventCode when data.Length >= 5:
                    runtime.ReceiveArenaSpawn((int)data[0], data[1] as int[], data[2] as float[], data[3] as float[], data[4] as byte[]);
                    break;
                case ArenaTransformsEventCode when data.Length >= 4:
                    runtime.ReceiveArenaTransforms((int)data[0], data[1] as int[], data[2] as float[], data[3] as byte[]);
                    break;
                case ArenaDeathEventCode when data.Length >= 4:
                    runtime.ReceiveArenaDeath((int)data[0], (int)data[1], (float)data[2], (float)data[3]);
                    break;
                case HitRequestEventCode when data.Length >= 4:
                    runtime.ReceiveHitRequest((int)data[0], (int)data[1], (float)data[2], (float)data[3]);
                    break;
                case GunAssignedEventCode when data.Length >= 2:
                    runtime.ReceiveGunAssigned((int)data[0], (int)data[1]);
                    break;
            }
        }
    }
}
