/*
 * Drives the item spawner, NPC, vehicle spawner and product creator pages through scripted game
 * runs, each starting from a loaded save with the menu open. Every test builds one script of
 * clicks, key presses, mouse moves and waits, hands it to the shared runner, and checks the text
 * that comes back: GUI dumps from screen, and dumps of state, inventory, npcs or vehicles. Where a
 * dump is read more than once it is picked by index, so the order of commands in a script fixes
 * which dump each check reads. The Product Creator test shares one run directory across three runs
 * so saved creations carry from one run to the next.
 */
using Mods.Tests;
using Xunit;

namespace EvraNo.Tests
{
    /// <summary>The Spawnitems, NPC, Vehicle Spawner and Product Creator tabs, driven as a user would.</summary>
    public class SpawnNpcVehicleCreatorTests
    {
        /// <summary>
        /// Waits a little longer before and after loadgame than the other fixtures, and ends with
        /// the menu open.
        /// </summary>
        private const string InWorld = "wait 3\nloadgame\nwait 5\nkey Insert\nwait 2\n";

        /// <summary>
        /// Every script is wrapped in the loaded-and-open prefix and a closing quit, so tests list
        /// only the steps in between.
        /// </summary>
        private static string Run(string script, string runDir = null) => StartTests.Run(InWorld + script + "quit\n", runDir);

        // ---- Spawnitems ----

        [Fact]
        public void SpawnGivesProductWithPackagingAndQualityAndClothingInItsColourThenClearInventoryEmptiesIt()
        {
            // + raises the default 10 to 11. Jar and Top Shelf are picked before spawning and show
            // up as packaging=jar and quality=Premium; the click at 860 424 picks the cap's
            // colour.
            string output = Run("click \"Spawnitems\"\nwait 30\nclick \"Drugs\"\nwait 1\nclick \"Meth\"\nwait 1\nclick \"Jar\"\nclick \"Top Shelf\"\n"
                + "click \"+\"\nwait 1\nclick \"SPAWN\"\nwait 1\nclick \"Clothes\"\nwait 1\nclick \"Cap\"\nwait 2\nmouse 860 424\nclick\nwait 1\nscreen\n"
                + "click \"SPAWN\"\nwait 1\ninventory\nclick \"CLEAR INVENTORY\"\nwait 1\nstate\n");
            Assert.Contains("[ITEM SPAWNER] Spawned 11x Meth.", output);
            Assert.Contains("5:methx11 quality=Premium packaging=jar", output);
            Assert.Contains("Label \"Colour  Red\"", output);
            // The cap spawn reports a full inventory while slot 6 holds one cap in the chosen
            // colour.
            Assert.Contains("[ITEM SPAWNER] Spawned 3x Cap (inventory full).", output);
            Assert.Contains("6:capx1 colour=Red", output);
            // CLEAR INVENTORY empties all eight slots, including the save's starting items.
            Assert.Contains("[state] hotbar=1:- 2:- 3:- 4:- 5:- 6:- 7:- 8:-", output);
        }

        [Fact]
        public void SearchAndCategoriesFilterTheList()
        {
            // KUSH typed in capitals still matches OG Kush, so the search ignores case. Clear
            // empties the search before the categories are tried.
            string output = Run("click \"Spawnitems\"\nwait 2\nclick \"Search item...\"\ntype \"KUSH\"\nkey Return\nwait 1\nscreen\nclick \"Clear\"\n"
                + "click \"Mixing Items\"\nwait 1\nscreen\nclick \"Furniture\"\nwait 1\nscreen\nclick \"Plant Furniture\"\nwait 1\nscreen\n"
                + "click \"Weapons\"\nwait 1\nscreen\nclick \"Plant Enhancer\"\nwait 1\nscreen\nclick \"Plant Tools\"\nwait 1\nscreen\n");
            // Each category click is followed by one screen, so dumps 0 to 6 are search, Mixing
            // Items, Furniture, Plant Furniture, Weapons, Plant Enhancer and Plant Tools.
            string search = GameRun.Section(output, "[screen]", 0), mixing = GameRun.Section(output, "[screen]", 1);
            string furniture = GameRun.Section(output, "[screen]", 2), plant = GameRun.Section(output, "[screen]", 3);
            Assert.Contains("Button \"OG Kush\"", search);
            Assert.Contains("\"1 matching item(s)\"", search);
            Assert.Contains("Button \"Cuke\"", mixing);
            Assert.DoesNotContain("Button \"Meth\"", mixing);
            Assert.Contains("Button \"Huge Storage Closet\"", furniture);
            // Furniture and Plant Furniture split the items between them: the pot shows only under
            // the second, the closet and rack only under the first.
            Assert.DoesNotContain("Button \"Plastic Pot\"", furniture);
            Assert.Contains("Button \"Small Storage Rack\"", furniture);
            Assert.Contains("Button \"Plastic Pot\"", plant);
            Assert.DoesNotContain("Button \"Huge Storage Closet\"", plant);
            Assert.DoesNotContain("Button \"Small Storage Rack\"", plant);
            Assert.Contains("Button \"M1911\"", GameRun.Section(output, "[screen]", 4));
            Assert.Contains("\"1 matching item(s)\"", GameRun.Section(output, "[screen]", 4));
            Assert.Contains("Button \"Fertilizer\"", GameRun.Section(output, "[screen]", 5));
            Assert.Contains("\"1 matching item(s)\"", GameRun.Section(output, "[screen]", 5));
            Assert.Contains("Button \"Trimmers\"", GameRun.Section(output, "[screen]", 6));
            Assert.Contains("\"1 matching item(s)\"", GameRun.Section(output, "[screen]", 6));
        }

        [Fact]
        public void QuantityStaysBetween1And999()
        {
            // Clicking the label that reads 10 edits it. Two Backspaces clear it, and 5000 typed
            // and confirmed ends at 999, which + cannot pass.
            string output = Run("click \"Spawnitems\"\nwait 2\nclick \"10\"\nkey Backspace\nkey Backspace\ntype \"5000\"\nkey Return\nwait 1\n"
                + "click \"+\"\nwait 1\nscreen\nclick \"999\"\nkey Backspace\nkey Backspace\nkey Backspace\ntype \"abc\"\nkey Return\nwait 1\n"
                + "click \"-\"\nwait 1\nscreen\n");
            Assert.Contains("Label \"999\"", GameRun.Section(output, "[screen]", 0));
            // After abc replaces 999 and - is pressed, the label reads 1, the lower bound.
            Assert.Contains("Label \"1\"", GameRun.Section(output, "[screen]", 1));
        }

        [Fact]
        public void GivingToAnotherPlayerWithoutTheMenuShowsTheOpenStorageWarning()
        {
            // Hosting with a joined player brings up the give target list. Cuke and that player
            // are picked before SPAWN.
            string output = Run("lobby host\nlobby player Bob 5 5\nwait 40\nclick \"Spawnitems\"\nwait 2\nclick \"Cuke\"\nwait 1\nclick \"Bob\"\n"
                + "wait 1\nclick \"SPAWN\"\nwait 2\nscreen\nstate\n");
            Assert.Contains("Label \"Who to give?\"", output);
            Assert.Contains("Label \"TELL HIM TO OPEN STORAGE\"", output);
            // The local hotbar still shows the save's three cukes and an empty slot 5, so nothing
            // was added locally.
            Assert.Contains("[state] hotbar=1:ogkushx5 2:plasticpotx2 3:wallshelfx1 4:cukex3 5:-", output);
        }

        // ---- NPC ----

        [Fact]
        public void NpcActionsChangeTheSelectedNpcs()
        {
            // Each action first selects its NPC by list row. The two npcs dumps are taken with the
            // last NPC's Fein mode on, then off.
            string output = Run("click \"NPC\"\nwait 30\nclick \"Kyle Cooley   9 m\"\nwait 1\nclick \"UNLOCK\"\nclick \"UNLOCK RELATIONS\"\nwait 1\n"
                + "screen\nclick \"REQUEST DEAL\"\nmouse 1040 279\nclick\nwait 1\nscreen\nclick \"Dean Webster   16 m\"\nwait 1\nclick \"REVIVE\"\nwait 1\n"
                + "click \"Benji Coleman   14 m\"\nwait 1\nclick \"SKIP DEALER DEAL\"\nwait 1\nclick \"Jessi Waters   13 m\"\nwait 1\nclick \"Fein mode\"\n"
                + "wait 2\nnpcs\nclick \"Fein mode\"\nwait 2\nnpcs\nclick \"Kyle Cooley   9 m\"\nwait 1\nclick \"TELEPORT TO NPC\"\nwait 1\nstate\n");
            // Unlocking relations also unlocks NPCs connected to the selected one, two of them
            // here.
            Assert.Contains("Unlocked 2 connected NPC(s) for Kyle Cooley", output);
            Assert.Contains("Label \"Friendly   97%\"", output);
            // Sections start at the emp04 line each npcs dump holds, so index 0 is the dump with
            // Fein mode on and index 1 the one with it off.
            string on = GameRun.Section(output, "[npc] emp04", 0), off = GameRun.Section(output, "[npc] emp04", 1);
            Assert.Contains("[npc] kyle_cooley at (5.0,0.0,8.0) rel=4.87 unlocked=True health=100 addiction=0.20 requesting=False offer=Deal for Kyle Cooley", on);
            Assert.Contains("[npc] dean_webster at (15.0,0.0,-5.0) rel=2.00 unlocked=True health=100 addiction", on);
            Assert.Contains("[npc] benji_coleman at (-12.0,0.0,-8.0) rel=2.00 unlocked=False health=100 deals=Deal for Dean Webster*", on);
            // Fein mode raises addiction to 1.00 and makes the NPC request. Turning it off leaves
            // addiction at 0.50 with no request.
            Assert.Contains("jessi_waters at (-6.0,0.0,12.0) rel=2.00 unlocked=True health=100 addiction=1.00 requesting=True", on);
            Assert.Contains("jessi_waters at (-6.0,0.0,12.0) rel=2.00 unlocked=True health=100 addiction=0.50 requesting=False", off);
            Assert.Contains("[state] player=(6.30,0.20,8.00)", output);
        }

        [Fact]
        public void HostileNpcClosesInOnThePlayerAndStopsWhenUnmarked()
        {
            string output = Run("click \"NPC\"\nwait 2\nclick \"Kyle Cooley   9 m\"\nwait 1\nclick \"Hostile\"\nwait 60\nnpcs\n"
                + "click \"Hostile\"\nwait 30\nnpcs\n");
            // Only the first line of each section is kept: the hostile NPC's own dump line.
            string on = GameRun.Section(output, "[npc] kyle_cooley", 0).Split('\n')[0], off = GameRun.Section(output, "[npc] kyle_cooley", 1).Split('\n')[0];
            // After 60 waits marked hostile, the NPC is fighting the local player and has left its
            // start point.
            Assert.Contains("fighting=Player_Local speed=0.6", on);
            Assert.DoesNotContain("at (5.0,0.0,8.0)", on);
            // Unmarked, the NPC stops at once where it stood.
            Assert.DoesNotContain("fighting", off);
            // Both lines match up to rel=, so 30 waits after being unmarked the NPC is still where
            // it stood when the first dump was taken.
            Assert.Equal(on.Substring(0, on.IndexOf(" rel=")), off.Substring(0, off.IndexOf(" rel=")));
        }

        [Fact]
        public void NpcListSearchVisibleOnlyOrderMultiSelectPhoneAndTalk()
        {
            // bik matches only one NPC, listed 143 m away. Three Backspaces clear it again before
            // Visible only is tried.
            string output = Run("click \"NPC\"\nwait 2\nclick \"Search NPC...\"\ntype \"bik\"\nkey Return\nwait 1\nscreen\nclick \"bik\"\n"
                + "key Backspace\nkey Backspace\nkey Backspace\nkey Return\nclick \"Visible only\"\nwait 1\nscreen\nclick \"Visible only\"\n"
                + "click \"Multi-select\"\nwait 1\nclick \"[ ] Jessi Waters   13 m\"\nclick \"[ ] Benji Coleman   14 m\"\nwait 1\nclick \"BRING HERE\"\nwait 1\n"
                + "click \"USE PHONE\"\nwait 2\nnpcs\nclick \"Multi-select\"\nclick \"Kyle Cooley   9 m\"\nwait 1\nclick \"TALK\"\nwait 900\nnpcs\n");
            string search = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("Button \"Biker 3   143 m\"", search);
            Assert.DoesNotContain("Kyle", search);
            string visible = GameRun.Section(output, "[screen]", 1);
            // The visible-only list is ordered nearest first: 9 m, then 13 m, then 57 m.
            Assert.True(visible.IndexOf("Kyle Cooley   9 m") < visible.IndexOf("Jessi Waters   13 m")
                && visible.IndexOf("Jessi Waters   13 m") < visible.IndexOf("Officer Bailey   57 m"));
            // BRING HERE puts both selected NPCs at (0.0,0.0,1.8), and USE PHONE makes each hold a
            // phone.
            string first = GameRun.Section(output, "[npc] emp04", 0);
            Assert.Matches(@"\[npc\] jessi_waters at \(0\.0,0\.0,1\.8\) .*holding=\S*[Pp]hone", first);
            Assert.Matches(@"\[npc\] benji_coleman at \(0\.0,0\.0,1\.8\) .*holding=\S*[Pp]hone", first);
            // The last dump starts at its final emp01 line. After 900 waits of TALK, the NPC
            // stands near the player, has spoken and holds nothing.
            string last = output.Substring(output.LastIndexOf("[npc] emp01"));
            Assert.Matches(@"\[npc\] kyle_cooley at \(-?[01]\.\d,0\.0,[12]\.\d\) .*spoke=\d", last);
            Assert.DoesNotContain("holding=", last);
        }

        [Fact]
        public void AfterASaveLoadsEachDealersCurrentDealIsSkippedAndItsCustomerAskedAgain()
        {
            // Called without the menu prefix, so both dumps come from loading alone, 400 waits
            // apart.
            string output = StartTests.Run("wait 3\nloadgame\nwait 5\nnpcs\nwait 400\nnpcs\nquit\n");
            string before = GameRun.Section(output, "[npc] emp04", 0), after = GameRun.Section(output, "[npc] emp04", 1);
            // Before, the dealer's list starts with its starred current deal. Afterwards that deal
            // is gone, the next one is starred, and the skipped deal's customer has a new offer.
            Assert.Contains("deals=Deal for Jessi Waters*;Deal for Dean Webster", before);
            Assert.Contains("benji_coleman at (-12.0,0.0,-8.0) rel=2.00 unlocked=False health=100 deals=Deal for Dean Webster*", after);
            Assert.Contains("addiction=0.50 requesting=False offer=Deal for Jessi Waters", after);
        }

        // ---- Vehicle Spawner ----

        [Fact]
        public void SpawnedVehiclesAreNumberedPaintedReachedAndDeletedWithTheDriverGettingOutFirst()
        {
            // The save already has one Shitbox, so spawning another numbers both, while the lone
            // Veeper keeps its plain name. The two > clicks come before the first spawn.
            string output = Run("click \"Vehicle Spawner\"\nwait 2\nclick \"Shitbox   [shitbox]\"\nwait 1\nclick \">\"\nclick \">\"\nwait 1\n"
                + "click \"SPAWN SELECTED\"\nwait 30\nclick \"Veeper   [veeper]\"\nwait 1\nclick \"SPAWN SELECTED\"\nwait 30\nscreen\nvehicles\n"
                + "click \"Shitbox #2\"\nclick \"TELEPORT TO VEHICLE\"\nwait 2\nentervehicle\nstate\nclick \"DELETE VEHICLE\"\nwait 60\nscreen\nvehicles\nstate\n");
            string first = GameRun.Section(output, "[screen]", 0);
            Assert.Contains("Button \"Shitbox #1\"", first);
            Assert.Contains("Button \"Shitbox #2\"", first);
            Assert.Contains("Button \"Veeper\"", first);
            // Both spawned vehicles stand at the same spot, (0.0,0.2,5.0).
            Assert.Contains("[vehicle] shitbox at (0.0,0.2,5.0) colour=Grey owned=True", output);
            Assert.Contains("[vehicle] veeper at (0.0,0.2,5.0) colour=Grey owned=True", output);
            // TELEPORT TO VEHICLE puts the player at (1.80,0.75,5.00), beside the car, before
            // entervehicle seats it.
            Assert.Contains("[state] player=(1.80,0.75,5.00)", output);
            Assert.Contains("vehicle=shitbox", output);
            // Deleting the car being driven gets the driver out first, so the final dump has no
            // vehicle= entry.
            Assert.Contains("Exited vehicle and deleted: Shitbox #2", output);
            string after = GameRun.Section(output, "[screen]", 1);
            // With one Shitbox left, the list drops back to its plain name.
            Assert.Contains("Button \"Shitbox\"", after);
            Assert.DoesNotContain("Button \"Shitbox #", after);
            // Checked only in the text after the last [screen] marker, which holds the final
            // dumps.
            Assert.Contains(" vehicles=2 ", output.Substring(output.LastIndexOf("[screen]")));
            Assert.DoesNotContain("vehicle=shitbox", output.Substring(output.LastIndexOf("[screen]")));
        }

        [Fact]
        public void APoliceVehicleKeepsItsSchemeAndIsListedAsOwned()
        {
            string output = Run("click \"Vehicle Spawner\"\nwait 2\nclick \"Police Cruiser   [policecruiser]\"\nwait 1\nclick \"SPAWN SELECTED\"\n"
                + "wait 30\nscreen\nvehicles\n");
            // A police vehicle has no colour picker: the label names its own scheme and no > arrow
            // is drawn.
            Assert.Contains("Label \"Colour: native scheme\"", output);
            Assert.DoesNotContain("Button \">\"", output);
            Assert.Contains("Spawned special vehicle: Police Cruiser", output);
            Assert.Contains("Button \"Police Cruiser\"", output);
            Assert.Contains("[vehicle] policecruiser at (0.0,0.2,5.0) colour=White owned=True", output);
        }

        // ---- Product Creator ----

        [Fact]
        public void CreatedProductIsGivenAndSavedCreationsAreKeptAfterARestart()
        {
            string dir = GameRun.NewRunDir();
            // Clicking the name field, which reads Custom, then six Backspaces remove its six
            // letters before Blue Sky is typed.
            string output = Run("click \"Product Creator\"\nwait 30\nclick \"Custom\"\nkey Backspace\nkey Backspace\nkey Backspace\nkey Backspace\n"
                + "key Backspace\nkey Backspace\ntype \"Blue Sky\"\nkey Return\nclick \"Meth\"\nclick \"[ ]  Energizing\"\nwait 1\nclick \"[ ]  Euphoric\"\n"
                + "wait 1\nmouse 1043 227\nclick\nwait 1\nmouse 1043 283\nclick\nwait 1\nmouse 905 352\nclick\nclick \"+\"\nwait 1\nscreen\nclick \"CREATE & GIVE\"\nwait 3\n"
                + "click \"SAVE CURRENT\"\nwait 1\ninventory\n", dir);
            // These labels come from the screen dump taken before CREATE & GIVE.
            Assert.Contains("Label \"Higher Quality\"", output);
            Assert.Contains("Label \"Coke Bag\"", output);
            Assert.Contains("Label \"Meth  |  2 effect(s)\"", output);
            // Meth's 70 raised by each effect's multiplier (1.22 + 1.18) for 2 units: 70 * 3.4 * 2.
            Assert.Contains("Label \"Suggested Price: $476\"", output);
            Assert.Contains("Label \"50%\"", output);
            // The given stack in slot 5 carries the base, both effects and addictiveness 0.5, the
            // 50% shown on screen.
            Assert.Contains("5:uglymenu_blue_skyx2 quality=Standard packaging=jar base=Meth effects=energizing/euphoric addictiveness=0.5", output);

            // The second run uses the same directory: the saved creation is listed, spawned,
            // loaded back into the editor, and finally deleted.
            string again = Run("click \"Product Creator\"\nwait 2\nscreen\nclick \"x2\"\nwait 1\nclick \"SPAWN\"\nwait 3\ninventory\n"
                + "click \"LOAD\"\nwait 1\nscreen\nclick \"DEL\"\nwait 1\n", dir);
            // The regex pins the row's position by its leading digits: x in the 800s and y 600 in
            // the saved list, and x in the 200s and y 210 once loaded into the editor.
            Assert.Matches("Label \"Blue Sky\" \\(8\\d\\d,600", GameRun.Section(again, "[screen]", 0));
            Assert.Contains("5:uglymenu_blue_skyx5 quality=Standard packaging=jar", again);
            string loaded = GameRun.Section(again, "[screen]", 1);
            Assert.Matches("Label \"Blue Sky\" \\(2\\d\\d,210", loaded);
            Assert.Contains("Button \"[X]  Euphoric\"", loaded);
            Assert.Contains("Label \"Coke Bag\"", loaded);
            Assert.Contains("Label \"Meth  |  2 effect(s)\"", loaded);

            string third = Run("click \"Product Creator\"\nwait 2\nscreen\n", dir);
            // The third run finds no creations, so DEL removed the stored one.
            Assert.Contains("No saved creations yet.", third);
        }

        [Fact]
        public void ShroomsCannotBeCreatedOrSpawnedOnline()
        {
            // Shrooms is saved as the base before hosting starts. Once hosting, its base and spawn
            // buttons change to the disabled labels that are then clicked.
            string output = Run("click \"Product Creator\"\nwait 2\nclick \"Shrooms\"\nclick \"SAVE CURRENT\"\nlobby host\nwait 40\nscreen\n"
                + "click \"SHROOMS DISABLED ONLINE\"\nclick \"LOCKED\"\nwait 5\nstate\n");
            Assert.Contains("Button \"Shrooms (Disabled Online)\"", output);
            Assert.Contains("Button \"LOCKED\"", output);
            // The hotbar still holds only the save's starting items, so neither click added a
            // product.
            Assert.Contains("[state] hotbar=1:ogkushx5 2:plasticpotx2 3:wallshelfx1 4:cukex3 5:-", output);
        }

        [Fact]
        public void SuggestedPriceFollowsBaseEffectsAndQuantity()
        {
            // - lowers the quantity to 1 for the first dump. Calming plus two + clicks give a
            // quantity of 3 for the second.
            string output = Run("click \"Product Creator\"\nwait 2\nclick \"Weed\"\nclick \"-\"\nwait 1\nscreen\nclick \"[ ]  Calming\"\nclick \"+\"\nclick \"+\"\nwait 1\nscreen\n");
            // With no effects and a quantity of 1, the suggested price is Weed's base of $35.
            Assert.Contains("Label \"Suggested Price: $35\"", GameRun.Section(output, "[screen]", 0));
            Assert.Contains("Label \"1\"", GameRun.Section(output, "[screen]", 0));
            // 35 * (1 + 1.1) * 3 = 220.5, shown rounded.
            Assert.Contains("Label \"Suggested Price: $221\"", GameRun.Section(output, "[screen]", 1));
        }
    }
}
