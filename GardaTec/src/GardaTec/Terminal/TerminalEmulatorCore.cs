using System;
using System.Collections.Generic;
using System.Text;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Editor.Coordinates;

namespace GardaTec.Terminal
{
	/// <summary>The attributes a terminal keeps per character cell and per line.</summary>
	public static class TerminalAttributes
	{
		/// <summary>
		/// The attributes of one cell: foreground (ForegroundIndex) and background (BackgroundIndex) colour indices (0 is
		/// the default colour, 1-8 the ANSI colours), bold/bright (Bright), reverse video (ReverseVideo), the
		/// tag of an echoed command result (EchoedResult) and the link the cell belongs to (Link).
		/// </summary>
		public struct CellAttributes
		{
			public byte ForegroundIndex;
			public byte BackgroundIndex;
			public bool Bright;
			public bool ReverseVideo;
			public CommandResult EchoedResult;
			public LinkInfo Link;

			/// <summary>True when both cells look the same and belong to the same link and tag.</summary>
			public bool IsSameAs(CellAttributes other) => ForegroundIndex == other.ForegroundIndex && BackgroundIndex == other.BackgroundIndex && Bright == other.Bright && ReverseVideo == other.ReverseVideo && EchoedResult == other.EchoedResult && Link.Link == other.Link.Link;
		}

		/// <summary>The link a cell is part of (Link), if any.</summary>
		public struct LinkInfo
		{
			public HyperlinkGroupBuilder.ShowableLink Link;
		}

		/// <summary>
		/// The attributes of one line: its cells (Cells), when it was written (Timestamp), the tag of
		/// a command-exit line (Tag) and whether it is grayed out (IsGrayedOut).
		/// </summary>
		public class LineAttributes
		{
			public CellAttributes[] Cells;
			public DateTime Timestamp;
			public object Tag;
			public bool IsGrayedOut;
		}
	}

	/// <summary>The line attributes of a terminal document, by line index.</summary>
	public class LineAttributeTable
	{
		readonly List<TerminalAttributes.LineAttributes> _Lines = new List<TerminalAttributes.LineAttributes>();

		public int Count => _Lines.Count;

		/// <summary>The attributes of a line; a line never written gives an empty record.</summary>
		public TerminalAttributes.LineAttributes GetLineAttributes(int line) => line >= 0 && line < _Lines.Count ? _Lines[line] ?? new TerminalAttributes.LineAttributes() : new TerminalAttributes.LineAttributes();

		TerminalAttributes.LineAttributes Ensure(int line)
		{
			while (_Lines.Count <= line)
				_Lines.Add(new TerminalAttributes.LineAttributes { Timestamp = DateTime.Now });
			return _Lines[line];
		}

		/// <summary>Marks cells [start, limit) of a line as the given link.</summary>
		public void SetLink(int line, int start, int limit, HyperlinkGroupBuilder.ShowableLink link)
		{
			if (line < 0 || start >= limit)
				return;
			var attrs = Ensure(line);
			Resize(attrs, limit);
			for (int i = Math.Max(0, start); i < limit; i++)
				attrs.Cells[i].Link.Link = link;
		}

		static void Resize(TerminalAttributes.LineAttributes attrs, int length)
		{
			if (attrs.Cells == null)
				attrs.Cells = new TerminalAttributes.CellAttributes[length];
			else if (attrs.Cells.Length < length)
				Array.Resize(ref attrs.Cells, length);
		}

		/// <summary>Gives cells [start, start + count) of a line the attributes.</summary>
		public void SetCells(int line, int start, int count, TerminalAttributes.CellAttributes value)
		{
			var attrs = Ensure(line);
			Resize(attrs, start + count);
			for (int i = start; i < start + count; i++)
				attrs.Cells[i] = value;
		}

		/// <summary>Cuts the cells of a line from the given column on.</summary>
		public void Truncate(int line, int column)
		{
			if (line >= _Lines.Count || _Lines[line].Cells == null || _Lines[line].Cells.Length <= column)
				return;
			Array.Resize(ref _Lines[line].Cells, Math.Max(0, column));
		}

		public void SetTag(int line, object tag) => Ensure(line).Tag = tag;

		public void RemoveLines(int start, int count)
		{
			if (start >= _Lines.Count)
				return;
			_Lines.RemoveRange(start, Math.Min(count, _Lines.Count - start));
		}

		public void Clear() => _Lines.Clear();
	}

	/// <summary>What the terminal changed in its view since the last update.</summary>
	[Flags]
	public enum TerminalViewChange
	{
		None = 0,
		ContentChanged = 1,
		CursorMoved = 2,
	}

	/// <summary>The document a terminal writes its screen into.</summary>
	public interface ITerminalDocument
	{
		int LineCount { get; }
		string AllText { get; }
		void AppendLine(string text);
		string GetLine(int line);
		void InsertText(SourceCoordinates position, string text);
		void RemoveLines(int startLine, int count);
		/// <summary>A length of 0 or less replaces to the end of the line.</summary>
		void ReplaceLineSubstring(SourceCoordinates start, int length, string text);
		void ResetContent();
		/// <summary>Makes this the document the view shows.</summary>
		void Activate();
	}

	/// <summary>The view a terminal draws into.</summary>
	public interface ITerminalView
	{
		int VisibleLines { get; }
		int VisibleColumns { get; }
		bool HScrollVisible { set; }
		bool HideCursor { get; set; }
		bool NeedsLineAttributes { get; }
		void Beep();
		IDisposable BeginTrackingMouse();
		void ClearSelection(bool keepAnchor);
		ITerminalDocument CreateEmptyDocument(LineAttributeTable attributes);
		void MoveCaret(SourceCoordinates position);
		void OnLineLengthIncreased(int length);
		void RequestForcibleCursorUpdating();
		void Update(TerminalViewChange what);
	}

	/// <summary>Where a terminal sends the bytes of keys and mouse reports.</summary>
	public interface ITerminalInput
	{
		bool SendTerminalInput(byte[] data, InputSource source);
	}

	/// <summary>A mouse event in the terminal area; a handler that consumes it marks it handled.</summary>
	public class TerminalMouseEventArgs : EventArgs
	{
		public bool Handled { get; private set; }
		public int Column, Row;

		public void SetHandled(bool handled) => Handled = handled;

		/// <summary>A turn of the mouse wheel: positive away from the user.</summary>
		public class Wheel : TerminalMouseEventArgs
		{
			readonly int _Delta;

			public Wheel(int delta, int column = 0, int row = 0)
			{
				_Delta = delta;
				Column = column;
				Row = row;
			}

			public int GetDelta() => _Delta;
		}
	}

	/// <summary>
	/// A VT100/xterm terminal emulator: it interprets program output (text with control characters
	/// and escape sequences) into lines of a document and their colours, keeps the cursor, and turns
	/// keys into the bytes a program expects. The screen is the last VisibleLines lines of the
	/// document; everything above it is history.
	/// </summary>
	public class TerminalController
	{
		/// <summary>The cursor: column Column on document line Line.</summary>
		public struct Cursor
		{
			public int Column;
			public int Line;
		}

		readonly ITerminalView _View;
		readonly ITerminalInput _Input;
		readonly LineAttributeTable _Attributes = new LineAttributeTable();
		readonly ITerminalDocument _Document;
		readonly StringBuilder _Sequence = new StringBuilder();
		int _Row, _Column, _SavedRow, _SavedColumn;
		int _MaxLines = int.MaxValue;
		TerminalDimensions _Size;
		ParserState _State;
		bool _ApplicationCursorKeys, _MouseTracking;

		enum ParserState
		{
			Text,
			Escape,
			Csi,
			Osc,
			OscEscape,
			Charset,
		}

		public TerminalController(ITerminalView view, ITerminalInput input)
		{
			_View = view;
			_Input = input;
			_Document = view.CreateEmptyDocument(_Attributes);
			_Document.Activate();
		}

		/// <summary>The attributes new text is written with.</summary>
		public TerminalAttributes.CellAttributes CurrentAttributes { get; set; }

		public LineAttributeTable Attributes => _Attributes;
		public ITerminalDocument Document => _Document;

		/// <summary>The size the view has room for.</summary>
		public TerminalDimensions GetViewSize() => new TerminalDimensions(Math.Max(1, _View.VisibleColumns), Math.Max(1, _View.VisibleLines));

		/// <summary>Takes the size the program was told about.</summary>
		public void SetSize(TerminalDimensions size) => _Size = size;

		int Rows => _Size.Rows > 0 ? _Size.Rows : Math.Max(1, _View.VisibleLines);

		/// <summary>The first document line of the screen.</summary>
		int ScreenTop => Math.Max(0, _Document.LineCount - Rows);

		/// <summary>Keeps at most this many lines; older ones are dropped.</summary>
		public void SetMaxLines(int maxLines)
		{
			_MaxLines = Math.Max(1, maxLines);
			TrimHistory();
		}

		public Cursor GetCursor() => new Cursor { Column = _Column, Line = _Row };

		/// <summary>The cursor's column.</summary>
		public int GetColumn() => _Column;

		/// <summary>Moves the cursor to a column of its line.</summary>
		public void MoveToColumn(int column)
		{
			_Column = Math.Max(0, column);
			UpdateView(TerminalViewChange.CursorMoved);
		}

		/// <summary>Moves the cursor; moving below the last line adds lines when allowed.</summary>
		public void MoveCursor(int columns, int lines, bool addLines)
		{
			_Column = Math.Max(0, _Column + columns);
			int row = Math.Max(0, _Row + lines);
			if (addLines)
				EnsureLine(row);
			else
				row = Math.Min(row, _Document.LineCount - 1);
			_Row = Math.Max(0, row);
			UpdateView(TerminalViewChange.CursorMoved);
		}

		/// <summary>Ends the line: the cursor goes to the start of the next one.</summary>
		public void NewLine()
		{
			_Column = 0;
			LineFeed();
			UpdateView(TerminalViewChange.ContentChanged | TerminalViewChange.CursorMoved);
		}

		/// <summary>Writes program output, interpreting control characters and escape sequences.</summary>
		public void WriteOutput(string text)
		{
			if (string.IsNullOrEmpty(text))
				return;
			var run = new StringBuilder();
			foreach (char ch in text)
			{
				if (_State != ParserState.Text)
				{
					ProcessSequenceChar(ch);
					continue;
				}
				if (ch >= ' ' && ch != '\x7f')
				{
					run.Append(ch);
					continue;
				}
				Flush(run);
				ProcessControl(ch);
			}
			Flush(run);
			UpdateView(TerminalViewChange.ContentChanged | TerminalViewChange.CursorMoved);
		}

		/// <summary>
		/// Writes text as it is; with raw set, line breaks in it only move the cursor and nothing
		/// else is interpreted.
		/// </summary>
		public void WriteText(string text, bool raw)
		{
			if (!raw)
			{
				WriteOutput(text);
				return;
			}
			var run = new StringBuilder();
			foreach (char ch in text ?? "")
			{
				if (ch == '\n' || ch == '\r')
				{
					Flush(run);
					if (ch == '\n')
						LineFeed();
					else
						_Column = 0;
				}
				else
					run.Append(ch);
			}
			Flush(run);
			UpdateView(TerminalViewChange.ContentChanged | TerminalViewChange.CursorMoved);
		}

		/// <summary>
		/// Marks the start of a command: its line is written on a fresh line and the line after it
		/// is where its output begins. Returns the line the command was written on.
		/// </summary>
		public int WriteCommandLine(string commandLine)
		{
			if (_Column > 0 || _Document.GetLine(_Row)?.Length > 0)
				NewLine();
			int line = _Row;
			if (!string.IsNullOrEmpty(commandLine))
				WriteText(commandLine, true);
			NewLine();
			return line;
		}

		/// <summary>Writes a line with a tag (the exit note of a command) and returns the line.</summary>
		public int WriteTaggedLine(string text, object tag)
		{
			if (_Column > 0 || _Document.GetLine(_Row)?.Length > 0)
				NewLine();
			int line = _Row;
			WriteText(text, true);
			_Attributes.SetTag(line, tag);
			NewLine();
			return line;
		}

		/// <summary>Replaces the text of a line written by WriteTaggedLine, keeping its tag.</summary>
		public void ReplaceTaggedLine(int line, object tag, string text)
		{
			if (line < 0 || line >= _Document.LineCount)
				return;
			_Document.ReplaceLineSubstring(new SourceCoordinates(line, 0), 0, text);
			_Attributes.SetTag(line, tag);
			UpdateView(TerminalViewChange.ContentChanged);
		}

		/// <summary>Forgets everything: text, history, colours and the cursor.</summary>
		public void Reset()
		{
			_Document.ResetContent();
			_Attributes.Clear();
			_Row = _Column = 0;
			CurrentAttributes = default(TerminalAttributes.CellAttributes);
			_State = ParserState.Text;
			_ApplicationCursorKeys = _MouseTracking = false;
			_View.HideCursor = false;
			UpdateView(TerminalViewChange.ContentChanged | TerminalViewChange.CursorMoved);
		}

		/// <summary>Clears the screen: the visible lines scroll into history and the cursor goes home.</summary>
		public void ClearScreen()
		{
			if (_Column > 0 || _Document.GetLine(_Row)?.Length > 0)
				NewLine();
			for (int i = 1; i < Rows; i++)
				_Document.AppendLine("");
			_Row = ScreenTop;
			_Column = 0;
			TrimHistory();
			UpdateView(TerminalViewChange.ContentChanged | TerminalViewChange.CursorMoved);
		}

		/// <summary>
		/// Sends the bytes of a key that has no text (arrows, Home, function keys...). Returns false
		/// for keys this terminal does not translate.
		/// </summary>
		public bool SendKey(PortableKeyCode key, bool applicationMode, PortableKeyModifiers modifiers)
		{
			string seq = TranslateKey(key, applicationMode || _ApplicationCursorKeys);
			if (seq == null)
				return false;
			return _Input.SendTerminalInput(Encoding.ASCII.GetBytes(seq), InputSource.Normal);
		}

		static string TranslateKey(PortableKeyCode key, bool application)
		{
			string cursor = application ? "\x1bO" : "\x1b[";
			switch (key)
			{
				case PortableKeyCode.Up: return cursor + "A";
				case PortableKeyCode.Down: return cursor + "B";
				case PortableKeyCode.Right: return cursor + "C";
				case PortableKeyCode.Left: return cursor + "D";
				case PortableKeyCode.Home: return cursor + "H";
				case PortableKeyCode.End: return cursor + "F";
				case PortableKeyCode.Insert: return "\x1b[2~";
				case PortableKeyCode.Delete: return "\x1b[3~";
				case PortableKeyCode.PageUp: return "\x1b[5~";
				case PortableKeyCode.PageDown: return "\x1b[6~";
				case PortableKeyCode.F1: return "\x1bOP";
				case PortableKeyCode.F2: return "\x1bOQ";
				case PortableKeyCode.F3: return "\x1bOR";
				case PortableKeyCode.F4: return "\x1bOS";
				case PortableKeyCode.F5: return "\x1b[15~";
				case PortableKeyCode.F6: return "\x1b[17~";
				case PortableKeyCode.F7: return "\x1b[18~";
				case PortableKeyCode.F8: return "\x1b[19~";
				case PortableKeyCode.F9: return "\x1b[20~";
				case PortableKeyCode.F10: return "\x1b[21~";
				case PortableKeyCode.F11: return "\x1b[23~";
				case PortableKeyCode.F12: return "\x1b[24~";
				default: return null;
			}
		}

		/// <summary>Reports mouse wheel turns to a program that asked for mouse events (xterm X10 encoding).</summary>
		public void ReportMouseWheel(TerminalMouseEventArgs e)
		{
			if (!_MouseTracking || !(e is TerminalMouseEventArgs.Wheel wheel) || wheel.GetDelta() == 0)
				return;
			int button = wheel.GetDelta() > 0 ? 64 : 65;
			var bytes = new byte[] { 0x1b, (byte)'[', (byte)'M', (byte)(32 + button), (byte)(33 + Math.Min(e.Column, 222)), (byte)(33 + Math.Min(e.Row, 222)) };
			if (_Input.SendTerminalInput(bytes, InputSource.Direct))
				e.SetHandled(true);
		}

		void ProcessControl(char ch)
		{
			switch (ch)
			{
				case '\x1b':
					_State = ParserState.Escape;
					_Sequence.Clear();
					break;
				case '\r':
					_Column = 0;
					break;
				case '\n':
				case '\v':
				case '\f':
					LineFeed();
					break;
				case '\b':
					if (_Column > 0)
						_Column--;
					break;
				case '\t':
					_Column = (_Column / 8 + 1) * 8;
					break;
				case '\a':
					_View.Beep();
					break;
			}
		}

		void ProcessSequenceChar(char ch)
		{
			switch (_State)
			{
				case ParserState.Escape:
					if (ch == '[')
						_State = ParserState.Csi;
					else if (ch == ']')
						_State = ParserState.Osc;
					else if (ch == '(' || ch == ')')
						_State = ParserState.Charset;
					else
					{
						_State = ParserState.Text;
						ProcessEscape(ch);
					}
					break;
				case ParserState.Charset:
					_State = ParserState.Text;
					break;
				case ParserState.Osc:
					// Window titles and the like end with BEL or ESC \; nothing of them is shown.
					if (ch == '\a')
						_State = ParserState.Text;
					else if (ch == '\x1b')
						_State = ParserState.OscEscape;
					break;
				case ParserState.OscEscape:
					_State = ch == '\\' ? ParserState.Text : ParserState.Osc;
					break;
				case ParserState.Csi:
					if (ch >= '@' && ch <= '~')
					{
						_State = ParserState.Text;
						ProcessCsi(_Sequence.ToString(), ch);
						_Sequence.Clear();
					}
					else
						_Sequence.Append(ch);
					break;
			}
		}

		void ProcessEscape(char ch)
		{
			switch (ch)
			{
				case '7':
					_SavedRow = _Row - ScreenTop;
					_SavedColumn = _Column;
					break;
				case '8':
					MoveTo(_SavedRow, _SavedColumn);
					break;
				case 'D':
					LineFeed();
					break;
				case 'E':
					_Column = 0;
					LineFeed();
					break;
				case 'M':
					if (_Row > ScreenTop)
						_Row--;
					break;
				case 'c':
					Reset();
					break;
			}
		}

		static int[] ParseParameters(string text, out bool isPrivate)
		{
			isPrivate = text.StartsWith("?");
			if (isPrivate)
				text = text.Substring(1);
			if (text.Length == 0)
				return Array.Empty<int>();
			var parts = text.Split(';');
			var result = new int[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				int.TryParse(parts[i], out result[i]);
			return result;
		}

		static int Param(int[] p, int index, int defaultValue) => index < p.Length && p[index] > 0 ? p[index] : defaultValue;

		void ProcessCsi(string parameters, char command)
		{
			var p = ParseParameters(parameters, out bool isPrivate);
			if (isPrivate)
			{
				bool set = command == 'h';
				if (command != 'h' && command != 'l')
					return;
				foreach (var mode in p)
				{
					if (mode == 1)
						_ApplicationCursorKeys = set;
					else if (mode == 25)
						_View.HideCursor = !set;
					else if (mode == 1000 || mode == 1002 || mode == 1003)
						_MouseTracking = set;
				}
				return;
			}

			int screenRow = _Row - ScreenTop;
			switch (command)
			{
				case 'A':
					MoveTo(screenRow - Param(p, 0, 1), _Column);
					break;
				case 'B':
					MoveTo(screenRow + Param(p, 0, 1), _Column);
					break;
				case 'C':
					_Column += Param(p, 0, 1);
					break;
				case 'D':
					_Column = Math.Max(0, _Column - Param(p, 0, 1));
					break;
				case 'E':
					MoveTo(screenRow + Param(p, 0, 1), 0);
					break;
				case 'F':
					MoveTo(screenRow - Param(p, 0, 1), 0);
					break;
				case 'G':
				case '`':
					_Column = Param(p, 0, 1) - 1;
					break;
				case 'd':
					MoveTo(Param(p, 0, 1) - 1, _Column);
					break;
				case 'H':
				case 'f':
					MoveTo(Param(p, 0, 1) - 1, Param(p, 1, 1) - 1);
					break;
				case 'J':
					EraseDisplay(p.Length > 0 ? p[0] : 0);
					break;
				case 'K':
					EraseLine(p.Length > 0 ? p[0] : 0);
					break;
				case 'X':
					OverwriteCells(_Row, _Column, new string(' ', Param(p, 0, 1)), default(TerminalAttributes.CellAttributes));
					break;
				case 'P':
					DeleteCharacters(Param(p, 0, 1));
					break;
				case '@':
					InsertCharacters(Param(p, 0, 1));
					break;
				case 'm':
					ApplySgr(p);
					break;
				case 's':
					_SavedRow = screenRow;
					_SavedColumn = _Column;
					break;
				case 'u':
					MoveTo(_SavedRow, _SavedColumn);
					break;
			}
		}

		/// <summary>Moves to a screen row and column, adding lines up to that row when needed.</summary>
		void MoveTo(int screenRow, int column)
		{
			screenRow = Math.Max(0, Math.Min(screenRow, Rows - 1));
			int top = ScreenTop;
			EnsureLine(top + screenRow);
			_Row = top + screenRow;
			_Column = Math.Max(0, column);
		}

		void EnsureLine(int row)
		{
			if (_Document.LineCount == 0)
				_Document.AppendLine("");
			while (_Document.LineCount <= row)
				_Document.AppendLine("");
		}

		void LineFeed()
		{
			_Row++;
			EnsureLine(_Row);
			TrimHistory();
		}

		void TrimHistory()
		{
			int extra = _Document.LineCount - _MaxLines;
			if (extra <= 0)
				return;
			_Document.RemoveLines(0, extra);
			_Attributes.RemoveLines(0, extra);
			_Row = Math.Max(0, _Row - extra);
		}

		void Flush(StringBuilder run)
		{
			if (run.Length == 0)
				return;
			OverwriteCells(_Row, _Column, run.ToString(), CurrentAttributes);
			_Column += run.Length;
			run.Clear();
		}

		/// <summary>Writes text over the cells of a line from a column on, padding the line with spaces up to it.</summary>
		void OverwriteCells(int row, int column, string text, TerminalAttributes.CellAttributes attributes)
		{
			EnsureLine(row);
			string line = _Document.GetLine(row) ?? "";
			if (column > line.Length)
			{
				_Document.InsertText(new SourceCoordinates(row, line.Length), new string(' ', column - line.Length));
				line = line.PadRight(column);
			}
			int overlap = Math.Min(text.Length, line.Length - column);
			if (overlap > 0)
				_Document.ReplaceLineSubstring(new SourceCoordinates(row, column), overlap, text);
			else
				_Document.InsertText(new SourceCoordinates(row, column), text);
			_Attributes.SetCells(row, column, text.Length, attributes);
			if (column + text.Length > line.Length)
				_View.OnLineLengthIncreased(column + text.Length);
		}

		void EraseLine(int mode)
		{
			EnsureLine(_Row);
			string line = _Document.GetLine(_Row) ?? "";
			if (mode == 0)
			{
				if (_Column < line.Length)
					_Document.ReplaceLineSubstring(new SourceCoordinates(_Row, _Column), 0, "");
				_Attributes.Truncate(_Row, _Column);
			}
			else if (mode == 1)
				OverwriteCells(_Row, 0, new string(' ', Math.Min(_Column + 1, Math.Max(line.Length, _Column + 1))), default(TerminalAttributes.CellAttributes));
			else
			{
				_Document.ReplaceLineSubstring(new SourceCoordinates(_Row, 0), 0, "");
				_Attributes.Truncate(_Row, 0);
			}
		}

		void EraseDisplay(int mode)
		{
			int top = ScreenTop;
			if (mode == 0)
			{
				EraseLine(0);
				int below = _Row + 1;
				if (below < _Document.LineCount)
				{
					_Document.RemoveLines(below, _Document.LineCount - below);
					_Attributes.RemoveLines(below, int.MaxValue);
				}
			}
			else if (mode == 1)
			{
				for (int r = top; r < _Row; r++)
				{
					_Document.ReplaceLineSubstring(new SourceCoordinates(r, 0), 0, "");
					_Attributes.Truncate(r, 0);
				}
				EraseLine(1);
			}
			else
			{
				int screenRow = _Row - top;
				ClearScreen();
				MoveTo(screenRow, _Column);
			}
		}

		void DeleteCharacters(int count)
		{
			string line = _Document.GetLine(_Row) ?? "";
			if (_Column >= line.Length)
				return;
			count = Math.Min(count, line.Length - _Column);
			_Document.ReplaceLineSubstring(new SourceCoordinates(_Row, _Column), count, "");
		}

		void InsertCharacters(int count)
		{
			string line = _Document.GetLine(_Row) ?? "";
			if (_Column > line.Length)
				return;
			_Document.InsertText(new SourceCoordinates(_Row, _Column), new string(' ', count));
		}

		void ApplySgr(int[] p)
		{
			var a = CurrentAttributes;
			if (p.Length == 0)
				p = new[] { 0 };
			for (int i = 0; i < p.Length; i++)
			{
				int code = p[i];
				if (code == 0)
					a = new TerminalAttributes.CellAttributes { EchoedResult = a.EchoedResult };
				else if (code == 1)
					a.Bright = true;
				else if (code == 22)
					a.Bright = false;
				else if (code == 7)
					a.ReverseVideo = true;
				else if (code == 27)
					a.ReverseVideo = false;
				else if (code >= 30 && code <= 37)
					a.ForegroundIndex = (byte)(code - 30 + 1);
				else if (code == 39)
					a.ForegroundIndex = 0;
				else if (code >= 40 && code <= 47)
					a.BackgroundIndex = (byte)(code - 40 + 1);
				else if (code == 49)
					a.BackgroundIndex = 0;
				else if (code >= 90 && code <= 97)
				{
					a.ForegroundIndex = (byte)(code - 90 + 1);
					a.Bright = true;
				}
				else if (code >= 100 && code <= 107)
					a.BackgroundIndex = (byte)(code - 100 + 1);
				else if ((code == 38 || code == 48) && i + 1 < p.Length)
				{
					// 256-colour and RGB colours are reduced to the nearest of the eight ANSI ones.
					int index = p[i + 1] == 5 && i + 2 < p.Length ? p[i + 2] % 8 : 7;
					i += p[i + 1] == 5 ? 2 : 4;
					if (code == 38)
						a.ForegroundIndex = (byte)(index + 1);
					else
						a.BackgroundIndex = (byte)(index + 1);
				}
			}
			CurrentAttributes = a;
		}

		void UpdateView(TerminalViewChange what)
		{
			_View.MoveCaret(new SourceCoordinates(_Row, _Column));
			_View.Update(what);
		}
	}
}

namespace GardaTec.Terminal
{
	/// <summary>
	/// The tag of a command's exit note line: which command ran, how it ended, and the summary
	/// (e.g. "2 errors") linked at the end of the note once its output was scanned.
	/// </summary>
	public class CommandExitNote : IProjectContext
	{
		readonly TerminalController _Controller;
		readonly Executable _Program;
		readonly TerminalEventArgs.ExitEventArgs _Exit;
		readonly int _FirstLine;

		public CommandExitNote(TerminalController controller, Executable program, TerminalEventArgs.ExitEventArgs exit, string message, int firstLine)
		{
			_Controller = controller;
			_Program = program;
			_Exit = exit;
			_FirstLine = firstLine;
			Message = message;
			NoteColor = ElementStatusFactory.Create(ExitCode == 0 ? SpecialTerminalColor.SuccessfulCommand : SpecialTerminalColor.FailedCommand);
		}

		public string Message { get; }

		/// <summary>The exit code; -1 when it is unknown.</summary>
		public int ExitCode => _Exit?.ExitCode ?? -1;

		/// <summary>The colour of the note: success or failure.</summary>
		public ChunkSource NoteColor { get; }

		/// <summary>The attachment with the note's actions.</summary>
		public IChatCommandHandler CommandAttachment { get; set; }

		/// <summary>The terminal line the note is written on.</summary>
		public int NoteLine { get; set; }

		/// <summary>What the scan of the output found.</summary>
		public IPostCompletionCommandSummaryAnalysis SummaryAnalysis { get; set; }

		/// <summary>Where the linked summary starts in the note, and its length (0: no link).</summary>
		public int SummaryStart { get; set; }
		public int SummaryLength { get; set; }

		public Executable Project => _Program;

		/// <summary>The command's output: the lines after the command line up to the note.</summary>
		public CachedLineList Connect()
		{
			var doc = _Controller.Document;
			int end = NoteLine > _FirstLine ? NoteLine : doc.LineCount;
			var lines = new List<CachedLineList.BuildLine>();
			for (int i = _FirstLine + 1; i < end && i < doc.LineCount; i++)
				lines.Add(new CachedLineList.BuildLine(i, doc.GetLine(i)));
			return new CachedLineList(lines);
		}

		public IPostCompletionCommandSummaryAnalysis Session => SummaryAnalysis;
	}
}
