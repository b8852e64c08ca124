/*
 * Shows a hotkey-bar button whose picture follows the game's combat mode and which, when used,
 * flips the character between peace and a fighting stance. Four button images are loaded from
 * embedded resources into static fields that every instance shares. Each constructor starts a
 * timer. On each tick the timer compares the cached mode in _cs with the live mode and asks
 * PageManager to redraw this button when they differ. Render and RenderIcon pick the image from
 * _cs, so the picture can trail the real mode by up to one tick. Dispose stops the timer when the
 * button is replaced or the manager shuts down.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using VirindiViewService;
using VirindiViewService.Controls;
using VirindiHotkeySystem;


using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Data.SQLite;
using System.Xml.Serialization;

namespace Defective
{
    public class PeaceToggler : IActionIcon, IDisposable
    {
        /// <summary>
        /// Backing store for ActionId. Both constructors write their id argument here, and
        /// ActionManager.CreateType passes 1.
        /// </summary>
        public int _Action;
        public int ActionId { get { return _Action; } set { _Action = value; } }

        /// <summary>
        /// Optional gate consulted by Use: it receives this button, and its result decides whether
        /// the mode switch runs. Both constructors start it as null.
        /// </summary>
        public UseActionDelegate UseAction;
        /// <summary>
        /// Settings written out by GetPropertyString. The second constructor keeps the caller's
        /// dictionary as is, so SetProperty changes that same dictionary.
        /// </summary>
        public Dictionary<string, string> Properties;
        
        /// <summary>
        /// Combat mode last seen by the timer. Only this value decides which image Render and
        /// RenderIcon draw.
        /// </summary>
        public CombatState _cs;
        /// <summary>
        /// These are static, so only an instance that finds a field null reads the resource stream.
        /// Later instances reuse the same ACImage objects.
        /// </summary>
        private static ACImage _peace;
        private static ACImage _melee;
        private static ACImage _missile;
        private static ACImage _magic;
        /// <summary>
        /// Per-instance poller for the combat mode. It is released only through Dispose.
        /// </summary>
        private MyClasses.MyTimer _timer;


        public void SetProperty(string key, string value)
        {
            // Indexer assignment overwrites an existing key instead of throwing as Add would.
            Properties[key] = value;
        }

        public string GetProperty(string key)
        {
            // A missing key yields an empty string, so callers cannot tell an absent key from one
            // stored as empty.
            if (Properties.ContainsKey(key))
                return Properties[key];

            return "";
        }

        public string GetPropertyString()
        {
            // Writes each pair as key=value followed by a semicolon, in enumeration order. For
            // example {icon=5} becomes "icon=5;", and an empty dictionary gives "".
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<string, string> kvp in Properties)
            {
                sb.Append(kvp.Key);
                sb.Append("=");
                sb.Append(kvp.Value);
                sb.Append(";");
            }

            return sb.ToString();
        }

        public string GetExtra()
        {
            // Nothing beyond the properties is needed to rebuild this button, so saved rows carry
            // an empty extra column for it.
            return "";
        }

        public PeaceToggler(int id)
        {
            // Each image is decoded from its embedded PNG into a temporary Bitmap, which the using
            // block disposes once the ACImage has been built from it.
            if (_peace == null)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.PeaceButton.png"))
                {
                    using (Bitmap bmpeace = new Bitmap(stm))
                    {
                        _peace = new ACImage(bmpeace);
                    }
                }
            }

            if (_melee == null)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.MeleeButton.png"))
                {
                    using (Bitmap bmmelee = new Bitmap(stm))
                    {
                        _melee = new ACImage(bmmelee);
                    }
                }
            }

            if (_missile == null)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.MissileButton.png"))
                {
                    using (Bitmap bmmissile = new Bitmap(stm))
                    {
                        _missile = new ACImage(bmmissile);
                    }
                }
            }

            if (_magic == null)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.MagicButton.png"))
                {
                    using (Bitmap bmmagic = new Bitmap(stm))
                    {
                        _magic = new ACImage(bmmagic);
                    }
                }
            }

            _Action = id;
            UseAction = null;
            Properties = new Dictionary<string, string>();
            // Seeding _cs with the live mode makes the first render match the game and keeps the
            // first tick from firing a needless redraw.
            _cs = DefectiveCore.PluginHost.Actions.CombatMode;

            // Enabled is set at once, so polling starts as soon as the button is constructed and
            // runs until Dispose.
            _timer = new MyClasses.MyTimer();
            _timer.Interval = 50;
            _timer.Enabled = true;
            _timer.Tick += new EventHandler(_Tick);
        }

        /// <summary>
        /// Same as the id-only constructor, except that the supplied dictionary becomes Properties.
        /// CreateType builds that dictionary from the saved property string.
        /// </summary>
        public PeaceToggler(int id, Dictionary<string, string> properties)
        {
            if (_peace == null)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.PeaceButton.png"))
                {
                    using (Bitmap bmpeace = new Bitmap(stm))
                    {
                        _peace = new ACImage(bmpeace);
                    }
                }
            }

            if (_melee == null)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.MeleeButton.png"))
                {
                    using (Bitmap bmmelee = new Bitmap(stm))
                    {
                        _melee = new ACImage(bmmelee);
                    }
                }
            }

            if (_missile == null)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.MissileButton.png"))
                {
                    using (Bitmap bmmissile = new Bitmap(stm))
                    {
                        _missile = new ACImage(bmmissile);
                    }
                }
            }

            if (_magic == null)
            {
                using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.MagicButton.png"))
                {
                    using (Bitmap bmmagic = new Bitmap(stm))
                    {
                        _magic = new ACImage(bmmagic);
                    }
                }
            }

            _Action = id;
            UseAction = null;
            Properties = properties;
            _cs = DefectiveCore.PluginHost.Actions.CombatMode;

            _timer = new MyClasses.MyTimer();
            _timer.Interval = 50;
            _timer.Enabled = true;
            _timer.Tick += new EventHandler(_Tick);
        }

        // Stops the timer that follows the game's combat mode, once the toggler leaves the bar.
        public void Dispose()
        {
            _timer.Dispose();
        }

        private void _Tick(object sender, EventArgs e)
        {
            // A redraw is asked for only on a change, so a steady mode costs one comparison per
            // tick.
            if (_cs != DefectiveCore.PluginHost.Actions.CombatMode)
            {
                _cs = DefectiveCore.PluginHost.Actions.CombatMode;
                PageManager.Redraw(this);
            }
        }

        public bool Use()
        {
            // With no gate the result is true. With a gate, a false result skips DoUse and is also
            // returned to the caller.
            bool retVal = true;

            if (UseAction != null)
            {
                retVal = UseAction(this);
                if (retVal)
                    DoUse();
            }
            else
            {
                DoUse();
            }

            return retVal;
        }

        protected void DoUse()
        {
            // outside peace mode, switch to peace;
            // otherwise switch to the mode of the first wielded weapon found, or melee
            if (DefectiveCore.PluginHost.Actions.CombatMode != CombatState.Peace)
            {
                // Any state other than Peace, Both included, goes straight to peace without
                // scanning the inventory.
                DefectiveCore.PluginHost.Actions.SetCombatMode(CombatState.Peace);
                return;
            }
            else
            {
                // Inventory is walked in collection order, and the first object whose
                // EquippedSlots value has one of the four tested bits decides the mode. An object
                // with several tested bits takes the earliest branch; for example, one with both
                // the first and third tested bits gives Melee.
                WorldObjectCollection invent = CoreManager.Current.WorldFilter.GetInventory();
                while (invent.MoveNext())
                {
                    // An object without this value reads as 0 and matches no branch.
                    int slots = invent.Current.Values(LongValueKey.EquippedSlots, 0);
                    if ((slots & 1048576) == 1048576)
                    {
                        DefectiveCore.PluginHost.Actions.SetCombatMode(CombatState.Melee);
                        return;
                    }
                    else if ((slots & 4194304) == 4194304)
                    {
                        DefectiveCore.PluginHost.Actions.SetCombatMode(CombatState.Missile);
                        return;
                    }
                    else if ((slots & 16777216) == 16777216)
                    {
                        DefectiveCore.PluginHost.Actions.SetCombatMode(CombatState.Magic);
                        return;
                    }
                    else if ((slots & 33554432) == 33554432)
                    {
                        DefectiveCore.PluginHost.Actions.SetCombatMode(CombatState.Melee);
                        return;
                    }
                }

                // Reached when no object matched, including when the inventory is empty.
                DefectiveCore.PluginHost.Actions.SetCombatMode(CombatState.Melee);
                return;
            }
        }

        public void Render(HudImageStack Target)
        {
            // Both has no image, so nothing is added and the tile stays blank. Any unlisted value
            // is skipped the same way.
            switch (_cs)
            {
                case CombatState.Peace:
                    // A fresh clone is added on every call rather than the shared static image.
                    Target.Add(new Rectangle(0, 0, 32, 32), _peace.Clone());
                    break;
                case CombatState.Melee:
                    Target.Add(new Rectangle(0, 0, 32, 32), _melee.Clone());
                    break;
                case CombatState.Missile:
                    Target.Add(new Rectangle(0, 0, 32, 32), _missile.Clone());
                    break;
                case CombatState.Magic:
                    Target.Add(new Rectangle(0, 0, 32, 32), _magic.Clone());
                    break;
                case CombatState.Both:
                    break;
            }
        }

        public void RenderIcon(IRenderTarget Target)
        {
            // The tile is filled with a fully transparent colour before any image is drawn; for
            // Both, no image follows.
            Target.Fill(new Rectangle(0, 0, 32, 32), Color.FromArgb(0, Color.Black));

            Target.BeginRender();
            switch (_cs)
            {
                case CombatState.Peace:
                    _peace.Draw(Target, new Rectangle(0, 0, 32, 32));
                    break;
                case CombatState.Melee:
                    _melee.Draw(Target, new Rectangle(0, 0, 32, 32));
                    break;
                case CombatState.Missile:
                    _missile.Draw(Target, new Rectangle(0, 0, 32, 32));
                    break;
                case CombatState.Magic:
                    _magic.Draw(Target, new Rectangle(0, 0, 32, 32));
                    break;
                case CombatState.Both:
                    break;
            }
            Target.EndRender();
        }

        public TooltipSystem.cTooltipInfo RenderTooltip(HudControl MouseOver)
        {
            // This button has no tooltip.
            return null;
        }
    }
}
