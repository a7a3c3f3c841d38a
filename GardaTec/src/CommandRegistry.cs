/*
 * Builds a tree of command entries from command target types by reflection, and binds live target
 * objects to those entries. GetOrCreateEntry creates one CommandEntry per type on first use. It
 * first recurses into the parent type named by the type's attribute or base class, then turns each
 * qualifying public method into CommandItem objects, which are also kept in one flat list. Each
 * item's Status is looked up in the current CommandMap by its StatusKey, both when the item is
 * created and whenever CommandTree is reassigned. CollectTargets turns a target object into
 * CommandBinding values, ExecuteTargets files them under their entries' parents, and
 * CommandItem.Invoke calls the method.
 */
using Dravidor.ObjectSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

public class CommandRegistry : ICommandRegistry
{
	private readonly IHostShell shell;
	private CommandMap commandMap;
	/// <summary>
	/// Source of entry ids. Parents are created before their children, so a parent always gets a
	/// lower id.
	/// </summary>
	private int entryCount;
	private int version; //see doc for property
	public readonly EnumFlagTracker enumFlags = new EnumFlagTracker();
	private Dictionary<Type, CommandEntry> entries = new Dictionary<Type, CommandEntry>();
	/// <summary>
	/// Every command of every created entry, in creation order; the CommandTree setter refreshes
	/// statuses from it.
	/// </summary>
	private List<CommandItem> allCommands = new List<CommandItem>();

	public CommandRegistry(IHostShell hostShell)
	{
		shell = hostShell;
	}

	/// <summary>
	/// Key bindings of the commands. Assigning a new map updates the status of every known command.
	/// </summary>
	public CommandMap CommandTree
	{
		get { return commandMap; }
		set
		{
			commandMap = value;
			foreach (var o in allCommands)
				if (value != null && value.TryGetKeys(o.StatusKey, out var m))
					o.Status = m;
				else
					o.Status = default(CommandMap.KeyBinding);
			Version++;
		}
	}

	/// <summary>
	/// Creates the command map if none has been created earlier and adds the commands that are missing from it
	/// </summary>
	/// <returns>True if any command was added</returns>
	public bool AddMissingNodes()
	{
		if (commandMap == null)
			commandMap = new CommandMap();

		bool hasChanged = false;
		foreach (var o in allCommands)
		{
			// Missing keys are stored with default arguments. Statuses of existing items and
			// Version are left unchanged.
			if (!commandMap.TryGetKeys(o.StatusKey, out _))
			{
				commandMap.Set(o.StatusKey, default(ICommandArgs));
				hasChanged = true;
			}
		}

		return hasChanged;
	}

	/// <summary>
	/// Returns T when the class's direct base type is a StructuredEditingTargetBase&lt;T&gt;.
	/// Generic definitions are compared, so any T matches; interfaces and other classes give null.
	/// </summary>
	private static Type BaseClassOf(Type type)
	{
		if (!type.IsClass || !type.BaseType.IsGenericType)
			return null;

		if (type.BaseType.GetGenericTypeDefinition() != typeof(StructuredEditingTargetBase<object>).GetGenericTypeDefinition())
			return null;

		return type.BaseType.GenericTypeArguments[0];
	}

	private CommandEntry GetOrCreateEntry(Type type)
	{
		if (entries.TryGetValue(type, out var cached))
			return cached;

		var maybeScenerio = type.GetCustomAttribute<CommandTargetAttribute>(true);
		// TrimStart removes every leading 'I', so ISelectionTarget becomes SelectionTarget.
		string typeName = type.Name.TrimStart('I');
		CommandEntry result;

		// Three kinds of type produce an entry. A CommandGroupAttribute2 type becomes a child
		// whose TypeName joins its parent entry's TypeName with the attribute's path suffix, and
		// its Parent is left null. A StructuredEditingTargetBase<T> subclass shares T's TypeName
		// and records T's entry as its Parent. A type with a CommandGroupAttribute starts a root
		// entry. If the parent lookup fails, the child fails too.
		if (maybeScenerio is CommandGroupAttribute2 parent)
		{
			var baseType = GetOrCreateEntry(parent.ParentType);
			if (baseType == null)
				return null;

			result = new CommandEntry(entryCount++, typeName, baseType, Pluralizer.Join(".", new[] { baseType.TypeName, parent.GetPathSuffix() }), null);
		}
		else
		{
			Type commandTargetType = BaseClassOf(type);
			if (commandTargetType != null)
			{
				var parentNode = GetOrCreateEntry(commandTargetType);
				if (parentNode == null)
					return null;
				result = new CommandEntry(entryCount++, typeName, parentNode, parentNode.TypeName, parentNode);
			}
			else if (maybeScenerio is CommandGroupAttribute r)
			{
				result = new CommandEntry(entryCount++, typeName, r);
			}
			else
			{
				// Rejected types are not cached, so every later request for them logs this message
				// again and returns null.
				shell?.Log<ExitReason>(null, ExitReason.None, string.Format("{0} does not have a {1}-derived attribute and will be ignored", type, "CommandTargetAttributeBase"), LogFlags.None);
				return null;
			}
		}

		//Add the result to the cache before creating target methods to prevent circular references
		entries[type] = result ?? throw new Exception("Command chunk not parsed");

		//Create command target methods
		foreach (var m in type.GetMethods())
		{
			var args = m.GetParameters();
			// Only methods whose first parameter is exactly CommandContext2 become commands.
			// GetMethods lists public methods, inherited ones included.
			if (args.Length == 0 || args[0].ParameterType != typeof(CommandContext2))
				continue;

			bool attachShiftModifier = false;
			var visibleAttributes = m.GetCustomAttributes<VisibleCommandAttribute>(true).ToArray();
			// A method with no VisibleCommandAttribute gets one default attribute with a null
			// name, unless it is marked retired. A retired method that still has visible
			// attributes is registered through them.
			if (visibleAttributes.Length == 0 && m.GetCustomAttribute<RetireCommandAttribute>() == null)
				visibleAttributes = new[] { new VisibleCommandAttribute(null) };

			foreach (var hide in visibleAttributes)
			{
				// The trailing bool is removed from args only once per method. Because
				// attachShiftModifier stays set, every attribute after the first shift-consuming
				// one also yields a shift-taking command, while earlier attributes do not.
				if (hide.ConsumesShift && !attachShiftModifier)
				{
					if (args.Length < 2 || args.Last().ParameterType != typeof(bool))
						throw new Exception("Command accepting shift should have the last argument as a bool");

					Array.Resize(ref args, args.Length - 1);
					attachShiftModifier = true;
				}

				var attributes = new CommandOptions(attachShiftModifier, hide.HideFromMenu, hide.ToolbarItemPath, hide.EffectiveContextMenuPath, hide.UseOriginalMethodName);
				// A non-null mask on the type's target attribute wins over the method attribute's
				// mask, and only an Enum value becomes a condition.
				if (((maybeScenerio?.GlobalConditionMask) ?? hide?.GlobalConditionMask) is Enum globalCondition)
					attributes.ConditionMask = enumFlags.CreateCondition(globalCondition);
				if (hide.CommandStatusPropertyName != null)
				{
					// The name is looked up first as a public property and then as a method.
					// GetStatus calls that method only for commands with a fixed argument, passing
					// the argument in.
					var p = type.GetProperty(hide.CommandStatusPropertyName);
					if (p != null)
						attributes.StatusProperty = p;
					else
					{
						var mx = type.GetMethod(hide.CommandStatusPropertyName);
						if (mx != null)
							attributes.StatusMethod = mx;
					}
				}

				if (hide.ReverseLookupTag != null)
					attributes.LookupTag = hide.ReverseLookupTag;

				// Parameters are counted after any shift bool has been removed. One parameter
				// gives a plain command, marked as default when it returns ICommandResult. Two
				// parameters give either one fixed-argument command or one command per enum
				// member. Any other shape adds nothing.
				if (m.ReturnType == typeof(ICommandResult) && args.Length == 1)
					result.AddCommand(new CommandItem(result, m, hide.MenuItemName, null, attributes) { IsDefault = true });
				else if (args.Length == 1)
					result.AddCommand(new CommandItem(result, m, hide.MenuItemName, null, attributes));
				else
				{
					if (args.Length == 2 && hide is CommandWithSingleArgumentAttribute withSimpleArgument)
					{
						result.AddCommand(new CommandItem(result, m, hide.MenuItemName, withSimpleArgument.SingleArgument, attributes));
						continue;
					}

					if (args.Length == 2 && args[1].ParameterType.IsEnum)
					{
						// The enum's members are its public static fields, and each member that is
						// not retired yields one command whose argument is that member's value.
						foreach (var v in args[1].ParameterType.GetFields(BindingFlags.Static | BindingFlags.Public))
						{
							if (v.GetCustomAttribute<RetireCommandAttribute>() == null)
							{
								var attr = v.GetCustomAttribute<VisibleCommandAttribute>();
								// CommandOptions is a struct, so kicf is a copy, and one member's
								// overrides do not carry over to the next member.
								var kicf = attributes;
								if (attr?.ReverseLookupTag != null)
									kicf.LookupTag = attr.ReverseLookupTag;
								if (attr?.ContextMenuPath != null)
									kicf.ContextMenuPath = attr.ContextMenuPath;
								if (attr?.ToolbarItemPath != null)
									kicf.ToolbarItemPath = attr.ToolbarItemPath;
								if (((attr?.GlobalConditionMask) ?? hide?.GlobalConditionMask) is Enum globalConditionx)
									kicf.ConditionMask = enumFlags.CreateCondition(globalConditionx);

								// The menu name comes only from the member's own attribute.
								// Without one it is null, and DisplayName falls back to the method
								// name with the value, e.g. Align(Left).
								result.AddCommand(new CommandItem(result, m, attr?.MenuItemName, v.GetValue(null), kicf));   //GetValue() handles both constant literals and readonly variables
							}
						}
					}
				}
			}
		}

		CommandMap.KeyBinding c = default;
		// Each item takes the binding stored for its StatusKey, or a default binding when no map
		// exists or the key is missing.
		foreach (var o in result.Commands)
		{
			if (commandMap?.TryGetKeys(o.StatusKey, out c) ?? false)
				o.Status = c;
			else
				o.Status = default(CommandMap.KeyBinding);
			allCommands.Add(o);
		}

		// Raised only after the entry is cached and all its commands are registered; rejected
		// types raise nothing.
		EntryAdded?.Invoke(result);
		return result;
	}

	public IEnumerable<CommandEntry> Entries => entries.Values;

	/// <summary>Change counter, incremented whenever a new command map is assigned</summary>
	public int Version
	{
		get { return version; }
		private set { version = value; }
	}

	/// <summary>Total number of created entries</summary>
	public int EntryCount => entryCount;

	/// <summary>Raised after a new entry has been created</summary>
	public event Action<CommandEntry> EntryAdded;

	/// <summary>Returns all active command targets</summary>
	internal List<CommandBinding> CollectTargets(ISystematicNode context, ISystematicCommandTarget target)
	{
		var result = new List<CommandBinding>();
		EnumerateTargets(context, target, result);
		return result;
	}

	private void EnumerateTargets(ISystematicNode context, ISystematicCommandTarget target, List<CommandBinding> bindings)
	{
		// GetInterfaces includes inherited interfaces, so a target implementing a derived command
		// interface is also bound to each command-target interface that interface extends.
		foreach (var i in target.GetType().GetInterfaces())
		{
			if (i == typeof(ISystematicCommandTarget) || i == typeof(ISystematicCommandTargetWithStatus))
				continue;

			Type effectiveInterfaceType;
			if (i == typeof(ISystematicCommandTargetWithNewCommands))
				effectiveInterfaceType = target.GetType();
			else if (typeof(ISystematicCommandTarget).IsAssignableFrom(i))
				effectiveInterfaceType = i;
			else
				continue;

			var maybeTemplate = GetOrCreateEntry(effectiveInterfaceType);
			if (maybeTemplate != null)
				bindings.Add(new CommandBinding(this, context, target, maybeTemplate));

			//Recursion for nested command targets
			foreach (var p in effectiveInterfaceType.GetProperties())
				if (typeof(ISystematicCommandTarget).IsAssignableFrom(p.PropertyType))
					if (p.GetValue(target) is ISystematicCommandTarget child && child != target)
						EnumerateTargets(context, child, bindings);
		}
	}

	/// <summary>Attaches each collected binding to the parent of its entry</summary>
	public void ExecuteTargets(ISystematicNode context, ISystematicCommandTarget target)
	{
		// Bindings whose entry has no Parent are dropped. The rest are appended to their parent's
		// children, so calling this twice adds them twice.
		foreach (var o in CollectTargets(context, target))
			o.entry?.Parent?.AddChild(o);
	}

	public void Register(Type type)
	{
		GetOrCreateEntry(type);
	}

	internal void ReportError(Exception exception)
	{
		shell?.ReportException(exception);
	}
}

internal struct CommandBinding
{
	private readonly CommandRegistry owner;
	public readonly ISystematicNode context;
	public readonly ISystematicCommandTarget target;
	public readonly CommandEntry entry;
	public ISystematicCommandTarget subTarget;
	public CommandBinding(CommandRegistry registry, ISystematicNode contextNode, ISystematicCommandTarget commandTarget, CommandEntry commandEntry)
	{
		owner = registry;
		subTarget = null;
		context = contextNode;
		target = commandTarget;
		entry = commandEntry;
	}

	public override string ToString() => $"{target} => {entry}";
	public void Execute(CommandItem command)
	{
		try
		{
			// The runner of the binding's node builds the context from the node and subTarget, and
			// the command always runs with shift not pressed.
			var csrc = context.GetRunner().CreateContext(new CommandContextInfo(context, subTarget));
			command.Invoke(target, csrc, false);
		}
		catch (Exception e)
		{
			// Failures are reported to the shell instead of being thrown. MethodInfo.Invoke wraps
			// exceptions raised by the command, so the reported exception is usually a
			// TargetInvocationException.
			owner.ReportError(e);
		}
	}

	public IEnumerable<CommandBinding> GetSubBindings()
	{
		// Each child is a struct copy, so setting subTarget here leaves the stored child
		// unchanged.
		foreach (var c in entry.Children)
		{
			var binding = c;
			binding.subTarget = target;
			yield return binding;
		}
	}
}

/// <summary>
/// A node of the command tree, one per command target type. It holds the commands of that type and the bindings of its child targets.
/// </summary>
public class CommandEntry
{
	public readonly string Name;
	public readonly string TypeName;
	public readonly string ContextName;
	public readonly int Id;
	public readonly CommandEntry Parent;

	private List<CommandBinding> children;
	internal IEnumerable<CommandBinding> Children => children ?? new List<CommandBinding>();
	public List<CommandItem> Commands = new List<CommandItem>();

	public CommandEntry(int id, string name, CommandGroupAttribute groupAttribute)
	{
		Id = id;
		Name = name;
		TypeName = groupAttribute.GetTypeName();
		ContextName = groupAttribute.GetContextName();
	}

	public CommandEntry(int id, string name, CommandEntry baseEntry, string typeName, CommandEntry parent = null)
	{
		Id = id;
		Name = name;
		TypeName = typeName;
		ContextName = baseEntry.ContextName;
		Parent = parent;
	}

	public override string ToString() => Name;
	public void AddCommand(CommandItem command) => Commands.Add(command);
	internal void AddChild(CommandBinding binding) => (children ?? (children = new List<CommandBinding>())).Add(binding);
}

/// <summary>
/// Specifies additional options of a command
/// </summary>
public struct CommandOptions
{
	public readonly bool TakesShift;
	public readonly bool HideFromMenu;
	public string ToolbarItemPath;
	public string ContextMenuPath;
	public readonly bool UseOriginalName;
	public PropertyInfo StatusProperty; //The status accessor property for the underlying command
	public MethodInfo StatusMethod; //The status accessor method for the underlying command
	public object LookupTag;
	public EnumFlagTracker.ICondition ConditionMask;
	public bool HasStatus => StatusProperty != null || StatusMethod != null;

	public CommandOptions(bool hasShiftModifier, bool hideFromMenu, string toolbarItemPath, string contextMenuPath, bool useOriginalMethodName)
	{
		StatusProperty = null;
		StatusMethod = null;
		LookupTag = null;
		ConditionMask = null;
		TakesShift = hasShiftModifier;
		HideFromMenu = hideFromMenu;
		ToolbarItemPath = toolbarItemPath;
		ContextMenuPath = contextMenuPath;
		UseOriginalName = useOriginalMethodName;
	}
}

/// <summary>
/// Descriptor for a single command
/// </summary>
public class CommandItem
{
	private readonly MethodInfo method;
	private readonly object argument; //Non-null for commands bound to a fixed argument
	public readonly CommandEntry entry;
	public readonly CommandOptions options;
	public readonly string DisplayName;
	public readonly string MenuItemName;
	public string FullName => entry.Name + "." + DisplayName;
	public string StatusKey => entry.TypeName + "." + DisplayName;
	public bool IsDefault;
	public CommandMap.KeyBinding Status { get; set; }

	public CommandItem(CommandEntry ownerEntry, MethodInfo targetMethod, string menuItemName, object fixedArgument, CommandOptions commandOptions)
	{
		entry = ownerEntry;
		method = targetMethod;
		argument = fixedArgument;
		options = commandOptions;
		MenuItemName = menuItemName;
		// A usable menu name becomes an identifier plus "()": a final part of "Save As..." becomes
		// "SaveAs()". With UseOriginalName, or when the identifier is empty, the method name is
		// used with the fixed argument, e.g. "Toggle()" when there is no argument.
		var cc = ToIdentifier(Pluralizer.SubstringAfterLast(menuItemName, '/', menuItemName));
		if (!string.IsNullOrEmpty(cc) && !commandOptions.UseOriginalName)
			DisplayName = cc + "()";
		else
			DisplayName = $"{targetMethod.Name}({fixedArgument})";
	}

	/// <summary>
	/// Drops spaces, underscores, hyphens and parentheses, replaces "&amp;slash;" with "Or"
	/// ("A&amp;slash;B" becomes "AOrB") and trims trailing dots. A null name gives null.
	/// </summary>
	private static string ToIdentifier(string name)
	{
		if (name == null)
			return null;

		var sb = new StringBuilder(name.Length);
		for (int i = 0; i < name.Length; i++)
		{
			char c = name[i];
			if (c == '&' && i < name.Length - 7 && name.Substring(i, 7) == "&slash;")
			{
				i += 6;
				sb.Append("Or");
			}
			else if (c != ' ' && c != '_' && c != '-' && c != '(' && c != ')')
				sb.Append(c);
		}

		while (sb.Length > 0 && sb[sb.Length - 1] == '.')
			sb.Remove(sb.Length - 1, 1);

		return sb.ToString();
	}

	public override string ToString() => FullName;
	public object Invoke(ISystematicCommandTarget target, CommandContext2 context, bool shiftPressed)
	{
		// The argument order matches the method's parameters: context first, then the fixed
		// argument if there is one, then the shift flag last.
		if (options.TakesShift)
			return method.Invoke(target, argument == null ? new object[] { context, shiftPressed } : new object[] { context, argument, shiftPressed });
		else
			return method.Invoke(target, argument == null ? new object[] { context } : new object[] { context, argument });
	}
	public object GetStatus(ISystematicCommandTarget target)
	{
		if (options.StatusProperty != null)
			return options.StatusProperty.GetValue(target);

		if (options.StatusMethod != null && argument != null)
			return options.StatusMethod.Invoke(target, new object[] { argument });

		return null;
	}
}
