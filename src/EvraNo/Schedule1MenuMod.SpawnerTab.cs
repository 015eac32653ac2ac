/*
 * Draws the item spawner tab of a Unity IMGUI menu and applies its clicks in the same pass. The
 * left column has a search box, ten category buttons and a scrolling list of items from Items that
 * match both filters. The right column has a quantity stepper, a selected-item panel, SPAWN,
 * clear-inventory and favourite buttons, and in multiplayer a picker for which player gets the
 * items. State lives in fields shared across passes: search, modernSpawnerCategory,
 * modernSpawnerSelectedIndex, itemScroll, quantity and the give-target code and name. Filtering
 * runs twice per pass, first to count matches and auto-select, then to draw the rows.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        #region [-------- UI Methods --------]
        /// <summary>
        /// Runs on every IMGUI event, with width and height being the content area to fill. Buttons
        /// report true only on the click event, so a state change made here shows in the layout
        /// from the next pass on.
        /// </summary>
        private void RenderModernSpawnerTab(float width, float height)
        {
            // Both refreshes run before Items is read below, so the counts, indices and rows in
            // this pass all come from the same array.
            RefreshSpawnerItemsFromRegistry();
            RefreshSpawnerClothingColors(false);
            DrawContentTitle("Spawnitems", width);

            float contentTop = 72f;
            float outerPad = 18f;
            float columnGap = 16f;
            float safeRightPad = 18f;
            // The left column takes 66% of the space left after padding and the gap. For example,
            // width 900 gives (900 - 36 - 16) * 0.66 = 559.68, so rightPanelX = 593.68 and
            // rightPanelW = 900 - 18 - 18 - 559.68 - 16 = 288.32.
            float leftPanelWidth = (width - (outerPad * 2f) - columnGap) * 0.66f;
            float rightPanelX = outerPad + leftPanelWidth + columnGap;
            float rightPanelW = width - outerPad - safeRightPad - leftPanelWidth - columnGap;

            Rect searchPanel = new Rect(outerPad, contentTop, leftPanelWidth, 42f);
            DrawFilledRect(searchPanel, new Color(0.075f, 0.075f, 0.075f, 1f));
            float clearW = 72f;
            // The search box leaves room for the Clear button: 10 padding on the left, a 6 gap,
            // the 72-wide button and 10 on the right.
            Rect searchRect = new Rect(searchPanel.x + 10f, searchPanel.y + 6f, searchPanel.width - 26f - clearW, 30f);
            Rect clearSearchRect = new Rect(searchRect.xMax + 6f, searchRect.y, clearW, 30f);
            DrawStyledInputBox(searchRect, "search", ref search, "Search item...");
            if (DrawModernActionButton(clearSearchRect, "Clear", false))
            {
                // Clearing also resets selection and scroll, so the first match in the now
                // unfiltered list gets auto-selected further down. If the search box is the active
                // input, it is released.
                search = string.Empty;
                if (activeInput == "search")
                    activeInput = null;
                modernSpawnerSelectedIndex = -1;
                itemScroll = Vector2.zero;
            }

            float buttonY = contentTop + 48f;
            float categoryGap = 7f;
            float categoryRowGap = 6f;
            // Five buttons per row with four gaps between them, so the ten categories fill exactly
            // two rows.
            float categoryButtonW = (leftPanelWidth - (categoryGap * 4f)) / 5f;
            float categoryButtonH = 30f;
            string[] categories = new string[]
            {
                "All", "Weapons", "Furniture", "Plant Furniture", "Plant Enhancer",
                "Plant Tools", "Clothes", "Drugs", "Mixing Items", "Favourites"
            };
            for (int i = 0; i < categories.Length; i++)
            {
                int row = i / 5;
                int col = i % 5;
                Rect r = new Rect(outerPad + col * (categoryButtonW + categoryGap), buttonY + row * (categoryButtonH + categoryRowGap), categoryButtonW, categoryButtonH);
                // Index 9 is Favourites and is drawn with the gold style. modernSpawnerCategory
                // stores the position in this array, so reordering the names changes what a stored
                // value selects.
                bool favouriteButton = i == 9;
                bool selected = favouriteButton
                    ? DrawGoldSpawnerButton(r, categories[i], modernSpawnerCategory == i)
                    : DrawSpawnerCategoryButton(r, categories[i], modernSpawnerCategory == i);
                if (selected)
                {
                    // Changing category drops the selection and scrolls back to the top. The first
                    // matching item is then picked by the auto-select step below.
                    modernSpawnerCategory = i;
                    modernSpawnerSelectedIndex = -1;
                    itemScroll = Vector2.zero;
                }
            }

            GUIStyle businessStyle = new GUIStyle(GUI.skin.label);
            businessStyle.fontSize = 11;
            businessStyle.normal.textColor = Color.white;
            // The status line sits just under the second category row, at buttonY + 2 * (30 + 6) +
            // 1 = buttonY + 73.
            GUI.Label(new Rect(outerPad + 2f, buttonY + 2 * (categoryButtonH + categoryRowGap) + 1f, leftPanelWidth - 4f, 18f),
                spawnerRegistryLoaded
                    ? "Live registry: " + Items.Length + " items   |   category filters ready"
                    : "Waiting for live registry - using fallback items...",
                businessStyle);

            // A null search counts as empty. The query is trimmed and lowercased with the
            // invariant culture, and an empty query matches every item, with name or id matched as
            // a substring.
            string query = (search ?? string.Empty).Trim().ToLowerInvariant();
            int matchCount = 0;
            int firstMatch = -1;
            // The first pass only counts matches, which sizes the scroll content and the footer,
            // and records the lowest matching index for auto-selection.
            for (int i = 0; i < Items.Length; i++)
            {
                ItemDef item = Items[i];
                bool matchesQuery = query.Length == 0
                    || item.Name.ToLowerInvariant().Contains(query)
                    || item.Id.ToLowerInvariant().Contains(query);
                bool matchesCategory = ItemMatchesSpawnerCategory(item);
                if (matchesQuery && matchesCategory)
                {
                    matchCount++;
                    if (firstMatch < 0)
                        firstMatch = i;
                }
            }
            // This only fills an empty selection. An item selected earlier stays selected even if
            // the current filter hides it.
            if (firstMatch >= 0 && modernSpawnerSelectedIndex < 0)
                modernSpawnerSelectedIndex = firstMatch;

            // Called after auto-selection so that it sees the selection used for the rest of this
            // pass.
            SyncSpawnerProductDefaultsForSelection();

            // The list starts 144 below the top, under the search bar, the two category rows and
            // the status line. Subtracting 200 makes it end at height - 56, just above the footer.
            Rect modernListPanel = new Rect(outerPad, contentTop + 144f, leftPanelWidth, height - contentTop - 200f);
            DrawFilledRect(modernListPanel, new Color(0.075f, 0.075f, 0.075f, 1f));

            float itemButtonH = 36f;
            Rect viewport = new Rect(modernListPanel.x + 4f, modernListPanel.y + 4f, modernListPanel.width - 8f, modernListPanel.height - 8f);
            // Each row takes 36 plus a 4 gap. For example, 10 matches give 10 * 40 + 8 = 408, and
            // the height never drops below the viewport.
            Rect content = new Rect(0f, 0f, leftPanelWidth - 24f, Mathf.Max(viewport.height, matchCount * (itemButtonH + 4f) + 8f));
            itemScroll = GUI.BeginScrollView(viewport, itemScroll, content);
            GUIStyle listStyle = new GUIStyle(GUI.skin.button);
            ClearMenuStyleBackgrounds(listStyle);
            listStyle.fontSize = 14;
            listStyle.richText = true;
            listStyle.normal.textColor = Color.white;
            listStyle.hover.textColor = listStyle.normal.textColor;
            listStyle.active.textColor = listStyle.normal.textColor;

            // The second pass repeats the same filter, so the rows drawn here match matchCount
            // exactly. rowY only advances for rows that are drawn.
            float rowY = 4f;
            for (int i = 0; i < Items.Length; i++)
            {
                ItemDef item = Items[i];
                bool matchesQuery = query.Length == 0
                    || item.Name.ToLowerInvariant().Contains(query)
                    || item.Id.ToLowerInvariant().Contains(query);
                bool matchesCategory = ItemMatchesSpawnerCategory(item);
                if (!matchesQuery || !matchesCategory)
                    continue;

                Rect r = new Rect(4f, rowY, content.width - 12f, itemButtonH);
                // The highlight compares the array index i with the selection, not the row
                // position in the filtered list.
                DrawFilledRect(r, i == modernSpawnerSelectedIndex
                    ? new Color(0.15f, 0.15f, 0.15f, 1f)
                    : new Color(0.095f, 0.095f, 0.095f, 1f));
                if (GUI.Button(r, "<b>" + item.Name + "</b>", listStyle))
                {
                    modernSpawnerSelectedIndex = i;
                    spawnerLastSelectedItemId = string.Empty;
                    SyncSpawnerProductDefaultsForSelection();
                }
                rowY += itemButtonH + 4f;
            }
            GUI.EndScrollView();

            Rect quantityPanel = new Rect(rightPanelX, contentTop, rightPanelW, 104f);
            DrawFilledRect(quantityPanel, new Color(0.075f, 0.075f, 0.075f, 1f));
            GUIStyle bodyStyle = new GUIStyle(GUI.skin.label);
            bodyStyle.fontSize = 16;
            bodyStyle.richText = true;
            bodyStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(quantityPanel.x + 18f, quantityPanel.y + 12f, quantityPanel.width - 36f, 22f), "<b>Quantity</b>", bodyStyle);
            // The text is parsed each pass with 1 as fallback and clamped to 1..999, so "1500"
            // becomes 999. It is only written back while the field is not being edited, so typing
            // is not overwritten.
            int qty = Mathf.Clamp(ParseIntValue(quantity, 1), 1, 999);
            if (activeInput != "quantity")
                quantity = qty.ToString();
            if (DrawModernActionButton(new Rect(quantityPanel.x + 18f, quantityPanel.y + 48f, 46f, 34f), "-", false))
            {
                qty = Mathf.Max(1, qty - 1);
                quantity = qty.ToString();
            }
            Rect qtyRect = new Rect(quantityPanel.x + 74f, quantityPanel.y + 48f, quantityPanel.width - 148f, 34f);
            DrawStyledInputBox(qtyRect, "quantity", ref quantity, "1");
            if (DrawModernActionButton(new Rect(quantityPanel.x + quantityPanel.width - 64f, quantityPanel.y + 48f, 46f, 34f), "+", false))
            {
                // Re-parses the text instead of using qty, because the input box just above may
                // have changed quantity during this pass. The result is capped at 999.
                qty = Mathf.Min(999, Mathf.Max(1, ParseIntValue(quantity, 1)) + 1);
                quantity = qty.ToString();
            }

            // Both flags check the index bounds first, since the selection can be -1 or past the
            // end of Items.
            bool creatorProductSelected = modernSpawnerSelectedIndex >= 0
                && modernSpawnerSelectedIndex < Items.Length
                && IsSpawnerProductItem(Items[modernSpawnerSelectedIndex].Id);
            bool clothingColorSelected = modernSpawnerSelectedIndex >= 0
                && modernSpawnerSelectedIndex < Items.Length
                && SpawnerClothingSupportsNativeColor(Items[modernSpawnerSelectedIndex].Id);
            // Swatches sit eight to a row. For example, 20 colours give ceil(2.5) = 3 rows.
            int clothingColorRows = clothingColorSelected && spawnerClothingColorValues.Count > 0
                ? Mathf.Max(1, Mathf.CeilToInt(spawnerClothingColorValues.Count / 8f))
                : 0;
            // With 3 rows this is 96 + 57 + 12 = 165, so the clothing panel height is max(198, 165
            // + 52) = 217.
            float clothingPanelExtra = 96f + (clothingColorRows * 19f) + 12f;
            // Product items get a fixed 252 to fit the packaging and quality rows, and other items
            // get 168.
            float selectedItemPanelH = creatorProductSelected
                ? 252f
                : (clothingColorSelected ? Mathf.Max(198f, clothingPanelExtra + 52f) : 168f);
            Rect selectedItemPanel = new Rect(rightPanelX, contentTop + 118f, rightPanelW, selectedItemPanelH);
            DrawFilledRect(selectedItemPanel, new Color(0.075f, 0.075f, 0.075f, 1f));
            GUI.Label(new Rect(selectedItemPanel.x + 18f, selectedItemPanel.y + 12f, selectedItemPanel.width - 36f, 22f), "<b>Selected Item</b>", bodyStyle);
            string selectedName = modernSpawnerSelectedIndex >= 0 && modernSpawnerSelectedIndex < Items.Length
                ? Items[modernSpawnerSelectedIndex].Name
                : "None selected";
            GUI.Label(new Rect(selectedItemPanel.x + 18f, selectedItemPanel.y + 42f, selectedItemPanel.width - 36f, 32f), selectedName);
            float spawnButtonY;
            if (creatorProductSelected)
            {
                GUIStyle miniStyle = new GUIStyle(GUI.skin.label);
                miniStyle.fontSize = 11;
                miniStyle.richText = true;
                miniStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(selectedItemPanel.x + 18f, selectedItemPanel.y + 74f, selectedItemPanel.width - 36f, 18f), "<b>Packaging</b>", miniStyle);
                float optionGap = 4f;
                // One equal column per packaging name, with a gap between each pair.
                float optionW = (selectedItemPanel.width - 36f - (optionGap * (CreatorPackagingNames.Length - 1))) / CreatorPackagingNames.Length;
                for (int i = 0; i < CreatorPackagingNames.Length; i++)
                {
                    Rect r = new Rect(selectedItemPanel.x + 18f + i * (optionW + optionGap), selectedItemPanel.y + 94f, optionW, 28f);
                    if (DrawSpawnerProductOptionButton(r, CreatorPackagingNames[i], spawnerPackagingIndex == i))
                        spawnerPackagingIndex = i;
                }
                GUI.Label(new Rect(selectedItemPanel.x + 18f, selectedItemPanel.y + 128f, selectedItemPanel.width - 36f, 18f), "<b>Quality</b>", miniStyle);
                float qualityGap = 3f;
                // One column per quality name, with a gap between each pair.
                float qualityW = (selectedItemPanel.width - 36f - (qualityGap * (CreatorQualityNames.Length - 1))) / CreatorQualityNames.Length;
                for (int i = 0; i < CreatorQualityNames.Length; i++)
                {
                    Rect r = new Rect(selectedItemPanel.x + 18f + i * (qualityW + qualityGap), selectedItemPanel.y + 148f, qualityW, 28f);
                    if (DrawSpawnerProductOptionButton(r, CreatorQualityNames[i], spawnerQualityIndex == i))
                        spawnerQualityIndex = i;
                }
                // The spawn button goes below the quality row, which ends at 148 + 28.
                spawnButtonY = selectedItemPanel.y + 196f;
            }
            else if (clothingColorSelected)
            {
                GUIStyle miniStyle = new GUIStyle(GUI.skin.label);
                miniStyle.fontSize = 11;
                miniStyle.richText = true;
                miniStyle.normal.textColor = Color.white;
                // The colour name is looked up only when colour values exist, so an empty list
                // never reaches GetSpawnerClothingColorName.
                string colorName = spawnerClothingColorValues.Count > 0 ? GetSpawnerClothingColorName(spawnerClothingColorIndex) : "Unavailable";
                GUI.Label(new Rect(selectedItemPanel.x + 18f, selectedItemPanel.y + 74f, selectedItemPanel.width - 36f, 18f), "<b>Colour</b>  " + colorName, miniStyle);
                if (spawnerClothingColorValues.Count > 0)
                {
                    float swatchSize = 16f;
                    float swatchGap = 3f;
                    float swatchX = selectedItemPanel.x + 18f;
                    float swatchY = selectedItemPanel.y + 96f;
                    for (int i = 0; i < spawnerClothingColorValues.Count; i++)
                    {
                        int row = i / 8;
                        int col = i % 8;
                        Rect r = new Rect(swatchX + col * (swatchSize + swatchGap), swatchY + row * (swatchSize + swatchGap), swatchSize, swatchSize);
                        // The selected swatch gets a 2-pixel frame, drawn first so that the swatch
                        // covers its middle.
                        if (i == spawnerClothingColorIndex)
                        {
                            DrawFilledRect(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), new Color(0.20f, 0.23f, 0.30f, 1f));
                        }
                        // The swatch list may be shorter than the value list, and any missing
                        // entry is drawn white.
                        Color swatch = i < spawnerClothingColorSwatches.Count ? spawnerClothingColorSwatches[i] : Color.white;
                        DrawFilledRect(r, swatch);
                        // An unstyled, invisible button placed over each swatch makes it
                        // clickable.
                        if (GUI.Button(r, "", GUIStyle.none))
                            spawnerClothingColorIndex = i;
                    }
                }
                else
                {
                    GUI.Label(new Rect(selectedItemPanel.x + 18f, selectedItemPanel.y + 98f, selectedItemPanel.width - 36f, 32f), "Waiting for native clothing colours...", miniStyle);
                }
                // The spawn button moves down with the number of swatch rows, using the same
                // offset that sized the panel.
                spawnButtonY = selectedItemPanel.y + clothingPanelExtra;
            }
            else
            {
                spawnButtonY = selectedItemPanel.y + 96f;
            }
            Rect spawnButton = new Rect(selectedItemPanel.x + 18f, spawnButtonY, selectedItemPanel.width - 36f, 36f);
            if (DrawModernActionButton(spawnButton, "SPAWN", true))
            {
                if (modernSpawnerSelectedIndex >= 0 && modernSpawnerSelectedIndex < Items.Length)
                {
                    // The amount is clamped again at click time and written back, so half-typed
                    // text becomes a valid number.
                    int amount = Mathf.Clamp(ParseIntValue(quantity, 1), 1, 999);
                    quantity = amount.ToString();
                    // When packaging, quality or colour controls are not shown, the values 0, 2
                    // and 0 are passed instead of the stored indices.
                    SpawnSpawnerItemNativeToSelectedTarget(Items[modernSpawnerSelectedIndex].Id, amount, creatorProductSelected ? spawnerPackagingIndex : 0, creatorProductSelected ? spawnerQualityIndex : 2, clothingColorSelected ? spawnerClothingColorIndex : 0);
                }
                else
                    status = "Select an item to spawn.";
            }
            // Uses unscaled time, so time scaling does not shorten or stretch the warning's
            // display window.
            if (Time.unscaledTime < spawnerStorageOpenWarningUntil)
            {
                const string warningText = "<b>TELL HIM TO OPEN STORAGE</b>";

                GUIStyle warningStyle = new GUIStyle(GUI.skin.label);
                warningStyle.fontSize = 15;
                warningStyle.richText = true;
                warningStyle.clipping = TextClipping.Clip;
                warningStyle.normal.textColor = new Color(1f, 0.12f, 0.12f, 1f);
                // The warning has an 18-high strip starting 37 below the spawn button, which is 36
                // high. The text is centred in that strip and its width is capped to the strip.
                Rect warningReserve = new Rect(selectedItemPanel.x + 18f, spawnButtonY + 37f, selectedItemPanel.width - 36f, 18f);
                float warningWidth = Mathf.Min(warningStyle.CalcSize(new GUIContent(warningText)).x + 4f, warningReserve.width);
                GUI.Label(new Rect(
                    warningReserve.x + ((warningReserve.width - warningWidth) * 0.5f),
                    warningReserve.y,
                    warningWidth,
                    warningReserve.height), warningText, warningStyle);
            }
            // The action buttons are placed from the panel's bottom edge, so they follow the
            // variable panel height.
            float actionsY = selectedItemPanel.yMax + 16f;

            if (DrawModernActionButton(new Rect(rightPanelX, actionsY, rightPanelW, 42f), "CLEAR INVENTORY", false))
                ClearSpawnerInventoryNative();

            if (DrawGoldSpawnerButton(new Rect(rightPanelX, actionsY + 50f, rightPanelW, 42f), "FAVOURITE ITEM", false))
                ToggleFavouriteSelectedSpawnerItem();

            // The give-target picker is drawn only in multiplayer. In single player nothing here
            // changes the stored target.
            if (IsUglyMenuMultiplayerSession())
            {
                RefreshOnlinePlayers(false);
                NormalizeSpawnerGiveTarget();
                float targetPanelY = actionsY + 104f;
                // The panel fills what is left down to 14 above the bottom edge, but is never
                // shorter than 104.
                float targetPanelH = Mathf.Max(104f, height - (targetPanelY + 14f));
                Rect targetPanel = new Rect(rightPanelX, targetPanelY, rightPanelW, targetPanelH);
                DrawFilledRect(targetPanel, new Color(0.075f, 0.075f, 0.075f, 1f));
                GUIStyle targetHeaderStyle = new GUIStyle(GUI.skin.label);
                targetHeaderStyle.fontSize = 14;
                targetHeaderStyle.richText = true;
                targetHeaderStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(targetPanel.x + 14f, targetPanel.y + 10f, targetPanel.width - 28f, 22f), "<b>Who to give?</b>", targetHeaderStyle);
                float targetGap = 5f;
                float targetH = 28f;
                float targetStartY = targetPanel.y + 38f;
                float targetAreaW = targetPanel.width - 28f;
                // This count uses the same skip rule as the drawing loop below, so the column
                // count matches the buttons actually drawn.
                int otherOnlinePlayerCount = 0;
                for (int i = 0; i < onlinePlayers.Count; i++)
                {
                    OnlinePlayerEntry candidate = onlinePlayers[i];
                    if (candidate == null || candidate.Player == null || IsSpawnerLocalPlayer(candidate.Player))
                        continue;
                    otherOnlinePlayerCount++;
                }
                int totalTargetButtons = 1 + otherOnlinePlayerCount;
                // One button gets one column, and two or more get two. For example, a target area
                // 260 wide with two columns gives buttons (260 - 5) / 2 = 127.5 wide.
                int targetColumns = totalTargetButtons <= 2
                    ? totalTargetButtons
                    : 2;
                targetColumns = Mathf.Max(1, targetColumns);
                float targetW = (targetAreaW - (targetGap * (targetColumns - 1))) / targetColumns;
                int targetIndex = 0;

                // "__ME__" is the stored code for the local player and is compared
                // case-insensitively like the remote codes.
                bool meSelected = string.Equals(spawnerGiveTargetPlayerCode, "__ME__", StringComparison.OrdinalIgnoreCase);
                Rect meRect = new Rect(targetPanel.x + 14f + (targetIndex % targetColumns) * (targetW + targetGap), targetStartY + (targetIndex / targetColumns) * (targetH + targetGap), targetW, targetH);
                if (DrawSpawnerCategoryButton(meRect, "Me", meSelected))
                {
                    spawnerGiveTargetPlayerCode = "__ME__";
                    spawnerGiveTargetPlayerName = "Me";
                }
                targetIndex++;

                // Only the host can pick remote players. Other players see them greyed out, and
                // the click check repeats the role test.
                bool canPickRemotePlayer = IsUglyMenuHostRole();
                for (int i = 0; i < onlinePlayers.Count; i++)
                {
                    OnlinePlayerEntry entry = onlinePlayers[i];
                    if (entry == null || entry.Player == null || IsSpawnerLocalPlayer(entry.Player))
                        continue;
                    bool selected = string.Equals(spawnerGiveTargetPlayerCode, entry.Code, StringComparison.OrdinalIgnoreCase);
                    Rect r = new Rect(targetPanel.x + 14f + (targetIndex % targetColumns) * (targetW + targetGap), targetStartY + (targetIndex / targetColumns) * (targetH + targetGap), targetW, targetH);
                    // GUI.enabled and GUI.color are saved and restored for each button, so greying
                    // one button does not leak into later controls.
                    bool previousEnabled = GUI.enabled;
                    Color previousColor = GUI.color;
                    if (!canPickRemotePlayer)
                    {
                        GUI.enabled = false;
                        GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
                    }
                    // A blank or whitespace-only name is shown, and stored, as "Player".
                    string playerLabel = string.IsNullOrWhiteSpace(entry.Name) ? "Player" : entry.Name;
                    bool picked = DrawSpawnerCategoryButton(r, playerLabel, selected);
                    if (picked && canPickRemotePlayer)
                    {
                        spawnerGiveTargetPlayerCode = entry.Code;
                        spawnerGiveTargetPlayerName = playerLabel;
                    }
                    GUI.color = previousColor;
                    GUI.enabled = previousEnabled;
                    targetIndex++;
                }
            }
            GUIStyle footerStyle = new GUIStyle(GUI.skin.label);
            footerStyle.fontSize = 11;
            footerStyle.normal.textColor = Color.white;
            // The footer sits at height - 54, just below the list panel's bottom edge at height -
            // 56.
            GUI.Label(new Rect(outerPad + 4f, height - 54f, leftPanelWidth, 18f), matchCount + " matching item(s)", footerStyle);
        }
        #endregion
    }
}
