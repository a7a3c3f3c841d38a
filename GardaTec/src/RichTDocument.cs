using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.BuildLog;

/// <summary>
/// A read-only log text made of lines that each carry a severity, as the diagnostics console shows
/// it; lines are only ever appended.
/// </summary>
public class RichTDocument : NotifyPropertyChangedImpl
{
	readonly List<RichTDocumentLine> _Lines = new List<RichTDocumentLine>();
	readonly DisplayBuffer _Display;

	public RichTDocument(SystematicScope scope, ChangeListener<DocumentChange> log)
	{
		Scope = scope;
		Log = log;
		_Display = new DisplayBuffer(this);
	}

	public SystematicScope Scope { get; }
	public ChangeListener<DocumentChange> Log { get; }

	public IReadOnlyList<RichTDocumentLine> Lines => _Lines;

	/// <summary>Raised with the lines that were appended.</summary>
	public event EventHandler<RichTDocumentLine[]> LinesAdded;

	public void AddRange(IEnumerable<RichTDocumentLine> lines)
	{
		var added = lines?.ToArray() ?? Array.Empty<RichTDocumentLine>();
		if (added.Length == 0)
			return;
		_Lines.AddRange(added);
		LinesAdded?.Invoke(this, added);
		OnPropertyChanged(nameof(Lines));
	}

	public string GetText() => string.Join("\n", _Lines.Select(l => l.Text));

	public DisplayBuffer GetDisplayBuffer() => _Display;

	/// <summary>
	/// The cursor over the document that the search moves; the view shows and scrolls to it.
	/// </summary>
	public class DisplayBuffer
	{
		readonly RichTDocument _Document;

		internal DisplayBuffer(RichTDocument document)
		{
			_Document = document;
		}

		public SourceCoordinates Cursor { get; private set; }

		public event EventHandler CursorMoved;

		/// <summary>
		/// Finds the next occurrence of the text after the cursor (or the previous one before it)
		/// and puts the cursor on it; false when there is none. The search does not wrap.
		/// </summary>
		public bool MoveCursorToText(string text, bool backwards, bool ignoreCase)
		{
			var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			var lines = _Document._Lines;
			int line = Math.Max(0, Cursor.Line), offset = Math.Max(0, Cursor.CharOffset);
			if (backwards)
			{
				for (int i = Math.Min(line, lines.Count - 1); i >= 0; i--)
				{
					var t = lines[i].Text ?? "";
					int start = i == line ? Math.Min(offset, t.Length) - 1 : t.Length - 1;
					int found = start < 0 ? -1 : t.LastIndexOf(text, start, comparison);
					if (found >= 0)
						return MoveTo(new SourceCoordinates(i, found));
				}
			}
			else
			{
				for (int i = line; i < lines.Count; i++)
				{
					var t = lines[i].Text ?? "";
					int start = i == line && Cursor.Valid ? Math.Min(offset + 1, t.Length) : 0;
					int found = t.IndexOf(text, start, comparison);
					if (found >= 0)
						return MoveTo(new SourceCoordinates(i, found));
				}
			}
			return false;
		}

		bool MoveTo(SourceCoordinates position)
		{
			Cursor = position;
			CursorMoved?.Invoke(this, EventArgs.Empty);
			return true;
		}
	}
}

public class RichTDocumentLine
{
	public RichTDocumentLine(string text, BuildMessageSeverity severity)
	{
		Text = text;
		Severity = severity;
	}

	public string Text { get; }
	public BuildMessageSeverity Severity { get; }

	public override string ToString() => Text;
}
