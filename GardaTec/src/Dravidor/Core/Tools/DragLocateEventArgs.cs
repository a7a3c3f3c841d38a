using System;
using System.Windows;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// Raised by a tree list when the user starts dragging an item: the handler says what the drag
	/// carries (the item itself, a path or a located object) and which drop effects it allows. A
	/// drag nobody gave data to does not start.
	/// </summary>
	public class DragLocateEventArgs : EventArgs
	{
		public DragLocateEventArgs(object draggedItem)
		{
			DraggedItem = draggedItem;
		}

		/// <summary>The item under the pointer when the drag started.</summary>
		public object DraggedItem { get; }

		public object Item => DraggedItem;

		/// <summary>What the drag carries, or null.</summary>
		public object Data { get; private set; }

		public DragDropEffects Effects { get; private set; } = DragDropEffects.Copy;

		public void SetData(object data) => Data = data;

		public void SetEffects(DragDropEffects effects) => Effects = effects;

		/// <summary>The drag carries a path, which a document window can open where it is dropped.</summary>
		public void SetPathForDrag(object path) => Data = path;

		/// <summary>The drag carries a location in a document, for example an outline node's range.</summary>
		public void SetLocatedItem(object location) => Data = location;
	}
}
