/*
 * Draws a 32x32 hotkey slot as a Virindi HUD control. The slot is a frame image, the icon of the
 * action stored for its hotkey, and the hotkey label on top. The action lives in ActionManager
 * under the Hotkey string: SetIcon writes it there and Redraw reads it back. Two drag paths feed
 * the slot. Game item and spell drags come through DragHooker and are stored when the mouse is
 * released over the slot. Slot-to-slot moves go through the static DragManager events that every
 * instance subscribes to. An action whose "readonly" property is "true" cannot be replaced by a
 * drop or dragged out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using Decal.Interop.Core;
using DragHooker;
using VirindiViewService.Controls;
using VirindiHotkeySystem;
using VirindiViewService;
namespace Defective
{
    /// <summary>
    /// Each instance hooks DragManager's static events in its constructor. Disposing unhooks them;
    /// until then the static events keep the control referenced and reacting to every drag.
    /// </summary>
    public class HudHotIcon : HudControl, IDisposable
    {
        private bool disposed;
        public HudHotIcon()
        {
            // _txt and _img are child controls. This class forwards clipping, input and drawing to
            // them itself.
            _txt = new HudStaticText();
            _img = new HudImageStack();
            // Only the image stack's mouse events are observed. They drive hover feedback and
            // drops from the game's drag.
            _img.MouseEvent += new EventHandler<ControlMouseEventArgs>(_MouseEvent);
            DragManager.DragAccept += new DragManager.DragAcceptEventHandler(DragManager_DragAccept);
            DragManager.DragMove += new DragManager.DragEventHandler(DragManager_DragMove);
            DragManager.DragEnd += new DragManager.DragEndEventHandler(DragManager_DragEnd);
            // The normal and highlighted frames are loaded once from embedded resources, and
            // Redraw adds a clone of one of them on every rebuild.
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.Slot.png"))
            {
                using (Bitmap B = new Bitmap(stream))
                {
                    imgSlot = new ACImage(B);
                }
            }
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.SlotHL.png"))
            {
                using (Bitmap B = new Bitmap(stream))
                {
                    imgSlotHL = new ACImage(B);
                }
            }
        }
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposed flag makes repeat calls no-ops. Removing handlers with fresh delegate
        /// instances works because delegates compare equal by target and method.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
                DragManager.DragAccept -= new DragManager.DragAcceptEventHandler(DragManager_DragAccept);
                DragManager.DragMove -= new DragManager.DragEventHandler(DragManager_DragMove);
                DragManager.DragEnd -= new DragManager.DragEndEventHandler(DragManager_DragEnd);
                base.Dispose();
            }
        }
        /// <summary>
        /// Raised from MouseUp only when the press also began on this control.
        /// </summary>
        public event EventHandler Click;

        private ACImage imgSlot;
        private ACImage imgSlotHL;
        private HudImageStack _img;
        private HudStaticText _txt;
        /// <summary>
        /// Serves both as the key into ActionManager and as the label text. It starts empty until
        /// SetHotkey is called.
        /// </summary>
        private string _Hotkey = "";
        private bool _hl = false;
        /// <summary>
        /// Set by MouseDown. It is cleared on release, and also by a DragManager drop back onto
        /// this same slot.
        /// </summary>
        private bool _down = false;
        /// <summary>
        /// True from the moment MouseMove starts a DragManager drag from this slot until DragEnd,
        /// so only one drag is started per press.
        /// </summary>
        private bool _drag = false;
        /// <summary>
        /// True while a drag cursor is over the slot. It makes Redraw add an overlay image.
        /// </summary>
        private bool _hover = false;
        public bool Highlighted
        {
            get { return _hl; }
            set
            {
                if (value != _hl)
                {
                    _hl = value;
                    Redraw();
                }
            }
        }
        public string Hotkey
        {
            get { return _Hotkey; }
            set { SetHotkey(value); }
        }
        private Point _downPoint = new Point(-32768, -32768);
        /// <summary>
        /// The tooltip registered for the current action. Redraw removes it before making a new
        /// one, so a slot holds at most one.
        /// </summary>
        private TooltipSystem.cTooltipInfo _tt = null;
        /// <summary>
        /// The image uses the full clip region. The label is shifted 3 px right and 16 px down, or
        /// 12 px down for "-". For example, a clip at (100,50) puts the label at (103,66), or
        /// (103,62) for "-".
        /// </summary>
        public override void SetClipRegion(Rectangle pClipRegion, HudViewDrawStyle pStyle, DrawOptions pContext, Rectangle pViewRect)
        {
            base.SetClipRegion(pClipRegion, pStyle, pContext, pViewRect);
            _img.SetClipRegion(pClipRegion, pStyle, pContext, pViewRect);
            if (_Hotkey.Equals("-"))
            {
                _txt.SetClipRegion(new Rectangle(pClipRegion.Location.X + 3, pClipRegion.Location.Y + 12, pClipRegion.Size.Width, pClipRegion.Size.Height), pStyle, pContext, pViewRect);
                return;
            }
            _txt.SetClipRegion(new Rectangle(pClipRegion.Location.X + 3, pClipRegion.Location.Y + 16, pClipRegion.Size.Width, pClipRegion.Size.Height), pStyle, pContext, pViewRect);
        }
        /// <summary>
        /// Raised on every slot once a drop target is chosen. A target that is not readonly and not
        /// the source takes the dragged object. The source then clears itself unless the target is
        /// readonly, so a move is copy-then-clear. When Accept is null the source still clears. A
        /// drop back onto the source only resets _down.
        /// </summary>
        private void DragManager_DragAccept(object sender, DragManager.DragAcceptEventArgs e)
        {
            if (!ActionManager.GetIcon(Hotkey).GetProperty("readonly").Equals("true"))
            {
                if (e.Accept == this && e.Drag.InitObject != this)
                {
                    SetIcon(e.Drag.DragObject);
                }
            }
            if (e.Drag.InitObject == this && e.Accept != this)
            {
                if (e.Accept == null || !ActionManager.GetIcon(((HudHotIcon)e.Accept).Hotkey).GetProperty("readonly").Equals("true"))
                    Clear();
                return;
            }
            else if (e.Drag.InitObject == this && e.Accept == this)
            {
                _down = false;
            }
        }
        private void DragManager_DragMove(object sender, DragManager.DragEventArgs e)
        {
            // The saved clip region is offset by the view's position so it can be compared with
            // the drag point. A view at (200,100) with a clip of (10,40,32,32) gives
            // (210,140,32,32). Redraw runs only when the hover state actually changes.
            Rectangle region = new Rectangle(SavedViewRect.Left + SavedClipRegion.Left, SavedViewRect.Top + SavedClipRegion.Top, SavedClipRegion.Width, SavedClipRegion.Height);
            if (region.Contains(e.Point))
            {
                if (_hover != true)
                {
                    _hover = true;
                    Redraw();
                    return;
                }
            }
            else if (_hover == true)
            {
                _hover = false;
                Redraw();
                return;
            }
        }
        /// <summary>
        /// Every slot clears _drag. Only the slot containing the end point offers itself to
        /// DragManager as the acceptor.
        /// </summary>
        private void DragManager_DragEnd(object sender, DragManager.DragEventArgs e)
        {
            _drag = false;
            Rectangle region = new Rectangle(SavedViewRect.Left + SavedClipRegion.Left, SavedViewRect.Top + SavedClipRegion.Top, SavedClipRegion.Width, SavedClipRegion.Height);
            if (region.Contains(e.Point))
            {
                DragManager.AcceptDrag(this);
            }
            if (_hover == true)
            {
                _hover = false;
                Redraw();
            }
        }
        /// <summary>
        /// Mouse releases routed here reset the press and hover state. If a game drag is active and
        /// the point lies strictly inside ClipRegion, so edge pixels don't count, the dragged item
        /// or spell id is stored. A readonly slot only redraws. The game drag is then cancelled,
        /// and any failure doing so is ignored.
        /// </summary>
        public override void ExternalMouseUp(Point pt)
        {
            _hover = false;
            _down = false;
            _downPoint = new Point(-32768, -32768);
            base.ExternalMouseUp(pt);
            if (pt.X > this.ClipRegion.X && pt.X < this.ClipRegion.X + this.ClipRegion.Width && pt.Y > this.ClipRegion.Y && pt.Y < this.ClipRegion.Y + this.ClipRegion.Height && DragHooker.DragHooker.Dragging)
            {
                if (!ActionManager.GetIcon(Hotkey).GetProperty("readonly").Equals("true"))
                {
                    if (DragHooker.DragHooker.DragState == ACDragState.Item)
                    {
                        Guid(DragHooker.DragHooker.DragId);
                    }
                    else if (DragHooker.DragHooker.DragState == ACDragState.Spell)
                    {
                        Spell(DragHooker.DragHooker.DragId);
                    }
                }
                else
                {
                    Redraw();
                }
                try
                {
                    DragHooker.DragHooker.CancelDrag();
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Coordinates here are relative to the image stack, so bounds are 0 to width and 0 to
        /// height. MouseOver only matters during a game drag. A MouseUp inside stores the dragged
        /// id, cancels the drag and drops the hover overlay.
        /// </summary>
        private void _MouseEvent(object sender, ControlMouseEventArgs e)
        {
            if (e.EventType == ControlMouseEventArgs.MouseEventType.MouseOver)
            {
                if (DragHooker.DragHooker.Dragging)
                {
                    if (e.X >= 0 && e.X < this.ClipRegion.Width && e.Y >= 0 && e.Y < this.ClipRegion.Height)
                    {
                        _hover = true;
                        Redraw();
                        return;
                    }
                    else if (_hover == true)
                    {
                        _hover = false;
                        Redraw();
                        return;
                    }
                }
            }
            else if (e.EventType == ControlMouseEventArgs.MouseEventType.MouseUp)
            {
                if (e.X >= 0 && e.X < this.ClipRegion.Width && e.Y >= 0 && e.Y < this.ClipRegion.Height && DragHooker.DragHooker.Dragging)
                {
                    if (!ActionManager.GetIcon(Hotkey).GetProperty("readonly").Equals("true"))
                    {
                        if (DragHooker.DragHooker.DragState == ACDragState.Item)
                        {
                            Guid(DragHooker.DragHooker.DragId);
                        }
                        if (DragHooker.DragHooker.DragState == ACDragState.Spell)
                        {
                            Spell(DragHooker.DragHooker.DragId);
                        }
                    }
                    else
                    {
                        Redraw();
                    }
                    try
                    {
                        DragHooker.DragHooker.CancelDrag();
                    }
                    catch (Exception) { }
                    this._hover = false;
                    this.Redraw();
                }
            }
        }
        /// <summary>
        /// The press is recorded before forwarding, so a later MouseMove can start a drag and
        /// MouseUp can raise Click.
        /// </summary>
        public override void MouseDown(Point pt)
        {
            _down = true;
            _downPoint = pt;
            base.MouseDown(pt);

            _img.MouseDown(pt);
        }
        /// <summary>
        /// Click fires before the state is reset, and only if _down survived since the press.
        /// </summary>
        public override void MouseUp(Point pt, Point orig)
        {
            if (_down) FireClick();
            _down = false;
            _downPoint = new Point(-32768, -32768);
            base.MouseUp(pt, orig);
            _img.MouseUp(pt, orig);
        }
        /// <summary>
        /// While pressed, the first move inside the bounds starts a DragManager drag of the current
        /// action. This is skipped for an empty or readonly action. Later moves inside hide the
        /// drag visual and moves outside show it, so the dragged icon appears only once the cursor
        /// leaves the slot.
        /// </summary>
        public override void MouseMove(Point pt)
        {
            if (_down)
            {
                if (pt.X > this.ClipRegion.X && pt.X < this.ClipRegion.X + this.ClipRegion.Width && pt.Y > this.ClipRegion.Y && pt.Y < this.ClipRegion.Y + this.ClipRegion.Height)
                {
                    if (!_drag)
                    {
                        IActionIcon i = ActionManager.GetIcon(Hotkey);
                        if (i != null && i.GetType() != typeof(EmptyActionIcon))
                        {
                            if (ActionManager.GetIcon(Hotkey).GetProperty("readonly").Equals("true")) { return; }
                            _drag = true;
                            DragManager.InitDrag(this, i);
                        }
                    }
                    else
                    {
                        DragManager.SetDragVisibility(false);
                    }
                }
                else
                {
                    DragManager.SetDragVisibility(true);
                }
            }
            base.MouseMove(pt);
            _img.MouseMove(pt);
        }
        public override void MouseWheel(Point pt, int amt)
        {
            base.MouseWheel(pt, amt);
            _img.MouseWheel(pt, amt);
        }
        private void FireClick()
        {
            if (Click != null) Click(this, new EventArgs());
        }

        /// <summary>
        /// Rebuilds the layers in order: frame (highlighted or plain), the action's own rendering,
        /// then the hover overlay, and finally invalidates. The label is hidden for a null or empty
        /// action. The tooltip is replaced each time; if RenderTooltip throws, _tt stays null.
        /// </summary>
        public void Redraw()
        {
            _img.Clear();
            if (_hl)
                _img.Add(new Rectangle(0, 0, 32, 32), imgSlotHL.Clone());
            else
                _img.Add(new Rectangle(0, 0, 32, 32), imgSlot.Clone());

            IActionIcon i = ActionManager.GetIcon(Hotkey);
            if (i != null)
            {
                if (i.GetType() == typeof(EmptyActionIcon))
                {
                    _txt.Visible = false;
                }
                else
                {
                    _txt.Visible = true;
                }
                i.Render(_img);
                if (_tt != null)
                {
                    TooltipSystem.RemoveTooltip(_tt);
                    _tt = null;
                }
                try
                {
                    _tt = i.RenderTooltip(this);
                }
                catch (Exception) { }
            }
            else
            {
                _txt.Visible = false;
            }
            if (_hover == true)
            {
                // The hover overlay uses one of two game images, chosen by whether the slot is
                // readonly.
                if (ActionManager.GetIcon(Hotkey).GetProperty("readonly").Equals("true"))
                {
                    _img.Add(new Rectangle(0, 0, 32, 32), new ACImage(0x11F8));
                }
                else
                {
                    _img.Add(new Rectangle(0, 0, 32, 32), new ACImage(0x11F9));
                }
            }
            Invalidate();
        }
        /// <summary>
        /// Stores an EmptyActionIcon instead of removing the entry, so the hotkey keeps an action
        /// object.
        /// </summary>
        public void Clear()
        {
            SetIcon(new EmptyActionIcon());
        }
        /// <summary>
        /// A null icon is turned into EmptyActionIcon. Hover is cleared because this runs at the
        /// end of drops.
        /// </summary>
        public void SetIcon(IActionIcon icon)
        {
            _hover = false;
            if (icon == null)
                icon = new EmptyActionIcon();
            ActionManager.SetIcon(Hotkey, icon);
            Redraw();
        }
        /// <summary>
        /// An id of 0 means nothing is dragged and empties the slot; any other id becomes an
        /// ACItem.
        /// </summary>
        public void Guid(int id)
        {
            if (id == 0)
            {
                SetIcon(new EmptyActionIcon());
            }
            else
                SetIcon(new ACItem(id));
        }
        /// <summary>
        /// An id of 0 empties the slot; any other id becomes an ACSpell.
        /// </summary>
        public void Spell(int id)
        {
            if (id == 0)
            {
                SetIcon(new EmptyActionIcon());
            }
            else
                SetIcon(new ACSpell(id));
        }
        /// <summary>
        /// Font height depends on the key: "=" uses 10, "-" and "`" use 14, and any other key uses
        /// 8. Changing the hotkey switches which ActionManager entry the slot shows, so Redraw
        /// reloads the icon.
        /// </summary>
        public void SetHotkey(string text)
        {
            if (_Hotkey.Equals(text)) { return; } //No changes need to be made

            if (text.Equals("="))
            {
                _txt.FontHeight = 10;
            }
            else if (text.Equals("-") || text.Equals("`"))
            {
                _txt.FontHeight = 14;
            }
            else
                _txt.FontHeight = 8;
            _Hotkey = text;
            _txt.Text = text;
            Redraw();
        }

        /// <summary>
        /// The slot area is cleared to transparent and clipped. The image is drawn before the label
        /// so text sits on top. The clip is popped in finally, so a failing child draw still leaves
        /// the target's clip stack balanced.
        /// </summary>
        public override void DrawNow(DxTexture iSavedTarget)
        {
            base.DrawNow(iSavedTarget);
            iSavedTarget.Fill(base.SavedClipRegion, Color.Transparent);
            iSavedTarget.PushClipRect(base.SavedClipRegion);
            try
            {
                this._img.CanDraw = true;
                this._img.DrawNow(iSavedTarget);
                this._txt.CanDraw = true;
                this._txt.DrawNow(iSavedTarget);
            }
            finally
            {
                iSavedTarget.PopClipRect();
            }
        }
    }
    public enum ACDragType
    {
        None,
        ACItem,
        ACSpell,
        Meta
    }
}
