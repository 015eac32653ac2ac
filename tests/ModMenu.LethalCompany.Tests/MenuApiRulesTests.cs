/*
 * Checks the overlay's Menu rows without running the game. NewMenu resets the static state in
 * Plugin and MenuApi, registers four buttons over three tabs with one as a cheat, and adds a Menu
 * component; tests then read Rows, Cursor and TabList after a search or favourite change. Because
 * that state is static, each test must begin with NewMenu.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Mods.Tests;
using UnityEngine;
using Xunit;

namespace ModMenu.LethalCompany.Tests
{
    /// <summary>The rules the overlay's rows rest on: search across tabs, hidden cheats, the Favourites tab.</summary>
    public class MenuApiRulesTests
    {
        private static Menu NewMenu(bool cheats)
        {
            var f = new ConfigFile(Path.Combine(GameRun.NewRunDir(), "m.cfg"), false);
            Plugin.CheatsEnabled = f.Bind("Menu", "CheatsEnabled", cheats, "");
            Plugin.LastTab = f.Bind("Menu", "LastTab", "", "");
            Plugin.Favourites.Clear();
            // Tab names are copied with ToList first, so the loop does not run over the collection
            // that ClearTab works on.
            foreach (string tab in MenuApi.Tabs.ToList()) MenuApi.ClearTab(tab);
            MenuApi.Button("Tools", "Rain", () => "rain");
            MenuApi.Button("Tools", "Sun", () => "sun");
            MenuApi.Button("Weather", "Rainbow", () => "rainbow");
            MenuApi.Button("Cheats", "Noclip", () => "noclip", cheat: true);
            return new GameObject("menu").AddComponent<Menu>();
        }

        /// <summary>
        /// Headings print as # and their name and entries as their label, so one array shows both
        /// order and grouping.
        /// </summary>
        private static string[] Shown(Menu m) => m.Rows.Select(r => r.Entry == null ? "#" + r.Heading : r.Entry.Label).ToArray();

        [Fact]
        public void SearchMatchesLabelsOrTabNamesAcrossTabsUnderHeadings()
        {
            Menu m = NewMenu(cheats: false);
            m.SetSearch("RAIN");
            // Matching ignores case, and the cursor skips the heading to land on row 1.
            Assert.Equal(new[] { "#Tools", "Rain", "#Weather", "Rainbow" }, Shown(m));
            Assert.Equal(1, m.Cursor);
            m.SetSearch("tools");
            // A match on a tab name lists the whole tab.
            Assert.Equal(new[] { "#Tools", "Rain", "Sun" }, Shown(m));
            m.SetSearch("noclip");
            // While cheats are off, the cheat row never matches and the Cheats tab is left out of
            // TabList.
            Assert.Empty(m.Rows);
            Assert.Equal(new[] { "Tools", "Weather" }, m.TabList());
        }

        [Fact]
        public void FavouritesTabComesFirstOnlyWhileAFavouriteIsListed()
        {
            Menu m = NewMenu(cheats: false);
            Plugin.Favourites.Add("Cheats/Noclip");
            // A favourite in a hidden tab does not bring up Favourites; once cheats are on and a
            // shown favourite exists, Favourites leads and lists favourites in tab order, not in
            // the order they were added.
            Assert.Equal(new[] { "Tools", "Weather" }, m.TabList());
            Plugin.CheatsEnabled.Value = true;
            Plugin.Favourites.Add("Weather/Rainbow");
            Assert.Equal(new[] { Menu.FavTab, "Tools", "Weather", "Cheats" }, m.TabList());
            m.SelectTab(Menu.FavTab);
            Assert.Equal(new[] { "Rainbow", "Noclip" }, Shown(m));
        }
    }
}
