/*
 * Draws the Properties / Business tab of the mod menu as an immediate-mode IMGUI layout that is
 * rebuilt on every GUI pass. A filterable, scrollable list on the left sets
 * propertyBusinessSelectedKey. The right column reads that selection back through
 * GetSelectedPropertyBusinessEntry and shows three stacked panels: selected-entry actions,
 * employee hiring and the registered-employee roster. Selection state (property key, employee key)
 * and the two scroll positions live in fields, so they carry across frames. Host-only actions are
 * greyed out and disabled when IsHostCommandFeatureLockedForClient reports a lock, and the GUI
 * state is restored after each such group.
 */
using System;
using MelonLoader;
using UnityEngine;
using Color = UnityEngine.Color;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        private void RenderModernPropertiesBusinessTab(float width, float height)
        {
            // Runs once at the top of every draw, so the list, count and selection below all read
            // the registry as it stands after this call.
            RefreshPropertyBusinessRegistry(false);
            DrawContentTitle("Properties / Business", width);

            const float searchTop = 72f;
            const float leftPad = 18f;
            const float columnGap = 16f;
            // Splits the area inside the two 18px side margins (the 36) and the 16px gap: 58% goes
            // to the list column and the rest to the side column. For width 800: 748 * 0.58 =
            // 433.84 for the list, 314.16 for the side column, and the side column starts at x
            // 467.84.
            float columnWidth = (width - 36f - columnGap) * 0.58f;
            float sideWidth = width - 36f - columnGap - columnWidth;
            float sideLeft = leftPad + columnWidth + columnGap;

            Rect searchPanel = new Rect(leftPad, searchTop, columnWidth, 42f);
            DrawFilledRect(searchPanel, new Color(0.075f, 0.075f, 0.075f, 1f));
            const float clearWidth = 72f;
            // The search box takes the panel width minus the Clear button and margins. For a
            // 433.84 panel it is 335.84 wide, and Clear sits 6px after it, leaving a 10px right
            // margin.
            Rect searchRect = new Rect(searchPanel.x + 10f, searchPanel.y + 6f, searchPanel.width - 26f - clearWidth, 30f);
            Rect clearSearch = new Rect(searchRect.xMax + 6f, searchRect.y, clearWidth, 30f);
            DrawStyledInputBox(searchRect, "property_business_search", ref propertyBusinessSearch, "Search property/business...");
            // Clear also drops keyboard focus, but only if the search box owned it. It resets the
            // list scroll to the top because the unfiltered list can be much longer than the
            // filtered one.
            if (DrawModernActionButton(clearSearch, "Clear", false))
            {
                propertyBusinessSearch = string.Empty;
                if (activeInput == "property_business_search")
                {
                    activeInput = null;
                }

                propertyBusinessScroll = Vector2.zero;
            }

            // Only reports whether the registry has loaded and its total size; the filtered count
            // is not shown.
            GUIStyle metaStyle = new GUIStyle(GUI.skin.label);
            metaStyle.fontSize = 11;
            metaStyle.normal.textColor = Color.white;
            GUI.Label(
                new Rect(leftPad + 2f, searchTop + 46f, columnWidth - 4f, 20f),
                propertyBusinessRegistryLoaded
                    ? "Live purchasable registry: " + propertyBusinessRegistry.Count
                    : "Waiting for property/business registry...",
                metaStyle);

            // Normalised once per frame (null-safe, trimmed, lowercased) and matched as a plain
            // substring against name, code and kind. An empty hint matches every entry.
            string filterHint = (propertyBusinessSearch ?? string.Empty).Trim().ToLowerInvariant();
            int visibleCount = 0;
            // First pass only counts matches so the scroll content height is known before
            // BeginScrollView. Its filter test must stay identical to the one in the drawing loop,
            // or the scroll area will not fit the rows actually drawn.
            for (int i = 0; i < propertyBusinessRegistry.Count; i++)
            {
                PropertyBusinessEntry candidate = propertyBusinessRegistry[i];
                string filterData = (candidate.Name + " " + candidate.Code + " " + candidate.Kind).ToLowerInvariant();
                if (filterHint.Length == 0 || filterData.Contains(filterHint))
                {
                    visibleCount++;
                }
            }

            Rect panel = new Rect(leftPad, searchTop + 70f, columnWidth, height - searchTop - 106f);
            DrawFilledRect(panel, new Color(0.075f, 0.075f, 0.075f, 1f));
            float propertyRowHeight = 48f;
            float contentWidth = panel.width - 24f;
            // Each row takes 48px plus a 4px gap, and 8px is added for padding. For example, 10
            // matches give 10 * 52 + 8 = 528, and the content is never shorter than the viewport.
            Rect content = new Rect(0f, 0f, contentWidth, Mathf.Max(panel.height - 8f, visibleCount * (propertyRowHeight + 4f) + 8f));
            // The viewport is inset 4px inside the panel. Inside the scroll view, rectangles are
            // in content coordinates, which is why rows start at x 4 and y 4 rather than at panel
            // positions.
            propertyBusinessScroll = GUI.BeginScrollView(
                new Rect(panel.x + 4f, panel.y + 4f, panel.width - 8f, panel.height - 8f),
                propertyBusinessScroll,
                content);
            GUIStyle propertyRowStyle = new GUIStyle(GUI.skin.button);
            ClearMenuStyleBackgrounds(propertyRowStyle);
            propertyRowStyle.fontSize = 13;
            propertyRowStyle.richText = true;
            propertyRowStyle.normal.textColor = Color.white;
            propertyRowStyle.hover.textColor = propertyRowStyle.normal.textColor;
            propertyRowStyle.active.textColor = propertyRowStyle.normal.textColor;
            float y = 4f;
            // Second pass draws the rows, applying the same filter test with the condition
            // inverted.
            for (int i = 0; i < propertyBusinessRegistry.Count; i++)
            {
                PropertyBusinessEntry entry = propertyBusinessRegistry[i];
                string filterData = (entry.Name + " " + entry.Code + " " + entry.Kind).ToLowerInvariant();
                if (filterHint.Length > 0 && !filterData.Contains(filterHint))
                {
                    continue;
                }

                // Selection is matched by Key, ignoring case, not by list index, so it survives
                // reordering and filtering of the registry.
                bool isSelected = string.Equals(entry.Key, propertyBusinessSelectedKey, StringComparison.OrdinalIgnoreCase);
                Rect row = new Rect(4f, y, content.width - 12f, propertyRowHeight);
                DrawFilledRect(row, isSelected ? new Color(0.20f, 0.20f, 0.20f, 1f) : new Color(0.110f, 0.110f, 0.110f, 1f));

                // Rich text is enabled on the row style so the name renders bold. The row shows
                // the raw EmployeeCapacity even when infinite employees is on, unlike the selected
                // panel.
                string rowText = "<b>" + entry.Name + "</b>\n" + entry.Kind + "   •   " + FormatPropertyBusinessPrice(entry.Price) + "   •   Employees " + entry.EmployeeCount + "/" + entry.EmployeeCapacity;
                if (GUI.Button(row, rowText, propertyRowStyle))
                {
                    // These comparisons must run before propertyBusinessSelectedKey is
                    // overwritten. Switching to a different entry clears the chosen employee and
                    // resets the roster scroll. Clicking the already-selected entry leaves both
                    // untouched.
                    if (!string.Equals(propertyBusinessSelectedKey, entry.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        propertyBusinessEmployeeScroll = Vector2.zero;
                    }

                    if (!string.Equals(propertyBusinessSelectedKey, entry.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        propertyBusinessSelectedEmployeeKey = string.Empty;
                        propertyBusinessEmployeeScroll = Vector2.zero;
                    }

                    propertyBusinessSelectedKey = entry.Key;
                }

                y += propertyRowHeight + 4f;
            }

            GUI.EndScrollView();

            // Read after the list loop, so a click handled this frame is reflected in the side
            // panels in the same frame.
            PropertyBusinessEntry selected = GetSelectedPropertyBusinessEntry();
            // Evaluated once per frame and reused by every host-only button below.
            bool propertyClientCommandsLocked = IsHostCommandFeatureLockedForClient();

            const float selectedPanelHeight = 148f;
            Rect selectedPanel = new Rect(sideLeft, searchTop, sideWidth, selectedPanelHeight);
            DrawFilledRect(selectedPanel, new Color(0.075f, 0.075f, 0.075f, 1f));

            float lowerContentLeft = selectedPanel.x + 14f;
            float lowerContentWidth = selectedPanel.width - 28f;
            const float lowerButtonGap = 6f;
            const float lowerButtonHeight = 22f;
            GUIStyle selectedTitle = new GUIStyle(GUI.skin.label);
            selectedTitle.fontSize = 16;
            selectedTitle.richText = true;
            selectedTitle.normal.textColor = Color.white;
            GUI.Label(
                new Rect(lowerContentLeft, selectedPanel.y + 10f, lowerContentWidth, 22f),
                "<b>Selected</b>",
                selectedTitle);

            GUIStyle selectedInfo = new GUIStyle(GUI.skin.label);
            selectedInfo.fontSize = 12;
            selectedInfo.wordWrap = true;
            selectedInfo.normal.textColor = Color.white;
            if (selected != null)
            {
                string selectedInfoText = "<b>" + selected.Name + "</b>   •   " + selected.Kind + "\n" +
                    FormatPropertyBusinessPrice(selected.Price) + "   •   Owned: " + (selected.IsOwned ? "Yes" : "No") + "   •   Employees " + selected.EmployeeCount + "/" + (IsInfiniteEmployeesEnabled(selected) ? "∞" : selected.EmployeeCapacity.ToString());
                GUIStyle selectedInfoRich = new GUIStyle(selectedInfo);
                selectedInfoRich.richText = true;
                GUI.Label(new Rect(lowerContentLeft, selectedPanel.y + 32f, lowerContentWidth, 34f), selectedInfoText, selectedInfoRich);

                // Two buttons share the inner width with one 6px gap between them, so each gets
                // half of the width minus the gap.
                float actionWidth = (lowerContentWidth - lowerButtonGap) * 0.5f;
                float actionY = selectedPanel.y + 68f;
                // TELEPORT and UNLOCK are drawn before the lock check, so they stay clickable for
                // clients.
                if (DrawModernActionButton(new Rect(lowerContentLeft, actionY, actionWidth, lowerButtonHeight), "TELEPORT", false))
                {
                    TeleportToSelectedPropertyBusiness(selected);
                }

                if (DrawModernActionButton(new Rect(lowerContentLeft + actionWidth + lowerButtonGap, actionY, actionWidth, lowerButtonHeight), "UNLOCK", true))
                {
                    UnlockSelectedPropertyBusiness(selected);
                }

                float worldActionY = actionY + lowerButtonHeight + 2f;
                // The current enabled flag and tint are saved, because the lock changes global GUI
                // state. Without the restore below, every control drawn later in this pass would
                // also be disabled and grey.
                bool propertyClientGuiWasEnabled = GUI.enabled;
                Color propertyClientGuiColor = GUI.color;
                if (propertyClientCommandsLocked)
                {
                    GUI.enabled = false;
                    GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
                }

                // When locked, the label gains a "(Host only)" suffix, and the button is disabled
                // so the request call cannot fire.
                if (DrawModernActionButton(new Rect(lowerContentLeft, worldActionY, actionWidth, lowerButtonHeight), propertyClientCommandsLocked ? "SET IDLE (ALL) (Host only)" : "SET IDLE (ALL)", false))
                {
                    RequestOrSetPropertyGroupIdleHere(selected);
                }

                if (DrawModernActionButton(new Rect(lowerContentLeft + actionWidth + lowerButtonGap, worldActionY, actionWidth, lowerButtonHeight), propertyClientCommandsLocked ? "SET DISPOSAL (Host only)" : "SET DISPOSAL", false))
                {
                    RequestOrSetPropertyCleanerDisposalHere(selected);
                }

                GUI.color = propertyClientGuiColor;
                GUI.enabled = propertyClientGuiWasEnabled;
            }
            else
            {
                GUI.Label(
                    new Rect(lowerContentLeft, selectedPanel.y + 40f, lowerContentWidth, 44f),
                    "Select one property or business from the live registry.",
                    selectedInfo);
            }

            // Drawn outside the selection check, so this button is available even with nothing
            // selected, and it is never host-locked.
            if (DrawModernActionButton(new Rect(lowerContentLeft, selectedPanel.y + 116f, lowerContentWidth, 20f), "RESET MANAGEMENT CLIPBOARD", false))
            {
                ResetManagementClipboardRecovery();
            }

            float managementTop = selectedPanel.yMax + 10f;
            const float managementPanelHeight = 96f;
            Rect managementPanel = new Rect(sideLeft, managementTop, sideWidth, managementPanelHeight);
            DrawFilledRect(managementPanel, new Color(0.075f, 0.075f, 0.075f, 1f));
            GUI.Label(
                new Rect(managementPanel.x + 14f, managementPanel.y + 10f, managementPanel.width - 28f, 22f),
                "<b>Hire Employees</b>",
                selectedTitle);

            if (selected != null)
            {
                // The native capacity decides whether hiring applies at all. At zero or below, the
                // status reads "No employee capacity." and the toggle is labelled N/A.
                int hireCapacity = GetPropertyBusinessNativeEmployeeCapacity(selected);
                bool infiniteEnabled = IsInfiniteEmployeesEnabled(selected);
                // Available slots never go negative. For example, capacity 4 with 5 hired shows
                // "Available: 0   •   Hired 5/4".
                string cap = hireCapacity > 0
                    ? (infiniteEnabled
                        ? "Available: ∞   •   Hired " + selected.EmployeeCount + "/∞"
                        : "Available: " + Mathf.Max(0, selected.EmployeeCapacity - selected.EmployeeCount) + "   •   Hired " + selected.EmployeeCount + "/" + selected.EmployeeCapacity)
                    : "No employee capacity.";

                float capacityWidth = 156f;
                const float capacityGap = 8f;
                // The status label width leaves room for the 156px toggle plus an 8px gap, but
                // never drops below 60px.
                GUI.Label(
                    new Rect(
                        managementPanel.x + 14f,
                        managementPanel.y + 31f,
                        Mathf.Max(60f, managementPanel.width - 28f - capacityWidth - capacityGap),
                        16f),
                    cap,
                    selectedInfo);

                string infiniteLabel = hireCapacity <= 0
                    ? "Infinite Employee: N/A"
                    : (infiniteEnabled ? "Infinite Employee: ON" : "Infinite Employee");
                if (DrawModernActionButton(
                    new Rect(
                        managementPanel.xMax - 14f - capacityWidth,
                        managementPanel.y + 27f,
                        capacityWidth,
                        22f),
                    infiniteLabel,
                    false))
                {
                    ToggleInfiniteEmployees(selected);
                }

                const float roleGap = 5f;
                float roleWidth = (managementPanel.width - 28f - roleGap) * 0.5f;
                const float roleHeight = 22f;
                float roleTop = managementPanel.y + 51f;
                // Lays out at most four role buttons in a 2×2 grid. Null roles and roles other
                // than Botanist, Chemist, Cleaner or Handler are skipped without advancing placed,
                // so the grid has no holes. For example, the third accepted role (placed 2) lands
                // in column 0, row 1.
                for (int ri = 0, placed = 0; ri < propertyBusinessEmployeeRoles.Count && placed < 4; ri++)
                {
                    PropertyEmployeeRole role = propertyBusinessEmployeeRoles[ri];
                    if (role == null)
                    {
                        continue;
                    }

                    if (!string.Equals(role.Name, "Botanist", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(role.Name, "Chemist", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(role.Name, "Cleaner", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(role.Name, "Handler", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    int count = GetPropertyBusinessRoleCount(selected, role);
                    // Hire buttons are identified as "hire:" plus the role command. "Unavailable"
                    // shows only while the realtime clock is before
                    // propertyBusinessUnavailableUntil and the stored key equals this exact
                    // string.
                    string key = "hire:" + role.Command;
                    string text = Time.realtimeSinceStartup < propertyBusinessUnavailableUntil && string.Equals(propertyBusinessUnavailableRole, key, StringComparison.OrdinalIgnoreCase)
                        ? "Unavailable"
                        : "Hire " + role.Name + " [" + count + "]";

                    int col = placed % 2;
                    int rRow = placed / 2;
                    // GUI state is saved and restored per button, so the disabling for one hire
                    // button never leaks into the next button or the roster panel.
                    bool hireGuiWasEnabled = GUI.enabled;
                    Color hireGuiColor = GUI.color;
                    if (propertyClientCommandsLocked)
                    {
                        GUI.enabled = false;
                        GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
                    }

                    if (DrawPropertyBusinessRoleButton(
                        new Rect(managementPanel.x + 14f + col * (roleWidth + roleGap), roleTop + rRow * (roleHeight + 3f), roleWidth, roleHeight),
                        propertyClientCommandsLocked ? text + " (Host only)" : text,
                        GetPropertyBusinessRoleColor(role.Name)))
                    {
                        RequestOrHirePropertyBusinessRoleOnce(selected, role);
                    }

                    GUI.color = hireGuiColor;
                    GUI.enabled = hireGuiWasEnabled;
                    placed++;
                }
            }
            else
            {
                GUI.Label(
                    new Rect(managementPanel.x + 14f, managementPanel.y + 42f, managementPanel.width - 28f, 44f),
                    "Select a property/business before hiring.",
                    selectedInfo);
            }

            float rosterTop = managementPanel.yMax + 10f;
            // The roster fills the remaining height down to 32px above the bottom, but is at least
            // 96px tall.
            Rect rosterPanel = new Rect(sideLeft, rosterTop, sideWidth, Mathf.Max(96f, height - rosterTop - 32f));
            DrawFilledRect(rosterPanel, new Color(0.075f, 0.075f, 0.075f, 1f));
            GUI.Label(
                new Rect(rosterPanel.x + 14f, rosterPanel.y + 10f, rosterPanel.width - 28f, 22f),
                "<b>Registered Employees</b>",
                selectedTitle);

            if (selected != null)
            {
                // The employee list is read from the entry's Target by member name. If the lookup
                // fails, employees stays null and the count is 0.
                object employees = null;
                TryGetMember(selected.Target, "Employees", out employees);

                int visibleEmployeeCount = 0;
                float selectedEmployeeInfoReserve = 0f;
                int employeeCount = employees != null ? GetListLikeCount(employees) : 0;
                object selectedEmployeeRecord = null;
                string selectedEmployeeName = string.Empty;
                string selectedEmployeeRole = string.Empty;
                // First pass over the employees skips nulls and fired records. It counts the
                // visible ones and finds the record whose key matches the stored employee
                // selection, if any.
                for (int i = 0; i < employeeCount; i++)
                {
                    object employee = GetListLikeItem(employees, i);
                    if (employee == null || IsPropertyBusinessEmployeeFired(employee))
                    {
                        continue;
                    }

                    visibleEmployeeCount++;
                    string key = GetPropertyEmployeeRecordKey(selected, employee);
                    if (!string.IsNullOrWhiteSpace(propertyBusinessSelectedEmployeeKey) &&
                        string.Equals(key, propertyBusinessSelectedEmployeeKey, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedEmployeeRecord = employee;
                        selectedEmployeeName = GetPropertyBusinessEmployeeDisplayName(employee);
                        selectedEmployeeRole = ResolvePropertyBusinessEmployeeRole(employee);
                    }
                }

                // When a selected employee is found, 66px is reserved below the title for its info
                // and control rows, pushing the roster list down to start at 102px instead of
                // 36px.
                selectedEmployeeInfoReserve = selectedEmployeeRecord != null ? 66f : 0f;

                if (selectedEmployeeRecord != null)
                {
                    GUIStyle employeeInfoStyle = new GUIStyle(selectedInfo);
                    employeeInfoStyle.richText = true;
                    GUI.Label(
                        new Rect(rosterPanel.x + 14f, rosterPanel.y + 31f, rosterPanel.width - 28f, 18f),
                        "<b>" + selectedEmployeeName + "</b>  •  " + selectedEmployeeRole,
                        employeeInfoStyle);

                    float employeeActionY = rosterPanel.y + 47f;
                    float employeeActionGap = 6f;
                    float employeeActionWidth = (rosterPanel.width - 28f - employeeActionGap) * 0.5f;
                    // TP HERE and SET IDLE are host-only, so the same save, disable and restore
                    // pattern is used. The restore comes before the scale slider and WORK FOR
                    // FREE, which stay enabled for clients.
                    bool tpHereGuiWasEnabled = GUI.enabled;
                    Color tpHereGuiColor = GUI.color;
                    if (propertyClientCommandsLocked)
                    {
                        GUI.enabled = false;
                        GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
                    }

                    if (DrawModernActionButton(
                        new Rect(rosterPanel.x + 14f, employeeActionY, employeeActionWidth, 21f),
                        propertyClientCommandsLocked ? "TP HERE (Host only)" : "TP HERE",
                        false))
                    {
                        RequestOrTeleportPropertyEmployeeHere(selected, selectedEmployeeRecord);
                    }

                    if (DrawModernActionButton(
                        new Rect(rosterPanel.x + 14f + employeeActionWidth + employeeActionGap, employeeActionY, employeeActionWidth, 21f),
                        propertyClientCommandsLocked ? "SET IDLE (Host only)" : "SET IDLE",
                        false))
                    {
                        RequestOrSetPropertyEmployeeIdleHere(selected, selectedEmployeeRecord);
                    }

                    GUI.color = tpHereGuiColor;
                    GUI.enabled = tpHereGuiWasEnabled;
                    // Both values are read fresh each frame from the per-employee runtime state.
                    bool workForFreeEnabled = GetEmployeeRuntimeWorkForFree(selected, selectedEmployeeRecord);
                    float employeeRuntimeTimeScale = GetEmployeeRuntimeTimeScale(selected, selectedEmployeeRecord);
                    const float scaleLabelWidth = 72f;
                    const float workButtonWidth = 126f;
                    const float sliderRightGap = 5f;
                    GUI.Label(
                        new Rect(rosterPanel.x + 14f, employeeActionY + 23f, scaleLabelWidth, 18f),
                        "Scale: " + employeeRuntimeTimeScale.ToString("0") + "x",
                        selectedInfo);
                    // The slider spans from after the 72px label to 5px before the WORK FOR FREE
                    // button, with a 42px minimum width.
                    float sliderLeft = rosterPanel.x + 14f + scaleLabelWidth;
                    float sliderRight = rosterPanel.xMax - 14f - workButtonWidth;
                    float newTimeScale = GUI.HorizontalSlider(
                        new Rect(
                            sliderLeft,
                            employeeActionY + 26f,
                            Mathf.Max(42f, sliderRight - sliderRightGap - sliderLeft),
                            14f),
                        employeeRuntimeTimeScale,
                        1f,
                        10f);
                    // The slider value is snapped to whole steps from 1 to 10. The setter is
                    // called only when the snapped value differs, so dragging from 3.0 to 3.4
                    // rounds back to 3 and writes nothing, while reaching 3.6 writes 4.
                    newTimeScale = Mathf.Clamp(Mathf.Round(newTimeScale), 1f, 10f);
                    if (Mathf.Abs(newTimeScale - employeeRuntimeTimeScale) > 0.01f)
                    {
                        SetEmployeeRuntimeTimeScale(selected, selectedEmployeeRecord, newTimeScale);
                    }

                    if (DrawModernActionButton(
                        new Rect(rosterPanel.xMax - 14f - workButtonWidth, employeeActionY + 22f, workButtonWidth, 24f),
                        workForFreeEnabled ? "WORK FOR FREE: ON" : "WORK FOR FREE",
                        workForFreeEnabled))
                    {
                        ToggleEmployeeRuntimeWorkForFree(selected, selectedEmployeeRecord);
                    }
                }

                // With no visible employees, any remembered employee selection is dropped so it
                // cannot point at a record that no longer shows.
                if (visibleEmployeeCount <= 0)
                {
                    propertyBusinessSelectedEmployeeKey = string.Empty;
                    GUI.Label(
                        new Rect(rosterPanel.x + 14f, rosterPanel.y + 40f, rosterPanel.width - 28f, 34f),
                        "No employees hired at this property.",
                        selectedInfo);
                }
                else
                {
                    const float rowHeight = 30f;
                    const float rowGap = 3f;
                    // List rows begin under the title and under the selected-employee block when
                    // it is shown. The panel keeps at least 34px of height.
                    float rowsTop = rosterPanel.y + 36f + selectedEmployeeInfoReserve;
                    Rect registerPanel = new Rect(
                        rosterPanel.x + 8f,
                        rowsTop,
                        rosterPanel.width - 16f,
                        Mathf.Max(34f, rosterPanel.yMax - rowsTop - 8f));
                    // The content is 18px narrower than the viewport to leave room for the
                    // vertical scrollbar. Its height follows the same rule as the property list,
                    // using 33px per row.
                    Rect registerContent = new Rect(
                        0f,
                        0f,
                        registerPanel.width - 18f,
                        Mathf.Max(registerPanel.height - 4f, visibleEmployeeCount * (rowHeight + rowGap) + 4f));
                    propertyBusinessEmployeeScroll = GUI.BeginScrollView(registerPanel, propertyBusinessEmployeeScroll, registerContent);
                    GUIStyle rowStyle = new GUIStyle(GUI.skin.button);
                    ClearMenuStyleBackgrounds(rowStyle);
                    rowStyle.fontSize = 12;
                    rowStyle.richText = true;
                    // Backgrounds are nulled for every state, so only the filled rectangles drawn
                    // behind each row are visible.
                    rowStyle.normal.background = null;
                    rowStyle.hover.background = null;
                    rowStyle.active.background = null;
                    rowStyle.focused.background = null;
                    rowStyle.normal.textColor = Color.white;
                    rowStyle.hover.textColor = rowStyle.normal.textColor;
                    rowStyle.active.textColor = rowStyle.normal.textColor;
                    rowStyle.focused.textColor = rowStyle.normal.textColor;
                    float rowY = 2f;
                    int visibleEmployeeSlot = 0;
                    bool registerBuilderRetried = false;
                    // Second pass draws one row per non-fired employee in list order. It uses the
                    // same skip test as the counting pass so the rows match the content height.
                    for (int i = 0; i < employeeCount; i++)
                    {
                        object employee = GetListLikeItem(employees, i);
                        if (employee == null || IsPropertyBusinessEmployeeFired(employee))
                        {
                            continue;
                        }

                        // A blank role resolves to "Employee", which also decides the stripe
                        // colour below.
                        string displayRole = ResolvePropertyBusinessEmployeeRole(employee);
                        if (string.IsNullOrWhiteSpace(displayRole))
                        {
                            displayRole = "Employee";
                        }

                        string employeeName = GetPropertyBusinessEmployeeDisplayName(employee);
                        string employeeKey = GetPropertyEmployeeRecordKey(selected, employee);
                        bool selectedEmployee = !string.IsNullOrWhiteSpace(employeeKey) &&
                            string.Equals(employeeKey, propertyBusinessSelectedEmployeeKey, StringComparison.OrdinalIgnoreCase);
                        Color rowColor = GetPropertyBusinessRoleColor(displayRole);
                        Color highlightColor = selectedEmployee
                            ? new Color(0.20f, 0.20f, 0.20f, 1f)
                            : new Color(0.11f, 0.11f, 0.11f, 1f);
                        Rect rowRect = new Rect(2f, rowY, registerContent.width - 6f, rowHeight);
                        DrawFilledRect(rowRect, highlightColor);
                        // A 5px stripe on the row's left edge is drawn in the role colour.
                        DrawFilledRect(new Rect(rowRect.x, rowRect.y, 5f, rowRect.height), rowColor);
                        float rowFireWidth = 52f;
                        // The name button leaves room for the Fire button on the right. Clicking
                        // it only stores the key, and the info block picks that key up on the next
                        // frame.
                        if (GUI.Button(
                            new Rect(rowRect.x + 7f, rowRect.y + 2f, rowRect.width - rowFireWidth - 16f, rowRect.height - 4f),
                            "<b>" + employeeName + "</b>  •  " + displayRole,
                            rowStyle))
                        {
                            propertyBusinessSelectedEmployeeKey = employeeKey;
                        }

                        // The fire key uses the row's position among visible employees, not the
                        // list index. The "Unavailable" marker therefore attaches to a row slot.
                        string fireKey = "fireemployee:" + visibleEmployeeSlot;
                        bool fireAvailable = Time.realtimeSinceStartup >= propertyBusinessUnavailableUntil ||
                            !string.Equals(propertyBusinessUnavailableRole, fireKey, StringComparison.OrdinalIgnoreCase);
                        if (DrawModernActionButton(
                            new Rect(rowRect.xMax - rowFireWidth - 5f, rowRect.y + 3f, rowFireWidth, rowHeight - 6f),
                            fireAvailable ? "Fire" : "Unavailable",
                            false))
                        {
                            // After a successful fire, the loop stops so no further rows are drawn
                            // from this pass's list. The following frame redraws from the
                            // employees list as it is then.
                            if (FirePropertyBusinessEmployee(selected, employee, fireKey, employeeName))
                            {
                                registerBuilderRetried = true;
                                break;
                            }
                        }

                        rowY += rowHeight + rowGap;
                        visibleEmployeeSlot++;
                    }

                    // EndScrollView sits outside the loop, so it still pairs with BeginScrollView
                    // after the early break.
                    GUI.EndScrollView();
                    if (registerBuilderRetried)
                    {
                        // The scroll is reset to the top only after a fire, since the roster has
                        // shrunk.
                        propertyBusinessEmployeeScroll = Vector2.zero;
                    }
                }
            }
            else
            {
                // With no property selected, the employee selection is cleared as well, so a later
                // selection starts with no employee chosen.
                propertyBusinessSelectedEmployeeKey = string.Empty;
                GUI.Label(
                    new Rect(rosterPanel.x + 14f, rosterPanel.y + 42f, rosterPanel.width - 28f, 44f),
                    "Select a property/business to view its employees.",
                    selectedInfo);
            }
        }
    }
}
