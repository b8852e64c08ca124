// Stand-in for Decal (Decal.Adapter, Decal.Adapter.Wrappers, Decal.Filters, Decal.Interop.Core), the plugin
// host inside the Asheron's Call client, which can't be had here. It keeps the game's state (world objects,
// the character, the spell table, selection, chat, combat mode) and prints what a plugin asks of the game.
// Only the members Defective calls, plus what the host (stubs/DecalHost) needs to drive it.
using System;
using System.Collections.Generic;
using System.IO;
using Decal.Adapter.Wrappers;

namespace Decal.Adapter
{
    public abstract class PluginBase
    {
        public PluginHost Host { get; private set; }
        public CoreManager Core { get { return CoreManager.Current; } }
        public event EventHandler<NetworkMessageEventArgs> ClientDispatch;
        public event EventHandler<WindowMessageEventArgs> WindowMessage;

        protected abstract void Startup();
        protected abstract void Shutdown();

        // Decal's part, driven by the host: start (Startup, then PluginInitComplete), stop, window messages.
        public void Load()
        {
            Host = new PluginHost();
            Startup();
            CoreManager.Current.RaisePluginInitComplete();
        }

        public void Unload()
        {
            Shutdown();
        }

        public void SendWindowMessage(int msg, int wParam, int lParam)
        {
            if (WindowMessage != null) WindowMessage(this, new WindowMessageEventArgs(msg, wParam, lParam));
        }

        public bool Hooked { get { return ClientDispatch != null || WindowMessage != null; } }
    }

    public class CoreManager
    {
        public static CoreManager Current { get; private set; }
        // Where the game's answers are printed.
        public static TextWriter Out = TextWriter.Null;

        public WorldFilter WorldFilter { get; } = new WorldFilter();
        public CharacterFilter CharacterFilter { get; } = new CharacterFilter();
        public object FileService { get; } = new Decal.Filters.FileService();
        public event EventHandler PluginInitComplete;
        public event EventHandler<EventArgs> RenderFrame;

        // A new game: a fresh world and fresh stand-ins for the other plugins.
        public static void NewGame(TextWriter output)
        {
            Out = output;
            Current = new CoreManager();
            VirindiHotkeySystem.VHotkeySystem.InstanceReal = new VirindiHotkeySystem.VHotkeySystem();
            VirindiViewService.HudView.Reset();
            DragHooker.DragHooker.EndDrag();
        }

        internal void RaisePluginInitComplete()
        {
            if (PluginInitComplete != null) PluginInitComplete(this, EventArgs.Empty);
        }

        public void Frame()
        {
            if (RenderFrame != null) RenderFrame(this, EventArgs.Empty);
        }
    }

    public class NetworkMessageEventArgs : EventArgs
    {
    }

    public class WindowMessageEventArgs : EventArgs
    {
        public WindowMessageEventArgs(int msg, int wParam, int lParam)
        {
            Msg = msg;
            WParam = wParam;
            LParam = lParam;
        }

        public int Msg { get; private set; }
        public int WParam { get; private set; }
        public int LParam { get; private set; }
    }
}

namespace Decal.Adapter.Wrappers
{
    public enum CombatState { Peace, Melee, Missile, Magic, Both }

    public enum ObjectClass { Misc, Key, HealingKit, ManaStone, Lockpick, Food, Gem, MeleeWeapon, MissileWeapon, WandStaffOrb }

    public enum LongValueKey { StackCount = 1, UsesRemaining, EquippedSlots, Value }

    public class PluginHost
    {
        public HooksWrapper Actions { get; } = new HooksWrapper();
    }

    public class HooksWrapper
    {
        public int CurrentSelection { get; set; }
        public bool ChatState { get; set; }
        public CombatState CombatMode { get; set; }

        /// <summary>
        /// In this stub UseItem only prints the item's id and name and ignores state; Decal passes
        /// the use on to the game.
        /// </summary>
        public void UseItem(int id, int state)
        {
            Print("UseItem {0} {1}", id, NameOf(id));
        }

        public void ApplyItem(int id, int target)
        {
            Print("ApplyItem {0} {1} on {2}", id, NameOf(id), target);
        }

        /// <summary>
        /// Here a cast is only printed, with the spell's name from this stub's table or ? for an
        /// unknown id; Decal has the client cast it.
        /// </summary>
        public void CastSpell(int id, int target)
        {
            Decal.Filters.Spell spell = ((Decal.Filters.FileService)CoreManager.Current.FileService).SpellTable.GetById(id);
            Print("CastSpell {0} {1} on {2}", id, spell == null ? "?" : spell.Name, target);
        }

        /// <summary>
        /// This stub sets CombatMode at once and prints it; in Decal the call asks the client to
        /// change mode.
        /// </summary>
        public void SetCombatMode(CombatState mode)
        {
            CombatMode = mode;
            Print("SetCombatMode {0}", mode);
        }

        /// <summary>
        /// The color is ignored and the text is printed here, whereas Decal shows it in the game's
        /// chat window.
        /// </summary>
        public void AddChatText(string text, int color)
        {
            Print("chat: {0}", text);
        }

        private static string NameOf(int id)
        {
            WorldObject wo = CoreManager.Current.WorldFilter[id];
            return wo == null ? "?" : wo.Name;
        }

        private static void Print(string format, params object[] args)
        {
            CoreManager.Out.WriteLine("game: " + format, args);
        }
    }

    public class WorldObject
    {
        private readonly Dictionary<LongValueKey, int> _values = new Dictionary<LongValueKey, int>();

        public WorldObject(int id, string name, ObjectClass objectClass)
        {
            Id = id;
            Name = name;
            ObjectClass = objectClass;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public ObjectClass ObjectClass { get; private set; }
        public int Icon { get; set; }
        public int Behavior { get; set; }
        public int Category { get; set; }
        public int GameDataFlags1 { get; set; }

        public int Values(LongValueKey key)
        {
            return Values(key, 0);
        }

        public int Values(LongValueKey key, int defaultValue)
        {
            int value;
            return _values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public void SetValue(LongValueKey key, int value)
        {
            _values[key] = value;
        }
    }

    public abstract class WorldObjectFilter
    {
        internal abstract bool Matches(WorldObject wo);
    }

    public class ByObjectClassFilter : WorldObjectFilter
    {
        private readonly ObjectClass _class;
        public ByObjectClassFilter(ObjectClass objectClass) { _class = objectClass; }
        internal override bool Matches(WorldObject wo) { return wo.ObjectClass == _class; }
    }

    public class ByNameFilter : WorldObjectFilter
    {
        private readonly string _name;
        public ByNameFilter(string name) { _name = name; }
        internal override bool Matches(WorldObject wo) { return wo.Name == _name; }
    }

    // Each SetFilter narrows the collection further.
    public class WorldObjectCollection
    {
        private readonly List<WorldObject> _objects;
        private readonly List<WorldObjectFilter> _filters = new List<WorldObjectFilter>();
        private int _index = -1;

        internal WorldObjectCollection(IEnumerable<WorldObject> objects)
        {
            _objects = new List<WorldObject>(objects);
        }

        public void SetFilter(WorldObjectFilter filter)
        {
            _filters.Add(filter);
            _index = -1;
        }

        public bool MoveNext()
        {
            while (++_index < _objects.Count)
            {
                if (_filters.TrueForAll(f => f.Matches(_objects[_index]))) return true;
            }
            return false;
        }

        public WorldObject Current { get { return _objects[_index]; } }
    }

    public class ReleaseObjectEventArgs : EventArgs
    {
        public ReleaseObjectEventArgs(WorldObject released) { Released = released; }
        public WorldObject Released { get; private set; }
    }

    public class LoginEventArgs : EventArgs
    {
    }

    // The character's inventory: every object the host adds.
    public class WorldFilter
    {
        private readonly List<WorldObject> _objects = new List<WorldObject>();
        public event EventHandler<ReleaseObjectEventArgs> ReleaseObject;

        public WorldObject this[int id] { get { return _objects.Find(o => o.Id == id); } }

        public WorldObjectCollection GetInventory()
        {
            return new WorldObjectCollection(_objects);
        }

        public void Add(WorldObject wo)
        {
            _objects.RemoveAll(o => o.Id == wo.Id);
            _objects.Add(wo);
        }

        public void Release(int id)
        {
            WorldObject wo = this[id];
            if (wo == null) throw new ArgumentException("no object " + id);
            if (ReleaseObject != null) ReleaseObject(this, new ReleaseObjectEventArgs(wo));
            _objects.Remove(wo);
        }
    }

    public class CharacterFilter
    {
        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Server { get; private set; }
        public event EventHandler<LoginEventArgs> Login;
        public event EventHandler LoginComplete;

        public void LogIn(int id, string name, string server)
        {
            Id = id;
            Name = name;
            Server = server;
            if (Login != null) Login(this, new LoginEventArgs());
            if (LoginComplete != null) LoginComplete(this, EventArgs.Empty);
        }
    }
}

namespace Decal.Filters
{
    public class FileService
    {
        public SpellTable SpellTable { get; } = new SpellTable();
    }

    public class SpellTable
    {
        private readonly Dictionary<int, Spell> _spells = new Dictionary<int, Spell>();

        public Spell GetById(int id)
        {
            Spell spell;
            return _spells.TryGetValue(id, out spell) ? spell : null;
        }

        public void Add(Spell spell)
        {
            _spells[spell.Id] = spell;
        }
    }

    public class SpellSchool
    {
        public SpellSchool(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class Spell
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public SpellSchool School { get; set; }
        public int Difficulty { get; set; }
        public int IconId { get; set; }
        public bool IsDebuff { get; set; }
        public bool IsUntargetted { get; set; }
    }
}

namespace Decal.Interop.Core
{
    // Only here so that the namespace exists.
    public class InteropPlaceholder
    {
    }
}
