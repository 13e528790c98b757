// Stand-in for the game's item classes (PhysGrabObject, ItemGun, ItemBattery, ItemAttributes,
// ItemManager), written from the plugin's calls.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// An object a player can pick up; PhysGrabber moves it while held.
public class PhysGrabObject : MonoBehaviour
{
}

public class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle;
    public float gunRange = 50f;
    private ItemBattery itemBattery;

    // The handgun as the game ships it. The prefab itself is active but kept under an inactive holder,
    // so it never wakes while its copies (made without a parent) start active, as Unity's are.
    internal static GameObject CreateHandgunPrefab()
    {
        var holder = new GameObject("Game Prefabs");
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideInHierarchy;
        DontDestroyOnLoad(holder);
        var root = new GameObject("Item Gun Handgun");
        root.transform.SetParent(holder.transform, false);
        root.layer = LayerMask.NameToLayer("PhysGrabObject");
        root.AddComponent<PhotonView>();
        root.AddComponent<PhysGrabObject>();
        root.AddComponent<ItemAttributes>().itemName = "Item Gun Handgun";
        ItemBattery battery = root.AddComponent<ItemBattery>();
        BoxCollider box = root.AddComponent<BoxCollider>();
        box.size = new Vector3(0.08f, 0.16f, 0.3f);

        var muzzle = new GameObject("Muzzle");
        muzzle.transform.SetParent(root.transform, false);
        muzzle.transform.localPosition = new Vector3(0f, 0f, 0.3f);
        ItemGun gun = root.AddComponent<ItemGun>();
        gun.gunMuzzle = muzzle.transform;
        gun.itemBattery = battery;
        return root;
    }

    // Fires only with charge left; each shot uses one unit of the battery.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Shoot()
    {
        if (itemBattery == null || itemBattery.batteryLifeInt <= 0)
        {
            return false;
        }

        itemBattery.batteryLifeInt--;
        return true;
    }
}

public class ItemBattery : MonoBehaviour
{
    // Charge in units; 6 is full.
    public int batteryLifeInt = 6;
}

public class ItemAttributes : MonoBehaviour
{
    public string itemName;
    private static int _spawnCount;
    private string instanceName;
    private bool hasIcon;

    // Each spawned copy is told apart by its number from the moment it exists.
    private void Awake()
    {
        instanceName = itemName + "/" + ++_spawnCount;
    }

    // The inventory icon is drawn from the first frame on.
    private void Start()
    {
        hasIcon = true;
        if (ItemManager.instance)
        {
            ItemManager.instance.spawnedItems.Add(this);
        }
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    public GameObject itemIconLights;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        StartCoroutine(TurnOffIconLights());
    }

    // The lights that draw item icons are needed only while the level is being made.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator TurnOffIconLights()
    {
        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            yield return new WaitForSeconds(0.2f);
        }

        itemIconLights.SetActive(false);
    }
}
