using System;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ModMenu;

// Puts a Mods button next to the game's own options button in the main menu and the pause
// menu. The button is found by what it does (its OnClick call) rather than by name, then
// cloned so it carries the game's own styling and layout.
internal static class MenuButtons
{
    /// <summary>
    /// Runs after MainMenu.Start, so the menu's own buttons already exist when the search runs.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MainMenu), "Start")]
    private static void MainMenuStarted(MainMenu __instance)
    {
        Inject(__instance.transform, "GoToSettings", "main menu");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PauseUi), "Awake")]
    private static void PauseAwake(PauseUi __instance)
    {
        // Searches under the pause panel when main is set, otherwise under the whole PauseUi
        // object.
        Inject(__instance.main != null ? __instance.main.transform : __instance.transform, "GoToOptions", "pause menu");
    }

    /// <summary>
    /// This name also marks the clone, so the check below can tell the button was already added.
    /// </summary>
    private const string CloneName = "ModMenuButton";

    private static void Inject(Transform root, string method, string where)
    {
        try
        {
            // Make sure the button is added only once.
            if (root.GetComponentsInChildren<Transform>(true).Any(t => t.name == CloneName))
            {
                return;
            }

            // The options button is looked up under root first, then anywhere in the scene.
            // The method the button calls is what identifies it.
            var target = Buttons(root).FirstOrDefault(b => Methods(b).Contains(method));
            // Both searches include inactive objects, so a hidden options button still matches.
            if (target == null)
            {
                target = Buttons(null).FirstOrDefault(b => Methods(b).Contains(method));
                if (target != null)
                {
                    Plugin.Logger.LogWarning($"[{where}] {method} button found outside {root.name}: {Path(target.transform)}");
                }
            }

            if (target == null)
            {
                var buttons = Buttons(root).Select(b => $"{Path(b.transform)} -> {string.Join("/", Methods(b))}");
                Plugin.Logger.LogError($"[{where}] no button calls {method}, Mods button not added. Buttons:\n{string.Join("\n", buttons)}\nHierarchy:\n{Dump(root)}");
                return;
            }

            // The clone shares the target's parent so it joins the same layout; the sibling index
            // + 1 puts it right after the target.
            var clone = Object.Instantiate(target.gameObject, target.transform.parent);
            clone.name = CloneName;
            clone.transform.SetSiblingIndex(target.transform.GetSiblingIndex() + 1);

            // Strip the clone's own localization so the text set below sticks.
            foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Localization components are matched by a substring of their il2cpp type name.
                // DestroyImmediate removes them at once, before the label is written below, so
                // they cannot rewrite it.
                var type = ((Il2CppSystem.Object)mb).GetIl2CppType().FullName;
                if (type.Contains("Locali"))
                {
                    Plugin.Logger.LogDebug($"[{where}] removed {type} from the Mods button");
                    Object.DestroyImmediate(mb);
                }
            }

            // Match the styling of the button next to it: all caps when theirs is all caps.
            var labelText = target.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? "";
            // "SETTINGS" gives "MODS" and "Options" gives "Mods". A label with no letters, or an
            // empty one, gives "Mods".
            var label = labelText.Any(char.IsLetter) && labelText == labelText.ToUpperInvariant() ? "MODS" : "Mods";
            foreach (var text in clone.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = label;
            }

            // Replace the cloned click handlers: play the game's click sound and open the
            // mod window.
            var button = clone.GetComponent<Button>();
            var sound = clone.GetComponent<MyButton>();
            // A new event drops the copied persistent calls, so the clone does not also run the
            // target's method. AddListener alone would keep them.
            button.onClick = new Button.ButtonClickedEvent();
            // The cast to Action lets Il2CppInterop convert the lambda to a UnityAction.
            button.onClick.AddListener((Action)(() =>
            {
                // The sound component is looked up once, when the button is made; without a
                // MyButton the click is silent.
                if (sound != null) sound.PlaySfx();
                Plugin.Host.Open();
            }));

            // Without a layout group the clone keeps the target's position and sits on top of it.
            if (target.transform.parent.GetComponent<LayoutGroup>() == null)
            {
                Plugin.Logger.LogWarning($"[{where}] {target.transform.parent.name} has no layout group, the Mods button may overlap {target.name}");
            }

            Plugin.Logger.LogInfo($"[{where}] Mods button added next to {Path(target.transform)} (text \"{labelText}\")");
        }
        catch (Exception e)
        {
            // Catching everything keeps a failure here from escaping into the game's Start or
            // Awake.
            Plugin.Logger.LogError($"[{where}] failed to add the Mods button: {e}");
        }
    }

    // Find the buttons under root, or anywhere in the scene when root is null.
    private static System.Collections.Generic.IEnumerable<Button> Buttons(Transform root)
    {
        if (root != null)
        {
            return root.GetComponentsInChildren<Button>(true);
        }

        // Under il2cpp the untyped FindObjectsOfType returns plain Objects, so each one is
        // cast to Button.
        return Object.FindObjectsOfType(Il2CppType.Of<Button>(), true).Select(o => o.Cast<Button>());
    }

    private static System.Collections.Generic.IEnumerable<string> Methods(Button button)
    {
        // Gives an empty sequence when there is no event or no persistent calls.
        var calls = button.onClick?.m_PersistentCalls?.m_Calls;
        if (calls == null)
        {
            yield break;
        }

        for (var i = 0; i < calls.Count; i++)
        {
            if (calls[i] != null)
            {
                yield return calls[i].methodName;
            }
        }
    }

    /// <summary>
    /// Builds the path from the scene root down, for example "Canvas/Menu/Settings".
    /// </summary>
    private static string Path(Transform t) =>
        t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

    // The hierarchy under t, with the components on each object, so the button can be
    // found by reading the log.
    private static string Dump(Transform t, int depth = 0, int maxDepth = 4)
    {
        // Depth runs from 0 to maxDepth, so at most five levels are dumped by default.
        var components = t.GetComponents<Component>().Select(c => ((Il2CppSystem.Reflection.MemberInfo)c.GetIl2CppType()).Name);
        var builder = new StringBuilder($"{new string(' ', depth * 2)}{t.name} [{string.Join(", ", components)}]{(t.gameObject.activeSelf ? "" : " (inactive)")}\n");
        if (depth < maxDepth)
        {
            for (var i = 0; i < t.childCount; i++)
            {
                builder.Append(Dump(t.GetChild(i), depth + 1, maxDepth));
            }
        }
        return builder.ToString();
    }
}
