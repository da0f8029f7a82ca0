/*
 * Works out each player's inventory slot count from the upgrade level and builds the extra slot UI
 * by cloning the vanilla "Inventory Spot 1" object. A count is the vanilla limit plus the level,
 * clamped between the vanilla limit and EffectiveMaximumSlots. Refreshes run as coroutines on the
 * plugin instance, and a generation counter makes every older coroutine quit once a newer request
 * starts. A refresh waits for Inventory and InventoryUI, lays out the slots, then does it again a
 * frame later and forces the new clones into their shown state. Private SemiUI animation fields
 * are written by reflection, so a clone starts with a zeroed scoot state and show and hide
 * positions placed for its own location.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;

namespace EvnoFen;

static class InventorySlotController
{
    /// <summary>
    /// Private game fields resolved by name once; the SemiUI group is the animation state that
    /// clones and moved slots need rewritten.
    /// </summary>
    private static readonly FieldInfo InventorySpotsField = AccessTools.Field(typeof(Inventory), "inventorySpots");
    private static readonly FieldInfo UiChildrenField = AccessTools.Field(typeof(InventoryUI), "allChildren");
    private static readonly FieldInfo InitialPositionField = AccessTools.Field(typeof(SemiUI), "initialPosition");
    private static readonly FieldInfo HidePositionCurrentField = AccessTools.Field(typeof(SemiUI), "hidePositionCurrent");
    private static readonly FieldInfo HideTimerField = AccessTools.Field(typeof(SemiUI), "hideTimer");
    private static readonly FieldInfo ShowTimerField = AccessTools.Field(typeof(SemiUI), "showTimer");
    private static readonly FieldInfo PreviousHideTimerField = AccessTools.Field(typeof(SemiUI), "prevHideTimer");
    private static readonly FieldInfo PreviousShowTimerField = AccessTools.Field(typeof(SemiUI), "prevShowTimer");
    private static readonly FieldInfo ScootPositionField = AccessTools.Field(typeof(SemiUI), "scootPosition");
    private static readonly FieldInfo ScootPositionStartField = AccessTools.Field(typeof(SemiUI), "scootPositionStart");
    private static readonly FieldInfo ScootPositionPreviousField = AccessTools.Field(typeof(SemiUI), "scootPositionPrev");
    private static readonly FieldInfo ScootPositionCurrentField = AccessTools.Field(typeof(SemiUI), "scootPositionCurrent");
    private static readonly FieldInfo ScootTimerField = AccessTools.Field(typeof(SemiUI), "scootTimer");
    private static readonly FieldInfo PreviousScootTimerField = AccessTools.Field(typeof(SemiUI), "prevScootTimer");
    private static readonly FieldInfo ScootAnimationEvaluationField = AccessTools.Field(typeof(SemiUI), "scootAnimationEvaluation");
    private static readonly FieldInfo ScootEvaluationField = AccessTools.Field(typeof(SemiUI), "scootEval");

    /// <summary>
    /// Horizontal distance in UI units between neighbouring slot centres.
    /// </summary>
    private const float SlotSpacing = 40f;

    /// <summary>
    /// Last upgrade level applied to the local avatar; used only when neither the avatar nor a
    /// Steam ID is available.
    /// </summary>
    private static int _localLevelHint;
    /// <summary>
    /// Incremented by each refresh request; a running refresh compares its own value against this
    /// and quits once they differ.
    /// </summary>
    private static int _refreshGeneration;

    internal static int GetSlotCount(string steamId)
    {
        // A null or empty ID, or no upgrade object, counts as level 0 and gives the vanilla count;
        // level 2 gives the vanilla limit plus 2 unless that exceeds EffectiveMaximumSlots, and a
        // negative level cannot go below the vanilla limit.
        int level = string.IsNullOrEmpty(steamId) || Plugin.SlotUpgrade == null ? 0 : Plugin.SlotUpgrade.GetLevel(steamId);
        return Mathf.Clamp(Plugin.VanillaInventorySlotLimit + level, Plugin.VanillaInventorySlotLimit, Plugin.EffectiveMaximumSlots);
    }

    /// <summary>
    /// Without an avatar, the vanilla count is returned.
    /// </summary>
    internal static int GetSlotCount(PlayerAvatar? playerAvatar) =>
        playerAvatar == null ? Plugin.VanillaInventorySlotLimit : GetSlotCount(SemiFunc.PlayerGetSteamID(playerAvatar));

    /// <summary>
    /// Sources are tried in order: the local avatar, then the Steam client ID, then the stored
    /// level hint.
    /// </summary>
    internal static int GetLocalSlotCount()
    {
        var local = PlayerController.instance?.playerAvatarScript;
        if (local != null) return GetSlotCount(local);
        try
        {
            // Any exception from the Steam client is swallowed so the hint is used instead.
            if (SteamClient.IsValid) return GetSlotCount(SteamClient.SteamId.ToString());
        }
        catch { }
        return Mathf.Clamp(Plugin.VanillaInventorySlotLimit + _localLevelHint,
            Plugin.VanillaInventorySlotLimit, Plugin.EffectiveMaximumSlots);
    }

    internal static void ApplyUpgradeLevel(PlayerAvatar? playerAvatar, int level)
    {
        // Only the local player's level changes the local UI; levels for other avatars are ignored
        // here.
        if (playerAvatar == null || playerAvatar != PlayerController.instance?.playerAvatarScript) return;
        _localLevelHint = level;
        RequestRefresh();
        Plugin.Log.LogInfo($"Applied Inventory Slot level {level}; local inventory target is {GetSlotCount(playerAvatar)} slots.");
    }

    internal static void RequestRefresh()
    {
        if (Plugin.Instance == null) return;
        // Taking the new generation before starting the coroutine makes every refresh already
        // running see a mismatch and quit.
        int generation = ++_refreshGeneration;
        Plugin.Instance.StartCoroutine(RefreshWhenReady(generation));
    }

    /// <summary>
    /// Pads the spot list with nulls up to the local count, so later code can assign extra slots by
    /// index.
    /// </summary>
    internal static void ExpandInternalListEarly(Inventory? inventory)
    {
        var spots = GetSpots(inventory);
        if (spots == null) return;
        int targetCount = GetLocalSlotCount();
        while (spots.Count < targetCount) spots.Add(null!);
    }

    internal static List<InventorySpot>? GetSpots(Inventory? inventory)
        => inventory == null ? null : InventorySpotsField.GetValue(inventory) as List<InventorySpot>;

    private static IEnumerator RefreshWhenReady(int generation)
    {
        // Waits frame by frame for both singletons, stopping early if a newer refresh replaces
        // this one.
        while (generation == _refreshGeneration && (Inventory.instance == null || InventoryUI.instance == null))
            yield return null;
        if (generation != _refreshGeneration) yield break;

        // One extra frame lets the game finish activating and slide-animating the UI parent.
        yield return null;
        if (generation != _refreshGeneration) yield break;

        // The count is read once, so both layout passes use the same number of slots.
        int targetCount = GetLocalSlotCount();
        var newlyClonedSlots = ApplyVisuals(targetCount);

        // Apply the layout again a frame later, then force newly cloned slots into
        // their shown state.
        yield return null;
        if (generation != _refreshGeneration) yield break;
        // On this second pass the clones are no longer new, so they are repositioned like started
        // slots before being forced shown.
        ApplyVisuals(targetCount);
        foreach (var clone in newlyClonedSlots) ForceSlotShown(clone);
    }

    private static List<InventorySpot> ApplyVisuals(int targetCount)
    {
        var newlyClonedSlots = new List<InventorySpot>();
        var inventory = Inventory.instance;
        var inventoryUi = InventoryUI.instance;
        var spots = GetSpots(inventory);
        if (inventory == null || inventoryUi == null || spots == null) return newlyClonedSlots;

        var uiParent = inventoryUi.transform;
        var template = uiParent.Find("Inventory Spot 1");
        if (template == null)
        {
            Plugin.Log.LogError("Could not find the vanilla 'Inventory Spot 1' UI template.");
            return newlyClonedSlots;
        }

        var childList = UiChildrenField.GetValue(inventoryUi) as List<GameObject>;
        var clonedThisPass = new HashSet<InventorySpot>();
        // Centres the row on x = 0: for 5 slots, -(5*40)/2 + 20 = -80, giving -80, -40, 0, 40 and
        // 80 for indices 0 to 4.
        float firstX = -(targetCount * SlotSpacing) / 2f + 20f;
        // Only extra indices are cloned; an existing object with the expected name is reused, so
        // repeated refreshes do not duplicate slots.
        for (int index = Plugin.VanillaInventorySlotLimit; index < targetCount; index++)
        {
            var spotTransform = uiParent.Find($"Inventory Spot {index + 1}");
            bool isNewClone = spotTransform == null;
            if (spotTransform == null)
            {
                // Clones share the template's parent, so they sit in the same UI hierarchy as the
                // vanilla slots.
                spotTransform = Object.Instantiate(template, template.parent);
                spotTransform.name = $"Inventory Spot {index + 1}";
            }

            var inventorySpot = spotTransform.GetComponent<InventorySpot>();
            if (inventorySpot == null)
            {
                Plugin.Log.LogError($"Cloned inventory slot {index + 1} has no InventorySpot component.");
                continue;
            }

            // The index is set on every pass because the key handling, the equip checks and the
            // spot list all go by it.
            inventorySpot.inventorySpotIndex = index;
            if (isNewClone)
            {
                PrepareCloneForStart(template.GetComponent<InventorySpot>(), inventorySpot, firstX + index * SlotSpacing);
                clonedThisPass.Add(inventorySpot);
                newlyClonedSlots.Add(inventorySpot);
            }
            SetKeyLabel(spotTransform, inventorySpot, index);
            spotTransform.gameObject.SetActive(true);
            while (spots.Count <= index) spots.Add(null!);
            spots[index] = inventorySpot;

            // The clone is added to InventoryUI's allChildren list once, and never added twice.
            if (childList != null && !childList.Contains(spotTransform.gameObject)) childList.Add(spotTransform.gameObject);
        }

        // Every slot up to the target is positioned, vanilla ones included, except clones made in
        // this pass, which PrepareCloneForStart has already placed.
        for (int index = 0; index < targetCount; index++)
        {
            var spotTransform = uiParent.Find($"Inventory Spot {index + 1}");
            if (spotTransform == null) continue;
            var inventorySpot = spotTransform.GetComponent<InventorySpot>();
            if (clonedThisPass.Contains(inventorySpot)) continue;
            PositionStartedSlot(inventorySpot, firstX + index * SlotSpacing);
        }
        return newlyClonedSlots;
    }

    private static void PrepareCloneForStart(InventorySpot? template, InventorySpot clone, float desiredX)
    {
        var local = clone.transform.localPosition;
        // A clone that animates its whole object takes the template's shown y; otherwise it keeps
        // its current y.
        float y = template == null || !clone.animateTheEntireObject ? local.y : template.showPosition.y;
        clone.transform.localPosition = new Vector3(desiredX, y, local.z);

        if (!clone.animateTheEntireObject && clone.textRectTransform != null && template != null)
        {
            var textLocal = clone.textRectTransform.localPosition;
            clone.textRectTransform.localPosition = new Vector3(
                template.showPosition.x, template.showPosition.y, textLocal.z);
        }
        // The template's hide-minus-show offset, so the clone hides by the same amount relative to
        // its own shown position.
        var hideOffset = template == null ? Vector2.zero : template.hidePosition - template.showPosition;

        // Uninitialized SemiUI positions are (0,0). Initialize the clone as a target
        // slot before it can compute a phantom scoot from the vanilla template.
        clone.showPosition = Vector2.zero;
        clone.hidePosition = hideOffset;
        InitialPositionField?.SetValue(clone, clone.transform.localPosition);
        HidePositionCurrentField?.SetValue(clone, hideOffset);
        ScootPositionField?.SetValue(clone, Vector2.zero);
        ScootPositionStartField?.SetValue(clone, Vector2.zero);
        ScootPositionPreviousField?.SetValue(clone, Vector2.zero);
        ScootPositionCurrentField?.SetValue(clone, Vector2.zero);
        ScootTimerField?.SetValue(clone, -123f);
        PreviousScootTimerField?.SetValue(clone, -123f);
        ScootAnimationEvaluationField?.SetValue(clone, 0f);
        ScootEvaluationField?.SetValue(clone, 0f);
    }

    private static void PositionStartedSlot(InventorySpot? slot, float desiredX)
    {
        if (slot == null) return;
        var slotTransform = slot.transform;
        // Without the reflected field, the current local position stands in for the initial one.
        var initial = InitialPositionField == null
            ? slotTransform.localPosition
            : (Vector3)InitialPositionField.GetValue(slot);
        initial.x = desiredX;
        InitialPositionField?.SetValue(slot, initial);

        // A slot that does not animate its whole object is moved directly, and its show and hide
        // positions stay as they are.
        if (!slot.animateTheEntireObject)
        {
            var local = slotTransform.localPosition;
            slotTransform.localPosition = new Vector3(desiredX, local.y, local.z);
            return;
        }

        // Example: showPosition.x of -40 and desired 0 give a delta of 40, which shifts show,
        // hide, the cached hide position and the transform by 40; a delta under 0.001 is skipped,
        // so repeat calls change nothing.
        float deltaX = desiredX - slot.showPosition.x;
        if (Mathf.Abs(deltaX) < 0.001f) return;
        slot.showPosition += new Vector2(deltaX, 0f);
        slot.hidePosition += new Vector2(deltaX, 0f);

        // SemiUI.Update uses these cached live positions rather than
        // recomputing from show/hide every frame. Shift them with the target so
        // Hide cannot animate to a stale vanilla x coordinate.
        if (HidePositionCurrentField?.GetValue(slot) is Vector2 currentHide)
            HidePositionCurrentField.SetValue(slot, currentHide + new Vector2(deltaX, 0f));

        var current = slotTransform.localPosition;
        slotTransform.localPosition = new Vector3(current.x + deltaX, current.y, current.z);
    }

    /// <summary>
    /// Called once per new clone, after the second layout pass.
    /// </summary>
    private static void ForceSlotShown(InventorySpot? slot)
    {
        if (slot == null) return;
        slot.Show();
        // Also collapse the hide timers and park the animated position at
        // showPosition so the clone appears at once.
        HidePositionCurrentField?.SetValue(slot, slot.showPosition);
        // The hide timers are zeroed and the show timers set to a positive value.
        HideTimerField?.SetValue(slot, 0f);
        ShowTimerField?.SetValue(slot, 0.1f);
        PreviousHideTimerField?.SetValue(slot, 0f);
        PreviousShowTimerField?.SetValue(slot, 0.1f);
        var shownPosition = slot.showPosition;
        // Whole-object slots are moved to showPosition; the others move only their text rect.
        if (slot.animateTheEntireObject)
            slot.transform.localPosition = new Vector3(shownPosition.x, shownPosition.y, slot.transform.localPosition.z);
        else if (slot.textRectTransform != null)
            slot.textRectTransform.localPosition = new Vector3(shownPosition.x, shownPosition.y, slot.textRectTransform.localPosition.z);
    }

    private static void SetKeyLabel(Transform slotTransform, InventorySpot slot, int index)
    {
        // Index 9 is labelled "0", matching its key; every other index shows index + 1.
        var label = index == 9 ? "0" : (index + 1).ToString();
        var numbers = slotTransform.Find("Numbers")?.GetComponent<TextMeshProUGUI>();
        if (numbers != null) numbers.text = label;
        // The empty-slot text shows the same key label.
        if (slot.noItem != null) slot.noItem.text = label;
    }
}
