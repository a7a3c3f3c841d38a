/*
 * Popups opened from another expression popup keep their opener, stay open on outside clicks, and
 * attach themselves to the host.
 */
using System.Windows;

public abstract class ChildPopup : ExpressionPopup
{
	protected readonly ExpressionPopup owner;

	public ChildPopup(UIElement placementTarget, ExpressionPopup parentPopup, PopupHost2 host, DebugExpressionContext context, int level)
		: base(placementTarget, host, context, level)
	{
		StaysOpen = true;
		owner = parentPopup;
		Host.AttachPopup(this);
	}
}
