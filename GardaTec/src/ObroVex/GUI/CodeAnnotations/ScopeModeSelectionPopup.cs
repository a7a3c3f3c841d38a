/*
 * A user control that loads its layout from XAML and holds a bindable model, whose item it removes
 * when the remove handler fires; any exception from that removal is passed to HandleError with the
 * control.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

using Avalonia.Media;
using Avalonia.Media.Imaging;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Dialogs;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace ObroVex.GUI.CodeAnnotations
{
	public class ScopeModeSelectionPopup : UserControl
	{
		public ScopeModeSelectionPopup()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A styled property, so the model can come from a binding or style; its default is null.
		/// </summary>
		public static readonly StyledProperty<ScopeModeSelectionContextItem> ModelProperty = AvaloniaProperty.Register<ScopeModeSelectionPopup, ScopeModeSelectionContextItem>(nameof(Model));

		public ScopeModeSelectionContextItem Model
		{
			get => GetValue(ModelProperty);
			set => SetValue(ModelProperty, value);
		}

		void RemoveSelf_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// With no model set, the click does nothing.
				Model?.RemoveItem();
			}
			catch (Exception ex)
			{
				ex.HandleError(this);
			}
		}

		/// <summary>
		/// Passing false skips loading the XAML, so the control gets none of its markup content.
		/// </summary>
		public void InitializeComponent(bool loadXaml = true)
		{
			if (loadXaml)
			{
				AvaloniaXamlLoader.Load(this);
			}
		}
	}
}
