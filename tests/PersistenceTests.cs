/*
 * Tests that an item kept in an extra slot returns to that slot when the next level spawns it
 * under the same name. The record survives only if the slot was still within the player's count,
 * the item was not unequipped, the main menu was not opened in between, and the item was not
 * equipped while this client was in a room without being master.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace EvnoFen.Tests;

public class PersistenceTests
{
    /// <summary>
    /// The next level spawns an item and names it.
    /// </summary>
    private static ItemEquippable Named(string name)
    {
        // The "(Clone)" suffix matches a freshly spawned object; naming it through
        // SetItemNameLOGIC is what triggers the restore.
        var item = Host.Item(name + "(Clone)");
        PunManager.instance.SetItemNameLOGIC(name, 0, item.GetComponent<ItemAttributes>());
        return item;
    }

    [Fact]
    public void AnItemInAnExtraSlotIsEquippedThereAgainInTheNextLevel()
    {
        Host.StartAtLevel(1);
        // Destroying the equipped item ends the level without unequipping it, so its slot stays
        // recorded.
        Object.Destroy(Host.Equip("Item Gun", 3).gameObject);

        var next = Named("Item Gun");

        Assert.Same(next, Host.Slot(4).CurrentItem);
    }

    [Fact]
    public void ForgottenOrUnrecordedSlotsAreNotRestored()
    {
        Host.StartAtLevel(2);
        Object.Destroy(Host.Equip("Item Uncovered", 4).gameObject);
        // When the level drops to 1, slot 5 is beyond the count, so nothing is restored and no
        // rejection is logged.
        Host.SetLevel(GameHost.LocalPlayer.steamID, 1);
        Named("Item Uncovered");
        Assert.False(Host.Slot(5).IsOccupied());
        Assert.Equal(0, Host.Logged("Rejected inventory slot"));
        // Raising the level again does not bring the skipped record back.
        Host.SetLevel(GameHost.LocalPlayer.steamID, 2);
        Named("Item Uncovered");
        Assert.False(Host.Slot(5).IsOccupied());

        // An unequipped item leaves no record, so it is not restored.
        Host.Equip("Item Dropped", 3).RequestUnequip();
        Named("Item Dropped");
        Assert.False(Host.Slot(4).IsOccupied());

        Object.Destroy(Host.Equip("Item Before Menu", 3).gameObject);
        // Opening the main menu clears the records.
        new GameObject("Main Menu").AddComponent<MainMenuOpen>();
        Frames.Run();
        Named("Item Before Menu");
        Assert.False(Host.Slot(4).IsOccupied());

        // The item is equipped while in a room but not yet as master, so the later spawn as master
        // does not restore it.
        PhotonNetwork.InRoom = true;
        Object.Destroy(Host.Equip("Item On A Client", 3).gameObject);
        PhotonNetwork.IsMasterClient = true;
        Named("Item On A Client");
        Assert.False(Host.Slot(4).IsOccupied());
    }
}
