/*
 * Represents one two-child split in the dock tree. Its mode decides which child has a fixed pixel
 * length and which stretches; in DockNone both children share the space by star ratio. Setting
 * either child detaches the old one and re-points both children, giving the docked side ToolWindow
 * context when the split has none. The split saves mode, orientation and size to the layout and
 * routes dock targets and tab-group lookups toward the undocked child. After a drag out of one
 * child, it replaces itself in its parent with the other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace Dravidor.DockingFramework.Internal
{
	internal class DockSplit : DockElement
	{
		public readonly DockSplitMode Mode;

		public Orientation SplitOrientation => _orientation;

		//Sizes of the first/second child depend on the mode
		GridLength _firstLength, _secondLength;
		DockElement _firstChild, _secondChild;
		readonly Orientation _orientation;

		public TabHeaderTheme Theme => Controller.Theme.TabControl.TabHeaderTheme;

		public override string ToString()
		{
			return string.Format("Split({0}, {1})", Mode, SplitOrientation);
		}

		public DockSplit(DockManager manager, Orientation orientation, DockSplitMode mode, double initialSize) : base(manager)
		{
			Mode = mode;
			_orientation = orientation;
			// Example: DockFirst with 250 gives 250 pixels then 1*. DockNone with 0.3 gives 0.3*
			// and 0.7*, and 1.5 is clamped to 1, leaving 1* and 0*.
			switch (Mode)
			{
				case DockSplitMode.DockFirst:
					FirstLength = new GridLength(initialSize, GridUnitType.Pixel);
					SecondLength = new GridLength(1, GridUnitType.Star);
					break;
				case DockSplitMode.DockSecond:
					FirstLength = new GridLength(1, GridUnitType.Star);
					SecondLength = new GridLength(initialSize, GridUnitType.Pixel);
					break;
				case DockSplitMode.DockNone:
					if (initialSize < 0)
						initialSize = 0;
					if (initialSize > 1)
						initialSize = 1;
					FirstLength = new GridLength(initialSize, GridUnitType.Star);
					SecondLength = new GridLength(1 - initialSize, GridUnitType.Star);
					break;
			}
		}
		
		public double? GetRatio()
		{
			try
			{
				// Only lengths of the same unit give a ratio, e.g. 0.3* and 0.7* give 0.3. A pixel
				// and star mix gives null, as does any exception.
				if (FirstLength.IsStar == SecondLength.IsStar)
					return FirstLength.Value / (FirstLength.Value + SecondLength.Value);
			}
			catch
			{
			}
			return null;
		}

		public double Size
		{
			get
			{
				// A docked mode reports the pixel length of its docked child; DockNone reports the
				// ratio, or 0.5 when none can be computed.
				switch (Mode)
				{
					case DockSplitMode.DockFirst:
						return FirstLength.Value;
					case DockSplitMode.DockSecond:
						return SecondLength.Value;
					default:
						return GetRatio() ?? 0.5;
				}
			}
		}

		public GridLength FirstLength
		{
			get => _firstLength;
			set
			{
				_firstLength = value;
				OnPropertyChanged(nameof(FirstLength));
			}
		}
		public GridLength SecondLength
		{
			get => _secondLength;
			set
			{
				_secondLength = value;
				OnPropertyChanged(nameof(SecondLength));
			}
		}

		public DockElement FirstChild
		{
			get => _firstChild;
			set
			{
				// The old child's dock point is reset before it is dropped; OnDockPointChanged
				// then sets dock points for both current children.
				if (_firstChild != null)
					_firstChild.DockPoint = default;
				_firstChild = value;
				OnPropertyChanged(nameof(FirstChild));
				OnDockPointChanged();
			}
		}

		public DockElement SecondChild
		{
			get => _secondChild;
			set
			{
				if (_secondChild != null)
					_secondChild.DockPoint = default;
				_secondChild = value;
				OnPropertyChanged(nameof(SecondChild));
				OnDockPointChanged();
			}
		}

		public override DockLayout.Element BuildLayout(LayoutNameRegistry registry)
		{
			return new DockLayout.Split()
			{
				Mode = Mode,
				Orientation = SplitOrientation,
				Size = Size,
				FirstContents = FirstChild?.BuildLayout(registry),
				SecondContents = SecondChild?.BuildLayout(registry),
			};
		}

		protected override IEnumerable<DockElement> GetChildren()
		{
			if (FirstChild != null)
				yield return FirstChild;
			if (SecondChild != null)
				yield return SecondChild;
		}

		private DockContext _GetChildContext(DockSplitMode mode)
		{
			// For a DockFirst split with context None, the first child gets ToolWindow and the
			// second gets None. In DockNone neither side matches, so both inherit the split's
			// context.
			bool sameSide = Mode == mode;
			var ctx = DockPoint.Context;
			if (sameSide && ctx == DockContext.None)
				ctx = DockContext.ToolWindow;
			return ctx;
		}

		protected override void OnDockPointChanged()
		{
			base.OnDockPointChanged();
			if (FirstChild != null)
				FirstChild.DockPoint = new DockLocation(this, _GetChildContext(DockSplitMode.DockFirst));
			if (SecondChild != null)
				SecondChild.DockPoint = new DockLocation(this, _GetChildContext(DockSplitMode.DockSecond));
		}

		public DockElement OtherChild
		{
			get
			{
				switch (Mode)
				{
					case DockSplitMode.DockFirst:
						return SecondChild;
					case DockSplitMode.DockSecond:
						return FirstChild;
					default:
						return null;
				}
			}
		}

		public DockElement ModeChild
		{
			get
			{
				switch (Mode)
				{
					case DockSplitMode.DockFirst:
						return FirstChild;
					case DockSplitMode.DockSecond:
						return SecondChild;
					default:
						return null;
				}
			}
		}

		public Dock? DockSide
		{
			get
			{
				switch (Mode)
				{
					case DockSplitMode.DockFirst:
						return (SplitOrientation == Orientation.Horizontal) ? Dock.Left : Dock.Top;
					case DockSplitMode.DockSecond:
						return (SplitOrientation == Orientation.Horizontal) ? Dock.Right : Dock.Bottom;
					default:
						return null;
				}
			}
		}

		internal override bool ReplaceChild(DockElement source, DockElement replacement)
		{
			if (FirstChild == source)
			{
				FirstChild = replacement;
				return true;
			}
			else if (SecondChild == source)
			{
				SecondChild = replacement;
				return true;
			}
			else
				return base.ReplaceChild(source, replacement);
		}

		internal override void ApplyDockState(DockContext context, DockElement producerElement, DockableTab tab, bool isDragOperation)
		{
			base.ApplyDockState(context, producerElement, tab, isDragOperation);
			if (isDragOperation)
			{
				// With the split's context None, a drag from the first child of a DockSecond
				// split, or from the second child of a DockFirst split, skips the collapse below.
				bool dockedChildDetaching = DockPoint.Context == DockContext.None && Mode == DockSplitMode.DockSecond;
				bool nonDockedChildDetaching = DockPoint.Context == DockContext.None && Mode == DockSplitMode.DockFirst;

				DockElement newContents;
				if (producerElement == FirstChild && !dockedChildDetaching)
					newContents = SecondChild;
				else if (producerElement == SecondChild && !nonDockedChildDetaching)
					newContents = FirstChild;
				else
				{
					// Instead of collapsing, the first unpinned tab found has its group raise its
					// active-object change. The loop stops there even if that tab has no group.
					foreach (var otherTab in Controller.EnumerateTabs())
						if (!otherTab.IsPinned)
						{
							var grp = otherTab.Group;
							if (grp != null)
								grp.RaiseActiveObjectChanged(otherTab);
							break;
						}
					return;
				}

				// The surviving child takes this split's place in the parent; with no parent
				// nothing is replaced.
				DockPoint.Parent?.ReplaceChild(this, newContents);
			}
		}

		internal override DockElement FindDockTarget(Dock dock, bool isExternal)
		{
			// An external dock skips past the docked child to the other one, or picks a child by
			// side in DockNone.
			if (isExternal)
			{
				if (Mode != DockSplitMode.DockNone)
					return OtherChild?.FindDockTarget(dock, isExternal);
				return _DockToChildSide(dock);
			}

			//Dock internally

			if (Mode == DockSplitMode.DockNone)
			{
				// A DockNone split with context None offers no internal target.
				if (DockPoint.Context == DockContext.None)
					return null;
				return _DockToChildSide(dock);
			}

			// Docking on the split's own side returns the docked child; other sides recurse into
			// the other child.
			if (DockSide == dock)
				return ModeChild;

			return OtherChild?.FindDockTarget(dock, isExternal);
		}

		DockElement _DockToChildSide(Dock dock)
		{
			// A side across the orientation gives null, e.g. Top on a horizontal split.
			if (SplitOrientation == Orientation.Horizontal)
			{
				if (dock == Dock.Left)
					return FirstChild;
				else if (dock == Dock.Right)
					return SecondChild;
			}
			else if (SplitOrientation == Orientation.Vertical)
			{
				if (dock == Dock.Top)
					return FirstChild;
				else if (dock == Dock.Bottom)
					return SecondChild;
			}
			return null;
		}

		internal override DockTabGroup GetTabGroup()
		{
			// Only splits with context None look for a tab group; DockNone prefers the first
			// child's group.
			if (DockPoint.Context != DockContext.None)
				return null;
			if (Mode == DockSplitMode.DockNone)
				return (FirstChild?.GetTabGroup() ?? SecondChild?.GetTabGroup());
			return OtherChild?.GetTabGroup();
		}

		/// <summary>
		/// Scales the sizes of the children.
		/// </summary>
		/// <param name="factor">Number to multiply the sizes by.</param>
		internal void ScaleAbsolute(double factor)
		{
			// Only the docked child's pixel length scales, e.g. 200 with factor 1.5 becomes 300.
			// Star lengths and DockNone splits stay unchanged.
			if (Mode == DockSplitMode.DockFirst && FirstLength.IsAbsolute)
				FirstLength = new GridLength(FirstLength.Value * factor);
			else if (Mode == DockSplitMode.DockSecond && SecondLength.IsAbsolute)
				SecondLength = new GridLength(SecondLength.Value * factor);
		}
	}
}
