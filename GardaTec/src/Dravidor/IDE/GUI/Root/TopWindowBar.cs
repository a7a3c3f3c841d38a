using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Dravidor.IDE.GUI.Root
{
	/// <summary>
	/// The title bar of the IDE's main window when the window has no system frame: it shows the
	/// window icon beside its content (the main menu), moves the window when dragged and maximizes
	/// or restores it on a double-click.
	/// </summary>
	public class TopWindowBar : ContentControl
	{
		readonly Image _Icon = new Image { Width = 16, Height = 16, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
		readonly ContentPresenter _Presenter = new ContentPresenter();

		public TopWindowBar()
		{
			var panel = new DockPanel();
			DockPanel.SetDock(_Icon, Dock.Left);
			panel.Children.Add(_Icon);
			panel.Children.Add(_Presenter);
			AddVisualChild(panel);
			AddLogicalChild(panel);
			_Panel = panel;
			Background = Brushes.Transparent;
		}

		readonly DockPanel _Panel;

		public ImageSource Icon
		{
			get => _Icon.Source;
			set => _Icon.Source = value;
		}

		protected override int VisualChildrenCount => 1;

		protected override Visual GetVisualChild(int index) => _Panel;

		protected override void OnContentChanged(object oldContent, object newContent)
		{
			base.OnContentChanged(oldContent, newContent);
			_Presenter.Content = newContent;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			_Panel.Measure(constraint);
			return _Panel.DesiredSize;
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			_Panel.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			ProcessMouseDown(e);
		}

		/// <summary>
		/// A left click on the bar (not on one of its controls) drags the window; a double click
		/// maximizes or restores it.
		/// </summary>
		public void ProcessMouseDown(MouseButtonEventArgs e)
		{
			var window = Window.GetWindow(this);
			if (window == null || e.ChangedButton != MouseButton.Left)
				return;
			if (e.ClickCount == 2)
				window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
			else
				window.DragMove();
			e.Handled = true;
		}

		/// <summary>
		/// Removes the system caption of the window, keeping its resize border, so that the bar takes
		/// the caption's place. Returns true when the window is now frameless.
		/// </summary>
		public static bool MakeWindowFrameless(Window window)
		{
			WindowChrome.SetWindowChrome(window, new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(5), GlassFrameThickness = new Thickness(0) });
			return true;
		}
	}
}
