/*
 * A standalone detail popup outside the child chain: it shows a detail viewer in the themed border
 * and opens at once. Its placement puts the popup's bottom-right corner at the target's top-right.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using Dravidor.Browser.WPF;
using Dravidor.Core.Tools;
using GardaTec.Debugging.Watch;
using DravidorDevTools.Debugging;

public class FloatingDetailPopup : Popup
{
	public FloatingDetailPopup(FrameworkElement parent, DebugExpressionDetail request, PopupHost2 host, DebugExpressionContext context)
	{
		PlacementTarget = parent;
		Placement = PlacementMode.Custom;
		// Example: a 200x100 popup over a 300-wide target sits at (100, -100).
		CustomPopupPlacementCallback =  (size, targetSize, offset) => new CustomPopupPlacement[] { new CustomPopupPlacement(new Point(targetSize.Width - size.Width, -size.Height), PopupPrimaryAxis.Vertical) };
		// With StaysOpen false, WPF closes it on a click outside.
		StaysOpen = false;

		var detailViewer = new DebugExpressionDetailViewer(request, context);
		var border = new FloatingDebugExpressionBorder() { Content = detailViewer };
		DetailPopup.ApplyPopupProperties(this, context.PreferenceItem);

		Dravidor.Core.Utils.VisualTreeUtils.FindParentOf<Dravidor.Browser.WPF.ExpressionPopupSurface>(parent)?.m_ExpressionPresenters.Add(border);

		host.AttachPopup(this);

		Child = border;
		IsOpen = true;
	}
}
