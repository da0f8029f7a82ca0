/*
 * Entry point of the mod. Awake binds the shop and upgrade settings, builds the upgrade's Item
 * data and registers it with REPOLib as a player upgrade. It then applies the assembly's Harmony
 * patches and starts two coroutines: one installs an optional compatibility hook, the other
 * registers the item prefab once the vanilla template exists. Other classes read the settings
 * through the static Effective* and TeamUpgradesEnabled properties, which clamp or parse the raw
 * values and fall back to defaults while Instance is null. Each config change rewrites the shared
 * UpgradeItemData through UpgradeItemFactory.ApplyConfiguredValues.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace EvnoFen
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(RepoLibGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "syrirel.extrainventoryslotupgrade";
        public const string PluginName = "EvnoFen";
        public const string PluginVersion = "1.0.0";
        public const string RepoLibGuid = "REPOLib";
        public const string UpgradeId = "LanmezaExtraInventorySlot";
        /// <summary>
        /// Every slot limit is an offset from this base, so a configurable maximum of 4 to 6 slots
        /// means 1 to 3 upgrade levels.
        /// </summary>
        public const int BaseSlotCount = 3;
        internal const int VanillaInventorySlotLimit = BaseSlotCount;
        public const int MinimumConfigurablePrice = 25000;
        public const int MaximumConfigurablePrice = 30000;
        public const int PriceStep = 1000;
        public const float VanillaShopValueMultiplier = 4f;

        /// <summary>
        /// Built from the constants when the type loads: "25000", "26000" up to "30000", six
        /// strings that serve as the accepted list for both price settings.
        /// </summary>
        internal static readonly string[] PriceOptions = BuildPriceOptions();

        internal static Plugin Instance { get; private set; }
        internal static PlayerUpgrade SlotUpgrade { get; private set; }
        internal static Item UpgradeItemData { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Prices are string settings restricted by an AcceptableValueList of PriceOptions, and
        /// ParseConfiguredPrice turns them back into rounded floats.
        /// </summary>
        internal ConfigEntry<string> MinimumPrice { get; private set; }
        internal ConfigEntry<string> MaximumPrice { get; private set; }
        internal ConfigEntry<int> MaximumSlots { get; private set; }
        internal ConfigEntry<int> MaxAmountInShop { get; private set; }
        internal ConfigEntry<bool> AllowTeamUpgrades { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The default is formatted with InvariantCulture so it matches a PriceOptions string
            // exactly on any locale.
            MinimumPrice = Config.Bind(
                "Shop",
                "Minimum Price",
                MinimumConfigurablePrice.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                new ConfigDescription(
                    "Minimum displayed shop price. The arrows change it in 1,000-dollar steps.",
                    new AcceptableValueList<string>(PriceOptions)));
            MaximumPrice = Config.Bind(
                "Shop",
                "Maximum Price",
                MaximumConfigurablePrice.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                new ConfigDescription(
                    "Maximum displayed shop price. The arrows change it in 1,000-dollar steps. Values below Minimum Price use Minimum Price.",
                    new AcceptableValueList<string>(PriceOptions)));
            MaxAmountInShop = Config.Bind(
                "Shop",
                "Max Amount In Shop",
                1,
                new ConfigDescription(
                    "Maximum number of EvnoFen boxes that can appear in one shop.",
                    new AcceptableValueRange<int>(1, 4)));
            MaximumSlots = Config.Bind(
                "Upgrade",
                "Maximum Slots",
                BaseSlotCount + 3,
                new ConfigDescription(
                    "Maximum usable inventory slots. Slots 4-6 use keys 4-6.",
                    new AcceptableValueRange<int>(BaseSlotCount + 1, BaseSlotCount + 3)));
            AllowTeamUpgrades = Config.Bind(
                "Upgrade",
                "Allow Team Upgrades",
                false,
                "Whether activating the upgrade grants one inventory slot to every current player instead of only the player using it. All players should use the same setting.");

            // Returns after the settings are bound but before the item is created, the upgrade is
            // registered or anything is patched, so none of this plugin's boxes or patches become
            // active.
            if (Chainloader.PluginInfos.ContainsKey("extrainventoryslotupgrade"))
            {
                Logger.LogError("The deprecated ExtraInventorySlotUpgrade is also installed. Disable it to prevent duplicate upgrade boxes and inventory patches.");
                return;
            }

            // The item must exist before the SettingChanged handlers are attached, because each
            // handler rewrites UpgradeItemData in place.
            UpgradeItemData = UpgradeItemFactory.CreateItemData();
            MinimumPrice.SettingChanged += OnItemConfigurationChanged;
            MaximumPrice.SettingChanged += OnItemConfigurationChanged;
            MaxAmountInShop.SettingChanged += OnItemConfigurationChanged;
            MaximumSlots.SettingChanged += OnMaximumSlotsChanged;
            SlotUpgrade = Upgrades.RegisterUpgrade(
                UpgradeId,
                UpgradeItemData,
                InventorySlotController.ApplyUpgradeLevel,
                InventorySlotController.ApplyUpgradeLevel);
            // On failure nothing is patched and no coroutine starts, although the config handlers
            // stay attached.
            if (SlotUpgrade == null)
            {
                Logger.LogError($"Could not register REPOLib upgrade '{UpgradeId}'. The plugin will not continue.");
                return;
            }

            // The plugin GUID is used as the Harmony id, which lets OnDestroy's UnpatchAll remove
            // only the patches made under that id.
            _harmony = new Harmony(PluginGuid);
            // PatchAll applies the attribute-marked classes in this assembly. The compatibility
            // patch is not attribute-based and is applied later by the coroutine.
            _harmony.PatchAll();
            StartCoroutine(SharedUpgradesPlusCompatibility.InstallWhenReady(_harmony));
            StartCoroutine(UpgradeItemFactory.RegisterPrefabWhenReady());

            if (Chainloader.PluginInfos.ContainsKey("nickklmao.moreinventoryslots") ||
                Chainloader.PluginInfos.ContainsKey("com.hiarlyscripter.bagexpander"))
            {
                Logger.LogWarning("A fixed-count inventory slot mod is also loaded. Disable it to avoid duplicate UI and competing slot limits.");
            }

            Logger.LogInfo($"{PluginName} initialized. Waiting for the vanilla upgrade prefab.");
        }

        /// <summary>
        /// Removing a handler that was never added does nothing, so this also works after either
        /// early return in Awake, and _harmony is null when patching never happened.
        /// </summary>
        private void OnDestroy()
        {
            if (MinimumPrice != null)
            {
                MinimumPrice.SettingChanged -= OnItemConfigurationChanged;
            }
            if (MaximumPrice != null)
            {
                MaximumPrice.SettingChanged -= OnItemConfigurationChanged;
            }
            if (MaxAmountInShop != null)
            {
                MaxAmountInShop.SettingChanged -= OnItemConfigurationChanged;
            }
            if (MaximumSlots != null)
            {
                MaximumSlots.SettingChanged -= OnMaximumSlotsChanged;
            }
            _harmony?.UnpatchAll(PluginGuid);
            // Clears the static reference only if it still points at this instance.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnItemConfigurationChanged(object sender, EventArgs args)
        {
            UpgradeItemFactory.ApplyConfiguredValues(UpgradeItemData);
        }

        /// <summary>
        /// A new slot cap changes both the item's purchase limits and the live inventory, so both
        /// are refreshed.
        /// </summary>
        private void OnMaximumSlotsChanged(object sender, EventArgs args)
        {
            UpgradeItemFactory.ApplyConfiguredValues(UpgradeItemData);
            InventorySlotController.RequestRefresh();
        }

        /// <summary>
        /// Clamped to 4..6 even if the config file holds another number. With no Instance the
        /// default of 6 applies, which gives 3 upgrade levels.
        /// </summary>
        internal static int EffectiveMaximumSlots =>
            Mathf.Clamp(
                Instance?.MaximumSlots.Value ?? 6,
                BaseSlotCount + 1,
                BaseSlotCount + 3);

        internal static bool TeamUpgradesEnabled =>
            Instance?.AllowTeamUpgrades.Value ?? false;

        /// <summary>
        /// Example: a stored "27400" parses to 27400, stays inside 25000..30000 and rounds to
        /// 27000.
        /// </summary>
        internal static float EffectiveMinimumPrice =>
            ParseConfiguredPrice(Instance?.MinimumPrice.Value, MinimumConfigurablePrice);

        /// <summary>
        /// Raised to at least the effective minimum, so a maximum of 26000 with a minimum of 28000
        /// yields 28000. The upper bound is 30000.
        /// </summary>
        internal static float EffectiveMaximumPrice =>
            Mathf.Clamp(
                ParseConfiguredPrice(Instance?.MaximumPrice.Value, MinimumConfigurablePrice),
                EffectiveMinimumPrice,
                MaximumConfigurablePrice);

        private static string[] BuildPriceOptions()
        {
            var values = new System.Collections.Generic.List<string>();
            for (
                var price = MinimumConfigurablePrice;
                price <= MaximumConfigurablePrice;
                price += PriceStep)
            {
                values.Add(price.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            }
            return values.ToArray();
        }

        /// <summary>
        /// Null or unparseable input uses the fallback. The value is then clamped to 25000..30000
        /// and rounded to the nearest 1,000.
        /// </summary>
        private static float ParseConfiguredPrice(string rawValue, int fallback)
        {
            if (!float.TryParse(
                    rawValue,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var value))
            {
                value = fallback;
            }
            value = Mathf.Clamp(
                value,
                MinimumConfigurablePrice,
                MaximumConfigurablePrice);
            return Mathf.Round(value / PriceStep) * PriceStep;
        }
    }
}
