using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// The preference groups a workspace keeps in its state file (under the Preferences element of
/// the workspace state): one object of each type asked for through GetStore, read from the
/// element named after the type when the workspace is loaded (Restore) and written back when it
/// is saved (SaveNode). Listeners of a group hear LoadedChunk when a workspace's value replaces it.
/// </summary>
public class IEntryInfo
{
	readonly Dictionary<Type, IGroup> _Groups = new Dictionary<Type, IGroup>();
	XmlElement _Saved;

	interface IGroup
	{
		string ElementName { get; }
		void Load(XmlElement element);
		XmlElement Save(XmlDocument document);
	}

	sealed class Group<T> : IGroup, IPageCollectionSource<T> where T : class, new()
	{
		public Group(XmlElement saved)
		{
			Value = ReadFrom(saved) ?? new T();
		}

		public string ElementName => typeof(T).Name;

		public T Value { get; private set; }

		public event TypedEventHandler<IPageCollectionSource<T>, ChunkEvent<T>> ChunkEvent;

		T ReadFrom(XmlElement parent)
		{
			var element = parent?[ElementName];
			if (element == null)
				return null;
			try
			{
				using (var reader = new XmlNodeReader(element))
					return (T)new XmlSerializer(typeof(T), new XmlRootAttribute(ElementName)).Deserialize(reader);
			}
			catch
			{
				// A group that cannot be read (its type changed) starts from its defaults.
				return null;
			}
		}

		public void Load(XmlElement element)
		{
			Value = ReadFrom(element) ?? new T();
			ChunkEvent?.Invoke(this, new ChunkEvent<T>.LoadedChunk(Value));
		}

		public XmlElement Save(XmlDocument document)
		{
			var writer = new StringWriter();
			new XmlSerializer(typeof(T), new XmlRootAttribute(ElementName)).Serialize(writer, Value);
			var parsed = new XmlDocument();
			parsed.LoadXml(writer.ToString());
			return (XmlElement)document.ImportNode(parsed.DocumentElement, true);
		}
	}

	/// <summary>The preference group of type T of the current workspace (made on first use).</summary>
	public IPageCollectionSource<T1> GetStore<T1>() where T1 : class, new()
	{
		if (!_Groups.TryGetValue(typeof(T1), out var group))
			_Groups[typeof(T1)] = group = new Group<T1>(_Saved);
		return (IPageCollectionSource<T1>)group;
	}

	/// <summary>
	/// The groups as an element named <paramref name="name"/>, one child per group. Groups that
	/// were saved before but not asked for in this session are kept when
	/// <paramref name="keepUnusedGroups"/> is set, so a workspace does not lose the settings of
	/// a tool that was not opened.
	/// </summary>
	public XmlElement SaveNode(string name, bool keepUnusedGroups)
	{
		var document = new XmlDocument();
		var root = document.CreateElement(name);
		var written = new HashSet<string>();
		foreach (var group in _Groups.Values)
		{
			try
			{
				root.AppendChild(group.Save(document));
				written.Add(group.ElementName);
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(this, ex, "failed to save " + group.ElementName);
			}
		}
		if (keepUnusedGroups && _Saved != null)
			foreach (XmlNode child in _Saved.ChildNodes)
				if (child is XmlElement e && !written.Contains(e.Name))
					root.AppendChild(document.ImportNode(e, true));
		document.AppendChild(root);
		return root;
	}

	/// <summary>Takes the groups of a workspace that was loaded (null: all defaults).</summary>
	public void Restore(XmlElement saved)
	{
		_Saved = saved;
		foreach (var group in _Groups.Values)
			group.Load(saved);
	}
}

/// <summary>
/// The workspace's tracing state: the tracepoint source (the trace of the session being looked
/// at) that the tracepoint windows show, with a change notice, and the suggestion of a pipe name
/// for a new trace that a tracepoint window gives.
/// </summary>
public class WorkspaceStateTracker
{
	ITracepointSource _Source;

	/// <summary>The source changed: windows unhook from the old one and load the new one.</summary>
	public event Action TracepointSourceChanged;

	/// <summary>Asked for a pipe name when a trace is started; the last window that answers wins.</summary>
	public event Func<string> GetSuggestedTracepointPipeName;

	public ITracepointSource GetTracepointSource() => _Source;

	public void SetTracepointSource(ITracepointSource source)
	{
		if (ReferenceEquals(source, _Source))
			return;
		_Source = source;
		TracepointSourceChanged?.Invoke();
	}
}

/// <summary>The tracepoints of a trace, indexed in the background.</summary>
public interface ITracepointSource
{
	event Action BackgroundIndexingCompleted;
	DravidorDevTools.Debugging.BackgroundTasks GetIndexingTask();
	/// <summary>The coded tracepoints found in the source's files so far.</summary>
	System.Collections.Generic.IEnumerable<CodedTracepoint> BuildTracepointCache();
	/// <summary>Forgets what was found in the files read from disk, so they are indexed again (at once with rescan).</summary>
	void DiscardResultsForDiskContent(bool rescan);
}
