/*
 * Adds an in-game layer that lets the player switch other loaded mods on and off and step their
 * numeric preferences. At startup it hooks the game's tab switcher and the Unity UI pointer events
 * with Harmony postfixes. It also builds the mod list and hooks each mod's lifecycle methods with
 * a guard prefix. Buttons only react after RegisterButton or RegisterHoldStepButton stores them in
 * dictionaries keyed by Unity instance ID; clicks run stored actions, and pointer down/up drive a
 * single press-and-hold state that OnUpdate advances each frame. Enabled state lives per assembly
 * in memory and is persisted in a dedicated preferences category.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(BrutalistickModMenu.ModMenuMod), "ModMenu", "1.0.0", "BrutalistickModMenu")]

namespace BrutalistickModMenu
{
    public class ModMenuMod : MelonMod
    {
        public const string Tag = "[ModMenu]";

        /// <summary>
        /// Keyed by GetInstanceID, so a button registered twice keeps only its latest action.
        /// </summary>
        private static readonly Dictionary<int, Action> ButtonActions = new();
        private static readonly Dictionary<int, HoldStepInfo> HoldButtons = new();
        /// <summary>
        /// Starts at zero, so the first OnUpdate calls ModMenuPanel.Ensure right away.
        /// </summary>
        private static float _nextEnsure;

        /// <summary>
        /// Captures everything one hold button changes: the entry to step, the sign of the step and
        /// the label to refresh.
        /// </summary>
        private class HoldStepInfo
        {
            public GameObject ButtonObj;
            public MelonPreferences_Entry Entry;
            /// <summary>
            /// Multiplies every step, so -1 makes the button decrement and 1 makes it increment.
            /// </summary>
            public int Direction;
            public Text ValueLabel;
        }

        /// <summary>
        /// Only one hold runs at a time; null means no button is held.
        /// </summary>
        private static HoldStepInfo _activeHold;
        private static float _holdStartTime;
        private static float _nextHoldTick;

        /// <summary>
        /// Lets the static ModToggleManager patch other assemblies with this mod's Harmony
        /// instance; EnsureModPatched returns early while it is null.
        /// </summary>
        internal static HarmonyLib.Harmony SharedHarmony;

        /// <summary>
        /// Order matters: SharedHarmony and ModToggleManager.Init must run before EnsureModPatched,
        /// which needs both the Harmony instance and the state category to read saved enabled
        /// flags.
        /// </summary>
        public override void OnInitializeMelon()
        {
            SharedHarmony = HarmonyInstance;
            ModToggleManager.Init();
            PatchTabs();
            PatchClicksAndHolds();

            List<ModMenuItem> allMods = ModConfigManager.BuildScriptModList();
            MelonLogger.Msg($"{Tag} Loaded! Active mods/configs found: {allMods.Count}");
            foreach (var m in allMods)
            {
                ModToggleManager.EnsureModPatched(m.Melon);
                MelonLogger.Msg($"{Tag}   -> {m.Name} ({m.Version}) | CFG Categories: {m.Categories.Count}");
            }
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
            => MelonCoroutines.Start(ProbeLater(2.5f));

        /// <summary>
        /// Waits in real time, so the delay still elapses when the game's timeScale is zero.
        /// </summary>
        private static IEnumerator ProbeLater(float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            ModMenuPanel.Ensure();
        }

        /// <summary>
        /// Besides the scene probe, Ensure is retried every 1.5 seconds of unscaled time, then any
        /// active hold is advanced.
        /// </summary>
        public override void OnUpdate()
        {
            if (Time.unscaledTime >= _nextEnsure)
            {
                _nextEnsure = Time.unscaledTime + 1.5f;
                ModMenuPanel.Ensure();
            }

            UpdateHoldStep();
        }

        /// <summary>
        /// Runs every frame but changes the value only every 80 ms, after the 0.35 s delay set on
        /// pointer down. Intermediate steps are not saved; StopHold saves once at the end.
        /// </summary>
        private static void UpdateHoldStep()
        {
            if (_activeHold == null) return;

            // Unity's null check also catches a destroyed button; a hidden or destroyed button
            // ends the hold so the value stops changing.
            if (_activeHold.ButtonObj == null || !_activeHold.ButtonObj.activeInHierarchy)
            {
                StopHold();
                return;
            }

            if (Time.unscaledTime < _nextHoldTick) return;
            _nextHoldTick = Time.unscaledTime + 0.08f; // 80ms tick rate

            float heldSeconds = Time.unscaledTime - _holdStartTime;
            float dynamicStep = CalculateDynamicStep(_activeHold.Entry, heldSeconds);

            ModConfigManager.StepNumericEntry(_activeHold.Entry, dynamicStep * _activeHold.Direction, saveImmediately: false);
            
            if (_activeHold.ValueLabel != null)
            {
                _activeHold.ValueLabel.text = ModConfigManager.FormatValue(_activeHold.Entry);
            }
        }

        /// <summary>
        /// Step size grows with hold time. Below 1.2 s an int moves by 1 and a float by 0.1; after
        /// that both types share the same table. Example: held 3.0 s with Direction -1 gives 5 * -1
        /// = -5 per 80 ms tick.
        /// </summary>
        private static float CalculateDynamicStep(MelonPreferences_Entry entry, float heldSeconds)
        {
            bool isInt = entry.GetReflectedType() == typeof(int);

            if (heldSeconds < 1.2f)
            {
                return isInt ? 1f : 0.1f;
            }
            else if (heldSeconds < 2.2f) return 1f;
            else if (heldSeconds < 3.2f) return 5f;
            else if (heldSeconds < 4.2f) return 10f;
            else if (heldSeconds < 5.5f) return 50f;
            else if (heldSeconds < 7.0f) return 100f;
            else return 500f;
        }

        /// <summary>
        /// Saves only when a hold was active, so repeated pointer-up and pointer-exit events don't
        /// trigger extra saves.
        /// </summary>
        private static void StopHold()
        {
            if (_activeHold != null)
            {
                MelonPreferences.Save();
                _activeHold = null;
            }
        }

        public static void RegisterButton(Button btn, Action onClick)
        {
            // Null buttons or actions are ignored.
            if (btn == null || onClick == null) return;
            ButtonActions[btn.GetInstanceID()] = onClick;
        }

        public static void RegisterHoldStepButton(Button btn, MelonPreferences_Entry entry, int direction, Text valueLabel)
        {
            // A null label is allowed; the value then changes without any text refresh.
            if (btn == null || entry == null) return;
            HoldButtons[btn.GetInstanceID()] = new HoldStepInfo
            {
                ButtonObj = btn.gameObject,
                Entry = entry,
                Direction = direction,
                ValueLabel = valueLabel
            };
        }

        /// <summary>
        /// Stops the hold first so its unsaved steps are written before the hold map is emptied.
        /// </summary>
        public static void ClearRegisteredButtons()
        {
            StopHold();
            HoldButtons.Clear();
        }

        /// <summary>
        /// A failed lookup or patch is only logged as a warning, so initialization continues
        /// without the tab hook.
        /// </summary>
        private void PatchTabs()
        {
            try
            {
                MethodInfo changeTab = typeof(Il2Cpp.MenuUIManager)
                    .GetMethod("ChangeActiveTab", BindingFlags.Public | BindingFlags.Instance);
                if (changeTab != null)
                {
                    HarmonyInstance.Patch(changeTab,
                        postfix: new HarmonyMethod(typeof(ModMenuMod).GetMethod(
                            nameof(ChangeActiveTabPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                }
            }
            catch (Exception ex) { MelonLogger.Warning("[ModMenu] ChangeActiveTab patch error: " + ex.Message); }
        }

        /// <summary>
        /// Harmony binds tabIndex by parameter name, so it must match the patched method's
        /// parameter.
        /// </summary>
        private static void ChangeActiveTabPostfix(int tabIndex) => ModMenuPanel.Hide();

        /// <summary>
        /// All four patches share one try block, so an exception while patching one skips the
        /// patches after it. Pointer exit reuses the pointer-up postfix, so dragging off a button
        /// ends its hold.
        /// </summary>
        private void PatchClicksAndHolds()
        {
            try
            {
                // 1. Click listener
                MethodInfo btnClick = typeof(Button)
                    .GetMethod("OnPointerClick", BindingFlags.Public | BindingFlags.Instance, null,
                        new[] { typeof(PointerEventData) }, null);
                if (btnClick != null)
                {
                    HarmonyInstance.Patch(btnClick,
                        postfix: new HarmonyMethod(typeof(ModMenuMod).GetMethod(
                            nameof(OnPointerClickPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 2. Hold Pointer Down listener (Selectable is the parent class of Button)
                MethodInfo ptrDown = typeof(Selectable)
                    .GetMethod("OnPointerDown", BindingFlags.Public | BindingFlags.Instance, null,
                        new[] { typeof(PointerEventData) }, null);
                if (ptrDown != null)
                {
                    HarmonyInstance.Patch(ptrDown,
                        postfix: new HarmonyMethod(typeof(ModMenuMod).GetMethod(
                            nameof(OnPointerDownPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 3. Hold Pointer Up listener
                MethodInfo ptrUp = typeof(Selectable)
                    .GetMethod("OnPointerUp", BindingFlags.Public | BindingFlags.Instance, null,
                        new[] { typeof(PointerEventData) }, null);
                if (ptrUp != null)
                {
                    HarmonyInstance.Patch(ptrUp,
                        postfix: new HarmonyMethod(typeof(ModMenuMod).GetMethod(
                            nameof(OnPointerUpPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                }

                // 4. Hold Pointer Exit listener (stops hold if cursor drags away)
                MethodInfo ptrExit = typeof(Selectable)
                    .GetMethod("OnPointerExit", BindingFlags.Public | BindingFlags.Instance, null,
                        new[] { typeof(PointerEventData) }, null);
                if (ptrExit != null)
                {
                    HarmonyInstance.Patch(ptrExit,
                        postfix: new HarmonyMethod(typeof(ModMenuMod).GetMethod(
                            nameof(OnPointerUpPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                }
            }
            catch (Exception ex) { MelonLogger.Warning("[ModMenu] Pointer patch error: " + ex.Message); }
        }

        /// <summary>
        /// __instance is injected by Harmony. Exceptions from registered actions are caught and
        /// logged so they never propagate out of the UI click.
        /// </summary>
        private static void OnPointerClickPostfix(Button __instance)
        {
            if (__instance == null) return;
            if (ButtonActions.TryGetValue(__instance.GetInstanceID(), out var action))
            {
                try { action(); } catch (Exception ex) { MelonLogger.Warning("[ModMenu] Click error: " + ex.Message); }
            }
        }

        /// <summary>
        /// Starts a hold and applies one step at once, saving immediately so a quick tap changes
        /// the value exactly once. Example: tapping a +1 int button adds 1; holding it adds 1 more
        /// every 80 ms from 0.35 s on.
        /// </summary>
        private static void OnPointerDownPostfix(Selectable __instance)
        {
            if (__instance == null) return;
            if (HoldButtons.TryGetValue(__instance.GetInstanceID(), out var hold))
            {
                _activeHold = hold;
                _holdStartTime = Time.unscaledTime;
                _nextHoldTick = Time.unscaledTime + 0.35f; // Slight delay before hold starts

                // Single tap first step
                float initialStep = hold.Entry.GetReflectedType() == typeof(int) ? 1f : 0.1f;
                ModConfigManager.StepNumericEntry(hold.Entry, initialStep * hold.Direction, saveImmediately: true);
                if (hold.ValueLabel != null) hold.ValueLabel.text = ModConfigManager.FormatValue(hold.Entry);
            }
        }

        /// <summary>
        /// Ends the hold only when the released or exited button is the one being held; events from
        /// other buttons leave it running.
        /// </summary>
        private static void OnPointerUpPostfix(Selectable __instance)
        {
            if (__instance == null || _activeHold == null) return;
            if (HoldButtons.TryGetValue(__instance.GetInstanceID(), out var hold) && hold == _activeHold)
            {
                StopHold();
            }
        }
    }

    /// <summary>
    /// Disables a mod by letting a prefix skip its lifecycle methods while its assembly is in
    /// DisabledAssemblies. It also flips the mod's own Enabled-style bool preference when one
    /// exists.
    /// </summary>
    public static class ModToggleManager
    {
        /// <summary>
        /// Assemblies whose hooked lifecycle methods are currently skipped.
        /// </summary>
        private static readonly HashSet<Assembly> DisabledAssemblies = new HashSet<Assembly>();
        /// <summary>
        /// Assemblies already hooked; this prevents patching the same methods twice.
        /// </summary>
        private static readonly HashSet<Assembly> PatchedAssemblies = new HashSet<Assembly>();
        private static MelonPreferences_Category _stateCat;

        public static void Init() 
        { 
            // Must run before EnsureModPatched, which reads and creates entries in this category.
            _stateCat = MelonPreferences.CreateCategory("ModMenu_States", "ModMenu States"); 
        }

        /// <summary>
        /// The mod's own bool entry wins over the assembly set. A null item or a mod without an
        /// assembly counts as enabled.
        /// </summary>
        public static bool IsModEnabled(ModMenuItem item)
        {
            if (item == null) return true;
            
            // 1. Look for an explicit bool entry named "Enabled" (or "Enable", "ModEnabled")
            var nativeEnabledEntry = FindNativeEnabledEntry(item);
            if (nativeEnabledEntry != null && nativeEnabledEntry.BoxedValue is bool b)
            {
                return b;
            }
            
            // 2. Fallback to global assembly disable set
            if (item.Melon?.MelonAssembly?.Assembly != null)
            {
                return !DisabledAssemblies.Contains(item.Melon.MelonAssembly.Assembly);
            }
            return true;
        }

        /// <summary>
        /// Flips the current state and writes it to both sources so they agree. Example: a mod
        /// whose Enabled entry is true gets the entry set to false, its assembly added to the set,
        /// its state entry stored as false and preferences saved.
        /// </summary>
        public static void ToggleMod(ModMenuItem item)
        {
            if (item == null) return;
            
            bool currentlyEnabled = IsModEnabled(item);
            bool desiredEnabled = !currentlyEnabled;

            // 1. Update native enabled entry if present
            var nativeEnabledEntry = FindNativeEnabledEntry(item);
            if (nativeEnabledEntry != null)
            {
                nativeEnabledEntry.BoxedValue = desiredEnabled;
            }

            // 2. Update global assembly disable set
            if (item.Melon?.MelonAssembly?.Assembly != null)
            {
                // Makes sure the guard hooks exist, otherwise adding the assembly to the set would
                // have no effect.
                EnsureModPatched(item.Melon);
                var asm = item.Melon.MelonAssembly.Assembly;
                if (desiredEnabled) DisabledAssemblies.Remove(asm);
                else DisabledAssemblies.Add(asm);
                
                SaveModState(item.Name, desiredEnabled);
            }

            MelonPreferences.Save();
            MelonLogger.Msg($"{ModMenuMod.Tag} Mod '{item.Name}' set to {(desiredEnabled ? "ENABLED" : "DISABLED")}");
        }

        /// <summary>
        /// Key is the name with spaces turned into underscores, e.g. "My Mod" becomes
        /// "Enabled_My_Mod"; an existing entry is reused, else one is created defaulting to true.
        /// </summary>
        private static void SaveModState(string modName, bool enabled)
        {
            if (_stateCat == null || string.IsNullOrEmpty(modName)) return;
            string key = "Enabled_" + modName.Replace(" ", "_");
            var entry = _stateCat.GetEntry<bool>(key) ?? _stateCat.CreateEntry(key, true);
            entry.Value = enabled;
        }

        /// <summary>
        /// Hooks each assembly at most once and never its own, so the menu cannot switch itself
        /// off. Saved state is restored before the hooks are added.
        /// </summary>
        public static void EnsureModPatched(MelonBase melon)
        {
            if (melon?.MelonAssembly?.Assembly == null || ModMenuMod.SharedHarmony == null) return;
            var asm = melon.MelonAssembly.Assembly;
            if (asm == typeof(ModMenuMod).Assembly)
                return;

            if (PatchedAssemblies.Contains(asm)) return;
            PatchedAssemblies.Add(asm);

            // Restore persisted state
            string key = "Enabled_" + (melon.Info?.Name ?? "Mod").Replace(" ", "_");
            // A missing entry is created as true, so a mod without saved state starts enabled.
            bool wasEnabled = (_stateCat.GetEntry<bool>(key) ?? _stateCat.CreateEntry(key, true)).Value;
            if (!wasEnabled)
            {
                DisabledAssemblies.Add(asm);
            }

            MethodInfo guard = typeof(ModToggleManager).GetMethod(
                nameof(ExecutionGuardPrefix), BindingFlags.Static | BindingFlags.NonPublic);

            // Covers both MelonMod callbacks and Unity MonoBehaviour messages. DeclaredOnly
            // patches each method on the type that defines it, and only non-abstract void methods
            // are hooked.
            string[] lifecycleNames = { "OnUpdate", "OnFixedUpdate", "OnLateUpdate", "OnGUI", "OnSceneWasLoaded", "OnSceneWasInitialized", "Update", "FixedUpdate", "LateUpdate" };
            try
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                foreach (Type type in types)
                {
                    if (type == null) continue;
                    foreach (string name in lifecycleNames)
                    {
                        MethodInfo mi = type.GetMethod(name,
                            BindingFlags.Public | BindingFlags.NonPublic |
                            BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (mi != null && !mi.IsAbstract && mi.ReturnType == typeof(void))
                        {
                            try
                            {
                                // A single method that cannot be patched is logged and skipped
                                // without stopping the rest.
                                ModMenuMod.SharedHarmony.Patch(mi,
                                    prefix: new HarmonyMethod(guard));
                            }
                            catch (Exception pex)
                            {
                                MelonLogger.Warning($"{ModMenuMod.Tag} Could not hook {type.FullName}.{name}: {pex.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"{ModMenuMod.Tag} Could not hook lifecycle of {melon.Info?.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returning false skips the original method. The check runs on every call, so toggling
        /// takes effect at once without re-patching.
        /// </summary>
        private static bool ExecutionGuardPrefix(MethodBase __originalMethod)
        {
            var asm = __originalMethod?.DeclaringType?.Assembly;
            if (asm != null && DisabledAssemblies.Contains(asm)) return false; 
            return true;
        }

        /// <summary>
        /// Returns the first bool entry, searching categories in order, whose identifier matches
        /// one of three names ignoring case; null if none does.
        /// </summary>
        private static MelonPreferences_Entry FindNativeEnabledEntry(ModMenuItem item)
        {
            foreach (var cat in item.Categories)
            {
                var entries = cat?.Entries;
                if (entries == null) continue;

                foreach (var entry in entries)
                {
                    if (entry == null) continue;
                    var type = entry.GetReflectedType();
                    if (type != typeof(bool)) continue;

                    var id = entry.Identifier;
                    if (string.Equals(id, "Enabled", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(id, "Enable", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(id, "ModEnabled", StringComparison.OrdinalIgnoreCase))
                    {
                        return entry;
                    }
                }
            }
            return null;
        }
    }
}
