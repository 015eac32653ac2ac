/*
 * Draws the menu's flat IMGUI widgets (section labels, buttons, toggle cards, input cards and
 * slider cards) and keeps the game's RV in a repaired or destroyed state for each save. Each
 * widget reserves a full-width row through GUILayoutUtility and then paints inside it with
 * absolute rects, so they must be called from the menu's OnGUI layout pass. For the RV,
 * ResolveNativeRv finds and caches the scene's RV with a throttle.
 * UpdateNativeRvRepairPersistence, given the loaded save path, reads that save's stored flag and,
 * once the RV appears, hands any mismatch to ApplyNativeRvRepairMode.
 * SaveNativeRvRepairStateForCurrentSave writes the flag back, and the hide/restore helpers switch
 * wreck-named child objects while leaving the RV's build grids alone.
 */
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Variables;
using UnityEngine;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
/// <summary>
/// Adds 8px of space, then reserves a 24px full-width row and draws the title in bold white text
/// inset 2px from its edges.
/// </summary>
private void DrawCleanSectionLabel(string title)
{
    GUILayout.Space(8f);
    Rect r = GUILayoutUtility.GetRect(10f, 24f, GUILayout.ExpandWidth(true));
    GUIStyle s = new GUIStyle(GUI.skin.label);
    s.fontSize = 14;
    s.richText = true;
    s.normal.textColor = Color.white;
    GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, 20f), "<b>" + title + "</b>", s);
}

/// <summary>
/// Reserves a full-width row of the given height and returns DrawModernActionButton's click result
/// for it, so the caller acts on the same frame as the click.
/// </summary>
private bool DrawCleanActionGUILayout(string label, bool blue = false, float height = 36f)
{
    Rect r = GUILayoutUtility.GetRect(10f, height, GUILayout.ExpandWidth(true));
    return DrawModernActionButton(r, label, blue);
}

/// <summary>
/// While realtimeSinceStartup is below gridEditorHoldFurnitureWarningUntil, the button grows from
/// 36 to 52px, turns dark red and shows a 30pt "HOLD A FURNITURE" label. A click is still returned
/// in either state.
/// </summary>
private bool DrawGridEditorActionGUILayout()
{
    bool showWarning = Time.realtimeSinceStartup < gridEditorHoldFurnitureWarningUntil;
    float height = showWarning ? 52f : 36f;
    Rect r = GUILayoutUtility.GetRect(10f, height, GUILayout.ExpandWidth(true));
    DrawFilledRect(r, showWarning
        ? new Color(0.24f, 0.08f, 0.08f, 1f)
        : new Color(0.16f, 0.16f, 0.16f, 1f));
    GUIStyle s = new GUIStyle(GUI.skin.button);
    s.fontSize = showWarning ? 30 : 15;
    s.richText = true;
    s.normal.textColor = Color.white;
    // Hover and active text colours copy the normal colour so the label stays white while the
    // mouse is over it or pressing it.
    s.hover.textColor = s.normal.textColor;
    s.active.textColor = s.normal.textColor;
    return GUI.Button(r, showWarning ? "<b>HOLD A FURNITURE</b>" : "<b>Grid Editor</b>", s);
}

/// <summary>
/// Toggle cards use a fixed 58px row. The returned bool comes from DrawModernToggleCard, and the
/// caller must store it to keep the change.
/// </summary>
private bool DrawCleanToggleGUILayout(string label, bool value)
{
    Rect r = GUILayoutUtility.GetRect(10f, 58f, GUILayout.ExpandWidth(true));
    return DrawModernToggleCard(r, label, value);
}

/// <summary>
/// Draws a 64px row with a small grey title, an input box and a blue button at the right. value is
/// passed by ref to DrawStyledInputBox, so typed text reaches the caller's field. action runs
/// inside the GUI pass when the button is clicked.
/// </summary>
private void DrawTeleportInputActionRow(string title, string inputId, ref string value, string placeholder, string actionLabel, Action action)
{
    Rect r = GUILayoutUtility.GetRect(10f, 64f, GUILayout.ExpandWidth(true));
    DrawFilledRect(r, new Color(0.075f, 0.075f, 0.075f, 1f));

    GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
    titleStyle.fontSize = 12;
    titleStyle.normal.textColor = new Color(0.72f,0.72f,0.72f,1f);
    GUI.Label(new Rect(r.x + 12f, r.y + 5f, r.width - 24f, 18f), title, titleStyle);

    // The input fills the row minus 118px, but never less than 80px. For a 400px row, the input
    // spans x+12 to x+294 and the button spans x+302 to x+388, leaving a 12px right margin.
    Rect inputRect = new Rect(r.x + 12f, r.y + 28f, Mathf.Max(80f, r.width - 118f), 28f);
    DrawStyledInputBox(inputRect, inputId, ref value, placeholder);

    Rect actionRect = new Rect(r.x + r.width - 98f, r.y + 28f, 86f, 28f);
    if (DrawModernActionButton(actionRect, actionLabel, true)) action();
}

/// <summary>
/// Same layout as DrawTeleportInputActionRow but larger: an 82px card, a bold 14pt white title, and
/// a 32px input and button. The input width is the row minus 132, with 80 as the minimum.
/// </summary>
private void DrawCleanInputActionCard(string title, string inputId, ref string value, string placeholder, string actionLabel, Action action)
{
    Rect r = GUILayoutUtility.GetRect(10f, 82f, GUILayout.ExpandWidth(true));
    DrawFilledRect(r, new Color(0.075f, 0.075f, 0.075f, 1f));

    GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
    titleStyle.fontSize = 14;
    titleStyle.richText = true;
    titleStyle.richText = true;
    titleStyle.normal.textColor = Color.white;
    GUI.Label(new Rect(r.x + 14f, r.y + 9f, r.width - 28f, 20f), "<b>" + title + "</b>", titleStyle);

    Rect inputRect = new Rect(r.x + 14f, r.y + 38f, Mathf.Max(80f, r.width - 132f), 32f);
    DrawStyledInputBox(inputRect, inputId, ref value, placeholder);

    Rect actionRect = new Rect(r.x + r.width - 108f, r.y + 38f, 94f, 32f);
    if (DrawModernActionButton(actionRect, actionLabel, true)) action();
}

/// <summary>
/// enabled is a copy, and the ON/OFF button flips only that copy. The caller must assign the return
/// value back to its field, or the toggle resets on the next frame. The input below edits value
/// through ref as usual.
/// </summary>
private bool DrawCleanModifierCard(string title, bool enabled, string inputId, ref string value, string placeholder)
{
    Rect r = GUILayoutUtility.GetRect(10f, 78f, GUILayout.ExpandWidth(true));
    DrawFilledRect(r, new Color(0.075f, 0.075f, 0.075f, 1f));

    GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
    titleStyle.fontSize = 14;
    titleStyle.richText = true;
    titleStyle.richText = true;
    titleStyle.normal.textColor = Color.white;
    GUI.Label(new Rect(r.x + 14f, r.y + 10f, r.width - 120f, 20f), "<b>" + title + "</b>", titleStyle);

    Rect toggleRect = new Rect(r.x + r.width - 94f, r.y + 8f, 80f, 24f);
    // The ON and OFF fills differ only slightly (0.22 vs 0.20 grey), so the button text is the
    // main state cue.
    DrawFilledRect(toggleRect, enabled ? new Color(0.22f, 0.22f, 0.22f, 1f) : new Color(0.20f, 0.20f, 0.20f, 1f));

    GUIStyle toggleStyle = new GUIStyle(GUI.skin.button);
    toggleStyle.fontSize = 11;
    toggleStyle.normal.textColor = Color.white;
    toggleStyle.hover.textColor = toggleStyle.normal.textColor;
    toggleStyle.active.textColor = toggleStyle.normal.textColor;
    if (GUI.Button(toggleRect, enabled ? "ON" : "OFF", toggleStyle)) enabled = !enabled;

    Rect inputRect = new Rect(r.x + 14f, r.y + 39f, r.width - 28f, 28f);
    DrawStyledInputBox(inputRect, inputId, ref value, placeholder);

    return enabled;
}

/// <summary>
/// Shows a slider for a number kept as a string, with the current value centred above it and an
/// action button to its right. The string is rewritten only when the slider actually moves.
/// </summary>
private void DrawCleanSliderActionCard(string title, ref string value, float minValue, float maxValue, bool wholeNumbers, string actionLabel, Action action)
{
    Rect r = GUILayoutUtility.GetRect(10f, 92f, GUILayout.ExpandWidth(true));
    DrawFilledRect(r, new Color(0.075f, 0.075f, 0.075f, 1f));

    GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
    titleStyle.fontSize = 14;
    titleStyle.richText = true;
    titleStyle.richText = true;
    titleStyle.normal.textColor = Color.white;
    GUI.Label(new Rect(r.x + 14f, r.y + 8f, r.width - 28f, 20f), "<b>" + title + "</b>", titleStyle);

    float current;
        // An empty or unparsable value (float.TryParse with the current culture) is shown as
        // maxValue. For example, "abc" with range 0–10 shows 10, and value stays "abc" until the
        // slider is dragged.
        if (!float.TryParse(value, out current)) current = maxValue;
    // Out-of-range text is clamped for display only. For "15" with max 10, the slider sits at 10,
    // reports no change, and value stays "15".
    current = Mathf.Clamp(current, minValue, maxValue);

    GUIStyle valueStyle = new GUIStyle(GUI.skin.label);
    valueStyle.fontSize = 12;
    valueStyle.normal.textColor = Color.white;
    // Whole-number mode rounds for display. Otherwise "0.##" drops trailing zeros, so 3 shows as
    // "3" and 2.5 as "2.5".
    string valueText = wholeNumbers ? Mathf.RoundToInt(current).ToString() : current.ToString("0.##");
    float valueWidth = Mathf.Max(80f, r.width - 132f);
    Vector2 valueSize = valueStyle.CalcSize(new GUIContent(valueText));
    // Centres the value label over the slider's width (row minus 132, at least 80) rather than
    // over the whole card, which also holds the button.
    GUI.Label(new Rect(r.x + 14f + ((valueWidth - valueSize.x) * 0.5f), r.y + 29f, valueSize.x + 4f, 18f), valueText, valueStyle);

    Rect sliderRect = new Rect(r.x + 14f, r.y + 49f, Mathf.Max(80f, r.width - 132f), 20f);
    float slidValue = GUI.HorizontalSlider(sliderRect, current, minValue, maxValue);
    // In whole-number mode the slider snaps before comparison, so a drag to 3.6 is stored as "4".
    // A drag that rounds back to the current integer writes nothing.
    if (wholeNumbers) slidValue = Mathf.Round(slidValue);
    // The 0.0001 threshold avoids rewriting the string from float noise when the slider has not
    // moved.
    if (Mathf.Abs(slidValue - current) > 0.0001f) value = wholeNumbers ? Mathf.RoundToInt(slidValue).ToString() : slidValue.ToString("0.##");

    Rect actionRect = new Rect(r.x + r.width - 108f, r.y + 45f, 94f, 32f);
    if (DrawModernActionButton(actionRect, actionLabel, true)) action();
}

/// <summary>
/// Combines the ON/OFF toggle of DrawCleanModifierCard with a full-width slider and has no action
/// button. As with the modifier card, the caller must store the returned enabled value.
/// </summary>
private bool DrawCleanSliderModifierCard(string title, bool enabled, ref string value, float minValue, float maxValue, bool wholeNumbers)
{
    Rect r = GUILayoutUtility.GetRect(10f, 88f, GUILayout.ExpandWidth(true));
    DrawFilledRect(r, new Color(0.075f, 0.075f, 0.075f, 1f));

    GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
    titleStyle.fontSize = 14;
    titleStyle.richText = true;
    titleStyle.richText = true;
    titleStyle.normal.textColor = Color.white;
    GUI.Label(new Rect(r.x + 14f, r.y + 8f, r.width - 120f, 20f), "<b>" + title + "</b>", titleStyle);

    Rect toggleRect = new Rect(r.x + r.width - 94f, r.y + 7f, 80f, 24f);
    DrawFilledRect(toggleRect, enabled ? new Color(0.22f, 0.22f, 0.22f, 1f) : new Color(0.20f, 0.20f, 0.20f, 1f));
    GUIStyle toggleStyle = new GUIStyle(GUI.skin.button);
    toggleStyle.fontSize = 11;
    toggleStyle.normal.textColor = Color.white;
    toggleStyle.hover.textColor = toggleStyle.normal.textColor;
    toggleStyle.active.textColor = toggleStyle.normal.textColor;
    if (GUI.Button(toggleRect, enabled ? "ON" : "OFF", toggleStyle)) enabled = !enabled;

    float current;
        // Parsing and clamping follow DrawCleanSliderActionCard: bad text displays as maxValue and
        // is left untouched until the slider moves.
        if (!float.TryParse(value, out current)) current = maxValue;
    current = Mathf.Clamp(current, minValue, maxValue);

    GUIStyle valueStyle = new GUIStyle(GUI.skin.label);
    valueStyle.fontSize = 12;
    valueStyle.normal.textColor = Color.white;
    string valueText = wholeNumbers ? Mathf.RoundToInt(current).ToString() : current.ToString("0.##");
    float valueWidth = r.width - 28f;
    Vector2 valueSize = valueStyle.CalcSize(new GUIContent(valueText));
    GUI.Label(new Rect(r.x + 14f + ((valueWidth - valueSize.x) * 0.5f), r.y + 34f, valueSize.x + 4f, 18f), valueText, valueStyle);

    Rect sliderRect = new Rect(r.x + 14f, r.y + 56f, r.width - 28f, 20f);
    float slidValue = GUI.HorizontalSlider(sliderRect, current, minValue, maxValue);
    if (wholeNumbers) slidValue = Mathf.Round(slidValue);
    if (Mathf.Abs(slidValue - current) > 0.0001f) value = wholeNumbers ? Mathf.RoundToInt(slidValue).ToString() : slidValue.ToString("0.##");
    return enabled;
}

/// <summary>
/// The row is always 36px, with word wrap and inner insets of 8 and 3px, whatever the length of the
/// text.
/// </summary>
private void DrawCleanInfoText(string text)
{
    Rect r = GUILayoutUtility.GetRect(10f, 36f, GUILayout.ExpandWidth(true));
    GUIStyle s = new GUIStyle(GUI.skin.label);
    s.fontSize = 12;
    s.wordWrap = true;
    s.normal.textColor = Color.white;
    GUI.Label(new Rect(r.x + 8f, r.y + 3f, r.width - 16f, r.height - 6f), text, s);
}
        /// <summary>
        /// Returns the cached RV if there is one. Otherwise it scans at most once every 1.5
        /// real-time seconds and returns null between scans. forceRefresh skips both the cache and
        /// the throttle, but it still pushes the next scan time forward.
        /// </summary>
        private RV ResolveNativeRv(bool forceRefresh = false)
        {
            try
            {
                if (!forceRefresh && cachedNativeRv != null) return cachedNativeRv;

                float now = Time.realtimeSinceStartup;
                if (!forceRefresh && now < nextNativeRvResolveAt) return null;
                nextNativeRvResolveAt = now + 1.5f;

                // The true argument includes inactive RVs, so an RV whose object is disabled can
                // still be found. The first non-null entry is cached and returned.
                RV[] all = UnityEngine.Object.FindObjectsOfType<RV>(true);
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] == null) continue;
                        cachedNativeRv = all[i];
                        return cachedNativeRv;
                    }
                }
            }
            catch { }

            // Reached when no RV was found or the scan threw, so the cache never keeps a stale
            // object after a failed scan.
            cachedNativeRv = null;
            return null;
        }

        /// <summary>
        /// Returns true only when an RV exists and its IsDestroyed is false. available tells the
        /// caller whether an RV was found at all, which separates "destroyed" from "no RV loaded".
        /// An exception clears the cache so the next call rescans.
        /// </summary>
        private bool GetNativeRvRepairMode(out bool available)
        {
            available = false;
            try
            {
                RV rv = ResolveNativeRv();
                if (rv == null) return false;
                available = true;
                return !rv.IsDestroyed;
            }
            catch
            {
                cachedNativeRv = null;
                return false;
            }
        }

        /// <summary>
        /// Builds UserDataDirectory/NativeRvRepairPersistentFolder/&lt;save key&gt;.txt. It returns
        /// an empty string when the save key is blank or the path cannot be combined.
        /// </summary>
        private string GetNativeRvRepairPersistentStatePath(string saveFolderPath)
        {
            string saveKey = GetPropertyEmployeeSaveScopeKey(saveFolderPath);
            if (string.IsNullOrWhiteSpace(saveKey)) return string.Empty;
            try
            {
                string root = Path.Combine(MelonEnvironment.UserDataDirectory, NativeRvRepairPersistentFolder);
                return Path.Combine(root, saveKey + ".txt");
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Records the flag only when LoadManager reports a loaded game with a non-blank folder
        /// path, so calls made from the main menu write nothing.
        /// </summary>
        private void SaveNativeRvRepairStateForCurrentSave(bool repaired)
        {
            string saveFolderPath = string.Empty;
            try
            {
                LoadManager load = GetFurnitureLoadManager();
                if (load != null && load.IsGameLoaded && !string.IsNullOrWhiteSpace(load.LoadedGameFolderPath))
                    saveFolderPath = load.LoadedGameFolderPath;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(saveFolderPath)) return;

            string persistentPath = GetNativeRvRepairPersistentStatePath(saveFolderPath);
            string saveKey = GetPropertyEmployeeSaveScopeKey(saveFolderPath);
            if (string.IsNullOrWhiteSpace(saveKey)) return;
            try
            {
                // The store key is "SAVE.<key>.RVRepair" and the payload is exactly "REPAIRED=1"
                // or "REPAIRED=0", the only two values LoadNativeRvRepairStateForSave accepts.
                UglyMenuUnifiedSaveStore.WriteText(
                    "SAVE." + saveKey + ".RVRepair",
                    repaired ? "REPAIRED=1" : "REPAIRED=0",
                    persistentPath);

                // Mirrors the write into memory. With the same loaded path, the next
                // UpdateNativeRvRepairPersistence sees no save change and does not reload.
                // Clearing the pending flag stops it from reapplying what was just saved.
                nativeRvRepairLoadedSavePath = saveFolderPath;
                nativeRvRepairSavedStateKnown = true;
                nativeRvRepairSavedState = repaired;
                nativeRvRepairApplyPending = false;
            }
            catch { }
        }

        /// <summary>
        /// Resets the saved-state flags and the retry counter first, so a blank path, a blank key,
        /// a read failure or unrecognised text all leave the state unknown with nothing to apply.
        /// </summary>
        private void LoadNativeRvRepairStateForSave(string loadedPath)
        {
            nativeRvRepairSavedStateKnown = false;
            nativeRvRepairApplyPending = false;
            nativeRvRepairApplyAttempts = 0;
            if (string.IsNullOrWhiteSpace(loadedPath)) return;

            string persistentPath = GetNativeRvRepairPersistentStatePath(loadedPath);
            string saveKey = GetPropertyEmployeeSaveScopeKey(loadedPath);
            if (string.IsNullOrWhiteSpace(saveKey)) return;
            try
            {
                // A null result from ReadText would throw on Trim. The catch below then clears the
                // flags, which treats it like a missing file.
                string raw = UglyMenuUnifiedSaveStore.ReadText(
                    "SAVE." + saveKey + ".RVRepair",
                    persistentPath).Trim();
                if (string.IsNullOrWhiteSpace(raw)) return;

                // Matching ignores case but needs the whole trimmed text. Anything other than the
                // two exact payloads leaves nativeRvRepairSavedStateKnown false.
                if (string.Equals(raw, "REPAIRED=1", StringComparison.OrdinalIgnoreCase))
                {
                    nativeRvRepairSavedState = true;
                    nativeRvRepairSavedStateKnown = true;
                }
                else if (string.Equals(raw, "REPAIRED=0", StringComparison.OrdinalIgnoreCase))
                {
                    nativeRvRepairSavedState = false;
                    nativeRvRepairSavedStateKnown = true;
                }

                if (nativeRvRepairSavedStateKnown)
                {
                    nativeRvRepairApplyPending = true;
                    // The first apply attempt waits 0.35 unscaled seconds, so it still runs if the
                    // game's time scale is paused.
                    nativeRvRepairNextApplyAt = Time.unscaledTime + 0.35f;
                }
            }
            catch
            {
                nativeRvRepairSavedStateKnown = false;
                nativeRvRepairApplyPending = false;
            }
        }

        /// <summary>
        /// Called with the currently loaded save path; a blank path means no save is open and
        /// clears every flag and the cached RV. A new path (compared ignoring case) drops the
        /// cache, lifts the scan throttle and loads that save's flag. Then, when an apply is due,
        /// it tries once to bring the live RV in line with the flag.
        /// </summary>
        private void UpdateNativeRvRepairPersistence(string loadedPath)
        {
            if (string.IsNullOrWhiteSpace(loadedPath))
            {
                nativeRvRepairLoadedSavePath = string.Empty;
                nativeRvRepairSavedStateKnown = false;
                nativeRvRepairApplyPending = false;
                nativeRvRepairApplyAttempts = 0;
                cachedNativeRv = null;
                return;
            }

            if (!string.Equals(nativeRvRepairLoadedSavePath, loadedPath, StringComparison.OrdinalIgnoreCase))
            {
                nativeRvRepairLoadedSavePath = loadedPath;
                cachedNativeRv = null;
                nextNativeRvResolveAt = 0f;
                LoadNativeRvRepairStateForSave(loadedPath);
            }

            if (!nativeRvRepairSavedStateKnown || !nativeRvRepairApplyPending || Time.unscaledTime < nativeRvRepairNextApplyAt)
                return;

            // Forces a fresh scan, because a cached RV from before the load may no longer be the
            // scene's object.
            RV rv = ResolveNativeRv(true);
            if (rv == null)
            {
                // Retries every 0.5s and stops after the 12th miss. Counting from the 0.35s delay,
                // the last try is about 0.35 + 11 × 0.5 = 5.85s after the save is detected.
                nativeRvRepairApplyAttempts++;
                if (nativeRvRepairApplyAttempts >= 12)
                    nativeRvRepairApplyPending = false;
                else
                    nativeRvRepairNextApplyAt = Time.unscaledTime + 0.5f;
                return;
            }

            // Pending is cleared before comparing, so a found RV gets at most one apply per load.
            nativeRvRepairApplyPending = false;
            bool currentRepaired = false;
            // If IsDestroyed throws, the RV counts as not repaired. A saved "repaired" flag then
            // still triggers an apply.
            try { currentRepaired = !rv.IsDestroyed; }
            catch { }
            // Nothing is applied when the live RV already matches the saved flag.
            if (currentRepaired == nativeRvRepairSavedState) return;
            ApplyNativeRvRepairMode(nativeRvRepairSavedState, false);
        }

        /// <summary>
        /// Sets the "RV_DESTROYED" variable to the strings "True" or "False" on the first
        /// VariableDatabase found. Nothing happens when no database exists or the call throws.
        /// </summary>
        private void SetNativeRvDestroyedVariable(bool destroyed)
        {
            try
            {
                VariableDatabase database = UnityEngine.Object.FindObjectOfType<VariableDatabase>();
                if (database != null)
                    database.SetVariableValue("RV_DESTROYED", destroyed ? "True" : "False", true);
            }
            catch { }
        }

        /// <summary>
        /// Uses reflection to set a bool property on RV by name, including one with a non-public
        /// setter. It returns false when the RV or name is missing, the property or setter is not
        /// found, or the invoke throws.
        /// </summary>
        private bool SetPrivateRvBool(RV rv, string propertyName, bool value)
        {
            if (rv == null || string.IsNullOrEmpty(propertyName)) return false;
            try
            {
                PropertyInfo property = typeof(RV).GetProperty(
                    propertyName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (property == null) return false;
                MethodInfo setter = property.GetSetMethod(true);
                if (setter == null) return false;
                setter.Invoke(rv, new object[] { value });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Re-activates every grid GameObject of the RV and enables each Grid component, skipping
        /// null entries, so the RV's build grids stay usable whatever was hidden around them.
        /// </summary>
        private void KeepNativeRvGridActive(RV rv)
        {
            if (rv == null) return;
            try
            {
                Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid> grids = rv.Grids;
                if (grids == null) return;

                for (int i = 0; i < grids.Count; i++)
                {
                    Il2CppScheduleOne.Tiles.Grid grid = grids[i];
                    if (grid == null) continue;
                    if (grid.gameObject != null && !grid.gameObject.activeSelf)
                        grid.gameObject.SetActive(true);
                    if (!grid.enabled)
                        grid.enabled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Treats a transform as grid-related if it is a grid, lies inside one, or contains one.
        /// The last case stops a parent container from being hidden, which would also hide the
        /// grids beneath it.
        /// </summary>
        private bool IsNativeRvGridTransform(RV rv, Transform candidate)
        {
            if (rv == null || candidate == null) return false;
            try
            {
                Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid> grids = rv.Grids;
                if (grids == null) return false;
                for (int i = 0; i < grids.Count; i++)
                {
                    Il2CppScheduleOne.Tiles.Grid grid = grids[i];
                    if (grid == null || grid.transform == null) continue;
                    Transform gridTransform = grid.transform;
                    if (candidate == gridTransform || candidate.IsChildOf(gridTransform) || gridTransform.IsChildOf(candidate))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Scans every descendant, inactive ones included, but skips the RV root and anything
        /// grid-related. Only currently active objects whose lowercase name contains a wreck-style
        /// fragment are disabled.
        /// </summary>
        private void HideNativeRvDestroyedVisuals(RV rv)
        {
            if (rv == null || rv.gameObject == null) return;
            try
            {
                Transform[] transforms = rv.gameObject.GetComponentsInChildren<Transform>(true);
                if (transforms == null) return;
                for (int i = 0; i < transforms.Length; i++)
                {
                    Transform t = transforms[i];
                    if (t == null || t == rv.transform || t.gameObject == null) continue;
                    if (IsNativeRvGridTransform(rv, t)) continue;

                    string name = (t.name ?? "").ToLowerInvariant();
                    if ((name.Contains("destroyed") || name.Contains("broken") || name.Contains("wreck") ||
                         name.Contains("debris") || name.Contains("explosion") || name.Contains("exploded") ||
                         name.Contains("ruined")) && t.gameObject.activeSelf)
                    {
                        // Each hidden object is recorded once, so RestoreNativeRvDestroyedVisuals
                        // can switch back exactly what this method turned off.
                        if (!nativeRvRepairHiddenObjects.Contains(t.gameObject))
                            nativeRvRepairHiddenObjects.Add(t.gameObject);
                        t.gameObject.SetActive(false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// First reactivates the recorded objects, skipping any destroyed since or now
        /// grid-related. The list is cleared even if that loop throws.
        /// </summary>
        private void RestoreNativeRvDestroyedVisuals(RV rv)
        {
            if (rv == null) return;
            try
            {
                for (int i = nativeRvRepairHiddenObjects.Count - 1; i >= 0; i--)
                {
                    GameObject go = nativeRvRepairHiddenObjects[i];
                    if (go == null) continue;
                    Transform t = go.transform;
                    if (t != null && IsNativeRvGridTransform(rv, t)) continue;
                    if (!go.activeSelf) go.SetActive(true);
                }
            }
            catch { }
            nativeRvRepairHiddenObjects.Clear();

            try
            {
                if (rv.gameObject != null)
                {
                    // The second pass also reactivates matching wreck-named descendants that this
                    // code never hid. Its fragment list omits "explosion" and "exploded", so
                    // objects matched only by those names come back only through the recorded
                    // list.
                    Transform[] transforms = rv.gameObject.GetComponentsInChildren<Transform>(true);
                    if (transforms != null)
                    {
                        for (int i = 0; i < transforms.Length; i++)
                        {
                            Transform t = transforms[i];
                            if (t == null || t == rv.transform || t.gameObject == null) continue;
                            if (IsNativeRvGridTransform(rv, t)) continue;
                            string name = (t.name ?? "").ToLowerInvariant();
                            if ((name.Contains("destroyed") || name.Contains("broken") || name.Contains("wreck") ||
                                 name.Contains("debris") || name.Contains("ruined")) && !t.gameObject.activeSelf)
                                t.gameObject.SetActive(true);
                        }
                    }
                }
            }
            catch { }
        }
    }
}
