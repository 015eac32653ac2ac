/*
 * Harmony patches on the game's menus. After QuickMenuManager or MenuManager starts, their button
 * containers go to MenuButtonInjector.Inject with a placement. A prefix on CloseQuickMenu lets
 * Escape close an open ModMenuWindow first.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ModMenu
{
    [HarmonyPatch(typeof(QuickMenuManager), "Start")]
    [HarmonyWrapSafe]
    internal static class QuickMenuStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(QuickMenuManager __instance)
        {
            MenuButtonInjector.Inject(__instance.mainButtonsPanel,
                MenuButtonInjector.Placement.AboveFirst, __instance.menuContainer);
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), "CloseQuickMenu")]
    [HarmonyWrapSafe]
    internal static class QuickMenuClosePatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            var win = ModMenuWindow.Instance;
            // Only an Escape press is intercepted, so other close paths run unchanged while the
            // window is open.
            if (win != null && win.IsOpen && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                win.Close();
                // Returning false skips the original CloseQuickMenu, so this Escape press closes
                // only the mod window.
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(MenuManager), "Start")]
    [HarmonyWrapSafe]
    internal static class MenuStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MenuManager __instance)
        {
            // No injection happens when this MenuManager belongs to the init scene.
            if (__instance.isInitScene) return;
            MenuButtonInjector.Inject(__instance.menuButtons,
                MenuButtonInjector.Placement.RightOfFirst, null);
        }
    }
}
