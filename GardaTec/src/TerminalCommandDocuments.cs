using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravidorDevTools.Documents;

/// <summary>
/// The file system of the documents that commands are shown in before they run in the terminal
/// (MainController.RunTerminalCommand, e.g. "Debugger Snippet"): documents named by their full
/// path, kept in memory for the IDE session. A document that was never written is empty.
/// </summary>
public class TerminalCommandDocuments : FileSystemBase, IFileSystemService, IDisposable
{
	public const string LoaderID = "internal:TerminalCommands";

	readonly Dictionary<string, Entry> _Files = new Dictionary<string, Entry>();

	class Entry
	{
		public byte[] Contents;
		public DateTime LastWriteTime;
	}

	public void Dispose()
	{
	}

	public IFileHandle OpenFile(DocumentPath path) => new FileHandle(this, path);

	/// <summary>The documents are not in folders: every folder lists all of them.</summary>
	public IItemsProvider2 GetFolder(DocumentPath path)
	{
		lock (_Files)
			return new Listing(_Files.Keys.Select(k => new NamedFlags(k, RenderFlags.None)).ToArray());
	}

	public void MoveFile(string sourcePath, string targetPath)
	{
		lock (_Files)
		{
			if (!_Files.TryGetValue(sourcePath, out var entry))
				throw new FileNotFoundException(sourcePath);
			_Files.Remove(sourcePath);
			_Files[targetPath] = entry;
		}
	}

	public void DeleteFile(string path, LayoutMode mode = LayoutMode.Default)
	{
		lock (_Files)
			_Files.Remove(path);
	}

	/// <summary>As the disk's file system does, gives the path (a document's name is its full path).</summary>
	public string ReadText(string path) => path;

	public bool Exists2(string path)
	{
		lock (_Files)
			return _Files.ContainsKey(path);
	}

	class Listing : IItemsProvider2
	{
		readonly NamedFlags[] _Items;

		public Listing(NamedFlags[] items) => _Items = items;

		public NamedFlags[] GetItems() => _Items;

		public void Dispose()
		{
		}
	}

	class FileHandle : IFileHandle, IDisposable
	{
		readonly TerminalCommandDocuments _Owner;

		public FileHandle(TerminalCommandDocuments owner, DocumentPath path)
		{
			_Owner = owner;
			Path = path;
		}

		public DocumentPath Path { get; private set; }

		Entry Find()
		{
			lock (_Owner._Files)
				return _Owner._Files.TryGetValue(Path.FullPath, out var entry) ? entry : null;
		}

		public bool Exists => Find() != null;

		public bool IsReadOnly => false;

		public DateTime LastWriteTime => Find()?.LastWriteTime ?? DateTime.MinValue;

		/// <summary>Reading needs the document to exist; writing replaces its contents when the stream is closed.</summary>
		public Stream Open(FileAccessMode mode)
		{
			if (mode == FileAccessMode.Read)
				return new MemoryStream(Find()?.Contents ?? throw new FileNotFoundException(Path.FullPath), false);
			return new WrittenContents(_Owner, Path.FullPath);
		}

		public void UseNewPath(string path) => Path = new DocumentPath(path, Path.TargetID, null);

		public void Dispose()
		{
		}
	}

	class WrittenContents : MemoryStream
	{
		readonly TerminalCommandDocuments _Owner;
		readonly string _Path;

		public WrittenContents(TerminalCommandDocuments owner, string path)
		{
			_Owner = owner;
			_Path = path;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				lock (_Owner._Files)
					_Owner._Files[_Path] = new Entry { Contents = ToArray(), LastWriteTime = DateTime.Now };
			base.Dispose(disposing);
		}
	}
}
