using System;

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// Marks a method of a command target as a command that menus, toolbars and key bindings can
	/// reach. The menu item name is a path ("Edit/Move Up"); its last part names the command. On a
	/// field of an enum parameter it names the command made for that value.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
	public class VisibleCommandAttribute : Attribute
	{
		public readonly string MenuItemName;

		public VisibleCommandAttribute(string menuItemName)
		{
			MenuItemName = menuItemName;
		}

		/// <summary>The command has a key binding and a toolbar button, but no main menu item.</summary>
		public bool HideFromMenu { get; set; }
		public string ToolbarItemPath { get; set; }
		/// <summary>
		/// The path of the context menu item. A path ending in '/' names the menu only, and the
		/// command's own name is appended (see EffectiveContextMenuPath).
		/// </summary>
		public string ContextMenuPath { get; set; }
		/// <summary>The command keeps the method name instead of one made from the menu item name.</summary>
		public bool UseOriginalMethodName { get; set; }
		/// <summary>
		/// A flags value of any enum: the command is enabled while any of its bits is set in the
		/// conditions of that enum type. Null, or a value with no bits (None), leaves the command
		/// always enabled: such a value reads back as null.
		/// </summary>
		public object GlobalConditionMask { get => _GlobalConditionMask; set => _GlobalConditionMask = ConditionOrNull(value); }
		object _GlobalConditionMask;

		internal static object ConditionOrNull(object mask) => mask is Enum e && Convert.ToInt64(e) == 0 ? null : mask;
		/// <summary>The name of a property or method of the target that gives the command's status.</summary>
		public string CommandStatusPropertyName { get; set; }
		/// <summary>An object by which the command's key binding can be looked up.</summary>
		public object ReverseLookupTag { get; set; }
		/// <summary>The method's last parameter is a bool that receives whether Shift was held.</summary>
		public bool ConsumesShift { get; set; }

		public string EffectiveContextMenuPath
		{
			get
			{
				if (ContextMenuPath == null || !ContextMenuPath.EndsWith("/") || MenuItemName == null)
					return ContextMenuPath;
				return ContextMenuPath + Pluralizer.SubstringAfterLast(MenuItemName, '/', MenuItemName);
			}
		}
	}

	/// <summary>
	/// A command that calls a method with a second parameter, passing it a fixed value.
	/// </summary>
	public class CommandWithSingleArgumentAttribute : VisibleCommandAttribute
	{
		public readonly object SingleArgument;

		public CommandWithSingleArgumentAttribute(string menuItemName, object singleArgument)
			: base(menuItemName)
		{
			SingleArgument = singleArgument;
		}
	}

	/// <summary>
	/// A command with a fixed argument ("Go to Next Change", false), or a context menu command
	/// given as the menu and the item path ("File Tree", "Add/New File"), which stays out of the
	/// main menu.
	/// </summary>
	public class CommandAttribute : CommandWithSingleArgumentAttribute
	{
		public CommandAttribute(string menuItemName, object singleArgument)
			: base(menuItemName, singleArgument)
		{
		}

		public CommandAttribute(string contextMenu, string itemPath)
			: base(itemPath, null)
		{
			ContextMenuPath = contextMenu + "/" + itemPath;
			HideFromMenu = true;
		}
	}

	/// <summary>
	/// A further command on a method that already has a Command attribute, calling it with another
	/// fixed argument ("Go to Previous Change", true).
	/// </summary>
	public class CommandVariantAttribute : CommandWithSingleArgumentAttribute
	{
		public CommandVariantAttribute(string menuItemName, object singleArgument)
			: base(menuItemName, singleArgument)
		{
		}
	}

	/// <summary>
	/// Keeps a method, or a value of an enum parameter, from becoming a command.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Field)]
	public class RetireCommandAttribute : Attribute
	{
	}

	/// <summary>
	/// The base of the attributes that make a class or interface a command target type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
	public abstract class CommandTargetAttribute : Attribute
	{
		/// <summary>
		/// As VisibleCommandAttribute.GlobalConditionMask, for every command of the type; it takes
		/// precedence over the commands' own.
		/// </summary>
		public object GlobalConditionMask { get => _GlobalConditionMask; set => _GlobalConditionMask = VisibleCommandAttribute.ConditionOrNull(value); }
		object _GlobalConditionMask;
	}

	/// <summary>
	/// A group of commands with a dotted id ("Editor.Review"), which prefixes the keys of its
	/// commands. The menu that shows them may be given under any of the names below.
	/// </summary>
	public class CommandGroupAttribute : CommandTargetAttribute
	{
		public readonly string ID;

		public CommandGroupAttribute(string id)
		{
			ID = id;
		}

		public string MenuPath { get; set; }
		public string MenuText { get; set; }
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string LocalizedName { get; set; }
		public string MenuName { get; set; }
		public string IdPrefix { get; set; }
		public string CommandPathPrefix { get; set; }
		public string CommandPrefix { get; set; }
		/// <summary>The top-level menu before which the group's menu goes when it is new.</summary>
		public string InsertBefore { get; set; }

		public string GetTypeName() => ID;

		/// <summary>
		/// The menu under which the group's commands appear ("_Edit/Review"): the first of its menu
		/// names that is given, or null for a group without a menu of its own.
		/// </summary>
		public string GetContextName() => MenuPath ?? CommandPathPrefix ?? CommandPrefix ?? MenuText ?? Name ?? DisplayName ?? LocalizedName ?? MenuName ?? IdPrefix;
	}

	/// <summary>
	/// A command target type nested under the group of another target type; its key prefix is the
	/// parent's followed by the path suffix.
	/// </summary>
	public class CommandGroupAttribute2 : CommandTargetAttribute
	{
		public readonly Type ParentType;
		readonly string _PathSuffix;

		public CommandGroupAttribute2(Type parentType, string pathSuffix)
		{
			ParentType = parentType;
			_PathSuffix = pathSuffix;
		}

		public string GetPathSuffix() => _PathSuffix;
	}
}
