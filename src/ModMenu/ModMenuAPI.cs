using System.Collections.Generic;
using System.Linq;

namespace ModMenu;

/// <summary>
/// Every mod gets its own page, and two that register the same name share one page.
/// </summary>
public static class ModMenuAPI
{
    /// <summary>
    /// A dragged slider saves once, after the drag has been still this long.
    /// </summary>
    public const float SliderDelay = 0.3f;

    internal static readonly List<ModPage> Mods = [];

    /// <summary>True while a run is loaded rather than the main menu.</summary>
    public static bool InGame => RunManager.instance && !SemiFunc.IsMainMenu();

    /// <summary>
    /// Returns the mod's page, creating it on first use; fill it through the returned handle.
    /// </summary>
    public static ModPage RegisterMod(string name, bool showInGame = false)
    {
        // Null, empty and whitespace-only names are refused, since the name is both key and page
        // title.
        if (string.IsNullOrWhiteSpace(name))
            throw new System.ArgumentException("A mod needs a name.", nameof(name));

        // Names match ordinally and case-sensitively, so differently cased names get separate
        // pages.
        var page = Mods.Find(m => m.Name == name);
        if (page == null)
        {
            page = new ModPage(name);
            Mods.Add(page);
            ModMenu.Logger.LogInfo("Registered " + name);
        }
        // One mod has no single right answer, so it is visible if any of them is.
        page.ShowInGame |= showInGame;
        return page;
    }

    /// <summary>
    /// The mods with something to show, sorted by <c>Name</c>, case-insensitively. Returns a copy so the API
    /// doesn't expose its internal list.
    /// </summary>
    internal static List<ModPage> VisibleMods() => Mods
        .Where(m => m.IsVisible())
        .OrderBy(m => m.Name, System.StringComparer.OrdinalIgnoreCase)
        .ToList();
}
