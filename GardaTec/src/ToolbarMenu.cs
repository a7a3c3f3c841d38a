/*
 * Builds the main menu, the toolbar and the context menu from the command entries of the selection
 * manager's host, and keeps their bindings current. Commands are registered when the object is
 * built and again whenever the host adds an entry. Each registration sets needsResync. A change of
 * flags or selection rebuilds the binding table from the active nodes, refreshes active state and
 * raises Changed. A layout given to LoadState is applied lazily: the next read of the top-level
 * items synchronizes the tree with it.
 */
using Dravidor;

using Dravidor.Core;

using Dravidor.Core.Tools;

using Dravidor.Dsl;

using Dravidor.ObjectSystem;

using System;

using System.Collections.Generic;

using System.Linq;

public partial class ToolbarMenu
{
	private const string ToolbarsFolderName = "[Toolbars]";

	private const string ContextMenuFolderName = "[Context Menu]";

	public const string MainFolderName = "Main";

	private SettingsTree savedState;

	private bool needsResync;

	private readonly MenuFolder rootFolder = new MenuFolder();

	private readonly ContextMenuFolder contextMenuFolder;

	private CommandBinding[] bindings;

	private SelectionManager selectionManager;

	internal ToolbarMenu(SelectionManager manager)
	{
		selectionManager = manager;
		rootFolder.RegisterElementRecursively<ContextMenuFolder>(ContextMenuFolderName, contextMenuFolder = new ContextMenuFolder());
		foreach (CommandEntry entry in selectionManager.Host.Entries)
		{
			RegisterCommands(entry);
		}
		selectionManager.Host.EntryAdded += RegisterCommands;
		selectionManager.Host.enumFlags.Changed += OnFlagsChanged;
		selectionManager.SelectionChanged += OnSelectionChanged;
		RefreshBindings();
	}

	private void RegisterCommands(CommandEntry entry)
	{
		foreach (CommandItem item in entry.Commands)
		{
			if (!string.IsNullOrEmpty(item.MenuItemName) && !item.options.HideFromMenu)
			{
				// A leading "/" makes the path absolute. Otherwise the entry's context name is
				// prefixed: "Edit" with "Copy" gives "Edit/Copy", while "/File/Open" gives
				// "File/Open". Both '/' and '\' then split the path.
				string text = ((!item.MenuItemName.StartsWith("/")) ? string.Join("/", new string[2]
				{
					entry.ContextName,
					item.MenuItemName
				}) : item.MenuItemName.TrimStart('/'));
				rootFolder.RegisterElementRecursively(text.Split('/', '\\'), new MenuCommandItem(this, entry.Id, item), Dravidor.Core.VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);
				needsResync = true;
			}
			if (!string.IsNullOrEmpty(item.options.ToolbarItemPath))
			{
				// Toolbar items go under [Toolbars]/Main, and their path is used as a single
				// segment without splitting.
				rootFolder.RegisterElementRecursively(new string[3]
				{
					ToolbarsFolderName,
					"Main",
					item.options.ToolbarItemPath
				}, new MenuCommandItem(this, entry.Id, item), Dravidor.Core.VirtualFolder.ElementReplacementPolicy.ReplaceExistingRecursively);
				needsResync = true;
			}
			if (!string.IsNullOrEmpty(item.options.ContextMenuPath))
			{
				string[] array = item.options.ContextMenuPath.Split('/', '\\').PrependSlow("[Context Menu]").ToArray();
				MenuCommandItem contextItem = new MenuCommandItem(this, entry.Id, item, true);
				// This policy lets several commands share the same context-menu path instead of
				// replacing each other.
				rootFolder.RegisterElementRecursively(array, contextItem, Dravidor.Core.VirtualFolder.ElementReplacementPolicy.AddMultipleElementsToTheSameLevel);
				needsResync = true;
			}
		}
	}

	public event EventHandler Changed;

	private IEnumerable<IMenuElement> GetTopLevelItems()
	{
		// A resync happens only when commands were registered or a layout was loaded, and a saved
		// layout exists.
		if (needsResync && savedState != null)
		{
			rootFolder.Synchronize(savedState.GetRoot());
			rootFolder.RefreshActiveState();
			needsResync = false;
		}
		return rootFolder.DirectChildren.OfType<IMenuElement>();
	}

	public IEnumerable<IMenuElement> VisibleItems
	{
		get
		{
			return from element in GetTopLevelItems()
				where element.IsVisible && element.MenuKey != "[Toolbars]" && !(element is ContextMenuFolder)
				select element;
		}
	}

	public IEnumerable<IMenuElement> Toolbar
	{
		get
		{
			return GetTopLevelItems().FirstOrDefault((IMenuElement element) => element.MenuKey == "[Toolbars]")?.Children;
		}
	}

	private CommandBinding[] BuildBindingTable(IEnumerable<CommandBinding> source)
	{
		// The table is indexed by entry id, so every id must be below EntryCount. A later binding
		// for the same id overwrites an earlier one.
		CommandBinding[] array = new CommandBinding[selectionManager.Host.EntryCount];
		foreach (CommandBinding item in source)
		{
			array[item.entry.Id] = item;
		}
		return array;
	}

	private void RefreshBindings()
	{
		bindings = BuildBindingTable(from node in selectionManager.ActiveNodes
			from binding in node.EnumerateTargets(includeSubBindings: true)
			select binding);
		rootFolder.RefreshActiveState();
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	public SettingsTree CaptureState()
	{
		SettingsTree state = new SettingsTree(true);
		if (savedState != null)
		{
			// Synchronizing first makes the captured order follow the saved layout, with newly
			// registered items at the end.
			rootFolder.Synchronize(savedState.GetRoot());
		}
		rootFolder.Populate(state, (IMenuBuilder)state.GetRoot());
		return state;
	}

	public void LoadState(SettingsTree state)
	{
		savedState = state;
		needsResync = true;
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	public IMenuElement[] GetCommandsFor(IFocusAware focusTarget)
	{
		BindingContext value = new BindingContext(this, focusTarget);
		contextMenuFolder.RefreshActiveState(value);
		IMenuElement[] array = contextMenuFolder.Children.ToArray();
		// When the context menu holds a single visible folder, that folder's children are returned
		// in its place.
		if (array.Length == 1 && array[0] is MenuFolder)
		{
			return array[0].Children.ToArray();
		}
		return array;
	}

	private void OnFlagsChanged(object sender, EventArgs e)
	{
		RefreshBindings();
	}

	private void OnSelectionChanged(object sender, EventArgs e)
	{
		RefreshBindings();
	}
}
