/*
 * Displays a TraceLease tree for a traceable model. The model is built before InitializeComponent,
 * with its tree nodes filled from the lease's EnumerateSelfAndChildren() result.
 */
using Dravidor.Core.Tools;
using DravidorDevTools.Tools;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Tracing.DataSelection
{
	public partial class TracedDataSelectionControl : UserControl
	{
		public ModelImpl Model { get; }

		public TracedDataSelectionControl(ITraceableModel tm, TraceLease l)
		{
			Model = new ModelImpl(tm, l);
			InitializeComponent();
		}

		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public TreeControl<TraceLease> Tree { get; }
			public ITraceableModel TraceableModel { get; }
			public ModelImpl(ITraceableModel tm, TraceLease l)
			{
				Tree = new TreeControl<TraceLease>();
				TraceableModel = tm;
				// A null lease throws NullReferenceException here, during construction.
				Tree.Nodes.SetRange(l.EnumerateSelfAndChildren());
			}
		}
	}
}
