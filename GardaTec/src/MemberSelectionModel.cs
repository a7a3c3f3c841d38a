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

/// <summary>
/// The popup of a MemberSelectionModel: a check box per member (checked: watched), in a scrolling
/// list, and a button that closes the popup (the selection is taken when the popup closes).
/// </summary>
public class MemberSelectionView : Avalonia.Controls.UserControl
{
	const double MaxListHeight = 300;

	public MemberSelectionView(MemberSelectionModel model, System.Action close)
	{
		DataContext = model;
		var list = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(4) };
		foreach (var member in model.Members)
		{
			var box = new Avalonia.Controls.CheckBox { Content = member.Name, IsChecked = member.IsSelected };
			box.IsCheckedChanged += (s, e) => member.IsSelected = box.IsChecked == true;
			list.Children.Add(box);
		}
		if (model.Members.Length == 0)
			list.Children.Add(new Avalonia.Controls.TextBlock { Text = "(no members)", Opacity = 0.6 });

		var done = new Avalonia.Controls.Button { Content = "Done", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(4) };
		done.Click += (s, e) => close?.Invoke();

		var root = new Avalonia.Controls.DockPanel();
		Avalonia.Controls.DockPanel.SetDock(done, Avalonia.Controls.Dock.Bottom);
		root.Children.Add(done);
		root.Children.Add(new Avalonia.Controls.ScrollViewer { Content = list, MaxHeight = MaxListHeight });
		Content = root;
	}
}
