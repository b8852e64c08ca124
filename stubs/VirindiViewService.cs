// Stand-in for Virindi View Service (VVS), the HUD renderer, which can't be had here. It draws nothing: it keeps
// what each view holds (controls and their rects, each image stack's images, texts, tooltips, window buttons)
// for the host to print, and hands the host's mouse to the control under the pointer, in view coordinates.
// Only the members Defective calls, plus what the host needs to read and drive it.
using System;
using System.Collections.Generic;
using System.Drawing;
using VirindiViewService.Controls;

namespace VirindiViewService
{
    public class ACImage : IDisposable
    {
        public enum eACIconHighlight { None }

        private readonly string _what;

        private ACImage(string what) { _what = what; }
        public ACImage(Bitmap bitmap) : this("bitmap " + bitmap.Width + "x" + bitmap.Height) { }
        public ACImage(int portal) : this("portal 0x" + portal.ToString("X")) { }
        public ACImage(int portal, eACIconHighlight highlight, int unused) : this("portal 0x" + portal.ToString("X") + " highlight " + (int)highlight) { }
        public ACImage(int portal, Color color) : this("portal 0x" + portal.ToString("X") + " " + color.Name) { }
        public ACImage(Color color) : this("color " + color.Name) { }

        public ACImage Clone() { return new ACImage(_what); }
        /// <summary>
        /// Draws nothing in this stub, unlike VVS, which paints the image into the target
        /// rectangle.
        /// </summary>
        public void Draw(IRenderTarget target, Rectangle rect) { }
        public void Dispose() { }
        public override string ToString() { return _what; }
    }

    public interface IRenderTarget
    {
        void Fill(Rectangle rect, Color color);
        void BeginRender();
        void EndRender();
    }

    public class DxTexture
    {
        /// <summary>
        /// These three do nothing here; in VVS they paint the texture and change its clip area.
        /// </summary>
        public void Fill(Rectangle rect, Color color) { }
        public void PushClipRect(Rectangle rect) { }
        public void PopClipRect() { }
    }

    public class HudViewDrawStyle { }

    public class DrawOptions { }

    public static class TooltipSystem
    {
        private static readonly List<cTooltipInfo> _tips = new List<cTooltipInfo>();

        public class cTooltipInfo
        {
            internal HudControl Control;
            internal string Text;
        }

        public static cTooltipInfo AssociateTooltip(HudControl control, string text)
        {
            cTooltipInfo tip = new cTooltipInfo { Control = control, Text = text };
            _tips.Add(tip);
            return tip;
        }

        public static void RemoveTooltip(cTooltipInfo tip)
        {
            _tips.Remove(tip);
        }

        // The host's part: the tooltip a control shows, or null.
        public static string TextOf(HudControl control)
        {
            cTooltipInfo tip = _tips.FindLast(t => t.Control == control);
            return tip == null ? null : tip.Text;
        }

        internal static void Reset() { _tips.Clear(); }
    }

    public class HudView : IDisposable
    {
        // The views that are open, oldest first.
        public static readonly List<HudView> Views = new List<HudView>();
        public static HudControl FocusControl { get; set; }
        private static HudControl _capture;
        private Point _location;

        /// <summary>
        /// The icon is ignored and no window appears, unlike VVS, which shows the view in the game.
        /// </summary>
        public HudView(string title, int width, int height, ACImage icon)
        {
            Title = title;
            Width = width;
            Height = height;
            Visible = true;
            Controls = new ControlGroup(this);
            Views.Add(this);
        }

        public string Title { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public ControlGroup Controls { get; private set; }
        public List<cUserWindowButton> Buttons { get; } = new List<cUserWindowButton>();
        public bool Visible { get; set; }
        public bool GhostStickyRight { get; set; }
        public bool GhostStickyBottom { get; set; }
        public bool UserAlphaChangeable { get; set; }
        public bool UserClickThroughable { get; set; }
        public bool UserResizeable { get; set; }
        public Rectangle Rect { get { return new Rectangle(_location, new Size(Width, Height)); } }

        public Point Location
        {
            get { return _location; }
            set
            {
                _location = value;
                HudFixedLayout layout = Controls.HeadControl as HudFixedLayout;
                if (layout != null) layout.Place();
            }
        }

        /// <summary>
        /// Both images and the position are ignored here; VVS draws the button with them.
        /// </summary>
        public cUserWindowButton CreateWindowButton(ACImage image, ACImage hover, int position)
        {
            cUserWindowButton button = new cUserWindowButton();
            Buttons.Add(button);
            return button;
        }

        /// <summary>
        /// Empty here; VVS restores the user's saved settings for the view.
        /// </summary>
        public void LoadUserSettings() { }

        public void Dispose()
        {
            if (Views.Remove(this) && Controls.HeadControl != null) Controls.HeadControl.Dispose();
        }

        internal static void Reset()
        {
            Views.Clear();
            FocusControl = null;
            _capture = null;
            TooltipSystem.Reset();
        }

        // The host's part: a mouse message (0x0200 move, 0x0201 left down, 0x0202 left up) at a screen point
        // goes to the control that took the button down, else to the control under the pointer.
        public static void Mouse(int msg, Point screen)
        {
            HudControl under = null;
            for (int i = Views.Count - 1; i >= 0 && under == null; i--)
            {
                HudFixedLayout layout = Views[i].Controls.HeadControl as HudFixedLayout;
                if (Views[i].Visible && layout != null && Views[i].Rect.Contains(screen))
                    under = layout.ControlAt(new Point(screen.X - Views[i]._location.X, screen.Y - Views[i]._location.Y));
            }
            HudControl target = _capture ?? under;
            if (target == null) return;
            Point pt = new Point(screen.X - target.SavedViewRect.X, screen.Y - target.SavedViewRect.Y);
            if (msg == 0x0200) target.MouseMove(pt);
            else if (msg == 0x0201)
            {
                _capture = target;
                target.MouseDown(pt);
            }
            else if (msg == 0x0202)
            {
                _capture = null;
                if (target == under) target.MouseUp(pt, pt);
                else target.ExternalMouseUp(pt);
            }
        }

        public class ControlGroup
        {
            private readonly HudView _view;
            private HudControl _head;

            internal ControlGroup(HudView view) { _view = view; }

            public HudControl HeadControl
            {
                get { return _head; }
                set
                {
                    _head = value;
                    HudFixedLayout layout = value as HudFixedLayout;
                    if (layout != null) layout.View = _view;
                }
            }
        }

        public class cUserWindowButton
        {
            public string FriendlyName { get; set; }
            public bool ShowInBar { get; set; }
            public bool ShowInMenu { get; set; }
            public event EventHandler Hit;

            // The host's part: a click on the button.
            public void Click()
            {
                if (Hit != null) Hit(this, EventArgs.Empty);
            }
        }
    }
}

namespace VirindiViewService.Controls
{
    public class HudControl : IDisposable
    {
        public HudControl() { Visible = true; }

        public Rectangle ClipRegion { get; private set; }
        public Rectangle SavedClipRegion { get; private set; }
        public Rectangle SavedViewRect { get; private set; }
        public bool CanDraw { get; set; }
        public bool Visible { get; set; }

        public virtual void SetClipRegion(Rectangle clip, HudViewDrawStyle style, DrawOptions options, Rectangle viewRect)
        {
            ClipRegion = clip;
            SavedClipRegion = clip;
            SavedViewRect = viewRect;
        }

        public virtual void MouseDown(Point pt) { }
        public virtual void MouseUp(Point pt, Point orig) { }
        public virtual void MouseMove(Point pt) { }
        public virtual void MouseWheel(Point pt, int amount) { }
        public virtual void ExternalMouseUp(Point pt) { }
        public virtual void DrawNow(DxTexture target) { }
        /// <summary>
        /// Does nothing here, unlike VVS, where it marks the control for redrawing.
        /// </summary>
        public void Invalidate() { }

        // A control out of its view has no place on the screen.
        public virtual void Dispose()
        {
            SetClipRegion(Rectangle.Empty, null, null, Rectangle.Empty);
        }
    }

    public class ControlMouseEventArgs : EventArgs
    {
        public enum MouseEventType { MouseOver, MouseUp }

        public ControlMouseEventArgs(MouseEventType type, int x, int y)
        {
            EventType = type;
            X = x;
            Y = y;
        }

        public MouseEventType EventType { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
    }

    public class HudImageStack : HudControl
    {
        public List<ACImage> Images { get; } = new List<ACImage>();
        public event EventHandler<ControlMouseEventArgs> MouseEvent;

        public void Clear() { Images.Clear(); }
        /// <summary>
        /// The rectangle is ignored here; VVS draws the image in it.
        /// </summary>
        public void Add(Rectangle rect, ACImage image) { Images.Add(image); }
        public override void MouseMove(Point pt) { Raise(ControlMouseEventArgs.MouseEventType.MouseOver, pt); }
        public override void MouseUp(Point pt, Point orig) { Raise(ControlMouseEventArgs.MouseEventType.MouseUp, pt); }

        private void Raise(ControlMouseEventArgs.MouseEventType type, Point pt)
        {
            if (MouseEvent != null) MouseEvent(this, new ControlMouseEventArgs(type, pt.X - ClipRegion.X, pt.Y - ClipRegion.Y));
        }
    }

    public class HudStaticText : HudControl
    {
        public string Text { get; set; }
        public int FontHeight { get; set; }
    }

    public class HudTextBox : HudControl
    {
    }

    public class HudCheckBox : HudControl
    {
        public string Text { get; set; }
        public bool Checked { get; set; }
        public event EventHandler Change;

        public override void MouseUp(Point pt, Point orig)
        {
            Checked = !Checked;
            if (Change != null) Change(this, EventArgs.Empty);
        }
    }

    public class HudButton : HudControl
    {
        public string Text { get; set; }
        public event EventHandler Hit;

        public override void MouseUp(Point pt, Point orig)
        {
            if (Hit != null) Hit(this, EventArgs.Empty);
        }
    }

    public class HudFixedLayout : HudControl
    {
        private readonly Dictionary<HudControl, Rectangle> _rects = new Dictionary<HudControl, Rectangle>();
        internal HudView View;

        public ACImage Image { get; set; }
        public List<HudControl> Children { get; } = new List<HudControl>();

        public void AddControl(HudControl control, Rectangle rect)
        {
            Children.Add(control);
            _rects[control] = rect;
            control.SetClipRegion(rect, null, null, View == null ? Rectangle.Empty : View.Rect);
        }

        internal void Place()
        {
            foreach (HudControl control in Children) control.SetClipRegion(_rects[control], null, null, View.Rect);
        }

        internal HudControl ControlAt(Point pt)
        {
            return Children.FindLast(c => c.Visible && c.ClipRegion.Contains(pt));
        }

        public override void Dispose()
        {
            foreach (HudControl control in Children) control.Dispose();
            base.Dispose();
        }
    }
}
