using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DravidorDevTools.Debugging;
using DravidorDevTools.Documents;
using DravidorDevTools.FileFormats.TraceFiles;

/// <summary>
/// A tracepoint written into the source code: it sits on a line of a file, has a name (its
/// combined ID may put it into folders, "group/sub/name"), the text of its condition (a number
/// whose sign tells whether it is enabled and whose magnitude is its level) and the expression
/// it records. While a session records, the events it produced are counted in its runtime state.
/// Property changes are raised under the names "Summary" (name), "Condition", "Location",
/// "SymbolName" and "AttachedTracepoint".
/// </summary>
public class CodedTracepoint : INotifyPropertyChanged, ITracepointDefinition
{
	DebuggerSourceLocation _Location;
	string _CombinedID;
	string _Condition;
	string _Expression;
	string _SymbolName;
	ulong _Address;
	RuntimeState _Runtime;

	public CodedTracepoint(DebuggerSourceLocation location, string combinedID, string condition, string expression, string symbolName = null, ulong address = 0, DateTime created = default(DateTime))
	{
		_Location = location;
		_CombinedID = combinedID;
		_Condition = condition;
		_Expression = expression;
		_SymbolName = symbolName;
		_Address = address;
		Created = created == default(DateTime) ? DateTime.UtcNow : created;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public DateTime Created { get; }

	/// <summary>The line the tracepoint is on.</summary>
	public DebuggerSourceLocation PrintableLocation() => _Location;
	public DebuggerSourceLocation GetLocation() => _Location;
	public DebuggerSourceLocation GetPreferredSourceLocation() => _Location;

	/// <summary>The path the tracepoint's name puts it at ("group/sub/name"), or null when its name has no folders.</summary>
	public string PrintableIndexedLocation()
	{
		var parts = PathHelper.SplitCombinedID(_CombinedID, true);
		return parts != null && parts.Length > 1 ? PathHelper.CombinePath(parts) : null;
	}

	/// <summary>The path of a tracepoint whose name has no folders: its file's name, then its own name.</summary>
	public string DefaultGroupPath() => PathHelper.CombinePath(new[] { _Location.File.FileName ?? "Unnamed", GetUniqueName() });

	/// <summary>The name that identifies the tracepoint: the last part of its combined ID, or its file and line when it has none.</summary>
	public string GetUniqueName()
	{
		var last = PathHelper.SplitCombinedID(_CombinedID, true)?.LastOrDefault();
		return !string.IsNullOrEmpty(last) ? last : _Location.File.FileName + ":" + _Location.OneBasedLine;
	}

	public string GetCombinedID() => _CombinedID;
	public string GetResultFormat() => _Condition;
	public string GetLevelTag() => _Condition;
	public string GetExpression() => _Expression;
	public string GetSymbolName() => _SymbolName;
	public ulong GetAddress() => _Address;
	public DateTime GetCreated() => Created;

	/// <summary>The recording state of the tracepoint in the running session, or null when no session recorded it.</summary>
	public RuntimeState GetAttachedTracepoint() => _Runtime;
	public RuntimeState GetBreakpointState() => _Runtime;
	public RuntimeState TryGetRuntimeProperties() => _Runtime;

	/// <summary>The tracepoint's popup model, as the breakpoint margin shows it over its line.</summary>
	public TracepointContent CreateItem() => new TracepointContent(this);

	public CodedTracepoint GetCodedTracepoint() => this;
	public CodedTracepoint ToCodedTracepoint() => this;

	public void SetCondition(string condition)
	{
		if (_Condition == condition)
			return;
		_Condition = condition;
		OnPropertyChanged("Condition");
	}

	public void SetLocation(DebuggerSourceLocation location, ulong address)
	{
		_Location = location;
		_Address = address;
		OnPropertyChanged("Location");
	}

	public void SetSymbolName(string symbolName)
	{
		if (_SymbolName == symbolName)
			return;
		_SymbolName = symbolName;
		OnPropertyChanged("SymbolName");
	}

	/// <summary>Connects the tracepoint to the state a recording session keeps for it (null disconnects it).</summary>
	public void Attach(RuntimeState state)
	{
		if (_Runtime == state)
			return;
		_Runtime = state;
		OnPropertyChanged("AttachedTracepoint");
	}

	protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

	public override string ToString() => GetUniqueName();

	/// <summary>
	/// What a recording session knows of a coded tracepoint: how many events it recorded (with
	/// the serial number of each), and whether the user hid its events from the views.
	/// </summary>
	public class RuntimeState
	{
		readonly List<int> _Serials = new List<int>();
		readonly RecordedTraceEvents _Trace;

		/// <summary>The recording state of a tracepoint whose events go into the trace.</summary>
		public RuntimeState(RecordedTraceEvents trace) => _Trace = trace;

		/// <summary>The trace the tracepoint's events are in.</summary>
		public RecordedTraceEvents GetTraceEventBackend() => _Trace;

		public bool HideEvents { get; set; }

		public int EventCount
		{
			get
			{
				lock (_Serials)
					return _Serials.Count;
			}
		}

		/// <summary>The number of events recorded so far; compared with a scope's first serial number.</summary>
		public int GetNumEventResults()
		{
			lock (_Serials)
				return _Serials.Count == 0 ? 0 : _Serials[_Serials.Count - 1] + 1;
		}

		public void AddEvent(int serialNumber)
		{
			lock (_Serials)
				_Serials.Add(serialNumber);
		}
	}
}

/// <summary>
/// Orders source locations by file path, then line.
/// </summary>
public static class DebuggerSourceLocationOrder
{
	public static int CompareTo(this DebuggerSourceLocation location, DebuggerSourceLocation other)
	{
		int result = string.Compare(location.File.FullPath, other.File.FullPath, StringComparison.OrdinalIgnoreCase);
		return result != 0 ? result : location.OneBasedLine.CompareTo(other.OneBasedLine);
	}
}

/// <summary>
/// Whether coded tracepoints are enabled: the condition text is a number, and a tracepoint is
/// disabled when it is "0" or negative. A condition that is not a number leaves the state open (null).
/// </summary>
public static class CheckStateHelper
{
	public static bool? GetCheckState(CodedTracepoint tracepoint)
	{
		if (tracepoint == null)
			return null;
		if (!int.TryParse(tracepoint.GetResultFormat(), out int value))
			return null;
		return value > 0;
	}

	public static bool? GetTracepointIsChecked(CodedTracepoint tracepoint) => GetCheckState(tracepoint);
}

/// <summary>
/// A file path compared the way the file system does: case-insensitively, with either slash.
/// ActualPath is the path as it was given.
/// </summary>
public sealed class CanonicalDocumentPath : IEquatable<CanonicalDocumentPath>
{
	readonly string _Key;

	CanonicalDocumentPath(DocumentPath path)
	{
		ActualPath = path;
		_Key = (path.FullPath ?? "").Replace('\\', '/').ToLowerInvariant();
	}

	public DocumentPath ActualPath { get; }

	public static CanonicalDocumentPath Make(DocumentPath path) => new CanonicalDocumentPath(path);

	public bool Equals(CanonicalDocumentPath other) => other != null && other._Key == _Key;
	public override bool Equals(object obj) => Equals(obj as CanonicalDocumentPath);
	public override int GetHashCode() => _Key.GetHashCode();
	public override string ToString() => ActualPath.FullPath;
}

/// <summary>
/// A line of a file (lines count from 1): the key coded tracepoints are found by.
/// </summary>
public readonly struct SourceLineKey : IEquatable<SourceLineKey>
{
	readonly CanonicalDocumentPath _Document;
	readonly int _Line;

	public SourceLineKey(CanonicalDocumentPath document, int oneBasedLine)
	{
		_Document = document;
		_Line = oneBasedLine;
	}

	public CanonicalDocumentPath GetDocument() => _Document;
	public int GetLineNumber() => _Line;

	public bool Equals(SourceLineKey other) => _Line == other._Line && Equals(_Document, other._Document);
	public override bool Equals(object obj) => obj is SourceLineKey other && Equals(other);
	public override int GetHashCode() => (_Document?.GetHashCode() ?? 0) * 31 + _Line;
}

/// <summary>
/// One hit of a gigatracepoint reported by the target: the address it fired at, the condition
/// text of the tracepoint, the raw data it recorded, its timestamp, and whether it was flagged.
/// </summary>
public class GigatracepointHit
{
	public GigatracepointHit(ulong address, string condition, byte[] data, ulong timestamp, bool flagged)
	{
		Address = address;
		Condition = condition;
		Data = data;
		Timestamp = timestamp;
		Flagged = flagged;
	}

	public ulong Address { get; }
	public string Condition { get; }
	public byte[] Data { get; }
	public ulong Timestamp { get; }
	public bool Flagged { get; }
}

/// <summary>
/// Finds the source line an address belongs to.
/// </summary>
public interface IAddressResolver
{
	DebuggerSourceLocation ResolveLocation(ulong address);
}

/// <summary>
/// A document editor that can edit the coded tracepoints in its text.
/// </summary>
public interface ITracepointManager
{
	/// <summary>The coded tracepoint on the line, or null.</summary>
	IEditableCodedTracepoint GetTracepointByZeroBasedLineNumber(int line);
	/// <summary>Saves the edits made to the document.</summary>
	void Save();
}

/// <summary>
/// A coded tracepoint in an editor's text, to be changed there.
/// </summary>
public interface IEditableCodedTracepoint
{
	/// <summary>Removes the tracepoint from the text.</summary>
	void DeleteSelf();
	/// <summary>Replaces the condition text.</summary>
	void UpdateExpression(string condition);
	/// <summary>Replaces the combined ID (the name with its folders).</summary>
	void SetName(string combinedID);
}

/// <summary>
/// The breakpoints and coded tracepoints of a document.
/// </summary>
public interface IBreakpointList
{
	CodedTracepoint FindTracepoint(int line);
	IEnumerable<CodedTracepoint> GetTracepoints();
	/// <summary>Tells the list the document's current text (null: unknown), so tracepoints on lines that no longer exist are dropped.</summary>
	void UpdateSourceText(string text);
}

/// <summary>
/// The coded tracepoints of one document, by zero-based line, and the outline of the document
/// that gives each tracepoint the symbol (function) it is in.
/// </summary>
public class DocumentBreakpoints : IBreakpointList, IDisposable
{
	readonly Dictionary<int, CodedTracepoint> _Tracepoints = new Dictionary<int, CodedTracepoint>();
	SemanticOutline2 _Outline;

	public DocumentBreakpoints(DocumentPath path)
	{
		Path = path;
	}

	public DocumentPath Path { get; }

	public event EventHandler Changed;

	/// <summary>Replaces the tracepoints of the document.</summary>
	public void SetTracepoints(IEnumerable<CodedTracepoint> tracepoints)
	{
		lock (_Tracepoints)
		{
			_Tracepoints.Clear();
			foreach (var tp in tracepoints ?? Enumerable.Empty<CodedTracepoint>())
				_Tracepoints[tp.PrintableLocation().ZeroBasedLine] = tp;
		}
		UpdateSymbolNames();
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Raised once the document's editor closed; the owner stops tracking it.</summary>
	public event EventHandler Disposed;

	public void Dispose()
	{
		Disposed?.Invoke(this, EventArgs.Empty);
		Changed = null;
	}

	/// <summary>The tracepoint on a zero-based line, or null.</summary>
	public CodedTracepoint FindTracepoint(int line)
	{
		lock (_Tracepoints)
			return _Tracepoints.TryGetValue(line, out var tp) ? tp : null;
	}

	public IEnumerable<CodedTracepoint> GetTracepoints()
	{
		lock (_Tracepoints)
			return _Tracepoints.Values.ToArray();
	}

	public void UpdateSourceText(string text)
	{
		if (text == null)
			return;
		int lineCount = 1;
		foreach (char c in text)
			if (c == '\n')
				lineCount++;
		bool changed = false;
		lock (_Tracepoints)
		{
			foreach (var line in _Tracepoints.Keys.Where(l => l >= lineCount).ToArray())
				changed |= _Tracepoints.Remove(line);
		}
		if (changed)
			Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Takes the outline of the document, so the tracepoints know which symbol they are in.</summary>
	public void AddBreakpoint(SemanticOutline2 outline)
	{
		_Outline = outline;
		UpdateSymbolNames();
	}

	void UpdateSymbolNames()
	{
		var roots = _Outline?.GetTopLevelNodes();
		if (roots == null || roots.Length == 0)
			return;
		foreach (var tp in GetTracepoints())
		{
			var node = FindInnermost(roots, tp.PrintableLocation().ZeroBasedLine);
			if (node != null)
				tp.SetSymbolName(node.Name.ToString());
		}
	}

	/// <summary>The deepest outline node whose range holds the line, or null.</summary>
	static DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode FindInnermost(IEnumerable<DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode> nodes, int line)
	{
		foreach (var node in nodes ?? Enumerable.Empty<DravidorDevTools.Parsing.SemanticOutline.RootedSemanticOutlineNode>())
		{
			var range = node.EntireRange;
			if (!range.IsValid || line < range.InclusiveStart.Line || line > range.ExclusiveEnd.Line)
				continue;
			return FindInnermost(node.ChildNodes?.AllNodes, line) ?? node;
		}
		return null;
	}
}

/// <summary>
/// The popup content of a line with a coded tracepoint.
/// </summary>
public class TracepointContent : IDebugItem
{
	public TracepointContent(CodedTracepoint tracepoint)
	{
		Tracepoint = tracepoint;
	}

	public CodedTracepoint Tracepoint { get; }
}
