using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DravidorDevTools.FileFormats;

/// <summary>
/// A batch debug request, as the AI assistant sends it with its execute-batch tool and as it is
/// saved to a JSON file for replay: the breakpoints to set, the tasks to run when they are hit or
/// when a location matches, how to run the target and when to stop. For example:
/// <code>
/// {
///   "breakpoints": [ { "key": "b1", "file": "main.c", "line": 42, "enabled": true, "message": "loop", "task": "t1" } ],
///   "tasks": { "t1": [ { "action": "recordLocals", "scope": "currentFrame" }, { "action": "stopIf", "expression": "i > 3" } ] },
///   "matchers": [ { "name": "m1", "task": "t1", "function": "foo*", "scope": "topFrameOnly" } ],
///   "mode": "run",
///   "stopCondition": { "type": "expressionEvaluatesAsTrue", "expression": "done" }
/// }
/// </code>
/// </summary>
public class ExpressionParser
{
	public readonly Dictionary<string, Breakpoint> Breakpoints = new Dictionary<string, Breakpoint>();
	public readonly Dictionary<string, BreakpointTask> Tasks = new Dictionary<string, BreakpointTask>();
	public readonly Dictionary<string, LocationMatcher> Matchers = new Dictionary<string, LocationMatcher>();
	public StepUntilMode MainBehavior;
	public StopCondition? FinalCondition;

	/// <summary>
	/// Parses a request from its JSON text.
	/// </summary>
	public static ExpressionParser Parse(string json)
	{
		var root = JsonParser.Parse(json) as JSONObject.Dictionary ?? throw new InvalidDataException("A batch debug request must be a JSON object");
		var result = new ExpressionParser();

		int index = 0;
		foreach (var item in List(root.TryLookupValue("breakpoints")))
		{
			var bp = new Breakpoint
			{
				Key = item.TryGetString("key") ?? ("breakpoint" + ++index),
				FilePath = item.TryGetString("file") ?? throw new InvalidDataException("A breakpoint needs a file"),
				Line = (int)(Int(item, "line") ?? throw new InvalidDataException("A breakpoint needs a line")),
				Enabled = Bool(item, "enabled") ?? true,
				Message = item.TryGetString("message"),
				TaskName = item.TryGetString("task"),
			};
			result.Breakpoints[bp.Key] = bp;
		}

		if (root.TryLookupValue("tasks") is JSONObject.Dictionary tasks)
		{
			foreach (var task in tasks.Contents)
				result.Tasks[task.Key] = new BreakpointTask { ActionList = (task.Value as JSONObject.List)?.Contents.OfType<JSONObject.Dictionary>().Select(ParseAction).ToArray() ?? Array.Empty<TaskAction>() };
		}

		index = 0;
		foreach (var item in List(root.TryLookupValue("matchers")))
		{
			var matcher = item.TryGetString("type") == "exception" ? new LocationMatcher.ExceptionFilter() : new LocationMatcher();
			matcher.TaskName = item.TryGetString("task");
			matcher.FilePattern = item.TryGetString("file");
			matcher.FunctionPattern = item.TryGetString("function");
			matcher.Line = (int?)Int(item, "line");
			matcher.Scope = item.TryGetString("scope") == "topFrameOnly" ? LocationMatcher.MatchScope.TopFrameOnly : LocationMatcher.MatchScope.AllFrames;
			result.Matchers[item.TryGetString("name") ?? ("matcher" + ++index)] = matcher;
		}

		result.MainBehavior = Enum<StepUntilMode>(root.TryGetString("mode"), StepUntilMode.Run);

		if (root.TryLookupValue("stopCondition") is JSONObject.Dictionary condition)
		{
			result.FinalCondition = new StopCondition
			{
				ResultType = Enum<StopCondition.SuccessType>(condition.TryGetString("type"), StopCondition.SuccessType.FileAndLocation),
				ExpressionText = condition.TryGetString("expression"),
				FileForFolderMatching = condition.TryGetString("file"),
				LineNumber = (int)(Int(condition, "line") ?? 0),
				Kind = Enum<StopCondition.StepKind>(condition.TryGetString("step"), StopCondition.StepKind.Continue),
				Code = Enum<StopCondition.CodeType>(condition.TryGetString("code"), StopCondition.CodeType.Source),
			};
		}
		return result;
	}

	static TaskAction ParseAction(JSONObject.Dictionary item)
	{
		string action = item.TryGetString("action");
		switch (action)
		{
			case "recordLocals":
				return new TaskAction.RecordLocals { Scope = Enum<TaskAction.RecordLocals.RecordScopeKind>(item.TryGetString("scope"), TaskAction.RecordLocals.RecordScopeKind.CurrentFrame) };
			case "dumpMemory":
				return new TaskAction.DumpMemory
				{
					Expression = item.TryGetString("expression"),
					LengthExpression = item.TryGetString("length") ?? Int(item, "length")?.ToString(),
					InterpretationKind = Enum<TaskAction.DumpMemory.DumpKind>(item.TryGetString("type"), TaskAction.DumpMemory.DumpKind.UnsignedInt8),
				};
			case "dumpExpression":
				return new TaskAction.DumpExpression { Expression = item.TryGetString("expression"), LengthInBytes = (int)(Int(item, "lengthInBytes") ?? 0) };
			case "stopIf":
				return new TaskAction.StopIf { Expression = item.TryGetString("expression") };
			case "stop":
				return new TaskAction.StopUnconditionally();
			case "enableBreakpoint":
				return new TaskAction.EnableOtherBreakpoint { TargetKey = item.TryGetString("target") };
			case "disableBreakpoint":
				return new TaskAction.DisableOtherBreakpoint { TargetKey = item.TryGetString("target") };
			case "selectFrame":
				return new TaskAction.FrameSelection
				{
					Delta = (int)(Int(item, "frame") ?? 0),
					Target = Bool(item, "absolute") == true ? TaskAction.FrameSelection.NavigationTarget.Absolute : TaskAction.FrameSelection.NavigationTarget.Relative,
				};
			default:
				throw new InvalidDataException("Unknown batch action: " + action);
		}
	}

	static IEnumerable<JSONObject.Dictionary> List(JSONObject obj) => (obj as JSONObject.List)?.Contents.OfType<JSONObject.Dictionary>() ?? Enumerable.Empty<JSONObject.Dictionary>();
	static long? Int(JSONObject.Dictionary obj, string key) => obj.TryLookupValue(key) is JSONObject.Int i ? i.Value : null;
	static bool? Bool(JSONObject.Dictionary obj, string key) => obj.TryLookupValue(key) is JSONObject.Bool b ? b.Value : null;

	/// <summary>
	/// An enum value by its name, ignoring case; the default when the text is missing.
	/// </summary>
	static T Enum<T>(string text, T defaultValue) where T : struct, System.Enum
	{
		if (text == null)
			return defaultValue;
		if (System.Enum.TryParse(text, true, out T value))
			return value;
		throw new InvalidDataException($"'{text}' is not one of: {string.Join(", ", System.Enum.GetNames(typeof(T)))}");
	}

	/// <summary>
	/// How the target is run between stops: Run starts it, Continue resumes it, UntilCondition
	/// resumes it until the stop condition holds, a step scope steps as the stop condition's
	/// step kind says, and Kill ends it.
	/// </summary>
	public enum StepUntilMode
	{
		Run,
		Continue,
		UntilCondition,
		StepOverOneVSSteppingAndReturnLineInfo,
		Kill,
	}

	/// <summary>
	/// When the batch is done: an expression becomes true, an expression changes its value, or
	/// the target reaches a file and line. The step kind and code type tell how a step scope
	/// steps.
	/// </summary>
	public struct StopCondition
	{
		public SuccessType ResultType;
		public string ExpressionText;
		public string FileForFolderMatching;
		public int LineNumber;
		public StepKind Kind;
		public CodeType Code;

		public enum SuccessType
		{
			FileAndLocation,
			ExpressionEvaluatesAsTrue,
			ExpressionValueChanged,
		}

		public enum StepKind
		{
			Continue,
			StepInto,
			StepOver,
		}

		public enum CodeType
		{
			Source,
			Asm,
		}
	}

	public class Breakpoint
	{
		public string Key;
		public string FilePath;
		/// <summary>The one-based line.</summary>
		public int Line;
		public bool Enabled = true;
		/// <summary>Reported each time the breakpoint is hit.</summary>
		public string Message;
		/// <summary>The task run when it is hit, or null.</summary>
		public string TaskName;
	}

	public class BreakpointTask
	{
		public TaskAction[] ActionList = Array.Empty<TaskAction>();
	}

	/// <summary>
	/// Runs a task at every stop whose frame matches: by file name and function name patterns (* and ?
	/// wildcards, ignoring case) and by line.
	/// </summary>
	public class LocationMatcher
	{
		public string TaskName;
		public string FilePattern;
		public string FunctionPattern;
		public int? Line;
		public MatchScope Scope;

		public enum MatchScope
		{
			AllFrames,
			TopFrameOnly,
		}

		public virtual bool IsMatch(string fileName, int line, string functionName, ulong? address)
		{
			if (FilePattern != null && (fileName == null || !Wildcard(FilePattern, Path.GetFileName(fileName)) && !Wildcard(FilePattern, fileName)))
				return false;
			if (FunctionPattern != null && (functionName == null || !Wildcard(FunctionPattern, functionName)))
				return false;
			if (Line.HasValue && Line.Value != line)
				return false;
			return true;
		}

		static bool Wildcard(string pattern, string text) => Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

		/// <summary>
		/// A matcher for stops caused by exceptions; its patterns match the frame that threw.
		/// </summary>
		public class ExceptionFilter : LocationMatcher
		{
		}
	}

	public abstract class TaskAction
	{
		public class RecordLocals : TaskAction
		{
			public RecordScopeKind Scope;

			public enum RecordScopeKind
			{
				CurrentFrame,
				AllFrames,
			}
		}

		public class DumpMemory : TaskAction
		{
			public string Expression;
			/// <summary>The number of elements, as text.</summary>
			public string LengthExpression;
			public DumpKind InterpretationKind;

			public enum DumpKind
			{
				SignedInt8,
				UnsignedInt8,
				SignedInt16,
				UnsignedInt16,
				SignedInt32,
				UnsignedInt32,
				SignedInt64,
				UnsignedInt64,
				Float32,
				Float64,
			}
		}

		public class DumpExpression : TaskAction
		{
			public string Expression;
			public int LengthInBytes;
		}

		public class StopIf : TaskAction
		{
			public string Expression;
		}

		public class StopUnconditionally : TaskAction
		{
		}

		public class EnableOtherBreakpoint : TaskAction
		{
			public string TargetKey;
		}

		public class DisableOtherBreakpoint : TaskAction
		{
			public string TargetKey;
		}

		/// <summary>
		/// Moves the frame that later actions run in: by Delta frames, or to frame Delta when the
		/// target is absolute.
		/// </summary>
		public class FrameSelection : TaskAction
		{
			public int Delta;
			public NavigationTarget Target;

			public enum NavigationTarget
			{
				Relative,
				Absolute,
			}
		}
	}
}
