/*
 * A status bar control whose controller both drives a periodic commit and switches theme tracking
 * on. Setting a controller subscribes to global status-bar theme changes, which repaint the
 * background. A timer created with interval 500 calls the controller's Commit. Link clicks are
 * forwarded to the controller.
 */
namespace Dravidor.IDE.GUI.Root
{
	using System.Collections.Concurrent;
	using Avalonia;
	using Avalonia.Controls;
	using Avalonia.Interactivity;
	using Avalonia.Media;
	using Avalonia.Threading;
	using Dravidor.GUI.Portable;
	using Dravidor.GUI.Portable.Theming;

	public partial class MainWindowStatusBar : UserControl
	{
		public static readonly StyledProperty<IMainWindowStatusBarController> ControllerProperty = AvaloniaProperty.Register<MainWindowStatusBar, IMainWindowStatusBarController>(nameof(Controller));

		StatusBarTheme _Theme = new();

		private void UpdateStatus()
		{
			try
			{
				// Any exception from Commit is discarded; with no controller the tick does
				// nothing.
				this.Controller?.Commit();
			}
			catch
			{
			}
		}

		public IMainWindowStatusBarController Controller
		{
			get => this.GetValue(ControllerProperty);
			set => this.SetValue(ControllerProperty, value);
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			Size BaseSize = base.MeasureOverride(availableSize);
			// Rounds the desired size to whole units, e.g. 120.4 by 22.6 becomes 120 by 23.
			return new Size(System.Math.Round(BaseSize.Width), System.Math.Round(BaseSize.Height));
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == ControllerProperty)
			{
				// Dropping the old subscription first keeps at most one theme handler; a null
				// value leaves none.
				this._ThemeHandle?.Dispose();
				this._ThemeHandle = null;
				if (change.NewValue is IMainWindowStatusBarController)
					this._ThemeHandle = this.AddGlobalThemeChangedHandler<StatusBarTheme>(e =>
					{
						this._Theme = e;
						this._ThemeGeneration++;
						this.ApplyTheme();
					});
			}
		}

		private void ApplyTheme() => this.Background = this._Theme.Background;

		System.IDisposable _ThemeHandle;
		int _ThemeGeneration;

		MainWindowStatusBarService _Service;
		MainWindowStatusBarTimer _Timer;

		public MainWindowStatusBar()
		{
			this.InitializeComponent();
			// Paints the default theme's background before any controller exists.
			this.ApplyTheme();
			this._Service = new MainWindowStatusBarService(this);
			this._Timer = new MainWindowStatusBarTimer(this, 500, this.UpdateStatus);
		}

		void LinkClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				// A null Controller throws here, and that exception is reported like any other.
				this.Controller.NavigateToLink();
			}
			catch (System.Exception ex)
			{
				this._Service?.ReportError(ex);
			}
		}
	}
}
