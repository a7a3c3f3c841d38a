/*
 * Holds an int with an on/off check state. When unchecked, Value reads as DefaultValue, while the
 * last number entered stays in DisplayValue for display. Every write to IsChecked or DisplayValue
 * raises PropertyChanged and the optional change callback. SetValueInternal can hold back the
 * callback, but not PropertyChanged, through a counter.
 */
using System;
using Dravidor.Core.Tools;

public class CheckableNumber : NotifyPropertyChangedImpl
{
	public readonly int DefaultValue;
	private readonly Action<CheckableNumber> _fireValueChanged;
	int _ignoreKeyChanged;

	public CheckableNumber(int undefinedValue = 0) : this(null, undefinedValue, undefinedValue)
	{
	}
	public CheckableNumber(int undefinedValue, int defaultValue) : this(null, undefinedValue, defaultValue)
	{
	}

	/// <summary>
	/// DefaultValue takes undefinedValue. The callback is stored last, so the DisplayValue write
	/// here never invokes it.
	/// </summary>
	public CheckableNumber(Action<CheckableNumber> onValueChanged, int undefinedValue = 0, int defaultValue = 0)
	{
		this.DefaultValue = undefinedValue;
		DisplayValue = defaultValue;
		_fireValueChanged = onValueChanged;
	}

	void OnValueChanged()
	{
		if (_ignoreKeyChanged == 0)
			_fireValueChanged?.Invoke(this);
	}

	public void SetValueInternal(int value, bool suppressValueChange)
	{
		if (suppressValueChange)
			_ignoreKeyChanged++;
		try
		{
			// A value equal to DefaultValue only unchecks and leaves DisplayValue as it is: with
			// DefaultValue 0, setting 5 and then 0 gives Value 0 while DisplayValue stays 5.
			if (value == DefaultValue)
				IsChecked = false;
			else
			{
				IsChecked = true;
				DisplayValue = value;
			}
			OnValueChanged();
		}
		finally
		{
			if (suppressValueChange)
				_ignoreKeyChanged--;
		}
	}

	public int Value
	{
		get
		{
			if (!IsChecked)
				return DefaultValue;
			return DisplayValue;
		}
		set => SetValueInternal(value, false);
	}

	bool _isChecked;
	public bool IsChecked
	{
		get => _isChecked;
		set
		{
			_isChecked = value;
			OnPropertyChanged(nameof(IsChecked));
			OnValueChanged();
		}
	}


	private int _displayValue;
	public int DisplayValue { get => _displayValue; set { _displayValue = value; OnPropertyChanged(nameof(DisplayValue)); OnValueChanged(); } }
}
