using System;

namespace DravidorDevTools.Editor.Coordinates
{
	/// <summary>
	/// How an editor scrolls to a position it moves the caret to.
	/// </summary>
	[Flags]
	public enum ScrollToFlags
	{
		None = 0,
		/// <summary>Scrolls only when the line is not visible yet.</summary>
		EnsureLineIsVisible = 1,
		/// <summary>Puts the line in the middle of the view.</summary>
		Center = 2,
		/// <summary>Highlights the part of the view that the scroll moved most.</summary>
		HighlightScrolledAreaMost = 4,
		/// <summary>The move is not recorded in the navigation history.</summary>
		NoHistoryRecord = 8,
	}
}
