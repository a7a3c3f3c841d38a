namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>
    /// How the text is indented: the width of a tab and of one indentation step. Settable, with a
    /// parameterless constructor (4 columns, spaces), so that it can be stored as settings.
    /// </summary>
    public class SimpleIndentationSettings
    {
        public SimpleIndentationSettings()
            : this(4, false)
        {
        }

        public SimpleIndentationSettings(int tabSize, bool useTabs)
        {
            TabSize = tabSize;
            IndentSize = tabSize;
            UseTabs = useTabs;
        }

        public int TabSize { get; set; }
        public int IndentSize { get; set; }
        public bool UseTabs { get; set; }
    }

    /// <summary>
    /// The editing settings of a text: its indentation, and the mapping between display columns,
    /// where a tab reaches the next tab stop, and character offsets.
    /// </summary>
    public class EditingParameters
    {
        /// <summary>New settings with the defaults (4 columns, spaces) each time, so that editing them changes no one else's.</summary>
        public static EditingParameters Default => new EditingParameters();

        public EditingParameters()
            : this(4, false)
        {
        }

        public EditingParameters(int tabSize, bool useTabs)
        {
            Indentation = new SimpleIndentationSettings(tabSize, useTabs);
        }

        public SimpleIndentationSettings Indentation { get; set; }

        /// <summary>
        /// The character offset in <paramref name="line"/> that is shown at display column
        /// <paramref name="column"/>; past the end of the line, the offset counts on in spaces.
        /// </summary>
        public int ColumnToCharOffset(string line, int column)
        {
            int tab = Indentation.TabSize > 0 ? Indentation.TabSize : 1;
            int displayed = 0;
            line ??= "";
            for (int i = 0; i < line.Length; i++)
            {
                int next = line[i] == '\t' ? (displayed / tab + 1) * tab : displayed + 1;
                if (next > column)
                    return i;
                displayed = next;
            }
            return line.Length + (column - displayed);
        }
    }
}
