/*
 * For this mod's item only, the store price becomes the ceiling of the passed value (for example
 * 6250.3 becomes 6251), and the original method is skipped.
 */
using HarmonyLib;
using UnityEngine;

namespace EvnoFen
{
    [HarmonyPatch(typeof(ShopManager), "UpgradeValueGet")]
    internal static class UpgradePricePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(float _value, Item item, ref float __result)
        {
            if (item == null || item.name != UpgradeItemFactory.AssetName)
            {
                return true;
            }
            __result = Mathf.Ceil(_value);
            return false;
        }
    }
}
