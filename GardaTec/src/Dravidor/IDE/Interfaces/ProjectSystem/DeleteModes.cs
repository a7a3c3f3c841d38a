using System;

namespace Dravidor.IDE.Interfaces.ProjectSystem
{
	/// <summary>How an item of a project can be deleted: taken out of the project, deleted from the disk, or moved to the recycle bin.</summary>
	[Flags]
	public enum DeleteModes
	{
		None = 0,
		RemoveFromProject = 1,
		DeleteFromStorage = 2,
		ToRecycleBin = 4,
		Recycle = ToRecycleBin,
	}
}
