using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;

/// <summary>
/// A value evaluated by gdb: its variable object, the expression that evaluates to it, its type
/// and number of children, the frame it was evaluated in, and the value it is a part of.
/// </summary>
internal class GdbValue
{
	public GdbValue(string name, string expression, string type, int childCount, FrameRef frame, GdbValue parent)
	{
		Name = name;
		Expression = expression;
		Type = type;
		ChildCount = childCount;
		Frame = frame;
		Parent = parent;
	}

	public string Name { get; }
	public string Expression { get; }
	public string Type { get; }
	public int ChildCount { get; }
	public FrameRef Frame { get; }
	public GdbValue Parent { get; }
	public bool IsArray => Type != null && Type.EndsWith("]");
}

/// <summary>Evaluates expressions in a frame of the stop through gdb's variable objects, and reads their parts.</summary>
internal class GdbDataAccess : IDebugDataAccess
{
	readonly GdbDebugEngine _Engine;

	public GdbDataAccess(GdbDebugEngine engine) => _Engine = engine;

	/// <summary>Evaluates in the frame given, else in the innermost frame of the stop; gdb's error (an unknown name) throws.</summary>
	public ExpressionValue4 EvaluateExpression(WaitParameters status, IFrameSelector frame, string expression, ValueFormattingMode mode)
	{
		FrameRef at = frame as FrameRef ?? _Engine.CurrentFrame;
		MiTuple info;
		try
		{
			info = _Engine.Run("-var-create " + at.Options + " - * " + GdbDebugEngine.Quote(expression), status);
		}
		catch (Exception) when (!status.IsCancelled)
		{
			// gdb tells why an expression has no value when it is evaluated ("No symbol ... in current context").
			_Engine.Run("-data-evaluate-expression " + at.Options + " " + GdbDebugEngine.Quote(expression), status);
			throw;
		}
		var value = new GdbValue(info.Text("name"), expression, info.Text("type"), info.Int("numchild") ?? 0, at, null);
		_Engine.AddVariable(value.Name);
		string text = info.Text("value");
		if (mode != ValueFormattingMode.Default && value.ChildCount == 0)
			text = _Engine.Run("-var-set-format " + value.Name + (mode == ValueFormattingMode.Hexadecimal ? " hexadecimal" : " decimal"), status).Text("value");
		return new ExpressionValue4(value, expression, new TextDataRenderer(text, NodeFlag.None, null, null), expression, value.Type);
	}

	public string GetTypeName(object handle, WaitParameters status) => (handle as GdbValue)?.Type;

	public ulong? GetSize(object handle, WaitParameters status)
	{
		var value = handle as GdbValue;
		return value == null ? null : _Engine.EvaluateNumber("sizeof(" + value.Expression + ")", value.Frame, status);
	}

	/// <summary>How far into the value it is a part of a member or element starts; null for a whole value or what a pointer points to.</summary>
	public long? GetOffset(object handle, WaitParameters status)
	{
		var value = handle as GdbValue;
		if (value?.Parent == null || value.Parent.Type?.EndsWith("*") != false)
			return null;
		return (long?)_Engine.EvaluateNumber("(char*)&(" + value.Expression + ") - (char*)&(" + value.Parent.Expression + ")", value.Frame, status);
	}

	public void SetValue(object handle, string newValue, WaitParameters status) => _Engine.Run("-var-assign " + ((GdbValue)handle).Name + " " + GdbDebugEngine.Quote(newValue), status);

	public IChildReader OpenChildren(object handle) => new ChildReader(this, (GdbValue)handle);

	/// <summary>Where the type that a member belongs to is defined (for a member or element), from gdb's symbol tables.</summary>
	public DebuggerSourceLocation GetSourceLocation(object handle, WaitParameters status)
	{
		string type = (handle as GdbValue)?.Parent?.Type;
		if (type == null)
			return default(DebuggerSourceLocation);
		string name = Regex.Replace(type, @"\b(const|volatile|struct|union|class|enum)\b|[\*&]|\[.*\]", "").Trim();
		foreach (MiTuple file in _Engine.Run("-symbol-info-types --name " + GdbDebugEngine.Quote("^" + name + "$"), status).Tuple("symbols")?.List("debug").OfType<MiTuple>() ?? Enumerable.Empty<MiTuple>())
		{
			MiTuple symbol = file.List("symbols").OfType<MiTuple>().FirstOrDefault(s => s.Int("line").HasValue);
			if (symbol != null)
				return new DebuggerSourceLocation(new DocumentPath(file.Text("fullname") ?? file.Text("filename")), symbol.Int("line").Value);
		}
		return default(DebuggerSourceLocation);
	}

	public T RunLoader<T>(DataLoader<T> loader, WaitParameters status) => loader(status);

	/// <summary>The children of a value, all of them or the elements from first up to (not including) end.</summary>
	internal ExpressionValue4[] ListChildren(GdbValue parent, int first, int end, WaitParameters status)
	{
		string range = first < 0 ? "" : " " + first + " " + end;
		return _Engine.Run("-var-list-children --all-values " + parent.Name + range, status).List("children").OfType<MiTuple>().Select(child =>
		{
			string member = child.Text("exp");
			string path;
			try
			{
				path = _Engine.Run("-var-info-path-expression " + child.Text("name"), status).Text("path_expr");
			}
			catch (Exception)
			{
				// The access groups of a C++ class ("public") have no expression of their own.
				path = member;
			}
			var value = new GdbValue(child.Text("name"), path, child.Text("type"), child.Int("numchild") ?? 0, parent.Frame, parent);
			return new ExpressionValue4(value, parent.IsArray ? "[" + member + "]" : member, new TextDataRenderer(child.Text("value") ?? "", NodeFlag.None, null, null), path, value.Type);
		}).ToArray();
	}

	/// <summary>An array is read a range of elements at a time; any other value gives all its children at once.</summary>
	class ChildReader : IChildReader
	{
		readonly GdbDataAccess _Access;
		readonly GdbValue _Value;
		bool _Read;

		public ChildReader(GdbDataAccess access, GdbValue value)
		{
			_Access = access;
			_Value = value;
		}

		public CollectionAccessor GetCollection(WaitParameters status) => _Value.IsArray && _Value.ChildCount > 0 ? new ArrayElements(_Access, _Value) : null;

		public ExpressionValue4[] ReadNext(WaitParameters status)
		{
			if (_Read)
				return null;
			_Read = true;
			return _Access.ListChildren(_Value, -1, 0, status);
		}

		/// <summary>The children's variable objects go with their parent's, when the program moves on.</summary>
		public void Dispose()
		{
		}
	}

	class ArrayElements : CollectionAccessor
	{
		readonly GdbDataAccess _Access;
		readonly GdbValue _Array;

		public ArrayElements(GdbDataAccess access, GdbValue array)
		{
			_Access = access;
			_Array = array;
		}

		public int GetCount() => _Array.ChildCount;

		public ExpressionValue4[] GetElements(int first, int count, WaitParameters status) => _Access.ListChildren(_Array, first, first + count, status);
	}
}

/// <summary>Evaluates what the debugger's windows ask for in a frame of the stop: its locals, watch expressions, registers and locations.</summary>
internal class GdbEvaluator : Evaluator
{
	readonly GdbDebugEngine _Engine;

	public GdbEvaluator(GdbDebugEngine engine) => _Engine = engine;

	public EvaluatedValues Evaluate(ExpressionOptions options) => new EvaluatedValues(LoadExpressions(null, options, default(WaitParameters)).Select(v => (DebugValue)new TextDebugValue(v.GetName(), v.GetValue()?.ToString(), v.GetValueType(), v.GetHandle() == null ? NodeFlag.Error : NodeFlag.None)).ToArray());

	/// <summary>A live stop has no expressions recorded with it.</summary>
	public ExpressionEntry[] GetExpressions() => Array.Empty<ExpressionEntry>();

	/// <summary>
	/// The frame's locals and arguments (their names, types and, for simple types, values), or the
	/// expressions asked for, each evaluated on its own so that one error does not hide the others.
	/// </summary>
	public ExpressionValue4[] LoadExpressions(IFrameSelector scope, ExpressionOptions options, WaitParameters status)
	{
		FrameRef frame = scope as FrameRef ?? _Engine.CurrentFrame;
		if (options is ExpressionOptions.Locals)
		{
			return _Engine.Run("-stack-list-variables " + frame.Options + " --simple-values", status).List("variables").OfType<MiTuple>()
				.Select(v => new ExpressionValue4(null, v.Text("name"), new TextDataRenderer(v.Text("value") ?? "{...}", NodeFlag.None, null, null), v.Text("name"), v.Text("type"))).ToArray();
		}
		string[] expressions = options switch
		{
			ExpressionOptions.ExpressionList list => list.Expressions,
			ExpressionOptions.NamedExpressions named => named.Requests.Select(r => r.EvaluatableExpression).ToArray(),
			ExpressionOptions.Expressions recorded => recorded.Requests.Select(r => r.EvaluatableExpression).ToArray(),
			_ => Array.Empty<string>(),
		};
		return expressions.Select(expression =>
		{
			try
			{
				return _Engine.DataAccess.EvaluateExpression(status, frame, expression, ValueFormattingMode.Default);
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				return new ExpressionValue4(null, expression, new TextDataRenderer(ex.Message, NodeFlag.Error, null, null), expression);
			}
		}).ToArray();
	}

	/// <summary>Sets the register of the frame to the value.</summary>
	public bool LoadRegisterValues(RegisterRef target, string name, WaitParameters status)
	{
		_Engine.Run("-data-evaluate-expression " + ((FrameRef)target.FrameHandle).Options + " " + GdbDebugEngine.Quote("$" + target.Name + " = " + name), status);
		return true;
	}

	/// <summary>The frame's registers, in hexadecimal, as gdb names them.</summary>
	public IFrameDetails GetFrameDetails(object frameHandle, string[] paths, WaitParameters status)
	{
		var frame = (FrameRef)frameHandle;
		string[] names = _Engine.Run("-data-list-register-names " + frame.Options, status).List("register-names").OfType<string>().ToArray();
		RegisterEntryData[] registers = _Engine.Run("-data-list-register-values " + frame.Options + " --skip-unavailable x", status).List("register-values").OfType<MiTuple>()
			.Where(r => r.Int("number") is int n && n < names.Length && names[n] != "")
			.Select(r => new RegisterEntryData(names[r.Int("number").Value], r.Text("value"), new RegisterRef(frameHandle, names[r.Int("number").Value]))).ToArray();
		return new FrameDetails(new[] { new RegisterGroupData("CPU", registers) });
	}

	public LocationInfo QueryLocation(AddressExpression address, LocationQueryOptions options, WaitParameters status)
	{
		CodeLocation location = _Engine.Describe(_Engine.ResolveAddress(address, status), status, out string symbol);
		return new LocationInfo(location, (options & LocationQueryOptions.SourceLine) != 0 ? location.Location : default(DebuggerSourceLocation), (options & LocationQueryOptions.Symbol) != 0 ? symbol : null);
	}

	class FrameDetails : IFrameDetails
	{
		public FrameDetails(RegisterGroupData[] registerSets) => RegisterSets = registerSets;

		public IEnumerable<RegisterGroupData> RegisterSets { get; }

		/// <summary>gdb does not tell how much of the stack a frame takes.</summary>
		public StackExtent Extent => null;
	}
}
