using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// An icon (ImageSize pixels square, 16 by default, with ImageMargin around it) followed by a
    /// text; the icon slot is dropped while there is no image.
    /// </summary>
    public class IconLabel : UserControl
    {
        public static readonly StyledProperty<IImage> ImageProperty = AvaloniaProperty.Register<IconLabel, IImage>(nameof(Image));
        public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<IconLabel, string>(nameof(Text));
        public static readonly StyledProperty<double> ImageSizeProperty = AvaloniaProperty.Register<IconLabel, double>(nameof(ImageSize), 16);
        public static readonly StyledProperty<Thickness> ImageMarginProperty = AvaloniaProperty.Register<IconLabel, Thickness>(nameof(ImageMargin), new Thickness(0, 0, 4, 0));

        readonly Image _image = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), IsVisible = false };
        readonly TextBlock _text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        public IconLabel()
        {
            Content = new DockPanel { Children = { _image, _text } };
            DockPanel.SetDock(_image, Dock.Left);
        }

        public IImage Image { get => GetValue(ImageProperty); set => SetValue(ImageProperty, value); }
        public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public double ImageSize { get => GetValue(ImageSizeProperty); set => SetValue(ImageSizeProperty, value); }
        public Thickness ImageMargin { get => GetValue(ImageMarginProperty); set => SetValue(ImageMarginProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ImageProperty)
            {
                _image.Source = Image;
                _image.IsVisible = Image != null;
            }
            else if (change.Property == TextProperty)
                _text.Text = Text;
            else if (change.Property == ImageSizeProperty)
                _image.Width = _image.Height = ImageSize;
            else if (change.Property == ImageMarginProperty)
                _image.Margin = ImageMargin;
        }
    }
}
