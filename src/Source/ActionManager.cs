/*
 * Keeps the hotkey-to-button mapping for the current character. There is one global table, which
 * starts empty and is saved as page 0, and fourteen page tables keyed 1 to 14. Each page table is
 * prefilled with 39 empty buttons: the backtick, digit, minus and equals keys, plain and with the
 * C+ and S+ prefixes. The first constructed instance is stored in a static field that every static
 * method works through, and Shutdown clears that field. Saved rows come back through Add and
 * CreateType, which turn a type name plus property and extra strings into a button. Save,
 * SaveGlobals and SavePage write each non-empty button as one row through ConfigManager. A hotkey
 * press looks up the button, globals first and then the current page, and calls Use.
 */
using System;
using System.Collections.Generic;

using Decal.Adapter.Wrappers;
using Decal.Adapter;

using VirindiViewService;
using VirindiViewService.Controls;
using VirindiHotkeySystem;

using System.Windows.Forms;
using System.Data.SQLite;
using System.Xml.Serialization;

namespace Defective
{
    public class ActionManager
    {
        /// <summary>
        /// Only the first constructed manager is stored here. A later one fills its own tables, but
        /// the static methods never see them.
        /// </summary>
        private static ActionManager _Instance;

        /// <summary>
        /// A hotkey found here takes precedence over the same key on the page, both in GetIcon and
        /// in SetIcon.
        /// </summary>
        private Dictionary<string, IActionIcon> GlobalActions;
        /// <summary>
        /// Page number to hotkey table. Pages 1 to 14 exist from construction; callers must stay in
        /// that range, because any other number raises KeyNotFoundException.
        /// </summary>
        private Dictionary<int, Dictionary<string, IActionIcon>> Actions;

        public ActionManager()
        {
            if(_Instance == null)
                _Instance = this;

            GlobalActions = new Dictionary<string, IActionIcon>();
            Actions = new Dictionary<int, Dictionary<string, IActionIcon>>();

            for (int i = 1; i < 15; i++)
            {
                Actions[i] = new Dictionary<string, IActionIcon>();
            }

            BuildActions();

            // Lets ACItem buttons on any table react when the world filter releases their object.
            CoreManager.Current.WorldFilter.ReleaseObject += new EventHandler<ReleaseObjectEventArgs>(WF_ReleaseObject);
        }

        public ActionManager Instance { get { return _Instance; } }
        
        public void Startup()
        {
        }

        public void Shutdown()
        {
            // With the instance cleared, the static lookup and edit methods stop acting. Every
            // button that implements IDisposable is then disposed, which stops a PeaceToggler's
            // timer.
            _Instance = null;
            // Removing a newly created delegate works because delegate equality compares the
            // target and method.
            CoreManager.Current.WorldFilter.ReleaseObject -= new EventHandler<ReleaseObjectEventArgs>(WF_ReleaseObject);
            foreach (IActionIcon icon in GlobalActions.Values)
                if (icon is IDisposable) ((IDisposable)icon).Dispose();
            foreach (Dictionary<string, IActionIcon> page in Actions.Values)
                foreach (IActionIcon icon in page.Values)
                    if (icon is IDisposable) ((IDisposable)icon).Dispose();
        }

        private void WF_ReleaseObject(object sender, ReleaseObjectEventArgs e)
        {
            // Only buttons whose exact runtime type is ACItem are checked, so subclasses are
            // skipped. The item whose Id matches the released object is told of the release.
            foreach (KeyValuePair<String, IActionIcon> kvp in GlobalActions)
            {
                if (kvp.Value.GetType() == typeof(ACItem))
                {
                    ACItem item = (ACItem)kvp.Value;
                    if (item.Id == e.Released.Id)
                        item.WF_ReleaseObject(sender, e);
                }
            }
            foreach (KeyValuePair<int, Dictionary<String, IActionIcon>> kvp2 in Actions)
            {
                // The page is copied before the loop, so the loop stays valid even if the release
                // handling changes that page's dictionary.
                foreach (KeyValuePair<String, IActionIcon> kvp in new List<KeyValuePair<String, IActionIcon>>(kvp2.Value))
                {
                    if (kvp.Value.GetType() == typeof(ACItem))
                    {
                        ACItem item = (ACItem)kvp.Value;
                        if (item.Id == e.Released.Id)
                            item.WF_ReleaseObject(sender, e);
                    }
                }
            }

            // A second pass calls ReleaseDone on every ACItem, matched or not, only after every
            // release notice has been delivered.
            foreach (KeyValuePair<String, IActionIcon> kvp in GlobalActions)
            {
                if (kvp.Value.GetType() == typeof(ACItem))
                {
                    ((ACItem)kvp.Value).ReleaseDone();
                }
            }
            foreach (KeyValuePair<int, Dictionary<String, IActionIcon>> kvp2 in Actions)
            {
                foreach (KeyValuePair<String, IActionIcon> kvp in kvp2.Value)
                {
                    if (kvp.Value.GetType() == typeof(ACItem))
                    {
                        ((ACItem)kvp.Value).ReleaseDone();
                    }
                }
            }
        }

        private void BuildActions()
        {
            for (int i = 1; i < 15; i++)
            {
                Dictionary<string, IActionIcon> action = Actions[i];

                // Each page gets the same 13 keys in three sets: plain, C+ and S+. Add throws on a
                // duplicate key, so this must run once, on fresh tables.
                action.Add("`", new EmptyActionIcon());
                action.Add("1", new EmptyActionIcon());
                action.Add("2", new EmptyActionIcon());
                action.Add("3", new EmptyActionIcon());
                action.Add("4", new EmptyActionIcon());
                action.Add("5", new EmptyActionIcon());
                action.Add("6", new EmptyActionIcon());
                action.Add("7", new EmptyActionIcon());
                action.Add("8", new EmptyActionIcon());
                action.Add("9", new EmptyActionIcon());
                action.Add("0", new EmptyActionIcon());
                action.Add("-", new EmptyActionIcon());
                action.Add("=", new EmptyActionIcon());

                action.Add("C+`", new EmptyActionIcon());
                action.Add("C+1", new EmptyActionIcon());
                action.Add("C+2", new EmptyActionIcon());
                action.Add("C+3", new EmptyActionIcon());
                action.Add("C+4", new EmptyActionIcon());
                action.Add("C+5", new EmptyActionIcon());
                action.Add("C+6", new EmptyActionIcon());
                action.Add("C+7", new EmptyActionIcon());
                action.Add("C+8", new EmptyActionIcon());
                action.Add("C+9", new EmptyActionIcon());
                action.Add("C+0", new EmptyActionIcon());
                action.Add("C+-", new EmptyActionIcon());
                action.Add("C+=", new EmptyActionIcon());

                action.Add("S+`", new EmptyActionIcon());
                action.Add("S+1", new EmptyActionIcon());
                action.Add("S+2", new EmptyActionIcon());
                action.Add("S+3", new EmptyActionIcon());
                action.Add("S+4", new EmptyActionIcon());
                action.Add("S+5", new EmptyActionIcon());
                action.Add("S+6", new EmptyActionIcon());
                action.Add("S+7", new EmptyActionIcon());
                action.Add("S+8", new EmptyActionIcon());
                action.Add("S+9", new EmptyActionIcon());
                action.Add("S+0", new EmptyActionIcon());
                action.Add("S+-", new EmptyActionIcon());
                action.Add("S+=", new EmptyActionIcon());
            }
        }


        public static void Add(int char_id, int page, string hotkey, string type, string properties, string extra)
        {
            // Rows for any character other than the logged-in one are ignored.
            if (_Instance != null && char_id == CoreManager.Current.CharacterFilter.Id)
            {
                // Page 0 selects the global table; any other page must be 1 to 14. A disposable
                // button already on the key is disposed before it is replaced.
                Dictionary<string, IActionIcon> actions = page == 0 ? _Instance.GlobalActions : _Instance.Actions[page];
                if (actions.ContainsKey(hotkey) && actions[hotkey] is IDisposable)
                    ((IDisposable)actions[hotkey]).Dispose();
                // If CreateType does not recognise the type, the key is set to null.
                actions[hotkey] = CreateType(type, properties, extra);
            }
        }

        public static IActionIcon CreateType(string type, string properties, string extra)
        {
            // Types are matched by full type name, the same string Save writes with
            // GetType().ToString(), such as "Defective.PeaceToggler".
            if (typeof(EmptyActionIcon).ToString().Equals(type))
            {
                return new EmptyActionIcon();
            }
            else if (typeof(ACItem).ToString().Equals(type))
            {
                // For items and spells, the extra column is the numeric id. A non-numeric value
                // throws a FormatException.
                return new ACItem(Convert.ToInt32(extra), Misc.GetPropertyMap(properties));
            }
            else if (typeof(ACSpell).ToString().Equals(type))
            {
                return new ACSpell(Convert.ToInt32(extra), Misc.GetPropertyMap(properties));
            }
            else if (typeof(PeaceToggler).ToString().Equals(type))
            {
                return new PeaceToggler(1, Misc.GetPropertyMap(properties));
            }
            else if (typeof(SpellList).ToString().Equals(type))
            {
                // The extra string serves both as the list's Name and as the source of spell ids;
                // "10 20 " gives spells 10 and 20 and the name "10 20 ".
                SpellList list = new SpellList(extra, Misc.GetPropertyMap(properties));
                foreach (string spell in extra.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    list.Spells.Add(Convert.ToInt32(spell));
                return list;
            }
            else if (typeof(ScriptIcon).ToString().Equals(type))
            {
                return new ScriptIcon(extra, Misc.GetPropertyMap(properties));
            }

            // An unknown type name gives null.
            return null;
        }

        public static void Save()
        {
            if (_Instance != null)
            {
                if (_Instance.GlobalActions != null)
                {
                    foreach (KeyValuePair<string, IActionIcon> kvp in _Instance.GlobalActions)
                    {
                        // Empty buttons are skipped, so only real bindings produce rows.
                        if (kvp.Value.GetType() != typeof(EmptyActionIcon))
                        {
                            ConfigManager.SaveRow(
                                CoreManager.Current.CharacterFilter.Id,
                                0,
                                kvp.Key,
                                kvp.Value.GetType().ToString(),
                                kvp.Value.GetPropertyString(),
                                kvp.Value.GetExtra()
                                );
                        }
                    }
                }

                if (_Instance.Actions != null)
                {
                    foreach (KeyValuePair<int, Dictionary<string, IActionIcon>> p in _Instance.Actions)
                    {
                        foreach (KeyValuePair<string, IActionIcon> kvp in p.Value)
                        {
                            if (kvp.Value.GetType() != typeof(EmptyActionIcon))
                            {
                                ConfigManager.SaveRow(
                                    CoreManager.Current.CharacterFilter.Id,
                                    p.Key,
                                    kvp.Key,
                                    kvp.Value.GetType().ToString(),
                                    kvp.Value.GetPropertyString(),
                                    kvp.Value.GetExtra()
                                    );
                            }
                        }
                    }
                }
            }
            // DoneSaving is called even when no instance exists.
            ConfigManager.DoneSaving();
        }

        public static void SaveGlobals()
        {
            if (_Instance != null)
            {
                if (_Instance.GlobalActions != null)
                {
                    foreach (KeyValuePair<string, IActionIcon> kvp in _Instance.GlobalActions)
                    {
                        if (kvp.Value.GetType() != typeof(EmptyActionIcon))
                        {
                            ConfigManager.SaveRow(
                                CoreManager.Current.CharacterFilter.Id,
                                0,
                                kvp.Key,
                                kvp.Value.GetType().ToString(),
                                kvp.Value.GetPropertyString(),
                                kvp.Value.GetExtra()
                                );
                        }
                    }
                }
            }

            // The global table is saved under page 0.
            ConfigManager.DoneSavingPage(0);
        }

        public static void SavePage()
        {
            // Saves whichever page PageManager reports as current.
            SavePage(PageManager.CurrentPage);
        }
        public static void SavePage(int pageToSave)
        {
            if (_Instance != null)
            {
                // A page number outside 1 to 14 writes no rows, but DoneSavingPage is still called
                // for it.
                if (_Instance.Actions != null && _Instance.Actions.ContainsKey(pageToSave))
                {
                    foreach (KeyValuePair<string, IActionIcon> kvp in _Instance.Actions[pageToSave])
                    {
                        if (kvp.Value.GetType() != typeof(EmptyActionIcon))
                        {
                            ConfigManager.SaveRow(
                                CoreManager.Current.CharacterFilter.Id,
                                pageToSave,
                                kvp.Key,
                                kvp.Value.GetType().ToString(),
                                kvp.Value.GetPropertyString(),
                                kvp.Value.GetExtra()
                                );
                        }
                    }
                }
            }

            ConfigManager.DoneSavingPage(pageToSave);
        }
        public static bool NeedToSave()
        {
            return true;
        }

        public static IActionIcon GetIcon(int page, string Hotkey)
        {
            if (_Instance != null)
            {
                // Globals shadow page entries, so a key bound globally is not reached through the
                // page. The page argument must be 1 to 14 when the key is not global.
                if (_Instance.GlobalActions.ContainsKey(Hotkey))
                {
                    return _Instance.GlobalActions[Hotkey];
                }
                else if (_Instance.Actions[page].ContainsKey(Hotkey))
                {
                    return _Instance.Actions[page][Hotkey];
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup as above, using PageManager.CurrentPage as the page.
        /// </summary>
        public static IActionIcon GetIcon(string Hotkey)
        {
            if (_Instance != null)
            {
                if (_Instance.GlobalActions.ContainsKey(Hotkey))
                {
                    return _Instance.GlobalActions[Hotkey];
                }
                else if (_Instance.Actions[PageManager.CurrentPage].ContainsKey(Hotkey))
                {
                    return _Instance.Actions[PageManager.CurrentPage][Hotkey];
                }
                else
                {
                    return null;
                }
            }

            return null;
        }

        public static void SetIcon(string Hotkey, IActionIcon icon)
        {
            if (_Instance != null)
            {
                // A key already in the global table is replaced there and the globals are saved.
                // Otherwise the key goes on the current page and that page is saved.
                if (_Instance.GlobalActions.ContainsKey(Hotkey))
                {
                    _Instance.GlobalActions[Hotkey] = icon;
                    ConfigManager.SaveGlobals();
                }
                else
                {
                    _Instance.Actions[PageManager.CurrentPage][Hotkey] = icon;
                    ConfigManager.SavePage();
                }
                // Only the new button is redrawn.
                PageManager.Redraw(icon);
            }
        }
        /// <summary>
        /// Writes straight to the given page without consulting the global table, and without a
        /// redraw.
        /// </summary>
        public static void SetIcon(int page, string Hotkey, IActionIcon icon)
        {
            if (_Instance != null)
            {
                _Instance.Actions[page][Hotkey] = icon;
                ConfigManager.SavePage(page);
            }
        }

        public static void SetGlobalIcon(string Hotkey, IActionIcon icon)
        {
            if (_Instance != null)
            {
                _Instance.GlobalActions[Hotkey] = icon;
                ConfigManager.SaveGlobals();
            }
        }

        /// <summary>
        /// Matching buttons are collected first and replaced afterwards, because assigning into a
        /// dictionary while enumerating it would throw. Each replacement saves its table, and one
        /// full redraw follows.
        /// </summary>
        public static void Clear(IActionIcon i)
        {
            if (_Instance != null)
            {
                List<string> toRemove = new List<string>();
                
                foreach (KeyValuePair<string, IActionIcon> kvp in _Instance.GlobalActions)
                {
                    if (kvp.Value.Equals(i))
                    {
                        toRemove.Add(kvp.Key);
                    }
                }

                foreach (string temp in toRemove)
                {
                    SetGlobalIcon(temp, new EmptyActionIcon());
                }


                List<KeyValuePair<int, string>> toRemovePages = new List<KeyValuePair<int, string>>();

                foreach (KeyValuePair<int, Dictionary<string, IActionIcon>> p in _Instance.Actions)
                {
                    foreach (KeyValuePair<string, IActionIcon> kvp in p.Value)
                    {
                        if (kvp.Value.Equals(i))
                        {
                            toRemovePages.Add(new KeyValuePair<int, string>(p.Key, kvp.Key));
                        }
                    }
                }

                foreach (KeyValuePair<int, string> temp in toRemovePages)
                {
                    SetIcon(temp.Key, temp.Value, new EmptyActionIcon());
                }

                PageManager.Redraw();
            }
        }

        public static void Hotkey(VHotkeyInfo key, VHotkeyInfo.cEatableFiredEventArgs e)
        {
            // A key with no button, either global or on the current page, does nothing.
            if (_Instance != null && GetIcon(key.HotkeyName) != null)
            {
                GetIcon(key.HotkeyName).Use();
            }
        }

        /// <summary>
        /// Network messages are received here but not acted on.
        /// </summary>
        public void ClientDispatch(NetworkMessageEventArgs e)
        {
        }
    }
}
