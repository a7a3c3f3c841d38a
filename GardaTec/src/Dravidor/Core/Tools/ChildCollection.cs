using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Dravidor.Core.Tools
{
	/// <summary>
	/// The root nodes of a tree, or the children of a node: an observable list whose bulk changes
	/// (sorting, adding or replacing many items) raise one Reset instead of one event per item.
	/// </summary>
	public class ChildCollection<T> : ObservableCollection<T>
	{
		bool _Quiet;

		public void AddRange(IEnumerable<T> items) => InsertRange(Count, items);

		/// <summary>Inserts the items at <paramref name="index"/>, in their order.</summary>
		public void Insert(int index, IEnumerable<T> items) => InsertRange(index, items);

		void InsertRange(int index, IEnumerable<T> items)
		{
			var list = items?.ToList() ?? new List<T>();
			if (list.Count == 0)
				return;
			RunQuietly(() =>
			{
				foreach (var item in list)
					base.InsertItem(index++, item);
			});
		}

		/// <summary>Replaces the whole contents with <paramref name="items"/>.</summary>
		public void SetRange(IEnumerable<T> items)
		{
			var list = items?.ToList() ?? new List<T>();
			RunQuietly(() =>
			{
				base.ClearItems();
				for (int i = 0; i < list.Count; i++)
					base.InsertItem(i, list[i]);
			});
		}

		/// <summary>Sorts the items in place; a null comparison uses the items' default order.</summary>
		public void Sort(Comparison<T> comparison)
		{
			var sorted = this.ToList();
			if (comparison != null)
				sorted.Sort(comparison);
			else
				sorted.Sort();
			SetRange(sorted);
		}

		/// <summary>The index of the first item that satisfies <paramref name="predicate"/>, or null.</summary>
		public int? IndexOf(Func<T, bool> predicate)
		{
			for (int i = 0; i < Count; i++)
				if (predicate(this[i]))
					return i;
			return null;
		}

		/// <summary>
		/// The items and every node below them, depth first (each node before its children); the
		/// children are those the tree shows below a node.
		/// </summary>
		public IEnumerable<T> Flatten()
		{
			foreach (var item in this.ToArray())
			{
				yield return item;
				foreach (var below in FlattenChildren(item as ObservableTreeMember))
					yield return below;
			}
		}

		static IEnumerable<T> FlattenChildren(ObservableTreeMember node)
		{
			foreach (var child in node?.Children?.OfType<T>().ToArray() ?? Array.Empty<T>())
			{
				yield return child;
				foreach (var below in FlattenChildren(child as ObservableTreeMember))
					yield return below;
			}
		}

		void RunQuietly(Action action)
		{
			_Quiet = true;
			try
			{
				action();
			}
			finally
			{
				_Quiet = false;
			}
			OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
			OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (!_Quiet)
				base.OnCollectionChanged(e);
		}

		protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (!_Quiet)
				base.OnPropertyChanged(e);
		}
	}
}
