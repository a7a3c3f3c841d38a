/*
 * Update-prompt contracts that each extend IUpdatePrompt, so any of them can be dismissed. Each
 * one adds the data and actions of one update stage: ready to download, downloaded for manual
 * install, launched, installed, or holding a status report. Small editor, search, file tree and
 * document-state enums sit beside them, along with a command target that hands out structured
 * editing contexts.
 */
using Dravidor.Core.Settings;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;

namespace Dravidor.IDE.Framework.Auxiliary
{
	public interface IManualUpdateDownloadedPrompt : IUpdatePrompt
	{
		string ExecutablePath { get; }
		string Message { get; }
		string Version { get; }
	}

	public interface IUpdateHasStatusPrompt : IUpdatePrompt
	{
		StatusReport Status { get; }
	}

	public interface IUpdateInstalledPrompt : IUpdatePrompt
	{
		string Message { get; }
		void Run(bool restart);
	}

	public interface IUpdateLaunchedPrompt : IUpdatePrompt
	{
		string Message { get; }
		void Launch();
	}

	/// <summary>
	/// This stage offers the most choices: besides Dismiss, the user can download, skip this
	/// version or snooze.
	/// </summary>
	public interface IUpdateReadyPrompt : IUpdatePrompt
	{
		bool IsStandalone { get; }
		string Message { get; }
		void Download();
		void SkipVersion();
		void Snooze();
	}
}

namespace Dravidor.IDE.Framework.Building
{
	public interface IBuildableWorkspaceConfiguration
	{
		string Name { get; }
	}
}

namespace Dravidor.IDE.Framework.Languages
{
	/// <summary>
	/// CommandGroup files this target's commands under the Editor group with menu text _Edit, where
	/// the underscore marks the access key.
	/// </summary>
	[CommandGroup("Editor", MenuText = "_Edit")]
	public interface IStructuredEditingSessionContextProvider : ISystematicCommandTarget
	{
		StructuredEditingContext CreateStructuredEditingContext();
		DocumentPath CurrentDocument { get; }
	}
}

namespace Dravidor.IDE.Framework.Languages.EditorExtensions
{
	/// <summary>
	/// None is 0, so a default-initialized field means no underline.
	/// </summary>
	public enum CommonUnderlineType
	{
		None = 0,
		Warning = 1,
		Error = 2,
	}
}

namespace Dravidor.IDE.Framework.ProjectSystem
{
	[IconEnum("File Tree/Filter Icons", 0)]
	public enum FileTreeFilterKind
	{
		None = 0,
		OpenDocuments = 1,
		ChangedDocuments = 2,
	}
}

namespace Dravidor.IDE.Framework.Search
{
	public enum TextSearchScope
	{
		Document = 0,
		AllOpenDocuments = 1,
		EntireWorkspace = 2,
	}
}

namespace Dravidor.IDE.Interfaces.DocumentSystem
{
	[IconEnum("Editor\\Document States", 0)]
	public enum DocumentStateEnum
	{
		None = 0,
		Packaged = 1,
	}
}
