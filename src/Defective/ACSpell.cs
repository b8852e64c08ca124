/*
 * Provides an action icon for a spell id, with the same property store and the same Use/UseAction
 * pattern as the item icon. The default use casts the spell on the current selection. Drawing
 * reads the spell from Decal's spell table: a bubble chosen by the level that Misc derives from
 * the spell's difficulty, the spell icon tinted red for debuffs, and a fixed extra image for
 * untargetted spells. The tooltip shows the spell name and its school.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

using VirindiViewService;
using t = VirindiViewService.TooltipSystem;
using c = VirindiViewService.Controls;

namespace Defective {
    public class ACSpell : IActionIcon {
        /// <summary>
        /// Spell id, used both for casting and for lookups in SpellTable.
        /// </summary>
        public int Id;
        public int _Action;
        /// <summary>
        /// Optional hook run before the cast. Returning false suppresses it.
        /// </summary>
        public UseActionDelegate UseAction;
        public Dictionary<string, string> Properties;

        public int ActionId {
            get { return _Action; }
            set { _Action = value; }
        }

        #region IAction stuff
        public void SetProperty(string key, string value) {
            Properties[key] = value;
        }

        public string GetProperty(string key) {
            if(Properties.ContainsKey(key))
                return Properties[key];
            return "";
        }

        /// <summary>
        /// Same key=value; format as the other icon types, for example "a=1;b=2;".
        /// </summary>
        public string GetPropertyString() {
            System.Text.StringBuilder outstr = new System.Text.StringBuilder();
            foreach(KeyValuePair<string, string> kvp in Properties) {
                outstr.Append(kvp.Key);
                outstr.Append("=");
                outstr.Append(kvp.Value);
                outstr.Append(";");
            }
            return outstr.ToString();
        }

        /// <summary>
        /// The extra data is the decimal spell id.
        /// </summary>
        public string GetExtra() {
            return Id.ToString();
        }

        public ACSpell(int id) {
            Id = id;
            UseAction = null;
            Properties = new Dictionary<string, string>();
        }

        public ACSpell(int id, UseActionDelegate accept) {
            Id = id;
            UseAction = accept;
            Properties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Stores the caller's dictionary by reference.
        /// </summary>
        public ACSpell(int id, Dictionary<string, string> props) {  
            Id = id;
            UseAction = null;
            Properties = props;
        }

        public ACSpell(int id, UseActionDelegate accept, Dictionary<string, string> props) {
            Id = id;
            UseAction = accept;
            Properties = props;
        }
        #endregion

        /// <summary>
        /// Returns true when there is no hook, otherwise the hook's result. The cast happens only
        /// when that result is true.
        /// </summary>
        public bool Use() {
            bool doDefault = true;
            if(UseAction != null) {
                doDefault = UseAction(this);
                if(doDefault)
                    DoUse();
            }
            else
                DoUse();
            return doDefault;
        }

        /// <summary>
        /// Casts on the current selection whatever the spell's targeting.
        /// </summary>
        protected void DoUse() {
            DefectiveCore.PluginHost.Actions.CastSpell(Id, DefectiveCore.PluginHost.Actions.CurrentSelection);
        }

        //For drawing the icons.
        #region render stuff
        public void Render(VirindiViewService.Controls.HudImageStack Target) {
            // Adds the layers in order: the level bubble, then the spell icon (tinted red for
            // debuffs), then the untargetted marker on top.
            Decal.Filters.SpellTable sp = ((Decal.Filters.FileService)CoreManager.Current.FileService).SpellTable;
            Decal.Filters.Spell spell = sp.GetById(Id);
            Target.Add(new System.Drawing.Rectangle(0, 0, 32, 32), Misc.SpellBubble(Misc.LevelFromSpellDifficulty(spell.Difficulty)));
            if(spell.IsDebuff)
                Target.Add(new System.Drawing.Rectangle(0, 0, 32, 32), new ACImage(spell.IconId, System.Drawing.Color.Red));
            else
                Target.Add(new System.Drawing.Rectangle(0, 0, 32, 32), new ACImage(spell.IconId));
            if(spell.IsUntargetted)
                Target.Add(new System.Drawing.Rectangle(0, 0, 32, 32), new ACImage(0x13FB));
        }

        public void RenderIcon(VirindiViewService.IRenderTarget Target) {
            Decal.Filters.SpellTable sp = ((Decal.Filters.FileService)CoreManager.Current.FileService).SpellTable;
            Decal.Filters.Spell spell = sp.GetById(Id);
            // An id missing from the spell table draws nothing.
            if(spell != null) {
                ACImage backing = Misc.SpellBubble(Misc.LevelFromSpellDifficulty(spell.Difficulty));
                ACImage overlay = null;
                ACImage overlay2 = null;
                if(spell.IsDebuff)
                    overlay = new ACImage(spell.IconId, System.Drawing.Color.Red);
                else
                    overlay = new ACImage(spell.IconId);
                if(spell.IsUntargetted)
                    overlay2 = new ACImage(0x13FB);

                Target.Fill(new System.Drawing.Rectangle(0, 0, 32, 32), System.Drawing.Color.FromArgb(0, System.Drawing.Color.Black));
                Target.BeginRender();
                backing.Draw(Target, new System.Drawing.Rectangle(0, 0, 32, 32));
                // overlay is always set by one of the two branches above, so it needs no null
                // check.
                overlay.Draw(Target, new System.Drawing.Rectangle(0, 0, 32, 32));
                if(spell.IsUntargetted)
                    overlay2.Draw(Target, new System.Drawing.Rectangle(0, 0, 32, 32));

                Target.EndRender();
                backing.Dispose();
                overlay.Dispose();
                // overlay2 exists only when IsUntargetted is true, so the same test guards its
                // disposal.
                if(spell.IsUntargetted)
                    overlay2.Dispose();
            }
        }

        /// <summary>
        /// Tooltip text is "name (school)", for example "Flame Bolt (War Magic)". Returns null for
        /// an unknown id.
        /// </summary>
        public TooltipSystem.cTooltipInfo RenderTooltip(VirindiViewService.Controls.HudControl MouseOver) {
            Decal.Filters.SpellTable sp = ((Decal.Filters.FileService)CoreManager.Current.FileService).SpellTable;
            Decal.Filters.Spell spell = sp.GetById(Id);
            if(spell != null) {
                return t.AssociateTooltip(MouseOver, spell.Name + " (" + spell.School.Name + ")");
            }
            return null;
        }
        #endregion
    }
}
