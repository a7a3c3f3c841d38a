using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Debugging;

/// <summary>
/// Which values a frame should be asked for: its local variables, a list of expressions, every
/// value recorded with an event, or a text that a language service shows instead of values. The
/// debug engine evaluates the request; the subclasses only describe it.
/// </summary>
public abstract class ExpressionOptions
{
	/// <summary>
	/// Where a recording job keeps the bytes it reads for the values of this request; null when
	/// nothing is recorded.
	/// </summary>
	public ByteInfo pendingRecorder;

	/// <summary>
	/// The display rule for each expression, by expression text; null when none is set.
	/// </summary>
	public FormatTable Formats;

	public class FormatTable
	{
		readonly Dictionary<string, ExpansionRule> _Rules = new Dictionary<string, ExpansionRule>();

		public void SetFormat(string expression, ExpansionRule rule) => _Rules[expression] = rule;

		public ExpansionRule GetFormat(string expression) => expression != null && _Rules.TryGetValue(expression, out var rule) ? rule : null;
	}

	/// <summary>
	/// The local variables of the frame.
	/// </summary>
	public class Locals : ExpressionOptions
	{
	}

	public class LocalVariables : Locals
	{
	}

	/// <summary>
	/// Every value that was recorded with a trace event.
	/// </summary>
	public class AllValues : ExpressionOptions
	{
	}

	/// <summary>
	/// The given expressions, by their text.
	/// </summary>
	public class ExpressionList : ExpressionOptions
	{
		public ExpressionList(string[] expressions)
		{
			Expressions = expressions;
		}

		public string[] Expressions { get; }

		/// <summary>Where in the expression text the evaluation is asked for (a completion at a column); null for the whole expression.</summary>
		public ExpressionCursor Cursor { get; set; }
	}

	/// <summary>
	/// Expressions that a recording job adds to what it records.
	/// </summary>
	public class Expressions : ExpressionOptions
	{
		public Expressions(WatchExpressionRequest[] requests)
		{
			Requests = requests ?? Array.Empty<WatchExpressionRequest>();
		}

		public WatchExpressionRequest[] Requests { get; }
	}

	/// <summary>
	/// Named watch expressions, as a watch sheet or the auto-watch collector gives them.
	/// </summary>
	public class NamedExpressions : ExpressionOptions
	{
		public NamedExpressions(WatchExpressionRequest[] requests)
		{
			Requests = requests ?? Array.Empty<WatchExpressionRequest>();
		}

		public NamedExpressions(string[] names) : this(names?.Select(n => new WatchExpressionRequest(n)).ToArray())
		{
		}

		public WatchExpressionRequest[] Requests { get; }
	}

	/// <summary>
	/// Lines of text to show in place of values, such as a hover tip from a language service.
	/// </summary>
	public class TextContent : ExpressionOptions
	{
		public TextContent(string[] lines)
		{
			Lines = lines;
		}

		public string[] Lines { get; }
	}
}

/// <summary>
/// A debugged value as a recorded session keeps it: the value itself, its key in the session's
/// expression registry, and the way to reach its children.
/// </summary>
public interface ExpressionValue2
{
	DebugValue GetValue();
	DebugValue GetPropertyValue();
	TypeInfo GetTypeInfo();
	ExpressionValue2 WithChildValue(DebugValue child);
}

/// <summary>
/// A position in the text of an expression that an evaluation is asked for.
/// </summary>
public abstract class ExpressionCursor
{
	/// <summary>The position at a one-based column of the expression's text.</summary>
	public sealed class AtColumn : ExpressionCursor
	{
		public AtColumn(int column) => Column = column;

		public int Column { get; }
	}
}
