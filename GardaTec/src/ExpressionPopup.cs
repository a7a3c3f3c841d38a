/*
 * Base popup for debugger expressions, forming a chain in which each popup holds at most one
 * child, one nesting level deeper. Opening subscribes to preference changes so the content relays
 * out, and closing unsubscribes and closes the child. A child's Detach calls ChildClosed so the
 * parent drops its reference. ShowContent wraps content in the themed border, remembers any
 * presenter, registers the border with the enclosing surface and opens the popup. GetRootPopup
 * walks down through open children and returns the deepest one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Dravidor.Core.Tools;
using GardaTec.Debugging.Watch;
using DravidorDevTools.Debugging;

public partial class ExpressionPopup : Popup
{
	protected readonly int NestingLevel;
	public readonly DebugExpressionContext Context;
	protected readonly PopupHost2 Host;
	/// <summary>
	/// The one child popup; replaced when another opens and cleared by ChildClosed.
	/// </summary>
	protected ChildPopup ActiveChild;

	/// <summary>
	/// A popup placed at the target, on the host's window; it follows the expression preferences
	/// while it is open and closes its child when it closes.
	/// </summary>
	protected ExpressionPopup(UIElement placementTarget, PopupHost2 host, DebugExpressionContext context, int nestingLevel)
	{
		PlacementTarget = placementTarget;
		Host = host;
		Context = context;
		NestingLevel = nestingLevel;
		Opened += OnOpened;
		Closed += OnClosed;
		PreviewMouseDown += OnPreviewMouseDown;
	}

	void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		// Clicks inside this popup do nothing; an outside click closes the child, unless it is an
		// expanded-node popup still in its grace period.
		if (!e.IsOutsideOf(this))
			return;
		if (ActiveChild != null)
		{
			var cp = ActiveChild as ExpandedNodePopup;
			if (cp != null)
				if (cp.IsWithinGracePeriod())
					return;
			ActiveChild.IsOpen = false;
		}
	}


	protected virtual void Attach()
	{
		Context.PreferenceItem.ValueChanged += UpdateLayout;
	}

	protected virtual void Detach()
	{
		Context.PreferenceItem.ValueChanged -= UpdateLayout;
		if(ActiveChild!=null)
			ActiveChild.IsOpen = false;
	}

	void UpdateLayout(PreferenceHolder<DebuggerExpressionPreferences> item, PreferenceChangedArgs<DebuggerExpressionPreferences> _)
	{
		// Only the top-level popup tells the first node's data model that column visibility
		// changed; every level then requests a layout pass.
		if (NestingLevel == 0)
		{
			var p = ExpressionPresenter;
			if (p != null)
			{
				var v = p.Nodes;
				if (v != null)
					v.FirstOrDefault()?.DataModelProxy?.OnColumnVisibilityChanged();
			}
		}
		ExpressionPresenter?.RequestLayoutPass();
	}

	public FloatingDebugExpressionPresenter ExpressionPresenter { get; private set; }

	protected FloatingDebugExpressionBorder ShowContent(UIElement content)
	{
		FloatingDebugExpressionPresenter p;
		if ((p = content as FloatingDebugExpressionPresenter) != null)
			ExpressionPresenter = p;
		var border = new FloatingDebugExpressionBorder() { Content = content };
		Dravidor.Core.Utils.VisualTreeUtils.FindParentOf<Dravidor.Browser.WPF.ExpressionPopupSurface>(PlacementTarget)?.m_ExpressionPresenters.Add(border);
		Child = border;
		IsOpen = true;
		return border;
	}

	public ExpressionPopup GetRootPopup()
	{
		var cur = this;
		// Example: root with open child A whose child B is open returns B; a closed child ends the
		// walk at its parent.
		while (cur.ActiveChild != null && cur.ActiveChild.IsOpen)
			cur = cur.ActiveChild;
		return cur;
	}

	internal void OpenNodeChild(ToggleButton arrowButton, DebugExpressionNode node, DateTime openingTimestamp)
	{
		// The old child is closed before the new one replaces it in ActiveChild.
		if (ActiveChild != null)
			ActiveChild.IsOpen = false;
		node.IsExpanded = true;
		ActiveChild = new ExpandedNodePopup(arrowButton, node, this, Host, Context, NestingLevel + 1, openingTimestamp);
	}

	internal void ChildClosed(ChildPopup popup)
	{
		if (popup == ActiveChild)
			ActiveChild = null;
	}

	internal void OpenDetailChild(DebugExpressionDetail request)
	{
		var parent = Child as FrameworkElement;
		// The detail popup is offset by this popup's content width, so nothing opens without
		// FrameworkElement content.
		if (parent == null)
			return;
		// Any exception while creating the detail popup is swallowed; by then the previous child
		// has already been closed.
		try
		{
			if (ActiveChild != null)
				ActiveChild.IsOpen = false;
			ActiveChild = new DetailPopup(parent, request, this, Host, Context, NestingLevel + 1); 
		}
		catch
		{

		}

	}

	void OnOpened(object sender, EventArgs eventArgs)
	{
		Attach();
	}

	void OnClosed(object sender, EventArgs eventArgs)
	{
		Detach();
	}
}

static class PopupMouseExtensions
{
	/// <summary>Whether the mouse event happened outside the popup's content (a popup without content has nothing inside).</summary>
	public static bool IsOutsideOf(this MouseButtonEventArgs e, Popup popup)
	{
		if (!(popup.Child is FrameworkElement content))
			return true;
		var point = e.GetPosition(content);
		// The position is relative to the content, so (-3, 10) or a point past ActualWidth counts
		// as outside.
		return point.X < 0 || point.Y < 0 || point.X > content.ActualWidth || point.Y > content.ActualHeight;
	}
}
