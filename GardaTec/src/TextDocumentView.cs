/*
 * Presents a document as an editable text buffer decoded from the site's stream, and hands out
 * handles through which windows show it. Edits made in the buffer are reported to the change
 * watcher. Changes on disk are diffed into the buffer under a transaction token, so they are not
 * reported back. Handles created without attachForPresentation are counted, turning code
 * intelligence on for the first and off after the last. Disposing the final handle of any kind
 * disposes the view.
 */
using DravidorDevTools.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;

public class TextDocumentView : DocumentHostBase, IDockableDocumentHost, IDocumentWindowBase, IFocusAware, IDisposable, IDocumentHost, IDocumentPresenter
{
	private const string TextViewType = "TextView";

	public TextBuffer Metadata
	{
		get { return _Text; }
	}

	public IEditorLayout Layout { get { return _SourceContext as IEditorLayout; } }

	public IProjectDocument Document => _Site;

	/// <summary>
	/// Registers a TextView child node, then reads and decodes the whole stream once, remembering
	/// the detected encoding for saving.
	/// </summary>
	public TextDocumentView(ISourceView site, ITextSource2 textSource, ISourceContextFactory contextFactory) : base(site.SystematicNode.AddChild(TextViewType, null))
	{
		_Site = site;
		_TextSource = textSource;
		_Viewpoint = site.CreateViewpoint(this);
		_Viewpoint.ChangedExternally += _Viewpoint_ChangedExternally;
		_Text = new TextBuffer(textSource.Decode(StreamExtensions.ReadAllBytes(_Viewpoint), out _DetectedEncoding));
		_Aiff = contextFactory?.CreateAiffBuffer(site.FullPath, Metadata);
		Metadata.AddChangeHandler(Text_Changed);
		site.IsUnsavedChanged += Site_UnsavedChanged;
	}

	private void Text_Changed(object sender, TextDocumentEventArgs e)
	{
		// Only undoable events count as document changes, and edits tagged with
		// EditTransactionToken come from an external reload, so they are not reported back.
		if (!(e is IUndoableEvent))
			return;
		if (e.Initiator.Owner is EditTransactionToken)
			return;
		// A change whose initiator is restoring saved state is reported with true; every other
		// change is reported with false.
		if ((e.Initiator.Owner as IRestorable)?.IsRestoringSavedState ?? false)
			_Viewpoint.ReportDocumentChange(true);
		else
			_Viewpoint.ReportDocumentChange(false);
	}

	private void Site_UnsavedChanged(IProjectDocument site, EventArgs e)
	{
		// The buffer stays editable on every change of the document's unsaved flag.
		_Text.SetReadOnlyMode(false);
	}

	public IDockableDocumentView View => _HandleList.FirstOrDefault(h => h.Presenter != null)?.Presenter;

	public bool IsVisible => _FocusState != FocusState.None;

	public bool IsActive => _HandleList.Any(h => h.exclusive);

	public void Select(FocusState state)
	{
		if (state == _FocusState)
			return;
		_FocusState = state;
		_SourceContext?.Bind(state);
	}

	private void ReloadBasedOnExternalChanges()
	{
		var newContent = _TextSource.Decode(StreamExtensions.ReadAllBytes(_Viewpoint), out _DetectedEncoding);
		var edit = new EditTransactionToken();
		// All edits of the reload run inside one change batch tagged with the same token type that
		// Text_Changed ignores.
		using (_Text.ApplyChanges(edit, null, false))
		{
			try
			{
				// The buffer is brought to the new content through line-level diff edits, and the
				// text comparison afterwards checks the result.
				var patch = ChangeSet.Diff(_Text.GetText(), newContent, DiffOptions.ByLine);
				_Text.ApplyTransformations(edit, patch.GetEdits());
				if (_Text.GetText() != newContent)
					throw new Exception("Diffs from externally changed document applied inconsistently. Replacing entire document contents...");
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(this, ex, "failed to apply diff to externally modified document");
				// Any failure, including a mismatch after the diff, falls back to replacing the
				// whole buffer with the new content under the same token.
				_Text.ApplyTransformations(edit, new TextEdit[] { TextEdit.Create(newContent, ReplaceMode.Replace) });
			}
		}
	}

	public override void Dispose()
	{
		// Removes the buffer and unsaved-flag handlers, then releases the watcher and the optional
		// buffer before the base cleanup.
		_SourceContext?.Dispose();
		_Text.RemoveChangeHandler(Text_Changed);
		Document.IsUnsavedChanged -= Site_UnsavedChanged;
		_Viewpoint.Dispose();
		_Aiff?.Dispose();
		base.Dispose();
	}

	HashSet<TextViewHandle> _HandleList = new HashSet<TextViewHandle>();
	int _PresentationCount;

	public IDocumentView CreateWindow(bool attachForPresentation)
	{
		var handle = new TextViewHandle(this, !attachForPresentation);
		_HandleList.Add(handle);
		if (!attachForPresentation)
		{
			// The post-increment compares the old count, so only the step from 0 to 1 turns code
			// intelligence on; later handles just raise the count.
			if (_PresentationCount++ == 0 && _Aiff != null)
				_Aiff.ParticipateInCodeIntelligence(true);
		}
		return handle;
	}

	public void AttachContext(IDocumentSession context)
	{
		// Layout is the attached context cast to IEditorLayout, so an earlier context that is not
		// one does not block a second attach.
		if (Layout != null)
			throw new Exception("Source context already attached");

		_SourceContext = context;
		_Site.AttachSourceContext(context);
	}

	public void ApplyState(IWritableSource file)
	{
		// Saves with the encoding found when loading, falling back to the source's default when
		// none was detected.
		StreamExtensions.WriteAllBytes(file, (_DetectedEncoding ?? _TextSource.GetDefaultEncoding()).GetBytes(_Text.GetText()));
	}

	public ITextAdapter GetAdapter()
	{
		// The adapter is created on first request and reused after that.
		return _Adapter ?? (_Adapter = new TextEditorAdapter(this));
	}

	private void _Viewpoint_ChangedExternally(IExternalChangeWatcher sender, EmptyEventArgs e)
	{
		ReloadBasedOnExternalChanges();
	}

	class EditTransactionToken : IEditTransaction, ChangeSource, ITransactionTag
	{
	}

	class TextViewHandle : IDocumentView, IDisposable
	{
		TextDocumentView _Owner;
		public readonly bool exclusive;

		public TextViewHandle(TextDocumentView owner, bool exclusive)
		{
			_Owner = owner;
			this.exclusive = exclusive;
		}

		public IDocumentWindowBase Document => _Owner;

		public IDockableDocumentView Presenter { get; private set; }

		public void Attach(IDockableDocumentView presenter)
		{
			if (Presenter != null)
				throw new Exception("This handle already has a presenter attached");
			Presenter = presenter;
		}

		public void Dispose()
		{
			// When Remove returns false, a repeated Dispose skips the decrement. With two counted
			// handles the count goes from 2 to 1, then from 1 to 0, and only that last step turns
			// code intelligence off.
			if (_Owner._HandleList.Remove(this) && exclusive)
			{
				if (--_Owner._PresentationCount == 0 && _Owner._Aiff != null)
					_Owner._Aiff.ParticipateInCodeIntelligence(false);
			}
			// Once no handles of either kind remain, the whole view is disposed.
			if (_Owner._HandleList.Count == 0)
				_Owner.Dispose();
		}
	}

	class TextEditorAdapter : ITextAdapter, ChangeSource
	{
		TextDocumentView _Owner;

		public TextEditorAdapter(TextDocumentView owner)
		{
			_Owner = owner;
			// Buffer model changes are forwarded to Changed through a low-priority subscription.
			_Owner.Metadata.GetModel().Subscribe(new TypedEventHandler<DocumentModel, ModelChangedEventArgs>(Model_Changed), EventPriority.Low);
		}

		private void Model_Changed(DocumentModel model, ModelChangedEventArgs e)
		{
			Changed?.Invoke(e.Change.ToChangeInfo());
		}

		public DocumentInfo2 Document => _Owner.Document;

		public bool HasSharedHandles => _Owner.IsActive;

		public int LineCount => _Owner.Metadata.GetLineCount();

		public event Action<TextChangeInfo> Changed;

		public void ApplyChange(TextEdit edit)
		{
			// Edits go through with the adapter as the change source, not the transaction token,
			// so Text_Changed still reports them when they are undoable.
			_Owner.Metadata.ApplyTransformations(this, new TextEdit[] { edit });
		}

		public int GetLineLength(int line)
		{
			return _Owner.Metadata.GetLine(line).GetLength();
		}

		public string GetText(SourceRange range)
		{
			return TextExtractor.GetText(_Owner.Metadata, range);
		}
	}

	public class TextViewFactory : IViewFactory
	{
		ITextSource2 _TextSource;
		readonly ISourceContextFactory _ContextFactory;

		public Type ViewType => typeof(TextDocumentView);

		public TextViewFactory(ITextSource2 textSource, ISourceContextFactory contextFactory)
		{
			_TextSource = textSource;
			_ContextFactory = contextFactory;
		}

		public int ProbeDocument(ISourceView endpoint)
		{
			return 0;
		}

		public IDocumentView CreateView(ISourceView site, bool attachForPresentation)
		{
			return new TextDocumentView(site, _TextSource, _ContextFactory).CreateWindow(attachForPresentation);
		}
	}

	ITextAdapter _Adapter;
	TextBuffer _Text;
	IDocumentSession _SourceContext;
	System.Text.Encoding _DetectedEncoding;
	FocusState _FocusState;
	readonly IExternalChangeWatcher _Viewpoint;
	readonly ISourceView _Site;
	readonly ITextSource2 _TextSource;
	readonly IAifFileBuffer _Aiff;
}
