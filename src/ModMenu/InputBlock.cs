/*
 * Harmony prefixes on the game's input manager: while Plugin.Host is open, each button query
 * returns false and the axis query returns zero, skipping the original method; otherwise they
 * return true and the original runs unchanged.
 */
using HarmonyLib;

namespace ModMenu;

/// While the overlay is open it owns the game's controls: the game's button and axis
/// queries report nothing pressed.
[HarmonyPatch(typeof(MyInputManager))]
internal static class InputBlock
{
    /// <summary>
    /// A null Host counts as closed, so input passes through before the host exists.
    /// </summary>
    private static bool Open => Plugin.Host != null && Plugin.Host.IsOpen;

    [HarmonyPrefix]
    [HarmonyPatch(nameof(MyInputManager.GetButton))]
    private static bool Button(ref bool __result) => Pass(ref __result);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(MyInputManager.GetButtonDown))]
    private static bool ButtonDown(ref bool __result) => Pass(ref __result);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(MyInputManager.GetButtonUp))]
    private static bool ButtonUp(ref bool __result) => Pass(ref __result);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(MyInputManager.GetAxis))]
    private static bool Axis(ref float __result)
    {
        if (!Open)
        {
            return true;
        }

        __result = 0f;
        return false;
    }

    private static bool Pass(ref bool result)
    {
        if (!Open)
        {
            return true;
        }

        result = false;
        // Returning false from a prefix skips the original method, so callers get the forced
        // result.
        return false;
    }
}
