using System;
using DravidorDevTools.Debugging.Tracing.Annotations;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	// The fields and constructor of the saved comments window's model (the constructor as the
	// workbench calls it: `new RecordedStepCommentsToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), traceTimeline)`).
	public partial class RecordedStepCommentsToolWindow
	{
		public partial class ModelImpl
		{
			readonly IWorkspaceContext _Host;
			readonly ITraceSession _View;
			readonly RecordedStepCommentsToolWindow _Control;
			readonly IDisposable _VisibilityMonitor;
			TraceComment _Comment;
			bool _IsVisible;

			public ModelImpl(IWorkspaceContext host, DocumentHost scope, ITraceSession view)
				: base(scope)
			{
				_Host = host;
				_View = view;
				_View.Session.PropertyChanged += TraceEvents_PropertyChanged;
				_Control = new RecordedStepCommentsToolWindow(this);
				_VisibilityMonitor = _Control.MonitorVisibility(ApplyVisibility);
			}

			void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);

			public override void Dispose()
			{
				_VisibilityMonitor.Dispose();
				_View.Session.PropertyChanged -= TraceEvents_PropertyChanged;
				base.Dispose();
			}
		}
	}
}
