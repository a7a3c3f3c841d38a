namespace DravidorDevTools.Editor.Interfaces
{
	/// <summary>
	/// How a document is edited (a language's text settings): its indentation. Columns (what the
	/// user sees) and character offsets differ by the tabs before them.
	/// </summary>
	public class EditingParameters
	{
		/// <summary>Tabs of 4 columns, indentation with spaces.</summary>
		public static EditingParameters Default => new EditingParameters();

		public EditingParameters()
			: this(4, false)
		{
		}

		public EditingParameters(int tabSize, bool useTabs)
		{
			Indentation = new global::SimpleIndentationSettings { TabSize = tabSize > 0 ? tabSize : 4, IndentSize = tabSize > 0 ? tabSize : 4, UseTabs = useTabs };
		}

		[NestedSettings]
		public global::SimpleIndentationSettings Indentation;

		int TabSize => Indentation?.TabSize > 0 ? Indentation.TabSize : 4;

		/// <summary>The offset of the character at a column of the line (the end when the column is past it).</summary>
		public int ColumnToCharOffset(string line, int column)
		{
			if (line == null)
				return column;
			int col = 0;
			for (int i = 0; i < line.Length; i++)
			{
				if (col >= column)
					return i;
				col = line[i] == '\t' ? (col / TabSize + 1) * TabSize : col + 1;
			}
			return line.Length;
		}

		/// <summary>The column at which a character of the line is shown.</summary>
		public int CharOffsetToColumn(string line, int offset)
		{
			if (line == null)
				return offset;
			int col = 0;
			for (int i = 0; i < offset && i < line.Length; i++)
				col = line[i] == '\t' ? (col / TabSize + 1) * TabSize : col + 1;
			return col + System.Math.Max(0, offset - line.Length);
		}
	}
}

/// <summary>The indentation of a language's text: tab width, indent width, tabs or spaces.</summary>
public class SimpleIndentationSettings
{
	public int TabSize = 4;
	public int IndentSize = 4;
	public bool UseTabs;

	/// <summary>One level of indentation as text.</summary>
	public string IndentUnit => UseTabs ? "\t" : new string(' ', IndentSize > 0 ? IndentSize : TabSize);
}
