using System;
using System.Text;

/// <summary>
/// One item of a store of settings files (a SettingsStore: prompt templates, model setups,
/// AI providers): its key (Key), and its value, read with GetValue and replaced with SetValue, which stores
/// it through the store (save is told the new value).
/// </summary>
public class ItemHolder<T>
{
	readonly Action<T> _Save;
	T _Value;

	public ItemHolder(string key, T value, Action<T> save)
	{
		Key = key;
		_Value = value;
		_Save = save;
	}

	/// <summary>The key of the item in its store (the name of its file).</summary>
	public string Key { get; }

	/// <summary>The item.</summary>
	public T GetValue() => _Value;

	/// <summary>Replaces the item and saves it.</summary>
	public void SetValue(T value)
	{
		_Value = value;
		_Save?.Invoke(value);
	}

	public override string ToString() => Key;
}

/// <summary>
/// The text of a model's reply as it streams in: the chat appends each fragment as it arrives (on a
/// worker thread) while the views read the text so far.
/// </summary>
public class ContextSelection
{
	readonly StringBuilder _Text = new StringBuilder();

	public void Append(string text)
	{
		if (string.IsNullOrEmpty(text))
			return;
		lock (_Text)
			_Text.Append(text);
	}

	public string GetText()
	{
		lock (_Text)
			return _Text.ToString();
	}
}
