/*
 * Builds an in-game mod configuration panel on top of the game's existing menu and fills it from
 * MelonLoader's registered melons and preference categories. ModMenuPanel.Ensure must succeed
 * first: it finds a MenuUIManager, borrows its font and layout parent, and creates a hidden panel
 * plus a tab button that toggles it. Opening the panel asks ModConfigManager for a fresh list of
 * ModMenuItem records, and RebuildLists then destroys and recreates every child control, so each
 * state-changing click just triggers another full rebuild. Static fields carry the panel roots,
 * the mod list, the selected mod and the config page between rebuilds, and every button is wired
 * through ModMenuMod's register and clear calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2Cpp;

namespace BrutalistickModMenu
{
    public static class ModMenuPanel
    {
        /// <summary>
        /// Also serves as the "already built" flag: Ensure returns early once it is set, and Hide
        /// and TogglePanel do nothing while it is null.
        /// </summary>
        private static GameObject? _panelRoot;
        private static GameObject? _tabButtonObj;
        /// <summary>
        /// Parents of the left mod list and the right config area; ClearChildren empties both at
        /// the start of every rebuild.
        /// </summary>
        private static Transform? _leftListRoot;
        private static Transform? _rightConfigRoot;
        /// <summary>
        /// Replaced with a fresh BuildScriptModList result each time the panel is opened, not on
        /// every rebuild.
        /// </summary>
        private static List<ModMenuItem> _mods = new List<ModMenuItem>();
        /// <summary>
        /// Index into _mods, kept between openings and reset to 0 when the new list is too short
        /// for it.
        /// </summary>
        private static int _selectedModIndex = 0;
        /// <summary>
        /// Zero-based page of config rows for the selected mod; set to 0 when another mod is picked
        /// and wrapped to 0 if it is past the last page.
        /// </summary>
        private static int _configPage = 0;
        /// <summary>
        /// Assigned to every Text that CreateLabel makes.
        /// </summary>
        private static Font? _cachedFont;
        /// <summary>
        /// Five rows fit between the action buttons at the top of the right column and the pager at
        /// its bottom (see the row layout in RebuildLists).
        /// </summary>
        private const int EntriesPerPage = 5;

        /// <summary>
        /// Does nothing after the first successful build, and also returns quietly while no
        /// MenuUIManager exists, so callers can keep invoking it until the menu appears.
        /// </summary>
        public static void Ensure()
        {
            if (_panelRoot != null) return;

            MenuUIManager? menuMgr = UnityEngine.Object.FindObjectOfType<MenuUIManager>();
            if (menuMgr == null) return;

            // A failure while building is logged as a warning rather than thrown to the caller.
            try 
            { 
                BuildUI(menuMgr); 
            }
            catch (Exception ex) 
            { 
                MelonLogger.Warning($"[ModMenu] Failed to build UI: {ex.Message}"); 
            }
        }

        /// <summary>
        /// Drops every button registration held by ModMenuMod before deactivating; the panel's
        /// child objects stay in the hierarchy until the next RebuildLists destroys them.
        /// </summary>
        public static void Hide()
        {
            ModMenuMod.ClearRegisteredButtons();
            if (_panelRoot != null && _panelRoot.activeSelf)
            {
                _panelRoot.SetActive(false);
            }
        }

        /// <summary>
        /// When opening, the mod list is re-read, the selection is clamped, and SetAsLastSibling
        /// moves the panel to the end of its parent so Unity UI draws it above its siblings.
        /// </summary>
        public static void TogglePanel(MenuUIManager menuMgr)
        {
            if (_panelRoot == null) return;

            if (!_panelRoot.activeSelf)
            {
                _mods = ModConfigManager.BuildScriptModList();
                // Example: if entry 7 was selected and only 5 mods are now found, selection falls
                // back to 0. With an empty list the index also becomes 0, and RebuildLists returns
                // before indexing.
                if (_selectedModIndex >= _mods.Count) _selectedModIndex = 0;

                _panelRoot.SetActive(true);
                _panelRoot.transform.SetAsLastSibling();
                RebuildLists();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// The font falls back to the built-in Arial unless a Text under the manager (inactive ones
        /// included, via the true argument) has a font. The panel is parented to the grandparent of
        /// the first Button found, else that button's parent, else the manager itself.
        /// </summary>
        private static void BuildUI(MenuUIManager menuMgr)
        {
            _cachedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");

            Text? sampleText = menuMgr.GetComponentInChildren<Text>(true);
            if (sampleText != null && sampleText.font != null)
                _cachedFont = sampleText.font;

            Button? sampleButton = menuMgr.GetComponentInChildren<Button>(true);
            Transform parentRoot = menuMgr.transform;

            if (sampleButton != null && sampleButton.transform.parent != null)
            {
                Transform? grandParent = sampleButton.transform.parent.parent;
                parentRoot = grandParent != null ? grandParent : sampleButton.transform.parent;
            }

            // The anchors put the tab at the right-hand end of the parent, with y from 1.02 to
            // 1.09, just above the parent's top edge.
            _tabButtonObj = CreateStyledButton(
                parentRoot, 
                "ModMenu_TabButton", 
                "MODS [CFG]", 
                new Vector2(0.82f, 1.02f), 
                new Vector2(0.98f, 1.09f), 
                new Color(0.18f, 0.45f, 0.22f, 0.95f));
            
            Button? tabBtn = _tabButtonObj.GetComponent<Button>();
            ModMenuMod.RegisterButton(tabBtn, () => TogglePanel(menuMgr));

            // Zero offsets make the panel stretch exactly to its anchors: 3–97% of the parent's
            // width and 5–90% of its height.
            _panelRoot = new GameObject("ModMenu_MainPanel");
            _panelRoot.transform.SetParent(parentRoot, false);
            
            RectTransform panelRect = _panelRoot.AddComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.03f, 0.05f);
            panelRect.anchorMax = new Vector2(0.97f, 0.90f);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;

            Image panelImg = _panelRoot.AddComponent<Image>();
            panelImg.color = new Color(0.08f, 0.08f, 0.10f, 0.96f);

            // Header spans up to 85% of the width, leaving room for the close button at 92–98%.
            CreateLabel(_panelRoot.transform, "Header", "ACTIVE MODS & CONFIG EDITOR", 
                new Vector2(0.02f, 0.90f), new Vector2(0.85f, 0.98f), 
                18, TextAnchor.MiddleLeft, Color.white);

            GameObject closeBtnObj = CreateStyledButton(
                _panelRoot.transform, 
                "CloseBtn", 
                "X", 
                new Vector2(0.92f, 0.91f), 
                new Vector2(0.98f, 0.98f), 
                new Color(0.60f, 0.15f, 0.15f, 1.0f));
            
            Button? closeBtn = closeBtnObj.GetComponent<Button>();
            ModMenuMod.RegisterButton(closeBtn, Hide);

            // Left column covers 2–34% of the panel width, and the right column starts at 36%, so
            // a small gap separates them.
            GameObject leftRoot = new GameObject("LeftModsList");
            leftRoot.transform.SetParent(_panelRoot.transform, false);
            RectTransform leftRootRect = leftRoot.AddComponent<RectTransform>();
            leftRootRect.anchorMin = new Vector2(0.02f, 0.04f);
            leftRootRect.anchorMax = new Vector2(0.34f, 0.88f);
            leftRootRect.offsetMin = Vector2.zero;
            leftRootRect.offsetMax = Vector2.zero;
            _leftListRoot = leftRoot.transform;

            GameObject rightRoot = new GameObject("RightConfigList");
            rightRoot.transform.SetParent(_panelRoot.transform, false);
            RectTransform rightRootRect = rightRoot.AddComponent<RectTransform>();
            rightRootRect.anchorMin = new Vector2(0.36f, 0.04f);
            rightRootRect.anchorMax = new Vector2(0.98f, 0.88f);
            rightRootRect.offsetMin = Vector2.zero;
            rightRootRect.offsetMax = Vector2.zero;
            _rightConfigRoot = rightRoot.transform;

            // The panel starts hidden; only TogglePanel shows it.
            _panelRoot.SetActive(false);
        }

        /// <summary>
        /// Clears registrations and destroys old controls before creating new ones. Unity's
        /// Object.Destroy is deferred to the end of the frame, so old and new objects coexist
        /// briefly, but every callback is bound to the new buttons only.
        /// </summary>
        private static void RebuildLists()
        {
            ModMenuMod.ClearRegisteredButtons();
            ClearChildren(_leftListRoot);
            ClearChildren(_rightConfigRoot);

            // With no mods nothing else is drawn, so _mods[_selectedModIndex] below is never
            // reached on an empty list.
            if (_mods.Count == 0)
            {
                CreateLabel(_leftListRoot, "Empty", "No active mods found", 
                    new Vector2(0f, 0.8f), new Vector2(1f, 0.95f), 
                    14, TextAnchor.MiddleCenter, Color.gray);
                return;
            }

            // At most ten buttons are drawn, so mods past the tenth get no entry in the left list.
            int maxVisible = Math.Min(_mods.Count, 10);
            for (int i = 0; i < maxVisible; i++)
            {
                // The for-loop variable is shared by all iterations, so without this copy every
                // lambda would see the final value of i.
                int capturedIdx = i;
                ModMenuItem mod = _mods[i];
                bool isSelected = (i == _selectedModIndex);
                bool isModActive = ModToggleManager.IsModEnabled(mod);
                
                // Each button is 0.085 tall on a 0.095 step. Example: i = 0 spans 0.915–1.0, and i
                // = 9 spans 0.06–0.145.
                float btnTop = 1f - i * 0.095f;
                float btnBot = btnTop - 0.085f;
                
                // Green shades mark enabled mods and red shades mark disabled ones; the brighter
                // shade of each pair marks the selection.
                Color bgColor = isSelected ? new Color(0.22f, 0.48f, 0.28f, 1f) : new Color(0.18f, 0.18f, 0.22f, 1f);
                if (!isModActive)
                {
                    bgColor = isSelected ? new Color(0.50f, 0.20f, 0.20f, 1f) : new Color(0.25f, 0.14f, 0.14f, 1f);
                }

                string displayLabel = $"{(isModActive ? "[ON] " : "[OFF] ")}{mod.Name}";
                GameObject itemBtn = CreateStyledButton(
                    _leftListRoot, 
                    $"ModBtn_{i}", 
                    displayLabel, 
                    new Vector2(0f, btnBot), 
                    new Vector2(1f, btnTop), 
                    bgColor);
                
                Button? btnComponent = itemBtn.GetComponent<Button>();
                ModMenuMod.RegisterButton(btnComponent, () => 
                {
                    _selectedModIndex = capturedIdx;
                    _configPage = 0;
                    RebuildLists();
                });
            }

            // The index is in range here because TogglePanel clamped it and list buttons only
            // store indexes below the count.
            ModMenuItem selectedMod = _mods[_selectedModIndex];
            bool modIsActive = ModToggleManager.IsModEnabled(selectedMod);

            Color switchColor = modIsActive ? 
                new Color(0.16f, 0.48f, 0.22f, 1f) : 
                new Color(0.55f, 0.16f, 0.16f, 1f);

            string switchText = modIsActive ? "MOD STATUS: ENABLED" : "MOD STATUS: DISABLED";
            GameObject modToggleBtn = CreateStyledButton(
                _rightConfigRoot, 
                "ToggleModStateBtn", 
                switchText, 
                new Vector2(0.02f, 0.89f), 
                new Vector2(0.55f, 0.99f), 
                switchColor);
            
            Button? switchBtnComponent = modToggleBtn.GetComponent<Button>();
            // The lambda captures this mod object, so the toggle targets it even if the selection
            // changes later.
            ModMenuMod.RegisterButton(switchBtnComponent, () => 
            {
                ModToggleManager.ToggleMod(selectedMod);
                RebuildLists();
            });

            // Flattens all of the mod's categories in order into one list, which drives both
            // paging and the reset-all button.
            var allEntries = new List<MelonPreferences_Entry>();
            foreach (MelonPreferences_Category category in selectedMod.Categories)
            {
                // Null categories and categories with null Entries are skipped.
                if (category?.Entries != null)
                    allEntries.AddRange(category.Entries);
            }

            if (allEntries.Count > 0)
            {
                GameObject resetBtnObj = CreateStyledButton(
                    _rightConfigRoot, 
                    "ResetDefaultsBtn", 
                    "RESET DEFAULTS", 
                    new Vector2(0.58f, 0.89f), 
                    new Vector2(0.98f, 0.99f), 
                    new Color(0.45f, 0.30f, 0.12f, 1f));
                
                Button? resetBtnComponent = resetBtnObj.GetComponent<Button>();
                ModMenuMod.RegisterButton(resetBtnComponent, () => 
                {
                    ModConfigManager.ResetAllToDefault(allEntries);
                    RebuildLists();
                });
            }

            // Mods without entries get only the status toggle and a notice, and no pager.
            if (allEntries.Count == 0)
            {
                CreateLabel(_rightConfigRoot, "NoCfg", 
                    $"Mod '{selectedMod.Name}' ({selectedMod.Version})\nNo config entries in MelonPreferences.cfg.\nYou can toggle this mod ON/OFF using the button above.", 
                    new Vector2(0.05f, 0.35f), new Vector2(0.95f, 0.78f), 
                    14, TextAnchor.MiddleCenter, new Color(0.75f, 0.75f, 0.75f, 1.0f));
                return;
            }

            // Ceiling division: 12 entries give (12 + 4) / 5 = 3 pages, and 10 give 14 / 5 = 2.
            int totalPages = (allEntries.Count + EntriesPerPage - 1) / EntriesPerPage;
            if (_configPage >= totalPages) _configPage = 0;

            int startIndex = _configPage * EntriesPerPage;
            // The last page may be partial. Example: 12 entries on page 2 start at index 10 and
            // draw min(5, 2) = 2 rows.
            int loopCount = Math.Min(EntriesPerPage, allEntries.Count - startIndex);

            for (int rowIdx = 0; rowIdx < loopCount; rowIdx++)
            {
                MelonPreferences_Entry settingEntry = allEntries[startIndex + rowIdx];
                // Rows are 0.12 tall on a 0.14 step. Row 0 spans 0.72–0.84 and row 4 spans
                // 0.16–0.28, which stays clear of the pager at 0.01–0.11.
                float rowTop = 0.84f - rowIdx * 0.14f;
                float rowBot = rowTop - 0.12f;
                
                BuildEntryRow(_rightConfigRoot, settingEntry, rowBot, rowTop);
            }

            if (totalPages > 1)
            {
                GameObject prevPageBtn = CreateStyledButton(
                    _rightConfigRoot, 
                    "PrevPage", 
                    "< PREV", 
                    new Vector2(0.08f, 0.01f), 
                    new Vector2(0.34f, 0.11f), 
                    new Color(0.25f, 0.25f, 0.30f, 1f));
                
                Button? prevBtnComponent = prevPageBtn.GetComponent<Button>();
                ModMenuMod.RegisterButton(prevBtnComponent, () => 
                {
                    // Wraps backwards. With 3 pages, page 0 goes to (0 - 1 + 3) % 3 = 2.
                    // totalPages is the value captured at this rebuild.
                    _configPage = (_configPage - 1 + totalPages) % totalPages;
                    RebuildLists();
                });

                CreateLabel(_rightConfigRoot, "PageInfo", $"Page {_configPage + 1} / {totalPages}", 
                    new Vector2(0.35f, 0.01f), new Vector2(0.65f, 0.11f), 
                    14, TextAnchor.MiddleCenter, Color.white);

                GameObject nextPageBtn = CreateStyledButton(
                    _rightConfigRoot, 
                    "NextPage", 
                    "NEXT >", 
                    new Vector2(0.66f, 0.01f), 
                    new Vector2(0.92f, 0.11f), 
                    new Color(0.25f, 0.25f, 0.30f, 1f));
                
                Button? nextBtnComponent = nextPageBtn.GetComponent<Button>();
                ModMenuMod.RegisterButton(nextBtnComponent, () => 
                {
                    // Wraps forwards, from the last page back to page 0.
                    _configPage = (_configPage + 1) % totalPages;
                    RebuildLists();
                });
            }
        }

        /// <summary>
        /// Lays out one config row: the identifier label at 2–48% of the width, a value control at
        /// 50–88%, and a reset button at 90–98%. The control depends on the entry's value type:
        /// bool and enum values get a click-to-cycle button, int and float values get minus and
        /// plus hold buttons around a yellow value label, and all other types are shown as
        /// read-only gray text.
        /// </summary>
        private static void BuildEntryRow(Transform parent, MelonPreferences_Entry entry, float bottom, float top)
        {
            string displayKey = entry.Identifier;
            
            CreateLabel(parent, $"Lbl_{entry.Identifier}", displayKey, 
                new Vector2(0.02f, bottom), new Vector2(0.48f, top), 
                14, TextAnchor.MiddleLeft, Color.white);

            Type type = entry.GetReflectedType();

            if (type == typeof(bool) || type.IsEnum)
            {
                string currentValText = ModConfigManager.FormatValue(entry);
                GameObject cfgToggleBtn = CreateStyledButton(
                    parent, 
                    $"Toggle_{entry.Identifier}", 
                    currentValText, 
                    new Vector2(0.50f, bottom), 
                    new Vector2(0.88f, top), 
                    new Color(0.20f, 0.25f, 0.32f, 1f));
                
                Button? configBtnComponent = cfgToggleBtn.GetComponent<Button>();
                ModMenuMod.RegisterButton(configBtnComponent, () => 
                {
                    ModConfigManager.ToggleOrCycleEntry(entry);
                    RebuildLists();
                });
            }
            else if (type == typeof(int) || type == typeof(float))
            {
                // The returned Text is handed to both hold-step registrations along with the entry
                // and a step of -1 or +1.
                Text? valLabel = CreateLabel(parent, $"Val_{entry.Identifier}", ModConfigManager.FormatValue(entry), 
                    new Vector2(0.61f, bottom), new Vector2(0.77f, top), 
                    14, TextAnchor.MiddleCenter, Color.yellow);
                
                GameObject minusButton = CreateStyledButton(
                    parent, 
                    $"Minus_{entry.Identifier}", 
                    "-", 
                    new Vector2(0.50f, bottom), 
                    new Vector2(0.60f, top), 
                    new Color(0.35f, 0.2f, 0.2f, 1f));
                
                Button? minusBtnComponent = minusButton.GetComponent<Button>();
                ModMenuMod.RegisterHoldStepButton(minusBtnComponent, entry, -1, valLabel);

                GameObject plusButton = CreateStyledButton(
                    parent, 
                    $"Plus_{entry.Identifier}", 
                    "+", 
                    new Vector2(0.78f, bottom), 
                    new Vector2(0.88f, top), 
                    new Color(0.2f, 0.35f, 0.2f, 1f));
                
                Button? plusBtnComponent = plusButton.GetComponent<Button>();
                ModMenuMod.RegisterHoldStepButton(plusBtnComponent, entry, 1, valLabel);
            }
            else
            {
                CreateLabel(parent, $"Val_{entry.Identifier}", ModConfigManager.FormatValue(entry), 
                    new Vector2(0.50f, bottom), new Vector2(0.88f, top), 
                    13, TextAnchor.MiddleRight, Color.gray);
            }

            GameObject rstButton = CreateStyledButton(
                parent, 
                $"Reset_{entry.Identifier}", 
                "R", 
                new Vector2(0.90f, bottom), 
                new Vector2(0.98f, top), 
                new Color(0.35f, 0.25f, 0.15f, 1f));
            
            Button? rstBtnComponent = rstButton.GetComponent<Button>();
            // Resets only this entry, writes the preferences file, and redraws so the new value
            // shows.
            ModMenuMod.RegisterButton(rstBtnComponent, () => 
            {
                entry.ResetToDefault();
                MelonPreferences.Save();
                RebuildLists();
            });
        }

        /// <summary>
        /// Creates a button stretched to its anchors. Its Image is the target graphic, so the
        /// Button's color transitions tint that background, and a full-size white label of size 13
        /// is placed on top.
        /// </summary>
        private static GameObject CreateStyledButton(Transform parent, string name, string text, 
            Vector2 anchorMin, Vector2 anchorMax, Color bgColor)
        {
            GameObject btnObj = new GameObject(name);
            btnObj.transform.SetParent(parent, false);
            
            RectTransform rect = btnObj.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image img = btnObj.AddComponent<Image>();
            img.color = bgColor;

            Button btn = btnObj.AddComponent<Button>();
            btn.targetGraphic = img;

            CreateLabel(btnObj.transform, "Text", text, 
                Vector2.zero, Vector2.one, 13, TextAnchor.MiddleCenter, Color.white);
            
            return btnObj;
        }

        /// <summary>
        /// raycastTarget is turned off so labels never catch clicks meant for the buttons they sit
        /// on. The Text is returned so callers can keep a handle to it.
        /// </summary>
        private static Text CreateLabel(Transform parent, string name, string content, 
            Vector2 anchorMin, Vector2 anchorMax, int fontSize, TextAnchor align, Color color)
        {
            GameObject txtObj = new GameObject(name);
            txtObj.transform.SetParent(parent, false);
            
            RectTransform rect = txtObj.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Text txt = txtObj.AddComponent<Text>();
            txt.font = _cachedFont;
            txt.text = content;
            txt.fontSize = fontSize;
            txt.alignment = align;
            txt.color = color;
            txt.raycastTarget = false;
            
            return txt;
        }

        /// <summary>
        /// A null root is ignored. Because Destroy is deferred, childCount does not drop during the
        /// loop.
        /// </summary>
        private static void ClearChildren(Transform? root)
        {
            if (root == null) return;
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(root.GetChild(i).gameObject);
            }
        }
    }

    /// <summary>
    /// One left-list entry: either a registered melon with the categories matched to it, or an
    /// unmatched preference category on its own (IsUnlinkedCategory set, Melon left null, Version
    /// "CFG").
    /// </summary>
    public class ModMenuItem
    {
        public string Name = string.Empty;
        public string Version = string.Empty;
        public string Author = string.Empty;
        public List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        public MelonBase? Melon;
        public bool IsUnlinkedCategory;
    }

    public static class ModConfigManager
    {
        /// <summary>
        /// Runs in two passes. The first makes one item per registered melon, skipping one named
        /// "ModMenu", and attaches each category whose normalized identifier or display name
        /// contains the normalized melon name or assembly name. The second turns each leftover
        /// category that has entries into a standalone item, skipping MelonLoader-prefixed
        /// categories and "ModMenu_States". Melon items keep registration order and come before
        /// standalone ones.
        /// </summary>
        public static List<ModMenuItem> BuildScriptModList()
        {
            List<ModMenuItem> result = new List<ModMenuItem>();
            // Case-insensitive set of category identifiers already attached to some melon, so the
            // second pass does not list them again.
            HashSet<string> handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (MelonBase melon in MelonBase.RegisteredMelons)
            {
                if (melon?.Info == null || string.Equals(melon.Info.Name, "ModMenu", StringComparison.OrdinalIgnoreCase))
                    continue;

                var item = new ModMenuItem
                {
                    Name = melon.Info.Name ?? "Unknown Mod",
                    Version = melon.Info.Version ?? "1.0.0",
                    Author = melon.Info.Author ?? "Unknown",
                    Melon = melon
                };

                string normName = Normalize(item.Name);
                // Normalize returns an empty string for null, which disables the assembly-name
                // test when there is no assembly name.
                string normAssemblyName = Normalize(melon.MelonAssembly?.Assembly?.GetName().Name);

                foreach (MelonPreferences_Category category in MelonPreferences.Categories)
                {
                    if (category == null || string.Equals(category.Identifier, "ModMenu_States", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string candidateId = Normalize(category.Identifier);
                    string candidateDisplay = Normalize(category.DisplayName);

                    // Substring matching on normalized text. Example: melon "Better Camera"
                    // becomes "bettercamera", which is contained in "bettercamerasettings" from
                    // category "BetterCamera_Settings". One category can attach to several melons.
                    bool match = (!string.IsNullOrEmpty(normName) && (candidateId.Contains(normName) || candidateDisplay.Contains(normName))) ||
                                 (!string.IsNullOrEmpty(normAssemblyName) && (candidateId.Contains(normAssemblyName) || candidateDisplay.Contains(normAssemblyName)));

                    if (match)
                    {
                        item.Categories.Add(category);
                        if (!string.IsNullOrEmpty(category.Identifier))
                            handled.Add(category.Identifier);
                    }
                }
                result.Add(item);
            }

            // Second pass. Categories with no identifier or no entries never get an item of their
            // own.
            foreach (MelonPreferences_Category category in MelonPreferences.Categories)
            {
                if (category == null || string.IsNullOrEmpty(category.Identifier)) 
                    continue;

                if (!handled.Contains(category.Identifier) && 
                    category.Entries != null && 
                    category.Entries.Count > 0 && 
                    !category.Identifier.StartsWith("MelonLoader", StringComparison.OrdinalIgnoreCase) && 
                    !string.Equals(category.Identifier, "ModMenu_States", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(new ModMenuItem
                    {
                        Name = category.Identifier,
                        Version = "CFG",
                        Author = "MelonPreferences",
                        IsUnlinkedCategory = true,
                        Categories = new List<MelonPreferences_Category> { category }
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// A null list is ignored and null entries are skipped; the file is saved once after all
        /// resets.
        /// </summary>
        public static void ResetAllToDefault(List<MelonPreferences_Entry> entries)
        {
            if (entries == null) return;
            
            foreach (MelonPreferences_Entry entry in entries)
            {
                entry?.ResetToDefault();
            }
            MelonPreferences.Save();
        }

        /// <summary>
        /// A bool is flipped. An enum moves to the next value in Enum.GetValues order and wraps
        /// around. Example: with values A, B and C and current value C, idx 2 gives (2 + 1) % 3 =
        /// 0, which is A. A value not defined in the enum gives idx -1 and so moves to the first
        /// value. The file is saved only when a value was written.
        /// </summary>
        public static void ToggleOrCycleEntry(MelonPreferences_Entry entry)
        {
            if (entry == null) return;
            
            Type type = entry.GetReflectedType();
            if (type == typeof(bool))
            {
                if (entry.BoxedValue is bool boolVal)
                {
                    entry.BoxedValue = !boolVal;
                    MelonPreferences.Save();
                }
            }
            else if (type.IsEnum && entry.BoxedValue != null)
            {
                Array values = Enum.GetValues(type);
                if (values.Length > 0)
                {
                    int idx = Array.IndexOf(values, entry.BoxedValue);
                    int nextIdx = (idx + 1) % values.Length;
                    object? nextVal = values.GetValue(nextIdx);
                    if (nextVal != null)
                    {
                        entry.BoxedValue = nextVal;
                        MelonPreferences.Save();
                    }
                }
            }
        }

        /// <summary>
        /// An int gets delta rounded with Math.Round, whose default to-even rule turns 0.5 into 0
        /// and 1.5 into 2. A float gets delta added and the result rounded to two decimals, so
        /// repeated steps do not build up float noise. No minimum or maximum is enforced here.
        /// saveImmediately lets a caller make several steps before saving.
        /// </summary>
        public static void StepNumericEntry(MelonPreferences_Entry entry, float delta, bool saveImmediately = true)
        {
            if (entry == null) return;
            
            Type type = entry.GetReflectedType();
            if (type == typeof(int) && entry.BoxedValue is int intVal)
            {
                entry.BoxedValue = intVal + (int)Math.Round(delta);
                if (saveImmediately) MelonPreferences.Save();
            }
            else if (type == typeof(float) && entry.BoxedValue is float floatVal)
            {
                float newVal = floatVal + delta;
                entry.BoxedValue = (float)Math.Round(newVal, 2);
                if (saveImmediately) MelonPreferences.Save();
            }
        }

        /// <summary>
        /// A bool is shown as ON or OFF. A float uses "0.##" with the invariant culture, so 2 shows
        /// as "2", 1.5 as "1.5" and 1.456 as "1.46". Other values, enums included, use ToString.
        /// </summary>
        public static string FormatValue(MelonPreferences_Entry entry)
        {
            if (entry == null || entry.BoxedValue == null) return "null";
            
            if (entry.BoxedValue is bool boolVal)
            {
                return boolVal ? "ON" : "OFF";
            }
            if (entry.BoxedValue is float floatVal)
            {
                return floatVal.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            return entry.BoxedValue.ToString() ?? "null";
        }

        /// <summary>
        /// Strips spaces, underscores and hyphens, then lowercases. Example: "Better_Camera-Mod"
        /// becomes "bettercameramod", and null or empty input becomes an empty string.
        /// </summary>
        private static string Normalize(string? s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
        }
    }
}
