using System.Windows.Controls;

namespace Dravidor.DockingFramework
{
	/// <summary>
	/// Numeric values are explicit, so keep them stable if they are stored or compared as integers.
	/// </summary>
	public enum DockSplitMode
	{
		DockNone = 0,
		DockFirst = 1,
		DockSecond = 2,
	}

	/// <summary>
	/// Closed is zero, so a default-initialized field of this type reads as Closed.
	/// </summary>
	public enum SimpleToolWindowState
	{
		Closed = 0,
		ActiveTab = 1,
		InactiveTab = 2,
	}
}

namespace Dravidor.DockingFramework.Internal
{
	internal enum DockContext
	{
		Document = 0,
		// The main (undocked) context, under the other names the dock code reads it by.
		None = Document,
		Normal = Document,
		Panel = Document,
		ToolWindow = 1,
		AutoHideWindow = 2,
	}

	public interface ITabGroupDocumentWrapper
	{
		bool IsSelected { get; set; }
	}

	/// <summary>
	/// Supplies the tab, edge and grip thickness that a dock resize grip works from.
	/// </summary>
	internal interface IDockGripHost
	{
		DockableTab Tab { get; }
		Dock Orientation { get; }
		int ResizeGripSize { get; }
	}
}
