using DravidorDevTools.Documents;

namespace DravidorDevTools.Debugging
{
	/// <summary>A line of a source file as the debugger reports it (lines count from 1).</summary>
	public struct DebuggerSourceLocation
	{
		public readonly DocumentPath File;
		public readonly int OneBasedLine;

		public DebuggerSourceLocation(DocumentPath file, int oneBasedLine)
		{
			File = file;
			OneBasedLine = oneBasedLine;
		}

		public int ZeroBasedLine => OneBasedLine - 1;

		public bool IsValid => File.IsValid && OneBasedLine > 0;

		public override string ToString() => IsValid ? File.FileName + ":" + OneBasedLine : "(unknown location)";
	}
}
