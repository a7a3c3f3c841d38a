/*
 * Provides the trace-event filter controls. They forward "show events after current" clicks to a
 * bound ScopeController and expose two tracepoint filter flags for binding.
 */
using DravidorDevTools.Debugging;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	public partial class TraceEventFilterControl : UserControl
	{
		public static readonly DependencyProperty ScopeControllerProperty = DependencyProperty.Register(nameof(ScopeController), typeof(ScopeController), typeof(TraceEventFilterControl));
		public static readonly DependencyProperty ShowTracepointFilterProperty = DependencyProperty.Register(nameof(ShowTracepointFilter), typeof(bool), typeof(TraceEventFilterControl), new PropertyMetadata(false));
		/// <summary>
		/// Binds two-way by default, so the control's checkbox can write the choice back to its
		/// source.
		/// </summary>
		public static readonly DependencyProperty ShowTracepointsWithEventsOnlyProperty = DependencyProperty.Register(nameof(ShowTracepointsWithEventsOnly), typeof(bool), typeof(TraceEventFilterControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public TraceEventFilterControl()
		{
			InitializeComponent();
		}

		public ScopeController ScopeController { get => (ScopeController)GetValue(ScopeControllerProperty); set => SetValue(ScopeControllerProperty, value); }

		private void ShowEventsAfterCurrent_Click(object sender, RoutedEventArgs e)
		{
			// This does nothing when no controller is bound. Any exception from AddScope is
			// swallowed, so a failed click changes nothing visible.
			try { ScopeController?.AddScope(); } catch { }
		}

		public bool ShowTracepointFilter { get => (bool)GetValue(ShowTracepointFilterProperty); set => SetValue(ShowTracepointFilterProperty, value); }
		public bool ShowTracepointsWithEventsOnly { get => (bool)GetValue(ShowTracepointsWithEventsOnlyProperty); set => SetValue(ShowTracepointsWithEventsOnlyProperty, value); }
	}
}
