/*
 * Harmony patches that make inventory slots beyond the vanilla limit usable. When Inventory wakes,
 * its spot list is padded to the local slot count, and InventoryUI.Start queues a UI refresh that
 * clones the extra slots. For extra spots, the patches show the battery icon at once and handle
 * digit keys 4 through 0 before vanilla Update runs. They also replace the first-free-spot search
 * so it covers the local count. Equip requests for extra slots are rejected when the requesting
 * player's count is too low. Private PlayerController and PhysGrabber fields are read by
 * reflection, and every count comes from InventorySlotController.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;

namespace EvnoFen;

[HarmonyPatch]
static class InventoryPatches
{
    /// <summary>
    /// Resolved by name once; a field that is not found stays null, and its uses below guard with
    /// ?. for that case.
    /// </summary>
    private static readonly FieldInfo InputDisableTimerField = AccessTools.Field(
        typeof(PlayerController), "InputDisableTimer");
    private static readonly FieldInfo GrabbedPhysObjectField = AccessTools.Field(
        typeof(PhysGrabber), "grabbedPhysGrabObject");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Inventory), "Awake")]
    private static void InventoryAwakePostfix(Inventory __instance)
    {
        // Prepare the internal spot list before Awake builds PhysGrabber's child
        // list in InventorySpot.Update; otherwise cloned spots are unreachable.
        InventorySlotController.ExpandInternalListEarly(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryUI), "Start")]
    private static void InventoryUiStartPostfix()
    {
        // Defer into InventoryUI lifetime so stopped Start methods cannot strand cloned slots.
        InventorySlotController.RequestRefresh();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventorySpot), "Start")]
    private static void InventorySpotStartPrefix(InventorySpot __instance)
    {
        int slotIndex = __instance.inventorySpotIndex;
        // Vanilla spots already show their icon, so only extra spots are changed.
        if (slotIndex < Plugin.VanillaInventorySlotLimit) return;

        // BatteryVisualLogic normally waits for the first highlight to show its icon.
        // That leaves cloned utility slots empty until focused; show/hide only its presentational child.
        var battery = __instance.GetComponentInChildren<BatteryVisualLogic>(true);
        if (battery != null)
        {
            battery.gameObject.SetActive(true);
        }
        else
        {
            Plugin.Log.LogError($"Inventory slot {slotIndex + 1} has no BatteryVisualLogic child.");
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventorySpot), "Update")]
    private static void InventorySpotUpdatePrefix(InventorySpot __instance)
    {
        int slotIndex = __instance.inventorySpotIndex;
        // Only extra spots that the local player owns handle keys; spots above the count stay
        // inert.
        if (slotIndex < Plugin.VanillaInventorySlotLimit ||
            slotIndex >= InventorySlotController.GetLocalSlotCount()) return;

        // Handle the digit key of an extra slot before the vanilla spot code runs.
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard == null) return;
        // Index 3 maps to the 4 key, and so on up to index 9, which maps to the 0 key; any higher
        // index gets no key.
        var key = slotIndex switch
        {
            3 => keyboard.digit4Key,
            4 => keyboard.digit5Key,
            5 => keyboard.digit6Key,
            6 => keyboard.digit7Key,
            7 => keyboard.digit8Key,
            8 => keyboard.digit9Key,
            9 => keyboard.digit0Key,
            _ => null
        };
        // The key press is ignored in the arena, without a local player controller, or while the
        // input-disable timer is running.
        if (key == null || !key.wasPressedThisFrame || SemiFunc.RunIsArena() ||
            PlayerController.instance == null || IsPlayerInputDisabled()) return;

        // Pressing the key of an occupied slot unequips its item, so the same key toggles.
        if (__instance.IsOccupied())
        {
            __instance.CurrentItem?.RequestUnequip();
            return;
        }

        var grabber = PhysGrabber.instance;
        // The grabbed object is read only while the grabber reports holding something.
        var grabbed = grabber != null && grabber.grabbed
            ? GrabbedPhysObjectField?.GetValue(grabber) as PhysGrabObject
            : null;
        var equippable = grabbed?.GetComponent<ItemEquippable>();
        if (equippable != null)
        {
            // With no PhotonView, -1 is sent as the grabber view ID.
            int grabberViewId = grabber.photonView != null ? grabber.photonView.ViewID : -1;
            equippable.RequestEquip(slotIndex, grabberViewId);
        }
    }

    private static bool IsPlayerInputDisabled()
    {
        object? timer = InputDisableTimerField?.GetValue(PlayerController.instance);
        // Input counts as disabled only when the field holds a float above zero; a missing field
        // or any other value counts as enabled.
        return timer is float seconds && seconds > 0f;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Inventory), "GetFirstFreeInventorySpotIndex")]
    private static bool FirstFreeSpotPrefix(Inventory __instance, ref int __result)
    {
        // Entries may be null where ExpandInternalListEarly padded the list and no UI slot has
        // been cloned yet; those are skipped.
        var spots = InventorySlotController.GetSpots(__instance);
        // Capping by the list length keeps the loop in range when the list is shorter than the
        // count, e.g. count 6 with 4 entries checks indices 0 to 3.
        int limit = Math.Min(InventorySlotController.GetLocalSlotCount(), spots?.Count ?? 0);
        for (int index = 0; index < limit; index++)
        {
            var spot = spots[index];
            if (spot != null && !spot.IsOccupied())
            {
                __result = index;
                // Returning false skips the vanilla method, so only this search decides the
                // result.
                return false;
            }
        }
        // -1 reports that no free spot exists.
        __result = -1;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
    private static bool ValidateRequestedSlot(int spotIndex, int physGrabberPhotonViewID)
    {
        // Vanilla slot indices pass straight on to the original RPC.
        if (spotIndex < Plugin.VanillaInventorySlotLimit) return true;

        int allowedSlots;
        string playerName;
        if (!SemiFunc.IsMultiplayer())
        {
            allowedSlots = InventorySlotController.GetLocalSlotCount();
            playerName = "local player";
        }
        else
        {
            // The player is found from the grabber's view, with the PlayerAvatar either on that
            // object or on a parent.
            var view = PhotonView.Find(physGrabberPhotonViewID);
            var avatar = view?.GetComponent<PlayerAvatar>()
                      ?? view?.GetComponentInParent<PlayerAvatar>();
            if (avatar == null)
            {
                Plugin.Log.LogWarning($"Rejected inventory slot {spotIndex + 1}: requesting player could not be resolved.");
                return false;
            }
            allowedSlots = InventorySlotController.GetSlotCount(avatar);
            playerName = SemiFunc.PlayerGetName(avatar);
        }

        // Indices are zero-based, so with 5 allowed slots indices 0 to 4 pass; index 5 is rejected
        // and logged as slot 6.
        bool allowed = spotIndex < allowedSlots;
        if (!allowed) Plugin.Log.LogWarning(
            $"Rejected inventory slot {spotIndex + 1} for {playerName}; allowed slot count is {allowedSlots}.");
        return allowed;
    }
}
