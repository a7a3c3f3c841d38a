/*
 * Keeps a fixed set of options in which checking one unchecks the others and raises
 * SelectionChanged with the checked option's value.
 */
using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;

public class RadioGroup<T>
{
	private readonly RadioOption[] _items;

	public RadioOption[] Items => _items;

	public event Action<object, T> SelectionChanged;

	public T SelectedValue
	{
		// Returns the first checked option's value, or default(T) when none is checked.
		get
		{
			foreach (var item in Items)
			{
				if (item.IsChecked)
					return item.Value;
			}
			return default(T);
		}
		set
		{
			// Each matching option becomes checked and unchecks the rest. If values repeat, the
			// last match stays checked and SelectionChanged fires once per match. A value matching
			// nothing unchecks all options with no event.
			foreach (var item in Items)
				item.IsChecked = EqualityComparer<T>.Default.Equals(item.Value, value);
		}
	}

	private void OnOptionChecked(RadioOption option)
	{
		foreach (var item in Items)
		{
			if (item != option)
				item.IsChecked = false;
		}
		SelectionChanged?.Invoke(this, option.Value);
	}

	public RadioGroup(T[] values, T selectedValue)
	{
		_items = new RadioOption[values.Length];
		for (int i = 0; i < values.Length; i++)
			Items[i] = new RadioOption(this, values[i], EqualityComparer<T>.Default.Equals(values[i], selectedValue));
	}

	public class RadioOption : NotifyPropertyChangedImpl, ICheckableItem
	{
		private readonly RadioGroup<T> _group;
		private bool _isChecked;
		private readonly T _value;

		public T Value => _value;

		object ICheckableItem.Value => Value;

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				// Setting the current value again returns here, so it neither raises
				// PropertyChanged nor repeats SelectionChanged.
				if (_isChecked == value)
					return;
				_isChecked = value;
				if (value)
					_group.OnOptionChecked(this);
				OnPropertyChanged(nameof(IsChecked));
			}
		}

		public RadioOption(RadioGroup<T> group, T value, bool isChecked)
		{
			_group = group;
			_value = value;
			_isChecked = isChecked;
		}
	}
}
