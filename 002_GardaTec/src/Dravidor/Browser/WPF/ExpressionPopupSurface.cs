using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.Browser.WPF
{
	/// <summary>
	/// The area (a document, a tool window) that expression popups open over: it keeps the
	/// presenters of the popups opened from it, so they can be found (and closed) together.
	/// </summary>
	public class ExpressionPopupSurface : Decorator
	{
		public readonly List<FrameworkElement> m_ExpressionPresenters = new List<FrameworkElement>();

		/// <summary>Closes every popup opened from this surface.</summary>
		public void CloseAllPopups()
		{
			foreach (var presenter in m_ExpressionPresenters.ToArray())
				if (presenter.Parent is System.Windows.Controls.Primitives.Popup popup)
					popup.IsOpen = false;
			m_ExpressionPresenters.Clear();
		}
	}
}
