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
	}
}
