using System;

/// <summary>The parts of a debugged value that are requested from, or loaded by, the debugger.</summary>
[Flags]
public enum FieldFlags
{
	None = 0,
	Value = 1,
	TextualRepresentation = 2,
	Type = 4,
	Size = 8,
	Offset = 16,
	Children = 32,
}
