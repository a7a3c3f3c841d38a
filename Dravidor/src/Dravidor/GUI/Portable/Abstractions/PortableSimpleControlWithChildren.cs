using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Rendering;
using Avalonia.Styling;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PortableSimpleControlWithChildren : PortableSimpleControl
	{
		protected ChildCollection Children { get; }

		/// <summary>
		/// When false, Add, Insert, Remove and RemoveAll change only the visual children.
		/// </summary>
		public bool UpdateLogicalChildren { get; protected set; } = true;
		public PortableSimpleControlWithChildren()
		{
			Children = new ChildCollection(this);
		}

		/// <summary>
		/// Claims all the offered space, and children are not measured here.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			return availableSize;
		}

		/// <summary>
		/// Wraps the owner's visual children, and changes may be mirrored into the logical
		/// children.
		/// </summary>
		public class ChildCollection : IEnumerable<Visual>
		{
			private readonly PortableSimpleControlWithChildren _Control;
			public ChildCollection(PortableSimpleControlWithChildren control)
			{
				_Control = control;
			}
			public IEnumerator<Visual> GetEnumerator() => _Control.VisualChildren.GetEnumerator();
			public void RemoveWhere(Func<Visual, bool> predicate)
			{
				// The matches are copied to an array first so the collection is not changed while
				// it is being enumerated.
				var toRemove = _Control.VisualChildren.Where(predicate).ToArray();
				_Control.VisualChildren.RemoveAll(toRemove);
				if (_Control.UpdateLogicalChildren)
					_Control.LogicalChildren.RemoveAll(toRemove);
			}

			public void Clear()
			{
				var removed = _Control.VisualChildren.ToArray();
				_Control.VisualChildren.Clear();
				if (_Control.UpdateLogicalChildren)
					_Control.LogicalChildren.RemoveAll(removed);
			}
			public int Count => _Control.VisualChildren.Count;
			public Visual this[int index] => _Control.VisualChildren[index];
			public void RemoveAll<T>(HashSet<T> objectsToRemove) where T : Visual
			{
				_Control.VisualChildren.RemoveAll(objectsToRemove);
				if (_Control.UpdateLogicalChildren)
					_Control.LogicalChildren.RemoveAll(objectsToRemove);
			}

			public void Add(Visual item)
			{
				_Control.VisualChildren.Add(item);
				if (_Control.UpdateLogicalChildren)
					_Control.LogicalChildren.Add(item);
			}

            public void Insert(int i, Visual item)
            {
				_Control.VisualChildren.Insert(i, item);
				// Logical children are appended, so their order can differ from the visual order.
				if (_Control.UpdateLogicalChildren)
					_Control.LogicalChildren.Add(item);
            }

            public void Remove(Visual item)
			{
				_Control.VisualChildren.Remove(item);
				if (_Control.UpdateLogicalChildren)
					_Control.LogicalChildren.Remove(item);
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		}
	}
}
