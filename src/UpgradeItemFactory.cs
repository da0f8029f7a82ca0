/*
 * Builds and maintains the upgrade's Item data, and registers a box prefab cloned from the vanilla
 * health upgrade. CreateItemData makes the Item once, and ApplyConfiguredValues rewrites its price
 * range and amount limits from the current settings whenever they change. RegisterPrefabWhenReady
 * polls REPOLib's item list until the template exists. It then copies some template fields onto
 * the Item, clones and reskins the template's prefab, links the clone to the shared Item and
 * UpgradeBoxBridge, and registers it.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Events;

namespace EvnoFen
{
    internal static class UpgradeItemFactory
    {
        internal const string AssetName = "EvnoFen";
        internal const string DisplayName = "EvnoFen";
        private const string VanillaTemplateName = "Item Upgrade Player Health";
        /// <summary>
        /// Inactive holder kept across scene loads; the cloned prefab lives under it.
        /// </summary>
        private static GameObject _prefabRoot;

        internal static Item CreateItemData()
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = AssetName;
            item.itemName = DisplayName;
            item.description = "Adds one inventory slot.";
            item.itemType = SemiFunc.itemType.player_upgrade;
            item.emojiIcon = SemiFunc.emojiIcon.Exclamation;
            item.itemVolume = SemiFunc.itemVolume.volume6;
            item.value = ScriptableObject.CreateInstance<Value>();
            item.minPlayerCount = 1;
            item.maxPurchase = true;
            item.physicalItem = true;
            // Vanilla multiplies the stored value by 4 in the store, so the stored range is the
            // configured displayed price range divided by 4.
            ApplyConfiguredValues(item);
            return item;
        }

        internal static void ApplyConfiguredValues(Item item)
        {
            if (item == null)
            {
                return;
            }
            if (item.value == null)
            {
                item.value = ScriptableObject.CreateInstance<Value>();
            }

            var maximumSlotUpgrades = Plugin.EffectiveMaximumSlots - Plugin.BaseSlotCount;
            // With the default settings, 25000 / 4 = 6250 and 30000 / 4 = 7500 are stored, which
            // the store shows as 25000 to 30000.
            item.value.valueMin = Plugin.EffectiveMinimumPrice / Plugin.VanillaShopValueMultiplier;
            item.value.valueMax = Plugin.EffectiveMaximumPrice / Plugin.VanillaShopValueMultiplier;
            // Both purchase limits equal the number of upgrade levels, which is Maximum Slots
            // minus 3, for example 3 for 6 slots.
            item.maxAmount = maximumSlotUpgrades;
            // Clamped to the same 1..4 range as the setting, and 1 when no plugin instance exists.
            item.maxAmountInShop = Mathf.Clamp(
                Plugin.Instance?.MaxAmountInShop.Value ?? 1,
                1,
                4);
            item.maxPurchaseAmount = maximumSlotUpgrades;
        }

        internal static IEnumerator RegisterPrefabWhenReady()
        {
            Item template = null;
            var waits = 0;
            while (template == null)
            {
                template = Items.AllItems.FirstOrDefault(item =>
                    item != null
                    && item.name == VanillaTemplateName
                    && item.prefab != null
                    && item.prefab.Prefab != null);
                if (template == null)
                {
                    // The warning is logged once, after 120 polls at 0.25 s each (about 30 s), and
                    // polling continues after it.
                    if (++waits == 120)
                    {
                        Plugin.Log.LogWarning($"Still waiting for vanilla prefab '{VanillaTemplateName}'. Registration will keep retrying.");
                    }
                    yield return new WaitForSeconds(0.25f);
                }
            }

            // Overwrites the emoji icon and volume set in CreateItemData with the template's
            // values.
            CopyTemplateMetadata(template, Plugin.UpgradeItemData);
            _prefabRoot = new GameObject("EvnoFen - Registered Prefabs");
            // Because the root is inactive, the clone under it is inactive in the hierarchy and
            // its components do not wake, so it only serves as the source for spawned copies.
            _prefabRoot.SetActive(false);
            Object.DontDestroyOnLoad(_prefabRoot);

            var prefab = Object.Instantiate(template.prefab.Prefab, _prefabRoot.transform, false);
            prefab.name = AssetName;
            UpgradeDecal.Apply(prefab);
            var attributes = prefab.GetComponent<ItemAttributes>();
            var upgrade = prefab.GetComponent<ItemUpgrade>();
            var toggle = prefab.GetComponent<ItemToggle>();
            // On failure the root is destroyed along with the clone under it, and no item is
            // registered.
            if (attributes == null || upgrade == null || toggle == null)
            {
                Plugin.Log.LogError("The vanilla health-upgrade prefab no longer has the expected ItemAttributes, ItemUpgrade, and ItemToggle components.");
                Object.Destroy(_prefabRoot);
                _prefabRoot = null;
                yield break;
            }

            attributes.item = Plugin.UpgradeItemData;
            upgrade.isPlayerUpgrade = true;
            // A new event drops whatever the template's upgrade event held, and UpgradeBoxBridge
            // fills it on each spawned box.
            upgrade.upgradeEvent = new UnityEvent();
            var repoLibUpgrade = prefab.GetComponent<REPOLibItemUpgrade>();
            if (repoLibUpgrade == null)
            {
                repoLibUpgrade = prefab.AddComponent<REPOLibItemUpgrade>();
            }
            // The id is set on the prefab here, and UpgradeBoxBridge sets it again on every
            // spawned instance.
            typeof(REPOLibItemUpgrade)
                .GetField("_upgradeId", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(repoLibUpgrade, Plugin.UpgradeId);
            if (prefab.GetComponent<UpgradeBoxBridge>() == null)
            {
                prefab.AddComponent<UpgradeBoxBridge>();
            }
            if (Items.RegisterItem(attributes) == null)
            {
                Plugin.Log.LogError("REPOLib rejected the EvnoFen item prefab.");
                yield break;
            }
            Plugin.Log.LogInfo(
                $"Registered '{Plugin.UpgradeItemData.itemName}' from vanilla prefab '{VanillaTemplateName}' " +
                $"with a displayed price range of {Plugin.EffectiveMinimumPrice:0}-" +
                $"{Plugin.EffectiveMaximumPrice:0}.");
        }

        private static void CopyTemplateMetadata(Item source, Item destination)
        {
            destination.disabled = false;
            destination.itemType = SemiFunc.itemType.player_upgrade;
            destination.emojiIcon = source.emojiIcon;
            destination.itemVolume = source.itemVolume;
            destination.itemSecretShopType = source.itemSecretShopType;
            destination.colorPreset = source.colorPreset;
            destination.spawnRotationOffset = source.spawnRotationOffset;
            destination.physicalItem = source.physicalItem;
        }
    }
}
