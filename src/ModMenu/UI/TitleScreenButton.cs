/*
 * Adds a Mods entry to the game's title screen by cloning the Discord link after
 * TitleScreenManager.Awake runs. The clone is placed one link spacing below the lowest visible
 * sibling, and its click is rewired to open MenuWindow. A second patch intercepts the title
 * screen's close action while the menu is open, so that input closes the menu instead.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom.TitleScreen;
using UnityEngine;
using UnityEngine.UI;

namespace ModMenu.UI
{
    // Puts a Mods button on the title screen, under the Discord link — cloned from it so
    // it picks up the game's UI font, colour and hover behaviour.
    internal static class TitleScreenButton
    {
        private const string ButtonName = "ModMenuButton";

        /// <summary>
        /// Set only once the clone is fully set up; it stays null if the Discord link was missing
        /// or setup threw.
        /// </summary>
        internal static GameObject Button { get; private set; }

        private static void Create(TitleScreenManager manager)
        {
            // Reads the manager's non-public "hyperlinks" field through Harmony's Traverse, then
            // looks up the Discord link as a direct child of it.
            var discord = Traverse.Create(manager).Field<GameObject>("hyperlinks").Value;
            var discordRect = discord != null
                ? discord.transform.Find("Discord") as RectTransform
                : null;
            if (discordRect == null)
            {
                Plugin.Log.LogWarning("Discord button not found on the title screen; the Mods button wasn't added");
                return;
            }

            var parent = discordRect.parent;

            var clone = Object.Instantiate(discordRect.gameObject, parent, false);
            clone.name = ButtonName;
            // Activated explicitly, whatever the source's active state.
            clone.SetActive(true);
            var rect = (RectTransform)clone.transform;

            // Spacing between the Wiki and Discord links.
            var wiki = parent.Find("Wiki") as RectTransform;
            // Example: Wiki at y -20 and Discord at -100 give a step of 80. A step of 80 is also
            // used when Wiki is missing or the gap is under 1.
            float step = wiki != null ? Mathf.Abs(wiki.anchoredPosition.y - discordRect.anchoredPosition.y) : 80f;
            if (step < 1f) step = 80f;

            // Finds the lowest active sibling, excluding the clone. With none, Discord's own
            // height is used, and the button goes one step below that.
            float lowest = parent.Cast<Transform>()
                .Where(t => t != clone.transform && t.gameObject.activeSelf)
                .OfType<RectTransform>()
                .Select(t => t.anchoredPosition.y)
                .DefaultIfEmpty(discordRect.anchoredPosition.y)
                .Min();

            rect.anchoredPosition = new Vector2(discordRect.anchoredPosition.x, lowest - step);

            var button = clone.GetComponent<Button>();
            // A fresh event drops every listener copied from the Discord button, so clicking only
            // opens the menu.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => MenuWindow.Instance.Open());

            // The clone's icon is Discord's; draw the mod menu's own, and swap the label text.
            var icon = clone.GetComponentsInChildren<Image>(true)
                .FirstOrDefault(i => i.gameObject != clone);
            // The icon is the first Image below the root. Its sprite's pixels per unit are passed
            // on so the new icon draws at the same size, with 100 used when there is no sprite.
            var sprite = LoadIcon(icon != null && icon.sprite != null ? icon.sprite.pixelsPerUnit : 100f);
            if (icon != null && sprite != null)
            {
                icon.sprite = sprite;
            }
            foreach (var text in clone.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                // Localization components would put the Discord translation back; removed so
                // the label stays "Mods".
                foreach (var loc in text.GetComponents<MonoBehaviour>()
                    .Where(c => c != null && c.GetType().Name.Contains("Localize")))
                {
                    // Destroyed immediately rather than at the end of the frame, so the component
                    // is gone before it can rewrite the label.
                    Object.DestroyImmediate(loc);
                }
                text.text = "Mods";
            }

            Button = clone;
        }

        // Loaded once from the embedded resource, at the pixels-per-unit of the icon it replaces.
        private static Sprite _icon;

        private static Sprite LoadIcon(float pixelsPerUnit)
        {
            // The first call's pixels per unit is kept; later calls return the cached sprite
            // whatever argument they pass.
            if (_icon != null) return _icon;

            using (var stream = typeof(TitleScreenButton).Assembly.GetManifestResourceStream("ModMenu.ModMenuIcon.png"))
            {
                // A missing resource or an undecodable image returns null, and Create then keeps
                // Discord's icon.
                if (stream == null) return null;
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        filterMode = FilterMode.Point,
                        wrapMode = TextureWrapMode.Clamp,
                        name = "ModMenuIcon"
                    };
                    // LoadImage resizes the 2x2 placeholder texture to the image's real size.
                    if (!ImageConversion.LoadImage(tex, ms.ToArray()))
                        return null;
                    Object.DontDestroyOnLoad(tex);
                    _icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), pixelsPerUnit);
                    _icon.name = "ModMenuIcon";
                    Object.DontDestroyOnLoad(_icon);
                    return _icon;
                }
            }
        }

        [HarmonyPatch(typeof(TitleScreenManager), "Awake")]
        private static class TitleScreenManager_Awake
        {
            private static void Postfix(TitleScreenManager __instance)
            {
                // Errors are logged here so that a failure never propagates out of the patched
                // Awake.
                try
                {
                    Create(__instance);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"Couldn't add the Mods button to the title screen: {e}");
                }
            }
        }

        // While the mod menu is open, the title screen's close action closes the menu instead.
        [HarmonyPatch(typeof(TitleScreenManager), "Close",
            new[] { typeof(UnityEngine.InputSystem.InputAction.CallbackContext) })]
        private static class TitleScreenManager_Close
        {
            // Returning false skips the game's Close. While the menu is open, every phase of the
            // action is swallowed, but only the performed phase closes the menu, so one press
            // closes it once.
            private static bool Prefix(UnityEngine.InputSystem.InputAction.CallbackContext context)
            {
                if (!MenuWindow.IsOpen)
                {
                    return true;
                }
                if (context.performed)
                {
                    MenuWindow.Instance.Close();
                }
                return false;
            }
        }
    }
}
