/*
 * Presents a trace file session as a debug engine that has no live target. SessionFactory creates
 * a new ReportingSession for each start request, and each ReportingSession opens its own
 * TraceFileSession. CreateTarget hands out a SessionTarget that reads the owner's current trace
 * session and the primary report of its last annotation set. Control requests such as suspend,
 * terminate and memory reads do nothing or return null.
 */
using System;
using DravidorDevTools.Debugging;
using Dravidor.Core.Tools;

internal class ReportingSession : IDebugEngine, IDisposable
{
	private readonly MainWorkspace _Workspace;
	private readonly string _Name;
	private TraceFileSession _Session;

	public int? ProcessId => null;

	/// <summary>A report has no running target, so no thread is ever current.</summary>
	public int? GetCurrentThreadId() => null;

	/// <summary>Nor is there a target whose pointer size could be known.</summary>
	public int? GetPointerSize() => null;

	public event TypedEventHandler<IDebugEngine, SessionEvent> StateChanged;

	public ReportingSession(MainWorkspace workspace, string name)
	{
		_Workspace = workspace;
		_Name = name;
		_Session = new TraceFileSession(_Workspace, name);
	}

	internal static IDebugLauncher CreateFactory(MainWorkspace workspace, string name)
	{
		return new SessionFactory(workspace, name);
	}

	public void Dispose()
	{
		// Releases the trace session opened in the constructor.
		DisposeHelper.Dispose(ref _Session);
	}

	public DebuggerService CreateTarget()
	{
		return new SessionTarget(this, _Name);
	}

	public void RaiseStarted(bool resumed)
	{
		// The resumed flag does not affect the event; every start raises SessionStarted.
		StateChanged?.Invoke(this, new SessionEvent.SessionStarted());
	}

	public void RaiseStopped(StopKind kind)
	{
		// Every stop kind is reported as a detach.
		StateChanged?.Invoke(this, new SessionEvent.SessionDetached());
	}

	public IFrameCache ResolveBreakpoint(ResolutionFlags flags)
	{
		return null;
	}

	public IDebugSession ReadMemory(ContinueToken token)
	{
		return null;
	}

	public DebugSessionInfo HandleException(Exception exception)
	{
		return null;
	}

	public void Suspend()
	{
	}

	public void Terminate()
	{
	}

	private class SessionFactory : IDebugLauncher
	{
		private readonly MainWorkspace _Workspace;
		private readonly string _Name;

		public SessionFactory(MainWorkspace workspace, string name)
		{
			_Workspace = workspace;
			_Name = name;
		}

		public IDebugEngine StartDebugSession(DebugLaunchRequest settings, DebugSessionStartMode mode)
		{
			return new ReportingSession(_Workspace, _Name);
		}
	}

	public class SessionTarget : SessionTargetBase, DebuggerService
	{
		private ReportingSession _Owner;
		private readonly string _Name;

		public string Name => _Name;

		public SessionTarget(ReportingSession owner, string name)
		{
			_Owner = owner;
			_Name = name;
		}

		/// <summary>
		/// Reads the owner's field on each access, so it reflects whatever session the owner holds
		/// at that moment.
		/// </summary>
		public TraceFileSession Reporter => _Owner._Session;

		/// <summary>
		/// Null when there is no session, no annotation set or no primary report.
		/// </summary>
		public string ReportText => Reporter?.LastAnnotationSet?.PrimaryReport;
	}
}
