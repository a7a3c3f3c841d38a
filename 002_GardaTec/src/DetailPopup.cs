using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GardaTec.Debugging.Watch;
using DravidorDevTools.Debugging;

public partial class DetailPopup : ChildPopup
{
	public DetailPopup(FrameworkElement parent, ExpressionDetailTypes.DetailRequest request, ExpressionPopup parentPopup, PopupHost2 host, DebugExpressionContext context, int level)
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
