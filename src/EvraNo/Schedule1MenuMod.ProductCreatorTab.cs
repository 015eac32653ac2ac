/*
 * Draws the Product Creator tab of the mod's IMGUI menu on every GUI pass. The editor's choices
 * (base product, quality, packaging, addictiveness, quantity and effects) live in instance fields,
 * so they persist between frames. Buttons change those fields directly and pass the real work to
 * CreateAndGiveCustomProduct, SaveCurrentCreatorPreset, LoadCreatorPresetIntoEditor,
 * SpawnSavedCreatorPreset and SaveCreatorPresets. Saved presets are loaded on demand, then listed
 * in a scroll view where each can be loaded, spawned, have its quantity cycled or be deleted. The
 * Shrooms base, index 6, is greyed out and blocked whenever IsUglyMenuMultiplayerSession returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppFishNet.Serializing;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Properties;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Quests;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {

        private string quantity = "10";

        // Product creator state
        private int creatorDrugIndex = 0;
        /// <summary>
        /// Index into CreatorQualityNames. The Quality stepper wraps it, so it stays within 0 to 3.
        /// </summary>
        private int creatorQualityIndex = 0;
        /// <summary>
        /// The minus and plus buttons keep this between 1 and 99.
        /// </summary>
        private int creatorQuantity = 1;
        /// <summary>
        /// Index into CreatorPackagingNames. The Packaging stepper wraps it, so it stays within 0
        /// to 4.
        /// </summary>
        private int creatorPackagingIndex = 0;
        private string creatorProductName = "Custom";
        /// <summary>
        /// Slider value from 0 to 1, rounded to two decimals on every frame after the slider is
        /// drawn.
        /// </summary>
        private float creatorAddictiveness = 0f;
        private Vector2 creatorScroll;
        /// <summary>
        /// Parallel to PropertyUtility.AllProperties by position. Only the first 64 properties can
        /// be shown or selected.
        /// </summary>
        private readonly bool[] creatorEffectSelected = new bool[64];
        /// <summary>
        /// Mirrors creatorEffectSelected as 1 or 0. Each drawn effect row rewrites it from the
        /// selection flag.
        /// </summary>
        private readonly int[] creatorEffectQuantity = new int[64];
        private Vector2 creatorPresetScroll;
        /// <summary>
        /// While true, the create button is replaced by a "Registering product..." label. Nothing
        /// in this method sets or clears it.
        /// </summary>
        private bool creatorRegistrationPending;

        private const int StandaloneMapCalibrationAttemptCount = 12;
        private const float RemoteHirePropertyDistance = 80f;
        /// <summary>
        /// Order matters: the entry at index 6 is the one the multiplayer checks below compare
        /// creatorDrugIndex and preset.DrugIndex against.
        /// </summary>
        private static readonly string[] CreatorDrugNames = { "Meth", "Cocaine", "Weed", "Lime", "Chili", "Coca", "Shrooms", "DMT" };
        private static readonly string[] CreatorQualityNames = { "Regular", "Higher Quality", "Top Shelf", "Heavenly" };
        private static readonly string[] CreatorPackagingNames = { "Baggie Weed", "Coke Bag", "Meth Bag", "Jar", "Can" };
        /// <summary>
        /// Presets shown in the Saved Creations panel. EnsureCreatorPresetsLoaded fills it, and DEL
        /// removes entries and writes the list back with SaveCreatorPresets.
        /// </summary>
        private readonly List<SavedCreatorPreset> savedCreatorPresets = new List<SavedCreatorPreset>();

    /// <summary>
    /// Lays out two columns. The left one holds the name field, base grid and effect list. The
    /// right one holds the steppers, slider, quantity, summary, quick buttons and saved list. Each
    /// element's position is derived from the one above it.
    /// </summary>
    private void RenderModernProductCreatorTab(float width, float height)
    {
        // Saved creations are read once, before the list below is drawn.
        EnsureCreatorPresetsLoaded();
        DrawContentTitle("Product Creator", width);

        float top = 72f;
        float padding = 18f;
        float gap = 16f;
        // Example: width 1000 gives an inner width of 964, so leftW = 616.96, rightW = 964 -
        // 616.96 - 16 = 331.04 and rightX = 650.96.
        float leftW = (width - padding * 2f) * 0.64f;
        float rightW = (width - padding * 2f) - leftW - gap;
        float rightX = padding + leftW + gap;
        float bottom = height - 42f;

        GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.fontSize = 15;
        labelStyle.richText = true;
        labelStyle.normal.textColor = Color.white;

        GUIStyle smallStyle = new GUIStyle(GUI.skin.label);
        smallStyle.fontSize = 11;
        smallStyle.normal.textColor = Color.white;

        GUIStyle midStyle = new GUIStyle(GUI.skin.label);
        midStyle.fontSize = 12;
        midStyle.richText = true;
        midStyle.normal.textColor = Color.white;

        // Left / product panel
        Rect nameRect = new Rect(padding, top, leftW, 54f);
        DrawFilledRect(nameRect, new Color(0.075f, 0.075f, 0.075f, 1f));
        DrawStyledInputBox(new Rect(nameRect.x + 10f, nameRect.y + 8f, nameRect.width - 20f, 38f), "creator_name", ref creatorProductName, "Product name...");

        float baseTop = top + 64f;
        Rect baseRect = new Rect(padding, baseTop, leftW, 128f);
        DrawFilledRect(baseRect, new Color(0.075f, 0.075f, 0.075f, 1f));
        GUI.Label(new Rect(baseRect.x + 14f, baseRect.y + 10f, baseRect.width - 28f, 22f), "<b>Base Product</b>", labelStyle);

        float gridGap = 6f;
        int columns = 4;
        // With 4 columns the 8 base names form 2 rows. Example: leftW 616.96 gives choiceW =
        // (616.96 - 28 - 18) / 4 ≈ 142.74.
        float choiceW = (baseRect.width - 28f - gridGap * (columns - 1)) / columns;
        float choiceH = 34f;
        for (int i = 0; i < CreatorDrugNames.Length; i++)
        {
            int row = i / columns;
            int col = i % columns;
            Rect choiceRect = new Rect(baseRect.x + 14f + col * (choiceW + gridGap), baseRect.y + 40f + row * (choiceH + 6f), choiceW, choiceH);
            // Only Shrooms (index 6) is locked, and only in a multiplayer session.
            bool lockedToUglyRecipe = i == 6 && IsUglyMenuMultiplayerSession();
            // GUI.enabled and GUI.color are global IMGUI state. They are saved here and restored
            // after the button so the grey, disabled look does not spread to later controls.
            bool previousEnabled = GUI.enabled;
            Color previousColor = GUI.color;
            if (lockedToUglyRecipe)
            {
                GUI.enabled = false;
                GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            }
            // A locked button never shows as selected. If index 6 was picked before a session went
            // online, creatorDrugIndex can still be 6, which is why the create button checks again
            // further down.
            if (DrawCreatorChoiceButton(choiceRect, lockedToUglyRecipe ? "Shrooms (Disabled Online)" : CreatorDrugNames[i], creatorDrugIndex == i && !lockedToUglyRecipe))
                creatorDrugIndex = i;
            GUI.color = previousColor;
            GUI.enabled = previousEnabled;
        }

        int selectedEffects = CountSelectedCreatorEffects();
        float effectsTop = baseRect.yMax + 10f;
        // The effect panel is kept at least 150 high, even if that pushes it past the bottom
        // margin on small windows.
        float effectsHeight = Mathf.Max(150f, bottom - effectsTop);
        Rect effectsRect = new Rect(padding, effectsTop, leftW, effectsHeight);
        DrawFilledRect(effectsRect, new Color(0.075f, 0.075f, 0.075f, 1f));
        GUI.Label(new Rect(effectsRect.x + 14f, effectsRect.y + 10f, effectsRect.width - 150f, 22f), "<b>Effects</b>", labelStyle);
        GUI.Label(new Rect(effectsRect.x + effectsRect.width - 150f, effectsRect.y + 12f, 136f, 18f), selectedEffects + " selected", smallStyle);
        // Resets both effect arrays across their full 64 slots, including slots beyond the current
        // property count.
        if (DrawModernActionButton(new Rect(effectsRect.x + effectsRect.width - 106f, effectsRect.y + 36f, 92f, 28f), "Clear", false))
        {
            for (int i = 0; i < creatorEffectSelected.Length; i++)
            {
                creatorEffectSelected[i] = false;
                creatorEffectQuantity[i] = 0;
            }
            status = "Product Creator: effects cleared.";
        }

        // Keep the effect panel strictly inside the effect container. Unity GUI children are not
        // automatically clipped by their parent frame, so rows must be inset inside the scroll content.
        PropertyUtility propertyUtilityForEffects = PropertyUtility.Instance;
        Rect effectListRect = new Rect(effectsRect.x + 10f, effectsRect.y + 70f, effectsRect.width - 20f, effectsRect.height - 80f);
        DrawFilledRect(effectListRect, new Color(0.095f, 0.095f, 0.095f, 1f));
        if (propertyUtilityForEffects == null || propertyUtilityForEffects.AllProperties == null)
        {
            GUI.Label(new Rect(effectListRect.x + 12f, effectListRect.y + 12f, effectListRect.width - 24f, 24f), "Effects unavailable.", smallStyle);
        }
        else
        {
            // Caps the visible effects at the smaller of the 64 array slots and the game's
            // property count, so indexing stays in range for both.
            int effectCount = Math.Min(creatorEffectSelected.Length, propertyUtilityForEffects.AllProperties.Count);
            float rowHeight = 34f;
            float innerPadding = 4f;
            // Each row takes 38 (34 plus 4 padding), plus 8 overall. Example: 30 effects gives 30
            // * 38 + 8 = 1148. Taking the max with the visible height means short lists do not
            // scroll.
            float viewHeight = Mathf.Max(effectListRect.height - innerPadding * 2f, effectCount * (rowHeight + innerPadding) + innerPadding * 2f);
            Rect viewRect = new Rect(0f, 0f, effectListRect.width - 24f, viewHeight);
            creatorScroll = GUI.BeginScrollView(new Rect(effectListRect.x + innerPadding, effectListRect.y + innerPadding,
                effectListRect.width - innerPadding * 2f, effectListRect.height - innerPadding * 2f), creatorScroll, viewRect);
            for (int i = 0; i < effectCount; i++)
            {
                // Selection is stored by position, so slot i always refers to whatever effect sits
                // at index i in AllProperties.
                Effect effect = propertyUtilityForEffects.AllProperties[i];
                string effectName = GetRuntimeEffectName(effect, i);
                bool selected = creatorEffectSelected[i];
                Rect row = new Rect(4f, innerPadding + i * (rowHeight + innerPadding), viewRect.width - 12f, rowHeight);
                DrawFilledRect(row, selected ? new Color(0.20f, 0.20f, 0.20f, 1f) : new Color(0.075f, 0.075f, 0.075f, 1f));
                var rowButtonStyle = new GUIStyle(GUI.skin.button);
                rowButtonStyle.fontSize = 13;
                rowButtonStyle.normal.textColor = Color.white;
                rowButtonStyle.hover.textColor = rowButtonStyle.normal.textColor;
                rowButtonStyle.active.textColor = rowButtonStyle.normal.textColor;
                // Re-syncs the quantity to the flag read above before the click is handled. A
                // click on this frame then overwrites both together.
                creatorEffectQuantity[i] = selected ? 1 : 0;
                Rect clickableRow = new Rect(
                    row.x,
                    row.y,
                    row.width,
                    row.height);
                string effectButtonText = selected ? "[X]  " + effectName : "[ ]  " + effectName;
                // The whole row is the button, and a click toggles the flag and its quantity as a
                // pair.
                if (GUI.Button(clickableRow, effectButtonText, rowButtonStyle))
                {
                    if (selected)
                    {
                        creatorEffectSelected[i] = false;
                        creatorEffectQuantity[i] = 0;
                    }
                    else
                    {
                        creatorEffectSelected[i] = true;
                        creatorEffectQuantity[i] = 1;
                    }
                }
            }
            GUI.EndScrollView();
        }

        // Right panel
        float sliderTop = top;
        float stepH = 50f;
        // The decrement adds Length - 1 before the modulo so the result never goes negative.
        // Example: index 0 with 4 qualities gives (0 + 3) % 4 = 3, and increment from 3 gives 0.
        DrawCreatorStepper(new Rect(rightX, sliderTop, rightW, stepH), "Quality", CreatorQualityNames[creatorQualityIndex], () => creatorQualityIndex = (creatorQualityIndex + CreatorQualityNames.Length - 1) % CreatorQualityNames.Length, () => creatorQualityIndex = (creatorQualityIndex + 1) % CreatorQualityNames.Length);
        DrawCreatorStepper(new Rect(rightX, sliderTop + stepH + 6f, rightW, stepH), "Packaging", CreatorPackagingNames[creatorPackagingIndex], () => creatorPackagingIndex = (creatorPackagingIndex + CreatorPackagingNames.Length - 1) % CreatorPackagingNames.Length, () => creatorPackagingIndex = (creatorPackagingIndex + 1) % CreatorPackagingNames.Length);

        float addTop = sliderTop + (stepH + 6f) * 2f;
        Rect addRect = new Rect(rightX, addTop, rightW, 56f);
        DrawFilledRect(addRect, new Color(0.075f, 0.075f, 0.075f, 1f));
        GUI.Label(new Rect(addRect.x + 14f, addRect.y + 5f, addRect.width - 28f, 18f), "<b>Addictiveness</b>", midStyle);
        creatorAddictiveness = GUI.HorizontalSlider(new Rect(addRect.x + 14f, addRect.y + 30f, addRect.width - 74f, 16f), creatorAddictiveness, 0f, 1f);
        // Keep the saved/displayed addiction value identical. The native ItemDefinition
        // uses singles, and exposing extra slider precision makes close values look
        // identical in the menu while still mismatching after a true save round-trip.
        creatorAddictiveness = Mathf.Round(creatorAddictiveness * 100f) / 100f;
        Rect pctRect = new Rect(addRect.x + addRect.width - 52, addRect.y + 24f, 42f, 22f);
        GUI.Label(pctRect, Mathf.RoundToInt(creatorAddictiveness * 100f) + "%", smallStyle);

        float qtyTop = addRect.yMax + 6f;
        Rect qtyRect = new Rect(rightX, qtyTop, rightW, 54f);
        DrawFilledRect(qtyRect, new Color(0.075f, 0.075f, 0.075f, 1f));
        GUI.Label(new Rect(qtyRect.x + 14f, qtyRect.y + 4f, qtyRect.width - 28f, 18f), "<b>Quantity</b>", midStyle);
        if (DrawModernActionButton(new Rect(qtyRect.x + 14f, qtyRect.y + 24f, 42f, 24f), "-", false))
            creatorQuantity = Math.Max(1, creatorQuantity - 1);
        DrawFilledRect(new Rect(qtyRect.x + 64f, qtyRect.y + 24f, qtyRect.width - 128f, 24f), new Color(0.11f, 0.11f, 0.11f, 1f));
        var qtyValueStyle = new GUIStyle(GUI.skin.label);
        qtyValueStyle.fontSize = 12;
        qtyValueStyle.normal.textColor = Color.white;
        GUI.Label(new Rect(qtyRect.x + 64f, qtyRect.y + 24f, qtyRect.width - 128f, 24f), creatorQuantity.ToString(), qtyValueStyle);
        if (DrawModernActionButton(new Rect(qtyRect.x + qtyRect.width - 56f, qtyRect.y + 24f, 42f, 24f), "+", false))
            creatorQuantity = Math.Min(99, creatorQuantity + 1);

        float summaryTop = qtyRect.yMax + 6f;
        Rect summaryRect = new Rect(rightX, summaryTop, rightW, 88f);
        DrawFilledRect(summaryRect, new Color(0.075f, 0.075f, 0.075f, 1f));
        // Clamped so the summary label cannot index outside CreatorDrugNames even if the index was
        // set out of range.
        string baseName = CreatorDrugNames[Mathf.Clamp(creatorDrugIndex, 0, CreatorDrugNames.Length - 1)];
        GUI.Label(new Rect(summaryRect.x + 14f, summaryRect.y + 5f, summaryRect.width - 28f, 18f), "<b>" + baseName + "</b>  |  " + selectedEffects + " effect(s)", midStyle);
        // Computed from the current editor state on every frame. The label shows it with no
        // decimals.
        float suggestedPrice = CalculateCreatorSuggestedPrice();
        var priceStyle = new GUIStyle(midStyle);
        priceStyle.normal.textColor = new Color(0.35f, 1f, 0.35f, 1f);
        GUI.Label(new Rect(summaryRect.x + 14f, summaryRect.y + 25f, summaryRect.width - 28f, 18f), "Suggested Price: $" + suggestedPrice.ToString("0"), priceStyle);

        if (creatorRegistrationPending)
        {
            DrawFilledRect(new Rect(summaryRect.x + 14f, summaryRect.y + 48f, summaryRect.width - 28f, 32f), new Color(0.16f, 0.16f, 0.16f, 1f));
            GUI.Label(new Rect(summaryRect.x + 20f, summaryRect.y + 55f, summaryRect.width - 40f, 18f), "Registering product...", smallStyle);
        }
        else
        {
            // Same rule as the base grid, applied to the current selection, so an index of 6
            // chosen earlier cannot be created online.
            bool blockedByOnlineRecipeRule = creatorDrugIndex == 6 && IsUglyMenuMultiplayerSession();
            bool previousEnabled = GUI.enabled;
            Color previousColor = GUI.color;
            if (blockedByOnlineRecipeRule)
            {
                GUI.enabled = false;
                GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            }
            bool createClicked = DrawModernActionButton(new Rect(summaryRect.x + 14f, summaryRect.y + 48f, summaryRect.width - 28f, 32f), blockedByOnlineRecipeRule ? "SHROOMS DISABLED ONLINE" : "CREATE & GIVE", !blockedByOnlineRecipeRule);
            GUI.color = previousColor;
            GUI.enabled = previousEnabled;
            // Creation is guarded by the flag as well as by GUI.enabled, so a click reported by a
            // disabled button still does nothing.
            if (!blockedByOnlineRecipeRule && createClicked)
                CreateAndGiveCustomProduct();
        }

        float quickTop = summaryRect.yMax + 6f;
        float halfQ = (rightW - 8f) * 0.5f;
        // Stores the current editor state as a new preset through SaveCurrentCreatorPreset.
        if (DrawModernActionButton(new Rect(rightX, quickTop, halfQ, 28f), "SAVE CURRENT", false))
            SaveCurrentCreatorPreset();
        // Does the same as the Clear button in the effects panel, including the status message.
        if (DrawModernActionButton(new Rect(rightX + halfQ + 8f, quickTop, halfQ, 28f), "CLEAR EFFECTS", false))
        {
            for (int i = 0; i < creatorEffectSelected.Length; i++)
            {
                creatorEffectSelected[i] = false;
                creatorEffectQuantity[i] = 0;
            }
            status = "Product Creator: effects cleared.";
        }

        float savedTop = quickTop + 34f;
        // The saved list is kept at least 194 high, even if it runs past the bottom margin.
        float savedHeight = Mathf.Max(194f, bottom - savedTop);
        Rect savedRect = new Rect(rightX, savedTop, rightW, savedHeight);
        DrawFilledRect(savedRect, new Color(0.075f, 0.075f, 0.075f, 1f));
        GUI.Label(new Rect(savedRect.x + 14f, savedRect.y + 7f, savedRect.width - 28f, 18f), "<b>Saved Creations</b>", midStyle);
        Rect savedListRect = new Rect(savedRect.x + 8f, savedRect.y + 30f, savedRect.width - 16f, savedRect.height - 36f);
        if (savedCreatorPresets.Count == 0)
        {
            GUI.Label(new Rect(savedListRect.x + 8f, savedListRect.y + 8f, savedListRect.width - 16f, 20f), "No saved creations yet.", smallStyle);
        }
        else
        {
            float rowHeight = 46f;
            // Each preset row takes 52 (46 plus 6), plus 8. Example: 5 presets give 268, or the
            // visible height if that is larger.
            Rect viewRect = new Rect(0f, 0f, savedListRect.width - 24f, Mathf.Max(savedListRect.height - 8f, savedCreatorPresets.Count * (rowHeight + 6f) + 8f));
            creatorPresetScroll = GUI.BeginScrollView(savedListRect, creatorPresetScroll, viewRect);
            for (int i = 0; i < savedCreatorPresets.Count; i++)
            {
                SavedCreatorPreset preset = savedCreatorPresets[i];
                Rect row = new Rect(4f, 4f + i * (rowHeight + 6f), viewRect.width - 12f, rowHeight);
                DrawFilledRect(row, new Color(0.095f, 0.095f, 0.095f, 1f));
                var nameStyle = new GUIStyle(GUI.skin.label);
                nameStyle.fontSize = 11;
                nameStyle.richText = true;
                nameStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(row.x + 8f, row.y + 2f, row.width - 16f, 17f), "<b>" + preset.ProductName + "</b>", nameStyle);
                // Four buttons with 4-pixel gaps start at offsets 8, 12 + w, 16 + 2w and 20 + 3w.
                // The last one ends 16 pixels short of the row edge.
                float buttonW = (row.width - 36f) / 4f;
                float buttonY = row.y + 20f;
                bool changedList = false;
                if (DrawModernActionButton(new Rect(row.x + 8f, buttonY, buttonW, 22f), "LOAD", false))
                    LoadCreatorPresetIntoEditor(preset);
                // Each preset is checked on its own, so only Shrooms presets lock in multiplayer.
                bool blockedByOnlineRecipeRule = preset.DrugIndex == 6 && IsUglyMenuMultiplayerSession();
                bool previousEnabled = GUI.enabled;
                Color previousColor = GUI.color;
                if (blockedByOnlineRecipeRule)
                {
                    GUI.enabled = false;
                    GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
                }
                bool spawnClicked = DrawModernActionButton(new Rect(row.x + 12f + buttonW, buttonY, buttonW, 22f), blockedByOnlineRecipeRule ? "LOCKED" : "SPAWN", !blockedByOnlineRecipeRule);
                GUI.color = previousColor;
                GUI.enabled = previousEnabled;
                if (!blockedByOnlineRecipeRule && spawnClicked)
                    SpawnSavedCreatorPreset(preset);
                // The label shows the current spawn count. Clicking replaces it with the next
                // value from GetNextSavedCreatorQuantity, stored on the preset object.
                if (DrawModernActionButton(new Rect(row.x + 16f + buttonW * 2f, buttonY, buttonW, 22f), "x" + preset.SpawnQuantity, false))
                {
                    preset.SpawnQuantity = GetNextSavedCreatorQuantity(preset.SpawnQuantity);
                    status = preset.ProductName + " spawn quantity: x" + preset.SpawnQuantity;
                }
                if (DrawModernActionButton(new Rect(row.x + 20f + buttonW * 3f, buttonY, buttonW, 22f), "DEL", false))
                {
                    string deletedName = preset.ProductName;
                    // The list is persisted right after removal, so the deletion survives a
                    // reload.
                    savedCreatorPresets.RemoveAt(i);
                    SaveCreatorPresets();
                    status = "Deleted saved creation: " + deletedName;
                    changedList = true;
                }
                // After RemoveAt the later items have shifted and the count has changed, so the
                // loop stops for this frame. The list is redrawn on the next pass, and
                // EndScrollView below still runs to balance BeginScrollView.
                if (changedList) break;
            }
            GUI.EndScrollView();
        }
    }
    }
}
