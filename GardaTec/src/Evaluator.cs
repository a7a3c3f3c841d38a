using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.BinaryFiles;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Status;
using DravidorDevTools.Debugging;

/// <summary>
/// Evaluates expressions in one place of the debugged program: the live target while it is
/// stopped (the debug engine's evaluator), or the data a tracepoint recorded. Data that only the
/// live target has (registers, frame details, locations) is not found in recorded data, so
/// those members answer "nothing" unless the evaluator reads a live target.
/// </summary>
public interface Evaluator
{
	/// <summary>Why the data could not be read in full, or null.</summary>
	Exception Error => null;

	/// <summary>The values the options ask for, as they are now.</summary>
	EvaluatedValues Evaluate(ExpressionOptions options);

	/// <summary>The expressions that were recorded with the place (a recorded frame's watches), with their values.</summary>
	ExpressionEntry[] GetExpressions();

	/// <summary>The values the options ask for, once they are read.</summary>
	IDeferredResult<DebugValue[]> BeginEvaluate(ExpressionOptions options) => new CompletedResult<DebugValue[]>(Evaluate(options)?.GetValues() ?? Array.Empty<DebugValue>());

	/// <summary>Evaluates one watch expression.</summary>
	DebugValue EvaluateWatchExpression(WatchExpressionRequest request, WatchEvaluationOptions scoping)
	{
		var values = Evaluate(new ExpressionOptions.Expressions(new[] { request }))?.GetValues();
		return values?.FirstOrDefault() ?? new TextDebugValue(request.UserFriendlyExpression, "The expression could not be evaluated", null, NodeFlag.Error);
	}

	ExpressionValue4[] LoadExpressions(IFrameSelector scope, ExpressionOptions options, WaitParameters status) => Array.Empty<ExpressionValue4>();
	bool LoadRegisterValues(RegisterRef target, string name, WaitParameters status) => false;
	IFrameDetails GetFrameDetails(object frameHandle, string[] paths, WaitParameters status) => null;
	LocationInfo QueryLocation(AddressExpression address, LocationQueryOptions options, WaitParameters status) => null;
}

/// <summary>
/// The values an evaluation produced.
/// </summary>
public class EvaluatedValues
{
	readonly DebugValue[] _Values;

	public EvaluatedValues(DebugValue[] values)
	{
		_Values = values ?? Array.Empty<DebugValue>();
	}

	public DebugValue[] GetValues() => _Values;
}

/// <summary>
/// A deferred result that is already there.
/// </summary>
public class CompletedResult<T> : NotifyPropertyChangedImpl, IDeferredResult<T>
{
	public CompletedResult(T result)
	{
		Result = result;
	}

	public T Result { get; }
	public StatusReport StatusMessage => null;
	public ProgressModel Progress => null;
	public bool IsCompleted => true;

	/// <summary>A handler added after completion is called at once.</summary>
	public event EventHandler Completed
	{
		add => value?.Invoke(this, EventArgs.Empty);
		remove { }
	}

	/// <summary>A handler added after completion is called at once.</summary>
	public event EventHandler Finished
	{
		add => value?.Invoke(this, EventArgs.Empty);
		remove { }
	}

	public void Cancel()
	{
	}

	public bool TryWait(int milliseconds) => true;
}

/// <summary>
/// What is known of a code address: its source line and the symbol it is in.
/// </summary>
public class LocationInfo
{
	public LocationInfo(AddressInfo address, DebuggerSourceLocation source, string symbol)
	{
		Address = address;
		Source = source;
		Symbol = symbol;
	}

	public AddressInfo Address { get; }
	public DebuggerSourceLocation Source { get; }
	public string Symbol { get; }
}

/// <summary>
/// What a location query looks up.
/// </summary>
[Flags]
public enum LocationQueryOptions
{
	None = 0,
	SourceLine = 1,
	Symbol = 2,
	All = SourceLine | Symbol,
}

/// <summary>
/// A value that is a text only: the result of an expression that could not be evaluated, or a
/// value a trace recorded as text.
/// </summary>
public class TextDebugValue : DebugValue
{
	readonly TextDataRenderer _Value;

	public TextDebugValue(string name, string text, string type, NodeFlag flags)
	{
		Name = name;
		Type = type;
		_Value = new TextDataRenderer(text, flags, null, null);
	}

	public string Name { get; }
	public string Type { get; }
	public ValueInfo Value => _Value;
	public FieldFlags RequestedFields { get; set; }
	public ChildrenCollection Children => null;

	public event EventHandler<NodeChangedEventArgs> Changed
	{
		add { }
		remove { }
	}

	public void Shutdown()
	{
	}
}

/// <summary>
/// A value that carries a text shown before it instead of its name.
/// </summary>
public interface IAnnotatedValue
{
	string GetAnnotation();
}

/// <summary>A value that is one number (a register, an integer or floating-point variable), which conditions test and graphs plot.</summary>
public interface ScalarValue : ValueInfo
{
	/// <summary>The number; hexString is its text in hexadecimal when the engine gave it so, else null.</summary>
	ExpressionValue GetScalarValue(out string hexString);
}

/// <summary>
/// A number read from recorded data, under the name of the expression it is the value of.
/// </summary>
public class RecordedNumberValue : DebugValue
{
	readonly NumberInfo _Value;

	public RecordedNumberValue(string name, string type, ExpressionValue value)
	{
		Name = name;
		Type = type;
		_Value = new NumberInfo(value);
	}

	public string Name { get; }
	public string Type { get; }
	public ValueInfo Value => _Value;
	public ExpressionValue Number => _Value.Number;
	public FieldFlags RequestedFields { get; set; }
	public ChildrenCollection Children => null;

	public event EventHandler<NodeChangedEventArgs> Changed
	{
		add { }
		remove { }
	}

	public void Shutdown()
	{
	}

	class NumberInfo : ScalarValue
	{
		public NumberInfo(ExpressionValue number) => Number = number;

		public ExpressionValue GetScalarValue(out string hexString)
		{
			hexString = null;
			return Number;
		}

		public ExpressionValue Number { get; }
		public NodeFlag Flags => default(NodeFlag);
		public Enum Icon => null;
		public string Format(PortableValueFormattingOptions options) => Number.Format(options);
		public bool IsSameValue(ValueInfo other) => other is NumberInfo n && n.Number.Equals(Number);
	}
}

/// <summary>
/// How a watch expression is evaluated (WatchEvaluationOptions is this name); the default
/// evaluates it in the current frame of a running session.
/// </summary>
public readonly struct WatchEvaluationOptions
{
	public WatchEvaluationOptions(WatchEvaluationFlags flags) => Flags = flags;

	public WatchEvaluationFlags Flags { get; }
}
