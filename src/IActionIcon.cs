/*
 * Contract for an action held in a hotkey slot: string properties such as "readonly", using it,
 * and drawing its icon and tooltip.
 */
using VirindiViewService;
using VirindiViewService.Controls;

namespace Defective
{
    public interface IActionIcon
    {
        int ActionId { get; set; }

        void SetProperty(string key, string value);
        string GetProperty(string key);
        string GetPropertyString();
        string GetExtra();
        bool Use();
        void Render(HudImageStack Target);
        void RenderIcon(IRenderTarget Target);
        TooltipSystem.cTooltipInfo RenderTooltip(HudControl MouseOver);
    }
}
