using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;

/// <summary>
/// The members of a structured symbol offered in a popup to pick from (e.g. the fields of a
/// structure to watch): the members already picked (knownNames) start checked. CollectSelection
/// tells the result: each checked member with its symbol, and each member that was picked before
/// and is now unchecked with null.
/// </summary>
public class MemberSelectionModel : NotifyPropertyChangedImpl
{
	public MemberSelectionModel(IStructuredSymbol symbol, HashSet<string> knownNames)
	{
		Members = (symbol?.GetMembers() ?? new KeyValuePair<string, ISymbolInfo>[0])
			.Select(m => new Member(m.Key, m.Value, knownNames?.Contains(m.Key) == true))
			.ToArray();
	}

	public Member[] Members { get; }

	public void CollectSelection(Dictionary<string, ISymbolInfo> selection)
	{
		foreach (var member in Members)
		{
			if (member.IsSelected)
				selection[member.Name] = member.Symbol;
			else if (member.WasPicked)
				selection[member.Name] = null;
		}
	}

	public class Member : NotifyPropertyChangedImpl
	{
		bool _IsSelected;

		public Member(string name, ISymbolInfo symbol, bool picked)
		{
			Name = name;
			Symbol = symbol;
			WasPicked = picked;
			_IsSelected = picked;
		}

		public string Name { get; }
		public ISymbolInfo Symbol { get; }
		public bool WasPicked { get; }

		public bool IsSelected
		{
			get => _IsSelected;
			set
			{
				if (_IsSelected == value)
					return;
				_IsSelected = value;
				OnPropertyChanged(nameof(IsSelected));
			}
		}

		public override string ToString() => Name;
	}
}
