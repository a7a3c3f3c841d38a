using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

/// <summary>
/// A row of a watch, locals, registers or tooltip tree: an expression and the debugged value it
/// evaluated to. A top-level node without an expression is the placeholder row where the user
/// types a new one. Children are created from the value's children as they load.
/// </summary>
public class DebugExpressionNode : IDisposable, System.ComponentModel.INotifyPropertyChanged
{
	readonly ExpressionCollection _Owner;
	readonly List<Action> _Observers = new List<Action>();
	DebugValue _Value;
	ExpressionCollection _Children;
	object _DisplayFormat;
	bool _PopupShown;

	public DebugExpressionNode(ExpressionCollection owner, DebugExpressionNode parent, DebugValue value)
	{
		_Owner = owner;
		Parent = parent;
		SetValue(value);
	}

	public DebugExpressionNode Parent { get; }
	public ExpressionCollection Owner => _Owner;
	public DebugValue Value => _Value;
	public string Expression { get; private set; }
	public string PreprocessedExpression { get; private set; }
	public string Name => Expression ?? _Value?.Name;

	/// <summary>What the floating presenters bind to and release when they close.</summary>
	public DebugExpressionNode DataModelProxy => this;

	public ExpressionCollection Children => _Children ?? (_Children = new ExpressionCollection(_Owner?.Context, this));

	public NodeFlag Flags => _Value?.Value?.Flags ?? (_Value == null ? NodeFlag.None : NodeFlag.Evaluating);

	public bool HasFlag(NodeFlag flag) => (Flags & flag) != 0;

	public bool IsTopLevel() => Parent == null;
	public bool IsPlaceholder() => IsTopLevel() && _Value == null && Expression == null;
	/// <summary>A row that only labels its children, with no value of its own.</summary>
	public bool IsTag() => _Value == null && Expression != null;
	public bool IsMacro => PreprocessedExpression != null;
	public bool AllowsDelete => IsTopLevel() && !IsPlaceholder();
	public bool IsRootAllowingCustomChildren => IsTopLevel() && _Owner?.IsEditable == true;

	public ValueInfo GetEvaluatedValue() => _Value?.Value;
	public bool IsEvaluated() => GetEvaluatedValue() != null && !HasFlag(NodeFlag.Evaluating | NodeFlag.Awaiting);

	/// <summary>The full expression of the node, from its root; null when it cannot be built.</summary>
	public string GetFullName() => (_Value as ValueNodeBase)?.FullName ?? Expression;
	public string FullName => GetFullName();

	/// <summary>Starts looking up where the value's symbol is defined; null when the value has no symbol.</summary>
	public IDeferredResult<DebuggerSourceLocation> BeginLocatingDefinition() => (_Value as ValueNodeBase)?.BeginLocatingDefinition();

	/// <summary>The address of the value, or null when it has none.</summary>
	public NodeAddress GetAddress() => (_Value as AddressInfo)?.Address is ulong address ? new NodeAddress(address) : null;

	/// <summary>
	/// Calls the action with the value's address and size, when both are known.
	/// </summary>
	public void WithAddressAndSize(Action<ulong, long> action)
	{
		var address = GetAddress();
		ulong? size = (_Value as ValueNodeBase)?.Size;
		if (address != null && size.HasValue)
			action(address.Address, (long)size.Value);
	}

	/// <summary>The display format chosen for the value (IP address, bitmask); null for the default.</summary>
	public object GetDisplayFormat() => _DisplayFormat;

	public void SetDisplayFormat(object format)
	{
		_DisplayFormat = format;
		NotifyObservers();
	}

	/// <summary>Chooses one of the numeric formats that the value offers.</summary>
	public void SelectNumericFormat(FormatProvider provider, FormatProvider.Choice format)
	{
		provider.Select(format);
		NotifyObservers();
	}

	/// <summary>
	/// Evaluates a new expression in this row.
	/// </summary>
	public void Reset(string expression, string preprocessedExpression)
	{
		Expression = expression;
		PreprocessedExpression = preprocessedExpression;
		SetValue(_Owner?.Evaluate(new WatchExpressionRequest(expression, preprocessedExpression)));
	}

	/// <summary>
	/// Asks for the value again, with its children when the node is shown in a popup.
	/// </summary>
	public void Refresh()
	{
		if (_Value == null)
			return;
		_Value.RequestedFields |= FieldFlags.Value | (_PopupShown ? FieldFlags.Children : 0);
	}

	public void Update() => Refresh();

	/// <summary>Whether the user marked the row as a favorite (the favorites filter shows only these).</summary>
	public bool IsFavorite { get; set; }

	/// <summary>Whether the row shows its children; expanding it asks for them.</summary>
	public bool IsExpanded
	{
		get => _IsExpanded;
		set
		{
			if (_IsExpanded == value)
				return;
			_IsExpanded = value;
			SetPopupShown(value);
			OnPropertyChanged(nameof(IsExpanded));
		}
	}
	bool _IsExpanded;

	public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

	void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

	/// <summary>The name shown in the first column; setting it evaluates the typed expression in the row.</summary>
	public string EditableName
	{
		get => Name;
		set
		{
			if (value == Name || !IsTopLevel() || _Owner?.IsEditable != true)
				return;
			if (string.IsNullOrWhiteSpace(value))
			{
				if (AllowsDelete)
					_Owner.DeleteNodes(new[] { this });
				return;
			}
			SetExpession(value.Trim(), null);
			_Owner.EnsurePlaceholder();
		}
	}

	/// <summary>The value as text, formatted with the owner's options; empty while not evaluated.</summary>
	public string ValueText => GetEvaluatedValue()?.Format(Owner?.Context?.GetFormattingOptions() ?? default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions)) ?? (_Value != null && HasFlag(NodeFlag.Evaluating) ? "..." : "");
	public string TypeText => _Value?.Type;
	/// <summary>Only the typed rows of an editable collection (and its empty last row) take a new expression.</summary>
	public bool IsNameReadOnly => !(IsTopLevel() && _Owner?.IsEditable == true);
	public string AddressText => GetAddress() is NodeAddress a ? "0x" + a.Address.ToString("x8") : null;
	public string SizeText => (_Value as ValueNodeBase)?.Size?.ToString();
	/// <summary>Whether the row can have children (the value reported some, or has not loaded them yet).</summary>
	public bool HasChildren => _Value?.Children != null && (_Value.Children.HasLoaded != true || (_Value.Children.Items?.Length ?? 0) > 0);

	/// <summary>Evaluates the expression typed into the row.</summary>
	public void SetExpession(string expression, string preprocessedExpression) => Reset(expression, preprocessedExpression);

	/// <summary>Expands (loading the children) or collapses the row and every row below it that is loaded.</summary>
	public void ExpandOrCollapseRecursively(bool expand)
	{
		IsExpanded = expand;
		if (_Children == null && !expand)
			return;
		foreach (var child in Children.RootElements.ToArray())
			child.ExpandOrCollapseRecursively(expand);
	}

	/// <summary>Expands the row where a row below it (loaded so far) has the text in its name; true when one has.</summary>
	internal bool ExpandMatches(string text)
	{
		bool found = false;
		if (_Children != null)
			foreach (var child in _Children.RootElements.ToArray())
				found |= child.ExpandMatches(text) || (child.Name?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
		if (found)
			IsExpanded = true;
		return found;
	}

	/// <summary>Writes "name = value" for the row, and for its loaded children indented below it.</summary>
	public void AppendToStringBuilder(System.Text.StringBuilder builder, int indent)
	{
		builder.Append(' ', indent * 4).Append(Name).Append(" = ").AppendLine(GetEvaluatedValue()?.Format(Owner?.Context?.GetFormattingOptions() ?? default(Dravidor.Core.BinaryFiles.PortableValueFormattingOptions)));
		if (_Children == null)
			return;
		foreach (var child in _Children.RootElements)
			child.AppendToStringBuilder(builder, indent + 1);
	}

	/// <summary>
	/// The presenter's columns changed; the values shown in them are read again.
	/// </summary>
	public void OnColumnVisibilityChanged() => Refresh();

	public void SetPopupShown(bool shown)
	{
		_PopupShown = shown;
		if (shown)
			Refresh();
	}

	/// <summary>
	/// Calls the action once the value is evaluated; at once when it already is.
	/// </summary>
	public void ObserveUntilEvaluated(Action action)
	{
		if (IsEvaluated())
		{
			action();
			return;
		}
		lock (_Observers)
			_Observers.Add(action);
		Refresh();
	}

	public void StopObserving(Action action)
	{
		lock (_Observers)
			_Observers.Remove(action);
	}

	void SetValue(DebugValue value)
	{
		if (_Value != null)
			_Value.Changed -= OnValueChanged;
		_Value = value;
		_Children = null;
		if (_Value != null)
			_Value.Changed += OnValueChanged;
		OnPropertyChanged(null);
	}

	void OnValueChanged(object sender, NodeChangedEventArgs e)
	{
		// Children that arrived since the child rows were made are picked up by making them again.
		if (_Children != null && (_Value?.Children?.Items?.Length ?? 0) != _Children.RootElements.Count)
		{
			_Children = null;
			OnPropertyChanged(nameof(Children));
		}
		OnPropertyChanged(nameof(ValueText));
		OnPropertyChanged(nameof(TypeText));
		OnPropertyChanged(nameof(AddressText));
		OnPropertyChanged(nameof(SizeText));
		OnPropertyChanged(nameof(HasChildren));
		if (IsEvaluated())
			NotifyObservers();
	}

	void NotifyObservers()
	{
		Action[] observers;
		lock (_Observers)
		{
			observers = _Observers.ToArray();
			_Observers.Clear();
		}
		foreach (var observer in observers)
			observer();
	}

	public void Dispose()
	{
		SetValue(null);
		lock (_Observers)
			_Observers.Clear();
	}

	public override string ToString() => Name;

	/// <summary>
	/// An address of a value, as the memory and code commands use it.
	/// </summary>
	public class NodeAddress
	{
		public NodeAddress(ulong address) => Address = address;

		public ulong Address { get; }
	}
}

/// <summary>
/// The numeric formats (decimal, hexadecimal...) that a value offers, and the chosen one.
/// </summary>
public class FormatProvider
{
	readonly Choice[] _Choices;
	object _Current;

	public FormatProvider(Choice[] choices, object current)
	{
		_Choices = choices ?? Array.Empty<Choice>();
		_Current = current;
	}

	public Choice[] GetChoices() => _Choices;
	/// <summary>The key of the chosen format.</summary>
	public object GetSelectedKey() => _Current;

	public void Select(Choice choice) => _Current = choice?.GetKey();

	public class Choice
	{
		readonly string _Name;
		readonly object _Key;

		public Choice(string name, object key)
		{
			_Name = name;
			_Key = key;
		}

		public string GetName() => _Name;
		public object GetKey() => _Key;
	}
}

/// <summary>
/// Shows a 32-bit value as an IPv4 address.
/// </summary>
public class IpAddressFormat
{
	public string Format(ulong value) => string.Join(".", Enumerable.Range(0, 4).Select(i => ((value >> (8 * i)) & 0xFF).ToString()));
}

/// <summary>
/// Shows a value as the list of the bits that are set.
/// </summary>
public class BitmaskFormat
{
	public string Format(ulong value)
	{
		var bits = Enumerable.Range(0, 64).Where(i => (value & (1UL << i)) != 0).Select(i => "bit" + i).ToArray();
		return bits.Length == 0 ? "0" : string.Join(" | ", bits);
	}
}
