/*
 * Hooks this WPF control into whichever window contains it and forwards that window's closing,
 * activation and key events to the Controller when the Controller is a DockManager. Attachment is
 * rechecked both on Loaded and when the visual parent changes. Any previous window's handlers are
 * removed before the new window's are added. The control is its own DataContext, so its XAML can
 * bind to Controller.
 */
using System;
using System.Windows.Controls;
using Dravidor.DockingFramework.Internal;
using Dravidor.Core.Utils;

namespace Dravidor.DockingFramework
{
	public partial class DockWorkArea : UserControl
	{
		public static readonly DependencyPropertyBuilder<IDockingHost> ControllerProperty;
		/// <summary>
		/// Window whose events are currently subscribed; null before attachment or when no Window
		/// ancestor exists.
		/// </summary>
		System.Windows.Window _Window;

		static DockWorkArea()
		{
			ControllerProperty = DependencyPropertyBuilder<IDockingHost>.Register<DockWorkArea>("Controller", null, PropertyFlags.None);
		}

		public DockWorkArea()
		{
			InitializeComponent();
			this.Loaded += (sender, e) => AttachToWindow();
			this.DataContext = this;
		}

		public IDockingHost Controller
		{
			get => ControllerProperty.Get(this);
			set => ControllerProperty.Set(this, value);
		}

		protected override void OnVisualParentChanged(System.Windows.DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
			AttachToWindow();
		}

		void AttachToWindow()
		{
			var window = VisualTreeUtils.FindParentOf<System.Windows.Window>(this);
			// Both Loaded and OnVisualParentChanged call this, so returning on the same window
			// keeps handlers from being added twice.
			if (ReferenceEquals(window, _Window))
				return;

			if (_Window != null)
			{
				_Window.Closing -= Window_Closing;
				_Window.Activated -= Window_Activated;
				_Window.KeyDown -= Window_KeyDown;
			}
			_Window = window;
			if (window != null)
			{
				window.Closing += Window_Closing;
				window.Activated += Window_Activated;
				window.KeyDown += Window_KeyDown;
			}
			// Runs after every window change, including a change to null, so the controller always
			// learns the current owner.
			AttachWindowToController();
		}

		void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			(Controller as DockManager)?.HandleKeyDown(e);
		}

		void AttachWindowToController()
		{
			(Controller as DockManager)?.SetOwnerWindow(_Window);
			var visibleTab = (Controller as DockManager)?.layoutState?.ActiveTab;
			visibleTab?.Group?.ActivateTab(visibleTab, WindowAction.Restore);
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (Controller is DockManager c)
			{
				// ConfirmClose decides: on refusal e.Cancel keeps the window open, and on
				// acceptance every tab is notified with a Linking-stage DockPosition.
				if (c.ConfirmClose(null))
				{
					foreach(var doc in c.EnumerateTabs())
					{
						doc.NotifyDockAction(new DockPosition(LoadStage.Linking));
					}
				}
				else
				{
					e.Cancel = true;
				}
			}
		}

		private void Window_Activated(object sender, EventArgs e)
		{
			(Controller as DockManager)?.RaiseLayoutChanged();
		}
	}
}
