using System;
using System.Windows;
using GardaTec.Debugging.Tracing.ToolWindows;
using GardaTec.Debugging.ToolWindows;

namespace GardaTec.Debugging.Tracing
{
	public partial class TracepointPopupModelPresenter : ICloseRequestable
	{
		public TracepointPopupModelPresenter(TracepointContent model, IWindowFactory gui)
		{
			Model = model;
			_Gui = gui;
			InitializeComponent();
		}

		public TracepointContent Model { get; }

		public event EventHandler CloseRequested;

		private void GoToTracepointWindow_Click(object sender, RoutedEventArgs e)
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
				ErrorReporter2.Report(this, ex);
			}
		}
	}
}
