using DravidorDevTools.Documents;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// The table of source files a debug session knows: maps a file named by the debugger (with the
	/// directory it was compiled in, as a hint for relative names) to its entry in the session's line
	/// information.
	/// </summary>
	public interface IDebuggerFileMapping
	{
		/// <summary>The entry of the file; null when the file is not in the table.</summary>
		MappedSourceFile LookupSourceFile(DocumentPath file, string directoryHint);
	}

	/// <summary>A source file in a session's line information.</summary>
	public class MappedSourceFile
	{
		public string Path { get; }

		/// <summary>Where the file's lines start in the session's line information.</summary>
		public int LineInformationStartIndex { get; }

		public MappedSourceFile(string path, int lineInformationStartIndex)
		{
			Path = path;
			LineInformationStartIndex = lineInformationStartIndex;
		}
	}
}
