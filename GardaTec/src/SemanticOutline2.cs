using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.Languages;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Parsing.SemanticOutline;

/// <summary>
/// The semantic outline of a source document, built from the outline its parser hands in with
/// each parse: the nodes the outline views show, which of them differ from the text before an
/// AI edit under review, which node holds the caret, which nodes the user expanded, and the
/// mapping of the parse's coordinates to the text as it is now.
/// </summary>
public class SemanticOutline2 : IDisposable
{
	readonly IEditorSelection _Editor;
	readonly DocumentInfo2 _Document;
	readonly CollapsibleRegionStore _Folding;
	readonly List<(TypedEventHandler<SemanticOutline2, OutlineUpdatedArgs> handler, EventPriority priority)> _UpdateHandlers = new List<(TypedEventHandler<SemanticOutline2, OutlineUpdatedArgs>, EventPriority)>();
	readonly Dictionary<string, bool> _ExpandedStates = new Dictionary<string, bool>();
	WrappedSemanticOutline _Outline;
	int _OutlineVersion = -1;
	CoordinateMapper _Mapper;
	PresentableSemanticOutlineNode[] _Nodes = Array.Empty<PresentableSemanticOutlineNode>();
	PresentableSemanticOutlineNode _SelectedNode;
	IOutlineHost _Host;
	bool _GenerateTopLevelNodes;
	HashSet<string> _ChangedNodes;
	ChangeReviewModel _ReviewModel;
	ReferenceHighlightResult _References;

	public SemanticOutline2(IEditorSelection editor, DocumentInfo2 document, CollapsibleRegionStore folding, PreferenceStore<SemanticOutlinePreferences> preferences)
	{
		_Editor = editor;
		_Document = document;
		_Folding = folding;
		Preferences = preferences;
		if (_Editor != null)
			_Editor.CoordinatesChanged += OnCaretMoved;
	}

	public PreferenceStore<SemanticOutlinePreferences> Preferences { get; }

	/// <summary>The top-level nodes of the last outline.</summary>
	public PresentableSemanticOutlineNode[] Nodes => _Nodes;
	public PresentableSemanticOutlineNode[] GetCurrentNodes() => _Nodes;
	public IEnumerable<PresentableSemanticOutlineNode> GetRootNodes() => _Nodes;

	/// <summary>The rooted nodes at the top of the last outline.</summary>
	public RootedSemanticOutlineNode[] GetTopLevelNodes() => _Outline?.TopLevelNodes.AllNodes ?? Array.Empty<RootedSemanticOutlineNode>();

	public PresentableSemanticOutlineNode SelectedNode => _SelectedNode;

	/// <summary>The outline of the text at <paramref name="editVersion"/>, when the last parse was of that version.</summary>
	public WrappedSemanticOutline GetOutline(int editVersion) => _OutlineVersion == editVersion ? _Outline : null;

	/// <summary>Parses ask for the outline only while somebody shows it.</summary>
	public bool IsOutlineRequested() => _Host != null || _UpdateHandlers.Count > 0 || _GenerateTopLevelNodes || Changed != null;

	event EventHandler Changed;
	event EventHandler<SelectionChangedArgs<PresentableSemanticOutlineNode, IOutlineSelectionSource>> SelectionChanged;
	readonly ChangeHandlers _TopLevelNodesChanged = new ChangeHandlers();

	public void SubscribeChanged(EventHandler handler) => Changed += handler;
	public void SubscribeSelectionChanged(EventHandler<SelectionChangedArgs<PresentableSemanticOutlineNode, IOutlineSelectionSource>> handler) => SelectionChanged += handler;
	public void UnsubscribeSelectionChanged(EventHandler<SelectionChangedArgs<PresentableSemanticOutlineNode, IOutlineSelectionSource>> handler) => SelectionChanged -= handler;

	/// <summary>The subscriptions to the rebuilds of the outline; high priority handlers are called first.</summary>
	public UpdateEvent GetUpdateEvent() => new UpdateEvent(this);
	public ChangeHandlers GetTopLevelNodesChanged() => _TopLevelNodesChanged;

	public void SetGenerateTopLevelNodes(bool generate) => _GenerateTopLevelNodes = generate;

	/// <summary>The view that shows the outline; it is told when the nodes change.</summary>
	public void SetHost(IOutlineHost host) => _Host = host;

	/// <summary>
	/// Takes the outline of a new parse. The parse ran on the text as it was when it started:
	/// <paramref name="mapper"/> maps its coordinates to the text now. Generations older than the
	/// last one taken are dropped.
	/// </summary>
	public void Update(IReconstructedSemanticOutline outline, CoordinateMapper mapper, int generation)
	{
		if (generation < _OutlineVersion)
			return;
		_Outline = WrappedSemanticOutline.Wrap(outline);
		_OutlineVersion = generation;
		_Mapper = mapper;
		RebuildNodes();
	}

	void RebuildNodes()
	{
		_Nodes = _Outline.TopLevelNodes.AllNodes.Select(n => new PresentableSemanticOutlineNode(n, null, x => x.Icon)).ToArray();
		foreach (var node in AllNodes(_Nodes))
		{
			if (_ChangedNodes != null && !_ChangedNodes.Contains(node.InnerNode.GetPersistentIDForNonCriticalTasks()))
				node.DiffState = DiffTextKind.Unchanged;
			else if (_ChangedNodes != null)
				node.DiffState = DiffTextKind.Modified;
			if (_ExpandedStates.TryGetValue(node.InnerNode.GetPersistentIDForNonCriticalTasks(), out bool expanded))
				node.SetIsExpandedFromGUIThread(expanded, default(ExpandSource));
		}

		if (_Host != null)
			_Host.OnNodesChanged();
		var args = new OutlineUpdatedArgs(_Nodes);
		foreach (var (handler, priority) in _UpdateHandlers.OrderBy(h => h.priority).ToArray())
			handler(this, args);
		if (_GenerateTopLevelNodes)
			_TopLevelNodesChanged.Raise(this, args);
		Changed?.Invoke(this, EventArgs.Empty);
	}

	static IEnumerable<PresentableSemanticOutlineNode> AllNodes(IEnumerable<PresentableSemanticOutlineNode> nodes)
	{
		foreach (var node in nodes)
		{
			yield return node;
			foreach (var child in AllNodes(node.ChildrenIfCanRecurse))
				yield return child;
		}
	}

	/// <summary>Selects the node that holds the caret, whenever the caret moves.</summary>
	void OnCaretMoved(SourceCoordinates caret)
	{
		var innermost = _Outline?.LocateInnermostCoveringNode(MapCoordinates(caret, CoordinateMapper.CoordinateMode.Nearest, false));
		var node = innermost == null ? null : AllNodes(_Nodes).FirstOrDefault(n => n.InnerNode == innermost);
		if (node != null && node != _SelectedNode)
			SelectNode(node, null);
	}

	/// <summary>Selects a node; the views that did not select it themselves follow.</summary>
	public void SelectNode(PresentableSemanticOutlineNode node, IOutlineSelectionSource origin)
	{
		var old = _SelectedNode;
		_SelectedNode = node;
		SelectionChanged?.Invoke(this, new SelectionChangedArgs<PresentableSemanticOutlineNode, IOutlineSelectionSource>(old, node, origin));
	}

	/// <summary>Maps a position of the last parse to the text now (or back).</summary>
	public SourceCoordinates MapCoordinates(SourceCoordinates position, CoordinateMapper.CoordinateMode mode, bool toParseTime = false)
	{
		if (_Mapper == null)
			return position;
		_Mapper.Translate(ref position, !toParseTime, mode);
		return position;
	}

	/// <summary>The node of the last outline that a reference names.</summary>
	public RootedSemanticOutlineNode FindNode(VisitableNodeReference reference) => _Outline?.LookupNode(reference);

	/// <summary>Replaces a node of an earlier outline with its counterpart in the last one, or null when it is gone.</summary>
	public void ResolveNode(ref RootedSemanticOutlineNode node)
	{
		if (node == null || _Outline == null)
			return;
		node = _Outline.LookupNode(node.ToLookup());
	}

	/// <summary>The node as an item the AI context windows take (dropped onto them).</summary>
	public DocumentContextItem LocateNode(RootedSemanticOutlineNode node) => node == null ? null : new DocumentContextItem(_Document?.FullPath ?? default(DocumentPath), node);

	// The review of AI edits: the nodes the edit changed are marked until the review ends.
	public bool IsReviewEnabled { get; set; } = true;

	public void SetReviewModel(ChangeReviewModel model) => _ReviewModel = model;

	/// <summary>Marks the nodes an edit changed; disposing the result ends the marking.</summary>
	public IDisposable ShowChanges(ChangeSet changes, RootedSemanticOutlineNode[] changedNodes)
	{
		if (!IsReviewEnabled)
			return null;
		_ChangedNodes = new HashSet<string>((changedNodes ?? Array.Empty<RootedSemanticOutlineNode>()).Select(n => n.GetPersistentIDForNonCriticalTasks()));
		if (_Outline != null)
			RebuildNodes();
		return new DisposeHelper(() =>
		{
			_ChangedNodes = null;
			if (_Outline != null)
				RebuildNodes();
		});
	}

	public bool HasChanges() => AllNodes(_Nodes).Any(n => n.DiffState != DiffTextKind.Unchanged);

	/// <summary>Moves the editor's caret to a position of the last parse (mapped to the text as it is now).</summary>
	public void Navigate(SourceCoordinates parsedPosition)
	{
		if (_Editor == null || !parsedPosition.Valid)
			return;
		var position = MapCoordinates(parsedPosition, CoordinateMapper.CoordinateMode.Nearest);
		if (position.Valid)
			_Editor.SetCaret(position);
	}

	/// <summary>
	/// Accepts (or, with <paramref name="revert"/>, undoes) the reviewed changes inside a node: the
	/// node's text is selected in the editor and the review completes the changes in the selection.
	/// Nothing happens while no review is shown.
	/// </summary>
	public void CompleteChanges(PresentableSemanticOutlineNode node, bool revert)
	{
		var review = GetPendingChange();
		var range = node?.InnerNode?.EntireRange;
		if (review == null || _Editor == null || range == null)
			return;
		var start = MapCoordinates(range.Value.InclusiveStart, CoordinateMapper.CoordinateMode.Nearest);
		var end = MapCoordinates(range.Value.ExclusiveEnd, CoordinateMapper.CoordinateMode.Nearest);
		_Editor.SelectionRange = new SourceRange(start, end);
		review.CompleteSelected(revert);
	}

	/// <summary>The review in progress, when the outline shows one with changes.</summary>
	public ChangeReviewModel GetPendingChange() => _ChangedNodes != null && HasChanges() ? _ReviewModel : null;

	/// <summary>The selected node, whose changes the bulk commands complete.</summary>
	public PresentableSemanticOutlineNode GetNodeForBulkCompletion() => _SelectedNode;

	/// <summary>The references to the symbol at the caret, from the last reference request; null clears them.</summary>
	public void SetReferences(ReferenceHighlightResult references) => _References = references;

	public ReferenceHighlightResult References => _References;

	/// <summary>Which nodes were expanded, to keep with the document.</summary>
	public OutlineNodeState[] GetNodeStates()
	{
		foreach (var node in AllNodes(_Nodes))
			_ExpandedStates[node.InnerNode.GetPersistentIDForNonCriticalTasks()] = node.IsExpanded;
		return _ExpandedStates.Select(kv => new OutlineNodeState { ID = kv.Key, IsExpanded = kv.Value }).ToArray();
	}

	public void RestoreNodeStates(OutlineNodeState[] states)
	{
		foreach (var state in states ?? Array.Empty<OutlineNodeState>())
			if (state.ID != null)
				_ExpandedStates[state.ID] = state.IsExpanded;
	}

	/// <summary>A snapshot of the outline for the diagnostics window: the nodes, named and located.</summary>
	public IOutlineTransaction GetSnapshot() => new Snapshot(_Nodes);

	public void Dispose()
	{
		if (_Editor != null)
			_Editor.CoordinatesChanged -= OnCaretMoved;
		_UpdateHandlers.Clear();
		Changed = null;
		SelectionChanged = null;
	}

	public struct UpdateEvent
	{
		readonly SemanticOutline2 _Outline;

		internal UpdateEvent(SemanticOutline2 outline) => _Outline = outline;

		public void Subscribe(TypedEventHandler<SemanticOutline2, OutlineUpdatedArgs> handler, EventPriority priority) => _Outline._UpdateHandlers.Add((handler, priority));
		public void Unsubscribe(TypedEventHandler<SemanticOutline2, OutlineUpdatedArgs> handler) => _Outline._UpdateHandlers.RemoveAll(h => Equals(h.handler, handler));
	}

	public class ChangeHandlers
	{
		readonly List<(TypedEventHandler<SemanticOutline2, OutlineUpdatedArgs> handler, EventPriority priority)> _Handlers = new List<(TypedEventHandler<SemanticOutline2, OutlineUpdatedArgs>, EventPriority)>();

		public void Add(TypedEventHandler<SemanticOutline2, OutlineUpdatedArgs> handler, EventPriority priority) => _Handlers.Add((handler, priority));
		public void Remove(TypedEventHandler<SemanticOutline2, OutlineUpdatedArgs> handler) => _Handlers.RemoveAll(h => Equals(h.handler, handler));

		internal void Raise(SemanticOutline2 outline, OutlineUpdatedArgs args)
		{
			foreach (var (handler, priority) in _Handlers.OrderBy(h => h.priority).ToArray())
				handler(outline, args);
		}
	}

	class Snapshot : IOutlineTransaction
	{
		readonly PresentableSemanticOutlineNode[] _Roots;
		readonly object _Root = new object();

		public Snapshot(PresentableSemanticOutlineNode[] roots) => _Roots = roots;

		public object GetRoot() => _Root;
		public object GetChildren(object node) => node == _Root ? _Roots : (node as PresentableSemanticOutlineNode)?.ChildrenIfCanRecurse.Cast<object>().ToArray();
		public string GetName(object node) => (node as PresentableSemanticOutlineNode)?.Name;
		public SourceCoordinates GetLocation(object node) => (node as PresentableSemanticOutlineNode)?.InnerNode.PrimaryLocation ?? SourceCoordinates.Invalid;
	}
}

/// <summary>The view that shows an outline: told when the outline's nodes change, and able to hold its rows while they do.</summary>
public interface IOutlineHost
{
	void OnNodesChanged();
	IDisposable HoldRowUpdating();
}

/// <summary>A party that selects nodes of an outline (a view), so it can tell its own selections from others'.</summary>
public interface IOutlineSelectionSource
{
}

/// <summary>The settings of the outline views.</summary>
[PreferencePage("Editor/Outline")]
public class SemanticOutlinePreferences
{
	/// <summary>While an edit is reviewed, the outline shows only the nodes it changed.</summary>
	public bool FilterOutUnchangedItems;
}

namespace Dravidor.IDE.Framework.Languages
{
	/// <summary>Whether an outline node was expanded, kept with the document between sessions.</summary>
	public struct OutlineNodeState
	{
		public string ID;
		public bool IsExpanded;
	}
}
