/*
 * Tracks, for one document view, which outline nodes belong to the AI edit session's request
 * context, and shows each one as a code annotation with a highlight and a description. Per-node
 * states live in NodeInfo, keyed by node lookup, so a state survives until an annotation item is
 * created for that node: CreateScopeItem reads the state, and ApplyState writes it back.
 * AttachToScopes and OnScopeItemChanged push the request's scopes in, and RefreshSelection marks
 * the primary editing scope Selected and restores the previously marked one. Items that have a
 * task but no sizes yet are queued, measured on a background task against a file snapshot, and
 * cached in ScopeMetrics by persistent id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.Core.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Tools;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using ObroVex.GUI.Models;
using ObroVex.Session;

internal class ContextScopeTracker : IAttachment, IDisposable
{
	/// <summary>
	/// Excluded nodes are outside the context, and Pending marks descendants reached by inclusion
	/// propagation. Selected is the primary editing scope, Included is full quoting and Outline is
	/// brief quoting.
	/// </summary>
	enum ScopeState
	{
		None = 0,
		Excluded = 1,
		Pending = 2,
		Selected = 3,
		Included = 4,
		Outline = 5,
	}

	/// <summary>
	/// A bit in node.Flags; when it is set, an inclusion change on the node recurses into its
	/// children.
	/// </summary>
	private const int ChildrenFollowParentFlag = 0x10000;
	/// <summary>
	/// The alternate kind is used only for Outline scopes in debugging sessions.
	/// </summary>
	private const AdvancedTextHighlightKind DefaultScopeHighlight = (AdvancedTextHighlightKind)10;
	private const AdvancedTextHighlightKind AlternateScopeHighlight = (AdvancedTextHighlightKind)11;
	private const CommonVectorGlyph IncludedGlyph = (CommonVectorGlyph)1;
	private const CommonVectorGlyph OutlineGlyph = (CommonVectorGlyph)2;
	private const CommonVectorGlyph SelectedGlyph = (CommonVectorGlyph)3;
	private const PortableKeyModifiers ShiftModifier = PortableKeyModifiers.Shift;

	private AiEditSession _controller;
	private readonly Action<ContextScopeTracker> _onDispose;
	public readonly IAttachmentTarget documentView;
	private ContextScopeItem _advFile;
	// The primary scope's node when it was marked Selected with no live item, and the state it held before.
	private RootedSemanticOutlineNode _advNode;
	private ScopeState _advNodeBaseState;
	private IRunningTask _sizeComputationTask;
	/// <summary>
	/// Holds only items that have a task and no sizes yet.
	/// </summary>
	private HashSet<ContextScopeItem> QueuedNodes = new HashSet<ContextScopeItem>();
	/// <summary>
	/// Sizes keyed by persistent node id, so an item without its own sizes, such as one created
	/// after the computation, can still show them.
	/// </summary>
	private Dictionary<string, AnnotationContent2.IContextSource> ScopeMetrics = new Dictionary<string, AnnotationContent2.IContextSource>();
	/// <summary>
	/// ApplyState removes an entry when the state becomes Excluded, but PropagateInclusion and
	/// RefreshSelection can store Excluded explicitly for nodes that have no item.
	/// </summary>
	private Dictionary<VisitableNodeReference, ScopeState> NodeInfo = new Dictionary<VisitableNodeReference, ScopeState>();

	public ContextScopeTracker(AiEditSession controller, IAttachmentTarget editor, Action<ContextScopeTracker> onDispose)
	{
		_controller = controller;
		documentView = editor;
		_onDispose = onDispose;
		// AttachToScopes runs second, so a request scope's state replaces a Selected mark that
		// RefreshSelection just put on the same node.
		RefreshSelection();
		AttachToScopes();
	}

	/// <summary>
	/// Only switches between Excluded and Pending, and a missing entry counts as Excluded. Each
	/// call re-reads the flag of its own node, so propagation goes down only through flagged nodes.
	/// For example, including a flagged node turns an Excluded child into Pending, while Selected,
	/// Included and Outline nodes keep their states.
	/// </summary>
	private void PropagateInclusion(RootedSemanticOutlineNode node, bool included)
	{
		if (node == null)
			return;

		bool recurse = ((int)node.Flags & ChildrenFollowParentFlag) != 0;
		var key = node.ToLookup();
		if (!NodeInfo.TryGetValue(key, out var current))
			current = ScopeState.Excluded;

		var newState = current;
		if (included && current == ScopeState.Excluded)
			newState = ScopeState.Pending;
		else if (!included && current == ScopeState.Pending)
			newState = ScopeState.Excluded;

		// When excluding, the walk stops at Selected or Included nodes, so their subtrees keep
		// their Pending marks.
		if (!included && (newState == ScopeState.Selected || newState == ScopeState.Included))
			recurse = false;

		// When no item resolves, the state goes to NodeInfo for CreateScopeItem to pick up later.
		var item = documentView.ResolveOutlineLink(node, false) as ContextScopeItem;
		if (item != null)
			item.State = newState;
		else
			NodeInfo[key] = newState;

		if (recurse)
		{
			foreach (var child in node.ChildNodes.AllNodes)
				PropagateInclusion(child, included);
		}
	}

	private void QueueSizeComputation(ContextScopeItem item, bool hasTask)
	{
		if (hasTask && item.IsUnset)
			QueuedNodes.Add(item);
		else
			QueuedNodes.Remove(item);

		// A null task makes the test true; while a computation runs, its completer restarts for
		// whatever is queued meanwhile.
		if (_sizeComputationTask?.IsCompleted != false)
			StartSizeComputation();
	}

	private void StartSizeComputation()
	{
		if (QueuedNodes.Count > 0)
		{
			var snapshot = _controller.host.WorkspaceServices.ProvideFileSnapshot(documentView.DocumentPath, true, default(DocumentPath));
			// Without a snapshot the queue is kept, so a later call retries.
			if (snapshot == null)
				return;

			// The queue is cleared before the task starts, so items queued while it runs start the
			// next round.
			var items = QueuedNodes.Where(i => i.IsUnset).ToArray();
			var documentPath = documentView.DocumentPath;
			QueuedNodes.Clear();
			var results = new List<KeyValuePair<string, AnnotationContent2.IContextSource>>();
			var mergingStrategy = _controller.GetMergingStrategy();

			// ComputeSizes also stores the sizes in each item from the background task. The
			// results list is filled there and read only in the completer.
			_sizeComputationTask = _controller.host.Services.RunBackgroundTaskWithInvokedCompleter<ContextScopeItem[]>(context =>
			{
				var file = new OutlineSourceFile(null, documentPath, snapshot, true, true, 0);
				using (var outlines = new SemanticOutlineSet(_controller.host, new[] { file }, null, ex => { }, mergingStrategy))
				{
					foreach (var item in items)
					{
						var sizes = item.ComputeSizes(outlines, documentPath);
						string id = item.GetPersistentId();
						if (id != null)
							results.Add(new KeyValuePair<string, AnnotationContent2.IContextSource>(id, sizes));
					}
				}
				return items;
			}, completed =>
			{
				// Entries that got sizes in the meantime are dropped before restarting.
				QueuedNodes.RemoveWhere(i => !i.IsUnset);
				foreach (var item in completed)
					item.UpdateDescription();
				foreach (var result in results)
					ScopeMetrics[result.Key] = result.Value;
				if (QueuedNodes.Count > 0)
					StartSizeComputation();
			}, OnSizeComputationFailed);
		}
	}

	/// <summary>
	/// Removes the Selected mark from the previous primary scope by restoring its saved BaseState
	/// (or, for a scope marked with no live item, the state saved with its node), then marks the
	/// current one if it lies in this document.
	/// </summary>
	public void RefreshSelection()
	{
		// Once the controller is disposed, nothing is marked or restored.
		if (_controller.IsDisposed)
			return;
		var editingtarget = _controller.RequestContext.SelectedEditingScope;
		if (_advFile != null)
		{
			_advFile.State = _advFile.BaseState;
			_advFile = null;
		}
		if (_advNode != null)
		{
			// An item created for the node since then started Selected and gets the saved state too.
			// A state set since then, such as AttachToScopes gives a scope of the request, is kept.
			var item = documentView.ResolveOutlineLink(_advNode, false) as ContextScopeItem;
			if (item?.State == ScopeState.Selected)
				item.State = _advNodeBaseState;
			else if (item == null && NodeInfo.GetOrDefault(_advNode.ToLookup()) == ScopeState.Selected)
				NodeInfo[_advNode.ToLookup()] = _advNodeBaseState;
			_advNode = null;
		}
		if (IsEditedDocument((editingtarget?.sourceReference?.RelativePath).GetValueOrDefault()))
		{
			var outline = _controller.RequestContext.SelectedEditingScope?.sourceReference;
			if (outline != null && outline.OutlineNode != null)
			{
				// Passing Selected through the State setter saves the item's BaseState; when no
				// item resolves, the node and its stored state (Excluded if none) are kept
				// instead.
				var l = documentView.ResolveOutlineLink(outline.OutlineNode, true) as ContextScopeItem;
				if (l != null)
				{
					l.State = ScopeState.Selected;
					_advFile = l;
				}
				else
				{
					_advNode = outline.OutlineNode;
					if (!NodeInfo.TryGetValue(_advNode.ToLookup(), out _advNodeBaseState))
						_advNodeBaseState = ScopeState.Excluded;
					NodeInfo[_advNode.ToLookup()] = ScopeState.Selected;
				}
			}
		}
		RefreshViews();
	}

	private bool IsEditedDocument(DocumentPath path)
	{
		return path == documentView.DocumentPath;
	}

	public void RefreshViews()
	{
		_advFile?.UpdateDescription();
		documentView.Refresh();
	}

	/// <summary>
	/// Widens a range to whole lines: (5,4)–(9,1) becomes (5,0)–(9,int.MaxValue).
	/// </summary>
	private static SourceRange GetBracelessRange(SourceRange a)
	{
		return new SourceRange(new SourceCoordinates(a.InclusiveStart.Line, 0),
			new SourceCoordinates(a.ExclusiveEnd.Line, int.MaxValue));
	}

	/// <summary>
	/// Only hands the tracker to the callback; items and their highlights are not disposed here.
	/// </summary>
	public void Dispose()
	{
		_onDispose?.Invoke(this);
	}

	public void OnScopeItemChanged(AuxiliaryScopeItem element, JobState change)
	{
		// The default JobState means a resync of every scope of the request.
		if (change == default(JobState))
		{
			AttachToScopes();
			return;
		}

		if (element is AuxiliaryScopeItem.SemanticScope co)
		{
			var node = co.OutlineItem;
			if (node != null)
			{
				var item = documentView.ResolveOutlineLink(node, true) as ContextScopeItem;
				if (item != null)
				{
					// Running or Failed clears the scope, which sets Excluded; any other state
					// applies the scope's quoting. There is no NodeInfo fallback here when no item
					// resolves.
					if (change == JobState.Running || change == JobState.Failed)
					{
						item.SetScopeItem(null);
						return;
					}
					item.SetScopeItem(co);
				}
			}
		}
	}

	/// <summary>
	/// Only semantic scopes whose document is this view's document are applied.
	/// </summary>
	private void AttachToScopes()
	{
		foreach (var scope in _controller.RequestContext.AuxiliaryScopes)
		{
			if (scope is AuxiliaryScopeItem.SemanticScope co)
			{
				var node = co.OutlineItem;
				if (node != null && IsEditedDocument(co.Document))
				{
					var item = documentView.ResolveOutlineLink(node, true) as ContextScopeItem;
					if (item != null)
						item.SetScopeItem(co);
					else
						NodeInfo[node.ToLookup()] = ContextScopeItem.StateFromItem(co);
				}
			}
		}
	}

	/// <summary>
	/// The document's outline was rebuilt: the scopes of the request are attached to the new
	/// nodes, and the selected editing scope is marked again.
	/// </summary>
	public void Invalidate()
	{
		AttachToScopes();
		RefreshSelection();
	}

	/// <summary>
	/// A new item starts in the stored state; ApplyState then re-creates its highlight and writes
	/// NodeInfo again.
	/// </summary>
	public ICodeAnnotation CreateScopeItem(RootedSemanticOutlineNode node)
	{
		if (!NodeInfo.TryGetValue(node.ToLookup(), out var state))
			state = ScopeState.Excluded;
		return new ContextScopeItem(this, node, state);
	}

	public void ReapplyActiveStates()
	{
		// Iterates over a copy, because resolving with true can create items whose ApplyState
		// writes NodeInfo during the loop.
		foreach (var pair in NodeInfo.ToArray())
		{
			if (pair.Value == ScopeState.Included || pair.Value == ScopeState.Outline || pair.Value == ScopeState.Selected)
			{
				var node = documentView.GetOutlineNode(pair.Key);
				documentView.ResolveOutlineLink(node, true);
			}
		}
	}

	private void OnSizeComputationFailed(Exception ex)
	{
		ErrorReporter.ReportException(_controller.host, ex, "failed to compute context size");
	}

	private class ContextScopeItem : ICodeAnnotation, IDisposable
	{
		private ContextScopeTracker _owner;
		private IDisposable _highlight;
		public readonly RootedSemanticOutlineNode Node;
		private AnnotationContent2 _description;
		private ScopeState _baseState;
		private ScopeState _state;
		private bool _isIncluded;
		/// <summary>
		/// A non-null task is used for popups and queues a size computation.
		/// </summary>
		private IAnnotationLinkOwner _task;
		private AnnotationContent2.IContextSource _sizes;
		private CodeMergingStrategy _mergingStrategy;

		public bool IsUnset => _sizes == null;

		public bool IsLocked => false;

		public bool HasHighlight => _highlight != null;

		public bool NeedsRebuild() => HasHighlight;

		public AnnotationContent2 Description
		{
			get => _description;
			set
			{
				_description = value;
				DescriptionChanged?.Invoke(this, value);
			}
		}

		public event ValueChangedHandler<ICodeAnnotation, AnnotationContent2> DescriptionChanged;

		internal ItemsEventArgs CreateContextAction()
		{
			return new ItemsEventArgs(new ContextSettingsViewModel(_owner._controller.host, _owner._controller, DisplayName), default(ItemsEventFlags));
		}

		private void AddToContext(ReferencedNodeQuotingMode mode)
		{
			_owner._controller.RequestContext.AddScopeFromReference(new DocumentContextItem(_owner.documentView.DocumentPath, Node), mode);
		}

		public ContextScopeItem(ContextScopeTracker owner, RootedSemanticOutlineNode node, ScopeState state)
		{
			_owner = owner;
			Node = node;
			ApplyState(state);
			_mergingStrategy = _owner._controller.GetMergingStrategy();
		}

		public override string ToString()
		{
			return Node.ToString();
		}

		/// <summary>
		/// The state held before the item became Selected, which RefreshSelection restores.
		/// </summary>
		public ScopeState BaseState
		{
			get => _baseState;
			private set => _baseState = value;
		}

		/// <summary>
		/// Entering Selected from any other state records BaseState; leaving Selected restores
		/// nothing by itself.
		/// </summary>
		public ScopeState State
		{
			get => _state;
			set
			{
				if (_state == value)
					return;
				if (_state != ScopeState.Selected && value == ScopeState.Selected)
					BaseState = _state;
				ApplyState(value);
			}
		}

		public bool IsIncluded
		{
			get => _isIncluded;
			set
			{
				if (_isIncluded == value)
					return;
				_isIncluded = value;
				_owner.PropagateInclusion(Node, value);
			}
		}

		public IAnnotationLinkOwner Task
		{
			get => _task;
			set
			{
				if (_task == value)
					return;
				_task = value;
				_owner.QueueSizeComputation(this, value != null);
			}
		}

		public string GetPersistentId()
		{
			return Node.GetPersistentIDForNonCriticalTasks();
		}

		/// <summary>
		/// NodeInfo is written before IsIncluded changes, so PropagateInclusion sees this node's
		/// new state and leaves it alone while it walks the children.
		/// </summary>
		private void ApplyState(ScopeState state)
		{
			_state = state;
			if (state == ScopeState.Excluded)
				_owner.NodeInfo.Remove(Node.ToLookup());
			else
				_owner.NodeInfo[Node.ToLookup()] = state;

			DisposeHelper.Dispose(ref _highlight);
			bool isDebugging = _owner._controller.SessionKind == SavedAISession.SavedAISessionKind.Debugging;

			if (state == ScopeState.Selected || state == ScopeState.Outline || state == ScopeState.Included)
			{
				SourceRange range = Node.EntireRange;
				if (range.IsValid)
				{
					bool useAlternateHighlight = state == ScopeState.Outline && isDebugging;
					_highlight = _owner.documentView.CreateHighlight(GetBracelessRange(range), useAlternateHighlight ? AlternateScopeHighlight : DefaultScopeHighlight, default(HighlightMode));
				}
			}

			// Only Included and Selected count as included; changing this propagates to flagged
			// children.
			IsIncluded = state == ScopeState.Included || state == ScopeState.Selected;
			UpdateDescription();
		}

		public void Dispose()
		{
			DisposeHelper.Dispose(ref _highlight);
		}

		public string DisplayName => Node.Name.PrimaryName;

		public void SetScopeItem(AuxiliaryScopeItem.SemanticScope item)
		{
			State = StateFromItem(item);
		}

		/// <summary>
		/// Null gives Excluded, Full quoting gives Included and any other quoting, such as Brief,
		/// gives Outline.
		/// </summary>
		public static ScopeState StateFromItem(AuxiliaryScopeItem.SemanticScope item)
		{
			if (item == null)
				return ScopeState.Excluded;
			if (item.QuotingMode is ReferencedNodeQuotingMode.Full)
				return ScopeState.Included;
			return ScopeState.Outline;
		}

		public void UpdateDescription()
		{
			// Falls back to the sizes cached in ScopeMetrics under the persistent id.
			var sizes = _sizes;
			if (sizes == null)
			{
				string id = GetPersistentId();
				if (id != null)
					_owner.ScopeMetrics.TryGetValue(id, out sizes);
			}

			if (State == ScopeState.Selected)
			{
				Description = new AnnotationContent2.NamedCommand2(_owner._controller.RequestContext.PrimaryScopeAnnotationText, SelectedGlyph);
				return;
			}

			if (State == ScopeState.Outline)
			{
				string text = "Outline in the context window";
				if (sizes?.IsKnown() == true)
					text = text + " (" + sizes.FormatBriefSize() + ")";
				Description = new AnnotationContent2.NamedCommand2(text, OutlineGlyph);
				return;
			}

			if (State == ScopeState.Included)
			{
				string text = "Included in the context window";
				if (sizes?.IsKnown() == true)
					text = text + " (" + sizes.FormatFullSize() + ")";
				Description = new AnnotationContent2.NamedCommand2(text, IncludedGlyph);
				return;
			}

			if (State == ScopeState.Excluded)
			{
				Description = sizes ?? new AnnotationContent2.IContextSource(0, 0);
				return;
			}

			// Pending and None states get no description.
			Description = null;
		}

		public AnnotationContent2.IContextSource ComputeSizes(SemanticOutlineSet outlines, DocumentPath path)
		{
			// Full size is passed first and brief size second, matching FormatFullSize and
			// FormatBriefSize in UpdateDescription.
			var sizes = new AnnotationContent2.IContextSource(MeasureSnippets(outlines, path, new ReferencedNodeQuotingMode.Full()), MeasureSnippets(outlines, path, new ReferencedNodeQuotingMode.Brief()));
			_sizes = sizes;
			return sizes;
		}

		internal int MeasureSnippets(SemanticOutlineSet outlines, DocumentPath path, ReferencedNodeQuotingMode mode)
		{
			PersistentScope scope = new DocumentContextItem(path, Node).ToPersistentScope(mode, 0);
			CodeEdit[] edits = outlines.MergeEdits(_mergingStrategy, new[] { scope }).Edits;
			if (edits.IsNullOrEmpty())
				throw new Exception("Could not compute any snippets");

			// Sums the line lengths of the first merged edit, counting a null line as 2: the lines
			// "ab", null and "cde" give 2+2+3=7.
			return edits[0].Lines.EnsureNotNull().Sum(line => line?.Length ?? 2);
		}

		public void HandleClick(ActivationKind kind, PortableKeyModifiers modifiers)
		{
			// A Selected scope opens the context settings popup instead.
			if (State == ScopeState.Selected)
			{
				Task?.ShowPopup(default(ActivationKind), CreateContextAction());
				return;
			}

			var requestContext = _owner._controller.RequestContext;
			if (State != ScopeState.Excluded)
			{
				// Starts as "Shift held". For Outline and Included the meaning flips: Shift-click
				// removes the scope, and a plain click opens the mode popup. For Pending, only
				// Shift-click reaches the popup.
				bool showPopup = (modifiers & ShiftModifier) != 0;
				if (State == ScopeState.Outline || State == ScopeState.Included)
				{
					if (showPopup)
					{
						showPopup = false;
						var existing = requestContext.FindScopeItem(new ResolvedReference2(_owner.documentView.DocumentPath, Node.ToLookup()));
						if (existing != null)
							requestContext.RemoveScope(existing);
					}
					else
						showPopup = true;
				}

				if (showPopup)
				{
					var scopeItem = requestContext.FindScopeItem(new ResolvedReference2(_owner.documentView.DocumentPath, Node.ToLookup()));
					Task?.ShowPopup(default(ActivationKind), new ItemsEventArgs(new ScopeItemViewModel(scopeItem), default(ItemsEventFlags)));
					return;
				}
			}
			else
			{
				if (kind == ActivationKind.AddBrief)
				{
					AddToContext(new ReferencedNodeQuotingMode.Brief());
					return;
				}

				if (kind == ActivationKind.AddFull)
				{
					AddToContext(new ReferencedNodeQuotingMode.Full());
					return;
				}

				// Any other activation adds full contents, then opens the mode popup for the new
				// scope when the request can find it.
				AddToContext(new ReferencedNodeQuotingMode.Full());
				var added = requestContext.FindScopeItem(new ResolvedReference2(_owner.documentView.DocumentPath, Node.ToLookup()));
				if (added != null)
					Task?.ShowPopup(default(ActivationKind), new ItemsEventArgs(new ScopeItemViewModel(added), default(ItemsEventFlags)));
			}
		}
	}
}
