// Stand-in for MenuLib's plug-in: loads as "nickklmao.menulib" and hooks the game's settings page so that the
// registered builders add their elements each time it is shown. It also gives the host runner two commands for
// its pages: `menu` prints the top page's elements (kind, label, value, focus, and a red frame when one is drawn
// around the element), `pick "<element label>" ["<control>"]` clicks a control inside that element on the top page
// (the element itself, or the option/"<"/">" with that text).
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "2.5.0")]
    public class MenuLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(SettingsPagePatch));
            HostRunner.Commands["menu"] = _ => HostRunner.Log(Describe());
            HostRunner.Commands["pick"] = Pick;
        }

        [HarmonyPatch(typeof(MenuPageSettings), "Start")]
        private static class SettingsPagePatch
        {
            private static void Postfix(MenuPageSettings __instance)
            {
                foreach (var builder in MenuAPI.SettingsMenuBuilders.ToList()) builder(__instance.buttonList);
            }
        }

        private static REPOPopupPage TopPopup() =>
            MenuManager.instance?.TopPage() is MenuPage top && top ? top.GetComponent<REPOPopupPage>() : null;

        private static string Describe()
        {
            var page = TopPopup();
            if (page == null) return "[menu] no MenuLib page on top";
            var sb = new StringBuilder("[menu] page \"" + page.headerTMP.text + "\"");
            foreach (var e in page.scrollContent.GetComponentsInChildren<REPOElement>())
            {
                if (e.transform.parent != page.scrollContent) continue;
                string line = e switch
                {
                    REPOToggle t => $"Toggle \"{t.labelTMP.text}\" = {(t.state ? t.leftButtonTMP.text : t.rightButtonTMP.text)}",
                    REPOSlider s => $"Slider \"{s.labelTMP.text}\" = {s.valueTMP.text}",
                    REPOInputField f => $"Input \"{f.labelTMP.text}\" = \"{f.inputStringSystem.currentValue}\"{(f.inputStringSystem.isFocused ? " (editing)" : "")}",
                    REPOButton b => $"Button \"{b.labelTMP.text}\"",
                    REPOLabel l => $"Label \"{l.labelTMP.text}\"",
                    _ => e.GetType().Name,
                };
                if (RedFrame(e)) line += " [red frame]";
                sb.Append("\n[menu]   ").Append(line);
            }
            return sb.ToString();
        }

        /// <summary>Whether a visible red graphic (a frame, a highlight) is drawn inside the element.</summary>
        private static bool RedFrame(REPOElement e) =>
            e.GetComponentsInChildren<Image>().Any(i => i.color.a > 0.05f && i.color.r > 0.8f && i.color.g < 0.5f && i.color.b < 0.5f);

        private static string Label(REPOElement e) => e switch
        {
            REPOToggle t => t.labelTMP.text,
            REPOSlider s => s.labelTMP.text,
            REPOInputField f => f.labelTMP.text,
            REPOButton b => b.labelTMP.text,
            REPOLabel l => l.labelTMP.text,
            _ => null,
        };

        private static void Pick(string args)
        {
            var parts = args.Split('"').Where((_, i) => i % 2 == 1).ToArray();
            var page = TopPopup();
            var element = page == null ? null : page.scrollContent.GetComponentsInChildren<REPOElement>()
                .FirstOrDefault(e => parts.Length > 0 && Label(e) == parts[0]);
            if (element == null) { HostRunner.Log("[menu] nothing labelled \"" + (parts.FirstOrDefault() ?? "") + "\" on the top page"); return; }
            MenuButton target = parts.Length < 2
                ? (element is REPOInputField f ? f.inputStringSystem.GetComponent<MenuButton>() : element.GetComponent<MenuButton>())
                : element.GetComponentsInChildren<MenuButton>().FirstOrDefault(b => b.buttonText != null && b.buttonText.text == parts[1]);
            if (target == null) { HostRunner.Log("[menu] no control \"" + string.Join("\" \"", parts) + "\""); return; }
            // The click lands during the next frame's update, as a pointer click does.
            void Click()
            {
                Engine.Updated -= Click;
                target.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            }
            Engine.Updated += Click;
            HostRunner.Execute("wait 1", null);
        }
    }
}
