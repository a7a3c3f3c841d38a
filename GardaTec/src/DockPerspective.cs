/// <summary>
/// The tool window layout in use: the one for editing, or the one shown while debugging.
/// </summary>
public enum DockPerspective
{
	Normal,
	Debug,
	Editing = Normal,
	Debugging = Debug,
}
