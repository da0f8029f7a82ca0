/*
 * On the host or in single player, remembers which item each player had in each inventory slot
 * past the vanilla limit, and puts the item back into that slot when it reappears. A postfix on
 * StatsManager.PlayerInventoryUpdate records a hash of each item name by Steam ID and slot. A
 * postfix on PunManager.SetItemNameLOGIC looks for that hash among the players present, requests
 * the equip and removes the entry. Entries also go when a slot is reported empty, when the slot
 * exceeds the player's current count, and all at once when the main menu opens.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;

namespace EvnoFen;

[HarmonyPatch]
static class ExtraSlotPersistence
{
    // Hashes of the item names held in extra slots, per player and slot.
    private static readonly Dictionary<string, Dictionary<int, int>> EquippedItems = new();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StatsManager), "PlayerInventoryUpdate")]
    private static void TrackExtraSlot(string _steamID, string itemName, int spot)
    {
        // Clients skip tracking, and so do vanilla slots.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || spot < Plugin.VanillaInventorySlotLimit) return;

        // A null or empty item name means the slot was emptied, so any remembered item for it is
        // forgotten.
        if (string.IsNullOrEmpty(itemName))
        {
            Erase(_steamID, spot);
            return;
        }

        // A slot beyond the player's own count is not recorded.
        if (spot >= InventorySlotController.GetSlotCount(_steamID)) return;
        if (!EquippedItems.TryGetValue(_steamID, out var playerSlots))
        {
            playerSlots = new Dictionary<int, int>();
            EquippedItems[_steamID] = playerSlots;
        }
        // Only the hash is stored, so any name with the same hash also matches during restore.
        playerSlots[spot] = itemName.GetHashCode();
    }

    // Use vanilla's LOGIC name RPC as the safe restore boundary: StatsManager
    // has already loaded, assigned the displaced item, and rebuilt its avatar
    // item list. Only then is it valid to ask ItemEquippable to grab/equip it.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PunManager), "SetItemNameLOGIC",
                  new[] { typeof(string), typeof(int), typeof(ItemAttributes) })]
    private static void RestoreExtraSlot(string _name, int photonViewID, ItemAttributes _itemAttributes)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        var attributes = _itemAttributes;
        if (attributes == null && SemiFunc.IsMultiplayer())
        {
            var view = PhotonView.Find(photonViewID);
            attributes = view?.GetComponent<ItemAttributes>();
        }
        var equippable = attributes?.GetComponent<ItemEquippable>();
        if (equippable == null) return;

        // Players are searched in list order; the first player whose remembered slot matches this
        // hash gets the item, and the search stops there.
        int nameHash = _name.GetHashCode();
        foreach (var avatar in SemiFunc.PlayerGetList())
        {
            string steamId = SemiFunc.PlayerGetSteamID(avatar);
            if (!EquippedItems.TryGetValue(steamId, out var playerSlots)) continue;

            // FirstOrDefault yields a default pair when nothing matches, so the next line compares
            // the value again.
            var match = playerSlots.FirstOrDefault(pair => pair.Value == nameHash);
            if (match.Value != nameHash) continue;

            int slot = match.Key;
            // If the player's upgrade level has dropped since the slot was recorded, the entry is
            // discarded instead of equipping into a slot they no longer have.
            if (slot >= InventorySlotController.GetSlotCount(steamId))
            {
                Erase(steamId, slot);
                return;
            }

            // In single player no avatar view ID is passed and -1 is used instead.
            int viewId = SemiFunc.IsMultiplayer() ? avatar.photonView.ViewID : -1;
            equippable.RequestEquip(slot, viewId);
            Erase(steamId, slot);
            return;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MainMenuOpen), "Start")]
    private static void ClearOnMainMenu()
    {
        EquippedItems.Clear();
    }

    /// <summary>
    /// Removes one slot entry and drops the player's dictionary once it is empty, so an absent key
    /// means nothing is remembered for that player.
    /// </summary>
    private static void Erase(string steamId, int slot)
    {
        if (!EquippedItems.TryGetValue(steamId, out var playerSlots)) return;
        playerSlots.Remove(slot);
        if (playerSlots.Count == 0) EquippedItems.Remove(steamId);
    }
}
