namespace MelriLor
{
  using System;
  using Avalonia;
  using Avalonia.Controls;
  using Avalonia.Controls.Primitives;
  using Avalonia.Controls.Shapes;
  using Avalonia.Data;
  using Avalonia.Data.Converters;
  using Avalonia.Interactivity;
  using Avalonia.LogicalTree;
  using Avalonia.Media;
  using Avalonia.Media.Transformation;
  using Avalonia.Metadata;
  using Avalonia.Platform;
  using Avalonia.Rendering;
  using Avalonia.Styling;
  using Avalonia.VisualTree;
  using MelriLor.Shared;

  public partial class SimpleSplashScreen : UserControl
  {
    public SimpleSplashScreen()
    {
      this.InitializeComponent();
      // Runs after InitializeComponent, which creates flagPole at its XAML position, and moves it
      // from (38, 47) to (62, 42).
      Canvas.SetTop(flagPole, Canvas.GetTop(flagPole) - 5);
      Canvas.SetLeft(flagPole, Canvas.GetLeft(flagPole) + 24);
    }

    public LaunchController Launcher { get; } = new LaunchController(false);

    public string VersionText
    {
      get
      {
        var version = typeof(SimpleSplashScreen).Assembly.GetName().Version;
        return $"version {version.Major}.{version.Minor}";
      }
    }
  }
}
