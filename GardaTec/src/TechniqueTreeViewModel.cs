/*
 * Fills the snippet tree with AI techniques and saves it back. The global technique sheet is
 * loaded first and the workspace sheet, when present, is merged into the same nodes; the tree is
 * then sorted with groups first. SaveSheet writes only the nodes whose scope matches the target
 * sheet. SelectByTag searches the groups for the technique matching a holder's tag and selects it.
 * TechniqueNode keeps editable copies of a technique's fields until WriteBack stores them in its
 * sheet item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using ObroVex.GUI.Models;
using Dravidor.Core.Trees.Presentable;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools;
using System.Windows;

partial class TechniqueTreeViewModel : SnippetTreeViewModel
{
	public override string Title => "AI Techniques";
	public TechniqueTreeViewModel(AIEditingEngine ctx) : base(ctx)
	{
		var rootGroup = ctx.ModelStorage.Techniques.ListRules().RootGroup;
		var builder = new TechniqueNodeBuilder(this);
		builder.Populate(Tree.Nodes, rootGroup, null, EditableSnippetScope.Global);
		// The workspace sheet is read second, so a workspace technique whose name already exists
		// in the same group is skipped in favour of the global one.
		var templateRoot = ctx.UserDataFolder.Techniques?.ListRules()?.RootGroup;
		if (templateRoot is not null)
			builder.Populate(Tree.Nodes, templateRoot.Value, null, EditableSnippetScope.Workspace);
		SortChildren(Tree.Nodes, true);
		foreach (var x in Tree.Nodes)
			x.NotifyIfContextMenuContentMightHaveChanged();
	}

	/// <summary>
	/// Rebuilds the sheet's root group from the whole tree, keeping only techniques whose scope
	/// equals the given scope and groups that still hold any of them, then saves through the
	/// holder.
	/// </summary>
	public void SaveSheet(SheetHolder<AITechniqueSheet> sheets, EditableSnippetScope scope)
	{
		if (sheets == null)
			return;
		var rootBuilder = new SnippetSheetBuilder<AITechniqueBody>(default, scope);
		foreach (var i in Tree.Nodes)
			if (i is SnippetNodeBase<AITechniqueBody> editableNode)
				editableNode.WriteBack(rootBuilder);
		sheets.ListRules().RootGroup = rootBuilder.Build();
		sheets.SaveIfMapped();
	}

	/// <summary>
	/// New techniques get a fresh Guid, start enabled and take the scope from GetEditScope.
	/// </summary>
	protected override SnippetTreeNode CreateNode(ItemType2 itemType, SnippetTreeNode selectedItem)
	{
	
		SnippetTreeNode item;
		switch (itemType)
		{
			case ItemType2.Group:
				item = new SnippetGroupNode<AITechniqueBody>(this, new AISnippetSheet<AITechniqueBody>.Group() { Name = "<New group>" }, selectedItem);
				break;
			case ItemType2.Technique:
				item = new TechniqueNode(this, new AISnippetSheet<AITechniqueBody>.LeafItem
				{
					Name = "<New technique>",
					Guid = Guid.NewGuid(),
					IsEnabled = true,
				}, selectedItem, GetEditScope());
				break;
			

			default:
				throw new ArgumentException($"Unsupported ItemType: {itemType}", nameof(itemType));
		}
		return item;
	}

	/// <summary>
	/// Does nothing when the holder or its technique is null; otherwise selects the first matching
	/// technique found, searching the top-level nodes in order.
	/// </summary>
	public void SelectByTag(TechniqueHolder highlightPosition)
	{
		if (highlightPosition == null)
			return;

		if (highlightPosition.Technique != null)
		{
			foreach (var node in Tree.Nodes.OfType<SnippetNodeBase<AITechniqueBody>>())
			{
				var item = searchTreeItemByTechniqueTag(node, highlightPosition);
				if (item != null)
				{
					Tree.Select(item);
					break;
				}
			}
		}
	}
	/// <summary>
	/// Recursive depth-first search: a technique node matches or not, and a group searches its
	/// children and returns the first hit.
	/// </summary>
	private SnippetTreeNode searchTreeItemByTechniqueTag(SnippetNodeBase<AITechniqueBody> groupItem, TechniqueHolder position)
	{
		if (groupItem is TechniqueNode editableTechnique)
		{
			if (editableTechnique.MatchesTag(position))
				return editableTechnique;
			return null;
		}
		if (groupItem is SnippetGroupNode<AITechniqueBody> editableGroup)
		{
			foreach (var node in editableGroup.GetChildren().OfType<SnippetNodeBase<AITechniqueBody>>())
			{
				var item = searchTreeItemByTechniqueTag(node, position);
				if (item != null)
					return item;
			}
		}
		return default;
	}
	private class TechniqueNodeBuilder : SnippetTreeBuilder<AITechniqueBody>
	{
		private readonly TechniqueTreeViewModel ctx;

		public TechniqueNodeBuilder(TechniqueTreeViewModel ctx) : base(ctx, null)
		{
			this.ctx = ctx;
		}

		protected override SnippetTreeNode CreateLeafNode(SnippetTreeNode selectedItem, AISnippetSheet<AITechniqueBody>.LeafItem item, EditableSnippetScope scope) => new TechniqueNode(ctx, item, selectedItem, scope);
	}

	private partial class TechniqueNode : SnippetNodeBase<AITechniqueBody>, IEditableTechniqueNode, ILanguageFilterEditor, IPromptNode, IEditableTreeNode, ICheckableNode, ICopyableNode
	{
		private readonly TechniqueTreeViewModel ctx;
		private AISnippetSheet<AITechniqueBody>.LeafItem _item;
		private EditableSnippetScope _currentScope;
		private LanguageOption _selectedLanguageFilter;
		private string _Name;
		private string _TechniqueText;
		private string _TagName;

		/// <summary>
		/// The node edits a copy of the sheet's technique: its name, text, tag, language filter and
		/// scope are taken over here and written back by WriteBack when the sheet is saved.
		/// </summary>
		public TechniqueNode(TechniqueTreeViewModel ctx, AISnippetSheet<AITechniqueBody>.LeafItem item, SnippetTreeNode parent, EditableSnippetScope scope)
			: base(item.Name, ctx, parent)
		{
			this.ctx = ctx;
			_item = item;
			_currentScope = scope;
			_Name = item.Name;
			_TechniqueText = item.Body.Text;
			_TagName = item.Body.TagName;
			// A language that is not among the known ones keeps its own option, so saving does not
			// widen the technique to all languages.
			_selectedLanguageFilter = ctx.LanguageFilters2?.FirstOrDefault(l => l.Value == item.LanguageFilter) ?? new LanguageOption(item.LanguageFilter, item.LanguageFilter);
		}

		public Guid NodeGuid => _item.Guid;

		public bool IsEnabled => _item.IsEnabled;

		/// <summary>
		/// Each setter records the edit and, through OnEdited, raises the view model's Changed
		/// event.
		/// </summary>
		public EditableSnippetScope CurrentScope { get => _currentScope; set { _currentScope = value; OnPropertyChanged(nameof(CurrentScope)); OnEdited(); } }
		public LanguageOption[] LanguageFilters => ctx.LanguageFilters2;
		public LanguageOption SelectedLanguageFilter { get => _selectedLanguageFilter; set { _selectedLanguageFilter = value; OnPropertyChanged(nameof(SelectedLanguageFilter)); OnEdited(); } }

		protected override bool? GetCheckState()
		{
			return _item.IsEnabled;
		}
		public override object Icon => AISnippetIcons.Technique;
		public override string Name { get => _Name; set { _Name = value; OnEdited(); OnPropertyChanged(nameof(Name)); } }
		public string TagName { get => _TagName; set { _TagName = value; OnEdited(); OnPropertyChanged(nameof(TagName)); } }
		public string TechniqueText { get => _TechniqueText; set { _TechniqueText = value; OnEdited(); OnPropertyChanged(nameof(TechniqueText)); } }
		protected override void OnEdited()
		{
			base.OnEdited();
			ctx.RaiseChanged();
		}
		/// <summary>
		/// A technique only writes to a builder of its own scope; IsEnabled is taken from the
		/// current check state, with an undetermined state saved as false.
		/// </summary>
		public override void WriteBack(SnippetSheetBuilder<AITechniqueBody> itemBuilder)
		{
			if (CurrentScope != itemBuilder.scope)
				return;
			_item.Name = _Name;
			_item.Body.Text = _TechniqueText;
			_item.Body.TagName = _TagName;
			_item.LanguageFilter = _selectedLanguageFilter.Value;
			_item.IsEnabled = base.GetIsChecked().GetValueOrDefault();
			itemBuilder.leafItems.Add(_item);
		}
		/// <summary>
		/// Techniques are matched by Guid, so renaming does not affect lookups.
		/// </summary>
		public override SnippetTreeNode FindNode(SnippetTreeNode item)
		{
			if (item is TechniqueNode other && other.NodeGuid == NodeGuid)
				return this;
			return base.FindNode(item);
		}
		public bool MatchesTag(TechniqueHolder position)
		{
			if (_item.Body.TagName?.TrimStart(new char[] { '@' }) == position.Technique.Tag)
				return true;
			if (_item.Body.TagName == null && _item.Name == position.Technique.Tag)
				return true;

			return false;
		}
	}
}
