using System;

namespace DravidorDevTools.Documents
{
	/// <summary>
	/// How NameSanitizer reads and writes paths. Both '/' and '\' are read as separators.
	/// </summary>
	[Flags]
	public enum PathSemanticsFlags
	{
		None = 0,
		/// <summary>Components compare without case.</summary>
		CaseInsensitive = 1,
		/// <summary>Results use '/', whatever the input uses.</summary>
		ForwardSlashes = 2,
		/// <summary>"." and ".." components are resolved.</summary>
		CollapseDots = 4,
		/// <summary>A path inside the base directory is written "./sub/file".</summary>
		PreferSubordinatesWithDot = 16,
		DefaultForPathArguments = ForwardSlashes | CollapseDots,
	}
}
