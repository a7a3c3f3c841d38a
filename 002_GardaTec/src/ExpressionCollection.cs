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
		if (parent?.Value?.Children?.Items is DebugValue[] children)
		{
			foreach (var child in children)
				RootElements.Add(new DebugExpressionNode(this, parent, child));
		}
	}

	public DebugExpressionContext Context { get; }
	public ObservableTree<DebugExpressionNode> Tree { get; }
	public ChildCollection<DebugExpressionNode> RootElements => Tree.Nodes;
	/// <summary>Top-level rows can be added and edited only where the collection has an evaluator.</summary>
	public bool IsEditable => _Evaluate != null && _Parent == null;

	public ExpressionCollection GetCollectionFromGUIThread() => this;

	/// <summary>Evaluates an expression for a row of this collection; null when there is no evaluator.</summary>
	public DebugValue Evaluate(WatchExpressionRequest request) => _Evaluate?.Invoke(request);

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
			IWatchEvaluator watchEvaluator => request => watchEvaluator.Evaluate(request, default(WatchEvaluationOptions), null),
			DebugSessionManager manager => request => manager.EvaluateWatch(request, WatchEvaluationFlags.RequireFrame),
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

		public bool d6s1() => _Visible;

		public void qmn1(bool visible)
		{
			if (_Visible == visible)
				return;
			_Visible = visible;
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}
}
