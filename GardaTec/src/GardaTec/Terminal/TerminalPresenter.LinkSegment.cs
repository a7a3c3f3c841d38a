using System;

namespace GardaTec.Terminal;

public partial class TerminalPresenter : KeyRoutingEditorPresenter
{
    private partial class HyperlinkSource : ICustomElementSource
    {
        private partial class LayoutPass : ILayoutPass, IDisposable
        {
            /// <summary>
            /// A run of characters [Start, Limit) of a line that is a link: it opens Link (a
            /// parsed location) or runs Action (the exit note's summary).
            /// </summary>
            private partial struct LinkSegment
            {
                public HyperlinkGroupBuilder.ShowableLink Link;
                public System.Action Action;
                public readonly int Start;
                public readonly int Limit;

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
