/*
 * Registers a fixed set of named hotkeys with the Virindi hotkey system and forwards their firing
 * to the plugin's managers. BuildDict creates candidate entries, but where the system already
 * holds a hotkey of the same name it keeps that existing object, so the handlers attach to what
 * the system owns. Bar action keys go to ActionManager only, while page and selection keys go to
 * ActionManager and then PageManager. Both handlers drop a fire while ChatState is true or a HUD
 * text box has focus. Startup must run before FireHotkey or SetHKEnabled, since it creates the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using VirindiHotkeySystem;
using Decal.Adapter;

namespace Defective
{
    public class HotkeyManager
    {
        /// <summary>
        /// Name is both the dictionary key and the name registered with the hotkey system. Its
        /// prefix decides the three flags in BuildDict.
        /// </summary>
        private struct Hkt
        {
            public readonly string Name;
            public readonly string Desc;
            public readonly int VirtualKey;
            public Hkt(string name, string desc, int vk)
            {
                this.Name = name;
                this.Desc = desc;
                this.VirtualKey = vk;
            }
        }

        /// <summary>
        /// Windows virtual-key codes. The digit keys further down use 48 to 57 directly, which are
        /// the codes of '0' to '9'.
        /// </summary>
        public const int VK_END = 0x23;
        public const int VK_HOME = 0x24;
        public const int VK_PGUP = 0x21;
        public const int VK_PGDN = 0x22;
        public const int VK_PLUS = 0xBB;
        public const int VK_MINUS = 0xBD;
        public const int VK_PAUSE = 0x13;
        public const int VK_OEM_3 = 0xC0;
        public const int VK_CANCEL = 0x03;
        public const int VK_SCROLL = 0x90;
        public const int VK_INSERT = 0x2D;
        public const int VK_DELETE = 0x2E;

        /// <summary>
        /// Windows key message ids, 0x101 and 0x100.
        /// </summary>
        public const int WM_KEYUP = 257;
        public const int WM_KEYDOWN = 256;

        /// <summary>
        /// Keyed by hotkey name. After BuildDict, the values are the objects the hotkey system
        /// holds.
        /// </summary>
        private Dictionary<string, VHotkeyInfo> _HK;

        /// <summary>
        /// Set by the first instance that runs Startup; later instances leave it unchanged.
        /// </summary>
        private static HotkeyManager _Instance;
        public static HotkeyManager Instance { get { return _Instance; } }
        public static bool Eat = false;

        public void Startup()
        {
            if (_Instance == null) _Instance = this;

            _HK = new Dictionary<string, VHotkeyInfo>();

            BuildDict();
        }

        /// <summary>
        /// Detaches both handlers from every entry, though each entry had only one of them
        /// attached.
        /// </summary>
        public void Shutdown()
        {
            _Instance = null;
            foreach (VHotkeyInfo v in _HK.Values)
            {
                v.Fired2 -= new EventHandler<VHotkeyInfo.cEatableFiredEventArgs>(_HKFired);
                v.Fired2 -= new EventHandler<VHotkeyInfo.cEatableFiredEventArgs>(_HKFiredGlobal);
            }
        }

        /// <summary>
        /// Names not in the dictionary are ignored.
        /// </summary>
        public void FireHotkey(string hotkey)
        {
            if (_HK.ContainsKey(hotkey)) _HK[hotkey].Fire();
        }

        /// <summary>
        /// A fire is passed on only when ChatState is false and either no HUD control has focus or
        /// the focused control is not a HudTextBox. The sender's name is checked against the
        /// dictionary before ActionManager sees it.
        /// </summary>
        void _HKFired(object sender, VHotkeyInfo.cEatableFiredEventArgs e)
        {
            if (!DefectiveCore.PluginHost.Actions.ChatState)
            {
                if (VirindiViewService.HudView.FocusControl == null)
                {
                    if (_HK.ContainsKey(((VHotkeyInfo)sender).HotkeyName)) ActionManager.Hotkey((VHotkeyInfo)sender, e);
                }
                else if (VirindiViewService.HudView.FocusControl.GetType() != typeof(VirindiViewService.Controls.HudTextBox))
                {
                    if (_HK.ContainsKey(((VHotkeyInfo)sender).HotkeyName)) ActionManager.Hotkey((VHotkeyInfo)sender, e);
                }
            }
        }

        /// <summary>
        /// Same chat and focus checks as _HKFired, but the fire reaches ActionManager and then
        /// PageManager, in that order.
        /// </summary>
        void _HKFiredGlobal(object sender, VHotkeyInfo.cEatableFiredEventArgs e)
        {
            if (!DefectiveCore.PluginHost.Actions.ChatState)
            {
                if (VirindiViewService.HudView.FocusControl == null)
                {
                    if (_HK.ContainsKey(((VHotkeyInfo)sender).HotkeyName))
                    {
                        ActionManager.Hotkey((VHotkeyInfo)sender, e);
                        PageManager.Hotkey((VHotkeyInfo)sender, e);
                    }
                }
                else if (VirindiViewService.HudView.FocusControl.GetType() != typeof(VirindiViewService.Controls.HudTextBox))
                {
                    ActionManager.Hotkey((VHotkeyInfo)sender, e);
                    PageManager.Hotkey((VHotkeyInfo)sender, e);
                }
            }
        }
        #region Hotkeys

        private void BuildDict()
        {
            // Clearing first lets every run rebuild the dictionary from both lists without
            // duplicate-key errors.
            _HK.Clear();
            #region HK public
            List<Hkt> HKPub = new List<Hkt>();
            HKPub.Add(new Hkt("PgUp", "Def: Page Up", VK_PGUP));
            HKPub.Add(new Hkt("PgDn", "Def: Page Down", VK_INSERT));
            HKPub.Add(new Hkt("SelUp", "Def: Sel Up", VK_HOME));
            HKPub.Add(new Hkt("SelDn", "Def: Sel Down", VK_END));
            HKPub.Add(new Hkt("SelLeft", "Def: Sel Left", VK_DELETE));
            HKPub.Add(new Hkt("SelRight", "Def: Sel Right", VK_PGDN));
            HKPub.Add(new Hkt("SelUse", "Def: Use Sel", VK_SCROLL));
            HKPub.Add(new Hkt("SelCancel", "Def: Sel Cancel", VK_PAUSE));
            HKPub.Add(new Hkt("A+`", "Def: Force Best Equip+Combat", VK_OEM_3));
            HKPub.Add(new Hkt("A+1", "Def: Switch to Page 1", 49));
            HKPub.Add(new Hkt("A+2", "Def: Switch to Page 2", 50));
            HKPub.Add(new Hkt("A+3", "Def: Switch to Page 3", 51));
            HKPub.Add(new Hkt("A+4", "Def: Switch to Page 4", 52));
            HKPub.Add(new Hkt("A+5", "Def: Switch to Page 5", 53));
            HKPub.Add(new Hkt("A+6", "Def: Switch to Page 6", 54));
            HKPub.Add(new Hkt("A+7", "Def: Switch to Page 7", 55));
            HKPub.Add(new Hkt("A+8", "Def: Switch to Page 8", 56));
            HKPub.Add(new Hkt("A+9", "Def: Switch to Page 9", 57));
            HKPub.Add(new Hkt("A+0", "Def: Switch to Page 10", 48));
            HKPub.Add(new Hkt("A+-", "Def: Switch to Page 11", VK_MINUS));
            HKPub.Add(new Hkt("A+=", "Def: Switch to Page 12", VK_PLUS));

            // The "A+" prefix sets the first of the three flags, and public entries never set the
            // other two. So "A+1" and the bar key "1" share code 49 and differ only in that flag.
            foreach (Hkt h in HKPub)
            {
                bool a = false;
                if (h.Name.StartsWith("A+"))
                {
                    a = true;
                }
                _HK.Add(h.Name, new VHotkeyInfo(h.Name, h.Desc, h.VirtualKey, a, false, false));
            }
            #endregion

            

            bool c, s;
            VHotkeyInfo v;

            #region HK private

            List<Hkt> HK = new List<Hkt>();
            HK.Add(new Hkt("`", "Def: Use Bar Action `", VK_OEM_3));
            HK.Add(new Hkt("1", "Def: Use Bar Action 1", 49));
            HK.Add(new Hkt("2", "Def: Use Bar Action 2", 50));
            HK.Add(new Hkt("3", "Def: Use Bar Action 3", 51));
            HK.Add(new Hkt("4", "Def: Use Bar Action 4", 52));
            HK.Add(new Hkt("5", "Def: Use Bar Action 5", 53));
            HK.Add(new Hkt("6", "Def: Use Bar Action 6", 54));
            HK.Add(new Hkt("7", "Def: Use Bar Action 7", 55));
            HK.Add(new Hkt("8", "Def: Use Bar Action 8", 56));
            HK.Add(new Hkt("9", "Def: Use Bar Action 9", 57));
            HK.Add(new Hkt("0", "Def: Use Bar Action 0", 48));
            HK.Add(new Hkt("-", "Def: Use Bar Action -", VK_MINUS));
            HK.Add(new Hkt("=", "Def: Use Bar Action =", VK_PLUS));
            HK.Add(new Hkt("C+`", "Def: Use Bar Action Ctrl+`", VK_OEM_3));
            HK.Add(new Hkt("C+1", "Def: Use Bar Action Ctrl+1", 49));
            HK.Add(new Hkt("C+2", "Def: Use Bar Action Ctrl+2", 50));
            HK.Add(new Hkt("C+3", "Def: Use Bar Action Ctrl+3", 51));
            HK.Add(new Hkt("C+4", "Def: Use Bar Action Ctrl+4", 52));
            HK.Add(new Hkt("C+5", "Def: Use Bar Action Ctrl+5", 53));
            HK.Add(new Hkt("C+6", "Def: Use Bar Action Ctrl+6", 54));
            HK.Add(new Hkt("C+7", "Def: Use Bar Action Ctrl+7", 55));
            HK.Add(new Hkt("C+8", "Def: Use Bar Action Ctrl+8", 56));
            HK.Add(new Hkt("C+9", "Def: Use Bar Action Ctrl+9", 57));
            HK.Add(new Hkt("C+0", "Def: Use Bar Action Ctrl+0", 48));
            HK.Add(new Hkt("C+-", "Def: Use Bar Action Ctrl+-", VK_MINUS));
            HK.Add(new Hkt("C+=", "Def: Use Bar Action Ctrl+=", VK_PLUS));
            HK.Add(new Hkt("S+`", "Def: Use Bar Action Shift+`", VK_OEM_3));
            HK.Add(new Hkt("S+1", "Def: Use Bar Action Shift+1", 49));
            HK.Add(new Hkt("S+2", "Def: Use Bar Action Shift+2", 50));
            HK.Add(new Hkt("S+3", "Def: Use Bar Action Shift+3", 51));
            HK.Add(new Hkt("S+4", "Def: Use Bar Action Shift+4", 52));
            HK.Add(new Hkt("S+5", "Def: Use Bar Action Shift+5", 53));
            HK.Add(new Hkt("S+6", "Def: Use Bar Action Shift+6", 54));
            HK.Add(new Hkt("S+7", "Def: Use Bar Action Shift+7", 55));
            HK.Add(new Hkt("S+8", "Def: Use Bar Action Shift+8", 56));
            HK.Add(new Hkt("S+9", "Def: Use Bar Action Shift+9", 57));
            HK.Add(new Hkt("S+0", "Def: Use Bar Action Shift+0", 48));
            HK.Add(new Hkt("S+-", "Def: Use Bar Action Shift+-", VK_MINUS));
            HK.Add(new Hkt("S+=", "Def: Use Bar Action Shift+=", VK_PLUS));

            // "C+" sets the second flag and "S+" the third. Names without either prefix set
            // neither flag.
            foreach (Hkt h in HK)
            {
                c = false;
                s = false;
                if (h.Name.StartsWith("C+"))
                {
                    c = true;
                }
                else if (h.Name.StartsWith("S+"))
                {
                    s = true;
                }
                    _HK.Add(h.Name, new VHotkeyInfo(h.Name, h.Desc, h.VirtualKey, false, c, s));
            }
            #endregion

            #region Fire Event and link existing
            // Replacements are collected in _keep and applied afterwards, because a dictionary
            // cannot be changed while its Keys are being enumerated. Names the system already
            // knows keep the system's object; the others register the new one.
            Dictionary<string, VHotkeyInfo> _keep = new Dictionary<string, VHotkeyInfo>();
            foreach (string s1 in _HK.Keys)
            {
                v = VHotkeySystem.InstanceReal.GetHotkeyByName(s1);
                if (v != null) _keep.Add(s1, v);
                else VHotkeySystem.InstanceReal.AddHotkey(_HK[s1]);
            }

            foreach (string s1 in _keep.Keys)
            {
                _HK[s1] = _keep[s1];
            }

            

            // Handlers attach after the swap so they land on the registered objects. Private keys
            // get _HKFired and public keys get _HKFiredGlobal, and each BuildDict run adds them
            // again.
            foreach (Hkt h in HK)
            {
                _HK[h.Name].Fired2 += new EventHandler<VHotkeyInfo.cEatableFiredEventArgs>(_HKFired);
            }
            foreach (Hkt h in HKPub)
            {
                _HK[h.Name].Fired2 += new EventHandler<VHotkeyInfo.cEatableFiredEventArgs>(_HKFiredGlobal);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Applies to every entry, public and private alike.
        /// </summary>
        public void SetHKEnabled(bool enabled)
        {
            foreach (KeyValuePair<string, VHotkeyInfo> kv in _HK)
            {
                kv.Value.Enabled = enabled;
            }
        }
        #region StateChange

        public void ClientDispatch(NetworkMessageEventArgs e)
        {
        }
        #endregion
    }
}
