using System;
using DravidorDevTools.FileFormats.TraceFiles;

namespace GardaTec.Debugging.Tracing.ToolWindows
{
	// The fields and constructor of the timeline window's model (the constructor as the workbench
	// calls it: `new DebugTimelineToolWindow.ModelImpl(request.Ide, _AuxiliaryWindows.AddChild(null, null), traceTimeline)`).
	public partial class DebugTimelineToolWindow
	{
		public partial class ModelImpl
		{
			readonly IWorkspaceContext _Host;
			readonly ITraceSession _View;
			readonly DebuggerSession _Debugger;
			readonly DebugTimelineToolWindow _Control;
			readonly IPageCollectionSource<WorkspaceLevelTimelinePreferences> _WorkspacePreferences;
			readonly IDisposable _VisibilityMonitor;
			ITraceEvent _SelectedEvent, _ReferenceEvent;
			TracepointTimestampFormat _TimestampFormat;
			bool _UseRelativeTimestamps;
			string _TargetTimestampFrequencyText;
			long _TargetTimestampFrequency;
			IPreferencesEngine _PreferencesEngine;
			IAnnotationLoader _AnnotationLoader;
			string _FilterText;

			public ModelImpl(IWorkspaceContext host, DocumentHost scope, ITraceSession view)
				: base(scope)
			{
				_Host = host;
				_View = view;
				_Debugger = host.Cache.DebugSession;
				_PreferencesEngine = host.Cache.PreferencesFile;
				_WorkspacePreferences = host.Cache.Workspace?.GetPreferenceStore<WorkspaceLevelTimelinePreferences>();
				if (_WorkspacePreferences != null)
				{
					_WorkspacePreferences.ChunkEvent += _WorkspacePreferences_ChunkEvent;
					ApplyPreferences(_WorkspacePreferences.GetValue());
				}
				TraceEventsController.PropertyChanged += TraceEventsController_PropertyChanged;
				if (_Debugger != null)
					_Debugger.DebugLifecycleEvent += _Debugger_DebugLifecycleEvent;
				UpdateAnnotationLoader();
				_Control = new DebugTimelineToolWindow(this);
				// The events are loaded and polled only while the timeline is shown.
				_VisibilityMonitor = _Control.MonitorVisibility(ApplyVisibility);
			}

			void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);

			public override void Dispose()
			{
				_VisibilityMonitor.Dispose();
				TraceEventsController.PropertyChanged -= TraceEventsController_PropertyChanged;
				if (_Debugger != null)
					_Debugger.DebugLifecycleEvent -= _Debugger_DebugLifecycleEvent;
				if (_WorkspacePreferences != null)
					_WorkspacePreferences.ChunkEvent -= _WorkspacePreferences_ChunkEvent;
				base.Dispose();
			}

			private partial struct EventSpan
			{
				public TimeSpan ProcessingStart, ProcessingEnd;
				public ulong TargetStart, TargetEnd;
			}
		}
	}
}
