/*
 * Holds the brushes the debugger uses to draw editor elements such as breakpoint and tracepoint
 * glyphs, execution arrows and line highlights.
 */
using System.Windows.Media;

namespace GardaTec.Debugging
{
	/// <summary>
	/// Registers the class under the theme key given in the attribute.
	/// </summary>
	[ViewerTheme(@"Debugger\Elements")]
	public class DebuggerElementsTheme
	{
		public Brush SideBarBackground;
		public Brush BreakpointCircle;
		public Brush TracepointGlyph;
		public Brush ActiveLineArrow;
		public Brush ReplayedLineArrow;
		public Brush TemporaryStopArrow;
		public Brush OtherThreadArrow;
		public Brush ParentFrameArrow;
		public Brush ActiveLineHighlight;
		public Brush ReplayedLineHighlight;
		public Brush TemporaryStopLineHighlight;
		public Brush ParentFrameHighlight;
		public Brush OtherThreadHighlight;
		public Brush LineHighlightBorder;
		public Brush ArrowBorder;
	}
}
