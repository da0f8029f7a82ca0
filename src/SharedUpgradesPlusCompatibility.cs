using System.Collections;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace EvnoFen
{
    // SharedUpgradesPlus is optional. When "Allow Team Upgrades" is on, this plugin already grants
    // each current player one level, so this Postfix flips only the matching result, leaving every
    // other answer untouched.
    internal static class SharedUpgradesPlusCompatibility
    {
        private const string PluginGuid = "Vippy.SharedUpgradesPlus";
        private const string CompatibilityTypeName =
            "SharedUpgradesPlus.Services.CompatibilityService";
        private static bool _installed;

        internal static IEnumerator InstallWhenReady(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
            {
                yield break;
            }

            // Retries once per frame for up to 120 frames; the _installed check keeps a second
            // call from patching twice.
            for (var attempt = 0; attempt < 120 && !_installed; attempt++)
            {
                // The type is looked up by name so there is no compile-time dependency on
                // SharedUpgradesPlus.
                var compatibilityType = AccessTools.TypeByName(CompatibilityTypeName);
                var method = compatibilityType == null
                    ? null
                    : AccessTools.Method(compatibilityType, "IsSharedByMoreUpgrades");
                if (method != null)
                {
                    var overrideMethod = AccessTools.Method(
                        typeof(SharedUpgradesPlusCompatibility),
                        nameof(OverrideDoubleShareCheck));
                    harmony.Patch(method, postfix: new HarmonyMethod(overrideMethod));
                    _installed = true;
                    Plugin.Log.LogInfo(
                        "SharedUpgradesPlus compatibility enabled: InventorySlot will not be distributed twice when Allow Team Upgrades is on.");
                    yield break;
                }
                yield return null;
            }

            if (!_installed)
            {
                Plugin.Log.LogWarning(
                    "SharedUpgradesPlus is installed, but its double-share compatibility hook could not be found.");
            }
        }

        // __result already contains SharedUpgradesPlus's answer. Only override its matching check;
        // every other upgrade keeps its original result.
        private static void OverrideDoubleShareCheck(string upgradeKey, ref bool __result)
        {
            if (!Plugin.TeamUpgradesEnabled || string.IsNullOrEmpty(upgradeKey))
            {
                return;
            }

            // Matched by suffix, case-insensitively, so a key carrying a prefix in front of the
            // upgrade ID still matches.
            if (upgradeKey.EndsWith(
                    Plugin.UpgradeId,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                // Reporting "already shared" keeps SharedUpgradesPlus from granting levels on top
                // of the ones the team grant already gave.
                __result = true;
            }
        }
    }
}
