/*
 * Wraps a world object id as an action icon that holds key/value properties, performs a use, draws
 * its icon and tooltip, and switches to a matching inventory item when the tracked one is
 * released. Use runs the optional UseAction hook first and calls DoUse only when the hook returns
 * true or no hook is set. DoUse picks the target from the object's class. WF_ReleaseObject has the
 * shape of a release-object event handler and calls ScanForReplacement unless Released is already
 * set; ScanForReplacement sets that flag and ReleaseDone clears it. The drawing and tooltip
 * methods look the object up by Id on every call, so an id unknown to the world filter draws
 * nothing.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

using VirindiViewService;
using t = VirindiViewService.TooltipSystem;
using c = VirindiViewService.Controls;

namespace Defective {
    public class ACItem : IActionIcon {
        /// <summary>
        /// World object id. 0 means no item: DoUse does nothing for 0, and ScanForReplacement
        /// stores 0 when it finds no other match.
        /// </summary>
        public int Id;
        public int _Action;
        /// <summary>
        /// Set by ScanForReplacement and cleared only by ReleaseDone. While it is true,
        /// WF_ReleaseObject ignores further release events.
        /// </summary>
        public bool Released;
        /// <summary>
        /// Optional hook run by Use before the default action. Its return value decides whether
        /// DoUse runs.
        /// </summary>
        public UseActionDelegate UseAction;
        /// <summary>
        /// The constructors that take props store the caller's dictionary reference, so later
        /// changes on either side are shared.
        /// </summary>
        public Dictionary<string, string> Properties;

        public int ActionId {
            get { return _Action; }
            set { _Action = value; }
        }

        #region IAction stuff
        public void SetProperty(string key, string value) {
            Properties[key] = value;
        }

        /// <summary>
        /// A missing key gives an empty string instead of throwing KeyNotFoundException.
        /// </summary>
        public string GetProperty(string key) {
            if(Properties.ContainsKey(key))
                return Properties[key];
            return "";
        }

        /// <summary>
        /// Writes every pair as key=value followed by a semicolon, in dictionary enumeration order.
        /// For example {a:1, b:2} gives "a=1;b=2;". Keys or values that contain = or ; are written
        /// unchanged.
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
        /// The extra data is the decimal id text, for example 12345 gives "12345".
        /// </summary>
        public string GetExtra() {
            return Id.ToString();
        }

        /// <summary>
        /// With no props, each instance gets its own empty dictionary and no hook.
        /// </summary>
        public ACItem(int id) {
            Id = id;
            UseAction = null;
            Properties = new Dictionary<string, string>();
        }

        public ACItem(int id, UseActionDelegate accept)  {
            Id = id;
            UseAction = accept;
            Properties = new Dictionary<string, string>();
        }

        public ACItem(int id, Dictionary<string, string> props) {
            Id = id;
            UseAction = null;
            Properties = props;
        }

        public ACItem(int id, UseActionDelegate accept, Dictionary<string, string> props) {
            Id = id;
            UseAction = accept;
            Properties = props;
        }
        #endregion

        /// <summary>
        /// e.Released is passed on as the object to match, so the search uses its class and name.
        /// </summary>
        public void WF_ReleaseObject(object sender, Decal.Adapter.Wrappers.ReleaseObjectEventArgs e) {
            if(Released == false)
                ScanForReplacement(e.Released);
        }

        /// <summary>
        /// Returns the hook's verdict, or true when there is no hook. For example, a hook that
        /// returns false means nothing is used and Use returns false.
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
        /// Builds multi-line text showing the object's class, flag and id fields in hex. The Flags2
        /// line is added only when the numbered long key is non-zero.
        /// </summary>
        string GetItemStr(WorldObject wo) {
            if(wo.Values((LongValueKey)218103833, 0) != 0)
                return string.Format("Item {0} [{1}]\nBehavior {2}\nCategory {3}\nFlags1 {4}\nFlags2 {5}\nObjClass {6}",
                    wo.Name, wo.Id.ToString("X8"), wo.Behavior.ToString("X8"), wo.Category.ToString("X8"),
                    wo.GameDataFlags1.ToString("X8"), wo.Values((LongValueKey)218103833, 0), wo.ObjectClass.ToString());
            else
                return string.Format("Item {0} [{1}]\nBehavior {2}\nCategory {3}\nFlags1 {4}\nObjClass {5}",
                    wo.Name, wo.Id.ToString("X8"), wo.Behavior.ToString("X8"), wo.Category.ToString("X8"),
                    wo.GameDataFlags1.ToString("X8"), wo.ObjectClass.ToString());
        }

        protected void DoUse() {
            // Id 0 marks an empty slot, so nothing is used.
            if(Id != 0) {
                WorldObject wo = CoreManager.Current.WorldFilter[Id];
                // An object the world filter no longer knows is skipped without error.
                if(wo == null)
                    return;
                switch(wo.ObjectClass) {
                    // Misc items and keys are applied to whatever is currently selected.
                    case Decal.Adapter.Wrappers.ObjectClass.Misc:
                    case Decal.Adapter.Wrappers.ObjectClass.Key:
                        DefectiveCore.PluginHost.Actions.ApplyItem(Id, DefectiveCore.PluginHost.Actions.CurrentSelection);
                        break;
                    // Healing kits are applied to the player's own character id.
                    case Decal.Adapter.Wrappers.ObjectClass.HealingKit:
                        DefectiveCore.PluginHost.Actions.ApplyItem(Id, CoreManager.Current.CharacterFilter.Id);
                        break;
                    // Mana stones are also applied to the player's own character.
                    case Decal.Adapter.Wrappers.ObjectClass.ManaStone:
                        DefectiveCore.PluginHost.Actions.ApplyItem(Id, CoreManager.Current.CharacterFilter.Id);
                        break;
                    case Decal.Adapter.Wrappers.ObjectClass.Lockpick:
                        DefectiveCore.PluginHost.Actions.ApplyItem(Id, DefectiveCore.PluginHost.Actions.CurrentSelection);
                        break;
                    // Every other class is used directly, with 0 as the second argument.
                    default:
                        DefectiveCore.PluginHost.Actions.UseItem(Id, 0);
                        break;
                }
            }
        }

        /// <summary>
        /// Does nothing when the current Id is not in the world filter.
        /// </summary>
        public void ScanForReplacement() {
            WorldObject wo = CoreManager.Current.WorldFilter[Id];
            if(wo != null)
                ScanForReplacement(wo);
        }

        /// <summary>
        /// Released is set before the switch, so it stays true even for classes with no case, whose
        /// Id is left unchanged.
        /// </summary>
        public void ScanForReplacement(WorldObject wo) {
            Released = true;
            switch(wo.ObjectClass) {
                case Decal.Adapter.Wrappers.ObjectClass.Food: {
                        // Narrows the inventory to items with the same object class and name as
                        // the released object.
                        WorldObjectCollection inv = CoreManager.Current.WorldFilter.GetInventory();
                        inv.SetFilter(new ByObjectClassFilter(wo.ObjectClass));
                        inv.SetFilter(new ByNameFilter(wo.Name));
                        // Picks the stack with the lowest StackCount among items other than the
                        // current Id. The bestId == 0 test means the first candidate is always
                        // taken, so the starting best of 1 is overwritten. Later items replace it
                        // only if strictly smaller: stacks 5, 2, 2 pick the first 2.
                        int best = 1;
                        int bestId = 0;
                        while(inv.MoveNext()) {
                            if(inv.Current.Id != Id) {
                                int val = inv.Current.Values(LongValueKey.StackCount, 1);
                                if(bestId == 0 || val < best) {
                                    best = val;
                                    bestId = inv.Current.Id;
                                }
                            }
                        }
                        // When no candidate was found Id becomes 0, and the icon is redrawn before
                        // being cleared from ActionManager.
                        this.Id = bestId;
                        PageManager.Redraw(this);
                        if(this.Id == 0)
                            ActionManager.Clear(this);
                    }
                    break;
                // Keys are ranked like food, but by UsesRemaining, with 1 used when the value is
                // missing.
                case Decal.Adapter.Wrappers.ObjectClass.Key: {
                        WorldObjectCollection inv = CoreManager.Current.WorldFilter.GetInventory();
                        inv.SetFilter(new ByObjectClassFilter(wo.ObjectClass));
                        inv.SetFilter(new ByNameFilter(wo.Name));
                        int best = 1;
                        int bestId = 0;
                        while(inv.MoveNext()) {
                            if(inv.Current.Id != Id) {
                                int val = inv.Current.Values(LongValueKey.UsesRemaining, 1);
                                if(bestId == 0 || val < best) {
                                    best = val;
                                    bestId = inv.Current.Id;
                                }
                            }
                        }
                        this.Id = bestId;
                        PageManager.Redraw(this);
                        if(this.Id == 0)
                            ActionManager.Clear(this);
                    }
                    break;
                // For Misc items the first other match is taken, with no ranking.
                case Decal.Adapter.Wrappers.ObjectClass.Misc: {
                        WorldObjectCollection inv = CoreManager.Current.WorldFilter.GetInventory();
                        inv.SetFilter(new ByObjectClassFilter(wo.ObjectClass));
                        inv.SetFilter(new ByNameFilter(wo.Name));
                        int bestId = 0;
                        while(inv.MoveNext()) {
                            if(inv.Current.Id != Id) {
                                bestId = inv.Current.Id;
                                break;
                            }
                        }
                        this.Id = bestId;
                        PageManager.Redraw(this);
                        if(this.Id == 0)
                            ActionManager.Clear(this);
                    }
                    break;
                // Healing kits prefer the match with the fewest UsesRemaining.
                case Decal.Adapter.Wrappers.ObjectClass.HealingKit: {
                        WorldObjectCollection inv = CoreManager.Current.WorldFilter.GetInventory();
                        inv.SetFilter(new ByObjectClassFilter(wo.ObjectClass));
                        inv.SetFilter(new ByNameFilter(wo.Name));
                        int best = 1;
                        int bestId = 0;
                        while(inv.MoveNext()) {
                            if(inv.Current.Id != Id) {
                                int val = inv.Current.Values(LongValueKey.UsesRemaining, 1);
                                if(bestId == 0 || val < best) {
                                    best = val;
                                    bestId = inv.Current.Id;
                                }
                            }
                        }
                        this.Id = bestId;
                        PageManager.Redraw(this);
                        if(this.Id == 0)
                            ActionManager.Clear(this);
                    }
                    break;
                // Lockpicks are ranked like healing kits, by lowest UsesRemaining.
                case Decal.Adapter.Wrappers.ObjectClass.Lockpick: {
                        WorldObjectCollection inv = CoreManager.Current.WorldFilter.GetInventory();
                        inv.SetFilter(new ByObjectClassFilter(wo.ObjectClass));
                        inv.SetFilter(new ByNameFilter(wo.Name));
                        int best = 1;
                        int bestId = 0;
                        while(inv.MoveNext()) {
                            if(inv.Current.Id != Id) {
                                int val = inv.Current.Values(LongValueKey.UsesRemaining, 1);
                                if(bestId == 0 || val < best) {
                                    best = val;
                                    bestId = inv.Current.Id;
                                }
                            }
                        }
                        this.Id = bestId;
                        PageManager.Redraw(this);
                        if(this.Id == 0)
                            ActionManager.Clear(this);
                    }
                    break;
                // Gems take the first other match, with no ranking.
                case Decal.Adapter.Wrappers.ObjectClass.Gem: {
                        WorldObjectCollection inv = CoreManager.Current.WorldFilter.GetInventory();
                        inv.SetFilter(new ByObjectClassFilter(wo.ObjectClass));
                        inv.SetFilter(new ByNameFilter(wo.Name));
                        int bestId = 0;
                        while(inv.MoveNext()) {
                            if(inv.Current.Id != Id) {
                                bestId = inv.Current.Id;
                                break;
                            }
                        }
                        this.Id = bestId;
                        PageManager.Redraw(this);
                        if(this.Id == 0)
                            ActionManager.Clear(this);
                    }
                    break;
                // Mana stones take the first other match, with no ranking.
                case Decal.Adapter.Wrappers.ObjectClass.ManaStone: {
                        WorldObjectCollection inv = CoreManager.Current.WorldFilter.GetInventory();
                        inv.SetFilter(new ByObjectClassFilter(wo.ObjectClass));
                        inv.SetFilter(new ByNameFilter(wo.Name));
                        int bestId = 0;
                        while(inv.MoveNext()) {
                            if(inv.Current.Id != Id) {
                                bestId = inv.Current.Id;
                                break;
                            }
                        }
                        this.Id = bestId;
                        PageManager.Redraw(this);
                        if(this.Id == 0)
                            ActionManager.Clear(this);
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears the flag so that the next release event triggers a scan again.
        /// </summary>
        public void ReleaseDone() {
            Released = false;
        }

        /// <summary>
        /// Casts the raw integer to the ACImage highlight enum and builds the image with 0 as its
        /// third argument.
        /// </summary>
        private ACImage HighlightedIcon(int portal, int highlight) {
            return new ACImage(portal, (ACImage.eACIconHighlight)highlight, 0);
        }


        //For drawing the icons.
        #region render stuff
        public void Render(VirindiViewService.Controls.HudImageStack Target) {
            // Stacks the layers in order: the base icon with a highlight taken from a numbered
            // long key (default 0), an overlay whose image id comes from a second numbered key
            // when it is not -1, and a fixed image when key 324 equals 6.
            WorldObject wo = CoreManager.Current.WorldFilter[Id];
            if(wo != null) {
                int shadow = wo.Values((LongValueKey)218103824, 0);
                Target.Add(new System.Drawing.Rectangle(0, 0, 32, 32), HighlightedIcon(wo.Icon, shadow));
                if( wo.Values((LongValueKey)218103849, -1) != -1) {
                    Target.Add(new System.Drawing.Rectangle(0, 0, 32, 32), new ACImage(wo.Values((LongValueKey)218103849)));
                }
                if(wo.Values((LongValueKey)324, -1) == 6) {
                    Target.Add(new System.Drawing.Rectangle(0, 0, 32, 32), new ACImage(0x6D70));
                }
            }
        }

        /// <summary>
        /// Draws the same three layers as Render straight onto the target, between BeginRender and
        /// EndRender.
        /// </summary>
        public void RenderIcon(VirindiViewService.IRenderTarget Target) {
            WorldObject wo = CoreManager.Current.WorldFilter[Id];
            if(wo != null) {
                ACImage backing = null;
                ACImage overlay = null;
                ACImage overlay2 = null;
                int itemShadowValue = wo.Values((LongValueKey)218103824, 0);
                backing = HighlightedIcon(wo.Icon, itemShadowValue);
                
                // A fill with alpha 0 clears the previous contents, so the transparent parts of
                // the icon do not show an older image.
                Target.Fill(new System.Drawing.Rectangle(0, 0, 32, 32), System.Drawing.Color.FromArgb(0, System.Drawing.Color.Black));
                Target.BeginRender();
                backing.Draw(Target, new System.Drawing.Rectangle(0, 0, 32, 32));
                if(wo.Values((LongValueKey)218103849, -1) != -1) {
                    overlay = new ACImage(wo.Values((LongValueKey)218103849));
                    overlay.Draw(Target, new System.Drawing.Rectangle(0, 0, 32, 32));
                }
                if(wo.Values((LongValueKey)324, -1) == 6) {
                    overlay2 = new ACImage(0x6D70);
                    overlay2.Draw(Target, new System.Drawing.Rectangle(0, 0, 32, 32));
                }
                Target.EndRender();
                // Images are disposed only after EndRender. The overlays are disposed only if they
                // were created.
                backing.Dispose();
                if(overlay != null)
                    overlay.Dispose();
                if(overlay2 != null)
                    overlay2.Dispose();
            }
        }

        /// <summary>
        /// Shows the name with its value when LongValueKey.Value is present, for example "Sword
        /// (Value: 250)". Returns null when the object is unknown.
        /// </summary>
        public TooltipSystem.cTooltipInfo RenderTooltip(VirindiViewService.Controls.HudControl MouseOver) {
            WorldObject wo = CoreManager.Current.WorldFilter[Id];
            if(wo != null) {
                if(wo.Values(LongValueKey.Value, -1) != -1)
                    return t.AssociateTooltip(MouseOver, string.Format("{0} (Value: {1})", wo.Name, wo.Values(LongValueKey.Value)));
                else
                    return t.AssociateTooltip(MouseOver, wo.Name);
            }
            return null;
        }
        #endregion
    }
}
