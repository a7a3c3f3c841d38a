/*
 * Models a docking layout as a tree of elements, where each element knows its place through a
 * DockLocation holding its parent and context. Elements walk their children depth-first to find a
 * typed element, the tabs, or all descendants. Splitting swaps an element in its parent for a new
 * DockSplit, then puts the element and the new component on either side according to the dock
 * side. A host is the root of such a tree: it registers with the manager when built, holds one
 * main child, and keeps a title and window bounds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dravidor.Core.Tools;
using Dravidor.DockingFramework;
using Dravidor.DockingFramework.Internal;

abstract class DockElement : NotifyPropertyChangedImpl, IDockable
{
	public readonly DockManager Controller;
	protected DockElement(DockManager controller)
	{
		if (controller == null) throw new ArgumentNullException(nameof(controller));
		Controller = controller;
	}

	DockLocation _DockPoint;
	public DockLocation DockPoint
	{
		get => _DockPoint;
		internal set
		{
			// An unchanged location raises neither the property notification nor the
			// OnDockPointChanged hook.
			if (_DockPoint.Equals(value))
				return;
			_DockPoint = value;
			OnPropertyChanged(nameof(DockPoint));
			OnDockPointChanged();
		}
	}

	protected virtual void OnDockPointChanged()
	{
	}

	protected abstract IEnumerable<DockElement> GetChildren();
	public abstract Dravidor.DockingFramework.DockLayout.Element BuildLayout(LayoutNameRegistry names);
	internal string displayName;
	public override string ToString() => displayName ?? base.ToString();
	public bool IsDocument => DockPoint.Context == DockContext.Document;

	internal virtual void ApplyDockState(DockContext context, DockElement controller, DockableTab leaf, bool sizeChanged)
	{
	}

	internal virtual bool ReplaceChild(DockElement prev, DockElement next) => false;

	/// <summary>
	/// Pre-order search: this element matches first, then the first match among children in order,
	/// else null.
	/// </summary>
	public T FindElement<T>() where T : class
	{
		if (this is T self)
			return self;
		foreach (var child in GetChildren())
		{
			var ancestor = child.FindElement<T>();
			if (ancestor != null)
				return ancestor;
		}

		return null;
	}

	public virtual IEnumerable<DockableTab> GetTabs()
	{
		foreach (var child in GetChildren())
			foreach (var tab in child.GetTabs())
				yield return tab;
	}

	/// <summary>
	/// Yields each child before its own descendants, and never this element itself.
	/// </summary>
	public IEnumerable<DockElement> GetDescendants()
	{
		foreach (var child in GetChildren())
		{
			yield return child;
			foreach (var nested in child.GetDescendants())
				yield return nested;
		}
	}

	internal virtual T Split2<T>(Dock position, bool insertAsSplit, T component, double splitFactor = double.NaN) where T : DockElement
	{
		DockSplitMode mode;
		// A split mode is chosen only for panels inserted as a split: Left/Top gives DockFirst and
		// Right/Bottom gives DockSecond; every other case uses DockNone.
		if (DockPoint.Context == DockContext.Panel && insertAsSplit)
			mode = (position == Dock.Left || position == Dock.Top) ? DockSplitMode.DockFirst : DockSplitMode.DockSecond;
		else
			mode = DockSplitMode.DockNone;
		var orientation = (position == Dock.Left || position == Dock.Right) ? Orientation.Horizontal : Orientation.Vertical;
		if (double.IsNaN(splitFactor))
			splitFactor = (mode == DockSplitMode.DockNone) ? 0.5 : Controller.AutoHideDelayMs;
		// For Right/Bottom with DockNone the factor is mirrored, so a default 0.5 stays 0.5 but a
		// passed 0.3 becomes 0.7, matching this element being placed first.
		if (position == Dock.Right || position == Dock.Bottom)
		{
			if (mode == DockSplitMode.DockNone)
				splitFactor = 1 - splitFactor;
		}

		var splitter = new DockSplit(Controller, orientation, mode, splitFactor);

		// The swap must happen before the children are set; afterwards this element's parent would
		// be the splitter and the lookup would hit the wrong node. It throws when there is no
		// parent or the parent does not hold this element.
		if (DockPoint.Parent?.ReplaceChild(this, splitter) != true)
			throw new Exception("Failed to split " + ToString());

		component.Invalidate();

		// Right/Bottom puts this element first and the component second; Left/Top reverses them.
		if (position == Dock.Right || position == Dock.Bottom)
		{
			splitter.FirstChild = this;
			splitter.SecondChild = component;
		}
		else
		{
			splitter.FirstChild = component;
			splitter.SecondChild = this;
		}

		return component;
	}

	/// <summary>
	/// Asks the parent to reapply its dock state for this element with sizeChanged set; does
	/// nothing without a parent.
	/// </summary>
	public void Invalidate() => DockPoint.Parent?.ApplyDockState(DockPoint.Context, this, null, true);
	internal virtual DockElement FindDockTarget(Dock position, bool insertAsSplit) => null;

	internal virtual DockTabGroup GetTabGroup() => null;
}

abstract class DockHost : DockElement
{
	private readonly bool _IsDocument;
	public ContainerWindowInfo Settings;
	string _Title;
	protected int lockCount;
	public bool IsDocumentHost => _IsDocument;
	protected DockHost(DockManager controller, bool isDocument) : base(controller)
	{
		_IsDocument = isDocument;
		controller.RegisterContainer(this);
	}
	public string Title
	{
		get => _Title;
		set
		{
			_Title = value;
			OnPropertyChanged(nameof(Title));
		}
	}

	public event EventHandler StateChanged;
	public void RaiseStateChanged()
	{
		// Tabs are notified only while lockCount is zero, but StateChanged is raised every time.
		if (lockCount == 0)
			foreach (var tab in GetTabs())
				tab.Object?.OnDockAction(new DockPosition(LoadStage.Linking));
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	DockElement _MainContents;
	public DockElement MainContents
	{
		get => _MainContents;
		set
		{
			// The old child is detached by clearing its location before the new child gets this
			// host as parent, in Document or Panel context by the host flag.
			if (_MainContents != null)
				_MainContents.DockPoint = default(DockLocation);

			_MainContents = value;
			OnPropertyChanged(nameof(MainContents));

			if (_MainContents != null)
			{
				_MainContents.DockPoint = new DockLocation(this, IsDocumentHost ? DockContext.Document : DockContext.Panel);
				Title = (FindElement<DockTabGroup>()?.ActiveTab?.Object?.LongNameForTitle) ?? "Auxiliary dock host";
			}
		}
	}

	internal override bool ReplaceChild(DockElement prev, DockElement next)
	{
		// Only the main child can be replaced; anything else falls to the base and returns false,
		// which makes Split2 throw.
		if (ReferenceEquals(prev, MainContents))
		{
			MainContents = next;
			return true;
		}

		return base.ReplaceChild(prev, next);
	}

	protected override IEnumerable<DockElement> GetChildren()
	{
		if (MainContents != null)
			yield return MainContents;
	}

	public void UpdateTitle(DockableTab tab) => Title = tab.Object?.LongNameForTitle ?? "Auxiliary element host";
	internal override DockElement FindDockTarget(Dock position, bool insertAsSplit) => MainContents?.FindDockTarget(position, insertAsSplit);
	internal override DockTabGroup GetTabGroup() => MainContents?.GetTabGroup();
	double _Top, _Left, _Width, _Height;
	/// <summary>
	/// These bounds raise a notification on every set, even with an equal value.
	/// </summary>
	public double Top { get => _Top; set { _Top = value; OnPropertyChanged(nameof(Top)); } }
	public double Left { get => _Left; set { _Left = value; OnPropertyChanged(nameof(Left)); } }
	public double Width { get => _Width; set { _Width = value; OnPropertyChanged(nameof(Width)); } }
	public double Height { get => _Height; set { _Height = value; OnPropertyChanged(nameof(Height)); } }
}
