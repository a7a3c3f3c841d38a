/*
 * Holds saved expansion state for tracepoint tree nodes.
 */
namespace GardaTec.Debugging.Tracing.ToolWindows
{
    public class WorkspaceLevelTracingPreferences
    {
        public Dravidor.Core.Trees.Presentable.ExpandableNodeState[] TracepointNodeState;
    }
}
