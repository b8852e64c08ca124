/*
 * A clickable page number: a click on the control's upper half raises the page and one on its
 * lower half lowers it, wrapping within 1 to 14, and PageSwitched then reports the new page.
 */
using System;
using System.Drawing;
using VirindiViewService;
using VirindiViewService.Controls;

namespace Defective
{
    // The pager: shows the page; a click on its upper half goes a page up, on its lower half a page down.
    public class HudPageSwitch : HudControl
    {
        private HudStaticText _txt;
        private int _page;

        public event PageSwitchEventHandler PageSwitched;

        public HudPageSwitch(int page)
        {
            _txt = new HudStaticText();
            SetPage(page);
        }

        public override void SetClipRegion(Rectangle pClipRegion, HudViewDrawStyle pStyle, DrawOptions pContext, Rectangle pViewRect)
        {
            base.SetClipRegion(pClipRegion, pStyle, pContext, pViewRect);
            // The text is drawn 8 pixels right of and below the control's own corner.
            _txt.SetClipRegion(new Rectangle(pClipRegion.X + 8, pClipRegion.Y + 8, pClipRegion.Width, pClipRegion.Height), pStyle, pContext, pViewRect);
        }

        public override void MouseDown(Point pt)
        {
            base.MouseDown(pt);
            // Split at the middle: with ClipRegion Y 100 and height 40, a click at Y 119 pages up
            // and one at Y 120 pages down.
            if (pt.Y < ClipRegion.Y + ClipRegion.Height / 2)
                PageUp();
            else
                PageDown();
            if (PageSwitched != null) PageSwitched(this, new PageSwitchEventArgs(_page));
        }

        /// <summary>
        /// Takes any number as it is; only PageUp and PageDown keep the 1 to 14 range.
        /// </summary>
        public void SetPage(int page)
        {
            _page = page;
            _txt.Text = page.ToString();
            Invalidate();
        }

        public void PageUp()
        {
            SetPage(_page < 14 ? _page + 1 : 1);
        }

        public void PageDown()
        {
            SetPage(_page > 1 ? _page - 1 : 14);
        }

        public override void DrawNow(DxTexture iSavedTarget)
        {
            base.DrawNow(iSavedTarget);
            _txt.CanDraw = true;
            _txt.DrawNow(iSavedTarget);
        }
    }

    public class PageSwitchEventArgs : EventArgs
    {
        public PageSwitchEventArgs(int page)
        {
            Page = page;
        }

        public int Page { get; private set; }
    }
}
