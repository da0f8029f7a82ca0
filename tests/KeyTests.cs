/*
 * Tests the number keys for extra slots and the server-side checks on equip requests. Keys 4 to 6
 * move the held item into or out of the matching slot. They stop working past the slot count, in
 * the arena, and while input is disabled. The free-slot search and equip requests from other
 * players are limited to each player's own slot count.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine.InputSystem;
using Xunit;

namespace EvnoFen.Tests;

public class KeyTests
{
    /// <summary>
    /// Creates an item and puts it in the local grabber, so a number key has something to equip.
    /// </summary>
    private static ItemEquippable Hold(string name)
    {
        var item = Host.Item(name);
        PhysGrabber.instance.Grab(item.GetComponent<PhysGrabObject>());
        return item;
    }

    [Fact]
    public void KeyFourEquipsTheHeldItemIntoTheFourthSlotAndUnequipsIt()
    {
        Host.StartAtLevel(1);
        var item = Hold("Item Gun");

        Host.Press(Keyboard.current.digit4Key);
        Assert.Same(item, Host.Slot(4).CurrentItem);

        // Pressing the same key again while the slot is filled takes the item back out.
        Host.Press(Keyboard.current.digit4Key);
        Assert.Null(Host.Slot(4).CurrentItem);
    }

    [Fact]
    public void KeysDoNothingPastTheSlotCountInTheArenaOrWithInputDisabled()
    {
        Host.StartAtLevel(2);
        // Level 2 would give five slots, but the cap of 4 makes key 5 do nothing.
        Plugin.Instance.MaximumSlots.Value = 4;
        var item = Hold("Item Gun");

        Host.Press(Keyboard.current.digit5Key);
        Assert.Null(Host.Slot(5).CurrentItem);

        // In the arena the number keys are ignored.
        RunManager.instance.levelCurrent = RunManager.Arena;
        Host.Press(Keyboard.current.digit4Key);
        Assert.Null(Host.Slot(4).CurrentItem);

        RunManager.instance.levelCurrent = "Level";
        // A positive input-disable timer blocks the key. Once the timer is reset to 0, the same
        // press works.
        AccessTools.Field(typeof(PlayerController), "InputDisableTimer").SetValue(PlayerController.instance, 1f);
        Host.Press(Keyboard.current.digit4Key);
        Assert.Null(Host.Slot(4).CurrentItem);

        AccessTools.Field(typeof(PlayerController), "InputDisableTimer").SetValue(PlayerController.instance, 0f);
        Host.Press(Keyboard.current.digit4Key);
        Assert.Same(item, Host.Slot(4).CurrentItem);
    }

    [Fact]
    public void TheFreeSlotSearchCoversTheLocalSlotsAndSkipsPlaceholders()
    {
        Host.StartAtLevel(2);
        for (var spot = 0; spot < 3; spot++) Host.Equip("Item " + spot, spot);
        // A null entry in the spot list stands for a placeholder and is skipped. The three filled
        // base slots are also skipped, so the search returns index 4.
        InventorySlotController.GetSpots(Inventory.instance)[3] = null;

        Assert.Equal(4, Inventory.instance.GetFirstFreeInventorySpotIndex());

        Host.Equip("Item 4", 4);
        // Once index 4 is filled, all five slots at level 2 are used and the search returns -1.
        Assert.Equal(-1, Inventory.instance.GetFirstFreeInventorySpotIndex());
    }

    [Fact]
    public void AnExtraSlotRequestPassesOnlyWithinTheRequestersOwnCount()
    {
        Host.StartAtLevel(2);
        Host.SetLevel("2", 1);
        GameHost.AddPlayer("2", "Remote", 2);

        // Outside a room, ID -1 resolves to the local player. Index 5 is the sixth slot, one past
        // the five that level 2 allows, so the request is rejected and logged.
        Host.Item("Too far").RequestEquip(5, -1);
        Assert.Equal(1, Host.Logged("Rejected inventory slot 6 for local player; allowed slot count is 5."));

        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
        var vanilla = Host.Item("Vanilla");
        // Base slots, index 0 to 2, are not checked, so even an unknown requester can use them.
        vanilla.RequestEquip(0, 99);
        Assert.Same(vanilla, Host.Slot(1).CurrentItem);

        // For an extra slot, an unknown requester is rejected.
        Host.Item("Unknown").RequestEquip(3, 99);
        Assert.Equal(1, Host.Logged("Rejected inventory slot 4: requesting player could not be resolved."));
        Assert.Null(Host.Slot(4).CurrentItem);

        // The remote player's level 1 allows four slots. Index 4 (slot 5) is refused and index 3
        // (slot 4) is accepted.
        Host.Item("Remote's fifth").RequestEquip(4, 2);
        Assert.Equal(1, Host.Logged("Rejected inventory slot 5 for Remote; allowed slot count is 4."));
        var remoteFourth = Host.Item("Remote's fourth");
        remoteFourth.RequestEquip(3, 2);
        Assert.Same(remoteFourth, Host.Slot(4).CurrentItem);
    }
}
