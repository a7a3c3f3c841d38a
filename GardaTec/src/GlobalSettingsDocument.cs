/*
 * Builds the global settings page from the core's settings chunks and saves them back through the
 * core. SettingsPageTreeBuilder walks each chunk's groups. Page attributes and a budget of
 * remaining subpage levels decide whether a group becomes a page or a category. Leaf settings
 * become editable entries through ObservableChunkSettings, which reads and writes the setting
 * nodes and tells the chunk when the user commits an edit. Register can then select a page by its
 * name path.
 */
using System.Linq;
using System.Collections.Generic;
using Dravidor.GUI.Portable.AdvancedEditor;
using System;
using Dravidor.ObjectSystem;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using Dravidor.Core.Settings;
using Dravidor.Core.Trees.Presentable;

public class GlobalSettingsDocument : SettingsPagePresenter, IPathListener
{
	MainController _Root;
	public GlobalSettingsDocument(SystematicScope systematicName, MainController root) : base(systematicName, null)
	{
		_Root = root;
		SettingsPresenter.Model.Title = "Global Settings";
		SettingsPresenter.Model.GoToLinkText = null;
		// The tree is built once, from the chunks loaded when the document opens.
		SetCollection(new SettingsPageTreeBuilder().Build(root.core.LoadChunkSettings()));
	}

	public override string Title => "Global Settings";
	public override void Save()
	{
		// The base save runs first, then the core persists its settings.
		base.Save();
		_Root.core.SaveSettings();
	}

	public void Register(string[] path)
	{
		var tree = SettingsPresenter.Model.PageTree;
		if(tree != null)
		{
			var currentPage = tree.Nodes;
			HighlightTree.SearchTreeNode foundPage = null;

			// Each path element is matched by name one tree level deeper. A missing element sets
			// both foundPage and currentPage to null, so nothing is selected. An empty path also
			// selects nothing.
			foreach(var element in path)
			{
				foundPage = currentPage?.FirstOrDefault(p => p.Name == element);
				currentPage = foundPage?.GetChildren();
			}

			if(foundPage != null)
				tree.Select(foundPage);
		}
	}

	class ObservableChunkSettings : SettingNode
	{
		IObservableSettingsChunk _Chunk;

		public ObservableChunkSettings(IObservableSettingsChunk chunk)
		{
			_Chunk = chunk;
		}

		public override void Commit()
		{
			base.Commit();
			_Chunk.OnEditedByUser();
		}

		public SettingNode.SettingItem CreateSettingEntry(IBoundSettingNode item)
		{
			// The title comes from the display attribute, or else from the node name split at
			// camel-case boundaries. The default value label comes only from the attribute.
			var attr = (item as IAttributedSettingNode)?.TryGetAttribute<SettingDisplayAttribute>();
			var title = attr?.Title ?? Pluralizer.SplitCamelCase(item.Name);
			var defaultValue = attr?.DefaultValue;

			// Types are tried in the order int, string, bool, enum. Ints are edited as text and
			// parsed with int.Parse on write, so text that is not a number throws FormatException
			// there. Any other type gets no entry.
			var intItem = item as ISettingNode<int>;
			if (intItem != null)
				return new StringSettingNode(this, intItem.Value.ToString(), title, defaultValue, () => intItem.Value.ToString(), x => intItem.Value = int.Parse(x));

			var stringItem = item as ISettingNode<string>;
			if (stringItem != null)
				return new StringSettingNode(this, stringItem.Value, title, defaultValue, () => stringItem.Value, x => stringItem.Value = x);

			var boolItem = item as ISettingNode<bool>;
			if (boolItem != null)
				return new CheckboxSettingNode(this, boolItem, title, defaultValue);

			var enumItem = item as IEnumSetting;
			if (enumItem != null)
				return new EnumSettingNode(this, enumItem, title, defaultValue);

			return null;
		}

		class StringSettingNode : SettingNode.ValueSetting<string>, IPresentableStringSetting
		{
			readonly Func<string> _Get;
			readonly Action<string> _Set;
			public StringSettingNode(SettingNode parent, string value, string title, string defaultValueLabel, Func<string> get, Action<string> set) : base(parent, value, title, defaultValueLabel)
			{
				_Get = get; _Set = set;
			}

			/// <summary>
			/// StoredValue goes straight to the getter and setter supplied for this setting.
			/// </summary>
			protected override string StoredValue { get => _Get(); set => _Set(value); }
		}

		class CheckboxSettingNode : SettingNode.ValueSetting<bool>, IPresentableCheckboxSetting
		{
			readonly ISettingNode<bool> _Model;
			public CheckboxSettingNode(SettingNode parent, ISettingNode<bool> model, string title, string defaultValueLabel) : base(parent, model.Value, title, defaultValueLabel)
			{
				_Model = model;
			}
			protected override bool StoredValue { get => _Model.Value; set => _Model.Value = value; }
		}

		class EnumSettingNode : SettingNode.ValueSetting<string>, IPresentableEnumSetting
		{
			readonly IEnumSetting _Model;
			EnumOption[] _Values;
			EnumOption _SelectedValue;
			Dictionary<string, EnumOption> _Dictionary = new Dictionary<string, EnumOption>();

			public EnumSettingNode(SettingNode parent, IEnumSetting model, string title, string defaultValueLabel) : base(parent, model.Value?.ToString(), title, defaultValueLabel)
			{
				_Model = model;
			}

			/// <summary>
			/// Options are built on the first access to Values or SelectedValue, one per enum
			/// member and each built from the member's name. The dictionary maps those names to
			/// their options.
			/// </summary>
			void _EnsureValuesExist()
			{
				if (_Values != null)
					return;

				var res = new List<EnumOption>();
				foreach (var v in Enum.GetValues(_Model.EnumType))
				{
					var sv = v.ToString();
					var ev = new EnumOption(sv, sv);
					_Dictionary[sv] = ev;
					res.Add(ev);
				}

				_Values = res.ToArray();
			}

			public EnumOption[] Values
			{
				get
				{
					_EnsureValuesExist();
					return _Values;
				}
			}

			public EnumOption SelectedValue
			{
				get
				{
					_EnsureValuesExist();
					// An explicitly set option takes priority; otherwise the option is looked up
					// by the current string value, with null treated as an empty string.
					return _SelectedValue ?? _Dictionary.GetOrDefault(Value ?? "");
				}
				set
				{
					// A null selection clears the cached option without changing Value, so the
					// getter falls back to looking up Value.
					_SelectedValue = value;
					if (value != null)
						Value = value.EnumValue;
				}
			}

			protected override string StoredValue {
				get => _Model.Value?.ToString();
				// Values are held as enum member names and turned back into members with
				// Enum.Parse on write; null stays null.
				set => _Model.Value = value == null ? null : Enum.Parse(_Model.EnumType, value);
			}
		}
	}

	class SettingsPageTreeBuilder
	{
		/// <summary>
		/// One registry per page path is shared by all chunks, so settings from different chunks
		/// with the same path end up on the same page.
		/// </summary>
		Dictionary<string, SettingsRegistry> _Pages = new Dictionary<string, SettingsRegistry>(); 

		void ConstructTree(ObservableChunkSettings chunkPresenter, ISettingsGroup clientNode, SettingsRegistry.SettingsCategory currentPageRef, PageLocation currentPageInfo)
		{
			foreach (var node in clientNode.EnumerateItems())
			{
				// Groups are walked recursively. Any other node becomes a leaf entry on the
				// current page or category, and unsupported types are dropped.
				var sub = node as ISettingsGroup;
				if (sub != null)
				{
					var info = (node as IPageAttributedNode)?.PageAttribute;
					var defaultSubPageName = info?.CategoryName ?? Pluralizer.SplitCamelCase(node.Name);

					SettingsRegistry.SettingsCategory newRef;
					PageLocation newInfo = currentPageInfo;

					if (info != null)
					{
						// A group with a page attribute starts its own page. The page path is its
						// PagePath, or the current path plus the default name, and a relative
						// PagePath is appended to the current path. For example, current path
						// Debugger with relative PagePath Expressions gives Debugger\Expressions.
						// A CategoryName adds a category on that page, and the attribute's level
						// count replaces the current budget.
						var subPagePath = info.PagePath ?? currentPageInfo.path + "\\" + defaultSubPageName;

						if (info.PathIsRelative)
							subPagePath = currentPageInfo.path + "\\" + subPagePath;

						newRef = _Pages.GetOrInsertNew(subPagePath).GetRoot();
						if(info.CategoryName != null)
							newRef = newRef.GetOrAddChild(info.CategoryName);

						newInfo = new PageLocation(subPagePath, info.RemainingSubpageLevel);
					}
					else if (!currentPageInfo.TryGetSubpage(defaultSubPageName, out newInfo))
						newRef = currentPageRef.GetOrAddChild(defaultSubPageName);
					else
						newRef = _Pages.GetOrInsertNew(newInfo.path).GetRoot();

					ConstructTree(chunkPresenter, sub, newRef, newInfo);
				}
				else
				{
					var target = chunkPresenter.CreateSettingEntry(node);
					if (target != null)
						currentPageRef.AddItem(target);
				}
			}
		}

		public HighlightTree Build(IObservableSettingsChunk[] chunks)
		{
			var allPresenterNodes = new List<SettingNode>();
			// A null chunk array builds an empty tree, and chunks without a registered path are
			// skipped.
			foreach (var chunk in chunks ?? Array.Empty<IObservableSettingsChunk>())
			{
				var rp = chunk.RegisteredPath;
				if (rp == null)
					continue;

				var chunkPresenter = new ObservableChunkSettings(chunk);
				allPresenterNodes.Add(chunkPresenter);

				var pa = chunk.Chunk?.PageAttribute;
				// A page attribute on the chunk overrides its registered path and sets how many
				// nested group levels may become pages. Without one the budget is 0, so only
				// groups that have their own attribute start pages.
				rp = pa?.PagePath ?? rp;

				var pageInfo = new PageLocation(rp, pa?.RemainingSubpageLevel ?? 0);
				var refNode = _Pages.GetOrInsertNew(rp);
				ConstructTree(chunkPresenter, chunk.Chunk, refNode.GetRoot(), pageInfo);
			}

			return HighlightTree.TreeBuilder.Build(allPresenterNodes, _Pages);
		}

		private readonly struct PageLocation
		{
			public readonly string path;
			public readonly int remainingLevels;

			public PageLocation(string path, int remainingLevels)
			{
				this.path = path;
				this.remainingLevels = remainingLevels;
			}

			/// <summary>
			/// Each successful call uses up one level: path A with 2 levels and name B gives A\B
			/// with 1 level. At 0 levels the call returns false and leaves the result equal to this
			/// location.
			/// </summary>
			public bool TryGetSubpage(string name, out PageLocation result)
			{
				if (remainingLevels > 0)
				{
					result = new PageLocation(path + "\\" + name, remainingLevels - 1);
					return true;
				}

				result = this;
				return false;
			}
		}
	}
}
