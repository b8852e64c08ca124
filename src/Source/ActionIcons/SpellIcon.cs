/*
 * Holds a named hotkey-bar button made of a list of spell ids and an icon id. Setting the Icon
 * property also writes the id into Properties under "icon". GetExtra writes the spell ids as a
 * space-separated string, and ActionManager saves these and later rebuilds the list from them. Use
 * runs the optional UseAction gate, but DoUse is empty, so the gate's result is the only effect.
 * Each render builds a new ACImage from the icon id, and the tooltip text is Name.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using VirindiViewService;
using VirindiViewService.Controls;
using VirindiHotkeySystem;

using System.Windows.Forms;
using System.Drawing;
using System.Data.SQLite;
using System.Xml.Serialization;

namespace Defective
{
    public class SpellList : IActionIcon
    {
        public int _Action;
        public int ActionId { get { return _Action; } set { _Action = value; } }

        public string Name;

        public UseActionDelegate UseAction;
        public List<int> Spells;
        public Dictionary<string, string> Properties;

        /// <summary>
        /// Backing field for Icon. The dictionary-only constructor writes it directly, which leaves
        /// Properties untouched while loading.
        /// </summary>
        private int _Icon;
        public int Icon
        {
            get { return _Icon; }
            set
            {
                _Icon = value;
                // Keeps Properties in step so the icon survives a save; for example, Icon = 100
                // stores "icon" = "100".
                SetProperty("icon", value.ToString());
            }
        }

        public void SetProperty(string key, string value)
        {
            Properties[key] = value;
        }

        public string GetProperty(string key)
        {
            if (Properties.ContainsKey(key))
                return Properties[key];

            return "";
        }

        public string GetPropertyString()
        {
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
            // Each id is followed by a space, so [10, 20] gives "10 20 " and an empty list gives
            // "". CreateType splits with RemoveEmptyEntries, so the trailing space is dropped on
            // load.
            string extra = "";
            foreach (int spell in Spells)
                extra += spell + " ";

            return extra;
        }

        public SpellList(string name, int icon)
        {
            Name = name;
            // Properties must exist before Icon is assigned, because the Icon setter writes into
            // it.
            Properties = new Dictionary<string, string>();
            Icon = icon;
            UseAction = null;
            Spells = new List<int>();
        }

        public SpellList(string name, Dictionary<string, string> props)
        {
            Name = name;
            UseAction = null;
            Spells = new List<int>();
            Properties = props;

            // Without an "icon" key the icon stays 0. A value that is not an integer makes
            // Convert.ToInt32 throw a FormatException.
            if (Properties.ContainsKey("icon"))
            {
                _Icon = Convert.ToInt32(Properties["icon"]);
            }
        }

        public SpellList(string name, int icon, UseActionDelegate accept)
        {
            Name = name;
            Properties = new Dictionary<string, string>();
            Icon = icon;
            UseAction = accept;
            Spells = new List<int>();
        }

        public SpellList(string name, int icon, List<int> spells)
        {
            Name = name;
            Properties = new Dictionary<string, string>();
            Icon = icon;
            UseAction = null;
            // The caller's list is kept as the same object, so later changes to it show in this
            // button.
            Spells = spells;
        }

        public SpellList(string name, int icon, List<int> spells, UseActionDelegate accept)
        {
            Name = name;
            Properties = new Dictionary<string, string>();
            Icon = icon;
            Spells = spells;
            UseAction = accept;
        }

        public SpellList(string name, int icon, List<int> spells, Dictionary<string, string> props)
        {
            Name = name;
            Properties = props;
            // Assigning Icon after the dictionary is stored replaces any "icon" entry it held with
            // the icon argument.
            Icon = icon;
            UseAction = null;
            Spells = spells;
        }

        public SpellList(string name, int icon, Dictionary<string, string> props)
        {
            Name = name;
            Properties = props;
            Icon = icon;
            UseAction = null;
            Spells = new List<int>();
        }

        public SpellList(string name, int icon, UseActionDelegate accept, Dictionary<string, string> props)
        {
            Name = name;
            Properties = props;
            Icon = icon;
            UseAction = accept;
            Spells = new List<int>();
        }

        public SpellList(string name, int icon, UseActionDelegate accept, List<int> spells, Dictionary<string, string> props)
        {
            Name = name;
            Properties = props;
            Icon = icon;
            Spells = spells;
            UseAction = accept;
        }

        public bool Use()
        {
            bool retVal = true;

            if (UseAction != null)
            {
                // A false result from the gate both skips DoUse and is returned.
                retVal = UseAction(this);
                if (retVal)
                    DoUse();
            }
            else
                DoUse();

            return retVal;
        }

        protected void DoUse()
        {
        }

        public void Render(HudImageStack Target)
        {
            // The image is built from the icon id again on every render.
            Target.Add(new Rectangle(0, 0, 32, 32), new ACImage(Icon));
        }

        public void RenderIcon(IRenderTarget Target)
        {
            ACImage img = new ACImage(Icon);
            Target.Fill(new Rectangle(0, 0, 32, 32), Color.FromArgb(0, Color.Black));

            Target.BeginRender();
            img.Draw(Target, new Rectangle(0, 0, 32, 32));
            Target.EndRender();
            // The temporary image is disposed once drawn, unlike Render, which adds its image to
            // the stack.
            img.Dispose();
        }

        public TooltipSystem.cTooltipInfo RenderTooltip(HudControl MouseOver)
        {
            // Name supplies the tooltip text for the hovered control.
            return TooltipSystem.AssociateTooltip(MouseOver, Name);
        }
    }
}
