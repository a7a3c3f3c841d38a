/*
 * Builds an editable, checkable tree of quick edit templates from a global sheet and an optional
 * workspace sheet, and saves the edits of one scope back to a sheet. The constructor first
 * collects, by reflection, the entity types a template can target. QuickEditTemplateFactory then
 * turns sheet leaves into EditableTemplateNode objects. Each node keeps edited copies of its
 * item's fields, including an EntityTypeFilter over those entity types, and reports edits to the
 * tree through MarkDirty. WriteBack copies the edits into the item when the matching scope is
 * saved.
 */
using Dravidor.Core.Trees.Presentable;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using DravidorDevTools.SymbolIndexes;
using DravidorDevTools.Tools;
using System;
using System.Linq;

internal partial class QuickEditTemplateTree : SnippetTreeViewModel
{
	public override string Title => "Quick Edit Templates";
	private readonly EntityTypeInfo[] _valuesAvailableForEvaluation;
	public EntityTypeInfo[] Templates => _valuesAvailableForEvaluation;
	public QuickEditTemplateTree(AIEditingEngine engine)
		: base(engine)
	{
		// Each public static field of IndexableNameSubtype marked with SettingDisplayAttribute
		// becomes one selectable entity type. It is built from the field name, the attribute's
		// Description and the value's generalized symbol type. Entries whose Name comes out null
		// are dropped.
		_valuesAvailableForEvaluation = typeof(IndexableNameSubtype).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
			.Where(f => f.GetCustomAttributes(typeof(SettingDisplayAttribute), false).Any())
			.Select(f => new EntityTypeInfo(
				f.Name,
				(f.GetCustomAttributes(typeof(SettingDisplayAttribute), false).FirstOrDefault() as SettingDisplayAttribute)?.Description,
				((IndexableNameSubtype)f.GetValue(null)).GeneralizedSymbolType())).Where(e => (e.Name != null)).ToArray();

		// Global items load before workspace items, and each node is tagged with its scope so that
		// SaveToSheet writes it only to its own sheet.
		var globalGroup = engine.ModelStorage.EditTemplates.GetSheet().RootGroup;

		var leafFactory = new QuickEditTemplateFactory(this);
		leafFactory.Populate(Tree.Nodes, globalGroup, null, EditableSnippetScope.Global);

		var workspaceGroup = engine.UserDataFolder.EditTemplates?.GetSheet()?.RootGroup;
		if (workspaceGroup != null)
			leafFactory.Populate(Tree.Nodes, workspaceGroup.Value, null, EditableSnippetScope.Workspace);

		SortChildren(Tree.Nodes, true);
		foreach (SnippetTreeNode item in Tree.Nodes)
			item.SetKnownIsCheckedStates();
	}

	/// <summary>
	/// Replaces the sheet's whole RootGroup with the leaves of the given scope and saves. A null
	/// holder does nothing.
	/// </summary>
	public void SaveToSheet(SheetHolder<AIQuickEditTemplateSheet> sheets, EditableSnippetScope scope)
	{
		if (sheets == null)
			return;

		var builder = new SnippetSheetBuilder<AIQuickEditTemplateBody>(default, scope);
		foreach (SnippetTreeNode node in Tree.Nodes)
			(node as SnippetNodeBase<AIQuickEditTemplateBody>)?.WriteBack(builder);

		sheets.GetSheet().RootGroup = builder.Build();
		sheets.SaveChanges();
	}

	protected override SnippetTreeNode CreateNode(ItemType2 itemType, SnippetTreeNode parentNode)
	{
		switch (itemType)
		{
			case ItemType2.Group:
				return new SnippetGroupNode<AIQuickEditTemplateBody>(this, new AISnippetSheet<AIQuickEditTemplateBody>.Group { Name = "<New group>" }, parentNode);
			// New templates get a fresh GUID, start enabled and take the current edit scope.
			case ItemType2.Technique:
				return new EditableTemplateNode(this, new AISnippetSheet<AIQuickEditTemplateBody>.LeafItem { Name = "<New edit template>", Guid = Guid.NewGuid(), IsEnabled = true }, parentNode, GetEditScope());
			default:
				throw new ArgumentException($"Unsupported ItemType: {itemType}", nameof(itemType));
		}
	}

	private class QuickEditTemplateFactory : SnippetTreeBuilder<AIQuickEditTemplateBody>
	{
		private readonly QuickEditTemplateTree _Parent;

		public QuickEditTemplateFactory(QuickEditTemplateTree parent) : base(parent, null)
		{
			_Parent = parent;
		}

		protected override SnippetTreeNode CreateLeafNode(SnippetTreeNode parentNode, AISnippetSheet<AIQuickEditTemplateBody>.LeafItem item, EditableSnippetScope scope)
			=> new EditableTemplateNode(_Parent, item, parentNode, scope);
	}

	private partial class EditableTemplateNode : SnippetNodeBase<AIQuickEditTemplateBody>, IEditableEditTemplateNode, ILanguageFilterEditor, IPromptNode, IEditableTreeNode, ICheckableNode, ICopyableNode
	{
		private readonly QuickEditTemplateTree _Parent;
		private AISnippetSheet<AIQuickEditTemplateBody>.LeafItem _Item;
		private readonly EntityTypeFilter _EntityTypeFilter;
		private EditableSnippetScope _CurrentScope;
		private LanguageOption _SelectedLanguageFilter;
		private string _Name;
		private string _InitialPrompt;

		/// <summary>
		/// The node edits a copy of the sheet's item: name, prompt, the entity types it applies to,
		/// language filter and scope are taken over here and written back by WriteBack.
		/// </summary>
		public EditableTemplateNode(QuickEditTemplateTree parent, AISnippetSheet<AIQuickEditTemplateBody>.LeafItem item, SnippetTreeNode parentNode, EditableSnippetScope scope)
			: base(item.Name, parent, parentNode)
		{
			_Parent = parent;
			_Item = item;
			_CurrentScope = scope;
			_Name = item.Name;
			// Only Simple instructions have an editable prompt; for any other kind the prompt
			// starts as null.
			_InitialPrompt = (item.Body.Instructions as AIQuickEditInstructions.Simple)?.Instructions;
			// The stored selection is applied in the initializer, before the PropertyChanged
			// handler below is attached, so loading does not mark the node dirty.
			_EntityTypeFilter = new EntityTypeFilter(parent.Templates ?? new EntityTypeInfo[0]) { EntityTypeSelection = item.Body.TypeFilter };
			// Checking or unchecking an entity type is an edit of the template.
			_EntityTypeFilter.PropertyChanged += (s, e) => MarkDirty();
			// A language that is not among the known ones keeps its own option, so saving does
			// not widen the template to all languages.
			_SelectedLanguageFilter = parent.LanguageFilters2?.FirstOrDefault(l => l.Value == item.LanguageFilter) ?? new LanguageOption(item.LanguageFilter, item.LanguageFilter);
		}

		public Guid LeafGuid => _Item.Guid;
		public bool IsEnabled => _Item.IsEnabled;
		public EntityTypeFilter EntityTypeFilter => _EntityTypeFilter;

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
		/// Templates have no override map, so the shown check is the item's IsEnabled.
		/// </summary>
		protected override bool? ComputeChecked() => _Item.IsEnabled;

		public override object Icon => (GeneralizedSymbolType)18;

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

		public string InitialPrompt
		{
			get => _InitialPrompt;
			set
			{
				_InitialPrompt = value;
				MarkDirty();
				OnPropertyChanged(nameof(InitialPrompt));
			}
		}

		protected override void MarkDirty()
		{
			base.MarkDirty();
			_Parent.RaiseChanged();
		}

		/// <summary>
		/// Runs only for nodes of the scope being saved. The prompt is stored as Simple
		/// instructions, the entity selection as its ';'-joined keys, and an undetermined check as
		/// disabled.
		/// </summary>
		public override void WriteBack(SnippetSheetBuilder<AIQuickEditTemplateBody> builder)
		{
			if (CurrentScope != builder.scope)
				return;

			_Item.Name = _Name;
			_Item.Body.Instructions = new AIQuickEditInstructions.Simple { Instructions = _InitialPrompt };
			_Item.Body.TypeFilter = EntityTypeFilter.EntityTypeSelection;
			_Item.LanguageFilter = _SelectedLanguageFilter.Value;
			_Item.IsEnabled = GetIsChecked() ?? false;
			builder.leafItems.Add(_Item);
		}

		/// <summary>
		/// Matches on GUID, so any node object for the same template finds this one.
		/// </summary>
		public override SnippetTreeNode FindNode(SnippetTreeNode node)
		{
			if (node is EditableTemplateNode other && other.LeafGuid == LeafGuid)
				return this;
			return base.FindNode(node);
		}
	}
}
