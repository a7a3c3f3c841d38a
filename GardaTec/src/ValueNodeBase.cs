/*
 * Base class for nodes in the watch tree. A node records which fields (value, type, size, offset,
 * children) have been requested, and requesting new ones queues it with the host. The host later
 * calls RefreshValue, which first applies any pending value change. It then evaluates the node at
 * most once through LazyEvaluation and loads each requested field that is not yet loaded. Changes
 * are published as actions enqueued on the ChangeBatch rather than as events raised directly.
 * Children come from the data access reader, or from CreateChildren when the value has no handle,
 * and childNodes is shared with ChildCollection.Items under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.Core;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

internal abstract class ValueNodeBase : DebugValue, IValueNode
{
	/// <summary>
	/// A collection of up to 10000 elements gets one slot per element directly. A larger collection
	/// is split into chunk nodes of 10000 each, and no chunks are made past 1000000 elements.
	/// </summary>
	private const int MaxToplevelItems = 10000;
	private const int MaxTotalItems = 1000000;

	protected readonly DebugSession2 host;
	private readonly bool isArrayElement;
	protected bool isEvaluated;
	private FieldFlags requestedFields;
	private FieldFlags loadedFields;
	private ValueChangeRequest pendingChange;
	private bool childrenLoaded;
	private readonly ChildCollection childCollection;

	protected readonly List<ValueNodeBase> childNodes = new List<ValueNodeBase>();

	public abstract string Name { get; }
	public abstract string FullName { get; }
	public abstract WatchExpression RootExpression { get; }
	public abstract ValueInfo Value { get; }

	protected abstract ExpressionValue4 Evaluate(IDebugSession session, IRunnableOperation operation);

	public event EventHandler<NodeChangedEventArgs> Changed;

	public string Type { get; private set; }
	public ulong? Size { get; private set; }
	public long? Offset { get; private set; }

	public FieldFlags RequestedFields
	{
		get => requestedFields;
		set
		{
			if (requestedFields == value)
				return;

			// Only fields that are not yet loaded trigger work: if Value is loaded and Value|Type
			// is requested, newFields is Type.
			var newFields = value & ~loadedFields;
			requestedFields = value;
			if (newFields != 0)
			{
				// Subclasses use this hook; ChildSlot uses it to mark itself for batched loading.
				OnFieldsRequested(newFields);
				host.AddPendingExpression(this);
			}
		}
	}

	protected virtual void OnFieldsRequested(FieldFlags fields)
	{
		host.AddPendingExpression(this);
	}

	public ChildrenCollection Children => childCollection;

	public ValueNodeBase(DebugSession2 host, bool isArrayElement = false)
	{
		this.host = host;
		childCollection = new ChildCollection(this);
		this.isArrayElement = isArrayElement;
	}

	protected virtual ValueNodeBase[] CreateChildren(IDebugSession session, ChangeBatch batch, IRunnableOperation operation)
	{
		return Array.Empty<ValueNodeBase>();
	}

	protected ExpressionValue4 ErrorResult(Exception ex, string name = null) => new ExpressionValue4(null, name ?? "[error]", new TextDataRenderer(ex.Message, NodeFlag.Error, null, null), null);

	private void NotifyChildrenChanged(ChangeBatch batch, DebugValue[] items, int startIndex, FrameChangeKind kind)
	{
		childCollection.Publish(batch, items, startIndex, kind);
	}

	internal void RefreshValue(IDebugSession context, ChangeBatch batch, IRunnableOperation options, ExpansionRule itemRule = null)
	{
		// The exchange takes and clears the request in one step, so each change request is applied
		// at most once.
		var pending = Interlocked.Exchange(ref pendingChange, null);
		var evaluation = new LazyEvaluation(this, context, options, batch);

		if (pending != null)
		{
			var handle = evaluation.GetResult().Value.GetHandle();
			if (handle != null)
			{
				try
				{
					context.GetDataAccess().SetValue(handle, pending.newValue, options.Status);
					// After a successful write, the host is reset and no fields are loaded in this
					// pass.
					batch.Enqueue(_ => host.NotifyReset());
					return;
				}
				catch (Exception ex)
				{
					// On failure, the error callback is queued and the refresh goes on with the
					// normal field loading.
					batch.Enqueue(_ => pending.onError?.Invoke(ex));
				}
			}
		}

		// Value needs no stored copy; applying it marks the field loaded and raises Changed. It is
		// forced when the item rule wants children.
		evaluation.ApplyField(FieldFlags.Value, _ => { }, NodeChangedEventArgs.ChangeKind.Value, itemRule?.WantsChildren() ?? false);
		evaluation.ApplyField(FieldFlags.Type, r => Type = context.GetDataAccess()?.GetTypeName(r?.GetHandle(), options.Status), NodeChangedEventArgs.ChangeKind.Type);
		evaluation.ApplyField(FieldFlags.Size, r => Size = context.GetDataAccess()?.GetSize(r?.GetHandle(), options.Status), NodeChangedEventArgs.ChangeKind.Size);
		evaluation.ApplyField(FieldFlags.Offset, r => Offset = context.GetDataAccess()?.GetOffset(r?.GetHandle(), options.Status), NodeChangedEventArgs.ChangeKind.Offset);

		// A child takes its rule from the parent's rule by its own name, while a root watch uses
		// the rule it was created with.
		ExpansionRule rule = itemRule?.GetChildRule(Name) ?? (this as WatchExpression)?.parent;

		if (requestedFields.HasFlag(FieldFlags.Children) || rule != null && rule.WantsChildren())
		{
			if (!loadedFields.HasFlag(FieldFlags.Children))
			{
				try
				{
					LoadChildren(context, batch, options, evaluation.GetResult(), rule);
				}
				catch (Exception ex)
				{
					// A loading failure becomes a single error child.
					var error = new ResultNode(host, RootExpression, ErrorResult(ex));
					lock (childNodes)
					{
						childrenLoaded = true;
						childNodes.Clear();
						childNodes.Add(error);
					}

					NotifyChildrenChanged(batch, new DebugValue[] { error }, 0, FrameChangeKind.Added);
				}

				// Children are marked loaded even after a failure, so they are not loaded again.
				loadedFields |= FieldFlags.Children;

				int count;
				lock (childNodes)
					count = childNodes.Count;

				// The Completed notice carries the final child count as its start index.
				NotifyChildrenChanged(batch, null, count, FrameChangeKind.Completed);

				if (rule != null && rule.WantsChildren())
				{
					ValueNodeBase[] snapshot;
					// The snapshot lets the recursive refresh run without holding the lock.
					lock (childNodes)
						snapshot = childNodes.ToArray();

					foreach (var child in snapshot)
						child.RefreshValue(context, batch, options, rule);
				}
			}
		}
	}

	protected void LoadChildren(IDebugSession session, ChangeBatch batch, IRunnableOperation operation, ExpressionValue4? precomputed, ExpansionRule rule)
	{
		// RefreshValue passes its evaluation in, so the node is not evaluated a second time.
		var value = precomputed ?? Evaluate(session, operation);
		var handle = value.GetHandle();
		if (handle != null)
		{
			using (var reader = session.GetDataAccess()?.OpenChildren(handle))
			{
				lock (childNodes)
					childNodes.Clear();

				// The collection path is taken only when there is no rule; with a rule, children
				// always come from ReadNext below.
				if (rule == null)
				{
					var collection = reader.GetCollection(operation.Status);
					if (collection != null)
					{
						if (collection.GetCount() <= MaxToplevelItems)
						{
							var result = new ChunkedChildren(host, collection, this, 0, collection.GetCount());
							lock (childNodes)
							{
								childNodes.Capacity = result.slots.Length;
								childrenLoaded = true;
								childNodes.AddRange(result.slots);
							}

							NotifyChildrenChanged(batch, result.slots, 0, FrameChangeKind.Added);
							return;
						}

						var chunks = new List<DebugValue>();
						// For example, 25000 elements give chunks [0-9999], [10000-19999] and
						// [20000-24999]. With 1500000 elements, 100 chunks are made, and then a
						// message reports 500000 remaining nodes truncated.
						for (int start = 0; start < collection.GetCount(); start += MaxToplevelItems)
						{
							if (start >= MaxTotalItems)
							{
								int extra = collection.GetCount() - start;
								chunks.Add(new MessageNode(host, RootExpression, $"[{start}-{collection.GetCount() - 1}]", new TextDataRenderer($"{extra} remaining nodes truncated", NodeFlag.None, StatusReportType.Warning, null)));
								break;
							}

							var size = Math.Min(MaxToplevelItems, collection.GetCount() - start);
							chunks.Add(new ChunkedChildren.ChunkNode(host, RootExpression, collection, this, start, size));
						}

						lock (childNodes)
						{
							childrenLoaded = true;
							childNodes.AddRange(chunks.Cast<ValueNodeBase>());
						}

						NotifyChildrenChanged(batch, chunks.ToArray(), 0, FrameChangeKind.Added);
						return;
					}
				}

				// Batches are read until one is null or empty, and each is appended at the current
				// child count.
				while (true)
				{
					var values = reader.ReadNext(operation.Status);
					if (DataExtensions.IsNullOrEmpty(values))
						return;

					var nodes = DataExtensions.ArraySelect(values, CreateResultNode);
					int startIndex;
					lock (childNodes)
					{
						startIndex = childNodes.Count;
						childrenLoaded = true;
						childNodes.AddRange(nodes);
					}

					NotifyChildrenChanged(batch, nodes, startIndex, FrameChangeKind.Added);
				}
			}
		}

		// This is reached only when the value has no handle, since each reader path returns.
		var items = CreateChildren(session, batch, operation);
		lock (childNodes)
		{
			childNodes.Clear();
			childrenLoaded = true;
			childNodes.AddRange(items ?? Array.Empty<ValueNodeBase>());
		}

		NotifyChildrenChanged(batch, items, 0, FrameChangeKind.Added);
	}

	public void Shutdown()
	{
		RootExpression?.Cancel();
	}

	public void RequestValueChange(string newValue, Action<Exception> errorCallback = null)
	{
		pendingChange = new ValueChangeRequest(newValue, errorCallback);
		host.AddPendingExpression(this);
	}

	public IDeferredResult<T1> BeginLoadingDetail<T1>(DataLoader<T1> loader)
	{
		return host.EnqueueOperation<T1>("Loading...", (session, operation) => session.GetDataAccess().RunLoader<T1>(loader, operation.Status), null);
	}

	public IDeferredResult<DebuggerSourceLocation> BeginLocatingDefinition()
	{
		return host.EnqueueOperation<DebuggerSourceLocation>("Locating expression definition...", LocateDefinition, null);
	}

	private ResultNode CreateResultNode(ExpressionValue4 value)
	{
		return new ResultNode(host, RootExpression, value);
	}

	private DebuggerSourceLocation LocateDefinition(IDebugSession session, IRunnableOperation operation)
	{
		var value = Evaluate(session, operation);
		return session.GetDataAccess().GetSourceLocation(value.GetHandle(), operation.Status);
	}

	private class ValueChangeRequest
	{
		public readonly string newValue;
		public readonly Action<Exception> onError;

		public ValueChangeRequest(string newValue, Action<Exception> onError)
		{
			this.newValue = newValue;
			this.onError = onError;
		}
	}

	protected class ChildCollection : ChildrenCollection
	{
		private readonly ValueNodeBase owner;

		public event EventHandler<ChildrenChangedArgs> ChildrenUpdated;

		public bool? HasLoaded { get; private set; } = false;

		public ChildCollection(ValueNodeBase owner)
		{
			this.owner = owner;
		}

		public DebugValue[] Items
		{
			get
			{
				lock (owner.childNodes)
				{
					// Null means the children were never loaded, which differs from an empty
					// array.
					if (!owner.childrenLoaded && owner.childNodes.Count == 0)
						return null;
					return owner.childNodes.ToArray();
				}
			}
		}

		internal void Publish(ChangeBatch batch, DebugValue[] items, int startIndex, FrameChangeKind kind)
		{
			batch.Enqueue(context =>
			{
				// HasLoaded becomes true when the Completed notice is delivered, not when it is
				// queued.
				if (kind == FrameChangeKind.Completed)
					HasLoaded = true;
				ChildrenUpdated?.Invoke(owner, new ChildrenChangedArgs(items, startIndex, kind, context));
			});
		}
	}

	/// <summary>
	/// It is held in a local variable, so calls on it mutate that one copy and the evaluation
	/// result is shared across all ApplyField calls in a refresh.
	/// </summary>
	private struct LazyEvaluation
	{
		private readonly ValueNodeBase owner;
		private readonly IDebugSession session;
		private readonly IRunnableOperation options;
		private readonly ChangeBatch batch;
		private ExpressionValue4? result;

		public LazyEvaluation(ValueNodeBase owner, IDebugSession session, IRunnableOperation options, ChangeBatch batch)
		{
			this.owner = owner;
			this.session = session;
			this.options = options;
			this.batch = batch;
			result = null;
		}

		public ExpressionValue4? GetResult()
		{
			if (!result.HasValue)
				result = owner.Evaluate(session, options);
			return result;
		}

		public void ApplyField(FieldFlags field, Action<ExpressionValue4?> apply, NodeChangedEventArgs.ChangeKind kind, bool force = false)
		{
			// A field is applied only once: it must be requested or forced, and not yet loaded.
			if ((owner.requestedFields.HasFlag(field) | force) && !owner.loadedFields.HasFlag(field))
			{
				var value = GetResult();
				owner.loadedFields |= field;
				// The owner is copied into a local because a lambda inside a struct cannot capture
				// this.
				var node = owner;
				apply(value);
				batch.Enqueue(context => node.Changed?.Invoke(node, new NodeChangedEventArgs(kind, context)));
			}
		}
	}
}
