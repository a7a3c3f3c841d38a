// STAND-IN for the symbol indexer's database. The IDE's own symbol index (a per-language store
// on disk, in the workspace's SymbolCache folder, queried by name, prefix and file) is an engine
// that would outgrow every caller here, so this keeps the index of a language in memory for as
// long as the IDE runs: IndexBuilder fills it from the outlines of the workspace's files (through
// IndexWriter/FileIndex), and the symbol windows, lookups and searches query it (IndexSession).
// Nothing is written to the cache folder; a new IDE session indexes the workspace again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>Reads the documents an index is built from: their write times, their text, and their canonical paths.</summary>
public interface IDocumentResolver2
{
	DateTime GetModifiedTime(DocumentPath path);
	DocumentInfo GetDocument(DocumentPath path);
	DocumentPath ResolvePath(DocumentPath path);
}

/// <summary>The state the documents are in when an index operation starts: the open documents, whose text overrides the files.</summary>
public interface IIndexContext
{
	DocumentInfo[] OpenDocuments { get; }
}

/// <summary>Where the index of a language is kept (a folder of the workspace's symbol cache).</summary>
public class FileStorage
{
	public FileStorage(string directory)
	{
		Directory = directory;
	}

	public string Directory { get; }

	public override string ToString() => Directory;
}

/// <summary>A symbol the index knows, with the files it is in.</summary>
public abstract class ReferenceItem
{
	public abstract DocumentPath[] GetFiles();
}

/// <summary>A node of the index: a symbol by its full name (GetName), whose children are the symbols inside it.</summary>
public class ReferenceNode : ReferenceItem
{
	readonly IndexableName _Name;
	readonly DocumentPath[] _Files;

	public ReferenceNode(IndexableName name, DocumentPath[] files)
	{
		_Name = name;
		_Files = files ?? new DocumentPath[0];
	}

	/// <summary>The symbol's full name.</summary>
	public IndexableName GetName() => _Name;

	public override DocumentPath[] GetFiles() => _Files;

	public override string ToString() => _Name.ToString();
}

/// <summary>The index of one language: one operation at a time reads or updates it.</summary>
public class IndexEntry : IDisposable
{
	readonly object _Lock = new object();
	readonly SemaphoreSlim _Busy = new SemaphoreSlim(1, 1);
	readonly Dictionary<DocumentPath, FileEntries> _Files = new Dictionary<DocumentPath, FileEntries>();
	string _SettingsKey;

	public IndexEntry(SystematicScope node, IDocumentResolver2 resolver, FileStorage storage)
	{
		Node = node;
		Resolver = resolver;
		Storage = storage;
	}

	public SystematicScope Node { get; }
	public IDocumentResolver2 Resolver { get; }
	public FileStorage Storage { get; }

	sealed class FileEntries
	{
		public DocumentRecord Record;
		public List<KeyValuePair<IndexableName, IndexEntryKind>> Names = new List<KeyValuePair<IndexableName, IndexEntryKind>>();
	}

	/// <summary>Forgets every entry: the next operation indexes all files again.</summary>
	public void Reset()
	{
		lock (_Lock)
		{
			_Files.Clear();
			_SettingsKey = null;
		}
	}

	/// <summary>
	/// Waits for the operation before it to end, and starts one. An index built with other
	/// settings (<paramref name="key"/>) is dropped first.
	/// </summary>
	public IndexOperation BeginOperation(IIndexContext context, string key)
	{
		_Busy.Wait();
		lock (_Lock)
		{
			if (_SettingsKey != null && key != null && _SettingsKey != key)
				_Files.Clear();
			if (key != null)
				_SettingsKey = key;
		}
		return new Operation(this);
	}

	public void Dispose() => Reset();

	sealed class Operation : IndexOperation
	{
		IndexEntry _Entry;

		public Operation(IndexEntry entry) => _Entry = entry;

		public IndexSession OpenSession() => new IndexSession(_Entry ?? throw new ObjectDisposedException(nameof(IndexOperation)));

		/// <summary>A cancelled build: nothing waits inside the stand-in, so there is nothing to wake.</summary>
		public void NotifyCancelled()
		{
		}

		public void Dispose()
		{
			var entry = Interlocked.Exchange(ref _Entry, null);
			entry?._Busy.Release();
		}
	}

	/// <summary>The names of every file (a snapshot).</summary>
	internal KeyValuePair<DocumentPath, KeyValuePair<IndexableName, IndexEntryKind>[]>[] Snapshot()
	{
		lock (_Lock)
			return _Files.Select(f => new KeyValuePair<DocumentPath, KeyValuePair<IndexableName, IndexEntryKind>[]>(f.Key, f.Value.Names.ToArray())).ToArray();
	}

	internal DocumentPath[] KnownDocuments()
	{
		lock (_Lock)
			return _Files.Count == 0 ? null : _Files.Keys.ToArray();
	}

	internal bool IsCurrent(DocumentRecord record)
	{
		if (record == null)
			return false;
		lock (_Lock)
			return _Files.TryGetValue(record.Path, out var entries) && entries.Record.ModifiedTime == record.ModifiedTime;
	}

	internal void Replace(DocumentRecord record, List<KeyValuePair<IndexableName, IndexEntryKind>> names)
	{
		lock (_Lock)
			_Files[record.Path] = new FileEntries { Record = record, Names = names };
	}
}

/// <summary>
/// A session of an index operation: the queries of the symbol windows and lookups, and (OpenWriter)
/// the writer IndexBuilder updates it with. Names compare case-insensitively.
/// </summary>
public class IndexSession : IDisposable
{
	readonly IndexEntry _Entry;

	internal IndexSession(IndexEntry entry) => _Entry = entry;

	public void Dispose()
	{
	}

	/// <summary>The writer of the index.</summary>
	public IndexWriter OpenWriter() => new Writer(_Entry);

	static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

	static string Key(IndexableName name) => name.GetKey(KeyFormat.Full);

	/// <summary>Every symbol with the files it is in, grouped by its full name.</summary>
	ReferenceNode[] AllSymbols()
	{
		var files = new Dictionary<string, (IndexableName Name, HashSet<DocumentPath> Files)>(Comparer);
		foreach (var file in _Entry.Snapshot())
			foreach (var entry in file.Value)
			{
				var key = Key(entry.Key);
				if (!files.TryGetValue(key, out var symbol))
					files[key] = symbol = (entry.Key, new HashSet<DocumentPath>());
				symbol.Files.Add(file.Key);
			}
		return files.Values.Select(s => new ReferenceNode(s.Name, s.Files.ToArray())).ToArray();
	}

	/// <summary>Up to <paramref name="maxResults"/> symbols whose short name contains the query, the shortest names first.</summary>
	public ReferenceNode[] SearchByShortName(string query, int maxResults)
	{
		if (string.IsNullOrEmpty(query))
			return new ReferenceNode[0];
		return AllSymbols().Where(s => s.GetName().GetShortName()?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
			.OrderBy(s => s.GetName().GetShortName().Length).ThenBy(s => Key(s.GetName()), Comparer)
			.Take(Math.Max(0, maxResults)).ToArray();
	}

	/// <summary>Up to <paramref name="maxResults"/> symbols directly inside <paramref name="parent"/> (the top-level ones for null).</summary>
	public ReferenceNode[] GetChildren(ReferenceNode parent, int maxResults)
	{
		int depth = parent == null ? 1 : parent.GetName().ComponentCount + 1;
		var parentName = parent?.GetName() ?? default(IndexableName);
		return AllSymbols().Where(s => s.GetName().ComponentCount == depth && (parent == null || IsInside(s.GetName(), parentName)))
			.OrderBy(s => s.GetName().GetShortName(), Comparer)
			.Take(Math.Max(0, maxResults)).ToArray();
	}

	static bool IsInside(IndexableName name, IndexableName scope)
	{
		for (int i = 0; i < scope.ComponentCount; i++)
			if (!name.ComponentMatches(scope, i))
				return false;
		return name.ComponentCount > scope.ComponentCount;
	}

	/// <summary>Up to <paramref name="maxResults"/> symbols with this short name.</summary>
	public ReferenceItem[] FindByShortName(string symbolName, int maxResults)
		=> AllSymbols().Where(s => Comparer.Equals(s.GetName().GetShortName(), symbolName)).Take(Math.Max(0, maxResults)).ToArray<ReferenceItem>();

	/// <summary>The files the symbol is in.</summary>
	public DocumentPath[] GetSymbolFiles(IndexableName name)
	{
		var key = Key(name);
		return _Entry.Snapshot().Where(f => f.Value.Any(e => Comparer.Equals(Key(e.Key), key))).Select(f => f.Key).ToArray();
	}

	/// <summary>Up to <paramref name="maxResults"/> symbols inside <paramref name="scope"/>, at any depth (every symbol for an empty scope).</summary>
	public ReferenceItem[] GetReferences(IndexableName scope, int maxResults)
		=> AllSymbols().Where(s => !scope.IsValid() || IsInside(s.GetName(), scope)).Take(Math.Max(0, maxResults)).ToArray<ReferenceItem>();

	/// <summary>The files the symbol is in.</summary>
	public DocumentPath[] GetFileDocuments(IndexableName name) => GetSymbolFiles(name);

	sealed class Writer : IndexWriter
	{
		readonly IndexEntry _Entry;

		public Writer(IndexEntry entry) => _Entry = entry;

		public DocumentPath[] GetKnownDocuments() => _Entry.KnownDocuments();

		public bool IsCurrent(DocumentRecord record) => _Entry.IsCurrent(record);

		public FileIndex BeginDocument(DocumentRecord document) => document == null ? null : new FileNames(_Entry, document);

		/// <summary>The settings are part of the operation's key (BeginOperation), so nothing more is recorded.</summary>
		public void RecordSettings(ParserSettings settings)
		{
		}

		public void Dispose()
		{
		}
	}

	sealed class FileNames : FileIndex
	{
		readonly IndexEntry _Entry;
		readonly DocumentRecord _Document;
		readonly List<KeyValuePair<IndexableName, IndexEntryKind>> _Names = new List<KeyValuePair<IndexableName, IndexEntryKind>>();

		public FileNames(IndexEntry entry, DocumentRecord document)
		{
			_Entry = entry;
			_Document = document;
		}

		public void AddSymbol(IndexableName name, IndexEntryKind kind) => _Names.Add(new KeyValuePair<IndexableName, IndexEntryKind>(name.Snapshot(), kind));

		public void Commit() => _Entry.Replace(_Document, _Names);

		public void Dispose()
		{
		}
	}
}

/// <summary>A handler of the symbol navigator's events, typed by sender and arguments.</summary>
public delegate void NavigatorEventHandler<TSender, TArgs>(TSender sender, TArgs args);

/// <summary>What a search of the symbol index is for: a symbol's files (FileNode) or the symbols inside a scope (FolderNode).</summary>
public abstract class SearchTarget
{
	public abstract string GetDisplayName();
}

/// <summary>A search of every symbol inside a scope (a namespace, a type) and the files each is in.</summary>
public class FolderNode : SearchTarget
{
	public readonly IndexableName Scope;

	public FolderNode(IndexableName scope)
	{
		Scope = scope;
	}

	public override string GetDisplayName() => Scope.IsValid() ? Scope.GetShortName() : "All symbols";
}
