using System;

/// <summary>
/// The state of an open document: temporary (not a file of the project), read-only for the
/// editor, or busy while a background operation changes it.
/// </summary>
[Flags]
public enum DocumentStateFlags
{
	None = 0,
	Temporary = 1,
	ReadOnly = 2,
	Busy = 4,
}
