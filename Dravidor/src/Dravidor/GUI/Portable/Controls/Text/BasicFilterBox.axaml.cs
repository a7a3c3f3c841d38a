/*
 * A filter text box control with bindable Text and FilterLabel properties (the label defaults to
 * "Filter") that raises TextChanged and EnterPressed events. When Text or keyboard focus changes,
 * the nested model raises change notifications for ShowFilterHint and ShowClearButton, which are
 * recomputed from the box on each read. The clear button and the Escape key both set Text to null.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Dravidor.Core.Tools;
using Avalonia.Input;
using Dravidor.GUI.Portable.AttachedProperties;
using Avalonia.Controls.Shapes;

namespace Dravidor.GUI.Portable.Controls.Text
{
	public partial class BasicFilterBox : UserControl
	{
		public static readonly StyledProperty<string> TextProperty = StyledProperty<string>.Register<BasicFilterBox, string>("Text");
		public static readonly StyledProperty<string> FilterLabelProperty = StyledProperty<string>.Register<BasicFilterBox, string>("FilterLabel", "Filter");
		public BasicFilterBox()
		{
			// The model is assigned before InitializeComponent, so it is already set when the
			// markup loads.
			this.Model = new ModelImpl(this);
			InitializeComponent();
		}

		public string Text
		{
			get { return GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public bool StealFocus
		{
			get
			{
				// StealFocus is kept as the focus role on the inner editor rather than in a field;
				// any role other than FocusTargetWithSelectAll reads as false.
				return AdvancedFocusManager.GetAdvancedFocusRole(this.txtEdit) == AdvancedFocusRole.FocusTargetWithSelectAll;
			}
			set
			{
				AdvancedFocusManager.SetAdvancedFocusRole(this.txtEdit, value ? AdvancedFocusRole.FocusTargetWithSelectAll : AdvancedFocusRole.None);
			}
		}

		public string FilterLabel
		{
			get { return GetValue(FilterLabelProperty); }
			set { SetValue(FilterLabelProperty, value); }
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// The hint depends on both text and focus, so either change must refresh it.
			if (e.Property == TextProperty || e.Property == IsKeyboardFocusWithinProperty)
				Model.UpdateHint();

			if(e.Property == TextProperty)
				TextChanged?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler TextChanged;
		public event EventHandler EnterPressed;

		public class ModelImpl : NotifyPropertyChangedImpl
		{
			readonly BasicFilterBox _Box;
			public ModelImpl(BasicFilterBox box)
			{
				_Box = box;
			}

			/// <summary>
			/// For example, empty text while focused hides the hint, and losing focus shows it
			/// again.
			/// </summary>
			public bool ShowFilterHint => !_Box.IsKeyboardFocusWithin && string.IsNullOrEmpty(_Box.Text);
			public bool ShowClearButton => !string.IsNullOrEmpty(_Box.Text);

			internal void UpdateHint()
			{
				OnPropertyChanged(nameof(ShowFilterHint));
				OnPropertyChanged(nameof(ShowClearButton));
			}
		}

		public ModelImpl Model { get; }

		private void Clear_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Null counts as empty, so the hint can return and the clear button hides.
				Text = null;
			}
			catch
			{
			}
		}

		private void txtEdit_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
				try
				{
					Text = null;
				}
				catch
				{
				}
			else if (e.Key == Key.Enter || e.Key == Key.Return)
				EnterPressed?.Invoke(this, EventArgs.Empty);
		}
	}
}
