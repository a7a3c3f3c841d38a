/*
 * Popup content for a suggestion whose link button navigates through Model. When an explicit popup
 * is given, a mouse press anywhere on it that lands over linkButton navigates. Otherwise a
 * one-shot 200 ms timer, started on Loaded, opens a second fading popup that holds a copy of the
 * button over linkButton. Unloaded closes that popup. Navigation errors go to ErrorReporter2.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GardaTec.Suggestions
{
	///<summary>Interaction logic for SuggestionDescriptionPopup.xaml</summary>
	public partial class SuggestionDescriptionPopup : UserControl
	{
		public LocationItemViewModel Model { get; }
		public SuggestionDescriptionPopup(ErrorReporter2 service, SuggestionContext item, System.Windows.Controls.Primitives.Popup explicitPopup = null)
		{
			Model = new LocationItemViewModel(item);
			InitializeComponent();
			Loaded += SuggestionDescriptionPopup_Loaded;
			Unloaded += SuggestionDescriptionPopup_Unloaded;

			if (explicitPopup == null)
			{
				// Only created without an explicit popup. Loaded enables it, and each Tick
				// disables it, so it fires once per load.
				_HyperlinkTimer = new System.Windows.Threading.DispatcherTimer()
				{
					Interval = TimeSpan.FromMilliseconds(200)
				};
				_HyperlinkTimer.Tick += _HyperlinkTimer_Tick;
			}
			else
				explicitPopup.PreviewMouseDown += ExplicitPopup_PreviewMouseDown;

			// service is dereferenced here, so a null service throws.
			service.Host.RegisterElement(this);
		}

		private void ExplicitPopup_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// The handler sits on the whole popup, so presses elsewhere in it are ignored.
			if (linkButton.IsMouseOver)
				Button_Click(sender, e);
		}

		private void _HyperlinkTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				_HyperlinkTimer.IsEnabled = false;
				// If the control was unloaded before the tick, no popup is created.
				if (!IsLoaded)
					return;

				var btn = new System.Windows.Controls.Button
				{
					Style = linkButton.Style,
					Content = (DataContext as LocationItemViewModel)?.LocationLabel
				};

				Brush popupBackground = null;
				// The copied button gets the navigate handler and the background only when an
				// enclosing Border is found.
				var border = ColorMath.FindAncestor<Border>(this);
				if (border != null)
				{
					btn.PreviewMouseDown += Btn_PreviewMouseDown;
					popupBackground = border.Background;
				}

				// The custom placement puts the new popup at offset (0,0) from linkButton's
				// top-left, so the copy covers the original.
				_Popup = new System.Windows.Controls.Primitives.Popup
				{
					Child = new Border { Background = popupBackground, Child = btn },
					CustomPopupPlacementCallback = (m, r, a) =>
						new System.Windows.Controls.Primitives.CustomPopupPlacement[]
						{
							new(new Point(0, 0), System.Windows.Controls.Primitives.PopupPrimaryAxis.Vertical)
						},
					Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
					PlacementTarget = linkButton,
					IsOpen = true,
					PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade
				};
			}
			catch
			{
			}
		}

		private void Btn_PreviewMouseDown(object sender, MouseButtonEventArgs e) => Button_Click(sender, e);

		private void SuggestionDescriptionPopup_Unloaded(object sender, RoutedEventArgs e)
		{
			// When unloaded before the first tick, the timer stays enabled. The tick then disables
			// it and returns because IsLoaded is false.
			if (_Popup != null)
			{
				_Popup.IsOpen = false;
				_Popup = null;
				if (_HyperlinkTimer != null)
					_HyperlinkTimer.IsEnabled = false;
			}
		}

		private void SuggestionDescriptionPopup_Loaded(object sender, RoutedEventArgs e)
		{
			if (_HyperlinkTimer != null)
				_HyperlinkTimer.IsEnabled = true;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Any failure in Navigate is reported against this control rather than thrown from
				// the click.
				Model.Navigate();
			}
			catch (Exception ex)
			{
				ErrorReporter2.ReportException(this, ex);
			}
		}

	}
}
