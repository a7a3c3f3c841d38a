using System;
using Dravidor.Core;

/// <summary>
/// What is known about a debug session that ended: a summary (why it ended, the error that ended
/// it) and the logs the debug engine kept. The session summary document shows it.
/// </summary>
public class DebugSessionInfo
{
	readonly SimpleNamedLog[] _Logs;

	public DebugSessionInfo(string summary, SimpleNamedLog[] logs)
	{
		DebugSessionSummaryText = summary;
		_Logs = logs ?? Array.Empty<SimpleNamedLog>();
	}

	/// <summary>
	/// A session that ended with an error, without logs.
	/// </summary>
	public DebugSessionInfo(Exception error) : this("The debug session ended with an error:" + Environment.NewLine + error, null)
	{
		Error = error;
	}

	public string DebugSessionSummaryText { get; }
	public Exception Error { get; }

	public SimpleNamedLog[] GetLogs() => _Logs;
}

/// <summary>
/// The status of an evaluation that a recorded session tracks: its text and, once stored, the
/// number of the event that holds its result.
/// </summary>
public interface DebugEventArgs
{
	string Text { get; }
	int GetResult();
	void SetText(string text);
}

/// <summary>
/// What an AI-controlled debug session did, reported when it ends: the steps it took (where the
/// program stopped) and the tool calls it made.
/// </summary>
public class DebugEventData
{
	public DebugEventData(DravidorDevTools.Debugging.Tracing.Annotations.AIControlStepSummary[] steps, DravidorDevTools.Debugging.Tracing.Annotations.AIToolCallSummary[] toolCalls)
	{
		Steps = steps ?? Array.Empty<DravidorDevTools.Debugging.Tracing.Annotations.AIControlStepSummary>();
		ToolCalls = toolCalls ?? Array.Empty<DravidorDevTools.Debugging.Tracing.Annotations.AIToolCallSummary>();
	}

	public DravidorDevTools.Debugging.Tracing.Annotations.AIControlStepSummary[] Steps { get; }
	public DravidorDevTools.Debugging.Tracing.Annotations.AIToolCallSummary[] ToolCalls { get; }
}

/// <summary>
/// A stop of a debug session that knows how many times the session had restarted the target
/// before it (the generation the timeline groups events by).
/// </summary>
public interface IRestartCounter
{
	int RestartCount { get; }
}
