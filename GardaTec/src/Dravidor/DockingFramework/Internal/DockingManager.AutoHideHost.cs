/*
 * Holds four edge tab groups plus main contents and tracks which edge is current in AutoHideSide.
 * An active-tab change in an edge group sets that edge and raises AutoHideChanged, unless the
 * change came from a restore or pin. Two things clear the side to null: a manager-wide active-tab
 * change to a tab outside this host, and applying the auto-hide dock context. Edge sizes start at
 * 200, are read and written per edge, turned into a main-window path by GetLocation and saved as
 * whole numbers. Splits go to the main contents, which are recreated if missing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace Dravidor.DockingFramework.Internal
{
	class AutoHideHost : DockHost
	{
		public DockTabGroup TopGroup { get; }
		public DockTabGroup LeftGroup { get; }
		public DockTabGroup RightGroup { get; }
		public DockTabGroup BottomGroup { get; }

		const double DefaultHostSize = 200;

		public double LeftSize = DefaultHostSize, RightSize = DefaultHostSize, TopSize = DefaultHostSize, BottomSize = DefaultHostSize;

		internal DockLayout.SavedWindowState SavedState;

		public AutoHideHost(DockManager manager) : base(manager, false)
		{
			// Each edge group's dock point names this host, which OnCurrentTabChanging compares
			// against to tell this host's tabs from others.
			TopGroup = new DockTabGroup(manager){ DockPoint = new DockLocation(this, DockContext.AutoHideWindow) };
			LeftGroup = new DockTabGroup(manager) { DockPoint = new DockLocation(this, DockContext.AutoHideWindow) };
			RightGroup = new DockTabGroup(manager) { DockPoint = new DockLocation(this, DockContext.AutoHideWindow) };
			BottomGroup = new DockTabGroup(manager) { DockPoint = new DockLocation(this, DockContext.AutoHideWindow) };
			TopGroup.ActiveTabChanged += _TopTabChanged;
			LeftGroup.ActiveTabChanged += _LeftTabChanged;
			RightGroup.ActiveTabChanged += _RightTabChanged;
			BottomGroup.ActiveTabChanged += _BottomTabChanged;
			Controller.layoutState.ActiveTabChanged += OnCurrentTabChanging;
			MainContents = new DockTabGroup(Controller);
		}

		private void OnCurrentTabChanging(object sender, TabChangedEventArgs e)
		{
			var dockableTab = e.Tab;
			// A null tab or a tab without a group also counts as outside this host and clears the
			// side.
			if (dockableTab?.Group?.DockPoint.Parent != this)
				_SetCurrentAutoHideHost(null, null);
		}

		public Dock? AutoHideSide
		{
			get;
			private set;
		}

		void _SetCurrentAutoHideHost(Dock? value, TabChangedEventArgs args)
		{
			// Restore and pin changes leave AutoHideSide as it is and raise no event.
			if (args != null && (args.Reason == WindowAction.Restore || args.Reason == WindowAction.Pin))
				return;
			AutoHideSide = value;
			// When clearing with no args, the event carries a null tab and the default action.
			AutoHideChanged?.Invoke(this, new AutoHideChangedEventArgs(value, args?.Tab, args != null ? args.Reason : default(WindowAction)));
		}

		public event EventHandler<AutoHideChangedEventArgs> AutoHideChanged;

		internal override void ApplyDockState(DockContext context, DockElement producerElement, DockableTab tab, bool isDragOperation)
		{
			base.ApplyDockState(context, producerElement, tab, isDragOperation);
			if (context == DockContext.AutoHideWindow)
				_SetCurrentAutoHideHost(null, null);
		}

		public DockableObjectLocation GetLocation(DockElement groupOrSplit)
		{
			Dock dockSide;
			double size;
			// Groups are matched by reference. For LeftGroup with LeftSize 200, the result is one
			// auto-hide split step on the left of the main window sized 200; any other element
			// gives null.
			if (TopGroup == groupOrSplit)
			{
				dockSide = Dock.Top;
				size = TopSize;
			}
			else if (BottomGroup == groupOrSplit)
			{
				dockSide = Dock.Bottom;
				size = BottomSize;
			}
			else if (LeftGroup == groupOrSplit)
			{
				dockSide = Dock.Left;
				size = LeftSize;
			}
			else if (RightGroup == groupOrSplit)
			{
				dockSide = Dock.Right;
				size = RightSize;
			}
			else
				return null;

			return new DockableObjectLocation()
			{
				Root = new DockableObjectLocation.MainWindow(),
				Path = new DockableObjectLocation.SplitStep[]
				{
					new DockableObjectLocation.DockSplit(){Orientation = dockSide, ProportionOrSize = size, AutoHide = true},
				}
			};
		}


		void _TopTabChanged(object sender, TabChangedEventArgs e) => _SetCurrentAutoHideHost(Dock.Top, e);
		void _LeftTabChanged(object sender, TabChangedEventArgs e) => _SetCurrentAutoHideHost(Dock.Left, e);
		void _RightTabChanged(object sender, TabChangedEventArgs e) => _SetCurrentAutoHideHost(Dock.Right, e);
		void _BottomTabChanged(object sender, TabChangedEventArgs e) => _SetCurrentAutoHideHost(Dock.Bottom, e);

		public double GetSize(Dock dock)
		{
			switch (dock)
			{
				case Dock.Left:
					return LeftSize;
				case Dock.Right:
					return RightSize;
				case Dock.Top:
					return TopSize;
				case Dock.Bottom:
					return BottomSize;
				default:
					throw new ArgumentException("Invalid orientation: " + dock.ToString());
			}
		}

		public void SetSize(Dock dock, int value)
		{
			// Unlike GetSize, an unrecognised side is ignored rather than thrown on.
			switch (dock)
			{
				case Dock.Left:
					LeftSize = value;
					break;
				case Dock.Right:
					RightSize = value;
					break;
				case Dock.Top:
					TopSize = value;
					break;
				case Dock.Bottom:
					BottomSize = value;
					break;
			}
		}

		public DockTabGroup GetGroup(Dock dock)
		{
			switch (dock)
			{
				case Dock.Left:
					return LeftGroup;
				case Dock.Right:
					return RightGroup;
				case Dock.Top:
					return TopGroup;
				case Dock.Bottom:
					return BottomGroup;
				default:
					throw new ArgumentException("Invalid orientation: " + dock.ToString());
			}
		}

		public override DockLayout.Element BuildLayout(LayoutNameRegistry registry)
		{
			// The int casts drop fractions, so a size of 200.7 is saved as 200.
			return new DockLayout.AutoHideHost()
			{
				TopSize = (int)TopSize,
				LeftSize = (int)LeftSize,
				RightSize = (int)RightSize,
				BottomSize = (int)BottomSize,

				TopDock = TopGroup?.BuildLayout(registry),
				LeftDock = LeftGroup?.BuildLayout(registry),
				RightDock = RightGroup?.BuildLayout(registry),
				BottomDock = BottomGroup?.BuildLayout(registry),
				MainContents = MainContents?.BuildLayout(registry),
				WindowState = Settings?.SaveState()
			};
		}

		protected override IEnumerable<DockElement> GetChildren()
		{
			// Children are yielded main contents first, then top, left, right and bottom.
			if (MainContents != null)
				yield return MainContents;
			if (TopGroup != null)
				yield return TopGroup;
			if (LeftGroup != null)
				yield return LeftGroup;
			if (RightGroup != null)
				yield return RightGroup;
			if (BottomGroup != null)
				yield return BottomGroup;
		}

		internal override T Split2<T>(Dock side, bool dockFirst, T groupToInsert, double groupSize = double.NaN) 
		{
			// An empty tab group is created first if the main contents were cleared, so the split
			// has a target.
			if (MainContents == null)
				MainContents = new DockTabGroup(Controller);
			return MainContents.Split2(side, dockFirst, groupToInsert, groupSize);
		}
	}
}
