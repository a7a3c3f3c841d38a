/*
 * Gives each element of a collection its own placeholder node and loads element values in small
 * batches. When a slot is asked for its value, type, size or offset, it marks itself pending in
 * the set shared by its siblings. When any slot is evaluated, it fetches every pending, unloaded
 * sibling within 25 indices of itself in one contiguous range request, and writes each result back
 * into the matching slot. Later evaluations of those siblings then return the stored result
 * without another fetch. ChunkNode builds its ChunkedChildren only when its own children are
 * created, so a large collection allocates slots one group at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravidorDevTools.Tools;

internal class ChunkedChildren
{
	public readonly CollectionAccessor source;
	public readonly ValueNodeBase parent;
	public readonly ChildSlot[] slots;
	public readonly int startIndex;
	/// <summary>
	/// Every access goes through a lock on this set: slots add and remove themselves, and
	/// evaluation takes snapshots of it.
	/// </summary>
	private readonly HashSet<ChildSlot> pendingSlots = new HashSet<ChildSlot>();

	public ChunkedChildren(DebugSession2 host, CollectionAccessor source, ValueNodeBase parent, int startIndex, int count)
	{
		this.source = source;
		this.parent = parent;
		this.startIndex = startIndex;
		// Slot c stands for collection index startIndex + c; for example, startIndex 10000 and
		// count 3 give indices 10000 to 10002.
		slots = new ChildSlot[count];
		for (int c = 0; c < count; c++)
			slots[c] = new ChildSlot(host, this, startIndex + c);
	}

	private void SetPending(ChildSlot slot, bool pending)
	{
		lock (pendingSlots)
		{
			if (pending)
				pendingSlots.Add(slot);
			else
				pendingSlots.Remove(slot);
		}
	}

	private ChildSlot[] GetPendingNear(int center, int radius = 25)
	{
		ChildSlot[] all;
		lock (pendingSlots)
		{
			all = pendingSlots.ToArray();
		}
		// The snapshot is filtered outside the lock and keeps unloaded slots with |Index - center|
		// <= radius: for center 100, pending slots 80 and 125 are kept and 126 is dropped. Sorting
		// ascending lets the caller read the range bounds from the first and last entries.
		return all
			.Where(s => !s.IsLoaded && !(Math.Abs(s.Index - center) > radius))
			.OrderBy(s => s.Index)
			.ToArray();
	}

	internal class ChunkNode : MessageNode
	{
		private readonly CollectionAccessor collection;
		private readonly int start;
		private readonly int count;

		/// <summary>
		/// The name shows an inclusive range, so start 10000 and count 10000 display as
		/// "[10000-19999]".
		/// </summary>
		public ChunkNode(DebugSession2 host, WatchExpression expression, CollectionAccessor collection, ValueNodeBase realOwner, int start, int count) : base(host, expression, $"[{start}-{start + count - 1}]", new TextDataRenderer($"{count} items", NodeFlag.ToplevelMarker, GeneralizedSymbolType.Array, null))
		{
			this.collection = collection;
			this.start = start;
			this.count = count;
		}

		protected override ValueNodeBase[] CreateChildren(IDebugSession session, ChangeBatch batch, IRunnableOperation operation)
		{
			// The slots become this chunk's children, and their indices stay absolute within the
			// whole collection.
			var items = new ChunkedChildren(host, collection, this, start, count).slots;
			return items;
		}
	}

	internal class ChildSlot : ValueNodeBase
	{
		private readonly WatchExpression expression;
		private readonly ChunkedChildren owner;
		public readonly int Index;
		private ExpressionValue4 result;

		public override string Name => result.GetName();
		public override string FullName => result.GetLocationExpression();
		public override WatchExpression RootExpression => expression;
		public override ValueInfo Value => result.GetValue();

		public bool IsLoaded { get; private set; }

		public ChildSlot(DebugSession2 host, ChunkedChildren owner, int index) : base(host, true)
		{
			this.owner = owner;
			Index = index;
			expression = owner.parent.RootExpression;
		}

		protected override void OnFieldsRequested(FieldFlags fields)
		{
			// Only these four fields queue a slot for the batched fetch; a children request alone
			// does not.
			if ((fields & (FieldFlags.Value | FieldFlags.Type | FieldFlags.Size | FieldFlags.Offset)) != 0)
				owner.SetPending(this, true);
		}

		internal void SetResult(ExpressionValue4 value)
		{
			result = value;
			IsLoaded = true;
			// Clearing the pending mark keeps later GetPendingNear calls from fetching this slot
			// again.
			owner.SetPending(this, false);
		}

		protected override ExpressionValue4 Evaluate(IDebugSession session, IRunnableOperation operation)
		{
			if (IsLoaded)
				return result;
			try
			{
				// This slot is part of the batch only if it was marked pending; otherwise the
				// single-element fetch below loads it.
				var queued = owner.GetPendingNear(Index, 25);
				if (queued.Length != 0)
				{
					int first = queued[0].Index;
					// The request covers every index from the first to the last pending slot. With
					// pending 95, 100 and 110, it asks for 16 elements starting at 95, and every
					// slot in that span receives a result, pending or not.
					int size = queued[queued.Length - 1].Index - first + 1;
					try
					{
						var values = owner.source.GetElements(first, size, operation.Status);
						if (values != null)
						{
							for (int c = 0; c < values.Length; c++)
							{
								// Converts the collection index back to a position in this
								// object's slots; values outside this group's slots are skipped.
								int index = first + c - owner.startIndex;
								if (index >= 0 && index < owner.slots.Length)
									owner.slots[index].SetResult(values[c]);
							}
						}
					}
					catch (Exception ex)
					{
						// A failed batch gives every slot in the range the same error result, so
						// those slots count as loaded.
						var error = ErrorResult(ex);
						for (int c = 0; c < size; c++)
						{
							int index = first + c - owner.startIndex;
							if (index >= 0 && index < owner.slots.Length)
								owner.slots[index].SetResult(error);
						}
					}
				}

				// The batch may already have filled this slot.
				if (IsLoaded)
					return result;

				var items = owner.source.GetElements(Index, 1, operation.Status);
				if (items != null && items.Length != 0)
				{
					SetResult(items[0]);
					return result;
				}
				// A null or empty answer leaves IsLoaded false, so the next evaluation tries
				// again.
				return default(ExpressionValue4);
			}
			catch (Exception ex)
			{
				// A failure is stored as the loaded result and is not retried.
				SetResult(ErrorResult(ex));
				return result;
			}
		}
	}
}
