/*
 * Declares attached properties that modal presenters read from the content they wrap: a title, a
 * width and a height.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Reactive;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	public class ModalContentProperties
	{
		/// <summary>
		/// The default is an empty string rather than null, so readers always get a string even
		/// when no title is set.
		/// </summary>
		public static readonly AttachedProperty<string> PresenterTitleProperty =
			AvaloniaProperty.RegisterAttached<ModalContentProperties, Visual, string>
			("PresenterTitle", string.Empty);

		/// <summary>
		/// The content displayed in full-window messages can be wrapped into a centered window. The presenter can either display a title specified here or a generic title.
		/// </summary>
		public static string GetPresenterTitle(Visual target) => target.GetValue(PresenterTitleProperty);
		public static void SetPresenterTitle(Visual target, string value) => target.SetValue(PresenterTitleProperty, value);

		/// <summary>
		/// NaN by default, the same unset value Avalonia uses for Width, so content that never sets
		/// it carries no explicit size.
		/// </summary>
		public static readonly AttachedProperty<double> PresenterWidthProperty =
			AvaloniaProperty.RegisterAttached<ModalContentProperties, Visual, double>
			("PresenterWidth", double.NaN);

		public static double GetPresenterWidth(Visual target) => target.GetValue(PresenterWidthProperty);
		public static void SetPresenterWidth(Visual target, double value) => target.SetValue(PresenterWidthProperty, value);

		/// <summary>
		/// Also NaN unless set, so double.IsNaN tells an unset height apart from a set one.
		/// </summary>
		public static readonly AttachedProperty<double> PresenterHeightProperty =
			AvaloniaProperty.RegisterAttached<ModalContentProperties, Visual, double>
			("PresenterHeight", double.NaN);

		public static double GetPresenterHeight(Visual target) => target.GetValue(PresenterHeightProperty);
		public static void SetPresenterHeight(Visual target, double value) => target.SetValue(PresenterHeightProperty, value);
	}
}
