using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

/// <summary>
/// The preferences of one scope, kept in the folder named after the given file (Preferences.tree
/// keeps them in Preferences/), one XML file per preferences class. Load reads them again and
/// Save writes those that changed; a read-only store never writes.
/// </summary>
public class PreferencesStore : PreferenceProvider
{
	readonly bool _ReadOnly;

	public PreferencesStore(string filePath, bool readOnly) : base(Path.ChangeExtension(filePath, null))
	{
		FilePath = filePath;
		_ReadOnly = readOnly;
	}

	public string FilePath { get; }

	public void Load() => Reload();

	public void Save()
	{
		if (!_ReadOnly)
			SaveAll();
	}
}

/// <summary>
/// What the settings classes of the components are read with: the folder that their files are
/// relative to.
/// </summary>
public class SettingsChunkSerializationContext
{
	public readonly string BaseDirectory;

	public SettingsChunkSerializationContext(string baseDirectory)
	{
		BaseDirectory = baseDirectory;
	}
}

/// <summary>
/// The IDE's settings: a preferences store that also knows the settings classes of the loaded
/// components (by their display names), so that the settings window can show them.
/// </summary>
public class SettingsStore : PreferencesStore
{
	readonly SettingsChunkSerializationContext _Context;
	readonly Dictionary<string, Type> _TypesByName = new Dictionary<string, Type>();

	public SettingsStore(string filePath, bool readOnly, SettingsChunkSerializationContext context) : base(filePath, readOnly)
	{
		_Context = context;
	}

	/// <summary>
	/// Registers a settings class; without a name it is known by its DisplayName attribute, or by
	/// its full name.
	/// </summary>
	public void RegisterType(string name, Type type)
	{
		name = name ?? type.GetCustomAttribute<DisplayNameAttribute>()?.Name ?? type.FullName;
		lock (_TypesByName)
			_TypesByName[name] = type;
	}

	/// <summary>
	/// True when a settings class of that full name is registered.
	/// </summary>
	public bool KnowsType(string className)
	{
		lock (_TypesByName)
			return _TypesByName.Values.Any(t => t.FullName == className);
	}

	/// <summary>
	/// The registered settings classes as the settings window shows them, ordered by name.
	/// </summary>
	public IObservableSettingsChunk[] GetKnownChunks()
	{
		KeyValuePair<string, Type>[] types;
		lock (_TypesByName)
			types = _TypesByName.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToArray();
		return types.Select(kv => CreateChunk(kv.Key, kv.Value)).Where(c => c != null).ToArray();
	}

	IObservableSettingsChunk CreateChunk(string name, Type type)
	{
		if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
			return null;
		var store = typeof(PreferenceProvider).GetMethod(nameof(GetPreferences)).MakeGenericMethod(type).Invoke(this, null);
		return ObservableSettingsChunk.Create(name, store, _Context);
	}
}

/// <summary>
/// The theme and settings service of the WPF host (its themes, fonts and brushes): it applies and
/// exports settings documents and knows the settings classes registered with it.
/// </summary>
public interface GuiServiceProvider
{
	void ApplySettings(Dravidor.Core.Tools.SettingsTree document);
	Dravidor.Core.Tools.SettingsTree ExportSettings();
	Dravidor.Core.Tools.SettingsTree CloneDefaultSettings();
	void RegisterType(string name, Type type);
	bool KnowsType(string className);
	void BindTo(string name, Dravidor.Core.Settings.BoundSettingContainerBase container);
	/// <summary>The path of the node under which the service keeps the font options.</summary>
	string GetOptionRootNode();
	ISettingEditService GetSettingEditService();
	PreferenceStore<T> GetPreferences<T>() where T : class, new();
}

/// <summary>
/// Turns the value of a node of a settings document into text and back.
/// </summary>
public interface ISettingEditService
{
	bool TrySetNodeValue(object node, string value);
	string NodeValueToString(object node);
}
