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
	readonly Dictionary<ItemHolder<T>, string> _Paths = new Dictionary<ItemHolder<T>, string>();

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
	public void SetFileNameForKey(Func<TKey, string> fileNameForKey) => _FileNameForKey = fileNameForKey;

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
							_Items.Add(CreateHolder(fn, ConfigSerializer.Load<T>(fn)));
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

	/// <summary>
	/// The holder of an object kept in the file: its key is the file's name, and a new value
	/// given to it is written to the file.
	/// </summary>
	ItemHolder<T> CreateHolder(string path, T value)
	{
		var holder = new ItemHolder<T>(Path.GetFileNameWithoutExtension(path), value, v => Save(path, v));
		_Paths[holder] = path;
		return holder;
	}

	static void Save(string path, T value)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		ConfigSerializer.Save(value, path, null);
	}

	public IEnumerable<ItemHolder<T>> GetItems() => Items.ToArray();

	/// <summary>
	/// The holder of the object with the key, or null.
	/// </summary>
	public ItemHolder<T> FindByKey(TKey key) => Items.FirstOrDefault(h => _Comparer.Equals(_KeySelector(h.GetValue()), key));
	public ItemHolder<T> Find(TKey key) => FindByKey(key);

	/// <summary>
	/// Stores a new object in a file of its own, named after its key (with a number added when
	/// the name is taken), and returns its holder.
	/// </summary>
	public ItemHolder<T> AddNew(T item)
	{
		var items = Items;
		string baseName = string.Concat((_FileNameForKey(_KeySelector(item)) ?? "item").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
		string path = Path.Combine(_Directory, baseName + _Extension);
		for (int i = 2; File.Exists(path) || _Paths.ContainsValue(path); i++)
			path = Path.Combine(_Directory, baseName + i + _Extension);
		Save(path, item);
		var holder = CreateHolder(path, item);
		items.Add(holder);
		return holder;
	}

	/// <summary>
	/// Deletes the objects with the key and their files.
	/// </summary>
	public void Delete(TKey key)
	{
		foreach (var holder in Items.Where(h => _Comparer.Equals(_KeySelector(h.GetValue()), key)).ToArray())
		{
			Items.Remove(holder);
			if (_Paths.Remove(holder, out var path) && File.Exists(path))
				File.Delete(path);
		}
	}
}

