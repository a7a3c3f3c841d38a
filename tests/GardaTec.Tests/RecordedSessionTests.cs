using System;
using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools.Debugging;
using DravidorDevTools.Debugging.Tracing;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.FileFormats.TraceFiles;
using Dravidor.IDE.Framework.Debugging.Recording;
using Xunit;

/// <summary>
/// Recorded debug sessions: a session debugged with recording on, through the IDE's debugger and
/// the GDB/MI engine on a C program built with gcc, is saved into its file in the workspace's
/// RecordedDebugSessions folder when it ends; the file opens as the .dbgsession document reads it
/// and replays with the timeline on its events.
/// </summary>
public class RecordedSessionTests : IDisposable
{
	const string Source = @"int square(int n)
{
	int result = n * n;
	return result;
}

int main(void)
{
	int sum = 0;
	for (int i = 1; i <= 3; i++)
		sum += square(i);
	return sum == 14 ? 0 : 1;
}
";
	/// <summary>The zero-based line of "return result;", where the recording breakpoint is.</summary>
	const int RecordedLine = 3;
	const string Report = "square is called once for each i";

	readonly DebuggedFolder _Target = new DebuggedFolder();

	public void Dispose() => _Target.Dispose();

	/// <summary>
	/// Debugs the program with recording on (the startup selector's "Record New Debugging Sessions")
	/// and a recording breakpoint that records the locals and resumes, as its settings set it;
	/// a report is added to the session's annotations as the AI assistant adds it. Returns the
	/// saved session's file.
	/// </summary>
	string RecordSession()
	{
		_Target.Build(Source);
		_Target.Open("prog");
		var debugger = _Target.Ide.debugger;
		_Target.Ide.workspace.RecordDebugSessions = true;
		debugger.Breakpoints.ToggleAt(new DocumentPath(Path.Combine(_Target.Folder, "prog.c")), new SourceCoordinates(RecordedLine, 0), BreakpointManager3.ToggleAction.Record);
		debugger.Breakpoints.Breakpoints.Single().Recording = new BasicBreakpointConfiguration.RecordingJob { IsEnabled = true, ResumeAfterRecording = true, RecordLocals = true };
		debugger.SessionController.RecordingStarted += (sender, e) => debugger.SessionController.CreateAnnotations().SetReport(Report);
		debugger.StartDebugging2(DebugStartKind.Regular);
		DebuggedFolder.WaitFor(() => _Target.Ended);
		return DebuggedFolder.WaitFor(() => debugger.SessionController.GetSavedSessions()?.SingleOrDefault()).Path;
	}

	[AvaloniaFact]
	public void TheSavedFileOpensAsItsDocumentWithItsEventsSourceAndAnnotations()
	{
		string file = RecordSession();

		Assert.Equal(Path.Combine(_Target.Folder, "RecordedDebugSessions"), Path.GetDirectoryName(file));
		Assert.Equal(".dbgsession", Path.GetExtension(file));
		Assert.False(new RecordingSession2.SessionFile(file).IsProtected);
		// As RecordedDebugSessionDocumentPresenter.ModelImpl reads it (RecordedSessionReader).
		using (var session = new SavedTraceFile(file, null, new TracepointSchemaFactory()))
		{
			Assert.Equal(3, session.GetEventCount());
			Assert.Equal(1, session.GetDocumentCount());
			Assert.Equal(Path.Combine(_Target.Folder, "prog.c"), session.GetStoredFileSummary(0).SourcePath.FullPath);
			Assert.Equal(Source, System.Text.Encoding.UTF8.GetString(session.GetStoredDocument(0).Contents));
			Assert.Equal(Report, session.FileHeader.AdvancedEventAnnotationSets.Last().PrimaryReport);
			Assert.Equal(0, session.GetMutableAreaContents()[0] & 1);
		}
		// Mark Permanent sets bit 0 of the user header (RecordedFileWriter), which keeps the file from cleanup.
		RecordedFileWriter.UpdateMutableFileData(file, new byte[] { 1 });
		Assert.True(new RecordingSession2.SessionFile(file).IsProtected);
	}

	[AvaloniaFact]
	public void AReplayedSessionSelectsItsFirstEventAndStepsThroughTheRecordedStops()
	{
		string file = RecordSession();
		// The replay shows the sources stored in the file.
		File.Delete(Path.Combine(_Target.Folder, "prog.c"));
		var debugger = _Target.Ide.debugger;
		var timeline = AttachTimeline();
		_Target.Ended = null;

		// The .dbgsession document's Replay.
		debugger.StartDebuggingPath(file);

		Assert.Equal(0, DebuggedFolder.WaitFor(() => timeline.SelectedEvent).SerialNumber);
		Assert.Equal(Report, debugger.Frames.OfType<SessionTargetBase>().Single().ReportText);
		Assert.Equal("1", Local("n"));
		debugger.GoToHistoricalStep(HistoricalStepKind.Forward);
		DebuggedFolder.WaitFor(() => timeline.SelectedEvent.SerialNumber == 1 ? "" : null);
		DebugFrame[] frames = debugger.GetCurrentThread().GetFrames();
		Assert.Equal(new[] { "square", "main" }, frames.Select(f => f.DisplayName));
		Assert.Equal(RecordedLine + 1, frames[0].SourceLocation.OneBasedLine);
		Assert.Equal(Source, _Target.Ide.GetDocumentText(frames[0].SourceLocation.File));
		Assert.Equal("4", Local("result"));
		debugger.GoToHistoricalStep(HistoricalStepKind.Backward);
		DebuggedFolder.WaitFor(() => timeline.SelectedEvent.SerialNumber == 0 ? "" : null);
		Assert.Equal("1", Local("n"));
		// Go Back in Debugger Timeline selects the last event.
		debugger.GoToHistoricalStep(HistoricalStepKind.Last);
		DebuggedFolder.WaitFor(() => timeline.SelectedEvent.SerialNumber == 2 ? "" : null);

		// A comment added while replaying (as the AI assistant comments the stop it ended at) is kept in the file.
		var step = new AIControlStepSummary("Read result", 0) { RawAIReply = "result is n * n" };
		debugger.SessionController.Annotations.OnEvent(new RecordedStop(1), new DebugEventData(new[] { step }, null));
		debugger.StopSession();
		DebuggedFolder.WaitFor(() => _Target.Ended);
		using (var session = new SavedTraceFile(file, null, new TracepointSchemaFactory()))
		{
			var annotations = session.FileHeader.AdvancedEventAnnotationSets.Single();
			Assert.Equal(Report, annotations.PrimaryReport);
			Assert.Equal("result is n * n", annotations.Comments[1].GetControlSteps().Single().RawAIReply);
		}
	}

	[AvaloniaFact]
	public void AStopAtAPlainBreakpointKeepsTheValuesTheLocalsShowedAndTheTimelineShowsIt()
	{
		_Target.Build(Source);
		_Target.Open("prog");
		var debugger = _Target.Ide.debugger;
		var timeline = AttachTimeline();
		_Target.Ide.workspace.RecordDebugSessions = true;
		debugger.Breakpoints.ToggleAt(new DocumentPath(Path.Combine(_Target.Folder, "prog.c")), new SourceCoordinates(RecordedLine, 0), BreakpointManager3.ToggleAction.Toggle);
		// As the call stack window asks for the frames of the stop while it is shown.
		debugger.SetThreadsRequestedFields(debugger.GetThreadsRequestedFields() | StepFlags.FrameNames);
		debugger.StartDebugging2(DebugStartKind.Regular);
		Assert.Equal("1", Local("n"));
		debugger.ResumeSession(DebugResumeKind.Continue);
		DebuggedFolder.WaitFor(() => Local("n") == "2" ? "" : null);

		// Step Back while stopped shows the first stop as it was recorded.
		debugger.GoToHistoricalStep(HistoricalStepKind.Backward);
		DebuggedFolder.WaitFor(() => timeline.SelectedEvent?.SerialNumber == 0 ? "" : null);
		Assert.Equal("1", Local("n"));
		Assert.Equal(new[] { "square", "main" }, debugger.GetCurrentThread().GetFrames().Select(f => f.DisplayName));
		debugger.SessionController.ClearSelection();
		debugger.Breakpoints.Breakpoints.Single().Delete();
		debugger.ResumeSession(DebugResumeKind.Continue);
		DebuggedFolder.WaitFor(() => _Target.Ended);

		using (var session = new SavedTraceFile(DebuggedFolder.WaitFor(() => debugger.SessionController.GetSavedSessions()?.SingleOrDefault()).Path, null, new TracepointSchemaFactory()))
		{
			var stop = session.GetEvent(0);
			var data = new TraceStream(stop.Data);
			var recorded = ((TraceSchema)stop.Tracepoint.Schema).ReadEvent(stop.Tracepoint, ref data, null).GetMethodInfo();
			Assert.Equal("square", recorded.Threads[recorded.SelectedThreadIndex].Frames[0].FunctionName);
			Assert.Contains(recorded.Expressions, e => e.Node.Name == "n" && e.Node.Value == "1");
		}
	}

	[AvaloniaFact]
	public void ADamagedFileReportsAnErrorAndOpensNoSession()
	{
		_Target.Open("prog");
		string file = Path.Combine(_Target.Folder, "damaged.dbgsession");
		File.WriteAllText(file, "not a recorded session");
		var debugger = _Target.Ide.debugger;

		debugger.StartDebuggingPath(file);

		Assert.Contains("damaged.dbgsession is damaged or is not a recorded debug session", DebuggedFolder.WaitFor(() => _Target.Ended).SessionInfo.DebugSessionSummaryText);
		Assert.False(debugger.IsActive);
		Assert.False(debugger.SessionController.HasLoadedTrace);
	}

	/// <summary>The Debugger Timeline, as MainController's TraceTimelineController joins it to the debugger (MainController.cs:1990-1998, 2035-2058).</summary>
	TraceViewModel AttachTimeline()
	{
		var debugger = _Target.Ide.debugger;
		var timeline = new TraceViewModel(debugger.CurrentLocation);
		timeline.SelectedEventChanged += (sender, e) =>
		{
			if (e.Session != TraceSession.External)
				debugger.SessionController.SetCurrentEvent(e.Event);
		};
		debugger.SessionController.SessionChanged += (sender, session) =>
		{
			timeline.AttachSession(session);
			if (session is IRecordedTraceSession)
			{
				timeline.EnsureEventsLoaded();
				timeline.HandleSelectionRequest(new SelectionRequest(SeverityLevel.Minor, TraceSession.Initial, null));
			}
		};
		return timeline;
	}

	/// <summary>A stop that was stored as the recorded event with the number, as the recorder reports it.</summary>
	sealed class RecordedStop : DebugEventArgs
	{
		readonly int _Number;

		public RecordedStop(int number) => _Number = number;

		public string Text => null;
		public int GetResult() => _Number;
		public void SetText(string text) { }
	}

	/// <summary>The value of a local of the selected stop, as the Locals window shows it.</summary>
	string Local(string name)
	{
		DebugValue value = DebuggedFolder.WaitFor(() => _Target.Ide.debugger.LocalsWatch.Values).Single(v => v.Name == name);
		value.RequestedFields = FieldFlags.Value;
		return DebuggedFolder.WaitFor(() => value.Value?.Format(default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions)));
	}
}
