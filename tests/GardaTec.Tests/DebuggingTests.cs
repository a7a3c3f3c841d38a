using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using Xunit;

/// <summary>
/// Live debugging through the IDE's own debugger (DebugSessionManager and DebugSession2, as the
/// workspace creates them) and the GDB/MI engine that the folder project starts on the program its
/// settings name, on a C program built with gcc.
/// </summary>
public class DebuggingTests : IDisposable
{
	const string Source = @"struct point { int x; int y; };

int scale(struct point p)
{
	int steps[3] = { p.x, p.y, p.x + p.y };
	int total = steps[0] * steps[1];
	total += steps[2];
	return total;
}

int main(void)
{
	struct point p = { 6, 7 };
	return scale(p) == 55 ? 0 : 1;
}
";
	const int BreakpointLine = 7;

	const string ThreadsSource = @"#include <pthread.h>
#include <unistd.h>

static pthread_barrier_t started;

static void *worker(void *arg)
{
	pthread_barrier_wait(&started);
	for (;;)
		pause();
}

int main(void)
{
	pthread_t thread;
	pthread_barrier_init(&started, 0, 2);
	pthread_create(&thread, 0, worker, 0);
	pthread_barrier_wait(&started);
	return 0;
}
";
	readonly DebuggedFolder _Target = new DebuggedFolder();

	public void Dispose() => _Target.Dispose();

	[AvaloniaFact]
	public void StopsAtABreakpointAndShowsTheStackAndValuesThenStepsAndReadsMemory()
	{
		string program = _Target.Build(Source);
		_Target.Open("prog");
		_Target.Ide.debugger.Breakpoints.CreateBreakpoint(new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath(Path.Combine(_Target.Folder, "prog.c")), BreakpointLine) }, null);
		// As the call stack window asks for the frames of the stop while it is shown.
		_Target.Ide.debugger.SetThreadsRequestedFields(_Target.Ide.debugger.GetThreadsRequestedFields() | StepFlags.FrameNames);
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.Regular);

		DebugFrame[] frames = DebuggedFolder.WaitFor(() => _Target.Ide.debugger.GetCurrentThread()?.GetFrames() is DebugFrame[] f && f.Length >= 2 ? f : null);
		Assert.Equal(new[] { "scale", "main" }, frames.Take(2).Select(f => f.DisplayName));
		Assert.Equal(BreakpointLine, frames[0].SourceLocation.OneBasedLine);
		Assert.Equal("prog.c", frames[0].SourceLocation.File.FileName);

		DebugValue[] locals = DebuggedFolder.WaitFor(() => _Target.Ide.debugger.LocalsWatch.Values);
		DebugValue total = locals.Single(v => v.Name == "total");
		total.RequestedFields = FieldFlags.Value;
		DebuggedFolder.WaitFor(() => Text(total) == "42" ? total : null);
		DebugValue steps = locals.Single(v => v.Name == "steps");
		steps.RequestedFields = FieldFlags.Value | FieldFlags.Children;
		DebugValue element = DebuggedFolder.WaitFor(() => steps.Children.Items?.Length == 3 ? steps.Children.Items[2] : null);
		element.RequestedFields = FieldFlags.Value;
		DebuggedFolder.WaitFor(() => Text(element) == "13" ? element : null);
		Assert.Equal("[2]", element.Name);

		_Target.Ide.debugger.ResumeSession(DebugResumeKind.StepOver);
		DebuggedFolder.WaitFor(() => _Target.Ide.debugger.GetCurrentThread()?.GetFrames()?.FirstOrDefault()?.SourceLocation.OneBasedLine == BreakpointLine + 1 ? "" : null);

		IDeferredResult<IMemoryResult> memory = _Target.Ide.debugger.RegisterProvider.ReadMemory(new AddressExpression.AddressText("&total"), 4, ReadOptions.None);
		DebuggedFolder.WaitFor(() => memory.IsCompleted ? memory : null);
		Assert.Equal(55, BitConverter.ToInt32(memory.Result.GetData()));

		_Target.Ide.debugger.StopSession();
		DebuggedFolder.WaitFor(() => _Target.Ended);
		Assert.Empty(DebuggedFolder.GdbProcesses());
		// The program ends with gdb.
		Assert.DoesNotContain(Process.GetProcessesByName("prog"), p => new FileInfo("/proc/" + p.Id + "/exe").LinkTarget == program);
	}

	[AvaloniaFact]
	public void StepIntoMainStopsAtMainAndTheProgramsExitEndsTheSession()
	{
		_Target.Build(Source);
		_Target.Open("prog");
		_Target.Ide.debugger.SetThreadsRequestedFields(_Target.Ide.debugger.GetThreadsRequestedFields() | StepFlags.FrameNames);
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.StepIntoMain);

		DebugFrame top = DebuggedFolder.WaitFor(() => _Target.Ide.debugger.GetCurrentThread()?.GetFrames()?.FirstOrDefault());
		Assert.Equal("main", top.DisplayName);
		Assert.Equal(13, top.SourceLocation.OneBasedLine);

		_Target.Ide.debugger.ResumeSession(DebugResumeKind.Continue);
		DebuggedFolder.WaitFor(() => _Target.Ended);
		Assert.Equal("The program exited with code 0.", _Target.Ended.SessionInfo.DebugSessionSummaryText);
		Assert.Empty(DebuggedFolder.GdbProcesses());
	}

	[AvaloniaFact]
	public void TheThreadsWindowGetsEveryThreadWithItsFrames()
	{
		_Target.Build(ThreadsSource);
		_Target.Open("prog");
		_Target.Ide.debugger.Breakpoints.CreateBreakpoint(new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath(Path.Combine(_Target.Folder, "prog.c")), 19) }, null);
		// As the threads window asks for the threads' frames while it is shown.
		_Target.Ide.debugger.SetThreadsRequestedFields(_Target.Ide.debugger.GetThreadsRequestedFields() | StepFlags.Frames);
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.Regular);

		var threads = DebuggedFolder.WaitFor(() => _Target.Ide.debugger.GetStopModel()?.GetThreads() is DebuggedThread[] t && t.Length == 2 && t.All(x => x.GetFrames()?.Length > 0) ? t : null);
		Assert.Equal("main", threads[0].GetFrames()[0].DisplayName);
		Assert.Contains(threads[1].GetFrames(), f => f.DisplayName == "worker");
		_Target.Ide.debugger.StopSession();
		DebuggedFolder.WaitFor(() => _Target.Ended);
	}

	[AvaloniaFact]
	public void AProgramThatDoesNotExistEndsTheSessionWithGdbsError()
	{
		_Target.Open("missing");
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.Regular);

		DebuggedFolder.WaitFor(() => _Target.Ended);
		Assert.Contains("missing: No such file or directory", _Target.Ended.SessionInfo.DebugSessionSummaryText);
		Assert.False(_Target.Ide.debugger.IsActive);
		Assert.Empty(DebuggedFolder.GdbProcesses());
	}

	[AvaloniaFact]
	public void TheDebuggerStateNoteForTheAICarriesTheStopsState()
	{
		_Target.Build(Source);
		_Target.Open("prog");
		_Target.Ide.debugger.Breakpoints.CreateBreakpoint(new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath(Path.Combine(_Target.Folder, "prog.c")), BreakpointLine) }, null);
		_Target.Ide.debugger.SetThreadsRequestedFields(_Target.Ide.debugger.GetThreadsRequestedFields() | StepFlags.FrameNames);
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.Regular);
		DebuggedFolder.WaitFor(() => _Target.Ide.debugger.GetCurrentThread()?.GetFrames() is DebugFrame[] f && f.Length >= 2 ? f : null);

		// As the AI edit session builds it (AiEditSession2.BuildModelMessagesFrom), its registry made as
		// its constructor makes it and the snapshot as DebuggerControlSession.GetStatus gets it.
		var documents = new DocumentRegistry(_Target.Ide.ProductVersion);
		string note = documents.BuildDebuggerStateNote(_Target.Ide.Debugger.CreateDisassemblyView(documents, 0));
		Assert.Contains("{", note);
		Assert.Contains("scale", note);
		Assert.DoesNotContain("reply", note);

		_Target.Ide.debugger.StopSession();
		DebuggedFolder.WaitFor(() => _Target.Ended);
	}

	[AvaloniaFact]
	public void EndingTheSessionAtAStopReleasesTheMainWindowItKeptInFront()
	{
		_Target.Build(Source);
		_Target.Open("prog");
		// On Linux there is no WPF main window: this one stands for MainController's document
		// service, counting how often the debugger keeps it in front without releasing it.
		var window = DispatchProxy.Create<IDocumentService, MainWindow>();
		_Target.Ide.SetSettingsSink(window);
		_Target.Ide.debugger.Breakpoints.CreateBreakpoint(new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath(Path.Combine(_Target.Folder, "prog.c")), BreakpointLine) }, null);
		_Target.Ide.debugger.StartDebugging2(DebugStartKind.Regular);
		DebuggedFolder.WaitFor(() => MainWindow.KeptInFront > 0 ? "" : null);

		_Target.Ide.debugger.StopSession();
		DebuggedFolder.WaitFor(() => _Target.Ended);
		Assert.Equal(0, MainWindow.KeptInFront);
	}

	public class MainWindow : DispatchProxy
	{
		public static int KeptInFront;

		protected override object Invoke(MethodInfo method, object[] args)
		{
			if (method.Name == "get_Pipeline")
				return DispatchProxy.Create<IParserSink, MainWindow>();
			if (method.Name == nameof(DebuggerUI.AcquireLock))
			{
				KeptInFront++;
				return new DisposableHelper(() => KeptInFront--);
			}
			return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
		}
	}

	static string Text(DebugValue value) => value.Value?.Format(default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions));
}
