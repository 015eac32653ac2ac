/*
 * Sets up the key that opens the mod menu. When LethalCompanyInputUtils is loaded it uses that
 * plugin's rebindable action; otherwise it builds its own Input System action from the OpenKey
 * config path. Either way, the action's performed event toggles Menu.Instance. Shown gives the
 * panel the key's display text, and a Harmony prefix keeps the game's chat from opening while the
 * menu is open.
 */
namespace ModMenu
{
    using BepInEx;
    using HarmonyLib;
    using LethalCompanyInputUtils.Api;
    using System.Runtime.CompilerServices;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.SceneManagement;

    internal static class Keys
    {
        private static InputAction _open;

        internal static void Init()
        {
            if (Plugin.InputUtilsLoaded)
                _open = FromInputUtils();
            // This also covers the InputUtils action coming back null, so _open is always set
            // before the handler is attached.
            if (_open == null)
            {
                _open = new InputActionMap("ModMenu").AddAction("ModMenu.Open", InputActionType.Button, Plugin.OpenKey.Value);
                _open.Enable();
            }
            _open.performed += _ => Menu.Instance?.Toggle();
        }

        // Only called when LethalCompanyInputUtils is present; never resolved otherwise.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static InputAction FromInputUtils() => MenuInputs.Instance.Open;

        internal static string Shown
        {
            get
            {
                // Falls back to the literal "F6" when there is no action or binding, or when
                // building the display string throws.
                try { return _open is { bindings.Count: > 0 } ? _open.GetBindingDisplayString(0) : "F6"; }
                catch { return "F6"; }
            }
        }
    }

    internal class MenuInputs : LcInputActions
    {
        internal static readonly MenuInputs Instance = new();

        [InputAction("<Keyboard>/f6", Name = "Open mod menu")]
        public InputAction Open { get; set; }
    }

    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPatch(typeof(HUDManager), "EnableChat_performed")]
        [HarmonyPrefix]
        private static bool NoChatWhileOpen() => Menu.Instance == null || !Menu.Instance.IsOpen;
    }
}
