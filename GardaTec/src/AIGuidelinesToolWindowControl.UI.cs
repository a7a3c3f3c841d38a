/*
 * Builds an editable, checkable tree of AI guidelines from a global sheet and an optional
 * workspace sheet, and saves the edits of one scope back to a sheet. GuidelineLeafFactory turns
 * sheet leaves into EditableGuidelineNode objects. Each node holds edited copies of its item's
 * fields and reports edits to the tree through MarkDirty. When snippet navigation is supported,
 * the tree keeps a per-GUID map of checked states that differ from each item's stored IsEnabled.
 * ApplyOverrides fills that map, ComputeChecked reads it and WriteBack updates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.Core.Trees.Presentable;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;

internal partial class GuidelineTree : SnippetTreeViewModel
{
	/// <summary>
	/// Created only when supportSnippetNavigation is set. It maps a leaf GUID to a checked state
	/// that overrides the item's IsEnabled, so the sheet keeps its defaults. When it is null,
	/// checks are saved straight into IsEnabled.
	/// </summary>
	private readonly Dictionary<Guid, bool> _DefaultSnippetStateDictionary;
	private List<EditableGuidelineNode> _AllGuidelines = new List<EditableGuidelineNode>();

	public event EventHandler Changed2;

	public GuidelineTree(AIEditingEngine engine, string filter, bool supportSnippetNavigation) : base(engine)
	{
		if (supportSnippetNavigation)
			_DefaultSnippetStateDictionary = new Dictionary<Guid, bool>();
		// Global items load before workspace items, and each node is tagged with its scope so that
		// SaveToSheet writes it only to its own sheet.
		var globalGroup = engine.ModelStorage.Guidelines.GetSheet().RootGroup;

		var leafFactory = new GuidelineLeafFactory(this, filter);
		leafFactory.Populate(Tree.Nodes, globalGroup, null, EditableSnippetScope.Global);

		var workspaceGroup = engine.UserDataFolder.Guidelines?.GetSheet()?.RootGroup;
		if (workspaceGroup != null)
			leafFactory.Populate(Tree.Nodes, workspaceGroup.Value, null, EditableSnippetScope.Workspace);

		SortChildren(Tree.Nodes, true);
		foreach (SnippetTreeNode item in Tree.Nodes)
			item.SetKnownIsCheckedStates();
	}

	/// <summary>
	/// Replaces the sheet's whole RootGroup with the leaves of the given scope and saves. Nodes of
	/// another scope skip themselves in WriteBack. A null holder does nothing.
	/// </summary>
	public void SaveToSheet(SheetHolder<AIGuidelineSheet> sheets, EditableSnippetScope scope)
	{
		if (sheets == null)
			return;

		var builder = new SnippetSheetBuilder<AIGuidelineBody>(default, scope);
		foreach (SnippetTreeNode node in Tree.Nodes)
			(node as SnippetNodeBase<AIGuidelineBody>)?.WriteBack(builder);

		sheets.GetSheet().RootGroup = builder.Build();
		sheets.SaveChanges();
	}

	protected override SnippetTreeNode CreateNode(ItemType2 itemType, SnippetTreeNode parentNode)
	{
		switch (itemType)
		{
			case ItemType2.Group:
				return new SnippetGroupNode<AIGuidelineBody>(this, new AISnippetSheet<AIGuidelineBody>.Group() { Name = "<New group>" }, parentNode);
			// New guidelines get a fresh GUID, start enabled and take the current edit scope.
			case ItemType2.Technique:
				return new EditableGuidelineNode(this, new AISnippetSheet<AIGuidelineBody>.LeafItem { Name = "<New guideline>", Guid = Guid.NewGuid(), IsEnabled = true }, parentNode, GetEditScope());
			default:
				throw new ArgumentException($"Unsupported ItemType: {itemType}", nameof(itemType));
		}
	}

	/// <summary>
	/// Makes each guideline's check match its presence in states, and records an entry only where
	/// that differs from IsEnabled. For example, an enabled guideline missing from states gets
	/// false, and a disabled guideline that is listed gets true. A null array clears every
	/// override, so each node falls back to its IsEnabled.
	/// </summary>
	internal void ApplyOverrides(AIGuidelineSheet.AIGuidelineReference[] states)
	{
		_DefaultSnippetStateDictionary.Clear();
		if (states != null)
		{
			var map = states.ToOverridingDictionary(s => s.GUID);
			foreach(var guideline in _AllGuidelines)
			{
				if (!map.TryGetValue(guideline.LeafGuid, out var dummy))
				{
					if (guideline.IsEnabled)
						_DefaultSnippetStateDictionary[guideline.LeafGuid] = false;
					continue;
				}
				
				if (!guideline.IsEnabled)
					_DefaultSnippetStateDictionary[guideline.LeafGuid] = true;
			}
		}

		foreach (SnippetTreeNode c in Tree.Nodes)
			c.SetKnownIsCheckedStates();
	}

	/// <summary>
	/// Only leaves whose check is exactly true are included; a null state is left out.
	/// </summary>
	public AIGuidelineSheet.AIGuidelineReference[] GetEnabledReferences() => _AllGuidelines.Where(g => g.GetIsChecked() == true).Select(g => g.ToReference()).ToArray();

	/// <summary>
	/// When the toggle's Descriptor is a guideline node, this selects the tree node with the same
	/// GUID, taking the first match among the top-level nodes. Any other enabled toggle adds a new
	/// guideline, and a disabled one does nothing.
	/// </summary>
	public void SelectLeaf(EnabledToggle toggle)
	{
		if (toggle == null)
			return;

		var g = toggle.Descriptor as EditableGuidelineNode;
		if(g != null)
		{
			foreach (SnippetNodeBase<AIGuidelineBody> item in Tree.Nodes.OfType<SnippetNodeBase<AIGuidelineBody>>())
			{
				var r = item.FindNode(g);
				if (r != null)
				{
					Tree.Select(r);
					return;
				}
			}
		}
		else if(toggle.IsEnabled)
			AddItem(ItemType2.Technique);
	}

	public override string Title => "AI Guidelines";

	protected override void OnNodeStateChanged(SnippetTreeNode node, bool? newState, bool byUser)
	{
		base.OnNodeStateChanged(node, newState, byUser);
		// Only changes flagged as made by the user raise Changed2.
		if (byUser)
			Changed2?.Invoke(this, EventArgs.Empty);
	}

	public int CountEnabled() => _AllGuidelines.Count(g => g.GetIsChecked() == true);
	public bool HasLeaves() => _AllGuidelines.Count > 0;

	private class GuidelineLeafFactory : SnippetTreeBuilder<AIGuidelineBody>
	{
		private readonly GuidelineTree _Parent;

		public GuidelineLeafFactory(GuidelineTree parent, string filter) : base(parent, filter)
		{
			_Parent = parent;
		}

		protected override SnippetTreeNode CreateLeafNode(SnippetTreeNode parentNode, AISnippetSheet<AIGuidelineBody>.LeafItem item, EditableSnippetScope scope)
			=> new EditableGuidelineNode(_Parent, item, parentNode, scope);
	}

	private partial class EditableGuidelineNode : SnippetNodeBase<AIGuidelineBody>, IEditableGuidelineNode, ILanguageFilterEditor, IPromptNode, IEditableTreeNode, ICheckableNode, ICopyableNode
	{
		private readonly GuidelineTree _Parent;
		private AISnippetSheet<AIGuidelineBody>.LeafItem _Item;
		private EditableSnippetScope _CurrentScope;
		private LanguageOption _SelectedLanguageFilter;

		/// <summary>
		/// The node edits a copy of the sheet's item: its name, text, language filter and scope are
		/// taken over here and written back by WriteBack when the sheet is saved.
		/// </summary>
		public EditableGuidelineNode(GuidelineTree parent, AISnippetSheet<AIGuidelineBody>.LeafItem item, SnippetTreeNode parentNode, EditableSnippetScope scope)
			: base(item.Name, parent, parentNode)
		{
			_Parent = parent;
			_Item = item;
			_CurrentScope = scope;
			_Name = item.Name;
			_PrimaryText = item.Body.PrimaryText;
			_Details = item.Body.Details;
			// A language that is not among the known ones keeps its own option, so saving does
			// not widen the guideline to all languages.
			_SelectedLanguageFilter = parent.LanguageFilters2?.FirstOrDefault(l => l.Value == item.LanguageFilter) ?? new LanguageOption(item.LanguageFilter, item.LanguageFilter);
		}

		public Guid LeafGuid => _Item.Guid;
		public bool IsEnabled => _Item.IsEnabled;

		public EditableSnippetScope CurrentScope
		{
			get => _CurrentScope;
			set
			{
				_CurrentScope = value;
				OnPropertyChanged(nameof(CurrentScope));
				MarkDirty();
			}
		}

		public LanguageOption[] LanguageFilters => _Parent.LanguageFilters2;

		public LanguageOption SelectedLanguageFilter
		{
			get => _SelectedLanguageFilter;
			set
			{
				_SelectedLanguageFilter = value;
				OnPropertyChanged(nameof(SelectedLanguageFilter));
				MarkDirty();
			}
		}

		/// <summary>
		/// An entry in the override map wins over the sheet's IsEnabled. With no entry, or no map,
		/// IsEnabled decides.
		/// </summary>
		protected override bool? ComputeChecked()
		{
			bool dummy = false;
			if (_Parent._DefaultSnippetStateDictionary?.TryGetValue(_Item.Guid, out dummy) ?? false)
				return dummy;
			else
				return _Item.IsEnabled;
		}

		public override object Icon => AISnippetIcons.Guideline;

		private string _Name;
		public override string Name
		{
			get => _Name;
			set
			{
				_Name = value;
				MarkDirty();
				OnPropertyChanged(nameof(Name));
			}
		}

		private string _PrimaryText;
		public string PrimaryText
		{
			get => _PrimaryText;
			set
			{
				_PrimaryText = value;
				MarkDirty();
				OnPropertyChanged(nameof(PrimaryText));
			}
		}

		private string _Details;
		public string Details
		{
			get => _Details;
			set
			{
				_Details = value;
				MarkDirty();
				OnPropertyChanged(nameof(Details));
			}
		}

		protected override void MarkDirty()
		{
			base.MarkDirty();
			_Parent.RaiseChanged();
		}

		/// <summary>
		/// Copies the edits into the item only when this node's scope matches the sheet being
		/// saved. With an override map, the check goes into the map instead of IsEnabled: a check
		/// equal to IsEnabled removes the entry, and any other value stores it. An undetermined
		/// check counts as unchecked.
		/// </summary>
		public override void WriteBack(SnippetSheetBuilder<AIGuidelineBody> builder)
		{
			if(CurrentScope != builder.scope)
				return;
			
			_Item.Name = _Name;
			_Item.Body.PrimaryText = _PrimaryText;
			_Item.Body.Details = _Details;
			_Item.LanguageFilter = _SelectedLanguageFilter.Value;
			bool isChecked = GetIsChecked() ?? false;
			if (_Parent._DefaultSnippetStateDictionary != null)
			{
				if (isChecked == _Item.IsEnabled)
					_Parent._DefaultSnippetStateDictionary.Remove(_Item.Guid);
				else
					_Parent._DefaultSnippetStateDictionary[_Item.Guid] = isChecked;
			}
			else
				_Item.IsEnabled = isChecked;
			builder.leafItems.Add(_Item);
		}

		/// <summary>
		/// Matches on GUID rather than reference, so a different node object for the same item
		/// still finds this one.
		/// </summary>
		public override SnippetTreeNode FindNode(SnippetTreeNode node)
		{
			if (node is EditableGuidelineNode other && other.LeafGuid == LeafGuid)
				return this;
			return base.FindNode(node);
		}

		/// <summary>
		/// Uses the item's stored Name and Body, which reflect the editor's values only after
		/// WriteBack has run.
		/// </summary>
		public AIGuidelineSheet.AIGuidelineReference ToReference() => new AIGuidelineSheet.AIGuidelineReference { Body = _Item.Body, GUID = _Item.Guid, Name = _Item.Name };
	}
}
