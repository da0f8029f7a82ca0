/*
 * Tests the inventory HUD row that grows with the local player's level. The tests check slot
 * numbering, positions, battery visuals, membership in the inventory's own lists, the Maximum
 * Slots cap, and that other players' levels are ignored. Every check reads the HUD through
 * Host.Slot and InventorySlotController.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EvnoFen.Tests;

public class HudTests
{
    /// <summary>
    /// The horizontal position of a slot; the tests use it to check that the row is centred.
    /// </summary>
    private static float X(int number) => Host.Slot(number).transform.localPosition.x;

    [Fact]
    public void ASavedLevelOfTwoShowsFiveNumberedSlotsInACentredRow()
    {
        // Level 2 on top of three base slots gives five slots.
        Host.StartAtLevel(2);

        var spots = InventorySlotController.GetSpots(Inventory.instance);
        var children = (List<GameObject>)AccessTools.Field(typeof(InventoryUI), "allChildren").GetValue(InventoryUI.instance);
        for (var number = 1; number <= 5; number++)
        {
            var slot = Host.Slot(number);
            Assert.Equal(number.ToString(), slot.transform.Find("Numbers").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(number.ToString(), slot.noItem.text);
            // Slots are 40 apart and centred on 0. For five slots, the formula gives -80, -40, 0,
            // 40 and 80.
            Assert.Equal(-120f + 40f * number, X(number), 3);
            // The added spots sit in the inventory's own spot list and child list, in order, so
            // vanilla code that walks those lists also reaches them.
            Assert.Same(slot, spots[number - 1]);
            Assert.Contains(slot.gameObject, children);
        }
        Assert.True(Host.Slot(4).GetComponentInChildren<BatteryVisualLogic>(true).gameObject.activeSelf);
        Assert.True(Host.Slot(5).GetComponentInChildren<BatteryVisualLogic>(true).gameObject.activeSelf);
        Assert.Null(Host.Slot(6));
    }

    [Fact]
    public void MaximumSlotsCapsTheRowAlsoWhenChangedWhileRunning()
    {
        Host.StartAtLevel(3, "[Upgrade]\nMaximum Slots = 5\n");
        Assert.NotNull(Host.Slot(5));
        Assert.Null(Host.Slot(6));

        // Lowering the cap while the game runs shrinks the row within a few frames. The four
        // remaining slots are re-centred at -60, -20, 20 and 60.
        Plugin.Instance.MaximumSlots.Value = 4;
        Frames.Run(5);
        Assert.Equal((-60f, -20f, 20f, 60f), (X(1), X(2), X(3), X(4)));
    }

    [Fact]
    public void AnotherPlayersLevelLeavesTheLocalHudAlone()
    {
        Host.Start();

        Plugin.SlotUpgrade.AddLevel(GameHost.AddPlayer("2", "Remote", 2), 2);
        Frames.Run(5);

        Assert.Null(Host.Slot(4));
        // With three slots the row starts at -40, the same as the base layout.
        Assert.Equal(-40f, X(1));
        // With no local avatar, the local slot count falls back to 3 and ignores the remote
        // player's level.
        PlayerController.instance.playerAvatarScript = null;
        Assert.Equal(3, InventorySlotController.GetLocalSlotCount());
    }

    [Fact]
    public void TheLevelHintServesBeforeTheLocalAvatarExists()
    {
        Host.Start();
        Plugin.SlotUpgrade.AddLevel(GameHost.LocalPlayer, 2);
        PlayerController.instance.playerAvatarScript = null;

        // A new inventory made after the level rose, while no avatar exists, is still given 5
        // spots from the recorded local level.
        var nextLevelInventory = new GameObject("Inventory").AddComponent<Inventory>();

        Assert.Equal(5, InventorySlotController.GetSpots(nextLevelInventory).Count);
    }
}
