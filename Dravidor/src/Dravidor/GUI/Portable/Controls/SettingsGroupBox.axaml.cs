/*
 * A templated Avalonia control whose header text, image and header background brush are registered
 * as styled properties, so styles and bindings can set them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Controls
{
	public class SettingsGroupBox : TemplatedControl
	{
		/// <summary>
		/// Text is typed object, so any value can be assigned, not only a string; nameof keeps each
		/// registered name matched to its wrapper property.
		/// </summary>
		public static readonly StyledProperty<object> TextProperty = AvaloniaProperty.Register<SettingsGroupBox, object>(nameof(Text));
		public static readonly StyledProperty<IImage> ImageSourceProperty = AvaloniaProperty.Register<SettingsGroupBox, IImage>(nameof(ImageSource));
		public static readonly StyledProperty<IBrush> HeaderBackgroundProperty = AvaloniaProperty.Register<SettingsGroupBox, IBrush>(nameof(HeaderBackground));

		public object Text
		{
			// The wrappers add no logic and only call GetValue and SetValue.
			get { return GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public IImage ImageSource
		{
			get { return GetValue(ImageSourceProperty); }
			set { SetValue(ImageSourceProperty, value); }
		}

		public IBrush HeaderBackground
		{
			get { return GetValue(HeaderBackgroundProperty); }
			set { SetValue(HeaderBackgroundProperty, value); }
		}
	}
}
