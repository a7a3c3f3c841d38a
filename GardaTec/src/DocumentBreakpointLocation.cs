/*
 * Works out the breakpoint state of one tracked document by line number, from the tracker's
 * entries on that line and, when those show no breakpoint, from a tracepoint on the document's
 * Binding. CombineBreakpoints folds a line's entries into one BreakpointStateSummary and is also
 * used by the registry for address lines. Resolve then turns a summary back into an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;

public class DocumentBreakpointLocation : DocumentLineTracker.TrackedDocument, IDocumentResolver3
{
	private readonly BreakpointLocations _locations;

	public DocumentBreakpointLocation(BreakpointLocations locations, DocumentPath path, bool isTransient) : base(locations, path, isTransient)
	{
		_locations = locations;
	}

	internal BreakpointManager3.Breakpoint2 FindBreakpointAt(int line)
	{
		return BreakpointLocations.FindBreakpointOwner(GetBreakpoints(line));
	}

	public BreakpointStateSummary Find(IDebugLine line)
	{
		// A null line is looked up as line -1.
		int lineNumber = line != null ? line.GetLineNumber() : -1;
		var summary = CombineBreakpoints(GetBreakpoints(lineNumber));
		// A tracepoint is checked only when no breakpoint state was found; a null check state
		// counts as enabled.
		if (summary.Breakpoint == ObservableBreakpointState.None)
		{
			var tracepoint = Binding?.GetBreakpoint(lineNumber);
			if (tracepoint != null)
				summary.Tracepoint = CheckStateHelper.GetCheckState(tracepoint).GetValueOrDefault(true) ? ObservableTracepointState.Enabled : ObservableTracepointState.Disabled;
		}
		return summary;
	}

	internal static BreakpointStateSummary CombineBreakpoints(IEnumerable<DocumentLineTracker.ILineBreakpoint> breakpoints)
	{
		var state = ObservableBreakpointState.None;
		var execution = ObservableLineExecutionState.None;
		AnnotationContent annotation = null;
		DebugSessionManager.SourceBreakpointLocation sourceLocation = null;

		foreach (var item in breakpoints ?? Array.Empty<DocumentLineTracker.ILineBreakpoint>())
		{
			// Enabled source-binding owners are skipped and add nothing to the summary.
			if (item is BreakpointManager3.Breakpoint2.ISourceBindingOwner owner && owner.IsBindingEnabled)
				continue;

			if (item is BreakpointManager3.IBreakpointBinding binding)
			{
				if (binding.State != null)
					state = binding.State.GetObservableState(binding.IsEnabled);
				else
					state = binding.IsEnabled ? ObservableBreakpointState.Enabled : ObservableBreakpointState.Disabled;
				// When several bindings share a line, the last one sets the state, adjusted for
				// recording.
				state = BreakpointManager3.AdjustForRecording(state, binding.IsRecording);
			}
			else if (item is DebugSessionManager.LineExecutionMarker marker)
			{
				if (marker.ExecutionState != ObservableLineExecutionState.None)
					execution = marker.ExecutionState;
				if (marker.Annotation != null)
					annotation = marker.Annotation;
			}
			else if (sourceLocation == null)
				sourceLocation = item as DebugSessionManager.SourceBreakpointLocation;
		}

		// A source location with no marker values gives StackFrame execution and its Location as
		// the annotation; a marker's values take precedence. Tracepoint is always None here and is
		// filled in by Find.
		if (sourceLocation != null)
		{
			if (execution == ObservableLineExecutionState.None)
				execution = ObservableLineExecutionState.StackFrame;
			if (annotation == null)
				annotation = sourceLocation.Location;
		}

		return new BreakpointStateSummary(state, execution, annotation, ObservableTracepointState.None);
	}

	public IDebugItem Resolve(IDebugLine line, BreakpointStateSummary state)
	{
		// A breakpoint is tried before a tracepoint; when neither is found, the result is null.
		if (state.Breakpoint != ObservableBreakpointState.None)
		{
			var breakpoint = FindBreakpointAt(line != null ? line.GetLineNumber() : -1);
			if (breakpoint != null)
				return _locations.CreateViewModel(breakpoint);
		}
		if (state.Tracepoint != ObservableTracepointState.None)
			return Binding?.GetBreakpoint(line != null ? line.GetLineNumber() : -1)?.CreateItem();
		return null;
	}

	public IEnumerable<string> GetSourceLines(int line)
	{
		int currentLine = ToCurrentLine(line);
		var binding = Binding;
		if (binding != null)
			return binding.GetLineTexts(currentLine);

		var lines = GetLines();
		if (lines != null && line < lines.Length)
			return Enumerable.Range(line, lines.Length - line).Select(i => lines[i]);
		return Array.Empty<string>();
	}
}
