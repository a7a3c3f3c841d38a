using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Dravidor.Core;
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;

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
/// The theme and settings service (Dravidor's ThemeManager, which the shell also names
/// GuiServiceProvider): it applies and exports theme documents (SettingsTree, a link statement
/// taking the value of the entry it names) through the settings registered with it, and knows the
/// settings classes registered with it by name.
/// </summary>
public static class GuiServiceProviderExtensions
{
	const int MaxLinkDepth = 16;
	static readonly ConditionalWeakTable<GuiServiceProvider, SettingsTree> _Defaults = new ConditionalWeakTable<GuiServiceProvider, SettingsTree>();

	public static void ApplySettings(this GuiServiceProvider themes, SettingsTree document)
	{
		// The values before the first document was applied are the defaults that
		// CloneDefaultSettings gives.
		_Defaults.GetValue(themes, t => t.ExportSettings());
		var entries = document.GetRoot().AllChildrenRecursively.OfType<SettingsTree.SettingEntry>().ToArray();
		var byPath = entries.GroupBy(e => SettingsPathHelper.GetPath(e, '/')).ToDictionary(g => g.Key, g => g.Last());
		var tree = new VirtualFileTree(true);
		foreach (var entry in byPath)
		{
			var value = entry.Value;
			for (int i = 0; value != null && value.IsLinkStatement() && i < MaxLinkDepth; i++)
				value = byPath.GetValueOrDefault(string.Join("/", value.GetLinkStatement().Split('/', '\\')));
			if (value != null && !value.IsLinkStatement() && value.GetValue() != null)
				tree.SetValue(entry.Key.Split('/'), value.GetValue());
		}
		themes.ApplyTree(tree);
	}

	public static SettingsTree ExportSettings(this GuiServiceProvider themes) => SettingsTree.From(themes.BuildTree());

	/// <summary>A copy of the settings as they were before any theme document was applied.</summary>
	public static SettingsTree CloneDefaultSettings(this GuiServiceProvider themes)
	{
		var result = new SettingsTree(false);
		result.Load(_Defaults.GetValue(themes, t => t.ExportSettings()));
		return result;
	}

	/// <summary>Registers the settings class under the name, so that theme documents set it.</summary>
	public static void RegisterType(this GuiServiceProvider themes, string name, Type type)
	{
		if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
			return;
		typeof(GuiServiceProvider).GetMethod(nameof(GuiServiceProvider.ProvideChunk)).MakeGenericMethod(type).Invoke(themes, new object[] { name ?? type.Name, null });
	}

	/// <summary>The path of the node under which the font options are kept.</summary>
	public static string GetOptionRootNode(this GuiServiceProvider themes) => "Options";

	public static ISettingEditService GetSettingEditService(this GuiServiceProvider themes) => new SettingEditService(themes.Formatter);

	/// <summary>The theme's settings object of the class (registered under its category name).</summary>
	public static PreferenceStore<T> GetPreferences<T>(this GuiServiceProvider themes) where T : class, new()
		=> new PreferenceStore<T>(null, themes.GetThemeChunk<T>());

	class SettingEditService : ISettingEditService
	{
		readonly VirtualTreeHelpers.LogicalFormatter _Formatter;

		public SettingEditService(VirtualTreeHelpers.LogicalFormatter formatter)
		{
			_Formatter = formatter;
		}

		public bool TrySetNodeValue(object node, string value)
		{
			if (!(node is IBoundSettingNode settingNode))
				return false;
			_Formatter.TrySetNodeValue(settingNode, value);
			return true;
		}

		public string NodeValueToString(object node) => node is IBoundSettingNode settingNode ? _Formatter.NodeValueToString(settingNode) : null;
	}
}

/// <summary>
/// Turns the value of a node of a settings document into text and back.
/// </summary>
public interface ISettingEditService
{
	bool TrySetNodeValue(object node, string value);
	string NodeValueToString(object node);
}
