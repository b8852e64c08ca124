/*
 * Tests game rules with xUnit: spell levels, property strings, the combat toggle, slot refills,
 * selection wrapping, bar rows and key passing. Each Game case is built from script lines that
 * include Game.Login and sits in a using block, so it is disposed after the case. A case then
 * drives the game with Do commands and checks the result through the Lines it recorded, the
 * highlighted slot or the bar's state.
 */
using System.Collections.Generic;
using System.Linq;
using DecalHost;
using Xunit;

namespace Defective.Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// The cases pin the boundaries: 1 gives 0 and 2 gives 1. From 41 to 90 the level is 2,
        /// then each further 50 adds one level up to 7 at 291. Level 7 holds through 390, and 391
        /// gives 8.
        /// </summary>
        [Theory]
        [InlineData(1, 0)]
        [InlineData(2, 1)]
        [InlineData(41, 2)]
        [InlineData(90, 2)]
        [InlineData(91, 3)]
        [InlineData(141, 4)]
        [InlineData(191, 5)]
        [InlineData(241, 6)]
        [InlineData(291, 7)]
        [InlineData(390, 7)]
        [InlineData(391, 8)]
        public void SpellLevelFromDifficulty(int difficulty, int level)
        {
            Assert.Equal(level, Misc.LevelFromSpellDifficulty(difficulty));
        }

        [Fact]
        public void PropertyMapSkipsPairsWithoutAValue()
        {
            // Empty pieces and "bare", which has no '=', add no entry, and "icon=5=6" keeps only
            // 5. The assert compares the entries in their order, so the map must keep the input
            // order.
            Dictionary<string, string> map = Misc.GetPropertyMap("readonly=true;;bare;icon=5=6;");
            Assert.Equal(new[] { "readonly=true", "icon=5" }, map.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>
        /// Only the first item decides the mode. A first item with 4194304 gives Missile, while
        /// 33554432 first gives Melee even though the second item holds 4194304. With no slots set
        /// at all, the mode is still Melee.
        /// </summary>
        [Theory]
        [InlineData(1048576, 0, "Melee")]
        [InlineData(4194304, 1048576, "Missile")]
        [InlineData(16777216, 0, "Magic")]
        [InlineData(33554432, 4194304, "Melee")]
        [InlineData(2097152, 4194304, "Missile")]
        [InlineData(0, 0, "Melee")]
        public void CombatToggleTakesTheModeOfTheFirstWieldedWeapon(int first, int second, string mode)
        {
            using (Game g = new Game("item 51 First Misc EquippedSlots=" + first, "item 52 Second Misc EquippedSlots=" + second, Game.Login))
            {
                // Take comes before the toggle key, whose line is the only one Lines is expected
                // to return.
                g.Take();
                g.Do("key `");
                Assert.Equal(new[] { "game: SetCombatMode " + mode }, g.Lines());
            }
        }

        /// <summary>
        /// Item 100 is dropped on slot 1 and then released. Same-named items of the same class
        /// refill the slot, so 104, named Other, loses despite its single use. For keys, kits and
        /// lockpicks, 102 wins because 3 uses is fewer than 7. Other classes take 101, which comes
        /// first in the script.
        /// </summary>
        [Theory]
        [InlineData("Key", 102)]
        [InlineData("HealingKit", 102)]
        [InlineData("Lockpick", 102)]
        [InlineData("Misc", 101)]
        [InlineData("Gem", 101)]
        [InlineData("ManaStone", 101)]
        public void ReplacementIsTheLowestForKitsKeysAndLockpicksElseTheFirst(string objectClass, int replacement)
        {
            using (Game g = new Game("item 100 Thing " + objectClass, "item 103 Thing Food", "item 104 Other " + objectClass + " UsesRemaining=1",
                "item 101 Thing " + objectClass + " UsesRemaining=7", "item 102 Thing " + objectClass + " UsesRemaining=3", Game.Login, "drop item 100 1"))
            {
                g.Do("release 100");
                Assert.Equal(replacement, ((ACItem)Game.Icon("1")).Id);
            }
        }

        /// <summary>
        /// With no extra rows, SelLeft twice from the start lands on "-", and Left then Right
        /// returns to "`". Each added Ctrl or Shift row joins the wrap, so one more SelUp over a
        /// Ctrl row comes back to "`".
        /// </summary>
        [Theory]
        [InlineData("", "SelRight SelUp", "`")]
        [InlineData("", "SelLeft SelLeft", "-")]
        [InlineData("", "SelLeft SelRight", "`")]
        [InlineData("Bar Expand (Ctrl)", "SelRight SelUp", "C+`")]
        [InlineData("Bar Expand (Ctrl)", "SelRight SelUp SelUp", "`")]
        [InlineData("Bar Expand (Shift)", "SelRight SelDn", "S+`")]
        [InlineData("Bar Expand (Ctrl)|Bar Expand (Shift)", "SelRight SelDn", "S+`")]
        [InlineData("Bar Expand (Ctrl)|Bar Expand (Shift)", "SelRight SelDn SelDn", "C+`")]
        [InlineData("Rotate Bars", "SelUp", "=")]
        [InlineData("Rotate Bars", "SelDn SelUp", "=")]
        [InlineData("Rotate Bars", "SelUp SelDn", "`")]
        [InlineData("Rotate Bars|Bar Expand (Ctrl)", "SelDn SelLeft", "C+`")]
        [InlineData("Rotate Bars|Bar Expand (Ctrl)", "SelDn SelLeft SelLeft", "`")]
        [InlineData("Rotate Bars|Bar Expand (Ctrl)|Bar Expand (Shift)", "SelDn SelRight", "S+`")]
        public void SelectionWrapsInBothLayoutsAndEveryRowCount(string buttons, string keys, string selected)
        {
            using (Game g = new Game(Game.Login))
            {
                // RemoveEmptyEntries keeps the empty case from pressing a button named "".
                foreach (string button in buttons.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries)) g.Do("button " + button);
                foreach (string key in keys.Split(' ')) g.Do("key " + key);
                Assert.Equal(new[] { selected }, Game.Highlighted());
            }
        }

        /// <summary>
        /// Each row adds 32 to the height. When both rows are shown, Shift's row is on top. The
        /// second and third buttons switch between Expand and Contract as their rows appear and
        /// disappear.
        /// </summary>
        [Theory]
        [InlineData("Bar Expand (Ctrl)|Bar Contract (Ctrl)", 32, "1", "Bar Expand (Ctrl)|Bar Expand (Shift)")]
        [InlineData("Bar Expand (Shift)", 64, "S+1", "Bar Expand (Ctrl)|Bar Contract (Shift)")]
        [InlineData("Bar Expand (Shift)|Bar Contract (Shift)", 32, "1", "Bar Expand (Ctrl)|Bar Expand (Shift)")]
        [InlineData("Bar Expand (Shift)|Bar Expand (Ctrl)", 96, "S+1", "Bar Contract (Ctrl)|Bar Contract (Shift)")]
        [InlineData("Bar Expand (Ctrl)|Bar Expand (Shift)|Bar Contract (Ctrl)", 64, "S+1", "Bar Expand (Ctrl)|Bar Contract (Shift)")]
        [InlineData("Bar Expand (Ctrl)|Bar Expand (Shift)|Bar Contract (Shift)", 64, "C+1", "Bar Contract (Ctrl)|Bar Expand (Shift)")]
        public void CtrlAndShiftButtonsChangeTheRows(string buttons, int height, string topLeft, string names)
        {
            using (Game g = new Game(Game.Login))
            {
                foreach (string button in buttons.Split('|')) g.Do("button " + button);
                Assert.Equal(height, Host.Bar().Height);
                Assert.Equal(new System.Drawing.Point(64, 0), Host.Slot(topLeft).ClipRegion.Location);
                Assert.Equal(names.Split('|'), Host.Bar().Buttons.Select(b => b.FriendlyName).Skip(1).Take(2));
            }
        }

        /// <summary>
        /// The key is pressed once in Melee and once in Magic, and only one pass line is expected.
        /// </summary>
        [Theory]
        [InlineData("PgUp")]
        [InlineData("PgDn")]
        [InlineData("SelUp")]
        [InlineData("SelDn")]
        [InlineData("SelLeft")]
        [InlineData("SelRight")]
        [InlineData("SelUse")]
        [InlineData("SelCancel")]
        public void PagingAndSelectionKeysPassToTheGameOutsidePeaceAndMagic(string key)
        {
            using (Game g = new Game(Game.Login, "combat Melee"))
            {
                g.Take();
                g.Do("key " + key, "combat Magic", "key " + key);
                Assert.Equal(new[] { "key " + key + " passes to the game" }, g.Lines());
            }
        }
    }
}
