using Dravidor.Core.Tools;

namespace Dravidor.DockingFramework.Internal
{
	/// <summary>
	/// One tab of a DockTabGroup: the dockable object it shows and the group it sits in. It is the
	/// tool window that the manager hands back for the object, and the object's Spot while docked.
	/// </summary>
	class DockableTab : NotifyPropertyChangedImpl, IToolWindow
	{
		public IDockableTab Object { get; }
		public DockTabGroup Group { get; private set; }

		/// <summary>
		/// The state last given to the tab by its group (selected, deselected, closed...).
		/// </summary>
		public DockPosition SelectionState { get; private set; }

		/// <summary>
		/// The presenter that shows the tab's control; a new presenter takes it over from the old one.
		/// </summary>
		public IReplaceable OwnerSlot { get; set; }

		bool _IsGloballyActive;
		/// <summary>
		/// Set on the one tab of the whole manager that is active.
		/// </summary>
		public bool IsGloballyActive
		{
			get => _IsGloballyActive;
			set
			{
				_IsGloballyActive = value;
				OnPropertyChanged(nameof(IsGloballyActive));
			}
		}

		public bool IsPinned => SelectionState.IsPinnedOrLocked;

		public DockableTab(DockTabGroup group, IDockableTab obj)
		{
			Group = group;
			Object = obj;
			obj.Spot = this;
		}

		/// <summary>
		/// Records the tab's new state and tells its object. A closed tab then gives up the object's
		/// spot; the object still sees it while it handles the close.
		/// </summary>
		public void SelectTab(DockPosition state)
		{
			SelectionState = state;
			OnPropertyChanged(nameof(SelectionState));
			NotifyDockAction(state);
		}

		/// <summary>
		/// Passes a dock action to the tab's object without changing the tab's state, as when the
		/// whole layout is dropped.
		/// </summary>
		public void NotifyDockAction(DockPosition state)
		{
			Object?.OnDockAction(state);
			if (state.State == LoadStage.Linking && Object?.Spot == this)
				Object.Spot = null;
		}

		internal void MoveToGroup(DockTabGroup group)
		{
			Group = group;
			if (Object != null && Object.Spot == null)
				Object.Spot = this;
			OnPropertyChanged(nameof(Group));
		}

		public bool TryShow(VisibilityMode mode = VisibilityMode.Visible)
		{
			var group = Group;
			if (group == null || group.FindTabIndex(this) == null)
				return false;
			group.ActivateTab(this, WindowAction.Open, mode);
			return true;
		}

		/// <summary>
		/// Closes the tab (its callers close documents and tool windows with it); false when it is
		/// not docked or its object refused to close.
		/// </summary>
		public bool IsVisible() => Group?.CloseTab(this) ?? false;

		public void Close() => IsVisible();

		public SimpleToolWindowState State
		{
			get
			{
				if (Group == null || Group.FindTabIndex(this) == null)
					return SimpleToolWindowState.Closed;
				return Group.ActiveTab == this ? SimpleToolWindowState.ActiveTab : SimpleToolWindowState.InactiveTab;
			}
		}

		public DockableObjectLocation GetLocation(bool update) => Group?.GetObjectLocation(update);

		public override string ToString() => Object?.TabText ?? base.ToString();
	}
}
