/*
 * Keeps each character's options text and hotkey slot rows in a SQLite file whose folder comes
 * from the registry. Characters holds one row per id and server, and Hotkeys holds any number of
 * rows per id. Startup hooks login, and each login runs Load, which reopens the connection, hands
 * the stored options to PageManager and streams the character's rows into ActionManager. A
 * one-second timer then calls Save whenever ActionManager reports pending changes. Saving has two
 * phases: a Save entry point clears the shared row buffer and asks ActionManager to save, rows are
 * queued through SaveRow, and DoneSaving or DoneSavingPage replaces the stored rows in one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace Defective
{
    public class ConfigManager
    {
        #region Config Reading and writing
        /// <summary>
        /// Opened only by Load and closed on each new login or at Shutdown. Every static method
        /// that touches the database goes through this field of Instance, so those methods need
        /// Load to have run first.
        /// </summary>
        private SQLiteConnection SQL;
        /// <summary>
        /// Set by the first constructed instance only; the static entry points read their
        /// connection and timer through it.
        /// </summary>
        private static ConfigManager Instance;
        /// <summary>
        /// Created in Startup and started again by every Load, so Load must not run before Startup.
        /// </summary>
        private MyClasses.MyTimer _Timer;

        /// <summary>
        /// Later instances leave Instance pointing at the first one, but each construction still
        /// replaces the shared static row buffer.
        /// </summary>
        public ConfigManager()
        {
            if (Instance == null)
                Instance = this;
            _AddList = new List<HKRow>();
        }

        /// <summary>
        /// Login fires Load. The timer ticks every 1000 ms, and Load starts it again after opening
        /// the database.
        /// </summary>
        public void Startup()
        {
            CoreManager.Current.CharacterFilter.Login += new EventHandler<LoginEventArgs>(_CF_Login);        
            _Timer = new MyClasses.MyTimer();
            _Timer.Interval = 1000;
            _Timer.Enabled = true;
            _Timer.Tick += new EventHandler(_Tick);
        }

        /// <summary>
        /// Clears Instance before stopping the timer and closing the connection, so static calls
        /// made after this find no Instance.
        /// </summary>
        public void Shutdown()
        {
            Instance = null;
            _Timer.Stop();
            if (SQL != null)
                SQL.Close();
            CoreManager.Current.CharacterFilter.Login -= new EventHandler<LoginEventArgs>(_CF_Login);            
        }

        private static void _CF_Login(object sender, LoginEventArgs e)
        {
            Load();
        }

        /// <summary>
        /// A character Id of 0 means no character is logged in yet, so nothing is saved before
        /// login even though the timer is already enabled.
        /// </summary>
        private static void _Tick(object sender, EventArgs e)
        {
            if (CoreManager.Current.CharacterFilter.Id != 0)
            {
                if (ActionManager.NeedToSave()) Save();
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Reads the plugin folder from a fixed registry key under LocalMachine and appends the
        /// database file name. A missing key or value throws inside the try, for example through
        /// the null key that OpenSubKey returns, and any such failure returns an empty string
        /// instead.
        /// </summary>
        private static String GetFile()
        {
            try
            {
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Decal\Plugins\{36F8A62C-2F29-4F02-A6BF-99BA08CC5D26}");
                return (rk.GetValue("Path").ToString() + @"\Defective.db");
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// True when sqlite_master has an entry of that name. sqlite_master lists indexes, views
        /// and triggers as well as tables, so any object with that name counts.
        /// </summary>
        static bool CheckTable(SQLiteConnection db, string table)
        {
            SQLiteCommand cmd = new SQLiteCommand(db);
            cmd.CommandText = "select name from sqlite_master where name=@table;";
            cmd.Parameters.AddWithValue("@table", table);
            using (SQLiteDataReader reader = cmd.ExecuteReader())
                return reader.HasRows;
        }

        /// <summary>
        /// Requires that Characters does not exist yet, since create table without if not exists
        /// fails otherwise. The returned count is that of the placeholder insert, because res is
        /// overwritten. The placeholder has empty options and keys the current character by id,
        /// which is the primary key.
        /// </summary>
        static int CreateCharTable(SQLiteConnection SQL)
        {
            int res = 0;
            //Create the character table
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = SQL;
                cmd.CommandText = @"create table Characters (char_id INTEGER, name TEXT, server TEXT, options TEXT, PRIMARY KEY(char_id));";
                cmd.CommandType = System.Data.CommandType.Text;
                res = cmd.ExecuteNonQuery();
            }
            //Add a placeholder row for this character
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = SQL;
                cmd.CommandText = "insert into Characters values(@id, @name, @server, '');";
                cmd.Parameters.AddWithValue("@id", CoreManager.Current.CharacterFilter.Id);
                cmd.Parameters.AddWithValue("@name", CoreManager.Current.CharacterFilter.Name);
                cmd.Parameters.AddWithValue("@server", CoreManager.Current.CharacterFilter.Server);
                cmd.CommandType = System.Data.CommandType.Text;
                res = cmd.ExecuteNonQuery();
            }
            return res;
        }

        /// <summary>
        /// Hotkeys has no key or unique constraint, so nothing in the schema stops duplicate rows.
        /// The delete that DoneSaving and DoneSavingPage run before inserting is what keeps a
        /// character's rows from piling up.
        /// </summary>
        static int CreateHotkeyTable(SQLiteConnection SQL)
        {
            int res = 0;
            //Create the hotkey table
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = SQL;
                cmd.CommandText = @"create table Hotkeys (char_id INTEGER, page INTEGER, hotkey TEXT, type TEXT, properties TEXT, extra TEXT);";
                cmd.CommandType = System.Data.CommandType.Text;
                res = cmd.ExecuteNonQuery();
            }
            return res;
        }

        /// <summary>
        /// Reuses one command for a whole batch, so the previous row's parameters must be cleared
        /// before binding. Null strings are stored as empty text, so every column that Load reads
        /// with GetString holds a string.
        /// </summary>
        static void InsertRow(SQLiteCommand cmd, HKRow row)
        {
            cmd.CommandText = "insert into Hotkeys values(@char_id, @page, @hotkey, @type, @properties, @extra);";
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@char_id", row.Char_id);
            cmd.Parameters.AddWithValue("@page", row.Page);
            cmd.Parameters.AddWithValue("@hotkey", row.Hotkey ?? "");
            cmd.Parameters.AddWithValue("@type", row.Type ?? "");
            cmd.Parameters.AddWithValue("@properties", row.Properties ?? "");
            cmd.Parameters.AddWithValue("@extra", row.Extra ?? "");
            cmd.ExecuteNonQuery();
        }
        #endregion

        #region Misc config stuff
        /// <summary>
        /// Upserts by hand inside one transaction: a select on id and server leaves char_id at 0
        /// when no row matches, which chooses the insert; otherwise the row's name and options are
        /// updated. For example, id 5 with a stored row on its server leads to the update, while
        /// with no stored row char_id stays 0 and the insert runs.
        /// </summary>
        public static void SaveCharOptions()
        {
            string options = PageManager.GetCharOptions();

            using (SQLiteTransaction trans = Instance.SQL.BeginTransaction())
            {
                int char_id = 0;

                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = Instance.SQL;
                    cmd.CommandText = "select char_id from Characters where char_id=@id and Server=@server;";
                    cmd.Parameters.AddWithValue("@id", CoreManager.Current.CharacterFilter.Id);
                    cmd.Parameters.AddWithValue("@server", CoreManager.Current.CharacterFilter.Server);
                    cmd.CommandType = System.Data.CommandType.Text;
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        char_id = reader.GetInt32(0);
                    }
                }

                if (char_id == 0)
                {
                    //insert
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = Instance.SQL;
                        cmd.CommandText = "insert into Characters values(@id, @name, @server, @options);";
                        cmd.Parameters.AddWithValue("@id", CoreManager.Current.CharacterFilter.Id);
                        cmd.Parameters.AddWithValue("@name", CoreManager.Current.CharacterFilter.Name);
                        cmd.Parameters.AddWithValue("@server", CoreManager.Current.CharacterFilter.Server);
                        cmd.Parameters.AddWithValue("@options", options ?? "");
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    //Update
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = Instance.SQL;
                        cmd.CommandText = "update Characters set name=@name, options=@options where char_id=@id and server=@server;";
                        cmd.Parameters.AddWithValue("@name", CoreManager.Current.CharacterFilter.Name);
                        cmd.Parameters.AddWithValue("@options", options ?? "");
                        cmd.Parameters.AddWithValue("@id", CoreManager.Current.CharacterFilter.Id);
                        cmd.Parameters.AddWithValue("@server", CoreManager.Current.CharacterFilter.Server);
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.ExecuteNonQuery();
                    }
                }

                // Without this commit, disposing the transaction at the end of the using block
                // rolls both statements back.
                trans.Commit();
            }
        }

        /// <summary>
        /// Deletes the character's row for its id and server, then always calls
        /// WipeCharHotkeyEntries, which matches on id alone because Hotkeys has no server column.
        /// The table checks let both run on a database where the tables were never created.
        /// </summary>
        public static void WipeAllCharInfo()
        {
            if (CheckTable(Instance.SQL, "Characters"))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = Instance.SQL;
                    cmd.CommandText = "delete from Characters where char_id=@id and server=@server;";
                    cmd.Parameters.AddWithValue("@id", CoreManager.Current.CharacterFilter.Id);
                    cmd.Parameters.AddWithValue("@server", CoreManager.Current.CharacterFilter.Server);
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
            WipeCharHotkeyEntries();
        }

        public static void WipeCharHotkeyEntries()
        {
            if (CheckTable(Instance.SQL, "Hotkeys"))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = Instance.SQL;
                    cmd.CommandText = String.Format("delete from Hotkeys where char_id={0};", CoreManager.Current.CharacterFilter.Id.ToString());
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Drops and recreates both tables. Because CreateCharTable adds its placeholder, the
        /// current character is the only row left in Characters afterwards.
        /// </summary>
        public static void WipeDB()
        {
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = Instance.SQL;
                cmd.CommandText = "drop table if exists Characters;";
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.ExecuteNonQuery();
            }
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = Instance.SQL;
                cmd.CommandText = "drop table if exists Hotkeys;";
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.ExecuteNonQuery();
            }
            CreateCharTable(Instance.SQL);
            CreateHotkeyTable(Instance.SQL);
        }
        #endregion

        #region Bulk Save functions
        /// <summary>
        /// One Hotkeys row, with fields in the table's column order: char_id, page, hotkey, type,
        /// properties, extra.
        /// </summary>
        public struct HKRow
        {
            public int Char_id;
            public int Page;
            public string Hotkey;
            public string Type;
            public string Properties;
            public string Extra;

            public HKRow(int char_id, int page, string hotkey, string type, string properties, string extra)
            {
                Char_id = char_id;
                Page = page;
                Hotkey = hotkey;
                Type = type;
                Properties = properties;
                Extra = extra;
            }

            /// <summary>
            /// Builds an insert as literal text, with the numbers inline and each string between
            /// double quotes. For Char_id 5, Page 2, Hotkey "1", Type "x" and empty Properties and
            /// Extra it yields insert into Hotkeys values(5, 2, "1", "x", "", "");
            /// </summary>
            public string SqlInsert()
            {
                StringBuilder s = new StringBuilder();
                s.Append("insert into Hotkeys values(");
                s.Append(Char_id.ToString());
                s.Append(", ");
                s.Append(Page.ToString());
                s.Append(", \"");
                s.Append(Hotkey);
                s.Append("\", \"");
                s.Append(Type);
                s.Append("\", \"");
                s.Append(Properties);
                s.Append("\", \"");
                s.Append(Extra);
                s.Append("\");");
                return s.ToString();
            }
        }
        /// <summary>
        /// Pending rows between a Save entry point and DoneSaving or DoneSavingPage. The list is
        /// static and shared by every caller.
        /// </summary>
        private static List<HKRow> _AddList;

        /// <summary>
        /// Creates any missing table, and a new Characters table also gets this character's
        /// placeholder row. It empties the buffer before ActionManager.Save, so rows queued before
        /// this call are dropped.
        /// </summary>
        public static void Save()
        {
            if (!CheckTable(Instance.SQL, "Characters"))
            {
                CreateCharTable(Instance.SQL);
            }
            if (!CheckTable(Instance.SQL, "Hotkeys"))
            {
                CreateHotkeyTable(Instance.SQL);
            }
            _AddList.Clear();
            ActionManager.Save();
        }

        /// <summary>
        /// Same preparation as Save, then hands over to ActionManager.SaveGlobals.
        /// </summary>
        public static void SaveGlobals()
        {
            if (!CheckTable(Instance.SQL, "Characters"))
            {
                CreateCharTable(Instance.SQL);
            }
            if (!CheckTable(Instance.SQL, "Hotkeys"))
            {
                CreateHotkeyTable(Instance.SQL);
            }
            _AddList.Clear();
            ActionManager.SaveGlobals();
        }

        /// <summary>
        /// Uses PageManager.CurrentPage as the page.
        /// </summary>
        public static void SavePage()
        {
            SavePage(PageManager.CurrentPage);
        }

        /// <summary>
        /// Same preparation as Save, then hands the page to ActionManager.SavePage.
        /// </summary>
        public static void SavePage(int page)
        {
            if (!CheckTable(Instance.SQL, "Characters"))
            {
                CreateCharTable(Instance.SQL);
            }
            if (!CheckTable(Instance.SQL, "Hotkeys"))
            {
                CreateHotkeyTable(Instance.SQL);
            }
            _AddList.Clear();
            ActionManager.SavePage(page);
        }

        /// <summary>
        /// Only queues the row; nothing reaches the database until DoneSaving or DoneSavingPage.
        /// </summary>
        public static void SaveRow(int char_id, int page, string hotkey, string type, string properties, string extra)
        {
            _AddList.Add(new HKRow(char_id, page, hotkey, type, properties, extra));
        }

        /// <summary>
        /// Replaces every stored row of the logged-in character with the buffer. The delete and all
        /// inserts share one transaction, so a failure rolls back to the old rows. An empty buffer
        /// leaves the character with no rows. The buffer is cleared only after a commit, since an
        /// exception skips that line.
        /// </summary>
        public static void DoneSaving()
        {
            using (SQLiteTransaction trans = Instance.SQL.BeginTransaction())
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = Instance.SQL;
                    cmd.CommandText = String.Format("delete from Hotkeys where char_id={0};", CoreManager.Current.CharacterFilter.Id.ToString());
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = Instance.SQL;
                    cmd.CommandType = System.Data.CommandType.Text;
                    foreach (HKRow row in _AddList)
                    {
                        InsertRow(cmd, row);
                    }
                }
                trans.Commit();
            }
            _AddList.Clear();
        }

        /// <summary>
        /// Deletes only the given page's rows but inserts every buffered row with its own Page
        /// value. With page 3, stored page 3 rows are replaced, while a queued page 4 row is added
        /// beside the stored page 4 rows. Rollback and buffer clearing work as in DoneSaving.
        /// </summary>
        public static void DoneSavingPage(int page)
        {
            using (SQLiteTransaction trans = Instance.SQL.BeginTransaction())
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = Instance.SQL;
                    cmd.CommandText = String.Format("delete from Hotkeys where char_id={0} and page={1};", CoreManager.Current.CharacterFilter.Id.ToString(), page.ToString());
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = Instance.SQL;
                    cmd.CommandType = System.Data.CommandType.Text;
                    foreach (HKRow row in _AddList)
                    {
                        InsertRow(cmd, row);
                    }
                }
                trans.Commit();
            }
            _AddList.Clear();
        }
        #endregion

        #region Bulk Load functions
        /// <summary>
        /// Runs at each login and closes the previous connection first. A match on id and server
        /// gives char_id and options. With no match a placeholder row is inserted, but char_id
        /// stays 0, so options stay empty and the hotkey read returns early without a Redraw. With
        /// no Characters table at all, both tables are created and only empty options are applied.
        /// </summary>
        public static void Load()
        {
            if (Instance.SQL != null)
                Instance.SQL.Close();
            // Started before the database opens, so the catch below must stop it again when
            // loading fails.
            Instance._Timer.Start();
            Instance.SQL = new SQLiteConnection("Data Source=" + GetFile());
            Instance.SQL.Open();
            int char_id = 0;
            string options = "";
            try
            {
                if (CheckTable(Instance.SQL, "Characters"))
                {

                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = Instance.SQL;
                        cmd.CommandText = "select char_id, options from Characters where char_id=@id and Server=@server;";
                        cmd.Parameters.AddWithValue("@id", CoreManager.Current.CharacterFilter.Id);
                        cmd.Parameters.AddWithValue("@server", CoreManager.Current.CharacterFilter.Server);
                        cmd.CommandType = System.Data.CommandType.Text;
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            char_id = reader.GetInt32(0);
                            options = reader.GetString(1);
                        }
                    }
                    if (char_id == 0)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand())
                        {
                            cmd.Connection = Instance.SQL;
                            cmd.CommandText = "insert into Characters values(@id, @name, @server, '');";
                            cmd.Parameters.AddWithValue("@id", CoreManager.Current.CharacterFilter.Id);
                            cmd.Parameters.AddWithValue("@name", CoreManager.Current.CharacterFilter.Name);
                            cmd.Parameters.AddWithValue("@server", CoreManager.Current.CharacterFilter.Server);
                            cmd.CommandType = System.Data.CommandType.Text;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Runs for both found and new characters; a new one gets the empty options
                    // text set above.
                    PageManager.SetCharOptions(options);
                    if (CheckTable(Instance.SQL, "Hotkeys"))
                    {
                        if (char_id == 0) return;
                        //Get this character's hotkeys
                        using (SQLiteCommand cmd = new SQLiteCommand())
                        {
                            cmd.Connection = Instance.SQL;
                            // Keyed by the stored char_id, which is the same id the select above
                            // matched.
                            cmd.CommandText = String.Format("select * from Hotkeys where char_id={0};", char_id.ToString());
                            cmd.CommandType = System.Data.CommandType.Text;
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int char_Id = reader.GetInt32(0);
                                    int page = reader.GetInt32(1);
                                    string hotkey = reader.GetString(2);
                                    string type = reader.GetString(3);
                                    string props = reader.GetString(4);
                                    string extra = reader.GetString(5);
                                    // Each row is handed over with id, page and texts exactly as
                                    // stored; ActionManager interprets the type and properties
                                    // strings.
                                    ActionManager.Add(char_Id, page, hotkey, type, props, extra);
                                }
                                // Called once after every row has been added, including when the
                                // character has no rows.
                                PageManager.Redraw();
                            }
                        }
                    }
                }
                else
                {
                    // Creates Characters together with this character's placeholder row, so the
                    // next login finds a match.
                    CreateCharTable(Instance.SQL);
                    PageManager.SetCharOptions("");
                    if (!CheckTable(Instance.SQL, "Hotkeys"))
                    {
                        CreateHotkeyTable(Instance.SQL);
                    }
                }
            }
            catch (Exception ex)
            {
                // What wasn't loaded must not be saved over: the periodic save waits for the next login.
                Instance._Timer.Stop();
                DefectiveCore.PluginHost.Actions.AddChatText("Defective could not load this character's slots and options: " + ex.Message, 12);
            }
        }
        #endregion
    }
}
