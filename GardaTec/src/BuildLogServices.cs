using System;
using System.Threading;
using DravidorDevTools.Building;
using DravidorDevTools.Parsing.BuildLog;

/// <summary>Receives the lines and messages of one build (one project's log).</summary>
public interface ILogService
{
	void StoreLogLine(LogLine line);
	ILogSink CreateBuildScope(BuildScopeInfo scope);
	ITextBlockPendingMessage CreatePendingMessage(ILogSink scope);
	void OnBuildCompleted(VirtualProjectBuildType type, bool succeeded);
}

/// <summary>The project (log) a message was reported in, as the error list names it.</summary>
public interface IProjectScope
{
	string LogName { get; }

	/// <summary>The name the error list shows for the project (its log's name unless it says otherwise).</summary>
	string GetDisplayNameForScope() => LogName;
}

/// <summary>
/// One project build in a build run: runs it when asked and reports whether it succeeded.
/// </summary>
public abstract class CommandBase : IDisposable
{
	public abstract BuildRequest Request { get; }

	/// <summary>Runs the build; returns false when it failed or was cancelled.</summary>
	public abstract bool Build(TaskContext context);

	public virtual void Dispose()
	{
	}
}

/// <summary>
/// Scans build output line by line: each line is matched against the build-message rules, lines
/// that belong to a message are gathered into it, and every line goes to the log with the file
/// location recognized in it. When the build ends, the message still open is completed, the log
/// is told, and the completion event (if any) is set.
/// </summary>
public class IServices : IDisposable
{
	readonly ILogService _Log;
	readonly EventWaitHandle _CompletionEvent;
	MessageParser _Parser;
	LineMatch _Current;
	ITextBlockPendingMessage _Pending;
	MatchValidationCache _Cache;
	LineParseState _State;
	int _LineIndex, _MessageCount;
	bool _Completed;

	public IServices(ILogService log, EventWaitHandle completionEvent)
	{
		_Log = log;
		_CompletionEvent = completionEvent;
	}

	/// <summary>The directory relative paths in the output are resolved against.</summary>
	public string WorkingDirectory { get; set; }

	public ILogService Log => _Log;

	public void SetBuildMessageParser(MessageParser parser)
	{
		_Parser = parser;
	}

	/// <summary>A scanned line: as the log shows it, and the message it started or continued, if any.</summary>
	public struct ScannedLine
	{
		public BuildMessage ParsedLine;
		public ITextBlockPendingMessage ParsedMessage;
	}

	public ScannedLine ProcessLine(string text, OutputLineType type)
	{
		text = text ?? "";
		var validator = new DecodeLocationValidator(WorkingDirectory);
		var result = new ScannedLine { ParsedLine = new BuildMessage(text, type == OutputLineType.Error ? BuildMessageSeverity.Error : BuildMessageSeverity.Message, default(SourceLocation)) };
		bool taken = false;

		if (_Current != null)
		{
			var status = _Current.Process(text, ref _Cache, validator, ref _State, out var line, out _);
			if (status != DecodeLocationStatus.NoMatch)
			{
				taken = true;
				result.ParsedMessage = _Pending;
				if (line.Text != null)
					result.ParsedLine = line;
				if ((status & DecodeLocationStatus.MatchedEndMessagePattern) != 0)
					FinishCurrent(false);
			}
			else
			{
				// A line that does not belong to the open message ends it; the line may start the
				// next one.
				FinishCurrent(true);
			}
		}

		if (!taken && _Parser != null)
		{
			var matcher = _Parser.Match(text, new LineContext(_LineIndex, WorkingDirectory));
			if (matcher != null)
			{
				_Current = matcher;
				_State = default(LineParseState);
				_Pending = _Log?.CreatePendingMessage(null);
				result.ParsedMessage = _Pending;
				var status = matcher.Process(text, ref _Cache, validator, ref _State, out var line, out _);
				if (line.Text != null)
					result.ParsedLine = line;
				if ((status & DecodeLocationStatus.MatchedEndMessagePattern) != 0)
					FinishCurrent(false);
			}
		}

		_LineIndex++;
		_Log?.StoreLogLine(new LogLine(result.ParsedLine, null, DateTime.Now, type));
		return result;
	}

	void FinishCurrent(bool hasAdditionalContent)
	{
		var record = _Current.Finish(hasAdditionalContent);
		if (record != null)
			_Pending?.Complete(record, _MessageCount++);
		else
			_Pending?.Cancel();
		_Current = null;
		_Pending = null;
	}

	/// <summary>Ends the scan: completes the open message and reports the build's end once.</summary>
	public void Complete(VirtualProjectBuildType type, bool succeeded)
	{
		if (_Completed)
			return;
		_Completed = true;
		if (_Current != null)
			FinishCurrent(false);
		_Log?.OnBuildCompleted(type, succeeded);
		_CompletionEvent?.Set();
	}

	public void Dispose()
	{
		if (_Current != null)
			FinishCurrent(false);
	}
}
