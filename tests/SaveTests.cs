/*
 * Tests the save-loading patch and the stats display name. SaveTests starts on the main menu with
 * one known save. Loading from there clears stale scene-change and lobby flags, while an empty
 * name or a non-menu level leaves them alone. A failing load is logged and rethrown. The upgrade
 * is shown as "Inventory Slots" in the stats.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvnoFen.Tests;

public class SaveTests
{
    /// <summary>
    /// RunManager's private flags are set and read through reflection so the tests can check them.
    /// </summary>
    private static void SetFlag(string flag, bool value) =>
        AccessTools.Field(typeof(RunManager), flag).SetValue(RunManager.instance, value);

    private static bool Flag(string flag) => (bool)AccessTools.Field(typeof(RunManager), flag).GetValue(RunManager.instance);

    private static bool SaveReady => (bool)AccessTools.Field(typeof(StatsManager), "saveFileReady").GetValue(StatsManager.instance);

    private static void StartOnTheMainMenu()
    {
        Host.Start();
        StatsManager.instance.saveFiles.Add("Save 1");
        // Opening the main menu and running a frame puts the game in the state that the save patch
        // expects.
        new GameObject("Main Menu").AddComponent<MainMenuOpen>();
        Frames.Run();
    }

    [Fact]
    public void ABlockedSaveLoadsFromTheMainMenu()
    {
        StartOnTheMainMenu();
        // A stale scene-change flag normally blocks the load; the patch clears it first.
        SetFlag("waitToChangeScene", true);

        SemiFunc.MenuActionSingleplayerGame("Save 1");

        Assert.True(SaveReady);
        Assert.False(Flag("waitToChangeScene"));
        Assert.Equal(1, Host.Logged("Cleared stale main-menu transition state before loading save 'Save 1'."));
        Assert.Equal(1, Host.Logged("Loaded save data 'Save 1'. Ready=True."));
    }

    [Fact]
    public void WithoutASaveNameOrOffTheMainMenuTheFlagsStay()
    {
        StartOnTheMainMenu();
        SetFlag("lobbyJoin", true);

        // An empty save name leaves lobbyJoin set.
        SemiFunc.MenuActionHostGame("");
        Assert.True(Flag("lobbyJoin"));

        // Away from the main menu the flag also stays and no save is loaded, even with a valid
        // name.
        RunManager.instance.levelCurrent = "Level";
        SemiFunc.MenuActionHostGame("Save 1");
        Assert.True(Flag("lobbyJoin"));
        Assert.False(SaveReady);
    }

    [Fact]
    public void AFailingLoadIsLoggedAndStillFails()
    {
        StartOnTheMainMenu();

        // The exception still reaches the caller after its failure line is logged.
        Assert.Throws<FileNotFoundException>(() => SemiFunc.MenuActionSingleplayerGame("Missing"));
        Assert.Equal(1, Host.Logged("Save data load 'Missing' failed"));
    }

    [Fact]
    public void TheStatsNameTheUpgradeInventorySlots()
    {
        Host.Start();

        StatsManager.instance.RunStartStats();

        var upgradesInfo = (Dictionary<string, StatsManager.UpgradeInfo>)AccessTools.Field(typeof(StatsManager), "upgradesInfo").GetValue(StatsManager.instance);
        // The upgrade's stats entry gets its own display name, and vanilla entries keep theirs.
        Assert.Equal("Inventory Slots", upgradesInfo["playerUpgrade" + Plugin.UpgradeId].displayName);
        Assert.Equal("Health", upgradesInfo["playerUpgradeHealth"].displayName);
    }
}
