/*
 * Describes one stop of a live debug process as an entry in a trace event list. The constructor
 * calls CreateInfo once and keeps its icon and name; later changes to the process do not update
 * them. CreateInfo prefers the event info supplied by a BreakpointTracker stop breakpoint.
 * Otherwise it picks an icon from the resume kind and builds a name from the top frame. Stack
 * depth and timestamp are read live from the process, while the trace-file members return fixed
 * empty values.
 */
using System;
using System.Linq;
using DravidorDevTools.Debugging;
using DravidorDevTools.FileFormats.TraceFiles;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Debugging;

public class ResumeTraceEvent : NotifyPropertyChangedImpl, ITraceEvent, IGUIAwareTraceEvent, IPresenterHost
{
	public readonly DebugProcess Source;
	private readonly DebugResumeKind? _ResumeKind;
	private bool _IsFavorite;
	private string _UserFriendlyName;
	private TraceEventIcon _Icon;
	private readonly EventPresenterState _PresenterState = new EventPresenterState();

	public ResumeTraceEvent(DebugProcess source, DebugResumeKind? resumeKind)
	{
		Source = source;
		_ResumeKind = resumeKind;
		TraceEventInfo info = CreateInfo();
		Icon = info.Icon;
		UserFriendlyName = info.Text;
	}

	public TraceEventInfo CreateInfo()
	{
		TraceEventIcon icon;
		// A null resume kind, or any kind other than the three step kinds, takes the default icon.
		switch (_ResumeKind)
		{
			case DebugResumeKind.StepInto:
				icon = TraceEventIcon.LeftArrow;
				break;
			case DebugResumeKind.StepOver:
				icon = TraceEventIcon.RightHollowArrow;
				break;
			case DebugResumeKind.StepOut:
				icon = TraceEventIcon.RightArrow;
				break;
			default:
				icon = (TraceEventIcon)5;
				break;
		}

		int depth = Source?.Frames?.StackFrames?.Length ?? 0;
		BasicBreakpointConfiguration.RecordingJob job = Source.GetStopBreakpoint()?.GetRecordingJob();
		// An enabled recording job on the stop breakpoint overrides the chosen icon in both paths
		// below.
		bool isRecording = job != null && job.IsEnabled;

		TraceEventInfo? trackedInfo = (Source?.GetStopBreakpoint() as BreakpointTracker)?.GetStopEventInfo();
		if (trackedInfo.HasValue)
		{
			TraceEventInfo info = trackedInfo.Value;
			// The tracked info keeps its own text but gets this process's timestamp and depth.
			info.Timestamp = TargetTimestamp;
			info.Depth = depth;
			info.Icon = isRecording ? (TraceEventIcon)9 : info.Icon;
			return info;
		}

		if (isRecording)
			icon = (TraceEventIcon)9;

		// The name comes from the top frame, which is the first entry of the stack.
		FrameInfo frame = Source?.Frames?.StackFrames.FirstOrDefault().Source ?? default(FrameInfo);
		string name = frame.FunctionName;
		// When there is no function name, the file name and one-based line are used, for example
		// "main.c:42", but only for a valid location.
		if (DataExtensions.IsNullOrEmpty(name))
		{
			DebuggerSourceLocation? location = frame.Block?.Location;
			if (location.HasValue && location.Value.IsValid)
				name = string.Format("{0}:{1}", location.Value.File.FileName, location.Value.OneBasedLine);
		}

		// Only a null name falls back to "Debug Stop"; an empty function name with no valid
		// location stays empty.
		if (name == null)
			name = "Debug Stop";

		return new TraceEventInfo(icon, name, TargetTimestamp, default(TraceEventFlags)) { Depth = depth };
	}

	public int SerialNumber => -1;
	public int LocalSerialNumber => -1;
	public IStoredPhysicalTracepoint Tracepoint => null;
	public TimeSpan ProcessingTimestamp => TimeSpan.Zero;
	public int DataSize => 0;
	public byte[] Data => null;

	public bool IsFavorite
	{
		get => _IsFavorite;
		set => _IsFavorite = value;
	}

	public bool IsInjected => false;

	public string UserFriendlyName
	{
		get => _UserFriendlyName;
		set => _UserFriendlyName = value;
	}

	/// <summary>
	/// A process with no timestamp reports 0.
	/// </summary>
	public ulong TargetTimestamp => Source.TargetTimestamp.GetValueOrDefault();

	public TraceEventIcon Icon
	{
		get => _Icon;
		private set => _Icon = value;
	}

	public EventPresenterState PresenterState => _PresenterState;

	/// <summary>
	/// Read live from the process each time, unlike the name and icon fixed at construction.
	/// </summary>
	public int StackDepth => Source.Frames?.StackFrames?.Length ?? 0;

	/// <summary>How many times the session had restarted the target before this step.</summary>
	public int GetIterationNumber() => (Source as IRestartCounter)?.RestartCount ?? 0;
}
