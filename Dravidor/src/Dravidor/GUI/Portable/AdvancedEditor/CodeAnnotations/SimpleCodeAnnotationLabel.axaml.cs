/*
 * Shows a click-handling object as a button's content and runs its click action when the button is
 * clicked, reporting any exception to the application host rather than letting it leave the event
 * handler. Brushes for normal, hover and pushed states are styled properties, so styles can set
 * them.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Metadata;
using Dravidor.GUI.Portable.Converters;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	public partial class SimpleCodeAnnotationLabel : UserControl
	{
		readonly IClickHandler _Content;
		public bool HighlightLink { get; set; } = true;

		/// <summary>
		/// Each brush defaults to null until it is set.
		/// </summary>
		public static readonly StyledProperty<IBrush> NormalColorProperty = AvaloniaProperty.Register<SimpleCodeAnnotationLabel, IBrush>(nameof(NormalColor), null);
		public static readonly StyledProperty<IBrush> HoverColorProperty = AvaloniaProperty.Register<SimpleCodeAnnotationLabel, IBrush>(nameof(HoverColor), null);
		public static readonly StyledProperty<IBrush> PushedColorProperty = AvaloniaProperty.Register<SimpleCodeAnnotationLabel, IBrush>(nameof(PushedColor), null);

		/// <summary>
		/// InitializeComponent must run first so that button exists; the same object is both shown
		/// and kept for clicks.
		/// </summary>
		public SimpleCodeAnnotationLabel(IClickHandler content)
		{
			InitializeComponent();
			button.Content = content;
			_Content = content;
		}

		public IBrush NormalColor
		{
			get => GetValue(NormalColorProperty);
			set => SetValue(NormalColorProperty, value);
		}

		void Link_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try
			{
				// If the constructor was given null, a click does nothing.
				_Content?.HandleClickOrThrow();
			}
			catch (System.Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}

		public IBrush HoverColor
		{
			get
			{
				return GetValue(HoverColorProperty);
			}
			set
			{
				SetValue(HoverColorProperty, value);
			}
		}

		public IBrush PushedColor
		{
			get => GetValue(PushedColorProperty);
			set => SetValue(PushedColorProperty, value);
		}

		protected override Size MeasureOverride(Size size)
		{
			return base.MeasureOverride(size);
		}
	}
}
