/*
 * An Avalonia radio button that adds text, an image, an image size and a recommended flag as
 * styled properties, plus a Suffix kept in a plain field that reports changes through
 * INotifyPropertyChanged. Styling reuses the RadioButton theme.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.ComponentModel;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	[PseudoClasses(":islargetext")]
	public partial class RadioButtonWithImage : RadioButton, INotifyPropertyChanged
	{
		public RadioButtonWithImage()
		{
			this.InitializeComponent();
			// The pseudo-class is set on every instance at construction, so styles matching
			// :islargetext apply from the start.
			this.PseudoClasses.Add(":islargetext");
		}

		public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<RadioButtonWithImage, string>(nameof(Text));

		public static readonly StyledProperty<bool> IsRecommendedProperty = AvaloniaProperty.Register<RadioButtonWithImage, bool>(nameof(IsRecommended));

		public static readonly StyledProperty<IImage> ImageProperty = AvaloniaProperty.Register<RadioButtonWithImage, IImage>(nameof(Image));

		/// <summary>
		/// ImageSize defaults to 32 when no value is set.
		/// </summary>
		public static readonly StyledProperty<int> ImageSizeProperty = AvaloniaProperty.Register<RadioButtonWithImage, int>(nameof(ImageSize), 32);

		public string Text
		{
			get => GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		private string _Suffix;

		public string Suffix
		{
			get => _Suffix;
			set
			{
				_Suffix = value;
				// Suffix is not a styled property, so this event is how bindings learn of changes.
				// It fires on every set, even when the value is unchanged.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Suffix)));
			}
		}

		public bool IsRecommended
		{
			get => GetValue(IsRecommendedProperty);
			set => SetValue(IsRecommendedProperty, value);
		}

		public IImage Image
		{
			get => GetValue(ImageProperty);
			set => SetValue(ImageProperty, value);
		}

		public int ImageSize
		{
			get => GetValue(ImageSizeProperty);
			set => SetValue(ImageSizeProperty, value);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#region Theme Override

		protected override Type StyleKeyOverride
		{
			// Returning RadioButton makes Avalonia apply the base RadioButton theme and styles to
			// this subclass.
			get { return typeof(RadioButton); }
		}

		#endregion
	}
}
