/*
 * An editor hover tooltip at nesting level 0, shown at once if its node holds a settled value,
 * otherwise pending until node updates make it ready. Once shown it watches all mouse input and
 * closes the deepest open popup in its chain when the pointer moves too far away. Enter from the
 * host's keyboard events also closes it. Closing clears the node's popup flag, disposes its data
 * model proxy and removes the input and keyboard handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.ObjectSystem.Keyboard;
using GardaTec.Debugging.Watch;
using DravidorDevTools.Debugging;

public class TooltipPopup : ExpressionPopup
{
	const int MouseDistanceThreshold = 50;

	readonly MouseSource m_MouseSource;
	readonly string m_Expression;
	readonly int m_Level;
	readonly DebugExpressionNode m_Node;
	FloatingDebugExpressionBorder m_Border;
	/// <summary>
	/// The smallest distance seen beyond the threshold; the pointer may move up to 50 past it
	/// before the popup closes.
	/// </summary>
	double m_LowestMouseDistance;

	public bool IsPending { get; private set; }

	/// <summary>
	/// Open takes precedence over Pending, and Closed covers everything else.
	/// </summary>
	public TooltipState State
	{
		get
		{
			if (IsOpen)
				return TooltipState.Open;
			if (IsPending)
				return TooltipState.Pending;
			return TooltipState.Closed;
		}
	}

	public string ExpressionText => m_Expression;

	public int Level => m_Level;

	public TooltipPopup(DebugExpressionNode node, PopupHost2 host, double? verticalPosition, string expression, DebugExpressionContext context, MouseSource mouseSource, int level)
		: base(host.GetPlacementTarget(), host, context, 0)
	{
		m_Node = node;
		m_Expression = expression;
		m_MouseSource = mouseSource;
		m_Level = level;
		Host.PreviewPortableKeyboardEvent += OnPreviewPortableKeyboardEvent;

		StaysOpen = true;
		// The mouse event is the Avalonia editor's: its host places the popup on the screen.
		((EditorPopupHost)host).SetPosition(this, m_MouseSource, verticalPosition);
		if (IsReady())
		{
			ShowPresenter();
			return;
		}
		IsPending = true;
		// Called on each node update until IsReady holds; observation then stops.
		m_Node.ObserveUntilEvaluated(OnNodeUpdated);
	}

	void OnPreviewPortableKeyboardEvent(object sender, KeyRoutingInfo e)
	{
		if (!(e is KeyRoutingInfo.KeyInfo info))
			return;
		if (info.KeyCode != PortableKeyCode.Enter)
			return;
		Close();
		e.SetHandled(true);
	}

	protected override void Detach()
	{
		InputManager.Current.PreProcessInput -= OnPreProcessInput;
		m_Node.SetPopupShown(false);
		m_Node.DataModelProxy.Dispose();
		Host.PreviewPortableKeyboardEvent -= OnPreviewPortableKeyboardEvent;
		base.Detach();
	}

	void OnNodeUpdated()
	{
		if (IsReady())
		{
			m_Node.StopObserving(OnNodeUpdated);
			IsPending = false;
			ShowPresenter();
		}
	}

	bool IsReady()
	{
		// Ready needs an evaluated value and a false HasFlag for the Removed, Evaluating and
		// Outdated mask.
		return m_Node.GetEvaluatedValue() != null && !m_Node.HasFlag(NodeFlag.Removed | NodeFlag.Evaluating | NodeFlag.Outdated);
	}

	void ShowPresenter()
	{
		// Guards against building the content a second time.
		if (m_Border != null)
			return;
		m_Node.SetPopupShown(true);
		var presenter = new FloatingDebugExpressionPresenter(this, m_Node.DataModelProxy) { Nodes = new DebugExpressionNode[] { m_Node } };
		Host.AttachPopup(this);
		m_Border = ShowContent(presenter);
		if (m_Border == null)
			return;
		InputManager.Current.PreProcessInput += OnPreProcessInput;
	}

	private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
	{
		if (e.StagingItem.Input is MouseEventArgs me)
			ActOnMouseEventArgs(me);
	}

	private void ActOnMouseEventArgs(MouseEventArgs e)
	{
		try
		{
			var root = GetRootPopup();
			var popup = root?.ExpressionPresenter;
			if (popup != null)
			{
				// determine where the mouse is, relative to the popup
				var pt = e.GetPosition(popup);
				// Distance outside the presenter on each axis, zero inside: X = -20 gives 20, and
				// X = width + 5 gives 5.
				double x = Math.Max(Math.Max(-pt.X, pt.X - popup.ActualWidth), 0);
				double y = Math.Max(Math.Max(-pt.Y, pt.Y - popup.ActualHeight), 0);
				// here's how far the mouse is from the popup
				var diff = Math.Max(x, y);

				if (diff > MouseDistanceThreshold)
				{
					// While a menu item has focus or the popup's context menu is open, the current
					// distance becomes the baseline instead of closing.
					if (Keyboard.FocusedElement is MenuItem || (Context.GetPopupContextMenu() is ContextMenu menu && menu.IsOpen))
					{
						m_LowestMouseDistance = diff;
						return;
					}
					// Starting from 0, a distance of 60 closes at once. With a baseline of 80, 120
					// stays open because it is below 130, while 140 closes.
					if (diff < Math.Max(0, m_LowestMouseDistance) + MouseDistanceThreshold)
						m_LowestMouseDistance = Math.Max(0, Math.Min(m_LowestMouseDistance, diff));
					else
						root.IsOpen = false;
				}
			}
		}
		catch
		{
			// Don't want to cause trouble on Mouse events!
		}
	}

	public void Close()
	{
		if (this.IsOpen)
			this.IsOpen = false;
	}

	public bool ShouldRemainOpen()
	{
		// True only while pending and the node is either unevaluated or still evaluating without
		// having been removed.
		if (State != TooltipState.Pending)
			return false;
		if (!m_Node.IsEvaluated())
			return true;
		if (m_Node.HasFlag(NodeFlag.Removed))
			return false;
		if (m_Node.HasFlag(NodeFlag.Evaluating))
			return true;
		return false;
	}

	public enum TooltipState
	{
		Pending,
		Open,
		Closed,
	}
}
