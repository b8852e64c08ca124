using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using DecalHost;
using MyClasses;
using VirindiHotkeySystem;
using VirindiViewService;
using VirindiViewService.Controls;
using Xunit;

namespace Defective.Tests
{
    // One test for each job of the plugin, driven through the host's commands.
    public class JobTests
    {
        [Fact]
        public void Job01_PluginStartAndStop()
        {
            // The apple is dropped on slot 1 in the first run, so the single UseItem at the end
            // shows both that the slot came back and that only the new plugin answered.
            using (Game g = new Game("item 100 Apple Food", Game.Login, "drop item 100 1"))
            {
                DefectiveCore plugin = g.Host.Plugin;
                Assert.NotNull(DefectiveCore.Instance);
                Assert.NotNull(HotkeyManager.Instance);
                Assert.IsType<PeaceToggler>(Game.Icon("`"));
                Assert.True(plugin.Hooked);
                Assert.Equal(new[] { "[Defective]", "Defective Config" }, HudView.Views.Select(v => v.Title));

                g.Do("logout");
                Assert.Null(DefectiveCore.Instance);
                Assert.Null(HotkeyManager.Instance);
                Assert.False(plugin.Hooked);
                Assert.Empty(HudView.Views);
                // The world's release event is let go, and the toggles' timers no longer tick.
                Assert.Null(typeof(WorldFilter).GetField("ReleaseObject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CoreManager.Current.WorldFilter));
                // LogIn is called on the character filter directly while no plugin is loaded; if
                // any handler of the unloaded plugin were still attached, it would rebuild the bar
                // and Views would not be empty.
                Thread.Sleep(60);
                CoreManager.Current.Frame();
                CoreManager.Current.CharacterFilter.LogIn(5000, "Tester", "Harvestgain");
                Assert.Empty(HudView.Views);

                // Started again in the same game: the hotkeys already in VHS answer the new plugin alone.
                g.Host.Start();
                // Reusing the same Host instead of Game.Start skips the constructor's
                // CoreManager.NewGame, so item 100 and the rest of the first run's game are still
                // present.
                g.Do(Game.Login);
                // Take drops the start and login output, so the next check sees only what the key
                // press caused.
                g.Take();
                g.Do("key 1");
                // A second handler left over from the first plugin would print the UseItem line
                // twice.
                Assert.Equal(new[] { "game: UseItem 100 Apple" }, g.Lines());
            }
        }

        [Fact]
        public void Job02_LoginLoadsTheCharacter()
        {
            using (Game g = new Game(Game.Login))
            {
                // The character row ends in a space because string.Join writes the empty options
                // column as nothing after the last separator.
                Assert.Equal(new[] { "Characters", "Hotkeys" }, g.Query("select name from sqlite_master where type = 'table' order by name"));
                Assert.Equal(new[] { "5000 Tester Harvestgain " }, g.Query("select * from Characters"));
                // Rotate Bars is pressed before the relog so the reloaded bar can show the
                // rotation was kept: a rotated bar is 448 high.
                g.Do("item 100 Apple Food", "drop item 100 1", "button Rotate Bars");

                g.Relog();
                Assert.Equal(100, ((ACItem)Game.Icon("1")).Id);
                Assert.Equal(448, Host.Bar().Height);
                Assert.NotNull(Game.Box("Enable Hotkeys"));

                // Another server's character with the same id can't be loaded: it says so, and its save doesn't wipe the slots.
                g.Do("logout");
                // Game.Start builds a new Host, whose constructor starts a new game, so the world
                // is empty and only the database carries over.
                g.Start();
                g.Take();
                // Run reads both lines, then logs out by itself when the input ends, so Dispose
                // later skips its own logout. The 1100 ms wait runs frames long enough for a save,
                // as in the periodic save test, so a save that wiped the slots would show.
                g.Host.Run(new StringReader("login 5000 Other Leafcull\nwait 1100"));
                Assert.Contains(g.Lines(), l => l.StartsWith("game: chat: Defective could not load this character's slots and options: "));
                // The first server's character 5000 keeps its row: page 1, hotkey 1, the apple.
                Assert.Equal(new[] { "1 1 Defective.ACItem 100" }, g.Saved());
            }
        }

        /// <summary>
        /// The bar is a row of 32-pixel cells: the pager at x 0, the combat toggle ` at 32, slot 1
        /// at 64, and so on to = at 416. That is 14 cells, so the bar is 14 × 32 = 448 wide. The
        /// output lines are the bar, the buttons, then one line per cell (pager through =), then
        /// the config line.
        /// </summary>
        [Fact]
        public void Job03_TheBar()
        {
            using (Game g = new Game("item 100 Apple Food Value=5", Game.Login, "drop item 100 1"))
            {
                g.Take();
                g.Do("show");
                string[] lines = g.Lines();
                Assert.Equal("bar [Defective] 448x32 horizontal, page 1", lines[0]);
                Assert.Equal("buttons: Rotate Bars | Bar Expand (Ctrl) | Bar Expand (Shift) | Help", lines[1]);
                Assert.Equal("pager at 0,0: 1", lines[2]);
                Assert.Equal("` at 32,0: PeaceToggler (Peace) label \"`\" images [bitmap 32x32, bitmap 32x32]", lines[3]);
                // Value=5 is set as a LongValueKey on the item, and the tooltip shows it; with no
                // Icon= given, the expected image is portal 0x0.
                Assert.Equal("1 at 64,0: ACItem 100 label \"1\" images [bitmap 32x32, portal 0x0 highlight 0] tooltip \"Apple (Value: 5)\"", lines[4]);
                Assert.Equal("= at 416,0: empty images [bitmap 32x32]", lines[15]);
                Assert.Equal("config: [x] Enable Hotkeys, [ ] Prevent Spellbar Panel from Opening", lines[16]);
            }
        }

        /// <summary>
        /// The key PgUp during setup moves to page 2 before the drop, so the saved row reads page
        /// 2, hotkey 3.
        /// </summary>
        [Fact]
        public void Job04_DropAnItem()
        {
            using (Game g = new Game("item 100 Apple Food Value=5 Icon=0x6001", Game.Login, "key PgUp"))
            {
                g.Take();
                g.Do("drop item 100 3");
                // The host starts the drag and the plugin cancels it after taking the item; the
                // stub prints both steps.
                Assert.Equal(new[] { "game: dragging Item 100", "game: drag of Item 100 cancelled" }, g.Lines());
                Assert.Equal(100, ((ACItem)Game.Icon("3")).Id);
                g.Do("show");
                // The host's Num reads Icon=0x6001 as hex, and it shows as the slot's second
                // image.
                Assert.Contains("3 at 128,0: ACItem 100 label \"3\" images [bitmap 32x32, portal 0x6001 highlight 0] tooltip \"Apple (Value: 5)\"", g.Lines());
                Assert.Equal(new[] { "2 3 Defective.ACItem 100" }, g.Saved());
            }
        }

        /// <summary>
        /// The spell fields are id 7, name, school, difficulty 50 and icon 0x1235, and the word
        /// debuff sets IsDebuff. Underscores stand in for spaces because the host splits commands
        /// on spaces. The expected images end with the spell's icon marked Red.
        /// </summary>
        [Fact]
        public void Job05_DropASpell()
        {
            using (Game g = new Game("spell 7 Flame_Bolt War_Magic 50 0x1235 debuff", Game.Login, "drop spell 7 2"))
            {
                g.Take();
                g.Do("show");
                Assert.Contains("2 at 96,0: ACSpell 7 label \"2\" images [bitmap 32x32, portal 0x13F5, portal 0x1235 Red] tooltip \"Flame_Bolt (War_Magic)\"", g.Lines());
                Assert.Equal(new[] { "1 2 Defective.ACSpell 7" }, g.Saved());
            }
        }

        /// <summary>
        /// The move command presses at the source cell's centre, steps one pixel, then moves to the
        /// target and releases there.
        /// </summary>
        [Fact]
        public void Job06_MoveAnIcon()
        {
            using (Game g = new Game("item 100 Apple Food", Game.Login, "drop item 100 1"))
            {
                IActionIcon apple = Game.Icon("1");
                g.Take();
                // Moving a slot onto itself prints nothing and keeps the very same icon object.
                g.Do("move 1 1");
                Assert.Empty(g.Lines());
                Assert.Same(apple, Game.Icon("1"));

                g.Do("move 1 2");
                Assert.IsType<EmptyActionIcon>(Game.Icon("1"));
                Assert.Same(apple, Game.Icon("2"));
                Assert.Equal(new[] { "1 2 Defective.ACItem 100" }, g.Saved());

                // off is the host's fixed point (700,700), outside the 448 × 32 bar; releasing
                // there empties the slot and deletes its saved row.
                g.Do("move 2 off");
                Assert.IsType<EmptyActionIcon>(Game.Icon("2"));
                Assert.Empty(g.Saved());

                // The toggle slot neither moves out, since 3 stays empty, nor takes an item, since
                // ` keeps the toggle and 4 keeps the apple.
                g.Do("move ` 3", "drop item 100 4", "move 4 `");
                Assert.IsType<PeaceToggler>(Game.Icon("`"));
                Assert.IsType<EmptyActionIcon>(Game.Icon("3"));
                Assert.IsType<ACItem>(Game.Icon("4"));
            }
        }

        /// <summary>
        /// Each slot exercises one use rule. The food is used, the healing kit is applied to the
        /// character (5000, from the login), and the key is applied to the selection (6000). The
        /// spell is cast on the selection. Slot 5 is empty and prints nothing, so five presses give
        /// four lines; slot 2 is used by a mouse click rather than a key.
        /// </summary>
        [Fact]
        public void Job07_UseASlot()
        {
            using (Game g = new Game("item 100 Apple Food", "item 101 Kit HealingKit", "item 102 Key Key", "spell 7 Bolt War 50 1",
                Game.Login, "select 6000", "drop item 100 1", "drop item 101 2", "drop item 102 3", "drop spell 7 4"))
            {
                g.Take();
                g.Do("key 1", "click 2", "key 3", "key 4", "key 5");
                Assert.Equal(new[] { "game: UseItem 100 Apple", "game: ApplyItem 101 Kit on 5000", "game: ApplyItem 102 Key on 6000", "game: CastSpell 7 Bolt on 6000" }, g.Lines());
            }
        }

        /// <summary>
        /// With a missile weapon in the world, ` switches from peace to Missile, and a click on the
        /// same slot switches back to Peace.
        /// </summary>
        [Fact]
        public void Job08_CombatToggle()
        {
            using (Game g = new Game("item 103 Bow MissileWeapon EquippedSlots=4194304", Game.Login))
            {
                g.Take();
                g.Do("key `", "click `");
                Assert.Equal(new[] { "game: SetCombatMode Missile", "game: SetCombatMode Peace" }, g.Lines());

                // The 200 ms wait runs frames so the toggle's timer can copy the new combat mode
                // into _cs.
                g.Do("combat Melee", "wait 200");
                Assert.Equal(CombatState.Melee, ((PeaceToggler)Game.Icon("`"))._cs);

                // Each rebuild of the bar makes new toggles; the old ones stop following the mode.
                IList timers = (IList)typeof(MyTimer).GetField("_timers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // _timers is MyTimer's private static list. Each rotation rebuilds the bar, so an
                // unchanged count after two rotations means the old toggles' timers went away as
                // the new ones came.
                int running = timers.Count;
                g.Do("button Rotate Bars", "button Rotate Bars");
                Assert.Equal(running, timers.Count);
            }
        }

        /// <summary>
        /// Pages wrap around. PgUp from 1 gives 2, two PgDn give 1 and then 14, and pager up from
        /// 14 gives 1 again. The host pages by clicking 12 pixels above or below the pager's
        /// centre.
        /// </summary>
        [Fact]
        public void Job09_Pages()
        {
            using (Game g = new Game("item 100 Apple Food", Game.Login, "drop item 100 1"))
            {
                g.Do("key PgUp");
                Assert.Equal(2, PageManager.CurrentPage);
                Assert.IsType<EmptyActionIcon>(Game.Icon("1"));

                g.Do("key PgDn", "key PgDn");
                Assert.Equal(14, PageManager.CurrentPage);
                g.Do("pager up");
                Assert.Equal(1, PageManager.CurrentPage);
                Assert.IsType<ACItem>(Game.Icon("1"));
                g.Do("pager down", "key A+=", "show");
                // No Take has been called in this test, so Lines holds everything since the start,
                // hence Contains instead of Equal.
                Assert.Contains("pager at 0,0: 12", g.Lines());

                // In Missile combat mode PgUp is handed back to the game and the page stays at 12.
                g.Do("combat Missile", "key PgUp");
                Assert.Equal(new[] { "key PgUp passes to the game" }, g.Lines());
                Assert.Equal(12, PageManager.CurrentPage);
            }
        }

        /// <summary>
        /// SelLeft with nothing highlighted goes to the last slot, =, and SelRight from there wraps
        /// to the first slot, `. The pager is not a HudHotIcon, so it never appears in Highlighted.
        /// </summary>
        [Fact]
        public void Job10_KeyboardSelection()
        {
            using (Game g = new Game("item 100 Apple Food", Game.Login, "drop item 100 ="))
            {
                g.Do("key SelLeft");
                Assert.Equal(new[] { "=" }, Game.Highlighted());
                g.Take();
                g.Do("key SelUse");
                Assert.Equal(new[] { "game: UseItem 100 Apple" }, g.Lines());
                g.Do("key SelRight");
                Assert.Equal(new[] { "`" }, Game.Highlighted());
                g.Do("key SelCancel");
                Assert.Empty(Game.Highlighted());
            }
        }

        /// <summary>
        /// The rotation is made before the relog, so the vertical bar, titled D and 96 × 448, comes
        /// from the saved options.
        /// </summary>
        [Fact]
        public void Job11_Rotate()
        {
            using (Game g = new Game(Game.Login, "button Rotate Bars"))
            {
                g.Relog();
                Assert.Equal(new object[] { "D", 96, 448 }, new object[] { Host.Bar().Title, Host.Bar().Width, Host.Bar().Height });
                Assert.Equal(new Rectangle(64, 64, 32, 32), Host.Slot("1").ClipRegion);

                g.Do("button Rotate Bars");
                Assert.Equal(new object[] { "[Defective]", 448, 32 }, new object[] { Host.Bar().Title, Host.Bar().Width, Host.Bar().Height });
                // Rotating back stores Rotate=False in the character's options string.
                Assert.Equal(new[] { "Rotate=False;" }, g.Query("select options from Characters"));
            }
        }

        /// <summary>
        /// Each expanded row adds 32 pixels of height, from 32 to 64 to 96. The new row goes on
        /// top: C+1 at y 0 pushes slot 1 down to y 32. Each expanded row's button then reads
        /// Contract.
        /// </summary>
        [Fact]
        public void Job12_CtrlAndShiftRows()
        {
            using (Game g = new Game(Game.Login, "button Bar Expand (Ctrl)"))
            {
                g.Relog();
                Assert.Equal(64, Host.Bar().Height);
                Assert.Equal(new Rectangle(64, 0, 32, 32), Host.Slot("C+1").ClipRegion);
                Assert.Equal(new Rectangle(64, 32, 32, 32), Host.Slot("1").ClipRegion);
                Assert.Equal(new[] { "Rotate Bars", "Bar Contract (Ctrl)", "Bar Expand (Shift)", "Help" }, Host.Bar().Buttons.Select(b => b.FriendlyName));

                g.Do("button Bar Expand (Shift)");
                Assert.Equal(96, Host.Bar().Height);
                Assert.Equal(new Rectangle(64, 0, 32, 32), Host.Slot("S+1").ClipRegion);
                Assert.Equal(new[] { "Rotate Bars", "Bar Contract (Ctrl)", "Bar Contract (Shift)", "Help" }, Host.Bar().Buttons.Select(b => b.FriendlyName));
            }
        }

        [Fact]
        public void Job13_Help()
        {
            // Pressing Help only prints a chat line saying help is not available.
            using (Game g = new Game(Game.Login))
            {
                g.Take();
                g.Do("button Help");
                Assert.Equal(new[] { "game: chat: Defective help is not currently available. Sorry!" }, g.Lines());
            }
        }

        /// <summary>
        /// The Apple Food stacks are 100 (5), 101 (9) and 102 (2); 103 is an Apple of another
        /// class. Releasing 100 puts 102 in the slot.
        /// </summary>
        [Fact]
        public void Job14_AUsedUpItemIsReplacedAndSavedByThePeriodicSave()
        {
            using (Game g = new Game("item 100 Apple Food StackCount=5", "item 101 Apple Food StackCount=9", "item 102 Apple Food StackCount=2",
                "item 103 Apple Misc", Game.Login, "drop item 100 1"))
            {
                g.Do("release 100");
                Assert.Equal(102, ((ACItem)Game.Icon("1")).Id);
                // The 1100 ms wait runs frames long enough for the periodic save to store 102
                // before the relog reads it back.
                g.Do("wait 1100");
                g.Relog();
                Assert.Equal(102, ((ACItem)Game.Icon("1")).Id);
            }
        }

        /// <summary>
        /// The same apple sits on page 1 slot 1 and page 2 slot 5; releasing the only one empties
        /// both slots and deletes every saved row.
        /// </summary>
        [Fact]
        public void Job14_TheLastOneUsedUpClearsItsSlotsOnEveryPage()
        {
            using (Game g = new Game("item 100 Apple Food", Game.Login, "drop item 100 1", "key PgUp", "drop item 100 5"))
            {
                g.Do("release 100");
                Assert.IsType<EmptyActionIcon>(ActionManager.GetIcon(1, "1"));
                Assert.IsType<EmptyActionIcon>(ActionManager.GetIcon(2, "5"));
                Assert.Empty(g.Saved());
            }
        }

        /// <summary>
        /// Hotkeys start enabled, so the config click unchecks the box. Both presses then pass to
        /// the game and the page stays 1.
        /// </summary>
        [Fact]
        public void Job15_ConfigHotkeysOnOff()
        {
            using (Game g = new Game("item 100 Apple Food", Game.Login, "drop item 100 1", "config Enable Hotkeys"))
            {
                g.Take();
                g.Do("key 1", "key PgUp");
                Assert.Equal(new[] { "key 1 passes to the game", "key PgUp passes to the game" }, g.Lines());
                Assert.Equal(1, PageManager.CurrentPage);
                Assert.Equal(new[] { "HotkeysDisabled=True;" }, g.Query("select options from Characters"));

                g.Relog();
                Assert.False(Game.Box("Enable Hotkeys").Checked);
            }
        }

        /// <summary>
        /// The click is made in Magic combat mode: the plugin switches to Peace, then the stub
        /// prints SBVis(false).
        /// </summary>
        [Fact]
        public void Job16_ConfigSpellbarPanel()
        {
            using (Game g = new Game(Game.Login, "combat Magic"))
            {
                g.Take();
                g.Do("config Prevent Spellbar Panel from Opening");
                Assert.Equal(new[] { "game: SetCombatMode Peace", "game: spell bar panel may open: False" }, g.Lines());

                g.Relog();
                // Game.Start made a new writer, so these are all the lines from the new host: its
                // start message and, at login, the saved option applied again.
                Assert.Equal(new[] { "Defective started; type commands, one a line.", "game: spell bar panel may open: False" }, g.Lines());
                Assert.True(Game.Box("Prevent Spellbar Panel from Opening").Checked);
            }
        }

        /// <summary>
        /// Character 7 and then 5000 each save a slot. Clearing this character deletes only 5000's
        /// rows. Clearing all deletes every row, after which the logged-in 5000 has a Characters
        /// row again.
        /// </summary>
        [Fact]
        public void Job17_ClearSavedOptions()
        {
            using (Game g = new Game("item 100 Apple Food", "login 7 Other Harvestgain", "drop item 100 1"))
            {
                g.Relog("item 100 Apple Food", Game.Login, "drop item 100 1");
                g.Do("config Clear Saved Options (This Character)");
                Assert.Equal(new[] { "7 Other Harvestgain " }, g.Query("select * from Characters"));
                Assert.Equal(new[] { "7" }, g.Query("select distinct char_id from Hotkeys"));

                g.Do("config Clear Saved Options (All Characters)");
                Assert.Equal(new[] { "5000 Tester Harvestgain " }, g.Query("select * from Characters"));
                Assert.Empty(g.Query("select * from Hotkeys"));
            }
        }

        [Fact]
        public void Job18_HotkeysLiveInVhs()
        {
            // Game() with no commands starts the plugin without any login, yet 60 hotkeys, named
            // after slots such as S+=, are already in VHS.
            using (Game g = new Game())
            {
                Assert.Equal(60, VHotkeySystem.InstanceReal.Hotkeys.Count);
                Assert.Equal("Def: Use Bar Action Shift+=", VHotkeySystem.InstanceReal.GetHotkeyByName("S+=").Description);

                g.Do("logout");
                // A hotkey named 1 bound to 0x70 exists before the plugin starts, and the plugin
                // keeps that binding. The host's key command presses the found hotkey's own key,
                // so the press still reaches the plugin's slot.
                g.Start(() => VHotkeySystem.InstanceReal.AddHotkey(new VHotkeyInfo("1", "mine", 0x70, false, false, false)));
                g.Do("item 100 Apple Food", Game.Login, "drop item 100 1");
                Assert.Equal(0x70, VHotkeySystem.InstanceReal.GetHotkeyByName("1").VirtualKey);
                g.Take();
                g.Do("key 1");
                Assert.Equal(new[] { "game: UseItem 100 Apple" }, g.Lines());

                // With chat on, and later with a text box focused, presses neither use the slot
                // nor print a pass to the game, so Press reported them eaten; the page stays 1.
                g.Do("chat on", "key 1", "key PgUp", "chat off");
                HudView.FocusControl = new HudTextBox();
                g.Do("key 1", "key PgUp");
                Assert.Empty(g.Lines());
                Assert.Equal(1, PageManager.CurrentPage);
            }
        }

        /// <summary>
        /// A ScriptIcon's callback receives the icon it belongs to. SetIcon fills a slot on the
        /// current page, while SetGlobalIcon fills the hotkey on every page, as GetIcon(2, "5")
        /// after the relog shows.
        /// </summary>
        [Fact]
        public void Job19_ACallersIcons()
        {
            using (Game g = new Game(Game.Login))
            {
                List<IActionIcon> used = new List<IActionIcon>();
                ScriptIcon icon = new ScriptIcon("hello", 0x1234, a => { used.Add(a); return true; });
                ActionManager.SetIcon("3", icon);
                g.Take();
                g.Do("show", "key 3");
                Assert.Contains("3 at 128,0: ScriptIcon hello label \"3\" images [bitmap 32x32, portal 0x1234]", g.Lines());
                Assert.Same(icon, used.Single());

                ScriptIcon global = new ScriptIcon("everywhere", 0x1235, a => { used.Add(a); return true; });
                ActionManager.SetGlobalIcon("5", global);
                ActionManager.SetIcon("4", new SpellList("buffs", 0x1236, new List<int> { 7, 8 }));
                g.Do("key 5");
                Assert.Same(global, used.Last());

                // After the relog the script name, icon id and SpellList ids come back from the
                // database, and Clear empties the slot.
                g.Relog();
                ScriptIcon back = (ScriptIcon)Game.Icon("3");
                Assert.Equal(new object[] { "hello", 0x1234 }, new object[] { back.Script, back.Icon });
                Assert.Equal("everywhere", ((ScriptIcon)ActionManager.GetIcon(2, "5")).Script);
                Assert.Equal(new[] { 7, 8 }, ((SpellList)Game.Icon("4")).Spells);
                ActionManager.Clear(back);
                Assert.IsType<EmptyActionIcon>(Game.Icon("3"));

                // A caller may set a property again, the toggle's readonly too.
                foreach (IActionIcon i in new IActionIcon[] { new ACItem(100), new ACSpell(7), Game.Icon("`") })
                {
                    // The items use ids 100 and 7, which no world object or spell entry in this
                    // game matches.
                    i.SetProperty("readonly", "true");
                    i.SetProperty("readonly", "false");
                    Assert.Equal("false", i.GetProperty("readonly"));
                }
            }
        }
    }
}
