/*
 * Helpers that every test class uses to prepare a fresh game, load EvnoFen, set saved levels, find
 * HUD slots and create or equip items. Build must run before Load: it switches to a new temporary
 * folder and writes any config there first, so the plugin binds that file when it loads. Start
 * runs both steps, and StartAtLevel saves a level between them. Because the helpers change the
 * working directory and shared singletons, parallel test runs are turned off for the whole
 * assembly.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EvnoFen;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoFen.Tests;

/// <summary>
/// Drives the stand-in game for the tests: a fresh game folder and build, then EvnoFen's load.
/// </summary>
static class Host
{
    /// <summary>
    /// Each call changes to a new temporary folder, so config files and saves from one test never
    /// reach the next.
    /// </summary>
    internal static void Build(string config = null, bool withVanillaUpgrade = true)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("evnofen").FullName);
        if (config != null)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText($"BepInEx/config/{Plugin.PluginGuid}.cfg", config);
        }
        // The vanilla upgrade is created by default. Passing false leaves the box without the
        // template it copies.
        GameHost.Build(withVanillaUpgrade);
    }

    internal static void Load()
    {
        Chainloader.Load(typeof(Plugin));
        // Five frames let the plugin finish its startup work before the test asserts.
        Frames.Run(5);
    }

    internal static void Start(string config = null, bool withVanillaUpgrade = true)
    {
        Build(config, withVanillaUpgrade);
        Load();
    }

    /// <summary>
    /// Starts with a saved level for the local player, so the level applies when its avatar starts.
    /// </summary>
    internal static void StartAtLevel(int level, string config = null)
    {
        Build(config);
        SetLevel(GameHost.LocalPlayer.steamID, level);
        Load();
    }

    /// <summary>
    /// Counts every log line that contains the text, so tests can assert that a message appeared
    /// exactly once or not at all.
    /// </summary>
    internal static int Logged(string text) => ManualLogSource.Lines.Count(line => line.Contains(text));

    /// <summary>
    /// Writes straight into the upgrade's stats table under the key "playerUpgrade" plus the
    /// upgrade id. Tests use it to set levels before or after loading.
    /// </summary>
    internal static void SetLevel(string steamId, int level) =>
        StatsManager.instance.Table("playerUpgrade" + Plugin.UpgradeId)[steamId] = level;

    /// <summary>
    /// Slot numbers start at 1, matching the "Inventory Spot N" object names. Returns null when
    /// that spot does not exist.
    /// </summary>
    internal static InventorySpot Slot(int number) =>
        InventoryUI.instance.transform.Find($"Inventory Spot {number}")?.GetComponent<InventorySpot>();

    internal static ItemEquippable Item(string name)
    {
        var item = new GameObject(name);
        item.AddComponent<ItemAttributes>();
        item.AddComponent<PhysGrabObject>();
        // A bare object with the three components needed for equipping, grabbing and naming.
        return item.AddComponent<ItemEquippable>();
    }

    internal static ItemEquippable Equip(string name, int spot)
    {
        var item = Item(name);
        // The spot index here starts at 0, so spot 3 is the fourth slot on the HUD.
        item.RequestEquip(spot, GameHost.LocalPlayer.photonView.ViewID);
        return item;
    }

    /// <summary>
    /// Presses the key and runs one frame so the key handler sees the press.
    /// </summary>
    internal static void Press(KeyControl key)
    {
        key.Press();
        Frames.Run();
    }
}
