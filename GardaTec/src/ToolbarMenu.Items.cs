/*
 * Defines the nodes of the menu tree (folders, command items and separators) and the helpers that
 * bind commands to targets. RefreshActiveState walks each folder, binds every command item to its
 * slot in a binding table and marks separators active. A folder counts as active when any child is
 * active. Synchronize reorders a folder's children to match a saved layout and restores each
 * item's saved icon name. Populate writes the current tree back into a settings tree in the format
 * that Synchronize reads. Command items work out whether they are enabled, visible and checked
 * from their bound target, and raise StateChanged when that target reports a change of status.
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
	public class MenuFolder : IMenuBuilder, IMenuNode, IMenuElement
	{
		private bool hasActiveChildren;

		private int sortIndex;

		public event Action StateChanged;

		protected override VirtualFolder DoCreateSubfolder()
		{
			return new MenuFolder();
		}

		public bool HasActiveChildren
		{
			get
			{
				return hasActiveChildren;
			}
			private set
			{
				hasActiveChildren = value;
			}
		}

		public int SortIndex
		{
			get
			{
				return sortIndex;
			}
			set
			{
				sortIndex = value;
			}
		}

		public string DisplayName => base.NameOnly;

		public int SortingKey { get => SortIndex; set => SortIndex = value; }

		public string MenuKey => NameOnly;

		public string Caption => DisplayName;

		public ICommandArgs Shortcut => Icon;

		public bool IsEnabled => HasActiveChildren;

		public ICommandArgs Icon => default(ICommandArgs);

		public string Hint => null;

		/// <summary>The icon the menus and toolbars show for the item ("icon|text" shows a label too): the value saved with it in the menu layout.</summary>
		public string IconName => Hint;

		public IEnumerable<IMenuElement> Children => from element in base.DirectChildren.OfType<IMenuElement>()
			where element.IsVisible
			select element;

		public bool IsVisible => true;

		public MenuFolder()
			: base(virtualized: true)
		{
		}

		/// <summary>
		/// A separator is active only when the latest active element before it is a command or a
		/// folder, so a run of separators keeps only its first. Example: [active command,
		/// separator, separator] marks the first separator active and the second inactive, because
		/// activeItem is then a separator. Inactive commands do not reset activeItem.
		/// </summary>
		internal bool RefreshActiveState(BindingContext context = null)
		{
			IMenuElement activeItem = null;
			foreach (IVirtualPathElement directChild in base.DirectChildren)
			{
				// TryBind rebinds the item even when it returns false, so every command child's
				// binding is refreshed on each pass.
				if (directChild is MenuCommandItem commandItem && commandItem.TryBind(context))
				{
					activeItem = commandItem;
				}
				if (directChild is MenuFolder folder && folder.RefreshActiveState(context))
				{
					activeItem = folder;
				}
				if (directChild is MenuSeparator separator)
				{
					separator.IsActive = activeItem is MenuCommandItem || activeItem is MenuFolder;
					if (separator.IsActive)
					{
						activeItem = separator;
					}
				}
			}
			HasActiveChildren = activeItem != null;
			return HasActiveChildren;
		}

		public void Execute()
		{
		}

		public void Populate(SettingsTree settings, IMenuBuilder builder)
		{
			foreach (IVirtualPathElement directChild in base.DirectChildren)
			{
				// Underscores are removed from saved names so they match the keys that Synchronize
				// builds from child names.
				string text = directChild.NameOnly?.Replace("_", "");
				if (directChild is MenuCommandItem commandItem)
				{
					if (string.IsNullOrEmpty(commandItem.Hint))
					{
						// Items with no hint are saved with a null value, and Synchronize leaves
						// their hint unchanged when loading.
						builder.AddEntry(text, new SettingsTree.SettingEntry(null));
					}
					else
					{
						builder.AddEntry(text, new SettingsTree.SettingEntry(commandItem.Hint));
					}
				}
				else if (directChild is MenuFolder folder)
				{
					folder.Populate(settings, builder.ProvideSubfolder(text));
				}
				else if (directChild is MenuSeparator)
				{
					// Separators are saved as "---", which IsSeparatorName recognises when the
					// layout is loaded.
					builder.AddEntry("---", new SettingsTree.SettingEntry(null));
				}
			}
		}

		private static bool IsSeparatorName(string name)
		{
			// Any name made only of '-' characters, such as "---", counts as a separator.
			return name.Trim('-') == "";
		}

		public void Synchronize(VirtualFolder savedFolder)
		{
			List<IVirtualPathElement> list = GetChildList();
			// Separators are left out of the lookup because a new separator is created for each
			// one in the saved layout.
			Dictionary<string, IVirtualPathElement> dictionary = (from element in list
				where !(element is MenuSeparator)
				select element).ToOverridingDictionary((IVirtualPathElement element) => element.NameOnly.Replace("_", ""));
			list.Clear();
			foreach (IVirtualPathElement directChild in savedFolder.DirectChildren)
			{
				if (IsSeparatorName(directChild.NameOnly))
				{
					list.Add(new MenuSeparator());
				}
				// Saved names are looked up as they are, which matches because Populate removed
				// underscores when saving. Saved entries with no matching child are dropped.
				if (dictionary.TryGetValue(directChild.NameOnly, out var value))
				{
					list.Add(value);
					// Removing the match means a name saved twice adds its element only once, and
					// it is not appended again below.
					dictionary.Remove(directChild.NameOnly);
					// A saved setting value becomes the command's Hint, which IconName exposes.
					string text = (directChild as SettingsTree.SettingEntry)?.GetValue();
					if (text != null && value is MenuCommandItem commandItem)
					{
						commandItem.Hint = text;
					}
					if (directChild is VirtualFolder folder && value is MenuFolder menuFolder)
					{
						menuFolder.Synchronize(folder);
					}
				}
			}
			// Children missing from the saved layout are appended after the saved ones.
			list.AddRange(dictionary.Values);
			ReplaceChildren(list);
			// Each element, separators included, gets its final position as its sorting key, e.g.
			// keys 0, 1, 2 for three children.
			for (int num = 0; num < list.Count; num++)
			{
				if (list[num] is IMenuElement element)
				{
					element.SortingKey = num;
				}
			}
		}
	}

	/// <summary>
	/// A command placed in the menu. SlotIndex is the command entry's id, used to look up its
	/// binding in a binding table.
	/// </summary>
	public class MenuCommandItem : VirtualPathElement, ICommandItem, IMenuElement
	{
		private readonly ToolbarMenu owner;

		private readonly CommandItem command;

		private readonly bool isContextMenuItem;

		public readonly int SlotIndex;

		private int sortIndex;

		private string hint;

		private ISystematicCommandTargetWithStatus statusTarget;

		private CommandBinding binding;

		public event Action StateChanged;

		public int SortIndex
		{
			get
			{
				return sortIndex;
			}
			set
			{
				sortIndex = value;
			}
		}

		public MenuCommandItem(ToolbarMenu owner, int slotIndex, CommandItem command, bool isContextMenuItem = false)
			: base(null)
		{
			this.owner = owner;
			this.command = command;
			this.isContextMenuItem = isContextMenuItem;
			SlotIndex = slotIndex;
		}

		public void Execute()
		{
			// Unbound means the last TryBind found no target for this slot.
			if (binding.target == null)
			{
				throw new Exception("Menu command is not bound");
			}
			binding.Execute(command);
		}

		public bool IsEnabled
		{
			get
			{
				if (binding.target == null)
				{
					return false;
				}
				// Disabled when the command's condition mask is not satisfied or its status
				// reports Disabled.
				if (command.options.ConditionMask is EnumFlagTracker.ICondition { IsSatisfied: false })
				{
					return false;
				}
				if (command.options.HasStatus && command.GetStatus(binding.target) is CommandAvailability availability && availability == CommandAvailability.Disabled)
				{
					return false;
				}
				return true;
			}
		}

		public ICommandArgs Icon => command.Status.Primary;

		/// <summary>
		/// Turns "&amp;slash;" in a name back into "/", since "/" separates path segments when
		/// commands are registered.
		/// </summary>
		public string DisplayName => base.NameOnly?.Replace("&slash;", "/");

		public int SortingKey { get => SortIndex; set => SortIndex = value; }

		public string MenuKey => NameOnly;

		public string Caption => DisplayName;

		public ICommandArgs Shortcut => Icon;

		public IEnumerable<IMenuElement> Children => null;

		public string Hint
		{
			get
			{
				return hint;
			}
			internal set
			{
				hint = value;
			}
		}

		/// <summary>The icon the menus and toolbars show for the item ("icon|text" shows a label too): the value saved with it in the menu layout.</summary>
		public string IconName => Hint;

		public bool IsVisible
		{
			get
			{
				// Commands without a status are always visible. A status of type bool is used as
				// it is, and an availability counts as visible only when it is Normal. An unbound
				// item, or any other status type, is hidden.
				if (!command.options.HasStatus)
				{
					return true;
				}
				if (binding.target != null)
				{
					switch (command.GetStatus(binding.target))
					{
					case bool result:
						return result;
					case CommandAvailability availability:
						return availability == CommandAvailability.Normal;
					}
				}
				return false;
			}
		}

		public bool IsChecked => command.IsDefault;

		/// <summary>
		/// A command whose method gives a command result (the entry's default command) shows the
		/// control that the result is, in place of a button.
		/// </summary>
		public bool HasCustomControl() => command.IsDefault;

		public object CreateCustomControl() => BuildResult();

		internal bool TryBind(BindingContext context)
		{
			// A context's own table (used for context menus) takes priority; with no context the
			// owner's current table is used.
			binding = (context?.Bindings ?? owner.bindings).TryGet(SlotIndex);
			if (binding.target == null)
			{
				return false;
			}
			if (command.options.ConditionMask is EnumFlagTracker.ICondition { IsSatisfied: false })
			{
				return false;
			}
			// The subscription moves only when the target changes, so the handler is removed from
			// the previous target and is never attached twice to one target.
			if (command.options.HasStatus && binding.target is ISystematicCommandTargetWithStatus targetWithStatus && targetWithStatus != statusTarget)
			{
				if (statusTarget != null)
				{
					statusTarget.CommandStatusChanged -= OnCommandStatusChanged;
				}
				if ((statusTarget = targetWithStatus) != null)
				{
					statusTarget.CommandStatusChanged += OnCommandStatusChanged;
				}
				this.StateChanged?.Invoke();
			}
			return true;
		}

		private void OnCommandStatusChanged(ISystematicCommandTargetWithStatus sender, string commandName, object status)
		{
			// A null command name is treated as a change to every status.
			if (commandName == null || commandName == command.options.StatusProperty?.Name)
			{
				this.StateChanged?.Invoke();
			}
		}

		public ICommandResult BuildResult()
		{
			if (binding.target == null)
			{
				throw new Exception("Menu command is not bound");
			}
			try
			{
				// The context carries this menu element, so the invoked command can see which item
				// started it.
				CommandContext2 commandContext = binding.context.GetRunner().CreateContext(new CommandContextInfo(binding.context, binding.subTarget).WithMenuElement(this));
				return command.Invoke(binding.target, commandContext, false) as ICommandResult;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}

	public class MenuSeparator : VirtualPathElement, IMenuElement
	{
		private int sortIndex;

		private bool isActive;

		public int SortIndex
		{
			get
			{
				return sortIndex;
			}
			set
			{
				sortIndex = value;
			}
		}

		public bool IsActive
		{
			get
			{
				return isActive;
			}
			set
			{
				isActive = value;
			}
		}

		public string DisplayName => null;

		public int SortingKey { get => SortIndex; set => SortIndex = value; }

		public string MenuKey => null;

		public string Caption => null;

		public ICommandArgs Shortcut => Icon;

		public bool IsEnabled => false;

		public ICommandArgs Icon => default(ICommandArgs);

		public string Hint => null;

		/// <summary>The icon the menus and toolbars show for the item ("icon|text" shows a label too): the value saved with it in the menu layout.</summary>
		public string IconName => Hint;

		public IEnumerable<IMenuElement> Children => null;

		public bool IsVisible => true;

		public event Action StateChanged;

		public void Execute()
		{
		}

		public MenuSeparator()
			: base(null)
		{
		}
	}

	internal struct BindingPair
	{
		public readonly CommandBinding Binding;

		public readonly object Value;

		public BindingPair(CommandBinding binding, object value)
		{
			Binding = binding;
			Value = value;
		}
	}

	private class ContextMenuFolder : MenuFolder
	{
	}

	internal class BindingContext
	{
		/// <summary>
		/// Starts empty and stays empty when there is no focus target or no scope, so every TryBind
		/// in that context fails.
		/// </summary>
		public CommandBinding[] Bindings = Array.Empty<CommandBinding>();

		public BindingContext(ToolbarMenu menu, IFocusAware focusTarget)
		{
			CommandScope scope = (focusTarget != null) ? focusTarget.SystematicNode?.GetScope() : null;
			if (scope != null)
			{
				Bindings = menu.BuildBindingTable(scope.EnumerateTargets(includeSubBindings: true));
			}
		}
	}
}
