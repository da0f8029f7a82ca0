/*
 * Tests the shop item that EvnoFen builds from the vanilla health upgrade. The item is a renamed
 * copy under an inactive parent, with its own upgrade id, bridge component and decal texture,
 * while the original is left unchanged. Config prices divided by 4 set its value range, and the
 * slot cap sets how many can be bought. Changes made while running are reapplied, and a missing
 * template is waited for with a single warning.
 */
using System.Linq;
using System.Reflection;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace EvnoFen.Tests;

public class ShopTests
{
    /// <summary>
    /// Reads the texture name of the first material on the first renderer, including inactive ones.
    /// </summary>
    private static string TextureName(GameObject prefab) =>
        prefab.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0].mainTexture.name;

    [Fact]
    public void TheBoxIsACopyOfTheVanillaPrefabWithItsDecalAndConfiguredPrice()
    {
        Host.Start();

        var item = Items.AllItems.Single(known => known.name == "EvnoFen");
        var prefab = item.prefab.Prefab;
        Assert.Equal("EvnoFen", prefab.name);
        // The copy sits under an inactive parent, which keeps the prefab itself from running in
        // the scene.
        Assert.False(prefab.transform.parent.gameObject.activeSelf);
        Assert.Same(item, prefab.GetComponent<ItemAttributes>().item);
        Assert.Equal(Plugin.UpgradeId, typeof(REPOLibItemUpgrade)
            .GetField("_upgradeId", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(prefab.GetComponent<REPOLibItemUpgrade>()));
        Assert.NotNull(prefab.GetComponent<UpgradeBoxBridge>());
        Assert.Equal("EvnoFen_Albedo", TextureName(prefab));
        // Only the copy gets the new texture; the vanilla prefab keeps its own.
        Assert.Equal("Upgrade_Health_Albedo", TextureName(Items.AllItems.Single(known => known.name == GameHost.VanillaUpgradeName).prefab.Prefab));
        // Prices from 25000 to 30000, divided by 4, give 6250 to 7500. The six-slot cap minus
        // three base slots gives 3.
        Assert.Equal((6250f, 7500f, 3, 3, 1), (item.value.valueMin, item.value.valueMax, item.maxAmount, item.maxPurchaseAmount, item.maxAmountInShop));
        Assert.Equal(6251f, ShopManager.instance.UpgradeValueGet(6250.4f, item));
    }

    [Fact]
    public void AMaximumBelowTheMinimumCollapsesAndOtherItemsKeepTheVanillaIncrease()
    {
        Host.Start("[Shop]\nMinimum Price = 28000\nMaximum Price = 26000\n");

        // A maximum below the minimum collapses to the minimum: 28000 divided by 4 gives 7000 for
        // both.
        Assert.Equal((7000f, 7000f), (Plugin.UpgradeItemData.value.valueMin, Plugin.UpgradeItemData.value.valueMax));
        // Other upgrades keep the vanilla increase: 1000 becomes 1500.
        Assert.Equal(1500f, ShopManager.instance.UpgradeValueGet(1000f, Items.AllItems.Single(known => known.name == GameHost.VanillaUpgradeName)));
    }

    [Fact]
    public void ConfigChangesWhileRunningReapplyTheValues()
    {
        Host.Start();

        Plugin.Instance.MinimumPrice.Value = "27000";
        Plugin.Instance.MaximumPrice.Value = "29000";
        Plugin.Instance.MaxAmountInShop.Value = 3;
        Plugin.Instance.MaximumSlots.Value = 5;

        var item = Plugin.UpgradeItemData;
        // Reapplied: 27000 and 29000 divided by 4 give 6750 and 7250, and five slots minus three
        // gives 2.
        Assert.Equal((6750f, 7250f, 2, 2, 3), (item.value.valueMin, item.value.valueMax, item.maxAmount, item.maxPurchaseAmount, item.maxAmountInShop));
    }

    [Fact]
    public void WithoutTheTemplateItKeepsWaitingAndWarnsOnce()
    {
        Host.Start(withVanillaUpgrade: false);

        // Many frames pass without the template, yet the warning is logged only once and no item
        // is registered.
        Frames.Run(3000);
        Assert.Equal(1, Host.Logged("Still waiting for vanilla prefab 'Item Upgrade Player Health'."));
        Assert.DoesNotContain(Items.AllItems, known => known.name == "EvnoFen");

        GameHost.AddVanillaUpgrade();
        // When the template appears later, the item is registered within a few frames.
        Frames.Run(20);
        Assert.Contains(Items.AllItems, known => known.name == "EvnoFen");
    }
}
