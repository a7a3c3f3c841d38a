using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GardaTec.Debugging.Watch;
using DravidorDevTools.Debugging;

public partial class DetailPopup : ChildPopup
{
	public DetailPopup(FrameworkElement parent, DebugExpressionDetail request, ExpressionPopup parentPopup, PopupHost2 host, DebugExpressionContext context, int level)
		: base(parent, parentPopup, host, context, level)
	{
		// Placed flush against the right edge of the parent, aligned to its top.
		HorizontalOffset = parent.ActualWidth;
		VerticalOffset = 0;
		Placement = PlacementMode.Relative;
		ApplyPopupProperties(this, context.PreferenceItem);
		var detailViewer = new DebugExpressionDetailViewer(request, context);
		// Only Escape closes the view; it is handled on the viewer's KeyDown.
		detailViewer.KeyDown += OnPreviewKeyDown;
		ShowContent(detailViewer);
	}

	/// <summary>
	/// What the expression popups share: they draw their own themed border on a transparent
	/// frame, open without animation, and show the values as the expression preferences say.
	/// </summary>
	internal static void ApplyPopupProperties(Popup popup, PreferenceHolder<DebuggerExpressionPreferences> preferences)
	{
		popup.AllowsTransparency = true;
		popup.PopupAnimation = PopupAnimation.None;
		popup.DataContext = preferences;
	}

	void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
			IsOpen = false;
	}

	/// <summary>
	/// Base closes any nested child first, then the owner is told, so it forgets this child.
	/// </summary>
	protected override void Detach()
	{
		base.Detach();
		owner.ChildClosed(this);
	}
}
