/*
 * A splash-screen control that shifts its flag-pole element after the markup loads, exposes a
 * launch controller and version text, and, once shown in a window, sets that window's icon from an
 * optional install job found in the app's base directory.
 */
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
    [AvaloniaHotReload]
    public SimpleSplashScreen()
    {
      this.InitializeComponent();
      // Runs after InitializeComponent because flagPole only exists once the markup is loaded;
      // this moves it 5 units up and 24 right of its markup position.
      Canvas.SetTop(flagPole, Canvas.GetTop(flagPole) - 5);
      Canvas.SetLeft(flagPole, Canvas.GetLeft(flagPole) + 24);
    }

    public LaunchController Launcher { get; } = new LaunchController(false);

    public string VersionText => $"version {BuildInfo.BuildVersion}";

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
      base.OnAttachedToVisualTree(e);
      // Done on attach rather than in the constructor, since the control is only in a window's
      // visual tree from this point.
      var settings = InstallJobManager.FindOptionalJob(AppContext.BaseDirectory);
      // Skipped when no job is found, its icon name is empty, or the host is not a Window.
      if (settings?.ApplicationIconFile is {Length: >0} f && TopLevel.GetTopLevel(this) is Window window)
      {
        //On Linux the app icon does not seem to work without an explicit call, at least for XFCE
        window.Icon = new (System.IO.Path.Combine(AppContext.BaseDirectory, f));
      }
    }
  }
}
