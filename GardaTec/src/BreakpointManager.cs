/*
 * Tracks breakpoints that tool calls create and delete, reporting each outcome back on the tool
 * task. SetBreakpoint looks up the file, asks the debugger to create a breakpoint, wraps it in a
 * handle and keeps the handle in a list. The public id is the one-based position in that list.
 * Deleted entries are set to null rather than removed, so later ids still point at the same
 * breakpoint, and Dispose releases whatever handles remain.
 */
using DravidorDevTools.Debugging;
using DravidorDevTools.Tools.CallableTools;
using System;
using System.Collections.Generic;

internal class BreakpointManager : IDisposable, IBreakpointSink
{
	readonly DebuggerControlSession _Session;
	DebugSessionManager _Debugger;

	public BreakpointManager(DebuggerControlSession session, DebugSessionManager debugger)
	{
		_Session = session;
		_Debugger = debugger;
	}

	public void Dispose()
	{
		DebugLog.Trace("Remove/release breakpoints");
		// Disposes each remaining handle, releasing its binding, then clears the list.
		foreach (var handle in _BoundBreakpoints)
			handle?.Dispose();
		_BoundBreakpoints.Clear();
	}
	public class BreakpointHandle : IDisposable
	{
		public readonly BreakpointBinding breakpoint;
		/// <summary>
		/// Stops the binding from being released a second time when Dispose is called again.
		/// </summary>
		bool _Disposed;

		public BreakpointHandle(BreakpointBinding location)
		{
			breakpoint = location;
		}

		public void Dispose()
		{
			if (!_Disposed)
				breakpoint.Release();
			_Disposed = true;
		}
	}
	readonly List<BreakpointHandle> _BoundBreakpoints = new List<BreakpointHandle>();
	public BreakpointHandle SetBreakpoint(DebugToolCatalog.AddBreakpoint task, DocumentRegistry registry)
	{
		var doc = registry.FindDocumentByName(task.File);
		DebugLog.Trace("Wait for it to bind");
		// This manager is passed as the sink for the new breakpoint, and a null result means it
		// could not be created.
		var bound = _Debugger.Breakpoints.CreateBreakpoint(new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(doc, task.Line) }, this);
        if (bound == null)
        {
            task.CompleteWithText("{\"result\": \"failed\"}", ToolCompletionStatus.Failure);
            return null;
        }
        var ret = new BreakpointHandle(bound);
        _BoundBreakpoints.Add(ret);

        // The id equals the list count after adding, so the third breakpoint gets id 3 and sits at
        // index 2.
        task.CompleteWithText($"{{\"result\": \"succeeded\", \"id\": {_BoundBreakpoints.Count}}}", ToolCompletionStatus.Success);
        return ret;
    }

	public void DeleteBreakpoint(DebugToolCatalog.RemoveBreakpoint task)
	{
		var index = task.Number - 1;
		if(index < 0 || index >= _BoundBreakpoints.Count || _BoundBreakpoints[index] == null)
		{
            task.CompleteWithText("error: invalid breakpoint id", ToolCompletionStatus.Failure);
            return;
        }
		_BoundBreakpoints[index].Dispose();
		_BoundBreakpoints[index] = null;

        task.CompleteWithText("ok", ToolCompletionStatus.Success);
    }
}
