// Stand-in for the game's own types (global namespace) that EvnoFen patches and calls. It is not the
// game: each member does the plain work that EvnoFen, the example and the tests need, and the
// methods that EvnoFen patches are kept out of inlining so that every call reaches the patch.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public static class SemiFunc
{
    public enum itemType { player_upgrade }

    public enum emojiIcon { Exclamation }

    public enum itemVolume { volume6 }

    public enum itemSecretShopType { none }

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.players.ToList();
    public static List<PlayerAvatar> PlayerGetAll() => PlayerAvatar.players.ToList();

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) =>
        PlayerAvatar.players.FirstOrDefault(player => player.photonView != null && player.photonView.ViewID == photonID);

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsArena() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.Arena;
    public static bool IsMainMenu() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.MainMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionSingleplayerGame(string saveFileName) => LoadFromMenu(saveFileName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionHostGame(string saveFileName) => LoadFromMenu(saveFileName);

    /// <summary>
    /// A transition flag left set blocks the menu's load.
    /// </summary>
    private static void LoadFromMenu(string saveFileName)
    {
        if (RunManager.instance.InTransition || string.IsNullOrEmpty(saveFileName)) return;
        StatsManager.instance.LoadGame(saveFileName);
    }
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class Item : ScriptableObject
{
    public string itemName;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.emojiIcon emojiIcon;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public Value value;
    public int minPlayerCount;
    public bool maxPurchase;
    public bool physicalItem;
    public int maxAmount;
    public int maxAmountInShop;
    public int maxPurchaseAmount;
    public bool disabled;
    public ScriptableObject colorPreset;
    public Vector3 spawnRotationOffset;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class ItemUpgrade : MonoBehaviour
{
    public UnityEvent upgradeEvent = new();
    public bool isPlayerUpgrade;
}

public class ItemToggle : MonoBehaviour
{
    private int playerTogglePhotonID;

    internal int PlayerTogglePhotonID => playerTogglePhotonID;

    /// <summary>
    /// The game's call when a player activates the item; an upgrade box then runs its event.
    /// </summary>
    public void Activate(int playerPhotonID)
    {
        playerTogglePhotonID = playerPhotonID;
        GetComponent<ItemUpgrade>()?.upgradeEvent?.Invoke();
    }
}

public class ItemEquippable : MonoBehaviour
{
    private InventorySpot _spot;
    private string _ownerSteamID;

    public void RequestEquip(int spot, int physGrabberPhotonViewID) => RPC_RequestEquip(spot, physGrabberPhotonViewID);

    /// <summary>
    /// As the host receives the request: the item goes into the spot when it is free.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID)
    {
        var spots = Inventory.instance == null ? null : Inventory.instance.Spots;
        if (_spot != null || spots == null || spotIndex < 0 || spotIndex >= spots.Count ||
            spots[spotIndex] == null || spots[spotIndex].IsOccupied()) return;
        var view = PhotonView.Find(physGrabberPhotonViewID);
        var owner = view == null ? null : view.GetComponentInParent<PlayerAvatar>();
        _ownerSteamID = SemiFunc.PlayerGetSteamID(owner ?? PlayerController.instance.playerAvatarScript);
        _spot = spots[spotIndex];
        _spot.CurrentItem = this;
        StatsManager.instance.PlayerInventoryUpdate(_ownerSteamID, name, spotIndex);
    }

    public void RequestUnequip()
    {
        if (_spot == null) return;
        _spot.CurrentItem = null;
        StatsManager.instance.PlayerInventoryUpdate(_ownerSteamID, "", _spot.inventorySpotIndex);
        _spot = null;
    }
}

/// <summary>
/// The body is empty here, while in the game this component carries the physics of an object that
/// players can grab.
/// </summary>
public class PhysGrabObject : MonoBehaviour
{
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public PhotonView photonView;
    private PhysGrabObject grabbedPhysGrabObject;

    private void Awake() => instance = this;

    public void Grab(PhysGrabObject physGrabObject)
    {
        grabbedPhysGrabObject = physGrabObject;
        grabbed = physGrabObject != null;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> players = new();
    public PhotonView photonView;
    public string steamID;
    public string playerName;

    private void Awake() => players.Add(this);
    private void Start() => Upgrades.PlayerStarted(this);
    private void OnDestroy() => players.Remove(this);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    private float InputDisableTimer;

    private void Awake() => instance = this;

    /// <summary>
    /// Here the update only counts the input-disable timer down by the frame time, while the game's
    /// player controller also moves the player from input each frame.
    /// </summary>
    private void Update()
    {
        if (InputDisableTimer > 0f) InputDisableTimer -= Time.deltaTime;
    }
}

public class SemiUI : MonoBehaviour
{
    public Vector2 showPosition;
    public Vector2 hidePosition;
    public bool animateTheEntireObject;
    public RectTransform textRectTransform;
    private Vector3 initialPosition;
    private Vector2 hidePositionCurrent;
    private Vector2 scootPosition;
    private Vector2 scootPositionStart;
    private Vector2 scootPositionPrev;
    private Vector2 scootPositionCurrent;
    private float hideTimer;
    private float showTimer;
    private float prevHideTimer;
    private float prevShowTimer;
    private float scootTimer;
    private float prevScootTimer;
    private float scootAnimationEvaluation;
    private float scootEval;

    /// <summary>
    /// For a whole-object animation the show and hide offsets become positions from the start.
    /// </summary>
    protected virtual void Start()
    {
        initialPosition = transform.localPosition;
        if (animateTheEntireObject)
        {
            var start = new Vector2(initialPosition.x, initialPosition.y);
            showPosition += start;
            hidePosition += start;
        }
        hidePositionCurrent = hidePosition;
    }

    /// <summary>
    /// Each frame this stub puts the object straight at its show or hide position. The game's
    /// SemiUI moves it there over time with its show, hide and scoot timers.
    /// </summary>
    protected virtual void Update()
    {
        if (!animateTheEntireObject) return;
        var target = hideTimer > 0f ? hidePositionCurrent : showPosition;
        transform.localPosition = new Vector3(target.x, target.y, transform.localPosition.z);
    }

    public void Show()
    {
        hideTimer = 0f;
        showTimer = 0.1f;
    }
}

public class InventoryUI : SemiUI
{
    public static InventoryUI instance;
    private List<GameObject> allChildren = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        allChildren = Enumerable.Range(0, transform.childCount).Select(index => transform.GetChild(index).gameObject).ToList();
        base.Start();
    }
}

public class InventorySpot : SemiUI
{
    public int inventorySpotIndex;
    public TextMeshProUGUI noItem;

    public ItemEquippable CurrentItem { get; internal set; }

    public bool IsOccupied() => CurrentItem != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start() => base.Start();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update() => base.Update();
}

/// <summary>
/// The body is empty here, while in the game this component draws an item's battery bars on the
/// HUD.
/// </summary>
public class BatteryVisualLogic : MonoBehaviour
{
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    private List<InventorySpot> inventorySpots = new();

    internal List<InventorySpot> Spots => inventorySpots;

    /// <summary>
    /// Takes the HUD's three vanilla spots.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (InventoryUI.instance != null)
            inventorySpots.AddRange(InventoryUI.instance.GetComponentsInChildren<InventorySpot>(true).Take(3));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetFirstFreeInventorySpotIndex()
    {
        for (var index = 0; index < 3 && index < inventorySpots.Count; index++)
        {
            if (inventorySpots[index] != null && !inventorySpots[index].IsOccupied()) return index;
        }
        return -1;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    /// <summary>
    /// The stats tables by name, each a value per Steam ID.
    /// </summary>
    public readonly Dictionary<string, Dictionary<string, int>> statsTables = new();
    public readonly List<string> saveFiles = new();
    public readonly Dictionary<(string, int), string> playerInventory = new();
    private Dictionary<string, UpgradeInfo> upgradesInfo = new();
    private bool saveFileReady;

    public class UpgradeInfo
    {
        public string displayName;
    }

    private void Awake() => instance = this;

    public Dictionary<string, int> Table(string tableName)
    {
        if (!statsTables.TryGetValue(tableName, out var table)) statsTables[tableName] = table = new Dictionary<string, int>();
        return table;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot) => playerInventory[(_steamID, spot)] = itemName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        saveFileReady = false;
        if (!saveFiles.Contains(fileName)) throw new FileNotFoundException($"There is no save named '{fileName}'.");
        saveFileReady = true;
    }

    /// <summary>
    /// One entry for each "playerUpgrade..." table, named after its upgrade.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        upgradesInfo = statsTables.Keys
            .Where(key => key.StartsWith("playerUpgrade"))
            .ToDictionary(key => key, key => new UpgradeInfo { displayName = key["playerUpgrade".Length..] });
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemNameLOGIC(string _name, int photonViewID, ItemAttributes _itemAttributes)
    {
        if (_itemAttributes == null)
        {
            var view = PhotonView.Find(photonViewID);
            _itemAttributes = view == null ? null : view.GetComponent<ItemAttributes>();
        }
        if (_itemAttributes != null) _itemAttributes.name = _name;
    }
}

public class RunManager : MonoBehaviour
{
    public const string MainMenu = "Main Menu";
    public const string Arena = "Arena";
    public static RunManager instance;
    public string levelCurrent = "Level";
    private bool restarting;
    private bool restartingDone;
    private bool waitToChangeScene;
    private bool lobbyJoin;

    internal bool InTransition => restarting || restartingDone || waitToChangeScene || lobbyJoin;

    private void Awake() => instance = this;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public float upgradeValueIncrease = 0.5f;

    private void Awake() => instance = this;

    /// <summary>
    /// Vanilla raises an upgrade's price by the shop's upgrade increase.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpgradeValueGet(float _value, Item item) => _value + _value * upgradeValueIncrease;
}

public class MainMenuOpen : MonoBehaviour
{
    /// <summary>
    /// Opening the main menu is the main menu level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (RunManager.instance != null) RunManager.instance.levelCurrent = RunManager.MainMenu;
    }
}
