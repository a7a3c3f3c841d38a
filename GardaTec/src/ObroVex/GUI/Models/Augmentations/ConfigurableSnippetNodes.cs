/*
 * Scopes and icons for editable AI snippets, plus node interfaces for guidelines, techniques and
 * edit templates. All three share language filtering, prompt, tree editing, checking and copying
 * behaviour.
 */
using Dravidor.Core.Settings;
using Dravidor.Core.Trees;
using Dravidor.Core.Trees.Presentable;
using ObroVex.GUI.Models.PromptEditor;

#nullable enable

namespace ObroVex.GUI.Models.Augmentations
{
	public enum EditableSnippetScope
	{
		Workspace,
		Global,
	}

	[IconEnum("AI\\Snippet Tree")]
	public enum AISnippetIcons
	{
		None,
		Folder,
		Guideline,
		Technique,
	}

	/// <summary>
	/// PrimaryText and Details match the fields of AIGuidelineBody.
	/// </summary>
	public interface IEditableGuidelineNode : ILanguageFilterEditor, IPromptNode, IEditableTreeNode, ICheckableNode, ICopyableNode
	{
		string? Details { get; set; }
		string? PrimaryText { get; set; }
	}

	public interface IEditableTechniqueNode : ILanguageFilterEditor, IPromptNode, IEditableTreeNode, ICheckableNode, ICopyableNode
	{
		string? TagName { get; set; }
		string? TechniqueText { get; set; }
	}

	/// <summary>
	/// Unlike the other members, EntityTypeFilter can only be read.
	/// </summary>
	public interface IEditableEditTemplateNode : ILanguageFilterEditor, IPromptNode, IEditableTreeNode, ICheckableNode, ICopyableNode
	{
		string? InitialPrompt { get; set; }
		EntityTypeFilter EntityTypeFilter { get; }
	}
}
