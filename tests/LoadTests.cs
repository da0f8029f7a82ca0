/*
 * Tests plugin loading: the default config file, clamping of edited values, the upgrade
 * registration and price behaviour with and without the deprecated ExtraInventorySlotUpgrade, a
 * warning for a fixed-count slot mod, refusal to load without REPOLib, and removal of patches and
 * handlers when the plugin is destroyed.
 */
using System.IO;
using BepInEx.Bootstrap;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace EvnoFen.Tests;

public class LoadTests
{
    [Fact]
    public void LoadBindsTheConfigRegistersTheUpgradeAndPatches()
    {
        Host.Start();

        // The config file is named after the plugin GUID, so its contents show the sections,
        // defaults and allowed values that the plugin binds.
        var config = File.ReadAllText("BepInEx/config/syrirel.extrainventoryslotupgrade.cfg");
        foreach (var line in new[]
        {
            "[Shop]", "Minimum Price = 25000", "Maximum Price = 30000", "Max Amount In Shop = 1",
            "# Acceptable values: 25000, 26000, 27000, 28000, 29000, 30000", "# Acceptable value range: From 1 to 4",
            "[Upgrade]", "Maximum Slots = 6", "# Acceptable value range: From 4 to 6", "Allow Team Upgrades = false",
            "## Maximum usable inventory slots. Slots 4-6 use keys 4-6.",
        })
        {
            Assert.Contains(line, config);
        }
        // After a normal load, registering the upgrade id again gives null.
        Assert.Null(Upgrades.RegisterUpgrade(Plugin.UpgradeId, null, null, null));
        // On this item the vanilla price increase is removed: 6250.4 only rounds up to 6251.
        Assert.Equal(6251f, ShopManager.instance.UpgradeValueGet(6250.4f, Plugin.UpgradeItemData));
        Assert.Equal(1, Host.Logged("EvnoFen initialized. Waiting for the vanilla upgrade prefab."));

        Host.Build();
        // Marks the deprecated mod as installed before the next load.
        Chainloader.PluginInfos["extrainventoryslotupgrade"] = new PluginInfo();
        Host.Load();
        Assert.Equal(1, Host.Logged("The deprecated ExtraInventorySlotUpgrade is also installed."));
        // With the deprecated mod present, the id can still be registered here. The item also gets
        // the vanilla increase: 6250.4 times 1.5 gives 9375.6.
        Assert.NotNull(Upgrades.RegisterUpgrade(Plugin.UpgradeId, null, null, null));
        Assert.Equal(9375.6f, ShopManager.instance.UpgradeValueGet(6250.4f, Plugin.UpgradeItemData), 2);
    }

    [Fact]
    public void EditedValuesAreKeptInsideTheirRangeOrList()
    {
        // 27500 is not one of the listed prices, so the price falls back to 25000. The value 9 is
        // clamped to the top of its range, 4, and 2 is raised to the minimum of 4.
        Host.Start("[Shop]\nMinimum Price = 27500\nMax Amount In Shop = 9\n[Upgrade]\nMaximum Slots = 2\nAllow Team Upgrades = true\n");

        Assert.Equal("25000", Plugin.Instance.MinimumPrice.Value);
        Assert.Equal(4, Plugin.Instance.MaxAmountInShop.Value);
        Assert.Equal(4, Plugin.Instance.MaximumSlots.Value);
        Assert.True(Plugin.Instance.AllowTeamUpgrades.Value);
        // The clamped value is also written back to the file.
        Assert.Contains("Maximum Slots = 4", File.ReadAllText($"BepInEx/config/{Plugin.PluginGuid}.cfg"));
    }

    [Fact]
    public void AFixedCountSlotModOnlyWarnsAndMissingREPOLibRefusesTheLoad()
    {
        Host.Build();
        Chainloader.PluginInfos["com.hiarlyscripter.bagexpander"] = new PluginInfo();
        Host.Load();
        Assert.Equal(1, Host.Logged("A fixed-count inventory slot mod is also loaded."));
        // The fixed-count slot mod only causes a warning; initialization still runs.
        Assert.Equal(1, Host.Logged("EvnoFen initialized."));

        Host.Build();
        Chainloader.PluginInfos.Remove("REPOLib");
        // Without REPOLib the chainloader refuses the plugin and returns null instead of an
        // instance.
        Assert.Null(Chainloader.Load(typeof(Plugin)));
        Assert.Equal(1, Host.Logged("missing dependencies: REPOLib"));
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatchesAndHandlers()
    {
        Host.Start();
        var plugin = Plugin.Instance;

        Object.Destroy(plugin);
        // This config change comes after destruction, so no handler applies it: the maximum amount
        // stays 3 (six slots minus the three base slots).
        plugin.MaximumSlots.Value = 4;

        // With the patch removed, the vanilla 1.5 price increase applies to this item again.
        Assert.Equal(9375.6f, ShopManager.instance.UpgradeValueGet(6250.4f, Plugin.UpgradeItemData), 2);
        Assert.Equal(3, Plugin.UpgradeItemData.maxAmount);
    }
}
