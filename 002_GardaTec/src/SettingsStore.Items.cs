using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// A folder of settings objects, one XML file (with the given extension) per object, found by the
/// key that the key selector reads from each object. The folder is read on first use.
/// </summary>
public class SettingsStore<TKey, T> where T : class
{
	readonly string _Directory;
	readonly string _Extension;
	readonly Func<T, TKey> _KeySelector;
	readonly IEqualityComparer<TKey> _Comparer;
	readonly bool _Recursive;
	Func<TKey, string> _FileNameForKey = key => key?.ToString();
	List<ItemHolder<T>> _Items;

	/// <param name="comparer">How keys are compared; null for the default comparer.</param>
	/// <param name="recursive">Files in subfolders of the directory belong to the store too.</param>
	public SettingsStore(string directory, string extension, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer, bool recursive)
	{
		_Directory = directory;
		_Extension = extension;
		_KeySelector = keySelector;
		_Comparer = comparer ?? EqualityComparer<TKey>.Default;
		_Recursive = recursive;
	}

	/// <summary>
	/// Sets how the file name of a new object is made from its key (the key's text by default).
	/// </summary>
	public void ahu2(Func<TKey, string> fileNameForKey) => _FileNameForKey = fileNameForKey;

	List<ItemHolder<T>> Items
	{
		get
		{
			if (_Items == null)
			{
				_Items = new List<ItemHolder<T>>();
				if (Directory.Exists(_Directory))
					foreach (var fn in Directory.EnumerateFiles(_Directory, "*" + _Extension, _Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
					{
						try
						{
							_Items.Add(new ItemHolder<T>(fn, ConfigSerializer.Load<T>(fn)));
						}
						catch (InvalidOperationException)
						{
							// A damaged file is left out, as XmlSerializer reports it with this exception.
						}
					}
			}
			return _Items;
		}
	}

	public IEnumerable<ItemHolder<T>> m6o2() => Items.ToArray();

	/// <summary>
	/// The holder of the object with the key, or null.
	/// </summary>
	public ItemHolder<T> t8b(TKey key) => Items.FirstOrDefault(h => _Comparer.Equals(_KeySelector(h.dz1()), key));
	public ItemHolder<T> kvm(TKey key) => t8b(key);
	public ItemHolder<T> Find(TKey key) => t8b(key);

	/// <summary>
	/// Stores a new object in a file of its own, named after its key (with a number added when
	/// the name is taken), and returns its holder.
	/// </summary>
	public ItemHolder<T> tp62(T item)
	{
		var items = Items;
		string baseName = string.Concat((_FileNameForKey(_KeySelector(item)) ?? "item").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
		string path = Path.Combine(_Directory, baseName + _Extension);
		for (int i = 2; File.Exists(path) || items.Any(h => h.FilePath == path); i++)
			path = Path.Combine(_Directory, baseName + i + _Extension);
		var holder = new ItemHolder<T>(path, item);
		holder.Save();
		items.Add(holder);
		return holder;
	}

	/// <summary>
	/// Deletes the objects with the key and their files.
	/// </summary>
	public void hot1(TKey key)
	{
		foreach (var holder in Items.Where(h => _Comparer.Equals(_KeySelector(h.dz1()), key)).ToArray())
		{
			Items.Remove(holder);
			if (File.Exists(holder.FilePath))
				File.Delete(holder.FilePath);
		}
	}
}

/// <summary>
/// One object of a SettingsStore and the file it is kept in; setting a new value writes the file.
/// </summary>
public class ItemHolder<T> where T : class
{
	T _Value;

	public ItemHolder(string filePath, T value)
	{
		FilePath = filePath;
		_Value = value;
	}

	public string FilePath { get; }

	public T dz1() => _Value;
	public T Get() => _Value;
	public T GetValue() => _Value;
	public T DeRef() => _Value;
	public T l25() => _Value;

	public void vq3(T value)
	{
		_Value = value;
		Save();
	}

	public void Set(T value) => vq3(value);

	internal void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
		ConfigSerializer.Save(_Value, FilePath, null);
	}
}
