// Stand-in for Virindi Hotkey System (VHS), which can't be had here: it keeps the hotkeys plugins add and
// hands a key press to every enabled hotkey bound to that key. Only the members Defective calls, plus Press
// and Hotkeys for the host.
using System;
using System.Collections.Generic;

namespace VirindiHotkeySystem
{
    public class VHotkeySystem
    {
        public static VHotkeySystem InstanceReal { get; internal set; } = new VHotkeySystem();

        public List<VHotkeyInfo> Hotkeys { get; } = new List<VHotkeyInfo>();

        public VHotkeyInfo GetHotkeyByName(string name)
        {
            return Hotkeys.Find(h => h.HotkeyName == name);
        }

        public void AddHotkey(VHotkeyInfo hotkey)
        {
            Hotkeys.Add(hotkey);
        }

        // A key press: true when a hotkey took it, false when it passes to the game.
        public bool Press(int virtualKey, bool alt, bool ctrl, bool shift)
        {
            bool eaten = false;
            foreach (VHotkeyInfo h in Hotkeys.ToArray())
            {
                if (!h.Enabled || h.VirtualKey != virtualKey || h.Alt != alt || h.Ctrl != ctrl || h.Shift != shift) continue;
                VHotkeyInfo.cEatableFiredEventArgs e = h.Raise();
                eaten |= e.Eat;
            }
            return eaten;
        }
    }

    public class VHotkeyInfo
    {
        public VHotkeyInfo(string name, string description, int virtualKey, bool alt, bool ctrl, bool shift)
        {
            HotkeyName = name;
            Description = description;
            VirtualKey = virtualKey;
            Alt = alt;
            Ctrl = ctrl;
            Shift = shift;
            Enabled = true;
        }

        public string HotkeyName { get; private set; }
        public string Description { get; private set; }
        public int VirtualKey { get; private set; }
        public bool Alt { get; private set; }
        public bool Ctrl { get; private set; }
        public bool Shift { get; private set; }
        public bool Enabled { get; set; }

        public event EventHandler<cEatableFiredEventArgs> Fired2;

        public void Fire()
        {
            Raise();
        }

        internal cEatableFiredEventArgs Raise()
        {
            cEatableFiredEventArgs e = new cEatableFiredEventArgs();
            if (Fired2 != null) Fired2(this, e);
            return e;
        }

        public class cEatableFiredEventArgs : EventArgs
        {
            public bool Eat { get; set; } = true;
        }
    }
}
