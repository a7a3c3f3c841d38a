using System;
using Avalonia.Controls;
using Avalonia.Layout;
using GardaTec.Debugging.Tracing.ToolWindows;
using GardaTec.Debugging.ToolWindows;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// The popup that the breakpoint margin shows over a line with a tracepoint: where it is, what
	/// it records, and a link to the tracepoint list. It is an Avalonia control, because the
	/// margin's hover popup (Dravidor's HoverDelayController) is one; the page is built in code.
	/// </summary>
	public partial class TracepointPopupModelPresenter : UserControl, ICloseRequestable
	{
		readonly IWindowFactory _Gui;

		public TracepointPopupModelPresenter(TracepointContent model, IWindowFactory gui)
		{
			Model = model;
			_Gui = gui;
			InitializeComponent();
		}

		void InitializeComponent()
		{
			var tracepoint = Model?.Tracepoint;
			var panel = new StackPanel { Margin = new Avalonia.Thickness(6), Spacing = 4 };
			panel.Children.Add(new TextBlock { Text = "Tracepoint: " + (tracepoint?.GetUniqueName() ?? ""), FontWeight = Avalonia.Media.FontWeight.Bold });
			if (!string.IsNullOrEmpty(tracepoint?.GetExpression()))
				panel.Children.Add(new TextBlock { Text = "Records: " + tracepoint.GetExpression() });
			if (!string.IsNullOrEmpty(tracepoint?.GetResultFormat()))
				panel.Children.Add(new TextBlock { Text = "Condition: " + tracepoint.GetResultFormat() });
			var link = new Button { Content = "Show in the tracepoint list", HorizontalAlignment = HorizontalAlignment.Left };
			link.Click += GoToTracepointWindow_Click;
			panel.Children.Add(link);
			Content = panel;
		}

		public TracepointContent Model { get; }

		public event EventHandler CloseRequested;

		private void GoToTracepointWindow_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// The popup closes only after the selection succeeds. A null _Gui, or a window that
			// isn't the tracepoint list model, throws here and is reported instead.
			try
			{
				(_Gui?.CreateWindow(PortableDebugToolWindowType.Tracepoints) as TracepointListToolControl.ModelImpl).SelectTracepoint(Model.Tracepoint);
				CloseRequested?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}
	}
}
