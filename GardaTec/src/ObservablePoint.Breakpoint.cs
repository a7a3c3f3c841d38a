/*
 * One line's combined display state: breakpoint, execution, side annotation, and a tracepoint that
 * defaults when omitted.
 */
using DravidorDevTools.Debugging;

public record struct BreakpointStateSummary(ObservableBreakpointState Breakpoint, ObservableLineExecutionState Execution, AnnotationContent SideTag, ObservableTracepointState Tracepoint = default(ObservableTracepointState));
