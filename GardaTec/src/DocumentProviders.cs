/*
 * Resolves document paths to file-system loaders and builds views for documents.
 * FileSystemDocumentProvider sends each file operation through LoaderRegistry, picking the loader
 * by the path's TargetID, where null means the default loader. It then reads, size-checks and
 * decodes file bytes into a DocumentInfo. LoaderRegistry keeps its loaders in a locked dictionary,
 * raises add and remove events, and hands out handles whose disposal leaves the loader alive.
 * ViewDocumentProvider picks the highest-scoring view factory and the first presenter factory that
 * accepts the view's document type.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using DravidorDevTools.Documents;

public class FileSystemDocumentProvider : DocumentHostBase
{
	public const string BuiltinFolderKind = "builtin:folder";
	public readonly ViewDocumentProvider Documents;
	public readonly LoaderRegistry Loaders;
	/// <summary>
	/// Turns the raw bytes read by ReadDocument into text.
	/// </summary>
	public readonly ITextSource2 Parser = new DefaultParser();

	public FileSystemDocumentProvider(SystematicScope scope) : base(scope)
	{
		// Hosts the documents under a child node named "Document" of this provider's node.
		Documents = new ViewDocumentProvider(SystematicNode.AddChild("Document", null));
		Loaders = new LoaderRegistry();
	}

	/// <summary>Whether the file exists on the file system of its target (the disk, or the files inside a trace).</summary>
	public bool ContainsFile(DocumentPath path)
	{
		// Invalid paths return false before any loader is looked up.
		if (!path.IsValid)
			return false;
		// GetLoader returns null for an unregistered id, so the null-conditional chain yields
		// false instead of throwing.
		using (var loader = Loaders.GetLoader(path.TargetID))
			return loader?.Result?.Exists2(path.FullPath) ?? false;
	}

	public override void Dispose()
	{
		// Documents are disposed first, then the registry (which disposes its disposable loaders),
		// then the base.
		Documents.Dispose();
		Loaders.Dispose();
		base.Dispose();
	}

	public DocumentPath NormalizePath(DocumentPath path)
	{
		using (var loader = Loaders.GetLoader(path.TargetID))
			return new DocumentPath(loader.Result.ReadText(path.FullPath), path.TargetID, path.IsCaseSensitive);
	}

	public bool IsCaseSensitive(DocumentPath path)
	{
		using (var loader = Loaders.GetLoader(path.TargetID))
			return loader?.Result?.Exists2(path.FullPath) ?? false;
	}

	public DateTime GetLastWriteTime(DocumentPath path)
	{
		using (var loader = Loaders.GetLoader(path.TargetID))
		using (var file = loader.Result.OpenFile(path))
		{
			if (!file.Exists)
				return default(DateTime);
			return file.LastWriteTime;
		}
	}

	public DocumentInfo ReadDocument(DocumentPath path, int maxSize = -1)
	{
		using (var loader = Loaders.GetLoader(path.TargetID))
		using (var file = loader.Result.OpenFile(path))
		{
			// The write time is taken from the file before the stream is opened and is stored in
			// the returned record.
			var lastWriteTime = file.LastWriteTime;
			using (var stream = file.Open(FileAccessMode.Read))
			{
				// A maxSize of zero or less, including the default -1, disables the limit; with
				// maxSize 1024, a 2048-byte file throws.
				if (maxSize > 0 && stream.Length > maxSize)
					throw new Exception(string.Format("{0} is too big ({1}), exceeding the {2} limit", path, Pluralizer.FormatSize(stream.Length, true), Pluralizer.FormatSize(maxSize, true)));

				// The whole file goes into one buffer sized by casting the stream length to int.
				var data = new byte[(int)stream.Length];
				// A single Read must fill the buffer; any shorter read count raises IOException.
				if (stream.Read(data, 0, data.Length) != data.Length)
					throw new IOException("Failed to read " + path.ToString());

				var text = Parser.Decode(data, out System.Text.Encoding output);
				return new DocumentInfo(new DocumentRecord(path, DocumentFlags.None, lastWriteTime), text);
			}
		}
	}
}

public class LoaderRegistry : IDisposable
{
	/// <summary>
	/// Serves requests with a null loader id and is kept outside the dictionary, so it is never
	/// announced through LoaderChanged.
	/// </summary>
	FileSystemBase _defaultLoader;

	public event EventHandler<LoaderEventArgs> LoaderChanged;

	public void Dispose()
	{
		// Loaders that hold resources (an open trace) are disposable; the disk loader is not.
		DisposeHelper.DisposeAll(_loaders.Values.OfType<IDisposable>().ToArray());
		// After the dictionary loaders are disposed, the map is emptied and the default loader is
		// disposed only if it implements IDisposable.
		_loaders.Clear();
		(_defaultLoader as IDisposable)?.Dispose();
		_defaultLoader = null;
	}

	public IResultHolder GetLoader(string loaderId)
	{
		if (loaderId == null)
			return Wrap(_defaultLoader);

		FileSystemBase loader;
		// The lock keeps this lookup consistent with RegisterLoader and with removals made by
		// registration tokens.
		lock (_loaders)
			_loaders.TryGetValue(loaderId, out loader);
		return Wrap(loader);
	}

	IResultHolder Wrap(FileSystemBase loader)
	{
		// A null result tells callers that no loader is registered; a using statement over null is
		// allowed in C#.
		if (loader == null)
			return null;
		// Each call gets a new handle, and disposing that handle does nothing, so loader lifetime
		// stays with the registry.
		return new LoaderHandle(loader);
	}

	public IDisposable RegisterLoader(string loaderId, FileSystemBase loader)
	{
		lock (_loaders)
		{
			if (loaderId == null)
			{
				// A null id replaces the default loader, raises no event and returns null, since
				// there is no token to unregister it.
				_defaultLoader = loader;
				return null;
			}

			// Registering an id again overwrites the earlier loader, and the added event fires
			// while the lock is held.
			_loaders[loaderId] = loader;
			LoaderChanged?.Invoke(this, new LoaderEventArgs.LoaderAddedArgs(loaderId));
			return new DisposeHelper(() =>
			{
				lock (_loaders)
				{
					// Removal happens only if the id still maps to this exact instance. For
					// example, after registering A then B under "t", disposing A's token leaves B
					// in place.
					if (_loaders.TryGetValue(loaderId, out var registered) && registered == loader)
					{
						_loaders.Remove(loaderId);
						LoaderChanged?.Invoke(this, new LoaderEventArgs.LoaderRemovedArgs(loaderId));
					}
				}
			});
		}
	}

	/// <summary>
	/// Keyed by loader id; this dictionary is also the lock object for every access to it.
	/// </summary>
	readonly Dictionary<string, FileSystemBase> _loaders = new Dictionary<string, FileSystemBase>();

	public class LoaderEventArgs : EventArgs
	{
		public readonly string LoaderId;

		public LoaderEventArgs(string loaderId)
		{
			LoaderId = loaderId;
		}

		public class LoaderAddedArgs : LoaderEventArgs
		{
			public LoaderAddedArgs(string loaderId) : base(loaderId)
			{
			}
		}

		public class LoaderRemovedArgs : LoaderEventArgs
		{
			public LoaderRemovedArgs(string loaderId) : base(loaderId)
			{
			}
		}
	}

	class LoaderHandle : IResultHolder, IDisposable
	{
		FileSystemBase _loader;

		public LoaderHandle(FileSystemBase loader)
		{
			_loader = loader;
		}

		public IFileSystemService Result => _loader;

		public void Dispose()
		{
		}
	}
}

public class ViewDocumentProvider : DocumentHostBase
{
	public readonly ICommandGroup CustomDocumentNode;
	List<IViewFactory> _factories = new List<IViewFactory>();
	List<IPresenterFactory> _presenterFactories = new List<IPresenterFactory>();

	public ViewDocumentProvider(SystematicScope scope) : base(scope)
	{
		CustomDocumentNode = SystematicNode.AddTarget("CustomDocuments", null);
	}

	public void AddFactory(IViewFactory factory)
	{
		_factories.Add(factory);
	}

	public IDocumentView CreateView(ISourceView source, bool startupRequest)
	{
		IViewFactory bestFactory = null;
		// Starting at -1 lets a factory scoring 0 win, and the strict > keeps the earliest
		// registered factory on ties. With scores 0, 5, 5, the second factory is chosen.
		int bestScore = -1;
		foreach (var factory in _factories)
		{
			int score = factory.ProbeDocument(source);
			if (score > bestScore)
			{
				bestScore = score;
				bestFactory = factory;
			}
		}

		// If no factories are registered, or every one scores below zero, the method throws
		// instead of guessing.
		if (bestFactory == null || bestScore < 0)
			throw new Exception("View factory not registered or no suitable factory found for this document");

		return bestFactory.CreateView(source, startupRequest);
	}

	public IDockableDocumentView CreatePresenter(IDocumentView view)
	{
		// Factories are tried in registration order, and the first non-null presenter is returned.
		foreach (var factory in _presenterFactories)
		{
			var presenter = factory.TryCreatePresenter(view);
			if (presenter != null)
				return presenter;
		}

		throw new Exception("Could not find a document presenter for this view");
	}

	public override void Dispose()
	{
		base.Dispose();
	}

	public void RegisterPresenter<T>(IPresenterFactory<T> factory) where T : IDocumentWindowBase
	{
		_presenterFactories.Add(new TypedPresenterFactory<T>(factory));
	}

	class TypedPresenterFactory<T> : IPresenterFactory where T : IDocumentWindowBase
	{
		IPresenterFactory<T> _factory;

		public TypedPresenterFactory(IPresenterFactory<T> factory)
		{
			_factory = factory;
		}

		public IDockableDocumentView TryCreatePresenter(IDocumentView view)
		{
			// A view whose document is not a T gets null, so CreatePresenter moves on to the next
			// factory.
			if (view.Document is T document)
				return _factory.CreatePresenter(view, document);
			return null;
		}
	}

	interface IPresenterFactory
	{
		IDockableDocumentView TryCreatePresenter(IDocumentView view);
	}
}
