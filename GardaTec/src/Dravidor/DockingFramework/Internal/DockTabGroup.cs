/*
 * Manages one group of tabs in the dock tree: their order, the active tab and the events raised
 * when these change. Every change to m_Tabs clears the cached index map and raises Tabs and
 * PlaceholderWhenEmpty notifications. Activation goes through ActivateTab into
 * ActiveTabChangedInternal, which updates the controller's layoutState tracker, reorders the
 * shared MRU list for documents and refreshes host titles. BuildLayout saves the group, LoadLayout
 * rebuilds it through an ITabFactory, and GetObjectLocation describes its place relative to the
 * main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Dravidor.Core.Tools;

namespace Dravidor.DockingFramework.Internal
{
	class DockTabGroup : DockElement
	{
		/// <summary>
		/// Returns a copy, so callers cannot change the group's list; GetTabs returns the live list
		/// instead.
		/// </summary>
		public DockableTab[] Tabs => m_Tabs.ToArray();

		List<DockableTab> m_Tabs = new List<DockableTab>();
		/// <summary>
		/// Tab-to-index cache built lazily by FindTabIndex; each change to m_Tabs sets it to null
		/// so it is never read stale.
		/// </summary>
		Dictionary<DockableTab, int> m_InvertedTabMap;
		public IWindowStateProvider Options;
		public DockableTab ActiveTab { get; private set; }
		public DockMruList MruList => Controller.TabRegistry;
		public TabControlTheme Theme => Controller.Theme.TabControl;

		public DockTabGroup(DockManager manager)
			: base(manager)
		{
			MruList.DocumentActivated += OnDocumentActivated;
		}

		void OnDocumentActivated(DockableDocument doc)
		{
			// Non-document groups ignore the event; only the first tab whose Object is the
			// document is activated.
			if (!IsDocument)
				return;
			foreach (var tab in m_Tabs)
			{
				if (tab.Object == doc)
				{
					ActivateTab(tab, WindowAction.Close, VisibilityMode.Visible);
					return;
				}
			}
		}

		/// <summary>
		/// ActiveTabIndex is a position in m_Tabs, counting tabs that the filter leaves out of the
		/// saved array; -1 means no active tab.
		/// </summary>
		public override DockLayout.Element BuildLayout(LayoutNameRegistry names)
		{
			return new DockLayout.TabGroup
			{
				Tabs = m_Tabs.Select(t => new DockLayout.Tab { Definition = t.Object?.GetDefinition(names), TabText = t.Object?.TabText })
					.Where(t => t.Definition != null)
					.ToArray(),
				ActiveTabIndex = ActiveTab == null ? -1 : m_Tabs.IndexOf(ActiveTab),
				IsGloballyActive = ActiveTab?.IsGloballyActive ?? false,
			};
		}

		public override IEnumerable<DockableTab> GetTabs() => m_Tabs;

		public object PlaceholderWhenEmpty
		{
			get
			{
				// The placeholder is returned only for an empty group in Normal context, when the
				// controller has a Tag and no ancestor is a DockNone split.
				if(m_Tabs.Count != 0 || Controller.Tag == null)
					return null;
				if (DockPoint.Context != DockContext.Normal)
					return null;
				foreach (var p in DockPoint.GetAncestors())
				{
					if (p is DockSplit split && split.Mode == DockSplitMode.DockNone)
						return null;
				}
				return Controller.Tag;
			}
		}

		/// <summary>
		/// A tab group is always a leaf of the dock tree.
		/// </summary>
		protected override IEnumerable<DockElement> GetChildren()
		{
			yield break;
		}

		public event EventHandler<TabChangedEventArgs> ActiveTabChanged;
		public event EventHandler<DockableObjectEventArgs> ActiveObjectChanged;

		/// <summary>
		/// sendEvent is true only when the active tab really changed and picks Parsing over Loading
		/// for visible activations, while any other scope uses Done. A null tab still raises
		/// ActiveTabChanged and, when visible, updates the global tracker.
		/// </summary>
		void ActiveTabChangedInternal(DockableTab t, WindowAction change, bool sendEvent, VisibilityMode scope)
		{
			ActiveTabChanged?.Invoke(this, new TabChangedEventArgs(t, change));
			if (scope == VisibilityMode.Visible)
				Controller.layoutState.SetActiveTab(t, change);
			if (t?.Object != null)
			{
				t.SelectTab(new DockPosition(scope != VisibilityMode.Visible
					? LoadStage.Done
					: (sendEvent ? LoadStage.Parsing : LoadStage.Loading)));
				if (t.Object is DockableDocument && IsDocument)
					MruList?.MoveToMruFront(t);
				// Visible activations update the active object except those made with
				// WindowAction.Open.
				if (scope == VisibilityMode.Visible && change != WindowAction.Open)
					RaiseActiveObjectChanged(t);

				// Every DockHost ancestor gets its title updated, not only the nearest one.
				foreach(var element in DockPoint.GetAncestors())
					if(element is DockHost host)
						host.UpdateTitle(t);
			}
		}
		
		/// <summary>
		/// A null object adds nothing. Default scope becomes Hidden when the group has no active
		/// tab, so the first tab added is activated; otherwise Default adds without activating.
		/// </summary>
		public DockableTab AddTab(IDockableTab obj, VisibilityMode scope = VisibilityMode.Visible)
		{
			if (obj == null)
				return null;
			var newTab = new DockableTab(this, obj);
			m_Tabs.Add(newTab);
			m_InvertedTabMap = null;
			if (ActiveTab == null && scope == VisibilityMode.Default)
				scope = VisibilityMode.Hidden;

			if (scope != VisibilityMode.Default)
				ActivateTab(newTab, WindowAction.Float, scope);
			OnPropertyChanged("Tabs");
			OnPropertyChanged("PlaceholderWhenEmpty");
			return newTab;
		}
		int GetTabIndex(DockableTab tab)
		{
			for (int i = 0; i < m_Tabs.Count; i++)
				if (m_Tabs[i] == tab)
					return i;
			return -1;
		}

		public bool CloseTab(DockableTab tab) => TryCloseTab(tab, null);
		/// <summary>
		/// When moving to another group, CanClose is not consulted, the tab is not selected with
		/// Linking, and it is appended to the target group at the end. Any exception is reported
		/// and yields false, as do an unknown tab or a refused close.
		/// </summary>
		internal bool TryCloseTab(DockableTab tab, DockTabGroup newGroupIfMoving)
		{
			try
			{
				if (newGroupIfMoving != null || tab.Object.CanClose())
				{
					var tabIndex = GetTabIndex(tab);
					if (tabIndex >= 0)
					{
						DockableTab newActiveTab = null;
						m_Tabs.RemoveAt(tabIndex);
						m_InvertedTabMap = null;

						// The successor is the next MRU entry for a document in a document group,
						// otherwise the tab now at the same index, otherwise the last tab. For
						// A,B,C: closing active B picks C; closing active C picks B, since index 2
						// is out of range.
						if (ActiveTab == tab)
						{
							if(tab.Object is DockableDocument && MruList != null && IsDocument)
								newActiveTab = MruList.RemoveFromMru(tab);
							if(newActiveTab == null)
								newActiveTab = m_Tabs.TryGet(tabIndex) ?? m_Tabs.LastOrDefault();
						}
						OnPropertyChanged("Tabs");
						OnPropertyChanged("PlaceholderWhenEmpty");
						if(newGroupIfMoving == null)
							tab.SelectTab(new DockPosition(LoadStage.Linking));
						DockPoint.Parent?.ApplyDockState(DockPoint.Context, this, tab, m_Tabs.Count == 0);
						Controller.ScheduleDropTargetUpdate(DockPoint.Context, this, tab, m_Tabs.Count == 0);

						// When the MRU successor sits in another group, this group still activates
						// its own neighbour so the removed tab does not stay its ActiveTab.
						if (newActiveTab?.Group != null && newActiveTab.Group != this)
						{
							var newTabInGroup = m_Tabs.TryGet(tabIndex) ?? m_Tabs.LastOrDefault();
							if(newTabInGroup != null)
								ActivateTab(newTabInGroup, WindowAction.Dock, VisibilityMode.Visible);
						}

						newActiveTab?.Group?.ActivateTab(newActiveTab, WindowAction.Restore, VisibilityMode.Visible);
						// An empty group clears its active tab by activating null.
						if (m_Tabs.Count == 0)
							ActivateTab(null, WindowAction.Restore, VisibilityMode.Visible);
						newGroupIfMoving?.InsertTabs(-1, new[] { tab}, tab);
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Controller.ReportError(ex, "failed to close tab");
			}
			return false;
		}

		internal void RaiseTabsChanged(DockableTab tab)
		{
			TabsChanged?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler TabsChanged;

		/// <summary>
		/// Only a real change deselects the old tab with LoadStage.Compiling and raises the
		/// ActiveTab notification; ActiveTabChangedInternal runs in both cases. Errors are
		/// reported, not thrown.
		/// </summary>
		public void ActivateTab(DockableTab newTab, WindowAction change, VisibilityMode scope = VisibilityMode.Visible)
		{
			try
			{
				bool wasChanged = false;

				if (newTab != ActiveTab)
				{
					ActiveTab?.SelectTab(new DockPosition(LoadStage.Compiling));
					ActiveTab = newTab;
					OnPropertyChanged("ActiveTab");
					wasChanged = true;
				}
				ActiveTabChangedInternal( newTab, change, wasChanged, scope);
			}
			catch (Exception ex)
			{
				Controller.ReportError(ex, "failed to activate tab");
			}
		}


		/// <summary>
		/// iSecond is a position after the removal: moving 0 to 2 in A,B,C,D gives B,C,A,D. An
		/// unknown iFirst does nothing; an iSecond past the end throws, and the error is reported.
		/// </summary>
		internal void MoveTab(int iFirst, int iSecond, bool sendEvent)
		{
			try
			{
				if (iFirst == iSecond)
					return;
				var tab1 = m_Tabs.TryGet(iFirst);
				if (tab1 == null)
					return;
				m_Tabs.RemoveAt(iFirst);

				m_Tabs.Insert(iSecond, tab1);
				m_InvertedTabMap = null;

				if (sendEvent)
				{
					OnPropertyChanged("Tabs");
					OnPropertyChanged("PlaceholderWhenEmpty");
				}
			}
			catch (Exception ex)
			{
				Controller.ReportError(ex, "failed to move tab");
			}
		}


		/// <summary>
		/// This moves tab1 into tab2's former position rather than exchanging them: for A,B,C,
		/// SwapTabs(A,C) gives B,C,A.
		/// </summary>
		public void SwapTabs(DockableTab tab1, DockableTab tab2)
		{
			try
			{
				if (tab1 == tab2)
					return;
				var i1 = GetTabIndex(tab1);
				var i2 = GetTabIndex(tab2);
				if (i1 < 0 || i2 < 0)
					return;
				MoveTab(i1, i2, true);
			}
			catch (Exception ex)
			{
				Controller.ReportError(ex, "failed to move tab");
			}
		}
		
		/// <summary>
		/// int.MaxValue makes InsertTabs append, and this group's active tab becomes active in the
		/// new group. The list is cleared only after InsertTabs returns, because it iterates this
		/// same list to call MoveToGroup.
		/// </summary>
		public void MoveAllTabsTo(DockTabGroup newGroup)
		{
			newGroup.InsertTabs(int.MaxValue, m_Tabs, ActiveTab);
			m_Tabs.Clear();
			m_InvertedTabMap = null;
			OnPropertyChanged("Tabs");
			OnPropertyChanged("PlaceholderWhenEmpty");
			Invalidate();
			ActivateTab(null, WindowAction.Restore, VisibilityMode.Visible);
		}
		
		internal void InsertTabs(int index, IEnumerable<DockableTab> tabs, DockableTab activeTab)
		{
			// Negative or too large indexes append at the end.
			if (index >= m_Tabs.Count || index < 0)
				index = m_Tabs.Count;
			m_Tabs.InsertRange(index, tabs);
			m_InvertedTabMap = null;
			foreach (var tab in tabs)
				tab.MoveToGroup(this);
			OnPropertyChanged("Tabs");
			OnPropertyChanged("PlaceholderWhenEmpty");
			// With no tab given, the last tab is activated only if the group had no active tab;
			// otherwise the current one is kept.
			if(activeTab == null && ActiveTab == null && m_Tabs.Count > 0)
				activeTab = m_Tabs.LastOrDefault();

			if (activeTab != null)
				ActivateTab(activeTab, WindowAction.Pin, VisibilityMode.Visible);
		}

		/// <summary>
		/// A null or empty layout leaves the group unchanged. Otherwise tabs are closed through
		/// CloseTab, which may refuse, and the list is cleared anyway. The active index is compared
		/// with the number of tabs added so far, so a tab the factory returns null for shifts the
		/// later positions.
		/// </summary>
		public void LoadLayout(DockLayout.TabGroup group, ITabFactory step)
		{
			var tabs = group?.Tabs;
			if (tabs.IsNullOrEmpty())
				return;
			foreach (var tab in m_Tabs.ToArray())
				CloseTab(tab);
			m_Tabs.Clear();
			m_InvertedTabMap = null;
			foreach (var tab in tabs)
			{
				var scope = VisibilityMode.Default;
				if (group.ActiveTabIndex == m_Tabs.Count)
				{
					scope = group.IsGloballyActive ? VisibilityMode.Visible : VisibilityMode.Hidden;
				}
				var obj = step.CreateTab(tab.TabText, tab.Definition);
				if (obj != null)
				{
					var newTab = AddTab(obj, scope);
					if (obj is DockableDocument)
						MruList.AddToMru(newTab);//This will ensure that the document list is properly ordered on restore
				}
			}
		}

		/// <summary>
		/// Groups in any context other than Normal report no tab group.
		/// </summary>
		internal override DockTabGroup GetTabGroup()
		{
			if (DockPoint.Context == DockContext.Normal)
				return this;
			return null;
		}

		internal void RaiseActiveObjectChanged(DockableTab tab)
		{
			ActiveObjectChanged?.Invoke(this, new DockableObjectEventArgs(tab.Object));
		}

		/// <summary>
		/// Climbs from this group, stacking each element, until it reaches a DockHost; popping the
		/// stack then runs from just below the host down to this group. An element in an auto-hide
		/// window returns that host's location at once, and no host at all yields null.
		/// </summary>
		internal DockableObjectLocation GetObjectLocation(bool ignoreTemporarilyRestoredAutohideWindows)
		{
			var stack = new Stack<DockElement>();
			DockElement p = this;
			
			while (p != null)
			{
				if (p.DockPoint.Parent is AutoHideHost host && p.DockPoint.Context == DockContext.AutoHideWindow)
				{
					return host.GetLocation(p);
				}

				if (p is DockHost)
				{
					var path = new List<DockableObjectLocation.SplitStep>();
					int subDepth = 0;
					
					// The flag selects which children count: Normal-context children of DockNone
					// splits, or ToolWindow-context children. Other elements increase subDepth,
					// which is not reset after a step is added.
					foreach (var i in stack)
					{
						bool interesting = false;
						var split = i.DockPoint.Parent as DockSplit;
						if (split != null)
						{
							if (ignoreTemporarilyRestoredAutohideWindows)
								interesting = i.DockPoint.Context == DockContext.Normal && split.Mode == DockSplitMode.DockNone;
							else
								interesting = i.DockPoint.Context == DockContext.ToolWindow;
						}

						if (split != null && interesting)
						{
							var step = new DockableObjectLocation.DockSplit { SubDepth = subDepth, };
							if (i == split.FirstChild)
							{
								// A size is recorded only for an absolute length on the docked
								// side; DockNone records the ratio, and 1 minus it for the second
								// child, or NaN when GetRatio returns null.
								step.Orientation = split.SplitOrientation == Orientation.Horizontal ? Dock.Left : Dock.Top;
								if (split.Mode == DockSplitMode.DockFirst && split.FirstLength.IsAbsolute)
									step.ProportionOrSize = split.FirstLength.Value;
								if (split.Mode == DockSplitMode.DockNone)
									step.ProportionOrSize = split.GetRatio() ?? double.NaN;
							}
							else if (i == split.SecondChild)
							{
								step.Orientation = split.SplitOrientation == Orientation.Horizontal ? Dock.Right : Dock.Bottom;
								if (split.Mode == DockSplitMode.DockSecond && split.SecondLength.IsAbsolute)
									step.ProportionOrSize = split.SecondLength.Value;
								if (split.Mode == DockSplitMode.DockNone)
									step.ProportionOrSize = 1 - split.GetRatio() ?? double.NaN;
							}
							else
								continue;
							path.Add(step);
						}
						else
							subDepth++;
					}
					// A host reached with no split steps gives a Document location.
					if (path.Count == 0)
						path.Add(new DockableObjectLocation.Document());
					return new DockableObjectLocation { Root = new DockableObjectLocation.MainWindow(), Path = path.ToArray() };
				}
				stack.Push(p);
				p = p.DockPoint.Parent;
			}
			return null;
		}
		
		/// <summary>
		/// Returns null for a tab that is not in this group.
		/// </summary>
		internal int? FindTabIndex(DockableTab tab)
		{ 
			if (m_InvertedTabMap == null)
			{
				var map = new Dictionary<DockableTab, int>();
				for (int i = 0; i < m_Tabs.Count; i++)
					map[m_Tabs[i]] = i;
				m_InvertedTabMap = map;
			}
			if (m_InvertedTabMap.TryGetValue(tab, out var index))
				return index;
			return null;
		}
	}
}
