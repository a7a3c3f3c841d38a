/*
 * A WPF user control that shows an execution snapshot as a flat list of name/value detail rows in
 * a tree. Setting the Snapshot dependency property reaches OnPropertyChanged, which passes the new
 * value to the nested model. The model then rebuilds its observable tree, adding one top-level
 * node per detail line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Dravidor.Core.Tools;

namespace GardaTec.Debugging
{
	public partial class ExecutionStateSummaryPresenter : UserControl
	{
		public ExecutionStateSummaryPresenter()
		{
			// Model is assigned before InitializeComponent, so it already exists when the markup
			// loads.
			Model = new ModelImpl();
			InitializeComponent();
		}

		public ExecutionSnapshot2 Snapshot
		{
			get { return (ExecutionSnapshot2)GetValue(SnapshotProperty); }
			set { SetValue(SnapshotProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only Snapshot changes rebuild the tree.
			if (SnapshotProperty.Equals(e.Property))
				Model.ApplySnapshot(Snapshot);
		}

		public ModelImpl Model { get; }

		public static readonly DependencyProperty SnapshotProperty = DependencyProperty.Register("Snapshot", typeof(ExecutionSnapshot2), typeof(ExecutionStateSummaryPresenter));

		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public ObservableTree<DetailNode> Tree { get; }

			public ModelImpl()
			{
				Tree = new ObservableTree<DetailNode>(true);
			}

			public void ApplySnapshot(ExecutionSnapshot2 snapshot)
			{
				// The using block disposes the deferral even on the early return, so a null
				// snapshot leaves the tree cleared and empty.
				using (Tree.DeferUpdates(false))
				{
					Tree.Nodes.Clear();
					if (snapshot == null)
						return;

					foreach (var line in snapshot.GetDetailLines())
						Tree.Nodes.Add(new DetailNode(line));
				}
			}
		}

		public class DetailNode : TreeNodeBase<DetailNode>
		{
			private readonly ExecutionDetail _Detail;

			public DetailNode(ExecutionDetail detail) : base(detail.GetName()) => _Detail = detail;

			/// <summary>
			/// Not cached: each read asks the detail for its value string again.
			/// </summary>
			public string Value => _Detail.GetValueString();
		}
	}
}
