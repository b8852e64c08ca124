// stubs/DecalHost: a stand-in for Decal and the game client, so that a person (or a test) can run Defective
// from typed commands, one a line (the list is in README.md). It writes the plugin's folder where Decal's
// installer would, starts the plugin as Decal does, and prints what the plugin shows and asks of the game.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Filters;
using Defective;
using DragHooker;
using Microsoft.Win32;
using VirindiHotkeySystem;
using VirindiViewService;
using VirindiViewService.Controls;

namespace DecalHost
{
    public class Host
    {
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private static readonly Point Off = new Point(700, 700);
        private readonly TextWriter _out;

        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.GetDirectoryName(typeof(DefectiveCore).Assembly.Location);
            Host host = new Host(Console.Out, folder);
            host.Start();
            host.Run(Console.In);
        }

        public Host(TextWriter output, string folder)
        {
            _out = output;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Decal\Plugins\{36F8A62C-2F29-4F02-A6BF-99BA08CC5D26}"))
                key.SetValue("Path", folder);
            CoreManager.NewGame(output);
        }

        public DefectiveCore Plugin { get; private set; }

        public void Start()
        {
            Plugin = new DefectiveCore();
            Plugin.Load();
            _out.WriteLine("Defective started; type commands, one a line.");
        }

        // Reads commands until logout or the end of input, then shuts the plugin down.
        public void Run(TextReader input)
        {
            string line;
            while (Plugin != null && (line = input.ReadLine()) != null)
            {
                try
                {
                    Do(line);
                }
                catch (Exception e)
                {
                    _out.WriteLine("error: " + e.Message);
                }
            }
            if (Plugin != null) Do("logout");
        }

        public void Do(params string[] lines)
        {
            foreach (string line in lines) Command(line.Trim());
        }

        private void Command(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            string rest = line.Substring(w[0].Length).Trim();
            CoreManager core = CoreManager.Current;
            HooksWrapper actions = Plugin.Host.Actions;
            switch (w[0])
            {
                case "item":
                    WorldObject wo = new WorldObject(Num(w[1]), w[2], Parse<ObjectClass>(w[3]));
                    foreach (string kv in w.Skip(4))
                        if (kv.StartsWith("Icon=")) wo.Icon = Num(kv.Substring(5));
                        else wo.SetValue(Parse<LongValueKey>(kv.Split('=')[0]), Num(kv.Split('=')[1]));
                    core.WorldFilter.Add(wo);
                    break;
                case "spell":
                    Spell spell = new Spell { Id = Num(w[1]), Name = w[2], School = new SpellSchool(w[3]), Difficulty = Num(w[4]), IconId = Num(w[5]) };
                    spell.IsDebuff = w.Contains("debuff");
                    spell.IsUntargetted = w.Contains("untargeted");
                    ((FileService)core.FileService).SpellTable.Add(spell);
                    break;
                case "login":
                    core.CharacterFilter.LogIn(Num(w[1]), w[2], w[3]);
                    break;
                case "select":
                    actions.CurrentSelection = Num(w[1]);
                    break;
                case "combat":
                    actions.CombatMode = Parse<CombatState>(w[1]);
                    break;
                case "chat":
                    actions.ChatState = w[1] == "on";
                    break;
                case "key":
                    VHotkeyInfo hk = VHotkeySystem.InstanceReal.GetHotkeyByName(w[1]);
                    if (hk == null) throw new ArgumentException("no hotkey " + w[1]);
                    if (!VHotkeySystem.InstanceReal.Press(hk.VirtualKey, hk.Alt, hk.Ctrl, hk.Shift))
                        _out.WriteLine("key {0} passes to the game", w[1]);
                    break;
                case "click":
                    Click(Center(Slot(w[1])));
                    break;
                case "drop":
                    Point at = Center(Slot(w[3]));
                    DragHooker.DragHooker.StartDrag(w[1] == "spell" ? ACDragState.Spell : ACDragState.Item, Num(w[2]));
                    Mouse(WM_MOUSEMOVE, at);
                    Mouse(WM_LBUTTONUP, at);
                    DragHooker.DragHooker.EndDrag();
                    break;
                case "move":
                    Point from = Center(Slot(w[1]));
                    Point to = w[2] == "off" ? Off : Center(Slot(w[2]));
                    Mouse(WM_MOUSEMOVE, from);
                    Mouse(WM_LBUTTONDOWN, from);
                    Mouse(WM_MOUSEMOVE, new Point(from.X + 1, from.Y + 1));
                    Mouse(WM_MOUSEMOVE, to);
                    Mouse(WM_LBUTTONUP, to);
                    break;
                case "release":
                    core.WorldFilter.Release(Num(w[1]));
                    break;
                case "button":
                    HudView.cUserWindowButton button = Bar().Buttons.Find(b => b.FriendlyName == rest);
                    if (button == null) throw new ArgumentException("no button " + rest);
                    button.Click();
                    break;
                case "pager":
                    Point middle = Center(Layout(Bar()).Children.OfType<HudPageSwitch>().First());
                    Click(new Point(middle.X, middle.Y + (w[1] == "up" ? -12 : 12)));
                    break;
                case "config":
                    HudControl box = Layout(View("Defective Config")).Children.Find(c => Text(c) == rest);
                    if (box == null) throw new ArgumentException("no config control " + rest);
                    Click(Center(box));
                    break;
                case "wait":
                    Stopwatch watch = Stopwatch.StartNew();
                    do
                    {
                        core.Frame();
                        Thread.Sleep(5);
                    } while (watch.ElapsedMilliseconds < Num(w[1]));
                    break;
                case "show":
                    Show();
                    break;
                case "logout":
                    Plugin.Unload();
                    Plugin = null;
                    _out.WriteLine("logged out");
                    break;
                default:
                    throw new ArgumentException("unknown command " + w[0]);
            }
        }

        private void Show()
        {
            HudView bar = Bar();
            HudFixedLayout layout = Layout(bar);
            _out.WriteLine("bar {0} {1}x{2} {3}, page {4}", bar.Title, bar.Width, bar.Height, bar.Height > bar.Width ? "vertical" : "horizontal", PageManager.CurrentPage);
            _out.WriteLine("buttons: " + string.Join(" | ", bar.Buttons.Select(b => b.FriendlyName)));
            foreach (HudControl c in layout.Children)
            {
                Rectangle r = c.ClipRegion;
                HudStaticText label = Field<HudStaticText>(c, "_txt");
                if (c is HudPageSwitch)
                {
                    _out.WriteLine("pager at {0},{1}: {2}", r.X, r.Y, label.Text);
                    continue;
                }
                HudHotIcon slot = (HudHotIcon)c;
                IActionIcon icon = ActionManager.GetIcon(slot.Hotkey);
                string what = icon is EmptyActionIcon ? "empty" : icon.GetType().Name + " " + icon.GetExtra();
                if (icon is PeaceToggler) what += "(" + ((PeaceToggler)icon)._cs + ")";
                _out.WriteLine("{0} at {1},{2}{3}: {4}{5} images [{6}]{7}", slot.Hotkey, r.X, r.Y, slot.Highlighted ? " highlighted" : "", what,
                    label.Visible ? " label \"" + label.Text + "\"" : "", string.Join(", ", Field<HudImageStack>(c, "_img").Images),
                    TooltipSystem.TextOf(slot) == null ? "" : " tooltip \"" + TooltipSystem.TextOf(slot) + "\"");
            }
            _out.WriteLine("config: " + string.Join(", ", Layout(View("Defective Config")).Children.OfType<HudCheckBox>()
                .Select(b => (b.Checked ? "[x] " : "[ ] ") + b.Text)));
        }

        public static HudView Bar()
        {
            HudView bar = HudView.Views.Find(v => v.Title == "[Defective]" || v.Title == "D");
            if (bar == null) throw new InvalidOperationException("no bar: log in first");
            return bar;
        }

        public static HudView View(string title)
        {
            HudView view = HudView.Views.Find(v => v.Title == title);
            if (view == null) throw new InvalidOperationException("no view " + title);
            return view;
        }

        public static HudFixedLayout Layout(HudView view)
        {
            return (HudFixedLayout)view.Controls.HeadControl;
        }

        public static HudHotIcon Slot(string hotkey)
        {
            HudHotIcon slot = Layout(Bar()).Children.OfType<HudHotIcon>().FirstOrDefault(h => h.Hotkey == hotkey);
            if (slot == null) throw new ArgumentException("no slot " + hotkey + " on the bar");
            return slot;
        }

        private static string Text(HudControl c)
        {
            if (c is HudCheckBox) return ((HudCheckBox)c).Text;
            if (c is HudButton) return ((HudButton)c).Text;
            return null;
        }

        private static Point Center(HudControl c)
        {
            return new Point(c.SavedViewRect.X + c.ClipRegion.X + c.ClipRegion.Width / 2, c.SavedViewRect.Y + c.ClipRegion.Y + c.ClipRegion.Height / 2);
        }

        private void Click(Point at)
        {
            Mouse(WM_MOUSEMOVE, at);
            Mouse(WM_LBUTTONDOWN, at);
            Mouse(WM_LBUTTONUP, at);
        }

        // Plugins see the game window's mouse message first, then the HUD's controls get it.
        private void Mouse(int msg, Point at)
        {
            Plugin.SendWindowMessage(msg, 0, (at.Y << 16) | at.X);
            HudView.Mouse(msg, at);
        }

        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static T Parse<T>(string s)
        {
            return (T)Enum.Parse(typeof(T), s, true);
        }

        private static int Num(string s)
        {
            return s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s);
        }
    }
}
