using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem;
using DravidorDevTools.Documents;
using Dravidor.IDE.Interfaces.DocumentSystem;

/// <summary>
/// The documents the IDE has open: one document object per file, shared by the views made of it
/// (a text view for the editor, a lines view for the project loaders...). A view reads the file
/// through a viewpoint of the document, reports its edits through it, and is told through it
/// when the file changed on disk; the document goes away when its last view does. Saving writes
/// the content of the document's view back through the file's loader.
/// </summary>
public class DocumentManager : DocumentHostBase, IDocumentManager
{
	readonly ViewDocumentProvider _Views;
	readonly LoaderRegistry _Loaders;
	readonly Func<DocumentPath, IDocumentProvider> _ProviderOf;
	readonly Dictionary<DocumentPath, SourceFile> _Documents = new Dictionary<DocumentPath, SourceFile>();
	readonly List<FileChangeMonitor> _Monitors = new List<FileChangeMonitor>();

	public DocumentManager(SystematicScope node, ViewDocumentProvider views, LoaderRegistry loaders, Func<DocumentPath, IDocumentProvider> providerOf) : base(node)
	{
		_Views = views;
		_Loaders = loaders;
		_ProviderOf = providerOf;
	}

	/// <summary>Raised when a document is opened or closed.</summary>
	public event EventHandler OpenDocumentsChanged;

	public IProjectDocument[] AllDocuments
	{
		get
		{
			lock (_Documents)
				return _Documents.Values.ToArray<IProjectDocument>();
		}
	}

	/// <summary>The documents that have a view the user sees (an editor, not only a background reader).</summary>
	public IEnumerable<DocumentInfo2> AllUserVisibleDocuments => AllDocuments.OfType<SourceFile>().Where(d => d.HasPresentedView).ToArray();

	/// <summary>The document of the file if it is open; null otherwise (the file is not opened for it).</summary>
	public IProjectDocument PeekDocumentIfOpen(DocumentPath path)
	{
		lock (_Documents)
			return _Documents.TryGetValue(path, out var document) ? document : null;
	}

	/// <summary>
	/// A handle of a view of the file, the document being opened if it is not yet. With a view
	/// factory, the view is of its type (made by it if the document has none); without, the
	/// document's first view, or one made by the registered factories. A request from a command,
	/// or one that activates, previews or focuses the document, is a presentation (the text view
	/// takes part in code intelligence while one is held); others are background reads. Reload
	/// makes the views read the file again.
	/// </summary>
	public IDocumentView OpenDocument(CommandContext2 context, DocumentPath path, IDocumentProvider location, OpenOptions options, IViewFactory viewFactory)
	{
		if (!path.IsValid)
			throw new ArgumentException("Cannot open a document without a path");

		bool created = false;
		SourceFile document;
		lock (_Documents)
		{
			if (!_Documents.TryGetValue(path, out document))
			{
				document = new SourceFile(this, path, location ?? _ProviderOf?.Invoke(path));
				_Documents[path] = document;
				created = true;
			}
		}

		bool attachForPresentation = context == null && (options & (OpenOptions.Activate | OpenOptions.Preview | OpenOptions.Focus)) == 0;
		IDocumentView handle;
		try
		{
			var view = viewFactory != null ? document.FindView(viewFactory.ViewType) : document.FirstView;
			if (view != null)
				handle = view.CreateWindow(attachForPresentation);
			else if (viewFactory != null)
				handle = viewFactory.CreateView(document, attachForPresentation);
			else
				handle = _Views.CreateView(document, attachForPresentation);
		}
		catch
		{
			if (created)
				document.CloseIfUnused();
			throw;
		}

		if ((options & OpenOptions.Reload) != 0 && !created)
			document.ReloadViews();
		if (created)
			OpenDocumentsChanged?.Invoke(this, EventArgs.Empty);
		return handle;
	}

	/// <summary>
	/// Closes every document and its views. Unless the user has confirmed (after being asked to
	/// save), a document with unsaved changes is kept open, so its changes are not lost.
	/// </summary>
	public void CloseAllDocumentObjects(bool userConfirmed)
	{
		foreach (var document in AllDocuments.OfType<SourceFile>())
		{
			if (!userConfirmed && document.IsUnsaved)
				continue;
			document.Dispose();
		}
	}

	/// <summary>The files as they are on disk now count as the documents' loaded state: changes made before are not reported.</summary>
	public void ResetChangeMonitors()
	{
		foreach (var document in AllDocuments.OfType<SourceFile>())
			document.ResetChangeMonitor();
	}

	/// <summary>Collects the documents whose views read their file again after it changed on disk, until it is disposed.</summary>
	public ISnapshotQueue CreateFileChangeMonitor()
	{
		var monitor = new FileChangeMonitor(this);
		lock (_Monitors)
			_Monitors.Add(monitor);
		return monitor;
	}

	void OnReloaded(SourceFile document)
	{
		FileChangeMonitor[] monitors;
		lock (_Monitors)
			monitors = _Monitors.ToArray();
		foreach (var monitor in monitors)
			monitor.Add(new DocumentEntry { Location = document.FullPath, Content = document.FirstView });
	}

	sealed class FileChangeMonitor : ISnapshotQueue
	{
		readonly DocumentManager _Manager;
		readonly List<DocumentEntry> _Pending = new List<DocumentEntry>();

		public FileChangeMonitor(DocumentManager manager) => _Manager = manager;

		public void Add(DocumentEntry entry)
		{
			lock (_Pending)
				_Pending.Add(entry);
		}

		public DocumentEntry[] DetachPendingSnapshots()
		{
			lock (_Pending)
			{
				var result = _Pending.ToArray();
				_Pending.Clear();
				return result;
			}
		}

		public void Dispose()
		{
			lock (_Manager._Monitors)
				_Manager._Monitors.Remove(this);
		}
	}

	/// <summary>A file was renamed (or moved) in the workspace: its open document follows it.</summary>
	public void OnDocumentRenamed(DocumentRenamedEventArgs e)
	{
		SourceFile document;
		lock (_Documents)
		{
			if (!_Documents.TryGetValue(e.OldPath, out document))
				return;
		}
		document.Rename(e.NewPath);
	}

	void OnRenamed(SourceFile document, DocumentPath oldPath, DocumentPath newPath)
	{
		lock (_Documents)
		{
			if (_Documents.TryGetValue(oldPath, out var registered) && registered == document)
				_Documents.Remove(oldPath);
			_Documents[newPath] = document;
		}
	}

	void OnClosed(SourceFile document)
	{
		bool removed;
		lock (_Documents)
			removed = _Documents.TryGetValue(document.FullPath, out var registered) && registered == document && _Documents.Remove(document.FullPath);
		if (removed)
			OpenDocumentsChanged?.Invoke(this, EventArgs.Empty);
	}

	public override void Dispose()
	{
		CloseAllDocumentObjects(true);
		base.Dispose();
	}

	/// <summary>A file opened in the IDE, and the views made of it.</summary>
	sealed class SourceFile : DocumentHostBase, ISourceView
	{
		readonly DocumentManager _Manager;
		readonly List<Viewpoint> _Viewpoints = new List<Viewpoint>();
		DocumentPath _Path;
		bool _IsUnsaved;
		bool _Closed;
		DateTime _LoadedWriteTime;
		UpToDateCheck _PendingCheck;

		public SourceFile(DocumentManager manager, DocumentPath path, IDocumentProvider owningProject) : base(manager.SystematicNode?.AddChild("Document", null))
		{
			_Manager = manager;
			_Path = path;
			OwningProject = owningProject;
			_LoadedWriteTime = ReadWriteTime();
		}

		public DocumentPath FullPath => _Path;
		public IDocumentProvider OwningProject { get; }
		public bool IsUnsaved => _IsUnsaved;
		public DocumentStateFlags StateFlags => MustRenameOnSave ? DocumentStateFlags.ReadOnly : DocumentStateFlags.None;

		/// <summary>The language service's session of the document (its parses, outline...), once attached.</summary>
		public IDocumentSession SourceContext { get; private set; }

		public event TypedEventHandler<DocumentInfo2, EventArgs> Saved;
		public event TypedEventHandler<DocumentInfo2, DocumentRenamedEventArgs> Renamed;
		public event ChangeEventHandler<IProjectDocument> IsUnsavedChanged;

		IDocumentWindowBase[] Views
		{
			get
			{
				lock (_Viewpoints)
					return _Viewpoints.Select(v => v.View).Where(v => v != null).Distinct().ToArray();
			}
		}

		public IDocumentWindowBase FirstView => Views.FirstOrDefault();

		public IDocumentWindowBase FindView(Type viewType) => viewType == null ? null : Views.FirstOrDefault(v => viewType.IsInstanceOfType(v));

		public bool HasPresentedView => Views.Any(v => v.View != null || (v as IDocumentPresenter)?.IsActive == true);

		/// <summary>The file cannot be written (it is read-only): saving it needs another path.</summary>
		public bool MustRenameOnSave
		{
			get
			{
				using (var loader = _Manager._Loaders.GetLoader(_Path.TargetID))
				using (var file = loader?.Result?.OpenFile(_Path))
					return file != null && file.Exists && file.IsReadOnly;
			}
		}

		public void AttachSourceContext(IDocumentSession session) => SourceContext = session;

		public IExternalChangeWatcher CreateViewpoint(IDocumentPresenter presenter)
		{
			var viewpoint = new Viewpoint(this, presenter);
			lock (_Viewpoints)
				_Viewpoints.Add(viewpoint);
			return viewpoint;
		}

		/// <summary>The text of the document as its text view has it (with unsaved edits); null when it has no text view.</summary>
		public ITextAdapter GetTextEditor() => Views.OfType<TextDocumentView>().FirstOrDefault()?.GetAdapter();

		DateTime ReadWriteTime()
		{
			try
			{
				using (var loader = _Manager._Loaders.GetLoader(_Path.TargetID))
				using (var file = loader?.Result?.OpenFile(_Path))
					return file != null && file.Exists ? file.LastWriteTime : default(DateTime);
			}
			catch (IOException)
			{
				return default(DateTime);
			}
		}

		Stream ReadContents()
		{
			using (var loader = _Manager._Loaders.GetLoader(_Path.TargetID))
			{
				if (loader?.Result == null)
					throw new Exception("No file system is registered for " + _Path);
				using (var file = loader.Result.OpenFile(_Path))
				{
					if (!file.Exists)
						return new MemoryStream();
					using (var stream = file.Open(FileAccessMode.Read))
					{
						var copy = new MemoryStream();
						stream.CopyTo(copy);
						copy.Position = 0;
						return copy;
					}
				}
			}
		}

		void SetUnsaved(bool unsaved)
		{
			if (_IsUnsaved == unsaved)
				return;
			_IsUnsaved = unsaved;
			IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Writes the content of the document's view (the presented one first) to <paramref name="path"/>
		/// (its own path when invalid); saving to another path renames the document.
		/// </summary>
		public void Save(DocumentPath path = default)
		{
			var target = path.IsValid ? path : _Path;
			var writer = Views.OfType<IDocumentPresenter>().OrderByDescending(v => v.IsActive).FirstOrDefault() ?? throw new Exception("Nothing shows " + _Path + ", so there is nothing to save");
			using (var loader = _Manager._Loaders.GetLoader(target.TargetID))
			{
				if (loader?.Result == null)
					throw new Exception("No file system is registered for " + target);
				using (var file = loader.Result.OpenFile(target))
				{
					if (file.Exists && file.IsReadOnly)
						throw new IOException(target + " is read-only");
					writer.ApplyState(new WritableFile(file));
				}
			}
			if (target != _Path)
				Rename(target);
			_LoadedWriteTime = ReadWriteTime();
			SetUnsaved(false);
			Saved?.Invoke(this, EventArgs.Empty);
		}

		public void Rename(DocumentPath newPath)
		{
			var oldPath = _Path;
			if (oldPath == newPath)
				return;
			_Path = newPath;
			_Manager.OnRenamed(this, oldPath, newPath);
			Renamed?.Invoke(this, new DocumentRenamedEventArgs(oldPath, newPath));
		}

		public IBackgroundCheck PrepareForUpToDateCheckIfNotAlready()
		{
			lock (_Viewpoints)
			{
				if (_PendingCheck != null || _Closed)
					return null;
				return _PendingCheck = new UpToDateCheck(this);
			}
		}

		public void ResetChangeMonitor() => _LoadedWriteTime = ReadWriteTime();

		/// <summary>The views read the file again.</summary>
		public void ReloadViews()
		{
			Viewpoint[] viewpoints;
			lock (_Viewpoints)
				viewpoints = _Viewpoints.ToArray();
			_LoadedWriteTime = ReadWriteTime();
			foreach (var viewpoint in viewpoints)
				viewpoint.RaiseChangedExternally();
			SetUnsaved(false);
			_Manager.OnReloaded(this);
		}

		void OnViewpointDisposed(Viewpoint viewpoint)
		{
			lock (_Viewpoints)
				_Viewpoints.Remove(viewpoint);
			CloseIfUnused();
		}

		public void CloseIfUnused()
		{
			bool unused;
			lock (_Viewpoints)
				unused = _Viewpoints.Count == 0;
			if (unused)
				Dispose();
		}

		public override void Dispose()
		{
			if (_Closed)
				return;
			_Closed = true;
			foreach (var view in Views)
				view.Dispose();
			(SourceContext as IDisposable)?.Dispose();
			SourceContext = null;
			_Manager.OnClosed(this);
			base.Dispose();
		}

		public override string ToString() => _Path.ToString();

		/// <summary>A view's access to the file.</summary>
		sealed class Viewpoint : IExternalChangeWatcher
		{
			readonly SourceFile _Document;
			bool _Disposed;

			public Viewpoint(SourceFile document, IDocumentPresenter view)
			{
				_Document = document;
				View = view;
			}

			public IDocumentWindowBase View { get; }

			public event TypedEventHandler<IExternalChangeWatcher, EmptyEventArgs> ChangedExternally;

			public Stream OpenForReading() => _Document.ReadContents();

			/// <summary>The view's content changed; <paramref name="force"/> tells that it is back to the saved state.</summary>
			public void ReportDocumentChange(bool force = false) => _Document.SetUnsaved(!force);

			public void RaiseChangedExternally() => ChangedExternally?.Invoke(this, new EmptyEventArgs());

			public void Dispose()
			{
				if (_Disposed)
					return;
				_Disposed = true;
				_Document.OnViewpointDisposed(this);
			}
		}

		/// <summary>Writes a view's content to a file.</summary>
		sealed class WritableFile : IWritableSource
		{
			readonly IFileHandle _File;

			public WritableFile(IFileHandle file) => _File = file;

			public Stream OpenForWriting() => _File.Open(FileAccessMode.Write);
		}

		/// <summary>
		/// Whether the file changed on disk since it was loaded or saved: a change of a document
		/// without unsaved edits is reloaded; one with unsaved edits waits for the user's answer
		/// (reload, or keep the edits).
		/// </summary>
		sealed class UpToDateCheck : IBackgroundCheck
		{
			readonly SourceFile _Document;
			DateTime _WriteTime;

			public UpToDateCheck(SourceFile document)
			{
				_Document = document;
				Path = document.FullPath;
			}

			public DocumentPath Path { get; }

			public CheckState OutdatedState { get; private set; }

			public void RunCheckFromBackgroundThread()
			{
				_WriteTime = _Document.ReadWriteTime();
				if (_WriteTime == _Document._LoadedWriteTime)
					OutdatedState = CheckState.Current;
				else
					OutdatedState = _Document.IsUnsaved ? CheckState.Pending : CheckState.Outdated;
			}

			public void CompleteFromMainThread(bool? result)
			{
				lock (_Document._Viewpoints)
					if (_Document._PendingCheck == this)
						_Document._PendingCheck = null;
				if (_Document._Closed)
					return;
				if (OutdatedState == CheckState.Outdated || OutdatedState == CheckState.Pending && result == true)
					_Document.ReloadViews();
				else if (OutdatedState == CheckState.Pending && result == false)
					_Document._LoadedWriteTime = _WriteTime;
			}
		}
	}
}
