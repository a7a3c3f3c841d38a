/*
 * Connects AI session providers to open editor documents. Each provider registration gets a
 * numbered slot, and each attached document gets a `DocumentOutlineAugmenter` that asks every
 * provider's factory for an attachment bound to that slot. Registration and attachment cross-link
 * in both orders: a new registration attaches to every existing augmenter, and a new augmenter
 * attaches every existing registration. The augmenter walks the document's semantic outline, tags
 * lines with `SemanticOutlineAnnotation`s, rebuilds them on outline updates, and returns the
 * slots' attachments as code links. `AugmenterSlot` is the target handed to an attachment; it
 * offers highlights, navigation bars, refresh and outline-node resolution.
 */
using System;
using System.Collections.Generic;
using Dravidor.Core.Collections;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Tools;

public class OutlineAugmenterHost : DocumentHostBase, AugmentationRegistry
{
	private readonly MainController _controller;

	public AnnotationFactories ElementSources => _elementSources;

	/// <summary>
	/// List positions are slot ids. Null entries are freed slots that `Register` reuses.
	/// </summary>
	private List<AugmenterRegistration> _registrations = new List<AugmenterRegistration>();
	/// <summary>
	/// Filled by `AttachDocument`; each augmenter removes itself in its `Dispose`.
	/// </summary>
	private HashSet<DocumentOutlineAugmenter> _augmenters = new HashSet<DocumentOutlineAugmenter>();
	private ElementSourceRegistry _elementSources = new ElementSourceRegistry();

	public OutlineAugmenterHost(SystematicScope scope, MainController controller)
		: base(scope)
	{
		_controller = controller;
	}

	public IDisposable Register(IAiSessionHost provider)
	{
		// The id becomes the first null index, or else `Count`. Example: [r0, null, r2] gives id
		// 1, while [r0, r1] gives id 2 and appends.
		var id = _registrations.Count;
		AugmenterRegistration newRegistration = null;

		for (int i = 0; i < _registrations.Count; i++)
		{
			if (_registrations[i] == null)
			{
				id = i;
				break;
			}
		}

		// The constructor attaches the registration to every existing augmenter before it is
		// stored in the list.
		newRegistration = new AugmenterRegistration(this, provider, id);
		if (id == _registrations.Count)
			_registrations.Add(newRegistration);
		else
			_registrations[id] = newRegistration;

		return newRegistration;
	}

	public IDisposable AttachDocument(DocumentPresenter document, AdvancedEditorPresenter presenter)
	{
		var augmenter = new DocumentOutlineAugmenter(this, document, presenter);
		_augmenters.Add(augmenter);
		return augmenter;
	}

	class AugmenterRegistration : IDisposable
	{
		private OutlineAugmenterHost _host;
		public readonly IAiSessionHost provider;
		public readonly int slotIndex;

		public AugmenterRegistration(OutlineAugmenterHost host, IAiSessionHost provider, int slotIndex)
		{
			_host = host;
			this.provider = provider;
			this.slotIndex = slotIndex;

			foreach (var a in host._augmenters)
				a.AttachRegistration(this);
		}

		public void Dispose()
		{
			// The entry is set to null rather than removed, so other registrations keep their
			// indices; the next `Register` reuses it.
			_host._registrations[slotIndex] = null;
			foreach (var a in _host._augmenters)
				a.DetachRegistration(this);
		}
	}

	class DocumentOutlineAugmenter : IDisposable, SemanticOutlineAnnotation.IOutlineLinkProvider
	{
		private OutlineAugmenterHost _host;
		private DocumentPresenter _presenter;
		private AdvancedEditorPresenter _editorPresenter;
		private readonly SemanticOutline2 _outline;
		private EditSession _editSession;
		private CodeAnnotationLabel.ElementSource _annotationLabelElementSource;
		private bool _initialized;
		/// <summary>
		/// Indexed by registration `slotIndex`, so one index identifies the same provider in every
		/// document.
		/// </summary>
		private CompactArray<AugmenterSlot> _slots = new CompactArray<AugmenterSlot>(4, 4, 3);
		private List<SemanticOutlineAnnotation> _annotations = new List<SemanticOutlineAnnotation>();

		public DocumentOutlineAugmenter(OutlineAugmenterHost host, DocumentPresenter presenter, AdvancedEditorPresenter editorPresenter)
		{
			_host = host;
			_presenter = presenter;
			_editorPresenter = editorPresenter;
			// Null when the document model is not an `IContextHost`; several paths use `?.` to
			// tolerate that.
			_outline = (presenter.DocumentModel as IContextHost)?.Context3;
			foreach (var r in host._registrations.WhereNotNull())
				AttachRegistration(r);
		}

		/// <summary>
		/// The default of -1 is passed to each annotation's `UpdateLinks` before the whole editor
		/// view is invalidated.
		/// </summary>
		private void InvalidateEverything(int changedSlot = -1)
		{
			foreach (var a in _annotations)
				a.UpdateLinks(changedSlot);
			_editorPresenter.InvalidateEverything();
		}

		/// <summary>
		/// The first call subscribes to outline updates and scans the current nodes; later calls
		/// only invalidate. Because this is reached from `AttachRegistration`, the outline is not
		/// scanned until a provider attaches.
		/// </summary>
		void EnsureInitialized()
		{
			if (_initialized)
			{
				InvalidateEverything();
				return;
			}

			_initialized = true;
			_outline?.GetUpdateEvent().Subscribe(OnOutlineUpdated, EventPriority.High);
			var nodes = _outline?.GetCurrentNodes();
			if (nodes != null)
				ScanOutline(nodes);
		}

		private void OnOutlineUpdated(SemanticOutline2 outline, OutlineUpdatedArgs args)
		{
			// Annotations are rebuilt from scratch, old ones disposed first, and then each slot's
			// attachment is told to invalidate.
			DisposeHelper.DisposeAll(_annotations);
			_annotations.Clear();
			ScanOutline(args.Nodes);

			foreach (var s in _slots)
				s?.Augmenter?.Invalidate();
		}

		void ScanOutline(PresentableSemanticOutlineNode[] outline)
		{
			// An exception stops the scan at the failing node and is reported to the host instead
			// of propagating to the caller or the update event.
			try
			{
				foreach (var n in outline.EnsureNotNull())
				{
					ScanOutline(n);
				}
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(_host, ex, "failed to process updated outline");
			}
		}

		void ScanOutline(PresentableSemanticOutlineNode node)
		{
			// A deleted node is skipped together with its whole subtree.
			if (node.DiffState == DiffTextKind.Deleted)
				return;
			var f = node.InnerNode.Flags;
			if (((int)f & 0xC000) != 0)
				CreateAnnotation(node.InnerNode);

			// Annotating a node and descending into its children are tested by separate flag bits,
			// so either can happen without the other.
			if (((int)f & 0x10000) != 0)
				foreach (var c in node.GetChildren())
					ScanOutline(c);
		}

		SemanticOutlineAnnotation CreateAnnotation(RootedSemanticOutlineNode outlineNode)
		{
			var sc = outlineNode.PrimaryLocation;
			// Only the line of the primary location is used: the column is forced to 0 and the
			// position is mapped through the outline. An invalid result yields null and no
			// annotation.
			var s = new SourceCoordinates(sc.Line, 0);
			s = _outline.MapCoordinates(s, CoordinateMapper2.CoordinateMode.Default);
			if (s.Valid)
			{
				var a = new SemanticOutlineAnnotation(this, outlineNode);
				// The back-reference lets `ResolveOutlineLink` find the annotation from the node
				// later.
				outlineNode.AttachedAnnotation = a;
				_annotations.Add(a);

				// The edit session and the label element source are created lazily, once, on the
				// first successful annotation.
				if (_editSession == null)
				{
					EnsureAnnotationLabelElementSourceInitialized();
					_editSession = _presenter.Pane.CreateEditSession();
				}

				_editSession.AddTag(s.Line, a);
				return a;
			}
			else
				return null;
		}

		private void EnsureAnnotationLabelElementSourceInitialized()
		{
			if (_annotationLabelElementSource == null)
			{
				_annotationLabelElementSource = new CodeAnnotationLabel.ElementSource(_host._elementSources);
				_editorPresenter.AddCustomElementSource(_annotationLabelElementSource);
			}
		}

		/// <summary>
		/// Teardown order: remove the label source, unsubscribe, dispose the session, annotations
		/// and slots (whose `Dispose` handles their attachments), then leave the host's set.
		/// </summary>
		public void Dispose()
		{
			if (_annotationLabelElementSource != null)
			{
				_editorPresenter.RemoveCustomElementSource(_annotationLabelElementSource);
				_annotationLabelElementSource = null;
			}
			_outline?.GetUpdateEvent().Unsubscribe(OnOutlineUpdated);
			DisposeHelper.Dispose(ref _editSession);
			DisposeHelper.DisposeAll(_annotations);
			_annotations.Clear();
			DisposeHelper.DisposeAll(_slots);
			_slots.ClearPreservingInternalBuffer();

			_host._augmenters.Remove(this);
		}

		public void AttachRegistration(AugmenterRegistration registration)
		{
			try
			{
				// The slot takes the registration's index and is stored only when the factory
				// returns an attachment.
				var slot = new AugmenterSlot(this, registration.slotIndex);
				var augmenter = ((IAttachmentFactory<IAttachmentTarget, IAttachment>)registration.provider).CreateAttachment(slot);
				if (augmenter != null)
				{
					slot.SetAugmenter(augmenter);
					_slots.ProvideSlot(registration.slotIndex) = slot;
				}

				EnsureInitialized();
				augmenter.Invalidate();
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(_host, ex, "failed to create a document augmenter");
			}
		}

		public void DetachRegistration(AugmenterRegistration registration)
		{
			// `TryGet` is used because the index may lie beyond the current, possibly trimmed,
			// length.
			var slot = _slots.TryGet(registration.slotIndex);
			if (slot != null)
			{
				slot.Dispose();
				_slots[registration.slotIndex] = null;

				// Trailing empty slots are trimmed. Example: [a, null, c] with c detached becomes
				// [a, null, null]; the loop finds a at length 1 and resizes to 1. If every slot is
				// empty, no resize happens.
				for (int length = _slots.Length; length > 0; length--)
				{
					if (_slots[length - 1] != null)
					{
						if (length < _slots.Length)
							_slots.Resize(length);
						break;
					}
				}

				// The freed index is passed to each annotation's `UpdateLinks`.
				InvalidateEverything(registration.slotIndex);
			}
		}

		public IAttachment[] GetCodeLinks()
		{
			// Empty slots give null entries, so positions in the result match slot indices.
			return _slots.ArraySelect(s => s?.Augmenter);
		}

		class AugmenterSlot : IDisposable, IAttachmentTarget
		{
			private IAttachment _augmenter;
			private readonly DocumentOutlineAugmenter _owner;
			private TextHighlightSet _highlights;
			private HighlightElementSource _highlightElementSource;
			public readonly int slotIndex;

			public IAttachment Augmenter
			{
				get { return _augmenter; }
				private set { _augmenter = value; }
			}

			public AugmenterSlot(DocumentOutlineAugmenter owner, int slotIndex)
			{
				_owner = owner;
				this.slotIndex = slotIndex;
			}

			public DocumentPath DocumentPath => _owner._presenter.DocumentObject.FullPath;

			/// <summary>
			/// Activity-mode ranges are first mapped through outline coordinates, and an invalid
			/// mapped range returns null with no highlight; other modes use the range as given.
			/// </summary>
			public IDisposable CreateHighlight(SourceRange range, AdvancedTextHighlightKind kind, HighlightMode mode)
			{
				if (mode == HighlightMode.Activity)
				{
					var start = _owner._outline.MapCoordinates(range.InclusiveStart, CoordinateMapper2.CoordinateMode.Default);
					var end = _owner._outline.MapCoordinates(range.ExclusiveEnd, CoordinateMapper2.CoordinateMode.Default);
					range = new SourceRange(start, end);
					if (!range.IsValid)
						return null;
				}

				// The highlight set and its element source are created on the first highlight; any
				// later change to the set redraws the editor.
				if (_highlights == null)
				{
					_highlights = new TextHighlightSet(_owner._presenter.Pane);
					_highlightElementSource = new HighlightElementSource(_owner._host._controller.advancedHighlightKind, _highlights);
					_owner._editorPresenter.AddCustomElementSource(_highlightElementSource);
					_highlights.Changed += OnHighlightsChanged;
				}

				return _highlights.AddHighlight(range, kind);
			}

			public IDisposable CreateNavigationBar(INavigationBarAttachment attachment)
			{
				return _owner._presenter.AddNavigationBarAttachment(attachment);
			}

			public void Refresh()
			{
				_owner.InvalidateEverything(slotIndex);
			}

			public ICodeAnnotation ResolveOutlineLink(RootedSemanticOutlineNode node, bool createIfNecessary)
			{
				// `ResolveNode` can replace the node through `ref` or null it out.
				_owner._outline?.ResolveNode(ref node);
				if (node == null)
					return null;

				// Creation can still fail when the node's line does not map, in which case the
				// type check below returns null.
				if (node.AttachedAnnotation == null & createIfNecessary)
					_owner.CreateAnnotation(node);

				if (node.AttachedAnnotation is SemanticOutlineAnnotation annotation)
					return annotation.GetAnnotation(slotIndex, createIfNecessary);
				else
					return null;
			}

			public void Dispose()
			{
				((IDisposable)Augmenter)?.Dispose();
				// The highlight element source is removed from the editor, but the highlight set
				// itself is left as is.
				if (_highlightElementSource != null)
				{
					_owner._editorPresenter.RemoveCustomElementSource(_highlightElementSource);
					_highlightElementSource = null;
				}
			}

			internal void SetAugmenter(IAttachment augmenter)
			{
				// An attachment can be set only once per slot.
				if (Augmenter != null)
					throw new Exception("Augmenter is already attached");
				Augmenter = augmenter;
			}

			public RootedSemanticOutlineNode GetOutlineNode(VisitableNodeReference reference)
			{
				return _owner._outline.FindNode(reference);
			}

			private void OnHighlightsChanged(object sender, EventArgs e)
			{
				_owner._editorPresenter.InvalidateEverything();
			}
		}
	}
}
