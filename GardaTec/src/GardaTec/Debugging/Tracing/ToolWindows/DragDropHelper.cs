using System.Windows;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	/// <summary>
	/// What a WPF drag over a list carries, and the effect the list offers for it.
	/// </summary>
	public static class DragDropHelper
	{
		/// <summary>The dragged data of type T, or null when the drag carries something else.</summary>
		public static T GetData<T>(DragEventArgs e) where T : class => e.Data.GetData(typeof(T)) as T;

		public static void SetEffects(DragEventArgs e, DragDropEffects effects)
		{
			e.Effects = effects;
			e.Handled = true;
		}
	}
}
