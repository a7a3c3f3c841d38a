using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Dravidor.IDE.Framework.Debugging;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using Xunit;

/// <summary>
/// Live debugging through the IDE's own debugger (DebugSessionManager and DebugSession2, as the
/// workspace creates them) and the GDB/MI engine that the folder project starts on the program its
/// settings name, on a C program built here with gcc.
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

	readonly string _Folder = Directory.CreateTempSubdirectory("debugging").FullName;
	readonly IdeCore _Core = new IdeCore();
	MainWorkspace _Ide;
	DebugLifecycleEventArgs.DebugStopped _Ended;

	/// <summary>A test that failed midway leaves no gdb (nor its program) behind.</summary>
	public void Dispose()
	{
		foreach (int gdb in GdbProcesses())
			Process.GetProcessById(gdb).Kill(true);
		_Core.Dispose();
		Directory.Delete(_Folder, true);
	}

	[AvaloniaFact]
	public void StopsAtABreakpointAndShowsTheStackAndValuesThenStepsAndReadsMemory()
	{
		string program = Build();
		OpenFolder("prog");
		_Ide.debugger.Breakpoints.CreateBreakpoint(new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath(Path.Combine(_Folder, "prog.c")), BreakpointLine) }, null);
		// As the call stack window asks for the frames of the stop while it is shown.
		_Ide.debugger.SetThreadsRequestedFields(_Ide.debugger.GetThreadsRequestedFields() | StepFlags.FrameNames);
		_Ide.debugger.StartDebugging2(DebugStartKind.Regular);

		DebugFrame[] frames = WaitFor(() => _Ide.debugger.GetCurrentThread()?.GetFrames() is DebugFrame[] f && f.Length >= 2 ? f : null);
		Assert.Equal(new[] { "scale", "main" }, frames.Take(2).Select(f => f.DisplayName));
		Assert.Equal(BreakpointLine, frames[0].SourceLocation.OneBasedLine);
		Assert.Equal("prog.c", frames[0].SourceLocation.File.FileName);

		DebugValue[] locals = WaitFor(() => _Ide.debugger.LocalsWatch.Values);
		DebugValue total = locals.Single(v => v.Name == "total");
		total.RequestedFields = FieldFlags.Value;
		WaitFor(() => Text(total) == "42" ? total : null);
		DebugValue steps = locals.Single(v => v.Name == "steps");
		steps.RequestedFields = FieldFlags.Value | FieldFlags.Children;
		DebugValue element = WaitFor(() => steps.Children.Items?.Length == 3 ? steps.Children.Items[2] : null);
		element.RequestedFields = FieldFlags.Value;
		WaitFor(() => Text(element) == "13" ? element : null);
		Assert.Equal("[2]", element.Name);

		_Ide.debugger.ResumeSession(DebugResumeKind.StepOver);
		WaitFor(() => _Ide.debugger.GetCurrentThread()?.GetFrames()?.FirstOrDefault()?.SourceLocation.OneBasedLine == BreakpointLine + 1 ? "" : null);

		IDeferredResult<IMemoryResult> memory = _Ide.debugger.RegisterProvider.ReadMemory(new AddressExpression.AddressText("&total"), 4, ReadOptions.None);
		WaitFor(() => memory.IsCompleted ? memory : null);
		Assert.Equal(55, BitConverter.ToInt32(memory.Result.GetData()));

		_Ide.debugger.StopSession();
		WaitFor(() => _Ended);
		Assert.Empty(GdbProcesses());
		// The program ends with gdb.
		Assert.DoesNotContain(Process.GetProcessesByName("prog"), p => new FileInfo("/proc/" + p.Id + "/exe").LinkTarget == program);
	}

	[AvaloniaFact]
	public void StepIntoMainStopsAtMainAndTheProgramsExitEndsTheSession()
	{
		Build();
		OpenFolder("prog");
		_Ide.debugger.SetThreadsRequestedFields(_Ide.debugger.GetThreadsRequestedFields() | StepFlags.FrameNames);
		_Ide.debugger.StartDebugging2(DebugStartKind.StepIntoMain);

		DebugFrame top = WaitFor(() => _Ide.debugger.GetCurrentThread()?.GetFrames()?.FirstOrDefault());
		Assert.Equal("main", top.DisplayName);
		Assert.Equal(13, top.SourceLocation.OneBasedLine);

		_Ide.debugger.ResumeSession(DebugResumeKind.Continue);
		WaitFor(() => _Ended);
		Assert.Equal("The program exited with code 0.", _Ended.SessionInfo.DebugSessionSummaryText);
		Assert.Empty(GdbProcesses());
	}

	[AvaloniaFact]
	public void TheThreadsWindowGetsEveryThreadWithItsFrames()
	{
		Build(ThreadsSource);
		OpenFolder("prog");
		_Ide.debugger.Breakpoints.CreateBreakpoint(new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath(Path.Combine(_Folder, "prog.c")), 19) }, null);
		// As the threads window asks for the threads' frames while it is shown.
		_Ide.debugger.SetThreadsRequestedFields(_Ide.debugger.GetThreadsRequestedFields() | StepFlags.Frames);
		_Ide.debugger.StartDebugging2(DebugStartKind.Regular);

		var threads = WaitFor(() => _Ide.debugger.GetStopModel()?.GetThreads() is DebuggedThread[] t && t.Length == 2 && t.All(x => x.GetFrames()?.Length > 0) ? t : null);
		Assert.Equal("main", threads[0].GetFrames()[0].DisplayName);
		Assert.Contains(threads[1].GetFrames(), f => f.DisplayName == "worker");
		_Ide.debugger.StopSession();
		WaitFor(() => _Ended);
	}

	[AvaloniaFact]
	public void AProgramThatDoesNotExistEndsTheSessionWithGdbsError()
	{
		OpenFolder("missing");
		_Ide.debugger.StartDebugging2(DebugStartKind.Regular);

		WaitFor(() => _Ended);
		Assert.Contains("missing: No such file or directory", _Ended.SessionInfo.DebugSessionSummaryText);
		Assert.False(_Ide.debugger.IsActive);
		Assert.Empty(GdbProcesses());
	}

	string Build(string source = Source)
	{
		File.WriteAllText(Path.Combine(_Folder, "prog.c"), source);
		using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -pthread -o prog prog.c") { WorkingDirectory = _Folder }))
			Assert.True(gcc.WaitForExit(60000) && gcc.ExitCode == 0, "gcc builds the program");
		return Path.Combine(_Folder, "prog");
	}

	/// <summary>Opens the folder as a workspace, its project naming <paramref name="program"/> as the program to debug (as its properties page saves it).</summary>
	void OpenFolder(string program)
	{
		var settings = new ProjectModels.FolderBasedProject();
		settings.Configurations.Add(new ProjectModels.FolderBasedProject.Configuration { Name = "Debug", DebuggedProgram = program });
		using (var file = File.Create(Path.Combine(_Folder, Path.GetFileName(_Folder) + ".sysproj")))
			ConfigSerializer.Write(settings, file);
		_Ide = _Core.Start();
		_Ide.workspace.OpenWorkspaceFolder(_Folder, false);
		_Ide.debugger.StateChanged += (sender, e) => _Ended = e as DebugLifecycleEventArgs.DebugStopped ?? _Ended;
	}

	static string Text(DebugValue value) => value.Value?.Format(default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions));

	/// <summary>Runs the IDE's UI thread until the condition gives a value; the debugger's work arrives there from its worker.</summary>
	internal static T WaitFor<T>(Func<T> condition) where T : class
	{
		var clock = Stopwatch.StartNew();
		while (clock.Elapsed < TimeSpan.FromSeconds(30))
		{
			Dispatcher.UIThread.RunJobs();
			if (condition() is T result)
				return result;
			Thread.Sleep(10);
		}
		throw new TimeoutException("The IDE did not get there in time");
	}

	/// <summary>The gdb processes this test process started that still run.</summary>
	static int[] GdbProcesses() => Process.GetProcessesByName("gdb").Where(p =>
	{
		try
		{
			string stat = File.ReadAllText("/proc/" + p.Id + "/stat");
			return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == Environment.ProcessId.ToString();
		}
		catch (IOException)
		{
			return false;
		}
	}).Select(p => p.Id).ToArray();
}
