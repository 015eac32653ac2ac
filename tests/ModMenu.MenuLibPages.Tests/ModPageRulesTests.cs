/*
 * Checks ModPage's own rules: which elements VisibleElements returns in the main menu versus
 * during a run, when IsVisible is true, and which AddSetting calls are refused. Page builds one
 * page with a menu-only header and setting, an in-game header and setting, and an in-game header
 * with nothing under it. A run is simulated through a RunManager whose levelCurrent is set, then
 * reset to MainMenuLevel so later tests see the menu again.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ModMenu.MenuLibPages.Tests
{
    // The rules the page jobs rest on: which elements a page shows in the menu and in a run, and which
    // setting/control pairings are refused when registered.
    public class ModPageRulesTests
    {
        private static ModPage Page(bool showInGame)
        {
            var page = new ModPage("Test") { ShowInGame = showInGame };
            page.AddHeader("Hidden group");
            page.AddSetting("Menu only", SettingType.Checkbox, () => true, _ => true);
            page.AddHeader("Shown group", showInGame: true);
            page.AddSetting("Everywhere", SettingType.Checkbox, () => true, _ => true, showInGame: true);
            page.AddHeader("Empty group", showInGame: true);
            return page;
        }

        /// <summary>
        /// Generic type names carry their arity suffix, hence SettingElement`1.
        /// </summary>
        private static string[] Shown(ModPage page) => page.VisibleElements().Select(e => e.GetType().Name).ToArray();

        [Fact]
        public void InTheMenuEveryElementShowsAndEmptyHeadersDoNot()
        {
            var page = Page(showInGame: false);
            // The trailing empty header is dropped even though it is in-game; the first header
            // stays because a setting follows it.
            Assert.Equal(new[] { "HeaderElement", "SettingElement`1", "HeaderElement", "SettingElement`1" }, Shown(page));
            Assert.True(page.IsVisible());
            // A page with no elements is not visible.
            Assert.False(new ModPage("Nothing").IsVisible());
        }

        [Fact]
        public void InARunOnlyInGameElementsOfAnInGamePageShow()
        {
            // The test expects a levelCurrent other than the main menu to count as being in a run.
            var run = new GameObject("Run Manager").AddComponent<RunManager>();
            run.levelCurrent = "Level";
            try
            {
                Assert.Equal(new[] { "HeaderElement", "SettingElement`1" }, Shown(Page(showInGame: true)));
                // A page not marked ShowInGame is hidden in a run even though it has in-game
                // elements.
                Assert.False(Page(showInGame: false).IsVisible());
            }
            finally { run.levelCurrent = RunManager.MainMenuLevel; }
        }

        [Fact]
        public void MismatchedControlsAreRefusedWhenRegistered()
        {
            var page = new ModPage("Test");
            // Refused pairings: a checkbox over int, a slider over double, a slider with min equal
            // to max, a choice over string, a textbox over bool, and a null getter, which throws
            // ArgumentNullException.
            Assert.Throws<ArgumentException>(() => page.AddSetting("a", SettingType.Checkbox, () => 1, _ => true));
            Assert.Throws<ArgumentException>(() => page.AddSetting("b", SettingType.Slider, () => 1.0, _ => true, min: 0, max: 1));
            Assert.Throws<ArgumentException>(() => page.AddSetting("c", SettingType.Slider, () => 1, _ => true, min: 2, max: 2));
            Assert.Throws<ArgumentException>(() => page.AddSetting("d", SettingType.Choice, () => "x", _ => true));
            Assert.Throws<ArgumentException>(() => page.AddSetting("e", SettingType.Textbox, () => true, _ => true));
            Assert.Throws<ArgumentNullException>(() => page.AddSetting<int>("f", SettingType.Slider, null, _ => true, min: 0, max: 1));
            // An enum is accepted as a Choice, and it is the only element, so refused calls add
            // nothing.
            page.AddSetting("g", SettingType.Choice, () => DayOfWeek.Monday, _ => true);
            Assert.Single(page.Elements);
        }

        [Fact]
        public void ConfigEntryWithoutARangeCannotBeASlider()
        {
            // A Guid-named temp file keeps this ConfigFile apart from every other test.
            var file = new ConfigFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".cfg"), false);
            var free = file.Bind("S", "Free", 1, "no range");
            var ranged = file.Bind("S", "Ranged", 1, new ConfigDescription("", new AcceptableValueRange<int>(0, 5)));
            var page = new ModPage("Test");
            // A slider takes its bounds from the entry's AcceptableValueRange, and Free has none.
            Assert.Throws<ArgumentException>(() => page.AddSetting(free, "Free", SettingType.Slider));
            page.AddSetting(ranged, "Ranged", SettingType.Slider);
            Assert.Single(page.Elements);
        }
    }
}
