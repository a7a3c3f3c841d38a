using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.Core.Tools;

/// <summary>
/// Places a preferences class on a page of the preferences tree ("Debugger\Breakpoints").
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class PreferencePageAttribute : Attribute
{
	public readonly string Path;

	public PreferencePageAttribute(string path)
	{
		Path = path;
	}
}

/// <summary>
/// Marks a field that holds a group of settings shown and stored together with its owner.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class NestedSettingsAttribute : Attribute
{
}

/// <summary>
/// Marks a dictionary field whose values are groups of settings, one per key (e.g. per language),
/// shown and stored with their owner like nested settings.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class DictionarySettingsAttribute : Attribute
{
}

/// <summary>
/// Something that holds a preferences object and tells when it changes.
/// </summary>
public interface PreferenceHolder<T>
{
	T Value { get; }
	event TypedEventHandler<PreferenceHolder<T>, PreferenceChangedArgs<T>> ValueChanged;
}

public class PreferenceChangedArgs<T> : EventArgs
{
	public readonly T NewValue;
	/// <summary>The holder's count of changes at this one (0 for holders that do not count them).</summary>
	public readonly int Generation;

	public PreferenceChangedArgs(T newValue, int generation = 0)
	{
		NewValue = newValue;
		Generation = generation;
	}
}

/// <summary>
/// One preferences object, read from its XML file when created (the class's defaults when the
/// file is missing or unreadable) and written back by TrySaveIfDirty. Callers change the object
/// returned by MarkUnsaved, then call NotifyValueChanged so that the holders' listeners see it.
/// As a workspace's store (IPageCollectionSource) it raises ChunkEvent's ChunkUpdate on each change.
/// </summary>
public class PreferenceStore<T> : PreferenceHolder<T>, IPageCollectionSource<T>, IPreferenceFile where T : class, new()
{
	readonly string _Path;
	bool _Dirty;

	public T Value { get; private set; }

	public event TypedEventHandler<PreferenceHolder<T>, PreferenceChangedArgs<T>> ValueChanged;

	public event TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> ChunkEvent;

	public PreferenceStore(string path)
	{
		_Path = path;
		Value = TryLoad(path) ?? new T();
	}

	/// <summary>A store of an object that something else keeps (a theme's settings object).</summary>
	public PreferenceStore(string path, T value)
	{
		_Path = path;
		Value = value;
	}

	static T TryLoad(string path)
	{
		if (!File.Exists(path))
			return null;
		try
		{
			return ConfigSerializer.Load<T>(path);
		}
		catch (InvalidOperationException)
		{
			// XmlSerializer wraps the errors of a damaged file in this exception.
			return null;
		}
	}

	/// <summary>
	/// Marks the object as changed, so the next TrySaveIfDirty writes it, and returns it for the
	/// caller to change.
	/// </summary>
	public T MarkUnsaved()
	{
		_Dirty = true;
		return Value;
	}

	public void NotifyValueChanged()
	{
		ValueChanged?.Invoke(this, new PreferenceChangedArgs<T>(Value));
		ChunkEvent?.Invoke(this, new ChunkEvent<T>.ChunkUpdate(Value));
	}

	/// <summary>
	/// Reads the file again: a readable file replaces the object (and drops unsaved changes), and
	/// the listeners are told; a missing or unreadable file leaves the object as it is.
	/// </summary>
	public void Reload()
	{
		var value = TryLoad(_Path);
		if (value == null)
			return;
		Value = value;
		_Dirty = false;
		NotifyValueChanged();
	}

	/// <summary>
	/// Writes the object if it changed since the last save. Returns false when there was nothing
	/// to write or the file could not be written; a failed write stays due for the next call.
	/// </summary>
	public bool TrySaveIfDirty()
	{
		if (!_Dirty)
			return false;
		try
		{
			ConfigSerializer.Save(Value, _Path, null);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			return false;
		}
		_Dirty = false;
		return true;
	}
}

/// <summary>The file of one preferences object, as its provider saves and reloads them all.</summary>
public interface IPreferenceFile
{
	bool TrySaveIfDirty();
	void Reload();
}

/// <summary>
/// The preferences of one scope (the user's, a workspace's), kept in a folder with one XML file
/// per preferences class. Each class gets one store, created on first use.
/// </summary>
public class PreferenceProvider : IPreferencesEngine
{
	readonly string _Directory;
	readonly Dictionary<Type, object> _Stores = new Dictionary<Type, object>();

	public PreferenceProvider(string directory)
	{
		_Directory = directory;
	}

	public PreferenceStore<T> GetPreferences<T>() where T : class, new()
	{
		lock (_Stores)
			return (PreferenceStore<T>)_Stores.GetOrInsert(typeof(T), t => new PreferenceStore<T>(Path.Combine(_Directory, t.FullName + ".xml")));
	}

	/// <summary>Writes every store whose object changed since it was last saved.</summary>
	public void SaveAll()
	{
		foreach (var store in Stores)
			store.TrySaveIfDirty();
	}

	/// <summary>Reads the file of every store created so far again, and tells the stores' listeners.</summary>
	public void Reload()
	{
		foreach (var store in Stores)
			store.Reload();
	}

	IPreferenceFile[] Stores
	{
		get
		{
			lock (_Stores)
				return _Stores.Values.OfType<IPreferenceFile>().ToArray();
		}
	}
}
