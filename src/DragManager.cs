/*
 * Moves an icon across the screen while it is dragged: InitDrag records where the drag began and
 * opens a small view showing the icon, and WindowMessage, given the client's window messages,
 * follows the pointer and ends the drag on left-button release. All state is static, so one drag
 * runs at a time and a new InitDrag closes the old one.
 */
using System;
using System.Drawing;
using Decal.Adapter;
using VirindiViewService;
using VirindiViewService.Controls;

namespace Defective
{
    // Dragging an icon from one slot to another, or off the bar.
    public class DragManager
    {
        public delegate void DragAcceptEventHandler(object sender, DragAcceptEventArgs e);
        public delegate void DragEventHandler(object sender, DragEventArgs e);
        public delegate void DragEndEventHandler(object sender, DragEventArgs e);

        public static event DragAcceptEventHandler DragAccept;
        public static event DragEventHandler DragMove;
        public static event DragEndEventHandler DragEnd;

        public class DragInfo
        {
            public object InitObject;
            public IActionIcon DragObject;
        }

        public class DragAcceptEventArgs : EventArgs
        {
            public object Accept;
            public DragInfo Drag;
        }

        public class DragEventArgs : EventArgs
        {
            public Point Point;
        }

        /// <summary>
        /// Windows message codes for mouse movement and left-button release; every other message is
        /// ignored.
        /// </summary>
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONUP = 0x0202;

        private static DragInfo _drag;
        private static object _accept;
        private static HudView _view;
        /// <summary>
        /// Last pointer position from any mouse message, kept even while no drag is open so that a
        /// new drag's view starts under the pointer.
        /// </summary>
        private static Point _point;

        public void Startup()
        {
        }

        public void Shutdown()
        {
            EndDrag();
            DragAccept = null;
            DragMove = null;
            DragEnd = null;
        }

        public static void InitDrag(object initObject, IActionIcon icon)
        {
            EndDrag();
            _drag = new DragInfo();
            _drag.InitObject = initObject;
            _drag.DragObject = icon;

            // A 32 by 32 untitled view holding one image stack that fills it, into which the icon
            // renders itself.
            _view = new HudView("", 32, 32, null);
            HudFixedLayout layout = new HudFixedLayout();
            _view.Controls.HeadControl = layout;
            HudImageStack img = new HudImageStack();
            layout.AddControl(img, new Rectangle(0, 0, 32, 32));
            icon.Render(img);
            _view.Location = _point;
        }

        public static void SetDragVisibility(bool visible)
        {
            if (_view != null) _view.Visible = visible;
        }

        public static void AcceptDrag(object control)
        {
            _accept = control;
        }

        public static void WindowMessage(WindowMessageEventArgs e)
        {
            if (e.Msg != WM_MOUSEMOVE && e.Msg != WM_LBUTTONUP) return;
            _point = new Point(Misc.LoWord(e.LParam), Misc.HiWord(e.LParam));
            if (_drag == null) return;

            DragEventArgs args = new DragEventArgs();
            args.Point = _point;
            if (e.Msg == WM_MOUSEMOVE)
            {
                _view.Location = _point;
                if (DragMove != null) DragMove(null, args);
                return;
            }

            // DragEnd runs before _accept is read, so a DragEnd handler can still call AcceptDrag
            // to name the drop target; if nothing called it, Accept is null.
            if (DragEnd != null) DragEnd(null, args);
            DragAcceptEventArgs accept = new DragAcceptEventArgs();
            accept.Accept = _accept;
            accept.Drag = _drag;
            if (DragAccept != null) DragAccept(null, accept);
            EndDrag();
        }

        /// <summary>
        /// Works with no drag open, since the view is checked for null; InitDrag and Shutdown rely
        /// on that.
        /// </summary>
        private static void EndDrag()
        {
            if (_view != null) _view.Dispose();
            _view = null;
            _drag = null;
            _accept = null;
        }
    }
}
