using System;

namespace DravidorDevTools.Documents
{
	/// <summary>How a document is opened: whether it is activated, focused or opened quietly, and what kind of file it is.</summary>
	[Flags]
	public enum DocumentKind
	{
		Default = 0,
		Open = 1,
		Activate = 2,
		Activated = Open | Activate,
		/// <summary>The document is opened without reporting failures to the user.</summary>
		Quiet = 4,
		/// <summary>The document window takes the keyboard focus.</summary>
		FocusWindow = 8,
		Source = 16,
		TraceFile = 32,
	}
}
