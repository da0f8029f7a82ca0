// Stand-in for REPOLib, the game's modding library: its plug-in, the upgrade registry with levels
// kept per Steam ID in the stats, the item registry and the upgrade box's component. It is not
// REPOLib: it holds only what EvnoFen, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "1.0.0")]
    public sealed class REPOLibPlugin : BaseUnityPlugin
    {
    }
}

namespace REPOLib.Modules
{
    public sealed class PlayerUpgrade
    {
        private readonly Action<PlayerAvatar, int> _startAction;
        private readonly Action<PlayerAvatar, int> _upgradeAction;

        internal PlayerUpgrade(string upgradeId, Action<PlayerAvatar, int> startAction, Action<PlayerAvatar, int> upgradeAction)
        {
            UpgradeId = upgradeId;
            _startAction = startAction;
            _upgradeAction = upgradeAction;
        }

        public string UpgradeId { get; }

        private Dictionary<string, int> Levels => StatsManager.instance.Table("playerUpgrade" + UpgradeId);

        public int GetLevel(string steamId) => Levels.TryGetValue(steamId, out var level) ? level : 0;

        public int AddLevel(PlayerAvatar player, int amount = 1)
        {
            var steamId = SemiFunc.PlayerGetSteamID(player);
            var level = Levels[steamId] = GetLevel(steamId) + amount;
            _upgradeAction?.Invoke(player, level);
            return level;
        }

        internal void PlayerStarted(PlayerAvatar player) =>
            _startAction?.Invoke(player, GetLevel(SemiFunc.PlayerGetSteamID(player)));
    }

    public static class Upgrades
    {
        internal static readonly Dictionary<string, PlayerUpgrade> Registered = new();

        public static PlayerUpgrade RegisterUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> startAction, Action<PlayerAvatar, int> upgradeAction)
        {
            if (Registered.ContainsKey(upgradeId)) return null;
            StatsManager.instance.Table("playerUpgrade" + upgradeId);
            return Registered[upgradeId] = new PlayerUpgrade(upgradeId, startAction, upgradeAction);
        }

        /// <summary>
        /// Called when a player avatar starts in a level: each upgrade's start action gets its level.
        /// </summary>
        internal static void PlayerStarted(PlayerAvatar player)
        {
            foreach (var upgrade in Registered.Values.ToList()) upgrade.PlayerStarted(player);
        }
    }

    public static class Items
    {
        /// <summary>
        /// The game's items: the vanilla ones that the host adds, and the registered ones.
        /// </summary>
        public static readonly List<Item> AllItems = new();

        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            var item = itemAttributes == null ? null : itemAttributes.item;
            if (item == null || AllItems.Any(known => known.name == item.name)) return null;
            item.prefab = new PrefabRef { Prefab = itemAttributes.gameObject };
            AllItems.Add(item);
            return item;
        }
    }

    public class REPOLibItemUpgrade : MonoBehaviour
    {
        private string _upgradeId;

        /// <summary>
        /// Gives one level to the player who activated the box.
        /// </summary>
        public void Upgrade()
        {
            var toggle = GetComponent<ItemToggle>();
            var player = toggle == null ? null : SemiFunc.PlayerAvatarGetFromPhotonID(toggle.PlayerTogglePhotonID);
            if (player != null && _upgradeId != null && Upgrades.Registered.TryGetValue(_upgradeId, out var upgrade))
                upgrade.AddLevel(player, 1);
        }
    }
}
