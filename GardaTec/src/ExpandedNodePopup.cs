/*
 * Shows a node's direct children in a popup below the toggle button that expanded it, and ties the
 * popup to the button's checked state. Unchecking the button closes the popup, unless the uncheck
 * comes within 500 ms of opening. Closing tells the owner the child is gone, then unchecks the
 * button later at idle priority.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using GardaTec.Debugging.Watch;
using DravidorDevTools.Debugging;

public class ExpandedNodePopup : ChildPopup
{
	readonly ToggleButton m_Button;
	readonly DateTime m_OpeningTimestamp;

	public ExpandedNodePopup(ToggleButton button, DebugExpressionNode parentExpression, ExpressionPopup parentPopup, PopupHost2 host, DebugExpressionContext context, int level, DateTime openingTimestamp) : base(button, parentPopup, host, context, level)
	{
		Placement = PlacementMode.Bottom;
		PopupPositioner.SetPosition(this, button.ActualWidth, button.ActualHeight + 4);
		FloatingDebugExpressionPresenter presenter = new FloatingDebugExpressionPresenter(this, parentExpression.DataModelProxy);
		presenter.SetBinding(FloatingDebugExpressionPresenter.NodesProperty, new Binding("DirectChildren") { Source = parentExpression });
		m_Button = button;
		m_OpeningTimestamp = openingTimestamp;
		m_Button.Unchecked += OnButtonUnchecked;

		ShowContent(presenter);
	}

	void OnButtonUnchecked(object sender, RoutedEventArgs e)
	{
		if (this.IsOpen && m_Button.IsChecked == false)
		{
			// During the grace period the handler returns before unsubscribing, so a later uncheck
			// can still close the popup.
			if (IsWithinGracePeriod())
				return;
			IsOpen = false;
		}
		m_Button.Unchecked -= OnButtonUnchecked;
	}

	protected override void Detach()
	{
		base.Detach();
		owner.ChildClosed(this);
		// By the time this runs the popup is closed, so OnButtonUnchecked, if still subscribed,
		// only unsubscribes.
		this.Dispatcher.BeginInvoke(new Action(UpdateLayout2), System.Windows.Threading.DispatcherPriority.ContextIdle);
	}

	public bool IsWithinGracePeriod()
	{
		return (DateTime.Now - m_OpeningTimestamp).TotalMilliseconds < 500;
	}


	void UpdateLayout2()
	{
		try { m_Button.IsChecked = false; }
		catch { }
	}
}
