using System.Windows;
using System.Windows.Media;

namespace Dravidor.Core.Utils
{
	public static class VisualTreeUtils
	{
		/// <summary>
		/// The nearest element of type T above the given one in the visual tree (logical parents are
		/// followed where there is no visual one), or null.
		/// </summary>
		public static T FindParentOf<T>(DependencyObject element) where T : DependencyObject
		{
			for (var p = GetParent(element); p != null; p = GetParent(p))
				if (p is T result)
					return result;
			return null;
		}

		static DependencyObject GetParent(DependencyObject element)
		{
			if (element == null)
				return null;
			if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
				return VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
			return LogicalTreeHelper.GetParent(element);
		}
	}
}
