/*
 * Tests how the upgrade box hands out levels. Each test starts the game through Host, spawns the
 * box with Activate and reads saved levels back through Plugin.SlotUpgrade. The tests cover a
 * single activator, team upgrades with duplicate, capped and Steam-less players, an unknown
 * activator, and how SharedUpgradesPlus classifies the upgrade.
 */
using Photon.Pun;
using SharedUpgradesPlus;
using SharedUpgradesPlus.Services;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace EvnoFen.Tests;

public class BoxTests
{
    /// <summary>
    /// Spawns a fresh box and activates it for the given photon view ID. The five frames give the
    /// box time to apply the level before the test reads it.
    /// </summary>
    private static void Activate(int playerPhotonID)
    {
        GameHost.Spawn("EvnoFen").GetComponent<ItemToggle>().Activate(playerPhotonID);
        Frames.Run(5);
    }

    /// <summary>
    /// Reads the level saved for the Steam ID. An ID with no saved level gives 0, as the asserts on
    /// fresh players show.
    /// </summary>
    private static int Level(string steamId) => Plugin.SlotUpgrade.GetLevel(steamId);

    [Fact]
    public void AnActivatedBoxGivesTheActivatingPlayerOneLevel()
    {
        Host.Start();
        GameHost.AddPlayer("2", "Other", 2);

        Activate(GameHost.LocalPlayer.photonView.ViewID);

        // Without team upgrades, only the activator gains a level. The fourth slot then exists,
        // because the three base slots plus one level make four.
        Assert.Equal((1, 0), (Level(GameHost.LocalPlayer.steamID), Level("2")));
        Assert.NotNull(Host.Slot(4));
    }

    [Fact]
    public void ATeamUpgradeGivesEachCurrentPlayerBelowTheCapOneLevelOnce()
    {
        Host.Start("[Upgrade]\nAllow Team Upgrades = true\n");
        var remote = GameHost.AddPlayer("2", "Remote", 2);
        // This second entry reuses Steam ID "2". The asserts show that ID still gains only one
        // level, not two.
        GameHost.AddPlayer("2", "Remote listed again", 3);
        GameHost.AddPlayer("3", "Capped", 4);
        GameHost.AddPlayer("", "No Steam", 5);
        // Level 3 is already at the cap: three base slots plus three levels reach the 6-slot
        // maximum, so this player is skipped and stays at 3.
        Host.SetLevel("3", 3);

        Activate(GameHost.LocalPlayer.photonView.ViewID);
        Assert.Equal((1, 1, 3), (Level(GameHost.LocalPlayer.steamID), Level("2"), Level("3")));
        // The count of 2 covers the local player and Steam ID "2". The duplicate entry, the capped
        // player and the player with an empty Steam ID are not counted.
        Assert.Equal(1, Host.Logged("granted one level to 2 current player(s), capped at 6 slots."));

        // Once the game is in a room, a second activation, this time by the remote player, leaves
        // both levels where the first one put them.
        PhotonNetwork.InRoom = true;
        Activate(remote.photonView.ViewID);
        Assert.Equal((1, 1), (Level(GameHost.LocalPlayer.steamID), Level("2")));
    }

    [Fact]
    public void AnUnknownActivatorGivesNobodyALevel()
    {
        Host.Start("[Upgrade]\nAllow Team Upgrades = true\n");

        Activate(99);

        // An unresolved photon ID is logged once and grants no level to anyone, even with team
        // upgrades on.
        Assert.Equal(1, Host.Logged("Could not apply the shared EvnoFen: player photon ID 99 was not found."));
        Assert.Equal(0, Level(GameHost.LocalPlayer.steamID));
    }

    [Fact]
    public void SharedUpgradesPlusSeesThisUpgradeSharedOnlyWithTeamUpgradesOn()
    {
        Host.Build();
        // SharedUpgradesPlus is loaded before EvnoFen so that its compatibility check can see the
        // upgrade key that EvnoFen registers.
        Chainloader.Load(typeof(SharedUpgradesPlusPlugin));
        Host.Load();
        var key = "playerUpgrade" + Plugin.UpgradeId;

        Assert.False(CompatibilityService.IsSharedByMoreUpgrades(key));
        Plugin.Instance.AllowTeamUpgrades.Value = true;
        Assert.True(CompatibilityService.IsSharedByMoreUpgrades(key));
        // The sharing flag applies only to this upgrade's key; the vanilla Health upgrade is not
        // reported as shared.
        Assert.False(CompatibilityService.IsSharedByMoreUpgrades("playerUpgradeHealth"));
    }
}
