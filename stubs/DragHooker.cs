// Stand-in for DragHooker, a hook on the game client's drag and drop and its spell bar panel, which can't be
// had here. It holds the game's drag (the host starts one) and whether the spell bar panel may open; each
// change is printed.
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace DragHooker
{
    public enum ACDragState { None, Item, Spell }

    public class DragHooker
    {
        public DragHooker(PluginHost host)
        {
        }

        public static ACDragState DragState { get; private set; }
        public static int DragId { get; private set; }
        public static bool Dragging { get { return DragState != ACDragState.None; } }

        public static void CancelDrag()
        {
            CoreManager.Out.WriteLine("game: drag of {0} {1} cancelled", DragState, DragId);
            EndDrag();
        }

        public static void SBVis(bool visible)
        {
            CoreManager.Out.WriteLine("game: spell bar panel may open: {0}", visible);
        }

        // The host's part: the game starts a drag, or ends it by itself.
        public static void StartDrag(ACDragState state, int id)
        {
            DragState = state;
            DragId = id;
            CoreManager.Out.WriteLine("game: dragging {0} {1}", state, id);
        }

        public static void EndDrag()
        {
            DragState = ACDragState.None;
            DragId = 0;
        }
    }
}
