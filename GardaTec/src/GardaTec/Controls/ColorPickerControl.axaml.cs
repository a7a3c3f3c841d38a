using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

#nullable enable


namespace GardaTec.Controls
{
    public class ColorPickerControl : UserControl
    {
        /// <summary>
        /// Color picker control with HSV picking based on HSMatrixPresenter and HSVCoordinatePresenter.
        /// </summary>
        public static readonly StyledProperty<string?> ColorProperty =
        AvaloniaProperty.Register<ColorPickerControl, string?>(nameof(Color));

        public ColorPickerControl()
        {
            Model = new ColorPickerControlVM();
            InitializeComponent();

            Model.ColorChanged += Model_ColorChanged;
        }

        private void Model_ColorChanged(Color c) => Color = c.ToString();

        public ColorPickerControlVM Model { get; }

        public string? Color
        {
            get => GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (ColorProperty.Equals(change.Property))
                Model.InitFromHexColor(change.NewValue as string);
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.2.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
        }
    }
}
