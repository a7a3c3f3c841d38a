using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Watch
{
	/// <summary>
	/// The expression nodes that a debugger tooltip, or the popup of an expanded node, lists.
	/// </summary>
	public class FloatingDebugExpressionPresenter : ItemsControl
	{
		public static readonly DependencyProperty NodesProperty = DependencyProperty.Register(nameof(Nodes), typeof(IEnumerable<DebugExpressionNode>), typeof(FloatingDebugExpressionPresenter),
			new PropertyMetadata(null, (d, e) => ((FloatingDebugExpressionPresenter)d).ItemsSource = (IEnumerable)e.NewValue));

		public readonly ExpressionPopup Popup;
		public readonly DebugExpressionNode Model;

		public FloatingDebugExpressionPresenter(ExpressionPopup popup, DebugExpressionNode model)
		{
			Popup = popup;
			Model = model;
		}

		public IEnumerable<DebugExpressionNode> Nodes
		{
			get => (IEnumerable<DebugExpressionNode>)GetValue(NodesProperty);
			set => SetValue(NodesProperty, value);
		}

		/// <summary>
		/// Shows the nodes again after their values or the visible columns changed.
		/// </summary>
		public void RequestLayoutPass()
		{
			Items.Refresh();
			InvalidateMeasure();
		}
	}
}
