using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModMenu;

/// <summary>
/// The settings menu gets a <c>Mod settings</c> button which opens the mod list, and the mod list
/// opens one popup page per mod.
/// </summary>
internal static class Menus
{
    // Settings lists are spaced by 1.5, and pages add their own top padding.
    private const float ListSpacing = 1.5f;
    private const float PageSpacing = 4f;
    private const float BackTopPadding = 20f;

    // Neither member is public, so both are looked up by name.
    private static readonly FieldInfo InteractionPriority =
        AccessTools.Field(typeof(MenuPage), "interactionPriority");

    private static readonly MethodInfo HighestOpenPriority =
        AccessTools.Method(typeof(MenuManager), "HighestOpenPriority");

    private sealed class FitIntoSettingsList : MonoBehaviour
    {
        private const int FirstFitFrame = 3;
        private const int RecheckEveryFrames = 30;
        private const int Rechecks = 6;

        private int _frames;
        private int _fits;

        private void LateUpdate()
        {
            _frames++;
            // The first fit runs on frame 3, then every 30 frames: frames 3, 33, 63 and so on,
            // giving the menu time to lay itself out first.
            if (_frames < FirstFitFrame || (_frames - FirstFitFrame) % RecheckEveryFrames != 0) return;
            try { Fit(); }
            catch (Exception e)
            {
                // Any failure stops the placing for good rather than logging it on every later
                // check.
                ModMenu.Logger.LogWarning("Couldn't place the settings button: " + e.Message);
                Destroy(this);
                return;
            }
            // Fit runs seven times in all, the first plus six rechecks, about 183 frames, then the
            // component removes itself.
            if (++_fits > Rechecks) Destroy(this);
        }

        /// <summary>
        /// Sits the button in the settings list's column, in the first free row below it, and moves the
        /// last plain button one row below everything in that column.
        /// </summary>
        private void Fit()
        {
            var own = GetComponentInChildren<TextMeshProUGUI>();
            // Only siblings that carry a text label count; this button itself is left out.
            var buttons = transform.parent.GetComponentsInChildren<MenuButton>()
                .Where(b => b.gameObject != gameObject && b.GetComponentInChildren<TextMeshProUGUI>()).ToList();

            // Plain buttons are those without REPOElement, sorted top to bottom by world height.
            var labels = buttons.Where(b => !b.GetComponent<REPOElement>()).Select(Label)
                .OrderByDescending(l => Center(l).y).ToList();
            // With fewer than three there is no row spacing to measure besides the one to move, so
            // nothing is placed.
            if (labels.Count < 3) return;

            // The lowest plain button is moved below the rest; the others give the row spacing.
            var last = labels[labels.Count - 1];
            var rows = labels.Take(labels.Count - 1).ToList();
            var submerged = rows[rows.Count - 1];
            // The average gap between rows: tops at 100 and 40 with three rows gives (100 - 40) /
            // 2 = 30.
            var rowSpacing = (Center(rows[0]).y - Center(submerged).y) / (rows.Count - 1);
            var columnLeft = Left(submerged);

            // Other added elements that stand in the same column.
            var column = buttons.Where(b => b.GetComponent<REPOElement>()).Select(Label)
                .Where(l => Mathf.Abs(Left(l) - columnLeft) < rowSpacing).ToList();

            // Start one row under the lowest remaining plain button and step down past every row
            // another element already holds.
            var row = Center(submerged).y - rowSpacing;
            // When two added elements want one row, the one whose label sorts first ordinally
            // keeps it, so both never move into it.
            while (column.Any(o => SameRow(o, row, rowSpacing) && !WeKeepRow(own, o, row, rowSpacing)))
                row -= rowSpacing;

            transform.position += new Vector3(
                columnLeft - Left(own), row - Center(own).y, 0f);

            // The lowest point taken in the column, counting this button's new row, so the last
            // plain button goes one row below all of it.
            var clear = column.Select(o => Center(o).y).Append(row).Min();
            // The label may sit deeper than the button, so the button's own transform is the one
            // moved.
            var item = last.GetComponentInParent<MenuButton>().transform;
            item.position += new Vector3(0f, clear - rowSpacing - Center(last).y, 0f);
        }

        /// <summary>
        /// Whether this button, rather than <paramref name="other"/>, takes the row: the label that sorts
        /// first, ordinally.
        /// </summary>
        private bool WeKeepRow(TextMeshProUGUI own, TextMeshProUGUI other, float row, float rowSpacing)
            => SameRow(own, row, rowSpacing) && string.CompareOrdinal(own.text, other.text) < 0;

        /// <summary>Whether the label's centre lies within half a row of <paramref name="row"/>.</summary>
        private static bool SameRow(TMP_Text text, float row, float rowSpacing)
            => Mathf.Abs(Center(text).y - row) < rowSpacing * 0.5f;

        private static TextMeshProUGUI Label(MenuButton button) => button.GetComponentInChildren<TextMeshProUGUI>();

        private static Vector3 Center(TMP_Text text)
        {
            // The bounds are stale until the mesh is rebuilt, for example straight after a text
            // change.
            text.ForceMeshUpdate();
            return text.transform.TransformPoint(text.textBounds.center);
        }

        private static float Left(TMP_Text text)
        {
            text.ForceMeshUpdate();
            return text.transform.TransformPoint(text.textBounds.min).x;
        }
    }

    /// <summary>
    /// Adds the <c>Mod settings</c> button to the settings menu, as long as some mod has something to show.
    /// </summary>
    internal static void Register()
        => MenuAPI.AddElementToSettingsMenu(parent =>
        {
            // With no mod to show, the button is not added at all.
            if (ModMenuAPI.VisibleMods().Count == 0) return;
            MenuAPI.CreateREPOButton("Mod settings", OpenModList, parent)
                .gameObject.AddComponent<FitIntoSettingsList>();
        });

    private static void OpenModList()
    {
        // Pages this mod opened earlier are closed first, so the list and a mod page never stack.
        MenuAPI.CloseAllPagesAddedOnTop();

        var page = MenuAPI.CreateREPOPopupPage("Mod settings", REPOPopupPage.PresetSide.Right, scrollViewSpacing: ListSpacing);
        foreach (var mod in ModMenuAPI.VisibleMods())
            page.AddElementToScrollView(parent =>
                MenuAPI.CreateREPOButton(mod.Name, () => OpenMod(mod), parent).rectTransform);

        Open(page);
    }

    private static void OpenMod(ModPage mod)
    {
        MenuAPI.CloseAllPagesAddedOnTop();

        var page = MenuAPI.CreateREPOPopupPage(
            mod.Name, REPOPopupPage.PresetSide.Right, scrollViewSpacing: PageSpacing);
        // The session lives on the page's object, so it is destroyed with the page and OnDestroy
        // flushes what is left.
        var session = page.gameObject.AddComponent<PageSession>();
        session.Page = page;

        // Leaving a page must try to save it, and refusing must be audible.
        page.onEscapePressed = session.TryLeave;

        // The visible set is worked out once, when the page opens; entering or leaving a run needs
        // the page to be reopened.
        foreach (var element in mod.VisibleElements())
            page.AddElementToScrollView(
                parent => element.Build(parent, session),
                element.TopPadding);

        // A real button, so controller navigation and the back input have something to land on.
        page.AddElementToScrollView(
            parent => MenuAPI.CreateREPOButton(
                "Back",
                () => { if (session.TryLeave()) OpenModList(); },
                parent).rectTransform,
            BackTopPadding);

        Open(page);
    }

    /// <summary>
    /// Opens the page on top and gives it the highest interaction priority of the open menus.
    /// </summary>
    private static void Open(REPOPopupPage page)
    {
        page.OpenPage(true);
        // If either member was not found by name, the page opens with its default priority.
        if (InteractionPriority != null && HighestOpenPriority != null)
            InteractionPriority.SetValue(page.menuPage, HighestOpenPriority.Invoke(MenuManager.instance, null));
    }
}
