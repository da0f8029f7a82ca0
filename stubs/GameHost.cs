// The host's part, shared by example/ and the tests: it builds the stand-in game (the vanilla health
// upgrade, the HUD, the inventory, the local player and the managers) and loads REPOLib, as the
// game and BepInEx do before EvnoFen loads. It is not part of the game.
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using TMPro;
using UnityEngine;

public static class GameHost
{
    public const string VanillaUpgradeName = "Item Upgrade Player Health";

    public static PlayerAvatar LocalPlayer { get; private set; }

    /// <summary>
    /// Destroys what an earlier build left, then builds a fresh game with REPOLib loaded.
    /// </summary>
    public static void Build(bool withVanillaUpgrade = true)
    {
        foreach (var root in GameObject.all.Where(gameObject => gameObject.transform.parent == null).ToList())
            Object.Destroy(root);
        MonoBehaviour.routines.Clear();
        Chainloader.PluginInfos.Clear();
        Upgrades.Registered.Clear();
        Items.AllItems.Clear();
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
        ManualLogSource.Lines.Clear();

        var managers = new GameObject("Managers");
        managers.AddComponent<StatsManager>().Table("playerUpgradeHealth");
        managers.AddComponent<RunManager>();
        managers.AddComponent<ShopManager>();
        managers.AddComponent<PunManager>();
        if (withVanillaUpgrade) AddVanillaUpgrade();
        BuildHud();
        new GameObject("Inventory").AddComponent<Inventory>();
        LocalPlayer = AddPlayer("76561190000000001", "Local Player", 1, true);
        Chainloader.Load(typeof(REPOLibPlugin));
    }

    /// <summary>
    /// The vanilla "Item Upgrade Player Health": its prefab sits under an inactive holder, as a
    /// prefab stays out of the running game.
    /// </summary>
    public static Item AddVanillaUpgrade()
    {
        var holder = new GameObject("Vanilla Prefabs");
        holder.SetActive(false);
        var prefab = new GameObject(VanillaUpgradeName);
        prefab.transform.SetParent(holder.transform);
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = VanillaUpgradeName;
        item.itemName = "Health Upgrade";
        item.itemType = SemiFunc.itemType.player_upgrade;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.physicalItem = true;
        item.prefab = new PrefabRef { Prefab = prefab };
        prefab.AddComponent<ItemAttributes>().item = item;
        prefab.AddComponent<ItemUpgrade>().isPlayerUpgrade = true;
        prefab.AddComponent<ItemToggle>();
        prefab.AddComponent<ItemEquippable>();
        prefab.AddComponent<PhysGrabObject>();
        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(prefab.transform);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Upgrade_Health_Albedo", filterMode = FilterMode.Point };
        mesh.AddComponent<Renderer>().sharedMaterials = new[] { new Material { name = "Upgrade Health", mainTexture = texture } };
        Items.AllItems.Add(item);
        return item;
    }

    public static PlayerAvatar AddPlayer(string steamId, string playerName, int viewId, bool local = false)
    {
        var gameObject = new GameObject(playerName);
        var view = gameObject.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.IsMine = local;
        var avatar = gameObject.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.steamID = steamId;
        avatar.playerName = playerName;
        if (local)
        {
            gameObject.AddComponent<PlayerController>().playerAvatarScript = avatar;
            gameObject.AddComponent<PhysGrabber>().photonView = view;
        }
        return avatar;
    }

    /// <summary>
    /// The shop spawns an item from its registered prefab.
    /// </summary>
    public static GameObject Spawn(string itemName) =>
        Object.Instantiate(Items.AllItems.First(item => item.name == itemName).prefab.Prefab);

    /// <summary>
    /// The inventory bar: "Inventory Spot 1" to "Inventory Spot 3", 40 apart and centred on 0.
    /// </summary>
    private static void BuildHud()
    {
        var bar = new GameObject("Inventory UI");
        bar.AddComponent<InventoryUI>();
        for (var index = 0; index < 3; index++)
        {
            var label = (index + 1).ToString();
            var spotObject = new GameObject($"Inventory Spot {label}");
            spotObject.transform.SetParent(bar.transform);
            spotObject.transform.localPosition = new Vector3(-40f + 40f * index, -160f, 0f);
            AddChild(spotObject, "Numbers").AddComponent<TextMeshProUGUI>().text = label;
            var noItem = AddChild(spotObject, "No Item").AddComponent<TextMeshProUGUI>();
            noItem.text = label;
            AddChild(spotObject, "Battery").AddComponent<BatteryVisualLogic>().gameObject.SetActive(false);
            var spot = spotObject.AddComponent<InventorySpot>();
            spot.inventorySpotIndex = index;
            spot.noItem = noItem;
            spot.animateTheEntireObject = true;
            spot.hidePosition = new Vector2(0f, -60f);
        }
    }

    private static GameObject AddChild(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }
}
