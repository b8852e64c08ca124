/*
 * Provides an action icon that carries a script string and a chosen icon id, with the same
 * property store and Use/UseAction pattern as the other icon types. The Icon setter also writes
 * the value into the "icon" property, so the serialized property string keeps the icon and the
 * props constructor without an icon argument can read it back. Use runs only the hook, since DoUse
 * has no body. Drawing shows the single icon image, and no tooltip is produced.
 */
using System;
using System.Collections.Generic;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

using VirindiViewService;
using t = VirindiViewService.TooltipSystem;
using c = VirindiViewService.Controls;

namespace Defective {
    public class ScriptIcon : IActionIcon {
        public int _Action;
        /// <summary>
        /// Returned by GetExtra as the icon's extra data.
        /// </summary>
        public string Script;
        public UseActionDelegate UseAction;
        public Dictionary<string, string> Properties;

        public int ActionId {
            get { return _Action; }
            set { _Action = value; }
        }
        
        private int _Icon;
        /// <summary>
        /// The setter writes to Properties, so Properties must already be assigned before Icon is
        /// set, as every constructor does.
        /// </summary>
        public int Icon {
            get { return _Icon; }
            set {
                _Icon = value;
                SetProperty("icon", value.ToString());
            }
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

        public string GetExtra() {
            return Script;
        }
        #endregion

        #region ctors
        public ScriptIcon(string script, int icon) {
            // Properties is created before Icon is set, because the setter stores the "icon"
            // property into it.
            Properties = new Dictionary<string, string>();
            Icon = icon;
            UseAction = null;
            Script = script;
        }

        /// <summary>
        /// Chains to the two-argument constructor and then attaches the hook.
        /// </summary>
        public ScriptIcon(string script, int icon, UseActionDelegate accept) : this(script, icon) {
            UseAction = accept;
        }

        /// <summary>
        /// Restores Icon from the stored "icon" text. If the key is absent Icon stays 0.
        /// Convert.ToInt32 throws FormatException when the text is not an integer.
        /// </summary>
        public ScriptIcon(string script, Dictionary<string, string> props) {
            UseAction = null;
            Script = script;
            Properties = props;
            if (Properties.ContainsKey("icon"))
                Icon = Convert.ToInt32(Properties["icon"]);
        }

        /// <summary>
        /// Setting Icon here overwrites any "icon" value already in props.
        /// </summary>
        public ScriptIcon(string script, int icon, Dictionary<string, string> props)
        {
            Properties = props;
            Icon = icon;
            UseAction = null;
            Script = script;
        }

        public ScriptIcon(string script, int icon, UseActionDelegate accept, Dictionary<string, string> props)
        {
            Properties = props;
            Icon = icon;
            UseAction = accept;
            Script = script;
        }
        #endregion

        /// <summary>
        /// With no hook this returns true. The hook's result is passed back unchanged.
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

        protected void DoUse() {
        }

        #region render stuff
        public void Render(VirindiViewService.Controls.HudImageStack Target) {
            Target.Add(new System.Drawing.Rectangle(0, 0, 32, 32), new ACImage(Icon));
        }

        /// <summary>
        /// Clears the 32x32 area to transparent, draws the icon, and disposes the image after
        /// EndRender.
        /// </summary>
        public void RenderIcon(VirindiViewService.IRenderTarget Target) {
            ACImage icon = new ACImage(Icon);
            Target.Fill(new System.Drawing.Rectangle(0, 0, 32, 32), System.Drawing.Color.FromArgb(0, System.Drawing.Color.Black));
            Target.BeginRender();
            icon.Draw(Target, new System.Drawing.Rectangle(0, 0, 32, 32));
            Target.EndRender();
            icon.Dispose();
        }

        /// <summary>
        /// Script icons give no tooltip.
        /// </summary>
        public TooltipSystem.cTooltipInfo RenderTooltip(VirindiViewService.Controls.HudControl MouseOver) {
            return null;
        }
        #endregion
    }
}
