// Stand-in for the game's SemiFunc helpers, written from the plugin's calls.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer()
    {
        return PhotonNetwork.InRoom;
    }

    public static bool IsMasterClientOrSingleplayer()
    {
        return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    }

    // What blocks sight: level geometry. Enemies, players, held items and ignored objects do not.
    public static LayerMask LayerMaskGetVisionObstruct()
    {
        return LayerMask.GetMask("Default");
    }

    public static List<PlayerAvatar> PlayerGetList()
    {
        return GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    }

    // The stand-in's run has no shop level.
    public static bool RunIsShop()
    {
        return false;
    }

    // Nor a menu level.
    public static bool MenuLevel()
    {
        return false;
    }
}
