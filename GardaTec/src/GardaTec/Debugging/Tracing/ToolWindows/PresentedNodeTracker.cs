using System;
using System.Collections.Generic;
using System.Linq;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	/// <summary>
	/// The nodes a list shows now (reported after each layout pass), so that a window refreshes
	/// only the rows that can be seen: while the list is shown, GetAndClearChangedNodes gives
	/// them; while it is hidden, nothing. The callback hears when the set of shown nodes changes.
	/// </summary>
	public class PresentedNodeTracker<T> where T : class
	{
		readonly Action _PresentedNodesChanged;
		HashSet<T> _Presented = new HashSet<T>();
		bool _IsVisible = true;

		public PresentedNodeTracker(Action presentedNodesChanged)
		{
			_PresentedNodesChanged = presentedNodesChanged;
		}

		public void SetVisible(bool isVisible) => _IsVisible = isVisible;

		public void ReportPresentedNodes(T[] nodes)
		{
			var presented = new HashSet<T>(nodes ?? Array.Empty<T>());
			if (presented.SetEquals(_Presented))
				return;
			_Presented = presented;
			_PresentedNodesChanged?.Invoke();
		}

		/// <summary>The nodes shown now, whose rows may have changed since they were drawn; none while the list is hidden.</summary>
		public T[] GetAndClearChangedNodes() => _IsVisible ? _Presented.ToArray() : Array.Empty<T>();
	}
}
