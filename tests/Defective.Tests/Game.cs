using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DecalHost;
using VirindiViewService;
using VirindiViewService.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Defective.Tests
{
    // Starts Defective through the stand-in host as stubs/DecalHost does, and reads back what it did.
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// Every test that names no other character logs in as this one, and Relog falls back to
        /// it.
        /// </summary>
        public const string Login = "login 5000 Tester Harvestgain";
        /// <summary>
        /// A fresh folder per Game keeps each test's Defective.db apart, and the host records that
        /// folder as the plugin's path.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "defective-" + Guid.NewGuid().ToString("N"));
        private StringWriter _out;

        public Game(params string[] lines)
        {
            Directory.CreateDirectory(_folder);
            Start();
            Do(lines);
        }

        public Host Host { get; private set; }

        // A new host, then (before the plugin starts) what the test puts in the game.
        public void Start(Action beforeStart = null)
        {
            // A new writer per start, so output from before a restart is dropped and Take sees
            // only the new host's output.
            _out = new StringWriter();
            Host = new Host(_out, _folder);
            // This runs after the host exists but before the plugin loads, so it can set up what
            // the plugin must find on load, as Job18 does with a hotkey.
            if (beforeStart != null) beforeStart();
            Host.Start();
        }

        public void Do(params string[] lines)
        {
            Host.Do(lines);
        }

        // What the host printed since the last call.
        public string Take()
        {
            string text = _out.ToString();
            _out.GetStringBuilder().Clear();
            return text;
        }

        public string[] Lines()
        {
            return Take().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Log out, start again, log in: what is still there was saved.
        public void Relog(params string[] worldAndLogin)
        {
            Do("logout");
            Start();
            // Given lines replace the login entirely, so a test that needs items back lists them
            // along with its own login.
            Do(worldAndLogin.Length > 0 ? worldAndLogin : new[] { Login });
        }

        public static IActionIcon Icon(string hotkey)
        {
            return ActionManager.GetIcon(hotkey);
        }

        public static HudCheckBox Box(string text)
        {
            return Host.Layout(Host.View("Defective Config")).Children.OfType<HudCheckBox>().Single(b => b.Text == text);
        }

        // The hotkeys of the bar's highlighted slots.
        public static string[] Highlighted()
        {
            return Host.Layout(Host.Bar()).Children.OfType<HudHotIcon>().Where(h => h.Highlighted).Select(h => h.Hotkey).ToArray();
        }

        // The slots this character has saved, apart from the combat toggles: "page hotkey type extra".
        public List<string> Saved()
        {
            // A row for page 1, hotkey 2, holding object 100 reads "1 2 Defective.ACItem 100".
            return Query("select page, hotkey, type, extra from Hotkeys where type <> 'Defective.PeaceToggler' order by page, hotkey");
        }

        public List<string> Query(string sql)
        {
            List<string> rows = new List<string>();
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + _folder + "\\Defective.db"))
            {
                db.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, db))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        // A NULL column comes back as DBNull and prints as nothing, which leaves
                        // the trailing space in "5000 Tester Harvestgain ".
                        rows.Add(string.Join(" ", row));
                    }
                }
            }
            return rows;
        }

        public void Dispose()
        {
            // Command reads Plugin.Host before anything else, so a logout after the plugin is gone
            // would throw.
            if (Host.Plugin != null) Do("logout");
            File.Delete(_folder + "\\Defective.db");
            Directory.Delete(_folder, true);
        }
    }
}
