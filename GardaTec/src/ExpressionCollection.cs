using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

/// <summary>
/// The expression nodes of a watch-like view (a tooltip, the registers window, the list shown
/// beside a line): its root rows, the tree that presents them, and how new expressions are
/// evaluated. Only the rows that are presented are kept up to date.
/// </summary>
public class ExpressionCollection
{
	readonly DebugExpressionNode _Parent;
	readonly Func<WatchExpressionRequest, DebugValue> _Evaluate;
	DebugExpressionNode[] _PresentedNodes = Array.Empty<DebugExpressionNode>();

	public ExpressionCollection(DebugExpressionContext context, DebugExpressionNode parent, Func<WatchExpressionRequest, DebugValue> evaluate = null)
	{
		Context = context;
		_Parent = parent;
		_Evaluate = evaluate ?? parent?.Owner?._Evaluate;
		Tree = new ObservableTree<DebugExpressionNode>(true);
		FavoritesFilter = new FavoritesFilterOption();
		BasicFilter = new TextFilterOption();
		if (parent == null)
		{
			Tree.AddFilter(FavoritesFilter);
			Tree.AddFilter(BasicFilter);
		}
		if (parent?.Value?.Children?.Items is DebugValue[] children)
		{
			foreach (var child in children)
				RootElements.Add(new DebugExpressionNode(this, parent, child));
		}
	}

	/// <summary>The rows of a watch window: evaluated by the debugger in the current frame.</summary>
	public static ExpressionCollection ForWatchWindow(DebugExpressionContext context, DebuggerSession debugger)
	{
		var collection = new ExpressionCollection(context, null, CreateEvaluator(debugger, null));
		collection.EnsurePlaceholder();
		return collection;
	}

	ColumnFlags _OptionalColumnMask;
	PresetManager.Preset _SelectedPreset;
	ExpressionValue3 _LiveMemory;
	bool _UseLiveMemory;

	/// <summary>Shows only the favorite rows while it is checked.</summary>
	public FavoritesFilterOption FavoritesFilter { get; }
	/// <summary>Shows only the rows whose name contains the text.</summary>
	public TextFilterOption BasicFilter { get; }

	/// <summary>The optional columns that are shown; the rows read the values for them again when it changes.</summary>
	public ColumnFlags OptionalColumnMask
	{
		get => _OptionalColumnMask;
		set
		{
			if (_OptionalColumnMask == value)
				return;
			_OptionalColumnMask = value;
			foreach (var node in _PresentedNodes)
				node.OnColumnVisibilityChanged();
		}
	}

	/// <summary>The preset whose expressions are the rows; setting it replaces the rows.</summary>
	public PresetManager.Preset SelectedPreset
	{
		get => _SelectedPreset;
		set
		{
			_SelectedPreset = value;
			ClearRows();
			foreach (var expression in value?.Expressions?.Where(e => e.IsPresent) ?? Enumerable.Empty<PresetExpression>())
			{
				var node = new DebugExpressionNode(this, null, null);
				node.Reset(expression.Name, expression.PreprocessedValue);
				RootElements.Add(node);
			}
			EnsurePlaceholder();
		}
	}

	/// <summary>Writes the rows' expressions (not the empty row at the end) into the preset.</summary>
	public void ExportToSheet(PresetManager.Preset sheet)
	{
		if (sheet == null || !IsEditable)
			return;
		sheet.Expressions.Clear();
		foreach (var node in RootElements.Where(n => !n.IsPlaceholder() && n.Expression != null))
			sheet.Expressions.Add(new PresetExpression(node.Expression, node.PreprocessedExpression));
	}

	/// <summary>
	/// Evaluates the rows with the live engine (values read while the program runs) instead of
	/// the debugger, or back; the rows are evaluated again.
	/// </summary>
	public void SetLiveMemory(ExpressionValue3 liveMemory, bool useLiveMemory)
	{
		if (_LiveMemory == liveMemory && _UseLiveMemory == useLiveMemory)
			return;
		_LiveMemory = liveMemory;
		_UseLiveMemory = useLiveMemory;
		foreach (var node in RootElements.Where(n => n.Expression != null).ToArray())
			node.Reset(node.Expression, node.PreprocessedExpression);
	}

	/// <summary>The values of a fixed source (locals, globals) changed: they become the rows.</summary>
	public void OnWatchExpressionsChanged(DebugValue[] values)
	{
		ClearRows();
		foreach (var value in values ?? Array.Empty<DebugValue>())
			RootElements.Add(new DebugExpressionNode(this, null, value));
	}

	/// <summary>The expression preferences changed; the rows are read again with them.</summary>
	public void OnPreferencesChanged() => ResyncExpressionSettingsFromGUIThread();

	/// <summary>The rows the window shows now (null: the window is hidden, none are kept up to date).</summary>
	public void OnNodesPresentedChanged(DebugExpressionNode[] nodes) => OnNodesPresented(nodes);

	/// <summary>Removes the rows (never the empty row at the end).</summary>
	public void DeleteNodes(DebugExpressionNode[] nodes)
	{
		foreach (var node in nodes ?? Array.Empty<DebugExpressionNode>())
		{
			if (node.IsPlaceholder() || !RootElements.Contains(node))
				continue;
			RootElements.Remove(node);
			node.Dispose();
		}
		EnsurePlaceholder();
	}

	/// <summary>Expands the rows whose children (loaded so far) match the text filter, so the matches show.</summary>
	public void ExpandDeepMatches()
	{
		string text = BasicFilter.Text;
		if (string.IsNullOrEmpty(text))
			return;
		foreach (var node in RootElements)
			node.ExpandMatches(text);
	}

	/// <summary>An editable collection ends with an empty row that new expressions are typed into.</summary>
	public void EnsurePlaceholder()
	{
		if (!IsEditable)
			return;
		if (RootElements.Count == 0 || !RootElements[RootElements.Count - 1].IsPlaceholder())
			RootElements.Add(new DebugExpressionNode(this, null, null));
	}

	void ClearRows()
	{
		foreach (var node in RootElements.ToArray())
			node.Dispose();
		RootElements.Clear();
	}

	public void Dispose()
	{
		ClearRows();
		_PresentedNodes = Array.Empty<DebugExpressionNode>();
	}

	/// <summary>The filter that shows only favorite rows while Checked.</summary>
	public class FavoritesFilterOption : FilterableRoot<DebugExpressionNode>
	{
		bool _Checked;

		public event EventHandler FilterChanged;

		public bool Checked
		{
			get => _Checked;
			set
			{
				if (_Checked == value)
					return;
				_Checked = value;
				FilterChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool ShowAllNodes => !_Checked;

		public FilterResult ApplyFilterToNode(DebugExpressionNode node)
		{
			if (!_Checked || node == null || !node.IsTopLevel())
				return FilterResult.FromKind(FilterMatchKind.Default);
			return FilterResult.FromKind(node.IsFavorite ? FilterMatchKind.Match : FilterMatchKind.Hide);
		}
	}

	/// <summary>The filter that shows only rows whose name contains Text (case-insensitive).</summary>
	public class TextFilterOption : FilterableRoot<DebugExpressionNode>
	{
		string _Text;

		public event EventHandler FilterChanged;

		public string Text
		{
			get => _Text;
			set
			{
				if (_Text == value)
					return;
				_Text = value;
				FilterChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool ShowAllNodes => string.IsNullOrEmpty(_Text);

		public FilterResult ApplyFilterToNode(DebugExpressionNode node)
		{
			if (string.IsNullOrEmpty(_Text) || node == null)
				return FilterResult.FromKind(FilterMatchKind.Default);
			return FilterResult.FromKind(node.Name?.IndexOf(_Text, StringComparison.OrdinalIgnoreCase) >= 0 ? FilterMatchKind.Match : FilterMatchKind.NoMatch);
		}
	}

	public DebugExpressionContext Context { get; }
	public ObservableTree<DebugExpressionNode> Tree { get; }
	public ChildCollection<DebugExpressionNode> RootElements => Tree.Nodes;
	public ChildCollection<DebugExpressionNode> Nodes => Tree.Nodes;
	/// <summary>Top-level rows can be added and edited only where the collection has an evaluator.</summary>
	public bool IsEditable => _Evaluate != null && _Parent == null;

	public ExpressionCollection GetCollectionFromGUIThread() => this;

	/// <summary>Evaluates an expression for a row of this collection (with the live engine in live mode); null when there is no evaluator.</summary>
	public DebugValue Evaluate(WatchExpressionRequest request)
	{
		if (_UseLiveMemory && _LiveMemory != null)
			return _LiveMemory.CreateValue(request, EvaluationMode.Default);
		return (_Evaluate ?? _Parent?.Owner?._Evaluate)?.Invoke(request);
	}

	/// <summary>
	/// The expression settings (formats, extended form) changed; the presented rows are read again.
	/// </summary>
	public void ResyncExpressionSettingsFromGUIThread()
	{
		foreach (var node in _PresentedNodes)
			node.Refresh();
	}

	/// <summary>
	/// Remembers which rows are shown, and refreshes them; hidden rows are not evaluated, which
	/// saves requests to the debugger.
	/// </summary>
	public void OnNodesPresented(DebugExpressionNode[] nodes)
	{
		_PresentedNodes = nodes ?? Array.Empty<DebugExpressionNode>();
		foreach (var node in _PresentedNodes)
			node.Refresh();
	}

	public void UpdateAllPresentedRootExpressions(DebugExpressionNode[] nodes) => OnNodesPresented(nodes?.Where(n => n != null).ToArray());

	/// <summary>
	/// Parses an expression typed or hovered in an editor into a root whose children are its
	/// rows: one per comma-separated expression.
	/// </summary>
	public static DebugExpressionNode Parse(DebugExpressionContext context, string text, object languageService, Action<Exception> onError, object evaluator)
	{
		var collection = new ExpressionCollection(context, null, CreateEvaluator(evaluator, onError));
		var root = new DebugExpressionNode(collection, null, null);
		foreach (var expression in (text ?? "").Split(',').Select(e => e.Trim()).Where(e => e.Length > 0))
		{
			var node = new DebugExpressionNode(root.Children, root, null);
			node.Reset(expression, null);
			root.Children.RootElements.Add(node);
		}
		return root;
	}

	/// <summary>
	/// Parses a single expression into a node of its own, for a tooltip; null for an empty text.
	/// </summary>
	public static DebugExpressionNode ParseExpression(DebugExpressionContext context, string expression, object processWaiter, Action<Exception> onError, object evaluator)
	{
		if (string.IsNullOrWhiteSpace(expression))
			return null;
		var collection = new ExpressionCollection(context, null, CreateEvaluator(evaluator, onError));
		var node = new DebugExpressionNode(collection, null, null);
		node.Reset(expression.Trim(), null);
		collection.RootElements.Add(node);
		return node;
	}

	static Func<WatchExpressionRequest, DebugValue> CreateEvaluator(object evaluator, Action<Exception> onError)
	{
		Func<WatchExpressionRequest, DebugValue> evaluate = evaluator switch
		{
			DebugSessionManager debugger => request => debugger.EvaluateWatch(request, WatchEvaluationFlags.RequireFrame),
			IWatchEvaluator watchEvaluator => request => watchEvaluator.Evaluate(request, default(WatchEvaluationOptions), null),
			_ => null,
		};
		if (evaluate == null || onError == null)
			return evaluate;
		return request =>
		{
			try
			{
				return evaluate(request);
			}
			catch (Exception ex)
			{
				onError(ex);
				return null;
			}
		};
	}

	/// <summary>
	/// Whether the watch view shows its type column.
	/// </summary>
	public class TypeColumnOption
	{
		bool _Visible;

		public event EventHandler Changed;

		public bool IsVisible() => _Visible;

		public void SetVisible(bool visible)
		{
			if (_Visible == visible)
				return;
			_Visible = visible;
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}
}
