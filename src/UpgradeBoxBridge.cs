/*
 * Sits on each spawned upgrade box and replaces the box's upgrade event with ApplyUpgrade. Without
 * team upgrades it defers to REPOLibItemUpgrade.Upgrade. With team upgrades, the client that owns
 * the activating player's avatar walks all current players and adds one level to each Steam ID
 * that is below the level cap.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Events;

namespace EvnoFen
{
    // When team upgrades are enabled, activating one box grants every current player one level,
    // capped at the configured maximum. Otherwise only the activating player is upgraded.
    internal sealed class UpgradeBoxBridge : MonoBehaviour
    {
        private static readonly FieldInfo UpgradeIdField =
            AccessTools.Field(typeof(REPOLibItemUpgrade), "_upgradeId");
        private static readonly FieldInfo TogglePlayerPhotonIdField =
            AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
        private ItemToggle _itemToggle;
        private REPOLibItemUpgrade _repoLibUpgrade;

        /// <summary>
        /// The listener is attached only when every component and reflected field is present, so
        /// ApplyUpgrade can use them without null checks.
        /// </summary>
        private void Awake()
        {
            var itemUpgrade = GetComponent<ItemUpgrade>();
            _itemToggle = GetComponent<ItemToggle>();
            _repoLibUpgrade = GetComponent<REPOLibItemUpgrade>();
            if (itemUpgrade == null || _itemToggle == null || _repoLibUpgrade == null ||
                UpgradeIdField == null || TogglePlayerPhotonIdField == null)
            {
                Plugin.Log.LogError("Spawned EvnoFen is missing its upgrade components.");
                return;
            }

            // Stamps the upgrade id on each spawned instance as well as on the prefab.
            UpgradeIdField.SetValue(_repoLibUpgrade, Plugin.UpgradeId);
            itemUpgrade.upgradeEvent ??= new UnityEvent();
            itemUpgrade.upgradeEvent.RemoveAllListeners();
            itemUpgrade.upgradeEvent.AddListener(ApplyUpgrade);
        }

        private void ApplyUpgrade()
        {
            if (!Plugin.TeamUpgradesEnabled)
            {
                _repoLibUpgrade.Upgrade();
                return;
            }

            var activatorPhotonId = (int)TogglePlayerPhotonIdField.GetValue(_itemToggle);
            var activator = SemiFunc.PlayerAvatarGetFromPhotonID(activatorPhotonId);
            if (activator == null)
            {
                Plugin.Log.LogError(
                    $"Could not apply the shared EvnoFen: player photon ID {activatorPhotonId} was not found.");
                return;
            }
            // In multiplayer, only the client whose own view is the activator's continues, so
            // other clients running this handler add no levels. Single-player skips this check.
            if (SemiFunc.IsMultiplayer() &&
                (activator.photonView == null || !activator.photonView.IsMine))
            {
                return;
            }

            // Levels allowed on top of the base slots, for example 6 slots gives 3.
            var maximumSlotUpgrades = Plugin.EffectiveMaximumSlots - Plugin.BaseSlotCount;
            var granted = 0;
            var processedSteamIds = new HashSet<string>();
            foreach (var recipient in SemiFunc.PlayerGetAll())
            {
                if (recipient == null)
                {
                    continue;
                }
                var steamId = SemiFunc.PlayerGetSteamID(recipient);
                // HashSet.Add returns false for a Steam ID already seen, so a player listed twice
                // gets only one level. Players with no ID, or already at the cap, are skipped and
                // not counted in granted.
                if (string.IsNullOrEmpty(steamId) ||
                    !processedSteamIds.Add(steamId) ||
                    Plugin.SlotUpgrade.GetLevel(steamId) >= maximumSlotUpgrades)
                {
                    continue;
                }
                Plugin.SlotUpgrade.AddLevel(recipient, 1);
                granted++;
            }
            Plugin.Log.LogInfo(
                $"Shared EvnoFen activated by {SemiFunc.PlayerGetName(activator)}; " +
                $"granted one level to {granted} current player(s), capped at {Plugin.EffectiveMaximumSlots} slots.");
        }
    }
}
