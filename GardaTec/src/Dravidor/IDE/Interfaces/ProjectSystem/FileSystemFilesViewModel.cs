/*
 * Command-target interfaces that file tree items implement: navigating to physical folders and
 * files, renaming and deleting, showing properties, reloading, adding items, creating files and
 * subdirectories, and reaching the root project. CommandGroup attributes place them under
 * Projects.File, Projects.Folder, Projects.Item or Projects.Project.
 */
using System.IO;
using Dravidor.Core.Trees;
using Dravidor.Core.Trees.Presentable;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.ObjectSystem;
using GardaTec;
using DravidorDevTools.Documents;
using Dravidor.Core.Settings;

#nullable enable

namespace Dravidor.IDE.Interfaces.ProjectSystem
{
	[CommandGroup("Projects.File")]
	public interface INavigablePhysicalFolder : ISystematicCommandTarget
	{
		DocumentPath FullPath { get; }
	}

	[CommandGroup("Projects.File")]
	public interface INavigablePhysicalFile : ISystematicCommandTarget
	{
		DocumentPath FullPath { get; }
	}

	[CommandGroup("Projects.File")]
	public interface IEditablePhysicalItem : ISystematicCommandTarget
	{
		bool CanRename { get; }
		DocumentPath FullPath { get; }
		/// <summary>
		/// Returns a DocumentPath for the renamed item; CanRename is the flag exposed beside it.
		/// </summary>
		DocumentPath Rename(string newName);
		/// <summary>
		/// Deletes at once; SupportedDeleteModes lists which DeleteModes this item offers.
		/// </summary>
		void DeleteWithoutConfirmation(DeleteModes deleteMode);
		DeleteModes SupportedDeleteModes { get; }
	}

	[CommandGroup("Projects.File")]
	public interface IProjectItemWithProperties : ISystematicCommandTarget
	{
		[Command("File Tree", "Properties")]
		void ShowProperties(CommandContext2? context);
	}

	[CommandGroup("Projects.Folder")]
	public interface IReloadableFolder : ISystematicCommandTarget
	{
		[Command("File Tree", "Reload")]
		void Reload(CommandContext2? context);
	}

	/// <summary>
	/// Each value carries its own Command path under Add/, so the single AddItem method serves all
	/// four menu entries.
	/// </summary>
	public enum AddableItemKind
	{
		[Command("File Tree", "Add/New Item")]
		NewItem,
		[Command("File Tree", "Add/New File")]
		NewFile,
		[Command("File Tree", "Add/Existing Item")]
		ExistingItem,
		[Command("File Tree", "Add/New Folder")]
		NewFolder,
	}

	[CommandGroup("Projects.File")]
	public interface IProjectItemWithAddCommands : ISystematicCommandTarget
	{
		/// <summary>
		/// nameof(CanAddtem) ties the attribute to the method below, so each kind's availability
		/// comes from CanAddtem(kind) and renaming the method updates this reference.
		/// </summary>
		[VisibleCommand(null, CommandStatusPropertyName = nameof(CanAddtem))]
		void AddItem(CommandContext2? context, AddableItemKind mode);
		CommandAvailability CanAddtem(AddableItemKind kind);
	}

	[CommandGroup("Projects.Item")]
	public interface INewFileSink : ISystematicCommandTarget
	{
		string DirectoryLabel { get; }
		IDocumentContainer ContainingProject { get; }
		/// <summary>
		/// Writes the given bytes as a new file and returns the new path.
		/// </summary>
		DocumentPath CreateFileWithContents(string name, byte[] buffer);
		DocumentPath CreateSubdirectory(string name);
	}

	[CommandGroup("Projects.Project")]
	public interface IRootProjectItem : ISystematicCommandTarget
	{
		IDocumentContainer ContainingProject { get; }
		PulledProjectReference[] LoadProjectReferences();
	}
}
