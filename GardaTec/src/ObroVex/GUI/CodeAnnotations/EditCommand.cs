namespace ObroVex.GUI.CodeAnnotations
{
	/// <summary>
	/// The commands offered by the AI edit button next to the code.
	/// </summary>
	public enum EditCommand
	{
		StartRegularEdit,
		StartErrorFixing,
		AddEntireFile,
		AddErrorsFromFile,
	}
}
