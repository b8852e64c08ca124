/*
 * Declares delegate types for using an action icon and page-switch events.
 */
using System;
using VirindiViewService.Controls;

namespace Defective
{
    public delegate bool UseActionDelegate(IActionIcon Action);

    public delegate void PageSwitchEventHandler(object sender, PageSwitchEventArgs e);
}
