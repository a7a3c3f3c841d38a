/*
 * Provides event-argument types that carry a tab or a dockable object, a shared most-recently-used
 * list of tabs, and a tracker for the single globally active tab. DockMruList keeps each tab at
 * most once, with the most recent at the front. ActiveTabTracker clears IsGloballyActive on the
 * old tab and sets it on the new one before raising ActiveTabChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.DockingFramework.Internal;

internal class TabChangedEventArgs
{
	public readonly DockableTab Tab;
	public readonly WindowAction Reason;

	public TabChangedEventArgs(DockableTab a, WindowAction b)
	{
		Tab = a;
		Reason = b;
	}
}

public class DockableObjectEventArgs : EventArgs
{
	public readonly IDockableTab DockableObject;
	public DockableObjectEventArgs(IDockableTab obj)
	{
		DockableObject = obj;
	}
}

internal class TabEventArgs : EventArgs
{
	public readonly DockableTab Tab;
	public TabEventArgs(DockableTab tab)
	{
		Tab = tab;
	}
}

internal class DockMruList : Dravidor.Core.Tools.NotifyPropertyChangedImpl
{

	/// <summary>
	/// Index 0 holds the tab most recently moved to the front, while AddToMru appends at the end,
	/// so tabs added during a restore stay in load order.
	/// </summary>
	List<DockableTab> m_MRUList = new List<DockableTab>();
	public IEnumerable<DockableTab> MruOrderedTabs => m_MRUList;
	public void AddToMru(DockableTab t)
	{
		// A tab already listed keeps its current position.
		if (!m_MRUList.Contains(t))
			m_MRUList.Add(t);
	}
	/// <summary>
	/// Returns the entry now first in the list, or null when the list is empty; the change
	/// notification is raised even if the tab was not listed.
	/// </summary>
	public DockableTab RemoveFromMru(DockableTab tab)
	{
		m_MRUList.Remove(tab);
		OnPropertyChanged("DocumentsInMRUOrder");
		return m_MRUList.FirstOrDefault();
	}
	/// <summary>
	/// Removing before inserting keeps the tab listed only once; a tab not yet listed is simply
	/// inserted at the front.
	/// </summary>
	public void MoveToMruFront(DockableTab tab)
	{
		m_MRUList.Remove(tab);
		m_MRUList.Insert(0, tab);
		OnPropertyChanged("DocumentsInMRUOrder");
	}

	public void NotifyDocumentActivated(DockableDocument obj)
	{
		DocumentActivated?.Invoke(obj);
	}

	public void ClearMru()
	{
		m_MRUList.Clear();
	}
	public event Action<DockableDocument> DocumentActivated;
}

internal class ActiveTabTracker
{
	public DockableTab ActiveTab { get; private set; }

	/// <summary>
	/// Choosing the current tab again still raises ActiveTabChanged, so listeners get the new
	/// reason, but the IsGloballyActive flags are left untouched.
	/// </summary>
	public void SetActiveTab(DockableTab tab, WindowAction reason)
	{
		if (tab == ActiveTab)
			ActiveTabChanged?.Invoke(this, new TabChangedEventArgs(tab, reason));
		else
		{
			if (ActiveTab != null)
			{
				ActiveTab.IsGloballyActive = false;
				// After losing global activity, a pinned or locked tab is selected again with
				// LoadStage.Resolving.
				if (ActiveTab.SelectionState.IsPinnedOrLocked)
				{
					ActiveTab.SelectTab(new DockPosition(LoadStage.Resolving));
				}
			}

			ActiveTab = tab;
			if (ActiveTab != null)
				ActiveTab.IsGloballyActive = true;
			ActiveTabChanged?.Invoke(this, new TabChangedEventArgs(tab, reason));
		}
	}

	public event EventHandler<TabChangedEventArgs> ActiveTabChanged;
}
