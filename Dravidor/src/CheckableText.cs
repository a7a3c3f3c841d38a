/*
 * Holds a string with a check state. When unchecked, Value reads null and Text falls back to the
 * prefix given at construction. Writes to IsChecked or Text raise PropertyChanged and the optional
 * callback, unless SetTextAndCheck holds the callback back.
 */
using System;
using Dravidor.Core.Tools;

public class CheckableText : NotifyPropertyChangedImpl
{
	public readonly string DefaultText;
	private readonly Action<CheckableText> _fireValueChanged;
	int _ignoreKeyChanged;

	public CheckableText(string prefix = null)
	{
		DefaultText = Text = prefix;
	}

	/// <summary>
	/// The chained constructor assigns Text before the callback is stored, so construction fires no
	/// callback.
	/// </summary>
	public CheckableText(Action<CheckableText> onValueChanged, string prefix = null) : this(prefix)
	{
		this._fireValueChanged = onValueChanged;
	}

	void OnValueChanged()
	{
		if (_ignoreKeyChanged == 0)
			_fireValueChanged?.Invoke(this);
	}

	public void SetTextAndCheck(string value, bool suppressValueChange)
	{
		if (suppressValueChange)
			_ignoreKeyChanged++;
		try
		{
			// Null or empty input unchecks and restores DefaultText, so Value then reads null.
			if (string.IsNullOrEmpty(value))
			{
				IsChecked = false;
				Text = DefaultText;
			}
			else
			{
				IsChecked = true;
				Text = value;
			}
			OnValueChanged();
		}
		finally
		{
			if (suppressValueChange)
				_ignoreKeyChanged--;
		}
	}

	public string Value
	{
		get
		{
			if (!IsChecked)
				return null;
			return Text;
		}
		set => SetTextAndCheck(value, false);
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


	string _text;
	public string Text { get => _text; set { _text = value; OnPropertyChanged(nameof(Text)); OnValueChanged(); } }
}
