/*
 * Tracks which command scopes are active, based on the objects held in selection slots.
 * SelectionEventArgs groups the event argument types, one nested subclass per kind of change, each
 * carrying that change's values. SelectionManager always keeps its global scope active, and each
 * slot holds one focus-aware value. When a slot's value changes, the manager recomputes the active
 * scopes from the slot targets, subscribes the new ones, unsubscribes the dropped ones and raises
 * SelectionChanged. ContainsCommand offers a command to the active scopes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dravidor.ObjectSystem;

public class SelectionEventArgs : EventArgs
{
	public class EmptySelectionEventArgs : SelectionEventArgs
	{
	}

	public class ItemSelectedEventArgs : SelectionEventArgs
	{
		public readonly ProjectWorkspace.ProjectContext Item;

		public ItemSelectedEventArgs(ProjectWorkspace.ProjectContext item)
		{
			Item = item;
		}
	}

	public class ItemChangedEventArgs : SelectionEventArgs
	{
		public readonly ProjectWorkspace.ProjectContext Item;

		public ItemChangedEventArgs(ProjectWorkspace.ProjectContext item)
		{
			Item = item;
		}
	}

	public class ItemRemovedEventArgs : SelectionEventArgs
	{
		public readonly ProjectWorkspace.ProjectContext Item;

		public ItemRemovedEventArgs(ProjectWorkspace.ProjectContext item)
		{
			Item = item;
		}
	}

	public class NameChangedEventArgs : SelectionEventArgs
	{
		public readonly string OldName;
		public readonly string NewName;

		public NameChangedEventArgs(string oldName, string newName)
		{
			OldName = oldName;
			NewName = newName;
		}
	}

	public class ValueChangedEventArgs : SelectionEventArgs
	{
		public readonly string Name;
		public readonly IEntryInfo Value;

		public ValueChangedEventArgs(string name, IEntryInfo value)
		{
			Name = name;
			Value = value;
		}
	}

	public class PathChangedEventArgs : SelectionEventArgs
	{
		public readonly string RootPath;
		public readonly string StateDirectory;

		public PathChangedEventArgs(string rootPath, string stateDirectory)
		{
			RootPath = rootPath;
			StateDirectory = stateDirectory;
		}
	}

	public class TextChangedEventArgs2 : SelectionEventArgs
	{
		public readonly string OldText;
		public readonly string NewText;

		public TextChangedEventArgs2(string oldText, string newText)
		{
			OldText = oldText;
			NewText = newText;
		}
	}

	public class ClearedEventArgs : SelectionEventArgs
	{
	}
}

class SelectionManager : IInteractionRoot
{
	internal IEnumerable<CommandScope> ActiveNodes => activeScopes;

	public readonly CommandRegistry Host;

	private readonly CommandScope globalScope;
	public NodeOptions GlobalNode => globalScope;
	public NodeOptions CreateNode(string name) => new CommandScope(this, name);
	private List<ISlot> slots = new List<ISlot>();
	private HashSet<CommandScope> activeScopes = new HashSet<CommandScope>();
	public event EventHandler SelectionChanged;

	public SelectionManager(CommandRegistry registry)
	{
		Host = registry;
		globalScope = new CommandScope(this, "Global Commands");
		// The global scope is subscribed once here and is excluded from every later
		// unsubscription.
		globalScope.SetSubscription(this, true);
		RecalculateNodes();
	}

	public ISelectionSlot<T1> CreateSlot<T1>(string slotName = null) where T1 : IFocusAware
	{
		// A new slot starts at default(T1). For a reference type that is null, so the slot
		// contributes no scope until a value is set.
		var slot = new SelectionSlot<T1>(this, slotName, default(T1));
		slots.Add(slot);
		return slot;
	}

	public bool ContainsCommand(ICommandArgs args)
	{
		foreach (var o in ActiveNodes)
		{
			// Stops at the first scope that is not already handled and accepts the arguments.
			// HashSet enumeration order is not defined, so which of several accepting scopes runs
			// is not fixed.
			if (!o.IsHandled && o.TryExecute(args))
				return true;
		}

		return false;
	}

	void OnSlotChanged(ISlot slot)
	{
		RecalculateNodes();
	}

	void RecalculateNodes()
	{
		// The new set starts with the global scope. A slot whose target resolves to the global
		// scope, or a scope reached by several slots, is therefore processed only once.
		var e = new HashSet<CommandScope>() { globalScope };

		foreach (var r in slots)
		{
			var n = r.Target?.SystematicNode?.GetScope();
			if (n != null && !e.Contains(n))
			{
				// Scopes that are already active are removed from the old set. After this loop the
				// old set holds only the global scope and the scopes that no slot points to any
				// more.
				if (!activeScopes.Contains(n))
					n.SetSubscription(this, true);
				else
					activeScopes.Remove(n);

				e.Add(n);
			}
		}

		foreach (var y in activeScopes)
		{
			//Scopes that no longer have a selected object are unsubscribed, except for the global one.
			if (y != globalScope)
				y.SetSubscription(this, false);
		}

		// SelectionChanged is raised after every recalculation, even when the active set did not
		// change.
		activeScopes = e;
		SelectionChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Raises the event without recomputing the active scopes.
	/// </summary>
	public void RaiseSelectionChanged(CommandScope scope) => SelectionChanged?.Invoke(this, EventArgs.Empty);

	public class SelectionSlot<T1> : ISelectionSlot<T1>, ISlot where T1 : IFocusAware
	{
		private SelectionManager owner;
		private readonly string name;
		private T1 current;

		public T1 Value => current;
		IFocusAware ISlot.Target => current;

		public event EventHandler<ValueChangedEventArgs<T1>> ValueChanged;

		public SelectionSlot(SelectionManager manager, string slotName = null, T1 initialValue = default)
		{
			owner = manager;
			name = slotName;
			current = initialValue;
		}
		public void SetValue(T1 value, IChangeInfo change)
		{
			// Equal values are ignored. Otherwise the slot's own ValueChanged fires first, then
			// the manager recalculates and raises SelectionChanged.
			if (!EqualityComparer<T1>.Default.Equals(current, value))
			{
				current = value;
				OnValueChanged(value, change);
				owner.OnSlotChanged(this);
			}
		}

		protected virtual void OnValueChanged(T1 newValue, IChangeInfo changeInfo)
		{
			ValueChanged?.Invoke(this, new ValueChangedEventArgs<T1>(newValue, changeInfo));
		}

		public override string ToString() => name ?? $"(unnamed selection slot for {typeof(T1)})";
	}

	interface ISlot
	{
		IFocusAware Target { get; }
	}
}
