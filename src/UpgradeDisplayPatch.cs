/*
 * Runs after StatsManager.RunStartStats and writes this upgrade's display name into the private
 * upgradesInfo dictionary.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EvnoFen
{
    // Restores the intended player-facing name for this upgrade's stats entry.
    [HarmonyPatch(typeof(StatsManager), "RunStartStats")]
    internal static class UpgradeDisplayPatch
    {
        private static readonly FieldInfo UpgradesInfoField =
            AccessTools.Field(typeof(StatsManager), "upgradesInfo");

        [HarmonyPostfix]
        private static void AddDisplayName(StatsManager __instance)
        {
            var upgradesInfo = UpgradesInfoField.GetValue(__instance) as Dictionary<string, StatsManager.UpgradeInfo>;
            if (upgradesInfo == null)
            {
                return;
            }

            // The key is "playerUpgrade" followed by the upgrade id. The indexer adds the entry or
            // overwrites one that is already there.
            upgradesInfo[$"playerUpgrade{Plugin.UpgradeId}"] =
                new StatsManager.UpgradeInfo { displayName = "Inventory Slots" };
        }
    }
}
