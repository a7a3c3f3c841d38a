using System;

namespace GardaTec.Terminal;

public partial class TerminalPresenter : KeyRoutingEditorPresenter
{
    private partial class HyperlinkSource : ICustomElementSource
    {
        private partial class LayoutPass : ILayoutPass, IDisposable
        {
            private partial struct LinkSegment
            {
                /// <summary>
                /// Link and Action start empty so a segment describes only a character range until
                /// something is attached to it.
                /// </summary>
                public LinkSegment(int start, int limit)
                {
                    Link = null;
                    Action = null;
                    Start = start;
                    Limit = limit;
                }
            }
        }
    }
}
