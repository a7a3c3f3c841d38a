/*
 * Provides document views that load their content lazily from the watched source and save it back
 * in one piece. The base class counts handles and disposes itself after the last handle goes. On
 * an external change it sets the reload flag and raises ContentsChanged, at once if visible,
 * otherwise when it next becomes visible. Subclasses read either a serialized object or
 * newline-split lines on the next property get after the flag is set. A property set replaces the
 * content and reports a document change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

public abstract class DocumentViewBase : DocumentHostBase, IDocumentPresenter, IDocumentWindowBase, IFocusAware, IDisposable
{
	int _PresentationCount;
	protected readonly IExternalChangeWatcher viewpoint;
	/// <summary>
	/// Set by an external change, and cleared only once ContentsChanged has been raised while the
	/// view is visible.
	/// </summary>
	bool _ChangePending;
	/// <summary>
	/// Tells the subclasses' getters to read the source again; it starts true so the first get
	/// loads.
	/// </summary>
	protected bool needsReload;
	readonly IProjectDocument _Document;
	HashSet<ViewHandle> _Handles = new HashSet<ViewHandle>();
	bool _IsVisible = true;

	public abstract void ApplyState(IWritableSource file);

	public DocumentViewBase(ISourceView site) : base(site.SystematicNode.AddChild("XMLView", null))
	{
		_Document = site;
		viewpoint = site.CreateViewpoint(this);
		viewpoint.ChangedExternally += Viewpoint_ChangedExternally;
		needsReload = true;
	}

	public IProjectDocument Document => _Document;

	public virtual IDockableDocumentView View => _Handles.Select(h => h.Presenter).Where(p => p != null).FirstOrDefault();

	public bool IsActive => _PresentationCount > 0;

	public IDocumentView CreateWindow(bool attachForPresentation)
	{
		var handle = new ViewHandle(this, attachForPresentation);
		// Only handles created without attachForPresentation raise the count behind IsActive; each
		// is matched by a decrement in ViewHandle.Dispose.
		if (!attachForPresentation)
			Interlocked.Increment(ref _PresentationCount);
		_Handles.Add(handle);
		return handle;
	}

	void RaiseContentsChangedIfPending()
	{
		if (_ChangePending && _IsVisible)
		{
			ContentsChanged?.Invoke(this, EventArgs.Empty);
			_ChangePending = false;
		}
	}

	public event EventHandler ContentsChanged;

	public override void Dispose()
	{
		viewpoint.Dispose();
		base.Dispose();
	}

	public bool IsVisible => _IsVisible;

	public void Select(FocusState state)
	{
		// Becoming visible delivers an external-change notice that arrived while the view was
		// hidden.
		_IsVisible = state != FocusState.None;
		RaiseContentsChangedIfPending();
	}

	public void ReportDocumentChange()
	{
		viewpoint.ReportDocumentChange(false);
	}

	void Viewpoint_ChangedExternally(IExternalChangeWatcher sender, EmptyEventArgs e)
	{
		needsReload = _ChangePending = true;
		RaiseContentsChangedIfPending();
	}

	class ViewHandle : IDocumentView, IDisposable
	{
		DocumentViewBase _Owner;
		readonly bool _AttachForPresentation;

		public ViewHandle(DocumentViewBase owner, bool attachForPresentation)
		{
			_Owner = owner;
			_AttachForPresentation = attachForPresentation;
		}

		public IDocumentWindowBase Document => _Owner;

		public IDockableDocumentView Presenter { get; private set; }

		public void Attach(IDockableDocumentView presenter)
		{
			Presenter = presenter;
		}

		public void Dispose()
		{
			// The check that Remove succeeded stops the count from being decremented twice when a
			// handle is disposed again.
			if (_Owner._Handles.Remove(this) && !_AttachForPresentation)
				Interlocked.Decrement(ref _Owner._PresentationCount);
			if (_Owner._Handles.Count == 0)
				_Owner.Dispose();
		}
	}
}

[ViewFor]
public class SerializedDocumentView<T1> : DocumentViewBase, IDocumentPresenter, IDocumentWindowBase, IFocusAware, IDisposable where T1 : class, new()
{
	public SerializedDocumentView(ISourceView site) : base(site)
	{
	}

	public T1 Content
	{
		get
		{
			// The flag is tested again under the lock, so concurrent first reads parse the stream
			// only once.
			if (needsReload)
			{
				lock (_ReadLock)
				{
					if (needsReload)
					{
						using (var stream = viewpoint.OpenForReading())
							try
							{
								// A missing or empty stream is not an error; it yields a fresh
								// default object below.
								if (stream == null || stream.Length == 0)
									_XmlContent = null;
								else
									_XmlContent = ConfigSerializer.Read<T1>(stream);
							}
							catch (Exception ex)
							{
								// Any read or parse failure is rethrown with the document path,
								// and needsReload stays true, so the next get tries again.
								throw new Exception(Document.FullPath + " is corrupt: " + ex.Message);
							}

						needsReload = false;
					}
					if (_XmlContent == null)
						_XmlContent = new T1();
				}
			}
			return _XmlContent ?? (_XmlContent = new T1());
		}
		// Setting the content counts as a user change: a pending reload is dropped and the watcher
		// is told.
		set
		{
			_XmlContent = value;
			needsReload = false;
			ReportDocumentChange();
		}
	}

	public override void ApplyState(IWritableSource file)
	{
		using (var ms = new MemoryStream())
		{
			// Writes the current field, which is still null if Content was never read or set.
			ConfigSerializer.Write<T1>(_XmlContent, ms);

			StreamExtensions.WriteAllBytes(file, ms.ToArray());
		}
	}

	private T1 _XmlContent;
	private object _ReadLock = new object();

	public class SerializedViewFactory : IViewFactory
	{
		public Type ViewType => typeof(SerializedDocumentView<T1>);
		public IDocumentView CreateView(ISourceView site, bool attachForPresentation)
		{
			return new SerializedDocumentView<T1>(site).CreateWindow(attachForPresentation);
		}

		public int ProbeDocument(ISourceView endpoint)
		{
			return 0;
		}
	}
}

public class PlaceholderView<T1> : DocumentViewBase
{
	public PlaceholderView(ISourceView site) : base(site)
	{
	}

	/// <summary>
	/// Nothing is written, because this view holds no content of its own.
	/// </summary>
	public override void ApplyState(IWritableSource file)
	{
	}
}

public class LinesDocumentView : DocumentViewBase, IDocumentPresenter, IDocumentWindowBase, IFocusAware, IDisposable
{
	private Encoding _Encoding;
	private string[] _Content;
	private object _ReadLock = new object();

	public LinesDocumentView(ISourceView site, Encoding encoding = null) : base(site)
	{
		_Encoding = encoding ?? Encoding.UTF8;
	}

	public string[] Lines
	{
		get
		{
			if (needsReload)
			{
				lock (_ReadLock)
					if (needsReload)
					{
						using (var stream = viewpoint.OpenForReading())
							try
							{
								if (stream == null || stream.Length == 0)
									_Content = new string[0];
								else
								{
									var bytes = new byte[stream.Length];
									// A single Read that returns fewer bytes than the stream
									// length is treated as a failure and becomes a corrupt-file
									// error.
									if (stream.Read(bytes, 0, bytes.Length) != bytes.Length)
										throw new Exception("Failed to read file");

									// Splitting on '\n' alone keeps any '\r' at line ends and
									// yields a trailing empty entry when the text ends with a
									// newline; "a\nb\n" gives "a", "b" and "".
									_Content = _Encoding.GetString(bytes).Split('\n');
								}
							}
							catch (Exception ex)
							{
								throw new Exception(Document.FullPath + " is corrupt: " + ex.Message);
							}

						needsReload = false;
					}
			}
			return _Content;
		}
		set
		{
			_Content = value;
			needsReload = false;
			ReportDocumentChange();
		}
	}

	public override void ApplyState(IWritableSource file)
	{
		// Lines are rejoined with '\n', the separator the getter split on, and a null array is
		// written as empty text.
		StreamExtensions.WriteAllBytes(file, _Encoding.GetBytes(string.Join("\n", _Content ?? new string[0])));
	}

	public class LinesViewFactory : IViewFactory
	{
		public Type ViewType => typeof(LinesDocumentView);

		public int ProbeDocument(ISourceView endpoint)
		{
			return 0;
		}

		public IDocumentView CreateView(ISourceView site, bool attachForPresentation)
		{
			return new LinesDocumentView(site).CreateWindow(attachForPresentation);
		}
	}
}
